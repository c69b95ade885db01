/*
 * These tests drive AlertEngine.Evaluate with hand-built snapshots, reusing one MonitorState
 * across successive calls so that each call sees what earlier ones recorded; that state decides
 * which changes raise an alert and which are repeats. Other tests run the collector against the
 * sample machine and run the built program's command line as a child process. They also round-trip
 * entries through ActivityLog and History, and check Assessment.Risk thresholds directly. Loaded
 * state, settings and logs all depend on the TestEnv.Init call in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using StorageHealthMonitor;
using Xunit;

// What the tray app does after each check (src/TrayApp.cs RunCheck): collect, record history,
// evaluate alerts into the saved state, write the activity log; and the rules those rest on.
public class MonitoringTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so this setup runs before each one.
    /// </summary>
    public MonitoringTests() { TestEnv.Init(); }

    /// <summary>
    /// Every check is placed at an offset from this fixed time, so intervals such as the 24-hour
    /// reminder fall exactly on the hour.
    /// </summary>
    static readonly DateTime T0 = new DateTime(2025, 3, 1, 12, 0, 0);

    /// <summary>
    /// The defaults describe a healthy drive at 90% health and 40 degrees, so a test overrides only
    /// the reading under test. Key is what ties a drive across checks in the state, so a different
    /// key counts as a different drive.
    /// </summary>
    static DriveSnapshot Drive(int? health = 90, int? temp = 40, Level verdict = Level.Good, string key = "SAMSUNGSSD-500", int number = 0)
    {
        return new DriveSnapshot { Key = key, Model = "Samsung SSD", Number = number, MediaType = "SSD", Size = 500e9,
            HealthPercent = health, Temperature = temp, Verdict = verdict };
    }

    /// <summary>
    /// A snapshot with no drives stands for a check that found nothing, which the disappearance
    /// test relies on.
    /// </summary>
    static SystemSnapshot Snap(DateTime t, params DriveSnapshot[] drives)
    {
        var s = new SystemSnapshot { Time = t };
        s.Drives.AddRange(drives);
        return s;
    }

    /// <summary>
    /// Titles are compared as arrays, so the order in which alerts are raised is asserted too.
    /// </summary>
    static string[] Titles(List<AlertRecord> alerts) { return alerts.Select(a => a.Title).ToArray(); }

    [Fact]
    public void A_check_records_its_alerts_in_the_saved_state_once()
    {
        var state = MonitorState.Load();
        var cfg = new AppSettings();
        var engine = new AlertEngine();
        // A healthy first check raises nothing and only seeds the state. The drop from 90% to 25%
        // and the rise to 72 degrees half an hour later then raise the health alert first, as a
        // Warning, and the hot alert second.
        Assert.Empty(engine.Evaluate(Snap(T0, Drive(90, 40)), state, cfg));
        var raised = engine.Evaluate(Snap(T0.AddMinutes(30), Drive(25, 72)), state, cfg);
        Assert.Equal(new[] { "Health is now 25%", "Drive is running hot" }, Titles(raised));
        Assert.Equal(Level.Warning, raised[0].Level);
        Assert.Equal(Titles(raised), state.Alerts.Select(a => a.Title).ToArray());
        Assert.Equal(25, state.Drives.Single().Health);
        // Identical readings in the next check are repeats, not new alerts.
        Assert.Empty(engine.Evaluate(Snap(T0.AddMinutes(60), Drive(25, 72)), state, cfg));
        state.Save();

        var back = MonitorState.Load();
        // Initialized, the alert records and the drive's TempHigh flag all survive Save and Load.
        // The alert's Drive label joins the disk number and the model.
        Assert.True(back.Initialized);
        Assert.Equal(Titles(raised), back.Alerts.Select(a => a.Title).ToArray());
        Assert.Equal("Disk 0 - Samsung SSD", back.Alerts[0].Drive);
        Assert.True(back.Drives.Single().TempHigh);
        // The next run compares against the loaded state: still no repeat.
        Assert.Empty(engine.Evaluate(Snap(T0.AddMinutes(90), Drive(25, 72)), back, cfg));
    }

    [Fact]
    public void The_check_finds_the_sample_machines_drives_and_the_hard_disks_bad_sectors()
    {
        var snap = Collector.Collect(CollectorOptions.From(AppSettings.Load()));
        // Virtual drives are filtered out so that the assertions cover only disks 0 to 2.
        var real = snap.Drives.Where(d => !d.IsVirtual).ToList();
        Assert.Equal(new int?[] { 0, 1, 2 }, real.Select(d => d.Number).ToArray());
        Assert.Equal(new[] { "NVMe", "SATA", "SATA" }, real.Select(d => d.BusType).ToArray());
        Assert.Equal(new[] { "SSD", "SSD", "HDD" }, real.Select(d => d.MediaType).ToArray());
        Assert.All(real.Take(2), d => Assert.Equal(Level.Good, d.Verdict));
        var hdd = real[2];
        // The hard disk's 24 reallocated and 8 pending sectors produce a Warning finding about
        // reallocated sectors, which lifts its verdict to at least Warning.
        Assert.Equal(24L, hdd.Reallocated);
        Assert.Equal(8L, hdd.Pending);
        Assert.Contains(hdd.Findings, f => f.Level == Level.Warning && f.Text.Contains("reallocated"));
        Assert.True(hdd.Verdict >= Level.Warning);
    }

    static string Run(string args, out int exit)
    {
        // The built program is started under mono from the test output folder. Its output is read
        // to the end before waiting, and the wait is capped at 30 seconds.
        var dir = AppDomain.CurrentDomain.BaseDirectory;
        var psi = new ProcessStartInfo("mono", "StorageHealthMonitor.exe " + args)
        { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using (var p = Process.Start(psi))
        {
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit(30000);
            exit = p.ExitCode;
            return output.Trim();
        }
    }

    [Fact]
    public void Command_line_prints_a_stable_machine_id_and_reports_only_when_activated()
    {
        int exit;
        string first = Run("/machine-id", out exit);
        Assert.Equal(0, exit);
        Assert.NotEqual("", first);
        Assert.DoesNotContain("\n", first);
        // The slash and double-dash spellings must print the same non-empty, single-line id.
        Assert.Equal(first, Run("--machine-id", out exit));

        // This computer is not activated: /report refuses with exit 4 and writes nothing.
        string report = Path.Combine(TestEnv.Folder("report"), "drives.txt");
        Assert.Contains("isn't activated", Run("/report " + report, out exit));
        Assert.Equal(4, exit);
        Assert.False(File.Exists(report));
    }

    [Fact]
    public void Activity_log_gives_back_an_entry_with_commas_quotes_and_line_breaks()
    {
        string details = "Copied 3 files, \"Tax 2024.pdf\" first\r\nthen the rest";
        // The log persists between tests, so the count is taken first and Skip(before) isolates
        // the two entries written here.
        int before = ActivityLog.Load().Count;
        // The details contain a comma, quotes and a CRLF line break, and they must come back
        // unchanged from Load.
        ActivityLog.Write(Level.Warning, "Rescue", "Disk 2 - WDC", "Rescue, partial", details);
        // An AlertRecord is logged under the category "Alert" and keeps its own time rather than
        // the time of writing.
        ActivityLog.Write(new AlertRecord { Time = T0, Level = Level.Critical, Drive = "Disk 1", Title = "Hot", Message = "plain" });
        var entries = ActivityLog.Load().Skip(before).ToList();
        Assert.Equal(2, entries.Count);
        Assert.Equal(new[] { "Rescue", "Disk 2 - WDC", "Rescue, partial", details },
            new[] { entries[0].Category, entries[0].Drive, entries[0].Title, entries[0].Details });
        Assert.Equal(Level.Warning, entries[0].Level);
        Assert.Equal(T0, entries[1].Time);
        Assert.Equal(new[] { "Alert", "Hot" }, new[] { entries[1].Category, entries[1].Title });
    }

    [Fact]
    public void History_gives_back_a_recorded_check_for_the_charts()
    {
        // A fresh key per run keeps points recorded by other runs out of Load.
        var d = Drive(88, 41, Level.Warning, "HIST-" + Guid.NewGuid().ToString("N"));
        d.Reallocated = 3;
        History.Append(Snap(T0, d));
        // The second check also holds a keyless drive with no readings, and it must not show up
        // under d's key.
        History.Append(Snap(T0.AddHours(1), d, Drive(null, null, key: "")));
        // The second argument is a cutoff: T0+30min drops the T0 point and keeps only the T0+1h
        // one, while DateTime.MinValue keeps both.
        var points = History.Load(d.Key, T0.AddMinutes(30));
        var p = Assert.Single(points);
        Assert.Equal(T0.AddHours(1), p.Time);
        Assert.Equal(88, p.Health);
        Assert.Equal(41, p.Temperature);
        Assert.Equal(3L, p.Reallocated);
        Assert.Equal("Warning", p.Verdict);
        Assert.Equal(2, History.Load(d.Key, DateTime.MinValue).Count);
    }

    [Fact]
    public void Reminders_come_every_ReminderHours_while_a_drive_stays_in_trouble()
    {
        var engine = new AlertEngine();
        // The loop runs once with ReminderHours 24 and once with 0, where 0 turns reminders off.
        // With 24, the alert raised at T0 is repeated at 24h. At 30h nothing is raised, because
        // the next reminder would fall at 48h. Recovery at 31h raises "Back to normal" in both
        // runs.
        foreach (int hours in new[] { 24, 0 })
        {
            var state = new MonitorState();
            var cfg = new AppSettings { ReminderHours = hours };
            // First run: a drive already in trouble gets one summary alert.
            Assert.Equal(new[] { "Drive needs attention" }, Titles(engine.Evaluate(Snap(T0, Drive(verdict: Level.Warning)), state, cfg)));
            Assert.Empty(engine.Evaluate(Snap(T0.AddHours(23), Drive(verdict: Level.Warning)), state, cfg));
            var at24 = Titles(engine.Evaluate(Snap(T0.AddHours(24), Drive(verdict: Level.Warning)), state, cfg));
            Assert.Equal(hours == 24 ? new[] { "Still unresolved" } : new string[0], at24);
            Assert.Empty(engine.Evaluate(Snap(T0.AddHours(30), Drive(verdict: Level.Warning)), state, cfg));
            Assert.Equal(new[] { "Back to normal" }, Titles(engine.Evaluate(Snap(T0.AddHours(31), Drive()), state, cfg)));
        }
        // A serious alert in the check where a reminder falls due restarts the clock instead.
        var again = new MonitorState();
        // This evaluates a Warning drive at T0+hours with the given reallocated count, against the
        // shared state `again`.
        Func<int, long, string[]> at = (hours, realloc) =>
        {
            var d = Drive(verdict: Level.Warning);
            d.Reallocated = realloc;
            return Titles(engine.Evaluate(Snap(T0.AddHours(hours), d), again, new AppSettings()));
        };
        at(0, 1);
        // The count grew from 1 to 2 when the reminder fell due, so the growth alert takes its
        // place. The reminder clock then restarts from 24h, so the next reminder comes at 48h.
        Assert.Equal(new[] { "More reallocated sectors" }, at(24, 2));
        Assert.Equal(new[] { "Still unresolved" }, at(48, 2));
    }

    [Fact]
    public void A_drive_that_disappears_is_reported_once_after_two_missed_checks()
    {
        var engine = new AlertEngine();
        var state = new MonitorState();
        var cfg = new AppSettings();
        var other = Drive(key: "OTHER-1", number: 1);
        engine.Evaluate(Snap(T0, Drive(), other), state, cfg);
        // A check that found no drive at all is a failed check, not a loss.
        Assert.Empty(engine.Evaluate(Snap(T0.AddHours(1)), state, cfg));
        // The empty check leaves both drives recorded, with their Missed counters untouched.
        Assert.Equal(2, state.Drives.Count);
        Assert.All(state.Drives, x => Assert.Equal(0, x.Missed));
        // Disk 0 is missing for the first time here, which is not yet a loss. The second miss, an
        // hour later, raises the alert, and a third miss does not repeat it.
        Assert.Empty(engine.Evaluate(Snap(T0.AddHours(2), other), state, cfg));
        var gone = engine.Evaluate(Snap(T0.AddHours(3), other), state, cfg);
        Assert.Equal(new[] { "Drive no longer detected" }, Titles(gone));
        Assert.Equal("Disk 0 - Samsung SSD", gone[0].Drive);
        Assert.Empty(engine.Evaluate(Snap(T0.AddHours(4), other), state, cfg));
        // Back again: announced as a new drive.
        Assert.Equal(new[] { "Drive detected" }, Titles(engine.Evaluate(Snap(T0.AddHours(5), Drive(), other), state, cfg)));
    }

    [Fact]
    public void Error_counters_alert_only_when_they_grow_and_new_warning_bits_only_once()
    {
        var engine = new AlertEngine();
        var state = new MonitorState();
        var cfg = new AppSettings();
        int step = 0;
        // step advances each check by an hour. The NVMe spare of 100 stays above its threshold of
        // 10, so only the warning bits can raise an NVMe alert.
        Func<long?, long?, int, string[]> check = (realloc, pending, warnBits) =>
        {
            var d = Drive();
            d.Reallocated = realloc; d.Pending = pending;
            d.Nvme = new NvmeHealth { CriticalWarning = warnBits, AvailableSpare = 100, AvailableSpareThreshold = 10 };
            return Titles(engine.Evaluate(Snap(T0.AddHours(step++), d), state, cfg));
        };
        Assert.Empty(check(null, null, 0));
        Assert.Empty(check(2, 0, 0));            // a counter seen for the first time is no growth
        Assert.Empty(check(null, null, 0));      // an unread counter keeps the last value
        // Reallocated grew from 2 to 5 and pending from 0 to 1, so each raises its own alert.
        Assert.Equal(new[] { "More reallocated sectors", "Unreadable sectors found" }, check(5, 1, 0));
        Assert.Empty(check(5, 1, 0));
        Assert.Equal(new[] { "The drive reports a critical warning" }, check(5, 1, 0x04));
        Assert.Empty(check(5, 1, 0x04));         // a warning that persists is not raised again
        // 0x0C adds bit 0x08 to the 0x04 already seen, and that new bit raises the alert again.
        Assert.Equal(new[] { "The drive reports a critical warning" }, check(5, 1, 0x0C));
    }

    [Fact]
    public void Storage_events_are_reported_once_and_a_few_resets_only_as_info()
    {
        var engine = new AlertEngine();
        var state = new MonitorState();
        var cfg = new AppSettings();
        // reset(h) is a Warning-level reset event at T0+h hours.
        Func<int, StorageEvent> reset = h => new StorageEvent { Time = T0.AddHours(h), Severity = Level.Warning, Meaning = "The drive stopped responding and had to be reset" };
        Func<int, SystemSnapshot> snap = h => Snap(T0.AddHours(h), Drive());
        var s0 = snap(0); s0.Events.Add(reset(-5));      // older than the first run: never reported
        Assert.Empty(engine.Evaluate(s0, state, cfg));
        // The event at -5h still predates the first check and is skipped. The one at +1h is new,
        // and a single reset is reported only at Info level.
        var s1 = snap(2); s1.Events.Add(reset(-5)); s1.Events.Add(reset(1));
        var one = Assert.Single(engine.Evaluate(s1, state, cfg));
        Assert.Equal(Level.Info, one.Level);
        Assert.Equal("New storage error in the event log", one.Title);
        // The +1h event was already reported. The three new ones at +3h are grouped into one
        // Warning alert, whose message counts them as x3.
        var s2 = snap(4); s2.Events.Add(reset(1)); s2.Events.AddRange(new[] { reset(3), reset(3), reset(3) });
        var three = Assert.Single(engine.Evaluate(s2, state, cfg));
        Assert.Equal(Level.Warning, three.Level);
        Assert.Equal("3 new storage errors in the event log", three.Title);
        Assert.Contains(" x3", three.Message);
        // Evaluating the same snapshot again finds no new events.
        Assert.Empty(engine.Evaluate(s2, state, cfg));
    }

    [Fact]
    public void Low_space_and_temperature_alerts_have_hysteresis()
    {
        var engine = new AlertEngine();
        var state = new MonitorState();
        var cfg = new AppSettings();   // low space below 10%; SSD hot at 70, overheating at 80
        int step = 0;
        // The drive has one 100 GB volume C: with percentFree GB free, so the free space in GB
        // equals the percentage.
        Func<double, int, string[]> check = (percentFree, temp) =>
        {
            var d = Drive(temp: temp);
            d.Volumes.Add(new VolumeInfo { Letter = "C", Size = 100e9, Free = percentFree * 1e9 });
            return Titles(engine.Evaluate(Snap(T0.AddHours(step++), d), state, cfg));
        };
        // 5% free is below the 10% limit. Afterwards the flag holds at 11%, which is within 2
        // points of the limit, and clears at 13%.
        Assert.Equal(new[] { "Drive C: is nearly full" }, check(5, 40));
        Assert.Empty(check(11, 40));       // within 2 points of the limit: still flagged
        Assert.Empty(check(5, 40));
        Assert.Empty(check(13, 40));       // clearly above: cleared
        Assert.Equal(new[] { "Drive C: is nearly full" }, check(5, 40));

        // 72 degrees passes the SSD hot limit of 70. The flag then holds at 66 and clears at 65,
        // which is 5 below the limit.
        Assert.Equal(new[] { "Drive is running hot" }, check(50, 72));
        Assert.Empty(check(50, 66));       // not 5 degrees below the limit yet
        Assert.Empty(check(50, 72));
        Assert.Empty(check(50, 65));
        Assert.Equal(new[] { "Drive is running hot" }, check(50, 72));
        // 82 passes the overheating limit of 80. The critical flag holds at 78 and clears at 76,
        // which is below 77.
        Assert.Equal(new[] { "Drive is overheating" }, check(50, 82));
        Assert.Empty(check(50, 78));       // 77 or above keeps the critical flag
        Assert.Empty(check(50, 82));
        Assert.Empty(check(50, 76));
        Assert.Equal(new[] { "Drive is overheating" }, check(50, 82));
    }

    [Fact]
    public void Data_loss_risk_rates_bad_sectors_and_low_health()
    {
        var o = new CollectorOptions();    // health warning below 30, critical below 10
        // risk rates a 2 TB hard disk with the given counters and health against an empty wear
        // trend.
        Func<long?, long?, long?, int?, DataLossRisk> risk = (realloc, pending, uncorrectable, health) =>
        {
            var d = new DriveSnapshot { Key = "K", Size = 2e12, MediaType = "HDD", HealthPercent = health,
                Reallocated = realloc, Pending = pending, Uncorrectable = uncorrectable };
            return Assessment.Risk(d, new WearTrend(), o, true);
        };
        Assert.Equal(Level.Good, risk(0, 0, 0, null).Level);
        // Reallocated sectors alone give a Warning. Adding pending sectors makes it Critical, and
        // a single uncorrectable sector is Critical by itself.
        Assert.Equal(Level.Warning, risk(24, 0, 0, null).Level);
        Assert.Equal(Level.Critical, risk(24, 8, 0, null).Level);
        Assert.Equal(Level.Critical, risk(null, null, 1, null).Level);
        // Health of exactly 30 is still Good, 29 is a Warning, and 9 and 0 are Critical.
        Assert.Equal(Level.Good, risk(null, null, null, 30).Level);
        Assert.Equal(Level.Warning, risk(null, null, null, 29).Level);
        Assert.Equal(Level.Critical, risk(null, null, null, 9).Level);
        Assert.Equal(Level.Critical, risk(null, null, null, 0).Level);
        // Reallocated and pending sectors each add their own reason.
        Assert.Equal(2, risk(24, 8, 0, null).Reasons.Count);
        // A drive with no readings at all gets no rating rather than a Good one.
        Assert.Null(Assessment.Risk(new DriveSnapshot(), new WearTrend(), o, true));
    }
}
