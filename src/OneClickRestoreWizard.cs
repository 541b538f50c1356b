/*
 * Runs the restore wizard window. Main sets up logging, checks the culture setting in the app
 * config and the operating system, and takes a named semaphore so a second copy exits, then runs
 * the form. The constructor applies that culture, builds the controls, applies branding and hangs
 * a shared Hashtable on the frame's Tag for the pages before making a Selection page the home
 * page. On load the frame shows its home page; the two buttons then move through the frame's
 * pages, and FixupButtons retitles them after each move.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections;
using System.Resources;
using System.Reflection;
using System.Globalization;
using System.Threading;

namespace OneClickRestore
{
	/// <summary>
	/// The Gartelix Restore Client Wizard
	/// </summary>
	[System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.InheritanceDemand, Name="FullTrust")]
	[System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.LinkDemand, Name="FullTrust")]
	public class OneClickRestoreWizard : System.Windows.Forms.Form
	{
		ResourceManager resources = new ResourceManager(typeof(OneClickRestoreWizard).Namespace + ".FormStrings", Assembly.GetExecutingAssembly());
		/// <summary>
		/// Built during field initialization, before the constructor body runs; Main constructs the
		/// same culture first, so a missing or bad setting is reported there instead of failing
		/// during form creation.
		/// </summary>
		CultureInfo ci = new CultureInfo(System.Configuration.ConfigurationManager.AppSettings["CurrentUICulture"]);

		string mProductName;
		Selection mSelect;
		string mHelpURL;
		private System.Windows.Forms.LinkLabel mHelpLinkLabel;
		// These should be protected, not public, but we want to get compile-time checks in the Wizard Extensions
		public System.Windows.Forms.Button mButton2;  // Continue Button
		public System.Windows.Forms.Button mButton1;  // Cancel Button
		private System.Windows.Forms.Panel mTopPanel;
		private System.Windows.Forms.PictureBox mGartelixLogo;
		private System.Windows.Forms.Panel mBottomPanel;
		private Frame mFrame;
		private System.Windows.Forms.PictureBox mPoweredByGartelixPic;
		
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Constructor
		/// </summary>
		public OneClickRestoreWizard()
		{
			// The culture is set before InitializeComponent so that the resources applied there
			// and looked up later come in this language.
			Thread.CurrentThread.CurrentUICulture = ci;
			InitializeComponent();

			// Branding must follow InitializeComponent because it restyles the controls created
			// there.
			DoBranding();

			Hashtable settings = new Hashtable();
			mFrame.Tag = settings;		// The pages get to this object via their parent Frame's Tag
			mSelect = new Selection();		// Selection
			// The home page is only assigned here; the Load handler shows it.
			mFrame.HomePage = mSelect;
		}

		#region Dispose
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			DBG.INFO("OneClickRestoreWizard::Dispose() - Exiting " + mProductName);
	
			// The IsDisposed check makes a repeated call do nothing; the finally runs base
			// disposal even if a component throws, and a failure in it is only logged.
			if( !this.IsDisposed ) 
			{
				try
				{
					if( disposing )
					{
						if (components != null) 
						{
							components.Dispose();
						}
					}
				}
				finally
				{
					try
					{
						base.Dispose( disposing );
					}
					catch (Exception e)
					{
						DBG.ERROR("### OneClickRestoreWizzard::Dispose() - " + e.ToString());
					}
				}
			}
		}
		#endregion
		
		#region InitializeComponent
		private void InitializeComponent() 
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(OneClickRestoreWizard));
			this.mBottomPanel = new System.Windows.Forms.Panel();
			this.mPoweredByGartelixPic = new System.Windows.Forms.PictureBox();
			this.mButton1 = new System.Windows.Forms.Button();
			this.mButton2 = new System.Windows.Forms.Button();
			this.mHelpLinkLabel = new System.Windows.Forms.LinkLabel();
			this.mTopPanel = new System.Windows.Forms.Panel();
			this.mGartelixLogo = new System.Windows.Forms.PictureBox();
			this.mFrame = new OneClickRestore.Frame();
			this.mBottomPanel.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.mPoweredByGartelixPic)).BeginInit();
			this.mTopPanel.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.mGartelixLogo)).BeginInit();
			this.SuspendLayout();
			this.mBottomPanel.BackColor = System.Drawing.Color.Transparent;
			this.mBottomPanel.Controls.Add(this.mPoweredByGartelixPic);
			this.mBottomPanel.Controls.Add(this.mButton1);
			this.mBottomPanel.Controls.Add(this.mButton2);
			this.mBottomPanel.Controls.Add(this.mHelpLinkLabel);
			resources.ApplyResources(this.mBottomPanel, "mBottomPanel");
			this.mBottomPanel.Name = "mBottomPanel";
			resources.ApplyResources(this.mPoweredByGartelixPic, "mPoweredByGartelixPic");
			this.mPoweredByGartelixPic.BackColor = System.Drawing.Color.Transparent;
			this.mPoweredByGartelixPic.Name = "mPoweredByGartelixPic";
			this.mPoweredByGartelixPic.TabStop = false;
			this.mButton1.BackColor = System.Drawing.SystemColors.Control;
			this.mButton1.Cursor = System.Windows.Forms.Cursors.Hand;
			this.mButton1.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.mButton1.FlatAppearance.BorderSize = 0;
			resources.ApplyResources(this.mButton1, "mButton1");
			this.mButton1.ForeColor = System.Drawing.Color.Black;
			this.mButton1.Name = "mButton1";
			this.mButton1.UseVisualStyleBackColor = false;
			this.mButton1.Click += new System.EventHandler(this.mButton1_Click);
			this.mButton2.BackColor = System.Drawing.SystemColors.Control;
			this.mButton2.Cursor = System.Windows.Forms.Cursors.Hand;
			this.mButton2.FlatAppearance.BorderSize = 0;
			resources.ApplyResources(this.mButton2, "mButton2");
			this.mButton2.ForeColor = System.Drawing.Color.Black;
			this.mButton2.Name = "mButton2";
			this.mButton2.UseVisualStyleBackColor = false;
			this.mButton2.Click += new System.EventHandler(this.mButton2_Click);
			resources.ApplyResources(this.mHelpLinkLabel, "mHelpLinkLabel");
			this.mHelpLinkLabel.BackColor = System.Drawing.Color.Transparent;
			this.mHelpLinkLabel.Cursor = System.Windows.Forms.Cursors.Help;
			this.mHelpLinkLabel.Name = "mHelpLinkLabel";
			this.mHelpLinkLabel.TabStop = true;
			this.mHelpLinkLabel.UseCompatibleTextRendering = true;
			this.mHelpLinkLabel.Click += new System.EventHandler(this.mHelpLinkLabel_Click);
			this.mTopPanel.BackColor = System.Drawing.Color.Transparent;
			resources.ApplyResources(this.mTopPanel, "mTopPanel");
			this.mTopPanel.Controls.Add(this.mGartelixLogo);
			this.mTopPanel.Name = "mTopPanel";
			resources.ApplyResources(this.mGartelixLogo, "mGartelixLogo");
			this.mGartelixLogo.ErrorImage = null;
			this.mGartelixLogo.InitialImage = null;
			this.mGartelixLogo.Name = "mGartelixLogo";
			this.mGartelixLogo.TabStop = false;
			resources.ApplyResources(this.mFrame, "mFrame");
			this.mFrame.Name = "mFrame";
			this.AcceptButton = this.mButton2;
			resources.ApplyResources(this, "$this");
			this.BackColor = System.Drawing.Color.WhiteSmoke;
			this.Controls.Add(this.mFrame);
			this.Controls.Add(this.mBottomPanel);
			this.Controls.Add(this.mTopPanel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "OneClickRestoreWizard";
			this.Load += new System.EventHandler(this.OneClickRestoreWizard_Load);
			this.mBottomPanel.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.mPoweredByGartelixPic)).EndInit();
			this.mTopPanel.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.mGartelixLogo)).EndInit();
			this.ResumeLayout(false);
		}
		#endregion

		#region Branding
		private void DoBranding()
		{
			// Master Branding Object
			OCRBranding branding = OCRBranding.Instance;

			// Set Font
			branding.SetFont(this);

			// Set Titlebar
			branding.SetWindowName(this);
			branding.SetWindowIcon(this);

			// Background
			branding.SetWindowBackground(this, OCRBranding.ImageType.WindowBackgroundImage);

			// Top Panel
			branding.SetImage(mTopPanel, OCRBranding.ImageType.TopPanelImage);
			branding.SetAppLogo(mGartelixLogo);

			// Bottom Left Corner
			branding.SetImage(mPoweredByGartelixPic, OCRBranding.ImageType.PoweredByGartelixImage);

			// Make Buttons match
			branding.SetButton(mButton1);
			branding.SetButton(mButton2);
			
			// Hotlinks
			mHelpURL = branding.GetName(OCRBranding.URLType.OneClickRestoreHelpURL);
			Color color = branding.GetColor(OCRBranding.ColorType.LinkColor);
			// Color.Empty means branding supplies no link color, so the designer's color stays.
			if (color != Color.Empty)
				mHelpLinkLabel.LinkColor = color;

			// The product name is used later in the Dispose log line.
			mProductName = OCRBranding.Instance.GetName(OCRBranding.NameType.OneClickRestore);
		}
		#endregion

		#region Main And Load
		/// <summary>
		/// The main entry point for the OneClick Restore Wizard Application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			ResourceManager resources = new ResourceManager(typeof(OneClickRestoreWizard).Namespace + ".FormStrings", Assembly.GetExecutingAssembly());
			DBG.AddListener("GartelixOneClickRestore.exe.log");
			DBG.PrintHeader = true;	// Prints the filename and date as the first line of the file and whenever DBG is restarted

			// Fallback name for the error boxes when branding itself cannot be loaded; the empty
			// catch keeps this default.
			string productName = "OneClick Restore";
			try { productName = OCRBranding.Instance.GetName(OCRBranding.NameType.OneClickRestore); }
			catch {}

			try
			{
				// Reading the culture setting before any form exists turns a missing or invalid
				// config value into a message box and an early return.
				Thread.CurrentThread.CurrentUICulture = new CultureInfo(System.Configuration.ConfigurationManager.AppSettings["CurrentUICulture"]);
			}
			catch (Exception e)
			{
				DBG.ERROR("### OneClickRestoreWizard::Main() - Error reading .config file - " + e.ToString());
				MessageBox.Show(String.Format(resources.GetString("LaunchErrorMsg.Text"), productName) + "  (OCR.exe.config)", String.Format(resources.GetString("LaunchErrorCaption.Text"), productName), MessageBoxButtons.OK, MessageBoxIcon.Hand);
				return;
			}

			try
			{
				DBG.INFO("OneClickRestoreWizard::Main() - Starting " + productName);
				
				// Check that valid OS is running, and manage semaphore so only one OCR instance running at a time
				bool success = Win32Native.IsSupportedOS();
		
				if (!success)
				{
					MessageBox.Show(String.Format(resources.GetString("UnsupportedOperatingSystemMsg.Text"), productName), resources.GetString("UnsupportedOperatingSystemCaption.Text"), MessageBoxButtons.OK, MessageBoxIcon.Hand);
					return;
				}

				Semaphore semaphore = null;

				try
				{	
					// Semaphore keeps multiple copies from running.  If semaphore throws exception one copy is already running.
					semaphore = new Semaphore("GartelixOneClickRestore", 1);
					semaphore.take(0);
				}
				catch
				{
                    // Any failure to create or take the semaphore ends startup without a message,
                    // closing the handle first if one was created.
                    if (semaphore != null)
                        semaphore.close();
                    return;
				}

				// Blocks until the wizard window closes.
				Application.Run(new OneClickRestoreWizard());
			}
			catch
			{
				// Any exception from startup or from the running wizard ends with the generic
				// launch error box.
				MessageBox.Show(String.Format(resources.GetString("LaunchErrorMsg.Text"), productName), String.Format(resources.GetString("LaunchErrorCaption.Text"), productName), MessageBoxButtons.OK, MessageBoxIcon.Hand);
			}
		}

		// Event handler that gets called when the wizard finishes loading.
		private void OneClickRestoreWizard_Load(object sender, System.EventArgs e)
		{
			// The home page is shown first so that FixupButtons finds a current page and sets the
			// Cancel and Restore captions.
			mFrame.GoHome();
			FixupButtons();
		}
		#endregion

		#region Properties
		/// <summary>
		/// The first page displayed in the wizard
		/// </summary>
		public Page HomePage
		{
			get
			{
				if (this.IsDisposed)
					throw new ObjectDisposedException("Object Disposed");
				return mFrame.HomePage; 
			}
			set
			{
				if (this.IsDisposed)
					throw new ObjectDisposedException("Object Disposed");
				mFrame.HomePage = value;
			}
		}
		#endregion
	
		#region Event Handlers

		// Called by user pressing Cancel Button
		private void mButton1_Click(object sender, System.EventArgs e)
		{
            // On the last or Complete page the first button acts as Back and asks the current page
            // to go back; on any other page it closes the wizard.
            if (mFrame.CurrentPage.IsLastPage || mFrame.CurrentPage.GetType() == typeof(Complete))
            {
                mFrame.CurrentPage.GoBack(); 
                FixupButtons();
            }
            else
            {
                Close();
            }
		}

		/// <summary>
		/// Called by user pressing Continue Button
		/// </summary>
		private void mButton2_Click(object sender, System.EventArgs e)
		{
			// Mirror of the first button: on the last or Complete page this button exits, and on
			// any other page the current page advances and the captions are refreshed.
			if (this.mFrame.CurrentPage.IsLastPage || this.mFrame.CurrentPage.GetType() == typeof(Complete))
			{
				Close();
			}
			else
			{
				mFrame.CurrentPage.GoNextPage();
				FixupButtons();
			}
		}

		/// <summary>
		/// Enable/Disable the backward and forward buttons based on the state of the window
		/// </summary>
		private void FixupButtons()
		{
			// Nothing can be retitled before the frame has a current page.
			if (mFrame.CurrentPage == null)
				return;
			
			resources = new ResourceManager(typeof(OneClickRestoreWizard).Namespace + ".FormStrings", Assembly.GetExecutingAssembly());

			// Pages that are neither home, Selection, last nor Complete keep the captions set
			// before.
			if (mFrame.CurrentPage == HomePage || this.mFrame.CurrentPage.GetType() == typeof(Selection))
			{
				mButton1.Text = resources.GetString("Cancel.Text");
				mButton2.Text = resources.GetString("Restore.Text");
			}
			else if (this.mFrame.CurrentPage.IsLastPage || this.mFrame.CurrentPage.GetType() == typeof(Complete))
			{
				mButton1.Text = resources.GetString("Back.Text");
				mButton2.Text = resources.GetString("Exit.Text");
			}
		}

		private void mHelpLinkLabel_Click(object sender, System.EventArgs e)
		{
			try
			{
				// Failures while opening help are only logged, so the wizard stays open.
				OCRLanding.DoRedirectLanding(OCRLanding.PageType.oneclickrestore, mSelect);
			}
			catch (Exception ex)
			{
				DBG.ERROR("OneClickRestoreWizzard::mHelpLinkLabel_Click() - " + ex.ToString());
			}
		}
		#endregion

	}
}
