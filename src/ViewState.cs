namespace OneClickRestore
{
	/// <summary>
	/// The state handed to a page each time it is entered; the pages keep their own state, so it
	/// carries nothing.
	/// </summary>
	public class ViewState
	{
	}
}
