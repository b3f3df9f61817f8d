namespace BelbeRix {
    /// <summary>
    /// Names one item of a source: the source's id and the item's id within it.
    /// </summary>
    public class SourceId {
        public string SourceDataId { get; set; }
        public string ItemId { get; set; }

        public override string ToString() {
            return SourceDataId + "/" + ItemId;
        }
    }
}
