/*
 * Modal prompt that checks a typed password against an encrypted key given to the constructor. The
 * OK handler asks Decryptor.IsPasswordValid; a match sets DialogResult to OK, which closes the
 * form. A mismatch swaps the logo for an alert image and changes the prompt and caption on the
 * first failure, then selects the text for retyping. Cancel closes through the DialogResult the
 * designer set, and callers read the entry from Password afterwards.
 */
using System;
using System.Drawing;
using System.Configuration;
using System.ComponentModel;
using System.Windows.Forms;
using System.Reflection;
using System.Threading;
using System.Globalization;
using System.Resources;
using System.Security;
using System.Security.Permissions;
using System.Security.Cryptography;
using System.Management;

namespace OneClickRestore
{
	/// <summary>
	/// Summary description for GetPasswordDialog.
	/// </summary>
	public class GetPasswordDialog : System.Windows.Forms.Form
	{
        /// <summary>
        /// Stored after the controls are built and used only when OK is clicked.
        /// </summary>
        private string mEncryptedKey;
        private System.Windows.Forms.Label mPasswordLabel;
        private System.Windows.Forms.Label mPasswordPromptLabel;
        public System.Windows.Forms.TextBox mPassword;
        private System.Windows.Forms.Button mCancelButton;
        private System.Windows.Forms.Button mOKButton;
        private System.Windows.Forms.PictureBox mAlertPic;
        private System.Windows.Forms.PictureBox mLogoPic;
        public string Password
        {
            get
            {
                return mPassword.Text;
            }
        }

		private System.Resources.ResourceManager resourcesFormStrings =
            new System.Resources.ResourceManager  ("OneClickRestore.FormStrings", System.Reflection.Assembly.GetExecutingAssembly());

		
		/// <summary>
		/// Set on the first wrong password so the image and text swap happens once; later failures
		/// only reselect the text.
		/// </summary>
		private bool bInvalid = false;
		
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
			

		public GetPasswordDialog(string encryptedKey)
		{

            // Set before InitializeComponent so the localized layout loads; resourcesFormStrings
            // was created earlier, but GetString looks up the current UI culture when called, so
            // it still follows this setting.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(ConfigurationManager.AppSettings["CurrentUICulture"]);
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
            DoBranding();
			mEncryptedKey = encryptedKey;

		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
        private void DoBranding()
        {
            OCRBranding ocrBranding = OCRBranding.Instance;

            ocrBranding.SetFont(this);
            ocrBranding.SetWindowIcon(this);
            // Text colours are rebranded only when the background was replaced; otherwise the
            // designer's black text remains.
            bool bSuccess = ocrBranding.SetWindowBackground(this);
            if (bSuccess)
            {
                ocrBranding.SetRegularTextColor(this.mPasswordPromptLabel);
                ocrBranding.SetRegularTextColor(this.mPasswordLabel);
            }
            ocrBranding.SetImage(this.mLogoPic);
            ocrBranding.SetButton(this.mOKButton);
            ocrBranding.SetButton(this.mCancelButton);
        }
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(GetPasswordDialog));
            this.mPasswordLabel = new System.Windows.Forms.Label();
            this.mPasswordPromptLabel = new System.Windows.Forms.Label();
            this.mCancelButton = new System.Windows.Forms.Button();
            this.mOKButton = new System.Windows.Forms.Button();
            this.mPassword = new System.Windows.Forms.TextBox();
            this.mAlertPic = new System.Windows.Forms.PictureBox();
            this.mLogoPic = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.mAlertPic)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.mLogoPic)).BeginInit();
            this.SuspendLayout();
            // 
            // mPasswordLabel
            // 
            this.mPasswordLabel.BackColor = System.Drawing.Color.Transparent;
            resources.ApplyResources(this.mPasswordLabel, "mPasswordLabel");
            this.mPasswordLabel.ForeColor = System.Drawing.Color.Black;
            this.mPasswordLabel.Name = "mPasswordLabel";
            // 
            // mPasswordPromptLabel
            // 
            resources.ApplyResources(this.mPasswordPromptLabel, "mPasswordPromptLabel");
            this.mPasswordPromptLabel.BackColor = System.Drawing.Color.Transparent;
            this.mPasswordPromptLabel.ForeColor = System.Drawing.Color.Black;
            this.mPasswordPromptLabel.Name = "mPasswordPromptLabel";
            // 
            // mCancelButton
            // 
            this.mCancelButton.BackColor = System.Drawing.SystemColors.Control;
            this.mCancelButton.Cursor = System.Windows.Forms.Cursors.Hand;
            this.mCancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.mCancelButton.FlatAppearance.BorderSize = 0;
            resources.ApplyResources(this.mCancelButton, "mCancelButton");
            this.mCancelButton.ForeColor = System.Drawing.Color.Black;
            this.mCancelButton.Name = "mCancelButton";
            this.mCancelButton.UseVisualStyleBackColor = false;
            // 
            // mOKButton
            // 
            this.mOKButton.BackColor = System.Drawing.SystemColors.Control;
            this.mOKButton.Cursor = System.Windows.Forms.Cursors.Hand;
            this.mOKButton.FlatAppearance.BorderSize = 0;
            resources.ApplyResources(this.mOKButton, "mOKButton");
            this.mOKButton.ForeColor = System.Drawing.Color.Black;
            this.mOKButton.Name = "mOKButton";
            this.mOKButton.UseVisualStyleBackColor = false;
            this.mOKButton.Click += new System.EventHandler(this.mOkButton_Click);
            // 
            // mPassword
            // 
            resources.ApplyResources(this.mPassword, "mPassword");
            this.mPassword.Name = "mPassword";
            // 
            // mAlertPic
            // 
            this.mAlertPic.BackColor = System.Drawing.Color.Transparent;
            resources.ApplyResources(this.mAlertPic, "mAlertPic");
            this.mAlertPic.Name = "mAlertPic";
            this.mAlertPic.TabStop = false;
            // 
            // mLogoPic
            // 
            this.mLogoPic.BackColor = System.Drawing.Color.Transparent;
            resources.ApplyResources(this.mLogoPic, "mLogoPic");
            this.mLogoPic.Name = "mLogoPic";
            this.mLogoPic.TabStop = false;
            // 
            // GetPasswordDialog
            // 
            this.AcceptButton = this.mOKButton;
            resources.ApplyResources(this, "$this");
            this.BackColor = System.Drawing.Color.WhiteSmoke;
            this.CancelButton = this.mCancelButton;
            this.Controls.Add(this.mAlertPic);
            this.Controls.Add(this.mPasswordPromptLabel);
            this.Controls.Add(this.mPasswordLabel);
            this.Controls.Add(this.mCancelButton);
            this.Controls.Add(this.mOKButton);
            this.Controls.Add(this.mPassword);
            this.Controls.Add(this.mLogoPic);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "GetPasswordDialog";
            ((System.ComponentModel.ISupportInitialize)(this.mAlertPic)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.mLogoPic)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
		#endregion

        // Event handler for the OK button

        private void mOkButton_Click(object sender, System.EventArgs e)
        {
            // The null check short-circuits, so Decryptor only ever receives non-null text.
            if (mPassword.Text == null || !Decryptor.IsPasswordValid(mEncryptedKey, mPassword.Text))
            {
                if (!bInvalid)
                {
                    this.mLogoPic.Visible = false;
                    this.mAlertPic.Visible = true;
                    this.mPasswordPromptLabel.Text =
                        this.resourcesFormStrings.GetString("InvalidPasswordMsg.Text");
                    this.Text =
                        this.resourcesFormStrings.GetString("InvalidPasswordCaption.Text");

                    bInvalid = true;
                }
                // Selecting the whole entry lets the next keystrokes replace the rejected
                // password.
                mPassword.SelectAll();
            }
            // The OK button has no DialogResult of its own, so only a valid password closes the
            // dialog; a wrong one leaves it open.
            else
            {
                DialogResult = DialogResult.OK;
            }
        }
	}
}
