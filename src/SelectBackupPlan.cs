/*
 * Lists backup plan folders by their last path component and returns the full path of the one
 * picked. The list rows and the plans ArrayList share indexes, so the selected row maps straight
 * back to its path. OK and a double-click on the list run the same check. Cancel closes with
 * DialogResult.Cancel and leaves SelectedPlan empty.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Resources;
using System.Reflection;
using System.Windows.Forms;

namespace OneClickRestore
{
	/// <summary>
	/// Lets the user choose one of several backup plan folders. SelectedPlan is the chosen path, or
	/// empty after Cancel.
	/// </summary>
	public class SelectBackupPlan : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label mPromptLabel;
		private System.Windows.Forms.ListBox mPlanList;
		private System.Windows.Forms.Button mOKButton;
		private System.Windows.Forms.Button mCancelButton;
		private ResourceManager resourcesFormStrings = new ResourceManager("OneClickRestore.FormStrings", Assembly.GetExecutingAssembly());
		private ArrayList mPlans;
		private string mSelectedPlan = string.Empty;

		public SelectBackupPlan(ArrayList plans)
		{
			InitializeComponent();
			mPlans = plans;
			// Every item must be a string, or the cast in foreach throws. Two plans with the same
			// folder name show as identical rows but keep separate indexes.
			foreach (string plan in plans)
				mPlanList.Items.Add(Path.GetFileName(plan));

			this.Text = OCRBranding.Instance.GetName(OCRBranding.NameType.OneClickRestore);
			this.mPromptLabel.Text = resourcesFormStrings.GetString("NoBackupPlanSelectedMsg.Text");
			this.mCancelButton.Text = resourcesFormStrings.GetString("Cancel.Text");
			OCRBranding ocrBranding = OCRBranding.Instance;
			ocrBranding.SetFont(this);
			ocrBranding.SetWindowIcon(this);
			if (ocrBranding.SetWindowBackground(this))
				ocrBranding.SetRegularTextColor(this.mPromptLabel);
			ocrBranding.SetButton(this.mOKButton);
			ocrBranding.SetButton(this.mCancelButton);
		}

		public string SelectedPlan
		{
			get { return mSelectedPlan; }
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.mPromptLabel = new System.Windows.Forms.Label();
			this.mPlanList = new System.Windows.Forms.ListBox();
			this.mOKButton = new System.Windows.Forms.Button();
			this.mCancelButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// mPromptLabel
			// 
			this.mPromptLabel.BackColor = System.Drawing.Color.Transparent;
			this.mPromptLabel.Location = new System.Drawing.Point(12, 9);
			this.mPromptLabel.Name = "mPromptLabel";
			this.mPromptLabel.Size = new System.Drawing.Size(336, 30);
			this.mPromptLabel.TabIndex = 0;
			// 
			// mPlanList
			// 
			this.mPlanList.Location = new System.Drawing.Point(12, 42);
			this.mPlanList.Name = "mPlanList";
			this.mPlanList.Size = new System.Drawing.Size(336, 121);
			this.mPlanList.TabIndex = 1;
			this.mPlanList.DoubleClick += new System.EventHandler(this.mOKButton_Click);
			// 
			// mOKButton
			// 
			this.mOKButton.BackColor = System.Drawing.SystemColors.Control;
			this.mOKButton.Location = new System.Drawing.Point(192, 174);
			this.mOKButton.Name = "mOKButton";
			this.mOKButton.Size = new System.Drawing.Size(75, 25);
			this.mOKButton.TabIndex = 2;
			this.mOKButton.Text = "OK";
			this.mOKButton.UseVisualStyleBackColor = false;
			this.mOKButton.Click += new System.EventHandler(this.mOKButton_Click);
			// 
			// mCancelButton
			// 
			this.mCancelButton.BackColor = System.Drawing.SystemColors.Control;
			this.mCancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.mCancelButton.Location = new System.Drawing.Point(273, 174);
			this.mCancelButton.Name = "mCancelButton";
			this.mCancelButton.Size = new System.Drawing.Size(75, 25);
			this.mCancelButton.TabIndex = 3;
			this.mCancelButton.UseVisualStyleBackColor = false;
			// 
			// SelectBackupPlan
			// 
			this.AcceptButton = this.mOKButton;
			this.BackColor = System.Drawing.Color.WhiteSmoke;
			this.CancelButton = this.mCancelButton;
			this.ClientSize = new System.Drawing.Size(360, 211);
			this.Controls.Add(this.mPromptLabel);
			this.Controls.Add(this.mPlanList);
			this.Controls.Add(this.mOKButton);
			this.Controls.Add(this.mCancelButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "SelectBackupPlan";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.ResumeLayout(false);
		}
		#endregion

		// OK with nothing chosen tells the user so and keeps the dialog open.
		private void mOKButton_Click(object sender, System.EventArgs e)
		{
			if (mPlanList.SelectedIndex < 0)
			{
				MessageBox.Show(this, resourcesFormStrings.GetString("NoBackupPlanSelectedMsg.Text"),
					resourcesFormStrings.GetString("NoBackupPlanSelectedCaption.Text"),
					MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}
			// The OK button has no DialogResult of its own, so setting one here is what closes the
			// modal dialog. For example, the second row picks plans[1].
			mSelectedPlan = (string)mPlans[mPlanList.SelectedIndex];
			this.DialogResult = DialogResult.OK;
		}
	}
}
