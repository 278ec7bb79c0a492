namespace Pull.PodcastManagement.Core.Downloads.Managed
{
    using System;

    /// <summary>
    /// When retrying occurs, (if enabled) this is the results to be sent to the Retry Delegate.
    /// </summary>
    internal class RetryInformation
    {
        /// <summary>
        /// Maximum amount of retry attempts.
        /// </summary>
        private readonly int maxAttempts;

        /// <summary>
        /// Gets or sets the attempts.
        /// </summary>
        /// <value>
        /// The attempts.
        /// </value>
        public int Attempts { get; private set; }

        /// <summary>
        /// Reset Action.
        /// </summary>
        private readonly Func<bool> retryAction;

        /// <summary>
        /// Gets or sets the last exception during the retry operation.
        /// </summary>
        /// <value>
        /// The last exception.
        /// </value>
        public Exception LastException { get; private set; }

        /// <summary>
        /// Occurs when a download retries an action
        /// </summary>
        public event DownloadRetryOccuredHandler OnRetryOccured;

        /// <summary>
        /// Initializes a new instance of the <see cref="RetryInformation"/> class.
        /// </summary>
        /// <param name="maxAttempts">Total number of retry attempts.</param>
        /// <param name="retryAction">Action to be called in case of a retry scenario. This should
        /// return true or false if retrying was successful.</param>
        internal RetryInformation(int maxAttempts, Func<bool> retryAction)
        {
            this.Attempts = 0;
            this.maxAttempts = maxAttempts;
            this.retryAction = retryAction;
        }

        /// <summary>
        /// The core logic for retrying occurs here.
        /// </summary>
        /// <param name="cause">Root causes of the retry.</param>
        /// <param name="ex">Last exception the may have occured.</param>
        /// <param name="info">Download Info.</param>
        /// <returns>If retry was successful.</returns>
        /// <exception cref="DownloadException"></exception>
        internal bool Retry(RetryCause cause, Exception ex, DownloadInfo info)
        {
            // The count increases before the check, so with maxAttempts 5 the fifth retry still
            // runs and the sixth call fails.
            this.Attempts++;
            if (this.Attempts <= maxAttempts)
            {
                return RetryAction(cause, this.Attempts);
            }

            // When attempts are used up, a failure with an exception becomes a DownloadException;
            // without one it only returns false.
            if (ex != null)
            {
                throw new DownloadException(ex, cause, info);
            }

            return false;
        }

        /// <summary>
        /// Same as <see cref="Retry(Pull.PodcastManagement.Core.Downloads.Managed.RetryCause,System.Exception,Pull.PodcastManagement.Core.Downloads.Managed.DownloadInfo)"/>
        /// without checking the maximum amount of attempts.
        /// </summary>
        /// <param name="cause">The cause.</param>
        /// <returns><c>true</c> if success; otherwise <c>false</c>.</returns>
        internal bool RetryReset(RetryCause cause)
        {
            // This sets the count to one rather than zero, so the reset itself uses one of the
            // allowed attempts.
            this.Attempts = 1;
            return RetryAction(cause, this.Attempts);
        }

        /// <summary>
        /// Retry operation that raises events and reports back to the retry action.
        /// </summary>
        /// <param name="cause">Root cause of the retry.</param>
        /// <param name="retryAttempt">Current retry attempt.</param>
        /// <returns>If retry operation was successful.</returns>
        private bool RetryAction(RetryCause cause, int retryAttempt)
        {
            if (this.OnRetryOccured != null)
            {
                this.OnRetryOccured(cause, retryAttempt);
            }

            // The retry action runs synchronously, so retries nest on the call stack rather than
            // looping.
            return this.retryAction();
        }

        /// <summary>
        /// The event handle that is to be raised when a retry event occurs.
        /// </summary>
        /// <param name="cause">The cause.</param>
        /// <param name="retryAttempt">The retry attempt.</param>
        public delegate void DownloadRetryOccuredHandler(RetryCause cause, int retryAttempt);
    }
}
