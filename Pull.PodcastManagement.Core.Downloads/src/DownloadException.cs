/*
 * Exception type for download failures; one overload merges the underlying exception's message,
 * the download's Uri and the retry cause into one multi-line message and keeps the original as
 * InnerException.
 */
namespace Pull.PodcastManagement.Core.Downloads.Managed {
    using System;
    using System.Globalization;
    using System.Runtime.Serialization;
    using System.Security.Permissions;

    [Serializable]
    public class DownloadException : Exception {
        public DownloadException() { }

        public DownloadException(string message) : base(message) { }

        public DownloadException(string message, Exception inner) : base(message, inner) { }

        protected DownloadException(SerializationInfo info, StreamingContext context) : base(info, context) { }

        /// <summary>
        /// Both inner and info are dereferenced while building the message, so neither may be null.
        /// </summary>
        public DownloadException(Exception inner, RetryCause cause, DownloadInfo info)
        : base(string.Format(CultureInfo.CurrentCulture, "{0}\r\nUri: {1}\r\nCause: {2}", inner.Message, info.Uri, cause), inner) { }
    }
}
