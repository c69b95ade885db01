using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using Microsoft.Win32.SafeHandles;

namespace StorageHealthMonitor {
    // Maps reported bad areas onto the files stored on the physical disk, so the
    // drive's warning can be turned into a list of the files it touches.
    public static class BadAreaFinder {
        public class Result {
            // Areas that could not be matched to a file, or that belong to space
            // the file system does not use for files at all.
            public readonly List<string> NotInFiles = new List<string>();
            public readonly List<AffectedFile> Files = new List<AffectedFile>();
            public int Checked;
        }

        // One reported area with its footprint converted to file-system clusters.
        // The footprint is worked out once, not for every file the area is checked
        // against.
        class Target {
            public BadArea Area;
            public long Start, End;
            // The footprint grown by the margin, for reporting a file that stores
            // data from just beyond a bad area.
            public long NearStart, NearEnd;
        }

        // A group of targets whose near footprints overlap: a file is looked up
        // once for all of them.
        class Span {
            public long Start, End;
            public readonly List<Target> Targets = new List<Target>();
        }

        // The files stored on the disk's partitions. `areas` are sector ranges on
        // the disk. The scan walks each affected volume and reads each file's
        // extents, so it costs one metadata pass over the volume.
        public static Result FindFiles(int disk, int sectorSize, IList<BadArea> areas,
                Func<bool> cancelled, Action<string> progress) {
            // A margin of zero reports only files that store data inside an area.
            return FindFiles(disk, sectorSize, areas, 0, cancelled, progress);
        }

        // `margin` is how far beyond a bad area, in bytes, a file's data can still
        // be reported as lying near it.
        public static Result FindFiles(int disk, int sectorSize, IList<BadArea> areas,
                long margin, Func<bool> cancelled, Action<string> progress) {
            var result = new Result();
            var partitions = Wmi.Query(@"root\Microsoft\Windows\Storage",
                "SELECT * FROM MSFT_Partition WHERE DiskNumber = " + disk);
            // Two areas can report the same sectors when they come from the same
            // log twice; each is looked up only once.
            var remaining = areas.GroupBy(a => a.Lba + "+" + a.Sectors).Select(g => g.First()).ToList();

            // Each partition takes the areas that fall in it, so an area is described under at
            // most one partition.
            foreach (var item in partitions) {
                long offset = Wmi.Long(item, "Offset") ?? 0;
                long size = Wmi.Long(item, "Size") ?? 0;
                // Take the areas that lie inside this partition out of the ones still
                // to be described, so that whatever is left at the end really lies
                // outside every partition.
                var inside = remaining.Where(a =>
                    a.Lba * sectorSize < offset + size &&
                    (a.Lba + Math.Max(1L, a.Sectors)) * sectorSize > offset).ToList();
                if (inside.Count == 0) continue;
                remaining = remaining.Except(inside).ToList();

                string root = RootOf(item);
                if (root.Length == 0) {
                    // A partition with neither a letter nor a volume path - the
                    // recovery or system partition: its files can't be walked.
                    foreach (var area in inside) result.NotInFiles.Add(Describe(area)
                        + ": on a partition without a drive letter (for example the recovery or system partition)");
                    continue;
                }

                uint perCluster, bytesPerSector, freeClusters, totalClusters;
                if (!Native.GetDiskFreeSpace(root, out perCluster, out bytesPerSector, out freeClusters, out totalClusters)) {
                    foreach (var area in inside) result.NotInFiles.Add(Describe(area) + ": on " + root + ", which can't be read");
                    continue;
                }
                // Cluster size in bytes. For example, 8 sectors per cluster of 512 bytes gives
                // 4096.
                long cluster = (long)perCluster * bytesPerSector;

                // The footprint of every area within the volume, in clusters, with
                // and without the margin around it, sorted by where the near one starts.
                var targets = inside.Select(a => {
                    // Offsets are clamped to the partition, so an area crossing its edge only
                    // counts the part inside it. With 512-byte sectors, a 4096-byte cluster, begin
                    // 8192 and until 12800, Start is 2 and End rounds up to 4.
                    long begin = Math.Max(0, a.Lba * sectorSize - offset);
                    long until = Math.Min(size, (a.Lba + Math.Max(1L, a.Sectors)) * sectorSize - offset);
                    return new Target {
                        Area = a, Start = begin / cluster, End = (until + cluster - 1) / cluster,
                        NearStart = Math.Max(0, begin - margin) / cluster,
                        NearEnd = (Math.Min(size, until + margin) + cluster - 1) / cluster
                    };
                }).OrderBy(t => t.NearStart).ToList();
                // The near footprints, joined where they overlap, so an extent is
                // compared against a group instead of once per area.
                var spans = new List<Span>();
                // This relies on targets being sorted by NearStart. A target that starts at or
                // before the last span's end joins that span.
                foreach (var target in targets) {
                    var last = spans.Count > 0 ? spans[spans.Count - 1] : null;
                    if (last != null && target.NearStart <= last.End) {
                        last.End = Math.Max(last.End, target.NearEnd);
                        last.Targets.Add(target);
                    }
                    else spans.Add(new Span { Start = target.NearStart, End = target.NearEnd,
                        Targets = { target } });
                }
                // The spans' ends are ordered like their starts (they are joined where
                // they overlap), so which of them can hold an extent is a binary search.
                var ends = spans.Select(s => s.End).ToArray();
                var hit = new HashSet<Target>();
                // One finding per file. A file with an area both inside it and near
                // another's would otherwise be reported twice over.
                var byPath = new Dictionary<string, AffectedFile>(StringComparer.OrdinalIgnoreCase);
                Scan(root, cancelled, progress, result, (path, extents) => {
                    foreach (var e in extents) {
                        // An extent is read here as {cluster in the file, cluster on the volume,
                        // length}. A negative volume cluster has no storage.
                        long extentStart = e[1];
                        if (extentStart < 0) continue; // a hole: nothing is stored for it
                        long extentEnd = e[1] + e[2];
                        // The spans that can overlap an extent are those whose end
                        // lies beyond the extent's start.
                        int first = Array.BinarySearch(ends, extentStart + 1);
                        if (first < 0) first = ~first;
                        // Spans are sorted, so the loop stops at the first span that starts at or
                        // after the extent's end.
                        for (int v = first; v < spans.Count && spans[v].Start < extentEnd; v++)
                        foreach (var target in spans[v].Targets) {
                            if (target.NearStart >= extentEnd || target.NearEnd <= extentStart) continue;
                            bool stored = target.Start < extentEnd && target.End > extentStart;
                            if (stored) hit.Add(target);
                            // Keep the area's own footprint when it stores data from the
                            // file; otherwise the file is reported under the near area.
                            AffectedFile known;
                            // A file already found is only replaced when the old finding is near
                            // and this one stores data, so stored always wins over near.
                            if (byPath.TryGetValue(path, out known) && (!known.Near || !stored)) continue;
                            // The offset is the file's byte position of the first overlapping
                            // cluster. With extent {10, 100, 5}, Start 102 and a 4096-byte
                            // cluster, it is (10 + 102 - 100) * 4096 = 49152.
                            long storedFrom = Math.Max(extentStart, stored ? target.Start : target.NearStart);
                            byPath[path] = new AffectedFile {
                                Path = path, Lba = target.Area.Lba, Source = target.Area.Source,
                                Kind = target.Area.Kind, Near = !stored,
                                FileOffset = (e[0] + storedFrom - e[1]) * cluster
                            };
                        }
                    }
                });
                result.Files.AddRange(byPath.Values);
                // Areas that overlapped no file's data, even if a file lay near them, are listed
                // as not in files. A stopped scan did not reach every file, so it lists none.
                if (cancelled()) break;
                foreach (var target in targets.Where(t => !hit.Contains(t)))
                    result.NotInFiles.Add(Describe(target.Area) + ": on " + root + " but not inside any file (free space or the file system's own data)");

                // Cancellation is checked after a whole partition too. Areas of partitions not
                // reached stay in remaining, and are not described.
                if (cancelled()) break;
            }
            if (!cancelled()) result.NotInFiles.AddRange(remaining.Select(a => Describe(a) + ": outside every partition"));
            return result;
        }

        static string Describe(BadArea a) {
            return "Sector " + a.Lba.ToString("N0", CultureInfo.CurrentCulture) +
                (a.Sectors > 1 ? " and the next " + (a.Sectors - 1).ToString("N0", CultureInfo.CurrentCulture) : "") +
                " (" + a.Source + ")";
        }

        // The root the partition's files are walked from: its drive letter, or
        // else its volume path.
        static string RootOf(ManagementObject partition) {
            object raw = Wmi.Raw(partition, "DriveLetter");
            if (raw != null) {
                char letter = Convert.ToChar(raw, CultureInfo.InvariantCulture);
                // A letter that is not a letter character falls through to the volume path.
                if (char.IsLetter(letter)) return letter + ":\\";
            }
            // Without a letter the volume is still named by its volume GUID path;
            // the letter is only the friendly alias for it.
            string[] paths = Wmi.Raw(partition, "AccessPaths") as string[] ?? new string[0];
            // An empty result tells the caller that the partition cannot be walked.
            return paths.FirstOrDefault(p => p.StartsWith(@"\\?\Volume{")) ?? "";
        }

        // Walks the volume depth first. Directories that are reparse points are not
        // followed: they lead to data reached elsewhere or off the volume.
        static void Scan(string root, Func<bool> cancelled, Action<string> progress,
                Result result, Action<string, List<long[]>> visit) {
            var pending = new Stack<string>();
            pending.Push(root);
            // Progress is reported at most four times a second.
            var since = DateTime.MinValue;
            while (pending.Count > 0 && !cancelled()) {
                string folder = pending.Pop();
                // The folder itself is checked too.
                Check(folder, visit);
                List<FileSystemInfo> entries;
                try {
                    // Materialised before anything is checked, so that checking a file
                    // never runs while this directory is still being enumerated.
                    entries = new DirectoryInfo(RescueJob.LongPath(folder)).EnumerateFileSystemInfos().ToList();
                }
                catch (Exception) { continue; }
                foreach (var entry in entries) {
                    string path = Path.Combine(folder, entry.Name);
                    if ((entry.Attributes & FileAttributes.Directory) != 0) {
                        if ((entry.Attributes & FileAttributes.ReparsePoint) == 0) pending.Push(path);
                    }
                    else Check(path, visit);
                    // Checked counts directories as well as files.
                    result.Checked++;
                    // Since starts at MinValue, so the first entry always reports progress.
                    if (progress != null && (DateTime.UtcNow - since).TotalMilliseconds > ProgressInterval) {
                        progress(string.Format(CultureInfo.CurrentCulture, "Checked {0:N0} files: {1}", result.Checked, folder));
                        since = DateTime.UtcNow;
                    }
                }
            }
        }

        static void Check(string path, Action<string, List<long[]>> visit) {
            using (var handle = Native.OpenAttributes(RescueJob.LongPath(path))) {
                // Files that can't be opened, for example locked system files, are passed over
                // silently.
                if (handle.IsInvalid) return;
                var extents = Native.GetExtents(handle);
                // A file with no extents, such as one whose data lives in its metadata record, is
                // never visited.
                if (extents.Count > 0) visit(path, extents);
            }
        }

        // How often the scan reports how far it has got, in milliseconds.
        const int ProgressInterval = 250;
    }
}
