using System.IO;
using System.Linq;
using System.Windows.Forms;
using PDARegistration.UI;
using Xunit;

public class PrivacyStatementTests
{
	// Shown modally, the dialog holds the embedded text in its text box and OK closes it.
	[Fact]
	public void ShowsTheEmbeddedTextAndOkClosesIt()
	{
		string expected = new StreamReader(typeof(PrivacyStatement).Assembly.GetManifestResourceStream("PDARegistration.UI.license_US.txt")).ReadToEnd();
		string shown = null;
		using (PrivacyStatement form = new PrivacyStatement())
		{
			form.Shown += delegate
			{
				shown = form.Controls.OfType<TextBox>().Single().Text;
				form.Controls.OfType<Button>().Single().PerformClick();
			};
			Assert.Equal(DialogResult.Cancel, form.ShowDialog());
		}
		Assert.Equal(expected, shown);
	}
}
