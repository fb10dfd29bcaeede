using PDARegistration.UI;

// Shows the privacy statement dialog modally; OK closes it.
class Program
{
	static void Main()
	{
		new PrivacyStatement().ShowDialog();
	}
}
