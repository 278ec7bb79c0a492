/*
 * Reads url and file pairs from the command line and queues one download per pair on a manager
 * that runs one download at a time. It prints progress, the manager's counts on each change, and
 * each result, then waits for every download and prints its final state.
 */
using System;
using System.Collections.Generic;
using Pull.PodcastManagement.Core.Downloads.Managed;

namespace DownloadExample {
    /// <summary>
    /// Downloads each url to its file through one DownloadManager that runs one download at a time.
    /// Usage: DownloadExample.exe url file [url file ...]
    /// </summary>
    class Program {
        static void Main(string[] args) {
            var manager = new DownloadManager(1);
            manager.OnChanged += sender => Console.WriteLine(
                "changed: {0} downloading, {1} queued", sender.Downloads.Count, sender.QueuedDownloads.Count);

            var downloads = new List<Download>();
            // Steps two arguments at a time. A trailing url with no file is ignored: for "a f b",
            // i = 2 fails 3 < 3.
            for(var i = 0; i + 1 < args.Length; i += 2) {
                var download = manager.CreateDownload(args[i], args[i + 1]);
                var name = args[i + 1];
                // Each download's handler captures its own lastPercent, starting at -1 so the
                // first report prints, even 0%. Repeated percents are not printed.
                var lastPercent = -1;
                download.OnProgessChanged += (sender, status) => {
                    if(status.Percent != lastPercent) {
                        lastPercent = status.Percent;
                        Console.WriteLine("{0}: {1}%", name, status.Percent);
                    }
                };
                download.OnDownloadComplete += (sender, results) => Console.WriteLine(
                    "{0}: complete, Stage {1}, ExpectedFileSize {2}, eTag {3}, Reason {4}",
                    name, results.Stage, results.ExpectedFileSize, results.eTag, results.Reason);
                downloads.Add(download);
                manager.AddDownload(download);
            }

            // Waits in argument order, then prints the final state and the exception message, or
            // nothing when there is none.
            foreach(var download in downloads) {
                download.Wait();
                Console.WriteLine("{0}: {1} {2}", download.Info.File.Name, download.TaskState,
                    download.TaskException == null ? string.Empty : download.TaskException.Message);
            }
        }
    }
}
