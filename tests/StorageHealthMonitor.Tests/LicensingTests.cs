using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using StorageHealthMonitor;
using Xunit;

// The licence server's stand-in (stubs/LicenseServer/server.py), started for the class on a free
// port of 127.0.0.1 and stopped at the end. It refuses every request.
public sealed class RefusingServer : IDisposable
{
    /// <summary>
    /// This is the base address handed to the program through SHM_LICENSE_SERVER: plain http on
    /// loopback, at the port chosen below.
    /// </summary>
    public readonly string Url;
    readonly Process process;

    public RefusingServer()
    {
        // The port is found free, released, then passed to the script as its only argument.
        int port = LicensingTests.FreePort();
        process = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(TestEnv.Repo, "stubs", "LicenseServer", "server.py") + "\" " + port) { UseShellExecute = false });
        Url = "http://127.0.0.1:" + port;
        // Waits up to about 5 seconds (100 tries, 50 ms apart) for the script to accept a TCP
        // connection; the first connection that opens ends the constructor.
        for (int i = 0; i < 100; i++)
        {
            try { using (new TcpClient("127.0.0.1", port)) return; }
            catch (SocketException) { Thread.Sleep(50); }
        }
        // If the script never answered, it is killed before the throw so it doesn't outlive the
        // run; every test of the class then fails at fixture creation.
        Dispose();
        throw new InvalidOperationException("The licence server stand-in didn't start.");
    }

    public void Dispose()
    {
        // Kill is only tried on a process still running; the handle is released either way.
        if (!process.HasExited) process.Kill();
        process.Dispose();
    }
}

/// <summary>
/// xUnit builds one RefusingServer before the first test of this class and disposes it after the
/// last, so all tests share one server process.
/// </summary>
public class LicensingTests : IClassFixture<RefusingServer>
{
    readonly RefusingServer server;

    public LicensingTests(RefusingServer server)
    {
        TestEnv.Init();
        this.server = server;
        Environment.SetEnvironmentVariable("SHM_LICENSE_SERVER", server.Url);
        // Runs before every test; with no licence file, Licensing.Load starts from Missing.
        File.Delete(MachinePaths.LicenseFile);
    }

    public static int FreePort()
    {
        // Port 0 makes the system pick a free loopback port; it is read back and the listener
        // stopped so the caller can bind it.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    // Runs the built program under Mono with the test's environment; its output and exit code.
    static int Exe(out string output, params string[] args)
    {
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StorageHealthMonitor.exe");
        // The arguments are joined with single spaces and not quoted, so each one must be free of
        // spaces.
        var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args)) { UseShellExecute = false, RedirectStandardOutput = true };
        using (Process p = Process.Start(psi))
        {
            // Output is read to the end before waiting, so a full output pipe can't hold the child
            // while the test waits for it to exit.
            output = p.StandardOutput.ReadToEnd();
            Assert.True(p.WaitForExit(30000), "the program didn't end");
            return p.ExitCode;
        }
    }

    const string Refusal = "This is a stand-in for the license server; it refuses every request.";

    [Fact]
    public void Activation_refused_by_the_server_leaves_the_computer_unlicensed()
    {
        Assert.Equal(LicenseStatus.Missing, Licensing.Load());
        // A well-formed key still comes back refused; the reason follows the DENIED: prefix, and
        // no licence file is written.
        string problem = Licensing.Activate("SHMH-AAAAA-BBBBB-CCCCC-DDDDD");
        Assert.StartsWith("DENIED:", problem);
        Assert.False(Licensing.Licensed);
        Assert.False(File.Exists(MachinePaths.LicenseFile));

        string output;
        // /activate reports the refusal with exit code 1 and prints the same reason after "Not
        // activated: ".
        Assert.Equal(1, Exe(out output, "/activate", "SOME-KEY"));
        Assert.Equal("Not activated: " + problem.Substring("DENIED:".Length), output.Trim());
        // An unlicensed /license exits with 4, the same code the agent gives below.
        Assert.Equal(4, Exe(out output, "/license"));
        Assert.StartsWith("Unlicensed: This computer has no license. Computer ID " + Licensing.MachineId(), output.Trim());
        Assert.False(File.Exists(MachinePaths.LicenseFile));
    }

    [Fact]
    public void A_license_with_a_bad_signature_is_refused()
    {
        // Every field is plausible and the machine ID matches this computer, so only the signature
        // (256 zero bytes in base64) is wrong.
        string raw = "SHML1\nkind=license\nkey=SHMB-AAAAA-BBBBB-CCCCC-DDDDD\nedition=Business\nseats=5\ncustomer=Test\nmachine=" + Licensing.MachineId()
            + "\nissued=2024-01-01T00:00:00Z\nvaliduntil=2099-01-01T00:00:00Z\nexpires=\noffline=1\ntrial=0\nsig=" + Convert.ToBase64String(new byte[256]);
        string file = Path.Combine(TestEnv.Folder("import"), "license.dat");
        File.WriteAllText(file, raw);
        Assert.Equal("That isn't a license we issued (the signature doesn't match).", Licensing.ImportFile(file));
        Assert.False(File.Exists(MachinePaths.LicenseFile));

        // The same text, placed directly as the licence file, loads as Invalid, with no edition
        // and no features allowed.
        Directory.CreateDirectory(MachinePaths.Root);
        File.WriteAllText(MachinePaths.LicenseFile, raw);
        Assert.Equal(LicenseStatus.Invalid, Licensing.Load());
        Assert.False(Licensing.Licensed);
        Assert.False(Licensing.Allows(Feature.Monitoring));
        Assert.Equal(Edition.None, Licensing.Edition);
        File.Delete(MachinePaths.LicenseFile);
    }

    [Fact]
    public void The_agent_does_not_check_an_unactivated_computer()
    {
        string output;
        bool hadHistory = Directory.Exists(MachinePaths.HistoryFolder);
        int files = hadHistory ? Directory.GetFiles(MachinePaths.HistoryFolder).Length : 0;
        // /agent /once on an unactivated computer exits with 4 without creating the history folder
        // or adding files to it.
        Assert.Equal(4, Exe(out output, "/agent", "/once"));
        Assert.Equal("This computer isn't activated: This computer has no license.", output.Trim());
        Assert.Equal(hadHistory, Directory.Exists(MachinePaths.HistoryFolder));
        if (hadHistory) Assert.Equal(files, Directory.GetFiles(MachinePaths.HistoryFolder).Length);
    }

    [Fact]
    public void The_agent_task_is_installed_and_removed_through_Task_Scheduler()
    {
        string before = Directory.GetCurrentDirectory();
        // Works from a scratch current folder, and the old one is restored in finally even when an
        // assert fails.
        Directory.SetCurrentDirectory(TestEnv.Folder("programfiles"));
        try
        {
            // Install gives null on success and a message otherwise; here it fails because the
            // installed exe doesn't exist yet.
            Assert.NotNull(AgentManager.Install());
            Directory.CreateDirectory(MachinePaths.InstallFolder);
            File.WriteAllText(MachinePaths.InstalledExe, "");

            // The exe is now in place but no task is registered yet, so the agent does not count
            // as installed.
            Assert.False(AgentManager.IsInstalled());
            Assert.Null(AgentManager.Install());
            Assert.True(AgentManager.IsInstalled());
            Assert.Null(AgentManager.Uninstall());
            Assert.False(AgentManager.IsInstalled());
            // A second Uninstall reports that there is nothing to remove.
            Assert.Equal("The background agent isn't installed.", AgentManager.Uninstall());
        }
        finally { Directory.SetCurrentDirectory(before); }
    }

    [Fact]
    public void Start_with_Windows_uses_the_Run_key_or_the_task_never_both()
    {
        Assert.True(TestEnv.UserRegistry != null, "the registry of the test run couldn't be set up");
        Assert.False(StartupManager.IsEnabled());
        Assert.Null(StartupManager.Enable(false));
        // Writing the Run value creates CurrentUser under the test run's registry folder.
        Assert.True(Directory.Exists(Path.Combine(TestEnv.UserRegistry, "CurrentUser")));
        Assert.EndsWith("\" /tray", (string)RunValue());
        Assert.True(StartupManager.IsEnabled());
        Assert.False(StartupManager.TaskEnabled());

        // Switching to the task removes the Run value, so exactly one of the two start methods is
        // in use at a time.
        Assert.Null(StartupManager.Enable(true));
        Assert.Null(RunValue());
        Assert.True(StartupManager.TaskEnabled());
        Assert.True(StartupManager.IsEnabled());
        StartupManager.Disable();
        Assert.False(StartupManager.IsEnabled());
    }

    static object RunValue()
    {
        // A missing Run key gives null instead of throwing.
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            return k == null ? null : k.GetValue("Storage Health Monitor");
    }

    [Fact]
    public void Keys_are_normalized_whatever_the_spacing_and_case()
    {
        // Letters are upper-cased, spaces, tabs and repeated dashes are dropped, and the key is
        // regrouped as a prefix and four groups of five.
        Assert.Equal("SHMH-AB12C-DE34F-GH56I-JK78L", Licensing.NormalizeKey("shmh-ab12c-de34f-gh56i-jk78l"));
        Assert.Equal("SHMB-AB12C-DE34F-GH56I-JK78L", Licensing.NormalizeKey(" SHMB AB12CDE34F\tGH56I--JK78L "));
        Assert.Null(Licensing.NormalizeKey("SOME-KEY"));
        // Prefixes ABCD and SHM1 are refused while SHMH and SHMB pass; a group that is too short,
        // too long or holds an underscore gives null, as does null.
        Assert.Null(Licensing.NormalizeKey("ABCD-AB12C-DE34F-GH56I-JK78L"));
        Assert.Null(Licensing.NormalizeKey("SHMH-AB12C-DE34F-GH56I-JK78"));
        Assert.Null(Licensing.NormalizeKey("SHMH-AB12C-DE34F-GH56I-JK78L1"));
        Assert.Null(Licensing.NormalizeKey("SHM1-AB12C-DE34F-GH56I-JK78L"));
        Assert.Null(Licensing.NormalizeKey("SHMH-AB12C-DE34F-GH56I-JK_8L"));
        Assert.Null(Licensing.NormalizeKey(null));
    }

    [Fact]
    public void The_update_check_offers_nothing_the_vendor_did_not_sign()
    {
        string error;
        // With the refusing server, no update is offered and the error is the server's text as it
        // was sent.
        Assert.Null(Updates.Check(out error));
        Assert.Equal(Refusal, error);

        // A release answer that looks complete but carries no valid signature.
        string manifest = "SHMR1\nkind=release\nversion=99.0\nurl=https://127.0.0.1/setup.exe\nsha256=" + new string('a', 64)
            + "\nsize=1000\nsig=" + Convert.ToBase64String(new byte[256]);
        // A second free port is used, and the prefix ends in a slash because HttpListener requires
        // one.
        string url = "http://127.0.0.1:" + FreePort() + "/";
        using (var listener = new HttpListener())
        {
            listener.Prefixes.Add(url);
            listener.Start();
            // BeginGetContext is registered once, so the listener answers exactly one request with
            // the unsigned release text.
            listener.BeginGetContext(ar =>
            {
                HttpListenerContext c = listener.EndGetContext(ar);
                byte[] body = Encoding.UTF8.GetBytes(manifest);
                c.Response.OutputStream.Write(body, 0, body.Length);
                c.Response.Close();
            }, null);
            Environment.SetEnvironmentVariable("SHM_LICENSE_SERVER", url);
            Assert.Null(Updates.Check(out error));
        }
        Assert.Equal("The update information isn't valid (the signature doesn't match).", error);
    }
}
