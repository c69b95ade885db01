using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace StorageHealthMonitor
{
    // Reads the collected snapshot into plain-language findings. No further
    // WMI access: everything here works off the data the collector gathered.
    public static class Assessment
    {
        static readonly CultureInfo Ui = CultureInfo.CurrentCulture;

        // Returns true when the wear pace itself produced a Warning or
        // Critical finding.
        // Principle: only what the data supports. Slow wear is normal aging
        // at any age; a drive that is genuinely dying shows an abnormal pace
        // or a pace that uses up its health within a year.
        public static bool AddTrendFindings(DriveSnapshot d, WearTrend t)
        {
            if (!d.HealthPercent.HasValue) return false;
            // Only an episode that is over, or one with no pace yet, is reported here; an ongoing
            // one with a pace shows up through Abnormal below, so it is never reported twice.
            if (PastEpisode(t))
                d.Findings.Add(new Finding(PastLevel(t.Episode, d.LastTest),
                    Capitalize(EpisodeText(t.Episode, d)) + TestedAfter(t.Episode, d.LastTest)
                    + ". That is far faster than normal wear and can mean a firmware fault or "
                    + "failing memory. Keep a backup of anything important on this drive; the "
                    + "monitor alerts you if health starts falling fast again."));

            // An episode on its own never counts as a pace finding, so it returns false even after
            // adding a bullet.
            if (!t.PointsPerDay.HasValue) return false;
            // Days until 0% at the measured pace. Example: 80% at 0.5 points a day gives 160 days,
            // which falls in the Warning band of under 365.
            double depletion = d.HealthPercent.Value / t.PointsPerDay.Value;
            string pace = "Health fell from " + t.PaceStartHealth + "% to " + d.HealthPercent.Value
                + "% in the last " + Duration(t.PaceDays);
            // Left out at 0%, because the sentence would promise a future that has already
            // arrived.
            string reaches0 = d.HealthPercent.Value == 0 ? "" :
                " At this pace it reaches 0% in " + Span(depletion, false) + ".";

            if (t.Abnormal)
            {
                d.Findings.Add(new Finding(depletion < 90 ? Level.Critical : Level.Warning, pace
                    + WrittenPhrase(t) + ". That is far faster than normal wear and usually means a "
                    + "firmware fault or failing memory." + reaches0
                    + " Don't keep important data only on this drive."));
                return true;
            }
            if (depletion < 365)
            {
                d.Findings.Add(new Finding(depletion < 90 ? Level.Critical : Level.Warning, pace + "."
                    + reaches0 + " Plan a replacement and keep backups current."));
                return true;
            }
            return false;
        }

        // True when the drive has suffered an abnormal wear episode that is
        // over, or that is still going on while no pace estimate is available.
        public static bool PastEpisode(WearTrend t)
            => t.Episode != null && (t.Episode.Ongoing == false || !t.PointsPerDay.HasValue);

        /// <summary>
        /// Only a Replace verdict from the past 365 days counts; older failures no longer drive
        /// Critical findings.
        /// </summary>
        static bool RecentFailedTest(DriveTestRecord test)
            => test?.Verdict == TestVerdict.Replace
               && (DateTime.Now - test.Time).TotalDays <= 365;

        // An episode magnitude is observational, it can't tell which part was
        // real loss and which was a measurement step, so its severity leans
        // on what happened after: a test that passes afterwards supports "it
        // was measurement" once a week has passed, and after 30 days the
        // episode is history, reported softly instead of driving the risk
        // rating high for the whole drive life.
        static Level PastLevel(WearEpisode e, DriveTestRecord test)
        {
            // A passing test counts only once it came after the episode ended and a week has
            // passed; otherwise the 30-day window decides.
            if (PassedAfter(e, test) && e.SinceDays >= 7) return Level.Info;
            return e.SinceDays <= 30 ? Level.Warning : Level.Info;
        }

        static bool PassedAfter(WearEpisode e, DriveTestRecord test)
            => test != null && test.Passed && test.Time > e.End;

        // Lets technically minded users match the bullet with the drive-test
        // row they saw earlier on the page.
        static string TestedAfter(WearEpisode e, DriveTestRecord test)
            => PassedAfter(e, test)
                ? $"; a drive test on {test.Time.ToString("d MMMM", CultureInfo.InvariantCulture)} passed"
                : "";

        // Only a genuine replace verdict from a recent drive test supports
        // adding the test result here.
        public static void AddTestFindings(DriveSnapshot d)
        {
            if (RecentFailedTest(d.LastTest))
                d.Findings.Add(new Finding(Level.Critical,
                    $"{TestProblem(d.LastTest)}. Copy what you need with Rescue data, and replace the drive."));
        }

        static string TestProblem(DriveTestRecord test)
            => "The drive test on " + test.Time.ToString("d MMMM yyyy", CultureInfo.InvariantCulture)
               + " found problems" + (test.Problems.Count > 0
                   ? ": " + test.Problems[0].TrimEnd('.') : "");

        static string EpisodeText(WearEpisode e, DriveSnapshot d)
        {
            string text = $"health fell {Points(e.Points)}, from {e.FromHealth}% to {e.ToHealth}%, " +
                          $"{When(e)}{WrittenPhrase(e.Written)}";
            string since = e.SincePoweredHours.HasValue
                ? $"{PoweredTime(e.SincePoweredHours.Value)} powered on"
                : Duration(e.SinceDays);
            // HealthPercent must have a value; both callers check this first.
            int now = d.HealthPercent.Value;
            // Health at or above the episode's end value is read as "stayed there", so a later
            // rise is not described as a fall.
            return text + (now >= e.ToHealth
                ? $"; it has stayed at {e.ToHealth}% since then ({since})"
                : $"; since then ({since}) it has gone from {e.ToHealth}% to {now}%");
        }

        // "on 6 April", "between 5 and 7 April", "between 28 July and 4 August";
        // a year is added only when the episode didn't end this year, so older
        // history reads unambiguously.
        public static string When(WearEpisode e)
        {
            var c = CultureInfo.InvariantCulture;
            var start = e.Start.Date;
            var end = e.End.Date;
            // Compared with the current year, so the same episode gains a year in its wording once
            // the year turns.
            string year = end.Year != DateTime.Now.Year ? " " + end.Year : "";
            if (start == end) return "on " + end.ToString("d MMMM", c) + year;
            // The same day and month in different years fail the year check and fall through to
            // the full form.
            if (start.Year == end.Year && start.Month == end.Month)
                return "between " + start.Day + " and " + end.ToString("d MMMM", c) + year;
            return "between " + start.ToString("d MMMM", c)
                   + (start.Year != end.Year ? " " + start.Year : "")
                   + " and " + end.ToString("d MMMM", c) + year;
        }

        // Powered-on time in hours; from 1000 hours on it reads as Duration.
        static string PoweredTime(double hours)
        {
            // From about 42 days on, hours read better as days or months.
            if (hours >= 1000) return Duration(hours / 24);
            double h = Math.Max(1, Math.Round(hours));
            return h.ToString("0", Ui) + (h == 1 ? " hour" : " hours");
        }

        // --- Data-loss risk ---
        // A judgement of how likely it is that data is already lost or about
        // to be lost. This can't be predicted from time alone: a drive can
        // fail suddenly with little prior wear, and heavily used drives can
        // run flawlessly for a long time.
        public static DataLossRisk Risk(DriveSnapshot d, WearTrend t, CollectorOptions o, bool elevated)
        {
            // A zero or negative size means no usable drive, so the caller gets no risk block at
            // all.
            if (d.Size <= 0) return null;
            var r = new DataLossRisk();
            Action<Level, string> add = (level, text) => r.Reasons.Add(new Finding(level, text));

            // Firmware and operating-system health verdicts: these are the
            // drive's own statement that it is failing.
            if (d.WindowsHealth == "Unhealthy")
                add(Level.Critical, "Windows reports the drive as unhealthy");
            else if (d.WindowsHealth == "Warning")
                add(Level.Warning, "Windows reports a health warning for the drive");
            // OperationalStatus is read with Contains and Length, so it must not be null.
            if (d.PredictFailure || d.OperationalStatus.Contains("Predictive Failure"))
                add(Level.Critical, "The drive predicts that it will fail");
            else if (d.OperationalStatus.Length > 0 && !d.OperationalStatus.StartsWith("OK"))
                add(Level.Warning, $"Windows reports the drive's status as '{d.OperationalStatus}'");

            if (!d.Accessible)
                add(Level.Warning, "Windows can't read the drive, so the data on it can't be reached");

            // Endurance nearly used up.
            if (d.HealthPercent.HasValue)
            {
                int pct = d.HealthPercent.Value;
                if (pct == 0)
                    add(Level.Critical, "It has used up its rated write endurance");
                else if (pct < o.HealthCritical)
                    add(Level.Critical, $"Health is only {pct}%: it is near the end of its rated life");
                else if (pct < o.HealthWarning)
                    add(Level.Warning, $"Health is {pct}%: most of its rated life is used");
            }

            // A sudden unexplained collapse of the health estimate is itself
            // a sign of impending failure.
            if (PastEpisode(t) && d.HealthPercent.HasValue)
                add(PastLevel(t.Episode, d.LastTest),
                    Capitalize(EpisodeText(t.Episode, d)) + TestedAfter(t.Episode, d.LastTest));

            // A confirmed vendor test failure is a hard data-loss signal.
            if (RecentFailedTest(d.LastTest))
                add(Level.Critical, TestProblem(d.LastTest));
            if (d.LastTest != null)
                r.Tested = $"Last drive test, {d.LastTest.Short}: {d.LastTest.Headline.ToLowerInvariant()}.";

            // Wear pace: the key finding, since a drive already failing can
            // wear out far faster than ever before.
            if (t.PointsPerDay.HasValue && d.HealthPercent is > 0)
            {
                double days = d.HealthPercent.Value / t.PointsPerDay.Value;
                string measured = $"Health fell {Points(t.PacePoints)} in the last {Duration(t.PaceDays)}"
                                  + (t.Abnormal ? WrittenPhrase(t) : "")
                                  + $"; at this pace it reaches 0% in {Span(days, false)}";
                // Same bands as the trend finding: under 90 days is Critical, under a year or
                // abnormal is Warning.
                if (days < 90)
                    add(Level.Critical, measured);
                else if (days < 365 || t.Abnormal)
                    add(Level.Warning, measured);
            }

            // NVMe self-reported conditions.
            if (d.Nvme is NvmeHealth n)
            {
                // CriticalWarning bits are checked one by one, each with its own wording and
                // level.
                if ((n.CriticalWarning & 0x01) != 0 || n.AvailableSpare < n.AvailableSpareThreshold)
                    add(Level.Critical, $"Spare capacity is {n.AvailableSpare}%, below the drive's safe minimum of {n.AvailableSpareThreshold}%");
                if ((n.CriticalWarning & 0x04) != 0)
                    add(Level.Critical, "The drive reports that its reliability is degraded");
                if ((n.CriticalWarning & 0x08) != 0)
                    add(Level.Critical, "The drive has switched to read-only mode, so new data can't be saved to it");
                if ((n.CriticalWarning & 0x10) != 0)
                    add(Level.Critical, "The drive's power-loss protection has failed");
                if ((n.CriticalWarning & 0x20) != 0)
                    add(Level.Warning, "The drive's persistent memory region has become read-only");
                if (n.MediaErrors > 0)
                    add(Level.Warning, $"{Fmt.Num(n.MediaErrors)} media error(s): data the drive could not read back correctly");
                int readErrors = n.ErrorLog.Count(e => e.IsMediaError);
                if (readErrors > 0)
                    add(Level.Warning, $"The drive's error log lists {readErrors} place(s) it could not read or write correctly");
                if (n.CriticalTempMinutes > 0)
                    add(Level.Info, $"It has spent {Fmt.Minutes(n.CriticalTempMinutes)} above its critical temperature");
            }

            foreach (var a in d.Smart.Where(x => x.Status == Level.Critical))
                add(Level.Critical, $"SMART attribute {a.Id} ({a.Name}) has crossed its failure threshold");

            // SATA/SCSI health attributes.
            if (d.Pending is > 0)
                add(Level.Critical, Fmt.Num(d.Pending) + (d.Pending == 1
                    ? " sector can't be read reliably; data stored in it may already be damaged"
                    : " sectors can't be read reliably; data stored in them may already be damaged"));
            if (d.Uncorrectable is > 0)
                add(Level.Critical, $"{Fmt.Num(d.Uncorrectable)} sector(s) could not be read or repaired");
            if (d.Reallocated is > 0)
                add(Level.Warning, Fmt.Num(d.Reallocated) + (d.Reallocated == 1
                    ? " sector has failed and been replaced with a spare"
                    : " sectors have failed and been replaced with spares"));

            var reportedUncorrectable = d.Smart.FirstOrDefault(x => x.Id == 187);
            // Property pattern; it is false when attribute 187 is missing (null).
            if (reportedUncorrectable is { Raw: > 0 })
                add(Level.Warning, $"{Fmt.Num(reportedUncorrectable.Raw)} read error(s) the drive could not correct");
            var crc = d.Smart.FirstOrDefault(x => x.Id == 199);
            if (crc is { Raw: > 0 })
                add(Level.Info, $"{Fmt.Num(crc.Raw)} connection (CRC) error(s), usually from a loose or faulty cable");

            // Either uncorrected counter above zero triggers the finding; null counters print as
            // 0.
            if (d.Counters is { ReadErrorsUncorrected: > 0 } or { WriteErrorsUncorrected: > 0 })
                add(Level.Critical, "Windows counted errors the drive could not correct "
                    + $"(read {Fmt.Num(d.Counters.ReadErrorsUncorrected ?? 0)}, write {Fmt.Num(d.Counters.WriteErrorsUncorrected ?? 0)})");

            // Device errors are clamped to Warning or Critical; anything lower is raised to
            // Warning.
            foreach (var f in d.DeviceErrors)
                add(f.Level >= Level.Critical ? Level.Critical : Level.Warning, f.Text.TrimEnd('.'));

            // Windows event log storage errors, grouped by meaning. Only
            // entries at Warning or above count, and an isolated glitch is
            // left out.
            foreach (var g in d.Events.Where(e => e.Meaning.Length > 0 && e.Severity >= Level.Warning)
                                     .GroupBy(e => e.Meaning))
            {
                int count = g.Count();
                Level s = g.Max(e => e.Severity);
                // The grouped count and highest severity decide whether a group is only a one-off
                // glitch to drop.
                if (Collector.IsIsolatedGlitch(s, count, g.Key)) continue;
                add(s, $"{g.Key} ({(count == 1 ? "once" : $"{count} times")} in the last {o.EventDays} days)");
            }

            foreach (var v in d.Volumes)
            {
                string name = v.Letter.Length > 0 ? v.Letter + ":" : (v.Label.Length > 0 ? "'" + v.Label + "'" : "(hidden)");
                if (v.Health == "Unhealthy")
                    add(Level.Critical, $"Volume {name} has file system damage");
                else if (v.Health == "Warning")
                    add(Level.Warning, $"Volume {name} reports a file system problem");
                if (v.Dirty == true)
                    add(Level.Info, $"Volume {name} is flagged for a disk check, which can mean file system errors");
            }

            if (d.Temperature is { } temp)
            {
                int warm = Collector.TemperatureLimit(d, o);           // Info: "running hot"
                int hot = Collector.TemperatureCriticalLimit(d, o);    // Warning: real overheating
                if (temp >= hot)
                    add(Level.Warning, $"It is overheating ({temp} °C) and may shut down suddenly");
                else if (temp >= warm)
                    add(Level.Info, $"It is running hot ({temp} °C)");
            }

            // Needs at least 20 unsafe shutdowns and at least a fifth of all starts. Example: 25
            // of 100 starts qualifies; 25 of 200 does not.
            if (d.UnsafeShutdowns is >= 20 && d.PowerCycles is > 0 &&
                d.UnsafeShutdowns >= 0.2 * d.PowerCycles)
                add(Level.Info, $"{Fmt.Num(d.UnsafeShutdowns)} of its {Fmt.Num(d.PowerCycles)} starts followed a "
                    + "sudden power loss instead of a proper shutdown; data being saved at that moment can be lost");

            // 43,800 hours is 5 × 365 × 24.
            if (d.MediaType == "HDD" && d.PowerOnHours is >= 365 * 5 * 24)
                add(Level.Info, "It has run for over 5 years; hard drives fail more often as they age");

            // Level is the worst single reason, or Good when there are none.
            r.Level = r.Reasons.Count == 0
                ? Level.Good
                : r.Reasons.Max(x => x.Level);
            var letters = d.Volumes.Where(v => v.Letter.Length > 0).ToList();
            // The system drive is never "unused": Windows and its page file
            // write steadily.
            r.NearlyEmpty = !d.IsBoot && letters.Count > 0
                            && letters.Sum(v => Math.Max(0, v.Size - v.Free)) < 1e9;
            // On a nearly empty drive nothing has been lost yet, so the advice is about future
            // use, not recovery.
            if (r.NearlyEmpty && r.Level >= Level.Warning)
                r.Advice = "Almost nothing is stored on this drive yet, so nothing has been lost. Don't put important files or backups on it"
                    + (r.Level == Level.Critical ? "; plan to replace it." : " until the monitor shows the risk is low again.");
            else switch (r.Level)
            {
                case Level.Critical: r.Advice = "Copy anything important from this drive to another drive or the "
                    + "cloud now, starting with what you can't replace, and plan to replace the drive. Don't keep "
                    + "data only on it. Until it's backed up, avoid heavy use and don't run repair tools such as "
                    + "chkdsk /r: they put extra strain on a failing drive."; break;
                case Level.Warning: r.Advice = "Make sure everything important on this drive is also backed up "
                    + "somewhere else, and keep an eye on it. The monitor alerts you if it gets worse."; break;
                case Level.Info: r.Advice = "Nothing urgent. Keep your backups up to date."; break;
                default: r.Advice = "No warning signs. Drives can still fail without warning, so keep a backup "
                    + "of anything important."; break;
            }
            // Added after the switch, so it follows whichever advice was chosen.
            if (r.Level >= Level.Warning && d.IsBoot)
                r.Advice += " Windows runs from this drive, so also make sure you can reinstall or restore it "
                    + "(for example with a recovery drive).";

            // All of these counters need full access; without it a failing
            // drive looks clean simply because it could not be read.
            if (!elevated && !d.IsVirtual)
                r.Note = "Some error counters need full access: choose Allow full access on the Overview page for the full check.";
            return r;
        }

        // ---------------------------------------------------------------------
        // --- Remaining years ---
        // Firmware wear percentage extrapolated forward: the health field is
        // the closest thing these drives expose to "how much life is left".
        // This is wear only; sudden failure isn't in here (that's what the
        // data-loss risk is for).
        public static LifeExpectancy Life(DriveSnapshot d, WearTrend t, DataLossRisk risk)
        {
            // Virtual drives have no wear of their own, so they get no estimate.
            if (d.IsVirtual || d.Size <= 0) return null;
            var l = new LifeExpectancy();
            if (d.HealthPercent is null)
            {
                // Hard drives genuinely never report wear, stated plainly
                // instead of a generic shrug.
                bool hdd = d.MediaType == "HDD";
                l.Value = "Not estimated";
                l.Short = "–";
                l.Level = Level.Info;
                l.Basis = hdd ? "hard drives don't report wear" : "the drive doesn't report wear";
                l.Detail = hdd
                    ? "Hard drives wear mechanically and don't report a wear percentage, so their remaining life can't be projected. The data-loss risk covers their early warning signs, such as reallocated or pending sectors."
                    : "This drive doesn't report a wear percentage, so its remaining life can't be projected.";
                return WithRisk(l, risk);
            }
            int pct = d.HealthPercent.Value;
            if (pct == 0)
            {
                l.Value = "Past rated life";
                l.Short = "Past";
                l.Years = 0;
                l.Level = Level.Critical;
                l.Basis = "it may keep working, but replace it";
                l.Detail = "The drive has used all of its rated write endurance. Many SSDs keep working past this point, but they can switch to read-only or fail at any time, so replace it and keep its data backed up.";
                // Returns without WithRisk, because this result is already Critical.
                return l;
            }
            int used = 100 - pct;
            var sb = new StringBuilder();
            sb.Append($"The drive has used about {used}% of its rated write endurance");
            if (d.PowerOnHours.HasValue) sb.Append(" in " + Fmt.Hours(d.PowerOnHours) + " powered on");
            if (d.DataWrittenBytes is > 0) sb.Append(", writing " + Fmt.Data(d.DataWrittenBytes));
            sb.Append(".");

            // The rated endurance is only derived while the wear history has
            // no abnormal pace or episode.
            if (used > 0 && d.DataWrittenBytes is > 0 && !t.Abnormal && t.Episode == null)
                sb.Append(" Its rated endurance works out to roughly "
                          + Fmt.Data(d.DataWrittenBytes.Value * 100.0 / (used + 0.5)) + " written.");

            // Best estimate for time left before 0%: the health trend if the
            // history shows one, or the written-bytes rate scaled by the rated
            // endurance when that is shorter, else scaled up from total
            // power-on hours.
            double? days = null;
            bool minimum = false;
            string basis = "";
            string extra = "";
            if (t.PointsPerDay.HasValue)
            {
                days = pct / t.PointsPerDay.Value;
                basis = "measured: health fell " + Points(t.PacePoints) + " in the last " + Duration(t.PaceDays);
                extra = $" Its health fell from {t.PaceStartHealth}% to {pct}% in the last {Duration(t.PaceDays)}"
                        + $"{WrittenPhrase(t)}. At that pace it reaches 0% in {Span(days.Value, false)}.";
            }
            // The written-bytes rate is what this PC actually writes, so at its
            // pace this drive lasts this long (a percentage alone gives no
            // timeline to act on).
            if (t.BytesPerDay.HasValue && d.DataWrittenBytes is > 0)
            {
                // With nothing used yet, one point is the smallest budget that keeps the division
                // finite; the result then counts as a minimum, not a figure.
                double budget = used == 0 ? 1.0 : used + 0.5;
                double daysAtWriteRate = t.BytesPerDay.Value <= 0 ? double.PositiveInfinity
                            : (pct - 0.5) / (budget / d.DataWrittenBytes.Value * t.BytesPerDay.Value);
                // The written-bytes estimate replaces the health trend only when it is shorter, so
                // the more cautious figure wins.
                if (!days.HasValue || daysAtWriteRate < days)
                {
                    days = daysAtWriteRate;
                    minimum = used == 0;
                    basis = "at the " + Fmt.Data(t.BytesPerDay) + " a day this PC writes to it";
                    extra = $" This PC writes about {Fmt.Data(t.BytesPerDay)} a day to it (measured over the last "
                            + $"{Duration(t.RateDays)}). At that rate the rest of its endurance lasts {Span(daysAtWriteRate, minimum)}.";
                }
            }
            // Power-on time is the last resort, used only with no trend or rate and at least 50
            // hours of history.
            if (days is null && d.PowerOnHours is >= 50)
            {
                double hours = d.PowerOnHours.Value;
                // With a trend, the drive's own recent average usage per day
                // scales the estimate; without one, 24/7 operation is assumed
                // and the sentence spells it out.
                bool withUsage = t.HoursPerDay is >= 0.5;
                // Below half an hour a day the usage figure is too small to divide by, so 24 hours
                // is assumed.
                double hoursPerDay = withUsage ? t.HoursPerDay.Value : 24;
                minimum = used == 0;
                // The whole power-on history bought "used" points, so the rest lasts hours ×
                // (100/used − 1). Example: 5,000 h at 20% used gives 5,000 × (100/20.5 − 1) ≈
                // 19,390 h, about 808 days at 24 h a day. With 0% used, at least 99 more points
                // remain, so hours × 99 is a floor.
                days = (minimum
                        ? hours * 99
                        : hours * (100.0 / (used + 0.5) - 1)) / hoursPerDay;
                basis = withUsage ? "at its wear rate so far, with the PC on about " + hoursPerDay.ToString("0", Ui) + " h a day"
                        : "if the PC ran 24/7 at its wear rate so far; longer with normal use";
                extra = $" At its average pace so far it lasts "
                        + (minimum ? Span(days.Value, true)
                                   : Range(hours * (100.0 / (used + 1) - 1) / hoursPerDay,
                                           hours * (100.0 / used - 1) / hoursPerDay))
                        + (withUsage ? $" at this PC's usage of about {hoursPerDay.ToString("0", Ui)} hours a day."
                                     : " if the PC runs 24/7; normal use makes it last longer.")
                        + " The estimate is refined once the monitor has a week of history for this drive.";
            }
            // Only an episode that is over, or one without a pace, is mentioned here, matching
            // PastEpisode everywhere else.
            string caveat = PastEpisode(t)
                ? " Health also fell " + Points(t.Episode!.Points) + " " + When(t.Episode)
                  + " without matching writes, so this estimate is uncertain: if that happens again, the drive could wear out much sooner."
                : "";

            if (days is null)
            {
                l.Value = "Too early to tell";
                l.Short = "–";
                l.Level = Level.Info;
                l.Basis = "the drive has hardly been used";
                l.Detail = sb + " That is too little use to project from." + caveat;
                return WithRisk(l, risk);
            }
            // Capped at 10 years, to match the "more than 10 years" ceiling of Span and ShortSpan.
            l.Years = Math.Min(days.Value, 3650) / 365.25;
            l.IsMinimum = minimum;
            l.Value = Capitalize(Span(days.Value, minimum));
            l.Short = ShortSpan(days.Value, minimum);
            l.Basis = basis;
            // A minimum estimate is a floor, never a deadline, so it never raises the level.
            l.Level = minimum ? Level.Good
                : days.Value < 30 ? Level.Critical
                : days.Value < 365 ? Level.Warning
                : Level.Good;
            sb.Append(extra);
            sb.Append(caveat);
            sb.Append(" This covers wear only: sudden failures can't be predicted this way, which is what the data-loss risk is for.");
            l.Detail = sb.ToString();
            return WithRisk(l, risk);
        }

        // A drive already showing Critical data-loss signs must never display
        // a reassuring remaining-life figure: replace that conclusion with
        // the same warning the suggested action gives.
        static LifeExpectancy WithRisk(LifeExpectancy life, DataLossRisk risk)
        {
            // Leaves the figure alone when it is already Critical, so the wear-based warning is
            // not hidden behind the generic one.
            if (risk is not { Level: Level.Critical } || life.Level == Level.Critical) return life;
            // Say so plainly instead of counting on the remaining-life figure.
            life.Detail += $" Based on wear alone that would be {life.Value.ToLower(Ui)}, but the drive shows signs of failing (see the data-loss risk), so don't count on it.";
            life.Value = "Replace soon";
            life.Short = "Replace";
            life.Basis = "it shows signs of failing";
            life.Level = Level.Critical;
            return life;
        }

        // ", while 652 GB was written to it", or the reassuring half:
        // ", although almost nothing was written to it". Used by both the
        // life and the data-loss sentences; episode text uses the overload
        // with a plain figure.
        static string WrittenPhrase(WearTrend t) => WrittenPhrase(t.WrittenDuringPace);

        static string WrittenPhrase(double? written)
        {
            if (written is null) return "";
            // Below 1 GB the written amount is treated as recording noise, not real writes.
            const double recordingNoise = 1e9;
            return written.Value >= recordingNoise
                ? $", while {Fmt.Data(written)} was written to it"
                : ", although almost nothing was written to it";
        }

        // ---------------------------------------------------------------------
        // --- Small formatting helpers (shared) ---
        public static string Span(double days, bool minimum)
        {
            if (days >= 3650) return "more than 10 years";
            string p = minimum ? "more than " : "about ";
            // A minimum rounds down, so "more than N" never overstates the time.
            Func<double, double> round = x => minimum ? Math.Floor(x) : Math.Round(x);
            double years = days / 365.25;
            if (years >= 3) return p + round(years).ToString("0", Ui) + " years";
            // Rounded to half years between 1 and 3. Example: 1.7 years becomes "about 1.5 years".
            if (years >= 1) { double h = round(years * 2) / 2; return p + h.ToString("0.#", Ui) + (h == 1 ? " year" : " years"); }
            // 30.44 is the average days in a month (365.25 / 12).
            if (days >= 60) return p + round(days / 30.44).ToString("0", Ui) + " months";
            if (days >= 14) return p + round(days / 7).ToString("0", Ui) + " weeks";
            if (days < 1) return minimum ? "more than a day" : "less than a day";
            double wholeDays = round(days); return p + wholeDays.ToString("0", Ui) + (wholeDays == 1 ? " day" : " days");
        }

        // "between 6 months and 2 years": a bounded span from the pace
        // estimate (equal ends collapse to one figure).
        static string Range(double lowDays, double highDays)
        {
            string a = Span(lowDays, false), b = Span(highDays, false);
            // The lower end drops "about"; a top end that reads "more than 10 years" becomes "over
            // 10 years".
            return a == b ? a : "between " + a.Replace("about ", "") + " and " + b.Replace("about ", "").Replace("more than ", "over ");
        }

        static string ShortSpan(double days, bool minimum)
        {
            if (days >= 3650) return "10+ yrs";
            string p = minimum ? ">" : "";
            Func<double, double> round = x => minimum ? Math.Floor(x) : Math.Round(x);
            double years = days / 365.25;
            if (years >= 3) return p + round(years).ToString("0", Ui) + " yrs";
            if (years >= 1) return p + (round(years * 2) / 2).ToString("0.#", Ui) + " yrs";
            if (days >= 60) return p + round(days / 30.44).ToString("0", Ui) + " mo";
            if (days >= 14) return p + round(days / 7).ToString("0", Ui) + " wk";
            // Never shows 0 days; anything under a day reads as 1 d.
            return p + Math.Max(1, Math.Round(days)).ToString("0", Ui) + " d";
        }

        public static string Points(int n) => n + (n == 1 ? " point" : " points");

        public static string Duration(double days)
        {
            // Under two days the value is shown in hours, with at least one hour.
            if (days < 2)
            {
                // Never zero under two days: "0 days" would read as a
                // contradiction.
                double h = Math.Max(1, Math.Round(days * 24));
                return h.ToString("0", Ui) + (h == 1 ? " hour" : " hours");
            }
            if (days < 60)
            {
                double d = Math.Round(days);
                return d.ToString("0", Ui) + " days";
            }
            return Math.Round(days / 30.44).ToString("0", Ui) + " months";
        }

        static string Capitalize(string s) => s.Length == 0 ? s : char.ToUpper(s[0], Ui) + s.Substring(1);
    }
}
