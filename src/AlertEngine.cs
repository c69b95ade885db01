/*
 * Compares a fresh SystemSnapshot with the MonitorState kept from the previous run, returns the
 * alerts worth raising, and updates that state in place for the next run. Evaluate walks each real
 * drive, builds a new DriveState through Snapshot (new readings plus the latched flags of the old
 * record), and checks health, error counters, temperature, free space, data-loss risk, wear-out
 * and the verdict. After that it handles vanished drives, fan, CPU and GPU sensors, and new
 * event-log entries. It then replaces state.Drives, advances LastEventTime and prepends the new
 * alerts to state.Alerts. On the first run there is no baseline, so change-based alerts such as
 * detected, vanished or event-log ones are skipped.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace StorageHealthMonitor {
    // Compares the current snapshot with the previously saved one and raises alerts for meaningful
    // changes only: a drive fails, a new media error appears, a drive overheats, a drive disappears.
    // Silence is the default so the log stays trustworthy.
    public class AlertEngine {
        /// <summary>
        /// Limit on state.Alerts: new alerts go to the front and anything past this count is cut
        /// off at the end of Evaluate.
        /// </summary>
        public const int MaxStoredAlerts = 500;

        /// <summary>
        /// Returns only this run's alerts. Drives, flags, LastEventTime and the alert history are
        /// written to the passed state object.
        /// </summary>
        public List<AlertRecord> Evaluate(SystemSnapshot snap, MonitorState state, AppSettings s) {
            var alerts = new List<AlertRecord>();
            bool first = !state.Initialized;
            var opts = CollectorOptions.From(s);
            // Keys match case-insensitively, and a duplicate key in the old list overwrites the
            // earlier entry.
            var oldByKey = new Dictionary<string, DriveState>(StringComparer.OrdinalIgnoreCase);
            foreach (var d in state.Drives) oldByKey[d.Key] = d;

            // ---- per-drive comparison ----------------------------------------
            var newDrives = new List<DriveState>();
            // Virtual drives and drives with an empty key are neither compared nor carried into
            // the new state.
            foreach (var d in snap.Drives.Where(x => !x.IsVirtual && x.Key.Length > 0)) {
                DriveState old;
                // old stays null for a drive with no stored record, which selects the "detected"
                // and first-run paths below.
                oldByKey.TryGetValue(d.Key, out old);
                // Every flag change below is written to ds, which replaces the old record once the
                // loop ends.
                var ds = Snapshot(d, old);
                string name = d.Title;
                // Marks where this drive's alerts begin, so the safety net can tell whether
                // something serious was already raised for it.
                int before = alerts.Count;
                var newRisk = ds.Risk;
                // A drive without a record counts as having had Good risk, so any Warning-or-worse
                // risk counts as a rise.
                var oldRisk = old == null ? Level.Good : old.Risk;

                // Skipped on the first run, when every drive is unknown, and for removable drives.
                if (old == null && !first && s.AlertDriveChanges && !d.IsRemovable) {
                    Add(alerts, snap, Level.Info, name, "Drive detected",
                        string.Concat(name, " is now being monitored.", d.HealthPercent.HasValue ? " Health " + d.HealthPercent.Value + "%." : ""));
                }

                if (old != null) {
                    // Only a drop alerts; a rise is silent. old.Health may be a value that
                    // Snapshot carried forward from earlier runs.
                    if (s.AlertHealthChange && d.HealthPercent.HasValue && old.Health.HasValue && d.HealthPercent.Value < old.Health.Value) {
                        int h = d.HealthPercent.Value;
                        // For example, with HealthCritical 10 and HealthWarning 50, h = 30 gives
                        // Warning and h = 60 gives Info.
                        Level lvl = h < s.HealthCritical ? Level.Critical : h < s.HealthWarning ? Level.Warning : Level.Info;
                        // An Info-level drop is held back when the data-loss risk was already
                        // Warning or higher both before and now, so the drive gets no minor note
                        // on top of a standing risk.
                        bool silent = s.AlertDataLoss && newRisk >= Level.Warning && oldRisk >= Level.Warning && lvl == Level.Info;
                        if (!silent) {
                            Add(alerts, snap, lvl, name, "Health is now " + h + "%",
                                string.Format("Health went from {0}% to {1}%. {2}", old.Health.Value, h, d.HealthNote));
                        }
                    }
                    if (s.AlertErrors) {
                        // Needs a stored count, so the first reading only sets the baseline.
                        if (d.Nvme != null && old.MediaErrors.HasValue && d.Nvme.MediaErrors > old.MediaErrors.Value) {
                            Add(alerts, snap, Level.Warning, name, "New media errors",
                                string.Format(CultureInfo.CurrentCulture, "The drive recorded {0:N0} new media/data integrity error(s) ({1:N0} in total). Make sure your backups are current.",
                                    d.Nvme.MediaErrors - old.MediaErrors.Value, d.Nvme.MediaErrors));
                        }
                        // Grew needs both values, so a counter seen for the first time sets a
                        // baseline without alerting. The "?? 0" is only a formatting fallback,
                        // because Grew already ensures old.Reallocated has a value.
                        if (Grew(d.Reallocated, old.Reallocated))
                            Add(alerts, snap, Level.Warning, name, "More reallocated sectors",
                                string.Format(CultureInfo.CurrentCulture, "Reallocated sectors went from {0:N0} to {1:N0}. A growing number means the drive surface is wearing out.",
                                    old.Reallocated ?? 0, d.Reallocated));
                        if (Grew(d.Pending, old.Pending))
                            Add(alerts, snap, Level.Warning, name, "Unreadable sectors found",
                                string.Format(CultureInfo.CurrentCulture, d.Pending == 1
                                    ? "{0:N0} sector is waiting to be reallocated because it could not be read reliably."
                                    : "{0:N0} sectors are waiting to be reallocated because they could not be read reliably.", d.Pending));
                        if (Grew(d.Uncorrectable, old.Uncorrectable))
                            Add(alerts, snap, Level.Critical, name, "Uncorrectable sectors",
                                string.Format(CultureInfo.CurrentCulture, "{0:N0} sector(s) could not be read or repaired. Back up this drive now.", d.Uncorrectable));
                        // Alerts only on bits that are newly set: old 0x01 and new 0x05 leave
                        // 0x04, so it alerts, while new 0x01 leaves 0 and stays silent. The
                        // message lists every current warning, not only the new ones.
                        if (d.Nvme != null && (d.Nvme.CriticalWarning & ~old.CriticalWarning) != 0)
                            Add(alerts, snap, Level.Critical, name, "The drive reports a critical warning",
                                string.Join(". ", d.Nvme.CriticalWarnings.ToArray()) + ". Back up this drive now.");
                        // Fires when the spare falls below the threshold, or is below it with no
                        // earlier value known. Staying below it does not repeat the alert.
                        if (d.Nvme != null && d.Nvme.AvailableSpare < d.Nvme.AvailableSpareThreshold
                            && (!old.Spare.HasValue || old.Spare.Value >= d.Nvme.AvailableSpareThreshold))
                            Add(alerts, snap, Level.Critical, name, "Spare capacity is too low",
                                string.Format("Spare capacity fell to {0}% (safe minimum {1}%). Back up this drive and replace it.", d.Nvme.AvailableSpare, d.Nvme.AvailableSpareThreshold));
                        // Only the change from not predicted to predicted alerts.
                        if (d.PredictFailure && !old.PredictFailure)
                            Add(alerts, snap, Level.Critical, name, "Drive failure predicted", "SMART predicts that this drive will fail. Back up its data now.");
                    }
                }

                // Temperature: escalation matters more than spam, so repeat an already-raised
                // warning only when the drive gets clearly worse.
                if (s.AlertTemperature && d.Temperature.HasValue) {
                    // tw is the warning limit and tc the critical limit, both worked out per drive
                    // by Collector from the options.
                    int tw = Collector.TemperatureLimit(d, opts);
                    int tc = Collector.TemperatureCriticalLimit(d, opts);
                    int t = d.Temperature.Value;
                    string temp = Fmt.Temp(t, s.Fahrenheit);
                    if (t >= tc) {
                        if (!ds.TempCritical) Add(alerts, snap, Level.Critical, name, "Drive is overheating",
                            string.Concat("The drive is at ", temp, ", at or above its critical temperature (", Fmt.Temp(tc, s.Fahrenheit),
                                "). It may slow down or shut off to protect itself. Check cooling now."));
                        // Critical also sets TempHigh, so cooling into the warning band does not
                        // add a "running hot" alert.
                        ds.TempCritical = ds.TempHigh = true;
                    } else if (t >= tw) {
                        // A drive that already raised any temperature alert is not warned again in
                        // this band.
                        bool repeat = ds.TempHigh;
                        if (!repeat)
                            Add(alerts, snap, Level.Warning, name, "Drive is running hot",
                                string.Concat("The drive is at ", temp, " (alert threshold ", Fmt.Temp(tw, s.Fahrenheit),
                                    "). Check that the PC's vents are clear and the fan works."));
                        ds.TempHigh = true;
                        // TempCritical clears only 3 degrees under the critical limit. With tc =
                        // 70, a reading of 67 keeps it and 66 clears it, so a drive hovering at
                        // the limit does not alert each run.
                        if (t < tc - 3) ds.TempCritical = false;
                    } else if (t <= tw - 5) {
                        // Both flags reset only at 5 degrees under the warning limit. With tw =
                        // 60, a reading of 56 leaves them as they were and 55 clears them.
                        ds.TempHigh = ds.TempCritical = false;
                    }
                }

                // Low space, one alert per volume going below the threshold.
                if (s.AlertLowSpace) {
                    // Volumes with no letter or no known free percentage are skipped, and their
                    // LowSpace entry is left as it was.
                    foreach (var v in d.Volumes.Where(x => x.Letter.Length > 0 && x.PercentFree.HasValue)) {
                        if (v.PercentFree.Value < s.LowSpacePercent) {
                            // LowSpace holds the letters already alerted, so a volume gets one
                            // alert per dip.
                            if (!ds.LowSpace.Contains(v.Letter)) {
                                Add(alerts, snap, Level.Warning, name, "Drive " + v.Letter + ": is nearly full",
                                    string.Format(CultureInfo.CurrentCulture, "Only {0} free ({1:0}%). Windows and apps slow down or fail when a drive fills up.",
                                        Fmt.Capacity(v.Free), v.PercentFree.Value));
                                ds.LowSpace.Add(v.Letter);
                            }
                        } else if (v.PercentFree.Value > s.LowSpacePercent + 2) {
                            // Re-arms only above threshold + 2. With a 10% threshold, 11% free
                            // keeps the letter and 12.5% removes it.
                            ds.LowSpace.Remove(v.Letter);
                        }
                    }
                }

                // Data-backup risk: the only unprompted notification of its kind. Raised when the
                // risk rises to a warning or worse.
                bool riskAlerted = false;
                // Only a rise alerts, so Warning to Critical alerts again, while a steady or
                // falling risk does not.
                if (s.AlertDataLoss && newRisk >= Level.Warning && newRisk > oldRisk) {
                    Add(alerts, snap, newRisk, name, newRisk == Level.Critical ? "High risk of losing data" : "Raised risk of losing data",
                        RiskMessage(d));
                    // Keeps the wear-out alert below from firing in the same run.
                    riskAlerted = true;
                }

                // Imminent wear-out, the other proactive warning.
                if (s.AlertHealthChange && d.Life != null && d.Life.Years.HasValue && !d.Life.IsMinimum) {
                    if (d.Life.Years.Value < 1.0) {
                        // LifeShort is set even when riskAlerted holds the alert back, so that
                        // wear-out alert is not raised on a later run either.
                        if (!ds.LifeShort && !riskAlerted)
                            Add(alerts, snap, Level.Warning, name, "Expected to wear out within a year",
                                string.Concat("Life expectancy: ", d.Life.Value, " (", d.Life.Basis, "). Plan a replacement and keep its data backed up."));
                        ds.LifeShort = true;
                    } else if (d.Life.Years.Value > 1.25) ds.LifeShort = false;
                }

                // Safety net: a potentially serious drive that nothing above announced at least gets
                // reminded. One alert every ReminderHours while the drive stays in trouble.
                bool serious = alerts.Skip(before).Any(a => a.Level >= Level.Warning);
                // A serious alert counts as a reminder and restarts the ReminderHours clock.
                if (serious && d.Verdict >= Level.Warning) ds.LastReminder = snap.Time;
                // On the first run, a drive already at Warning or worse gets one summary alert
                // unless something serious was already raised for it.
                if (old == null && first && d.Verdict >= Level.Warning && !serious) {
                    Add(alerts, snap, d.Verdict, name, d.Verdict == Level.Critical ? "Drive has a problem" : "Drive needs attention", TopFindings(d));
                    ds.LastReminder = snap.Time;
                }
                else if (old != null && d.Verdict > old.Verdict && d.Verdict >= Level.Warning) {
                    if (!serious) Add(alerts, snap, d.Verdict, name, d.Verdict == Level.Critical ? "Drive has a problem" : "Drive needs attention", TopFindings(d));
                    ds.LastReminder = snap.Time;
                }
                else {
                    // For example, with ReminderHours = 24 and the last reminder 25 hours ago, the
                    // drive is reminded again. A value of 0 turns reminders off.
                    if (old != null && d.Verdict >= Level.Warning && s.ReminderHours > 0
                        && (snap.Time - ds.LastReminder).TotalHours >= s.ReminderHours) {
                        // The reminder leads with data-loss risk when that is enabled and still at
                        // Warning or higher.
                        if (s.AlertDataLoss && newRisk >= Level.Warning) Add(alerts, snap, newRisk, name, "Data still at risk", RiskMessage(d));
                        else Add(alerts, snap, d.Verdict, name, "Still unresolved", TopFindings(d));
                        ds.LastReminder = snap.Time;
                    }
                    else if (old != null && d.Verdict < Level.Warning && old.Verdict >= Level.Warning) {
                        // Raised once, when the verdict falls from Warning or worse to below
                        // Warning.
                        Add(alerts, snap, Level.Good, name, "Back to normal", name + " no longer has problems that need attention.");
                    }
                    else if (s.AlertDataLoss && old != null && newRisk < oldRisk && oldRisk >= Level.Warning)
                        Add(alerts, snap, Level.Info, name, "Data-loss risk is lower now",
                            string.Concat("The risk of losing data on ", name, " is now ", DataLossRisk.LabelFor(newRisk).ToLowerInvariant(),
                                " (it was ", DataLossRisk.LabelFor(oldRisk).ToLowerInvariant(), ").")
                            + (d.Risk != null && d.Risk.Reasons.Count > 0 ? " " + d.Risk.Reasons.OrderByDescending(r => r.Level).First().Text + "." : ""));
                }

                // Every drive that passes the filter is stored, including removable ones.
                newDrives.Add(ds);
            }

            // Drives that were there before and are gone now, reported once; a single miss is
            // carried over silently in case the drive returns.
            if (!first) {
                // No drives at all points to a failed collection, so every old record is kept
                // unchanged.
                bool noneCollected = newDrives.Count == 0;
                foreach (var old in state.Drives) {
                    // Removable drives that are gone are dropped from state without any alert.
                    if (old.Removable) continue;
                    bool stillThere = newDrives.Any(c => string.Equals(c.Key, old.Key, StringComparison.OrdinalIgnoreCase));
                    if (stillThere) continue;
                    if (noneCollected) { newDrives.Add(old); continue; } // collection problem, not a real loss
                    // Missed is counted on the carried record, so the first miss is silent and the
                    // second one alerts and drops the drive. Snapshot does not copy Missed, so a
                    // drive that comes back starts counting again from the DriveState default.
                    if (++old.Missed < 2) { newDrives.Add(old); continue; }
                    // The drive is dropped even when AlertDriveChanges is off.
                    if (s.AlertDriveChanges) Add(alerts, snap, Level.Warning, old.Title, "Drive no longer detected",
                        old.Title + " has disappeared. If you didn't remove it, it may have failed or come loose. Check your backups and its connection.");
                }
            }

            // ---- temperatures not tied to a particular drive -----------------
            if (s.AlertTemperature) {
                // A fan that has stopped, so the computer can shut itself down before it overheats.
                foreach (var f in snap.Sensors.Where(x => x.Group == "Fan" && x.Source == "HP BIOS")) {
                    // StoppedFans latches by sensor name, giving one alert per stop. Any
                    // non-critical reading clears the entry.
                    if (f.Level == Level.Critical) {
                        if (!state.StoppedFans.Contains(f.Name)) {
                            // An empty drive name marks an alert for the whole system. " Speed" is
                            // removed from the sensor name to build the title.
                            Add(alerts, snap, Level.Critical, "", f.Name.Replace(" Speed", "") + " has stopped",
                                string.Concat("The computer reports the fan as '", f.State,
                                    "'. Save your work and shut the computer down to avoid overheating, then check that the fan isn't blocked or disconnected."));
                            state.StoppedFans.Add(f.Name);
                        }
                    } else state.StoppedFans.Remove(f.Name);
                }
                // Processor and graphics card, as "very hot" even without a per-drive limit.
                foreach (bool cpu in new[] { true, false }) {
                    // Takes the hottest matching sensor. CPU sensors match by name containing
                    // "CPU", and GPU sensors by the "nvidia-smi" source.
                    var temp = snap.Sensors
                        .Where(x => x.Group == "Temperature" && x.Reading.HasValue
                            && (cpu ? x.Name.IndexOf("CPU", StringComparison.OrdinalIgnoreCase) >= 0
                                   : x.Source == "nvidia-smi"))
                        .OrderByDescending(x => x.Reading.Value).FirstOrDefault();
                    // With no reading, the hot flag keeps its old value.
                    if (temp == null) continue;
                    int lim = cpu ? 95 : 90;
                    bool was = cpu ? state.CpuHot : state.GpuHot;
                    // There is 10 degrees of hysteresis. A CPU turns hot at 95 and stays hot while
                    // it is at 85 or above, so 86 keeps the flag and 84 clears it.
                    bool now = temp.Reading.Value >= lim || (was && temp.Reading.Value >= lim - 10);
                    if (now && !was)
                        Add(alerts, snap, Level.Warning, "", (cpu ? "The CPU" : "The graphics card") + " is very hot",
                            string.Concat(cpu ? "CPU" : "Graphics card", " temperature is ", Fmt.Temp((int)temp.Reading.Value, s.Fahrenheit),
                                ". Check that the vents are clear and the fans are working; the computer slows itself down when it gets this hot."));
                    if (cpu) state.CpuHot = now; else state.GpuHot = now;
                }
            }

            // ---- storage events in the Windows logs --------------------------
            if (!first && s.AlertEvents) {
                // Only events of Warning or worse with a known meaning that are newer than the
                // last one already seen.
                var fresh = snap.Events.Where(e => e.Meaning.Length > 0 && e.Severity >= Level.Warning
                    && e.Time > state.LastEventTime).ToList();
                if (fresh.Count > 0) {
                    // The check is a case-sensitive substring test. Two harmless events become
                    // Info, while three or more take the highest severity among them.
                    bool harmless = fresh.All(e => e.Meaning.Contains("reset") || e.Meaning.Contains("retried"));
                    var sev = (harmless && fresh.Count < 3) ? Level.Info : fresh.Max(e => e.Severity);
                    // Identical meaning and location are grouped as "x N", and at most three
                    // groups are described, all in a single alert.
                    var descriptions = fresh.GroupBy(e => e.Meaning + (e.Where.Length > 0 ? " (" + e.Where + ")" : "")).Select(g =>
                        g.Key + (g.Count() > 1 ? " x" + g.Count() : "")).Take(3).ToArray();
                    Add(alerts, snap, sev, "", fresh.Count == 1 ? "New storage error in the event log" : fresh.Count + " new storage errors in the event log",
                        string.Join("; ", descriptions) + ".");
                }
            }
            var newest = snap.Events.Count > 0 ? snap.Events.Max(e => e.Time) : DateTime.MinValue;
            // On the first run the mark is set to the snapshot time, so older log history is never
            // reported. It moves even when AlertEvents is off, so turning the setting on later
            // does not report a backlog.
            if (first) state.LastEventTime = snap.Time; else if (newest > state.LastEventTime) state.LastEventTime = newest;

            state.Drives = newDrives;
            state.Initialized = true;
            // Inserting in reverse puts this run's alerts at the front in their original order.
            foreach (var a in alerts.AsEnumerable().Reverse()) state.Alerts.Insert(0, a);
            // Drops the oldest alerts beyond MaxStoredAlerts.
            if (state.Alerts.Count > MaxStoredAlerts) state.Alerts.RemoveRange(MaxStoredAlerts, state.Alerts.Count - MaxStoredAlerts);
            return alerts;
        }

        /// <summary>
        /// Builds the record stored for the next run: current readings, with gaps and latched flags
        /// filled from old when there is one.
        /// </summary>
        static DriveState Snapshot(DriveSnapshot d, DriveState old) {
            var ds = new DriveState {
                Key = d.Key,
                Title = d.Title,
                Removable = d.IsRemovable,
                Health = d.HealthPercent,
                MediaErrors = d.Nvme != null ? d.Nvme.MediaErrors : (double?)null,
                Reallocated = d.Reallocated,
                Pending = d.Pending,
                Uncorrectable = d.Uncorrectable,
                CriticalWarning = d.Nvme != null ? d.Nvme.CriticalWarning : 0,
                Spare = d.Nvme != null ? d.Nvme.AvailableSpare : (int?)null,
                PredictFailure = d.PredictFailure,
                Verdict = d.Verdict,
                Risk = d.Risk != null ? d.Risk.Level : Level.Good,
            };
            if (old != null) {
                // These trend counters cannot be measured if a scan is denied one run (for example a
                // USB drive), so carry the last known value rather than reporting a spurious change.
                if (ds.Health == null) ds.Health = old.Health;
                if (ds.MediaErrors == null) ds.MediaErrors = old.MediaErrors;
                if (ds.Reallocated == null) ds.Reallocated = old.Reallocated;
                if (ds.Pending == null) ds.Pending = old.Pending;
                if (ds.Uncorrectable == null) ds.Uncorrectable = old.Uncorrectable;
                if (ds.Spare == null) ds.Spare = old.Spare;
                // The latch flags and the reminder time always come from old. LowSpace is copied
                // into a new list, so the old record stays unchanged.
                ds.TempHigh = old.TempHigh;
                ds.TempCritical = old.TempCritical;
                ds.LifeShort = old.LifeShort;
                ds.LowSpace = new List<string>(old.LowSpace);
                ds.LastReminder = old.LastReminder;
            }
            return ds;
        }

        /// <summary>
        /// True only when both values are known and the count went up. Equal, lower or unknown
        /// values give false.
        /// </summary>
        static bool Grew(long? now, long? before) { return now != null && before != null && now.Value > before.Value; }

        static string RiskMessage(DriveSnapshot d) {
            // NearlyEmpty takes precedence over Critical when the advice is chosen.
            string advice = d.Risk.NearlyEmpty ? "Don't store important files or backups on this drive."
                : d.Risk.Level == Level.Critical ? "Copy anything important on this drive somewhere else now."
                : "Make sure everything important on this drive is backed up.";
            // Adds up to two reasons of Warning or worse, highest level first.
            var why = d.Risk.Reasons.Where(r => r.Level >= Level.Warning).OrderByDescending(r => r.Level).Take(2).Select(r => r.Text + ".").ToArray();
            return advice + " " + string.Join(" ", why);
        }

        static string TopFindings(DriveSnapshot d) {
            var top = d.Findings.Where(f => f.Level >= Level.Warning).OrderByDescending(f => f.Level).Take(2)
                .Select(f => f.Text).ToArray();
            // Falls back to the label of the verdict when no finding reaches Warning.
            return top.Length > 0 ? string.Join(" ", top) : Levels.Label(d.Verdict);
        }

        static void Add(List<AlertRecord> alerts, SystemSnapshot snap, Level level, string drive, string title, string message) {
            // Every alert is stamped with the snapshot time rather than the time it was evaluated.
            alerts.Add(new AlertRecord { Time = snap.Time, Level = level, Drive = drive, Title = title, Message = message });
        }
    }
}
