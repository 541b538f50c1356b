/*
 * Dialog that asks whether to restore only the selected folder or the whole backup plan that
 * contains it. Each button writes its path into the owning Selection's SelectedPath and closes the
 * dialog. The two labels come from format strings in the SubFolderConfirm resources, filled with
 * the plan folder's name and the selected path.
 */
using System;
using System.IO;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;
using System.Resources;
using System.Reflection;

namespace OneClickRestore
{
	/// <summary>
	/// This form is used when you select a folder and its parent
	/// is a proper backup directory.  It asks the user if he realy
	/// wants to restore just the selected folder or the entire backup.
	/// From this form, the user can select refer to a sub folder.
	/// </summary>
	public class SubFolderConfirm : System.Windows.Forms.Form
	{
		/// <summary>
		/// InitializeComponent declares its own local of the same name, so layout resources never
		/// read from this field.
		/// </summary>
		ResourceManager resources = new ResourceManager("OneClickRestore.SubFolderConfirm", Assembly.GetExecutingAssembly());

		/// <summary>
		/// Owner whose SelectedPath is overwritten by whichever button is clicked.
		/// </summary>
		private Selection mParent;
		private string	  mSelectedPath	= string.Empty;
		private string	  mBackupPlanPath = string.Empty;
		private System.Windows.Forms.Button mRestoreSubFolderBtn;
		private System.Windows.Forms.Button mRestoreBackupPlan;
		private System.Windows.Forms.PictureBox mLogoPic;
		private System.Windows.Forms.Label		mBackupPlanLabel;
		private System.Windows.Forms.Label		mSubFolderRestorePrompt;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		

		public SubFolderConfirm(Selection parent, string selectedPath, string backupPath)
		{
			// The UI culture is set before InitializeComponent so localized layout and strings
			// load; a missing CurrentUICulture setting throws here.
			System.Threading.Thread.CurrentThread.CurrentUICulture =
				new System.Globalization.CultureInfo(
				System.Configuration.ConfigurationManager.AppSettings["CurrentUICulture"]);
			InitializeComponent();
			DoBranding();

			mParent	= parent;
			mSelectedPath = selectedPath;
			mBackupPlanPath = backupPath;

			// Path.GetFileName returns the last segment of the plan path, and returns an empty
			// string if the path ends with a separator.
			this.mBackupPlanLabel.Text	= String.Format(resources.GetString("mBackupPlanLabel.Text"), Path.GetFileName(mBackupPlanPath));
			this.mSubFolderRestorePrompt.Text = String.Format(resources.GetString("mSubFolderRestorePrompt.Text"), mSelectedPath);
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
			base.Dispose( disposing );
		}

		
		
		private void DoBranding()
		{
			OCRBranding ocrBranding = OCRBranding.Instance;

			ocrBranding.SetFont(this);
			ocrBranding.SetWindowIcon(this);
			bool bBackgroundSet = ocrBranding.SetWindowBackground(this);
			if (bBackgroundSet)
			{
				ocrBranding.SetRegularTextColor(mBackupPlanLabel);
				ocrBranding.SetRegularTextColor(mSubFolderRestorePrompt);
			}
			ocrBranding.SetImage(mLogoPic);
			ocrBranding.SetButton(this.mRestoreSubFolderBtn);
			ocrBranding.SetButton(this.mRestoreBackupPlan);
		}
		#region Event Handlers
		/// <summary>
		/// Closing the dialog any other way leaves mParent.SelectedPath untouched.
		/// </summary>
		private void mRestoreBackupPlan_Click(object sender, System.EventArgs e)
		{
			mParent.SelectedPath = mBackupPlanPath;
			this.Close();
		}
		/// <summary>
		/// This button is also the form's AcceptButton, so pressing Enter restores only the
		/// selected folder.
		/// </summary>
		private void mRestoreSubFolderBtn_Click(object sender, System.EventArgs e)
		{
			mParent.SelectedPath = mSelectedPath;
			this.Close();
		}
		#endregion

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(OneClickRestore.SubFolderConfirm));
			this.mBackupPlanLabel = new System.Windows.Forms.Label();
			this.mRestoreSubFolderBtn = new System.Windows.Forms.Button();
			this.mRestoreBackupPlan = new System.Windows.Forms.Button();
			this.mLogoPic = new System.Windows.Forms.PictureBox();
			this.mSubFolderRestorePrompt = new System.Windows.Forms.Label();
			((System.ComponentModel.ISupportInitialize)(this.mLogoPic)).BeginInit();
			this.SuspendLayout();
			// 
			// mBackupPlanLabel
			// 
			this.mBackupPlanLabel.BackColor = System.Drawing.Color.Transparent;
			this.mBackupPlanLabel.ForeColor = System.Drawing.Color.Black;
			resources.ApplyResources(this.mBackupPlanLabel, "mBackupPlanLabel");
			this.mBackupPlanLabel.Name = "mBackupPlanLabel";
			// 
			// mRestoreSubFolderBtn
			// 
			this.mRestoreSubFolderBtn.BackColor = System.Drawing.SystemColors.Control;
			this.mRestoreSubFolderBtn.FlatAppearance.BorderSize = 0;
			resources.ApplyResources(this.mRestoreSubFolderBtn, "mRestoreSubFolderBtn");
			this.mRestoreSubFolderBtn.ForeColor = System.Drawing.Color.Black;
			this.mRestoreSubFolderBtn.Name = "mRestoreSubFolderBtn";
			this.mRestoreSubFolderBtn.UseVisualStyleBackColor = false;
			this.mRestoreSubFolderBtn.Click += new System.EventHandler(this.mRestoreSubFolderBtn_Click);
			// 
			// mRestoreBackupPlan
			// 
			this.mRestoreBackupPlan.BackColor = System.Drawing.SystemColors.Control;
			this.mRestoreBackupPlan.FlatAppearance.BorderSize = 0;
			resources.ApplyResources(this.mRestoreBackupPlan, "mRestoreBackupPlan");
			this.mRestoreBackupPlan.ForeColor = System.Drawing.Color.Black;
			this.mRestoreBackupPlan.Name = "mRestoreBackupPlan";
			this.mRestoreBackupPlan.UseVisualStyleBackColor = false;
			this.mRestoreBackupPlan.Click += new System.EventHandler(this.mRestoreBackupPlan_Click);
			// 
			// mLogoPic
			// 
			this.mLogoPic.BackColor = System.Drawing.Color.Transparent;
			resources.ApplyResources(this.mLogoPic, "mLogoPic");
			this.mLogoPic.Name = "mLogoPic";
			this.mLogoPic.TabStop = false;
			// 
			// mSubFolderRestorePrompt
			// 
			this.mSubFolderRestorePrompt.BackColor = System.Drawing.Color.Transparent;
			this.mSubFolderRestorePrompt.ForeColor = System.Drawing.Color.Black;
			resources.ApplyResources(this.mSubFolderRestorePrompt, "mSubFolderRestorePrompt");
			this.mSubFolderRestorePrompt.Name = "mSubFolderRestorePrompt";
			// 
			// SubFolderConfirm
			// 
			this.AcceptButton = this.mRestoreSubFolderBtn;
			resources.ApplyResources(this, "$this");
			this.BackColor = System.Drawing.Color.WhiteSmoke;
			this.Controls.Add(this.mSubFolderRestorePrompt);
			this.Controls.Add(this.mLogoPic);
			this.Controls.Add(this.mRestoreBackupPlan);
			this.Controls.Add(this.mRestoreSubFolderBtn);
			this.Controls.Add(this.mBackupPlanLabel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "SubFolderConfirm";
			((System.ComponentModel.ISupportInitialize)(this.mLogoPic)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion
	}
}
