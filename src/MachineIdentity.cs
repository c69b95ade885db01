/*
 * Describes the local machine and prints command-line output. Hardware and OS details come from
 * WMI through Load, which every cached property calls first, while the signed-in user is queried
 * again on each read.
 */
using System;
using System.Management;

namespace StorageHealthMonitor
{
    // The machine's model, serial number, operating system and domain are read
    // from WMI once, on first use, and remembered for the rest of the run.
    public static class MachineIdentity
    {
        static string model, serial, os, domain;

        public static string Name { get { return Environment.MachineName; } }
        public static string Model { get { Load(); return model; } }
        public static string Serial { get { Load(); return serial; } }
        public static string OperatingSystem { get { Load(); return os; } }
        public static string Domain { get { Load(); return domain; } }

        public static string SignedInUser
        {
            get
            {
                // This value is not cached. It returns the first non-empty UserName, so a result
                // with no user falls through to the fixed text.
                foreach (ManagementObject o in Wmi.Query("root\\cimv2", "SELECT UserName FROM Win32_ComputerSystem", null))
                {
                    string user = Wmi.Str(o, "UserName");
                    if (user.Length > 0) return user;
                }
                return "nobody signed in";
            }
        }

        static void Load()
        {
            // The fields are set to empty before querying, so model is no longer null and the
            // queries run at most once, even when WMI returns no rows.
            if (model != null) return;
            model = serial = os = domain = "";
            foreach (ManagementObject o in Wmi.Query("root\\cimv2", "SELECT Manufacturer, Model, Domain FROM Win32_ComputerSystem", null))
            {
                string maker = Wmi.Str(o, "Manufacturer"), name = Wmi.Str(o, "Model");
                // The maker is prefixed unless the model already starts with it, ignoring case.
                // Acme with X200 gives "Acme X200", while Acme with "ACME X200" stays "ACME X200".
                model = maker.Length == 0 || name.StartsWith(maker, StringComparison.OrdinalIgnoreCase) ? name : maker + " " + name;
                domain = Wmi.Str(o, "Domain");
            }
            foreach (ManagementObject o in Wmi.Query("root\\cimv2", "SELECT SerialNumber FROM Win32_BIOS", null)) serial = Wmi.Str(o, "SerialNumber");
            foreach (ManagementObject o in Wmi.Query("root\\cimv2", "SELECT Caption, Version FROM Win32_OperatingSystem", null))
                os = Wmi.Str(o, "Caption") + " (" + Wmi.Str(o, "Version") + ")";
        }

        public static string Describe()
        {
            // Model and serial are added only when Model is non-empty. PC1 with Acme X200 and
            // serial 42 gives "PC1 (Acme X200, serial 42)".
            return Name + (Model.Length > 0 ? " (" + Model + (Serial.Length > 0 ? ", serial " + Serial : "") + ")" : "");
        }
    }

    public static class Cli
    {
        static bool attached;

        // A GUI subsystem program owns no console, so the first line printed
        // attaches to the parent's console (cmd.exe/powershell.exe) when it has one.
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern bool AttachConsole(int processId);

        public static void Print(string text)
        {
            if (!attached)
            {
                // The flag is set before the call, so attaching is tried only once. A process id
                // of -1 asks for the parent process's console.
                attached = true;
                AttachConsole(-1);
            }
            try { Console.WriteLine(text); }
            catch (Exception) { }
            AppLog.Write("Command line: " + text);
        }
    }
}
