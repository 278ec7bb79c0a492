namespace Pull.PodcastManagement.Core.Downloads.Managed
{
    using System;
    using System.Net.Cache;

    /// <summary>
    /// Business Rules as to how to handle a download.
    /// </summary>
    public class DownloadRules
    {
        /// <summary>
        /// Gets or sets the maximum size of the download.
        /// </summary>
        /// <value>
        /// The maximum size of the download; measured in bytes.
        /// </value>
        public long MaxDownloadSize { get; set; }

        /// <summary>
        /// Gets or sets the speed to rate limit.
        /// </summary>
        /// <value>
        /// The speed in kB.
        /// </value>
        public double Speed { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the output directory for the download must already exists.
        /// </summary>
        public bool DirectoryMustExist { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the received file should be hidden during the download process.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [hide file during download]; otherwise, <c>false</c>.
        /// </value>
        public bool HideFileDuringDownload { get; set; }

        /// <summary>
        /// Gets or sets the retry attempts.
        /// </summary>
        /// <value>
        /// The retry attempts.
        /// </value>
        public int RetryAttempts { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether or not to download only if file is new; matching on ETag and/or Last Modified.
        /// </summary>
        /// <value>
        /// <c>true</c> if [download only if new]; otherwise, <c>false</c>.
        /// </value>
        public bool DownloadOnlyIfNew { get; set; }

        /// <summary>
        /// Amount of time to wait for a header request to complete.
        /// </summary>
        public TimeSpan HeaderTimeout { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether or not to enforce the <see cref="HeaderTimeout"/> option.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [header timeout enforce]; otherwise, <c>false</c>.
        /// </value>
        public bool HeaderTimeoutEnforce { get; set; }

        /// <summary>
        /// Indicates that a Header Request should be made for the download.
        /// </summary>
        public bool GetHeader { get; set; }
        /// <summary>
        /// Initializes a new instance of the <see cref="DownloadRules"/> class.
        /// </summary>
        public DownloadRules()
        {
            // Zero disables the size check; BeginDownload only rejects when the value is above
            // zero and the reported length exceeds it.
            this.MaxDownloadSize = 0;
            // Zero turns rate limiting off; any positive value both shrinks the read buffer and
            // enables the sleep step in the download loop.
            this.Speed = 0;
            this.DirectoryMustExist = false;
            this.HideFileDuringDownload = true;
            // Each failed attempt re-runs the whole download, so five allows up to six passes
            // before giving up.
            this.RetryAttempts = 5;
            this.DownloadOnlyIfNew = true;
            // One minute, used only when HeaderTimeoutEnforce is set; HeaderTimeoutEnforce is left
            // at its default of false here.
            this.HeaderTimeout = new TimeSpan(0, 1, 0);
            // With this on, a HEAD request runs first so unchanged or already complete files can
            // be skipped before any body is fetched.
            this.GetHeader = true;
        }
    }
}
