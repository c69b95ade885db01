using System.Collections.Generic;

namespace StorageHealthMonitor
{
    // What a rescue copies, where to, and how hard it tries
    public class RescueOptions
    {
        /// <summary>
        /// Files and folders to copy; empty for a whole-drive image.
        /// </summary>
        public List<string> Sources = new List<string>();
        public string Destination = "";
        public RescueEffort Effort = RescueEffort.Normal;
        public bool SkipSystemFolders;
        public bool SmallFilesFirst;
        /// <summary>
        /// Set for a whole-drive image: the disk, its key (so an unfinished image is only
        /// continued from the same drive) and its name for the log.
        /// </summary>
        public int? DiskNumber;
        public string DiskKey = "";
        public string DiskName = "";
        /// <summary>
        /// Set when copying from a shadow copy: the letter of the volume it is of, and the
        /// snapshot's device path the sources start with.
        /// </summary>
        public string SnapshotLetter = "";
        public string SnapshotRoot = "";
    }

    // How a rescue stands; read and written under RescueJob.Gate
    public class RescueStatus
    {
        public string Phase = "", Current = "", Target = "", Error = "", LogPath = "";
        public int FilesTotal, FilesDone, Ok, AlreadyCopied, Damaged, Failed, Skipped;
        public long BytesTotal, BytesDone, Unreadable;
        public bool Finished, Stopped;
        public List<RescueProblem> Problems = new List<RescueProblem>();
    }

    // A file that didn't come out whole, and why
    public class RescueProblem
    {
        public string Path = "";
        public string Status = "";   // Damaged, Failed, Skipped, In use, Not finished
        public string Detail = "";
        /// <summary>Bytes that could not be read.</summary>
        public long Unreadable;
    }
}
