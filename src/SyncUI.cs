/*
 * Contract for creating a sync per task type and tracking busy state.
 */
namespace BelbeRix {
    public interface SyncUI {
        RemoteSync createSync(SelveVelAPI api, TaskType taskType);
        bool isBusy();
        bool startBusy();
        void endBusy();
    }
}
