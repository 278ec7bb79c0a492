using System;
using System.Runtime.Serialization;

namespace Pull.PodcastManagement.Core.Threading
{
	/// <summary>
	/// Represents an error encountered when dequeueing a <see cref="ManagedTask"/> instance.
	/// </summary>
	[Serializable()]
	public class QueueReadException : Exception
	{
		/// <summary>
		/// Instantiates a QueueReadException instance.
		/// </summary>
		public QueueReadException() : base() { }
		
		/// <summary>
		/// Instantiates a QueueReadException instance.
		/// </summary>
		public QueueReadException(string message) : base(message) { }
		
		/// <summary>
		/// Instantiates a QueueReadException instance.
		/// </summary>
		public QueueReadException(string message, System.Exception inner) : base(message, inner) { }

		//This constructor is needed for serialization.
		/// <summary>
		/// Instantiates a QueueReadException instance.
		/// </summary>
		protected QueueReadException(SerializationInfo info, StreamingContext context) : base(info, context) { }
	}
}
