/*
 * A Stack of NavigationContext entries that can list page titles starting from the most recently
 * pushed one.
 */
using System.Collections;

namespace OneClickRestore
{
	internal class NavigationStack : System.Collections.Stack
	{
		/// <summary>
		/// Returns up to maximumPageTitleCount PageText values in Stack enumeration order, newest
		/// first; zero or a negative count means no limit. An empty stack returns null. Example:
		/// with 5 entries and a limit of 3, the three newest titles come back.
		/// </summary>
		public string[] GetPageTitles(int maximumPageTitleCount)
		{
			if(Count == 0)
			{
				return null;
			}
			else
			{
				int elementCount;
				if (maximumPageTitleCount > 0 && Count > maximumPageTitleCount)
				{
					elementCount = maximumPageTitleCount;
				}
				else
				{
					elementCount = Count;
				}

				ArrayList al = new ArrayList(elementCount);
				// The foreach cast throws InvalidCastException if anything other than a
				// NavigationContext was pushed.
				foreach(NavigationContext navigationContext in this)
				{
					al.Add(navigationContext.PageText);
					if (al.Count >= elementCount)
					{
						break;
					}
				}

				string[] titles = null;
				if(al.Count > 0)
				{
					titles = new string[al.Count];
					al.CopyTo(titles);
				}

				return titles;
			}
		}
	}
}
