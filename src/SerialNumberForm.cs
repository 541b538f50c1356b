/*
 * Dialog that collects a product key typed across six text boxes and exposes it through
 * SerialNumber, joined with dashes. The OK button is enabled only when the combined typed length
 * reaches the sum of the boxes' MaxLength values. Focus moves on whenever a box fills up.
 * SerialNumber is set only by the OK click handler, so it stays empty after Cancel.
 */
using System;
using System.Text;
using System.Drawing;
using System.Resources;
using System.Windows.Forms;
using System.Threading;
using System.Reflection;

namespace OneClickRestore
{
	public class SerialNumberForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.PictureBox mLogoPic;
		private System.Windows.Forms.Button mCancelButton;
		private System.Windows.Forms.Button mOKButton;
		private System.Windows.Forms.Label mProductKeyPromptLabel;
		private System.Windows.Forms.Label mProductKeyLabel;
		private System.Windows.Forms.TextBox mSerialTextBox1;
		private System.Windows.Forms.TextBox mSerialTextBox2;
		private System.Windows.Forms.TextBox mSerialTextBox3;
		private System.Windows.Forms.TextBox mSerialTextBox4;
		private System.Windows.Forms.TextBox mSerialTextBox6;
		private System.Windows.Forms.TextBox mSerialTextBox5;

		ResourceManager resourcesFormStrings = new ResourceManager("OneClickRestore.FormStrings", Assembly.GetExecutingAssembly());
		private string					mSerialNumber = String.Empty;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public string SerialNumber 
		{
			get { return mSerialNumber; }
		}

		#region UI
		/// <summary>
		/// Layout and text come from culture resources through ApplyResources. The OK and Cancel
		/// buttons carry DialogResult values and are the Accept and Cancel buttons, so either one
		/// closes a modal showing.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SerialNumberForm));
			this.mCancelButton = new System.Windows.Forms.Button();
			this.mOKButton = new System.Windows.Forms.Button();
			this.mProductKeyPromptLabel = new System.Windows.Forms.Label();
			this.mProductKeyLabel = new System.Windows.Forms.Label();
			this.mSerialTextBox1 = new System.Windows.Forms.TextBox();
			this.mSerialTextBox2 = new System.Windows.Forms.TextBox();
			this.mSerialTextBox3 = new System.Windows.Forms.TextBox();
			this.mSerialTextBox4 = new System.Windows.Forms.TextBox();
			this.mSerialTextBox6 = new System.Windows.Forms.TextBox();
			this.mSerialTextBox5 = new System.Windows.Forms.TextBox();
			this.mLogoPic = new System.Windows.Forms.PictureBox();
			((System.ComponentModel.ISupportInitialize)(this.mLogoPic)).BeginInit();
			this.SuspendLayout();
			// 
			// mCancelButton
			// 
			this.mCancelButton.BackColor = System.Drawing.SystemColors.Control;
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
			this.mOKButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			resources.ApplyResources(this.mOKButton, "mOKButton");
			this.mOKButton.FlatAppearance.BorderSize = 0;
			this.mOKButton.ForeColor = System.Drawing.Color.Black;
			this.mOKButton.Name = "mOKButton";
			this.mOKButton.UseVisualStyleBackColor = false;
			this.mOKButton.Click += new System.EventHandler(this.mOKButton_Click);
			// 
			// mProductKeyPromptLabel
			// 
			this.mProductKeyPromptLabel.BackColor = System.Drawing.Color.Transparent;
			resources.ApplyResources(this.mProductKeyPromptLabel, "mProductKeyPromptLabel");
			this.mProductKeyPromptLabel.ForeColor = System.Drawing.Color.Black;
			this.mProductKeyPromptLabel.Name = "mProductKeyPromptLabel";
			// 
			// mProductKeyLabel
			// 
			this.mProductKeyLabel.BackColor = System.Drawing.Color.Transparent;
			resources.ApplyResources(this.mProductKeyLabel, "mProductKeyLabel");
			this.mProductKeyLabel.ForeColor = System.Drawing.Color.Black;
			this.mProductKeyLabel.Name = "mProductKeyLabel";
			// 
			// mSerialTextBox1
			// 
			resources.ApplyResources(this.mSerialTextBox1, "mSerialTextBox1");
			this.mSerialTextBox1.Name = "mSerialTextBox1";
			this.mSerialTextBox1.TextChanged += new System.EventHandler(this.mSerialTextBox_TextChanged);
			// 
			// mSerialTextBox2
			// 
			resources.ApplyResources(this.mSerialTextBox2, "mSerialTextBox2");
			this.mSerialTextBox2.Name = "mSerialTextBox2";
			this.mSerialTextBox2.TextChanged += new System.EventHandler(this.mSerialTextBox_TextChanged);
			// 
			// mSerialTextBox3
			// 
			resources.ApplyResources(this.mSerialTextBox3, "mSerialTextBox3");
			this.mSerialTextBox3.Name = "mSerialTextBox3";
			this.mSerialTextBox3.TextChanged += new System.EventHandler(this.mSerialTextBox_TextChanged);
			// 
			// mSerialTextBox4
			// 
			resources.ApplyResources(this.mSerialTextBox4, "mSerialTextBox4");
			this.mSerialTextBox4.Name = "mSerialTextBox4";
			this.mSerialTextBox4.TextChanged += new System.EventHandler(this.mSerialTextBox_TextChanged);
			// 
			// mSerialTextBox6
			// 
			resources.ApplyResources(this.mSerialTextBox6, "mSerialTextBox6");
			this.mSerialTextBox6.Name = "mSerialTextBox6";
			this.mSerialTextBox6.TextChanged += new System.EventHandler(this.mSerialTextBox_TextChanged);
			// 
			// mSerialTextBox5
			// 
			resources.ApplyResources(this.mSerialTextBox5, "mSerialTextBox5");
			this.mSerialTextBox5.Name = "mSerialTextBox5";
			this.mSerialTextBox5.TextChanged += new System.EventHandler(this.mSerialTextBox_TextChanged);
			// 
			// mLogoPic
			// 
			this.mLogoPic.BackColor = System.Drawing.Color.Transparent;
			resources.ApplyResources(this.mLogoPic, "mLogoPic");
			this.mLogoPic.Name = "mLogoPic";
			this.mLogoPic.TabStop = false;
			// 
			// SerialNumberForm
			// 
			this.AcceptButton = this.mOKButton;
			this.BackColor = System.Drawing.Color.WhiteSmoke;
			this.CancelButton = this.mCancelButton;
			resources.ApplyResources(this, "$this");
			this.Controls.Add(this.mLogoPic);
			this.Controls.Add(this.mSerialTextBox6);
			this.Controls.Add(this.mSerialTextBox5);
			this.Controls.Add(this.mSerialTextBox4);
			this.Controls.Add(this.mSerialTextBox3);
			this.Controls.Add(this.mSerialTextBox1);
			this.Controls.Add(this.mSerialTextBox2);
			this.Controls.Add(this.mProductKeyLabel);
			this.Controls.Add(this.mCancelButton);
			this.Controls.Add(this.mOKButton);
			this.Controls.Add(this.mProductKeyPromptLabel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "SerialNumberForm";
			((System.ComponentModel.ISupportInitialize)(this.mLogoPic)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

		public SerialNumberForm()
		{
			// The UI culture is set before InitializeComponent so ApplyResources picks
			// culture-specific resources; a missing CurrentUICulture setting makes the CultureInfo
			// constructor throw.
			System.Threading.Thread.CurrentThread.CurrentUICulture =
				new System.Globalization.CultureInfo(
				System.Configuration.ConfigurationManager.AppSettings["CurrentUICulture"]);
			InitializeComponent();
			DoBranding();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}

			// Exceptions from base disposal are logged and swallowed so that closing the dialog
			// does not throw.
			try
			{
				base.Dispose( disposing );
			}
			catch(System.Exception e)
			{
				DBG.ERROR("SerialNumberForm::Dispose() - " + e.ToString());
			}
		}
		private void DoBranding()
		{
			OCRBranding ocrBranding = OCRBranding.Instance;

			ocrBranding.SetFont(this);
			ocrBranding.SetWindowIcon(this);
			bool bBackgroundSet = ocrBranding.SetWindowBackground(this);
			// Branded text colours are applied only when a branded background was actually set.
			if (bBackgroundSet)
			{
				ocrBranding.SetRegularTextColor(this.mProductKeyPromptLabel);
				ocrBranding.SetRegularTextColor(this.mProductKeyLabel);
			}
			ocrBranding.SetImage(this.mLogoPic);
			ocrBranding.SetButton(this.mOKButton);
			ocrBranding.SetButton(this.mCancelButton);
		}
		#region Event Handlers
		private void mOKButton_Click(object sender, System.EventArgs e)
		{
			mSerialNumber = ConstructSerialNumberFromInput();
		}

		private void mSerialTextBox_TextChanged(object sender, System.EventArgs e)
		{
			// Typing cannot exceed a box's MaxLength, so reaching the total below means every box
			// is full.
			int combinedStringLength = mSerialTextBox1.Text.Length 
				+ mSerialTextBox2.Text.Length 
				+ mSerialTextBox3.Text.Length 
				+ mSerialTextBox4.Text.Length 
				+ mSerialTextBox5.Text.Length 
				+ mSerialTextBox6.Text.Length;
			if(combinedStringLength >= (
				mSerialTextBox1.MaxLength 
				+ mSerialTextBox2.MaxLength 
				+ mSerialTextBox3.MaxLength 
				+ mSerialTextBox4.MaxLength 
				+ mSerialTextBox5.MaxLength 
				+ mSerialTextBox6.MaxLength))
			{
				this.mOKButton.Enabled = true;
			}
			else
			{
				this.mOKButton.Enabled = false;
			}

			TextBox activeTextBox = (TextBox)sender;
			if(activeTextBox.Text.Length == activeTextBox.MaxLength)
			{
				// Moves forward to the next tab stop, including nested controls, and wraps from
				// the last control to the first.
				this.SelectNextControl(activeTextBox, true, true, true, true);
			}
		}
		#endregion
		
		private string ConstructSerialNumberFromInput()
		{
			StringBuilder sb = new StringBuilder();
			// Example: boxes holding "AB","CD","EF","GH","IJ","KL" produce "AB-CD-EF-GH-IJ-KL".
			sb.AppendFormat("{0}-{1}-{2}-{3}-{4}-{5}", 
				this.mSerialTextBox1.Text,
				this.mSerialTextBox2.Text,
				this.mSerialTextBox3.Text,
				this.mSerialTextBox4.Text,
				this.mSerialTextBox5.Text,
				this.mSerialTextBox6.Text);
			return sb.ToString();
		}
	}
}
