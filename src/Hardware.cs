/*
 * Gathers a one-time inventory of the computer (maker, model, memory, firmware, processor,
 * graphics adapters and any fan-related BIOS settings), reads live sensors on each refresh, and
 * writes fan settings back through the BIOS. Inventory's result is cached under a lock until the
 * elevation state changes or Forget clears it. ReadSensors and Notes rely on flags that Inventory
 * sets, such as HpBios, NvidiaSmi and FanSettings. Sensors come from three sources in turn: the
 * maker's BIOS sensor class, Windows thermal zones and a GPU command-line tool. LoadMeter keeps
 * performance counters and the previous GPU samples between calls, so its readings are rates
 * measured across successive Read calls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace StorageHealthMonitor
{
    // ------------------------------------------------------------------ fans and temperatures
    //
    // Windows only allows changing fan speeds through the computer maker's own BIOS interface.
    // That's why this tab starts by saying which machine it found and what kind of fan control
    // it offers, instead of just hiding: for most computers the honest answer is that fans are
    // run by the firmware and the tool can only report what it sees.
    public static class Hardware
    {
        /// <summary>
        /// Guards cached. Inventory builds its object locally and it is assigned under this lock,
        /// so callers of Cached and Forget see either the old inventory or a complete new one.
        /// </summary>
        static readonly object Gate = new object();
        static HardwareInfo cached;
        const string HpNs = @"root\HP\InstrumentedBIOS";

        /// <summary>
        /// Removes a trailing "(%)" and the whitespace around it. For example, "CPU Fan Speed (%)"
        /// becomes "CPU Fan Speed"; a null name gives an empty string.
        /// </summary>
        public static string FanDisplayName(string biosName)
        {
            return Regex.Replace(biosName ?? "", @"\s*\(%\)\s*$", "");
        }

        /// <summary>
        /// Reuses the stored inventory only if it was taken with the same elevation. A call with
        /// elevated true after a non-elevated one rebuilds it, because the BIOS settings query in
        /// Inventory runs only when elevated.
        /// </summary>
        public static HardwareInfo Cached(bool elevated)
        {
            lock (Gate)
            {
                if (cached == null || cached.Elevated != elevated) cached = Inventory(elevated);
                return cached;
            }
        }
        /// <summary>
        /// Drops the inventory so that the next Cached call runs every WMI query again.
        /// </summary>
        public static void Forget() { lock (Gate) cached = null; }

        /// <summary>
        /// Runs each WMI query in sequence and fills one HardwareInfo. When a class returns several
        /// rows, scalar fields such as Cpu, Bios and Board keep the last row's values, while every
        /// video controller is appended to Gpus.
        /// </summary>
        public static HardwareInfo Inventory(bool elevated)
        {
            var h = new HardwareInfo { Elevated = elevated };
            foreach (var o in Wmi.Query(@"root\cimv2",
                "SELECT Manufacturer, Model, TotalPhysicalMemory, PCSystemType FROM Win32_ComputerSystem", null))
            {
                h.Maker = Wmi.Str(o, "Manufacturer");
                string model = Wmi.Str(o, "Model");
                // Avoids repeating the maker. Maker "Contoso" with model "Contoso X1" gives
                // "Contoso X1", and model "X1" gives "Contoso X1". An empty maker gives the model
                // alone.
                h.Machine = h.Maker.Length == 0 || model.StartsWith(h.Maker, StringComparison.OrdinalIgnoreCase)
                    ? model : h.Maker + " " + model;
                // A missing memory size is formatted as zero rather than leaving Memory unset.
                h.Memory = Fmt.Capacity(Wmi.Double(o, "TotalPhysicalMemory") ?? 0);
                // PCSystemType 2 = Mobile: that's what tells us to also point at the laptop's
                // own performance or cooling setting, which is the safe way to change anything.
                h.Laptop = Wmi.Int(o, "PCSystemType") == 2;
            }
            foreach (var o in Wmi.Query(@"root\cimv2", "SELECT LastBootUpTime FROM Win32_OperatingSystem", null))
                h.BootTime = Wmi.ToDate(Wmi.Raw(o, "LastBootUpTime"));
            foreach (var o in Wmi.Query(@"root\cimv2",
                "SELECT Manufacturer, Product FROM Win32_BaseBoard", null))
                h.Board = (Wmi.Str(o, "Manufacturer") + " " + Wmi.Str(o, "Product")).Trim();
            foreach (var o in Wmi.Query(@"root\cimv2", "SELECT SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS", null))
            {
                DateTime? rel = Wmi.ToDate(Wmi.Raw(o, "ReleaseDate"));
                // The release date is appended in invariant yyyy-MM-dd form only when it converts
                // to a date; otherwise Bios is the version string alone.
                h.Bios = Wmi.Str(o, "SMBIOSBIOSVersion") + (rel.HasValue
                    ? " (" + rel.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ")" : "");
            }
            foreach (var o in Wmi.Query(@"root\cimv2",
                "SELECT Name, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed FROM Win32_Processor", null))
            {
                // Collapses runs of whitespace in the processor name to single spaces before the
                // core and thread counts are appended.
                h.Cpu = Regex.Replace(Wmi.Str(o, "Name"), @"\s+", " ") + " (" +
                    Wmi.Str(o, "NumberOfCores") + " cores, " + Wmi.Str(o, "NumberOfLogicalProcessors") + " threads)";
                h.CpuMhz = Wmi.Int(o, "MaxClockSpeed") ?? 0;
            }
            foreach (var o in Wmi.Query(@"root\cimv2", "SELECT Name, DriverVersion, PNPDeviceID FROM Win32_VideoController", null))
            {
                string pnp = Wmi.Str(o, "PNPDeviceID").ToUpperInvariant();
                // Sets at most one vendor flag per adapter, chosen by the vendor tag in its PNP
                // device ID. A machine with several adapters can end up with more than one flag
                // set.
                if (pnp.Contains("VEN_10DE")) h.Nvidia = true;
                else if (pnp.Contains("VEN_1002")) h.Amd = true;
                else if (pnp.Contains("VEN_8086")) h.IntelGpu = true;
                h.Gpus.Add(Wmi.Str(o, "Name") + (Wmi.Str(o, "DriverVersion").Length > 0 ? " (driver " + Wmi.Str(o, "DriverVersion") + ")" : ""));
            }
            if (h.Nvidia)
            {
                // The first path that exists wins, so the system directory is checked before the
                // fixed install folder. If neither exists, NvidiaSmi is not assigned here.
                foreach (string p in new[] { Path.Combine(Environment.SystemDirectory, "nvidia-smi.exe"),
                                             @"C:\Program Files\NVIDIA Corporation\NVSMI\nvidia-smi.exe" })
                    if (File.Exists(p)) { h.NvidiaSmi = p; break; }
            }
            // The maker-name prefix decides whether the BIOS namespace is tried at all. The query
            // also needs elevation, so a non-elevated run leaves FanSettings empty.
            bool hp = h.Maker.StartsWith("HP", StringComparison.OrdinalIgnoreCase)
                   || h.Maker.StartsWith("Hewlett", StringComparison.OrdinalIgnoreCase);
            if (hp && elevated)
            {
                var denied = new List<string>();
                var rows = Wmi.Query(HpNs, "SELECT * FROM HP_BIOSSetting", denied);
                // HpBios is true only when the query returned at least one row and added nothing
                // to denied. ReadSensors uses this flag to decide whether to query the BIOS sensor
                // class.
                h.HpBios = denied.Count == 0 && rows.Count > 0;
                foreach (var s in rows)
                {
                    string name = Wmi.Str(s, "Name");
                    // Keeps only settings whose name contains "fan" in any letter case.
                    if (name.IndexOf("fan", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    var fan = new FanSetting { Name = name,
                        ReadOnly = Wmi.Long(s, "IsReadOnly") == 1 };
                    // The query selects from the base class, so rows arrive as instances of its
                    // subclasses. The actual class name decides how each row's value is read.
                    string kind = s.ClassPath.ClassName;
                    if (kind.EndsWith("BIOSInteger", StringComparison.Ordinal))
                    {
                        // Tries IntValue, then IntegerValue, and then parses the string Value as
                        // an invariant integer. Current stays empty if none of them yields a
                        // number.
                        fan.Value = Wmi.Int(s, "IntValue") ?? Wmi.Int(s, "IntegerValue");
                        int v;
                        if (!fan.Value.HasValue && int.TryParse(Wmi.Str(s, "Value"),
                            NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) fan.Value = v;
                        fan.Min = Wmi.Int(s, "LowerBound"); fan.Max = Wmi.Int(s, "UpperBound");
                        fan.Current = fan.Value.HasValue ? fan.Value.Value.ToString(CultureInfo.InvariantCulture) : "";
                    }
                    else if (kind.EndsWith("BIOSEnumeration", StringComparison.Ordinal))
                    {
                        fan.Current = Wmi.Str(s, "CurrentValue");
                        // A PossibleValues that is not a string array becomes an empty Choices
                        // array instead of null.
                        fan.Choices = Wmi.Raw(s, "PossibleValues") as string[] ?? new string[0];
                    }
                    else
                    {
                        fan.Current = Wmi.Str(s, "Value");
                        // Settings of any other class keep their string value but are forced
                        // read-only, so Notes never picks them as the writable fan setting.
                        fan.ReadOnly = true;
                    }
                    h.FanSettings.Add(fan);
                }
            }
            // Notes runs last because it reads FanSettings and the graphics flags set above.
            h.FanNotes = Notes(h, hp);
            return h;
        }

        // For each maker, say where changing fan speed actually happens: either here
        // (HP units whose BIOS exposes a setting) or in the tool the maker ships.
        static List<string> Notes(HardwareInfo h, bool hp)
        {
            var notes = new List<string>();
            // Lower-cased once, so the maker checks below are case-insensitive substring matches.
            string m = h.Maker.ToLowerInvariant();
            // The first writable fan setting, if there is one, decides the opening note. An
            // elevated machine of this maker with no writable fan setting falls through to the
            // general firmware note and its maker-specific hint.
            if (h.FanSettings.Any(f => !f.ReadOnly))
            {
                var fan = h.FanSettings.First(f => !f.ReadOnly);
                notes.Add("This " + h.Machine + " sets its fan speed through the BIOS (\"" +
                    FanDisplayName(fan.Name) + "\"). Depending on the model, a change takes effect right away or the next time the computer starts. Whatever you choose, the fan still speeds up on its own when the computer gets warm, so the computer stays protected.");
            }
            else if (hp && !h.Elevated)
            {
                notes.Add("This HP computer's fan speed can be set here, but Windows only allows it for programs running as administrator. Allow full access to control the fan and to read the fan speed and CPU temperature.");
            }
            else
            {
                notes.Add("Windows has no standard way for programs to control fans: on this computer they are run by the firmware (BIOS/UEFI), which speeds them up automatically as the computer warms up.");
                if (m.Contains("dell"))
                    notes.Add("Dell: choose a thermal mode (Quiet, Cool, Performance) in Dell Power Manager or Dell Optimizer, or in the BIOS setup.");
                else if (m.Contains("lenovo"))
                    notes.Add("Lenovo: choose a cooling mode in Lenovo Vantage (Smart settings > Intelligent cooling), or in the BIOS setup.");
                else if (m.Contains("asus"))
                    notes.Add("ASUS: set fan curves in the BIOS (Q-Fan Control) or in Armoury Crate.");
                else if (m.Contains("micro-star") || m.Contains("msi"))
                    notes.Add("MSI: set fan curves in the BIOS (Hardware Monitor) or in MSI Center.");
                else if (m.Contains("gigabyte"))
                    notes.Add("Gigabyte: set fan curves in the BIOS (Smart Fan) or in Gigabyte Control Center.");
                else if (m.Contains("hp") || m.Contains("hewlett"))
                    notes.Add("HP: this model doesn't offer fan settings to programs; check the BIOS setup (press F10 at startup).");
                else
                    notes.Add("Fan curves can usually be changed in the BIOS setup, or with the computer or motherboard maker's tool.");
            }
            // The laptop and graphics notes are appended after whichever of the three opening
            // branches ran.
            if (h.Laptop)
                notes.Add("Laptop fans are controlled by the laptop's embedded controller; the maker's performance or cooling mode is the safe way to change them.");
            if (h.Nvidia)
                notes.Add(h.NvidiaSmi.Length > 0
                    ? "NVIDIA graphics: temperature and fan speed are read with NVIDIA's own nvidia-smi tool. NVIDIA doesn't let other programs set GeForce fan speeds through its public tools; use the card maker's tool for a custom fan curve."
                    : "NVIDIA graphics: NVIDIA's nvidia-smi tool wasn't found, so the graphics card's temperature can't be read. Updating the NVIDIA driver installs it.");
            if (h.Amd)
                notes.Add("AMD graphics: fan curves are set in AMD Software: Adrenalin Edition > Performance > Tuning.");
            // The integrated-graphics note is added only when neither discrete-vendor flag is set.
            if (h.IntelGpu && !h.Nvidia && !h.Amd)
                notes.Add("Intel integrated graphics has no fan of its own: it is part of the processor and is cooled by the CPU fan.");
            return notes;
        }

        // ------------------------------------------------------------------ sensors

        public static List<Sensor> ReadSensors(HardwareInfo h)
        {
            // Builds a fresh list on every call. BIOS sensors come first when HpBios is set, then
            // Windows thermal zones, then GPU readings if Inventory found the tool.
            var list = new List<Sensor>();
            if (h.HpBios)
            {
                // The HP BIOS has its own sensor objects with a status of its own, which is
                // used instead of guessing from the number alone.
                foreach (var s in Wmi.Query(HpNs,
                    "SELECT Name, CurrentReading, BaseUnits, CurrentState FROM HP_BIOSNumericSensor", null))
                {
                    string name = Wmi.Str(s, "Name"), state = Wmi.Str(s, "CurrentState");
                    // Drops unnamed sensors and those in the Not Present state.
                    if (name.Length == 0 || state == "Not Present") continue;
                    int units = Wmi.Int(s, "BaseUnits") ?? 0;
                    // A sensor counts as a fan when BaseUnits is 19 or its name mentions a fan.
                    // Everything else goes into the Temperature group, with the °C unit only when
                    // BaseUnits is 2.
                    bool fan = units == 19 || name.IndexOf("fan", StringComparison.OrdinalIgnoreCase) >= 0;
                    // Level follows the BIOS state. Normal is Good; Stalled, or any state
                    // containing Critical or Fail, is Critical; any other state, including an
                    // empty one, is Warning.
                    list.Add(new Sensor { Group = fan ? "Fan" : "Temperature", Name = name,
                        Reading = Wmi.Double(s, "CurrentReading"), Unit = fan ? "RPM" : (units == 2 ? "°C" : ""),
                        State = state, Source = "HP BIOS",
                        Level = state == "Normal" ? Level.Good
                              : state == "Stalled" || state.IndexOf("Critical", StringComparison.OrdinalIgnoreCase) >= 0
                                || state.IndexOf("Fail", StringComparison.OrdinalIgnoreCase) >= 0 ? Level.Critical : Level.Warning });
                }
            }
            foreach (var o in Wmi.Query(@"root\cimv2",
                "SELECT Name, HighPrecisionTemperature, Temperature FROM Win32_PerfFormattedData_Counters_ThermalZoneInformation", null))
            {
                double? hp = Wmi.Double(o, "HighPrecisionTemperature"), lp = Wmi.Double(o, "Temperature");
                // HighPrecisionTemperature is treated as tenths of a kelvin and Temperature as
                // whole kelvins. A null or zero value fails the > 0 test and falls through.
                // Example: 3031 gives 303.1 - 273.15 = 29.95, shown as 30 °C.
                double? c = hp > 0 ? hp.Value / 10.0 - 273.15
                          : (lp > 0 ? lp.Value - 273.15 : (double?)null);
                // Implausible readings are left out rather than shown as facts.
                if (c.HasValue && c.Value >= -20 && c.Value <= 150)
                {
                    string nm = Wmi.Str(o, "Name");
                    // Keeps only the text after the last dot. A name without a dot is kept whole,
                    // because LastIndexOf returns -1.
                    nm = nm.Substring(nm.LastIndexOf('.') + 1);
                    list.Add(new Sensor { Group = "Temperature", Name = "Motherboard (ACPI zone " + nm + ")",
                        Reading = Math.Round(c.Value), Unit = "°C", State = "Normal", Source = "Windows" });
                }
            }
            // GPU readings are appended last, and only when Inventory found a path to the tool.
            if (h.NvidiaSmi.Length > 0) ReadNvidia(h.NvidiaSmi, list);
            return list;
        }

        /// <summary>
        /// Runs the tool once, asking for name, temperature, fan and utilisation as bare
        /// comma-separated values. It adds up to three sensors per output line. Any exception is
        /// logged and ends the read without being rethrown.
        /// </summary>
        static void ReadNvidia(string exe, List<Sensor> list)
        {
            try
            {
                var si = new ProcessStartInfo(exe, "--query-gpu=name,temperature.gpu,fan.speed,utilization.gpu --format=csv,noheader,nounits")
                { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
                using (var p = Process.Start(si))
                {
                    // Reading of the output starts before waiting for exit, so a full output pipe
                    // can't keep the process from finishing while WaitForExit waits.
                    var read = p.StandardOutput.ReadToEndAsync();
                    // A GPU that is asleep can answer slowly; never make the refresh wait for it.
                    if (!p.WaitForExit(5000) || !read.Wait(2000)) { try { p.Kill(); } catch { } return; }
                    string text = read.Result;
                    foreach (var line in text.Split('\n').Where(l => l.Trim().Length > 0))
                    {
                        var f = line.Split(',').Select(x => x.Trim()).ToArray();
                        // Skips lines with fewer than four fields.
                        if (f.Length < 4) continue;
                        Action<string, string, string, string> add = delegate(string group, string name, string value, string unit)
                        {
                            double v;
                            // A field that doesn't parse as an invariant floating-point number
                            // adds no sensor, but the line's other fields are still added.
                            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                                list.Add(new Sensor { Group = group, Name = name, Reading = v, Unit = unit, State = "Normal", Source = "nvidia-smi" });
                        };
                        add("Temperature", f[0] + " temperature", f[1], "°C");
                        add("Fan", f[0] + " fan", f[2], "%");
                        add("Load", f[0] + " load", f[3], "%");
                    }
                }
            }
            catch (Exception ex) { AppLog.Write("nvidia-smi failed: " + ex.Message); }
        }

        // ------------------------------------------------------------------ writing fan settings

        public static string SetHpBiosSetting(string name, string value, string password)
        {
            // HP ships the instrumented BIOS interface in two classes, depending on the model.
            try
            {
                // Uses the first class that returns an instance; the second class is queried only
                // when the first yields none.
                var iface = Wmi.Query(HpNs, "SELECT * FROM HP_BIOSSettingInterface", null).FirstOrDefault()
                         ?? Wmi.Query(HpNs, "SELECT * FROM HPBIOS_BIOSSettingInterface", null).FirstOrDefault();
                // Reports every outcome as a string: null means success, and anything else is a
                // message for the user, including the text of any exception caught below.
                if (iface == null) return "HP's BIOS interface isn't available. It needs administrator rights.";
                var p = iface.GetMethodParameters("SetBIOSSetting");
                p["Name"] = name;
                p["Value"] = value;
                // The password is passed with HP's encoding marker.
                p["Password"] = string.IsNullOrEmpty(password) ? "" : "<utf-16/>" + password;
                var result = iface.InvokeMethod("SetBIOSSetting", p, null);
                int code = Convert.ToInt32(result["Return"], CultureInfo.InvariantCulture);
                switch (code)
                {
                    // Return code 0 is success. Codes 1, 5 and 6 get specific messages, and any
                    // other code is shown with its number.
                    case 0: return null;
                    case 1: return "This setting isn't supported on this computer.";
                    case 5: return "The BIOS rejected the value.";
                    case 6: return "Access denied. If the BIOS has an administrator password, enter it and try again.";
                    default: return "The BIOS reported an error (code " + code + ").";
                }
            }
            catch (Exception ex) { return ex.Message; }
        }
    }

    // Overall processor and graphics load from Windows' own performance counters. These
    // need no elevation, unlike the processor's instantaneous frequency (which is why
    // that one is reported as an estimate instead).
    public sealed class LoadMeter : IDisposable
    {
        /// <summary>
        /// Each counter is null when it couldn't be created, and every use below checks for null.
        /// </summary>
        readonly PerformanceCounter cpu, performance;
        /// <summary>
        /// The rated processor speed in MHz; zero or less turns off the speed estimate.
        /// </summary>
        readonly int baseMhz;
        /// <summary>
        /// Raw GPU engine samples from the previous read, keyed by instance name. The dictionary is
        /// replaced as a whole on each read, so instances that disappear are dropped.
        /// </summary>
        Dictionary<string, CounterSample> gpuLast = new Dictionary<string, CounterSample>();
        public LoadMeter(int baseMhz)
        {
            this.baseMhz = baseMhz;
            // Prefers the Processor Information utility counter and falls back to the Processor
            // time counter when the first can't be created.
            cpu = Counter("Processor Information", "% Processor Utility") ?? Counter("Processor", "% Processor Time");
            performance = Counter("Processor Information", "% Processor Performance");
        }
        static PerformanceCounter Counter(string category, string name)
        {
            // A rate counter's first NextValue has no earlier sample and returns 0, so it is
            // called once here to prime the counter. Any failure returns null instead of throwing.
            try { var c = new PerformanceCounter(category, name, "_Total", true); c.NextValue(); return c; }
            catch (Exception) { return null; }
        }
        public void Read(List<Sensor> list)
        {
            try
            {
                // "% Processor Utility" can exceed 100% when turbo is engaged; a load
                // percentage never legitimately goes past 100.
                if (cpu != null) list.Add(new Sensor { Group = "Load", Name = "CPU load", Reading = Math.Round(Math.Min(100f, cpu.NextValue())), Unit = "%", State = "Normal", Source = "Windows" });
                // Speed is the base speed times the performance percentage: 2400 MHz at 150% reads
                // as 3600 MHz.
                if (performance != null && baseMhz > 0)
                    list.Add(new Sensor { Group = "Load", Name = "CPU speed (estimated)", Reading = Math.Round(baseMhz * performance.NextValue() / 100f), Unit = "MHz", State = "Normal", Source = "Windows" });
            }
            catch (Exception) { }
            // Runs even when the CPU counters throw, because their exceptions are swallowed above.
            ReadGpu(list);
        }
        // Busiest adapter, busiest engine (3D, copy, video decode, ...). Without an
        // adapter prefix a single busy card would be added up together with every
        // integrated one into a meaningless number.
        void ReadGpu(List<Sensor> list)
        {
            try
            {
                if (!PerformanceCounterCategory.Exists("GPU Engine")) return;
                var data = new PerformanceCounterCategory("GPU Engine").ReadCategory()["Utilization Percentage"];
                if (data == null) return;
                // Utilization per adapter and engine type since the previous sample.
                var totals = new Dictionary<string, double>();
                var current = new Dictionary<string, CounterSample>();
                foreach (InstanceData d in data.Values)
                {
                    string inst = d.InstanceName;
                    current[inst] = d.Sample;
                    CounterSample prev;
                    // An instance seen for the first time has no earlier sample, so the very first
                    // call produces no GPU reading at all.
                    if (!gpuLast.TryGetValue(inst, out prev)) continue;
                    int luid = inst.IndexOf("luid_", StringComparison.Ordinal);
                    int phys = inst.IndexOf("_phys", StringComparison.Ordinal);
                    int eng = inst.IndexOf("engtype_", StringComparison.Ordinal);
                    if (luid < 0 || eng < 0) continue;
                    // Builds the key from the adapter part plus the engine type. The adapter part
                    // runs from luid_ up to _phys, or up to engtype_ when _phys doesn't come after
                    // luid_. The engine type is the text after the 8-character engtype_ prefix.
                    // Processes using the same adapter and engine add up under one key.
                    string key = inst.Substring(luid, (phys > luid ? phys : eng) - luid) + "|" + inst.Substring(eng + 8);
                    // TryGetValue leaves v at 0 for a new key, so the first sample starts the sum.
                    double v; totals.TryGetValue(key, out v); totals[key] = v + CounterSample.Calculate(prev, d.Sample);
                }
                gpuLast = current;
                if (totals.Count > 0)
                {
                    // Groups the totals by adapter and takes the highest engine total. If one
                    // adapter's 3D engine sums to 55 and its copy engine to 10, while another
                    // adapter peaks at 20, GPU load is 55. Totals above 100 are capped.
                    double busiest = totals.GroupBy(k => k.Key.Split('|')[0])
                                           .Max(g => g.Max(k => k.Value));
                    list.Add(new Sensor { Group = "Load", Name = "GPU load", Reading = Math.Round(Math.Min(100, busiest)), Unit = "%", State = "Normal", Source = "Windows" });
                }
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Disposes only the two counters; gpuLast holds plain sample values.
        /// </summary>
        public void Dispose() { if (cpu != null) cpu.Dispose(); if (performance != null) performance.Dispose(); }
    }
}
