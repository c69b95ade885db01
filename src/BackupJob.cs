/*
 * Runs one incremental backup of a list of folders onto a backup folder, either on its own
 * background thread or on the caller's. Run checks the destination, writes a readme and prunes old
 * versions. Scan then lists every file and keeps those whose copy differs in size or time, and
 * Copy hands each one to CopyOne, which writes a temporary file and swaps it into place. Progress
 * and problems go into Status under the Gate lock, where another thread can read them while the
 * job runs. RequestStop may be called from any thread, and the log and history are written however
 * the run ends.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace StorageHealthMonitor {
    /// <summary>
    /// An incremental copy of the protected folders onto a backup folder: anything
    /// added or changed since the last copy is copied, older files are never removed.
    ///
    /// Layout of the backup folder (long paths accepted):
    ///   Files\...                 the copy itself, same folders as on the computer:
    ///                             C:\Users\x\Documents -> Files\Users\x\Documents
    ///   Previous versions\<d>\... replaced copies, filed by the date they were replaced
    ///   Files at risk\<date>\...  files found on damaged areas of a drive
    ///   Backup log.txt           what the latest copy did and what failed
    ///   Backup history.txt       one line per copy
    /// </summary>
    public class BackupJob {
        // How long replaced copies stay.
        public const int KeepVersionsDays = 30;

        // FILE_ATTRIBUTE_RECALL_ON_OPEN | FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS
        const FileAttributes RecallAttributes = (FileAttributes)0x440000;

        /// <summary>
        /// Guards every read and write of Status, because the worker updates it while other threads
        /// read it for progress.
        /// </summary>
        public readonly object Gate = new object();
        public readonly BackupStatus Status = new BackupStatus();
        public readonly string Trigger;
        public readonly string Root;
        public readonly bool Urgent;
        readonly List<string> folders;
        /// <summary>
        /// Fixed when the job is created, so a run that crosses midnight files all its replaced and
        /// damaged copies under the day it started.
        /// </summary>
        readonly string today = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        /// <summary>
        /// Set by RequestStop from another thread and polled between folders, directories and
        /// files; it is volatile so the worker sees the change without taking a lock.
        /// </summary>
        volatile bool stop;
        /// <summary>
        /// The reader for the file being copied, or null between files; it is published so
        /// RequestStop can end a read that is under way.
        /// </summary>
        volatile RescueReader reader;
        Thread thread;
        /// <summary>
        /// A real handle to the worker thread, opened when Run starts and closed when it ends, both
        /// under threadGate, so RequestStop never cancels through a closed handle.
        /// </summary>
        IntPtr workerThread = IntPtr.Zero;
        readonly object threadGate = new object();

        public BackupJob(IEnumerable<string> folders, string root, string trigger, bool urgent) {
            this.folders = folders.ToList();
            Root = root;
            Trigger = trigger;
            Urgent = urgent;
        }

        string FilesRoot { get { return Path.Combine(Root, "Files"); } }

        public void Start() {
            thread = new Thread(Run) { IsBackground = true, Name = "File protection" };
            thread.Start();
        }

        /// <summary>
        /// Does the same work on the caller's thread and returns only when the run is over.
        /// </summary>
        public void RunNow() { Run(); }

        /// <summary>
        /// Stopping takes three steps: the flag ends the loops, the reader's flag ends the current
        /// file's read, and cancelling synchronous I/O frees a worker stuck in a call to a slow or
        /// failing drive.
        /// </summary>
        public void RequestStop() {
            stop = true;
            var r = reader;
            if (r != null) r.Stop = true;
            lock (threadGate) {
                if (workerThread != IntPtr.Zero) Native.CancelSynchronousIo(workerThread);
            }
        }

        class Entry {
            public string Source;
            public string Target;
            public long Size;
            public DateTime Time;
            public FileAttributes Attributes;
        }

        void Run() {
            // GetCurrentThread only returns a pseudo-handle that means "the calling thread", so a
            // real handle is opened for RequestStop to use from its own thread.
            lock (threadGate) workerThread = Native.OpenThread(Native.THREAD_TERMINATE, false, Native.GetCurrentThreadId());
            // Background mode is entered only for a non-urgent job, and finally leaves it only if
            // entering succeeded, on the same thread.
            bool demoted = !Urgent && Native.SetThreadPriority(Native.GetCurrentThread(), Native.ThreadBackgroundBegin);
            try {
                // A non-null message ends the run before anything is created and becomes
                // Status.Error through the catch below.
                var problem = Protection.DestinationProblem(Path.GetDirectoryName(Root), folders);
                if (problem != null) throw new IOException(problem);
                Directory.CreateDirectory(RescueJob.LongPath(FilesRoot));
                WriteAbout();
                PruneVersions();

                var plan = Scan();
                // Scanned is true only if the walk reached its end; after a stop the partial plan
                // is passed on, but Copy breaks out before its first file.
                lock (Gate) Status.Scanned = !stop;
                Copy(plan);
            } catch (OperationCanceledException) {
                // Stopped by asking.
            } catch (Exception ex) {
                // A failure caused by stopping is not reported as an error.
                if (!stop) {
                    AppLog.Write("File protection copy failed: " + ex);
                    lock (Gate) Status.Error = ex.Message;
                }
            } finally {
                if (demoted) Native.SetThreadPriority(Native.GetCurrentThread(), Native.ThreadBackgroundEnd);
                // The log is attempted on every path, including a failed destination check, so it
                // records why the run ended.
                WriteLog();
                lock (threadGate) {
                    if (workerThread != IntPtr.Zero) Native.CloseHandle(workerThread);
                    workerThread = IntPtr.Zero;
                }
                // Finished is set last, after WriteLog has set LogPath, so a thread that sees
                // Finished can read the final counts and the log location.
                lock (Gate) { Status.Finished = true; Status.Stopped = stop; Status.Phase = stop ? "Stopped" : "Finished"; }
            }
        }

        // Walk the folders without reading a file's contents (cheap: directory listings).
        // Reparse points are not followed, except cloud folders: OneDrive's own Documents
        // folder is a link, but it holds real, growing files that are at least as likely
        // to be the only copy as anything in a folder the computer owns.
        List<Entry> Scan() {
            lock (Gate) Status.Phase = "Looking for new and changed files";
            var plan = new List<Entry>();
            foreach (var top in folders) {
                if (stop) break;
                // One FolderStat per protected folder, counting the files and bytes found under it
                // whether or not they need copying.
                var stat = new FolderStat { Folder = top };
                if (!Directory.Exists(RescueJob.LongPath(top))) {
                    Problem(top, "Failed", "The folder isn't there: it was renamed or moved, or its drive isn't connected");
                    lock (Gate) { Status.Failed++; Status.Folders.Add(stat); }
                    continue;
                }
                // An explicit stack walks the tree depth first without recursion, so a deep folder
                // tree can't overflow the call stack.
                var stack = new Stack<string>();
                // A drive root given as C: or C:\ is pushed as C:\, because C: alone names the
                // current folder on that drive; other paths lose their trailing backslash.
                stack.Push(top.TrimEnd('\\').Length == 2 ? top.TrimEnd('\\') + "\\" : top.TrimEnd('\\'));
                while (stack.Count > 0 && !stop) {
                    string dir = stack.Pop();
                    lock (Gate) Status.Current = dir;
                    List<FileSystemInfo> listed;
                    try {
                        // The listing is taken in full with ToList, so a read error is raised
                        // here, where the directory can be reported, and not partway through the
                        // loop.
                        listed = new DirectoryInfo(RescueJob.LongPath(dir)).EnumerateFileSystemInfos().ToList();
                    } catch (Exception ex) {
                        Problem(dir, "Failed", "The folder couldn't be read" + (ex is UnauthorizedAccessException ? " (no access)" : ": " + ex.Message));
                        lock (Gate) Status.Failed++;
                        continue;
                    }
                    foreach (var e in listed) {
                        string path = Path.Combine(dir, e.Name);
                        var attr = e.Attributes;
                        // Only entries that carry both the hidden and the system mark are skipped;
                        // an entry with just one of them is copied.
                        if ((attr & (FileAttributes.Hidden | FileAttributes.System)) == (FileAttributes.Hidden | FileAttributes.System)) continue;
                        if ((attr & FileAttributes.Directory) != 0) {
                            if ((attr & FileAttributes.ReparsePoint) == 0 || RescueJob.IsCloudFolder(e)) stack.Push(path);
                            continue;
                        }
                        // Files whose data isn't on this computer are only counted, because
                        // reading them would bring them down from the cloud.
                        if ((attr & FileAttributes.Offline) != 0 || (attr & RecallAttributes) != 0) {
                            lock (Gate) Status.Online++;
                            continue;
                        }
                        // The skipped names include the .shm-partial suffix that CopyOne gives its
                        // temporary files, so an interrupted copy is never backed up itself.
                        if (e.Name.StartsWith("~$", StringComparison.Ordinal) || e.Name.StartsWith(".~shm-move-", StringComparison.Ordinal)
                            || e.Name.EndsWith(".shm-partial", StringComparison.OrdinalIgnoreCase)) continue;
                        long size; DateTime time;
                        // A file that disappears or can't be read between the listing and this
                        // point is left out silently, with no problem recorded.
                        try { size = ((FileInfo)e).Length; time = e.LastWriteTimeUtc; }
                        catch (Exception) { continue; }
                        stat.Files++;
                        stat.Bytes += size;
                        // Per the layout, C:\Users\x\a.txt maps to Files\Users\x\a.txt under Root.
                        string target = Path.Combine(FilesRoot, Protection.RelativePath(path));
                        lock (Gate) Status.Files++;
                        if (Unchanged(target, size, time)) { lock (Gate) Status.Unchanged++; continue; }
                        plan.Add(new Entry { Source = path, Target = target, Size = size, Time = time, Attributes = attr });
                        lock (Gate) Status.BytesToCopy += size;
                    }
                }
                lock (Gate) Status.Folders.Add(stat);
            }
            return plan;
        }

        // Unchanged means a copy with the same size and last-write time is already in place.
        static bool Unchanged(string target, long size, DateTime timeUtc) {
            try {
                var info = new FileInfo(RescueJob.LongPath(target));
                // The two-second allowance covers file systems that store write times in
                // two-second steps: a source at 10:00:01 and a copy at 10:00:00 are 1 second apart
                // and count as unchanged. Any error returns false, so the file is copied again.
                return info.Exists && info.Length == size && Math.Abs((info.LastWriteTimeUtc - timeUtc).TotalSeconds) <= 2;
            } catch (Exception) { return false; }
        }

        void Copy(List<Entry> items) {
            lock (Gate) Status.Phase = "Copying";
            foreach (var entry in items) {
                if (stop) break;
                lock (Gate) Status.Current = entry.Source;
                long copiedBefore;
                lock (Gate) copiedBefore = Status.BytesCopied;
                CopyOne(entry);
                // Once CopyOne returns, progress is set to the earlier total plus the file's full
                // size, whatever happened, so skipped and failed files still count and progress
                // ends at BytesToCopy.
                lock (Gate) Status.BytesCopied = copiedBefore + entry.Size;
            }
        }

        void CopyOne(Entry e) {
            // The new content goes to a temporary name beside the target, so the existing copy
            // stays whole until the read has finished.
            string partial = e.Target + ".shm-partial";
            // Records whether the temporary file was created, so the error paths delete only a
            // file that this call made.
            bool made = false;
            try {
                using (var source = BlockSource.OpenFile(RescueJob.LongPath(e.Source))) {
                    Directory.CreateDirectory(RescueJob.LongPath(Path.GetDirectoryName(e.Target)));
                    var r = new RescueReader { Effort = RescueEffort.Normal };
                    long baseDone;
                    lock (Gate) baseDone = Status.BytesCopied;
                    // Capping at the scanned size stops a file that grew since the scan from
                    // pushing progress past its share.
                    r.Advanced = p => { lock (Gate) Status.BytesCopied = baseDone + Math.Min(p, e.Size); };
                    reader = r;
                    // Checking stop after publishing the reader covers a RequestStop that ran
                    // before the reader existed and so couldn't flag it.
                    if (stop) r.Stop = true;
                    bool ok;
                    using (var dest = new FileStream(RescueJob.LongPath(partial), FileMode.Create, FileAccess.Write, FileShare.None, 65536)) {
                        made = true;
                        ok = r.Copy(source, dest);
                    }
                    reader = null;
                    // When the reader returns false, nothing is left behind and no count changes
                    // for this file.
                    if (!ok) { TryDelete(partial); return; }
                    // The times are set before the file takes the target's name, so the next scan
                    // finds the same size and time and skips it.
                    SetTimes(partial, e);

                    if (r.Unreadable > 0) {
                        // An existing copy stays usable: the damaged one is set next to it.
                        bool existed = File.Exists(RescueJob.LongPath(e.Target));
                        // For example, with report.docx already in the copy, a damaged read is
                        // saved beside it as "report (damaged copy <today>).docx"; with no earlier
                        // copy it becomes report.docx itself.
                        string destPath = existed ? DamagedName(e.Target) : e.Target;
                        Replace(partial, destPath, keepVersion: false);
                        Problem(e.Source, "Damaged", Fmt.Capacity(r.Unreadable) + " of it couldn't be read and is zeros in the copy"
                            + (existed ? "; the earlier copy is kept, and this one is next to it as \"" + Path.GetFileName(destPath) + "\"" : ""), r.Unreadable);
                        lock (Gate) Status.Damaged++;
                        return;
                    }
                    Replace(partial, e.Target, keepVersion: true);
                    lock (Gate) { Status.Copied++; Status.CopiedBytes += e.Size; }
                }
            } catch (OperationCanceledException) {
                reader = null;
                if (made) TryDelete(partial);
            } catch (RescueReadException re) {
                reader = null;
                if (made) TryDelete(partial);
                if (stop) return;
                // A lost drive ends the whole run through Run's handler, so files aren't failed
                // one after another.
                if (re.IsDeviceGone) throw new IOException("A drive stopped responding or was disconnected (" + re.Message.TrimEnd('.') + "). Files copied so far are kept.");
                // These codes are recorded as "In use" and counted in InUse, so the file is tried
                // again on the next run.
                if (re.Code == 32 || re.Code == 33) { Problem(e.Source, "In use", "Open in another program, so it couldn't be read now; it's copied next time"); lock (Gate) Status.InUse++; }
                else if (re.Code == 2 || re.Code == 3) { /* changed or gone since the scan */ }
                else { Problem(e.Source, "Failed", re.Code == Native.ERROR_ACCESS_DENIED ? "No access" : re.IsDamage ? "Its entry on the drive is damaged, so it can't be opened" : re.Message); lock (Gate) Status.Failed++; }
            } catch (IOException iex) {
                reader = null;
                if (made) TryDelete(partial);
                if (stop) return;
                // The low 16 bits of the HRESULT hold the Windows error code. The codes checked
                // next pick out a full or lost backup drive, which ends the run, from a failure of
                // this file alone.
                int c = Marshal.GetHRForException(iex) & 0xFFFF;
                if (c == 112 || c == 39) throw new IOException("The backup drive is full. Free up space on it, or choose a bigger one: files copied so far are kept.");
                if (c == 21 || c == 55 || c == 1167 || c == 3) throw new IOException("The backup drive was disconnected or stopped responding. Files copied so far are kept.");
                Problem(e.Source, "Failed", "Couldn't save the copy: " + iex.Message);
                lock (Gate) Status.Failed++;
            } catch (UnauthorizedAccessException uex) {
                reader = null;
                if (made) TryDelete(partial);
                Problem(e.Source, "Failed", "Couldn't save the copy: " + uex.Message);
                lock (Gate) Status.Failed++;
            }
        }

        // Make the new content the file in the copy, keeping what was there.
        void Replace(string temp, string target, bool keepVersion) {
            string tl = RescueJob.LongPath(target);
            // File.Move won't overwrite, so the old copy is moved or deleted first; its read-only
            // mark is cleared so that File.Delete can remove it.
            if (File.Exists(tl)) {
                ClearReadOnly(tl);
                string version = keepVersion ? VersionPath(target) : null;
                // Only the first replacement on a given day is kept. For example, if a file is
                // copied at noon and again at six, the copy from before noon becomes today's
                // version and the noon copy is deleted.
                if (version != null && !File.Exists(RescueJob.LongPath(version))) {
                    Directory.CreateDirectory(RescueJob.LongPath(Path.GetDirectoryName(version)));
                    File.Move(tl, RescueJob.LongPath(version));
                } else File.Delete(tl);
            }
            File.Move(RescueJob.LongPath(temp), tl);
        }

        // Where a replaced file goes, by date: Previous versions\2026-05-01\Users\x\... the
        // folder structure is carried over, so each day's folder reads like the original.
        string VersionPath(string target) {
            // A target outside Files gets null, and Replace then deletes the old copy instead of
            // keeping it; Root\Files\Users\x\a.txt maps to Root\Previous
            // versions\<today>\Users\x\a.txt.
            if (!target.StartsWith(FilesRoot + "\\", StringComparison.OrdinalIgnoreCase)) return null;
            return Path.Combine(Root, "Previous versions", today, target.Substring(FilesRoot.Length + 1));
        }

        string DamagedName(string target) {
            return Path.Combine(Path.GetDirectoryName(target),
                Path.GetFileNameWithoutExtension(target) + " (damaged copy " + today + ")" + Path.GetExtension(target));
        }

        // The copy looks like the original: same last-write time, and its ReadOnly,
        // Hidden and Archive marks.
        static void SetTimes(string path, Entry e) {
            try {
                var info = new FileInfo(RescueJob.LongPath(path));
                info.LastWriteTimeUtc = e.Time;
                // Only these three marks carry over. If setting the time fails, the error is
                // ignored and the next scan sees a different time, so it copies the file again.
                info.Attributes = e.Attributes
                    & (FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.Archive);
            } catch (Exception) { }
        }

        static void ClearReadOnly(string longPath) {
            try {
                var info = new FileInfo(longPath);
                if (info.Exists && (info.Attributes & FileAttributes.ReadOnly) != 0)
                    info.Attributes &= ~FileAttributes.ReadOnly;
            } catch (Exception) { }
        }

        /// <summary>
        /// Read-only is cleared first because File.Delete refuses read-only files; failures are
        /// swallowed because this runs on error paths.
        /// </summary>
        static void TryDelete(string path) { try { ClearReadOnly(RescueJob.LongPath(path)); File.Delete(RescueJob.LongPath(path)); } catch (Exception) { } }

        void PruneVersions() {
            string dir = Path.Combine(Root, "Previous versions");
            if (!Directory.Exists(RescueJob.LongPath(dir))) return;
            foreach (var day in Directory.GetDirectories(RescueJob.LongPath(dir))) {
                DateTime d;
                // A folder whose name isn't a yyyy-MM-dd date is never removed.
                if (!DateTime.TryParseExact(Path.GetFileName(day), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) continue;
                // With the 30-day limit, a folder exactly 30 days old stays and one 31 days old is
                // deleted with all its contents; a failed delete is logged and pruning goes on.
                if ((DateTime.Today - d).TotalDays <= KeepVersionsDays) continue;
                try { Directory.Delete(day, true); } catch (Exception ex) { AppLog.Write("Could not remove old versions in " + day + ": " + ex.Message); }
            }
        }

        void WriteAbout() {
            string path = Path.Combine(Root, "About this folder.txt");
            // Written only when it is missing, so any edits to it are kept; a failed write doesn't
            // stop the backup.
            if (File.Exists(path)) return;
            var sb = new StringBuilder();
            sb.AppendLine("Keepwell - file protection");
            sb.AppendLine(new string('=', 60));
            sb.AppendLine("This folder holds a copy of the folders protected on " + Environment.MachineName + ".");
            sb.AppendLine();
            sb.AppendLine("Files               The copy, in the same folders as on the computer: C\\Users\\... is C:\\Users\\...");
            sb.AppendLine("                    New and changed files are copied; files deleted on the computer stay here.");
            sb.AppendLine("Previous versions   Copies that a newer version replaced, by the day they were replaced; kept " + KeepVersionsDays + " days.");
            sb.AppendLine("Files at risk       Files found on damaged areas of a drive, copied to safety, by date and time.");
            sb.AppendLine("Backup log.txt      What the latest copy did, and any file it couldn't copy.");
            sb.AppendLine();
            sb.AppendLine("To get a file back, copy it from here to where you want it.");
            try { File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true)); } catch (Exception) { }
        }

        void WriteLog() {
            BackupStatus s;
            List<RescueProblem> problems;
            // The problem list is copied under the lock so the loops below work on a fixed list.
            lock (Gate) { s = Status; problems = Status.Problems.ToList(); }
            // If the backup folder is gone, for example because its drive was disconnected, no log
            // is written and LogPath stays unset.
            try { if (!Directory.Exists(RescueJob.LongPath(Root))) return; } catch (Exception) { return; }
            var sb = new StringBuilder();
            sb.AppendLine("Keepwell - file protection");
            sb.AppendLine(new string('=', 60));
            sb.AppendLine("Finished:   " + Fmt.Stamp(DateTime.Now) + (stop ? " (stopped before the end)" : ""));
            sb.AppendLine("Why:        " + Trigger);
            sb.AppendLine("Folders:    " + string.Join("; ", folders.ToArray()));
            sb.AppendLine("Copy in:    " + FilesRoot);
            sb.AppendLine(string.Format(CultureInfo.CurrentCulture, "Result:     {0:N0} files looked at; {1:N0} new or changed copied ({2}); {3:N0} already up to date.",
                s.Files, s.Copied, Fmt.Capacity(s.CopiedBytes), s.Unchanged));
            if (s.Online > 0) sb.AppendLine(string.Format(CultureInfo.CurrentCulture, "            {0:N0} online-only files skipped: they're in the cloud, not on this computer.", s.Online));
            if (s.Error.Length > 0) sb.AppendLine("Stopped by: " + s.Error);
            // Problems are listed in a fixed order, damaged first, each under its own heading; a
            // group with no entries is left out.
            foreach (var status in new[] { "Damaged", "Failed", "In use" }) {
                var group = problems.Where(p => p.Status == status).ToList();
                if (group.Count == 0) continue;
                sb.AppendLine();
                sb.AppendLine(status == "Damaged" ? "Copied, but parts couldn't be read (zeros in the copy):"
                    : status == "Failed" ? "Couldn't be copied:" : "Open in another program (copied next time):");
                foreach (var p in group) sb.AppendLine("  " + p.Path + "  -  " + p.Detail);
            }
            try {
                string log = Path.Combine(Root, "Backup log.txt");
                File.WriteAllText(log, sb.ToString(), new UTF8Encoding(true));
                // Backup log.txt is replaced on each run while the history gains one line; LogPath
                // is set only if both writes succeed.
                File.AppendAllText(Path.Combine(Root, "Backup history.txt"),
                    string.Format(CultureInfo.InvariantCulture, "{0}  {1}: {2} copied, {3} up to date, {4} damaged, {5} failed{6}\r\n",
                        Fmt.Stamp(DateTime.Now), Trigger, s.Copied, s.Unchanged, s.Damaged, s.Failed,
                        s.Error.Length > 0 ? " - " + s.Error : stop ? " - stopped" : ""), new UTF8Encoding(true));
                lock (Gate) Status.LogPath = log;
            } catch (Exception ex) { AppLog.Write("Could not write the backup log: " + ex.Message); }
        }

        /// <summary>
        /// The status string decides which log group an entry lands in; unreadable carries the
        /// count of zeroed bytes for damaged files.
        /// </summary>
        void Problem(string path, string status, string detail, long unreadable = 0) {
            lock (Gate) Status.Problems.Add(new RescueProblem { Path = path, Status = status, Detail = detail, Unreadable = unreadable });
        }
    }
}
