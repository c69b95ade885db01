/*
 * Turns a SystemSnapshot into two outputs: a plain-text report and a JSON string. Build writes a
 * header of machine facts, the overall level and the drives at raised risk, then one section per
 * drive, then recognized storage events. Line pads every label to a fixed column, so values line
 * up. BuildJson joins strings by hand, using Notifier.Json for text and a local formatter for
 * numbers, and covers only part of what the text report shows. Neither method keeps state between
 * calls.
 */
using System;
using System.Linq;
using System.Text;
using System.Globalization;

namespace StorageHealthMonitor
{
    public static class ReportWriter
    {
        /// <summary>
        /// The fahrenheit flag only changes the temperature line. Counters and volumes are
        /// formatted in the current culture, while the SMART table uses the invariant culture.
        /// </summary>
        public static string Build(SystemSnapshot snap, bool fahrenheit)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Keepwell report");
            // Sixty characters wide, the same as the dash underline under each drive title.
            sb.AppendLine(new string('=', 60));
            // The machine model is added in parentheses only when it is non-empty, so an unknown
            // model leaves just the computer name.
            Line(sb, "Computer", snap.ComputerName + (snap.Machine.Length > 0 ? " (" + snap.Machine + ")" : ""));
            Line(sb, "Windows", snap.OperatingSystem);
            Line(sb, "Checked", Fmt.Stamp(snap.Time) + (snap.Elevated ? "  (administrator: full checks)" : "  (not administrator: some checks skipped)"));
            Line(sb, "Overall", Levels.Label(snap.Overall));
            // Only drives at Warning or above are listed; drives with no Risk are left out of
            // the summary.
            var at = snap.Drives.Where(d => d.Risk != null && d.Risk.Level >= Level.Warning).ToList();
            // Each listed drive appears as its short name plus its lowercased risk label, and the
            // drives are joined with commas in snapshot order.
            Line(sb, "Data-loss risk", at.Count == 0 ? "no drive shows a raised risk"
                : string.Join(", ", at.Select(d => d.ShortName + " " + d.Risk.Label.ToLowerInvariant()).ToArray()));
            // General findings go straight under the header, each shown as a bracketed level label
            // followed by its text.
            foreach (Finding f in snap.General)
                sb.AppendLine("  - [" + Levels.Label(f.Level) + "] " + f.Text);

            foreach (DriveSnapshot d in snap.Drives)
            {
                sb.AppendLine();
                sb.AppendLine(d.Title);
                sb.AppendLine(new string('-', 60));
                Line(sb, "Status", Levels.Label(d.Verdict));
                // A missing percentage reads "not reported", and its source is shown in
                // parentheses only when one is known.
                Line(sb, "Health", d.HealthPercent.HasValue
                    ? d.HealthPercent.Value + "%" + (d.HealthSource.Length > 0 ? "  (" + d.HealthSource + ")" : "")
                    : "not reported");
                // An empty label pads to 20 spaces, so this note continues under the value column
                // of the line above.
                if (d.HealthNote.Length > 0) Line(sb, "", d.HealthNote);
                if (d.Life != null)
                {
                    Line(sb, "Life expectancy", d.Life.Value + (d.Life.Basis.Length > 0 ? "  (" + d.Life.Basis + ")" : ""));
                    Line(sb, "", d.Life.Detail);
                }
                if (d.Risk != null)
                {
                    Line(sb, "Data-loss risk", d.Risk.Label);
                    // The most severe reasons come first. OrderByDescending is stable, so reasons
                    // of equal level keep their original order.
                    foreach (Finding f in d.Risk.Reasons.OrderByDescending(x => x.Level))
                        Line(sb, "", "- " + f.Text + ".");
                    Line(sb, "", "What to do: " + d.Risk.Advice);
                    if (d.Risk.Note.Length > 0) Line(sb, "", d.Risk.Note);
                }
                Line(sb, "Model", d.Model);
                Line(sb, "Serial number", d.Serial);
                // The Windows ID is printed only when it differs from the serial, which avoids
                // showing the same value twice.
                if (d.WindowsId.Length > 0 && d.WindowsId != d.Serial) Line(sb, "Windows ID", d.WindowsId);
                Line(sb, "Firmware", d.Firmware);
                // A media type of "Unspecified" is dropped, and Trim removes the space left
                // behind. For example, "NVMe Unspecified" becomes "NVMe".
                string kind = (d.BusType + " " + (d.MediaType == "Unspecified" ? "" : d.MediaType)).Trim();
                Line(sb, "Interface", kind + (d.Interface.Length > 0 ? " - " + d.Interface : ""));
                Line(sb, "Capacity", Fmt.Capacity(d.Size));
                // The warning and critical thresholds are appended only when a warning threshold
                // is present.
                if (d.Temperature.HasValue)
                    Line(sb, "Temperature", Fmt.Temp(d.Temperature, fahrenheit)
                        + (d.TemperatureWarning.HasValue ? "  (warning " + Fmt.Temp(d.TemperatureWarning, fahrenheit)
                           + ", critical " + Fmt.Temp(d.TemperatureCritical, fahrenheit) + ")" : ""));
                if (d.PowerOnHours.HasValue) Line(sb, "Power-on time", Fmt.Hours(d.PowerOnHours));
                if (d.PowerCycles.HasValue) Line(sb, "Power cycles", Fmt.Num(d.PowerCycles));
                if (d.UnsafeShutdowns.HasValue) Line(sb, "Unsafe shutdowns", Fmt.Num(d.UnsafeShutdowns));
                if (d.DataWrittenBytes.HasValue) Line(sb, "Data written", Fmt.Data(d.DataWrittenBytes));
                if (d.DataReadBytes.HasValue) Line(sb, "Data read", Fmt.Data(d.DataReadBytes));
                if (d.Nvme != null)
                {
                    Line(sb, "Spare capacity", d.Nvme.AvailableSpare + "% (safe minimum " + d.Nvme.AvailableSpareThreshold + "%)");
                    Line(sb, "Media errors", Fmt.Num(d.Nvme.MediaErrors));
                    Line(sb, "Error log entries", Fmt.Num(d.Nvme.ErrorLogEntries));
                    Line(sb, "Critical warnings", d.Nvme.CriticalWarnings.Count == 0 ? "none" : string.Join("; ", d.Nvme.CriticalWarnings.ToArray()));
                }
                if (d.Counters != null)
                {
                    WindowsCounters c = d.Counters;
                    // A missing wear value is shown as a dash rather than a percentage.
                    Line(sb, "Windows counters", string.Format(CultureInfo.CurrentCulture,
                        "wear {0}, uncorrected read/write errors {1}/{2}, slowest read/write/flush {3}/{4}/{5} ms",
                        c.Wear.HasValue ? c.Wear.Value + "%" : "–",
                        Fmt.Num(c.ReadErrorsUncorrected), Fmt.Num(c.WriteErrorsUncorrected),
                        Fmt.Num(c.ReadLatencyMaxMs), Fmt.Num(c.WriteLatencyMaxMs), Fmt.Num(c.FlushLatencyMaxMs)));
                }
                // This heading is written even when the drive has no findings.
                sb.AppendLine("Findings:");
                foreach (Finding f in d.Findings)
                    sb.AppendLine("  - [" + Levels.Label(f.Level) + "] " + f.Text);
                if (d.Smart.Count > 0)
                {
                    sb.AppendLine("SMART attributes:");
                    // The column widths match the format below: a three-wide ID, a 34-wide
                    // left-aligned name, and four-wide Cur, Wst and Thr columns.
                    sb.AppendLine("   ID  Attribute                           Cur  Wst  Thr  Raw");
                    // Any attribute whose status is not Good gets its level label added in angle
                    // brackets, and a missing threshold prints as "-".
                    foreach (SmartAttribute a in d.Smart)
                        sb.AppendLine(string.Format(CultureInfo.InvariantCulture,
                            "  {0,3}  {1,-34} {2,4} {3,4} {4,4}  {5}{6}",
                            a.Id, a.Name, a.Current, a.Worst, a.Threshold.HasValue ? a.Threshold.Value.ToString(CultureInfo.InvariantCulture) : "-",
                            a.Raw, a.Status == Level.Good ? "" : "  <" + Levels.Label(a.Status) + ">"));
                }
                if (d.Volumes.Count > 0)
                {
                    sb.AppendLine("Volumes:");
                    // The free percentage is rounded to a whole number, so 12.6 shows as "13%".
                    // The BitLocker state and a pending disk check are added only when present.
                    foreach (VolumeInfo v in d.Volumes)
                        sb.AppendLine(string.Format(CultureInfo.CurrentCulture, "  {0,-18} {1,-6} {2,10}  {3,10} free ({4})  {5}{6}{7}",
                            v.Name + (v.Label.Length > 0 ? " " + v.Label : ""),
                            v.FileSystem, Fmt.Capacity(v.Size), Fmt.Capacity(v.Free),
                            v.PercentFree.HasValue ? v.PercentFree.Value.ToString("0", CultureInfo.CurrentCulture) + "%" : "–",
                            v.Health, v.BitLocker.Length > 0 ? "  BitLocker: " + v.BitLocker : "",
                            (v.Dirty.HasValue && v.Dirty.Value) ? "  disk check pending" : ""));
                }
            }

            // Only events with a recognized meaning are shown, and at most 50 of them, in snapshot
            // order. The section is left out entirely when no event has a meaning.
            if (snap.Events.Any(e => e.Meaning.Length > 0))
            {
                sb.AppendLine();
                sb.AppendLine("Recognized storage events in the last " + snap.EventDays + " days");
                sb.AppendLine(new string('-', 60));
                foreach (StorageEvent e in snap.Events.Where(x => x.Meaning.Length > 0).Take(50))
                    sb.AppendLine("  " + Fmt.Stamp(e.Time) + "  " + (e.Where.Length > 0 ? e.Where + "  " : "") + e.Meaning + "  [" + e.Provider + " " + e.Id + "]");
            }
            return sb.ToString();
        }

        /// <summary>The same picture as JSON.</summary>
        public static string BuildJson(SystemSnapshot snap)
        {
            // N prints up to three decimals with invariant formatting, so 1.23456 becomes "1.235",
            // and a missing value becomes the JSON literal null.
            Func<string, string> J = Notifier.Json;
            Func<double?, string> N = v => v.HasValue ? v.Value.ToString("0.###", CultureInfo.InvariantCulture) : "null";
            // The drive objects are built lazily and produced only when ToArray runs in the final
            // join. Unlike the text report, risk reasons keep their original order, a drive with
            // no risk gets an empty array, and volumes without a drive letter are left out.
            var drives = snap.Drives.Select(d =>
                "{\"number\":" + (d.Number.HasValue ? d.Number.Value.ToString(CultureInfo.InvariantCulture) : "null")
                + ",\"name\":" + J(d.ShortName)
                + ",\"model\":" + J(d.Model)
                + ",\"serial\":" + J(d.Serial)
                + ",\"firmware\":" + J(d.Firmware)
                + ",\"bus\":" + J(d.BusType)
                + ",\"media\":" + J(d.MediaType)
                + ",\"sizeBytes\":" + N(d.Size)
                + ",\"status\":" + J(Levels.Label(d.Verdict))
                + ",\"healthPercent\":" + N(d.HealthPercent)
                + ",\"temperatureC\":" + N(d.Temperature)
                + ",\"powerOnHours\":" + N(d.PowerOnHours)
                + ",\"dataWrittenBytes\":" + N(d.DataWrittenBytes)
                + ",\"dataLossRisk\":" + (d.Risk == null ? "null" : J(d.Risk.Label))
                + ",\"riskReasons\":[" + (d.Risk == null ? "" : string.Join(",",
                    d.Risk.Reasons.Select(r => J(r.Text)).ToArray())) + "]"
                + ",\"lifeExpectancy\":" + (d.Life == null ? "null" : J(d.Life.Value))
                + ",\"lifeExpectancyYears\":" + (d.Life == null ? "null" : N(d.Life.Years))
                + ",\"findings\":[" + string.Join(",", d.Findings.Select(f =>
                    "{\"level\":" + J(Levels.Label(f.Level)) + ",\"text\":" + J(f.Text) + "}").ToArray()) + "]"
                + ",\"volumes\":[" + string.Join(",", d.Volumes.Where(v => v.Letter.Length > 0).Select(v =>
                    "{\"letter\":" + J(v.Letter) + ",\"sizeBytes\":" + N(v.Size) + ",\"freeBytes\":" + N(v.Free)
                    + ",\"health\":" + J(v.Health) + ",\"bitLocker\":" + J(v.BitLocker) + "}").ToArray()) + "]"
                + "}");
            // The check time uses the round-trip "o" format, so it parses back to the exact same
            // instant.
            return "{\"computer\":" + J(snap.ComputerName)
                + ",\"model\":" + J(snap.Machine)
                + ",\"windows\":" + J(snap.OperatingSystem)
                + ",\"checked\":" + J(snap.Time.ToString("o", CultureInfo.InvariantCulture))
                + ",\"administrator\":" + (snap.Elevated ? "true" : "false")
                + ",\"overall\":" + J(Levels.Label(snap.Overall))
                + ",\"drives\":[" + string.Join(",", drives.ToArray()) + "]}";
        }

        /// <summary>
        /// Appends the label with a colon and pads it to 20 characters, then adds the value. Labels
        /// of 20 characters or more are not shortened, so their value follows with no gap.
        /// </summary>
        private static void Line(StringBuilder sb, string label, string value)
        {
            sb.AppendLine((label.Length > 0 ? label + ":" : "").PadRight(20) + value);
        }
    }
}
