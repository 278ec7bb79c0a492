using System;

namespace Pull.PodcastManagement.Core.Downloads.Managed
{
    /// <summary>
    /// Class used to initialize cache values used in download resuming
    /// </summary>
    public class DownloadCacheValues
    {
        /// <summary>
        /// Etag to use for cache
        /// </summary>
        public string eTag { get; set; }
        /// <summary>
        /// LastModified date to use for cache
        /// </summary>
        public DateTime? LastModified { get; set; }
    }
}
