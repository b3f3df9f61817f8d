/*
 * Fetches source ids for a destination from the remote API within the runner's time overrides,
 * splits them into batches of at most five, and queues one write task per batch on the runner; all
 * batches share one start time taken after the fetch.
 */
using System;
using System.Collections.Generic;

namespace BelbeRix
{
    public class DestSyncTask : SyncTask
    {
        private readonly RemoteSync remoteSync;

        private readonly string destinationTask;

        private readonly int MAX_BATCH_SIZE = 5;

        public DestSyncTask(RemoteSync remoteSync, string destinationTask)
        {
            this.remoteSync = remoteSync;
            this.destinationTask = destinationTask;
        }

        public override bool Run(SyncRunner runner)
        {
            log.Info("Syncing...");

            List<SourceId> records = remoteSync.GetAPI().RemoteSync(destinationTask, runner.StartTimeOverride, runner.EndTimeOverride);
            DateTime start = DateTime.UtcNow;

            List<SyncTask> newTasks = new List<SyncTask>();

            for (int i = 0; i < records.Count; i += MAX_BATCH_SIZE)
            {
                // With 12 records this gives ranges 0–4, 5–9 and 10–11, and Math.Min keeps the
                // last range inside the list; an empty list adds no tasks.
                List<SourceId> subRecords = records.GetRange(i, Math.Min(MAX_BATCH_SIZE, records.Count - i));
                // The offset and total are passed along with each batch.
                newTasks.Add(new WriteItems(remoteSync, start, destinationTask, subRecords, i, records.Count));
            }
            
            runner.AddRunner(newTasks);
            
            return true;
        }
    }
}
