/*
 * Plain data holders that other code fills with per-drive and per-system results; they do no I/O
 * themselves. A SystemSnapshot holds the DriveSnapshots plus system-wide findings, events, sensors
 * and error texts, and each DriveSnapshot gathers a drive's identity, SMART and NVMe figures,
 * Windows counters, volumes, events, bad areas and assessments. Severity is expressed by Level
 * throughout: Finding pairs a Level with its text, and Levels.Worst folds a list of findings to
 * the highest one. Many fields are nullable so that "not reported" stays distinct from zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace StorageHealthMonitor
{
    // What the OS reports about the storage devices: SMART data, the NVMe health and error
    // logs, sensors, the reliability counters Windows keeps, volumes and storage events, and
    // the assessments drawn from them.


    public static class Levels
    {
        /// <summary>
        /// Any level other than Good, Info and Warning, including Critical, is labelled "Problem".
        /// </summary>
        public static string Label(Level level)
        {
            switch (level)
            {
                case Level.Good:    return "Good";
                case Level.Info:    return "Note";
                case Level.Warning: return "Needs attention";
                default:            return "Problem";
            }
        }

        /// <summary>
        /// Relies on the enum order Good &lt; Info &lt; Warning &lt; Critical, so a new level must be
        /// placed by severity. An empty sequence gives Good.
        /// </summary>
        public static Level Worst(IEnumerable<Finding> findings)
        {
            Level level = Level.Good;
            // The level only moves up, so once a Critical finding is seen no later finding can
            // lower the result.
            foreach (Finding f in findings) if (f.Level > level) level = f.Level;
            return level;
        }
    }

    public class Finding
    {
        public Level  Level;
        public string Text;
        public Finding(Level level, string text) { Level = level; Text = text; }
    }

    public class SmartAttribute
    {
        public int    Id;
        public string Name = "";
        public int    Current;
        public int    Worst;
        /// <summary>
        /// Null when no threshold was reported, which is different from a threshold of 0.
        /// </summary>
        public int?   Threshold;
        public long   Raw;
        public Level  Status;
    }

    // https://nvmexpress.org/wp-content/uploads/NVMe-Base-2.1-2024.08.05-Ratified.pdf
    public class NvmeHealth
    {
        public int         CriticalWarning;
        /// <summary>
        /// Nullable so a missing temperature is not shown as 0.
        /// </summary>
        public int?        Temperature;
        public int         AvailableSpare;
        public int         AvailableSpareThreshold;
        public int         PercentageUsed;
        /// <summary>
        /// The standard makes these counters 16 bytes wide, so they are kept as double, which keeps
        /// the size but rounds exact values beyond 2^53.
        /// </summary>
        public double      DataUnitsRead;
        public double      DataUnitsWritten;
        public double      HostReadCommands;
        public double      HostWriteCommands;
        public double      ControllerBusyMinutes;
        public double      PowerCycles;
        public double      PowerOnHours;
        public double      UnsafeShutdowns;
        public double      MediaErrors;
        public double      ErrorLogEntries;
        public long        WarningTempMinutes;
        public long        CriticalTempMinutes;
        public List<string> CriticalWarnings = new List<string>();
        public List<int>    Sensors = new List<int>();
        public List<NvmeErrorEntry> ErrorLog = new List<NvmeErrorEntry>();

        // Data units are 1000 * 512 bytes (NVMe base spec 4.1.1)
        public double DataReadBytes    { get { return DataUnitsRead    * 512000.0; } }
        /// <summary>
        /// Example: 2,000 data units written gives 2,000 * 512,000 = 1,024,000,000 bytes.
        /// </summary>
        public double DataWrittenBytes { get { return DataUnitsWritten * 512000.0; } }
    }

    public class NvmeIdentity
    {
        public string Model = "";
        public string Serial = "";
        public string Firmware = "";
        public string Version = "";
        public int    ErrorLogEntries = 1; // the controller always allows at least one
        public int?   WarningTemp;
        public int?   CriticalTemp;
    }

    // https://nvmexpress.org/wp-content/uploads/NVMe-Base-2.1-2024.08.05-Ratified.pdf
    public class NvmeErrorEntry
    {
        public long   Count;
        public int    StatusType;
        public int    StatusCode;
        public long?  Lba;
        public string Meaning = "";
        /// <summary>
        /// True only for status type 2 with a code from 0x80 to 0x85 inclusive. Type 2 code 0x81
        /// counts, but type 2 code 0x86 and type 0 code 0x81 do not.
        /// </summary>
        public bool   IsMediaError { get { return StatusType == 2 && StatusCode >= 0x80 && StatusCode <= 0x85; } }
    }

    // A spot on the drive where a bad or slow block was reported, and which source reported it.
    public class BadArea
    {
        public long      Lba;
        /// <summary>
        /// A single sector unless the reporting source gives a longer run.
        /// </summary>
        public long      Sectors = 1;
        public string    Kind = "";
        public string    Source = "";
        public DateTime? Time;
        public long      LogCount;
        /// <summary>
        /// Exact, case-sensitive match on the Kind text; any other value counts as not slow.
        /// </summary>
        public bool      IsSlow { get { return Kind == "slow"; } }
    }

    public class Sensor
    {
        public string  Group = "";
        public string  Name = "";
        public double? Reading;
        public string  Unit = "";
        public string  State = "";
        public Level   Level;
        public string  Source = "";
    }

    // Almost everything in ReliabilityCounters is optional: drivers publish what the
    // hardware actually reports, and a mechanical disk has no wear or endurance to speak of.
    public class WindowsCounters
    {
        /// <summary>
        /// Each value stays null when the driver did not publish it, so a 0 here is a real reading.
        /// </summary>
        public int?  Temperature;
        public int?  TemperatureMax;
        public int?  Wear;
        public long? PowerOnHours;
        public long? StartStopCycles;
        public long? LoadUnloadCycles;
        public long? ReadErrorsTotal;
        public long? ReadErrorsCorrected;
        public long? ReadErrorsUncorrected;
        public long? WriteErrorsTotal;
        public long? WriteErrorsCorrected;
        public long? WriteErrorsUncorrected;
        public long? ReadLatencyMaxMs;
        public long? WriteLatencyMaxMs;
        public long? FlushLatencyMaxMs;
    }

    public class VolumeInfo
    {
        public string Letter = "";
        public string Label = "";
        public string FileSystem = "";
        public string PartitionType = "";
        public double Size;
        public double Free;
        public bool   Hidden;
        public string Health = "";
        public bool?  Dirty;
        public string BitLocker = "";
        public int?   BitLockerPercent;

        /// <summary>
        /// Null when Size is zero or negative, which avoids a division by zero. Example: Size 500
        /// and Free 125 give 25.
        /// </summary>
        public double? PercentFree { get { return Size > 0 ? 100.0 * Free / Size : (double?)null; } }

        public string Name
        {
            get
            {
                // Letter "C" gives "C:". Without a letter, a hidden volume shows its partition
                // type plus " (hidden)", and any other volume shows "(no letter)".
                if (Letter.Length > 0) return Letter + ":";
                return Hidden ? PartitionType + " (hidden)" : "(no letter)";
            }
        }
    }

    public class StorageEvent
    {
        public DateTime Time;
        public int      Id;
        public string   Provider = "";
        public string   LevelName = "";
        public Level    Severity;
        public string   Meaning = "";
        public int?     DiskNumber;
        public string   DriveLetter = "";
        public long?    Lba;
        public string   Message = "";

        public string Where
        {
            get
            {
                // A known disk number takes priority over the drive letter. The result is an empty
                // string when neither is known.
                if (DiskNumber.HasValue) return "Disk " + DiskNumber.Value;
                return DriveLetter.Length > 0 ? DriveLetter + ":" : "";
            }
        }
    }

    public class LifeExpectancy
    {
        public double? Years;
        public bool    IsMinimum;
        public Level   Level;
        public string  Value = "";
        public string  Short = "";
        public string  Basis = "";
        public string  Detail = "";
    }

    public class DataLossRisk
    {
        public Level         Level;
        public List<Finding> Reasons = new List<Finding>();
        public string        Advice = "";
        public string        Note = "";
        public string        Tested = "";
        public bool          NearlyEmpty;

        /// <summary>
        /// Uses the risk wording Low, Slight, Moderate and High rather than the labels from
        /// Levels.Label.
        /// </summary>
        public string Label { get { return LabelFor(Level); } }

        public string Summary
        {
            get
            {
                if (Reasons.Count == 0) return "no warning signs found";
                // OrderByDescending is stable, so when several reasons share the top level, the
                // one added first gives the summary.
                return Reasons.OrderByDescending(r => r.Level).First().Text;
            }
        }

        /// <summary>
        /// Critical, and any level beyond Warning, maps to "High".
        /// </summary>
        public static string LabelFor(Level level)
        {
            switch (level)
            {
                case Level.Good:    return "Low";
                case Level.Info:    return "Slight";
                case Level.Warning: return "Moderate";
                default:            return "High";
            }
        }
    }

    public class WearTrend
    {
        public double      Days;
        public double?     HoursPerDay;
        public double?     BytesPerDay;
        public double      RateDays;
        public double?     PointsPerDay;
        public int         PacePoints;
        public int         PaceStartHealth;
        public double      PaceDays;
        public double?     WrittenDuringPace;
        public bool        Abnormal;
        public WearEpisode Episode;
    }

    public class WearEpisode
    {
        public DateTime Before;
        public DateTime Start;
        public DateTime End;
        public int      FromHealth;
        public int      ToHealth;
        public double?  Written;
        public bool     Ongoing;
        public double   SinceDays;
        public double?  SincePoweredHours;

        /// <summary>
        /// Points of health lost over the episode; for example, 98 down to 95 gives 3.
        /// </summary>
        public int Points { get { return FromHealth - ToHealth; } }
    }

    public class DriveSnapshot
    {
        public string          Key = "";
        public string          PnpId = "";
        public int?            Number;
        public string          Model = "";
        public string          Serial = "";
        public string          WindowsId = "";
        public string          Firmware = "";
        public string          BusType = "";
        public string          MediaType = "";
        public string          Interface = "";
        public string          Location = "";
        public string          PartitionStyle = "";
        public double          Size;
        public long?           LogicalSectorSize;
        public long?           PhysicalSectorSize;
        public bool            IsBoot;
        public bool            IsRemovable;
        public bool            IsVirtual;
        public string          WindowsHealth = "";
        public string          OperationalStatus = "";
        public bool            PredictFailure;
        /// <summary>
        /// Starts true; only explicit evidence that the drive cannot be reached should clear it.
        /// </summary>
        public bool            Accessible = true;
        public DateTime?       InstalledSince;
        public int?            HealthPercent;
        public string          HealthSource = "";
        public string          HealthNote = "";
        /// <summary>
        /// Life, Risk, Nvme, Counters and LastTest stay null until filled, while Trend and the
        /// lists start out empty but never null.
        /// </summary>
        public LifeExpectancy  Life;
        public DataLossRisk    Risk;
        public int?            Temperature;
        public int?            TemperatureWarning;
        public int?            TemperatureCritical;
        public double?         PowerOnHours;
        public double?         PowerCycles;
        public double?         UnsafeShutdowns;
        public double?         DataWrittenBytes;
        public double?         DataReadBytes;
        public long?           Reallocated;
        public long?           Pending;
        public long?           Uncorrectable;
        public NvmeHealth      Nvme;
        public WindowsCounters Counters;
        public WearTrend       Trend = new WearTrend();
        public DriveTestRecord LastTest;
        public List<SmartAttribute> Smart = new List<SmartAttribute>();
        public List<VolumeInfo>     Volumes = new List<VolumeInfo>();
        public List<StorageEvent>   Events = new List<StorageEvent>();
        public List<Finding>        DeviceErrors = new List<Finding>();
        public List<BadArea>        BadAreas = new List<BadArea>();
        public List<Finding>        Findings = new List<Finding>();
        public Level           Verdict;

        public string Title
        {
            // With a number this gives, for example, "Disk 1 - " followed by the model; without
            // one, only the model.
            get { return Number.HasValue ? "Disk " + Number.Value + " - " + Model : Model; }
        }

        public string ShortName
        {
            get
            {
                // Lists only volumes that have a letter, for example "Disk 0 (C: D:)". When no
                // volume has a letter, the parentheses are left out.
                string letters = string.Join(" ", Volumes.Where(v => v.Letter.Length > 0).Select(v => v.Letter + ":").ToArray());
                string name = Number.HasValue ? "Disk " + Number.Value : Model;
                return letters.Length > 0 ? name + " (" + letters + ")" : name;
            }
        }
    }

    public class SystemSnapshot
    {
        public DateTime            Time;
        public string              ComputerName = "";
        public string              Machine = "";
        public string              OperatingSystem = "";
        public bool                Elevated;
        public int                 EventDays;
        public List<DriveSnapshot> Drives = new List<DriveSnapshot>();
        public List<Finding>       General = new List<Finding>();
        public List<StorageEvent>  Events = new List<StorageEvent>();
        public List<Sensor>        Sensors = new List<Sensor>();
        public List<string>        Errors = new List<string>();
        /// <summary>
        /// The system-wide level; nothing in these classes computes it, so it stays Good until it
        /// is set.
        /// </summary>
        public Level               Overall;
    }
}
