using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace StorageHealthMonitor
{
    // Finds the files that sit on or next to the damaged areas of a disk

    public static class FilesAtRisk
    {
        // How close to a damaged area a file has to sit to count as at risk
        public const long Margin = 1048576;
        // At most this many files are listed per drive
        public const int MaxFiles = 10000;

        // The damaged areas a disk is known to have, as one value
        public static string Signature(DriveSnapshot d)
        {
            // Duplicates are removed and the rest sorted ordinally, so the same set of areas gives
            // the same signature whatever order the disk reports them in.
            string all = string.Join(";", d.BadAreas
                .Select(a => a.Lba.ToString(CultureInfo.InvariantCulture) + "+" +
                    a.Sectors.ToString(CultureInfo.InvariantCulture))
                .Distinct().OrderBy(x => x, StringComparer.Ordinal));
            // The hash keeps the stored value short however many areas a disk has.
            using (var sha = SHA1.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(all)));
        }

        // Drives whose lookup is due: when forced, weekly for drives with damaged areas,
        // or when their damaged areas changed since the last lookup
        public static List<DriveSnapshot> Due(SystemSnapshot snap, ProtectionState state, bool force)
        {
            bool weekly = (DateTime.Now - state.LastLookup).TotalDays >= 7.0;
            return snap.Drives
                .Where(d => !d.IsVirtual && d.Accessible && d.Number != null && d.Key.Length > 0)
                .Where(d => d.BadAreas.Count > 0 || state.AtRisk.Any(f => f.DriveKey == d.Key) ||
                    state.LookupOf(d.Key) != null)
                .Where(d => force || (weekly && d.BadAreas.Count > 0) ||
                    state.LookupOf(d.Key) != Signature(d))
                .ToList();
        }

        public class DriveLookup
        {
            public string Key = "";
            public string Name = "";
            public string Signature = "";
            public string Error;
            public List<AffectedFile> Files = new List<AffectedFile>();
            public int Outside;
        }

        // Looks up the damaged areas of each disk and names the files on them
        public static List<DriveLookup> LookUp(List<DriveSnapshot> drives, Func<bool> cancelled, Action<string> progress)
        {
            var result = new List<DriveLookup>();
            foreach (var d in drives)
            {
                if (cancelled()) break;
                var found = new DriveLookup { Key = d.Key, Name = d.ShortName, Signature = Signature(d) };
                if (d.BadAreas.Count > 0)
                    try
                    {
                        // A disk reporting no sector size is treated as having 512-byte sectors.
                        BadAreaFinder.Result done = BadAreaFinder.FindFiles(d.Number.Value,
                            (int)(d.LogicalSectorSize ?? 512), d.BadAreas, Margin, cancelled, progress);
                        // A lookup stopped part way is not added, so Apply never replaces a
                        // drive's list with a partial one.
                        if (cancelled()) break;
                        // Only paths on a lettered drive; files on a damaged area come first
                        found.Files = done.Files.Where(f => f.Path.Length > 2 && f.Path[1] == ':')
                            .OrderBy(f => f.Near).Take(MaxFiles).ToList();
                        found.Outside = done.NotInFiles.Count;
                    }
                    catch (Exception ex)
                    {
                        // The drive is still returned with its error, so Apply keeps its earlier
                        // list instead of emptying it.
                        found.Error = ex.Message;
                        AppLog.Write("Finding the files on the trouble spots of " + d.ShortName + " failed: " + ex);
                    }
                result.Add(found);
            }
            return result;
        }

        // Adds the found files to the state and returns the brand-new ones (the ones to notify about)
        public static List<AtRiskFile> Apply(ProtectionState state, List<DriveLookup> lookups)
        {
            var fresh = new List<AtRiskFile>();
            foreach (DriveLookup l in lookups)
            {
                // A failed drive keeps its old files and signature, so it is due again on the next
                // check.
                if (l.Error != null)
                {
                    state.LookupError = l.Name + ": " + l.Error;
                    continue;
                }
                // Only the first entry per path is kept, compared without case, so duplicate
                // entries for one path never make the dictionary throw.
                Dictionary<string, AtRiskFile> old = state.AtRisk.Where(f => f.DriveKey == l.Key)
                    .GroupBy(f => f.Path, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
                // Every entry for this drive is dropped and rebuilt below, so files no longer
                // found disappear unless the moved rule keeps them.
                state.AtRisk.RemoveAll(f => f.DriveKey == l.Key);
                HashSet<string> found = new HashSet<string>(l.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
                // Files moved within the last 30 days stay listed even when they are not found again
                state.AtRisk.AddRange(old.Values.Where(f => !found.Contains(f.Path)
                    && f.Moved == "moved" && f.MovedAt != null && (DateTime.Now - f.MovedAt.Value).TotalDays <= 30));
                foreach (AffectedFile af in l.Files)
                {
                    // A path already listed keeps its original Found time and is not counted as
                    // fresh, so each file is alerted about once.
                    if (!old.TryGetValue(af.Path, out AtRiskFile f))
                    {
                        f = new AtRiskFile { Path = af.Path, DriveKey = l.Key, Found = DateTime.Now };
                        fresh.Add(f);
                    }
                    else if (f.Moved == "moved" && !af.Near)
                    {
                        f.Moved = ""; // on a damaged area again: the earlier move no longer counts
                        f.MoveDetail = "";
                    }
                    f.Drive = l.Name;
                    f.Near = af.Near;
                    f.Kind = af.Kind;
                    f.Problem = af.Near ? "Next to a damaged area"
                        : (af.Kind == "slow" ? "On a slow area: " : "On a damaged area: ") + af.Source;
                    state.AtRisk.Add(f);
                }
                // Stored only after success, so the next Due call skips this drive until its areas
                // change or a week passes.
                state.SetLookup(l.Key, l.Signature);
                // A drive that failed in the same batch keeps its error shown.
                if (lookups.All(x => x.Error == null)) state.LookupError = "";
            }
            // Only drives looked up in this call count; a drive not in this batch adds nothing.
            state.Outside = lookups.Where(l => l.Error == null).Sum(l => l.Outside);
            state.LastLookup = DateTime.Now;
            return fresh;
        }

        // One alert per drive about its fresh files: a damaged area is a danger, a slow one a warning
        public static List<AlertRecord> Alerts(List<AtRiskFile> fresh, string action)
        {
            var alerts = new List<AlertRecord>();
            foreach (var g in fresh.GroupBy(f => f.Drive))
            {
                // Files on an area count as danger even when the area is only slow; the level
                // depends on damaged alone.
                int danger = g.Count(f => !f.Near);
                int near = g.Count(f => f.Near);
                // A drive with only slow or nearby files gets a warning, not a danger.
                bool damaged = g.Any(f => !f.Near && f.Kind != "slow");
                string text = danger > 0
                    ? Protection.Plural(danger, "file sits", "files sit") +
                        (damaged ? " on damaged or hard-to-read areas" : " on areas that are slow to read") + " of " + g.Key +
                        (near > 0 ? ", and " + Protection.Plural(near, "is", "are") + " right next to them" : "")
                    : Protection.Plural(near, "file is", "files are") + " right next to damaged areas of " + g.Key;
                alerts.Add(new AlertRecord { Time = DateTime.Now, Level = damaged ? StorageHealthMonitor.Level.Critical : StorageHealthMonitor.Level.Warning,
                    Drive = g.Key, Title = "Files at risk found", Message = text + ". " + action });
            }
            return alerts;
        }
    }
}
