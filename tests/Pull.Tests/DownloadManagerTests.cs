/*
 * Runs DownloadManager against the shared nginx fixture and checks queue order, holding the queue,
 * an early cancel, the size lookup, and pausing, unpausing and cancelling a running download. Each
 * test serves its own bytes, downloads to a fresh output path and waits through Finish, which the
 * rules tests also use. A hung download then fails the test after a bound instead of blocking the
 * run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Pull.PodcastManagement.Core.Downloads.Managed;
using Pull.PodcastManagement.Core.Threading;
using Xunit;

namespace Pull.Tests {
    [Collection("nginx")]
    public class DownloadManagerTests {
        readonly NginxFixture server;

        public DownloadManagerTests(NginxFixture server) {
            this.server = server;
        }

        /// <summary>Waits for a download's task to end, failing after 30 seconds.</summary>
        internal static void Finish(Download download) {
            // Wait runs on a pool thread so the outer Wait can give up after 30 seconds. A direct
            // download.Wait() would block the test for good if the task never ended.
            Assert.True(Task.Run(() => download.Wait()).Wait(TimeSpan.FromSeconds(30)), "the download did not end");
        }

        /// <summary>Waits up to ten seconds for the condition.</summary>
        static bool Eventually(Func<bool> condition) {
            // 200 checks 50 ms apart make about ten seconds. The call after the loop decides the
            // result, so a condition met during the last sleep still passes.
            for(var i = 0; i < 200 && !condition(); i++) {
                Thread.Sleep(50);
            }
            return condition();
        }

        static long Length(string path) {
            // A file not yet created counts as zero bytes, so polling can begin before the
            // download opens its file.
            return File.Exists(path) ? new FileInfo(path).Length : 0;
        }

        [Fact]
        public void DownloadsStartOneAfterAnotherAndArriveWhole() {
            var first = this.server.Serve("first.bin", 300000);
            var second = this.server.Serve("second.bin", 123456);
            var manager = new DownloadManager(1);
            var changes = 0;
            // Handlers may run off the test thread, so the counter uses Interlocked and the event
            // list is locked.
            manager.OnChanged += sender => Interlocked.Increment(ref changes);
            var events = new List<string>();
            Download Create(string name) {
                var download = manager.CreateDownload(this.server.Url(name), this.server.NewFile(name));
                download.OnStart += d => { lock(events) { events.Add("start " + name); } };
                download.OnDownloadComplete += (d, results) => { lock(events) { events.Add("end " + name); } };
                return download;
            }
            var one = Create("first.bin");
            var two = Create("second.bin");

            manager.AddDownload(one);
            manager.AddDownload(two);
            Finish(one);
            Finish(two);

            // With a limit of one, the second download must start only after the first ends. Any
            // overlap would reorder this list.
            Assert.Equal(new[] { "start first.bin", "end first.bin", "start second.bin", "end second.bin" }, events);
            // Six changes for two downloads: the test expects three per download.
            Assert.Equal(6, changes);
            // Once both have ended, neither may remain among the running downloads.
            Assert.Empty(manager.Downloads);
            foreach(var pair in new[] { Tuple.Create(one, first), Tuple.Create(two, second) }) {
                Assert.Equal(DownloadStage.CompletedDownloading, pair.Item1.Results.Stage);
                // The expected size must equal the served length, and the file on disk must match
                // the served bytes exactly.
                Assert.Equal(pair.Item2.Length, pair.Item1.Results.ExpectedFileSize);
                Assert.Equal(pair.Item2, File.ReadAllBytes(pair.Item1.Info.File.FullName));
            }
        }

        [Fact]
        public void CanAcceptNewDownloadsHoldsTheQueue() {
            this.server.Serve("held.bin", 5000);
            var manager = new DownloadManager();
            var download = manager.CreateDownload(this.server.Url("held.bin"), this.server.NewFile("held.bin"));
            download.OnDownloadComplete += (d, results) => { };

            // The queue is held before the download is added, so it must stay pending.
            manager.CanAcceptNewDownloads = false;
            manager.AddDownload(download);
            // Gives a wrongly started download time to show up before the checks.
            Thread.Sleep(300);
            Assert.Equal(new[] { download }, manager.QueuedDownloads);
            Assert.Empty(manager.Downloads);
            Assert.Equal(ManagedTaskState.Pending, download.TaskState);
            // Wait(100) on a task that has not started must return after its timeout, well within
            // five seconds.
            Assert.True(Task.Run(() => download.Wait(100)).Wait(TimeSpan.FromSeconds(5)), "Wait ignored its timeout");

            manager.CanAcceptNewDownloads = true;
            Finish(download);
            // A second Finish checks that Wait on an already ended download also returns.
            Finish(download);
            Assert.Empty(manager.QueuedDownloads);
            Assert.Equal(DownloadStage.CompletedDownloading, download.Results.Stage);
        }

        [Fact]
        public void ADownloadCancelledBeforeItStartsKeepsNoSlot() {
            this.server.Serve("next.bin", 5000);
            // With a limit of one, a cancelled download that kept its slot would stop next from
            // ever starting, and Finish would fail after 30 seconds.
            var manager = new DownloadManager(1);
            var cancelled = manager.CreateDownload(this.server.Url("next.bin"), this.server.NewFile("next.bin"));
            var next = manager.CreateDownload(this.server.Url("next.bin"), this.server.NewFile("next.bin"));
            cancelled.OnEarlyCancel += task => { };
            cancelled.OnDownloadComplete += (d, results) => { };
            next.OnDownloadComplete += (d, results) => { };

            manager.CanAcceptNewDownloads = false;
            manager.AddDownload(cancelled);
            manager.AddDownload(next);
            // Cancelled while still queued, because the queue is held until the next line.
            cancelled.Cancel();
            manager.CanAcceptNewDownloads = true;

            Finish(next);
            Assert.Equal(DownloadStage.CompletedDownloading, next.Results.Stage);
        }

        [Fact]
        public void DownloadSizeIsTheServersLength() {
            this.server.Serve("sized.bin", 4321);
            // The size must be the served length, 4321, and no download is queued for it.
            Assert.Equal(4321, new DownloadManager().DownloadSize(new Uri(this.server.Url("sized.bin"))));
        }

        [Fact]
        public void PauseUnpauseAndCancelARunningDownload() {
            // 3,000,000 bytes at the fixture's 100 kB a second for slow names take about 30
            // seconds, which leaves time to pause and unpause mid-transfer.
            this.server.Serve("slow.bin", 3000000);
            // The server, not a Speed rule, slows this download: on loopback the first read takes
            // microseconds, so the rule's measured speed overshoots and it sleeps for minutes.
            var manager = new DownloadManager();
            var download = manager.CreateDownload(this.server.Url("slow.bin"), this.server.NewFile("slow.bin"));
            download.OnDownloadComplete += (d, results) => { };
            var path = download.Info.File.FullName;
            manager.AddDownload(download);
            Assert.True(Eventually(() => Length(path) > 0), "the download did not begin");

            download.Pause();
            Assert.Equal(ManagedTaskState.Paused, download.TaskState);
            // Writes in flight may still land after Pause. The 500 ms let them settle before the
            // size is taken, and the size must then hold still for 700 ms.
            Thread.Sleep(500);
            var pausedAt = Length(path);
            Thread.Sleep(700);
            Assert.Equal(pausedAt, Length(path));

            download.Unpause();
            // Growth past the paused size shows the transfer went on.
            Assert.True(Eventually(() => Length(path) > pausedAt), "the download did not go on");

            // Cancelling a running download must end it with Stage Cancelled.
            download.Cancel();
            Finish(download);
            Assert.Equal(DownloadStage.Cancelled, download.Results.Stage);
        }
    }
}
