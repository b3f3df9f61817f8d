/*
 * Tests Uploader and FileWatcher using a temporary folder and a JSON queue file with "queue" and
 * "completed" lists. Uploaders start from a stale token, so each upload needs a refresh first.
 * Results are checked by polling the queue file or the server's stored uploads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BelbeRix.Tests {
    public class UploadTests : IDisposable {
        private readonly Stand stand = new Stand();
        /// <summary>
        /// The constructor adds a "sub" folder inside it, which lets the watcher test check
        /// scanning of subfolders.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        /// <summary>
        /// When two files share a base name, the extension listed earlier is the one kept.
        /// </summary>
        private readonly List<string> extensions = new List<string> { "fit", "tcx" };

        public UploadTests() {
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
        }

        public void Dispose() {
            stand.Dispose();
        }

        private string queueFile => Path.Combine(folder, "queue.json");

        /// <summary>
        /// Sorted so assertions do not depend on the order entries were written.
        /// </summary>
        private string[] queued(string list = "queue") {
            return JObject.Parse(File.ReadAllText(queueFile))[list].ToObject<string[]>().OrderBy(path => path).ToArray();
        }

        private Uploader uploader(ClientToken token) {
            var api = new SelveVelAPI(stand.Url, Stand.Stale(), new Config());
            // The same API object is passed again as the token refresher.
            return new Uploader(api, queueFile, token, api, stand.Url, extensions);
        }

        /// <summary>
        /// Polls every 100 ms for up to about 30 s, then asserts once more so a timeout fails the
        /// test.
        /// </summary>
        private static void waitFor(Func<bool> done) {
            for (var i = 0; i < 300 && !done(); i++) {
                Thread.Sleep(100);
            }

            Assert.True(done());
        }

        [Fact]
        public void AQueuedFileUploadsWithARefreshedTokenAndIsNotQueuedAgain() {
            var file = Path.Combine(folder, "run.fit");
            File.WriteAllBytes(file, new byte[] { 1, 2, 0, 255 });
            File.WriteAllText(queueFile, new JObject { ["queue"] = new JArray(file) }.ToString());
            string uploadedId = null;
            uploader(Stand.Stale()).uploadedFile += (path, id) => uploadedId = id;

            // The upload is done once the event has reported an id and the file has moved to the
            // completed list.
            waitFor(() => uploadedId != null && queued("completed").Length == 1);
            Assert.Equal(new byte[] { 1, 2, 0, 255 }, stand.Server.Uploads[uploadedId]);

            var restarted = uploader(Stand.Stale());
            // A new uploader reading the same queue file does not queue a path already listed as
            // completed.
            restarted.enqueue(file);
            Assert.Equal(0, restarted.queueLength());
        }

        /// <summary>
        /// Hands back the token that it is given, as when the server has revoked the sign-in.
        /// </summary>
        private class Revoked : RefreshToken {
            public int Calls;

            /// <summary>
            /// Counting the calls lets the failure test prove the refresh happens only once.
            /// </summary>
            public ClientToken refresh(ClientToken token) {
                Calls++;
                return token;
            }
        }

        [Fact]
        public void AFailedUploadRefreshesOnceAndStaysQueued() {
            var file = Path.Combine(folder, "run.fit");
            File.WriteAllText(file, "run");
            File.WriteAllText(queueFile, new JObject { ["queue"] = new JArray(file) }.ToString());
            var revoked = new Revoked();
            new Uploader(stand.Api(), queueFile, Stand.Stale(), revoked, stand.Url, extensions);

            // Two more seconds after the first refresh show there is no retry: one refresh, the
            // file still queued and nothing completed.
            waitFor(() => revoked.Calls > 0);
            Thread.Sleep(2000);
            Assert.Equal(1, revoked.Calls);
            Assert.Equal(new[] { file }, queued());
            Assert.Empty(queued("completed"));
        }

        [Fact]
        public void FileWatcherQueuesMatchingFilesAndNewWrites() {
            foreach (var name in new[] { "a.fit", "a.tcx", "sub/b.tcx", "c.txt" }) {
                File.WriteAllText(Path.Combine(folder, name), name);
            }

            var noToken = new ClientToken { AccessToken = "", RefreshToken = Stand.Refresh };
            using (new FileWatcher(uploader(noToken), folder, extensions)) {
                // The scan at construction keeps a.fit over a.tcx, includes sub/b.tcx and skips
                // c.txt.
                Assert.Equal(new[] { Path.Combine(folder, "a.fit"), Path.Combine(folder, "sub", "b.tcx") }, queued());

                // A file written after the watcher starts is queued as well.
                File.WriteAllText(Path.Combine(folder, "d.fit"), "d");
                waitFor(() => queued().Length == 3);
                Assert.Contains(Path.Combine(folder, "d.fit"), queued());
            }
        }

        [Fact]
        public void TheEarlierExtensionWinsForOneBaseName() {
            var queue = uploader(new ClientToken { AccessToken = "" });
            // Although a.tcx arrives first, a.fit replaces it; for b, the later b.tcx is dropped.
            queue.enqueue("/data/a.tcx");
            queue.enqueue("/data/a.fit");
            queue.enqueue("/data/b.fit");
            queue.enqueue("/data/b.tcx");
            Assert.Equal(new[] { "/data/a.fit", "/data/b.fit" }, queued());
        }
    }
}
