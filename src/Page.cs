using System;
using System.Windows.Forms;

namespace OneClickRestore
{
	public delegate void PageEventHandler(object sender, PageEventArgs e);

	/// <summary>
	/// A page of the wizard, shown by the Frame that hosts it.
	/// </summary>
	public class Page : System.Windows.Forms.UserControl
	{
		private ScrollBars mScrollBars = ScrollBars.None;

		public event PageEventHandler PageEnter;

		/// <summary>
		/// The Frame that hosts this page; its Tag is the Hashtable the wizard's pages share.
		/// </summary>
		public Frame Frame
		{
			get { return this.Parent as Frame; }
		}

		public virtual bool IsLastPage
		{
			get { return false; }
		}

		public ScrollBars ScrollBars
		{
			get { return mScrollBars; }
			set
			{
				mScrollBars = value;
				this.AutoScroll = (value != ScrollBars.None);
			}
		}

		public virtual bool GoNextPage()
		{
			return false;
		}

		public void GoBack()
		{
			Frame.GoBack();
		}

		public void Go(Type pageType)
		{
			Frame.Go(pageType);
		}

		internal void OnPageEnter(PageEventArgs e)
		{
			if (PageEnter != null)
				PageEnter(this, e);
		}
	}
}
