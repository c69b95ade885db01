using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using StorageHealthMonitor;
using Xunit;

// The drive test, started from its window as the drive page opens it and run as the agent runs it
// (RunNow), on the sample machine with small disk images the test writes; and the fan speed, set on
// the Cooling page through the HP BIOS stand-in.
public class DriveTestTests
{
    public DriveTestTests() { TestEnv.Init(); }

    static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

    // Runs body with SHM_MACHINE naming a copy of the sample machine (changed by edit) beside
    // images/diskN.img for the disk given, if any (4 MiB, with an MBR whose one partition holds 1 to
    // 3 MiB), and hands it that disk as a check finds it. The disk's test results and trouble spots
    // are put back as they were afterwards, since the other tests share the data folder.
    static void OnMachine(Func<string, string> edit, int disk, Action<DriveSnapshot> body)
    {
        string folder = TestEnv.Folder("machine"), old = Environment.GetEnvironmentVariable("SHM_MACHINE");
        File.WriteAllText(Path.Combine(folder, "machine.xml"), edit(File.ReadAllText(old)));
        var image = Enumerable.Repeat((byte)0xA5, 4 << 20).ToArray();
        Array.Clear(image, 0, 512);
        image[446 + 4] = 0x07;
        BitConverter.GetBytes(2048).CopyTo(image, 446 + 8);
        BitConverter.GetBytes(4096).CopyTo(image, 446 + 12);
        image[510] = 0x55; image[511] = 0xAA;
        Directory.CreateDirectory(Path.Combine(folder, "images"));
        if (disk >= 0) File.WriteAllBytes(Path.Combine(folder, "images", "disk" + disk + ".img"), image);
        Environment.SetEnvironmentVariable("SHM_MACHINE", Path.Combine(folder, "machine.xml"));
        string[] files = new string[0];
        byte[][] kept = null;
        try
        {
            if (disk < 0) { body(null); return; }
            DriveSnapshot d = Collector.Collect(CollectorOptions.From(AppSettings.Load())).Drives.Single(x => x.Number == disk);
            string history = History.FileFor(d.Key);
            files = new[] { Path.ChangeExtension(history, ".areas.xml"), Path.Combine(TestStore.Folder, Path.GetFileNameWithoutExtension(history) + ".xml") };
            kept = files.Select(f => File.Exists(f) ? File.ReadAllBytes(f) : null).ToArray();
            body(d);
        }
        finally
        {
            Environment.SetEnvironmentVariable("SHM_MACHINE", old);
            for (int i = 0; i < files.Length; i++)
                if (kept[i] == null) File.Delete(files[i]); else File.WriteAllBytes(files[i], kept[i]);
        }
    }

    // Pumps the UI thread's messages until done is true.
    static void Until(Func<bool> done)
    {
        for (var until = DateTime.Now.AddSeconds(30); !done(); Thread.Sleep(20))
        {
            if (DateTime.Now > until) throw new TimeoutException();
            Application.DoEvents();
        }
    }

    [Fact]
    public void Drive_test_from_its_window_reads_what_is_stored_and_keeps_the_result()
    {
        OnMachine(x => x, 1, d =>
        {
            // Two trouble spots known from the drive's log: in the partition, and past its end.
            AreaStore.Merge(d.Key, new List<BadArea> { new BadArea { Lba = 3000, Sectors = 8, Kind = "drive log", LogCount = 1 },
                new BadArea { Lba = 7000, Sectors = 8, Kind = "drive log", LogCount = 1 } });
            string headline = null;
            TestEnv.OnUi(() =>
            {
                using (var form = new DriveTestForm(d, true))
                {
                    form.Show();
                    var start = All(form).OfType<FluentButton>().Single(b => b.Text == "Start the test");
                    Assert.Equal("Will run: short self-test, read test of the stored data.", All(form).OfType<Label>().Single(l => l.Text.StartsWith("Will run")).Text);
                    start.PerformClick();
                    Until(() => All(form).OfType<Label>().Any(l => l.Text.StartsWith("Finished at")));
                    headline = All(form).OfType<NoteBox>().First().Title;
                    form.Close();
                }
            });
            Assert.Equal("Keep using it", headline);
            DriveTestRecord r = TestStore.Latest(d.Key);
            Assert.Equal(TestVerdict.Keep, r.Verdict);
            Assert.Equal("short self-test, read test", r.Parts);
            Assert.Equal("Self-test (short): passed.", r.Steps[0]);
            Assert.StartsWith("Read test: read everything stored on it, 3 MB in ", r.Steps[1]);
            Assert.Contains("Every part could be read.", r.Steps[1]);
            Assert.Equal("The drive's own counters: no new errors during the test.", r.Steps[2]);
            // The spot the read covered is read back; the one beyond what is stored stays open.
            var spots = AreaStore.Load(d.Key);
            Assert.NotNull(spots.Single(a => a.Lba == 3000).Resolved);
            Assert.Null(spots.Single(a => a.Lba == 7000).Resolved);
            Assert.Contains(ActivityLog.Load(), e => e.Category == "Test" && e.Title == "Drive test: keep using it");
        });
    }

    [Fact]
    public void Drive_test_verdict_follows_a_failed_self_test_the_drives_past_and_a_stop()
    {
        // Disk 2, the hard disk with reallocated sectors; its short self-test ends in a read fault (7x).
        OnMachine(x => Regex.Replace(x, "(Prod_WD20EZRZ-00Z5HB0[^<]*</p>\\s*<p name=\"SelfTestStatus\" type=\"uint8\">)0<", "${1}114<"), 2, d =>
        {
            DriveTestRecord failed = new DriveTest(new DriveTestOptions { Drive = d, SelfTest = 1, ReadTest = true, Scheduled = true }).RunNow();
            Assert.Equal(TestVerdict.Replace, failed.Verdict);
            Assert.Equal("Self-test (short): FAILED: read fault.", failed.Steps[0]);
            Assert.Equal("The drive's self-test found parts of the disk it can't read.", failed.Problems[0]);

            // Read alone, it passes; what the monitor knew of it before makes that a caution.
            DriveTestRecord passed = new DriveTest(new DriveTestOptions { Drive = d, ReadTest = true }).RunNow();
            Assert.Equal(TestVerdict.KeepNotOnly, passed.Verdict);
            Assert.Equal("read test", passed.Parts);
            Assert.StartsWith("The test passed, but ", passed.Problems.Single());
            Assert.Contains("of its sectors were replaced with spares before the test", passed.Problems.Single());

            // Stopped before it began: nothing concluded, and nothing kept.
            DriveTestRecord stopped = new DriveTest(new DriveTestOptions { Drive = d, SelfTest = 1, ReadTest = true }) { Stop = true }.RunNow();
            Assert.Equal(TestVerdict.Incomplete, stopped.Verdict);
            Assert.Equal("The test was stopped", stopped.Headline);
            Assert.Equal(new[] { TestVerdict.Replace, TestVerdict.KeepNotOnly }, TestStore.Load(d.Key).Select(t => t.Verdict).ToArray());
        });
    }

    // Opens the main window on the Cooling page, as the tray menu's "Fan speed..." does; with a preset,
    // chooses it and clicks Apply, answering every message box Yes (or OK). Returns the message
    // boxes' texts, then the fan panel's status line.
    static List<string> SetFan(AppSettings settings, string preset)
    {
        var told = new List<string>();
        TestEnv.OnUi(() =>
        {
            Hardware.Forget();
            using (var form = new MainForm(settings))
            using (var answer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                form.ShowCooling();
                Until(() => All(form).OfType<FanSpeedPanel>().Any());
                var panel = All(form).OfType<FanSpeedPanel>().Single();
                if (preset != null) All(panel).OfType<FluentButton>().Single(b => b.Text == preset).PerformClick();
                answer.Tick += (s, e) =>
                {
                    Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm");
                    if (box == null) return;
                    told.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                    All(box).OfType<Button>().First(b => b.Text.Replace("&", "") == "Yes" || b.Text.Replace("&", "") == "OK").PerformClick();
                };
                answer.Start();
                if (preset != null) All(panel).OfType<FluentButton>().Single(b => b.Text == "Apply").PerformClick();
                answer.Stop();
                told.Add(All(panel).OfType<Label>().Last().Text);
                form.Hide();
            }
        });
        return told;
    }

    [Fact]
    public void Fan_speed_set_on_the_Cooling_page_reaches_the_BIOS_and_is_pending_until_seen_to_apply()
    {
        var told = SetFan(new AppSettings(), "Cool  50%");
        Assert.StartsWith("Set \"Idle Fan Speed\" to 50%?", told[0]);
        Assert.StartsWith("Saved 50%. Watching the fan for a minute", told[1]);
        var saved = AppSettings.Load();
        Assert.Equal(("Idle Fan Speed (%)", 50, 20), (saved.PendingFanSetting, saved.PendingFanValue, saved.PendingFanFrom));
        var entry = ActivityLog.Load().Last();
        Assert.Equal(("Fan", "Fan speed changed", "Idle Fan Speed set to 50%."), (entry.Category, entry.Title, entry.Details));

        // Opened again, the page still shows the change as waiting for a restart ...
        Assert.Equal("Saved: 50% takes effect when the computer restarts (the fan stays at 20% until then).", SetFan(saved, null).Single());
        // ... until the computer has started since the change was made (the sample's last start: 1 March 2025).
        saved.PendingFanSince = new DateTime(2025, 2, 1);
        SetFan(saved, null);
        Assert.Equal("", AppSettings.Load().PendingFanSetting);
    }

    [Fact]
    public void Fan_speed_applies_at_once_where_the_computer_does_so_and_not_at_all_when_the_BIOS_refuses()
    {
        var settings = new AppSettings { FanAppliesLive = true };
        var told = SetFan(settings, "Maximum  100%");
        Assert.StartsWith("Done: the fan is now set to 100%.", told[1]);
        Assert.Equal("", AppSettings.Load().PendingFanSetting);
        int logged = ActivityLog.Load().Count;

        // The BIOS answers 6, access denied (a BIOS password is set).
        OnMachine(x => x.Replace("<method name=\"SetBIOSSetting\"><p name=\"Return\" type=\"uint32\">0<", "<method name=\"SetBIOSSetting\"><p name=\"Return\" type=\"uint32\">6<"), -1, d =>
        {
            told = SetFan(settings = new AppSettings(), "Cool  50%");
            Assert.StartsWith("The fan speed was not changed: Access denied.", told[1]);
            Assert.Equal("", settings.PendingFanSetting);
            Assert.Equal(logged, ActivityLog.Load().Count);
        });
    }
}
