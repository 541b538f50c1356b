namespace OneClickRestore
{
	/// <summary>
	/// What the Frame keeps of a page it leaves, so it can show that page again.
	/// </summary>
	internal class NavigationContext
	{
		private Page		page;

		public NavigationContext(Page page)
		{
			this.page = page;
		}

		public Page Page
		{
			get { return this.page; }
		}

		public string PageText
		{
			get { return this.page.Text; }
		}
	}
}
