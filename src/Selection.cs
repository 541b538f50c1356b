/*
 * Restores a chosen backup job by copying or decrypting its files, running the work on a
 * thread-pool worker while a modal progress window stays open. GetTrueSourcePath and GetBackupPlan
 * resolve the folder the user picks to a plan folder under the Gartelix folder. An empty
 * mRestorePath sends each file back to the path encoded in its backup folder names, such as "C_"
 * for drive C:. GoNextPage runs DoOneClickRestore, whose worker finds the plan and root paths,
 * checks free space, sets the plan version and key, and walks the folders with RestoreFiles;
 * dialogs the worker needs go through ShowOnPageThread. Errors and notes collect in two lists that
 * GoNextPage hands to the Complete page through the Hashtable in Frame.Tag, and Clear resets the
 * per-run flags before and after each run.
 */
using System;
using System.Drawing;
using System.Data;
using System.Windows.Forms;
using System.ComponentModel;
using Microsoft.Win32;
using System.Text.RegularExpressions;
using System.Collections;
using System.IO;
using System.Management;
using Gartelix;
using System.Threading;
using System.Configuration;
using System.Globalization;
using System.Resources;
using System.Reflection;
using System.Text;
using System.Security.Permissions;
using System.Runtime.InteropServices;

namespace OneClickRestore
{
    /// <summary>
    /// Both demands require full trust: LinkDemand applies to any code that links to this class,
    /// and InheritanceDemand applies to any class that derives from it.
    /// </summary>
    [PermissionSet(SecurityAction.LinkDemand, Name="FullTrust")]
    [PermissionSet(SecurityAction.InheritanceDemand, Name="FullTrust")]
    public class Selection : Page
    {
        private System.Windows.Forms.Label mJobLocationPromptLabel;
        private System.Windows.Forms.Label mJobLocationSelectionLabel;
        private System.Windows.Forms.LinkLabel mJobLocationLinkLabel;
        private System.Windows.Forms.Label mRestoreLocationSelectionLabel;
        private System.Windows.Forms.Label mJobLocationLabel;
        private System.Windows.Forms.Label mRestoreLocationLabel;
        /// <summary>
        /// Checked by default, so a run restores to the original locations unless the user picks a
        /// folder with mNewRestoreLocRadioBtn.
        /// </summary>
        private System.Windows.Forms.RadioButton mOriginalLocRadioBtn;
        /// <summary>
        /// Its Text is replaced by the chosen folder. DoSelectRestoreFolder compares that text with
        /// the resource default to tell whether a folder was ever chosen.
        /// </summary>
        private System.Windows.Forms.RadioButton mNewRestoreLocRadioBtn;
        private System.Windows.Forms.Panel mRightPanel;
        private System.Windows.Forms.Panel mLeftPanel;
        private System.Windows.Forms.Label mRestoreLocationPromptLabel;
        private ResourceManager resourcesFormStrings = new ResourceManager("OneClickRestore.FormStrings", Assembly.GetExecutingAssembly());
        /// <summary>
        /// Culture named by the CurrentCulture app setting, passed explicitly to the strings the
        /// worker writes to the progress window. It is built during field initialization, so a
        /// missing or unknown setting makes construction throw.
        /// </summary>
        CultureInfo ci = new CultureInfo(ConfigurationManager.AppSettings["CurrentCulture"], false);
        /// <summary>
        /// One dialog shared by both pickers. Each picker sets Description, RootFolder,
        /// SelectedPath and ShowNewFolderButton again before showing it, so neither inherits the
        /// other's settings.
        /// </summary>
        private System.Windows.Forms.FolderBrowserDialog mFolderBrowserDialog = new FolderBrowserDialog();
        /// <summary>
        /// Chosen job folder. It stays empty until PageEnter or the link finds one, and GoNextPage
        /// refuses to run while it is empty.
        /// </summary>
        private string mJobPath = string.Empty;
        /// <summary>
        /// Restore target. Empty means the original locations, which SetOriginalPath rebuilds for
        /// each folder.
        /// </summary>
        private string mRestorePath = string.Empty;
        /// <summary>
        /// Path up to and including the Gartelix folder, set by GetBackupRootPath. The store
        /// locations of encrypted files are resolved under it.
        /// </summary>
        private string mBackupRootPath = string.Empty;
        /// <summary>
        /// Plan folder one segment below Gartelix, recomputed by the worker on each run.
        /// SetOriginalPath and CheckDiskSpace strip it from source paths.
        /// </summary>
        private string mBackupPlanPath = string.Empty;
        /// <summary>
        /// Backing store of SelectedPath. GetBackupPlan returns it as it stands when
        /// SubFolderConfirm closes, and nothing in this class resets it.
        /// </summary>
        private string mSelectedPath = string.Empty;
        private string mProductName;
        /// <summary>
        /// RestoreMsg entries for failed folders and files, handed to Complete under
        /// restore_errors.
        /// </summary>
        private System.Collections.ArrayList mRestoreErrors = new ArrayList();
        /// <summary>
        /// Informational RestoreMsg entries, such as a restore into a user profile folder that does
        /// not yet exist.
        /// </summary>
        private System.Collections.ArrayList mRestoreMsg = new ArrayList();
        /// <summary>
        /// Stops the depth-first scan of CheckV1Encryption at the first real backed-up file.
        /// </summary>
        private bool bFileFound = false;
        /// <summary>
        /// Chooses between RestoreEncryptedFiles and RestoreNonEncryptedFiles for every folder.
        /// </summary>
        private bool bEncrypted = false;
        /// <summary>
        /// Set when the plan folder has no ReadMe.xml. It makes DoDecryptFile use the key fallback
        /// chain of DoV1DecryptFile.
        /// </summary>
        private bool bV1 = false;
        /// <summary>
        /// Password from GetPasswordDialog, used once to decrypt mEncryptedKey into mEncryptionKey.
        /// </summary>
        private string mPassword = string.Empty;
        private string mEncryptedKey = string.Empty;
        /// <summary>
        /// Working key for every decryption. Once DoV1DecryptFile finds a key that works, the key
        /// stays here, so later files skip the fallback chain.
        /// </summary>
        private string mEncryptionKey = string.Empty;
        /// <summary>
        /// Key typed into SerialNumberForm. It is kept so the prompt is not shown again after a key
        /// is entered, until Clear(true).
        /// </summary>
        private string mUserEncryptionKey = string.Empty;
        /// <summary>
        /// ProductKey value read from the registry, cached after the first successful read.
        /// </summary>
        private string mRegistryEncryptionKey = string.Empty;
        /// <summary>
        /// Set once the registry read failed or gave an empty value, so later files go straight to
        /// the user key instead of reading the registry again.
        /// </summary>
        private bool bNoRegistryEncryptionKey = false;
        private string DocumentsAndSettings = string.Empty;
        /// <summary>
        /// Names the scans test for. The metadata file names are skipped when restoring, and the DO
        /// NOT MODIFY!!.txt marker next to a plan folder is what makes GetBackupPlan accept that
        /// plan.
        /// </summary>
        private string GartelixFolder = "Gartelix";
        private string LastBackupTimeLbt = "lastbackuptime.lbt";
        private string ManifestDb3 = "manifest.db3";
        private string ReadMeXml = "ReadMe.xml";
        private string DoNotModifyTxt = "DO NOT MODIFY!!.txt";
        /// <summary>
        /// Fixed key string, tried only as the last fallback in DoV1DecryptFile.
        /// </summary>
        private string dummyKey = "DUMMYAA000-0000-1111-2222-3333-4444";
        /// <summary>
        /// Matches any name holding an '@' followed by a stamp of the form dddd-dd-ddTdd;dd;dd.
        /// Both restore loops skip such files, and CheckV1Encryption does not test for them.
        /// </summary>
        private Regex mInstanceNameRegex = new Regex(@"^.*@(\d\d\d\d-\d\d-\d\dT\d\d;\d\d;\d\d).*$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Created anew by each DoOneClickRestore and passed to the worker, which uses it as its
        /// IProgressCallback.
        /// </summary>
        private ProgressWindow progressWnd = null;
        private IProgressCallback progressCallback;
        /// <summary>
        /// Count of files restored in this run, shown through SetStatus. It is reset when the
        /// worker starts.
        /// </summary>
        private int mProgressCount = 0;
        /// <summary>
        /// Set when the user cancels a prompt or aborts the progress window. Every restore loop
        /// checks it and returns.
        /// </summary>
        private bool bUserCancelled = false;
        /// <summary>
        /// Keeps GoNextPage from moving to Complete. It is set for an invalid folder, too little
        /// space, an exception in the worker or a cancelled password or key prompt, but not for an
        /// abort from the progress window.
        /// </summary>
        private bool bCancelRestore = false;
        /// <summary>
        /// Set by YesToAll in PromptToRestore. After that, existing files are overwritten without
        /// asking.
        /// </summary>
        private bool bOverwriteAll = false;
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Sets the UI culture before InitializeComponent, because ApplyResources loads control
        /// texts for the current UI culture.
        /// </summary>
        public Selection()
        {
            // Set the Current Culture and Current UI Culture of current thread
            System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(ConfigurationManager.AppSettings["CurrentUICulture"]);
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();

            // Display the Product Branding Info
            DoBranding();

            // UserDataPath throws ArgumentException when the desktop path splits into fewer than
            // two parts, and construction then fails.
            DocumentsAndSettings = UserDataPath();
        }

        // Override the Dispose method to catch exceptions.
        protected override void Dispose(bool disposing)
        {
            // The IsDisposed check makes a second call do nothing.
            if (!this.IsDisposed) 
            {
                try 
                {
                    if (disposing)
                    {
                        if (components != null) 
                        {
                            components.Dispose();
                        }
                    }				
                }
                finally 
                {
                    // base.Dispose runs in the finally block even when disposing the components
                    // throws. An exception from base.Dispose is logged as an error and not
                    // rethrown.
                    try 
                    {
                        base.Dispose(disposing);
                    }
                    catch (Exception e)
                    {
                        DBG.ERROR("Selection::Dispose() - " + e.ToString());						
                    }
                }
            }
        }

        /// <summary>
        /// Applies the brand font, background and left-panel image. It also keeps the product name
        /// used as the progress window title and inside messages.
        /// </summary>
        private void DoBranding() 
        {
            OCRBranding brand = OCRBranding.Instance;
            brand.SetFont(this);
            brand.SetWindowBackground(this);
            brand.SetPanelImage(this.mLeftPanel);
            mProductName = brand.GetName(OCRBranding.NameType.OneClickRestore);
        }

        /// <summary>
        /// Designer layout: control texts and positions come from this page's resources. Four
        /// handlers are wired here: both radio buttons, the job link and PageEnter.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Selection));
            this.mJobLocationPromptLabel = new System.Windows.Forms.Label();
            this.mJobLocationSelectionLabel = new System.Windows.Forms.Label();
            this.mRightPanel = new System.Windows.Forms.Panel();
            this.mOriginalLocRadioBtn = new System.Windows.Forms.RadioButton();
            this.mRestoreLocationLabel = new System.Windows.Forms.Label();
            this.mJobLocationLabel = new System.Windows.Forms.Label();
            this.mRestoreLocationSelectionLabel = new System.Windows.Forms.Label();
            this.mRestoreLocationPromptLabel = new System.Windows.Forms.Label();
            this.mJobLocationLinkLabel = new System.Windows.Forms.LinkLabel();
            this.mNewRestoreLocRadioBtn = new System.Windows.Forms.RadioButton();
            this.mLeftPanel = new System.Windows.Forms.Panel();
            this.mRightPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // mJobLocationPromptLabel
            // 
            this.mJobLocationPromptLabel.BackColor = System.Drawing.Color.Transparent;
            resources.ApplyResources(this.mJobLocationPromptLabel, "mJobLocationPromptLabel");
            this.mJobLocationPromptLabel.Name = "mJobLocationPromptLabel";
            // 
            // mJobLocationSelectionLabel
            // 
            this.mJobLocationSelectionLabel.BackColor = System.Drawing.Color.Transparent;
            resources.ApplyResources(this.mJobLocationSelectionLabel, "mJobLocationSelectionLabel");
            this.mJobLocationSelectionLabel.Name = "mJobLocationSelectionLabel";
            // 
            // mRightPanel
            // 
            this.mRightPanel.BackColor = System.Drawing.Color.White;
            this.mRightPanel.Controls.Add(this.mOriginalLocRadioBtn);
            this.mRightPanel.Controls.Add(this.mRestoreLocationLabel);
            this.mRightPanel.Controls.Add(this.mJobLocationLabel);
            this.mRightPanel.Controls.Add(this.mRestoreLocationSelectionLabel);
            this.mRightPanel.Controls.Add(this.mRestoreLocationPromptLabel);
            this.mRightPanel.Controls.Add(this.mJobLocationLinkLabel);
            this.mRightPanel.Controls.Add(this.mJobLocationSelectionLabel);
            this.mRightPanel.Controls.Add(this.mJobLocationPromptLabel);
            this.mRightPanel.Controls.Add(this.mNewRestoreLocRadioBtn);
            resources.ApplyResources(this.mRightPanel, "mRightPanel");
            this.mRightPanel.Name = "mRightPanel";
            // 
            // mOriginalLocRadioBtn
            // 
            this.mOriginalLocRadioBtn.BackColor = System.Drawing.Color.Transparent;
            resources.ApplyResources(this.mOriginalLocRadioBtn, "mOriginalLocRadioBtn");
            this.mOriginalLocRadioBtn.Checked = true;
            this.mOriginalLocRadioBtn.Name = "mOriginalLocRadioBtn";
            this.mOriginalLocRadioBtn.TabStop = true;
            this.mOriginalLocRadioBtn.UseVisualStyleBackColor = false;
            this.mOriginalLocRadioBtn.Click += new EventHandler(this.mOriginalLocRadioBtn_Click);
            // 
            // mRestoreLocationLabel
            // 
            this.mRestoreLocationLabel.BackColor = System.Drawing.Color.Transparent;
            resources.ApplyResources(this.mRestoreLocationLabel, "mRestoreLocationLabel");
            this.mRestoreLocationLabel.Name = "mRestoreLocationLabel";
            // 
            // mJobLocationLabel
            // 
            this.mJobLocationLabel.BackColor = System.Drawing.Color.Transparent;
            resources.ApplyResources(this.mJobLocationLabel, "mJobLocationLabel");
            this.mJobLocationLabel.Name = "mJobLocationLabel";
            // 
            // mRestoreLocationSelectionLabel
            // 
            this.mRestoreLocationSelectionLabel.BackColor = System.Drawing.Color.Transparent;
            resources.ApplyResources(this.mRestoreLocationSelectionLabel, "mRestoreLocationSelectionLabel");
            this.mRestoreLocationSelectionLabel.Name = "mRestoreLocationSelectionLabel";
            // 
            // mRestoreLocationPromptLabel
            // 
            this.mRestoreLocationPromptLabel.BackColor = System.Drawing.Color.Transparent;
            resources.ApplyResources(this.mRestoreLocationPromptLabel, "mRestoreLocationPromptLabel");
            this.mRestoreLocationPromptLabel.Name = "mRestoreLocationPromptLabel";
            // 
            // mJobLocationLinkLabel
            // 
            this.mJobLocationLinkLabel.BackColor = System.Drawing.Color.Transparent;
            resources.ApplyResources(this.mJobLocationLinkLabel, "mJobLocationLinkLabel");
            this.mJobLocationLinkLabel.Name = "mJobLocationLinkLabel";
            this.mJobLocationLinkLabel.TabStop = true;
            this.mJobLocationLinkLabel.UseCompatibleTextRendering = true;
            this.mJobLocationLinkLabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.mJobLocationLinkLabel_LinkClicked);
            // 
            // mNewRestoreLocRadioBtn
            // 
            this.mNewRestoreLocRadioBtn.BackColor = System.Drawing.Color.Transparent;
            resources.ApplyResources(this.mNewRestoreLocRadioBtn, "mNewRestoreLocRadioBtn");
            this.mNewRestoreLocRadioBtn.Cursor = System.Windows.Forms.Cursors.Hand;
            this.mNewRestoreLocRadioBtn.ForeColor = System.Drawing.Color.Blue;
            this.mNewRestoreLocRadioBtn.Name = "mNewRestoreLocRadioBtn";
            this.mNewRestoreLocRadioBtn.UseVisualStyleBackColor = false;
            this.mNewRestoreLocRadioBtn.Click += new EventHandler(this.mNewFolderRadioBtn_Click);
            // 
            // mLeftPanel
            // 
            this.mLeftPanel.BackColor = System.Drawing.Color.Transparent;
            resources.ApplyResources(this.mLeftPanel, "mLeftPanel");
            this.mLeftPanel.ForeColor = System.Drawing.SystemColors.WindowText;
            this.mLeftPanel.Name = "mLeftPanel";
            // 
            // Selection
            // 
            this.BackColor = System.Drawing.Color.WhiteSmoke;
            this.Controls.Add(this.mRightPanel);
            this.Controls.Add(this.mLeftPanel);
            resources.ApplyResources(this, "$this");
            this.Name = "Selection";
            this.ScrollBars = System.Windows.Forms.ScrollBars.None;
            this.PageEnter += new PageEventHandler(this.Selection_PageEnter);
            this.mRightPanel.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        /// <summary>
        /// Clear(false) resets only the per-run lists and flags. Clear(true) also drops the
        /// version, encryption and key state; it runs when a different job folder is chosen, so
        /// keys from the old plan are not reused. Otherwise cached user and registry keys survive
        /// between runs.
        /// </summary>
        private void Clear(bool bAll)
        {
            mRestoreErrors.Clear();
            mRestoreMsg.Clear();
            bCancelRestore = bUserCancelled = bOverwriteAll = false;
            if (bAll)
            {
                bNoRegistryEncryptionKey = bEncrypted = bFileFound = bV1 = false;
                mBackupPlanPath = mPassword = mEncryptedKey = mEncryptionKey = mUserEncryptionKey = mRegistryEncryptionKey = string.Empty;
            }
        }

        /// <summary>
        /// Resets per-run state on entry. When no job folder is chosen yet, it looks for a plan
        /// under the working directory with failure messages turned off; the SubFolderConfirm and
        /// SelectBackupPlan dialogs inside GetBackupPlan can still appear.
        /// </summary>
        private void Selection_PageEnter(object sender, PageEventArgs e)
        {
            Clear(false);

            if (mJobPath == string.Empty)
            {
                string bkupPlan = GetBackupPlan(Directory.GetCurrentDirectory(), false);

                if (bkupPlan != string.Empty)
                {
                    this.mJobLocationLinkLabel.Text = mJobPath = bkupPlan;
                    // The link area covers the whole path, so clicking any part of it opens the
                    // folder picker again.
                    this.mJobLocationLinkLabel.LinkArea = new LinkArea(0, this.mJobLocationLinkLabel.Text.Length);
                }
            }
        }

        /// <summary>
        /// Runs the restore and returns false in every case. The only move to the next page is the
        /// Go call, which is skipped when bCancelRestore is set, so the user stays here after a
        /// failed check, an error or a cancelled prompt.
        /// </summary>
        public override bool GoNextPage()
        {
            this.resourcesFormStrings = new ResourceManager("OneClickRestore.FormStrings", Assembly.GetExecutingAssembly());
            if (mJobPath == string.Empty) 
            {
                MessageBox.Show(this.Parent, resourcesFormStrings.GetString("NoJobLocSelectedMessage.Text"), resourcesFormStrings.GetString("NoJobLocSelectedCaption.Text"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            mRestoreErrors.Clear();
            // Results for the Complete page pass through the Hashtable stored in Frame.Tag.
            Hashtable hstFrame = (Hashtable) Frame.Tag;

            Cursor.Current = Cursors.WaitCursor;

            // Returns only after the modal progress window has closed.
            this.DoOneClickRestore();

            Cursor.Current = Cursors.Default;

            if (!bCancelRestore)
            {
                // mRestorePath is passed as is, so an empty value stands for the original
                // locations.
                hstFrame["destination_folder"] = mRestorePath;
                hstFrame["restore_errors"] = mRestoreErrors;
                hstFrame["restore_msg"] = mRestoreMsg;
                hstFrame["user_cancelled"] = bUserCancelled;
                Go(typeof(Complete));
            }

            // The Hashtable holds the same ArrayList objects, so this Clear also empties the lists
            // stored there.
            Clear(false);

            return false;
        }

        private void mJobLocationLinkLabel_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
        {
            DoSelectJobFolder();
        }

        /// <summary>
        /// Lets the user pick a job folder, starting from the current one, without a New Folder
        /// button. Only a resolved, non-empty path that differs from the current job replaces it
        /// and calls Clear(true). Cancelling, or resolving to the same plan, keeps the old state.
        /// </summary>
        private void DoSelectJobFolder()
        {
            mFolderBrowserDialog.Description = resourcesFormStrings.GetString("JobLocationDescription.Text");
            mFolderBrowserDialog.RootFolder = Environment.SpecialFolder.Desktop;
            if (mJobPath != string.Empty)
            {
                mFolderBrowserDialog.SelectedPath = mJobPath;
            }
            else
            {
                // With no job chosen yet, SelectedPath gets the enum name text of RootFolder.
                mFolderBrowserDialog.SelectedPath = mFolderBrowserDialog.RootFolder.ToString();
            }
            mFolderBrowserDialog.ShowNewFolderButton = false;

            try
            {
                DialogResult result = mFolderBrowserDialog.ShowDialog();

                if (result == DialogResult.OK)
                {
                    // May show its own messages or dialogs. It returns an empty string when the
                    // choice is not a usable plan.
                    string sourcePath = GetTrueSourcePath(mFolderBrowserDialog.SelectedPath);

                    if (sourcePath != string.Empty
                        && sourcePath != mJobPath)
                    {
                        this.mJobLocationLinkLabel.Text = mJobPath = sourcePath;
                        this.mJobLocationLinkLabel.LinkArea = new LinkArea(0, mJobPath.Length);

                        Clear(true);
                    }
                }
            }
            catch (SEHException SEHe)
            {
                // A native SEHException from the folder dialog gets the branded hotfix message
                // with a link label. This catch must stay ahead of the general one to be reached.
                DBG.ERROR("OneClickRestore.Selection::DoSelectJobFolder - " + SEHe.ToString());
                string strHere = resourcesFormStrings.GetString("Here.Text");
                string strURL = "http://support.microsoft.com/kb/941132";
                string strBranding = OCRBranding.Instance.GetName(OCRBranding.NameType.AutoBackup);
                MessageBoxWithLinkLabel msgLink = new MessageBoxWithLinkLabel(resourcesFormStrings.GetString("InstallHotFixTitle.Text"), string.Format(resourcesFormStrings.GetString("InstallHotFix.Text"), strBranding, strHere), strHere, strURL, null);
                msgLink.ShowDialog();
            }
            catch (Exception ex)
            {
                // Any other failure is only logged, and the job folder stays as it was.
                DBG.ERROR("OneClickRestore.Selection::DoSelectJobFolder - " + ex.ToString());
            }
        }

        private void mOriginalLocRadioBtn_Click(object sender, EventArgs e)
        {
            // Switching to the original location only clears the path. The other radio button
            // keeps showing the last folder chosen.
            mRestorePath = string.Empty;
        }

        private void mNewFolderRadioBtn_Click(object sender, EventArgs e)
        {
            DoSelectRestoreFolder();
        }

        /// <summary>
        /// Uses the same picker as for the job folder, but with a New Folder button and no path
        /// resolution. The chosen folder is used directly as the restore root.
        /// </summary>
        private void DoSelectRestoreFolder()
        {
            mFolderBrowserDialog.Description = resourcesFormStrings.GetString("RestoreLocationDescription.Text");
            mFolderBrowserDialog.RootFolder = Environment.SpecialFolder.Desktop;
            if (mRestorePath != string.Empty)
            {
                mFolderBrowserDialog.SelectedPath = mRestorePath;
            }
            else
            {
                mFolderBrowserDialog.SelectedPath = mFolderBrowserDialog.RootFolder.ToString();
            }
            mFolderBrowserDialog.ShowNewFolderButton = true;

            try
            {
                DialogResult result = mFolderBrowserDialog.ShowDialog();

                if (result == DialogResult.OK)
                {
                    mRestorePath = mFolderBrowserDialog.SelectedPath;
                    mNewRestoreLocRadioBtn.Text = mRestorePath;
                }
                else
                {
                    // On cancel, the form's own resources give the default radio text. If the text
                    // still matches, no folder was ever chosen, so the original-location button is
                    // checked again; otherwise the previous folder and mRestorePath stay.
                    ResourceManager MyResources = new ResourceManager("OneClickRestore.Selection", Assembly.GetExecutingAssembly());

                    if (mNewRestoreLocRadioBtn.Text == MyResources.GetString("mNewRestoreLocRadioBtn.Text"))
                        mOriginalLocRadioBtn.Checked = true;
                }
            }
            catch (SEHException SEHe)
            {
                DBG.ERROR("OneClickRestore.Selection::DoSelectRestoreFolder - " + SEHe.ToString());
                string strHere = resourcesFormStrings.GetString("Here.Text");
                string strURL = "http://support.microsoft.com/kb/941132";
                string strBranding = OCRBranding.Instance.GetName(OCRBranding.NameType.AutoBackup);
                MessageBoxWithLinkLabel msgLink = new MessageBoxWithLinkLabel(resourcesFormStrings.GetString("InstallHotFixTitle.Text"), string.Format(resourcesFormStrings.GetString("InstallHotFix.Text"), strBranding, strHere), strHere, strURL, null);
                msgLink.ShowDialog();
            }
            catch (Exception ex)
            {
                DBG.ERROR("OneClickRestore.Selection::DoSelectRestoreFolder - " + ex.ToString());
            }
        }

        /// <summary>
        /// Queues the restore on the thread pool with the progress window as its state, then shows
        /// that window modally. The modal loop keeps pumping messages, which lets the worker's
        /// ShowOnPageThread calls run on this thread. After ShowDialog returns, it waits one second
        /// and calls Close.
        /// </summary>
        private void DoOneClickRestore()
        {
            this.progressWnd = new ProgressWindow();
            this.progressWnd.Text = mProductName;
            ThreadPool.QueueUserWorkItem(this.DoOneClickRestoreProc, this.progressWnd);
            this.progressWnd.ShowDialog();
            Thread.Sleep(1000);
            this.progressWnd.Close();
        }

        /// <summary>
        /// Shows a message or dialog of the restore's worker thread on this page's own thread:
        /// under Mono, a window of a worker thread may not get its clicks, and windows of two
        /// threads drawing at once can crash the process.
        /// </summary>
        private DialogResult ShowOnPageThread(Func<DialogResult> show)
        {
            // Invoke blocks the worker until the delegate returns on the page thread, so the
            // worker reads each dialog result in order.
            return (DialogResult)this.Invoke(show);
        }

        /// <summary>
        /// Worker body, run once per GoNextPage on a pool thread; status is the ProgressWindow.
        /// bCancelRestore is set for an invalid job folder, too little space, a cancelled prompt or
        /// any exception. An abort from the progress window only sets bUserCancelled, in the
        /// finally block.
        /// </summary>
        private void DoOneClickRestoreProc(object status)
        {
            try
            {
                // Set the Current Culture and Current UI Culture of current thread
                System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(ConfigurationManager.AppSettings["CurrentUICulture"]);
                this.progressCallback = status as IProgressCallback;
                this.progressCallback.Begin(0, 1);
                mProgressCount = 0;
                Cursor.Current = Cursors.WaitCursor;

                // Get the Backup Plan path & the Backup Root path
                this.mBackupPlanPath = this.GetBackupPlanPath(this.mJobPath);
                // Must follow the plan path. An empty mBackupRootPath is the only test of the job
                // folder made here.
                this.GetBackupRootPath();

                if (this.mBackupRootPath == string.Empty)
                {
                    bCancelRestore = true;
                    // Shown through the page thread because this code runs on a pool thread. The
                    // return still passes through the finally block, which ends the progress
                    // window.
                    ShowOnPageThread(() => MessageBox.Show(this.Parent, 
                        resourcesFormStrings.GetString("InvalidBackupJobFolderMsg.Text"),
                        resourcesFormStrings.GetString("InvalidBackupJobFolderCaption.Text"), 
                        MessageBoxButtons.OK, MessageBoxIcon.Warning));
                    DBG.INFO("Selection::DoOneClickRestoreProc() - Invalid Backup Job folder selected - " + mJobPath);
                    return;
                }

                
                DBG.INFO("Selection::DoOneClickRestoreProc() - Source Directory: " + mJobPath);
                DBG.INFO("Selection::DoOneClickRestoreProc() - Destination Directory: " + (mRestorePath == string.Empty ? "Original location" : mRestorePath));

                // Check to see if there is enough space to restore the back up
                this.progressCallback.SetText(resourcesFormStrings.GetString("CheckDiskSpace.Text", ci));
                // Compares the size of the whole job folder, metadata and _store included, with
                // the free space on the target drives.
                if (!this.HasEnoughSpace())
                {
                    bCancelRestore = true;
                    ShowOnPageThread(() => MessageBox.Show(this.Parent, resourcesFormStrings.GetString("NotEnoughDiskSpaceMsg.Text"),
                        resourcesFormStrings.GetString("NotEnoughDiskSpaceCaption.Text"),
                        MessageBoxButtons.OK, MessageBoxIcon.Error));
                    DBG.ERROR("Selection::DoOneClickRestoreProc() - Not enough disk space");
                    return;
                }

                // Get Version & Encryption info
                this.GetVersionAndEncryption();

                // GetVersionAndEncryption above sets bEncrypted, bV1 and the key, and may prompt
                // for a password. A cancelled prompt lands here, and the restore never starts.
                if (bUserCancelled)
                {
                    DBG.INFO("Selection::DoOneClickRestoreProc() - User cancelled GetPassword() process - Cancel Restore");
                    return;
                }

                // Start restoring the files
                this.RestoreFiles(mJobPath, mRestorePath);
            }
            catch (Exception ex)
            {
                // Any exception outside the per-folder handlers cancels the move to Complete and
                // shows the full exception text.
                bCancelRestore = true;
                ShowOnPageThread(() => MessageBox.Show(ex.ToString()));
                DBG.ERROR("Selection::DoOneClickRestoreProc() - " + ex.ToString());
            }
            finally
            {
                Cursor.Current = Cursors.Default;
                // An abort from the progress window is recorded as a user cancel, which Complete
                // receives as user_cancelled.
                if (this.progressCallback.IsAborting)
                {
                    bUserCancelled = true;
                    DBG.INFO("Selection::DoOneClickRestoreProc() - User cancelled Restore");
                }
                if (this.progressCallback != null)
                    this.progressCallback.End();
            }
        }

        /// <summary>
        /// Restores one folder depth-first: first each subfolder except _temp and _store, then this
        /// folder's own files. In original-location mode the first call gets an empty destination,
        /// so the restore helpers skip the job folder's own files; each subfolder gets just its
        /// name, which SetOriginalPath then replaces. An exception in one folder becomes a
        /// GeneralError entry, and sibling folders continue.
        /// </summary>
        private void RestoreFiles(string sourcePath, string destinationPath)
        {
            try
            {
                if (progressCallback.IsAborting)
                    return;

                string[] subDirs = Directory.GetDirectories(sourcePath);

                // Go thru all the subdirectories of souce back up directory and 
                // repeat the process to create the directory structure of the restore files
                foreach (string subDir in subDirs)
                {
                    if (bUserCancelled || progressCallback.IsAborting) 
                        return;

                    string subDirName = Path.GetFileName(subDir);

                    if (subDirName != "_temp" && subDirName != "_store")
                    {
                        string restDir = Path.Combine(destinationPath, subDirName);
                        this.RestoreFiles(subDir, restDir);
                    }
                }

                if (bUserCancelled || progressCallback.IsAborting) 
                    return;

                if (bEncrypted)
                {
                    // Restore encrypted files
                    this.RestoreEncryptedFiles(sourcePath, destinationPath);
                    DBG.VERBOSE("Selection::RestoreFiles() - Restore encrypted files - source: " + sourcePath + ", destination: " + destinationPath);
                }
                else
                {
                    // Restore non-encrypted files
                    this.RestoreNonEncryptedFiles(sourcePath, destinationPath);
                    DBG.VERBOSE("Selection::RestoreFiles() - Restore non-encrypted files - source: " + sourcePath + ", destination: " + destinationPath);
                }
            }
            catch (Exception e)
            {
                string errType = resourcesFormStrings.GetString("GeneralError.Text");
                RestoreMsg restoreMsg = new RestoreMsg(sourcePath, errType, e.Message);
                mRestoreErrors.Add(restoreMsg);
                DBG.WARNING("Selection::RestoreFiles() - " + sourcePath + ": " + e.ToString());
            }
        }

        /// <summary>
        /// Returns true when the file is absent, when YesToAll was chosen earlier, or when the user
        /// answers Yes or YesToAll now. Any other answer skips the file. An answer that closes the
        /// dialog with Cancel also sets bUserCancelled, which the callers check right after.
        /// </summary>
        private bool PromptToRestore(string destFileName)
        {
            bool bRestore = true;
            if (File.Exists(destFileName) && !bOverwriteAll)
            {
                OverwriteFileDlg dlg = new OverwriteFileDlg(destFileName);

                DialogResult result = ShowOnPageThread(dlg.ShowDialog);
                if (dlg.Result == "YesToAll")
                    bOverwriteAll = true;
                else if (dlg.Result != "Yes")
                {
                    bRestore = false;
                    if (result == DialogResult.Cancel)
                        bUserCancelled = true;
                }
            }

            return bRestore;
        }

        /// <summary>
        /// Copies the plain files of one backup folder, skipping metadata and instance files. It
        /// then restores each copy's times and attributes from its .dcm record.
        /// </summary>
        private void RestoreNonEncryptedFiles(string sourcePath, string destinationPath)
        {
            string destDir = destinationPath;

            try
            {
                if (progressCallback.IsAborting)
                    return;

                if (sourcePath == string.Empty || destinationPath == string.Empty) return;

                if (mRestorePath == string.Empty)
                {
                    // In original-location mode the target is rebuilt from the source path. A note
                    // is added if the target lands in a user profile folder that does not exist.
                    destDir = SetOriginalPath(sourcePath, destDir);
                    CheckUserDirectory(destDir);
                }

                if (destDir != string.Empty && !Directory.Exists(destDir))
                {
                    // No folder is created for a bare UNC server name or a drive root. For "\\srv"
                    // the text after the two slashes has no backslash, so it is skipped;
                    // "\\srv\share" and "C:\Data" are created; "C:" and "C:\" are skipped.
                    if ((!destDir.StartsWith(@"\\") || destDir.Substring(2).IndexOf(@"\") != -1) 
                        && !destDir.EndsWith(":") && !destDir.EndsWith(@":\")) 
                    {
                        Directory.CreateDirectory(destDir);
                    }
                }

                DirectoryInfo dir = new DirectoryInfo(sourcePath);
                FileInfo[] files = dir.GetFiles();

                foreach (FileInfo file in files)
                {
                    string destFileName = string.Empty;
                    try
                    {
                        // Shows the current file and its size, formatted by BytesToKBMBGB.
                        if (progressCallback != null)
                            this.progressCallback.SetText(
                                string.Format(resourcesFormStrings.GetString("ProcessingFile.Text", ci),
                                "\n\n", file.FullName, BytesToKBMBGB((ulong)file.Length)));

                        if (progressCallback.IsAborting)
                            return;

                        // .dcm, .mda and .jim files and the marker names are backup metadata, not
                        // user files.
                        if (file.Extension == ".dcm" ||
                            file.Extension == ".mda" ||
                            file.Extension == ".jim" ||
                            file.Name == this.ReadMeXml ||
                            file.Name == this.DoNotModifyTxt ||
                            file.Name == this.LastBackupTimeLbt ||
                            file.Name == this.ManifestDb3 ||
                            this.mInstanceNameRegex.IsMatch(file.Name))
                            continue;

                        destFileName = Path.Combine(destDir, file.Name);
                        bool bRestore = PromptToRestore(destFileName);
                        if (bUserCancelled)
                            return;

                        if (bRestore)
                        {
                            // Overwrites in place, since the prompt has already decided whether an
                            // existing file may be replaced. FixFileInfo receives the plain source
                            // path and finds the .dcm record next to it.
                            file.CopyTo(destFileName, true);
                            this.FixFileInfo(file.FullName, destFileName);
                            if (progressCallback != null)
                                this.progressCallback.SetStatus(string.Format(resourcesFormStrings.GetString("FilesRestored.Text", ci), ++mProgressCount));
                        }
                    }
                    catch (Exception e)
                    {
                        // A failed file is removed from the target so no partial copy remains.
                        // Attributes are reset first because a read-only file cannot be deleted.
                        // destFileName is still empty if the failure came before it was set, and
                        // File.Exists then returns false.
                        if (File.Exists(destFileName))
                        {
                            try
                            {
                                File.SetAttributes(destFileName, FileAttributes.Normal);
                                File.Delete(destFileName);
                            }
                            catch {}
                        }
                        // The error entry carries the destination path, and the next file is still
                        // tried.
                        string errType = resourcesFormStrings.GetString("FileRestoreError.Text");
                        RestoreMsg restoreMsg = new RestoreMsg(destFileName, errType, e.Message);
                        mRestoreErrors.Add(restoreMsg);
                        DBG.WARNING("Selection::RestoreNonEncryptedFiles() - " + file.FullName + ": " + e.ToString());
                    }
                }
            }
            catch (Exception e)
            {
                // A failure outside the file loop, such as listing the folder, ends this folder
                // with one GeneralError entry.
                string errType = resourcesFormStrings.GetString("GeneralError.Text");
                RestoreMsg restoreMsg = new RestoreMsg(sourcePath, errType, e.Message);
                mRestoreErrors.Add(restoreMsg);
                DBG.WARNING("Selection::RestoreNonEncryptedFiles() - source = " + sourcePath +
                    ", destination = " + destDir + " - " + e.ToString());
            }
        }

        /// <summary>
        /// Works like RestoreNonEncryptedFiles, but each .dcm record stands for one file. Its
        /// StoreLocation points to the encrypted content under mBackupRootPath, which is decrypted
        /// to the record's name without the leading dot and the .dcm suffix.
        /// </summary>
        private void RestoreEncryptedFiles(string sourcePath, string destinationPath)
        {
            string destDir = destinationPath;

            try
            {
                if (progressCallback.IsAborting)
                    return;

                if (sourcePath == string.Empty || destinationPath == string.Empty) return;

                if (mRestorePath == string.Empty)
                {
                    destDir = SetOriginalPath(sourcePath, destDir);
                    CheckUserDirectory(destDir);
                }

                if (destDir != string.Empty && !Directory.Exists(destDir))
                {
                    if ((!destDir.StartsWith(@"\\") || destDir.Substring(2).IndexOf(@"\") != -1)
                        && !destDir.EndsWith(":") && !destDir.EndsWith(@":\")) 
                    {
                        Directory.CreateDirectory(destDir);
                    }
                }

                DirectoryInfo dir = new DirectoryInfo(sourcePath);
                FileInfo[] files = dir.GetFiles();

                foreach (FileInfo file in files)
                {
                    string sourceFileName = string.Empty;
                    string destFileName = string.Empty;
                    string justFileName = string.Empty;
                    try
                    {
                        if (progressCallback != null)
                            this.progressCallback.SetText(
                                string.Format(resourcesFormStrings.GetString("ProcessingFile.Text", ci),
                                "\n\n", file.FullName, BytesToKBMBGB((ulong)file.Length)));

                        if (progressCallback.IsAborting)
                            return;

                        // Unlike the plain loop, this one does not skip .dcm files, since they are
                        // the entries to restore.
                        if (file.Extension == ".mda" ||
                            file.Extension == ".jim" ||
                            file.Name == ReadMeXml ||
                            file.Name == DoNotModifyTxt ||
                            file.Name == LastBackupTimeLbt ||
                            file.Name == ManifestDb3 ||
                            this.mInstanceNameRegex.IsMatch(file.Name))
                            continue;

                        // Find the last occurance of ".dcm" in the file name and 
                        // and check if the file needs to be overwritten
                        int index = file.Name.LastIndexOf(".dcm");
                        // A file without .dcm in its name has no record, so it is not restored
                        // from an encrypted plan.
                        if (index == -1) continue;

                        FileInstance origFile = this.GetFileInstance(file.FullName);
                        sourceFileName = Decryptor.GetEncryptedFilePath(new DirectoryInfo(mBackupRootPath), origFile.StoreLocation);
                        // For ".report.doc.dcm" the cut at index 11 gives ".report.doc", and
                        // dropping the leading dot gives "report.doc".
                        justFileName = file.Name.Substring(0, index);
                        if (justFileName.StartsWith("."))
                            justFileName = justFileName.Substring(1);

                        destFileName = Path.Combine(destDir, justFileName);
                        bool bRestore = PromptToRestore(destFileName);
                        if (bUserCancelled)
                            return;

                        if (bRestore)
                        {
                            // Decrypts the stored content to the destination. In a version 1 plan
                            // this may prompt for a product key.
                            this.DoDecryptFile(sourceFileName, destFileName);
                            // Here FixFileInfo gets the .dcm path itself, which it uses as is.
                            this.FixFileInfo(file.FullName, destFileName);
                            if (progressCallback != null)
                                this.progressCallback.SetStatus(string.Format(resourcesFormStrings.GetString("FilesRestored.Text", ci), ++mProgressCount));
                        }
                    }
                    catch (Exception e)
                    {
                        if (File.Exists(destFileName))
                        {
                            try
                            {
                                File.SetAttributes(destFileName, FileAttributes.Normal);
                                File.Delete(destFileName);
                            }
                            catch { }
                        }
                        string errType = resourcesFormStrings.GetString("FileRestoreError.Text");
                        RestoreMsg restoreMsg = new RestoreMsg(destFileName, errType, e.Message);
                        mRestoreErrors.Add(restoreMsg);
                        DBG.WARNING("Selection::RestoreEncryptedFiles() - " + file.FullName + ": " + e.ToString());
                    }
                }
            }
            catch (Exception e)
            {
                string errType = resourcesFormStrings.GetString("GeneralError.Text");
                RestoreMsg restoreMsg = new RestoreMsg(sourcePath, errType, e.Message);
                mRestoreErrors.Add(restoreMsg);
                DBG.WARNING("Selection::RestoreEncryptedFiles() - " + sourcePath +
                    ", destination = " + destDir + " - " + e.ToString());
            }
        }

        /// <summary>
        /// Version 2 plans use the key derived from the password, and version 1 plans go through
        /// the fallback chain.
        /// </summary>
        private void DoDecryptFile(string sourceFileName, string destFileName)
        {
            if (bV1)
                this.DoV1DecryptFile(sourceFileName, destFileName);
            else
                Decryptor.DecryptFile(sourceFileName, destFileName, mEncryptionKey);
        }

        /// <summary>
        /// Finds a working key for a version 1 plan, in this order: the key already found, the
        /// registry ProductKey, the key entered by the user, and last dummyKey. The key that works
        /// stays in mEncryptionKey, and from then on only that key is tried, so a later failure
        /// goes to the caller's per-file handling. If every key fails, mEncryptionKey is emptied
        /// and the last error's text is thrown.
        /// </summary>
        private void DoV1DecryptFile(string sourceFileName, string destFileName)
        {
            if (mEncryptionKey != string.Empty)
            {
                Decryptor.DecryptFile(sourceFileName, destFileName, mEncryptionKey);
            }
            else
            {
                try
                {
                    // A registry read that failed before is not repeated. The throw goes straight
                    // to the user-key fallback.
                    if (bNoRegistryEncryptionKey)
                        throw new Exception();

                    if (mRegistryEncryptionKey != string.Empty)
                    {
                        mEncryptionKey = mRegistryEncryptionKey;
                    }
                    else
                    {
                        try
                        {
                            // Reads ProductKey under HKEY_USERS\.DEFAULT and the RegistryBase app
                            // setting. A missing subkey makes key null, and the exception that
                            // follows is handled as a read failure.
                            using (RegistryKey key = Registry.Users.OpenSubKey(".DEFAULT\\" +
                                ConfigurationManager.AppSettings["Gartelix.RegistryBase"] + @"\CurrentVersion"))
                            {
                                this.mRegistryEncryptionKey = (string)key.GetValue("ProductKey");
                                key.Close();
                            }
                        }
                        catch 
                        {
                            // Marks the registry as unusable, so the outer catch skips its warning
                            // and later files do not read the registry again.
                            bNoRegistryEncryptionKey = true;
                            mRegistryEncryptionKey = string.Empty;
                            DBG.WARNING("Selection::DoV1DecryptFile() - Error reading product key from registry");
                            throw;
                        }

                        if (mRegistryEncryptionKey == null || mRegistryEncryptionKey == string.Empty)
                        {
                            bNoRegistryEncryptionKey = true;
                            mRegistryEncryptionKey = string.Empty;
                            DBG.WARNING("Selection::DoV1DecryptFile() - Product key found in registry is empty");
                            throw new Exception();
                        }
                        mEncryptionKey = mRegistryEncryptionKey;
                    }
                    // mEncryptionKey is set before this attempt; if the decrypt throws, the outer
                    // catch replaces it.
                    Decryptor.DecryptFile(sourceFileName, destFileName, mRegistryEncryptionKey);
                    DBG.INFO("Selection::DoV1DecryptFile() - Encryption key = Registry product key");
                }
                catch
                {
                    // Reached when the registry key was unusable or failed to decrypt. The warning
                    // is logged only in the second case.
                    if (!this.bNoRegistryEncryptionKey)
                        DBG.WARNING("Selection::DoV1DecryptFile() - Registry product key failed");

                    if (mUserEncryptionKey != string.Empty)
                    {
                        mEncryptionKey = mUserEncryptionKey;
                    }
                    else
                    {
                        SerialNumberForm formSerial = new SerialNumberForm();
                        // Shown through the page thread. Cancel sets both cancel flags and returns
                        // without decrypting.
                        ShowOnPageThread(formSerial.ShowDialog);
                        if (formSerial.DialogResult == DialogResult.Cancel)
                        {
                            DBG.INFO("Selection::DoV1DecryptFile() - User cancelled prompt for product key - Cancel Restore");
                            this.bUserCancelled = true;
                            this.bCancelRestore = true;
                            return;
                        }
                        mEncryptionKey = mUserEncryptionKey = formSerial.SerialNumber;
                    }
                    try
                    {
                        // mUserEncryptionKey equals mEncryptionKey on both paths above.
                        Decryptor.DecryptFile(sourceFileName, destFileName, mUserEncryptionKey);
                        DBG.INFO("Selection::DoV1DecryptFile() - Encryption key = User-entered product key");
                    }
                    catch
                    {
                        DBG.WARNING("Selection::DoV1DecryptFile() - User-entered product key failed");
                        // The dummy key is stored first, so later files reuse it if it works. If
                        // it fails, the key is cleared and the next file runs the whole chain
                        // again.
                        mEncryptionKey = this.dummyKey;
                        try
                        {
                            Decryptor.DecryptFile(sourceFileName, destFileName, this.dummyKey);
                            DBG.INFO("Selection::DoV1DecryptFile() - Encryption key = Dummy product key");
                        }
                        catch (Exception e)
                        {
                            mEncryptionKey = string.Empty;
                            DBG.WARNING("Selection::DoV1DecryptFile() - Dummy product key failed");
                            throw new Exception(e.ToString());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Takes the first two parts of the desktop path as the folder that holds user profiles:
        /// "C:\Users\Bob\Desktop" gives "C:\Users". It throws when the path splits into fewer than
        /// two parts.
        /// </summary>
        private string UserDataPath()
        {
            string userDataPath = null;
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

            string[] components = desktop.Split(Path.DirectorySeparatorChar);

            if (components.Length >= 2 && components[0] != null && components[1] != null)
                userDataPath = components[0] + Path.DirectorySeparatorChar + components[1];

            if (userDataPath == null) 
            {
                    DBG.WARNING("GetSpecialPath returned null for user data path, e.g., C:\\Documents and Settings");
                    throw new ArgumentException("GetSpecialPath returned null for user data path, e.g., C:\\Documents and Settings");
            }

            return userDataPath;
        }

        /// <summary>
        /// Adds a note when destDir lies under the profiles folder and the profile folder itself
        /// does not exist. With "C:\Users", len is 10, which skips the separator and the first
        /// letter of the profile name. For "C:\Users\Bob\Documents" the next separator is at 12, so
        /// checkDir is "C:\Users\Bob". For "C:\Users\Bob", IndexOf gives -1, endIndex becomes len -
        /// 1 and is set to the full length. Once a folder under the profile is created, later
        /// folders add no note.
        /// </summary>
        private void CheckUserDirectory(string destDir)
        {
            int index = destDir.IndexOf(DocumentsAndSettings);
            if (index > -1)
            {
                int len = DocumentsAndSettings.Length + 2;

                if (len > destDir.Length)
                    return;

                int endIndex = destDir.Substring(len).IndexOf(Path.DirectorySeparatorChar) + len;
                if (endIndex == (len - 1))
                    endIndex = destDir.Length;

                string checkDir = destDir.Substring(0, endIndex);

                if (!Directory.Exists(checkDir)) 
                {
                    // Restoring to a new instance of the user
                    string msg = string.Format(resourcesFormStrings.GetString("NewUserCreatedMsg.Text"), checkDir);
                    string caption = resourcesFormStrings.GetString("NewUserCreatedCaption.Text");
                    RestoreMsg restoreMsg = new RestoreMsg(checkDir, caption, msg);
                    mRestoreMsg.Add(restoreMsg);
                    DBG.INFO("Selection::CheckUserDirectory() - Restored to different Windows user: " + checkDir);
                }
            }
        }

        /// <summary>
        /// Copies the creation time, last-write time and attributes from the backup record to the
        /// restored file. A plain path such as "D:\P\C_\docs\a.txt" maps to its record
        /// "D:\P\C_\docs\.a.txt.dcm", and a .dcm path is used as is. Each step has its own try, so
        /// a failed time update still lets the attributes be set. If the record cannot be read, fi
        /// is null, and both steps fail into their log lines.
        /// </summary>
        private void FixFileInfo(string dcmFile, string destFileName)
        {
            // Make sure the path points to a real file
            if (dcmFile != null && !dcmFile.EndsWith(".dcm"))
            {
                string dir = Path.GetDirectoryName(dcmFile);
                string fn = Path.GetFileName(dcmFile);
                dcmFile = Path.Combine(dir, "." + fn + ".dcm");
            }

            // Get these attributes from the dcm
            FileInstance fi = this.GetFileInstance(dcmFile);

            try
            {
                // The record stores UTC times, while these setters take local times, hence
                // ToLocalTime.
                File.SetCreationTime(destFileName, fi.CreationTimeUtc.ToLocalTime());
                File.SetLastWriteTime(destFileName, fi.LastWriteTimeUtc.ToLocalTime());
            }
            catch (Exception ex)
            {
                DBG.VERBOSE("Selection::FixFileInfo() - Error setting restored file's created/last modified time: dcmFile = " + dcmFile + ", destFileName = " + destFileName + " - " + ex.ToString());
            }
            try
            {
                File.SetAttributes(destFileName, fi.Attributes);
            }
            catch (Exception ex)
            {
                DBG.VERBOSE("Selection::FixFileInfo() - Error setting restored file's attributes: dcmFile = " + dcmFile + ", destFileName = " + destFileName + " - " + ex.ToString());
            }
        }

        /// <summary>
        /// Returns null instead of throwing when the record cannot be read, so callers must allow
        /// for null.
        /// </summary>
        private FileInstance GetFileInstance(string dcmFile)
        {
            try
            {
                return new FileInstance(dcmFile);
            }
            catch (Exception e)
            {
                DBG.WARNING("Selection::GetFileInstance() - " + dcmFile + " - " + e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Formats a byte count for the progress text: 0 gives "0 KB", 1 to 1023 give "1 KB", 1536
        /// gives "1.5 KB" and 2621440 gives "2.5 MB". From 1073741824 on it uses GB. The number
        /// format follows the thread's culture.
        /// </summary>
        private string BytesToKBMBGB(ulong size)
        {
            if (size < 0)
                return "";
            else if (size == 0)
                return "0 KB";
            else if (size > 0 && size < 1024)
                return "1 KB";
            else if (size >= 1024 && size < 1048576) // 1024 * 1024
            {
                return ((float)size / 1024).ToString("#,###.0") + " KB";
            }
            else if (size >= 1048576 && size < 1073741824) // 1024 * 1024 * 1024
            {
                return ((float) size / 1048576).ToString("#,###.0") + " MB";
            }
            else
            {
                return ((float) size / 1073741824).ToString("#,###.0") + " GB";
            }
        }

        /// <summary>
        /// True only when free space is strictly greater than the whole job folder size. A
        /// free-space lookup that fails counts as 0, so the check then fails.
        /// </summary>
        private bool HasEnoughSpace()
        {
            DirectoryInfo source = new DirectoryInfo(mJobPath);
            long srcSize = this.CheckSourceSize(source);
            DBG.INFO("Selection::HasEnoughSpace() - total source size = " + srcSize);

            long destSpace = this.CheckDiskSpace();
            DBG.INFO("Selection::HasEnoughSpace() - total disk space = " + destSpace);
            return (destSpace > srcSize);
        }

        /// <summary>
        /// Sums file lengths over the whole folder tree, with no folder skipped. A file whose
        /// length cannot be read adds nothing, but an error while listing a folder propagates to
        /// the caller.
        /// </summary>
        private long CheckSourceSize(DirectoryInfo sourceDirectory)
        {
            long size = 0;
            
            FileInfo[] files = sourceDirectory.GetFiles();
            foreach (FileInfo file in files)
            {
                try
                {
                    size += file.Length;
                }
                catch (Exception ioe)
                {
                    DBG.ERROR("Selection::CheckSourceSize() - Error getting file size for file " + file.FullName + " - " + ioe.ToString());
                }
            }

            DirectoryInfo[] subDirectories = sourceDirectory.GetDirectories();
            foreach (DirectoryInfo subDirectory in subDirectories)
            {
                size += this.CheckSourceSize(subDirectory);
            }
            
            return size;
        }

        /// <summary>
        /// Finds the free space at the target. A new restore folder uses its drive root; in
        /// original-location mode the drives come from the folder names below the plan. When the
        /// job is the plan itself, the free space of each top folder's drive is summed: "C_" with 4
        /// GB and "D_" with 3 GB give 7 GB. A job deeper in the plan uses only its own drive.
        /// </summary>
        private long CheckDiskSpace()
        {
            long diskFreeSpace = 0;
            string rootDirectory;

            if (mRestorePath == string.Empty)
            {
                // Restoring to original location  
                if (mJobPath == mBackupPlanPath)
                {
                    DBG.VERBOSE("Selection::CheckDiskSpace() - backup plan path = " + mBackupPlanPath);
                    string[] dirs = Directory.GetDirectories(mBackupPlanPath);
                    foreach (string path in dirs)
                    {
                        rootDirectory = Path.GetFileName(path);
                        // A name ending in "_" stands for a drive, so "C_" becomes "C:". Other
                        // names get the "\\" prefix of a network path.
                        if (rootDirectory.EndsWith("_"))
                            rootDirectory = rootDirectory.Replace("_", ":");
                        else if (path != "_temp") 
                            rootDirectory = rootDirectory.Insert(0, @"\\");
                        DBG.VERBOSE("Selection::CheckDiskSpace() - rootDir = " + rootDirectory);
                        diskFreeSpace += this.GetDiskSpace(rootDirectory);
                    }
                }
                else if (mJobPath.Length > mBackupPlanPath.Length)
                {
                    // rest starts below the plan folder. A second character of "_" marks a drive
                    // folder, and for "C_\Users" the root becomes "C:".
                    string rest = mJobPath.Substring(mBackupPlanPath.Length + 1);
                    if (rest.Substring(1).StartsWith("_"))
                    {
                        rootDirectory = rest.Substring(0, 2).Replace("_", ":");
                    }
                    else
                    {
                        rootDirectory = Path.GetPathRoot(rest).Insert(0, @"\\");
                    }
                    DBG.VERBOSE("Selection::CheckDiskSpace() - rootDir = " + rootDirectory);
                    diskFreeSpace = this.GetDiskSpace(rootDirectory);
                }
                else diskFreeSpace = 0;
            }
            else
            {
                // Restoring to new location
                rootDirectory = Path.GetPathRoot(mRestorePath);
                DBG.VERBOSE("Selection::CheckDiskSpace() - rootDir = " + rootDirectory);
                diskFreeSpace = this.GetDiskSpace(rootDirectory);
            }

            DBG.INFO("Selection::CheckDiskSpace() - disk space = " + diskFreeSpace);
            return diskFreeSpace;
        }

        private long GetDiskSpace(string root)
        {
            try
            {
                // Path.GetPathRoot reduces any path to its root before the drive is queried, so
                // "C:\Data" is queried as "C:\".
                string driveLetter = Path.GetPathRoot(root);
                MDriveInfo drive = new MDriveInfo(driveLetter);
                return (long)drive.FreeSpace;
            }
            catch (Exception ex)
            {
                DBG.WARNING("Selection::GetDiskSpace() - Error getting disk space for " + root + " - " + ex.ToString());
                return 0;
            }
        }

        /// <summary>
        /// Turns a backup folder back into its original path, and sourcePath must lie below the
        /// plan folder. With mBackupPlanPath "D:\B\Gartelix\Plan1", the source
        /// "D:\B\Gartelix\Plan1\C_\Users\Bob" gives rest "C_\Users\Bob" and then "C:\Users\Bob". A
        /// rest such as "srv\share\dir" gives "\\srv\share\dir".
        /// </summary>
        private string SetOriginalPath(string sourcePath, string destPath)
        {
            string origPath = destPath;
            string restPath = sourcePath.Substring(mBackupPlanPath.Length + 1);

            if (restPath.Substring(1).StartsWith("_"))
            {
                origPath = restPath.Remove(1, 1).Insert(1, ":");
            }
            else
            {
                origPath = restPath.Insert(0, @"\\");
            }

            DBG.VERBOSE("Selection::SetOriginalPath() - sourcePath = " + sourcePath + ", destPath = " + destPath + ", originalPath = " + origPath);
            return origPath;
        }

        /// <summary>
        /// Maps the folder the user picked to a job folder. A path inside _temp is cut to the
        /// folder just before it, shown to the user and returned without further checks. A path
        /// inside _store is cut the same way and resolved by GetBackupPlan, and any other path goes
        /// to GetBackupPlan whole.
        /// </summary>
        private string GetTrueSourcePath(string path)
        {
            string sourcePath = path;
            int index = sourcePath.IndexOf("_temp");
            if (index > -1)
            {
                // index - 1 also drops the separator: "D:\B\Gartelix\Plan1\_temp\x" becomes
                // "D:\B\Gartelix\Plan1".
                sourcePath = sourcePath.Substring(0, index - 1);
                string msg = string.Format(resourcesFormStrings.GetString("ShowTrueRestoreFolderMsg.Text"), sourcePath, "\r\n", mProductName);
                MessageBox.Show(this, msg,
                    resourcesFormStrings.GetString("ShowTrueRestoreFolderCaption.Text"),
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return sourcePath;
            }
            else
            {
                index = sourcePath.IndexOf("_store");
                if (index > -1)
                {
                    return this.GetBackupPlan(sourcePath.Substring(0, index - 1), true);
                }
                else
                {
                    return this.GetBackupPlan(sourcePath, true);
                }
            }
        }

        /// <summary>
        /// Resolves any folder the user picks to one backup plan folder under the Gartelix folder,
        /// or to an empty string when none is found. bDispMsg controls whether failures and the
        /// resolved location are shown to the user. A folder deeper than a plan is handed to
        /// SubFolderConfirm, which reports its choice back through SelectedPath.
        /// </summary>
        private string GetBackupPlan(string path, bool bDispMsg)
        {
            ArrayList backupPlanPath = new ArrayList();
            int gartelixIndex = path.IndexOf(this.GartelixFolder);
            if (gartelixIndex == -1)
            {
                // A folder with no Gartelix in its path is accepted only if it holds a Gartelix
                // folder, which is then examined as if it had been picked.
                string tmpPath = Path.Combine(path, this.GartelixFolder);
                if (!Directory.Exists(tmpPath))
                {
                    if (bDispMsg)
                        MessageBox.Show(this, resourcesFormStrings.GetString("InvalidBackupJobFolderMsg.Text"),
                            resourcesFormStrings.GetString("InvalidBackupJobFolderCaption.Text"),
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return string.Empty;
                }
                path = tmpPath;
            }

            string parentDir = Directory.GetParent(path).FullName;

            // The path is a plan folder directly under Gartelix. It is accepted only when the
            // marker text file exists next to it.
            if (parentDir.EndsWith(this.GartelixFolder))
            {
                if (File.Exists(Path.Combine(parentDir, this.DoNotModifyTxt)))
                {
                    return path;
                }

                if (bDispMsg)
                    MessageBox.Show(this, resourcesFormStrings.GetString("InvalidBackupJobFolderMsg.Text"),
                        resourcesFormStrings.GetString("InvalidBackupJobFolderCaption.Text"),
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);

                return string.Empty;
            }
            else if (!path.EndsWith(this.GartelixFolder))
            {
                // The path is deeper than a plan folder. mBackupPlanPath is filled before the
                // confirm dialog, which receives it.
                mBackupPlanPath = this.GetBackupPlanPath(path);
                SubFolderConfirm subForm = new SubFolderConfirm(this, path, mBackupPlanPath);
                subForm.ShowDialog();
                return mSelectedPath;
            }
            else
            {
                string bkupPath = string.Empty;
                DirectoryInfo Dir = new DirectoryInfo(path);
                // Keeps only subfolders that are visible, are not _store folders and directly hold
                // at least one .jim file; only those count as plans.
                foreach (DirectoryInfo subDir in Dir.GetDirectories())
                {
                    bkupPath = subDir.FullName;
                    if (!bkupPath.EndsWith("_store") && Directory.GetFiles(bkupPath, "*.jim").Length > 0
                        && ((subDir.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden))
                        backupPlanPath.Add(bkupPath);
                }

                // Several plans go to SelectBackupPlan, and its SelectedPlan is returned without a
                // message, whatever bDispMsg is.
                if (backupPlanPath.Count > 1)
                {
                    SelectBackupPlan formPlan = new SelectBackupPlan(backupPlanPath);
                    formPlan.ShowDialog();

                    return formPlan.SelectedPlan;
                }
                else if (backupPlanPath.Count == 1)
                {
                    // Show the user where their back up files are
                    string msg = backupPlanPath[0].ToString();
                    if (bDispMsg)
                    {
                        string text = string.Format(resourcesFormStrings.GetString("ShowTrueRestoreFolderMsg.Text"),
                            msg, "\r\n", mProductName);
                        MessageBox.Show(this, text,
                            resourcesFormStrings.GetString("ShowTrueRestoreFolderCaption.Text"),
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    return msg;
                }
                if (bDispMsg)
                    MessageBox.Show(this, resourcesFormStrings.GetString("InvalidBackupJobFolderMsg.Text"),
                        resourcesFormStrings.GetString("InvalidBackupJobFolderCaption.Text"),
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the path cut one segment below the Gartelix folder. For
        /// "D:\Backup\Gartelix\Plan1\C_\Users" it returns "D:\Backup\Gartelix\Plan1". Empty input,
        /// or a path without the folder, gives an empty string.
        /// </summary>
        private string GetBackupPlanPath(string path)
        {
            if (path == null || path == string.Empty || path.IndexOf(this.GartelixFolder) == -1) return string.Empty;

            int index = 0;
            // index adds each segment's length plus one for its separator. When the match is found
            // it points just past "Gartelix\".
            foreach (string sub in path.Split(Path.DirectorySeparatorChar))
            {
                index += sub.Length;
                index++; // For the '\'
                if (string.Compare(sub, this.GartelixFolder, false) == 0) break;
            }

            // A path ending in the Gartelix segment, or one where Gartelix appears only inside a
            // longer name, leaves index past the end. "D:\B\Gartelix" gives 14 for a length of 13,
            // so the result is empty.
            if (index > path.Length) return string.Empty;

            string rest = path.Substring(index);
            int slashIndex = rest.IndexOf(Path.DirectorySeparatorChar);
            // A plan folder with nothing below it is returned unchanged.
            if (slashIndex == -1) return path;

            return path.Substring(0, index + slashIndex);
        }

        /// <summary>
        /// When mJobPath has no Gartelix segment, its Gartelix subfolder is used as the root.
        /// Leaving the root empty marks the job folder as invalid.
        /// </summary>
        private void GetBackupRootPath()
        {
            int gartelixIndex = mJobPath.IndexOf(this.GartelixFolder);
            if (gartelixIndex != -1)
            {
                // Cuts just after the first "Gartelix" in the text: "D:\B\Gartelix\Plan1" gives
                // "D:\B\Gartelix".
                this.mBackupRootPath = mJobPath.Substring(0, gartelixIndex + this.GartelixFolder.Length);
            }
            else 
            {
                foreach (string dir in Directory.GetDirectories(mJobPath))
                {
                    if (Path.GetFileName(dir) == this.GartelixFolder)
                    {
                        this.mBackupRootPath = dir;
                        return;
                    }
                }
                this.mBackupRootPath = string.Empty; // Invalid Backup Job folder selected
            }
        }

        /// <summary>
        /// Decides the plan version and encryption before any file is restored. A ReadMe.xml in the
        /// plan folder marks version 2; a non-empty encrypted key there means encryption, and the
        /// password decrypts it to mEncryptionKey. Without ReadMe.xml the plan is version 1, and
        /// the first real file found decides encryption.
        /// </summary>
        private void GetVersionAndEncryption()
        {
            this.progressCallback.SetText(resourcesFormStrings.GetString("CheckEncryption.Text", ci));
            if (File.Exists(Path.Combine(mBackupPlanPath, this.ReadMeXml)))
            {
                DBG.INFO("Selection::GetVersionAndEncryption() - Version 2 backup plan");
                this.mEncryptedKey = Decryptor.GetEncryptedKey(new DirectoryInfo(mBackupPlanPath));
                if (mEncryptedKey != string.Empty)
                {
                    this.bEncrypted = true;
                    this.GetPassword();

                    if (bUserCancelled) 
                        return;

                    byte[] key = Decryptor.DecryptKey(mEncryptedKey, mPassword);
                    mEncryptionKey = Decryptor.GetEncryptionKey(key);
                }
            }
            else
            {
                DBG.INFO("Selection::GetVersionAndEncryption() - Version 1 backup plan");
                this.bV1 = true;
                this.CheckV1Encryption(mJobPath);
            }
            DBG.INFO("Selection::GetVersionAndEncryption() - Encrypted = " + bEncrypted.ToString());
        }

        /// <summary>
        /// Reads the Encrypted flag of one record. If the record cannot be read, bEncrypted keeps
        /// its value.
        /// </summary>
        private void GetEncryptionInfo(string dcmFile)
        {
            try
            {
                FileInstance fi = new FileInstance(dcmFile);
                this.bEncrypted = fi.Encrypted;
            }
            catch (Exception e)
            {
                DBG.WARNING("Selection::GetEncryptionInfo() - " + dcmFile + " - " + e.ToString());
            }
        }

        /// <summary>
        /// Searches depth-first, this folder's files before its subfolders, and stops at the first
        /// file that is not metadata. A .dcm record sets bEncrypted from its own flag, and any
        /// other plain file leaves bEncrypted unchanged.
        /// </summary>
        private void CheckV1Encryption(string sourcePath)
        {
            // Check for encryption from whatever file it finds first
            foreach (string sourcePathFile in Directory.GetFiles(sourcePath))
            {
                string ext = Path.GetExtension(sourcePathFile);
                string fn = Path.GetFileName(sourcePathFile);
                if (ext == ".dcm")
                {
                    this.bFileFound = true;
                    this.GetEncryptionInfo(sourcePathFile);
                    break;
                }
                else if (ext != ".jim" && ext != ".mda"
                    && fn != this.ReadMeXml && fn != this.DoNotModifyTxt
                    && fn != this.LastBackupTimeLbt && fn != this.ManifestDb3)
                {
                    this.bFileFound = true;
                    break;
                }
            }

            if (!this.bFileFound)
            {
                foreach (string subDir in Directory.GetDirectories(sourcePath))
                {
                    string subDirName = Path.GetFileName(subDir);
                    if (subDirName != "_temp" && subDirName != "_store")
                    {
                        this.CheckV1Encryption(subDir);
                    }
                    // bFileFound is shared across the recursion, so a find in any subfolder ends
                    // the loop at every level.
                    if (this.bFileFound) break;
                }
            }
        }

        /// <summary>
        /// Asks for the password on the page thread. Any answer but OK cancels both the restore and
        /// the move to Complete.
        /// </summary>
        private void GetPassword()
        {
            GetPasswordDialog dlgPassword = new GetPasswordDialog(mEncryptedKey);
            ShowOnPageThread(dlgPassword.ShowDialog);
            if (dlgPassword.DialogResult == DialogResult.OK)
            {
                mPassword = dlgPassword.Password;
            }
            else
            {
                this.bUserCancelled = true;
                this.bCancelRestore = true;
                return;
            }
        }

        /// <summary>
        /// The chosen job folder, read-only from outside.
        /// </summary>
        public string JobPath
        {
            get { return mJobPath; }
        }

        /// <summary>
        /// Public setter for mSelectedPath, which GetBackupPlan returns after SubFolderConfirm
        /// closes.
        /// </summary>
        public string SelectedPath
        {
            get { return mSelectedPath; }
            set { mSelectedPath = value; }
        }
    }
}
