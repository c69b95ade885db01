/*
 * Builds a SystemSnapshot of every disk on the machine, combining Windows storage WMI classes,
 * cimv2 drive and PnP data, the System and Storport event logs, NVMe log pages read through
 * Native, and ATA SMART tables from root\wmi. Collect drives the whole run. It reads machine-wide
 * sources once, passes them to BuildDrive for each MSFT_PhysicalDisk, and then adds any MSFT_Disk
 * left unmatched as a virtual disk. BuildDrive fills a DriveSnapshot in a fixed order: identity,
 * then vendor data, then counters, volumes, events and bad areas, then findings, and finally
 * trend, risk and verdict. Later steps only fill values that earlier steps left empty. The NVMe
 * and ATA byte parsers are public and depend only on the byte arrays they are given.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace StorageHealthMonitor
{
    /// <summary>Gathers the state of all drives and turns it into findings.</summary>
    public static class Collector
    {
        /// <summary>
        /// WMI namespace that holds the MSFT_* storage classes (PhysicalDisk, Disk, Volume,
        /// Partition, StorageReliabilityCounter).
        /// </summary>
        private const string StorageNs = "root\\Microsoft\\Windows\\Storage";
        private const string Cimv2 = "root\\cimv2";
        /// <summary>
        /// Shared by several driver reset event meanings. Because the text contains the word
        /// "reset", IsIsolatedGlitch can demote a few such events to Info.
        /// </summary>
        private const string ResetText = "The drive stopped responding and had to be reset";

        /// <summary>
        /// Collect uses the result to decide whether to attempt the admin-only reads: SMART,
        /// BitLocker, Storport errors, reliability counters and the dirty flag. Any failure while
        /// getting the identity counts as not elevated, so collection goes on with fewer sources
        /// instead of stopping.
        /// </summary>
        public static bool IsElevated()
        {
            try
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Only "HDD" uses the hard-disk option; SSD, SCM and Unspecified media all use
        /// SsdTempWarning. A drive-reported warning temperature above 40 °C can only lower the
        /// limit, to 5 °C below it. For example, with SsdTempWarning 70: a drive warning of 75
        /// gives min(70, 70) = 70, and a drive warning of 68 gives 63. A reported value of 40 or
        /// below is ignored, and the option value is used.
        /// </summary>
        public static int TemperatureLimit(DriveSnapshot d, CollectorOptions o)
        {
            int limit = d.MediaType == "HDD" ? o.HddTempWarning : o.SsdTempWarning;
            if (d.TemperatureWarning.HasValue && d.TemperatureWarning.Value > 40)
                limit = Math.Min(limit, d.TemperatureWarning.Value - 5);
            return limit;
        }

        /// <summary>
        /// A drive-reported critical temperature is used exactly as reported. Without one, the
        /// critical limit is 10 °C above TemperatureLimit. For example, an HDD option of 50 with no
        /// drive values gives 60.
        /// </summary>
        public static int TemperatureCriticalLimit(DriveSnapshot d, CollectorOptions o)
        {
            int? critical = d.TemperatureCritical;
            if (!critical.HasValue)
                return TemperatureLimit(d, o) + 10;
            return critical.Value;
        }

        /// <summary>
        /// The order of steps matters. snap.Events must be filled before BuildDrive filters it per
        /// drive. BuildDrive records matched disk numbers in seenDisks before the virtual-disk pass
        /// reads them. Sorting and the general findings follow once all drives exist, and Overall
        /// is computed last from everything collected.
        /// </summary>
        public static SystemSnapshot Collect(CollectorOptions o)
        {
            var snap = new SystemSnapshot();
            // Local time. It is later passed to History.Trend as the reference moment for this
            // snapshot.
            snap.Time = DateTime.Now;
            snap.ComputerName = Environment.MachineName;
            snap.Elevated = IsElevated();
            snap.EventDays = o.EventDays;
            ReadSystemInfo(snap);

            // These three queries receive snap.Errors, while most later queries pass null. A
            // failure here can therefore be surfaced in the collection notes.
            List<ManagementObject> physical = Wmi.Query(StorageNs, "SELECT * FROM MSFT_PhysicalDisk", snap.Errors);
            List<ManagementObject> disks = Wmi.Query(StorageNs, "SELECT * FROM MSFT_Disk", snap.Errors);
            List<ManagementObject> win32 = Wmi.Query(Cimv2, "SELECT Index, Model, SerialNumber, PNPDeviceID, Status FROM Win32_DiskDrive", snap.Errors);

            // Volumes are keyed by their Path, case-insensitively, so ReadVolumes can match a
            // partition's AccessPaths against them. Volumes with an empty Path are skipped, and a
            // repeated Path keeps the last volume read.
            var volumes = new Dictionary<string, ManagementObject>(StringComparer.OrdinalIgnoreCase);
            foreach (ManagementObject volume in Wmi.Query(StorageNs, "SELECT * FROM MSFT_Volume", snap.Errors))
            {
                string path = Wmi.Str(volume, "Path");
                if (path.Length > 0)
                    volumes[path] = volume;
            }

            // When not elevated, empty case-insensitive dictionaries stand in for the admin-only
            // sources. BuildDrive and ReadVolumes can then look them up unconditionally and simply
            // find nothing.
            Dictionary<string, AtaData> ata = snap.Elevated
                ? ReadAtaSmart()
                : new Dictionary<string, AtaData>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, BitLockerInfo> bitlocker = snap.Elevated
                ? ReadBitLocker()
                : new Dictionary<string, BitLockerInfo>(StringComparer.OrdinalIgnoreCase);
            // Starts empty so the lookup in BuildDrive still works when not elevated, or when the
            // event log classes fail to load.
            Dictionary<string, List<KeyValuePair<DateTime, Finding>>> ioErrors = new Dictionary<string, List<KeyValuePair<DateTime, Finding>>>();
            // Without the event log classes (Mono), calling a reader fails before its own error
            // handling runs: that is noted the same way.
            try
            {
                // The Storport device error log is read only when elevated. The System log is read
                // in every case.
                snap.Events = ReadEvents(o.EventDays, snap.Errors);
                if (snap.Elevated)
                    ioErrors = ReadDeviceIoErrors(o.EventDays);
            }
            catch (TypeLoadException ex)
            {
                snap.Errors.Add("System event log: " + ex.Message);
            }

            // Disk numbers that BuildDrive matched to a physical disk. Any MSFT_Disk number not in
            // this set is later treated as a virtual disk.
            var seenDisks = new HashSet<int>();
            foreach (ManagementObject pd in physical)
            {
                // A failure on one drive is recorded under its friendly name, and the loop
                // continues with the other drives.
                try
                {
                    DriveSnapshot drive = BuildDrive(pd, disks, win32, volumes, ata, bitlocker, ioErrors, snap, o, seenDisks);
                    // BuildDrive returns null only for removable drives when IncludeRemovable is
                    // off. The drive is left out, but its disk number is already in seenDisks.
                    if (drive != null)
                        snap.Drives.Add(drive);
                }
                catch (Exception ex)
                {
                    snap.Errors.Add("Drive " + Wmi.Str(pd, "FriendlyName") + ": " + ex.Message);
                }
            }

            // Second pass over the disks that no physical disk claimed, such as Storage Spaces or
            // VHD disks. A disk without a Number is ignored here.
            foreach (ManagementObject disk in disks)
            {
                int? number = Wmi.Int(disk, "Number");
                if (number.HasValue && !seenDisks.Contains(number.Value))
                {
                    try
                    {
                        snap.Drives.Add(BuildVirtualDisk(disk, volumes, bitlocker, snap.Elevated, o));
                    }
                    catch (Exception ex)
                    {
                        snap.Errors.Add("Disk " + number.Value + ": " + ex.Message);
                    }
                }
            }

            // Drives without a disk number get 9999, which sorts them after the numbered ones.
            snap.Drives.Sort((a, b) => (a.Number ?? 9999).CompareTo(b.Number ?? 9999));

            // Only PnP devices with a nonzero ConfigManagerErrorCode are returned, and only the
            // three storage-related classes below become findings. This query passes null, so its
            // failures are not noted.
            foreach (ManagementObject device in Wmi.Query(Cimv2, "SELECT Name, PNPClass, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE ConfigManagerErrorCode <> 0", null))
            {
                string pnpClass = Wmi.Str(device, "PNPClass");
                if (pnpClass == "DiskDrive" || pnpClass == "SCSIAdapter" || pnpClass == "HDC")
                {
                    snap.General.Add(new Finding(Level.Warning, string.Format("Storage device '{0}' has a driver or hardware problem (error code {1}).",
                        Wmi.Str(device, "Name"), Wmi.Str(device, "ConfigManagerErrorCode"))));
                }
            }

            // Events go to the machine-wide list only when they have a known meaning, are Warning
            // or worse, and carry neither a disk number nor a drive letter. Events that do carry
            // one are reported per drive in BuildDrive instead.
            AddEventFindings(snap.General,
                snap.Events.Where(e => e.Meaning.Length > 0 && e.Severity >= Level.Warning && !e.DiskNumber.HasValue && e.DriveLetter.Length == 0).ToList(),
                o.EventDays);

            // Sensor reading is isolated in its own try block, so a failure costs only
            // snap.Sensors.
            try
            {
                snap.Sensors = Hardware.ReadSensors(Hardware.Cached(snap.Elevated));
            }
            catch (Exception ex)
            {
                snap.Errors.Add("Sensors: " + ex.Message);
            }

            // Overall starts as the worst general finding and is raised to any drive verdict that
            // is higher.
            snap.Overall = Levels.Worst(snap.General);
            foreach (DriveSnapshot drive in snap.Drives)
            {
                if (drive.Verdict > snap.Overall)
                    snap.Overall = drive.Verdict;
            }

            // All notes are written as one log line, joined with " | ".
            if (snap.Errors.Count > 0)
                AppLog.Write("Collection notes: " + string.Join(" | ", snap.Errors.ToArray()));
            return snap;
        }

        /// <summary>
        /// If several instances are returned, the last one wins. Both queries pass null, so
        /// failures simply leave the fields unset.
        /// </summary>
        private static void ReadSystemInfo(SystemSnapshot snap)
        {
            foreach (ManagementObject system in Wmi.Query(Cimv2, "SELECT Manufacturer, Model FROM Win32_ComputerSystem", null))
            {
                string manufacturer = Wmi.Str(system, "Manufacturer");
                string model = Wmi.Str(system, "Model");
                // Avoids repeating the manufacturer. With manufacturer "Acme": model "Acme Z1"
                // gives "Acme Z1", while model "Z1" gives "Acme Z1". An empty manufacturer gives
                // the bare model.
                snap.Machine = manufacturer.Length == 0 || model.StartsWith(manufacturer, StringComparison.OrdinalIgnoreCase)
                    ? model
                    : manufacturer + " " + model;
            }
            foreach (ManagementObject os in Wmi.Query(Cimv2, "SELECT Caption, Version FROM Win32_OperatingSystem", null))
            {
                snap.OperatingSystem = Wmi.Str(os, "Caption") + " (" + Wmi.Str(os, "Version") + ")";
            }
        }

        /// <summary>
        /// Turns one MSFT_PhysicalDisk into a DriveSnapshot. First it matches the physical disk to
        /// its MSFT_Disk and Win32_DiskDrive. Then it layers NVMe logs, ATA SMART and reliability
        /// counters, each filling only what is still missing, and derives the key, volumes, events
        /// and bad areas. Findings come next. Trend, test, health note, risk and life follow in
        /// that order, because each reads what the previous ones set. The result is null only for
        /// an excluded removable drive.
        /// </summary>
        private static DriveSnapshot BuildDrive(ManagementObject pd, List<ManagementObject> disks, List<ManagementObject> win32,
            Dictionary<string, ManagementObject> volumes, Dictionary<string, AtaData> ata, Dictionary<string, BitLockerInfo> bitlocker,
            Dictionary<string, List<KeyValuePair<DateTime, Finding>>> ioErrors, SystemSnapshot snap, CollectorOptions o, HashSet<int> seenDisks)
        {
            var d = new DriveSnapshot();
            d.Model = Wmi.Str(pd, "FriendlyName");
            // Trailing dots are trimmed from the Windows serial. WindowsId keeps this value even
            // if Serial is later replaced by the NVMe identify serial, because Storport errors are
            // matched against it.
            d.WindowsId = Wmi.Str(pd, "SerialNumber").TrimEnd('.');
            d.Serial = d.WindowsId;
            d.BusType = BusTypeName(Wmi.Int(pd, "BusType"));
            d.MediaType = MediaTypeName(Wmi.Int(pd, "MediaType"));
            d.Size = Wmi.Double(pd, "Size") ?? 0d;
            d.Firmware = Wmi.Str(pd, "FirmwareVersion");
            d.WindowsHealth = HealthName(Wmi.Int(pd, "HealthStatus"));
            d.OperationalStatus = string.Join(", ", Wmi.IntArray(pd, "OperationalStatus").Select(code => OperationalName(code)).ToArray());
            d.Location = Wmi.Str(pd, "PhysicalLocation");
            d.LogicalSectorSize = Wmi.Long(pd, "LogicalSectorSize");
            d.PhysicalSectorSize = Wmi.Long(pd, "PhysicalSectorSize");
            d.IsRemovable = d.BusType == "USB" || d.BusType == "SD" || d.BusType == "MMC";
            // A CannotPoolReason list that contains 2 is read as membership of a storage pool.
            // This flag later decides Accessible and the pool-versus-unreadable finding.
            bool inPool = Wmi.IntArray(pd, "CannotPoolReason").Contains(2);

            ManagementObject disk = null;
            int deviceId;
            // The physical disk's DeviceId is parsed as a number and matched to the MSFT_Disk with
            // that Number. The number goes into seenDisks before the removable check, so an
            // excluded removable disk does not reappear as a virtual disk.
            if (int.TryParse(Wmi.Str(pd, "DeviceId"), out deviceId))
                disk = disks.FirstOrDefault(x => Wmi.Int(x, "Number") == deviceId);
            if (disk != null)
                seenDisks.Add(deviceId);

            if (d.IsRemovable && !o.IncludeRemovable)
                return null;

            ManagementObject driveInfo;
            // With a matching MSFT_Disk, the disk number comes from DeviceId, and the
            // Win32_DiskDrive is found by Index.
            if (disk != null)
            {
                d.Number = deviceId;
                d.PartitionStyle = PartitionStyleName(Wmi.Int(disk, "PartitionStyle"));
                d.IsBoot = Wmi.Bool(disk, "IsBoot") || Wmi.Bool(disk, "IsSystem");
                driveInfo = win32.FirstOrDefault(x => Wmi.Int(x, "Index") == deviceId);
            }
            else
            {
                // Without an MSFT_Disk, the drive counts as accessible only if it belongs to a
                // pool. The Win32 drive is then found by normalized serial instead. An empty
                // serial matches nothing, so d.Number stays null in that case.
                d.Accessible = inPool;
                string serial = Normalize(d.WindowsId);
                driveInfo = win32.FirstOrDefault(x => serial.Length > 0 && Normalize(Wmi.Str(x, "SerialNumber")) == serial);
                if (driveInfo != null)
                    d.Number = Wmi.Int(driveInfo, "Index");
            }

            string pnpId = driveInfo == null ? "" : Wmi.Str(driveInfo, "PNPDeviceID");
            d.PnpId = pnpId;
            // First install date and parent device are read from the PnP device. The install date
            // later limits which events are attributed to this drive.
            Dictionary<string, object> properties = Wmi.DeviceProperties(pnpId, new[] { "DEVPKEY_Device_FirstInstallDate", "DEVPKEY_Device_Parent" });
            object value;
            if (properties.TryGetValue("DEVPKEY_Device_FirstInstallDate", out value))
                d.InstalledSince = Wmi.ToDate(value);

            var iface = new List<string>();
            // The native NVMe queries take a disk number, so NVMe drives without one get no log
            // data.
            if (d.BusType == "NVMe" && d.Number.HasValue)
            {
                byte[] identify = Native.GetNvmeIdentifyController(d.Number.Value);
                // Defaults to one entry when identify fails. Otherwise the controller's own error
                // log size is used.
                int errorLogEntries = 1;
                if (identify != null)
                {
                    NvmeIdentity identity = ParseNvmeIdentify(identify);
                    errorLogEntries = identity.ErrorLogEntries;
                    // Each identify field replaces the WMI value only when it is non-empty.
                    if (identity.Serial.Length > 0)
                        d.Serial = identity.Serial;
                    if (identity.Firmware.Length > 0)
                        d.Firmware = identity.Firmware;
                    if (identity.Version.Length > 0)
                        iface.Add("NVMe " + identity.Version);
                    // The drive's own temperature thresholds feed TemperatureLimit and
                    // TemperatureCriticalLimit.
                    d.TemperatureWarning = identity.WarningTemp;
                    d.TemperatureCritical = identity.CriticalTemp;
                }

                byte[] healthLog = Native.GetNvmeHealthLog(d.Number.Value);
                if (healthLog != null)
                {
                    NvmeHealth health = ParseNvmeHealth(healthLog);
                    d.Nvme = health;
                    // Health is 100 minus Percentage Used, floored at 0, because the value can
                    // exceed 100. For example, Percentage Used 7 gives 93, and 120 gives 0.
                    d.HealthPercent = Math.Max(0, 100 - health.PercentageUsed);
                    d.HealthSource = "NVMe health log, Percentage Used = " + health.PercentageUsed + "%";
                    d.Temperature = health.Temperature;
                    d.PowerOnHours = health.PowerOnHours;
                    d.PowerCycles = health.PowerCycles;
                    d.UnsafeShutdowns = health.UnsafeShutdowns;
                    d.DataWrittenBytes = health.DataWrittenBytes;
                    d.DataReadBytes = health.DataReadBytes;
                    // The error log is fetched only with a health log present, and is capped at 64
                    // entries. Its media-error LBAs become bad areas further down.
                    byte[] errorLog = Native.GetNvmeErrorLog(d.Number.Value, Math.Min(errorLogEntries, 64));
                    if (errorLog != null)
                        health.ErrorLog = ParseNvmeErrorLog(errorLog);
                }

                // The PCIe link is read from the parent device, and it can add both an interface
                // entry and a finding.
                if (properties.TryGetValue("DEVPKEY_Device_Parent", out value))
                    AddPcieLink(d, Convert.ToString(value, CultureInfo.InvariantCulture), iface);
            }

            // SMART entries are keyed by WMI InstanceName. The first key that begins with this
            // drive's PnP ID, ignoring case, is used. A drive without a PnP ID gets no SMART data.
            if (pnpId.Length > 0 && ata.Count > 0)
            {
                AtaData entry = null;
                foreach (KeyValuePair<string, AtaData> pair in ata)
                {
                    if (pair.Key.StartsWith(pnpId, StringComparison.OrdinalIgnoreCase))
                    {
                        entry = pair.Value;
                        break;
                    }
                }
                if (entry != null && entry.Data != null)
                    ApplyAtaSmart(d, entry);
            }

            // Runs after NVMe and SMART, so the reliability counters only fill temperature, hours
            // and health that those sources did not provide.
            if (snap.Elevated)
                ApplyCounters(d, pd);

            // For example, "NVMe 1.4, PCIe 4.0 x4". The string is empty for non-NVMe drives.
            d.Interface = string.Join(", ", iface.ToArray());
            // The key is computed after the NVMe serial override, so NVMe drives are keyed by
            // their identify serial. This key links stored bad areas, tests and history.
            d.Key = MakeKey(d);
            // Volumes are read only when an MSFT_Disk matched, because partitions are queried by
            // disk number.
            if (disk != null)
                d.Volumes = ReadVolumes(deviceId, volumes, bitlocker, snap.Elevated);

            // Drive letters of this drive's volumes, used to claim events that name a volume but
            // no disk number.
            var letters = new HashSet<string>(d.Volumes.Where(v => v.Letter.Length > 0).Select(v => v.Letter), StringComparer.OrdinalIgnoreCase);
            // An event belongs to this drive when it is no older than the install date (if one is
            // known), and either its disk number equals the drive's number or its drive letter is
            // one of the drive's letters.
            d.Events = snap.Events.Where(e =>
                (!d.InstalledSince.HasValue || e.Time >= d.InstalledSince.Value)
                && (e.DiskNumber.HasValue && d.Number.HasValue && e.DiskNumber.Value == d.Number.Value
                    || e.DriveLetter.Length > 0 && letters.Contains(e.DriveLetter))).ToList();

            // Each event with both an LBA and a disk number becomes a bad area. Event 153 counts
            // as "retried"; every other id counts as "failed".
            foreach (StorageEvent ev in d.Events.Where(x => x.Lba.HasValue && x.DiskNumber.HasValue))
            {
                d.BadAreas.Add(new BadArea
                {
                    Lba = ev.Lba.Value,
                    Time = ev.Time,
                    Kind = ev.Id == 153 ? "retried" : "failed",
                    Source = ev.Meaning.Length > 0 ? ev.Meaning : "event " + ev.Provider + " " + ev.Id
                });
            }

            if (d.Nvme != null)
            {
                // Only media errors that carry an LBA qualify. ParseNvmeErrorLog sets Lba only for
                // status type 2.
                foreach (NvmeErrorEntry entry in d.Nvme.ErrorLog.Where(x => x.IsMediaError && x.Lba.HasValue))
                {
                    d.BadAreas.Add(new BadArea
                    {
                        Lba = entry.Lba.Value,
                        Kind = "drive log",
                        LogCount = entry.Count,
                        Source = "drive error log: " + entry.Meaning
                    });
                }
            }

            // Physical drives with a key have their current areas combined with the areas stored
            // under that key. Virtual drives never reach this point, because BuildVirtualDisk does
            // not run it.
            if (!d.IsVirtual && d.Key.Length > 0)
                d.BadAreas = AreaStore.Merge(d.Key, d.BadAreas);

            // Status, SMART, NVMe, volume and disk-state findings come first. Device errors and
            // event findings are appended after them.
            AddDriveFindings(d, disk, driveInfo, inPool, o);

            List<KeyValuePair<DateTime, Finding>> deviceErrors;
            // Storport errors are keyed by normalized serial, so they are looked up by the Windows
            // serial, not the NVMe one.
            if (ioErrors.TryGetValue(Normalize(d.WindowsId), out deviceErrors))
            {
                // One finding per distinct error text, carrying the count and the newest time. The
                // level comes from the newest entry. Each finding is also kept in DeviceErrors.
                foreach (IGrouping<string, KeyValuePair<DateTime, Finding>> group in deviceErrors.GroupBy(x => x.Value.Text))
                {
                    KeyValuePair<DateTime, Finding> latest = group.OrderByDescending(x => x.Key).First();
                    int count = group.Count();
                    var finding = new Finding(latest.Value.Level, string.Format(CultureInfo.CurrentCulture, "{0}: {1} in the last {2} days (latest {3}).",
                        group.Key, count == 1 ? "once" : count + " times", o.EventDays, Fmt.Stamp(latest.Key)));
                    d.Findings.Add(finding);
                    d.DeviceErrors.Add(finding);
                }
            }

            // Every attributed event with a known meaning is summarized here, whatever its
            // severity.
            AddEventFindings(d.Findings, d.Events.Where(e => e.Meaning.Length > 0).ToList(), o.EventDays);

            // Damaged areas are counted as distinct LBAs, while slow areas are counted as entries.
            // Slow areas are reported only when no damaged area exists.
            int damaged = d.BadAreas.Where(a => !a.IsSlow).Select(a => a.Lba).Distinct().Count();
            int slow = d.BadAreas.Count(a => a.IsSlow);
            if (damaged > 0)
            {
                d.Findings.Add(new Finding(Level.Warning,
                    (damaged == 1 ? "1 damaged or hard-to-read area of this drive is known." : damaged + " damaged or hard-to-read areas of this drive are known.")
                    + " File protection lists the files on them and copies them to safety."));
            }
            else if (slow > 0)
            {
                d.Findings.Add(new Finding(Level.Info,
                    (slow == 1 ? "1 area of this drive was" : slow + " areas of this drive were")
                    + " slow to read in its last test: the drive had to retry. File protection lists the files there and copies them to safety while they can still be read."));
            }

            // Each later step reads the previous one. SetHealthNote reads Trend, Risk reads Trend,
            // and Life reads Risk. AddTrendFindings reports whether a trend finding was added.
            d.Trend = History.Trend(d, snap.Time);
            d.LastTest = TestStore.Latest(d.Key);
            bool trendReported = Assessment.AddTrendFindings(d, d.Trend);
            Assessment.AddTestFindings(d);
            SetHealthNote(d, o);
            d.Risk = Assessment.Risk(d, d.Trend, o, snap.Elevated);
            d.Life = Assessment.Life(d, d.Trend, d.Risk);
            // A separate life finding is added only when life is Warning or worse, no trend
            // finding already covers it, and the risk is not already Critical.
            if (d.Life != null && d.Life.Level >= Level.Warning && !trendReported)
            {
                if (d.Risk == null || d.Risk.Level < Level.Critical)
                    d.Findings.Add(new Finding(d.Life.Level, "Life expectancy: " + d.Life.Value + " (" + d.Life.Basis + "). Plan a replacement."));
            }

            // Any finding, even an Info one, prevents the "No problems found." line.
            if (d.Findings.Count == 0)
                d.Findings.Add(new Finding(Level.Good, "No problems found."));

            // The verdict is the worst finding, raised to the risk level when the risk is higher.
            d.Verdict = Levels.Worst(d.Findings);
            if (d.Risk != null && d.Risk.Level > d.Verdict)
                d.Verdict = d.Risk.Level;
            return d;
        }

        /// <summary>
        /// Builds an entry for a disk that has no physical disk behind it. It carries no SMART,
        /// NVMe, events or bad areas. Its key gets the "virtual-" prefix plus UniqueId, which keeps
        /// it apart from physical keys. Trend is never computed here, so Risk receives whatever
        /// d.Trend holds by default.
        /// </summary>
        private static DriveSnapshot BuildVirtualDisk(ManagementObject disk, Dictionary<string, ManagementObject> volumes,
            Dictionary<string, BitLockerInfo> bitlocker, bool elevated, CollectorOptions o)
        {
            var d = new DriveSnapshot();
            d.IsVirtual = true;
            d.Number = Wmi.Int(disk, "Number");
            d.Model = Wmi.Str(disk, "FriendlyName");
            d.WindowsId = Wmi.Str(disk, "SerialNumber");
            d.BusType = BusTypeName(Wmi.Int(disk, "BusType"));
            d.Size = Wmi.Double(disk, "Size") ?? 0d;
            d.WindowsHealth = HealthName(Wmi.Int(disk, "HealthStatus"));
            d.PartitionStyle = PartitionStyleName(Wmi.Int(disk, "PartitionStyle"));
            d.IsBoot = Wmi.Bool(disk, "IsBoot") || Wmi.Bool(disk, "IsSystem");
            d.Key = "virtual-" + Wmi.Str(disk, "UniqueId");
            if (d.Number.HasValue)
                d.Volumes = ReadVolumes(d.Number.Value, volumes, bitlocker, elevated);

            d.Findings.Add(new Finding(Level.Info, "Virtual disk (Storage Spaces, VHD or similar). Physical health is shown on the drives behind it."));
            if (d.WindowsHealth == "Unhealthy")
                d.Findings.Add(new Finding(Level.Critical, "Windows reports this virtual disk as unhealthy."));
            else if (d.WindowsHealth == "Warning")
                d.Findings.Add(new Finding(Level.Warning, "Windows reports a health warning for this virtual disk."));

            AddVolumeFindings(d, o);
            d.HealthNote = "Virtual disks have no health percentage of their own.";
            d.Risk = Assessment.Risk(d, d.Trend, o, elevated);
            d.Verdict = Levels.Worst(d.Findings);
            if (d.Risk != null && d.Risk.Level > d.Verdict)
                d.Verdict = d.Risk.Level;
            return d;
        }

        /// <summary>
        /// Falls back from the drive serial, to the Windows serial, to model plus size in whole
        /// gigabytes. For example, model "Disk X" of 500107862016 bytes gives "DISKX-500". The
        /// result stays empty only when all three are empty.
        /// </summary>
        private static string MakeKey(DriveSnapshot d)
        {
            string key = Normalize(d.Serial);
            if (key.Length == 0)
                key = Normalize(d.WindowsId);
            if (key.Length == 0)
                key = Normalize(d.Model) + "-" + ((long)(d.Size / 1e9)).ToString(CultureInfo.InvariantCulture);
            return key;
        }

        /// <summary>
        /// Keeps letters, digits, '_' and '-', uppercased, and drops everything else. For example,
        /// " ab.12 " becomes "AB12". Null or empty input gives "". Serials from WMI, Storport and
        /// Win32 are compared in this form.
        /// </summary>
        private static string Normalize(string serial)
        {
            if (string.IsNullOrEmpty(serial))
                return "";
            var sb = new StringBuilder();
            foreach (char ch in serial)
            {
                if (char.IsLetterOrDigit(ch) || ch == '_' || ch == '-')
                    sb.Append(char.ToUpperInvariant(ch));
            }
            return sb.ToString();
        }

        private static void AddPcieLink(DriveSnapshot d, string parent, List<string> iface)
        {
            // Reads the parent PCI device's current and maximum link speed and width.
            Dictionary<string, object> link = Wmi.DeviceProperties(parent, new[]
            {
                "DEVPKEY_PciDevice_CurrentLinkSpeed", "DEVPKEY_PciDevice_CurrentLinkWidth",
                "DEVPKEY_PciDevice_MaxLinkSpeed", "DEVPKEY_PciDevice_MaxLinkWidth"
            });
            // A missing property, or one that cannot be converted to int, reads as 0.
            Func<string, int> read = key =>
            {
                object raw;
                if (!link.TryGetValue(key, out raw))
                    return 0;
                try
                {
                    return Convert.ToInt32(raw, CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                    return 0;
                }
            };

            int speed = read("DEVPKEY_PciDevice_CurrentLinkSpeed");
            int width = read("DEVPKEY_PciDevice_CurrentLinkWidth");
            int maxSpeed = read("DEVPKEY_PciDevice_MaxLinkSpeed");
            int maxWidth = read("DEVPKEY_PciDevice_MaxLinkWidth");
            // Without a current speed and width, no interface text or finding is added.
            if (speed <= 0 || width <= 0)
                return;

            iface.Add(string.Format("PCIe {0} x{1}", PcieGen(speed), width));
            // For example, current 3 and x2 with maximum 4 and x4 gives "PCIe 3.0 x2", plus an
            // Info finding naming PCIe 4.0 x4. Math.Max keeps the "supports" figures from ever
            // falling below the current ones.
            if (maxSpeed > speed || maxWidth > width)
            {
                d.Findings.Add(new Finding(Level.Info, string.Format(
                    "The drive is running at PCIe {0} x{1} but supports PCIe {2} x{3}, so it may be slower than it could be (the slot or a power-saving setting limits it).",
                    PcieGen(speed), width, PcieGen(Math.Max(speed, maxSpeed)), Math.Max(width, maxWidth))));
            }
        }

        /// <summary>
        /// Maps the link speed code to a generation label. For example, 4 gives "4.0"; anything
        /// outside 1 to 6 gives "?".
        /// </summary>
        private static string PcieGen(int code)
        {
            if (code < 1 || code > 6)
                return "?";
            return code + ".0";
        }

        /// <summary>
        /// Reads the NVMe SMART / Health Information log page by fixed byte offsets. The array must
        /// be at least 216 bytes, since the last sensor ends there. The 16-byte counters are read
        /// through their low 64 bits, in the machine's byte order, into doubles.
        /// </summary>
        public static NvmeHealth ParseNvmeHealth(byte[] log)
        {
            Func<int, double> counter = offset => BitConverter.ToUInt64(log, offset);
            Func<int, int?> temperature = offset => Kelvin(log, offset);

            var health = new NvmeHealth();
            // Each set bit of the critical warning byte adds one text. AddDriveFindings looks for
            // the word "spare" and for "Temperature" in these texts.
            health.CriticalWarning = log[0];
            if ((health.CriticalWarning & 1) != 0)
                health.CriticalWarnings.Add("Spare capacity has fallen below the safe threshold");
            if ((health.CriticalWarning & 2) != 0)
                health.CriticalWarnings.Add("Temperature is outside the safe range");
            if ((health.CriticalWarning & 4) != 0)
                health.CriticalWarnings.Add("Reliability is degraded because of media or internal errors");
            if ((health.CriticalWarning & 8) != 0)
                health.CriticalWarnings.Add("The drive has switched to read-only mode");
            if ((health.CriticalWarning & 16) != 0)
                health.CriticalWarnings.Add("The volatile memory backup device has failed");
            if ((health.CriticalWarning & 32) != 0)
                health.CriticalWarnings.Add("Persistent memory region has become read-only");

            health.Temperature = temperature(1);
            health.AvailableSpare = log[3];
            health.AvailableSpareThreshold = log[4];
            health.PercentageUsed = log[5];
            health.DataUnitsRead = counter(32);
            health.DataUnitsWritten = counter(48);
            health.HostReadCommands = counter(64);
            health.HostWriteCommands = counter(80);
            health.ControllerBusyMinutes = counter(96);
            health.PowerCycles = counter(112);
            health.PowerOnHours = counter(128);
            health.UnsafeShutdowns = counter(144);
            health.MediaErrors = counter(160);
            health.ErrorLogEntries = counter(176);
            health.WarningTempMinutes = BitConverter.ToUInt32(log, 192);
            health.CriticalTempMinutes = BitConverter.ToUInt32(log, 196);
            // Eight optional temperature sensors, each 2 bytes starting at offset 200. A zero
            // value means no sensor, and it is skipped.
            for (int i = 0; i < 8; i++)
            {
                int? sensor = temperature(200 + 2 * i);
                if (sensor.HasValue)
                    health.Sensors.Add(sensor.Value);
            }
            return health;
        }

        /// <summary>
        /// Reads an unsigned 16-bit Kelvin value. Zero means not reported and gives null; otherwise
        /// 273 is subtracted. For example, 310 gives 37 °C.
        /// </summary>
        private static int? Kelvin(byte[] data, int offset)
        {
            int kelvin = BitConverter.ToUInt16(data, offset);
            if (kelvin <= 0)
                return null;
            return kelvin - 273;
        }

        /// <summary>
        /// Reads the NVMe Identify Controller data by fixed offsets. Text fields are ASCII, trimmed
        /// of NULs and spaces.
        /// </summary>
        public static NvmeIdentity ParseNvmeIdentify(byte[] id)
        {
            Func<int, int, string> text = (offset, length) => Encoding.ASCII.GetString(id, offset, length).Trim('\0', ' ');
            Func<int, int?> temperature = offset => Kelvin(id, offset);

            var identity = new NvmeIdentity();
            identity.Serial = text(4, 20);
            identity.Model = text(24, 40);
            identity.Firmware = text(64, 8);
            uint version = BitConverter.ToUInt32(id, 80);
            // The major version is the upper 16 bits and the minor the next byte; the lowest byte
            // is not shown. For example, 0x00010400 gives "1.4". Zero leaves Version unset.
            if (version > 0u)
                identity.Version = (version >> 16) + "." + (version >> 8 & 255u);
            identity.WarningTemp = temperature(266);
            identity.CriticalTemp = temperature(268);
            // The byte at 262 holds the entry count minus one. For example, 63 gives 64 entries.
            identity.ErrorLogEntries = id[262] + 1;
            return identity;
        }

        /// <summary>
        /// Walks 64-byte error log entries; a trailing partial entry is ignored. An error count of
        /// 0 marks an unused slot, and the slot is skipped.
        /// </summary>
        public static List<NvmeErrorEntry> ParseNvmeErrorLog(byte[] log)
        {
            var entries = new List<NvmeErrorEntry>();
            for (int offset = 0; offset + 64 <= log.Length; offset += 64)
            {
                long count = BitConverter.ToInt64(log, offset);
                if (count == 0L)
                    continue;
                // Bit 0 of the status word is dropped by the shift. The code is the low 8 bits of
                // the rest, and the type the next 3 bits. For example, word 0x0502 shifts to
                // 0x281, which gives code 129 and type 2: an unrecovered read error.
                int status = BitConverter.ToUInt16(log, offset + 12) >> 1;
                long lba = BitConverter.ToInt64(log, offset + 16);
                var entry = new NvmeErrorEntry { Count = count, StatusCode = status & 255, StatusType = status >> 8 & 7 };
                // The LBA is kept only for media errors (type 2) and only when it is not all ones,
                // meaning no LBA. Only such entries become bad areas.
                if (lba != -1L && entry.StatusType == 2)
                    entry.Lba = lba;
                entry.Meaning = NvmeStatusMeaning(entry.StatusType, entry.StatusCode);
                entries.Add(entry);
            }
            return entries;
        }

        /// <summary>
        /// Type 0 is generic, 1 command-specific and 2 media; codes without their own text are
        /// shown in hex. For example, type 2 code 140 gives "Media error 0x8C".
        /// </summary>
        private static string NvmeStatusMeaning(int type, int code)
        {
            if (type == 0)
            {
                switch (code)
                {
                    case 1: return "Command not supported (harmless: a program asked for a feature the drive doesn't have)";
                    case 2: return "Invalid field in a command (usually harmless: a program asked for something the drive doesn't support)";
                    case 4: return "Data transfer error";
                    case 6: return "Internal drive error";
                    case 7: return "Command aborted on request";
                    case 11: return "Invalid namespace or format (usually harmless)";
                    default: return "Generic command error 0x" + code.ToString("X2");
                }
            }
            if (type == 1)
                return "Command-specific error 0x" + code.ToString("X2") + " (usually harmless)";
            if (type == 2)
            {
                switch (code)
                {
                    case 128: return "Write fault: data could not be written";
                    case 129: return "Unrecovered read error: data could not be read";
                    case 130: return "End-to-end check failed: data was corrupted inside the drive";
                    case 131:
                    case 132: return "Data protection check failed";
                    case 133: return "Compare failure";
                    case 134: return "Access denied (the drive is locked)";
                    case 135: return "Read of an unwritten block (harmless)";
                    default: return "Media error 0x" + code.ToString("X2");
                }
            }
            return "Error type " + type + ", code 0x" + code.ToString("X2");
        }

        /// <summary>
        /// Collects raw SMART tables keyed by InstanceName. It returns early when no data was
        /// found, so the threshold and status classes are queried only when needed. Thresholds and
        /// predict status attach only to instances already present in the data; other instances are
        /// ignored.
        /// </summary>
        private static Dictionary<string, AtaData> ReadAtaSmart()
        {
            var result = new Dictionary<string, AtaData>(StringComparer.OrdinalIgnoreCase);
            foreach (ManagementObject item in Wmi.Query("root\\wmi", "SELECT * FROM MSStorageDriver_FailurePredictData", null))
            {
                byte[] data = Wmi.Raw(item, "VendorSpecific") as byte[];
                string instance = Wmi.Str(item, "InstanceName");
                if (data != null && instance.Length > 0)
                    result[instance] = new AtaData { Data = data };
            }
            if (result.Count == 0)
                return result;

            AtaData entry;
            foreach (ManagementObject item in Wmi.Query("root\\wmi", "SELECT * FROM MSStorageDriver_FailurePredictThresholds", null))
            {
                if (result.TryGetValue(Wmi.Str(item, "InstanceName"), out entry))
                    entry.Thresholds = Wmi.Raw(item, "VendorSpecific") as byte[];
            }
            foreach (ManagementObject item in Wmi.Query("root\\wmi", "SELECT * FROM MSStorageDriver_FailurePredictStatus", null))
            {
                if (result.TryGetValue(Wmi.Str(item, "InstanceName"), out entry))
                    entry.PredictFailure = Wmi.Bool(item, "PredictFailure");
            }
            return result;
        }

        /// <summary>
        /// Reads up to 30 attribute records of 12 bytes each, starting after a 2-byte header. A
        /// record that would run past the array stops the loop, and id 0 marks an empty slot. Each
        /// attribute's threshold comes from the matching record in the thresholds table, keyed by
        /// attribute id.
        /// </summary>
        public static List<SmartAttribute> ParseAtaSmart(byte[] data, byte[] thresholds)
        {
            var limits = new Dictionary<int, int>();
            if (thresholds != null)
            {
                for (int i = 0; i < 30; i++)
                {
                    int offset = 2 + i * 12;
                    if (offset + 2 > thresholds.Length)
                        break;
                    // In a thresholds record, byte 0 is the attribute id and byte 1 the threshold.
                    if (thresholds[offset] != 0)
                        limits[thresholds[offset]] = thresholds[offset + 1];
                }
            }

            var attributes = new List<SmartAttribute>();
            for (int i = 0; i < 30; i++)
            {
                int offset = 2 + i * 12;
                if (offset + 12 > data.Length)
                    break;
                int id = data[offset];
                if (id == 0)
                    continue;

                // The 6 raw bytes at record offsets 5 to 10 are combined least significant first.
                // For example, bytes 10 02 00 00 00 00 (hex) give 16 + 2 × 256 = 528.
                long raw = 0L;
                long factor = 1L;
                for (int k = 0; k < 6; k++)
                {
                    raw += data[offset + 5 + k] * factor;
                    factor *= 256L;
                }

                var attribute = new SmartAttribute { Id = id, Current = data[offset + 3], Worst = data[offset + 4], Raw = raw };
                int limit;
                if (limits.TryGetValue(id, out limit))
                    attribute.Threshold = limit;
                string name;
                attribute.Name = SmartNames.TryGetValue(id, out name) ? name : "Vendor-specific";

                // Attribute ids whose raw value counts bad, reallocated, pending or uncorrectable
                // sectors.
                bool countsBadSectors = id == 5 || id == 10 || id == 187 || id == 196 || id == 197 || id == 198;
                // A normalized value at or below a positive threshold is Critical. A threshold of
                // 0, or a current value of 0, never trips. Next comes any nonzero bad-sector count
                // as Warning, then CRC errors (199) as Info; everything else is Good.
                if (attribute.Threshold.HasValue && attribute.Threshold.Value > 0 && attribute.Current > 0 && attribute.Current <= attribute.Threshold.Value)
                    attribute.Status = Level.Critical;
                else if (countsBadSectors && raw > 0L)
                    attribute.Status = Level.Warning;
                else if (id == 199 && raw > 0L)
                    attribute.Status = Level.Info;
                else
                    attribute.Status = Level.Good;

                attributes.Add(attribute);
            }
            return attributes;
        }

        /// <summary>
        /// Bytes per unit of the raw written or read counter. Attribute 246 always counts 512-byte
        /// sectors. For the other ids, one model prefix uses 32 MiB units and three prefixes use 1
        /// GiB units. Any other model is assumed to count 512-byte sectors. For example, raw 1000
        /// at 512 gives 512000 bytes.
        /// </summary>
        private static double HostIoUnit(DriveSnapshot d, int id)
        {
            if (id == 246)
                return 512d;
            string model = (d.Model ?? "").ToUpperInvariant();
            if (model.StartsWith("INTEL"))
                return 33554432d;
            if (model.StartsWith("SANDISK") || model.StartsWith("KINGSTON") || model.StartsWith("WDC WDS"))
                return 1073741824d;
            return 512d;
        }

        /// <summary>
        /// The ids are tried in the order given, and the first attribute present wins. For example,
        /// (194, 190) prefers 194. Returns null when none is present. d.Smart must not be null.
        /// </summary>
        internal static SmartAttribute FindSmart(DriveSnapshot d, params int[] ids)
        {
            foreach (int id in ids)
            {
                SmartAttribute attribute = d.Smart.FirstOrDefault(x => x.Id == id);
                if (attribute != null)
                    return attribute;
            }
            return null;
        }

        private static void ApplyAtaSmart(DriveSnapshot d, AtaData entry)
        {
            d.Smart = ParseAtaSmart(entry.Data, entry.Thresholds);
            d.PredictFailure = entry.PredictFailure;

            // Wear attributes are skipped for hard drives. The first listed id with a current
            // value from 1 to 100 sets HealthPercent, and its id and value are recorded in
            // HealthSource.
            if (d.MediaType != "HDD")
            {
                foreach (int id in new[] { 231, 233, 202, 177, 169 })
                {
                    SmartAttribute life = d.Smart.FirstOrDefault(x => x.Id == id);
                    if (life != null && life.Current > 0 && life.Current <= 100)
                    {
                        d.HealthPercent = life.Current;
                        d.HealthSource = string.Format("SMART attribute {0} ({1}) = {2}", id, life.Name, life.Current);
                        break;
                    }
                }
            }

            SmartAttribute attribute = FindSmart(d, 194, 190);
            if (attribute != null)
                d.Temperature = (int)(attribute.Raw % 256L);
            attribute = FindSmart(d, 9);
            if (attribute != null)
                d.PowerOnHours = attribute.Raw % 4294967296L;
            attribute = FindSmart(d, 12);
            if (attribute != null)
                d.PowerCycles = attribute.Raw;
            attribute = FindSmart(d, 174, 192);
            if (attribute != null)
                d.UnsafeShutdowns = attribute.Raw;
            attribute = FindSmart(d, 241, 246);
            // The unit depends on which id was found and on the model prefix; see HostIoUnit.
            if (attribute != null)
                d.DataWrittenBytes = attribute.Raw * HostIoUnit(d, attribute.Id);
            attribute = FindSmart(d, 242);
            if (attribute != null)
                d.DataReadBytes = attribute.Raw * HostIoUnit(d, attribute.Id);
            attribute = FindSmart(d, 5);
            if (attribute != null)
                d.Reallocated = attribute.Raw;
            attribute = FindSmart(d, 197);
            if (attribute != null)
                d.Pending = attribute.Raw;
            attribute = FindSmart(d, 198);
            if (attribute != null)
                d.Uncorrectable = attribute.Raw;
        }

        /// <summary>
        /// Uses the first reliability counter related to this physical disk. Any error while
        /// querying leaves the drive without counters.
        /// </summary>
        private static void ApplyCounters(DriveSnapshot d, ManagementObject pd)
        {
            ManagementBaseObject counter = null;
            try
            {
                using (ManagementObjectCollection related = pd.GetRelated("MSFT_StorageReliabilityCounter"))
                {
                    foreach (ManagementBaseObject item in related)
                    {
                        counter = item;
                        break;
                    }
                }
            }
            catch (Exception)
            {
            }
            if (counter == null)
                return;

            var counters = new WindowsCounters();
            counters.Temperature = Wmi.Int(counter, "Temperature");
            counters.TemperatureMax = Wmi.Int(counter, "TemperatureMax");
            counters.Wear = Wmi.Int(counter, "Wear");
            counters.PowerOnHours = Wmi.Long(counter, "PowerOnHours");
            counters.StartStopCycles = Wmi.Long(counter, "StartStopCycleCount");
            counters.LoadUnloadCycles = Wmi.Long(counter, "LoadUnloadCycleCount");
            counters.ReadErrorsTotal = Wmi.Long(counter, "ReadErrorsTotal");
            counters.ReadErrorsCorrected = Wmi.Long(counter, "ReadErrorsCorrected");
            counters.ReadErrorsUncorrected = Wmi.Long(counter, "ReadErrorsUncorrected");
            counters.WriteErrorsTotal = Wmi.Long(counter, "WriteErrorsTotal");
            counters.WriteErrorsCorrected = Wmi.Long(counter, "WriteErrorsCorrected");
            counters.WriteErrorsUncorrected = Wmi.Long(counter, "WriteErrorsUncorrected");
            counters.ReadLatencyMaxMs = Wmi.Long(counter, "ReadLatencyMax");
            counters.WriteLatencyMaxMs = Wmi.Long(counter, "WriteLatencyMax");
            counters.FlushLatencyMaxMs = Wmi.Long(counter, "FlushLatencyMax");
            d.Counters = counters;

            // Counter values only fill fields still empty after NVMe and SMART. Zero readings are
            // treated as missing, and the maximum temperature stands in as a warning threshold.
            if (!d.Temperature.HasValue && counters.Temperature > 0)
                d.Temperature = counters.Temperature;
            if (!d.TemperatureWarning.HasValue && counters.TemperatureMax > 0)
                d.TemperatureWarning = counters.TemperatureMax;
            if (!d.PowerOnHours.HasValue && counters.PowerOnHours > 0L)
                d.PowerOnHours = counters.PowerOnHours;
            // Wear gives a health percentage only for SSD media. For example, wear 3 gives 97.
            if (!d.HealthPercent.HasValue && counters.Wear.HasValue && d.MediaType == "SSD")
            {
                d.HealthPercent = Math.Max(0, 100 - counters.Wear.Value);
                d.HealthSource = "Windows reliability counter, wear = " + counters.Wear.Value + "%";
            }
        }

        /// <summary>
        /// Queries partitions one disk at a time. For each partition, the first access path
        /// matching a volume Path picks the volume; partitions with no matching volume are skipped.
        /// Dirty flags and BitLocker state are read only when elevated and only for volumes with a
        /// letter.
        /// </summary>
        private static List<VolumeInfo> ReadVolumes(int diskNumber, Dictionary<string, ManagementObject> volumes,
            Dictionary<string, BitLockerInfo> bitlocker, bool elevated)
        {
            var result = new List<VolumeInfo>();
            foreach (ManagementObject partition in Wmi.Query(StorageNs, "SELECT * FROM MSFT_Partition WHERE DiskNumber = " + diskNumber, null))
            {
                string[] accessPaths = Wmi.Raw(partition, "AccessPaths") as string[] ?? new string[0];
                ManagementObject volume = null;
                foreach (string path in accessPaths)
                {
                    if (volumes.TryGetValue(path, out volume))
                        break;
                }
                if (volume == null)
                    continue;

                var info = new VolumeInfo();
                // The partition's letter is preferred, and the volume's letter is used when the
                // partition has none.
                info.Letter = Letter(Wmi.Raw(partition, "DriveLetter"));
                if (info.Letter.Length == 0)
                    info.Letter = Letter(Wmi.Raw(volume, "DriveLetter"));
                info.Label = Wmi.Str(volume, "FileSystemLabel");
                info.FileSystem = Wmi.Str(volume, "FileSystem");
                info.Size = Wmi.Double(volume, "Size") ?? 0d;
                info.Free = Wmi.Double(volume, "SizeRemaining") ?? 0d;
                info.Health = HealthName(Wmi.Int(volume, "HealthStatus"));
                // A GPT type takes priority over an MBR type; see PartitionTypeName.
                info.PartitionType = PartitionTypeName(Wmi.Str(partition, "GptType"), Wmi.Int(partition, "MbrType") ?? 0);
                // A volume without a letter counts as hidden when it is a system, reserved or
                // recovery partition, or when the partition is flagged hidden or system. Hidden
                // volumes are spared the "no drive letter" finding.
                info.Hidden = info.Letter.Length == 0
                    && (info.PartitionType == "System" || info.PartitionType == "Reserved" || info.PartitionType == "Recovery"
                        || Wmi.Bool(partition, "IsHidden") || Wmi.Bool(partition, "IsSystem"));

                if (elevated && info.Letter.Length > 0)
                {
                    info.Dirty = Native.IsVolumeDirty(info.Letter[0]);
                    BitLockerInfo state;
                    if (bitlocker.TryGetValue(info.Letter, out state))
                    {
                        info.BitLocker = state.Text;
                        info.BitLockerPercent = state.Percent;
                    }
                }
                result.Add(info);
            }
            return result;
        }

        /// <summary>
        /// Converts a WMI drive letter to one uppercase letter. Null, any non-letter (such as a
        /// zero character) and failed conversions all give "". For example, 'c' gives "C".
        /// </summary>
        private static string Letter(object value)
        {
            if (value == null)
                return "";
            try
            {
                char ch = Convert.ToChar(value, CultureInfo.InvariantCulture);
                return char.IsLetter(ch) ? char.ToUpperInvariant(ch).ToString() : "";
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Keys are uppercase single letters with the colon removed. Volumes that have no
        /// single-letter drive are skipped.
        /// </summary>
        private static Dictionary<string, BitLockerInfo> ReadBitLocker()
        {
            var result = new Dictionary<string, BitLockerInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (ManagementObject volume in Wmi.Query("root\\cimv2\\Security\\MicrosoftVolumeEncryption", "SELECT * FROM Win32_EncryptableVolume", null))
            {
                string letter = Wmi.Str(volume, "DriveLetter").TrimEnd(':');
                if (letter.Length != 1)
                    continue;

                // A missing ProtectionStatus counts as 2, so it never reads as "On".
                int protection = Wmi.Int(volume, "ProtectionStatus") ?? 2;
                int conversion = -1;
                int? percent = null;
                // If GetConversionStatus fails, conversion stays -1 and the percent stays null.
                // The text then falls through to "Unknown", unless protection is on.
                try
                {
                    using (ManagementBaseObject status = volume.InvokeMethod("GetConversionStatus", (ManagementBaseObject)null, null))
                    {
                        conversion = Convert.ToInt32(status["ConversionStatus"], CultureInfo.InvariantCulture);
                        percent = Convert.ToInt32(status["EncryptionPercentage"], CultureInfo.InvariantCulture);
                    }
                }
                catch (Exception)
                {
                }

                string text;
                // Protection "On" takes precedence. Otherwise the conversion state decides the
                // text.
                if (protection == 1)
                    text = "On";
                else if (conversion == 0)
                    text = "Off";
                else if (conversion == 1)
                    text = "Encrypted, protection off";
                else if (conversion == 2)
                    text = "Encrypting";
                else if (conversion == 3)
                    text = "Decrypting";
                else if (conversion == 4)
                    text = "Encryption paused";
                else if (conversion == 5)
                    text = "Decryption paused";
                else
                    text = "Unknown";

                result[letter.ToUpperInvariant()] = new BitLockerInfo { Text = text, Percent = percent };
            }
            return result;
        }

        /// <summary>
        /// Reads up to 500 Critical, Error or Warning records from the System log, newest first,
        /// limited to the listed providers and the last `days` days. A failure at any point is
        /// noted in `errors`, and the events read so far are still returned.
        /// </summary>
        private static List<StorageEvent> ReadEvents(int days, List<string> errors)
        {
            var events = new List<StorageEvent>();
            // The XPath timediff works in milliseconds. For example, 7 days gives 604800000.
            long window = (long)TimeSpan.FromDays(days).TotalMilliseconds;
            string providers = string.Join(" or ", EventProviders.Select(p => "@Name='" + p + "'").ToArray());
            string query = "*[System[Provider[" + providers + "] and (Level=1 or Level=2 or Level=3) and TimeCreated[timediff(@SystemTime) <= " + window + "]]]";
            try
            {
                var logQuery = new EventLogQuery("System", PathType.LogName, query) { ReverseDirection = true };
                using (var reader = new EventLogReader(logQuery))
                {
                    EventRecord record;
                    while (events.Count < 500 && (record = reader.ReadEvent()) != null)
                    {
                        using (record)
                        {
                            var ev = new StorageEvent();
                            ev.Time = record.TimeCreated ?? DateTime.MinValue;
                            ev.Provider = record.ProviderName ?? "";
                            ev.Id = record.Id;
                            ev.LevelName = LevelName(record.Level);

                            string message = "";
                            try
                            {
                                message = record.FormatDescription() ?? "";
                            }
                            catch (Exception)
                            {
                            }
                            // Whitespace is collapsed before matching, so the patterns below see
                            // single spaces.
                            message = Regex.Replace(message, "\\s+", " ").Trim();

                            // The disk number comes from a "Harddisk N\DR M" device path, or else
                            // from "Disk N".
                            Match match = Regex.Match(message, "Harddisk(\\d+)\\\\DR\\d+");
                            if (!match.Success)
                                match = Regex.Match(message, "\\bDisk (\\d+)\\b");
                            if (match.Success)
                                ev.DiskNumber = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);

                            match = Regex.Match(message, "\\bvolume ([A-Za-z]):", RegexOptions.IgnoreCase);
                            if (match.Success)
                                ev.DriveLetter = match.Groups[1].Value.ToUpperInvariant();

                            // The LBA is parsed as hex. Events that have both an LBA and a disk
                            // number become bad areas in BuildDrive.
                            match = Regex.Match(message, "logical block address 0x([0-9A-Fa-f]+)");
                            if (match.Success)
                                ev.Lba = long.Parse(match.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture);

                            // Truncation happens after all matching, so numbers late in a long
                            // message are still found.
                            if (message.Length > 300)
                                message = message.Substring(0, 300) + "...";
                            ev.Message = message;

                            Meaning meaning;
                            // Meanings are looked up by "provider|id", ignoring case. Unknown
                            // events get Info severity and no meaning text of their own.
                            if (EventMeanings.TryGetValue(ev.Provider + "|" + ev.Id, out meaning))
                            {
                                ev.Severity = meaning.Level;
                                ev.Meaning = meaning.Text;
                            }
                            else
                            {
                                ev.Severity = Level.Info;
                            }
                            events.Add(ev);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                errors.Add("System event log: " + ex.Message);
            }
            return events;
        }

        /// <summary>
        /// Maps the event level byte to a name. Null and any unlisted level give "Information".
        /// </summary>
        private static string LevelName(byte? level)
        {
            switch (level ?? 0)
            {
                case 1: return "Critical";
                case 2: return "Error";
                case 3: return "Warning";
                default: return "Information";
            }
        }

        /// <summary>
        /// Reads events 523 and 524 from the Storport operational log, newest first, stopping after
        /// 5000 records. The count includes records that are skipped. Errors are grouped under the
        /// normalized serial of the device, which BuildDrive looks up by the Windows serial. Any
        /// exception ends the read silently, and the entries gathered so far are returned.
        /// </summary>
        private static Dictionary<string, List<KeyValuePair<DateTime, Finding>>> ReadDeviceIoErrors(int days)
        {
            var result = new Dictionary<string, List<KeyValuePair<DateTime, Finding>>>(StringComparer.OrdinalIgnoreCase);
            long window = (long)TimeSpan.FromDays(days).TotalMilliseconds;
            string query = "*[System[(EventID=523 or EventID=524) and TimeCreated[timediff(@SystemTime) <= " + window + "]]]";
            try
            {
                var logQuery = new EventLogQuery("Microsoft-Windows-Storage-Storport/Operational", PathType.LogName, query) { ReverseDirection = true };
                using (var reader = new EventLogReader(logQuery))
                {
                    int read = 0;
                    EventRecord record;
                    while (read++ < 5000 && (record = reader.ReadEvent()) != null)
                    {
                        using (record)
                        {
                            var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                            var xml = new XmlDocument();
                            // With no resolver, the event XML is parsed without fetching any
                            // external resources.
                            xml.XmlResolver = null;
                            xml.LoadXml(record.ToXml());
                            // Every Data element that has a Name attribute becomes a field, and a
                            // repeated name keeps its last value.
                            foreach (XmlNode node in xml.GetElementsByTagName("Data"))
                            {
                                XmlAttribute name = node.Attributes == null ? null : node.Attributes["Name"];
                                if (name != null)
                                    fields[name.Value] = node.InnerText;
                            }

                            string description;
                            // Only read, write or flush errors that name a device serial are kept.
                            if (!fields.TryGetValue("MiniportEventDescription", out description)
                                || !Regex.IsMatch(description, "Read Error|Write Error|Flush Error"))
                                continue;
                            string serial;
                            if (!fields.TryGetValue("SerialNumber", out serial) || Normalize(serial).Length == 0)
                                continue;

                            int statusType = -1;
                            int statusCode = -1;
                            // The NVMe status type (SCT) and code (SC) are looked for among the
                            // first eight name/value parameter pairs. Each stays -1 if it is
                            // absent or not an integer.
                            for (int i = 1; i <= 8; i++)
                            {
                                string paramName, paramValue;
                                int number;
                                if (fields.TryGetValue("Parameter" + i + "Name", out paramName)
                                    && fields.TryGetValue("Parameter" + i + "Value", out paramValue)
                                    && int.TryParse(paramValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                                {
                                    if (paramName == "SCT")
                                        statusType = number;
                                    if (paramName == "SC")
                                        statusCode = number;
                                }
                            }

                            Finding finding;
                            // Type 2 with code 129 or 128 is Critical, and code 134 is a Warning.
                            // Anything else is a Warning that shows the numbers. For example, type
                            // 0 and code 4 give "status 0/0x04".
                            if (statusType == 2 && statusCode == 129)
                                finding = new Finding(Level.Critical, "The drive could not read some of its data (unrecovered read error)");
                            else if (statusType == 2 && statusCode == 128)
                                finding = new Finding(Level.Critical, "The drive reported a write fault");
                            else if (statusType == 2 && statusCode == 134)
                                finding = new Finding(Level.Warning, "The drive refused access to its data; it is probably locked by hardware encryption");
                            else
                                finding = new Finding(Level.Warning, string.Format("The drive reported read/write errors (status {0}/0x{1:X2})", statusType, statusCode));

                            string key = Normalize(serial);
                            if (!result.ContainsKey(key))
                                result[key] = new List<KeyValuePair<DateTime, Finding>>();
                            result[key].Add(new KeyValuePair<DateTime, Finding>(record.TimeCreated ?? DateTime.MinValue, finding));
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return result;
        }

        /// <summary>
        /// Adds findings from the status and counters gathered so far, then from disk state and
        /// volumes.
        /// </summary>
        private static void AddDriveFindings(DriveSnapshot d, ManagementObject disk, ManagementObject driveInfo, bool inPool, CollectorOptions o)
        {
            // A zero or unknown size means no media. That single Info finding is all the drive
            // gets here, and volume findings are skipped.
            if (d.Size <= 0d)
            {
                d.Findings.Add(new Finding(Level.Info, "No media inserted (empty card reader or removable drive)."));
                return;
            }

            if (d.WindowsHealth == "Unhealthy")
                d.Findings.Add(new Finding(Level.Critical, "Windows reports this drive as unhealthy. Back up its data and plan to replace it."));
            else if (d.WindowsHealth == "Warning")
                d.Findings.Add(new Finding(Level.Warning, "Windows reports a health warning for this drive."));

            // OperationalStatus is a comma-joined list. Predictive Failure anywhere in it is
            // Critical. Otherwise any status not starting with "OK" is a Warning that quotes the
            // list.
            if (d.OperationalStatus.Contains("Predictive Failure"))
                d.Findings.Add(new Finding(Level.Critical, "The drive predicts that it will fail soon. Back up its data now."));
            else if (d.OperationalStatus.Length > 0 && !d.OperationalStatus.StartsWith("OK"))
                d.Findings.Add(new Finding(Level.Warning, "Windows reports the drive's status as '" + d.OperationalStatus + "'."));

            // A Win32 "Pred Fail" status also sets PredictFailure, alongside the ATA predict flag.
            if (driveInfo != null && Wmi.Str(driveInfo, "Status") == "Pred Fail")
                d.PredictFailure = true;
            if (d.PredictFailure)
                d.Findings.Add(new Finding(Level.Critical, "SMART predicts that this drive will fail. Back up its data now."));

            if (d.HealthPercent.HasValue)
            {
                // For example, with HealthCritical 10 and HealthWarning 20: 8% is Critical, 15% is
                // a Warning, and 20% adds nothing.
                if (d.HealthPercent.Value < o.HealthCritical)
                    d.Findings.Add(new Finding(Level.Critical, "Health is " + d.HealthPercent.Value + "%: the drive is at the end of its rated write endurance. Replace it soon."));
                else if (d.HealthPercent.Value < o.HealthWarning)
                    d.Findings.Add(new Finding(Level.Warning, "Health is " + d.HealthPercent.Value + "%: the drive has used most of its rated write endurance. Plan a replacement."));
            }

            if (d.Nvme != null)
            {
                // When the spare is below its threshold, the drive's own "spare" warning text is
                // suppressed in favour of the detailed Critical finding with the two percentages.
                // Temperature warnings are only a Warning level; every other critical warning bit
                // is Critical.
                bool spareLow = d.Nvme.AvailableSpare < d.Nvme.AvailableSpareThreshold;
                foreach (string warning in d.Nvme.CriticalWarnings)
                {
                    if (!spareLow || warning.IndexOf("spare", StringComparison.OrdinalIgnoreCase) < 0)
                        d.Findings.Add(new Finding(warning.Contains("Temperature") ? Level.Warning : Level.Critical, "The drive reports: " + warning + "."));
                }
                if (spareLow)
                {
                    d.Findings.Add(new Finding(Level.Critical, string.Format("Spare capacity is {0}%, below the drive's safe minimum of {1}%. Back up its data and replace it.",
                        d.Nvme.AvailableSpare, d.Nvme.AvailableSpareThreshold)));
                }
                if (d.Nvme.MediaErrors > 0d)
                {
                    d.Findings.Add(new Finding(Level.Warning, string.Format(CultureInfo.CurrentCulture,
                        "The drive has recorded {0:N0} media/data integrity error(s): data it could not read or verify. Keep backups current and watch whether the number grows.",
                        d.Nvme.MediaErrors)));
                }
                // Any minutes above the critical temperature give a Warning. Warning-temperature
                // minutes are reported only when there are none, and only above 60.
                if (d.Nvme.CriticalTempMinutes > 0L)
                {
                    d.Findings.Add(new Finding(Level.Warning, string.Format(CultureInfo.CurrentCulture,
                        "The drive has spent {0:N0} minute(s) above its critical temperature. Check cooling.", d.Nvme.CriticalTempMinutes)));
                }
                else if (d.Nvme.WarningTempMinutes > 60L)
                {
                    d.Findings.Add(new Finding(Level.Info, string.Format(CultureInfo.CurrentCulture,
                        "The drive has spent {0:N0} minutes above its warning temperature over its life.", d.Nvme.WarningTempMinutes)));
                }
            }

            // One Critical finding for each attribute that ParseAtaSmart marked as past its
            // threshold.
            foreach (SmartAttribute attribute in d.Smart.Where(x => x.Status == Level.Critical))
            {
                d.Findings.Add(new Finding(Level.Critical, string.Format("SMART attribute {0} ({1}) has crossed its failure threshold. Back up its data now.",
                    attribute.Id, attribute.Name)));
            }

            if (d.Reallocated > 0L)
            {
                d.Findings.Add(new Finding(Level.Warning, string.Format(CultureInfo.CurrentCulture,
                    d.Reallocated == 1L
                        ? "{0:N0} sector has been reallocated (replaced with a spare). Watch whether the number grows."
                        : "{0:N0} sectors have been reallocated (replaced with spares). Watch whether the number grows.",
                    d.Reallocated)));
            }
            if (d.Pending > 0L)
            {
                d.Findings.Add(new Finding(Level.Warning, string.Format(CultureInfo.CurrentCulture,
                    d.Pending == 1L
                        ? "{0:N0} sector is waiting to be reallocated because it could not be read reliably."
                        : "{0:N0} sectors are waiting to be reallocated because they could not be read reliably.",
                    d.Pending)));
            }
            if (d.Uncorrectable > 0L)
            {
                d.Findings.Add(new Finding(Level.Warning, string.Format(CultureInfo.CurrentCulture,
                    "{0:N0} sector(s) could not be read or repaired.", d.Uncorrectable)));
            }

            SmartAttribute crc = FindSmart(d, 199);
            if (crc != null && crc.Raw > 0L)
            {
                d.Findings.Add(new Finding(Level.Info, string.Format(CultureInfo.CurrentCulture,
                    "{0:N0} interface (CRC) error(s): usually a loose or faulty SATA cable, not the drive itself.", crc.Raw)));
            }

            // Either uncorrected count above zero is Critical. A missing count is shown as 0.
            if (d.Counters != null && (d.Counters.ReadErrorsUncorrected > 0L || d.Counters.WriteErrorsUncorrected > 0L))
            {
                d.Findings.Add(new Finding(Level.Critical, string.Format("The drive has uncorrected errors (read: {0}, write: {1}). Back up its data.",
                    d.Counters.ReadErrorsUncorrected ?? 0L, d.Counters.WriteErrorsUncorrected ?? 0L)));
            }

            // A reading equal to the limit already counts as hot.
            if (d.Temperature.HasValue && d.Temperature.Value >= TemperatureLimit(d, o))
                d.Findings.Add(new Finding(Level.Warning, "The drive is running hot (" + d.Temperature.Value + " °C). Check airflow and dust."));

            // Without an MSFT_Disk, the drive is either in a pool or unreadable by Windows.
            if (disk == null)
            {
                if (inPool)
                    d.Findings.Add(new Finding(Level.Info, "This drive is part of a Storage Spaces pool; its space is used through the pool."));
                else
                    d.Findings.Add(new Finding(Level.Warning, "Windows detects this drive but can't read it, so it can't be used. It may be locked by hardware encryption, failing, or unsupported."));
            }
            else
            {
                if (Wmi.Bool(disk, "IsOffline"))
                    d.Findings.Add(new Finding(Level.Warning, "The disk is offline (" + OfflineReasonName(Wmi.Int(disk, "OfflineReason")) + "). Bring it online in Disk Management to use it."));
                if (Wmi.Bool(disk, "IsReadOnly"))
                    d.Findings.Add(new Finding(Level.Warning, "The disk is read-only."));

                // Unallocated space is reported only above 1 GiB, and never for a RAW disk, which
                // gets the initialize finding instead.
                double unallocated = Wmi.Double(disk, "LargestFreeExtent") ?? 0d;
                if (d.PartitionStyle == "RAW")
                    d.Findings.Add(new Finding(Level.Warning, "The disk isn't initialized, so it won't show in File Explorer. Initialize and format it in Disk Management."));
                else if (unallocated > 1073741824d)
                    d.Findings.Add(new Finding(Level.Info, Fmt.Capacity(unallocated) + " of the disk is unallocated (not in any partition)."));
            }

            AddVolumeFindings(d, o);
        }

        /// <summary>
        /// Shared by physical and virtual disks.
        /// </summary>
        private static void AddVolumeFindings(DriveSnapshot d, CollectorOptions o)
        {
            foreach (VolumeInfo volume in d.Volumes)
            {
                // The volume name is its letter if it has one, else its label; an unlabeled,
                // letterless volume is called a hidden system volume.
                string name = volume.Letter.Length > 0
                    ? "Volume " + volume.Letter + ":"
                    : volume.Label.Length > 0 ? "Volume '" + volume.Label + "'" : "A hidden system volume";

                if (volume.Health == "Unhealthy")
                    d.Findings.Add(new Finding(Level.Critical, name + " has file system damage. Run a disk check (chkdsk) on it."));
                else if (volume.Health == "Warning")
                    d.Findings.Add(new Finding(Level.Warning, name + " reports a file system warning. A disk check (chkdsk) is recommended."));

                // Dirty is null unless it was read; only true produces a finding.
                if (volume.Dirty == true)
                    d.Findings.Add(new Finding(Level.Warning, name + " is marked 'dirty'. Windows will check it at the next restart."));

                // Low space is checked only for volumes with a letter, against LowSpacePercent.
                if (volume.Letter.Length > 0 && volume.PercentFree.HasValue && volume.PercentFree.Value < o.LowSpacePercent)
                {
                    d.Findings.Add(new Finding(Level.Warning, string.Format(CultureInfo.CurrentCulture, "{0} is nearly full: {1} free ({2:0}%).",
                        name, Fmt.Capacity(volume.Free), volume.PercentFree.Value)));
                }

                // Reported only for visible volumes larger than 1 GiB.
                if (volume.Letter.Length == 0 && !volume.Hidden && volume.Size > 1073741824d)
                    d.Findings.Add(new Finding(Level.Info, "A volume on this drive (" + Fmt.Capacity(volume.Size) + ") has no drive letter, so it does not show in File Explorer."));
            }
        }

        /// <summary>
        /// Warnings seen fewer than 3 times whose meaning mentions "reset" or "retried"
        /// (case-sensitive) count as glitches. This covers ResetText and the disk 153 text. For
        /// example, 2 resets is a glitch, and 3 is not.
        /// </summary>
        internal static bool IsIsolatedGlitch(Level level, int count, string meaning)
        {
            return level == Level.Warning && count < 3 && (meaning.Contains("reset") || meaning.Contains("retried"));
        }

        /// <summary>
        /// Groups events by meaning, giving one finding per meaning. The finding's level is the
        /// newest event's severity, unless IsIsolatedGlitch lowers it to Info and adds a reassuring
        /// sentence. For example, two resets over 7 days produce "...: 2 times in the last 7 days
        /// (latest ...)." at Info level.
        /// </summary>
        private static void AddEventFindings(List<Finding> target, List<StorageEvent> events, int days)
        {
            foreach (IGrouping<string, StorageEvent> group in events.GroupBy(e => e.Meaning))
            {
                StorageEvent latest = group.OrderByDescending(e => e.Time).First();
                int count = group.Count();
                Level level = latest.Severity;
                string text = string.Format(CultureInfo.CurrentCulture, "{0}: {1} in the last {2} days (latest {3}).",
                    group.Key, count == 1 ? "once" : count + " times", days, Fmt.Stamp(latest.Time));
                if (IsIsolatedGlitch(level, count, group.Key))
                {
                    level = Level.Info;
                    text += " An isolated event like this is usually harmless (for example after sleep or a drive change).";
                }
                target.Add(new Finding(level, text));
            }
        }

        /// <summary>
        /// Explains the health figure. A missing percentage gets one of three fixed notes, and 100%
        /// gets a short note. Otherwise the note states the used endurance, adds a sentence for the
        /// warning band, and then adds at most one of three explanations: abnormal pace, past
        /// episode or fast wear.
        /// </summary>
        private static void SetHealthNote(DriveSnapshot d, CollectorOptions o)
        {
            if (!d.HealthPercent.HasValue)
            {
                if (!d.Accessible)
                    d.HealthNote = "Windows can't read this drive, so its health can't be measured.";
                else if (d.MediaType == "HDD")
                    d.HealthNote = "Hard drives don't report a wear percentage. Their health is judged from error counters such as reallocated and pending sectors.";
                else
                    d.HealthNote = "This drive doesn't report a health percentage (common for USB drives and card readers).";
                return;
            }

            int health = d.HealthPercent.Value;
            if (health >= 100)
            {
                d.HealthNote = "100%: the drive reports no measurable wear yet.";
                return;
            }

            WearTrend trend = d.Trend;
            // Fast wear means the remaining health would run out within a year at the current
            // daily pace. For example, 90% falling 1 point a day gives 90 days, so it counts as
            // fast.
            bool fastWear = trend.PointsPerDay.HasValue && health / trend.PointsPerDay.Value < 365d;
            var note = new StringBuilder();
            note.AppendFormat("Health is {0}%, not 100%, because the drive reports that {1}% of its rated write endurance has been used.", health, 100 - health);
            if (d.DataWrittenBytes > 0d)
                note.Append(" It has written " + Fmt.Data(d.DataWrittenBytes) + " in total.");

            bool pastEpisode = Assessment.PastEpisode(trend);
            if (health >= o.HealthWarning)
            {
                // Wear is called normal only in the healthy band, and only when neither abnormal,
                // fast nor past-episode wear is present.
                if (!trend.Abnormal && !fastWear && !pastEpisode)
                    note.Append(" This is normal, gradual wear (every SSD loses a little endurance as data is written), and nothing needs fixing.");
            }
            else if (health >= o.HealthCritical)
            {
                note.Append(" The drive is well into its rated life: keep backups current and plan a replacement.");
            }
            else
            {
                note.Append(" The drive is at or near the end of its rated life: replace it soon.");
            }

            if (trend.Abnormal)
            {
                note.Append(" This is not normal wear: health fell " + Assessment.Points(trend.PacePoints) + " in the last " + Assessment.Duration(trend.PaceDays)
                    + ", much faster than the drive's writes explain (see the data-loss risk).");
            }
            else if (pastEpisode)
            {
                note.Append(" Not all of this is normal wear: health fell " + Assessment.Points(trend.Episode.Points) + " " + Assessment.When(trend.Episode)
                    + ", much faster than the drive's writes explain, and then stopped (see the data-loss risk).");
            }
            else if (fastWear)
            {
                note.Append(" Health is falling quickly at the moment (" + Assessment.Points(trend.PacePoints) + " in the last " + Assessment.Duration(trend.PaceDays)
                    + ") because a lot is being written to the drive.");
            }
            note.Append(" The value moves in whole 1% steps.");
            d.HealthNote = note.ToString();
        }

        /// <summary>
        /// Maps the MSFT BusType code to a name. Null and unlisted codes give "Unknown". The exact
        /// strings "USB", "SD", "MMC" and "NVMe" are compared elsewhere.
        /// </summary>
        private static string BusTypeName(int? code)
        {
            switch (code ?? 0)
            {
                case 1: return "SCSI";
                case 2: return "ATAPI";
                case 3: return "ATA";
                case 4: return "1394";
                case 5: return "SSA";
                case 6: return "Fibre Channel";
                case 7: return "USB";
                case 8: return "RAID";
                case 9: return "iSCSI";
                case 10: return "SAS";
                case 11: return "SATA";
                case 12: return "SD";
                case 13: return "MMC";
                case 14: return "Virtual";
                case 15: return "File Backed Virtual";
                case 16: return "Storage Spaces";
                case 17: return "NVMe";
                case 18: return "SCM";
                case 19: return "UFS";
                default: return "Unknown";
            }
        }

        /// <summary>
        /// Only "HDD" and "SSD" are checked elsewhere. Unspecified media is treated like an SSD for
        /// temperature, but gets no SSD health from counters.
        /// </summary>
        private static string MediaTypeName(int? code)
        {
            switch (code ?? 0)
            {
                case 3: return "HDD";
                case 4: return "SSD";
                case 5: return "SCM";
                default: return "Unspecified";
            }
        }

        /// <summary>
        /// A null code maps to 5, which falls to "Unknown". The strings "Unhealthy" and "Warning"
        /// drive findings.
        /// </summary>
        private static string HealthName(int? code)
        {
            switch (code ?? 5)
            {
                case 0: return "Healthy";
                case 1: return "Warning";
                case 2: return "Unhealthy";
                default: return "Unknown";
            }
        }

        /// <summary>
        /// A null or unlisted style gives "RAW", which AddDriveFindings reports as an uninitialized
        /// disk.
        /// </summary>
        private static string PartitionStyleName(int? code)
        {
            switch (code ?? 0)
            {
                case 1: return "MBR";
                case 2: return "GPT";
                default: return "RAW";
            }
        }

        private static string OfflineReasonName(int? code)
        {
            switch (code ?? 0)
            {
                case 1: return "policy";
                case 2: return "redundant path";
                case 3: return "snapshot";
                case 4: return "signature collision with another disk";
                case 5: return "resource exhaustion";
                case 6: return "critical write failures";
                case 7: return "data integrity scan required";
                default: return "unknown reason";
            }
        }

        /// <summary>
        /// Maps each OperationalStatus code to a name. Unlisted codes become "Status n", which does
        /// not start with "OK" and so produces a Warning.
        /// </summary>
        private static string OperationalName(int code)
        {
            switch (code)
            {
                case 2: return "OK";
                case 3: return "Degraded";
                case 4: return "Stressed";
                case 5: return "Predictive Failure";
                case 6: return "Error";
                case 7: return "Non-Recoverable Error";
                case 8: return "Starting";
                case 9: return "Stopping";
                case 10: return "Stopped";
                case 11: return "In Service";
                case 12: return "No Contact";
                case 13: return "Lost Communication";
                case 14: return "Aborted";
                case 15: return "Dormant";
                case 16: return "Supporting Entity in Error";
                case 17: return "Completed";
                case 18: return "Power Mode";
                default: return "Status " + code.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// The GPT type GUID is compared without braces, in lowercase. Any other non-empty GPT type
        /// is "Other", and the MBR type is consulted only when the GPT type is empty. For MBR, 39
        /// is Recovery and 239 is System; everything else, including 0, is Basic.
        /// </summary>
        private static string PartitionTypeName(string gpt, int mbr)
        {
            string type = (gpt ?? "").Trim('{', '}').ToLowerInvariant();
            if (type == "c12a7328-f81f-11d2-ba4b-00a0c93ec93b")
                return "System";
            if (type == "e3c9e316-0b5c-4db8-817d-f92df00215ae")
                return "Reserved";
            if (type == "de94bba4-06d1-4d40-a16a-bfd50179d6ac")
                return "Recovery";
            if (type == "ebd0a0a2-b9e5-4433-87c0-68b6b72699c7")
                return "Basic";
            if (type.Length > 0)
                return "Other";
            if (mbr == 39)
                return "Recovery";
            if (mbr == 239)
                return "System";
            return "Basic";
        }

        /// <summary>
        /// Keys are "provider|id", compared without case. Every provider named here also appears in
        /// EventProviders, so the log query returns its events. Level becomes the event severity,
        /// and Text becomes its Meaning, which groups findings.
        /// </summary>
        private static readonly Dictionary<string, Meaning> EventMeanings = new Dictionary<string, Meaning>(StringComparer.OrdinalIgnoreCase)
        {
            { "disk|7", new Meaning(Level.Critical, "The drive reported a bad block") },
            { "disk|11", new Meaning(Level.Warning, "The drive or its controller reported an error") },
            { "disk|15", new Meaning(Level.Warning, "The drive was not ready when Windows tried to use it") },
            { "disk|51", new Meaning(Level.Warning, "An error occurred while Windows was paging memory to the drive") },
            { "disk|52", new Meaning(Level.Critical, "The drive predicts that it will fail (SMART)") },
            { "disk|153", new Meaning(Level.Warning, "Reads or writes had to be retried") },
            { "disk|154", new Meaning(Level.Critical, "A read or write failed because of a hardware error") },
            { "disk|157", new Meaning(Level.Info, "The drive was removed unexpectedly") },
            { "stornvme|11", new Meaning(Level.Warning, "The NVMe controller reported an error") },
            { "storahci|11", new Meaning(Level.Warning, "The SATA controller reported an error") },
            { "stornvme|129", new Meaning(Level.Warning, ResetText) },
            { "storahci|129", new Meaning(Level.Warning, ResetText) },
            { "iaStorAC|129", new Meaning(Level.Warning, ResetText) },
            { "iaStorAVC|129", new Meaning(Level.Warning, ResetText) },
            { "iaStorVD|129", new Meaning(Level.Warning, ResetText) },
            { "Ntfs|55", new Meaning(Level.Critical, "File system corruption was detected") },
            { "Microsoft-Windows-Ntfs|55", new Meaning(Level.Critical, "File system corruption was detected") },
            { "Microsoft-Windows-Ntfs|130", new Meaning(Level.Warning, "Windows repaired file system damage") },
            { "Microsoft-Windows-Ntfs|140", new Meaning(Level.Warning, "Windows could not flush data to the file system log") }
        };

        /// <summary>
        /// Providers queried in the System log. Events from a provider without an entry in
        /// EventMeanings still count for bad areas when they carry an LBA and a disk number.
        /// </summary>
        private static readonly string[] EventProviders =
        {
            "disk", "Ntfs", "Microsoft-Windows-Ntfs", "volmgr", "partmgr", "stornvme", "storahci", "iaStorAC",
            "iaStorAVC", "iaStorVD", "iaStorA", "nvme", "secnvme", "UASPStor", "USBSTOR"
        };

        /// <summary>
        /// Display names for SMART attribute ids. Ids not listed here are shown as
        /// "Vendor-specific".
        /// </summary>
        public static readonly Dictionary<int, string> SmartNames = new Dictionary<int, string>
        {
            { 1, "Read error rate" },
            { 2, "Throughput performance" },
            { 3, "Spin-up time" },
            { 4, "Start/stop count" },
            { 5, "Reallocated sectors" },
            { 7, "Seek error rate" },
            { 8, "Seek time performance" },
            { 9, "Power-on hours" },
            { 10, "Spin retry count" },
            { 11, "Calibration retry count" },
            { 12, "Power cycle count" },
            { 13, "Soft read error rate" },
            { 160, "Uncorrectable sectors (some SSDs)" },
            { 161, "Valid spare blocks" },
            { 163, "Initial invalid blocks" },
            { 164, "Total erase count" },
            { 165, "Maximum erase count" },
            { 166, "Minimum erase count" },
            { 167, "Average erase count" },
            { 168, "SATA PHY error count" },
            { 169, "Remaining life" },
            { 170, "Available reserved space" },
            { 171, "Program fail count" },
            { 172, "Erase fail count" },
            { 173, "Wear leveling count" },
            { 174, "Unexpected power loss count" },
            { 175, "Program fail count (chip)" },
            { 176, "Erase fail count (chip)" },
            { 177, "Wear leveling count" },
            { 178, "Used reserved block count (chip)" },
            { 179, "Used reserved block count" },
            { 180, "Unused reserved block count" },
            { 181, "Program fail count" },
            { 182, "Erase fail count" },
            { 183, "SATA downshift / runtime bad blocks" },
            { 184, "End-to-end error" },
            { 187, "Reported uncorrectable errors" },
            { 188, "Command timeout" },
            { 189, "High fly writes" },
            { 190, "Airflow temperature" },
            { 191, "G-sense error rate" },
            { 192, "Power-off retract count" },
            { 193, "Load/unload cycle count" },
            { 194, "Temperature" },
            { 195, "Hardware ECC recovered" },
            { 196, "Reallocation event count" },
            { 197, "Current pending sectors" },
            { 198, "Offline uncorrectable sectors" },
            { 199, "Interface CRC error count" },
            { 200, "Write error rate" },
            { 202, "Percent lifetime remaining" },
            { 206, "Flying height" },
            { 210, "RAIN recovered" },
            { 220, "Disk shift" },
            { 222, "Loaded hours" },
            { 225, "Host writes" },
            { 226, "Timed workload media wear" },
            { 230, "Media wear / head amplitude" },
            { 231, "SSD life left" },
            { 232, "Endurance remaining" },
            { 233, "Media wearout indicator" },
            { 234, "Average erase count" },
            { 235, "Good block count" },
            { 240, "Head flying hours" },
            { 241, "Total LBAs written" },
            { 242, "Total LBAs read" },
            { 246, "Total host sectors written" },
            { 247, "Host program page count" },
            { 248, "Background program page count" },
            { 249, "NAND writes (GiB)" },
            { 250, "Read error retry rate" },
            { 254, "Free fall protection" }
        };

        /// <summary>
        /// Severity and text assigned to a known event.
        /// </summary>
        private class Meaning
        {
            public Level Level;
            public string Text;

            public Meaning(Level level, string text)
            {
                Level = level;
                Text = text;
            }
        }

        /// <summary>
        /// Raw SMART tables for one drive instance. Thresholds stays null when no threshold record
        /// matched, and PredictFailure stays false when no status record matched.
        /// </summary>
        private class AtaData
        {
            public byte[] Data;
            public byte[] Thresholds;
            public bool PredictFailure;
        }

        /// <summary>
        /// Percent is null when the conversion status could not be read.
        /// </summary>
        private class BitLockerInfo
        {
            public string Text;
            public int? Percent;
        }
    }
}
