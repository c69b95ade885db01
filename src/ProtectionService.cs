using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace StorageHealthMonitor
{
    /// <summary>
    /// File protection: keeps a copy of the protected folders on another drive, on a schedule,
    /// on demand, and every hour while a drive that holds them shows trouble; finds the files on
    /// the damaged areas of a drive, copies them to safety and moves them to healthy parts.
    ///
    /// Lives on the UI thread. The copies, look-ups and moves run on their own threads; a timer
    /// collects them, and Changed tells the pages to show the new state.
    /// </summary>
    public class ProtectionService
    {
        public readonly AppSettings Settings;
        public readonly ProtectionState State;

        // Something worth telling the user, raised between checks.
        public event Action<AlertRecord> Alert;
        public event Action Changed;

        private readonly Control ui;
        private readonly System.Windows.Forms.Timer timer;
        private DateTime backupStarted, lastSchedule;
        // The files the running at-risk copy takes, and the folder it puts them in.
        private List<AtRiskFile> copying;
        private string copyingTo;
        private volatile bool stopping;

        public ProtectionService(AppSettings settings, Control ui)
        {
            Settings = settings;
            this.ui = ui;
            State = ProtectionState.Load();
            timer = new System.Windows.Forms.Timer { Interval = 1000 };
            timer.Tick += (s, e) => Tick();
            timer.Start();
        }

        public SystemSnapshot Snapshot { get; private set; }
        // The running copy of the protected folders, or null.
        public BackupJob Backup { get; private set; }
        // The running copy of the files at risk, or null.
        public RescueJob AtRiskJob { get; private set; }
        public bool LookingUp { get; private set; }
        public bool Moving { get; private set; }
        // Written by the worker threads, read by the page.
        public volatile string LookupProgress = "", MoveProgress = "";

        // Where this computer's copy is kept, or "" until a place is chosen.
        public string Root { get { return Protection.Root(Settings); } }
        public bool Configured { get { return Settings.ProtectedFolders.Count > 0 && Settings.BackupFolder.Length > 0; } }
        public bool Busy { get { return Backup != null || AtRiskJob != null || LookingUp || Moving; } }
        // Files at risk that have neither a copy nor been moved.
        public int PendingAtRisk { get { return State.AtRisk.Count(f => !f.IsSafe); } }

        public void SaveSettings()
        {
            Settings.Save();
            OnChanged();
        }

        private void Tick()
        {
            Collect();
            // While something runs, the pages follow its progress.
            if (Busy) OnChanged();
            if ((DateTime.Now - lastSchedule).TotalMinutes >= 1)
            {
                lastSchedule = DateTime.Now;
                Schedule(false);
            }
        }

        // After each drive check: copy at once when a drive that holds the folders starts to
        // show trouble, and look for the files on damaged areas that are new or due.
        public void AfterCheck(SystemSnapshot snap)
        {
            Snapshot = snap;
            Collect();
            var trouble = TroubleOnFolders(snap).Select(d => d.Key).ToList();
            bool started = trouble.Any(k => !State.TroubleDrives.Contains(k));
            if (!trouble.SequenceEqual(State.TroubleDrives))
            {
                State.TroubleDrives = trouble;
                State.Save();
            }
            Schedule(started);
            LookUp(FilesAtRisk.Due(snap, State, false));
            OnChanged();
        }

        private void Schedule(bool troubleStarted)
        {
            if (!Configured || Backup != null || AtRiskJob != null || stopping) return;
            var trouble = TroubleOnFolders(Snapshot);
            // A try that failed is repeated after an hour, not on every tick.
            bool hourPassed = (DateTime.Now - State.LastRun).TotalHours >= 1;
            bool due = trouble.Count > 0 ? troubleStarted || hourPassed
                : Settings.BackupEveryHours > 0 && hourPassed && DateTime.Now >= State.LastComplete.AddHours(Settings.BackupEveryHours);
            if (due) StartBackup(trouble.Count > 0 ? trouble[0].ShortName + " shows trouble" : "On schedule", false);
        }

        // Starts a copy of the protected folders; says why not, or null when it started.
        public string StartBackup(string trigger, bool manual)
        {
            Collect();
            if (Backup != null) return "A copy is already being made.";
            if (Policy.Applies && !Policy.Current.AllowFileProtection) return "File protection is turned off by your IT administrator.";
            if (!Configured) return "Choose the folders to protect and where the copy is kept first.";
            backupStarted = DateTime.Now;
            // Started by hand or for a drive in trouble, it runs at normal priority.
            Backup = new BackupJob(Settings.ProtectedFolders, Root, trigger, manual || TroubleOnFolders(Snapshot).Count > 0);
            Backup.Start();
            OnChanged();
            return null;
        }

        // Takes in the jobs that have finished.
        private void Collect()
        {
            if (Backup != null && Finished(Backup.Gate, Backup.Status)) EndBackup();
            if (AtRiskJob != null && Finished(AtRiskJob.Gate, AtRiskJob.Status)) EndAtRisk();
        }

        private static bool Finished(object gate, BackupStatus s) { lock (gate) return s.Finished; }
        private static bool Finished(object gate, RescueStatus s) { lock (gate) return s.Finished; }

        private void EndBackup()
        {
            BackupJob job = Backup;
            Backup = null;
            BackupStatus s = job.Status;
            string title, detail;
            Level level;
            lock (job.Gate)
            {
                State.LastRun = backupStarted;
                State.LastTrigger = job.Trigger;
                State.LastLog = s.LogPath;
                if (s.Error.Length > 0 || s.Stopped)
                {
                    State.LastError = s.Error.Length > 0 ? s.Error : "Stopped before the end";
                    level = s.Error.Length > 0 ? Level.Warning : Level.Info;
                    title = s.Error.Length > 0 ? "Copy failed" : "Copy stopped";
                    detail = State.LastError;
                }
                else
                {
                    // Timed from its start, so a file changed during the copy counts as newer.
                    State.LastComplete = backupStarted;
                    State.LastError = "";
                    State.LastCopied = s.Copied;
                    State.LastBytes = s.CopiedBytes;
                    State.LastProblems = s.Problems.Count;
                    State.LastLevel = level = s.Problems.Count > 0 ? Level.Warning : Level.Good;
                    State.Folders = s.Folders.ToList();
                    State.LastResult = Protection.Plural(s.Copied, "new or changed file", "new or changed files") + " copied ("
                        + Fmt.Capacity(s.CopiedBytes) + "), " + s.Unchanged.ToString("N0", CultureInfo.CurrentCulture) + " already up to date"
                        + (s.Problems.Count > 0 ? ", " + Protection.Plural(s.Problems.Count, "problem", "problems") + " (see the log)" : "") + ".";
                    title = "Copy finished";
                    detail = State.LastResult;
                }
            }
            ActivityLog.Write(level, "Protection", "", title, job.Trigger + ": " + detail);
            // Files that keep failing are told about once a week, not after every copy.
            if (State.LastRun == State.LastComplete && State.LastProblems > 0 && (DateTime.Now - State.LastMissingNotice).TotalDays >= 7)
            {
                State.LastMissingNotice = DateTime.Now;
                RaiseAlert(Level.Warning, "Some files aren't in your copy",
                    Protection.Plural(State.LastProblems, "file or folder", "files or folders") + " couldn't be copied in full. The log in File protection says which, and why.");
            }
            State.Save();
            OnChanged();
        }

        // ---- files on damaged areas ----

        // Looks for the files on the damaged areas of every drive that has any, even when
        // nothing changed since the last time.
        public void LookAgain()
        {
            if (Snapshot == null) return;
            LookUp(FilesAtRisk.Due(Snapshot, State, true));
            OnChanged();
        }

        private void LookUp(List<DriveSnapshot> drives)
        {
            if (drives.Count == 0 || LookingUp) return;
            LookingUp = true;
            LookupProgress = "Looking for the files on the damaged areas of " + string.Join(", ", drives.Select(d => d.ShortName).ToArray()) + "...";
            new Thread(() =>
            {
                List<FilesAtRisk.DriveLookup> found = null;
                try { found = FilesAtRisk.LookUp(drives, () => stopping, p => LookupProgress = "Looking for the files on damaged areas. " + p); }
                catch (Exception ex) { AppLog.Write("Looking for the files at risk failed: " + ex); }
                OnUi(() => LookedUp(found));
            }) { IsBackground = true, Name = "Files at risk" }.Start();
        }

        private void LookedUp(List<FilesAtRisk.DriveLookup> found)
        {
            LookingUp = false;
            if (found != null)
            {
                var fresh = FilesAtRisk.Apply(State, found);
                State.Save();
                foreach (var a in FilesAtRisk.Alerts(fresh, AtRiskAction())) if (Alert != null) Alert(a);
                // What the user chose to have done without asking.
                if (PendingAtRisk > 0 && Settings.CopyFilesAtRisk && Settings.BackupFolder.Length > 0) CopyAtRisk();
                else if (Settings.MoveFilesAtRisk) MoveFiles(null, false);
            }
            OnChanged();
        }

        private string AtRiskAction()
        {
            bool copy = Settings.CopyFilesAtRisk && Settings.BackupFolder.Length > 0;
            return copy ? "They're being copied to safety on another drive" + (Settings.MoveFilesAtRisk ? ", then moved to healthy parts of the drive." : ".")
                : Settings.MoveFilesAtRisk ? "They're being moved to healthy parts of the drive. Copy them to safety too, in File protection."
                : "Copy them to safety in File protection while they can still be read.";
        }

        // Copies the files at risk that aren't safe yet into "Files at risk\<date and time>" in
        // the copy; says why not, or null when it started.
        public string CopyAtRisk()
        {
            Collect();
            if (AtRiskJob != null) return "The files at risk are already being copied.";
            if (Moving) return "Files are being moved right now. Copy them to safety when that's done.";
            if (Policy.Applies && !Policy.Current.AllowFileProtection) return "File protection is turned off by your IT administrator.";
            if (Settings.BackupFolder.Length == 0) return "Choose where the copy is kept first.";
            copying = State.AtRisk.Where(f => !f.IsSafe).ToList();
            if (copying.Count == 0) return "All the files at risk are safe already.";
            copyingTo = Path.Combine(Root, "Files at risk", DateTime.Now.ToString("yyyy-MM-dd HHmm", CultureInfo.InvariantCulture));
            AtRiskJob = new RescueJob(new RescueOptions
            {
                Sources = copying.Select(f => f.Path).ToList(),
                Destination = copyingTo,
                Effort = RescueEffort.Normal,
                SmallFilesFirst = true
            });
            AtRiskJob.Start();
            OnChanged();
            return null;
        }

        private void EndAtRisk()
        {
            RescueJob job = AtRiskJob;
            AtRiskJob = null;
            List<RescueProblem> problems;
            string error;
            lock (job.Gate) { problems = job.Status.Problems.ToList(); error = job.Status.Error; }
            int copied = 0;
            foreach (var f in copying)
            {
                var p = problems.FirstOrDefault(x => x.Path.Equals(f.Path, StringComparison.OrdinalIgnoreCase));
                if (p != null && p.Status == "Failed") { f.Status = AtRiskStatus.Failed; f.Detail = p.Detail; continue; }
                // A file the job didn't get to (stopped, or the job failed) stays as it was.
                if (!File.Exists(RescueJob.LongPath(Path.Combine(copyingTo, Protection.RelativePath(f.Path))))) continue;
                f.Status = p != null && p.Status == "Damaged" ? AtRiskStatus.Damaged : AtRiskStatus.Copied;
                f.Detail = p != null ? p.Detail : "";
                f.CopiedAt = DateTime.Now;
                f.CopiedTo = copyingTo;
                if (f.Status == AtRiskStatus.Copied) copied++;
            }
            State.Save();
            ActivityLog.Write(copied == copying.Count ? Level.Info : Level.Warning, "Protection", "", "Files at risk copied to safety",
                Protection.Plural(copied, "file", "files") + " of " + copying.Count + " copied in full to " + copyingTo + (error.Length > 0 ? ". Stopped by: " + error : "."));
            copying = null;
            if (Settings.MoveFilesAtRisk && !stopping) MoveFiles(null, false);
            OnChanged();
        }

        // Moves the files on damaged areas (all of them, or the ones given) to healthy parts of
        // their drive; says why not, or null when it started. Done by hand, it also tries the
        // files that couldn't be read in full before.
        public string MoveFiles(List<AtRiskFile> files, bool manual)
        {
            Collect();
            if (Moving) return "Files are being moved already.";
            if (AtRiskJob != null) return "The files at risk are being copied to safety. Move them when that's done.";
            if (Snapshot == null) return "The drives haven't been checked yet. Try again after the first check.";
            var list = (files ?? State.AtRisk).Where(f => !f.Near && f.Moved != MoveStatus.Moved && (manual || f.Moved != MoveStatus.Unreadable)).ToList();
            if (list.Count == 0) return "No file on a damaged area is waiting to be moved.";
            var drives = Snapshot.Drives;
            Moving = true;
            MoveProgress = "Moving files to healthy parts of the drive...";
            new Thread(() =>
            {
                var results = new List<Relocator.Result>();
                foreach (var f in list)
                {
                    if (stopping) break;
                    MoveProgress = "Moving " + (results.Count + 1) + " of " + list.Count + " to a healthy part of the drive: " + Path.GetFileName(f.Path);
                    var d = drives.FirstOrDefault(x => x.Key == f.DriveKey && x.Number.HasValue);
                    try
                    {
                        results.Add(d == null ? new Relocator.Result { Path = f.Path, Status = MoveStatus.Left, Detail = "Its drive wasn't found in the last check" }
                            : Relocator.Move(f.Path, d.Number.Value, (int)(d.LogicalSectorSize ?? 512), d.BadAreas, () => stopping));
                    }
                    catch (Exception ex)
                    {
                        AppLog.Write("Moving " + f.Path + " failed: " + ex);
                        results.Add(new Relocator.Result { Path = f.Path, Status = MoveStatus.Failed, Detail = ex.Message });
                    }
                }
                OnUi(() => Moved(list, results, manual));
            }) { IsBackground = true, Name = "Moving files at risk" }.Start();
            OnChanged();
            return null;
        }

        private void Moved(List<AtRiskFile> list, List<Relocator.Result> results, bool manual)
        {
            Moving = false;
            // The results are in the order of the list.
            for (int i = 0; i < results.Count; i++)
            {
                list[i].Moved = results[i].Status;
                list[i].MoveDetail = results[i].Detail;
                if (results[i].Status == MoveStatus.Moved) list[i].MovedAt = DateTime.Now;
            }
            State.Save();
            int moved = results.Count(r => r.Status == MoveStatus.Moved), left = results.Count - moved;
            if (moved > 0 || manual)
            {
                string text = Protection.Plural(moved, "file was", "files were") + " moved off damaged areas to healthy parts of the drive"
                    + (left > 0 ? "; " + Protection.Plural(left, "was", "were") + " left as they are, and File protection says why" : "") + ".";
                // Moved without asking: the user asked to be told.
                if (manual) ActivityLog.Write(Level.Info, "Protection", "", "Files moved to healthy areas", text);
                else RaiseAlert(Level.Info, "Files moved to healthy areas", text);
            }
            OnChanged();
        }

        // ---- drives ----

        // The drives that hold protected folders and show trouble.
        public List<DriveSnapshot> TroubleOnFolders(SystemSnapshot snap)
        {
            return InTrouble(snap, Protection.DisksOf(Settings.ProtectedFolders)).ToList();
        }

        // The drive the copy is kept on, when it shows trouble; otherwise null.
        public DriveSnapshot BackupDriveAtRisk()
        {
            if (Settings.BackupFolder.Length == 0) return null;
            return InTrouble(Snapshot, Native.DisksOf(Settings.BackupFolder) ?? new HashSet<int>()).FirstOrDefault();
        }

        private static IEnumerable<DriveSnapshot> InTrouble(SystemSnapshot snap, HashSet<int> disks)
        {
            if (snap == null) return Enumerable.Empty<DriveSnapshot>();
            return snap.Drives.Where(d => d.Number.HasValue && disks.Contains(d.Number.Value) && Protection.TroubleOf(d) >= Level.Warning);
        }

        // ---- what to tell ----

        // How protected the files are, in one line, and the one thing to do about it.
        public ProtectionSummary Summary()
        {
            int pending = PendingAtRisk;
            string problem;
            DriveSnapshot risky;
            if (AtRiskJob != null)
                return Say(Level.Info, "Copying files at risk to safety", "Files on damaged areas of a drive are being copied to " + Settings.BackupFolder + ".", "Details", "view");
            if (pending > 0)
            {
                bool damaged = State.AtRisk.Any(f => !f.IsSafe && !f.Near && f.Kind != AreaKind.Slow);
                var s = Say(damaged ? Level.Critical : Level.Warning, Protection.Plural(pending, "file is", "files are") + " at risk",
                    "They sit on or next to damaged areas of a drive. Copy them to safety while they can still be read.", "Copy to safety", "copy-at-risk");
                s.Strong = damaged;
                return s;
            }
            if (!Configured)
            {
                // Unprotected files matter more once a drive shows trouble.
                bool trouble = Snapshot != null && Snapshot.Drives.Any(d => Protection.TroubleOf(d) >= Level.Warning);
                var s = Say(trouble ? Level.Warning : Level.Info, "Your files have no copy yet",
                    Settings.ProtectedFolders.Count == 0 ? "If a drive fails, what's only on it is lost. Choose the folders that matter, and another drive to keep a copy on."
                        : "Choose where the copy is kept: a drive other than the one your folders are on.", "Set up protection", "setup");
                s.Strong = trouble;
                return s;
            }
            if (Backup != null)
                return Say(Level.Info, "Copying your files", Backup.Trigger + ". Only new and changed files are copied.", "Details", "view");
            if ((problem = Protection.DestinationProblem(Settings.BackupFolder, Settings.ProtectedFolders)) != null)
                return Say(Level.Warning, "Your copy can't be updated", problem, "Choose another place", "where");
            if ((risky = BackupDriveAtRisk()) != null)
                return Say(Level.Warning, "The drive with your copy shows trouble", risky.ShortName + " holds your copy and may be failing. Keep the copy on another drive.", "Choose another drive", "where");
            if (State.LastComplete == DateTime.MinValue)
                return Say(Level.Warning, "No copy made yet", State.LastError.Length > 0 ? "The first copy didn't finish: " + State.LastError : "Your folders haven't been copied yet.", "Copy now", "copy");
            if (State.LastRun > State.LastComplete && State.LastError.Length > 0)
                return Say(Level.Warning, "The last copy didn't finish", State.LastError.TrimEnd('.') + ". The copy from " + When(State.LastComplete) + " is kept.", "Copy now", "copy");
            // Out of date: twice as old as the chosen interval.
            if (Settings.BackupEveryHours > 0 && DateTime.Now > State.LastComplete.AddHours(2 * Settings.BackupEveryHours))
                return Say(Level.Warning, "Your copy is out of date", "The last copy was made " + When(State.LastComplete) + ".", "Copy now", "copy");
            return Say(State.LastProblems > 0 ? Level.Warning : Level.Good, State.LastProblems > 0 ? "Some files aren't in your copy" : "Your files are protected",
                "Last copy " + When(State.LastComplete) + ": " + State.LastResult, "Details", "view");
        }

        private static ProtectionSummary Say(Level level, string title, string text, string action, string what)
        {
            return new ProtectionSummary { Level = level, Title = title, Text = text, Action = action, Do = what };
        }

        // A time in plain words: "today at 14:05", "yesterday at 9:30", "on 3 May".
        public static string When(DateTime t)
        {
            string time = t.ToString("H:mm", CultureInfo.InvariantCulture);
            double days = (t.Date - DateTime.Today).TotalDays;
            return days == 0 ? "today at " + time : days == -1 ? "yesterday at " + time : days == 1 ? "tomorrow at " + time
                : "on " + t.ToString(t.Year == DateTime.Today.Year ? "d MMMM" : "d MMMM yyyy", CultureInfo.InvariantCulture);
        }

        // Folder names as a list: "Documents, Desktop and Pictures".
        public static string Names(List<string> folders)
        {
            var names = folders.Select(f => Path.GetFileName(f.TrimEnd('\\'))).ToList();
            return names.Count < 2 ? string.Join("", names.ToArray())
                : string.Join(", ", names.Take(names.Count - 1).ToArray()) + " and " + names[names.Count - 1];
        }

        // The drive a folder is on: "Drive E", or the network share.
        public static string DriveName(string folder)
        {
            string root = Path.GetPathRoot(folder).TrimEnd('\\');
            return root.StartsWith(@"\\") ? "Network folder " + root : "Drive " + root.TrimEnd(':');
        }

        // Stops whatever runs, when the program closes. Copied files are kept.
        public void Stop()
        {
            stopping = true;
            timer.Stop();
            if (Backup != null) Backup.RequestStop();
            if (AtRiskJob != null) AtRiskJob.RequestStop();
        }

        private void RaiseAlert(Level level, string title, string message)
        {
            if (Alert != null) Alert(new AlertRecord { Time = DateTime.Now, Level = level, Drive = "", Title = title, Message = message });
        }

        private void OnChanged()
        {
            if (Changed != null) Changed();
        }

        // Back on the UI thread, unless the program is closing.
        private void OnUi(Action action)
        {
            if (!stopping) ui.BeginInvoke(action);
        }
    }
}
