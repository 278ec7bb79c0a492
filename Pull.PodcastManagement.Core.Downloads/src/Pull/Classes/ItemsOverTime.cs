/*
 * Keeps a set of distinct items, each stamped with the local time of its latest Add, and treats an
 * item as live only while its age stays within TimeRange. Enumeration returns a snapshot of the
 * live keys, so expired items are hidden even before they are purged. The constructor starts a
 * task whose timer deletes expired entries at each interval. That task blocks on
 * applicationFinished until Dispose signals it.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace Pull.Classes
{
    public class ItemsOverTime<T> : IEnumerable<T>, IDisposable
    {
        /// <summary>
        /// Shared by Add, enumeration and the timer callback, which may run on other threads at the
        /// same time.
        /// </summary>
        private readonly ConcurrentDictionary<T, DateTime> items;
        private bool disposed;
        public TimeSpan TimeRange { get; private set; }
        internal AutoResetEvent applicationFinished = new AutoResetEvent(false);

        internal void Add(T item)
        {
            if (!items.ContainsKey(item))
            {
                items.TryAdd(item, DateTime.Now);
                return;
            }
            // A repeated item is not stored twice; its timestamp is overwritten, which restarts
            // its lifetime.
            items[item] = DateTime.Now;
        }

        /// <summary>
        /// Uses the range as the purge interval, so a five-minute range is purged every five
        /// minutes.
        /// </summary>
        internal ItemsOverTime(TimeSpan timeRange) : this(timeRange, timeRange)
        {
        }

        public ItemsOverTime(TimeSpan timeRange, TimeSpan cleanupInterval)
        {
            items = new ConcurrentDictionary<T, DateTime>();
            TimeRange = timeRange;
            Task.Factory.StartNew(() =>
                                      {
                                          using (var cleanupTimer = new System.Timers.Timer(cleanupInterval.TotalMilliseconds))
                                          {
                                              cleanupTimer.Elapsed += cleanupEvent;
                                              cleanupTimer.Start();
                                              // Blocks until Dispose sets the event; leaving the
                                              // using block then disposes the timer.
                                              applicationFinished.WaitOne();
                                          }
                                      });
        }

        private void cleanupEvent(object sender, ElapsedEventArgs e)
        {
            // Materialised once, so every removal uses the same expired set. Each pair is removed
            // only while its timestamp is unchanged, so an item refreshed meanwhile stays.
            var list = OldItems().ToList();
            list.ForEach(item=>
                             {
                                 ((ICollection<KeyValuePair<T, DateTime>>)items).Remove(item);
                             });
        }

        public IEnumerator<T> GetEnumerator()
        {
            return GetItemEnumerator();
        }

        private IEnumerator<T> GetItemEnumerator()
        {
            // The key list is built at once, so later adds or purges leave a running enumeration
            // unchanged.
            return new ItemsOverTimeEnumerator<T>(this.items
                .Except(OldItems())
                .Select(e => e.Key)
                .ToList());
        }

        private IEnumerable<KeyValuePair<T, DateTime>> OldItems()
        {
            // The test is strict: with a five-minute TimeRange, an item added at 10:00 is still
            // live at exactly 10:05 and old at 10:05:01.
            return this.items
                .Where(e => DateTime.Now.Subtract(e.Value) > this.TimeRange);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetItemEnumerator();
        }

        private void Dispose(bool disposing)
        {
            // After the first call, later calls return here and do nothing.
            if (disposed) return;
            if (disposing)
            {
                if (applicationFinished != null)
                {
                    // Releases the task that keeps the cleanup timer alive, so the timer stops.
                    applicationFinished.Set();
                    applicationFinished.Dispose();
                }
            }
            disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private class ItemsOverTimeEnumerator<Y> : IEnumerator<Y>
        {
            private readonly ReadOnlyCollection<Y> items;
            internal ItemsOverTimeEnumerator(IList<Y> items)
            {
                this.items = new ReadOnlyCollection<Y>(items);
            }

            /// <summary>
            /// Starts before the first element; Current is valid only after MoveNext has returned
            /// true.
            /// </summary>
            private int position = -1;

            public Y Current
            {
                get { return items[position]; }
            }

            public void Dispose()
            {
                
            }

            object IEnumerator.Current
            {
                get { return items[position]; }
            }

            public bool MoveNext()
            {
                position++;
                return position < items.Count();
            }

            public void Reset()
            {
                position = -1;
            }
        }
    }
}
