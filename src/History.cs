/*
 * Keeps one CSV log of readings per drive and derives wear trends from those logs. Append writes
 * one row per real drive into the file that FileFor names. Prepare settles the folder once: the
 * shared machine folder if it can be created, or else a per-user one. When the shared folder is
 * used, older per-user files are merged into it. Trend reads rows through CondensedRows, which
 * caches parsed rows per file, measures usage rates and calls FindEpisode to locate the latest
 * burst of unusually fast health loss.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace StorageHealthMonitor {
  // One csv per drive, one row per reading.
  public static class History {
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly Encoding Utf8 = new UTF8Encoding(false);
    /// <summary>
    /// Append writes the fields in this order and Parse reads them back by index. A row needs all
    /// 11 fields to count.
    /// </summary>
    const string Header = "time,health_percent,temperature_c,power_on_hours,data_written_bytes,data_read_bytes,media_errors,reallocated_sectors,pending_sectors,available_spare_percent,status";
    const int TrendDays = 30;           // days the recent rates are measured over
    const double BurstGapHours = 48;    // health drops closer than this, in hours, belong to one burst

    /// <summary>
    /// Guards folder and Cache. Monitor locks are reentrant, so Folder can be read from inside
    /// Append's or Load's lock.
    /// </summary>
    static readonly object Gate = new object();
    /// <summary>
    /// Null until Prepare runs. After that it keeps the value for the life of the process, even
    /// when that value is the per-user fallback.
    /// </summary>
    static string folder;
    public static string Folder { get { lock (Gate) { Prepare(); return folder; } } }

    /// <summary>
    /// Every character other than a letter, digit, '-' or '_' becomes '_', so "C:\Disk 0" is stored
    /// as "C__Disk_0.csv".
    /// </summary>
    public static string FileFor(string key) {
      var safe = new StringBuilder();
      foreach (char c in key)
        safe.Append(char.IsLetterOrDigit(c) || c=='-' || c=='_' ? c : '_');
      return Path.Combine(Folder, safe + ".csv");
    }

    // The shared drive history is the source of truth; a folder in appdata is
    // the fallback when the share can't be written, and its readings are moved
    // across below so they aren't left stranded under the wrong account.
    static void Prepare() {
      // Callers hold Gate, so only one thread can pick the folder.
      if (folder != null) return;
      var local = Path.Combine(AppSettings.UserDataFolder, "History");
      try {
        Directory.CreateDirectory(MachinePaths.Root);
        Secure.CreateShared(MachinePaths.HistoryFolder);
        folder = MachinePaths.HistoryFolder;
      } catch (Exception e) {
        AppLog.Write("Could not use the shared drive history in " + MachinePaths.HistoryFolder + "; keeping it per user: " + e.Message);
        // Returning here skips the merge, because the fallback folder is the per-user folder
        // itself.
        folder = local; return;
      }
      // Full paths are compared case-insensitively without a trailing backslash, so a per-user
      // folder that resolves to the shared one is never merged into itself.
      if (Directory.Exists(local) && !string.Equals(Path.GetFullPath(local).TrimEnd('\\'), Path.GetFullPath(folder).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
        MergeOld(local);
    }

    /// <summary>
    /// If anything throws, the old folder is not renamed, and the next process start merges it
    /// again. Because MergeFile drops duplicate lines, repeating the merge adds no rows twice.
    /// </summary>
    static void MergeOld(string old) {
      try {
        foreach (var src in Directory.GetFiles(old, "*.csv"))
          MergeFile(Path.Combine(folder, Path.GetFileName(src)), src);
        var gone = Path.Combine(Path.GetDirectoryName(old), "History (moved)");
        // A local time stamp to the second keeps an earlier "History (moved)" folder from blocking
        // the rename.
        if (Directory.Exists(gone)) gone = gone + " " + DateTime.Now.ToString("yyyy-MM-dd HHmmss", Inv);
        Directory.Move(old, gone);
        AppLog.Write("Merged the drive history in " + old + " into " + folder + ".");
      } catch (Exception e) {
        AppLog.Write("Could not merge the drive history in " + old + ": " + e.Message);
      }
    }

    // Merges by the whole line, so the same reading in both files isn't repeated.
    static void MergeFile(string target, string source) {
      // Keys are trimmed lines, so identical readings collapse into one. Lines that don't parse,
      // such as headers and blanks, are dropped, and each file's header is written again once.
      var rows = new Dictionary<string,DateTime>(StringComparer.Ordinal);
      void Add(IEnumerable<string> lines) {
        foreach (var raw in lines) {
          var line = raw.Trim();
          var p = Parse(line);
          if (p != null && !rows.ContainsKey(line)) rows[line] = p.Time;
        }
      }
      // When the source has no readable rows, the target is left untouched.
      Add(ReadLines(source).ToList());
      if (rows.Count==0) return;
      using (var fs = OpenForWriting(target)) {
        var bytes = new byte[fs.Length];
        int at=0;
        while (at < bytes.Length) {
          var got = fs.Read(bytes, at, bytes.Length-at);
          if (got <= 0) break;
          at += got;
        }
        // Splitting on '\n' leaves '\r' on each line; Add's Trim removes it.
        Add(Utf8.GetString(bytes, 0, at).Split('\n'));
        var text = new StringBuilder(Header + "\r\n");
        // Rows are sorted by time and then by text, so readings with the same time come out in a
        // stable order.
        foreach (var r in rows.OrderBy(x => x.Value).ThenBy(x => x.Key, StringComparer.Ordinal)) text.Append(r.Key).Append("\r\n");
        var outBytes = Utf8.GetBytes(text.ToString());
        fs.Seek(0, SeekOrigin.Begin);
        fs.Write(outBytes, 0, outBytes.Length);
        // Truncation is needed because dropping duplicates can make the new text shorter than the
        // old file.
        fs.SetLength(outBytes.Length);
        fs.Flush(true);
      }
      // The file was rewritten in place, so its cached offset and rows are dropped and the next
      // CondensedRows call reads it from the start.
      Cache.Remove(target);
    }

    public static void Append(SystemSnapshot snap) {
      lock (Gate) {
        Prepare();
        if (!Directory.Exists(folder)) {
          if (folder == MachinePaths.HistoryFolder) Secure.CreateShared(folder);
          else Directory.CreateDirectory(folder);
        }
        foreach (var d in snap.Drives) {
          // A drive with an empty key, a virtual drive, or a reading without health, temperature
          // or power-on hours adds no row.
          if (d.Key.Length == 0 || d.IsVirtual) continue;
          if (!d.HealthPercent.HasValue && !d.Temperature.HasValue && !d.PowerOnHours.HasValue) continue;
          // Time is written as UTC with 'Z'. Missing values become empty fields, and doubles use
          // "R" so they read back exactly.
          var line = string.Join(",", new[] {
            snap.Time.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", Inv),
            N(d.HealthPercent), N(d.Temperature), N(d.PowerOnHours),
            N(d.DataWrittenBytes), N(d.DataReadBytes), N(d.Nvme==null?(double?)null:d.Nvme.MediaErrors),
            N(d.Reallocated), N(d.Pending), N(d.Nvme==null?(int?)null:d.Nvme.AvailableSpare),
            d.Verdict.ToString() });
          using (var fs = OpenForWriting(FileFor(d.Key))) {
            string prefix = "";
            // A non-empty file whose last byte isn't '\n' gets a CRLF first, so the new row isn't
            // glued onto an unfinished line.
            if (fs.Length == 0) prefix = Header + "\r\n";
            else { fs.Seek(-1, SeekOrigin.End); if (fs.ReadByte() != 10) prefix = "\r\n"; }
            var bytes = Utf8.GetBytes(prefix + line + "\r\n");
            // ReadByte moved the position, so the stream is sent back to the end before writing.
            fs.Seek(0, SeekOrigin.End);
            fs.Write(bytes, 0, bytes.Length);
          }
        }
      }
    }

    /// <summary>
    /// Other processes may only read while the file is open. Win32 sharing (32) and lock (33)
    /// violations are retried every 40 ms, up to 51 attempts or about two seconds, before the
    /// exception is rethrown.
    /// </summary>
    static FileStream OpenForWriting(string file) {
      for (int tries = 0; ; tries++) {
        try {
          return new FileStream(file, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
        } catch (IOException e) {
          int code = Marshal.GetHRForException(e) & 0xffff;
          if ((code != 32 && code != 33) || tries >= 50) throw;
          System.Threading.Thread.Sleep(40);
        }
      }
    }

    /// <summary>
    /// Reads lazily, so the file stays open until enumeration ends or is disposed.
    /// FileShare.ReadWrite lets appends go on meanwhile.
    /// </summary>
    static IEnumerable<string> ReadLines(string file) {
      using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
      using (var sr = new StreamReader(fs, Encoding.UTF8))
        for (string line; (line=sr.ReadLine()) != null; ) yield return line;
    }

    /// <summary>
    /// Returns raw rows in file order, without the same-day condensing that CondensedRows does. A
    /// missing file gives an empty list.
    /// </summary>
    public static List<HistoryPoint> Load(string key, DateTime since) {
      lock (Gate) {
        var rows = new List<HistoryPoint>();
        var file = FileFor(key);
        if (!File.Exists(file)) return rows;
        foreach (var line in ReadLines(file)) {
          var p = Parse(line); if (p!=null && p.Time >= since) rows.Add(p);
        }
        return rows;
      }
    }

    public static DateTime? OldestReading() {
      lock (Gate) {
        DateTime? oldest = null;
        try {
          if (!Directory.Exists(Folder)) return null;
          foreach (var f in Directory.GetFiles(Folder, "*.csv")) {
            // Takes each file's first parseable row. FirstOrDefault disposes the reader early, so
            // the rest of the file isn't read.
            var p = ReadLines(f).Select(Parse).FirstOrDefault(x=>x!=null);
            if (p!=null && (!oldest.HasValue || p.Time < oldest.Value)) oldest = p.Time;
          }
        } catch (Exception e) { AppLog.Write("Could not read history: " + e.Message); }
        return oldest;
      }
    }

    public static WearTrend Trend(DriveSnapshot d, DateTime now) {
      var t = new WearTrend();
      // Empty-key and virtual drives get an empty trend, matching what Append skips.
      if (d.Key.Length==0 || d.IsVirtual) return t;
      List<HistoryPoint> rows;
      try { rows = CondensedRows(d.Key); } catch (Exception e) { AppLog.Write("Could not read history for " + d.Key + ": " + e.Message); return t; }
      if (rows.Count==0) return t;
      rows.Sort((a,b) => a.Time.CompareTo(b.Time));
      // The current reading is added as a final point at now. That keeps recent non-empty and
      // gives FindEpisode an up-to-date latest point.
      rows.Add(new HistoryPoint { Time=now, Health=d.HealthPercent, PowerOnHours=d.PowerOnHours, DataWritten=d.DataWrittenBytes });

      t.Days = (now - rows[0].Time).TotalDays;
      var recent = rows.Where(r => r.Time >= now.AddDays(-TrendDays)).ToList();
      // This is the oldest point in the last 30 days. If it is the added point itself, span is 0
      // and no rate is set.
      var first = recent[0];
      double span = (now - first.Time).TotalDays;
      // Example: 120 power-on hours gained over 10 days gives 12 per day; the result is capped at
      // 24. A counter that went backwards yields no rate.
      if (span >= 2 && first.PowerOnHours.HasValue && d.PowerOnHours.HasValue && d.PowerOnHours.Value >= first.PowerOnHours.Value)
        t.HoursPerDay = Math.Min(24, (d.PowerOnHours.Value - first.PowerOnHours.Value) / span);
      if (span >= 7 && first.DataWritten.HasValue && d.DataWrittenBytes.HasValue && d.DataWrittenBytes.Value >= first.DataWritten.Value) {
        t.BytesPerDay = (d.DataWrittenBytes.Value - first.DataWritten.Value) / span;
        t.RateDays = span;
      }

      // Episode detection reads the whole history; the pace is measured over
      // the last 30 days, or from the latest episode.
      t.Episode = FindEpisode(rows, d, now);
      // An ongoing episode measures pace from the reading before it. A finished one measures from
      // its end, if that is later than 30 days ago.
      var paceFrom = now.AddDays(-TrendDays);
      if (t.Episode != null)
        paceFrom = t.Episode.Ongoing ? t.Episode.Before : (t.Episode.End > paceFrom ? t.Episode.End : paceFrom);

      var drops = new List<HistoryPoint>();
      var amounts = new List<int>();
      int? last = null;
      // Any rise in health clears the drops seen so far, so only the latest unbroken decline
      // counts.
      foreach (var r in rows.Where(x => x.Time >= paceFrom)) {
        if (r.Health == null) continue;
        if (last.HasValue && r.Health < last.Value) { drops.Add(r); amounts.Add(last.Value - r.Health.Value); }
        else if (last.HasValue && r.Health > last.Value) { drops.Clear(); amounts.Clear(); }
        last = r.Health;
      }
      if (drops.Count >= 2 && d.HealthPercent.HasValue) {
        var from = drops[0];
        double baseline = (now - from.Time).TotalDays;
        // The first drop happened before its own timestamp, so its amount is left out. Example:
        // health 98, 97, 97, 95 gives amounts 1 and 2, and delta 2 over the time since the 97
        // reading.
        int delta = amounts.Sum() - amounts[0];
        if (baseline >= 1.0 / 48 && delta > 0) {  // at least half an hour
          t.PointsPerDay = delta / baseline;
          t.PacePoints = delta;
          t.PaceStartHealth = from.Health.Value;
          t.PaceDays = baseline;
          if (from.DataWritten.HasValue && d.DataWrittenBytes.HasValue) {
            double burstWritten = Math.Max(0, d.DataWrittenBytes.Value - from.DataWritten.Value);
            t.WrittenDuringPace = burstWritten;
            if (d.DataWrittenBytes.Value > 0) {
              // This is the loss expected from the bytes written, at the drive's lifetime rate.
              // Example: health 90 after 100 TB with 1 TB written in the pace window expects 0.105
              // points, so a delta of 2 already counts as abnormal.
              double normalLoss = burstWritten * (100 - d.HealthPercent.Value + .5) / d.DataWrittenBytes.Value;
              t.Abnormal = delta >= 2 && delta > 3 * normalLoss + 1;
            }
          }
        }
      }
      return t;
    }

    static WearEpisode FindEpisode(List<HistoryPoint> rows, DriveSnapshot d, DateTime now) {
      if (!d.HealthPercent.HasValue || !d.DataWrittenBytes.HasValue || d.DataWrittenBytes.Value<=0) return null;
      // Lifetime health points lost per byte written. The extra half point keeps a drive still at
      // 100% from getting a rate of zero.
      double normalPerByte = (100 - d.HealthPercent.Value + .5) / d.DataWrittenBytes.Value;
      var intervals = new List<HistoryPoint[]>();
      HistoryPoint prev = null;
      foreach (var r in rows) {
        if (r.Health==null) continue;
        // Each interval is a consecutive pair of readings where health fell. A rise discards the
        // earlier intervals.
        if (prev!=null && r.Health.Value>prev.Health.Value) intervals.Clear();
        else if (prev!=null && r.Health.Value<prev.Health.Value) intervals.Add(new[]{prev,r});
        prev=r;
      }
      WearEpisode best=null;
      HistoryPoint lastBurst=null;
      double cadence=0;
      for (int i=0;i<intervals.Count;) {
        int j=i;
        while (j+1<intervals.Count && Gap(intervals[j][1], intervals[j+1][1]) <= BurstGapHours) j++;
        var before=intervals[i][0]; var start=intervals[i][1]; var end=intervals[j][1];
        bool beforeInBurst = Gap(before, start) <= BurstGapHours;
        // If the reading before the first drop is itself close, the burst is measured from it;
        // otherwise it is measured from the first drop.
        var baseline = beforeInBurst ? before : start;
        int observedDrop = baseline.Health.Value - end.Health.Value;
        if ((j>i || beforeInBurst) && observedDrop>=2 && baseline.DataWritten.HasValue && end.DataWritten.HasValue) {
          double burstWritten = Math.Max(0, end.DataWritten.Value - baseline.DataWritten.Value);
          // Same test as Trend's Abnormal. The loop runs forward, so best ends up as the latest
          // qualifying burst.
          if (observedDrop > 3*burstWritten*normalPerByte + 1) {
            best = new WearEpisode {
              Before=before.Time, Start=start.Time, End=end.Time,
              FromHealth=before.Health.Value, ToHealth=end.Health.Value,
              Written=before.DataWritten.HasValue ? Math.Max(0,end.DataWritten.Value-before.DataWritten.Value) : burstWritten
            };
            // Average gap per drop. Example: 30 gap-hours over three drops gives a cadence of 10,
            // so the episode stays ongoing for up to 40 hours.
            cadence=Gap(baseline,end)/(j-i+(beforeInBurst?1:0));
            lastBurst=end;
          }
        }
        i=j+1;
      }
      if (best==null) return null;
      // This is the current-reading point that Trend appended.
      var latest=rows[rows.Count-1];
      best.SinceDays=Math.Max(0,(now-best.End).TotalDays);
      if (lastBurst.PowerOnHours.HasValue && latest.PowerOnHours.HasValue && latest.PowerOnHours.Value>=lastBurst.PowerOnHours.Value)
        best.SincePoweredHours=latest.PowerOnHours.Value-lastBurst.PowerOnHours.Value;
      // Still ongoing when the latest reading falls within a few cadences of the last burst.
      best.Ongoing=Gap(lastBurst,latest)<=Math.Max(24,4*cadence);
      return best;
    }

    /// <summary>
    /// Uses powered-on hours when both readings have them and they don't decrease, so time spent
    /// switched off doesn't count. Otherwise it uses wall-clock hours, never below zero.
    /// </summary>
    static double Gap(HistoryPoint a, HistoryPoint b) {
      // Powered-on hours where both readings have them; wall-clock hours otherwise
      if (a.PowerOnHours.HasValue && b.PowerOnHours.HasValue && b.PowerOnHours.Value>=a.PowerOnHours.Value)
        return b.PowerOnHours.Value-a.PowerOnHours.Value;
      return Math.Max(0,(b.Time-a.Time).TotalHours);
    }

    static Dictionary<string,Condensed> Cache = new Dictionary<string,Condensed>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Position is the byte offset just past the last complete line consumed. Tail holds up to 64
    /// bytes ending there, and Rows holds the condensed parsed rows.
    /// </summary>
    class Condensed { public long Position; public byte[] Tail=new byte[0]; public List<HistoryPoint> Rows=new List<HistoryPoint>(); }

    // Reads only what was appended since the last call instead of the whole file
    static List<HistoryPoint> CondensedRows(string key) {
      lock (Gate) {
        var file = FileFor(key);
        if (!File.Exists(file)) { Cache.Remove(file); return new List<HistoryPoint>(); }
        Condensed cache;
        if (!Cache.TryGetValue(file, out cache)) Cache[file]=cache=new Condensed();
        using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
          // A file that shrank, or a cached line that vanished, means the file was
          // rewritten; either way the saved offset means nothing now.
          if (fs.Length < cache.Position || !TailMatches(fs, cache)) { cache.Position=0; cache.Rows.Clear(); cache.Tail=new byte[0]; }
          var bytes = new byte[fs.Length - cache.Position];
          fs.Seek(cache.Position, SeekOrigin.Begin);
          int read=0;
          while (read<bytes.Length) { int got=fs.Read(bytes, read, bytes.Length-read); if (got<=0) break; read+=got; }
          // Bytes after the last '\n' belong to an unfinished line. Position doesn't pass them, so
          // they are read again next time.
          int complete = read>0 ? Array.LastIndexOf(bytes, (byte)10, read-1) : -1;
          if (complete >= 0) {
            foreach (var line in Utf8.GetString(bytes,0,complete+1).Split('\n')) {
              var p = Parse(line.TrimEnd('\r'));
              // A row repeating the previous health on the same day is skipped.
              if (p != null) {
                var last = cache.Rows.Count>0 ? cache.Rows[cache.Rows.Count-1] : null;
                // Compared with the last kept row, so a day of unchanged health collapses to its
                // first reading. Two null healths also count as equal.
                if (last != null && p.Health == last.Health && p.Time.Date == last.Time.Date) continue;
                cache.Rows.Add(p);
              }
            }
            cache.Position += complete+1;
            // The old tail and up to 64 new bytes are joined, and the last 64 are kept. Example:
            // 64 old bytes plus 10 new ones keep 54 old and 10 new.
            int keep=Math.Min(64, complete+1); var combined=new byte[cache.Tail.Length+keep];
            Buffer.BlockCopy(cache.Tail,0,combined,0,cache.Tail.Length);
            Buffer.BlockCopy(bytes,complete+1-keep,combined,cache.Tail.Length,keep);
            int size=Math.Min(64, combined.Length);
            cache.Tail=new byte[size]; Buffer.BlockCopy(combined,combined.Length-size,cache.Tail,0,size);
          }
        }
        // A copy is returned because Trend sorts and appends to the list.
        return new List<HistoryPoint>(cache.Rows);
      }
    }

    static bool TailMatches(FileStream fs, Condensed c) {
      if (c.Tail.Length==0) return true; // nothing summarized yet, so the file can only be new
      // A tail longer than the consumed offset can't come from this file as cached, so it is
      // treated as a rewrite.
      if (c.Position < c.Tail.Length) return false;
      fs.Seek(c.Position-c.Tail.Length, SeekOrigin.Begin);
      var tail = new byte[c.Tail.Length];
      int read=0;
      while (read<tail.Length) { int got=fs.Read(tail,read,tail.Length-read); if (got<=0) return false; read+=got; }
      for (int i=0;i<tail.Length;i++) if (tail[i]!=c.Tail[i]) return false;
      return true;
    }

    /// <summary>
    /// Extra fields are ignored, and a bad numeric field becomes null rather than rejecting the
    /// row. Header and blank lines fail the date parse and return null. A 'Z' time comes back
    /// converted to local time.
    /// </summary>
    static HistoryPoint Parse(string line) {
      var f = line.Split(',');
      if (f.Length < 11) return null;
      DateTime ts;
      if (!DateTime.TryParse(f[0], Inv, DateTimeStyles.None, out ts)) return null;
      return new HistoryPoint {
        Time = ts, Health = I(f[1]), Temperature = I(f[2]), PowerOnHours = D(f[3]),
        DataWritten = D(f[4]), DataRead = D(f[5]), MediaErrors = D(f[6]),
        Reallocated = L(f[7]), Pending = L(f[8]), Spare = I(f[9]), Verdict = f[10]
      };
    }

    static string N(double? v) { return v.HasValue ? v.Value.ToString("R", Inv) : ""; }
    static string N(int? v) { return v.HasValue ? v.Value.ToString(Inv) : ""; }
    static string N(long? v) { return v.HasValue ? v.Value.ToString(Inv) : ""; }
    static int? I(string s) { int v; return int.TryParse(s, NumberStyles.Integer, Inv, out v)?(int?)v:null; }
    static long? L(string s) { long v; return long.TryParse(s, NumberStyles.Integer, Inv, out v)?(long?)v:null; }
    static double? D(string s) { double v; return double.TryParse(s, NumberStyles.Float, Inv, out v)?(double?)v:null; }
  }
}
