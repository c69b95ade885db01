/*
 * Locates an NTFS boot sector, reads the file records it can reach, and writes out any record's
 * data, including records no longer in use. Open checks the boot sector, falling back to the copy
 * in the volume's last sector, and derives the geometry. Scan must run next: it fills Entries from
 * the MFT's runs, or from a signature search of the whole disk, merges extension records into
 * their base records, then loads the cluster bitmap. Chance, FreeSpace and UsedSpace read that
 * bitmap, FolderOf builds and caches paths from parent references, and Write copies data through
 * the run lists, with Lznt1 unpacking compressed units.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace StorageHealthMonitor {
  // Reads the file records of an NTFS volume straight from the disk.
  public class NtfsVolume {
    private readonly SectorReader disk;
    /// <summary>
    /// Derived in Open from the boot sector. RecordSize is the size of one file record, and the
    /// record offsets below are computed in these units.
    /// </summary>
    public int BytesPerSector, ClusterSize, RecordSize;
    public long TotalClusters;
    public long MftLcn, MirrorLcn;
    /// <summary>
    /// Counts records that begin with a nonzero byte yet fail to parse, so blank slots are not
    /// counted.
    /// </summary>
    public int UnreadableRecords;
    /// <summary>
    /// Set when the primary MFT record could not be parsed and the mirror copy supplied the run
    /// list instead.
    /// </summary>
    public bool UsedMirror;
    public bool RawSearch;

    /// <summary>
    /// Holds base records only, keyed by record number. Extension records are held aside during
    /// Scan and merged into these.
    /// </summary>
    public readonly Dictionary<long, NtfsEntry> Entries = new Dictionary<long, NtfsEntry>();
    /// <summary>
    /// Cache for PathOfFolder. The key is the record number shifted left 16 bits and joined with
    /// the sequence number, so two reuses of one record slot get separate paths.
    /// </summary>
    private readonly Dictionary<long, string> folderPaths = new Dictionary<long, string>();

    private NtfsVolume(SectorReader disk) { this.disk = disk; }

    public static NtfsVolume Open(SectorReader disk) {
      byte[] boot = new byte[512];
      disk.Read(0, boot, 0, 512);
      NtfsVolume volume = new NtfsVolume(disk);
      // Bytes 3 to 10 of an NTFS boot sector hold the padded file system name. A mismatch means
      // the primary boot sector is damaged or absent.
      if (Encoding.ASCII.GetString(boot, 3, 8) != "NTFS    ") {
        // Rounds the length down to a whole sector and reads the last one, where NTFS keeps its
        // backup boot sector.
        disk.Read(disk.Length / 512 * 512 - 512, boot, 0, 512);
        if (Encoding.ASCII.GetString(boot, 3, 8) != "NTFS    ") {
          string fs = Partitions.FileSystemOf(boot);
          throw new InvalidDataException(fs == "BitLocker"
            ? "This partition is encrypted with BitLocker. Unlock it in Windows and scan its drive letter instead."
            : "No NTFS file system was found here. Use Deep scan, which finds files by their contents on any file system.");
        }
      }
      volume.BytesPerSector = BitConverter.ToUInt16(boot, 11);
      // Values above 128 encode a power of two: 0xF4 is 244, so 256 - 244 = 12 and a cluster holds
      // 1 << 12 = 4096 sectors.
      int spc = boot[13]; if (spc > 128) spc = 1 << (256 - spc);
      volume.ClusterSize = volume.BytesPerSector * spc;
      sbyte seg = (sbyte)boot[64];
      // A negative byte gives the record size directly as a power of two, so -10 gives 1024 bytes.
      // A positive byte counts clusters.
      volume.RecordSize = seg < 0 ? 1 << -seg : seg * volume.ClusterSize;
      // The boot sector stores the total in sectors, so dividing by sectors per cluster gives
      // clusters.
      volume.TotalClusters = BitConverter.ToInt64(boot, 40) / Math.Max(1, spc);
      volume.MftLcn = BitConverter.ToInt64(boot, 48);
      volume.MirrorLcn = BitConverter.ToInt64(boot, 56);
      // These ranges reject garbage geometry before it can drive huge buffers or divisions in
      // Scan.
      if (volume.BytesPerSector < 256 || volume.BytesPerSector > 4096 || volume.ClusterSize <= 0 ||
          volume.ClusterSize > 2 * 1024 * 1024 || volume.RecordSize < 256 || volume.RecordSize > 65536)
        throw new InvalidDataException("The NTFS boot sector is damaged. Use Deep scan, which doesn't need the file system.");
      return volume;
    }

    public void Scan(bool rawSearch, Func<bool> cancelled, Action<string, long, long> progress) {
      // Record 0 describes the MFT itself, so its run list tells where all other records lie.
      byte[] record = ReadRecordAt(MftLcn * ClusterSize);
      NtfsEntry mft = record == null ? null : ParseRecord(record, 0);
      // Falls back to the mirror when the record is unreadable or has no non-resident data runs.
      if (mft == null || mft.Runs == null) {
        byte[] copy = ReadRecordAt(MirrorLcn * ClusterSize);
        mft = copy == null ? null : ParseRecord(copy, 0);
        UsedMirror = mft != null;
      }
      List<KeyValuePair<long, NtfsEntry>> extensions = new List<KeyValuePair<long, NtfsEntry>>();
      if (mft != null && mft.Runs != null) {
        // The MFT data size in record units bounds the record numbers ScanRun accepts. Math.Max
        // keeps it at least 1.
        long records = Math.Max(1, mft.Size / RecordSize);
        List<long[]> mftRuns = mft.Runs.OrderBy(r => r[0]).ToList();
        // Remembers the start VCNs of runs already read, so repeat passes only read newly found
        // runs.
        HashSet<long> scanned = new HashSet<long>();
        bool extended = true;
        // A very fragmented MFT keeps part of itself in its own extension records.
        while (extended && !cancelled()) {
          extended = false;
          foreach (long[] run in mftRuns.ToList()) {
            // A negative LCN marks a sparse run with nothing on disk to read.
            if (!scanned.Add(run[0]) || run[1] < 0) continue;
            ScanRun(run, records, cancelled, progress, extensions);
          }
          // Extensions whose base is record 0 belong to the MFT itself. Any run they add that is
          // not yet known triggers another pass.
          foreach (KeyValuePair<long, NtfsEntry> ext in extensions.Where(x => x.Key == 0).ToList()) {
            if (ext.Value.Runs == null) continue;
            foreach (long[] r in ext.Value.Runs)
              if (!mftRuns.Any(x => x[0] == r[0])) { mftRuns.Add(r); extended = true; }
          }
        }
      }
      // Fewer than 16 base entries suggests the MFT was not usable, so the whole disk is searched
      // as well.
      if (rawSearch || mft == null || Entries.Count < 16) {
        RawSearch = true;
        SearchRecords(cancelled, progress, extensions);
      }
      // Attach the records of overflow extensions to their base record.
      foreach (var ext in extensions) {
        NtfsEntry baseEntry;
        if (!Entries.TryGetValue(ext.Key, out baseEntry)) continue;
        NtfsEntry e = ext.Value;
        // An extension only joins a base record with the same in-use state.
        if (e.InUse != baseEntry.InUse) continue;
        // Sequence numbers must match. A zero base sequence skips the check, and a base not in use
        // may also be one ahead of the extension's stored base sequence.
        if (e.BaseSequence != 0 && baseEntry.Sequence != e.BaseSequence
            && !(!baseEntry.InUse && baseEntry.Sequence == ((e.BaseSequence + 1) & 0xFFFF))) continue;
        // A higher-ranked name from an extension replaces the base name together with its parent
        // reference.
        if (e.Name.Length > 0 && e.NameRank > baseEntry.NameRank) {
          baseEntry.Name = e.Name; baseEntry.NameRank = e.NameRank;
          baseEntry.Parent = e.Parent; baseEntry.ParentSequence = e.ParentSequence;
        }
        if (e.Runs != null) {
          if (baseEntry.Runs == null) baseEntry.Runs = new List<long[]>();
          // Runs are deduplicated by start VCN and kept sorted, because Write and WriteCompressed
          // walk them in VCN order.
          foreach (long[] r in e.Runs)
            if (!baseEntry.Runs.Any(x => x[0] == r[0])) baseEntry.Runs.Add(r);
          baseEntry.Runs.Sort((x, y) => x[0].CompareTo(y[0]));
          baseEntry.HasData = true;
        }
        // Keeps the larger size, since only the piece starting at VCN 0 carries the real size.
        if (e.Size > baseEntry.Size) baseEntry.Size = e.Size;
      }
      // Runs last, because the bitmap is file record 6 and is read through Entries and Write.
      LoadBitmap();
    }

    private void ScanRun(long[] run, long records, Func<bool> cancelled, Action<string, long, long> progress, List<KeyValuePair<long, NtfsEntry>> extensions) {
      // run[0] is the run's first VCN within the MFT, so VCN times cluster size divided by record
      // size is the first record number in it. run[1] is the LCN and run[2] the length in
      // clusters.
      long first = run[0] * ClusterSize / RecordSize;
      long bytes = run[2] * ClusterSize;
      // About 1 MiB rounded down to a whole number of records, so no record straddles two reads.
      byte[] buffer = new byte[Math.Max(RecordSize, 1_048_576 / RecordSize * RecordSize)];
      byte[] record = new byte[RecordSize];
      for (long done = 0; done < bytes && !cancelled(); ) {
        int want = (int)Math.Min(buffer.Length, bytes - done);
        disk.Read(run[1] * ClusterSize + done, buffer, 0, want);
        for (int o = 0; o + RecordSize <= want; o += RecordSize) {
          long number = first + (done + o) / RecordSize;
          // Stops at the record count from the MFT size, since clusters past it are allocation
          // slack.
          if (number >= records) return;
          Buffer.BlockCopy(buffer, o, record, 0, RecordSize);
          Add(record, number, extensions);
        }
        if (progress != null) progress("Reading the file records", Entries.Count, records);
        // Advances by the full buffer. Only the last read is shorter, and the loop ends after it.
        done += buffer.Length;
      }
    }

    private void SearchRecords(Func<bool> cancelled, Action<string, long, long> progress, List<KeyValuePair<long, NtfsEntry>> extensions) {
      byte[] buffer = new byte[4 * 1024 * 1024];
      byte[] record = new byte[RecordSize];
      for (long start = 0; start < disk.Length && !cancelled(); ) {
        int want = (int)Math.Min(buffer.Length, disk.Length - start);
        disk.Read(start, buffer, 0, want);
        // Records start on a 1024-byte boundary.
        for (int o = 0; o + RecordSize <= want; o += 1024) {
          if (buffer[o] != 'F' || buffer[o + 1] != 'I' || buffer[o + 2] != 'L' || buffer[o + 3] != 'E') continue;
          // The fixup array offset sits at byte 4. Values below 0x30 would overlap the header, so
          // such hits are skipped as false matches.
          int fixupOffset = BitConverter.ToUInt16(buffer, o + 4);
          if (fixupOffset < 0x30) continue;
          // Takes the record number from the header itself, since position on disk does not give
          // it here.
          long number = BitConverter.ToUInt32(buffer, o + 44);
          // Records already found through the MFT win over copies found by searching.
          if (Entries.ContainsKey(number)) continue;
          Buffer.BlockCopy(buffer, o, record, 0, RecordSize);
          Add(record, number, extensions);
        }
        if (progress != null) progress("Searching the whole volume for file records", start + want, disk.Length);
        start += buffer.Length;
      }
    }

    private void Add(byte[] record, long number, List<KeyValuePair<long, NtfsEntry>> extensions) {
      long baseRef;
      NtfsEntry e = ParseRecord(record, number, out baseRef);
      // A record whose first byte is zero is treated as empty and not counted as unreadable.
      if (e == null) { if (record[0] != 0) UnreadableRecords++; return; }
      if (baseRef != 0) {
        // The base reference holds the base record number in its low 48 bits and its sequence
        // number in the top 16.
        e.BaseSequence = (int)((baseRef >> 48) & 0xFFFF);
        extensions.Add(new KeyValuePair<long, NtfsEntry>(baseRef & 0xFFFFFFFFFFFF, e));
      } else Entries[number] = e;
    }

    private byte[] ReadRecordAt(long offset) {
      byte[] b = new byte[RecordSize];
      disk.Read(offset, b, 0, RecordSize);
      return b;
    }

    /// <summary>
    /// Overload for callers that don't need the base reference.
    /// </summary>
    private NtfsEntry ParseRecord(byte[] r, long number) { long b; return ParseRecord(r, number, out b); }

    private NtfsEntry ParseRecord(byte[] r, long number, out long baseRef) {
      baseRef = 0;
      // Requires the FILE signature and room for the 48-byte header before anything is read.
      if (r.Length < 48 || r[0] != 'F' || r[1] != 'I' || r[2] != 'L' || r[3] != 'E') return null;
      // Restores the sector-end bytes, and rejects a record whose sector ends don't match.
      if (!Fixup(r)) return null;
      NtfsEntry e = new NtfsEntry { Record = number };
      e.Sequence = BitConverter.ToUInt16(r, 16);
      int flags = BitConverter.ToUInt16(r, 22);
      e.InUse = (flags & 1) != 0;
      e.IsDirectory = (flags & 2) != 0;
      baseRef = BitConverter.ToInt64(r, 32);
      int offset = BitConverter.ToUInt16(r, 20);
      // Takes the bytes in use from the header, capped at the buffer size so a corrupt value
      // cannot walk past it.
      int used = Math.Min(r.Length, (int)BitConverter.ToUInt32(r, 24));
      while (offset + 16 <= used) {
        uint type = BitConverter.ToUInt32(r, offset);
        // 0xFFFFFFFF ends the attribute list.
        if (type == 0xFFFFFFFF) break;
        int length = (int)BitConverter.ToUInt32(r, offset + 4);
        // A length under 16, or one running past the record, stops the walk instead of looping or
        // reading outside the buffer.
        if (length < 16 || offset + length > r.Length) break;
        bool resident = r[offset + 8] == 0;
        int nameLength = r[offset + 9];
        int attributeFlags = BitConverter.ToUInt16(r, offset + 12);
        if (resident) {
          long contentLength = BitConverter.ToUInt32(r, offset + 16);
          int contentOffset = BitConverter.ToUInt16(r, offset + 20);
          int content = offset + contentOffset;
          // The resident value must lie inside its attribute before any type-specific parsing.
          if (contentOffset >= 16 && content + contentLength <= offset + length) {
            // Type 0x10 is standard information: the creation time sits at its start and the
            // modification time 8 bytes later.
            if (type == 0x10 && contentLength >= 32) {
              e.Created = Time(r, content);
              e.Modified = Time(r, content + 8);
            } else if (type == 0x30 && contentLength >= 66) FileName(e, r, content);
            else if (type == 0xC0 && contentLength >= 4) e.ReparseTag = BitConverter.ToUInt32(r, content);
            else if (type == 0x80 && nameLength == 0) {
              // Unnamed type 0x80 is the main data stream. A resident one keeps its bytes inside
              // the record.
              e.HasData = true;
              e.Resident = new byte[contentLength];
              Buffer.BlockCopy(r, content, e.Resident, 0, (int)contentLength);
              e.Size = contentLength;
            }
          }
        } else if (type == 0x80 && nameLength == 0 && length >= 64) {
          // Non-resident data may be split across several attribute pieces. Only the piece
          // starting at VCN 0 carries the size and compression unit.
          long startVcn = BitConverter.ToInt64(r, offset + 16);
          int runsOffset = BitConverter.ToUInt16(r, offset + 32);
          e.HasData = true;
          // In the attribute flags, bit 0x0001 marks compression and bit 0x4000 encryption.
          e.Compressed = (attributeFlags & 0x0001) != 0;
          e.Encrypted = (attributeFlags & 0x4000) != 0;
          if (startVcn == 0) {
            // Capped at 8, so a compression unit is at most 256 clusters.
            e.CompressionUnit = Math.Min((int)BitConverter.ToUInt16(r, offset + 34), 8);
            e.Size = Math.Max(0, BitConverter.ToInt64(r, offset + 48));
          }
          // Runs from later pieces are appended, and Scan later sorts them by VCN.
          List<long[]> runs = Runs(r, offset + runsOffset, offset + length, startVcn);
          if (runs != null) {
            if (e.Runs == null) e.Runs = runs; else e.Runs.AddRange(runs);
          }
        }
        offset += length;
      }
      return e;
    }

    private static bool Fixup(byte[] r) {
      int o = BitConverter.ToUInt16(r, 4);
      int count = BitConverter.ToUInt16(r, 6);
      // Needs at least one sector to check, an array inside the record, and a record long enough
      // for every 512-byte stride the count names.
      if (count < 2 || o + count * 2 > r.Length || (count - 1) * 512 > r.Length) return false;
      byte b0 = r[o], b1 = r[o + 1];
      for (int i = 1; i < count; i++) {
        // Each 512-byte stride ends with two bytes that must equal the first array entry, and the
        // real bytes come from later entries. With count 3 in a 1024-byte record, positions 510
        // and 1022 are checked and restored.
        int end = i * 512 - 2;
        if (r[end] != b0 || r[end + 1] != b1) return false;
        r[end] = r[o + 2 * i]; r[end + 1] = r[o + 2 * i + 1];
      }
      return true;
    }

    private static void FileName(NtfsEntry e, byte[] r, int v) {
      // Byte 64 of the file name value is its length in UTF-16 characters, and byte 65 is its
      // namespace.
      int nameLength = r[v + 64], ns = r[v + 65];
      if (v + 66 + nameLength * 2 > r.Length) return;
      // Win32 and Win32+DOS names are the best; short DOS names are the worst.
      int rank = ns == 1 || ns == 3 ? 3 : ns == 0 ? 2 : 1;
      // Keeps the first name of the highest rank. A name of equal rank never replaces it.
      if (rank <= e.NameRank) return;
      long parent = BitConverter.ToInt64(r, v);
      // The parent reference holds the record number in its low 48 bits and the sequence number in
      // the top 16.
      e.Parent = parent & 0xFFFFFFFFFFFFL;
      e.ParentSequence = (int)((parent >> 48) & 0xFFFF);
      e.Name = Encoding.Unicode.GetString(r, v + 66, nameLength * 2);
      e.NameRank = rank;
      // The time and size from the file name attribute are used only when standard information or
      // data gave none.
      if (e.Modified == null) e.Modified = Time(r, v + 16);
      if (e.Size == 0 && !e.HasData) e.Size = BitConverter.ToInt64(r, v + 48);
    }

    private static DateTime? Time(byte[] r, int offset) {
      long t = BitConverter.ToInt64(r, offset);
      // Values outside the range DateTime can hold become null instead of an exception.
      if (t <= 0 || t > DateTime.MaxValue.ToFileTimeUtc()) return null;
      try { return DateTime.FromFileTimeUtc(t).ToLocalTime(); } catch (ArgumentOutOfRangeException) { return null; }
    }

    /// <summary>
    /// Decodes a run list from pos up to end. Each result is {first VCN, LCN, cluster count}.
    /// </summary>
    private static List<long[]> Runs(byte[] r, int pos, int end, long vcn) {
      List<long[]> runs = new List<long[]>();
      long lcn = 0;
      while (pos < end && r[pos] != 0) {
        // The header byte gives the size of the length field in its low nibble and of the offset
        // field in its high nibble, so 0x21 means a 1-byte length followed by a 2-byte offset.
        int lenSize = r[pos] & 0xF, offSize = r[pos] >> 4;
        // A malformed header ends decoding. The runs read so far are kept, and null means none
        // were read.
        if (lenSize == 0 || lenSize > 8 || offSize > 8 || pos + 1 + lenSize + offSize > end) return runs.Count > 0 ? runs : null;
        long length = 0, offset = 0;
        for (int i = 0; i < lenSize; i++) length |= (long)r[pos + 1 + i] << (8 * i);
        if (offSize == 0) runs.Add(new long[] { vcn, -1, length });   // sparse: reads as zeros
        else {
          for (int i = 0; i < offSize; i++) offset |= (long)r[pos + 1 + lenSize + i] << (8 * i);
          // The offset is signed and relative to the previous run: bytes FF FF with size 2 give
          // 0xFFFF - 0x10000 = -1, one cluster back.
          if ((r[pos + lenSize + offSize] & 0x80) != 0 && offSize < 8) offset -= 1L << (8 * offSize);
          lcn += offset;
          runs.Add(new long[] { vcn, lcn, length });
        }
        if (length <= 0) return runs;   // a zero-length run can't advance; stop instead of spinning
        vcn += length;
        pos += 1 + lenSize + offSize;
      }
      return runs;
    }

    private void LoadBitmap() {
      NtfsEntry e;
      if (!Entries.TryGetValue(6, out e) || !e.HasData) return;
      try {
        // The bitmap has one bit per cluster, so its length is capped at TotalClusters rounded up
        // to whole bytes.
        long size = Math.Min(e.Size, (TotalClusters + 7) / 8);
        // Limits the buffer to 512 MiB before allocating it.
        if (size <= 0 || size > 512 * 1024 * 1024) return;
        using (MemoryStream ms = new MemoryStream((int)size)) {
          // Reuses Write so a fragmented bitmap is read through its runs. The lambda never
          // cancels.
          Write(e, ms, () => false);
          bitmap = ms.ToArray();
        }
      } catch (Exception ex) { AppLog.Write("Could not read the NTFS bitmap: " + ex.Message); bitmap = null; }
    }

    public bool HasBitmap { get { return bitmap != null; } }
    private byte[] bitmap;
    private bool InUse(long cluster) {
      // Clusters the bitmap cannot answer for count as in use, and so do all clusters when there
      // is no bitmap.
      return bitmap == null || cluster < 0 || cluster / 8 >= bitmap.Length || (bitmap[cluster / 8] & (1 << (int)(cluster % 8))) != 0;
    }

    public List<ByteRange> FreeSpace() {
      List<ByteRange> list = new List<ByteRange>();
      if (bitmap == null) return list;
      long start = -1;
      // Runs one step past the last cluster, so a free stretch that ends at the volume end is
      // closed and added.
      for (long c = 0; c <= TotalClusters; c++) {
        bool free = c < TotalClusters && !InUse(c);
        if (free && start < 0) start = c; else if (!free && start >= 0) { list.Add(new ByteRange(start * ClusterSize, (c - start) * ClusterSize)); start = -1; }
      }
      return list;
    }

    public List<ByteRange> UsedSpace() {
      List<ByteRange> list = new List<ByteRange>();
      if (bitmap == null) return list;
      long start = -1;
      // The same extra step as in FreeSpace closes a used stretch that runs to the end of the
      // volume.
      for (long c = 0; c <= TotalClusters; c++) {
        bool used = c < TotalClusters && InUse(c);
        if (used && start < 0) start = c; else if (!used && start >= 0) { list.Add(new ByteRange(start * ClusterSize, (c - start) * ClusterSize)); start = -1; }
      }
      return list;
    }

    // How sure we are that a deleted entry still has its data: 3 when none of
    // its sampled clusters has been taken again, 2 when some have, 1 when all
    // have or there is no bitmap to tell. 0 for an entry still in use.
    // Sample a few clusters of a run (capped) so the estimate is cheap even for
    // huge or extremely fragmented files.
    public int Chance(NtfsEntry e) {
      if (e.InUse) return 0;
      // Resident data lives inside the record itself, so no cluster can have been reused.
      if (e.Resident != null) return 3;
      // With no runs, an empty file has nothing to lose, while a nonempty one leaves no clusters
      // to check.
      if (e.Runs == null || e.Runs.Count == 0) return e.Size == 0 ? 3 : 1;
      if (bitmap == null) return 1;
      long taken = 0, sampled = 0;
      foreach (long[] run in e.Runs) {
        if (run[1] < 0) continue;
        // Samples about 64 clusters per run: a 1000-cluster run gives step 15 and samples 0, 15,
        // up to 990, which is 67 checks.
        long step = Math.Max(1, run[2] / 64);
        for (long i = 0; i < run[2]; i += step) {
          sampled++;
          if (InUse(run[1] + i)) taken++;
        }
      }
      // A file with only sparse runs leaves sampled at 0 and gets 3.
      return sampled == 0 ? 3 : taken == 0 ? 3 : taken < sampled ? 2 : 1;
    }

    public string FolderOf(NtfsEntry e) { return PathOfFolder(e.Parent, e.ParentSequence, 0); }

    private string PathOfFolder(long record, int sequence, int depth) {
      if (record == 5) return "";                 // the drive root
      long key = (record << 16) | (uint)(sequence & 0xFFFF);
      string cached;
      if (folderPaths.TryGetValue(key, out cached)) return cached;
      NtfsEntry e;
      string path;
      // Depth over 64 stops parent cycles. A missing, non-directory or mismatched parent becomes a
      // numbered lost folder, and a sequence one higher than the reference still matches.
      if (depth > 64 || !Entries.TryGetValue(record, out e) || !e.IsDirectory
          || (sequence != 0 && e.Sequence != sequence && e.Sequence != sequence + 1))
        path = "Lost folder " + record.ToString(CultureInfo.InvariantCulture);
      else {
        string parent = PathOfFolder(e.Parent, e.ParentSequence, depth + 1);
        path = parent.Length == 0 ? e.Name : parent + "\\" + e.Name;
      }
      // Lost paths are cached too, so each parent is resolved once.
      folderPaths[key] = path;
      return path;
    }

    // Writes the data of an entry to the stream. Missing or unreadable clusters
    // are written as zeros so that the rest of the file keeps its position.
    // Returns how many reads failed while writing.
    public long Write(NtfsEntry e, Stream target, Func<bool> cancelled) {
      // We can't produce the plaintext: pretending otherwise hands the user
      // ciphertext they'll think is fine. Say plainly why instead.
      if (e.Encrypted) throw new InvalidDataException("Encrypted with Windows EFS: it can only be opened with the encryption certificate of the user who encrypted it");
      if (e.WindowsCompressed) throw new InvalidDataException("Compressed by Windows (CompactOS), which this recovery can't unpack. Program and system files like this can be reinstalled");
      if (e.OnlineOnly) throw new InvalidDataException("An online-only cloud file: its contents were never on this drive. Get it from OneDrive or your cloud service");
      if (e.Resident != null) {
        // Resident bytes are cut to the recorded size.
        target.Write(e.Resident, 0, (int)Math.Min(e.Resident.Length, e.Size));
        return 0;
      }
      if (e.Runs == null) return 0;
      // Never write more than the runs cover.
      long stored = e.Runs.Where(x => x[0] >= 0 && x[2] > 0).Select(x => (x[0] + x[2]) * ClusterSize).DefaultIfEmpty(0).Max();
      // The runs cover the highest VCN end times the cluster size: runs ending at VCN 10 with
      // 4096-byte clusters allow 40960 bytes. The entry's own Size is lowered to this.
      if (e.Size > stored) e.Size = stored;
      // The reader counts failed reads, so the difference over this call is what Write returns.
      long before = disk.Unreadable;
      // Compressed data with a nonzero unit goes through WriteCompressed. With a zero unit, the
      // clusters are copied as they are.
      if (e.Compressed && e.CompressionUnit > 0) {
        WriteCompressed(e, target, cancelled);
        return disk.Unreadable - before;
      }
      byte[] buffer = new byte[1024 * 1024];
      long left = e.Size;
      long nextVcn = 0;
      foreach (long[] run in e.Runs.OrderBy(x => x[0])) {
        if (left <= 0 || cancelled()) break;
        // A VCN gap before this run is written as zeros, which keeps later data at its offset.
        if (run[0] > nextVcn) left -= Zeros(target, Math.Min(left, (run[0] - nextVcn) * ClusterSize));
        long bytes = Math.Min(left, run[2] * ClusterSize);
        for (long done = 0; done < bytes && !cancelled(); ) {
          int want = (int)Math.Min(buffer.Length, bytes - done);
          // Sparse runs produce zeros.
          if (run[1] < 0) Array.Clear(buffer, 0, want);
          else disk.Read(run[1] * ClusterSize + done, buffer, 0, want);
          target.Write(buffer, 0, want);
          done += want;
        }
        left -= bytes;
        // The next run's gap is measured from this run's end.
        nextVcn = run[0] + run[2];
      }
      // Pads the output to the full size when the runs stop short.
      if (left > 0 && !cancelled()) Zeros(target, left);
      return disk.Unreadable - before;
    }

    private static long Zeros(Stream target, long count) {
      byte[] zero = new byte[65536];
      for (long done = 0; done < count; ) {
        int want = (int)Math.Min(zero.Length, count - done);
        target.Write(zero, 0, want);
        done += want;
      }
      return count;
    }

    private void WriteCompressed(NtfsEntry e, Stream target, Func<bool> cancelled) {
      // A unit value of 4 means 16 clusters, which is 65536 bytes with 4096-byte clusters.
      int clustersPerUnit = 1 << e.CompressionUnit;
      int unit = clustersPerUnit * ClusterSize;
      // The cluster of every VCN of the file; -1 marks one that only exists
      // as zeros.
      List<long> clusters = new List<long>();
      foreach (long[] run in e.Runs.OrderBy(r => r[0])) {
        while (clusters.Count < run[0]) clusters.Add(-1);
        // Stops one unit past the clusters the size needs, so the last unit can still be judged
        // full or short.
        for (long i = 0; i < run[2] && clusters.Count < (e.Size + ClusterSize - 1) / ClusterSize + clustersPerUnit; i++)
          clusters.Add(run[1] < 0 ? -1 : run[1] + i);
      }
      byte[] compressed = new byte[unit], output = new byte[unit];
      for (long left = e.Size, k = 0; left > 0 && !cancelled(); k++) {
        long first = k * clustersPerUnit;
        int have = 0;
        while (have < clustersPerUnit && first + have < clusters.Count) {
          // Counts the stored clusters at the start of unit k, up to the first sparse one.
          if (clusters[(int)(first + have)] < 0) break;
          have++;
        }
        int bytes = (int)Math.Min(unit, left);
        // A unit with no stored clusters is all zeros.
        if (have == 0) Array.Clear(output, 0, unit);
        else {
          for (int i = 0; i < have; i++) disk.Read(clusters[(int)(first + i)] * ClusterSize, compressed, i * ClusterSize, ClusterSize);
          // Fewer stored clusters than the unit holds means the unit is compressed. A full unit is
          // stored plain.
          if (have < clustersPerUnit) { Array.Clear(output, 0, unit); Lznt1.Decompress(compressed, have * ClusterSize, output, unit); }
          else Buffer.BlockCopy(compressed, 0, output, 0, unit);
        }
        // Writes only the bytes still within Size, so the last unit is cut short.
        target.Write(output, 0, bytes);
        left -= bytes;
      }
    }
  }

  // Decompressor for NTFS "LZNT1" blocks.
  public static class Lznt1 {
    /// <summary>
    /// Unpacks chunks from src into dst and returns the number of bytes written. Each chunk fills
    /// at most 4096 output bytes.
    /// </summary>
    public static int Decompress(byte[] src, int srcLength, byte[] dst, int dstLength) {
      int sp = 0, dp = 0;
      while (sp + 2 <= srcLength && dp < dstLength) {
        int header = src[sp] | (src[sp + 1] << 8);
        if (header == 0) break;                                  // end of the data
        // The low 12 bits hold the chunk's size, counting its 2-byte header, minus 3, so 0x0FFD
        // gives 4096 bytes.
        int chunkEnd = Math.Min(srcLength, sp + (header & 0x0FFF) + 3);
        sp += 2;
        int chunkStart = dp, chunkEndByte = Math.Min(dstLength, dp + 4096);
        // When bit 15 is clear, the chunk's data is copied as it is.
        if ((header & 0x8000) == 0) {                            // stored, not compressed
          int n = Math.Min(chunkEnd - sp, chunkEndByte - dp);
          Buffer.BlockCopy(src, sp, dst, dp, n);
          dp += n;
        } else {
          while (sp < chunkEnd && dp < chunkEndByte) {
            // Each flag byte governs the next eight items. A clear bit is one literal byte, and a
            // set bit is a two-byte back-reference.
            int tokens = src[sp++];
            for (int i = 0; i < 8 && sp < chunkEnd && dp < chunkEndByte; i++) {
              if ((tokens & (1 << i)) == 0) { dst[dp++] = src[sp++]; continue; }   // a literal
              if (sp + 1 >= chunkEnd) { sp = chunkEnd; break; }
              int pair = src[sp] | (src[sp + 1] << 8);
              sp += 2;
              int depth = dp - chunkStart, shift = 0, maxGap;
              // How the 16 bits split between offset and length depends on how much of this chunk
              // is already written. With 100 bytes written, maxGap 99 halves to 49, 24 and 12,
              // giving shift 3, so the length gets 9 bits and the offset 7.
              for (maxGap = depth - 1; maxGap >= 0x10; maxGap >>= 1) shift++;
              int length = (pair & (0x0FFF >> shift)) + 3;
              int gap = (pair >> (12 - shift)) + 1;
              if (gap > depth) { sp = chunkEnd; break; }            // out of range: corrupt
              // Copies byte by byte, so a reference can overlap its own output and repeat short
              // patterns.
              for (int k = 0; k < length && dp < chunkEndByte; k++, dp++) dst[dp] = dst[dp - gap];
            }
          }
        }
        // Skips what is left of the chunk and pads a short chunk with zeros to its full 4096
        // bytes, so the next chunk starts at the right place.
        sp = chunkEnd;
        while (dp < chunkEndByte) dst[dp++] = 0;
      }
      return dp;
    }
  }
}
