using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace StorageHealthMonitor
{
    // A folder that's being kept, measured at the end of a run.
    public class FolderStat
    {
        public string Folder = "";
        public int Files;
        public long Bytes;
    }

    // A file on a disk that's trouble, and what became of it.
    public class AtRiskFile
    {
        public string Path = "";
        public string DriveKey = "";
        public string Drive = "";
        public string Problem = "";
        /// <summary>
        /// Near and Kind are kept as they stand; Status "copied" and Moved "moved" are the values
        /// IsSafe checks.
        /// </summary>
        public bool Near = false;
        public string Kind = "";
        public string Status = "";
        public string Detail = "";
        public DateTime Found;
        /// <summary>
        /// Null until a copy has been made.
        /// </summary>
        public DateTime? CopiedAt;
        public string CopiedTo = "";
        public string Moved = "";
        public DateTime? MovedAt;
        public string MoveDetail = "";

        // It's safe once it's been copied somewhere, or moved there.
        public bool IsSafe { get { return Status == "copied" || Moved == "moved"; } }
    }

    // What the protector last did.
    public class ProtectionState
    {
        public DateTime LastRun;
        public DateTime LastComplete;
        public string LastTrigger = "";
        public string LastResult = "";
        public Level LastLevel;
        public int LastCopied;
        public int LastProblems;
        public long LastBytes;
        public string LastError = "";
        public string LastLog = "";
        public List<FolderStat> Folders = new List<FolderStat>();
        public List<string> TroubleDrives = new List<string>();
        public List<AtRiskFile> AtRisk = new List<AtRiskFile>();
        /// <summary>
        /// Times the notice about missing items, so it isn't repeated on every run.
        /// </summary>
        public DateTime LastMissingNotice;

        // Remembered signatures, stored as "key=signature".
        public List<string> Lookups = new List<string>();
        public DateTime LastLookup;

        public int Outside = 0;

        static string FilePath { get { return Path.Combine(AppSettings.UserDataFolder, "protection.xml"); } }

        public static ProtectionState Load() { return Xml.Load<ProtectionState>(FilePath); }
        public void Save() { Xml.Save(FilePath, this); }

        // The signature remembered against a key, or null.
        public string LookupOf(string key)
        {
            // The "=" is part of the match, so key "a" can't match an entry for key "ab".
            string want = key + "=";
            var found = Lookups.FirstOrDefault(x => x.StartsWith(want, StringComparison.Ordinal));
            return found == null ? null : found.Substring(want.Length);
        }

        public void SetLookup(string key, string signature)
        {
            // Removes every older entry for this key, so each key keeps only one signature.
            Lookups.RemoveAll(x => x.StartsWith(key + "=", StringComparison.Ordinal));
            Lookups.Add(key + "=" + signature);
        }

        public string LookupError = "";
    }
}
