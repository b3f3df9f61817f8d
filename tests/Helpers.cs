/*
 * Provides fixtures for the BelbeRix tests. Stand starts a server on a free loopback port and
 * hands out APIs that begin with a stale access token. Box records what the sync code does to a UI
 * checkbox. NowThread runs "UI thread" work inline on the caller's thread. Device is the sync UI:
 * its Sync records the items it is asked to write and the sources it is asked to read, and it can
 * be made to fail every write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using BelbeRix;
using BelbeRix.Stubs;
using Xunit;

// Config's tests share the user's config file, and every API saves a new token there.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelbeRix.Tests {
    /// <summary>
    /// A fresh stand-in server on a free loopback port, and an API whose access token it no longer
    /// accepts, so the first call refreshes it.
    /// </summary>
    public class Stand : IDisposable {
        public const string Refresh = "refresh-me";
        public readonly SelveVelServer Server;
        public readonly string Url;

        public Stand() {
            var port = FreePort();
            Url = "http://127.0.0.1:" + port;
            Server = new SelveVelServer("127.0.0.1:" + port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "selvevel-data.json"), Refresh);
        }

        /// <summary>
        /// Binding to port 0 makes the OS pick a free port; the probe is stopped so that the server
        /// can bind that port.
        /// </summary>
        public static int FreePort() {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint) probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public SelveVelAPI Api() {
            // Every call builds a separate API holding its own copy of the stale token, so a
            // refresh made by one API is not seen by another.
            return new SelveVelAPI(Url, Stale(), new Config());
        }

        public static ClientToken Stale() {
            // The refresh token equals Refresh, the value the server was given in the constructor.
            return new ClientToken { AccessToken = "stale", RefreshToken = Refresh };
        }

        public void Dispose() {
            Server.Dispose();
        }
    }

    public class Box : RemoteSyncUIAdapter {
        public bool Checked, Enabled;
        public string Error;
        public int Updates;

        public bool isChecked() { return Checked; }
        public void setChecked(bool status) { Checked = status; }
        public void setEnabled(bool status) { Enabled = status; }
        /// <summary>
        /// Counts the calls, so a test can check how many check updates were raised.
        /// </summary>
        public void onCheckUpdated() { Updates++; }
        public void setError(string error) { Error = error; }
        public void resetError() { Error = null; }
    }

    public class NowThread : UIThread {
        public void RunOnUiThread(Action action) { action(); }
    }

    /// <summary>
    /// Keeps what the device is asked to write and which sources it is asked to read.
    /// </summary>
    public class Device : SyncUI {
        public readonly List<SyncItem> Written = new List<SyncItem>();
        public readonly List<string> SourcesRead = new List<string>();
        public int Ended;
        public bool Fails;

        public RemoteSync createSync(SelveVelAPI api, TaskType taskType) { return new Sync(api, this); }
        public bool isBusy() { return false; }
        public bool startBusy() { return true; }
        public void endBusy() { Ended++; }

        private class Sync : RemoteSync {
            private readonly Device device;

            /// <summary>
            /// Passes spreadSteps false and updateGPS and updateSteps true; RemoteSync exposes
            /// these through its getters.
            /// </summary>
            public Sync(SelveVelAPI api, Device device) : base(api, false, true, true) { this.device = device; }

            public override void writeItem(SyncItem item) {
                // While Fails is set, every write throws before the item is recorded, so Written
                // stays unchanged.
                if (device.Fails) throw new IOException("The device is full");
                device.Written.Add(item);
            }

            public override void SyncSource(string id, string name, DateTime syncFromDate, SyncRunner runner, long start, long end) {
                device.SourcesRead.Add(id);
            }
        }
    }
}
