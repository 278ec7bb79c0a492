/*
 * Tracks one download run. The owner calls Update with each chunk's byte count, which advances the
 * totals, recomputes the speed since construction, records it in a ten-second history and
 * refreshes the percentage. AveragedSpeed averages over that history, and Dispose signals the
 * history once disposal is explicit.
 */
namespace Pull.PodcastManagement.Core.Downloads.Managed {
    using System;
    using System.Diagnostics;
    using System.Linq;

    using Classes;

    public class DownloadStatus : IDisposable {
        readonly Stopwatch totalTimer = new Stopwatch();
        /// <summary>
        /// Holds speed samples over a ten-second span and feeds AveragedSpeed.
        /// </summary>
        readonly ItemsOverTime<double> speedHistory = new ItemsOverTime<double>(new TimeSpan(0, 0, 10));
        readonly long totalFileSize;

        /// <summary>
        /// Counts only bytes received since construction, so bytes already downloaded before a
        /// resume do not inflate TotalSpeed.
        /// </summary>
        long downloadedThisRun = 0;

        public int Percent { get; private set; }

        public long TotalDownloaded { get; private set; }
        public double TotalSpeed { get; private set; }

        public double AveragedSpeed 
        {
            get 
            {
                double averageSpeed;

                // An empty history yields 0, and an InvalidOperationException or ArgumentException
                // thrown while averaging is also mapped to 0.
                if (speedHistory.Any()) {
                    try {
                        averageSpeed = speedHistory.Average();
                    } catch (InvalidOperationException) {
                        averageSpeed = 0;
                    } catch (ArgumentException) {
                        averageSpeed = 0;
                    }
                } else {
                    return 0;
                }

                return averageSpeed;
            }
        }

        public DownloadStatus(long totalFileSize, long amountAlreadyDownload) {
            TotalDownloaded = amountAlreadyDownload;

            this.totalFileSize = totalFileSize;
            totalTimer.Start();
        }

        internal void Update(long bytesRecieved) {
            TotalDownloaded += bytesRecieved;
            downloadedThisRun += bytesRecieved;
            // For example, 1,000,000 bytes this run after 2 elapsed seconds gives 500,000 bytes
            // per second.
            TotalSpeed = downloadedThisRun / totalTimer.Elapsed.TotalSeconds;

            speedHistory.Add(TotalSpeed);

            // A size of zero or less leaves Percent unchanged. Integer division truncates, so 333
            // of 1000 bytes gives 33.
            if (totalFileSize > 0) {
                Percent = Convert.ToInt32(TotalDownloaded * 100 / totalFileSize);
            }
        }

        #region Dispose
        bool disposed;

        private void Dispose(bool disposing) {
            // The disposed flag makes repeated Dispose calls do nothing.
            if (disposed) { return; }

            if (disposing) {
                speedHistory.applicationFinished.Set();
            }

            disposed = true;
        }

        public void Dispose() {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
