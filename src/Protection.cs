using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace StorageHealthMonitor
{
    public static class Protection
    {
        public const string FolderName = "Keepwell backup";
        public const string PartialSuffix = ".shm-partial";   // an unfinished copy

        // What to call the folder inside a destination the user chose.
        public static string BackupFolderFor(string chosen)
        {
            // A drive root such as "D:\" trims to "D:", which would mean that drive's current
            // folder, so the slash is put back.
            string folder = Path.GetFullPath(chosen).TrimEnd('\\');
            if (folder.Length == 2 && folder[1] == ':') folder += "\\";
            // A chosen folder already named after the backup folder is used as it is, not nested
            // again.
            return Path.GetFileName(folder.TrimEnd('\\')).Equals(FolderName, StringComparison.OrdinalIgnoreCase)
                ? folder
                : Path.Combine(folder, FolderName);
        }

        // Where this computer's copies go.
        public static string Root(AppSettings s) { return s.BackupFolder.Length == 0 ? "" : Path.Combine(s.BackupFolder, Environment.MachineName); }
        public const string ManualTrigger = "Started by you";   // a run started by hand

        // The same folder on the backup: the drive letter (or the network share) comes
        // first, then the rest of the path.
        public static string RelativePath(string source)
        {
            string root = Path.GetPathRoot(source);
            string rest = source.Substring(root.Length).TrimStart('\\');
            // "D:\Users\x" becomes "D\Users\x"; "\\srv\share\x" becomes "Network\srv\share\x"; a "/" root
            // (under Mono) adds nothing, so the path stays inside the backup.
            string drive = root.StartsWith(@"\\") ? Path.Combine("Network", root.Trim('\\')) : root.Substring(0, 1).ToUpperInvariant().Trim('/');
            return Path.Combine(drive, rest);
        }

        // The physical disks the given folders are on.
        public static HashSet<int> DisksOf(IEnumerable<string> folders)
        {
            var set = new HashSet<int>();
            foreach (var folder in folders)
                set.UnionWith(Native.DisksOf(folder) ?? new HashSet<int>());
            return set;
        }

        // Why a copy can't be kept where it's pointed at, or null if it can.
        public static string DestinationProblem(string backupFolder, IEnumerable<string> sources)
        {
            if (string.IsNullOrEmpty(backupFolder)) return "Choose where the copy is kept.";

            string dir;
            try { dir = Path.GetFullPath(backupFolder); }
            catch (Exception) { return "The place chosen for the copy isn't a valid folder: " + backupFolder; }

            string volume = Path.GetPathRoot(dir);
            // Only the volume root is checked; the folder itself may not exist yet and can be
            // created later.
            if (!Directory.Exists(volume))
                return (volume.StartsWith(@"\\") ? "The network folder " + volume.TrimEnd('\\') + " can't be reached"
                                                 : "The backup drive (" + volume.TrimEnd('\\') + ") isn't connected")
                    + ". Connect it, or choose another place for the copy.";

            var disk = Native.DisksOf(dir);
            foreach (var folder in sources)
            {
                // Adding a trailing slash stops "C:\Data" from matching "C:\Data2" as its own
                // folder.
                string source = folder.TrimEnd('\\') + "\\";
                if ((dir.TrimEnd('\\') + "\\").StartsWith(source, StringComparison.OrdinalIgnoreCase))
                    return "The copy can't go inside a folder it protects (" + folder + ").";

                var theirs = Native.DisksOf(folder);
                // When the disks of either side are unknown the same-drive check is skipped and
                // the place is allowed.
                if (disk != null && theirs != null && disk.Overlaps(theirs))
                    return "The copy would be on the same drive as " + folder + ". If that drive fails, the copy is lost with it: choose a folder on another drive.";
            }
            return null;
        }

        // The folders most people mean by "my files": the ones under their name in Windows.
        public static List<string> UsualFolders()
        {
            var all = new[] {
                Environment.SpecialFolder.Personal, Environment.SpecialFolder.DesktopDirectory,
                Environment.SpecialFolder.MyPictures };
            return all.Select(f => Environment.GetFolderPath(f))
                      .Where(p => p.Length > 0 && Directory.Exists(p))
                      .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        // Whether a drive is trouble enough to be copied off: the computer's own
        // judgement (Warning and above) or a bad area that isn't just slow.
        public static Level TroubleOf(DriveSnapshot d)
        {
            Level level = d.Risk != null && d.Risk.Level >= Level.Warning ? d.Risk.Level : Level.Good;
            // A bad area that is only slow doesn't raise the level; any other bad area raises at
            // least to Warning.
            if (level < Level.Warning && d.BadAreas.Any(a => !a.IsSlow)) level = Level.Warning;
            return level;
        }

        public static string Plural(int n, string one, string many) { return n.ToString("N0", CultureInfo.CurrentCulture) + " " + (n == 1 ? one : many); }
    }
}
