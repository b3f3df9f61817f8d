using System;

namespace BelbeRix {
    /// <summary>
    /// The device side of a sync, returned by SyncUI.createSync. Subclasses read sources into the
    /// service (SyncSource) and write the service's items to the device (writeItem).
    /// </summary>
    public abstract class RemoteSync {
        private readonly SelveVelAPI api;
        private readonly bool spreadSteps;
        private readonly bool updateGPS;
        private readonly bool updateSteps;

        protected RemoteSync(SelveVelAPI api, bool spreadSteps, bool updateGPS, bool updateSteps) {
            this.api = api;
            this.spreadSteps = spreadSteps;
            this.updateGPS = updateGPS;
            this.updateSteps = updateSteps;
        }

        public SelveVelAPI GetAPI() {
            return api;
        }

        public bool GetSpreadSteps() {
            return spreadSteps;
        }

        public bool GetUpdateGPS() {
            return updateGPS;
        }

        public bool GetUpdateSteps() {
            return updateSteps;
        }

        /// <summary>
        /// Writes one item to the device. Throwing "IDeviceManager is null" stops the sync.
        /// </summary>
        public abstract void writeItem(SyncItem item);

        /// <summary>
        /// Reads the source from the device; it may queue further tasks on the runner.
        /// </summary>
        public abstract void SyncSource(string id, string name, DateTime syncFromDate, SyncRunner runner, long startTimeOverride, long endTimeOverride);

        /// <summary>
        /// Queues the transfer of the destination's items, which runs before the rest of the queue.
        /// </summary>
        public void SyncDestination(string id, string name, SyncRunner runner, long startTimeOverride, long endTimeOverride) {
            runner.AddRunner(new DestSyncTask(this, id));
        }
    }
}
