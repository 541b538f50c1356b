/*
 * Asks about one existing file and records the answer as the Tag string of the button clicked.
 * Each answer button carries both a Tag and a DialogResult. The shared click handler stores the
 * Tag, and the modal dialog then closes with the button's result, so callers read Result after
 * ShowDialog returns.
 */
using System;
using System.Drawing;
using System.Resources;
using System.Reflection;
using System.Windows.Forms;

namespace OneClickRestore
{
	/// <summary>
	/// Asks whether a file that already stands at the restore location is overwritten. Result is
	/// "Yes", "YesToAll" or "No"; Cancel closes the dialog with DialogResult.Cancel.
	/// </summary>
	public class OverwriteFileDlg : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label FileExists;
		private System.Windows.Forms.Button mYesButton;
		private System.Windows.Forms.Button mYesToAllButton;
		private System.Windows.Forms.Button mNoButton;
		private System.Windows.Forms.Button mCancelButton;
		private ResourceManager resourcesFormStrings = new ResourceManager("OneClickRestore.FormStrings", Assembly.GetExecutingAssembly());
		private string mResult = string.Empty;

		public OverwriteFileDlg(string destFileName)
		{
			InitializeComponent();
			this.Text = OCRBranding.Instance.GetName(OCRBranding.NameType.OneClickRestore);
			// destFileName fills the placeholder of the FileExists resource format string.
			this.FileExists.Text = String.Format(resourcesFormStrings.GetString("FileExists.Text"), destFileName);
			this.mCancelButton.Text = resourcesFormStrings.GetString("Cancel.Text");
			OCRBranding ocrBranding = OCRBranding.Instance;
			ocrBranding.SetFont(this);
			ocrBranding.SetWindowIcon(this);
			if (ocrBranding.SetWindowBackground(this))
				ocrBranding.SetRegularTextColor(this.FileExists);
			ocrBranding.SetButton(this.mYesButton);
			ocrBranding.SetButton(this.mYesToAllButton);
			ocrBranding.SetButton(this.mNoButton);
			ocrBranding.SetButton(this.mCancelButton);
		}

		public string Result
		{
			get { return mResult; }
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.FileExists = new System.Windows.Forms.Label();
			this.mYesButton = new System.Windows.Forms.Button();
			this.mYesToAllButton = new System.Windows.Forms.Button();
			this.mNoButton = new System.Windows.Forms.Button();
			this.mCancelButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// FileExists
			// 
			this.FileExists.BackColor = System.Drawing.Color.Transparent;
			this.FileExists.Location = new System.Drawing.Point(12, 12);
			this.FileExists.Name = "FileExists";
			this.FileExists.Size = new System.Drawing.Size(396, 60);
			this.FileExists.TabIndex = 0;
			// 
			// mYesButton
			// 
			this.mYesButton.BackColor = System.Drawing.SystemColors.Control;
			this.mYesButton.DialogResult = System.Windows.Forms.DialogResult.Yes;
			this.mYesButton.Location = new System.Drawing.Point(12, 80);
			this.mYesButton.Name = "mYesButton";
			this.mYesButton.Size = new System.Drawing.Size(93, 25);
			this.mYesButton.TabIndex = 1;
			this.mYesButton.Tag = "Yes";
			this.mYesButton.Text = "&Yes";
			this.mYesButton.UseVisualStyleBackColor = false;
			this.mYesButton.Click += new System.EventHandler(this.mButton_Click);
			// 
			// mYesToAllButton
			// 
			this.mYesToAllButton.BackColor = System.Drawing.SystemColors.Control;
			this.mYesToAllButton.DialogResult = System.Windows.Forms.DialogResult.Yes;
			this.mYesToAllButton.Location = new System.Drawing.Point(113, 80);
			this.mYesToAllButton.Name = "mYesToAllButton";
			this.mYesToAllButton.Size = new System.Drawing.Size(93, 25);
			this.mYesToAllButton.TabIndex = 2;
			this.mYesToAllButton.Tag = "YesToAll";
			this.mYesToAllButton.Text = "Yes to &All";
			this.mYesToAllButton.UseVisualStyleBackColor = false;
			this.mYesToAllButton.Click += new System.EventHandler(this.mButton_Click);
			// 
			// mNoButton
			// 
			this.mNoButton.BackColor = System.Drawing.SystemColors.Control;
			this.mNoButton.DialogResult = System.Windows.Forms.DialogResult.No;
			this.mNoButton.Location = new System.Drawing.Point(214, 80);
			this.mNoButton.Name = "mNoButton";
			this.mNoButton.Size = new System.Drawing.Size(93, 25);
			this.mNoButton.TabIndex = 3;
			this.mNoButton.Tag = "No";
			this.mNoButton.Text = "&No";
			this.mNoButton.UseVisualStyleBackColor = false;
			this.mNoButton.Click += new System.EventHandler(this.mButton_Click);
			// 
			// mCancelButton
			// 
			this.mCancelButton.BackColor = System.Drawing.SystemColors.Control;
			this.mCancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.mCancelButton.Location = new System.Drawing.Point(315, 80);
			this.mCancelButton.Name = "mCancelButton";
			this.mCancelButton.Size = new System.Drawing.Size(93, 25);
			this.mCancelButton.TabIndex = 4;
			this.mCancelButton.UseVisualStyleBackColor = false;
			// 
			// OverwriteFileDlg
			// 
			this.AcceptButton = this.mYesButton;
			this.BackColor = System.Drawing.Color.WhiteSmoke;
			this.CancelButton = this.mCancelButton;
			this.ClientSize = new System.Drawing.Size(420, 117);
			this.Controls.Add(this.FileExists);
			this.Controls.Add(this.mYesButton);
			this.Controls.Add(this.mYesToAllButton);
			this.Controls.Add(this.mNoButton);
			this.Controls.Add(this.mCancelButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "OverwriteFileDlg";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.ResumeLayout(false);
		}
		#endregion

		private void mButton_Click(object sender, System.EventArgs e)
		{
			// Yes and Yes to All both close with DialogResult.Yes, so only Result tells them
			// apart. Cancel has no handler and no Tag, which leaves Result as the empty string.
			mResult = (string)((Button)sender).Tag;
		}
	}
}
