using System;
using System.Collections.Generic;

namespace StorageHealthMonitor
{
    // Whether the data has been saved anywhere that is not these disks, and what to do about it

    public class ProtectionSummary
    {
        /// <summary>
        /// Info until something worse is found.
        /// </summary>
        public Level Level = Level.Info;
        public string Title = "", Text = "", Action = "", Do = "";
        public bool Strong;
    }

    // How the last backup went
    public class BackupStatus
    {
        /// <summary>
        /// Counts for a single backup run; Damaged and Failed are kept apart from Copied and
        /// Unchanged.
        /// </summary>
        public int Files, Copied, Unchanged, Damaged, Failed, InUse, Online;
        /// <summary>
        /// Byte totals are long so that disks larger than 2 GB do not overflow.
        /// </summary>
        public long BytesToCopy, BytesCopied, CopiedBytes;
        public bool Scanned, Finished, Stopped;
        public string Phase = "", Current = "", Error = "", LogPath = "";
        public List<FolderStat> Folders = new List<FolderStat>();
        public List<RescueProblem> Problems = new List<RescueProblem>();
    }
}
