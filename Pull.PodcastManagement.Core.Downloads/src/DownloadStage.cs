using System.Linq;

namespace Pull.PodcastManagement.Core.Downloads.Managed
{
    /// <summary>
    /// This is the cause of the file potentially failing to download
    /// </summary>
    public enum RetryCause
    {
        /// <summary>
        /// File size received is less than file size in cache
        /// </summary>
        FileTooSmall = 0,
        /// <summary>
        /// File size is larger than file in cache
        /// </summary>
        FileToLarge = 1,
        /// <summary>
        /// This is an actual response given by the server in cases where server supports resume, but the second connection doesn't for some reason
        /// </summary>
        ServerDoesNotSupportResume = 2,
        /// <summary>
        /// WebExceptions always keep in mind what version of HttpWebRequest the library was compiled against
        /// </summary>
        WebException = 3,
        /// <summary>
        /// Generic IOException caught potentially due to access permissions
        /// </summary>
        IOException = 4,
        /// <summary>
        /// Basically a wrapper function to test generic server being different as a whole
        /// </summary>
        FileDifference = 5
    }

    /// <summary>
    /// These steps will happen serially for any download, 
    /// This is the completion stage for the overall operation, its just the highest stage reached that determines whether it is succeeded or failed..
    /// </summary>
    public enum DownloadStage
    {
        //Download Stage
        /// <summary>
        /// The operation is begun....
        /// </summary>
        Begun = 0,
        /// <summary>
        /// The Headers have been received from the performed actions...
        /// </summary>
        HeaderRecieved = 1,
        /// <summary>
        /// The headers have been validated with the server...
        /// </summary>
        HeaderCompleted = 2,
        /// <summary>
        /// The headers completion proves that the file was already successfully downloaded
        /// </summary>
        CompletedDownloading = 3,
        /// <summary>
        /// Indicates the download is now downloading the file data
        /// </summary>
        Downloading = 4,
        /// <summary>
        /// Starting operation
        /// </summary>
        StartingDownload = 5,
        //Complete
        /// <summary>
        /// Something caused cancellation, or an exception
        /// </summary>
        Cancelled = 6,
        /// <summary>
        /// The file already had been downloaded completely
        /// </summary>
        AlreadyDownloaded = 7,
        /// <summary>
        /// Failure of the download
        /// </summary>
        Error = 8
    }
}
