/*
 * Final wizard page that reports how a restore ended. When the page is entered, it reads a
 * Hashtable from the frame's Tag holding the destination folder, a cancel flag, an error list and
 * a message list. From these it sets the status headline and a link to the restored folder, and
 * fills a list with RestoreMsg rows. Selecting a row copies that row's detail into a read-only
 * box, and hovering shows a wrapped tooltip. Clicking the link opens the folder through
 * ShellExecute, and going to the next page exits the application.
 */
using System;
using System.Drawing;
using System.Configuration;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Resources;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Threading;
using System.Globalization;
using System.Security.Permissions;

namespace OneClickRestore
{
	[PermissionSet(SecurityAction.LinkDemand, Name="FullTrust")]
    [PermissionSet(SecurityAction.InheritanceDemand, Name="FullTrust")]	
	/// <summary>
	/// Summary description for Complete.
	/// </summary>
	public class  Complete : Page
	{
		/// <summary>
		/// Passed as nShowCmd to ShellExecute when the restore folder is opened.
		/// </summary>
		private const int SW_SHOWNORMAL = 1;
		/// <summary>
		/// Runtime string table for status and message text; InitializeComponent declares a local
		/// designer resource manager of the same name that hides this field inside that method.
		/// </summary>
		private System.Resources.ResourceManager resources = null;
		/// <summary>
		/// Set by DoBranding and substituted into the error text in DisplayErrors, so DoBranding
		/// must run before any page entry.
		/// </summary>
		private string mProductName;

		/// <summary>
		/// Its Enabled state gates opening the folder in mRestoreLocation_LinkClicked, which it
		/// shares as a handler with mRestoreLocation.
		/// </summary>
		private System.Windows.Forms.LinkLabel mRestoreLocationLinkLabel;
        private System.Windows.Forms.ToolTip mRestoreMsgToolTip;
        private System.Windows.Forms.Label mRestoreResultLabel;
        private System.Windows.Forms.Label mRestoreStatusLabel;
        private System.Windows.Forms.PictureBox mPic;
        private System.Windows.Forms.LinkLabel mRestoreLocation;
        private System.Windows.Forms.Label mRestoreStatus;
        private System.Windows.Forms.Panel mRightPanel;
        private System.Windows.Forms.TextBox mRestoreMsgDetails;
        private System.Windows.Forms.ListView mRestoreMsgList;
        private System.Windows.Forms.ColumnHeader mFileColumn;
        private System.Windows.Forms.ColumnHeader mMessageColumn;
        private System.Windows.Forms.Panel mLeftPanel;
        private System.Windows.Forms.Label mRestoreMsgLabel;

		/// <summary>
		/// Imported shell call; the returned int is not checked.
		/// </summary>
		[DllImport("shell32.dll", EntryPoint = "ShellExecute")]
		public static extern int ShellExecuteA(
			int hwnd,
			string lpOperation,
			string lpFile,
			string lpParameters,
			string lpDirectory,
			int nShowCmd);

        /// <summary>
        /// Builds the controls and wires PageEnter, the list's selection and mouse events, and both
        /// link labels to their handlers.
        /// </summary>
        private void InitializeComponent()
		{


            components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Complete));
            this.mRightPanel = new System.Windows.Forms.Panel();
            this.mRestoreMsgDetails = new System.Windows.Forms.TextBox();
            this.mRestoreStatusLabel = new System.Windows.Forms.Label();
            this.mRestoreMsgList = new System.Windows.Forms.ListView();
            this.mFileColumn = new System.Windows.Forms.ColumnHeader();
            this.mMessageColumn = new System.Windows.Forms.ColumnHeader();
            this.mRestoreLocationLinkLabel = new System.Windows.Forms.LinkLabel();
            this.mRestoreResultLabel = new System.Windows.Forms.Label();
            this.mRestoreStatus = new System.Windows.Forms.Label();
            this.mPic = new System.Windows.Forms.PictureBox();
            this.mRestoreMsgLabel = new System.Windows.Forms.Label();
            this.mRestoreLocation = new System.Windows.Forms.LinkLabel();
            this.mRestoreMsgToolTip = new System.Windows.Forms.ToolTip(this.components);
            this.mLeftPanel = new System.Windows.Forms.Panel();
            this.mRightPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.mPic)).BeginInit();
            this.SuspendLayout();
            // 
            // mRightPanel
            // 
            this.mRightPanel.BackColor = System.Drawing.Color.White;
            this.mRightPanel.Controls.Add(this.mRestoreMsgDetails);
            this.mRightPanel.Controls.Add(this.mRestoreStatusLabel);
            this.mRightPanel.Controls.Add(this.mRestoreMsgList);
            this.mRightPanel.Controls.Add(this.mRestoreLocationLinkLabel);
            this.mRightPanel.Controls.Add(this.mRestoreResultLabel);
            this.mRightPanel.Controls.Add(this.mRestoreStatus);
            this.mRightPanel.Controls.Add(this.mPic);
            this.mRightPanel.Controls.Add(this.mRestoreMsgLabel);
            this.mRightPanel.Controls.Add(this.mRestoreLocation);
            resources.ApplyResources(this.mRightPanel, "mRightPanel");
            this.mRightPanel.Name = "mRightPanel";
            // 
            // mRestoreMsgDetails
            // 
            resources.ApplyResources(this.mRestoreMsgDetails, "mRestoreMsgDetails");
            this.mRestoreMsgDetails.BackColor = System.Drawing.Color.White;
            this.mRestoreMsgDetails.Name = "mRestoreMsgDetails";
            this.mRestoreMsgDetails.ReadOnly = true;
            // 
            // mRestoreStatusLabel
            // 
            resources.ApplyResources(this.mRestoreStatusLabel, "mRestoreStatusLabel");
            this.mRestoreStatusLabel.Name = "mRestoreStatusLabel";
            // 
            // mRestoreMsgList
            // 
            resources.ApplyResources(this.mRestoreMsgList, "mRestoreMsgList");
            this.mRestoreMsgList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.mFileColumn,
            this.mMessageColumn});
            this.mRestoreMsgList.FullRowSelect = true;
            this.mRestoreMsgList.MultiSelect = false;
            this.mRestoreMsgList.Name = "mRestoreMsgList";
            this.mRestoreMsgList.UseCompatibleStateImageBehavior = false;
            this.mRestoreMsgList.View = System.Windows.Forms.View.Details;
            this.mRestoreMsgList.SelectedIndexChanged += new System.EventHandler(this.mRestoreMsgList_SelectedIndexChanged);
            this.mRestoreMsgList.MouseMove += new System.Windows.Forms.MouseEventHandler(this.mRestoreMsgList_MouseMove);
            this.mRestoreMsgList.MouseLeave += new System.EventHandler(this.mRestoreMsgList_MouseLeave);
            // 
            // mFileColumn
            // 
            resources.ApplyResources(this.mFileColumn, "mFileColumn");
            // 
            // mMessageColumn
            // 
            resources.ApplyResources(this.mMessageColumn, "mMessageColumn");
            // 
            // mRestoreLocationLinkLabel
            // 
            resources.ApplyResources(this.mRestoreLocationLinkLabel, "mRestoreLocationLinkLabel");
            this.mRestoreLocationLinkLabel.Name = "mRestoreLocationLinkLabel";
            this.mRestoreLocationLinkLabel.TabStop = true;
            this.mRestoreLocationLinkLabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.mRestoreLocation_LinkClicked);
            // 
            // mRestoreResultLabel
            // 
            resources.ApplyResources(this.mRestoreResultLabel, "mRestoreResultLabel");
            this.mRestoreResultLabel.Name = "mRestoreResultLabel";
            // 
            // mRestoreStatus
            // 
            resources.ApplyResources(this.mRestoreStatus, "mRestoreStatus");
            this.mRestoreStatus.BackColor = System.Drawing.Color.Transparent;
            this.mRestoreStatus.Name = "mRestoreStatus";
            // 
            // mPic
            // 
            this.mPic.BackColor = System.Drawing.Color.Transparent;
            resources.ApplyResources(this.mPic, "mPic");
            this.mPic.Name = "mPic";
            this.mPic.TabStop = false;
            // 
            // mRestoreMsgLabel
            // 
            resources.ApplyResources(this.mRestoreMsgLabel, "mRestoreMsgLabel");
            this.mRestoreMsgLabel.BackColor = System.Drawing.Color.Transparent;
            this.mRestoreMsgLabel.Name = "mRestoreMsgLabel";
            // 
            // mRestoreLocation
            // 
            resources.ApplyResources(this.mRestoreLocation, "mRestoreLocation");
            this.mRestoreLocation.BackColor = System.Drawing.Color.Transparent;
            this.mRestoreLocation.Name = "mRestoreLocation";
            this.mRestoreLocation.TabStop = true;
            this.mRestoreLocation.UseCompatibleTextRendering = true;
            this.mRestoreLocation.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.mRestoreLocation_LinkClicked);
            // 
            // mRestoreMsgToolTip
            // 
            this.mRestoreMsgToolTip.AutoPopDelay = 5000;
            this.mRestoreMsgToolTip.InitialDelay = 1000;
            this.mRestoreMsgToolTip.ReshowDelay = 500;
            // 
            // mLeftPanel
            // 
            this.mLeftPanel.BackColor = System.Drawing.Color.Transparent;
            resources.ApplyResources(this.mLeftPanel, "mLeftPanel");
            this.mLeftPanel.ForeColor = System.Drawing.SystemColors.WindowText;
            this.mLeftPanel.Name = "mLeftPanel";
            // 
            // Complete
            // 
            this.BackColor = System.Drawing.Color.WhiteSmoke;
            this.Controls.Add(this.mLeftPanel);
            this.Controls.Add(this.mRightPanel);
            this.Name = "Complete";
            this.ScrollBars = System.Windows.Forms.ScrollBars.None;
            resources.ApplyResources(this, "$this");
            this.PageEnter += new OneClickRestore.PageEventHandler(this.Complete_PageEnter);
            this.mRightPanel.ResumeLayout(false);
            this.mRightPanel.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.mPic)).EndInit();
            this.ResumeLayout(false);

		}
		#region Component Designer generated code
		/// <summary>
		/// Runs after InitializeComponent because it styles existing controls; mRestoreMsgLabel's
		/// designer text is used as a format string whose {0} receives the product name.
		/// </summary>
		private void DoBranding()
		{
			OCRBranding ocrBranding = OCRBranding.Instance;		   

			ocrBranding.SetFont(this);
			ocrBranding.SetWindowBackground(this);
			ocrBranding.SetPanelImage(this.mLeftPanel);
			this.mProductName = ocrBranding.GetName(OCRBranding.NameType.OneClickRestore);
			this.mRestoreMsgLabel.Text = String.Format(this.mRestoreMsgLabel.Text, this.mProductName);
			ocrBranding.SetImage(this.mPic);
		}


        /// <summary>
        /// Created in InitializeComponent to own the tooltip, and disposed in Dispose.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
		public Complete()
		{
            // The UI culture is set before the resource manager is used and before
            // InitializeComponent, so localized resources load; a missing setting gives a null
            // name, which the CultureInfo constructor rejects.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(ConfigurationManager.AppSettings["CurrentUICulture"]);
            resources = new ResourceManager ("OneClickRestore.FormStrings", Assembly.GetExecutingAssembly());
			InitializeComponent();
			this.DoBranding();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Repeated calls do nothing once the control reports itself disposed.
			if(!this.IsDisposed)
			{
				try
				{
					if(disposing)
					{
						if( components != null )
						{
							components.Dispose();
						}
					}
				}
				finally
				{
					// A failure in the base disposal is logged rather than rethrown.
					try
					{
						base.Dispose(disposing);
					}
					catch(Exception e)
					{
						DBG.ERROR("Complete::Dispose() - " + e.ToString());
					}
				}
			}
		}



        /// <summary>
        /// Expects the four keys in the frame's Tag; "user_cancelled" must hold a bool, since
        /// unboxing a missing entry throws. The list and details are cleared first so re-entering
        /// the page shows no stale rows.
        /// </summary>
        private void Complete_PageEnter(object sender, PageEventArgs e)
        {
            Hashtable info = (Hashtable)this.Frame.Tag;

            string restorePath = (string)info["destination_folder"];
            bool userCancelled = (bool)info["user_cancelled"];
            ArrayList restoreErrors = (ArrayList)info["restore_errors"];
            ArrayList restoreMsg = (ArrayList)info["restore_msg"];

            this.mRestoreMsgList.Items.Clear();
            this.mRestoreMsgList.Visible = false;
            this.mRestoreMsgDetails.Text = string.Empty;
            this.mRestoreMsgDetails.Visible = false;
        
            // An empty path means the restore went to the original location; a LinkArea of length
            // zero leaves no clickable text.
            if (restorePath == string.Empty)
            {
                this.mRestoreLocation.Text = resources.GetString("OriginalLocation.Text");
                this.mRestoreLocation.LinkArea = new LinkArea(0, 0);
            }
            else
            {
                // The link starts at the first "{" of the template. For example, "Restored to {0}"
                // gives 12, and a path "C:\R" makes characters 12 to 15 the link.
                int iStart = resources.GetString("RestoredLocation.Text").IndexOf("{");
                string str = String.Format(resources.GetString("RestoredLocation.Text"),
                    restorePath );
                this.mRestoreLocation.LinkArea = new LinkArea(iStart, restorePath.Length);
                this.mRestoreLocation.Text = str;
            }


            // Cancel takes priority. If there are errors without a cancel, DisplayErrors sets the
            // headline; if cancelled with errors, the cancelled headline and label stay.
            if(userCancelled)
            {
                this.mRestoreStatus.Text = resources.GetString("RestoreCancelled.Text").ToUpper();
                this.mRestoreMsgLabel.Visible = true;
                this.mRestoreMsgLabel.Text = resources.GetString("AllFilesNotRestored.Text");
     
            }
            else if((restoreErrors == null) || (restoreErrors.Count == 0))
            {
                this.mRestoreStatus.Text = resources.GetString("RestoreComplete.Text").ToUpper();
                this.mRestoreMsgLabel.Visible = false;
             }

            // Errors are listed before messages, so their rows come first and DisplayMsg can
            // append to the label text they set.
            if((restoreErrors != null) && (restoreErrors.Count > 0))
            {
                DisplayErrors(restoreErrors, userCancelled); 
            }

            if((restoreMsg != null) && (restoreMsg.Count > 0))
            {
                // True when DisplayErrors has already written the label, so the message notice is
                // appended instead of replacing it.
                bool bAppend = false;
                if((restoreErrors != null) && (restoreErrors.Count > 0))
                    bAppend = true;

                DisplayMsg(restoreMsg,bAppend); 
            }

            // The hint is added once, after every branch has settled the label text.
            if (this.mRestoreMsgLabel.Visible == true)
                this.mRestoreMsgLabel.Text +=  "  " + resources.GetString("SelectForMoreInfo.Text");
        }



        /// <summary>
        /// This is the last page, so going forward ends the application.
        /// </summary>
        public override bool GoNextPage()
        {
            Application.Exit();
            return true;
        }

        #endregion
		
		/// <summary>
		/// Opens the destination folder with the "explore" verb; nothing happens for an empty path.
		/// </summary>
		private void mRestoreLocation_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			Hashtable info = (Hashtable)this.Frame.Tag;
			string restorePath = (string)info["destination_folder"];
			if((restorePath.Length != 0) && this.mRestoreLocationLinkLabel.Enabled)
			{
				ShellExecuteA(0, "explore", restorePath, null, null, SW_SHOWNORMAL);
			}
		}



        /// <summary>
        /// Picks the text under the pointer: past the first column's width it uses the message
        /// subitem, otherwise the file name.
        /// </summary>
        private void mRestoreMsgList_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            ListViewItem lvi = this.mRestoreMsgList.GetItemAt(e.X,e.Y);
            string str = null;
            if(lvi != null)
            {
                if (e.X > this.mRestoreMsgList.Columns[0].Width)
                {
                    str = lvi.SubItems[1].Text;
                }
                else
                {
                    str = lvi.SubItems[0].Text;
                }
           }

            if (str == null)
            {
                // Away from the rows no tip shows.
                mRestoreMsgToolTip.Hide(this.mRestoreMsgList);
            }
            else
            {
                try
                {
                    // The text is wrapped about every 50 characters, breaking after the next
                    // backslash at or past that point, or else after a space. Each insert shifts
                    // by the count already added. For a 120-character path with backslashes at 55
                    // and 110, "\r" goes in at 56, then at 110+1+1=112, and x reaches 160 and
                    // stops.
                    string original = str;
                    int x = 50;

                    while (x < original.Length)
                    {
                        int y = original.IndexOf("\\", x);
                        if (y > 0)
                        {
                            x = y;
                        }
                        else
                        {
                            int z = original.IndexOf(" ", x);
                            if (z > 0)
                            {
                                x = z;
                            }
                            else
                            {
                                break;
                            }
                        }
                        str = str.Insert(x + 1 + str.Length - original.Length, "\r");
                        x += 50;
                    }

                    mRestoreMsgToolTip.IsBalloon = false;
                    // The tip is drawn two row heights below the hovered row's top, so it does not
                    // cover the row.
                    mRestoreMsgToolTip.Show(str, this.mRestoreMsgList, e.X, lvi.Position.Y + (lvi.Bounds.Height * 2));
                }

                catch
                {

                }
            }
        }
        private void mRestoreMsgList_MouseLeave(object sender, System.EventArgs e)
        {
            mRestoreMsgToolTip.Hide(this.mRestoreMsgList);
        }

        /// <summary>
        /// The third subitem has no column header, so the description is not shown in the list and
        /// appears only here; an empty selection clears the box.
        /// </summary>
        private void mRestoreMsgList_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            System.Windows.Forms.ListView listView = (System.Windows.Forms.ListView)sender;
            string str = null;
            if (listView.SelectedItems.Count > 0)
                str = listView.SelectedItems[0].SubItems[2].Text;
            if (str == null)
                str = String.Empty;
            this.mRestoreMsgDetails.Text = str; 
        }

        /// <summary>
        /// Makes the list area visible and adds one row per RestoreMsg with file, message and
        /// description.
        /// </summary>
        private void DisplayMsg(ArrayList restoreMsg ,bool bAppend)
        {

            this.mRestoreMsgLabel.Visible = true;
            this.mRestoreMsgList.Visible = true;
            this.mRestoreMsgDetails.Visible = true;
            if (bAppend)
            {
                this.mRestoreMsgLabel.Text +=  "  " + resources.GetString("RestoreAdditionalMessage.Text");
            }
            else
            {
                this.mRestoreMsgLabel.Text = resources.GetString("RestoreAdditionalMessage.Text");
            }

            foreach (RestoreMsg err in restoreMsg)
            {
                ListViewItem lvi = new ListViewItem(err.FileName);
                lvi.SubItems.Add(err.Msg);
                lvi.SubItems.Add(err.Desc);
                this.mRestoreMsgList.Items.Add(lvi);

            }
        }
        /// <summary>
        /// When cancelled, the headline and label set by Complete_PageEnter are kept and only the
        /// rows are added.
        /// </summary>
        private void DisplayErrors(ArrayList restoreErrors,bool bUserCancelled)
        {
            this.mRestoreMsgLabel.Visible = true;
            this.mRestoreMsgList.Visible = true;
            this.mRestoreMsgDetails.Visible = true;

            if (!(bUserCancelled))
            {
                this.mRestoreStatus.Text = resources.GetString("RestoreError.Text").ToUpper();
                this.mRestoreMsgLabel.Text = String.Format(resources.GetString("RestoreErrorMessage.Text"), this.mProductName);
            }

            foreach (RestoreMsg err in restoreErrors)
            {
                ListViewItem lvi = new ListViewItem(err.FileName);

                lvi.SubItems.Add(err.Msg);
                lvi.SubItems.Add(err.Desc);
                this.mRestoreMsgList.Items.Add(lvi);
            }
        }
    }

    /// <summary>
    /// Holds one list row: file name, short message and detail. The parameterless constructor
    /// leaves all three as empty strings, and nothing changes them afterwards.
    /// </summary>
    [PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
    [PermissionSet(SecurityAction.InheritanceDemand, Name = "FullTrust")]
    public class RestoreMsg
    {
        private string mFileName = string.Empty;
        private string mMsg = string.Empty;
        private string mDesc = string.Empty;

        public string FileName
        {
            get
            {
                return mFileName;
            }
        }
        public string Msg
        {
            get
            {
                return mMsg;
            }
        }
        public string Desc
        {
            get
            {
                return mDesc;
            }
        }

        public RestoreMsg()
        {
        }

        public RestoreMsg(string fName, string msg,string desc)
        {
            mFileName = fName;
            mMsg = msg;
            mDesc = desc;      
        }
    }
}
