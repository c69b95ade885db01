using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace StorageHealthMonitor
{
    /// <summary>
    /// Moves a file, whole, to another part of the same drive.
    ///
    /// The data is copied first, through <see cref="RescueReader"/>, into a hidden
    /// file in the same folder. The copy is checked byte for byte against the
    /// original and only then put in the file's place. A file with any part that
    /// can't be read is not moved, since moving it would lose that part.
    ///
    /// Only plain, unlocked, unencrypted files in ordinary folders are moved;
    /// anything else is left exactly where it is.
    /// </summary>
    public static class Relocator
    {
        public class Result
        {
            public string Path = "";
            public string Status = "";   // moved, left, unreadable, failed
            public string Detail = "";   // says why, in the app's words
            /// <summary>Bytes that could not be read - and so could not be moved.</summary>
            public long Unreadable;
        }

        /// <summary>Starts the name of the temporary copy, so that, after a crash, an
        /// interrupted move can be recognised rather than mistaken for real data.</summary>
        public const string TempPrefix = ".~shm-move-";

        // FileInfo doesn't expose how many names a file has.
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileInformationByHandle(SafeFileHandle file, out ByHandleFileInformation info);

        [StructLayout(LayoutKind.Sequential)]
        private struct ByHandleFileInformation
        {
            public uint Attributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME Created;
            public System.Runtime.InteropServices.ComTypes.FILETIME Accessed;
            public System.Runtime.InteropServices.ComTypes.FILETIME Written;
            public uint VolumeSerial;
            public uint SizeHigh;
            public uint SizeLow;
            public uint Links;
            public uint IndexHigh;
            public uint IndexLow;
        }

        /// <summary>
        /// Top-level folders that belong to Windows or to programs; files under
        /// them are never moved.
        /// </summary>
        private static readonly string[] SystemFolders = {
            "Windows", "Program Files", "Program Files (x86)", "ProgramData",
            "$Recycle.Bin", "System Volume Information", "Recovery", "$WinREAgent" };

        /// <summary>Moves one file, and says plainly which files
        /// were left and why.</summary>
        public static Result Move(string path, int disk, int sectorSize,
                                  IList<BadArea> areas, Func<bool> cancelled)
        {
            var r = new Result { Path = path };
            string temp = null;
            try
            {
                // The path must start with a drive letter, a colon and a backslash, with at least
                // one more character; UNC paths and bare roots are refused here.
                if (path.Length < 4 || path[1] != ':' || path[2] != '\\')
                    return Left(r, "Only files on a drive letter can be moved");

                var info = new FileInfo(RescueJob.LongPath(path));
                if (!info.Exists)
                    return Left(r, "It's no longer there");

                // Windows, a program: not our business.
                string first = path.Substring(3).Split('\\')[0];
                if (SystemFolders.Contains(first, StringComparer.OrdinalIgnoreCase))
                    return Left(r, "It belongs to Windows or a program, so it's left where it is");

                FileAttributes attrs = info.Attributes;
                if ((attrs & FileAttributes.System) != 0)
                    return Left(r, "It's a Windows system file, so it's left where it is");
                if ((attrs & (FileAttributes.ReparsePoint | FileAttributes.Offline)) != 0
                    || (attrs & (FileAttributes)0x440000) != 0)  // FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS | RECALL_ON_OPEN (cloud stub)
                    return Left(r, "It's a link or an online-only file");
                if ((attrs & FileAttributes.Encrypted) != 0)
                    return Left(r, "It's encrypted, so it's left as it is");
                if ((attrs & FileAttributes.SparseFile) != 0)
                    return Left(r, "It's a sparse file, so it's left as it is");
                // Replacing one name would give it new data and cut it off from the other names,
                // which would keep the old data.
                if (Links(path) > 1)
                    return Left(r, "It has more than one name (a hard link), so it's left as it is");
                // With no damaged areas given, this check is skipped and the file is moved
                // regardless of where it lies.
                if (areas != null && !OnTrouble(path, disk, sectorSize, areas))
                    return Left(r, "It's no longer on a damaged area");

                long length = info.Length;
                DateTime written = info.LastWriteTimeUtc;
                string root = path.Substring(0, 3);
                // The drive needs room for a full second copy plus a 64 MiB margin: for a 1 GiB
                // file, at least 1.0625 GiB must be free.
                if (new DriveInfo(root).AvailableFreeSpace < length + (64L << 20))
                    return Left(r, "There isn't enough free space on the drive to move it");

                // Open for writing already elsewhere: leave it, and say so - it gets
                // its turn when it's closed.
                try
                {
                    // This probe only opens and closes. Because it does not allow writers, it
                    // fails while another program holds the file open for writing.
                    using (new FileStream(RescueJob.LongPath(path), FileMode.Open,
                                          FileAccess.Read, FileShare.Read | FileShare.Delete))
                    {}
                }
                catch (IOException)
                { return Left(r, "It's open in another program; it's moved later"); }

                // Same folder, so the final rename stays on the drive rather than
                // turning into a second copy across it.
                string dir = Path.GetDirectoryName(path);
                // The name is the prefix plus the first 8 hex digits of a new GUID, for example
                // ".~shm-move-1a2b3c4d.tmp". CreateNew below throws instead of overwriting if that
                // name already exists.
                temp = Path.Combine(dir, TempPrefix + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp");
                long unreadable;
                using (BlockSource src = BlockSource.OpenFile(RescueJob.LongPath(path)))
                {
                    // WriteThrough together with Flush(true) below makes sure the copy is on the
                    // disk before it is compared or swapped in.
                    using (var dst = new FileStream(RescueJob.LongPath(temp), FileMode.CreateNew,
                                                    FileAccess.Write, FileShare.None, 1 << 16, FileOptions.WriteThrough))
                    {
                        var copier = new RescueReader { Effort = RescueEffort.Thorough };
                        // A cancel request is checked before copying starts and after each block
                        // and retry; Copy returning false is then reported as "Stopped".
                        if (cancelled()) copier.Stop = true;
                        copier.Advanced = p => { if (cancelled()) copier.Stop = true; };
                        copier.Retrying = (done, total) => { if (cancelled()) copier.Stop = true; };
                        if (!copier.Copy(src, dst)) return Left(r, "Stopped");
                        unreadable = copier.Unreadable;
                        dst.Flush(true);
                    }
                }
                // The temp file is still named here, so the finally block removes it on this path
                // too.
                if (unreadable > 0)
                {
                    // Moving it would write zeros over what was there, and lose that
                    // part for good - so it's refused.
                    r.Status = "unreadable";
                    r.Unreadable = unreadable;
                    r.Detail = Fmt.Capacity(unreadable) + " of it can't be read, so it's left as it is: moving it would lose that part for good";
                    return r;
                }

                // Hidden until it's in place, so a crash leaves nothing visible.
                File.SetAttributes(RescueJob.LongPath(temp), FileAttributes.Hidden);
                // The size and write time taken before the copy are compared with fresh values, so
                // a change made during the copy is caught before the swap.
                info.Refresh();
                if (info.Length != length || info.LastWriteTimeUtc != written)
                    return Left(r, "It changed while being moved; it's moved later");

                // This reads both files from the drive again, so a copy that only looked right in
                // the cache fails here.
                if (!SameData(path, temp))
                {
                    r.Status = "failed";
                    r.Detail = "The new copy didn't match the original, so the file is left as it is";
                    return r;
                }
                // Reaching this point means the copy matches. It is still dropped if its own
                // extents overlap a damaged area, since swapping it in would gain nothing.
                if (areas != null && OnTrouble(temp, disk, sectorSize, areas))
                {
                    // The new copy landed on trouble too: not this pass's problem.
                    return Left(r, "The drive put the new copy on a damaged area too; it's tried again later");
                }
                // Checked once more after the compare, so a write made meanwhile is not undone by
                // the swap.
                info.Refresh();
                if (info.Length != length || info.LastWriteTimeUtc != written)
                    return Left(r, "It changed while being moved; it's moved later");

                // The time is set on the copy before the swap and set again afterwards, because
                // File.Replace and the attribute changes can each move it.
                File.SetLastWriteTimeUtc(RescueJob.LongPath(temp), written);
                // File.Replace fails on a read-only destination, so that flag is cleared first;
                // the full original attributes are restored afterwards, or when the swap fails.
                if ((attrs & FileAttributes.ReadOnly) != 0)
                    File.SetAttributes(RescueJob.LongPath(path), attrs & ~FileAttributes.ReadOnly);
                try { File.Replace(RescueJob.LongPath(temp), RescueJob.LongPath(path), null, false); }
                catch { if ((attrs & FileAttributes.ReadOnly) != 0) File.SetAttributes(RescueJob.LongPath(path), attrs); throw; }
                // Once Replace succeeds, the temp name no longer exists, so it must not be deleted
                // in finally.
                temp = null;
                File.SetLastWriteTimeUtc(RescueJob.LongPath(path), written);
                File.SetAttributes(RescueJob.LongPath(path), attrs);
                r.Status = "moved";
                r.Detail = "Moved to a healthy part of the drive, checked byte for byte";
                return r;
            }
            catch (RescueReadException x)
            {
                // Code 32 means a sharing violation and 33 a lock violation; both are treated as
                // busy, not failed, so the file is tried again later.
                if (x.Code == 32 || x.Code == 33)  // open in another program
                    return Left(r, "It's open in another program; it's moved later");
                r.Status = "failed";
                r.Detail = x.Code == Native.ERROR_ACCESS_DENIED ? "No permission to read it" : x.Message;
                return r;
            }
            catch (UnauthorizedAccessException)
            { return Left(r, "No permission to change it"); }
            catch (IOException x)  // e.g. 32: open in another program
            {
                // The low 16 bits of the HRESULT hold the Win32 error code, so 32 and 33 here mean
                // the same as in the handler above.
                int code = Marshal.GetHRForException(x) & 0xFFFF;
                if (code == 32 || code == 33)
                    return Left(r, "It's open in another program; it's moved later");
                r.Status = "failed";
                r.Detail = "Couldn't move it: " + x.Message;
                return r;
            }
            finally
            {
                // This runs on every early return or exception after the temp file is made, so no
                // hidden copy is left behind.
                if (temp != null) TryDelete(temp);
            }
        }

        private static Result Left(Result r, string why)
        {
            r.Status = "left";
            r.Detail = why;
            return r;
        }

        private static void TryDelete(string path)
        {
            try
            {
                string full = RescueJob.LongPath(path);
                if (!File.Exists(full)) return;
                // Hidden or read-only attributes on the temp file are cleared so that the delete
                // is not refused.
                File.SetAttributes(full, FileAttributes.Normal);
                File.Delete(full);
            }
            catch (Exception x) { AppLog.Write("Could not remove " + path + ": " + x.Message); }
        }

        /// <summary>Reads both back and compares them; <c>false</c> the moment
        /// they differ or a read comes up short.</summary>
        private static bool SameData(string a, string b)
        {
            using (BlockSource x = BlockSource.OpenFile(RescueJob.LongPath(a)))
            using (BlockSource y = BlockSource.OpenFile(RescueJob.LongPath(b)))
            {
                if (x.Length != y.Length) return false;
                var ba = new byte[1 << 20];
                var bb = new byte[1 << 20];
                for (long o = 0; o < x.Length; )
                {
                    int got = x.Read(o, ba, ba.Length);
                    int other = y.Read(o, bb, bb.Length);
                    // A zero or negative read, or a mismatch in counts, ends the compare as
                    // unequal, which also keeps the loop from spinning without moving forward.
                    if (got != other || got <= 0)
                        return false;
                    for (int i = 0; i < got; i++)
                        if (ba[i] != bb[i])
                            return false;
                    o += got;
                }
                return true;
            }
        }

        /// <summary>
        /// Checks whether a file lies on one of the given damaged ranges of its
        /// disk; <c>false</c> when that can't be told, so nothing is moved or
        /// claimed on a guess.
        /// </summary>
        public static bool OnTrouble(string path, int disk, int sectorSize, IList<BadArea> areas)
        {
            if (path.Length < 3 || path[1] != ':' || areas == null || areas.Count == 0)
                return false;
            var extents = Native.GetVolumeDiskExtents(path[0]);
            // Only a volume lying on a single extent of the given disk can be mapped to disk
            // offsets; spanned volumes or other disks give false.
            if (extents.Count != 1 || extents[0][0] != disk)
                return false;
            if (!Native.GetDiskFreeSpace(path.Substring(0, 3), out uint spc, out uint bps, out _, out _))
                return false;
            // This is the cluster size in bytes; for example, 8 sectors per cluster times 512
            // bytes gives 4096.
            long clusterSize = (long)spc * bps;
            long partition = extents[0][1];

            List<long[]> fileExtents;
            using (SafeFileHandle h = Native.OpenAttributes(RescueJob.LongPath(path)))
            {
                if (h.IsInvalid) return false;
                fileExtents = Native.GetExtents(h);
            }
            foreach (long[] e in fileExtents)
            {
                // A negative start cluster marks a run with no disk location, which is skipped.
                if (e[1] < 0) continue;
                // The disk byte offset is the partition start plus the cluster number times the
                // cluster size.
                long lo = partition + e[1] * clusterSize;
                long hi = lo + e[2] * clusterSize;
                foreach (BadArea b in areas)
                {
                    long blo = b.Lba * sectorSize;
                    // A BadArea with 0 sectors still counts as one sector. The two half-open
                    // ranges overlap when each one starts before the other ends.
                    long bhi = (b.Lba + Math.Max(1, b.Sectors)) * sectorSize;
                    if (blo < hi && bhi > lo)
                        return true;
                }
            }
            return false;
        }

        /// <summary>How many names the file has; more than one means the data
        /// is shared with another name, so the file isn't moved.</summary>
        private static int Links(string path)
        {
            // A handle opened for attributes only, which works even on a file
            // that can't be opened for reading.
            using (SafeFileHandle h = Native.OpenAttributes(RescueJob.LongPath(path)))
            {
                if (h.IsInvalid || !GetFileInformationByHandle(h, out ByHandleFileInformation info))
                    return 1;   // unknown: treated as single-named rather than skipped
                return (int)info.Links;
            }
        }
    }
}
