using System;
using System.IO;

// Every test runs against a fresh data folder, the sample machine of stubs/machine.xml and the
// stand-ins of stubs/, never against this computer's own data. Each test class calls Init first.
static class TestEnv
{
    public static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
    public static readonly string Temp = Path.Combine(Path.GetTempPath(), "shm-tests-" + Guid.NewGuid().ToString("N"));

    static TestEnv()
    {
        Directory.CreateDirectory(Temp);
        Environment.SetEnvironmentVariable("SHM_DATA_ROOT", Path.Combine(Temp, "root"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Temp, "user"));
        Environment.SetEnvironmentVariable("SHM_MACHINE", Path.Combine(Repo, "stubs", "machine.xml"));
        Environment.SetEnvironmentVariable("SCHTASKS_DIR", Path.Combine(Temp, "schtasks"));
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Repo, "stubs", "schtasks") + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    public static void Init() { }

    /// <summary>A new empty folder under the test root.</summary>
    public static string Folder(string name)
    {
        string path = Path.Combine(Temp, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(path);
        return path;
    }
}
