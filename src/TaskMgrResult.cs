namespace RebroLinkBimRv
{
	/// <summary>
	/// The dialog's answer to a message; the names go on the pipe as they are, e.g. "End|OK".
	/// </summary>
	public enum TaskMgrResult
	{
		OK,
		Pause,
		Cancel,
		Error
	}
}
