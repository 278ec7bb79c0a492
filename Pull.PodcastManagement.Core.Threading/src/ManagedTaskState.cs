namespace Pull.PodcastManagement.Core.Threading
{
	/// <summary>
	/// Represents the state of a <see cref="ManagedTask"/>.
	/// </summary>
	public enum ManagedTaskState
	{
		/// <summary>
		/// The managed task waits to be started.
		/// </summary>
		Pending,

		/// <summary>
		/// The managed task is executing.
		/// </summary>
		Running,

		/// <summary>
		/// The managed task has been paused.
		/// </summary>
		Paused,

		/// <summary>
		/// The managed task completed its execution.
		/// </summary>
		Finished,

		/// <summary>
		/// The managed task ended with an exception.
		/// </summary>
		Faulted
	}
}
