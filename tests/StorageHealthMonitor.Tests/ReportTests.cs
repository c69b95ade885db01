/*
 * Builds the drive report for the sample machine as text and as JSON and checks each drive's
 * section, status, risk and findings. It exports a passphrase-protected settings package, imports
 * it, and applies it through Program's ApplyPackage, which is reached by reflection. It then reads
 * back the alert settings, the policy and the thresholds that were written. For alerts, Notifier
 * delivers to receivers running in this process on 127.0.0.1. These are a one-session SMTP server
 * that returns what followed DATA, and an HttpListener that keeps the last body posted to each
 * path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using StorageHealthMonitor;
using Xunit;

// The drive report (src/ReportWriter.cs, as /report and the main window's Copy/Save report use
// it), the Business settings package (src/ConfigTransfer.cs, Program.ApplyPackage) and alert
// delivery (src/Notifier.cs: email, Teams, Slack, webhook) on the sample machine.
public class ReportTests
{
    /// <summary>
    /// TestEnv.Init does nothing itself, but calling it runs TestEnv's static constructor first.
    /// That constructor points the data folders, the machine description and schtasks at the test
    /// run before any AppSettings or Collector call.
    /// </summary>
    public ReportTests() { TestEnv.Init(); }

    /// <summary>
    /// DeserializeObject gives JSON objects as Dictionary&lt;string, object&gt;, arrays as object[]
    /// and numbers as int or decimal. Obj and Arr only cast, so the wrong JSON shape fails with
    /// InvalidCastException.
    /// </summary>
    static Dictionary<string, object> Parse(string json) { return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(json); }
    static Dictionary<string, object> Obj(object o) { return (Dictionary<string, object>)o; }
    static object[] Arr(object o) { return (object[])o; }

    [Fact]
    public void The_report_tells_of_the_three_drives_and_the_hard_disks_problem()
    {
        // The settings come from the data folder TestEnv redirected, and Collect reads the sample
        // machine from the file that SHM_MACHINE names.
        var settings = AppSettings.Load();
        var snap = Collector.Collect(CollectorOptions.From(settings));
        string text = ReportWriter.Build(snap, settings.Fahrenheit);
        Assert.Matches(@"Overall:\s+Problem", text);
        Assert.Matches(@"Data-loss risk:\s+Disk 2 \(E:\) high\r?\n", text);
        // The lookahead splits before each "Disk N - " heading and keeps the heading in its part.
        // Part 0 is the summary and parts 1 to 3 are Disks 0 to 2, so three drives give 4 parts.
        string[] parts = Regex.Split(text, @"\n(?=Disk \d - )");
        Assert.Equal(4, parts.Length);
        Assert.StartsWith("Disk 0 - Samsung SSD 980 PRO 1TB", parts[1]);
        Assert.StartsWith("Disk 1 - CT1000MX500SSD1", parts[2]);
        // Parts 1 and 2 are the two solid-state drives, and both must read Good with low risk.
        foreach (string ssd in parts.Skip(1).Take(2))
        {
            Assert.Matches(@"Status:\s+Good", ssd);
            Assert.Matches(@"Data-loss risk:\s+Low", ssd);
        }
        string hdd = parts[3];
        Assert.StartsWith("Disk 2 - WDC WD20EZRZ-00Z5HB0", hdd);
        Assert.Matches(@"Status:\s+Problem", hdd);
        // Without Singleline, .* stays on one line while \s+ crosses newlines, so the two reasons
        // must follow the risk line in this order: the 8 unreadable sectors, then the 24 failed
        // ones.
        Assert.Matches(@"Data-loss risk:\s+High\s+- 8 sectors can't be read reliably.*\s+- 24 sectors have failed", hdd);
        Assert.Contains("[Needs attention] 24 sectors have been reallocated", hdd);
        // The table row for attribute 197 must show raw value 8 and carry the flag.
        Assert.Matches(@"197  Current pending sectors .* 8  <Needs attention>", hdd);
        Assert.Matches(@"E: Backup\s+NTFS", hdd);

        var json = Parse(ReportWriter.BuildJson(snap));
        Assert.Equal("Problem", json["overall"]);
        var drives = Arr(json["drives"]).Select(Obj).ToList();
        // Each JSON name joins the disk number with its drive letter, in disk order.
        Assert.Equal(new[] { "Disk 0 (C:)", "Disk 1 (D:)", "Disk 2 (E:)" }, drives.Select(d => (string)d["name"]).ToArray());
        Assert.Equal(new[] { "0025_3852_1190_1A2B", "2117E59AD1C3", "WD-WCC4M1XKR7T2" }, drives.Select(d => (string)d["serial"]).ToArray());
        Assert.Equal(new[] { "Low", "Low", "High" }, drives.Select(d => (string)d["dataLossRisk"]).ToArray());
        Assert.Equal(98, drives[0]["healthPercent"]);
        Assert.Equal("Problem", drives[2]["status"]);
        // The problem drive has a JSON null health percent, while Disk 0 reports 98.
        Assert.Null(drives[2]["healthPercent"]);
        // The two risk reasons and two findings match the lines checked in the text report.
        Assert.Equal(2, Arr(drives[2]["riskReasons"]).Length);
        Assert.Equal(2, Arr(drives[2]["findings"]).Length);
        Assert.Equal("E", Obj(Arr(drives[2]["volumes"]).Single())["letter"]);
    }

    [Fact]
    public void The_json_report_stays_well_formed_with_odd_text_and_a_comma_culture()
    {
        var culture = Thread.CurrentThread.CurrentCulture;
        // de-DE writes 2.5 as "2,5", so this checks that BuildJson writes numbers culture-free;
        // the finally block puts the thread's culture back for later tests.
        Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            var snap = new SystemSnapshot { ComputerName = "PC \"1\"", Time = DateTime.Now };
            // A backslash, angle brackets, ampersand, quotes, CR, LF, tab and U+0001 each have to
            // be escaped or kept out for the output to parse at all.
            snap.Drives.Add(new DriveSnapshot { Model = "Disk \\ <x> & \"y\"\r\n\tz\u0001", Size = 2.5 });
            var json = Parse(ReportWriter.BuildJson(snap));
            var drive = Obj(Arr(json["drives"]).Single());
            Assert.Equal("PC \"1\"", json["computer"]);
            Assert.Equal("Disk \\ <x> & \"y\"\n\tz\u0001", drive["model"]);   // the CR is dropped
            // The parser gives 2.5 back as decimal, hence 2.5m.
            Assert.Equal(2.5m, drive["sizeBytes"]);
            // Members never set on the snapshot come out as JSON null.
            Assert.Null(drive["number"]);
            Assert.Null(drive["dataLossRisk"]);
        }
        finally { Thread.CurrentThread.CurrentCulture = culture; }
    }

    // ---------------------------------------------------------------- settings package

    static void ApplyPackage(ConfigTransfer.Package package)
    {
        // GetMethod with no binding flags finds only a public method, and the null target means a
        // static one. An exception thrown inside arrives wrapped in TargetInvocationException.
        typeof(Collector).Assembly.GetType("StorageHealthMonitor.Program").GetMethod("ApplyPackage").Invoke(null, new object[] { package });
    }

    [Fact]
    public void An_exported_settings_package_imports_the_same_alerts_policy_and_thresholds()
    {
        var cfg = new BusinessConfig { OfficeName = "Main office", EmailEnabled = true, SmtpHost = "mail.office.test", SmtpPort = 2525,
            SmtpUser = "alerts", To = "it@office.test", MinimumLevel = Level.Critical, SendAllClear = false, EventLog = false };
        // The password and the webhooks are set after the initializer, and all of them must
        // survive the round trip.
        cfg.SmtpPassword = "mail-secret"; cfg.TeamsWebhook = "https://teams.office.test/hook"; cfg.Webhook = "https://rmm.office.test/in";
        var policy = new Policy { LockSettings = true, AllowFanControl = false, AllowRescue = false };
        string folder = TestEnv.Folder("package"), file = Path.Combine(folder, "office.shmcfg");
        // The thresholds are saved and loaded back, so the export gets what LoadFrom gives, with
        // unset values at their loaded defaults.
        new AppSettings { HealthWarning = 40, HddTempWarning = 50, LowSpacePercent = 15 }.SaveTo(folder);
        ConfigTransfer.Export(file, "correct horse battery", cfg, policy, AppSettings.LoadFrom(folder));
        // Read as ASCII, the package must not show the hosts or the password as readable text.
        string raw = Encoding.ASCII.GetString(File.ReadAllBytes(file));
        Assert.DoesNotContain("office.test", raw);
        Assert.DoesNotContain("mail-secret", raw);

        // ApplyPackage writes the business file, the policy file and the agent's settings.xml,
        // which the calls below read back.
        ApplyPackage(ConfigTransfer.Import(file, "correct horse battery"));
        var alerts = BusinessConfig.Load();
        // Nine fields go into one array so that a failure shows every value at once.
        Assert.Equal(new object[] { "Main office", true, "mail.office.test", 2525, "alerts", "it@office.test", Level.Critical, false, false },
            new object[] { alerts.OfficeName, alerts.EmailEnabled, alerts.SmtpHost, alerts.SmtpPort, alerts.SmtpUser, alerts.To, alerts.MinimumLevel, alerts.SendAllClear, alerts.EventLog });
        // SlackWebhook was never set, and it comes back as an empty string, not null.
        Assert.Equal(new[] { "mail-secret", "https://teams.office.test/hook", "", "https://rmm.office.test/in" },
            new[] { alerts.SmtpPassword, alerts.TeamsWebhook, alerts.SlackWebhook, alerts.Webhook });
        var rules = Xml.Load<Policy>(MachinePaths.PolicyFile);
        Assert.True(rules.LockSettings);
        Assert.False(rules.AllowFanControl || rules.AllowRescue);
        // AllowExit and AllowFileProtection were left unset in the export, and they read true
        // after import.
        Assert.True(rules.AllowExit && rules.AllowFileProtection);
        var thresholds = AppSettings.LoadFrom(MachinePaths.AgentFolder);
        // HealthCritical was not set before the export and reads 10.
        Assert.Equal(new[] { 40, 50, 15, 10 }, new[] { thresholds.HealthWarning, thresholds.HddTempWarning, thresholds.LowSpacePercent, thresholds.HealthCritical });
        // The files are deleted so that tests running later don't load this package.
        foreach (string f in new[] { MachinePaths.BusinessFile, MachinePaths.PolicyFile, Path.Combine(MachinePaths.AgentFolder, "settings.xml") }) File.Delete(f);
    }

    [Fact]
    public void A_wrong_passphrase_or_a_changed_file_is_refused()
    {
        string folder = TestEnv.Folder("refused"), file = Path.Combine(folder, "office.shmcfg");
        // The passphrase "short" is refused with ArgumentException before any file is written.
        Assert.Throws<ArgumentException>(() => ConfigTransfer.Export(file, "short", new BusinessConfig(), new Policy(), new AppSettings()));
        Assert.False(File.Exists(file));
        ConfigTransfer.Export(file, "correct horse battery", new BusinessConfig(), new Policy(), new AppSettings());
        // A passphrase that differs only in the case of its last letter fails with
        // CryptographicException.
        Assert.Throws<CryptographicException>(() => ConfigTransfer.Import(file, "correct horse batterY"));

        // Each case writes a changed copy of the export under a fresh random name, so the original
        // file stays intact for the next case.
        Func<Func<byte[], byte[]>, string> changed = change =>
        {
            string path = Path.Combine(folder, Guid.NewGuid().ToString("N"));
            File.WriteAllBytes(path, change(File.ReadAllBytes(file))); return path;
        };
        // One flipped bit in the middle fails the cryptographic check. A changed first byte or a
        // file cut to 60 bytes is rejected earlier as InvalidDataException.
        Assert.Throws<CryptographicException>(() => ConfigTransfer.Import(changed(b => { b[b.Length / 2] ^= 1; return b; }), "correct horse battery"));
        Assert.Throws<InvalidDataException>(() => ConfigTransfer.Import(changed(b => { b[0] = (byte)'X'; return b; }), "correct horse battery"));
        Assert.Throws<InvalidDataException>(() => ConfigTransfer.Import(changed(b => b.Take(60).ToArray()), "correct horse battery"));
    }

    // ---------------------------------------------------------------- alerts

    // Receives webhooks on 127.0.0.1: keeps the body posted to each path and answers 200.
    sealed class Hooks : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// The port comes from FreePort, and each hook is this Url followed by a path such as
        /// "teams".
        /// </summary>
        public readonly string Url = "http://127.0.0.1:" + FreePort() + "/";
        /// <summary>
        /// The key is the request path with its slashes trimmed, so "teams" is the key for Url +
        /// "teams". A second post to the same path replaces the first body.
        /// </summary>
        public readonly Dictionary<string, string> Bodies = new Dictionary<string, string>();
        public Hooks()
        {
            listener.Prefixes.Add(Url);
            listener.Start();
            // The loop runs on a pool thread until Next returns null. The listener thread and the
            // test both use Bodies, so every access takes its lock.
            Task.Run(() =>
            {
                // The iteration step closes the response after the body is stored; with no status
                // set, the reply is 200.
                for (HttpListenerContext c; (c = Next()) != null; c.Response.Close())
                    using (var r = new StreamReader(c.Request.InputStream, Encoding.UTF8))
                        lock (Bodies) Bodies[c.Request.Url.AbsolutePath.Trim('/')] = r.ReadToEnd();
            });
        }
        /// <summary>
        /// Once Dispose closes the listener, GetContext throws, and returning null ends the receive
        /// loop.
        /// </summary>
        HttpListenerContext Next() { try { return listener.GetContext(); } catch (Exception) { return null; } }
        /// <summary>
        /// A path that was never posted throws KeyNotFoundException.
        /// </summary>
        public Dictionary<string, object> Json(string path) { lock (Bodies) return Parse(Bodies[path]); }
        public void Dispose() { listener.Close(); }
    }

    static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        // Port 0 lets the OS pick a free port, which is read and then released. Nothing holds the
        // port between Stop and HttpListener.Start.
        l.Start(); int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        return port;
    }

    // A minimal SMTP server on 127.0.0.1 that takes one session and returns what came after DATA.
    static Task<string> ReceiveMail(out int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The port is known and the listener already listens before the task starts, so Deliver
        // can connect at once.
        port = ((IPEndPoint)listener.LocalEndpoint).Port;
        return Task.Run(() =>
        {
            using (var client = listener.AcceptTcpClient())
            {
                // Stopping after the first accept limits the server to one session.
                listener.Stop();
                var reader = new StreamReader(client.GetStream(), Encoding.ASCII);
                // SMTP needs CRLF line ends, and AutoFlush sends each reply before the next read
                // blocks.
                var writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
                var data = new StringBuilder();
                writer.WriteLine("220 localhost ready");
                // Every command other than DATA gets "250 ok" until QUIT or the end of the stream.
                for (string line; (line = reader.ReadLine()) != null && !line.StartsWith("QUIT", StringComparison.OrdinalIgnoreCase); )
                {
                    if (!line.StartsWith("DATA", StringComparison.OrdinalIgnoreCase)) { writer.WriteLine("250 ok"); continue; }
                    // After the 354 reply, every line up to a lone "." is kept with CRLF, so the
                    // result holds both headers and body.
                    writer.WriteLine("354 go on");
                    while ((line = reader.ReadLine()) != null && line != ".") data.Append(line).Append("\r\n");
                    writer.WriteLine("250 queued");
                }
                writer.WriteLine("221 bye");
                return data.ToString();
            }
        });
    }

    // The text part of a mail, decoded from base64.
    static string MailText(string mail)
    {
        // The lazy group stops at the first blank line after the base64 text. IgnoreCase accepts
        // any header case.
        Match m = Regex.Match(mail, @"content-type: text/plain; charset=utf-8\r\ncontent-transfer-encoding: base64\r\n\r\n([A-Za-z0-9+/=\r\n]+?)\r\n\r\n", RegexOptions.IgnoreCase);
        Assert.True(m.Success, mail);
        return Encoding.UTF8.GetString(Convert.FromBase64String(m.Groups[1].Value));
    }

    [Fact]
    public void The_hard_disks_alert_reaches_email_Teams_Slack_and_the_webhook()
    {
        var snap = Collector.Collect(CollectorOptions.From(AppSettings.Load()));
        // A new MonitorState makes this a first check, so the hard disk's problem raises a fresh
        // alert.
        var fresh = new AlertEngine().Evaluate(snap, new MonitorState(), new AppSettings());   // a first check
        // The SMTP receiver must listen before Deliver connects.
        Task<string> mail = ReceiveMail(out int port);
        using (var hooks = new Hooks())
        {
            // TLS is off because the local server has no TLS, and the two recipients are separated
            // by a semicolon.
            var cfg = new BusinessConfig { EventLog = false, EmailEnabled = true, SmtpHost = "127.0.0.1", SmtpPort = port, SmtpTls = false,
                From = "monitor@office.test", To = "it@office.test; boss@office.test", OfficeName = "Main office" };
            cfg.TeamsWebhook = hooks.Url + "teams"; cfg.SlackWebhook = hooks.Url + "slack"; cfg.Webhook = hooks.Url + "hook";
            // Deliver must return an empty collection for this run.
            Assert.Empty(Notifier.Deliver(cfg, snap, fresh));

            // The text after "[" up to " - Main office]" is not fixed by the test, so only this
            // tail is matched.
            string subject = " - Main office] PROBLEM: High risk of losing data (Disk 2) on " + Environment.MachineName;
            // The mail session has 10 seconds to finish.
            Assert.True(mail.Wait(10000));
            Assert.Contains("\r\nSubject: [", mail.Result);
            Assert.Contains(subject + "\r\n", mail.Result);
            // The semicolon-separated recipients come out in the To header joined by ", ".
            Assert.Contains("\r\nTo: it@office.test, boss@office.test\r\n", mail.Result);
            Assert.Contains("<monitor@office.test>", mail.Result);
            Assert.Contains("content-type: text/html", mail.Result, StringComparison.OrdinalIgnoreCase);
            string text = MailText(mail.Result);
            Assert.Contains("Disk 2: High risk of losing data. Copy anything important", text);
            Assert.Contains("8 sectors can't be read reliably", text);
            Assert.Contains("Serial number: WD-WCC4M1XKR7T2", text);

            var hook = hooks.Json("hook");
            // The model and serial here belong to the computer, not to a drive.
            Assert.Equal(new object[] { "StorageHealthMonitor", Environment.MachineName, "HP EliteDesk 800 G6 Tower PC", "CZC0457XKT", "PROBLEM" },
                new[] { hook["source"], hook["computer"], hook["model"], hook["serial"], hook["level"] });
            Assert.EndsWith(subject, (string)hook["subject"]);
            var alert = Obj(Arr(hook["alerts"]).Single());
            // 3001 is the event ID the payload carries for this alert.
            Assert.Equal(new object[] { "PROBLEM", 3001, "Disk 2 - WDC WD20EZRZ-00Z5HB0", "High risk of losing data" },
                new[] { alert["level"], alert["eventId"], alert["drive"], alert["title"] });

            // The Teams body wraps a single Adaptive Card as attachments[0].content.
            var card = Obj(Obj(Arr(hooks.Json("teams")["attachments"]).Single())["content"]);
            Assert.Equal("AdaptiveCard", card["type"]);
            var blocks = Arr(card["body"]).Select(Obj).ToArray();
            Assert.Equal("Attention", blocks[0]["color"]);
            Assert.EndsWith(subject, (string)blocks[0]["text"]);
            // The second block names the signed-in user of the sample machine.
            Assert.Contains("Signed-in user: DESKTOP-7Q2K9LM\\anna", (string)blocks[1]["text"]);
            Assert.Contains("8 sectors can't be read reliably", (string)blocks[2]["text"]);

            string slack = (string)hooks.Json("slack")["text"];
            // The Slack text is a bold subject line, then the machine name with its model in
            // parentheses, then one fenced block that opens with the alert line; [^`]* keeps it to
            // one fence. The machine name is put into the pattern unescaped.
            Assert.Matches(@"^\*\[.*" + Regex.Escape(subject) + @"\*\n" + Environment.MachineName + @" \(HP EliteDesk.*\)\n```\[PROBLEM\] High risk of losing data on Disk 2\n[^`]*```$", slack);
        }
    }

    [Fact]
    public void Alerts_below_the_minimum_level_are_not_sent_unless_they_are_all_clears()
    {
        using (var hooks = new Hooks())
        {
            // SendAllClear is left at its default here, under which the Good alert below is still
            // sent.
            var cfg = new BusinessConfig { EventLog = false, MinimumLevel = Level.Critical };
            cfg.Webhook = hooks.Url + "hook";
            var snap = new SystemSnapshot();
            Func<Level, string, AlertRecord> alert = (level, title) => new AlertRecord { Level = level, Title = title, Drive = "Disk 1 - X" };
            // Bodies is cleared before each Deliver, and nothing posted yields null, so each call
            // sees only its own payload. This relies on Deliver posting before it returns.
            Func<AlertRecord[], string[]> sent = alerts =>
            {
                lock (hooks.Bodies) hooks.Bodies.Clear();
                Assert.Empty(Notifier.Deliver(cfg, snap, alerts));
                lock (hooks.Bodies) if (hooks.Bodies.Count == 0) return null;
                return Arr(hooks.Json("hook")["alerts"]).Select(a => (string)Obj(a)["title"]).ToArray();
            };
            // A Warning alone is below Critical, so nothing is posted.
            Assert.Null(sent(new[] { alert(Level.Warning, "Drive is running hot") }));
            // In a mixed batch only the Critical alert reaches the payload.
            Assert.Equal(new[] { "Uncorrectable sectors" }, sent(new[] { alert(Level.Warning, "Drive is running hot"), alert(Level.Critical, "Uncorrectable sectors") }));
            // The Good all-clear passes the minimum level, while the Info alert is dropped.
            Assert.Equal(new[] { "Back to normal" }, sent(new[] { alert(Level.Good, "Back to normal"), alert(Level.Info, "Drive detected") }));
            cfg.SendAllClear = false;
            // With SendAllClear off, a Good alert alone sends nothing.
            Assert.Null(sent(new[] { alert(Level.Good, "Back to normal") }));
        }
    }

    [Fact]
    public void The_test_alerts_report_each_channel_and_refuse_unsafe_ones()
    {
        using (var hooks = new Hooks())
        {
            var cfg = new BusinessConfig { EventLog = false, EmailEnabled = true, SmtpHost = "mail.office.test", SmtpPort = 465, To = "it@office.test" };
            cfg.SlackWebhook = hooks.Url + "slack"; cfg.Webhook = "http://rmm.office.test/in";
            // Test returns one line per check: the email sender, the email server, Slack and the
            // webhook.
            var lines = Notifier.Test(cfg);
            Assert.Equal(4, lines.Count);
            Assert.StartsWith("Email through ", lines[0]);
            Assert.EndsWith(": off (choose an address in Account and alerts)", lines[0]);
            // Port 465 is refused before any connection.
            Assert.StartsWith("Email: port 465 (encryption from the first byte) isn't supported", lines[1]);
            // Slack posts to the local listener, while the plain-http webhook is refused.
            Assert.Equal(new[] { "Slack: sent", "Webhook: webhooks must use HTTPS" }, lines.Skip(2).ToArray());
            Assert.Contains("Nothing is wrong.", (string)hooks.Json("slack")["text"]);
            // With a user set on port 587 and TLS off, sending is refused before the password
            // would travel unencrypted.
            cfg.SmtpPort = 587; cfg.SmtpTls = false; cfg.SmtpUser = "alerts";
            Assert.Equal("Email: refusing to send the mail password without encryption; turn on TLS", Notifier.Test(cfg)[1]);
        }
    }
}
