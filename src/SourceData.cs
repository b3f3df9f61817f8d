using System;

namespace BelbeRix {
    /// <summary>
    /// A source of data on the service: what one provider reads for one task type.
    /// </summary>
    public class SourceData {
        public string Id { get; set; }
        public string Name { get; set; }
        public DateTime SyncFromDate { get; set; }
        public string ProviderType { get; set; }
        public string TaskType { get; set; }
        public bool Enabled { get; set; }
    }
}
