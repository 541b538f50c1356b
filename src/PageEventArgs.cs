/*
 * Holds a single ViewState, set in the constructor and exposed read-only, for page events.
 */
namespace OneClickRestore
{
	public class PageEventArgs
	{
		private ViewState		viewState;

		public PageEventArgs(ViewState viewState)
		{
			this.viewState = viewState;
		}

		public ViewState ViewState
		{
			get
			{
				return this.viewState;
			}
		}
	}
}
