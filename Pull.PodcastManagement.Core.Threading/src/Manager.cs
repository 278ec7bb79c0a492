using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace Pull.PodcastManagement.Core.Threading
{
	/// <summary>
	/// Queues <see cref="ManagedTask"/> instances and runs them,
	/// never more at once than its concurrency limit.
	/// </summary>
	/// <typeparam name="T">The type of the managed tasks.</typeparam>
	public class Manager<T> where T : ManagedTask
	{
		/// <summary>
		/// Guards the queues, as tasks complete on worker threads.
		/// </summary>
		private readonly object sync = new object();

		/// <summary>
		/// Tasks waiting for a free slot, in the order they were enqueued.
		/// </summary>
		private readonly Queue<T> pendingTasks = new Queue<T>();

		/// <summary>
		/// Tasks that have been started and have not completed yet.
		/// </summary>
		private readonly List<T> activeTasks = new List<T>();

		/// <summary>
		/// The most tasks that run at once; zero or less means no limit.
		/// </summary>
		private readonly int maxConcurrentTasks;

		/// <summary>
		/// Whether pending tasks may be started.
		/// </summary>
		private bool canStartNewTasks = true;

		/// <summary>
		/// Invoked whenever a task is enqueued.
		/// </summary>
		public event EventHandler OnEnqueue;

		/// <summary>
		/// Invoked whenever a task is started.
		/// </summary>
		public event EventHandler OnStart;

		/// <summary>
		/// Invoked whenever a started task completes.
		/// </summary>
		public event EventHandler OnCompleted;

		/// <summary>
		/// Instantiates a Manager.
		/// </summary>
		/// <param name="maxConcurrentTasks">The most tasks that run at once; 0 means no limit.</param>
		/// <param name="scheduler">The order in which pending tasks start; <see cref="Scheduler.Fifo"/> is the only one.</param>
		public Manager(int maxConcurrentTasks, Scheduler scheduler)
		{
			this.maxConcurrentTasks = maxConcurrentTasks;
		}

		/// <summary>
		/// Gets or sets whether pending tasks may be started. Running tasks go on either way.
		/// </summary>
		public bool CanStartNewTasks
		{
			get { lock (this.sync) { return this.canStartNewTasks; } }
			set
			{
				lock (this.sync)
				{
					this.canStartNewTasks = value;
				}

				this.StartPendingTasks();
			}
		}

		/// <summary>
		/// Gets the tasks that are running.
		/// </summary>
		public ReadOnlyCollection<T> ActiveTasks
		{
			get { lock (this.sync) { return new ReadOnlyCollection<T>(this.activeTasks.ToArray()); } }
		}

		/// <summary>
		/// Gets the tasks waiting to be started.
		/// </summary>
		public ReadOnlyCollection<T> PendingTasks
		{
			get { lock (this.sync) { return new ReadOnlyCollection<T>(this.pendingTasks.ToArray()); } }
		}

		/// <summary>
		/// Queues a task, and starts it when a slot is free.
		/// </summary>
		/// <param name="task">The task to be run.</param>
		public void Enqueue(T task)
		{
			lock (this.sync)
			{
				this.pendingTasks.Enqueue(task);
			}

			this.Raise(this.OnEnqueue);
			this.StartPendingTasks();
		}

		/// <summary>
		/// Starts pending tasks while a slot is free and new tasks may start.
		/// </summary>
		private void StartPendingTasks()
		{
			while (true)
			{
				T task;
				bool cancelledEarly;
				lock (this.sync)
				{
					if (!this.canStartNewTasks || this.pendingTasks.Count == 0 ||
						(this.maxConcurrentTasks > 0 && this.activeTasks.Count >= this.maxConcurrentTasks))
						return;

					task = this.pendingTasks.Dequeue();
					this.activeTasks.Add(task);
					task.OnComplete += this.TaskCompleted;
					task.Start(TaskScheduler.Default);

					// Start returns without running the task when it was cancelled before it
					// began, so the task keeps no slot.
					cancelledEarly = task.TaskState == ManagedTaskState.Pending;
					if (cancelledEarly)
					{
						task.OnComplete -= this.TaskCompleted;
						this.activeTasks.Remove(task);
					}
				}

				this.Raise(this.OnStart);
				if (cancelledEarly)
					this.Raise(this.OnCompleted);
			}
		}

		/// <summary>
		/// Releases the slot of a completed task and starts the next pending one.
		/// </summary>
		/// <param name="task">The task that completed.</param>
		private void TaskCompleted(ManagedTask task)
		{
			task.OnComplete -= this.TaskCompleted;
			lock (this.sync)
			{
				this.activeTasks.Remove((T)task);
			}

			this.Raise(this.OnCompleted);
			this.StartPendingTasks();
		}

		/// <summary>
		/// Raises one of this manager's events.
		/// </summary>
		/// <param name="handler">The event's handlers.</param>
		private void Raise(EventHandler handler)
		{
			if (handler != null)
				handler(this, EventArgs.Empty);
		}
	}
}
