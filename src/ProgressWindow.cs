/*
 * Displays restore progress for work that runs on another thread, through IProgressCallback. Each
 * worker call stores text, status, range or the ended flag under mLock. Once the window is shown,
 * that call also posts UpdateWindow to the window's thread, which copies the stored values into
 * the controls under the same lock. Until Shown fires nothing is posted, and the Shown handler
 * then applies everything stored so far. Cancel and attempts to close only set the volatile abort
 * flag that the worker reads through IsAborting.
 */
using System;
using System.Drawing;
using System.Resources;
using System.Reflection;
using System.Windows.Forms;

namespace OneClickRestore
{
	/// <summary>
	/// Shows the progress of the restore while it runs on a worker thread. Each call of the worker
	/// is passed to the window's own thread; calls made before the window is shown are kept and
	/// shown with it. End closes the window; Cancel, or closing the window, sets IsAborting.
	/// </summary>
	public class ProgressWindow : System.Windows.Forms.Form, IProgressCallback
	{
		private System.Windows.Forms.Label mTextLabel;
		private System.Windows.Forms.Label mStatusLabel;
		private System.Windows.Forms.ProgressBar mProgressBar;
		private System.Windows.Forms.Button mCancelButton;
		private ResourceManager resourcesFormStrings = new ResourceManager("OneClickRestore.FormStrings", Assembly.GetExecutingAssembly());

		/// <summary>
		/// Guards the stored values and bShown between the worker thread and the window's thread.
		/// </summary>
		private object mLock = new object();
		private bool bShown = false;
		private bool bEnded = false;
		private volatile bool bAborting = false;
		private string mText = string.Empty;
		private string mStatus = string.Empty;
		private int mMinimum = 0;
		private int mMaximum = 1;

		public ProgressWindow()
		{
			InitializeComponent();
			mCancelButton.Text = resourcesFormStrings.GetString("Cancel.Text");
			OCRBranding ocrBranding = OCRBranding.Instance;
			ocrBranding.SetFont(this);
			ocrBranding.SetWindowIcon(this);
			ocrBranding.SetWindowBackground(this);
			ocrBranding.SetButton(mCancelButton);
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.mTextLabel = new System.Windows.Forms.Label();
			this.mStatusLabel = new System.Windows.Forms.Label();
			this.mProgressBar = new System.Windows.Forms.ProgressBar();
			this.mCancelButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// mTextLabel
			// 
			this.mTextLabel.BackColor = System.Drawing.Color.Transparent;
			this.mTextLabel.Location = new System.Drawing.Point(12, 9);
			this.mTextLabel.Name = "mTextLabel";
			this.mTextLabel.Size = new System.Drawing.Size(420, 80);
			this.mTextLabel.TabIndex = 0;
			// 
			// mProgressBar
			// 
			this.mProgressBar.Location = new System.Drawing.Point(12, 92);
			this.mProgressBar.Name = "mProgressBar";
			this.mProgressBar.Size = new System.Drawing.Size(420, 18);
			this.mProgressBar.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
			this.mProgressBar.TabIndex = 1;
			// 
			// mStatusLabel
			// 
			this.mStatusLabel.BackColor = System.Drawing.Color.Transparent;
			this.mStatusLabel.Location = new System.Drawing.Point(12, 118);
			this.mStatusLabel.Name = "mStatusLabel";
			this.mStatusLabel.Size = new System.Drawing.Size(330, 23);
			this.mStatusLabel.TabIndex = 2;
			// 
			// mCancelButton
			// 
			this.mCancelButton.BackColor = System.Drawing.SystemColors.Control;
			this.mCancelButton.Location = new System.Drawing.Point(357, 116);
			this.mCancelButton.Name = "mCancelButton";
			this.mCancelButton.Size = new System.Drawing.Size(75, 25);
			this.mCancelButton.TabIndex = 3;
			this.mCancelButton.UseVisualStyleBackColor = false;
			this.mCancelButton.Click += new System.EventHandler(this.mCancelButton_Click);
			// 
			// ProgressWindow
			// 
			this.BackColor = System.Drawing.Color.WhiteSmoke;
			this.CancelButton = this.mCancelButton;
			this.ClientSize = new System.Drawing.Size(444, 153);
			this.Controls.Add(this.mTextLabel);
			this.Controls.Add(this.mProgressBar);
			this.Controls.Add(this.mStatusLabel);
			this.Controls.Add(this.mCancelButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ProgressWindow";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Shown += new System.EventHandler(this.ProgressWindow_Shown);
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.ProgressWindow_FormClosing);
			this.ResumeLayout(false);
		}
		#endregion

		#region IProgressCallback
		public void Begin(int minimum, int maximum)
		{
			lock (mLock)
			{
				mMinimum = minimum;
				mMaximum = maximum;
				UpdateLater();
			}
		}

		public void SetText(string text)
		{
			lock (mLock)
			{
				mText = text;
				UpdateLater();
			}
		}

		public void SetStatus(string status)
		{
			lock (mLock)
			{
				mStatus = status;
				UpdateLater();
			}
		}

		public bool IsAborting
		{
			get { return bAborting; }
		}

		public void End()
		{
			lock (mLock)
			{
				bEnded = true;
				UpdateLater();
			}
		}
		#endregion

		#region Event Handlers
		// Called with mLock held: once the window is shown, the update is queued to its thread;
		// before that, ProgressWindow_Shown shows what was set.
		private void UpdateLater()
		{
			// BeginInvoke only queues the call. The worker, which still holds mLock, never waits
			// for the window's thread, and that thread needs mLock itself inside UpdateWindow.
			if (bShown)
				this.BeginInvoke(new MethodInvoker(this.UpdateWindow));
		}

		private void UpdateWindow()
		{
			lock (mLock)
			{
				mTextLabel.Text = mText;
				mStatusLabel.Text = mStatus;
				mProgressBar.Minimum = mMinimum;
				// Math.Max keeps the range from inverting: Begin(5, 3) gives the bar a range of 5
				// to 5.
				mProgressBar.Maximum = Math.Max(mMinimum, mMaximum);
				// An End that arrived before the window was shown closes it here, through the call
				// from the Shown handler.
				if (bEnded && this.Visible)
					this.Close();
			}
		}

		private void ProgressWindow_Shown(object sender, EventArgs e)
		{
			lock (mLock)
			{
				bShown = true;
			}
			UpdateWindow();
		}

		private void mCancelButton_Click(object sender, EventArgs e)
		{
			bAborting = true;
			// Disabling the button makes the request a single one; the window still closes only
			// after End.
			mCancelButton.Enabled = false;
		}

		// The window stays until the restore ends; closing it by hand asks the restore to stop.
		private void ProgressWindow_FormClosing(object sender, FormClosingEventArgs e)
		{
			if (!bEnded)
			{
				bAborting = true;
				e.Cancel = true;
			}
		}
		#endregion
	}
}
