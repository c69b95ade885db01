using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace StorageHealthMonitor
{
    /// <summary>A copy of the drive as it was at some point in the past.</summary>
    public class ShadowCopy
    {
        public string Device = "", Volume = "", Letter = "";
        public DateTime Created;

        /// <summary>Maps a path on the live drive to the same place in the copy.</summary>
        public string Map(string path)
        {
            // Drops the first three characters, the "X:\" root, and appends the rest to the shadow
            // device, so "C:\Users\a.txt" becomes Device + "\Users\a.txt". A path shorter than
            // three characters maps to the device root.
            return Device.TrimEnd('\\') + "\\" + path.Substring(Math.Min(path.Length, 3));
        }

        public override string ToString()
        {
            return Letter + ":  " +
                   Created.ToString("dddd d MMMM yyyy, HH:mm", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Shadow copies of the drives that have a letter, by drive and newest first.
        /// </summary>
        public static List<ShadowCopy> List()
        {
            // The volume a shadow copy belongs to is identified by its GUID, not a drive letter,
            // so the drive letters have to be looked up through the same GUIDs.
            var letters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var v in Wmi.Query("root\\cimv2", "SELECT DeviceID, DriveLetter FROM Win32_Volume"))
            {
                string letter = Wmi.Str(v, "DriveLetter");
                if (letter.Length > 0)
                    letters[Wmi.Str(v, "DeviceID")] = letter.Substring(0, 1);
            }

            var result = new List<ShadowCopy>();
            foreach (var s in Wmi.Query("root\\cimv2",
                "SELECT DeviceObject, VolumeName, InstallDate FROM Win32_ShadowCopy"))
            {
                string volume = Wmi.Str(s, "VolumeName");
                // Shadow copies of volumes without a drive letter are left out.
                if (!letters.TryGetValue(volume, out string letter))
                    continue;

                // MinValue is kept when InstallDate can't be converted, which sorts that copy last
                // for its drive.
                DateTime created = DateTime.MinValue;
                try { created = System.Management.ManagementDateTimeConverter.ToDateTime(Wmi.Str(s, "InstallDate")); }
                catch (Exception) { }

                result.Add(new ShadowCopy
                {
                    Device = Wmi.Str(s, "DeviceObject"),
                    Volume = volume,
                    Letter = letter,
                    Created = created
                });
            }
            // Grouped by drive letter, newest first within each drive.
            return result.OrderBy(x => x.Letter).ThenByDescending(x => x.Created).ToList();
        }
    }

    /// <summary>
    /// One recovery operation, running on its own thread while the screen refreshes. The thread
    /// reports through <see cref="Gate"/>; the screen reads with the same lock.
    /// </summary>
    public class RecoveryTask
    {
        public readonly object Gate = new object();
        public string Phase = "", Error = "", LogPath = "";
        public long Done, Total, Unreadable;
        public int Recovered, Damaged, Failed;
        public bool Finished;
        public volatile bool Stop;
        public List<ScanTarget> Partitions = new List<ScanTarget>();
        public List<FoundFile> Found = new List<FoundFile>();
        public List<string> Problems = new List<string>();
        public string Summary = "";

        Thread thread;
        IntPtr workerThread = IntPtr.Zero;
        readonly object threadGate = new object();

        /// <summary>Runs <paramref name="work"/> on a background thread and reports how it ended.</summary>
        public void Start(Action<RecoveryTask> work, string name)
        {
            thread = new Thread(delegate ()
            {
                // The handle is opened from inside the worker so it refers to this thread. It is
                // set under threadGate, so RequestStop sees either a usable handle or zero, never
                // one half set up.
                lock (threadGate)
                    workerThread = Native.OpenThread(Native.THREAD_TERMINATE, false, Native.GetCurrentThreadId());   // needed to cancel its reads
                try
                {
                    work(this);
                }
                catch (Exception ex)
                {
                    // 995 is the Win32 code for an aborted operation, which is what
                    // CancelSynchronousIo causes. It only counts as a stop when Stop was set;
                    // otherwise the same code is reported as an error.
                    if (Stop && (ex is OperationCanceledException ||
                        (ex is RescueReadException && ((RescueReadException)ex).Code == 995)))   // aborted by the user
                    {
                        lock (Gate)
                            if (Summary.Length == 0)
                                Summary = "Stopped.";
                        return;
                    }

                    AppLog.Write(name + " failed: " + ex);
                    lock (Gate)
                        Error = ex is UnauthorizedAccessException ||
                                (ex is RescueReadException && ((RescueReadException)ex).Code == Native.ERROR_ACCESS_DENIED)
                            ? "Windows refused access. Reading a drive directly needs full access " +
                              "(Allow full access)."
                            : ex.Message;
                }
                finally
                {
                    // The handle is closed and cleared under the same lock RequestStop uses, so a
                    // cancel can never be sent to a handle that has already been closed.
                    lock (threadGate)
                    {
                        if (workerThread != IntPtr.Zero)
                            Native.CloseHandle(workerThread);
                        workerThread = IntPtr.Zero;
                    }
                    // Finished is set last, after Error or Summary, so a screen that sees Finished
                    // also sees the final message.
                    lock (Gate) Finished = true;
                }
            })
            { IsBackground = true, Name = name };
            thread.Start();
        }

        /// <summary>
        /// Asks the scan to stop and breaks it out of a read that's waiting on the disk. A USB
        /// drive that has stopped answering can hold one in the driver for a long time.
        /// </summary>
        public void RequestStop()
        {
            // Stop is set before the read is cancelled. The aborted read then lands in the handler
            // with Stop already true and is treated as a stop, not a failure.
            Stop = true;
            lock (threadGate)
                if (workerThread != IntPtr.Zero)
                    Native.CancelSynchronousIo(workerThread);
        }

        public bool Running { get { return thread != null && thread.IsAlive; } }

        public void Progress(string phase, long done, long total)
        {
            lock (Gate)
            {
                Phase = phase;
                Done = done;
                Total = total;
            }
        }
    }

    /// <summary>What a scan keeps open until its files have been recovered.</summary>
    public class ScanSession : IDisposable
    {
        public ScanTarget Target;
        public SectorReader Reader, Root;
        /// <summary>The NTFS volume that was read, if the scan understood it.</summary>
        public NtfsVolume Ntfs;

        /// <summary>Closes the readers.</summary>
        public void Dispose()
        {
            if (Reader != null)  Reader.Dispose();
            if (Root != null)    Root.Dispose();
            // After a whole-disk quick scan, Root is the disk and Reader is a slice of it, so both
            // are disposed.
            Reader = Root = null;
        }
    }

    /// <summary>Finds, reads and writes out the files a recovery found.</summary>
    public static class Recovery
    {
        /// <summary>
        /// Reads the NTFS file table and lists the files it names, existing and deleted, along
        /// with the Recycle Bin of the drive.
        /// </summary>
        public static void QuickScan(RecoveryTask task, ScanSession session, bool thorough)
        {
            task.Progress("Opening " + session.Target.Title, 0, 0);
            session.Reader = session.Target.Open();
            session.Reader.Cancelled = delegate () { return task.Stop; };

            // A whole disk usually carries the note of where its partitions start, even in a table
            // nothing understands. Showing them lets the user pick the one to scan instead of
            // starting a slower search for it.
            if (session.Target.WholeDevice)
            {
                var listed = Partitions.FromTable(session.Reader, session.Target);
                lock (task.Gate)
                    task.Partitions.AddRange(listed);

                var direct = listed.Where(delegate (ScanTarget p)
                {
                    return p.FileSystem == "NTFS";
                }).ToList();
                int encrypted = listed.Count(delegate (ScanTarget p) { return p.FileSystem == "BitLocker"; });
                string whyNot = encrypted == 1
                    ? " One partition is encrypted with BitLocker: scan its drive letter instead " +
                      "(unlock it first if Windows asks)."
                    : encrypted > 0
                        ? " " + encrypted + " partitions are encrypted with BitLocker: scan their " +
                          "drive letters instead (unlock them first if Windows asks)."
                        : "";

                if (direct.Count == 0)
                    throw new InvalidDataException((listed.Count == 0
                        ? "No partition table was found. Search for lost partitions, or use Deep scan."
                        : "None of its partitions is an NTFS file system that can be read directly. " +
                          "Its partitions were added to the list; search for lost partitions, or " +
                          "use Deep scan.") + whyNot);
                // Only one readable NTFS partition and no BitLocker partition lets the scan go on
                // by itself; anything else is left for the user to choose.
                if (direct.Count > 1 || encrypted > 0)
                    throw new InvalidDataException("It has " + listed.Count + " partitions, which were " +
                        "added to the list: pick the one to scan." + whyNot);

                session.Root  = session.Reader;
                session.Target = direct[0];
                // From here on the partition is read through a slice starting at its offset, and
                // Root keeps the whole disk open beneath it.
                session.Reader = session.Root.Slice(direct[0].Offset, direct[0].Length);
            }

            var volume = NtfsVolume.Open(session.Reader);
            session.Ntfs = volume;
            volume.Scan(thorough, delegate () { return task.Stop; },
                        (phase, done, total) => task.Progress(phase, done, total));

            // Directories are skipped; only files are listed.
            task.Progress("Listing what was found", 0, 0);
            var files = new List<FoundFile>();

            foreach (var entry in volume.Entries.Values)
            {
                // In-use records below 24 are the volume's reserved metadata. Deleted entries in
                // that range are still listed.
                if (entry.IsDirectory || (entry.Record < 24 && entry.InUse))
                    continue;
                if (entry.Name.Length == 0)
                    continue;
                // Record 5 is the NTFS root folder, so this skips only the "$" files at the top
                // level.
                if (entry.Name.StartsWith("$") && entry.Parent == 5)
                    continue;                                    // metadata files in the root

                string folder = volume.FolderOf(entry);
                if (folder.StartsWith("$Extend") || folder.StartsWith("System Volume Information"))
                    continue;

                // Each Save delegate writes out the entry of its own iteration.
                var captive = entry;
                bool trapped = entry.Encrypted || entry.WindowsCompressed || entry.OnlineOnly;
                // A deleted file that was encrypted, compressed or online-only can't be copied.
                int chance = !entry.InUse && trapped ? 1 : volume.Chance(entry);

                files.Add(new FoundFile
                {
                    Name = entry.Name,
                    Folder = folder,
                    Size = entry.Size,
                    Modified = entry.Modified,
                    IsDeleted = !entry.InUse,
                    Kind = FoundFile.KindOf(entry.Name),
                    Chance = chance,
                    State = !entry.InUse && trapped ? "Deleted, can't be recovered"
                          : entry.InUse ? "Existing"
                          : chance == 3 ? "Deleted, good chance"
                          : chance == 2 ? "Deleted, partly overwritten"
                          : "Deleted, probably overwritten",
                    Save = delegate (Stream stream, Func<bool> cancelled)
                        { return volume.Write(captive, stream, cancelled); }
                });
            }

            // The Recycle Bin is read too when the drive being scanned has a letter.
            if (session.Target.Letter != 0)
            {
                try { files.AddRange(RecycleBin.List(session.Target.Letter)); }
                catch (Exception ex) { AppLog.Write("Could not read the Recycle Bin: " + ex.Message); }
            }

            lock (task.Gate)
            {
                task.Found = files;
                // Recycle Bin entries are the ones with a SavePath, so they are counted apart from
                // the deleted files found in the table. Existing is what remains.
                int deleted = files.Count(f => f.IsDeleted && f.SavePath == null);
                int bin     = files.Count(f => f.SavePath != null);
                task.Summary = string.Format(CultureInfo.CurrentCulture,
                    "{0:N0} files found: {1:N0} deleted, {2:N0} in the Recycle Bin, {3:N0} existing.",
                    files.Count, deleted, bin, files.Count - deleted - bin) +
                    (volume.UsedMirror ? " The main file table was damaged; its copy was used." : "") +
                    (volume.UnreadableRecords > 0
                        ? string.Format(CultureInfo.CurrentCulture,
                              " {0:N0} damaged file records were skipped.", volume.UnreadableRecords)
                        : "") +
                    (session.Reader.Unreadable > 0
                        ? " " + Fmt.Capacity(session.Reader.Unreadable) + " couldn't be read."
                        : "");
            }
        }

        /// <summary>
        /// Finds the files by their contents. <paramref name="freeSpaceOnly"/> leaves out the
        /// parts of an NTFS drive that are still in use, since they can't hold a deleted file.
        /// </summary>
        public static void DeepScan(RecoveryTask task, ScanSession session, bool freeSpaceOnly)
        {
            task.Progress("Opening " + session.Target.Title, 0, 0);
            session.Reader = session.Target.Open();
            session.Reader.Cancelled = delegate () { return task.Stop; };

            List<ByteRange> free = null;
            if (freeSpaceOnly)
            {
                // This only needs the file table and the volume bitmap, not the files themselves,
                // so it stays quick. A drive without that information is scanned in full.
                try
                {
                    var volume = NtfsVolume.Open(session.Reader);
                    volume.Scan(false, delegate () { return task.Stop; },
                                (phase, read, records) => task.Progress("Finding the free space", read, records));
                    // Without the bitmap, free stays null and the whole drive is carved below.
                    if (volume.HasBitmap)
                        free = volume.FreeSpace();
                }
                catch (InvalidDataException) { }
            }
            // A drive that isn't NTFS, or that has no bitmap, is carved from start to end.
            if (free == null)
                free = new List<ByteRange> { new ByteRange(0, session.Reader.Length) };

            var carver = new Carver(session.Reader);
            var found = new List<FoundFile>();
            // The list is published before carving starts, so the screen sees it grow. Every add
            // and every read of it goes through Gate.
            lock (task.Gate)
                task.Found = found;

            long total = free.Sum(r => r.Length);
            long baseDone = 0;

            foreach (var range in free)
            {
                if (task.Stop)
                    break;
                // The offset is copied per range so the progress figure accumulates. With ranges
                // of 100 and 50 bytes, the second reports 100 + done out of 150.
                long rangeStart = baseDone;

                carver.Scan(range.Offset, range.Length,
                    delegate () { return task.Stop; },
                    delegate (long done) { task.Progress("Reading every sector", rangeStart + done, total); },
                    delegate (FoundFile f)
                    {
                        lock (task.Gate) found.Add(f);
                    });

                baseDone += range.Length;
            }

            lock (task.Gate)
                task.Summary = string.Format(CultureInfo.CurrentCulture,
                    "{0:N0} files found by their contents", found.Count) +
                    (task.Stop ? " before you stopped the scan" : "") + "." +
                    (session.Reader.Unreadable > 0
                        ? " " + Fmt.Capacity(session.Reader.Unreadable) + " couldn't be read."
                        : "");
        }

        /// <summary>Searches a whole disk for partition boot sectors, the way recovery tools do.</summary>
        public static void FindPartitions(RecoveryTask task, ScanTarget target)
        {
            using (var reader = target.Open())
            {
                reader.Cancelled = delegate () { return task.Stop; };

                // A table that names where its partitions start gives the same answer straight away;
                // the byte-by-byte search only has to run to check there aren't more to find.
                var found = Partitions.FromTable(reader, target);

                var searched = Partitions.Search(reader, target,
                    delegate () { return task.Stop; },
                    (done, total) => task.Progress("Looking for partitions", done, total));
                foreach (var f in searched)
                    if (!found.Any(delegate (ScanTarget p) { return Math.Abs(p.Offset - f.Offset) < 4096; }))
                    {
                        f.Title = f.Title.Replace("Found at", "Lost partition at");
                        found.Add(f);
                    }

                lock (task.Gate)
                {
                    task.Partitions = found;
                    task.Summary = found.Count == 0
                        ? "No partitions were found."
                        : string.Format(CultureInfo.CurrentCulture,
                              "{0:N0} partition(s) found; they were added to the list of places to scan.",
                              found.Count);
                }
            }
        }

        /// <summary>Writes the selected files to a folder.</summary>
        public static void Recover(RecoveryTask task, List<FoundFile> files, string destination)
        {
            var log = new StringBuilder();
            log.AppendLine("Quarotix - recovered files");
            log.AppendLine(new string('=', 60));

            // Negative sizes count as zero, so the total and soFar never go backwards.
            long totalBytes = files.Sum(f => Math.Max(0, f.Size));
            long soFar = 0;

            foreach (var file in files)
            {
                if (task.Stop)
                    break;
                task.Progress("Recovering " + file.Name, soFar, totalBytes);

                string folder = Path.Combine(destination, Safe(file.Folder));
                // Name clashes are resolved before writing, so an earlier copy is never
                // overwritten.
                string target = Unique(Path.Combine(folder, Safe(file.Name)));

                try
                {
                    Directory.CreateDirectory(RescueJob.LongPath(folder));
                    long unreadable = 0;

                    if (file.SavePath != null)
                    {
                        // A file that is still whole on disk is copied as it is.
                        if (Directory.Exists(file.SavePath))
                            CopyFolder(file.SavePath, target);
                        else
                            File.Copy(RescueJob.LongPath(file.SavePath), RescueJob.LongPath(target));
                    }
                    else
                    {
                        // CreateNew fails rather than replace a file that appeared after Unique
                        // checked.
                        using (var stream = new FileStream(RescueJob.LongPath(target), FileMode.CreateNew,
                                                           FileAccess.Write, FileShare.None, 65536))
                        {
                            unreadable = file.Save(stream, delegate () { return task.Stop; });
                        }
                        // A copy cut short by a stop is deleted, so the folder keeps only finished
                        // files.
                        if (task.Stop)
                        {
                            TryDelete(target);
                            break;
                        }

                        // A quick scan keeps the dates the file table had; a carved file has none.
                        try { if (file.Modified.HasValue)
                                  File.SetLastWriteTime(RescueJob.LongPath(target), file.Modified.Value); }
                        catch (Exception) { }
                    }

                    lock (task.Gate)
                    {
                        if (unreadable > 0)
                        {
                            task.Damaged++;
                            task.Unreadable += unreadable;
                            task.Problems.Add(file.Folder + "\\" + file.Name + ": " +
                                Fmt.Capacity(unreadable) + " couldn't be read and is zeros in the copy");
                        }
                        else
                        {
                            task.Recovered++;
                        }
                    }

                    log.AppendLine((unreadable > 0 ? "DAMAGED  " : "OK       ") + target +
                        (file.IsDeleted && file.Chance == 1 ? "   (was probably overwritten: check that it opens)" : ""));
                }
                catch (Exception ex)
                {
                    // Removes whatever part of the copy was written before the failure.
                    TryDelete(target);
                    if (task.Stop)
                        break;
                    // The low 16 bits of the HRESULT hold the Win32 code. A full destination ends
                    // the whole run, since every later file would fail the same way.
                    if (ex is IOException && (Marshal.GetHRForException(ex) & 0xFFFF) == 112)   // ERROR_DISK_FULL
                        throw new IOException("The destination is full. Free up space or choose another drive.");
                    lock (task.Gate)
                    {
                        task.Failed++;
                        task.Problems.Add(file.Folder + "\\" + file.Name + ": " + ex.Message);
                    }
                    log.AppendLine("FAILED   " + Path.Combine(file.Folder, file.Name) + "  -  " + ex.Message);
                }

                // soFar advances for failed files too, so progress still reaches the total.
                soFar += Math.Max(0, file.Size);
            }

            log.AppendLine();
            log.AppendLine("Deleted files marked \"probably overwritten\" may be partly or wholly replaced by " +
                           "other data. Open them to check.");

            string logPath = Path.Combine(destination,
                "Recovery log " + DateTime.Now.ToString("yyyy-MM-dd HHmm", CultureInfo.InvariantCulture) + ".txt");
            try
            {
                // Written as UTF-8 with a byte order mark.
                File.WriteAllText(RescueJob.LongPath(logPath), log.ToString(), new UTF8Encoding(true));
                lock (task.Gate)
                    task.LogPath = logPath;
            }
            catch (Exception ex)
            {
                AppLog.Write("Could not write the recovery log: " + ex.Message);
            }

            lock (task.Gate)
                task.Summary = string.Format(CultureInfo.CurrentCulture,
                    "{0} {1:N0} recovered, {2:N0} with unreadable parts, {3:N0} failed.",
                    task.Stop ? "Stopped:" : "Finished:",
                    task.Recovered, task.Damaged, task.Failed);
        }

        static void CopyFolder(string source, string target)
        {
            Directory.CreateDirectory(RescueJob.LongPath(target));
            foreach (string f in Directory.GetFiles(RescueJob.LongPath(source)))
                File.Copy(f, RescueJob.LongPath(Path.Combine(target, Path.GetFileName(f))));
            foreach (string d in Directory.GetDirectories(RescueJob.LongPath(source)))
            {
                // Junctions and links are skipped, so the copy cannot loop or leave the source
                // tree.
                if ((File.GetAttributes(d) & FileAttributes.ReparsePoint) != 0)
                    continue;
                // GetDirectories returns names carrying the "\\?\" prefix because the source was
                // prefixed. It is stripped so the recursive call gets a plain path, like the
                // top-level call does.
                CopyFolder(d.StartsWith("\\\\?\\") ? d.Substring(4) : d, Path.Combine(target, Path.GetFileName(d)));
            }
        }

        static string Unique(string path)
        {
            if (!File.Exists(RescueJob.LongPath(path)) && !Directory.Exists(RescueJob.LongPath(path)))
                return path;
            string folder = Path.GetDirectoryName(path);
            string stem = Path.GetFileNameWithoutExtension(path), extension = Path.GetExtension(path);
            // Numbering starts at 2, so "a.txt" becomes "a (2).txt", then "a (3).txt". The loop
            // ends at the first name that is neither a file nor a folder.
            for (int i = 2; ; i++)
            {
                string candidate = Path.Combine(folder, stem + " (" + i + ")" + extension);
                if (!File.Exists(RescueJob.LongPath(candidate)) && !Directory.Exists(RescueJob.LongPath(candidate)))
                    return candidate;
            }
        }

        /// <summary>Turns a path reported by the drive into something safe to create on disk.</summary>
        public static string Safe(string path)
        {
            // Empty parts are dropped, so a leading or doubled separator cannot make the result
            // rooted, and Path.Combine keeps it under the destination.
            var cleaned = path.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(delegate (string part)
                {
                    // Control characters are legal in an NTFS name and can't be used in Windows.
                    var chosen = new StringBuilder();
                    foreach (char c in part)
                        chosen.Append(c < 32 || "<>:\"|?*".IndexOf(c) >= 0 ? '_' : c);
                    // Trailing dots and spaces are removed because Windows strips them from names
                    // on create.
                    string name = chosen.ToString().TrimEnd('.', ' ');
                    // An empty part, or "..", becomes "_", so a name can never climb out of the
                    // destination folder ("." is already empty by now). Each part is cut to 200
                    // characters.
                    return name.Length == 0 || name == ".." ? "_" : name.Length <= 200 ? name : name.Substring(0, 200);
                });
            return string.Join("\\", cleaned.ToArray());
        }

        static void TryDelete(string path)
        {
            try { File.Delete(RescueJob.LongPath(path)); } catch (Exception) { }
        }
    }
}
