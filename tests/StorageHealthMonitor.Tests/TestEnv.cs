using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using System.Runtime.ExceptionServices;
using System.Threading;

// Every test runs against a fresh data folder, the sample machine of stubs/machine.xml and the
// stand-ins of stubs/, never against this computer's own data. Each test class calls Init first.
static class TestEnv
{
    public static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
    public static readonly string Temp = Path.Combine(Path.GetTempPath(), "shm-tests-" + Guid.NewGuid().ToString("N"));

    // Mono keeps the current user's registry under the HOME it started with, and changing HOME
    // later doesn't move it; its store's path is set here, before first use, to a folder of the
    // test run. Null when that couldn't be done.
    public static readonly string UserRegistry;

    static TestEnv()
    {
        Directory.CreateDirectory(Temp);
        FieldInfo store = typeof(RegistryKey).Assembly.GetType("Microsoft.Win32.KeyHandler")?.GetField("user_store", BindingFlags.NonPublic | BindingFlags.Static);
        if (store != null) store.SetValue(null, UserRegistry = Path.Combine(Temp, "home", ".mono", "registry"));
        Environment.SetEnvironmentVariable("SHM_DATA_ROOT", Path.Combine(Temp, "root"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Temp, "user"));
        Environment.SetEnvironmentVariable("SHM_MACHINE", Path.Combine(Repo, "stubs", "machine.xml"));
        Environment.SetEnvironmentVariable("SCHTASKS_DIR", Path.Combine(Temp, "schtasks"));
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Repo, "stubs", "schtasks") + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    public static void Init() { }

    static readonly BlockingCollection<Action> uiWork = new BlockingCollection<Action>();
    static Thread uiThread;

    /// <summary>
    /// Runs the body on the one STA thread that does all the tests' window work, one body after
    /// another: Mono's Windows Forms pumps timers and posts only on the first thread that made a
    /// control.
    /// </summary>
    public static void OnUi(Action body)
    {
        lock (uiWork)
            if (uiThread == null)
            {
                uiThread = new Thread(() => { foreach (Action a in uiWork.GetConsumingEnumerable()) a(); }) { IsBackground = true };
                uiThread.SetApartmentState(ApartmentState.STA);
                uiThread.Start();
            }
        Exception error = null;
        var done = new ManualResetEventSlim();
        uiWork.Add(() => { try { body(); } catch (Exception ex) { error = ex; } finally { done.Set(); } });
        if (!done.Wait(90000)) throw new TimeoutException("The window work did not end.");
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    /// <summary>A new empty folder under the test root.</summary>
    public static string Folder(string name)
    {
        string path = Path.Combine(Temp, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(path);
        return path;
    }
}
