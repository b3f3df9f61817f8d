using Newtonsoft.Json;

namespace BelbeRix {
    /// <summary>
    /// An item read from a source, to be written to a destination.
    /// </summary>
    public class SyncItem {
        public override string ToString() {
            return GetType().Name + " " + JsonConvert.SerializeObject(this);
        }
    }
}
