/*
 * Copies data off a drive that may be failing, in one of two modes chosen by whether a disk number
 * is set. File mode gathers the chosen files and folders into a list and copies each one through a
 * RescueReader into the destination, while image mode copies the whole disk into one .img or .vhd
 * file. Run, on a background thread, checks that the destination lies on another disk, runs the
 * chosen mode, puts any error in Status.Error and marks the status finished. Status is shared with
 * other threads, and every change to it here is made under Gate. Stop and skip requests set flags
 * and cancel the worker's blocking reads through a thread handle guarded by threadGate, while a
 * state file or a map file in the destination lets a later run carry on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace StorageHealthMonitor
{
    /// <summary>
    /// Copies files off a drive, or the whole drive as one image, reading damaged areas again so good data is not lost to them.
    /// </summary>
    public class RescueJob
    {
        /// <summary>
        /// Lock taken by every reader and writer of Status, both the worker thread and callers
        /// outside this class.
        /// </summary>
        public readonly object Gate = new object();
        /// <summary>
        /// Progress and results read by other threads; read its fields only while holding Gate.
        /// </summary>
        public readonly RescueStatus Status = new RescueStatus();

        private readonly RescueOptions options;
        /// <summary>
        /// Set by RequestStop and read by the worker between files and folders; volatile so the
        /// worker sees the change without taking a lock.
        /// </summary>
        private volatile bool stop;
        /// <summary>
        /// Set by SkipCurrentFile and cleared when each CopyFile starts, so a skip only affects the
        /// file being copied at that moment.
        /// </summary>
        private volatile bool skipFile;
        /// <summary>
        /// The reader of the copy in progress, or null between copies; Interrupt sets its Stop flag
        /// and Waiting reads its time spent waiting.
        /// </summary>
        private volatile RescueReader reader;
        private Thread thread;
        /// <summary>
        /// Handle to the worker thread, opened at the start of Run and closed at its end, and zero
        /// outside that span; guarded by threadGate so Interrupt never cancels through a closed
        /// handle.
        /// </summary>
        private IntPtr workerThread = IntPtr.Zero;
        private readonly object threadGate = new object();

        // The access right CancelSynchronousIo needs on the thread handle.
        private const uint ThreadTerminate = 1;
        /// <summary>
        /// Attribute bits for files whose data is fetched when they are opened or read; Walk counts
        /// such files as skipped instead of listing them.
        /// </summary>
        private const FileAttributes RecallOnOpen = (FileAttributes)0x40000;
        private const FileAttributes RecallOnDataAccess = (FileAttributes)0x400000;

        /// <summary>
        /// The options are only stored here; nothing is checked until Run executes on the worker
        /// thread.
        /// </summary>
        public RescueJob(RescueOptions options)
        {
            this.options = options;
        }

        /// <summary>
        /// False before Start because thread is still null, and false again once Run has returned.
        /// </summary>
        public bool Running { get { return thread != null && thread.IsAlive; } }

        /// <summary>How long the rescue has spent quietly waiting for the drive to answer, across all the reads so far.</summary>
        public TimeSpan Waiting
        {
            get
            {
                // The field is copied to a local first because the worker may set it to null
                // between the check and the read.
                RescueReader current = reader;
                return current != null ? current.Waiting : TimeSpan.Zero;
            }
        }

        public void Start()
        {
            // A background thread does not keep the process alive, so closing the program ends an
            // unfinished rescue.
            thread = new Thread(Run) { IsBackground = true, Name = "Rescue" };
            thread.Start();
        }

        public void RequestStop()
        {
            // The flag is checked between steps, and Interrupt cuts short a read already under
            // way, so the stop takes effect even in the middle of a long read.
            stop = true;
            Interrupt();
        }

        public void SkipCurrentFile()
        {
            // Affects only the current file: CopyFile clears the flag when the next file starts.
            skipFile = true;
            Interrupt();
        }

        // Reads may be parked inside Windows, waiting for a drive that is slow or has stopped
        // answering: CancelSynchronousIo makes those reads give up at once.
        private void Interrupt()
        {
            // Same local copy as in Waiting, so a reader the worker sets to null meanwhile cannot
            // cause a null dereference.
            RescueReader current = reader;
            if (current != null) current.Stop = true;
            // Held while cancelling so that Run cannot close the handle between the check and the
            // call.
            lock (threadGate)
                if (workerThread != IntPtr.Zero) Native.CancelSynchronousIo(workerThread);
        }

        // Writing the copies onto the source drive would both overwrite the very files being rescued
        // and confuse the reader.
        private void CheckDestination()
        {
            // A null result for the destination skips the whole check; a null result for a source
            // path counts as no disks for that path.
            HashSet<int> destination = Native.DisksOf(options.Destination);
            if (destination == null) return;

            HashSet<int> source = new HashSet<int>();
            // The source disks come from the disk number in image mode, from the snapshot's letter
            // when a snapshot is set, or otherwise from every chosen source path.
            if (options.DiskNumber.HasValue)
            {
                source.Add(options.DiskNumber.Value);
            }
            else if (options.SnapshotLetter.Length > 0)
            {
                source.UnionWith(Native.DisksOf(options.SnapshotLetter + ":\\") ?? new HashSet<int>());
            }
            else
            {
                foreach (string path in options.Sources)
                    source.UnionWith(Native.DisksOf(path) ?? new HashSet<int>());
            }
            // Any shared disk number fails the job before anything is read or written; Run turns
            // the exception into Status.Error.
            if (destination.Overlaps(source))
                throw new IOException("The destination folder is on the drive being rescued. Choose a folder on another drive: writing to that drive could overwrite the data you want to save.");
        }

        private void Run()
        {
            // The handle must be opened on the worker itself, since GetCurrentThreadId names the
            // calling thread; CancelSynchronousIo on it then reaches the reads this thread blocks
            // in.
            lock (threadGate)
                workerThread = Native.OpenThread(ThreadTerminate, false, Native.GetCurrentThreadId());
            try
            {
                // The destination check runs before either mode creates any folder or file.
                CheckDestination();
                if (options.DiskNumber.HasValue)
                    RunImage();
                else
                    RunFiles();
            }
            catch (Exception ex)
            {
                // Any failure ends the job here, including the IOExceptions raised for a lost
                // drive or a full destination; only its message reaches Status.Error.
                AppLog.Write("Rescue failed: " + ex);
                lock (Gate) Status.Error = ex.Message;
            }
            finally
            {
                // Closed and cleared under the same lock Interrupt uses, so a late stop request
                // sees zero rather than a closed handle.
                lock (threadGate)
                {
                    if (workerThread != IntPtr.Zero) Native.CloseHandle(workerThread);
                    workerThread = IntPtr.Zero;
                }
                lock (Gate)
                {
                    Status.Finished = true;
                    // Stopped records whether a stop was requested, even if the work had already
                    // ended by then.
                    Status.Stopped = stop;
                    Status.Phase = stop ? "Stopped" : "Finished";
                }
            }
        }

        /// <summary>
        /// One planned copy: the source path, the path of its copy, and the size measured during
        /// the walk, which feeds the totals and the resume check.
        /// </summary>
        private class Item
        {
            public string Source;
            public string Target;
            public long Size;
        }

        /// <summary>
        /// Builds the full list before copying anything, so the totals are known up front; a stop
        /// during the walk makes the copy loop end before its first file, and the log is still
        /// written.
        /// </summary>
        private void RunFiles()
        {
            lock (Gate)
            {
                Status.Phase = "Finding files";
                Status.Target = options.Destination;
            }
            List<Item> items = new List<Item>();
            // Keyed without regard to case, as Windows paths are, so a file reached through two
            // overlapping sources is copied once.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Nested sources are removed first: with C:\Data and C:\Data\Photos chosen, only
            // C:\Data is walked.
            foreach (string source in PruneNested(options.Sources))
            {
                if (stop) break;
                if (File.Exists(source))
                {
                    AddFile(items, seen, new FileInfo(source));
                }
                else if (Directory.Exists(source))
                {
                    Walk(items, seen, source);
                }
                else
                {
                    // Recorded as a Failed problem, but not added to Status.Failed.
                    Problem(source, "Failed", "Not found");
                }
            }
            // Putting small files first gets many files saved whole early, before large ones that
            // can take long to read on a failing drive.
            if (options.SmallFilesFirst)
                items = items.OrderBy(i => i.Size).ToList();

            lock (Gate)
            {
                Status.FilesTotal = items.Count;
                // The totals use sizes from the walk; a file whose length could not be read counts
                // as zero bytes.
                Status.BytesTotal = items.Sum(i => i.Size);
                Status.Phase = "Copying";
            }
            // The state file sits in the destination, so a rerun into the same folder finds the
            // list of whole copies from earlier runs.
            string statePath = Path.Combine(options.Destination, "Rescue state.csv");
            HashSet<string> done = LoadState(statePath);
            try
            {
                // Opened for appending, so earlier entries stay and the list grows across runs;
                // the encoding writes no byte order mark, so the file holds nothing but paths.
                using (StreamWriter state = new StreamWriter(LongPath(statePath), true, new UTF8Encoding(false)))
                {
                    foreach (Item item in items)
                    {
                        if (stop) break;
                        lock (Gate) Status.Current = item.Source;
                        // A file is passed over only if it is listed as whole and its copy still
                        // has the expected size; a copy deleted since, or a source whose size
                        // changed, is copied again.
                        if (done.Contains(item.Target) && FileLength(item.Target) == item.Size)
                        {
                            lock (Gate)
                            {
                                Status.AlreadyCopied++;
                                Status.FilesDone++;
                                Status.BytesDone += item.Size;
                            }
                            continue;
                        }
                        // CopyFile returns OK, Damaged, Skipped, Failed or Stopped; every outcome
                        // except Stopped counts the file as handled.
                        string outcome = CopyFile(item);
                        // A stopped copy was deleted, so it is not counted as done.
                        if (outcome == "Stopped") break;
                        lock (Gate)
                        {
                            Status.FilesDone++;
                            Status.BytesDone += item.Size;
                        }
                        if (outcome == "OK")
                        {
                            // Only copies that came out whole are remembered: damaged or failed ones copy again on the next run.
                            state.WriteLine(item.Target);
                            // Flushed after each file, so the list keeps every whole copy even if
                            // the job ends abruptly.
                            state.Flush();
                        }
                    }
                }
            }
            finally
            {
                // The log is written even when the loop ends by an exception such as the drive
                // disappearing.
                WriteLog();
            }
        }

        /// <summary>
        /// Copies one file through a fresh RescueReader and sorts the result into an outcome
        /// string. A vanished drive or a full destination is thrown on as an IOException and ends
        /// the whole job, while other errors record a problem and let the next file go ahead. In
        /// the skip, stop and read-failure paths, a target that was already created is deleted, so
        /// no partial file is left behind as a result.
        /// </summary>
        private string CopyFile(Item item)
        {
            // Cleared per file, so a skip pressed during an earlier file does not carry over; a
            // skip pressed after this line but before the reader exists is caught a few lines
            // below.
            skipFile = false;
            bool wrote = false;
            try
            {
                using (BlockSource source = BlockSource.OpenFile(LongPath(item.Source)))
                {
                    // The target's folder tree is created on demand, because the target path
                    // mirrors the source's folders.
                    Directory.CreateDirectory(LongPath(Path.GetDirectoryName(item.Target)));
                    // A read-only copy left by an earlier run would otherwise stop the file being rewritten.
                    ClearReadOnly(item.Target);
                    RescueReader r = new RescueReader { Effort = options.Effort };
                    long baseDone;
                    // BytesDone as it stood before this file; the reader's progress within the
                    // file is added to it.
                    lock (Gate) baseDone = Status.BytesDone;
                    // For example, with 10,000,000 bytes done before this file and 4,096 bytes of
                    // it copied, BytesDone shows 10,004,096.
                    r.Advanced = p =>
                    {
                        lock (Gate) Status.BytesDone = baseDone + p;
                    };
                    // Published so that Interrupt can reach and stop this reader.
                    reader = r;
                    if (stop || skipFile) r.Stop = true;   // Skip pressed while this file was being opened
                    bool complete;
                    // FileMode.Create truncates any earlier copy, and FileShare.Read lets other
                    // programs read the copy while it is being written.
                    using (FileStream target = new FileStream(LongPath(item.Target), FileMode.Create, FileAccess.Write, FileShare.Read, 64 * 1024))
                    {
                        wrote = true;
                        // False means the reader was stopped before the end, by a stop or by a
                        // skip.
                        complete = r.Copy(source, target);
                    }
                    reader = null;
                    // Resets progress to the total before this file; RunFiles then adds the file's
                    // full size, whatever was actually read.
                    lock (Gate) Status.BytesDone = baseDone;
                    if (!complete)
                    {
                        TryDelete(item.Target);
                        // A skip counts only when no stop was also asked for; with both set the
                        // file reports Stopped and RunFiles ends the loop.
                        if (skipFile && !stop)
                        {
                            Problem(item.Source, "Skipped", "Skipped by you while it was being read");
                            lock (Gate) Status.Skipped++;
                            return "Skipped";
                        }
                        return "Stopped";
                    }
                    // Times and attributes are copied only onto complete copies; ReadOnly may be
                    // set here, which ClearReadOnly undoes before a later rewrite.
                    CopyTimes(item);
                    long bad = r.Unreadable;
                    if (bad > 0)
                    {
                        // Lists up to five bad ranges with inclusive ends: a range at offset 4,096
                        // whose end is 8,192 shows as bytes 4,096-8,191.
                        string list = string.Join(", ", r.Bad.Take(5).Select(b => "bytes " + b.Offset.ToString("N0", CultureInfo.CurrentCulture) + "-" + (b.End - 1).ToString("N0", CultureInfo.CurrentCulture)).ToArray());
                        if (r.Bad.Count > 5) list += " and " + (r.Bad.Count - 5) + " more";
                        Problem(item.Source, "Damaged", Fmt.Capacity(bad) + " could not be read and was filled with zeros (" + list + ")", bad);
                        lock (Gate) { Status.Damaged++; Status.Unreadable += bad; }
                        return "Damaged";
                    }
                    lock (Gate) Status.Ok++;
                    return "OK";
                }
            }
            catch (OperationCanceledException)
            {
                // Raised by a cancelled read; a stop takes precedence over a skip.
                reader = null;
                if (wrote) TryDelete(item.Target);
                if (stop) return "Stopped";
                Problem(item.Source, "Skipped", "Skipped by you");
                lock (Gate) Status.Skipped++;
                return "Skipped";
            }
            catch (RescueReadException ex)
            {
                reader = null;
                if (wrote) TryDelete(item.Target);
                // A lost device is rethrown as an IOException that ends RunFiles, and the state
                // file keeps the whole copies made so far.
                if (ex.IsDeviceGone)
                    throw new IOException("The drive stopped responding or was disconnected (" + ex.Message.TrimEnd('.') + "). Reconnect it and start again: files already copied are kept.");
                if (stop) return "Stopped";
                if (skipFile)
                {
                    Problem(item.Source, "Skipped", "Skipped by you");
                    lock (Gate) Status.Skipped++;
                    return "Skipped";
                }
                // Known system error numbers are turned into a plain reason; any other code falls
                // back to the damage text or the raw message.
                string reason = ex.Code == Native.ERROR_ACCESS_DENIED ? "No access (try running as administrator)"
                              : ex.Code == 32 || ex.Code == 33 ? "In use by Windows or another program"
                              : ex.Code == 2 || ex.Code == 3 ? "No longer exists"
                              : ex.IsDamage ? "The file's entry on the drive is damaged, so it can't be opened"
                              : ex.Message;
                Problem(item.Source, "Failed", reason);
                lock (Gate) Status.Failed++;
                return "Failed";
            }
            catch (IOException ex)
            {
                reader = null;
                // The low 16 bits of the HRESULT hold the system error code compared below.
                int code = Marshal.GetHRForException(ex) & 0xFFFF;
                if (wrote) TryDelete(item.Target);
                if (stop) return "Stopped";
                if (skipFile)
                {
                    Problem(item.Source, "Skipped", "Skipped by you");
                    lock (Gate) Status.Skipped++;
                    return "Skipped";
                }
                // These two codes are treated as a full destination, which ends the job instead of
                // failing each remaining file in turn.
                if (code == 112 || code == 39)
                    throw new IOException("The destination is full. Free up space or choose another drive, then start again: files already copied are kept.");
                Problem(item.Source, "Failed", "Could not save the copy: " + ex.Message);
                lock (Gate) Status.Failed++;
                return "Failed";
            }
            catch (UnauthorizedAccessException ex)
            {
                reader = null;
                Problem(item.Source, "Failed", "Could not save the copy: " + ex.Message);
                lock (Gate) Status.Failed++;
                return "Failed";
            }
        }

        /// <summary>
        /// Folder names left out only at the top of a volume, and only when SkipSystemFolders is
        /// on.
        /// </summary>
        private static readonly string[] SystemFolders = { "Windows", "Program Files", "Program Files (x86)", "ProgramData", "$Recycle.Bin", "System Volume Information", "Recovery", "$WinREAgent", "Windows.old", "$SysReset", "$Windows.~BT", "$Windows.~WS", "PerfLogs", "OneDriveTemp" };
        /// <summary>
        /// File names left out only at the top of a volume, under the same option.
        /// </summary>
        private static readonly string[] SystemFiles = { "pagefile.sys", "hiberfil.sys", "swapfile.sys", "DumpStack.log.tmp", "DumpStack.log" };

        /// <summary>
        /// Walks the tree depth first with an explicit stack rather than recursion, so deep folder
        /// trees cannot overflow the call stack, and checks stop before each folder. A folder that
        /// cannot be listed is recorded as a problem, and the walk carries on with the others.
        /// </summary>
        private void Walk(List<Item> items, HashSet<string> seen, string root)
        {
            Stack<string> stack = new Stack<string>();
            stack.Push(root);
            // With a snapshot, root is a volume top only if it equals the snapshot root; otherwise
            // root must be its own path root, so D:\ counts and D:\Data does not.
            bool atVolumeRoot = options.SnapshotRoot.Length > 0
                ? root.TrimEnd('\\').Equals(options.SnapshotRoot.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
                : Path.GetPathRoot(root).Equals(root.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
            while (stack.Count > 0 && !stop)
            {
                string directory = stack.Pop();
                lock (Gate) Status.Current = directory;
                try
                {
                    // LongPath lets folders past the classic path length be listed, while full is
                    // built from the plain directory path so that items keep plain paths.
                    foreach (FileSystemInfo info in new DirectoryInfo(LongPath(directory)).EnumerateFileSystemInfos())
                    {
                        string full = Path.Combine(directory, info.Name);
                        FileAttributes attributes = info.Attributes;
                        if ((attributes & FileAttributes.Directory) != 0)
                        {
                            // Link and junction folders would copy the same data again under another name, or loop; cloud-storage folders hold real files and are walked.
                            if ((attributes & FileAttributes.ReparsePoint) == 0 || IsCloudFolder(info))
                            {
                                // Listed system folders are skipped only in the root's own listing
                                // and only when the root is a volume top; Temp is skipped at any
                                // depth under AppData\Local.
                                if (options.SkipSystemFolders && ShouldSkip(directory, info.Name, atVolumeRoot && directory.Equals(root, StringComparison.OrdinalIgnoreCase))) continue;
                                stack.Push(full);
                            }
                        }
                        else if (options.SkipSystemFolders && directory.Equals(root, StringComparison.OrdinalIgnoreCase) && atVolumeRoot && SystemFiles.Contains(info.Name, StringComparer.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        else if ((attributes & (FileAttributes.Offline | RecallOnOpen | RecallOnDataAccess)) != 0)
                        {
                            // Cloud-only files: opening them would download each one, so skip them.
                            lock (Gate) Status.Skipped++;
                        }
                        else
                        {
                            // For an entry that is not a directory, info is a FileInfo.
                            AddFile(items, seen, info as FileInfo, full);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Catches errors for this folder only; entries already added from it stay in
                    // the list.
                    Problem(directory, "Failed", "Folder could not be read" + (ex is UnauthorizedAccessException ? " (no access)" : ": " + ex.Message));
                    lock (Gate) Status.Failed++;
                }
            }
        }

        private bool ShouldSkip(string parent, string name, bool atVolumeRoot)
        {
            // && binds tighter than ||, so the Temp rule applies whether or not the parent is at
            // the volume top.
            return atVolumeRoot && SystemFolders.Contains(name, StringComparer.OrdinalIgnoreCase)
                || name.Equals("Temp", StringComparison.OrdinalIgnoreCase) && parent.EndsWith("\\AppData\\Local", StringComparison.OrdinalIgnoreCase);
        }

        internal static bool IsCloudFolder(FileSystemInfo info)
        {
            uint tag = Native.GetReparseTag(LongPath(info.FullName));
            // The mask clears bits 12 to 15 of the tag, so tags that differ only in those bits
            // still match.
            return (tag & 0xFFFF0FFF) == 0x9000001A;
        }

        private void AddFile(List<Item> items, HashSet<string> seen, FileInfo info, string fullPath = null)
        {
            // Walk passes the path it built from the listing; for a source file given directly,
            // the FileInfo's full name is used.
            string source = fullPath ?? info.FullName;
            // Requests made with the \\?\ prefix return paths in \\?\C:\... form: normalise them to plain paths.
            if (source.StartsWith("\\\\?\\") && source.Length > 6 && source[5] == ':') source = source.Substring(4);
            // A duplicate path is dropped before its size is read.
            if (!seen.Add(source)) return;
            long size = 0;
            // A length that cannot be read counts as zero rather than dropping the file from the
            // list.
            try { size = info.Length; } catch (Exception) { }
            items.Add(new Item { Source = source, Target = TargetFor(source), Size = size });
        }

        private string TargetFor(string source)
        {
            // Files under the snapshot root go into a folder named by the snapshot letter: with
            // root R and letter C, R\Users\a.txt maps to Destination\C\Users\a.txt; other sources
            // use Protection.RelativePath.
            if (options.SnapshotRoot.Length > 0 && source.StartsWith(options.SnapshotRoot.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
                return Path.Combine(options.Destination, options.SnapshotLetter, source.Substring(options.SnapshotRoot.TrimEnd('\\').Length + 1));
            return Path.Combine(options.Destination, Protection.RelativePath(source));
        }

        private static IEnumerable<string> PruneNested(List<string> sources)
        {
            // Trailing backslashes are dropped, but a drive root keeps one: C: and C:\ both become
            // C:\, and D:\Data\ becomes D:\Data.
            List<string> normalised = sources.Select(s => { string t = s.TrimEnd('\\'); return t + (s.EndsWith(":\\") || s.EndsWith(":") ? "\\" : ""); }).ToList();
            // A source is dropped when a different source is a folder above it; the added
            // backslash keeps D:\Data from swallowing D:\DataX, and identical entries are both
            // kept, with the seen set removing their duplicate files.
            return normalised.Where(s => !normalised.Any(o => !o.Equals(s, StringComparison.OrdinalIgnoreCase) && s.StartsWith(o.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)));
        }

        private HashSet<string> LoadState(string path)
        {
            // Returns the targets listed as whole copies, or an empty set when the file is missing
            // or unreadable, so a bad state file only causes files to be copied again.
            HashSet<string> done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Creating the destination here also lets RunFiles open the state file for
                // appending straight afterwards.
                Directory.CreateDirectory(LongPath(options.Destination));
                if (File.Exists(LongPath(path)))
                {
                    foreach (string line in File.ReadAllLines(LongPath(path)))
                        if (line.Length > 0) done.Add(line);
                }
            }
            catch (Exception ex)
            {
                AppLog.Write("Could not read rescue state: " + ex.Message);
            }
            return done;
        }

        private void CopyTimes(Item item)
        {
            try
            {
                FileInfo source = new FileInfo(LongPath(item.Source));
                FileInfo target = new FileInfo(LongPath(item.Target));
                target.CreationTimeUtc = source.CreationTimeUtc;
                target.LastWriteTimeUtc = source.LastWriteTimeUtc;
                // Only ReadOnly, Hidden and Archive carry over; any failure is ignored, because
                // the data itself is already copied.
                target.Attributes = source.Attributes & (FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.Archive);
            }
            catch (Exception) { }
        }

        private static long FileLength(string path)
        {
            try
            {
                FileInfo info = new FileInfo(LongPath(path));
                // -1 marks a missing or unreadable file; no measured size equals it, so the resume
                // check fails and the file is copied again.
                return info.Exists ? info.Length : -1;
            }
            catch (Exception) { return -1; }
        }

        private static void TryDelete(string path)
        {
            try
            {
                // ReadOnly is cleared first because File.Delete fails on read-only files; any
                // failure is ignored.
                ClearReadOnly(path);
                File.Delete(LongPath(path));
            }
            catch (Exception) { }
        }

        private static void ClearReadOnly(string path)
        {
            try
            {
                FileInfo info = new FileInfo(LongPath(path));
                if (info.Exists && (info.Attributes & FileAttributes.ReadOnly) != 0)
                    info.Attributes &= ~FileAttributes.ReadOnly;
            }
            catch (Exception) { }
        }

        private void Problem(string path, string status, string detail, long unreadable = 0)
        {
            // Problems are kept in the order found; WriteLog groups them by status.
            lock (Gate) Status.Problems.Add(new RescueProblem { Path = path, Status = status, Detail = detail, Unreadable = unreadable });
        }

        // Written next to the copies, so it can be opened without setting anything up, next to the files it describes.
        private void WriteLog()
        {
            string folder = options.Destination;
            // The name carries the date and the minute, so runs in different minutes each keep
            // their own log.
            string path = Path.Combine(folder, "Rescue log " + DateTime.Now.ToString("yyyy-MM-dd HHmm", CultureInfo.InvariantCulture) + ".txt");
            StringBuilder text = new StringBuilder();
            RescueStatus s;
            List<RescueProblem> problems;
            // Only the problem list is copied under the lock, so it can be walked outside it; s
            // refers to the same Status object rather than a copy.
            lock (Gate) { s = Status; problems = Status.Problems.ToList(); }
            text.AppendLine("Keepwell - rescue log");
            text.AppendLine(new string('=', 60));
            text.AppendLine("Finished:     " + Fmt.Stamp(DateTime.Now) + (stop ? " (stopped before the end)" : ""));
            text.AppendLine("Copied from:  " + string.Join("; ", options.Sources.ToArray()));
            text.AppendLine("Copied to:    " + options.Destination);
            text.AppendLine("Effort:       " + options.Effort);
            // Files copied by an earlier run count as whole: 3 OK plus 7 already copied out of 12
            // reads "10 of 12 files copied in full".
            text.AppendLine(string.Format(CultureInfo.CurrentCulture, "Result:       {0:N0} of {1:N0} files copied in full, {2:N0} copied with damaged parts, {3:N0} could not be copied, {4:N0} skipped{5}.", s.Ok + s.AlreadyCopied, s.FilesTotal, s.Damaged, s.Failed, s.Skipped, s.AlreadyCopied > 0 ? " (" + s.AlreadyCopied.ToString("N0", CultureInfo.CurrentCulture) + (s.AlreadyCopied == 1 ? " was" : " were") + " already copied by an earlier run)" : ""));
            if (s.Unreadable > 0) text.AppendLine("Unreadable:   " + Fmt.Capacity(s.Unreadable) + " in total, filled with zeros in the copies");
            // Groups appear in this fixed order, and empty groups are left out.
            foreach (string group in new[] { "Damaged", "Failed", "Skipped" })
            {
                List<RescueProblem> list = problems.Where(p => p.Status == group).ToList();
                if (list.Count == 0) continue;
                text.AppendLine();
                text.AppendLine(group == "Damaged" ? "Copied, but parts could not be read (those parts are zeros in the copy):" : group == "Failed" ? "Could not be copied:" : "Skipped:");
                foreach (RescueProblem p in list) text.AppendLine("  " + p.Path + "  -  " + p.Detail);
            }
            text.AppendLine();
            text.AppendLine("Running the rescue again into the same folder skips files that were copied in full and retries the rest.");
            try
            {
                // Written with a UTF-8 byte order mark; a failure is only logged and does not
                // change the rescue's outcome.
                File.WriteAllText(LongPath(path), text.ToString(), new UTF8Encoding(true));
                lock (Gate) Status.LogPath = path;
            }
            catch (Exception ex)
            {
                AppLog.Write("Could not write rescue log: " + ex.Message);
            }
        }

        /// <summary>Makes a path usable beyond the old 260 character limit.</summary>
        public static string LongPath(string path)
        {
            // Paths already carrying the prefix are returned unchanged.
            if (path.StartsWith(@"\\?\")) return path;
            // \\server\share\a becomes \\?\UNC\server\share\a.
            if (path.StartsWith(@"\\")) return @"\\?\UNC\" + path.Substring(2);
            // C:\a becomes \\?\C:\a.
            if (path.Length >= 3 && path[1] == ':' && path[2] == '\\') return @"\\?\" + path;
            // Relative or odd paths are made full first, since the prefix turns off the usual path
            // normalisation.
            return @"\\?\" + Path.GetFullPath(path);
        }

        // ---- source disk images ----

        /// <summary>Copies a whole drive as one image file: the way to move data off a drive that is about to stop working.</summary>
        private void RunImage()
        {
            // Image mode writes a single file, so the file counts are 0 or 1 and the map file
            // stands in for the log.
            int disk = options.DiskNumber.Value;
            lock (Gate) Status.Phase = "Opening the drive";
            using (BlockSource source = BlockSource.OpenDisk(disk))
            {
                // 2040 GB is the most a VHD can describe.
                bool vhd = source.SectorSize == 512 && source.Length <= 2190433320960L;
                // When VHD is ruled out, the image is a plain .img with no footer.
                string fileName = "Disk " + disk + " image " + DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + (vhd ? ".vhd" : ".img");
                // An unfinished image of the same disk number and size is resumed; only when none
                // is found is a new name made, with the time added if today's name is taken by a
                // file or its map.
                string path = ExistingImage(disk, source.Length, vhd);
                if (path == null)
                {
                    path = Path.Combine(options.Destination, fileName);
                    if (File.Exists(LongPath(path)) || File.Exists(LongPath(path + ".map"))) path = Path.Combine(options.Destination, "Disk " + disk + " image " + DateTime.Now.ToString("yyyy-MM-dd HHmmss", CultureInfo.InvariantCulture) + (vhd ? ".vhd" : ".img"));
                }
                string mapPath = path + ".map";
                RescueReader r = new RescueReader { Effort = options.Effort };
                // When the map matches this drive, the earlier position and ranges are loaded into
                // the reader; for a new image nothing loads and the reader keeps its initial
                // state.
                LoadMap(mapPath, source.Length, options.DiskKey, r);
                // Set only while the output stream is open, so the progress callbacks flush it
                // before saving the map and skip the flush otherwise.
                FileStream imageStream = null;
                lock (Gate)
                {
                    Status.Target = path;
                    Status.BytesTotal = source.Length;
                    Status.BytesDone = r.Position;
                    Status.FilesTotal = 1;
                    Status.Current = options.DiskName;
                    Status.Phase = r.Position > 0 ? "Continuing the image" : "Reading the drive";
                }
                Directory.CreateDirectory(LongPath(options.Destination));
                // The map is saved from the callbacks at most once every 15 seconds, which limits
                // writes while bounding the progress an abrupt end can lose.
                DateTime lastSave = DateTime.UtcNow;
                r.Advanced = p =>
                {
                    lock (Gate) { Status.BytesDone = p; Status.Unreadable = r.Unreadable; }
                    if ((DateTime.UtcNow - lastSave).TotalSeconds >= 15)
                    {
                        SaveMap(mapPath, source.Length, options.DiskKey, r, imageStream);
                        lastSave = DateTime.UtcNow;
                    }
                };
                // Called during the pass over damaged areas; done and total are byte counts shown
                // in Phase.
                r.Retrying = (done, total) =>
                {
                    lock (Gate) { Status.Phase = "Retrying damaged areas: " + Fmt.Capacity(done) + " of " + Fmt.Capacity(total); Status.Unreadable = r.Unreadable; }
                    if ((DateTime.UtcNow - lastSave).TotalSeconds >= 15)
                    {
                        SaveMap(mapPath, source.Length, options.DiskKey, r, imageStream);
                        lastSave = DateTime.UtcNow;
                    }
                };
                reader = r;
                bool whole;
                try
                {
                    // OpenOrCreate keeps an existing image's bytes, so a resumed copy keeps what
                    // earlier runs wrote.
                    using (FileStream output = new FileStream(LongPath(path), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read, 64 * 1024))
                    {
                        imageStream = output;
                        try
                        {
                            whole = r.Copy(source, output);
                        }
                        finally
                        {
                            // The footer and map are written in finally, so even a stopped or
                            // failed copy leaves a VHD footer and an up-to-date map to continue
                            // from.
                            if (vhd) WriteVhdFooter(output, source.Length);
                            reader = null;
                            SaveMap(mapPath, source.Length, options.DiskKey, r, output);
                            imageStream = null;
                        }
                    }
                }
                catch (RescueReadException ex)
                {
                    if (ex.IsDeviceGone)
                        throw new IOException("The drive stopped responding or was disconnected. Reconnect it and start again: the image continues where it stopped.");
                    // A read error or cancellation that does not come from a stop goes on to Run;
                    // after a stop the image simply counts as not whole.
                    if (!stop) throw;
                    whole = false;
                }
                catch (OperationCanceledException)
                {
                    if (!stop) throw;
                    whole = false;
                }
                finally { reader = null; }
                lock (Gate)
                {
                    Status.Unreadable = r.Unreadable;
                    Status.FilesDone = whole ? 1 : 0;
                    // A whole image with no unreadable bytes counts as OK, a whole one with some
                    // as Damaged, and an unfinished one as neither.
                    if (whole && r.Unreadable == 0) Status.Ok = 1; else if (whole) Status.Damaged = 1;
                    // LogPath points at the map, because image mode writes no text log.
                    Status.LogPath = mapPath;
                    if (r.Unreadable > 0) Status.Problems.Add(new RescueProblem { Path = path, Status = whole ? "Damaged" : "Not finished", Detail = Fmt.Capacity(r.Unreadable) + " of the drive could not be read" + (whole ? "" : " yet") + "; those parts are zeros in the image", Unreadable = r.Unreadable });
                }
            }
        }

        /// <summary>An image of this drive that an earlier run left unfinished, so it can carry on rather than start over.</summary>
        private string ExistingImage(int disk, long length, bool vhd)
        {
            try
            {
                // Looks for maps named for this disk number and image type; the image file is the
                // map's path without ".map".
                foreach (string candidate in Directory.GetFiles(options.Destination, "Disk " + disk + " image *" + (vhd ? ".vhd" : ".img") + ".map"))
                {
                    string file = candidate.Substring(0, candidate.Length - 4);
                    if (!File.Exists(file)) continue;
                    RescueReader loaded = new RescueReader();
                    // A map only matches when its length equals this drive's and its drive key
                    // does not differ.
                    if (!LoadMap(candidate, length, options.DiskKey, loaded)) continue;
                    // Returned only when work remains, meaning the position is short of the end or
                    // pending ranges are left; if no unfinished image is found, a new one is
                    // started.
                    if (loaded.Position < length || loaded.Pending.Count > 0) return file;
                }
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Writes a comment line, then length=, an optional drive=, position=, and one pending= or
        /// bad= line per range as offset,length, all in invariant digits so LoadMap parses them
        /// under any culture; the ranges are copied with ToList before being enumerated.
        /// </summary>
        private static void SaveMap(string path, long length, string drive, RescueReader r, FileStream image)
        {
            StringBuilder text = new StringBuilder();
            text.AppendLine("# Keepwell drive image map");
            text.AppendLine("length=" + length.ToString(CultureInfo.InvariantCulture));
            if (drive.Length > 0) text.AppendLine("drive=" + drive);
            text.AppendLine("position=" + r.Position.ToString(CultureInfo.InvariantCulture));
            foreach (ByteRange b in r.Pending.ToList()) text.AppendLine("pending=" + b.Offset.ToString(CultureInfo.InvariantCulture) + "," + b.Length.ToString(CultureInfo.InvariantCulture));
            foreach (ByteRange b in r.Bad.ToList()) text.AppendLine("bad=" + b.Offset.ToString(CultureInfo.InvariantCulture) + "," + b.Length.ToString(CultureInfo.InvariantCulture));
            try
            {
                // The image is flushed first, so the map never records more than what is on the disk.
                if (image != null) image.Flush(true);
                // A failure is logged, and the next timed save tries again.
                SafeFile.WriteText(LongPath(path), text.ToString(), false);
            }
            catch (Exception ex)
            {
                AppLog.Write("Could not save image map: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns false and leaves the reader untouched when the file is missing or unreadable,
        /// the length or drive key differs, or any number or range is invalid; the reader is filled
        /// only after every line has passed.
        /// </summary>
        private static bool LoadMap(string path, long length, string drive, RescueReader r)
        {
            string[] lines;
            try
            {
                if (!File.Exists(LongPath(path))) return false;
                lines = File.ReadAllLines(LongPath(path));
            }
            catch (Exception) { return false; }
            // The length must match exactly: a map for a 500,107,862,016-byte disk holds
            // length=500107862016 and is rejected for any other size.
            if (!lines.Contains("length=" + length.ToString(CultureInfo.InvariantCulture))) return false;
            string owner = lines.Where(l => l.StartsWith("drive=")).Select(l => l.Substring(6)).FirstOrDefault();
            // A map without drive=, or a run without a key, skips this check.
            if (owner != null && drive.Length > 0 && !owner.Equals(drive, StringComparison.OrdinalIgnoreCase)) return false;
            long position = 0;
            List<ByteRange> pending = new List<ByteRange>();
            List<ByteRange> bad = new List<ByteRange>();
            foreach (string line in lines)
            {
                int equal = line.IndexOf('=');
                if (equal < 0) continue;
                string key = line.Substring(0, equal), value = line.Substring(equal + 1);
                if (key == "position")
                {
                    // Position must lie from 0 to length; it equals length once the first pass
                    // over the drive has finished.
                    if (!long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out position) || position < 0 || position > length) return false;
                }
                else if (key == "pending" || key == "bad")
                {
                    string[] parts = value.Split(',');
                    // A value without exactly one comma is skipped, whereas a number that fails to
                    // parse rejects the whole map.
                    if (parts.Length != 2) continue;
                    long off, len;
                    if (!long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out off) || !long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out len)) return false;
                    // off > length - len is the overflow-free form of off + len > length: with
                    // length 1,000, the range 900,100 passes and 900,101 fails.
                    if (off < 0 || len <= 0 || off > length - len) return false;
                    (key == "pending" ? pending : bad).Add(new ByteRange(off, len));
                }
            }
            r.Position = position;
            r.Pending.AddRange(pending);
            r.Bad.AddRange(bad);
            return true;
        }

        /// <summary>Writes the VHD footer that turns the raw image into a fixed size virtual disk.</summary>
        public static void WriteVhdFooter(Stream target, long size)
        {
            // Starts as 512 zero bytes, so every field not set below, including the checksum at
            // offset 64, is zero.
            byte[] footer = new byte[512];
            Encoding.ASCII.GetBytes("conectix").CopyTo(footer, 0);
            Be(footer, 8, 2, 4);                                      // features: reserved
            Be(footer, 12, 0x00010000, 4);                            // version 1.0
            Be(footer, 16, -1, 8);                                    // data offset: fixed disks have none
            // Creation time in whole seconds from the epoch given in code, stored in four bytes.
            Be(footer, 24, (long)(DateTime.UtcNow - new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds, 4);
            Encoding.ASCII.GetBytes("shm ").CopyTo(footer, 28);
            Be(footer, 32, 0x00010000, 4);
            Encoding.ASCII.GetBytes("Wi2k").CopyTo(footer, 36);        // creator OS: Windows
            Be(footer, 40, size, 8);                                  // original size
            Be(footer, 48, size, 8);                                  // current size
            // Disk geometry derived from the sector count as the VHD format describes it.
            long total = Math.Min(size / 512, 267382800L);
            long heads, cylinders;
            long sectors;
            // 66,059,280 is 65,535 × 16 × 63; at or above it the 255-sector, 16-head geometry is
            // used directly.
            if (total >= 66059280) { sectors = 255; heads = 16; cylinders = total / sectors; }
            else
            {
                // Here cylinders holds cylinders times heads. For a 1 GiB disk of 2,097,152
                // sectors: 17 sectors gives 123,361 and 121 heads, which is over 16; 31 sectors
                // gives 67,650, still at least 16 × 1,024; 63 sectors gives 33,288.
                sectors = 17; cylinders = total / sectors;
                heads = Math.Max(4, (cylinders + 1023) / 1024);
                if (cylinders >= heads * 1024 || heads > 16) { sectors = 31; heads = 16; cylinders = total / sectors; }
                if (cylinders >= heads * 1024) { sectors = 63; heads = 16; cylinders = total / sectors; }
            }
            // Divides out the heads before storing: for the 1 GiB example, 33,288 / 16 gives 2,080
            // cylinders.
            Be(footer, 56, cylinders / heads, 2);
            footer[58] = (byte)heads;
            footer[59] = (byte)sectors;
            Be(footer, 60, 2, 4);
            Guid.NewGuid().ToByteArray().CopyTo(footer, 68);
            uint check = 0;
            // The checksum is the ones' complement of the sum of all footer bytes, taken while its
            // own field is still zero.
            foreach (byte b in footer) check += b;
            Be(footer, 64, (long)~check, 4);
            // The footer goes straight after the disk data, and SetLength makes the file exactly
            // size + 512 bytes long.
            target.Position = size;
            target.Write(footer, 0, footer.Length);
            target.SetLength(size + 512);
        }

        private static void Be(byte[] buffer, int offset, long value, int bytes)
        {
            // Writes the low bytes of value big-endian: Be(buf, 8, 2, 4) stores 00 00 00 02, and
            // -1 fills every byte with FF because the shift keeps the sign.
            for (int i = bytes - 1; i >= 0; i--)
            {
                buffer[offset + i] = (byte)(value & 0xFF);
                value >>= 8;
            }
        }
    }
}
