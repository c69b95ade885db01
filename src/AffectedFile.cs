/*
 * A file storing data inside or near a reported bad disk area.
 */
namespace StorageHealthMonitor {
    public class AffectedFile {
        public string Path = "";
        public long Lba;
        public string Source = "";
        public string Kind = "";
        public long FileOffset;
        public bool Near;
    }
}
