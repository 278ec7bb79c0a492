using System;
using System.IO;
using System.Linq;
using System.Net;

namespace Pull.PodcastManagement.Core.Downloads.Managed
{
    /// <summary>
    /// Immutable object used to specify all downloading information for a resumable downloader
    /// </summary>
    public class DownloadInfo
    {
        /// <summary>
        /// Url to download from
        /// </summary>
        public Uri Uri { get; private set; }
        /// <summary>
        /// File Info being downloaded to
        /// </summary>
        public FileInfo File { get; private set; }
        /// <summary>
        /// Optional Icredentials for web request, uses default credentials if left blank
        /// </summary>
        public ICredentials Credentials { get; private set; }
        /// <summary>
        /// Optional ProxyInfo for web request
        /// </summary>
        public IWebProxy Proxy { get; private set; }
        /// <summary>
        /// Optional Agent for the request
        /// </summary>
        public string Agent { get; private set; }

        /// <summary>
        /// Constructor for basic downloads
        /// </summary>
        /// <param name="uri"></param>
        /// <param name="filename"></param>
        public DownloadInfo(string uri, string filename)
        {
            // Throws UriFormatException for a relative or malformed address, so a bad feed link
            // fails here instead of when the request is made.
            this.Uri = new Uri(uri);
            this.File = new FileInfo(filename);
            // Proxy stays null and Agent stays null on this path, unlike the other constructor
            // where Agent defaults to an empty string.
            this.Credentials = CredentialCache.DefaultCredentials;
        }

        /// <summary>
        /// Constructor for full control
        /// </summary>
        /// <param name="uri"></param>
        /// <param name="file"></param>
        /// <param name="credentials"></param>
        /// <param name="proxy"></param>
        /// <param name="agent"></param>
        public DownloadInfo(Uri uri, FileInfo file, ICredentials credentials = null, IWebProxy proxy = null, string agent = "")
        {
            this.Uri = uri;
            this.File = file;
            // A null argument falls back to the current process credentials, so Credentials is
            // never null after construction.
            this.Credentials = credentials ?? CredentialCache.DefaultCredentials;
            this.Proxy = proxy;
            // Stored as given, so an explicit null agent is kept as null rather than the empty
            // default.
            this.Agent = agent;
        }
    }
}
