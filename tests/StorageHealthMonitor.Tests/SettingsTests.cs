/*
 * Saves AppSettings and reads it back with Load, with the user data folder inside the test root
 * that TestEnv set through XDG_DATA_HOME.
 */
using System;
using System.IO;
using StorageHealthMonitor;
using Xunit;

public class SettingsTests
{
    public SettingsTests() { TestEnv.Init(); }

    [Fact]
    public void Settings_saved_come_back_from_Load()
    {
        var s = new AppSettings { CheckIntervalMinutes = 15, HealthWarning = 40, Fahrenheit = true, BackupEveryHours = 168 };
        s.ProtectedFolders.Add("/data/photos");
        s.Save();
        // The check proves that Save wrote below the test root and not into the user's real data.
        Assert.StartsWith(TestEnv.Temp, AppSettings.UserDataFolder);
        var back = AppSettings.Load();
        Assert.Equal(15, back.CheckIntervalMinutes);
        Assert.Equal(40, back.HealthWarning);
        Assert.True(back.Fahrenheit);
        Assert.Equal(168, back.BackupEveryHours);
        Assert.Equal(new[] { "/data/photos" }, back.ProtectedFolders.ToArray());
    }
}
