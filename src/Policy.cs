/*
 * Settings a business installation imposes on standard users, read from a policy file and cached
 * until that file's last write time changes. Without a business licence everything is allowed and
 * no file is read.
 */
using System.IO;

namespace StorageHealthMonitor {
    public class Policy {
        public bool LockSettings = false;
        public bool AllowFanControl = false;

        static Policy current; static System.DateTime currentStamp;
        public static Policy Current {
            get {
                // A fresh, uncached object on each call, permitting everything and locking
                // nothing.
                if (!Licensing.IsBusiness) return new Policy { LockSettings = false, AllowFanControl = true, AllowExit = true, AllowRescue = true, AllowFileProtection = true };
                // file_lock: ok - the stamp is only read, the last load is what is served
                System.DateTime stamp = File.Exists(MachinePaths.PolicyFile) ? File.GetLastWriteTimeUtc(MachinePaths.PolicyFile) : System.DateTime.MinValue;
                if (current == null || stamp != currentStamp) {
                    // With no file the defaults apply, so fan control is off. The MinValue stamp
                    // is kept, so nothing reloads until the file appears.
                    current = stamp != System.DateTime.MinValue ? Xml.Load<Policy>(MachinePaths.PolicyFile) : new Policy();
                    currentStamp = stamp;
                }
                return current;
            }
        }
        public void Save() {
            Directory.CreateDirectory(MachinePaths.Root);
            Xml.Save(MachinePaths.PolicyFile, this);
            Secure.AdminsWriteUsersRead(MachinePaths.PolicyFile);
            // Drops the cache so the next read of Current loads the file again, whatever its
            // stamp.
            current = null;
        }
        public static bool Applies { get { return Licensing.IsBusiness && !Collector.IsElevated(); } }

        // What a standard user may change.
        public bool AllowExit = true;
        public bool AllowRescue = true;
        public bool AllowFileProtection = true;
    }
}
