using System.Net;

namespace Pull.PodcastManagement.Core.Downloads.Managed
{
    using System;
    using System.Collections.ObjectModel;
    using System.IO;
    using Pull.PodcastManagement.Core.Threading;

    /// <summary>
    /// Manages Downloads.
    /// </summary>
    public class DownloadManager
    {
        private readonly Manager<Download> downloads;

        /// <summary>
        /// Rules associated with downloading.
        /// </summary>
        public DownloadRules Rules { get; private set; }

        /// <summary>
        /// Proxy for undelying WebRequests
        /// </summary>
        public IWebProxy Proxy { get; private set; }

        /// <summary>
        /// User Agent to be used for making WebRequests.
        /// </summary>
        public string UserAgent { get; private set; }

        /// <summary>
        /// Credentials for requests.
        /// </summary>
        public ICredentials Credentials { get; private set; }

        /// <summary>
        /// Occurs when any child <see cref="Download "/> has changed.
        /// </summary>
        public event DownloadManagedChangedHandler OnChanged;



        /// <summary>
        /// Gets or sets a value indicating whether this instance can accept new downloads.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance can accept new downloads; otherwise, <c>false</c>.
        /// </value>
        public bool CanAcceptNewDownloads
        {
            // Maps straight onto the task manager, so turning this off stops new downloads from
            // starting but leaves queued and running ones as they are.
            get { return this.downloads.CanStartNewTasks; }
            set { this.downloads.CanStartNewTasks = value; }
        }

        private void RaiseOnChanged()
        {
            // Copy the delegate first so a handler removed on another thread between the check and
            // the call cannot cause a null invocation.
            var handler = this.OnChanged;
            if (handler != null)
            {
                handler.Invoke(this);
            }
        }

        /// <summary>
        /// Gets the downloads scheduled to be downloaded.
        /// </summary>
        public ReadOnlyCollection<Download> Downloads 
        {
            // Active tasks only; downloads still waiting for a free slot are in QueuedDownloads.
            get { return this.downloads.ActiveTasks; }
        }

        /// <summary>
        /// Gets the queued downloads.
        /// </summary>
        /// <value>
        /// The queued downloads.
        /// </value>
        public ReadOnlyCollection<Download> QueuedDownloads 
        { 
            get { return this.downloads.PendingTasks; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DownloadManager"/> class.
        /// </summary>
        /// <param name="maxConcurrentDownloads">The max concurrent downloads.</param>
        /// <param name="rules">The rules.</param>
        /// <param name="credentials">The credentials.</param>
        /// <param name="proxy">The proxy.</param>
        /// <param name="userAgent">The user agent.</param>
        public DownloadManager(int maxConcurrentDownloads = 0, DownloadRules rules = null, ICredentials credentials = null, IWebProxy proxy = null, string userAgent = "")
        {
            // All downloads from this manager share one rules instance, so changing Rules later
            // affects downloads created afterwards too.
            this.Rules = rules ?? new DownloadRules();
            // Falls back to the process's default credentials, so requests may authenticate as the
            // current user when no credentials are given.
            this.Credentials = credentials ?? CredentialCache.DefaultCredentials;
            this.Proxy = proxy;
            this.UserAgent = userAgent;

            // Downloads start in the order they were added. The limit is passed through as given;
            // what zero means is decided by Manager.
            this.downloads = new Manager<Download>(maxConcurrentDownloads, Scheduler.Fifo);
            // Completion, enqueue and start all collapse into one parameterless change event, so
            // listeners must re-read the collections to see what changed.
            this.downloads.OnCompleted += (sender, e) => RaiseOnChanged();
            this.downloads.OnEnqueue += (sender, e) => RaiseOnChanged();
            this.downloads.OnStart += (sender, e) => RaiseOnChanged();
        }

        /// <summary>
        /// Creates the download.
        /// </summary>
        /// <remarks>Note that a download is just encapsulating the process of a operation
        /// and does not actually start it. Please use <see cref="AddDownload"/> to schedule
        /// your new download.</remarks>
        /// <param name="uri">URI of the file to be downloaded.</param>
        /// <param name="filename">The output filename.</param>
        /// <param name="cacheValues">Saved values regarding the cache status.</param>
        /// <returns></returns>
        public Download CreateDownload(string uri, string filename, DownloadCacheValues cacheValues = null)
        {
            // Throws on a malformed URI or an invalid path before any Download object exists.
            return this.CreateDownload(new Uri(uri), new FileInfo(filename), cacheValues: cacheValues);
        }

        /// <summary>
        /// Creates the download.
        /// </summary>
        /// <remarks>Note that a download is just encapsulating the process of a operation
        /// and does not actually start it. Please use <see cref="AddDownload"/> to schedule
        /// your new download.</remarks>
        /// <param name="uri">URI of the file to be downloaded.</param>
        /// <param name="file">The output file.</param>
        /// <param name="credentials">Credentials to use for this request</param>
        /// <param name="cacheValues">Saved values regarding the cache status.</param>
        /// <returns>New <see cref="Download"/> object with the
        /// specified parameters.</returns>
        public Download CreateDownload(Uri uri, FileInfo file, ICredentials credentials = null, DownloadCacheValues cacheValues = null)
        {
            // Per-call credentials override the manager's; the proxy and user agent always come
            // from the manager.
            var info = new DownloadInfo(uri, file, credentials ?? this.Credentials, this.Proxy, this.UserAgent);
            return new Download(info, this.Rules, cacheValues);
        }

        /// <summary>
        /// Gets the size of the download.
        /// </summary>
        /// <param name="uri">The URI.</param>
        /// <param name="credentials">The credentials.</param>
        /// <returns>The size requested to be downloaded.</returns>
        public long DownloadSize(Uri uri, ICredentials credentials = null)
        {
            // No output file is needed because only the header is requested.
            var info = new DownloadInfo(uri, null, credentials ?? this.Credentials, this.Proxy, this.UserAgent);
            using (var download = new Download(info, this.Rules))
            {
                // Returns -1 when the server sends no Content-Length. The response is not disposed
                // here, only the Download.
                return download.GetHeader(method: "HEAD").ContentLength;
            }
        }

        /// <summary>
        /// Adds a new download to the download manager queue.
        /// </summary>
        /// <param name="download">The download.</param>
        public void AddDownload(Download download)
        {
            // Queuing only; the manager starts the download when a slot is free and new tasks are
            // allowed.
            this.downloads.Enqueue(download);
        }

        /// <summary>
        /// Handler for <see cref="DownloadManager"/> that has changed.
        /// </summary>
        /// <param name="sender">The <see cref="DownloadManager"/> that sent the change event.</param>
        public delegate void DownloadManagedChangedHandler(DownloadManager sender);

    }
}
