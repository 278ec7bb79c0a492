namespace Pull.PodcastManagement.Core.Downloads.Managed
{
    using System;
    using System.Net;
    using System.Net.Cache;
    using System.Threading;
    using Pull.PodcastManagement.Core.Threading;
    using System.IO;

    /// <summary>
    /// Main workhorse for managing the downloading of a file.
    /// </summary>
    public class Download : ManagedTask
    {
        /// <summary>
        /// Occurs when this instance is started.
        /// </summary>
        public event DownloadStartedHandler OnStart;

        /// <summary>
        /// Occurs when this instance completes.
        /// </summary>
        public event DownloadResultsHandler OnDownloadComplete;

        /// <summary>
        /// Occurs when a header request completes.
        /// </summary>
        public event DownloadResultsHandler OnHeaderDownloadComplete;

        /// <summary>
        /// Occurs when the download progress changed.
        /// </summary>
        public event DownloadProgressChangedHandler OnProgessChanged;

        /// <summary>
        /// Occurs when a retry occurs.
        /// </summary>
        public event DownloadRetryOccuredHandler OnRetryOccurred;

        /// <summary>
        /// Gets the info associated with the download.
        /// </summary>
        public DownloadInfo Info { get; private set; }

        /// <summary>
        /// Gets the currently associated download rules.
        /// </summary>
        public DownloadRules DownloadRules { get; private set; }

        /// <summary>
        /// Gets the currently apply download cache values.
        /// </summary>
        public DownloadCacheValues DownloadCacheValues { get; private set; }

        /// <summary>
        /// Gets the retry information.
        /// </summary>
        private readonly RetryInformation retryInfo;

        /// <summary>
        /// Gets the results of the download.
        /// </summary>
        public DownloadResults Results { get; private set; }

        /// <summary>
        /// Gets or sets the last exception if an error.
        /// </summary>
        public Exception LastException { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="Download"/> class.
        /// </summary>
        /// <param name="info">Various states for a download.</param>
        /// <param name="downloadRules">Download rules that define behavior for a download.</param>
        /// <param name="cacheValues">Used when a file has already been downloaded before.</param>
        public Download(DownloadInfo info, DownloadRules downloadRules = null, DownloadCacheValues cacheValues = null)
        {
            // Results exists from construction, so event handlers and callers never see it as
            // null.
            this.Results = new DownloadResults();
            this.Info = info;
            this.DownloadCacheValues = cacheValues;
            this.DownloadRules = downloadRules ?? new DownloadRules();
            // A retry calls BeginDownload again on the same instance, so state such as Results and
            // retry counts carries over between attempts.
            this.retryInfo = new RetryInformation(this.DownloadRules.RetryAttempts, () => this.BeginDownload());
            this.retryInfo.OnRetryOccured += (cause, retryAttempt) => { if (this.OnRetryOccurred != null) { this.OnRetryOccurred(cause, retryAttempt, this); } };
            // The task runner calls this to start work; the bool result is what BeginDownload
            // reports.
            this.startAction = () => this.BeginDownload();
        }

        /// <summary>
        /// Gets the HttpWebResponse associated with the <see cref="Info"/>
        /// </summary>
        /// <param name="rangeStart">The resumeby length.</param>
        /// <param name="method">The HTTP verb to be used. <cref>WebRequestMethods.Http</cref></param>
        /// <param name="ifModifiedSince">If modified since.</param>
        /// <returns>HttpWebResponse for the request.</returns>
        /// <exception cref="DownloadException">A web exception was encountered during the operation.</exception>
        /// <exception cref="WebException">The server answered with an error other than 304 Not Modified.</exception>
        internal HttpWebResponse GetHeader(long? rangeStart = null, string method = null, DateTime? ifModifiedSince = null)
        {
            var webRequest = (HttpWebRequest)HttpWebRequest.Create(this.Info.Uri);
            if (!string.IsNullOrWhiteSpace(method))
            {
                webRequest.Method = method;
            }

            webRequest.Proxy = this.Info.Proxy;
            webRequest.UserAgent = this.Info.Agent;
            // Grouping connections by credentials and user agent, together with sharing
            // authenticated connections, lets requests with the same credentials and agent reuse
            // one authenticated connection, and keeps other credentials off it.
            webRequest.ConnectionGroupName = this.Info.Credentials.GetHashCode() + "|" + this.Info.Agent;
            webRequest.UnsafeAuthenticatedConnectionSharing = true;
            webRequest.Credentials = this.Info.Credentials;
            // Bypasses the local HTTP cache so size, ETag and Last-Modified always come from the
            // server.
            webRequest.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            // Zero or negative means a fresh download, so no Range header is sent.
            if (rangeStart.HasValue && rangeStart.Value > 0)
            {
                webRequest.AddRange(rangeStart.Value);
            }

            if (this.DownloadRules.HeaderTimeoutEnforce)
            {
                // The TimeSpan is cast to int milliseconds, so only spans that fit in an int can
                // be used.
                webRequest.Timeout = (int)this.DownloadRules.HeaderTimeout.TotalMilliseconds;
                webRequest.ReadWriteTimeout = (int)this.DownloadRules.HeaderTimeout.TotalMilliseconds;
            }

            if (ifModifiedSince.HasValue)
            {
                webRequest.IfModifiedSince = ifModifiedSince.Value;
            }

            try
            {
                return (HttpWebResponse)webRequest.GetResponse();
            }
            catch (WebException ex)
            {
                // A 304 Not Modified comes back as a WebException with a response; returning that
                // response lets the caller inspect the status. Other error statuses, such as 404
                // or 416, go on as the WebException, which BeginDownload retries.
                if (ex.Response != null)
                {
                    var httpWebResponse = ex.Response as HttpWebResponse;
                    if (httpWebResponse != null && httpWebResponse.StatusCode == HttpStatusCode.NotModified)
                    {
                        return httpWebResponse;
                    }

                    throw;
                }

                // Only failures with no HTTP response, such as DNS or connection errors, get here.
                this.LastException = ex;
                throw new DownloadException(ex, RetryCause.WebException, this.Info);
            }
        }


        /// <summary>
        /// Begins downloading the file associated with the <see cref="Info"/>
        /// </summary>
        /// <returns>False if not successful, true if successful.</returns>
        /// <exception cref="PropertyIncorrectlyConfiguredException">Thrown if the OnDownloadComplete event has been ignored.</exception>
        /// <exception cref="DownloadException">A catch all exception for problems during the download process. Use <see cref="DownloadException.Cause"/> to view specific cause.</exception>
        private bool BeginDownload()
        {
            // Checked first because the finally block always raises this event and would otherwise
            // fail with a null delegate.
            if (this.OnDownloadComplete == null)
            {
                throw new PropertyIncorrectlyConfiguredException("No OnDownloadComplete Event");
            }

            // A cancel that comes before the download begins, as during a retry, ends it here.
            if (this.CancelRequested)
            {
                this.Results.Ended = DateTime.Now;
                this.Results.Reason = "Canceled";
                this.Results.Stage = DownloadStage.Cancelled;
                this.OnDownloadComplete(this, this.Results);
                return true;
            }

            if (this.OnStart != null)
            {
                this.OnStart(this);
            }

            this.Results.Stage = DownloadStage.Begun;
            // When the directory is required and missing, the method returns false; the finally
            // block is not reached yet, so OnDownloadComplete is not raised for this case.
            if (this.DownloadRules.DirectoryMustExist && !this.Info.File.Directory.Exists)
            {
                this.Results.Reason = "Directory must exist";
                return false;
            }

            if (!this.Info.File.Directory.Exists)
            {
                this.Info.File.Directory.Create();
            }

            // The length of an existing partial file is used as the resume offset. For example, a
            // 3000-byte partial file leads to a request for bytes from 3000 onward.
            this.Info.File.Refresh();
            long resumeby = this.Info.File.Exists ? this.Info.File.Length : 0;
            FileStream fileStream = null;
            Stream stream = null;

            try
            {
                DateTime? lastModified = null;
                // If-Modified-Since is only sent when skipping unchanged files is on and a cached
                // date exists.
                if (this.DownloadRules.DownloadOnlyIfNew && this.DownloadCacheValues != null)
                {
                    if (this.DownloadCacheValues.LastModified.HasValue)
                    {
                        lastModified = this.DownloadCacheValues.LastModified.Value;
                    }
                }      

                // only initialize if you want to skip downloads based on size changes.
                // specifically if we are going to keep what we downloaded.
                if (this.DownloadRules.GetHeader)
                {
                    using (var webResponse = this.GetHeader(method: "HEAD", ifModifiedSince: lastModified))
                    {
                        this.Results.Stage = DownloadStage.HeaderRecieved;
                        // The server confirmed the file is unchanged since the cached date, so
                        // nothing is fetched.
                        if (webResponse.StatusCode == HttpStatusCode.NotModified)
                        {
                            this.Results.Ended = DateTime.Now;
                            this.Results.Speed = 0;
                            this.Results.Stage = DownloadStage.AlreadyDownloaded;
                            this.Results.Reason = "Not Modified";
                            return true;
                        }

                        this.Results.ResponseUri = webResponse.ResponseUri;
                        this.Results.LastModified = webResponse.LastModified;
                        // The HEAD request carries no range, so its length is already the whole
                        // file, whatever part of it is on disk.
                        this.Results.ExpectedFileSize = webResponse.ContentLength;

                        if (webResponse.Headers["ETag"] != null)
                        {
                            this.Results.eTag = webResponse.Headers["ETag"];
                        }

                        // A ContentLength of -1 means the length is unknown, so the completeness
                        // and size-limit checks are skipped.
                        if (webResponse.ContentLength > -1)
                        {
                            // If the partial file already has exactly the server's full length,
                            // the file is treated as finished.
                            if (resumeby > 0 && webResponse.ContentLength > 0
                                && resumeby == webResponse.ContentLength)
                            {
                                this.Results.Ended = DateTime.Now;
                                this.Results.Speed = 0;
                                this.Results.Stage = DownloadStage.CompletedDownloading;
                                this.Results.Reason = "Downloaded file already exist";
                                return true;
                            }

                            // This compares the whole remote length to the limit, not only the
                            // part still to fetch.
                            if (this.DownloadRules.MaxDownloadSize > 0 &&
                                webResponse.ContentLength > this.DownloadRules.MaxDownloadSize)
                            {
                                this.Results.Reason = "Download size exceeds rule";
                                return false;
                            }
                        }

                        if (this.DownloadRules.DownloadOnlyIfNew && this.DownloadCacheValues != null)
                        {
                            // The ETag comparison ignores case, and both values must be non-blank;
                            // otherwise the check falls through to Last-Modified.
                            if (!string.IsNullOrWhiteSpace(this.Results.eTag) &&
                                !string.IsNullOrWhiteSpace(this.DownloadCacheValues.eTag)
                                &&
                                this.Results.eTag.Equals(this.DownloadCacheValues.eTag,
                                    StringComparison.InvariantCultureIgnoreCase))
                            {
                                this.Results.Ended = DateTime.Now;
                                this.Results.Speed = 0;
                                this.Results.Stage = DownloadStage.AlreadyDownloaded;
                                this.Results.Reason = "eTags matched";
                                return true;
                            }
                            if (this.DownloadCacheValues.LastModified.HasValue)
                            {
                                var cachedDate = this.DownloadCacheValues.LastModified.Value;
                                var difference = cachedDate.Subtract(this.Results.LastModified);
                                // This skips when the cached date is equal to or after the server's
                                // date. Older cached dates fall through and download again.
                                if (difference.TotalMinutes >= 0)
                                {
                                    this.Results.Ended = DateTime.Now;
                                    this.Results.Speed = 0;
                                    this.Results.Stage = DownloadStage.AlreadyDownloaded;
                                    this.Results.Reason = "Last Modified is less than or equal to what the server has.";
                                    return true;
                                }
                            }
                        }
                    }
                }

                this.Results.Stage = DownloadStage.HeaderCompleted;
                // This is the real body request and carries the resume range when part of the file
                // is already on disk.
                using (var webResponse = this.GetHeader(resumeby))
                {
                    // Without the HEAD step, size and dates come from this ranged response, so
                    // ContentLength here is only the remaining bytes plus resumeby.
                    if (!this.DownloadRules.GetHeader)
                    {
                        this.Results.ResponseUri = webResponse.ResponseUri;
                        this.Results.LastModified = webResponse.LastModified;
                        this.Results.ExpectedFileSize = webResponse.ContentLength + resumeby;
                    }

                    if (this.OnHeaderDownloadComplete != null)
                    {
                        this.OnHeaderDownloadComplete(this, this.Results);
                    }

                    if (this.Info.File.Exists)
                    {
                        // This assignment replaces all attributes: hiding sets only Hidden, and
                        // not hiding clears ReadOnly so the append can open the file.
                        this.Info.File.Attributes =
                            !this.DownloadRules.HideFileDuringDownload
                            ? this.Info.File.Attributes & ~FileAttributes.ReadOnly
                            : FileAttributes.Hidden;
                        // FileShare.None keeps other processes from opening the file while it is
                        // being written.
                        fileStream = new FileStream(this.Info.File.FullName, FileMode.Append, FileAccess.Write, FileShare.None);
                    }
                    else
                    {
                        fileStream = new FileStream(this.Info.File.FullName, FileMode.Create, FileAccess.Write, FileShare.None);
                        this.Info.File.Refresh();
                        if (this.DownloadRules.HideFileDuringDownload)
                        {
                            this.Info.File.Attributes = FileAttributes.Hidden;
                        }
                    }

                    int bytesRead = 0;
                    var bufferSize = 2048;
                    // Read size is a tenth of Speed while Speed is below 20480, so roughly ten
                    // reads per second, and at least one byte. For example, Speed 500 gives a
                    // 50-byte buffer.
                    if (this.DownloadRules.Speed > 0 && this.DownloadRules.Speed < 20480)
                    {
                        bufferSize = Math.Max(1, Convert.ToInt32(this.DownloadRules.Speed / 10));
                    }

                    var buffer = new byte[bufferSize];
                    this.Results.Stage = DownloadStage.StartingDownload;
                    //read in bytes
                    stream = webResponse.GetResponseStream();
                    var expectedFileSize = this.Results.ExpectedFileSize;
                    using (var status = new DownloadStatus(expectedFileSize, resumeby))
                    {
                        // actual download loop occurs here
                        // based on chunk size; in the while loop, we will...
                        // 1. Read a chunk(thereby causing a delay)
                        // 2. Write the file to disk(thereby causing a second delay)
                        while (!this.CancelRequested && (bytesRead = stream.Read(buffer, 0, bufferSize)) > 0)
                        {
                            status.Update(bytesRead);
                            if (this.OnProgessChanged != null)
                            {
                                this.OnProgessChanged(this, status);
                            }

                            // Pausing happens after progress is reported and before the chunk is
                            // written, so a paused download holds one unwritten buffer.
                            this.Paused();
                            this.Results.Stage = DownloadStage.Downloading;

                            fileStream.Write(buffer, 0, bytesRead);

                            if (this.DownloadRules.Speed > 0)
                            {
                                // tick mark; in normal circumstance, stream reading accounts for some
                                // delay; however, on localhost scenarios, we need to rate limit;
                                // the next block accounts for that

                                // rate limiting is accounted for...
                                // 1. if we are going faster, based on written time and downloaded time
                                // 2. sleep off that time
                                var averagedSpeed = status.AveragedSpeed;
                                if (averagedSpeed > this.DownloadRules.Speed)
                                {
                                    // This sleeps in proportion to the overshoot. For example, an
                                    // average of 150 against a limit of 100 gives 0.5 × 1000 = 500
                                    // ms.
                                    var overshoot = averagedSpeed - this.DownloadRules.Speed;
                                    var overshootRatio = overshoot / this.DownloadRules.Speed;
                                    var sleepMilliseconds = overshootRatio * 1000;
                                    // Overshoots that would need 60 ms or less are ignored, to
                                    // avoid many tiny sleeps.
                                    if (sleepMilliseconds > 60)
                                    {
                                        Thread.Sleep((int)sleepMilliseconds);
                                    }
                                }
                            }
                        }

                        // catch up, close and release
                        if (fileStream != null)
                        {
                            fileStream.Flush();
                        }

                        if (this.CancelRequested)
                        {
                            this.Results.Stage = DownloadStage.Cancelled;
                            this.Results.Speed = status.TotalSpeed;
                            this.Results.Ended = DateTime.Now;
                            return true;
                        }

                        var successful = true;
                        // An expected size of zero or less, as with an unknown length, skips
                        // verification and counts as success.
                        if (expectedFileSize > 0 && fileStream != null)
                        {
                            var fileSize = fileStream.Length;
                            successful = fileSize == expectedFileSize;
                            if (!successful)
                            {
                                if (fileSize < expectedFileSize)
                                {
                                    // The partial file is kept and the stream closed, so the retry
                                    // resumes from the new length.
                                    fileStream.Close();
                                    if (this.retryInfo.Retry(RetryCause.FileTooSmall, null, this.Info))
                                    {
                                        this.SetSuccess(status);
                                        return true;
                                    }

                                    this.Results.Stage = DownloadStage.Error;
                                    this.Results.Speed = 0;
                                    this.Results.Ended = DateTime.Now;
                                    this.Results.Reason = string.Format("Unable to download file - File too small: {0} (expected) vs {1} (actual)", expectedFileSize, fileSize);
                                    return false;
                                }

                                if (fileSize > expectedFileSize)
                                {

                                    fileStream.Close();
                                    // An oversized file cannot be resumed, so it is deleted and
                                    // the retry starts from zero.
                                    this.Info.File.Delete();
                                    if (this.retryInfo.Retry(RetryCause.FileToLarge, null, this.Info))
                                    {
                                        this.SetSuccess(status);
                                        return true;
                                    }

                                    this.Results.Stage = DownloadStage.Error;
                                    this.Results.Speed = 0;
                                    this.Results.Ended = DateTime.Now;
                                    this.Results.Reason = string.Format("Unable to download file - File too large: {0} (expected) vs {1} (actual)", expectedFileSize, fileSize);
                                    return false;
                                }
                            }
                        }

                        if (successful)
                        {
                            this.SetSuccess(status);
                            return true;
                        }

                        if (fileStream != null)
                        {
                            fileStream.Close();
                        }

                        this.Results.Stage = DownloadStage.Error;
                        this.Results.Speed = 0;
                        this.Results.Ended = DateTime.Now;
                        this.Results.Reason = "File Size Checkout False";
                        return false;
                    }
                }
            }
            catch (WebException ex)
            {
                if (fileStream != null)
                {
                    fileStream.Close();
                }

                this.LastException = ex;
                var response = ex.Response as HttpWebResponse;
                if (response != null)
                {
                    switch (response.StatusCode)
                    {
                        // A 416 means the resume range was rejected, so the partial file is
                        // deleted and the retry count restarts before downloading from scratch.
                        case HttpStatusCode.RequestedRangeNotSatisfiable: //server doesn't accept resume by.
                            this.Info.File.Delete();
                            if (this.retryInfo.RetryReset(RetryCause.ServerDoesNotSupportResume))
                            {
                                this.SetSuccess();
                                return true;
                            }

                            // This rethrows the original WebException after the retry reset
                            // returns false.
                            throw;
                        default:
                            if (this.retryInfo.Retry(RetryCause.WebException, ex, this.Info))
                            {
                                this.SetSuccess();
                                return true;
                            }

                            throw;
                    }
                }

                if (this.retryInfo.Retry(RetryCause.WebException, ex, this.Info))
                {
                    this.SetSuccess();
                    return true;
                }

                throw;
            }
            catch (IOException ex)
            {
                if (fileStream != null)
                {
                    fileStream.Close();
                }

                this.LastException = ex;
                if (this.retryInfo.Retry(RetryCause.IOException, ex, this.Info))
                {
                    this.SetSuccess();
                    return true;
                }

                throw;
            }
            finally
            {
                if (fileStream != null)
                {
                    fileStream.Close();
                }
                
                if (stream != null)
                {
                    stream.Close();
                }

                // this must happen here 
                // we must send some events for a good UX on aborts
                this.OnDownloadComplete(this, this.Results);
            }
        }

        /// <summary>
        /// Sets the success.
        /// </summary>
        /// <param name="status">The status.</param>
        private void SetSuccess(DownloadStatus status = null)
        {
            // A retry that ended in a cancel keeps its Cancelled stage.
            if (this.Results.Stage == DownloadStage.Cancelled)
            {
                return;
            }

            this.Results.Stage = DownloadStage.CompletedDownloading;
            // Results without a status, as on the retry paths, report a speed of zero.
            this.Results.Speed = status == null ? 0 : status.TotalSpeed;
            this.Results.Ended = DateTime.Now;
        }

        /// <summary>
        /// Signature of the Download Started Handler.
        /// </summary>
        /// <param name="download">Download object associated with the operation.</param>
        public delegate void DownloadStartedHandler(Download download);

        /// <summary>
        /// Signatures of the download results handler.
        /// </summary>
        /// <param name="download">Download object associated with the operation.</param>
        /// <param name="results">Results associated with the operation.</param>
        public delegate void DownloadResultsHandler(Download download, DownloadResults results);

        /// <summary>
        /// Signature of the progress changed handler.
        /// </summary>
        /// <param name="download">Download object associated with the operation.</param>
        /// <param name="status">Status associated with the operation.</param>
        public delegate void DownloadProgressChangedHandler(Download download, DownloadStatus status);

        /// <summary>
        /// Signature of the retry occured handler.
        /// </summary>
        /// <param name="cause">Root cause of the retry.</param>
        /// <param name="retryAttempt">Current retry operation.</param>
        /// <param name="download">Download object associated with the operation.</param>
        public delegate void DownloadRetryOccuredHandler(RetryCause cause, int retryAttempt,Download download);
    }
}
