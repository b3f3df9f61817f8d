namespace BelbeRix {
    /// <summary>
    /// A destination that one provider writes for one task type.
    /// </summary>
    public class SyncDestinationTask : DestinationTask {
        public string ProviderType { get; set; }
        public string TaskType { get; set; }
        public string Name { get; set; }
    }
}
