using System;
using System.Linq;

namespace Pull.PodcastManagement.Core.Downloads.Managed
{
    /// <summary>
    /// Basic class used to return download results
    /// </summary>
    public class DownloadResults
    {
        /// <summary>
        /// Initializes Started DateTime to DateTime.Now
        /// </summary>
        public DownloadResults()
        {
            // Local time rather than UTC, so Ended should also be set from DateTime.Now for a
            // duration to be meaningful across a clock or daylight saving change. Started has a
            // private setter, so it is fixed at creation and every result measures from the moment
            // it was constructed, not from when the request was actually sent.
            this.Started = DateTime.Now;
        }   

        /// <summary>
        /// Stage of download indicates how the downloading verification check completed and indicates the success or failure to download the file
        /// </summary>
        public DownloadStage Stage { get; set; }

        /// <summary>
        /// System uri used for the downloaded request, this does not necessarily equal the passed in value, might be useful if downloading from an aggregator.
        /// </summary>
        public Uri ResponseUri { get; set; }
        /// <summary>
        /// ETag provided by server (this can be used in further calls from the caller for resume checking)
        /// </summary>
        public string eTag { get; set; }
        /// <summary>
        /// LastModified date provided by the server (this can be used in further calls from the caller for resume checking)
        ///</summary>
        public DateTime LastModified { get; set; }
        /// <summary>
        /// If the download fails this contains a string descibing the cause
        /// </summary>
        public string Reason { get; set; }
        /// <summary>
        /// The expected filesize given in the Content_Length header
        /// </summary>
        public long ExpectedFileSize { get; set; }
        /// <summary>
        /// The average speed (in kb/s) of the download
        /// </summary>
        public double Speed { get; set; }
        /// <summary>
        /// The start time of the operation
        /// </summary>
        public DateTime Started { get; private set; }
        /// <summary>
        /// The end time of the operation
        /// </summary>
        public DateTime Ended { get; set; }
    }
}
