/*
 * Checks resume, retry, start-over, cache skip and size-limit outcomes, each run through Run on a
 * fresh DownloadManager. Run records every retry cause and counts completions in fields of the
 * test instance. When cancelOnRetry is set, Run also cancels the download from inside its retry
 * handler. xUnit creates a new instance for each test, so these fields start empty in each one.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Pull.PodcastManagement.Core.Downloads.Managed;
using Pull.PodcastManagement.Core.Threading;
using Xunit;

namespace Pull.Tests {
    /// <summary>
    /// The rules and error paths of a download, each through a DownloadManager against nginx.
    /// </summary>
    [Collection("nginx")]
    public class DownloadRulesTests {
        readonly NginxFixture server;
        readonly List<RetryCause> retries = new List<RetryCause>();
        int completions;
        /// <summary>
        /// Set partway through a test so that later runs cancel on their first retry.
        /// </summary>
        bool cancelOnRetry;

        public DownloadRulesTests(NginxFixture server) {
            this.server = server;
        }

        /// <summary>Downloads the served name to the path and waits for the download to end.</summary>
        Download Run(string name, string path, DownloadRules rules = null, DownloadCacheValues cacheValues = null) {
            // A new manager per run, so each run gets only the rules passed to it.
            var manager = new DownloadManager(rules: rules);
            var download = manager.CreateDownload(this.server.Url(name), path, cacheValues);
            download.OnDownloadComplete += (d, results) => this.completions++;
            // The cancel happens inside the retry handler, which shows what a download does when
            // it is cancelled between attempts.
            download.OnRetryOccurred += (cause, attempt, d) => {
                this.retries.Add(cause);
                if(this.cancelOnRetry) {
                    d.Cancel();
                }
            };
            manager.AddDownload(download);
            // Run returns only after the download has ended, or fails after 30 seconds.
            DownloadManagerTests.Finish(download);
            return download;
        }

        [Fact]
        public void ResumesAPartialFile() {
            var bytes = this.server.Serve("resume.bin", 300000);
            var path = this.server.NewFile("resume.bin");
            // The first 1000 bytes equal the served ones, so resuming from byte 1000 yields the
            // whole file, and no retry is expected.
            File.WriteAllBytes(path, bytes.Take(1000).ToArray());

            var download = this.Run("resume.bin", path);

            Assert.Equal(DownloadStage.CompletedDownloading, download.Results.Stage);
            Assert.Equal(300000, download.Results.ExpectedFileSize);
            Assert.Equal(1, this.completions);
            Assert.Empty(this.retries);
            Assert.Equal(bytes, File.ReadAllBytes(path));
        }

        [Fact]
        public void AMissingFileIsRetriedThenFails() {
            var path = this.server.NewFile("missing.bin");

            // nginx answers the missing name with 404. RetryAttempts = 1 allows one retry,
            // recorded as WebException. After it the download faults with a DownloadException
            // naming the url and leaves no file.
            var download = this.Run("missing.bin", path, new DownloadRules { RetryAttempts = 1 });

            Assert.Equal(new[] { RetryCause.WebException }, this.retries.ToArray());
            Assert.Equal(ManagedTaskState.Faulted, download.TaskState);
            var error = Assert.IsType<DownloadException>(download.TaskException);
            Assert.Contains(this.server.Url("missing.bin"), error.Message);
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void APartialFileLongerThanTheServersStartsOver() {
            var bytes = this.server.Serve("shorter.bin", 3000);
            var path = this.server.NewFile("shorter.bin");
            // 5000 zero bytes stand against a 3000-byte file, so resuming from byte 5000 cannot
            // work. One ServerDoesNotSupportResume retry and a full download are expected.
            File.WriteAllBytes(path, new byte[5000]);

            var download = this.Run("shorter.bin", path);

            Assert.Equal(DownloadStage.CompletedDownloading, download.Results.Stage);
            Assert.Equal(new[] { RetryCause.ServerDoesNotSupportResume }, this.retries.ToArray());
            Assert.Equal(bytes, File.ReadAllBytes(path));

            // A cancel during the retry ends the download: no new file, and it stays Cancelled.
            File.WriteAllBytes(path, new byte[5000]);
            // Reuses the path with the long file written again, and this time the retry handler
            // cancels.
            this.cancelOnRetry = true;
            download = this.Run("shorter.bin", path);
            Assert.Equal(DownloadStage.Cancelled, download.Results.Stage);
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void AnUnchangedFileIsSkipped() {
            this.server.Serve("same.bin", 2000);
            // The first run supplies the eTag and LastModified that the server reports for the
            // file.
            var earlier = this.Run("same.bin", this.server.NewFile("same.bin")).Results;

            var byETag = this.server.NewFile("same.bin");
            // Only the eTag is passed. A match must end as AlreadyDownloaded without creating the
            // file.
            var download = this.Run("same.bin", byETag, cacheValues: new DownloadCacheValues { eTag = earlier.eTag });
            Assert.Equal(DownloadStage.AlreadyDownloaded, download.Results.Stage);
            Assert.False(File.Exists(byETag));

            var byDate = this.server.NewFile("same.bin");
            download = this.Run("same.bin", byDate, cacheValues: new DownloadCacheValues { LastModified = earlier.LastModified });
            Assert.Equal(DownloadStage.AlreadyDownloaded, download.Results.Stage);
            // Not Modified is the HTTP 304 reason phrase, expected here when only the date is
            // sent.
            Assert.Equal("Not Modified", download.Results.Reason);
            Assert.False(File.Exists(byDate));
        }

        [Fact]
        public void AFileOverMaxDownloadSizeIsNotDownloaded() {
            this.server.Serve("large.bin", 5000);
            var path = this.server.NewFile("large.bin");

            // 1000 is below the served 5000 bytes, so the download is refused with this reason and
            // no file is written.
            var download = this.Run("large.bin", path, new DownloadRules { MaxDownloadSize = 1000 });

            Assert.Equal("Download size exceeds rule", download.Results.Reason);
            Assert.False(File.Exists(path));
        }
    }
}
