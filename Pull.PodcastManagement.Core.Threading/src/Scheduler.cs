namespace Pull.PodcastManagement.Core.Threading
{
	/// <summary>
	/// Represents the order in which a <see cref="Manager{T}"/> starts its pending tasks.
	/// </summary>
	public enum Scheduler
	{
		/// <summary>
		/// Tasks start in the order they were enqueued.
		/// </summary>
		Fifo
	}
}
