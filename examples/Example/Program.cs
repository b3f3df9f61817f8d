using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using BelbeRix;

namespace Example {
    /// <summary>
    /// A console front end: syncs activities from the service to the "device" (the console), then
    /// uploads the .fit and .tcx files of a folder until Enter is pressed.
    /// Start: Example.exe &lt;service url&gt; &lt;folder&gt; [refresh token]
    /// </summary>
    public class Program : SyncUI, UIThread, RemoteSyncUIAdapter {
        private const string ProviderType = "Garmin";
        private bool box = true;
        private int written;

        public static void Main(string[] args) {
            Logging.initialize(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelveVelExample");
            var config = new Config();
            // The sign-in, which is not part of this library, gives the refresh token.
            var token = new ClientToken {
                AccessToken = config.Get("AccessToken", ""),
                RefreshToken = args.Length > 2 ? args[2] : config.Get("RefreshToken", "")
            };
            var api = new SelveVelAPI(args[0], token, config);
            var program = new Program();
            var sync = new RemoteSyncInterface(api, ProviderType, new Semaphore(1, 1));
            sync.toggleReadButton(program, TaskType.Activity);
            sync.toggleWriteButton(program, TaskType.Activity);
            sync.doSyncSync(program, NotificationScope.ALL);
            Console.WriteLine("Synced " + program.written + " items");

            // The API saved the refreshed token with Config. Under Mono a Config no longer reads
            // the values that it set itself once it has saved them, so a new one reads the file.
            var saved = new Config();
            token = new ClientToken { AccessToken = saved.Get("AccessToken", ""), RefreshToken = saved.Get("RefreshToken", "") };
            var extensions = new List<string> { "fit", "tcx" };
            var uploader = new Uploader(api, Path.Combine(args[1], "upload-queue.json"), token, api, args[0], extensions);
            uploader.uploadedFile += (file, id) => Console.WriteLine("Uploaded " + file + " as " + id);
            using (var watcher = new FileWatcher(uploader, args[1], extensions)) {
                Console.WriteLine("Watching " + args[1] + "; " + uploader.queueLength() + " files queued; Enter stops");
                Console.ReadLine();
                watcher.stop();
            }
        }

        public RemoteSync createSync(SelveVelAPI api, TaskType taskType) {
            return new ConsoleDevice(api, this);
        }

        public bool isBusy() { return false; }
        public bool startBusy() { return true; }
        public void endBusy() { }

        public void RunOnUiThread(Action action) {
            action();
        }

        public bool isChecked() { return box; }
        public void setChecked(bool status) { box = status; }
        public void setEnabled(bool status) { }
        public void onCheckUpdated() { }
        public void setError(string error) { Console.WriteLine("Error: " + error); }
        public void resetError() { }

        /// <summary>
        /// The device's place: prints each item that it is asked to write.
        /// </summary>
        private class ConsoleDevice : RemoteSync {
            private readonly Program program;

            public ConsoleDevice(SelveVelAPI api, Program program) : base(api, false, false, false) {
                this.program = program;
            }

            public override void writeItem(SyncItem item) {
                Console.WriteLine("Writing " + item);
                program.written++;
            }

            public override void SyncSource(string id, string name, DateTime syncFromDate, SyncRunner runner, long startTimeOverride, long endTimeOverride) {
                Console.WriteLine("Reading source " + name + " from " + syncFromDate);
            }
        }
    }
}
