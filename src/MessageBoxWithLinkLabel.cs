/*
 * Shows a fixed-size dialog with an optional icon, a text label, a link and an OK button, then
 * restyles it through OCRBranding. Clicking the link hands the URL given to the constructor to
 * OCRLanding.DoRedirectLanding.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace OneClickRestore
{
	/// <summary>
	/// A message box whose text is followed by a link; the link opens its URL through
	/// OCRLanding.DoRedirectLanding.
	/// </summary>
	public class MessageBoxWithLinkLabel : System.Windows.Forms.Form
	{
		private System.Windows.Forms.PictureBox mIconPic;
		private System.Windows.Forms.Label mTextLabel;
		private OneClickRestore.LinkLabel mLinkLabel;
		private System.Windows.Forms.Button mOKButton;
		private string mURL;

		/// <param name="icon">Shown beside the text; none when null.</param>
		public MessageBoxWithLinkLabel(string caption, string text, string linkText, string url, Icon icon)
		{
			InitializeComponent();
			mURL = url;
			this.Text = caption;
			this.mTextLabel.Text = text;
			this.mLinkLabel.Text = linkText;
			if (icon != null)
				this.mIconPic.Image = icon.ToBitmap();

			// Branding runs after InitializeComponent so that it overrides the designer defaults.
			// The text colour changes only when SetWindowBackground reports that it changed the
			// background, and a Color.Empty from GetColor keeps the default link colour.
			OCRBranding ocrBranding = OCRBranding.Instance;
			ocrBranding.SetFont(this);
			ocrBranding.SetWindowIcon(this);
			if (ocrBranding.SetWindowBackground(this))
				ocrBranding.SetRegularTextColor(this.mTextLabel);
			Color color = ocrBranding.GetColor(OCRBranding.ColorType.LinkColor);
			if (color != Color.Empty)
				mLinkLabel.LinkColor = color;
			ocrBranding.SetButton(this.mOKButton);
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.mIconPic = new System.Windows.Forms.PictureBox();
			this.mTextLabel = new System.Windows.Forms.Label();
			this.mLinkLabel = new OneClickRestore.LinkLabel();
			this.mOKButton = new System.Windows.Forms.Button();
			((System.ComponentModel.ISupportInitialize)(this.mIconPic)).BeginInit();
			this.SuspendLayout();
			// 
			// mIconPic
			// 
			this.mIconPic.BackColor = System.Drawing.Color.Transparent;
			this.mIconPic.Location = new System.Drawing.Point(12, 12);
			this.mIconPic.Name = "mIconPic";
			this.mIconPic.Size = new System.Drawing.Size(32, 32);
			this.mIconPic.TabStop = false;
			// 
			// mTextLabel
			// 
			this.mTextLabel.BackColor = System.Drawing.Color.Transparent;
			this.mTextLabel.Location = new System.Drawing.Point(52, 12);
			this.mTextLabel.Name = "mTextLabel";
			this.mTextLabel.Size = new System.Drawing.Size(356, 110);
			this.mTextLabel.TabIndex = 0;
			// 
			// mLinkLabel
			// 
			this.mLinkLabel.BackColor = System.Drawing.Color.Transparent;
			this.mLinkLabel.Location = new System.Drawing.Point(52, 126);
			this.mLinkLabel.Name = "mLinkLabel";
			this.mLinkLabel.Size = new System.Drawing.Size(356, 20);
			this.mLinkLabel.TabIndex = 1;
			this.mLinkLabel.TabStop = true;
			this.mLinkLabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.mLinkLabel_LinkClicked);
			// 
			// mOKButton
			// 
			this.mOKButton.BackColor = System.Drawing.SystemColors.Control;
			this.mOKButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.mOKButton.Location = new System.Drawing.Point(333, 156);
			this.mOKButton.Name = "mOKButton";
			this.mOKButton.Size = new System.Drawing.Size(75, 25);
			this.mOKButton.TabIndex = 2;
			this.mOKButton.Text = "OK";
			this.mOKButton.UseVisualStyleBackColor = false;
			// 
			// MessageBoxWithLinkLabel
			// 
			this.AcceptButton = this.mOKButton;
			this.BackColor = System.Drawing.Color.WhiteSmoke;
			this.CancelButton = this.mOKButton;
			this.ClientSize = new System.Drawing.Size(420, 193);
			this.Controls.Add(this.mIconPic);
			this.Controls.Add(this.mTextLabel);
			this.Controls.Add(this.mLinkLabel);
			this.Controls.Add(this.mOKButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "MessageBoxWithLinkLabel";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			((System.ComponentModel.ISupportInitialize)(this.mIconPic)).EndInit();
			this.ResumeLayout(false);
		}
		#endregion

		private void mLinkLabel_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			OCRLanding.DoRedirectLanding(mURL);
		}
	}
}
