using System;
using System.Threading;
using System.Threading.Tasks;

namespace Pull.PodcastManagement.Core.Threading
{
	/// <summary>
	/// Represents an execution context which allows the definition of GUI behavior
	/// for the state of a given task, errors that occur, notifications for the task
	/// completion, and pausing/canceling operations.
	/// </summary>
	public abstract class ManagedTask: IDisposable
	{
		/// <summary>
		/// Stores the internally managed <see cref="Task"/> instance
		/// that represents this managed task's execution.
		/// </summary>
		protected System.Threading.Tasks.Task Task { get; private set; }

		/// <summary>
		/// Represents a method that is executed when a managed task event is raised.
		/// </summary>
		/// <param name="task"></param>
		public delegate void ManageTaskEventHandler(ManagedTask task);

		/// <summary>
		/// Invoked whenever this managed task completes its execution.
		/// </summary>
		internal event ManageTaskEventHandler OnComplete;

		/// <summary>
		/// Invoked whenever this managed task is paused.
		/// </summary>
		internal event ManageTaskEventHandler OnPause;

		/// <summary>
		/// Invoked if the managed task is requested for cancellation
		/// before it can start executing.
		/// </summary>
		public event ManageTaskEventHandler OnEarlyCancel;

		/// <summary>
		/// The <see cref="CancellationTokenSource"/> whose <see cref="CancellationToken"/>
		/// is provided to the thread pool.
		/// </summary>
		private readonly CancellationTokenSource cts = new CancellationTokenSource();

		/// <summary>
		/// Holds the thread until either the paused has been released and 
		/// passes its wait handle off, or the code is designed not to be paused.
		/// </summary>
		private readonly AutoResetEvent pauseWaitHandle = new AutoResetEvent(true);

		/// <summary>
		/// Assists in waiting for the task to be ready before calling IsCompleted
		/// to test the task's execution status.
		/// </summary>
		private readonly ManualResetEvent readyToGoWaitHandle = new ManualResetEvent(false);

		/// <summary>
		/// Represents a function to be executed.
		/// </summary>
		protected Action startAction;
		
		/// <summary>
		/// Instantiates an instance of ManagedTask, and
		/// sets its initial state to <see cref="ManagedTaskState.Pending"/>.
		/// </summary>
		public ManagedTask()
		{
			TaskState = ManagedTaskState.Pending;
		}

		/// <summary>
		/// For internal code only, to run this task inside of
		/// a TaskScheduler passed in by a TaskManager.
		/// </summary>
		/// <param name="taskScheduler"></param>
		internal void Start(TaskScheduler taskScheduler)
		{
			//If the process was cancelled before it was able to begin
			//and someone handles early cancellation, end here.
			if (cts.IsCancellationRequested && OnEarlyCancel != null)
			{
				// Early cancellation ends here only when a handler is attached; without one the
				// job is still scheduled with the cancelled token.
				OnEarlyCancel(this);

				return;
			}

			TaskState = ManagedTaskState.Running;

			// Task holds the continuation, not the action's own task, so waiting on it also waits
			// for the state update and OnComplete. The continuation runs however the action ends;
			// a cancelled action is not faulted and so ends as Finished.
			Task = Task.Factory.StartNew(startAction, cts.Token, TaskCreationOptions.None, taskScheduler).ContinueWith(previousTask =>
			{
				if (previousTask.IsFaulted)
				{
					TaskState = ManagedTaskState.Faulted;
					// The fault arrives wrapped in an AggregateException; only its first inner
					// exception is kept.
					TaskException = previousTask.Exception.InnerException;
				}
				else
					TaskState = ManagedTaskState.Finished;

				if (OnComplete != null)
					OnComplete(this);
			});

			// Set only after Task is assigned, so a Wait released here never sees a null Task for
			// a started job.
			readyToGoWaitHandle.Set();
		}

		/// <summary>
		/// Stores the <see cref="Exception"/> that occurred
		/// during the managed task's execution, if any.
		/// Will be null if no <see cref="Exception"/> occurred.
		/// </summary>
		public Exception TaskException { get; set; }

		/// <summary>
		/// Represents this managed task's current state.
		/// </summary>
		public ManagedTaskState TaskState { get; private set; }

		/// <summary>
		/// Gets whether a cancel has been requested for the
		/// background task corresponding to this managed task.
		/// </summary>
		protected bool CancelRequested
		{
			get { return cts.IsCancellationRequested; }
		}
		
		/// <summary>
		/// Called within the task to put it to sleep if the user chooses
		/// to pause the background task corresponding to this managed task.
		/// </summary>
		protected void Paused()
		{
			//Stops the thread util this.Unpause() is called.
			pauseWaitHandle.WaitOne();

			//Allow this task to be paused again if necessary.
			pauseWaitHandle.Set();
		}

		/// <summary>
		/// Requests a cancellation of the task, and manages its state.
		/// </summary>
		public void Cancel()
		{
			//If the task is paused, unpause it so that it can be cancelled.
			if (TaskState == ManagedTaskState.Paused)
				this.Unpause();

			//This line is necessary because a cancel will be triggered if
			//the user has selected to exit the application.

			//In that case, if the task is finished,
			//the state will be set to cancelled incorrectly,
			//thus this will keep cancelled tasks which completed execution
			//from being marked incorrectly as cancelled.
			if (TaskState == ManagedTaskState.Finished)
				return;

			// Set before cancelling so a caller blocked in Wait is released even if Start never
			// runs the job; Task then stays null and Wait returns at once.
			readyToGoWaitHandle.Set();
			cts.Cancel();
		}

		/// <summary>
		/// Requests a pause for the managed task.
		/// </summary>
		public void Pause()
		{
			//If it's running, pause it.
			if (TaskState != ManagedTaskState.Running)
				return;
			
			// Pausing takes effect only when the running action next calls Paused(), which then
			// blocks until Unpause.
			pauseWaitHandle.Reset();

			TaskState = ManagedTaskState.Paused;

			if (OnPause != null)
				OnPause(this);
		}

		/// <summary>
		/// Requests that the managed task be unpaused.
		/// </summary>
		public void Unpause()
		{
			//If it's not paused, get out of here.
			if (TaskState != ManagedTaskState.Paused)
				return;

			//Let the thread run again.
			pauseWaitHandle.Set();

			TaskState = ManagedTaskState.Running;
		}

		/// <summary>
		/// Waits for the current managed task to complete.
		/// </summary>
		/// <param name="millisecondsTimeout"></param>
		public void Wait(int millisecondsTimeout = Timeout.Infinite)
		{
			// Blocks until Start or Cancel signals, or the timeout ends. The event stays set, so
			// every later call and waiter is released too.
			readyToGoWaitHandle.WaitOne(millisecondsTimeout);
			if (Task != null)
				Task.Wait(millisecondsTimeout);
		}

		#region IDisposable support
		
		/// <summary>
		/// To detect redundant calls.
		/// </summary>
		private bool disposed = false;
		
		/// <summary>
		/// Provides a way to clean up resources without calling Close().
		/// </summary>
		/// <param name="disposing"></param>
		private void Dispose(bool disposing)
		{
			if (disposed)
				return;

			if (disposing)
			{
				if (cts != null)
					cts.Dispose();

				if (pauseWaitHandle != null)
					pauseWaitHandle.Close();

				if (readyToGoWaitHandle != null)
					readyToGoWaitHandle.Close();

				// Task.Dispose throws if the task has not completed, so dispose only after the job
				// ends or was never started.
				if (Task != null)
					Task.Dispose();
			}

			disposed = true;
		}

		/// <summary>
		/// Provides a way to clean up resources without calling Close().
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		#endregion
	}
}
