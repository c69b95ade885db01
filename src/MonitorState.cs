using System;
using System.Collections.Generic;
using System.IO;

namespace StorageHealthMonitor
{
    /// <summary>
    /// What the monitor remembers between checks and runs, kept as state.xml in the data folder:
    /// the alerts raised, each drive as last seen, and when notices were last shown.
    /// </summary>
    public class MonitorState
    {
        /// <summary>False until the first check has been evaluated.</summary>
        public bool Initialized;
        /// <summary>When this user's activity log was begun.</summary>
        public DateTime? InstalledOn;
        /// <summary>Newest first, at most AlertEngine.MaxStoredAlerts.</summary>
        public List<AlertRecord> Alerts = new List<AlertRecord>();
        public List<DriveState> Drives = new List<DriveState>();
        /// <summary>The newest event log entry already reported.</summary>
        public DateTime LastEventTime;
        public List<string> StoppedFans = new List<string>();
        public bool CpuHot, GpuHot;

        public string LastVersion = "";
        public DateTime LastUpdateCheck;
        public string UpdateNoticeFor = "";
        public DateTime LastTrialReminder;
        public bool TrayHintShown;

        static string FilePath { get { return Path.Combine(AppSettings.UserDataFolder, "state.xml"); } }

        public static MonitorState Load() { return Xml.Load<MonitorState>(FilePath); }
        public void Save() { Xml.Save(FilePath, this); }
    }

    /// <summary>One drive as the last check saw it, and the alerts already raised for it.</summary>
    public class DriveState
    {
        public string Key = "", Title = "";
        public bool Removable;
        public int? Health;
        public double? MediaErrors;
        public long? Reallocated, Pending, Uncorrectable;
        public int CriticalWarning;
        public int? Spare;
        public bool PredictFailure;
        public Level Verdict, Risk;
        // Raised-alert flags, so an alert isn't repeated while its cause lasts.
        public bool TempHigh, TempCritical, LifeShort;
        /// <summary>Letters of the volumes already reported as nearly full.</summary>
        public List<string> LowSpace = new List<string>();
        public DateTime LastReminder;
        /// <summary>Checks in a row the drive was missing from.</summary>
        public int Missed;
    }

    /// <summary>An alert raised by a check or by file protection.</summary>
    public class AlertRecord
    {
        public DateTime Time;
        public Level Level;
        public string Drive = "", Title = "", Message = "";
    }
}
