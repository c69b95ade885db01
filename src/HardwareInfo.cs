using System;
using System.Collections.Generic;
using System.Management;
using System.Windows.Forms;
using Microsoft.Win32;

namespace StorageHealthMonitor
{
    /// <summary>What the control panel needs to know about the machine.</summary>
    public class HardwareInfo
    {
        public string Maker = "", Machine = "", Board = "", Bios = "";
        public string Cpu = "";
        public int CpuMhz;
        public string Memory = "";
        public List<string> Gpus = new List<string>();
        public DateTime? BootTime;
        /// <summary>
        /// Flags for what was found on this machine, and whether the program runs as Administrator.
        /// </summary>
        public bool HpBios, Nvidia, Amd, IntelGpu, Laptop, Elevated;
        public string NvidiaSmi = "";         // full path to nvidia-smi.exe, when it was found
        public List<FanSetting> FanSettings = new List<FanSetting>();
        /// <summary>
        /// May list readings even when FanSettings is empty.
        /// </summary>
        public List<string> FanNotes = new List<string>();  // readings that exist on this machine, whether or not this program can change them yet
    }
}
