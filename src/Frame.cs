using System;
using System.Windows.Forms;

namespace OneClickRestore
{
	/// <summary>
	/// Hosts the wizard's pages and shows one at a time, filling itself. Go keeps the page it
	/// leaves on a NavigationStack so GoBack shows that same page instance again.
	/// </summary>
	public class Frame : System.Windows.Forms.Panel
	{
		private Page mHomePage;
		private Page mCurrentPage;
		private NavigationStack mNavigationStack = new NavigationStack();
		private TypeInstanceCache mPageCache = new TypeInstanceCache();

		public Page HomePage
		{
			get { return mHomePage; }
			set { mHomePage = value; }
		}

		public Page CurrentPage
		{
			get { return mCurrentPage; }
		}

		public void GoHome()
		{
			mNavigationStack.Clear();
			Show(mHomePage);
		}

		public void Go(Type pageType)
		{
			Page page = (Page)mPageCache.GetInstanceOfType(pageType);
			if (mCurrentPage != null)
				mNavigationStack.Push(new NavigationContext(mCurrentPage));
			Show(page);
		}

		public void GoBack()
		{
			if (mNavigationStack.Count == 0)
				return;
			NavigationContext context = (NavigationContext)mNavigationStack.Pop();
			Show(context.Page);
		}

		private void Show(Page page)
		{
			DBG.VERBOSE("Frame::Show() - " + page.GetType().Name);
			if (mCurrentPage != null && mCurrentPage != page)
				this.Controls.Remove(mCurrentPage);
			mCurrentPage = page;
			page.Dock = DockStyle.Fill;
			if (!this.Controls.Contains(page))
				this.Controls.Add(page);
			page.OnPageEnter(new PageEventArgs(new ViewState()));
		}
	}
}
