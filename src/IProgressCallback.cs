namespace OneClickRestore
{
	/// <summary>
	/// What a long task tells the window that shows its progress, from the task's own thread.
	/// </summary>
	public interface IProgressCallback
	{
		void Begin(int minimum, int maximum);
		void SetText(string text);
		void SetStatus(string status);
		bool IsAborting { get; }
		void End();
	}
}
