using System;
using System.Collections.Generic;
using System.IO;

namespace StorageHealthMonitor
{
    /// <summary>
    /// The user's settings, kept as settings.xml in the user's data folder. The background agent
    /// reads its own copy from MachinePaths.AgentFolder. ConfigTransfer serialises this class too,
    /// so every setting is a public field.
    /// </summary>
    public class AppSettings
    {
        // Monitoring.
        public int CheckIntervalMinutes = 30;
        public bool MonitoringPaused = false;
        public bool IncludeRemovable = true;
        public int EventDays = 30;

        // Thresholds, as CollectorOptions passes them to the collector.
        public int HealthWarning = 30, HealthCritical = 10;
        public int SsdTempWarning = 70, HddTempWarning = 55;
        public int LowSpacePercent = 10;

        // What raises an alert.
        public bool AlertHealthChange = true;
        public bool AlertDataLoss = true;
        public bool AlertTemperature = true;
        public bool AlertLowSpace = true;
        public bool AlertErrors = true;
        public bool AlertEvents = true;
        public bool AlertDriveChanges = true;
        /// <summary>Hours between reminders while a drive stays in trouble; 0 turns them off.</summary>
        public int ReminderHours = 24;

        // How alerts and the window behave.
        public bool ShowNotifications = true;
        public bool PlaySound = true;
        public bool ShowWindowOnCritical = true;
        public bool CloseToTray = true;
        public bool CheckForUpdates = true;
        public bool Fahrenheit = false;

        // Fan: whether this computer applies a BIOS fan change at once (null until seen), and a
        // change that waits for the next start.
        public bool? FanAppliesLive;
        public string PendingFanSetting = "";
        public int PendingFanValue, PendingFanFrom;
        public DateTime PendingFanSince;

        // File protection.
        public List<string> ProtectedFolders = new List<string>();
        public string BackupFolder = "";
        /// <summary>24 every day, 168 every week, 0 only when a drive shows trouble.</summary>
        public int BackupEveryHours = 24;
        public bool CopyFilesAtRisk = true;
        public bool MoveFilesAtRisk = false;

        /// <summary>The signed-in user's own folder: settings, alert state, activity log and history.</summary>
        public static string UserDataFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "StorageHealthMonitor"); }
        }

        public static AppSettings Load() { return LoadFrom(UserDataFolder); }
        public void Save() { SaveTo(UserDataFolder); }

        /// <summary>The settings.xml in the folder, or the defaults when there is none.</summary>
        public static AppSettings LoadFrom(string folder) { return Xml.Load<AppSettings>(Path.Combine(folder, "settings.xml")); }
        public void SaveTo(string folder) { Xml.Save(Path.Combine(folder, "settings.xml"), this); }
    }
}
