/*
 * Runs one provider's sync as a queue of tasks that SyncRunner drains, and drives the read and
 * write checkboxes that turn sources and destinations on or off. doSyncSync fills the queue by
 * scope with GetSources, SyncSources, GetDestinations, SyncDestinations and Report, and RunTasks
 * takes tasks from the head one at a time while holding a shared semaphore. The Get tasks store
 * lists on the runner. The Sync tasks turn each enabled entry into a SyncSource or SyncDestination
 * task pushed to the head of the queue. Those tasks and WriteItems add to the runner's tasks,
 * errors and uploads counters, which Report reads last. The checkbox methods call SelveVelAPI
 * directly, and initializeReadButtons runs its queries on a worker thread and posts the results to
 * the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using log4net;

namespace BelbeRix
{
    /// <summary>
    /// Writes items
    /// </summary>
    public class WriteItems : SyncTask
    {
        /// <summary>
        /// Supplies the API, the item writer and the spread, GPS and step options used for every
        /// item in the batch.
        /// </summary>
        private readonly RemoteSync remoteSync;
        /// <summary>
        /// Passed unchanged to StoreSyncItem for each item written.
        /// </summary>
        private readonly DateTime endTime;
        /// <summary>
        /// Destination name under which StoreSyncItem records each written item.
        /// </summary>
        private readonly string destinationTask;
        private readonly List<SourceId> items;

        /// <summary>
        /// Progress counter shown in the log. It starts at the constructor's value and grows by one
        /// only for items that were fetched and reached the write step, so fetch failures and null
        /// items leave it unchanged.
        /// </summary>
        private int position;
        /// <summary>
        /// Used only in the progress message, e.g. "Importing 3 of 10 items."
        /// </summary>
        private readonly int total;
        /// <summary>
        /// Value that Run returns. It is set to false only by the 'IDeviceManager is null' write
        /// failure, and it is separate from the base ShouldContinue property, which this class
        /// never changes.
        /// </summary>
        private bool shouldContinue = true;

        public WriteItems(RemoteSync remoteSync, DateTime endTime, string destinationTask, List<SourceId> items, int position, int total)
        {
            this.remoteSync = remoteSync;
            this.endTime = endTime;
            this.destinationTask = destinationTask;
            this.items = items;
            this.position = position;
            this.total = total;
        }

        /// <summary>
        /// Performs the actual work of copying items from a source into a destination.
        /// </summary>
        /// <param name="runner">the syncrunner performing the tasks</param>
        /// <returns>true if the sync should continue, false otherwise.</returns>
        public override bool Run(SyncRunner runner)
        {
            // Each item is fetched, adjusted if it is an Activity, written and then recorded. A
            // failure on one item is logged and the loop moves to the next item, except in the
            // single stop case below.
            foreach (SourceId item in items)
            {
                log.Info("Importing " + position + " of " + total + " items.");
                SyncItem syncItem;
                try
                {
                    // A fetch that throws is logged as a warning and skips the item without
                    // changing position.
                    syncItem = remoteSync.GetAPI().GetSourceItem(item.SourceDataId, item.ItemId, remoteSync.GetSpreadSteps());
                } catch (Exception e) {
                    log.Warn("Unable to import " + item, e);
                    continue;
                }
                // Normalize the time in the activity to respect the timezone offset
                if (syncItem is Activity)
                {
                    Activity activity = (Activity)syncItem;


                	// Remove potentially negative times
                	if (activity.DurationInSeconds < 0) activity.DurationInSeconds = 0;

                    //timezone offset is wrong from some providers for summary data
                    if (activity.IsSummaryData)
                    {
                        //the TimeZone offsets are sometimes wrong for summary data.  If so, set them here.
                        TimeSpan dstOffset = TimeZoneInfo.Local.GetUtcOffset(activity.Date);
                        // Subtracting the local UTC offset for that date shifts the time by the
                        // offset. At +02:00, 12:00 becomes 10:00; at -05:00, 12:00 becomes 17:00.
                        activity.Date = activity.Date.Subtract(dstOffset);
                    }

                }

                // A null result never matches the Activity test above, so it reaches this branch
                // untouched and is logged without a write or a position step.
                if (syncItem == null)
                    log.Error("Error reading: task: " + item.SourceDataId + ", id: " + item.ItemId);
                else
                {
                    try
                    {
                        // writeItem runs before StoreSyncItem, so an item is recorded against
                        // destinationTask only after its write returned. If the write throws,
                        // StoreSyncItem is not called and uploads does not grow.
                        remoteSync.writeItem(syncItem);
                        remoteSync.GetAPI().StoreSyncItem(destinationTask, item, endTime,
                            remoteSync.GetUpdateGPS(), remoteSync.GetUpdateSteps());
                        // Report calls FinishSync only when this count is above zero, so only
                        // items that were written and recorded count.
                        runner.uploads++;
                    }
                    catch (Exception e)
                    {
                        // The match is on the exact message text. This case leaves the loop at
                        // once, skips position++ for the item and makes Run return false, so
                        // RunTasks stops the whole sync; any other write failure is logged and the
                        // loop goes on.
                        if (e.Message.Equals("IDeviceManager is null"))
                        {
                            shouldContinue = false;
                            break;
                        }

                        log.Error("Could not write: " + syncItem, e);
                    }
                    // Reached after a successful write and after an ordinary write failure alike.
                    position++;
                }
            }


            return shouldContinue;
        }
    }

    /// <summary>
    /// A unified interface that works across all sync types.  Handles the submission of work to tasks.
    /// 
    /// Basic operation is:
    ///     1) Acquire all active Sources
    ///     2) Acquire all active Destinations
    ///     3) Report completion or error
    ///
    /// As this progresses, it reports its progress through the log.
    /// </summary>
    public class RemoteSyncInterface
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(RemoteSyncInterface));
        /// <summary>
        /// Used for every query in this class, and handed to each SyncRunner as its API.
        /// </summary>
        private readonly SelveVelAPI api;
        /// <summary>
        /// Passed to each query, and results are filtered on it as well, so only entries of this
        /// provider drive the checkboxes or the sync.
        /// </summary>
        private readonly string providerType;
        /// <summary>
        /// Shared with every SyncRunner that doSyncSync builds. RunTasks waits on it, so runs
        /// holding the same semaphore do not overlap.
        /// </summary>
        private readonly System.Threading.Semaphore semaphore;

        public RemoteSyncInterface(SelveVelAPI api, string providerType, System.Threading.Semaphore semaphore)
        {
            this.api = api;
            this.providerType = providerType;
            this.semaphore = semaphore;
        }

        /// <summary>
        /// Shows which read (source) and write (destination) types are enabled for providerType.
        /// Any adapter may be null and is then skipped. Boxes are first cleared and disabled on the
        /// UI thread, the queries run on a new thread, and a second UI action sets each box,
        /// enables it again and then calls finishAction.
        /// </summary>
        public void initializeReadButtons(
            UIThread thread,
            RemoteSyncUIAdapter activity,
            RemoteSyncUIAdapter weight,
            RemoteSyncUIAdapter glucose,
            RemoteSyncUIAdapter bloodPressure,
            RemoteSyncUIAdapter nutrition,
            RemoteSyncUIAdapter sleep,
            RemoteSyncUIAdapter oxygen,
            RemoteSyncUIAdapter temperature,
            RemoteSyncUIAdapter activityWrite,
            RemoteSyncUIAdapter weightWrite,
            RemoteSyncUIAdapter glucoseWrite,
            RemoteSyncUIAdapter bloodPressureWrite,
            RemoteSyncUIAdapter nutritionWrite,
            RemoteSyncUIAdapter sleepWrite,
            RemoteSyncUIAdapter oxygenWrite,
            RemoteSyncUIAdapter temperatureWrite,
	        Action finishAction)
        {
            // pre-populate
            int writers = 0;
            // writers counts the non-null write adapters. It is set inside this UI action and read
            // by the worker thread below to decide whether destinations are needed.
            thread.RunOnUiThread(() =>
            {
                if (activity != null)
                {
                    activity.setChecked(false);
                    activity.setEnabled(false);
                }
                if (weight != null)
                {
                    weight.setChecked(false);
                    weight.setEnabled(false);
                }
                if (glucose != null)
                {
                    glucose.setChecked(false);
                    glucose.setEnabled(false);
                }
                if (bloodPressure != null)
                {
                    bloodPressure.setChecked(false);
                    bloodPressure.setEnabled(false);
                }
                if (nutrition != null)
                {
                    nutrition.setChecked(false);
                    nutrition.setEnabled(false);
                }
                if (sleep != null)
                {
                    sleep.setChecked(false);
                    sleep.setEnabled(false);
                }
                if (oxygen != null)
                {
                    oxygen.setChecked(false);
                    oxygen.setEnabled(false);
                }
                if (temperature != null)
                {
                    temperature.setChecked(false);
                    temperature.setEnabled(false);
                }
                // Only the write adapters add to writers; the read adapters are just cleared and
                // disabled.
                if (activityWrite != null)
                {
                    activityWrite.setChecked(false);
                    activityWrite.setEnabled(false);
                    writers++;
                }
                if (weightWrite != null)
                {
                    weightWrite.setChecked(false);
                    weightWrite.setEnabled(false);
                    writers++;
                }
                if (glucoseWrite != null)
                {
                    glucoseWrite.setChecked(false);
                    glucoseWrite.setEnabled(false);
                    writers++;
                }
                if (bloodPressureWrite != null)
                {
                    bloodPressureWrite.setChecked(false);
                    bloodPressureWrite.setEnabled(false);
                    writers++;
                }
                if (nutritionWrite != null)
                {
                    nutritionWrite.setChecked(false);
                    nutritionWrite.setEnabled(false);
                    writers++;
                }
                if (sleepWrite != null)
                {
                    sleepWrite.setChecked(false);
                    sleepWrite.setEnabled(false);
                    writers++;
                }
                if (oxygenWrite != null)
                {
                    oxygenWrite.setChecked(false);
                    oxygenWrite.setEnabled(false);
                    writers++;
                }
                if (temperatureWrite != null)
                {
                    temperatureWrite.setChecked(false);
                    temperatureWrite.setEnabled(false);
                    writers++;
                }
            });

            // The queries run off the UI thread, and the method returns right after Start without
            // waiting for them.
            Thread thr = new Thread(() =>
            {
                log.Info("Loading SelveVel Sources...");
                List<SourceData> sources;
                try
                {
                    log.Info("Loading SelveVel Sources...");
                    sources = api.GetSources(providerType);
                }
                catch (WebServiceQueryException e)
                {
                    // Only WebServiceQueryException is caught here. The empty list that follows
                    // leaves every read box unchecked but enabled again.
                    log.Error(api.GetError(e), e);
                    sources = new List<SourceData>();
                }

                List<DestinationTask> destinationTasks;
                // With no write adapters nothing would show destinations, so that query is not
                // made and the list stays empty.
                if (writers > 0)
                {
                    log.Info("Loading SelveVel Destinations...");
                    try
                    {
                        destinationTasks = api.GetDestinations(providerType);
                    }
                    catch (WebServiceQueryException e)
                    {
                        log.Error(api.GetError(e), e);
                        destinationTasks = new List<DestinationTask>();
                    }
                }
                else
                {
                    destinationTasks = new List<DestinationTask>();
                }


                log.Info("Applying SelveVel Config...");
                bool activityChecked = false, glucoseChecked = false, sleepChecked = false, nutritionChecked = false, bloodPressureChecked = false, weightChecked = false, oxygenChecked = false, temperatureChecked = false;
                // A type is checked if at least one enabled source of this provider has it. A
                // second source of the same type sets the same flag again, and a type matching no
                // case is logged and ignored.
                foreach (SourceData sd in sources)
                {
                    if (sd.ProviderType == providerType && sd.Enabled)
                    {
                        switch (TaskTypeHelper.convert(sd.TaskType))
                        {
                            case TaskType.Activity:
                                activityChecked = true;
                                break;
                            case TaskType.Glucose:
                                glucoseChecked = true;
                                break;
                            case TaskType.Sleep:
                                sleepChecked = true;
                                break;
                            case TaskType.Nutrition:
                                nutritionChecked = true;
                                break;
                            case TaskType.BloodPressure:
                                bloodPressureChecked = true;
                                break;
                            case TaskType.Weight:
                                weightChecked = true;
                                break;
                            case TaskType.Oxygen:
                                oxygenChecked = true;
                                break;
                            case TaskType.Temperature:
                                temperatureChecked = true;
                                break;
                            default:
                                log.Error("Unknown type: " + sd.TaskType);
                                break;
                        }
                    }
                }

                bool activityWriterChecked = false, glucoseWriterChecked = false, sleepWriterChecked = false, nutritionWriterChecked = false, bloodPressureWriterChecked = false, weightWriterChecked = false, oxygenWriterChecked = false, temperatureWriterChecked = false;
                foreach (DestinationTask td in destinationTasks)
                {
                    // Only SyncDestinationTask entries carry a provider and type, so other
                    // destination kinds are passed over and never check a box.
                    if (td is SyncDestinationTask)
                    {
                        SyncDestinationTask sd = td as SyncDestinationTask;
                        if (sd.ProviderType == providerType && sd.Enabled)
                        {
                            switch (TaskTypeHelper.convert(sd.TaskType))
                            {
                                case TaskType.Activity:
                                    activityWriterChecked = true;
                                    break;
                                case TaskType.Glucose:
                                    glucoseWriterChecked = true;
                                    break;
                                case TaskType.Sleep:
                                    sleepWriterChecked = true;
                                    break;
                                case TaskType.Nutrition:
                                    nutritionWriterChecked = true;
                                    break;
                                case TaskType.BloodPressure:
                                    bloodPressureWriterChecked = true;
                                    break;
                                case TaskType.Weight:
                                    weightWriterChecked = true;
                                    break;
                                case TaskType.Oxygen:
                                    oxygenWriterChecked = true;
                                    break;
                                case TaskType.Temperature:
                                    temperatureWriterChecked = true;
                                    break;
                                default:
                                    log.Error("Unknown type: " + sd.TaskType);
                                    break;
                            }
                        }
                    }
                }

                // All boxes are updated together in one UI action, each set to its computed flag
                // and enabled again, and finishAction runs only after every box has been set.
                thread.RunOnUiThread(() =>
                {
                    if (activity != null)
                    {
                        activity.setChecked(activityChecked);
                        activity.setEnabled(true);
                    }
                    if (weight != null)
                    {
                        weight.setChecked(weightChecked);
                        weight.setEnabled(true);
                    }
                    if (glucose != null)
                    {
                        glucose.setChecked(glucoseChecked);
                        glucose.setEnabled(true);
                    }
                    if (bloodPressure != null)
                    {
                        bloodPressure.setChecked(bloodPressureChecked);
                        bloodPressure.setEnabled(true);
                    }
                    if (nutrition != null)
                    {
                        nutrition.setChecked(nutritionChecked);
                        nutrition.setEnabled(true);
                    }
                    if (sleep != null)
                    {
                        sleep.setChecked(sleepChecked);
                        sleep.setEnabled(true);
                    }
                    if (oxygen != null)
                    {
                        oxygen.setChecked(oxygenChecked);
                        oxygen.setEnabled(true);
                    }
                    if (temperature != null)
                    {
                        temperature.setChecked(temperatureChecked);
                        temperature.setEnabled(true);
                    }
                    if (activityWrite != null)
                    {
                        activityWrite.setChecked(activityWriterChecked);
                        activityWrite.setEnabled(true);
                    }
                    if (weightWrite != null)
                    {
                        weightWrite.setChecked(weightWriterChecked);
                        weightWrite.setEnabled(true);
                    }
                    if (glucoseWrite != null)
                    {
                        glucoseWrite.setChecked(glucoseWriterChecked);
                        glucoseWrite.setEnabled(true);
                    }
                    if (bloodPressureWrite != null)
                    {
                        bloodPressureWrite.setChecked(bloodPressureWriterChecked);
                        bloodPressureWrite.setEnabled(true);
                    }
                    if (nutritionWrite != null)
                    {
                        nutritionWrite.setChecked(nutritionWriterChecked);
                        nutritionWrite.setEnabled(true);
                    }
                    if (sleepWrite != null)
                    {
                        sleepWrite.setChecked(sleepWriterChecked);
                        sleepWrite.setEnabled(true);
                    }
                    if (oxygenWrite != null)
                    {
                        oxygenWrite.setChecked(oxygenWriterChecked);
                        oxygenWrite.setEnabled(true);
                    }
                    if (temperatureWrite != null)
                    {
                        temperatureWrite.setChecked(temperatureWriterChecked);
                        temperatureWrite.setEnabled(true);
                    }

                    // finishAction is optional; a null action is skipped.
                    if (finishAction != null)
                    {
                        finishAction();
                    }
                    
                    log.Info("Ready");
                });
            });
            thr.Start();
        }

        /// <summary>
        /// Makes the server match the checkbox for one task type. The first source of this provider
        /// and type is updated if its Enabled differs, then read again so the box shows the stored
        /// value. With no such source, a checked box creates an enabled source and an unchecked box
        /// changes nothing. The GetSources call is outside any try, so its exceptions reach the
        /// caller.
        /// </summary>
        public void toggleReadButton(RemoteSyncUIAdapter checkbox, TaskType type)
        {
            checkbox.resetError();
            List<SourceData> sources = api.GetSources(providerType, type);
            foreach (SourceData source in sources)
            {
                // Only the first match is handled, since the return below ends the method.
                if (source.ProviderType == providerType && type == TaskTypeHelper.convert(source.TaskType))
                {
                    if (source.Enabled != checkbox.isChecked())
                    {
                        source.Enabled = checkbox.isChecked();
                        try
                        {
                            api.UpdateSource(source);
                        }
                        catch (Exception e)
                        {
                            // On a failed update the error is shown and the box unchecked;
                            // onCheckUpdated and the re-read are skipped.
                            checkbox.setError(api.GetError(e));
                            checkbox.setChecked(false);
                            return;
                        }
                    }

                    if (checkbox.isChecked())
                    {
                        // onCheckUpdated runs for a checked box whether or not an update was sent.
                        checkbox.onCheckUpdated();
                    }

                    // The box is set from a fresh read by Id, not from the local copy that was
                    // just changed.
                    SourceData sd = api.GetSource(source.Id);
                    checkbox.setChecked(sd.Enabled);
                    return;
                }
            }
            // Reached only when no source of this provider and type was found.
            if (checkbox.isChecked())
            { // create it
                SourceData sd = new SourceData();
                sd.ProviderType = providerType;
                sd.TaskType = TaskTypeHelper.convert(type);
                sd.Enabled = true;
                try
                {
                    api.CreateSource(sd);
                }
                catch (Exception e)
                {
                    checkbox.setError(api.GetError(e));
                    checkbox.setChecked(false);
                    return;
                }

                if (checkbox.isChecked())
                {
                    checkbox.onCheckUpdated();
                }
            }
        }

        /// <summary>
        /// Mirrors toggleReadButton for SyncDestinationTask. A failed lookup here is logged, shown
        /// on the box and unchecks it, so no second destination is created.
        /// </summary>
        public void toggleWriteButton(RemoteSyncUIAdapter checkbox, TaskType type)
        {
            checkbox.resetError();
            List<DestinationTask> destinationTasks;
            try
            {
                // This lookup is filtered by providerType and type, but the loop below checks both
                // again.
                destinationTasks = api.GetDestinations(providerType, type);
            }
            catch (Exception e)
            {
                log.Error("Failed to get destinations", e);
                checkbox.setError(api.GetError(e));
                checkbox.setChecked(false);
                return;
            }
            foreach (DestinationTask destination in destinationTasks)
            {
                // is a sync destination task?
                if (destination is SyncDestinationTask)
                {
                    SyncDestinationTask sd = destination as SyncDestinationTask;
                    // Entries that are not SyncDestinationTask are skipped, and only the first
                    // matching one is handled before the return.
                    if (sd.ProviderType == providerType && type == TaskTypeHelper.convert(sd.TaskType))
                    {
                        if (sd.Enabled != checkbox.isChecked())
                        {
                            sd.Enabled = checkbox.isChecked();
                            try
                            {
                                api.UpdateDestination(sd);
                            }
                            catch (Exception e)
                            {
                                checkbox.setError(api.GetError(e));
                                checkbox.setChecked(false);
                                return;
                            }
                        }

                        // onCheckUpdated runs for a checked box whether or not an update was sent.
                        if (checkbox.isChecked())
                        {
                            checkbox.onCheckUpdated();
                        }
                        
                        // Looked up by destination.Id. This is the same object as sd, just before
                        // the cast.
                        DestinationTask updatedDestination = api.GetDestination(destination.Id);
                        checkbox.setChecked(updatedDestination.Enabled);
                        return;
                    }
                }

                
            }
            if (checkbox.isChecked())
            {
                // create it
                SyncDestinationTask sd = new SyncDestinationTask();
                // A new SyncDestinationTask is made only when no matching one was found and the
                // box is checked; an unchecked box with no match changes nothing.
                sd.ProviderType = providerType;
                sd.TaskType = TaskTypeHelper.convert(type);
                sd.Enabled = true;
                try
                {
                    api.CreateDestination(sd);
                }
                catch (Exception e)
                {
                    checkbox.setError(api.GetError(e));
                    checkbox.setChecked(false);
                    return;
                }

                if (checkbox.isChecked())
                {
                    checkbox.onCheckUpdated();
                }
            }
        }

        /// <summary>
        /// The public method to start syncing tasks.  It handles the starting of work outside the stack,
        /// executes all of the queued tasks and finishes by posting back to the user.
        /// </summary>
        public void doSync(SyncUI syncUI, NotificationScope scope, long startTimeOverride = 0, long endTimeOverride = 0) {
            // startBusy runs on the caller's thread before the worker starts. Ending the busy
            // state is left to the tasks and to RunTasks.
            syncUI.startBusy();
            // The worker runs the whole sync, and the catch logs any exception that escapes
            // doSyncSync so that it stays on that thread.
            Thread thr = new Thread(() =>
		    {
		        try
		        {
		            doSyncSync(syncUI, scope, startTimeOverride, endTimeOverride);
		        }
		        catch (Exception e)
		        {
		            //this should never happen, but just in case add a final check here.
		            log.Error("An unknown error occurred while synchronizing. Please try again.", e);
		        }
	        });
	        // Returns without waiting for the sync to finish.
	        thr.Start();
	    }

        /// <summary>
        /// Runs the sync on the calling thread and returns when the queue is empty or a task stops
        /// it. The result is 0 in every case.
        /// </summary>
        public int doSyncSync(SyncUI syncUI, NotificationScope scope, long startTimeOverride = 0, long endTimeOverride = 0)
        {
            // Each call builds a fresh runner, so counters and the task queue start empty. The
            // time overrides default to 0 and are passed unchanged to each sync.
            SyncRunner runner = new SyncRunner();
            runner.Semaphore = semaphore;
            runner.ProviderType = providerType;
            runner.API = api;
            runner.SyncUI = syncUI;
            runner.StartTimeOverride = startTimeOverride;
            runner.EndTimeOverride = endTimeOverride;

            // ALL means both sources and destinations. Each Get task must come before its Sync
            // task, because the Sync task reads the list that the Get task stores on the runner.
            if (scope == NotificationScope.ALL || scope == NotificationScope.SOURCES)
            {
                runner.Tasks.Add(new GetSources());
                runner.Tasks.Add(new SyncSources());
            }
            if (scope == NotificationScope.ALL || scope == NotificationScope.DESTINATIONS)
            {
                runner.Tasks.Add(new GetDestinations());
                runner.Tasks.Add(new SyncDestinations());
            }
            // Report is added in every scope, and because new work goes to the head it runs last.
            // With ALL and two enabled sources A and B, the queue after SyncSources is SyncSource
            // A, SyncSource B, GetDestinations, SyncDestinations, Report. A scope that is none of
            // the three values queues Report alone.
            runner.Tasks.Add(new Report(api));

            runner.RunTasks();

            return 0;
        }
    }

    /// <summary>
    /// Unit of work for SyncRunner. RunTasks stops the run if Run returns false, or if Run returns
    /// true while ShouldContinue is false.
    /// </summary>
    public abstract class SyncTask
    {
        /// <summary>
        /// Shared by all subclasses; WriteItems logs through this logger too.
        /// </summary>
        protected static readonly ILog log = LogManager.GetLogger(typeof(SyncTask));

        /// <summary>
        /// Reentrant task that performs the work.  The order of operations will be:
        /// <list type="bullet">
        ///     <item>GetSources</item>
        ///     <item>SyncSources (which queues up the work)</item>
        ///     <item>GetDestinations</item>
        ///     <item>SyncDestinations (which queues up the work)</item>
        ///     <item>WriteItems - transfer the data from source to destination</item>
        ///     <item>Report - cleanup and reporting.</item>
        /// </list>
        /// </summary>
        /// <param name="runner">The runner that called this method.</param>
        /// <returns>true if the sync should continue, false otherwise.</returns>
        public abstract bool Run(SyncRunner runner);

        /// <summary>
        /// Read by RunTasks only after Run returns true. It starts true and is set to false by
        /// tasks that fail.
        /// </summary>
        public bool ShouldContinue { get; set; } = true;
    }

    public class GetSources : SyncTask
    {
        public override bool Run(SyncRunner runner)
        {
            log.Info("Acquiring sources to sync...");

            // Get Sources
            try
            {
                // Stored on the runner for SyncSources, which runs next.
                runner.Sources = runner.API.GetSources(runner.ProviderType);
            }
            catch (Exception e)
            {
                log.Error("Error acquiring sources. Please try again.", e);
                // The busy state ends here, and returning false stops RunTasks before SyncSources
                // and Report run.
                runner.SyncUI.endBusy();
                ShouldContinue = false;
                return false;
            }

            return true;
        }
    }

    public class GetDestinations : SyncTask
    {
        public override bool Run(SyncRunner runner)
        {
            log.Info("Acquiring destinations to sync...");

            // Get Destinations
            try
            {
                // Stored on the runner for SyncDestinations.
                runner.Destinations = runner.API.GetDestinations(runner.ProviderType);
            }
            catch (Exception e)
            {
                log.Error("Error acquiring destinations. Please try again.", e);
                // As with sources, a failure ends the busy state and stops the queue, Report
                // included.
                runner.SyncUI.endBusy();
                ShouldContinue = false;
                return false;
            }

            return true;
        }
    }

    public class SyncSources : SyncTask
    {
        public override bool Run(SyncRunner runner)
        {
            List<SyncTask> processes = new List<SyncTask>();

            // Do Sources

            log.Info("Processing source syncs...");
            // Only enabled sources of the runner's provider get a SyncSource. ProviderType is
            // compared with string Equals, which is case-sensitive.
            foreach (SourceData sd in runner.Sources)
            {
                if (sd.Enabled && sd.ProviderType.Equals(runner.ProviderType))
                    processes.Add(new SyncSource(sd));
            }

            // The new tasks go to the head in list order, so all of them run before whatever was
            // queued next.
            runner.AddRunner(processes);

            return true;
        }
    }

    public class SyncDestinations : SyncTask
    {
        public override bool Run(SyncRunner runner)
        {
            var processes = new List<SyncTask>();

            // Do Destinations

            log.Info("Processing destination syncs...");
            foreach (DestinationTask td in runner.Destinations)
            {
                // Only SyncDestinationTask entries are turned into work; the checks match those in
                // SyncSources.
                if (td is SyncDestinationTask)
                {
                    SyncDestinationTask sd = td as SyncDestinationTask;
                    if (sd.Enabled && sd.ProviderType.Equals(runner.ProviderType))
                        processes.Add(new SyncDestination(sd));
                }
            }

            runner.AddRunner(processes);

            return true;
        }
    }

    public class SyncSource : SyncTask
    {
        private SourceData source;

        public SyncSource(SourceData source)
        {
            this.source = source;
        }

        public override bool Run(SyncRunner runner)
        {
            // A sync object is built per source from its task type through the UI's factory.
            var sync = runner.SyncUI.createSync(runner.API, TaskTypeHelper.convert(this.source.TaskType));
            // tasks is counted before the attempt, so a failing source still counts as a task.
            runner.tasks++;

            try
            {
                // The runner itself is passed along with the source's sync-from date and the time
                // overrides.
                sync.SyncSource(source.Id, source.Name, source.SyncFromDate, runner, runner.StartTimeOverride, runner.EndTimeOverride);
            }
            catch (Exception e)
            {
                log.Error("Error processing " + source.Name, e);
                runner.errors++;
                // Run still returns true, but with ShouldContinue false RunTasks logs the stop and
                // breaks. The rest of the queue, Report included, does not run, so this error is
                // never summed up, and endBusy comes from the finally block in RunTasks.
                ShouldContinue = false;
            }

            return true;
        }
    }

    public class SyncDestination : SyncTask
    {
        private readonly SyncDestinationTask syncDest;

        public SyncDestination(SyncDestinationTask syncDest)
        {
            this.syncDest = syncDest;
        }

        public override bool Run(SyncRunner runner)
        {
            // A sync object is built per destination from its task type.
            var sync = runner.SyncUI.createSync(runner.API, TaskTypeHelper.convert(this.syncDest.TaskType));
            runner.tasks++;

            try
            {
                sync.SyncDestination(syncDest.Id, syncDest.Name, runner, runner.StartTimeOverride, runner.EndTimeOverride);
            }
            catch (Exception e)
            {
	            log.Error("Error processing " + syncDest.Name, e);
                // Same stop rule as SyncSource: the error is counted and the queue ends after this
                // task.
                runner.errors++;
                ShouldContinue = false;
            }

            return true;
        }
    }

    public class Report : SyncTask
    {
        private readonly SelveVelAPI api;

        public Report(SelveVelAPI api) {
            this.api = api;
        }

        /// <summary>
        /// Final task: logs a summary from the runner's counters and ends the busy state.
        /// </summary>
        public override bool Run(SyncRunner runner)
        {
            // tasks grows only in SyncSource and SyncDestination, so zero means no enabled entry
            // of this provider was queued.
            if (runner.tasks == 0)
            {
                log.Info("You have not selected any tasks.");
                
            }
            else
            {
                if (runner.uploads > 0)
                {
                    log.Info("Finalizing...");
                    try
                    {
                        // A FinishSync failure is logged and the summary below still follows.
                        api.FinishSync();
                    }
                    catch (Exception e)
                    {
                        log.Error("Error finalizing", e);
                    }
                }

                // With uploads 12 and errors 1 the log reads "Finished sync and uploaded 12 items
                // but experienced 1 errors."
                if (runner.errors > 0)
                {
                    log.Info("Finished sync and uploaded " + runner.uploads + " items but experienced " + runner.errors + " errors.");
                }
                else
                {
                    log.Info("Finished sync and uploaded " + runner.uploads + " items.");
                }
            }

            // RunTasks calls endBusy again in its finally block after this task returns.
            runner.SyncUI.endBusy();

            return true;
        }
    }

    /// <summary>
    /// The worker for the SyncTasks.  It handles the queueing of under-the-hood work and posting back to the
    /// user while maintaining a mutex with the SelveVelAPI so there's never two token refreshes at the same time.
    /// </summary>
    public class SyncRunner
    {
        protected static readonly ILog log = LogManager.GetLogger(typeof(SyncRunner));

        public string ProviderType { get; set; }

        /// <summary>
        /// Waited on and released by RunTasks; it must be set before RunTasks is called.
        /// </summary>
        public Semaphore Semaphore { get; set; }

        public SelveVelAPI API { get; set; }

        public SyncUI SyncUI { get; set; }

        /// <summary>
        /// Set by GetSources and read by SyncSources. It stays null until GetSources runs.
        /// </summary>
        public List<SourceData> Sources { get; set; }

        /// <summary>
        /// Set by GetDestinations and read by SyncDestinations.
        /// </summary>
        public List<DestinationTask> Destinations { get; set; }

        /// <summary>
        /// Passed unchanged to each sync, along with EndTimeOverride. Both are 0 unless doSync was
        /// given overrides.
        /// </summary>
        public long StartTimeOverride { get; set; }

        public long EndTimeOverride { get; set; }

        /// <summary>
        /// A list of SyncTasks that need to be run.  Tasks that add more work insert it at the front of the list
        /// through AddRunner so that it is completed first.
        /// </summary>
        public List<SyncTask> Tasks { get; set; } = new List<SyncTask>();

        /// <summary>
        /// tasks, errors and uploads start at 0 and are summed up by Report. SyncSource and
        /// SyncDestination add to tasks and errors, and WriteItems adds to uploads.
        /// </summary>
        public int tasks { get; set; }

        public int errors { get; set; }

        public int uploads { get; set; }

        /// <summary>
        /// Holds Semaphore for the whole run, blocking until it is free. Each step takes the head
        /// task, removes it and then runs it, so work the task inserts with AddRunner runs next. An
        /// exception from any task ends the loop and is logged.
        /// </summary>
        public void RunTasks()
        {
            Semaphore.WaitOne();
            try
            {
                while (Tasks.Count != 0)
	            {
		            //run the task from the head of the list
		            var task = Tasks[0];
		            // The task is removed before it runs, so AddRunner inserts in front of the
		            // remaining work and not in front of the running task.
		            Tasks.Remove(task);
		            var shouldContinue = task.Run(this);
		            if (shouldContinue) {
			            shouldContinue = task.ShouldContinue;
			            if (!shouldContinue) {
				            log.Error("Stopping the sync due to a previous error.");
                        }
		            }

		            if (!shouldContinue) {
			            break;
		            }
	            }
            }
            catch (Exception e)
            {
                log.Error("Unable to complete task due to error.", e);
            }
            finally
            {
                try
                {
                    // Release has its own try, so a failure there is logged and endBusy still
                    // runs.
                    Semaphore.Release();
                }
                catch (Exception e)
                {
                    log.Error("Unable to release semaphore", e);
                }

                SyncUI.endBusy();
            }
        }

        public void AddRunner(List<SyncTask> newWork)
        {
            // InsertRange keeps newWork's order: inserting [A, B] in front of [C] gives [A, B, C].
            Tasks.InsertRange(0, newWork);
        }
        public void AddRunner(SyncTask newWork)
        {
            Tasks.Insert(0, newWork);
        }
    }
}
