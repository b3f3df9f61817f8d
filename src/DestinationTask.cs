namespace BelbeRix {
    /// <summary>
    /// A destination on the service that items are synced to.
    /// </summary>
    public class DestinationTask {
        public string Id { get; set; }
        public bool Enabled { get; set; }
    }
}
