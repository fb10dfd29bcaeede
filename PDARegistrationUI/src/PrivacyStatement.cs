/*
 * Displays text read from an embedded resource in a fixed, topmost dialog. The constructor builds
 * the controls first, then fills the read-only text box. The button's Cancel dialog result closes
 * the form when it is shown modally.
 */
using System.ComponentModel;
using System.Windows.Forms;
using System.Reflection;
using System.IO;

namespace PDARegistration.UI
{
	/// <summary>
	/// Summary description for PrivacyStatement.
	/// </summary>
	public class PrivacyStatement : System.Windows.Forms.Form
	{
		private System.Windows.Forms.TextBox IDC_TB_PRIVACYSTATEMENT;
		private System.Windows.Forms.Button IDC_OK;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public PrivacyStatement()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

            // Load from resources
			System.Reflection.Assembly myAssembly = Assembly.GetExecutingAssembly();
            // The name must match the embedded resource exactly; if it is not found, the stream is
            // null and the next line throws.
            Stream str = myAssembly.GetManifestResourceStream("PDARegistration.UI.license_US.txt");

            byte[] contentBuffer = new byte[str.Length];
            str.Read(contentBuffer, 0, (int)str.Length);
            // ASCII decoding turns any byte above 127 into a question mark.
            System.Text.Encoding enc = System.Text.Encoding.ASCII;
            string result = enc.GetString(contentBuffer, 0, contentBuffer.Length);

            IDC_TB_PRIVACYSTATEMENT.Text = result;

            str.Close();

		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Child components are released only on explicit disposal, not during finalization.
			if( disposing )
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PrivacyStatement));
			this.IDC_TB_PRIVACYSTATEMENT = new System.Windows.Forms.TextBox();
			this.IDC_OK = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// IDC_TB_PRIVACYSTATEMENT
			// 
			resources.ApplyResources(this.IDC_TB_PRIVACYSTATEMENT, "IDC_TB_PRIVACYSTATEMENT");
			this.IDC_TB_PRIVACYSTATEMENT.Name = "IDC_TB_PRIVACYSTATEMENT";
			this.IDC_TB_PRIVACYSTATEMENT.ReadOnly = true;
			// 
			// IDC_OK
			// 
			this.IDC_OK.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			resources.ApplyResources(this.IDC_OK, "IDC_OK");
			this.IDC_OK.Name = "IDC_OK";
			// 
			// PrivacyStatement
			// 
			resources.ApplyResources(this, "$this");
			this.Controls.Add(this.IDC_OK);
			this.Controls.Add(this.IDC_TB_PRIVACYSTATEMENT);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "PrivacyStatement";
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			this.TopMost = true;
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion
	}
}
