using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace StorageHealthMonitor {
    // A trouble spot and how it stands over the years. Kind never downgrades - a sector
    // the drive said was unreadable stays reported even after a later soft retry.
    public class KnownArea {
        public long Lba;
        public long Sectors = 1;
        public string Kind = "";
        public string Source = "";
        public DateTime First;
        public DateTime Last;
        // When a routine drive test read over the sector again without difficulty.
        public DateTime? Resolved;
        public long LogCount;

        public BadArea ToArea() {
            return new BadArea {
                Lba = Lba, Sectors = Sectors, Kind = Kind, Source = Source,
                Time = Last, LogCount = LogCount
            };
        }
    }

    // The trouble spots are kept per drive, beside the drive's history. The logs
    // they come from roll over and then know nothing about a sector they reported
    // long ago; this store keeps them. It is capped at five hundred spots, keeping
    // the open and most recent ones.
    public static class AreaStore {
        public const int MaxAreas = 500;
        static readonly object Gate = new object();

        static string FileFor(string key) {
            // The spots are stored beside the history file for the key, with the extension
            // swapped.
            return Path.ChangeExtension(History.FileFor(key), ".areas.xml");
        }

        // file_lock: tolerate
        // Reading is tolerant: a store that can't be read is treated as empty.
        public static List<KnownArea> Load(string key) {
            try {
                string path = FileFor(key);
                if (!File.Exists(path)) return new List<KnownArea>();
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                    return (List<KnownArea>)new XmlSerializer(typeof(List<KnownArea>)).Deserialize(stream) ?? new List<KnownArea>();
                }
            }
            catch (Exception ex) { AppLog.Write("Could not read the trouble spots of " + key + ": " + ex.Message); return new List<KnownArea>(); }
        }

        static void Save(string key, List<KnownArea> list) {
            // Only the open and most recent are worth keeping for good.
            list = list.OrderBy(a => a.Resolved.HasValue ? 0 : 1).ThenBy(a => a.Last).Skip(Math.Max(0, list.Count - MaxAreas)).OrderBy(a => a.Lba).ToList();
            string path = FileFor(key);
            int tries = 0;
            while (true) {
                try {
                    // In memory first, then one write, so the file is only open for
                    // as short a time as possible.
                    var bytes = new MemoryStream();
                    new XmlSerializer(typeof(List<KnownArea>)).Serialize(bytes, list);
                    using (var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read)) {
                        // GetBuffer can be longer than the data written, so only Length bytes are
                        // copied.
                        stream.Write(bytes.GetBuffer(), 0, (int)bytes.Length);
                        // The file is opened without truncation, so leftovers from a longer old
                        // file are cut off here.
                        stream.SetLength(bytes.Length);
                    }
                    return;
                }
                catch (IOException ex) {
                    // Win32 errors 32 and 33 are sharing and lock violations. Only those are
                    // retried, up to 20 times 50 ms apart, about a second in all.
                    int errorCode = System.Runtime.InteropServices.Marshal.GetHRForException(ex) & 0xFFFF;
                    if (errorCode != 32 && errorCode != 33 || tries >= 20) { AppLog.Write("Could not save the trouble spots of " + key + ": " + ex.Message); return; }
                    System.Threading.Thread.Sleep(50);
                }
                catch (Exception ex) { AppLog.Write("Could not save the trouble spots of " + key + ": " + ex.Message); return; }
                tries++;
            }
        }

        // Adds the newly reported areas to what was seen before. Returns the full
        // list, with the ones resolved by a later drive test taken out, so an area is
        // neither lost when a log rolls over nor reported again once it has been
        // read back cleanly.
        public static List<BadArea> Merge(string key, List<BadArea> reported) {
            // Without a key nothing is stored, and the reported areas pass through unchanged.
            if (string.IsNullOrEmpty(key)) return reported;
            lock (Gate) {
                var list = Load(key);
                bool changed = false;
                foreach (var area in reported) {
                    // A report without a time is dated now.
                    var at = area.Time ?? DateTime.Now;
                    // A spot matches only on the same start and the same length. Overlapping
                    // ranges of different lengths are kept as separate spots.
                    var known = list.FirstOrDefault(x => x.Lba == area.Lba && x.Sectors == area.Sectors);
                    if (known == null) {
                        list.Add(new KnownArea {
                            Lba = area.Lba, Sectors = area.Sectors, Kind = area.Kind, Source = area.Source,
                            First = at, Last = at, LogCount = area.LogCount
                        });
                        changed = true;
                        continue;
                    }
                    // A drive log entry is news when its count changed; any other
                    // report only when it is dated after the spot was last seen or
                    // read back cleanly. News reopens a resolved spot.
                    bool more;
                    // Drive log entries carry a running count, so their time is not compared.
                    if (area.Kind == "drive log") more = area.LogCount != known.LogCount;
                    else more = at > (known.Resolved ?? known.Last);
                    if (more) {
                        if (known.Resolved.HasValue) known.Resolved = null;
                        known.Last = at;
                        known.LogCount = area.LogCount;
                        // Kind and Source only ever move to a higher rank, never down.
                        if (Rank(area.Kind) > Rank(known.Kind)) { known.Kind = area.Kind; known.Source = area.Source; }
                        changed = true;
                    }
                }
                // A resolved spot is still saved: the drive may cross it again.
                if (changed) Save(key, list);
                // Only the spots that are still open are returned.
                return list.Where(x => !x.Resolved.HasValue).Select(x => x.ToArea()).ToList();
            }
        }

        // Reads the given areas back on a routine drive test. The ranges are in bytes
        // from the start of the disk; sectorSize converts them to the sectors the
        // store keeps.
        //
        // A spot counts as read back once a single region of this test covers it
        // whole and no unreadable or slow one overlaps it.
        public static void RecordReadTest(string key, int sectorSize, List<ByteRange> regions,
                List<ByteRange> unreadable, List<ByteRange> slow, DateTime time) {
            if (string.IsNullOrEmpty(key)) return;
            lock (Gate) {
                var list = Load(key);
                Func<long, long, List<ByteRange>, bool> overlap = (start, end, ranges) =>
                    ranges.Any(r => r.Offset < end && r.End > start);
                foreach (var known in list.Where(x => !x.Resolved.HasValue)) {
                    // For example, with 512-byte sectors a spot at Lba 10 of 2 sectors covers
                    // bytes 5120 to 6144.
                    long start = known.Lba * sectorSize;
                    long end = start + Math.Max(1, known.Sectors) * sectorSize;
                    // Coverage by several regions that together span the spot does not count. One
                    // region must hold the whole spot.
                    bool covered = regions.Any(r => r.Offset <= start && r.End >= end);
                    if (covered && !overlap(start, end, unreadable) && !overlap(start, end, slow))
                        known.Resolved = time;
                }
                // A spot the drive struggles with again reopens, with the stronger of
                // the two findings.
                string date = time.ToString("d MMMM", System.Globalization.CultureInfo.InvariantCulture);
                foreach (var pass in new[] {
                    Tuple.Create(unreadable, "unreadable", "couldn't be read in the drive test of " + date),
                    Tuple.Create(slow, "slow", "slow to read in the drive test of " + date)
                }) foreach (var range in pass.Item1) {
                    long lba = range.Offset / sectorSize;
                    // The range is rounded outward to whole sectors. With 512-byte sectors, bytes
                    // 1000 to 2100 give Lba 1 and (2100 + 511) / 512 - 1 = 4 sectors.
                    long sectors = Math.Max(1, (range.End + sectorSize - 1) / sectorSize - lba);
                    var known = list.FirstOrDefault(x => x.Lba == lba && x.Sectors == sectors);
                    if (known == null) list.Add(new KnownArea {
                        Lba = lba, Sectors = sectors, Kind = pass.Item2, Source = pass.Item3, First = time, Last = time
                    });
                    else {
                        // A finding from this test reopens the spot, even one resolved a few lines
                        // above.
                        known.Resolved = null;
                        known.Last = time;
                        if (Rank(pass.Item2) > Rank(known.Kind)) { known.Kind = pass.Item2; known.Source = pass.Item3; }
                    }
                }
                // The store is written after every test, even when nothing changed.
                Save(key, list);
            }
        }

        /// <summary>
        /// Unknown or empty kinds rank 0, so any named kind replaces them.
        /// </summary>
        public static int Rank(string kind) {
            switch (kind) {
                case "unreadable": case "failed": return 3;
                case "drive log": return 2;
                case "retried": return 1;
                default: return 0;
            }
        }
    }
}
