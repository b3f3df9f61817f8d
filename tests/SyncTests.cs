/*
 * Drives RemoteSyncInterface against a new Stand server for each test. The tests cover checkbox
 * setup from what the server has enabled, toggling sources and destinations, a full sync into a
 * recording Device, and token refresh. Box records Checked, Enabled, Error and an update count, so
 * the tests can see what the sync code did to each control.
 */
using System;
using System.Linq;
using System.Threading;
using BelbeRix;
using Xunit;

namespace BelbeRix.Tests {
    public class SyncTests : IDisposable {
        private readonly Stand stand = new Stand();

        public void Dispose() {
            stand.Dispose();
        }

        /// <summary>
        /// Each interface gets a new API from the stand and a semaphore that admits one holder at a
        /// time.
        /// </summary>
        private RemoteSyncInterface sync(string providerType) {
            return new RemoteSyncInterface(stand.Api(), providerType, new Semaphore(1, 1));
        }

        [Fact]
        public void InitializeReadButtonsChecksWhatTheServerHasEnabled() {
            Box activity = new Box(), weight = new Box(), sleep = new Box(), activityWrite = new Box(), weightWrite = new Box();
            var finished = new ManualResetEvent(false);
            // The nulls are controls this test does not track. The last argument is a completion
            // callback that signals the event, so the test can wait for work done off its own
            // thread.
            sync("Garmin").initializeReadButtons(new NowThread(), activity, weight, null, null, null, sleep, null, null,
                activityWrite, weightWrite, null, null, null, null, null, null, () => finished.Set());

            Assert.True(finished.WaitOne(30000));
            // Only the activity read and activity write boxes come back checked; weight and sleep
            // stay unchecked in both directions.
            Assert.Equal(new[] { true, false, false, true, false }, new[] { activity, weight, sleep, activityWrite, weightWrite }.Select(b => b.Checked));
            // Every tracked box ends up enabled, whether or not it is checked.
            Assert.All(new[] { activity, weight, sleep, activityWrite, weightWrite }, b => Assert.True(b.Enabled));
        }

        [Fact]
        public void ToggleReadButtonCreatesDisablesAndEnablesTheSource() {
            var remote = sync("Garmin");
            var box = new Box { Checked = true };
            // With no Sleep source yet, the first toggle creates one for Garmin, enabled, and
            // updates the box exactly once.
            remote.toggleReadButton(box, TaskType.Sleep);
            var created = stand.Server.State.Sources.Single(s => s.TaskType == "Sleep");
            Assert.True(created.Enabled && created.ProviderType == "Garmin" && box.Updates == 1);

            box.Checked = false;
            // Later toggles act on that same source object, flipping its Enabled flag instead of
            // creating another.
            remote.toggleReadButton(box, TaskType.Sleep);
            Assert.False(created.Enabled || box.Checked);

            box.Checked = true;
            remote.toggleReadButton(box, TaskType.Sleep);
            Assert.True(created.Enabled && box.Checked && box.Error == null);

            var refused = new Box { Checked = true };
            // For a type the provider refuses, the box is unchecked and its Error holds the
            // message naming the provider and type.
            remote.toggleReadButton(refused, TaskType.Glucose);
            Assert.Equal("Garmin does not provide Glucose", refused.Error);
            Assert.False(refused.Checked);
        }

        [Fact]
        public void ToggleWriteButtonCreatesDisablesAndEnablesTheDestination() {
            var remote = sync("Garmin");
            var box = new Box { Checked = true };
            // The same create, disable and re-enable sequence as the read test, but against
            // destinations.
            remote.toggleWriteButton(box, TaskType.Weight);
            var created = stand.Server.State.Destinations.Single(d => d.TaskType == "Weight");
            Assert.True(created.Enabled && created.ProviderType == "Garmin" && box.Updates == 1);

            box.Checked = false;
            remote.toggleWriteButton(box, TaskType.Weight);
            Assert.False(created.Enabled || box.Checked);

            box.Checked = true;
            remote.toggleWriteButton(box, TaskType.Weight);
            Assert.True(created.Enabled && box.Checked && box.Error == null);

            var refused = new Box { Checked = true };
            remote.toggleWriteButton(refused, TaskType.Glucose);
            Assert.Equal("Garmin does not provide Glucose", refused.Error);
            Assert.False(refused.Checked);
        }

        [Fact]
        public void DoSyncSyncWritesEachItemOnceAndReadsEnabledSources() {
            var device = new Device();
            var remote = sync("Garmin");
            // The first pass reads only source "1" and writes four activities. The third is noon
            // on 12 June shifted by the local UTC offset, with a duration of one whole day.
            remote.doSyncSync(device, NotificationScope.ALL);

            Assert.Equal(new[] { "1" }, device.SourcesRead);
            var written = device.Written.Cast<Activity>().ToList();
            var day = new DateTime(2026, 6, 12, 12, 0, 0, DateTimeKind.Utc);
            Assert.Equal(new[] {
                new DateTime(2026, 3, 1, 7, 30, 0, DateTimeKind.Utc), new DateTime(2026, 6, 12, 16, 0, 0, DateTimeKind.Utc),
                day - TimeZoneInfo.Local.GetUtcOffset(day), new DateTime(2026, 7, 4, 9, 0, 0, DateTimeKind.Utc)
            }, written.Select(a => a.Date));
            Assert.Equal(new long[] { 1800, 3600, 86400, 0 }, written.Select(a => a.DurationInSeconds));
            // The server holds all four items under "3" and counts one finished sync.
            Assert.Equal(4, stand.Server.Stored["3"].Count);
            Assert.Equal(1, stand.Server.FinishedSyncs);

            // A second pass writes nothing new and does not finish another sync, so already
            // written items are skipped.
            remote.doSyncSync(device, NotificationScope.ALL);
            Assert.Equal(4, device.Written.Count);
            Assert.Equal(1, stand.Server.FinishedSyncs);
        }

        [Fact]
        public void DoSyncSyncCountsNoUploadWhenTheDeviceFailsToWrite() {
            // When the device fails to write, no finished sync is counted.
            sync("Garmin").doSyncSync(new Device { Fails = true }, NotificationScope.ALL);

            Assert.Equal(0, stand.Server.FinishedSyncs);
        }

        [Fact]
        public void DoSyncSyncStopsWhenTheServerRefusesTheSources() {
            var device = new Device();
            // For an unknown provider the sources request is refused; the device is still ended
            // but reads and writes nothing.
            sync("Unknown").doSyncSync(device, NotificationScope.ALL);

            Assert.True(device.Ended > 0);
            Assert.Empty(device.SourcesRead);
            Assert.Empty(device.Written);
        }

        [Fact]
        public void AStaleTokenIsRefreshedAndTheCallRepeated() {
            var api = stand.Api();
            ClientToken changed = null;
            // Captures the token the API reports through TokenChanged after the stale one is
            // refused.
            api.TokenChanged += token => {
                changed = token;
                return true;
            };

            // The call still returns two sources although the API started with a stale token, so
            // it was repeated with the refreshed one.
            Assert.Equal(2, api.GetSources("Garmin").Count);
            Assert.Equal(stand.Server.AccessToken, changed.AccessToken);
        }

        [Fact]
        public void WithoutAHandlerTheNewTokenIsSavedWithConfig() {
            stand.Api().GetSources("Garmin");
            // With no TokenChanged handler, the new access token can be read back from a new
            // Config instance under "AccessToken".
            Assert.Equal(stand.Server.AccessToken, new Config().Get("AccessToken", null));
        }
    }
}
