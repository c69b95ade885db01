using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace StorageHealthMonitor
{
    // The background agent: Task Scheduler starts it as SYSTEM at startup (see AgentManager), so
    // the drives are checked and the business alerts sent even when nobody is signed in. It takes
    // its thresholds from the Agent folder and its alert channels from the business settings.
    public static class Agent
    {
        static string LastCheckFile { get { return Path.Combine(MachinePaths.AgentFolder, "last-check.txt"); } }
        static string LastSummaryFile { get { return Path.Combine(MachinePaths.AgentFolder, "last-summary.txt"); } }

        // When the agent last checked the drives, or null if it never has. The Agent folder is
        // for administrators only, so without their rights this reads as null.
        public static DateTime? LastCheck() { return ReadStamp(LastCheckFile); }

        // With once it checks one time and returns: 2 critical, 1 warning, 0 healthy, 3 failed,
        // 4 not activated, 5 not the Business edition (the codes the commands use). Otherwise it
        // checks on the interval until Task Scheduler ends it.
        public static int Run(bool once)
        {
            AlertEngine engine = new AlertEngine();
            MonitorState state = null;
            DateTime nextRefresh = DateTime.MinValue;
            while (true)
            {
                // Re-read at every pass, so changed thresholds apply from the next check.
                AppSettings settings = AppSettings.LoadFrom(MachinePaths.AgentFolder);
                int code;
                try
                {
                    // The licence file is read at every pass and refreshed twice a day, as the tray
                    // app does; the next refresh is booked first, so a failing one isn't retried
                    // at every pass.
                    Licensing.Load();
                    if (Licensing.Licensed && DateTime.Now >= nextRefresh) { nextRefresh = DateTime.Now.AddHours(12); Licensing.Refresh(false); }
                    if (!Licensing.Licensed) code = Say(once, 4, "This computer isn't activated: " + Licensing.StatusText);
                    else if (!Licensing.Allows(Feature.Agent)) code = Say(once, 5, "The background agent is a Business edition feature.");
                    else
                    {
                        if (state == null) state = MonitorState.Load();
                        code = Check(settings, state, engine, once);
                    }
                }
                catch (Exception ex)
                {
                    AppLog.Write("Agent check failed: " + ex);
                    if (once) Cli.Print("Failed: " + ex.Message);
                    code = 3;
                }
                if (once) return code;
                Thread.Sleep(TimeSpan.FromMinutes(Math.Max(1, settings.CheckIntervalMinutes)));
            }
        }

        // The tray app's check without the window: collect, keep the history, raise the alerts
        // and send them through the business channels.
        static int Check(AppSettings settings, MonitorState state, AlertEngine engine, bool once)
        {
            SystemSnapshot snap = Collector.Collect(CollectorOptions.From(settings));
            try { WriteStamp(LastCheckFile, snap.Time); }
            catch (Exception e) { AppLog.Write("Could not note the agent's check: " + e.Message); }
            try { History.Append(snap); }
            catch (Exception e) { AppLog.Write("Could not save history: " + e.Message); }

            var fresh = engine.Evaluate(snap, state, settings);
            // Evaluate may change the alert state, so it is saved before the alerts are delivered.
            state.Save();
            // The files on damaged areas, found as the tray app finds them; IT is told how many, never which.
            ProtectionState atRisk = ProtectionState.Load();
            var due = FilesAtRisk.Due(snap, atRisk, false);
            if (due.Count > 0)
            {
                fresh.AddRange(FilesAtRisk.Alerts(FilesAtRisk.Apply(atRisk, FilesAtRisk.LookUp(due, () => false, p => { })),
                    "Copy them to safety in File protection while they can still be read."));
                atRisk.Save();
            }
            foreach (var a in fresh) ActivityLog.Write(a);

            BusinessConfig cfg = BusinessConfig.Load();
            foreach (string e in Notifier.Deliver(cfg, snap, fresh)) { AppLog.Write("Alert not sent: " + e); ActivityLog.Write(Level.Warning, "App", "", "Alert not sent", e); }
            Summary(cfg, snap);
            // A drive test can take hours, so a single check never runs one.
            if (!once) TestOneDrive(cfg, snap);

            int code = snap.Overall == Level.Critical ? 2 : snap.Overall == Level.Warning ? 1 : 0;
            return Say(once, code, "Checked " + snap.Drives.Count(d => !d.IsVirtual) + " drive(s): " + Levels.Label(snap.Overall) + ", " + fresh.Count + " new alert(s).");
        }

        // The weekly summary goes out at the first check after the chosen day and hour. The first
        // pass only starts the count, so installing the agent sends none.
        static void Summary(BusinessConfig cfg, SystemSnapshot snap)
        {
            DateTime now = DateTime.Now;
            DateTime due = now.Date.AddHours(cfg.SummaryHour).AddDays(-(((int)now.DayOfWeek - (int)cfg.SummaryDay + 7) % 7));
            if (due > now) due = due.AddDays(-7);
            DateTime? last = ReadStamp(LastSummaryFile);
            if (!cfg.WeeklySummary || (last.HasValue && last.Value >= due)) return;
            WriteStamp(LastSummaryFile, now);
            if (!last.HasValue) return;
            foreach (string e in Notifier.Summary(cfg, snap, History.OldestReading())) AppLog.Write("Weekly summary not sent: " + e);
        }

        // One due drive per pass, the one tested longest ago: short self-test and a read test,
        // never a write test. A drive already showing signs of failing is left alone, since
        // reading strains it. The next check reads the result and alerts as usual.
        static void TestOneDrive(BusinessConfig cfg, SystemSnapshot snap)
        {
            if (cfg.TestEveryWeeks <= 0) return;
            DateTime dueBefore = DateTime.Now.AddDays(-7 * cfg.TestEveryWeeks);
            DriveSnapshot d = snap.Drives
                .Where(x => !x.IsVirtual && x.Number.HasValue && x.Key.Length > 0 && x.Verdict < Level.Warning && (x.LastTest == null || x.LastTest.Time < dueBefore))
                .OrderBy(x => x.LastTest == null ? DateTime.MinValue : x.LastTest.Time).FirstOrDefault();
            if (d == null) return;
            DriveTestRecord r = new DriveTest(new DriveTestOptions { Drive = d, SelfTest = 1, ReadTest = true, Scheduled = true }).RunNow();
            ActivityLog.Write(r.Verdict == TestVerdict.Replace ? Level.Critical : r.Verdict == TestVerdict.KeepNotOnly ? Level.Warning : Level.Info,
                "Test", d.ShortName, "Scheduled drive test: " + r.Headline.ToLowerInvariant(), string.Join(" ", r.Steps.ToArray()));
        }

        // A single check answers on the console; the running agent only logs.
        static int Say(bool once, int code, string text)
        {
            if (once) Cli.Print(text);
            else AppLog.Write("Agent: " + text);
            return code;
        }

        static DateTime? ReadStamp(string file)
        {
            DateTime t;
            try { return File.Exists(file) && DateTime.TryParse(File.ReadAllText(file).Trim(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out t) ? t : (DateTime?)null; }
            catch (Exception) { return null; }
        }

        static void WriteStamp(string file, DateTime time)
        {
            // The folder holds the agent's thresholds too, so a new one is limited to
            // administrators before anything is written into it.
            if (!Directory.Exists(MachinePaths.AgentFolder))
            {
                Directory.CreateDirectory(MachinePaths.AgentFolder);
                Secure.AdminsOnly(MachinePaths.AgentFolder);
            }
            File.WriteAllText(file, time.ToString("o", CultureInfo.InvariantCulture));
        }
    }
}
