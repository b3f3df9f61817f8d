using System;

namespace BelbeRix {
    /// <summary>
    /// An activity item. Summary data covers a whole day rather than one workout.
    /// </summary>
    public class Activity : SyncItem {
        public DateTime Date { get; set; }
        public long DurationInSeconds { get; set; }
        public bool IsSummaryData { get; set; }
    }
}
