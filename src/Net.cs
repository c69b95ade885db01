/*
 * Holds machine-wide setup helpers: the TLS versions used for web requests, the on-disk data
 * layout, the permissions on that data, and calls to schtasks.exe. MachinePaths derives every data
 * path from Root, which an environment variable can redirect. Secure.ProtectRoot locks the data
 * root once per process, and only in an elevated process. AdminsOnly, AdminsWriteUsersRead and
 * Schtasks.Create call it before touching anything below the root. Schtasks.Create then writes the
 * task XML into the admin-only Secure folder, passes it to schtasks through Run, and deletes it
 * afterwards.
 */
using System;
using System.Management;
using System.Net;

namespace StorageHealthMonitor
{
    public static class Net
    {
        // TLS 1.3 is only offered from Windows build 20348 on.
        public static void UseModernTls()
        {
            // TLS 1.2 is always enabled. For example, build 19045 gets TLS 1.2 only, while build
            // 22631 gets TLS 1.2 and 1.3.
            SecurityProtocolType protocol = SecurityProtocolType.Tls12;
            if (WindowsBuild >= 20348) protocol |= SecurityProtocolType.Tls13;
            // This setting is process-wide and replaces the earlier value. It therefore affects
            // every later web request in the process.
            ServicePointManager.SecurityProtocol = protocol;
        }

        static int WindowsBuild
        {
            get
            {
                try
                {
                    // A missing key or value, or a non-numeric build, throws and yields 0. That
                    // leaves only TLS 1.2 enabled.
                    using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                        return int.Parse(Convert.ToString(key.GetValue("CurrentBuildNumber"), System.Globalization.CultureInfo.InvariantCulture),
                                         System.Globalization.CultureInfo.InvariantCulture);
                }
                catch (Exception) { return 0; }
            }
        }
    }

    // Everything this installation keeps on the machine.
    public static class MachinePaths
    {
        public static string Root
        {
            get
            {
                // An unset or empty variable falls back to the common application data folder. The
                // variable is read on every access, so all derived paths follow it.
                string overridePath = Environment.GetEnvironmentVariable("SHM_DATA_ROOT");
                return string.IsNullOrEmpty(overridePath)
                    ? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "StorageHealthMonitor")
                    : overridePath;
            }
        }

        public static string LicenseFile { get { return System.IO.Path.Combine(Root, "license.dat"); } }
        public static string PolicyFile { get { return System.IO.Path.Combine(Root, "policy.xml"); } }
        public static string SecureFolder { get { return System.IO.Path.Combine(Root, "Secure"); } }
        public static string BusinessFile { get { return System.IO.Path.Combine(SecureFolder, "business.xml"); } }
        public static string AgentFolder { get { return System.IO.Path.Combine(Root, "Agent"); } }
        public static string HistoryFolder { get { return System.IO.Path.Combine(Root, "History"); } }

        public static string InstallFolder { get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Storage Health Monitor"); } }
        public static string InstalledExe { get { return System.IO.Path.Combine(InstallFolder, "StorageHealthMonitor.exe"); } }
        public static bool RunningFromInstallFolder
        {
            get { return string.Equals(System.IO.Path.GetFullPath(System.Windows.Forms.Application.ExecutablePath), System.IO.Path.GetFullPath(InstalledExe), StringComparison.OrdinalIgnoreCase); }
        }
    }

    public static class Secure
    {
        /// <summary>
        /// This flag makes ProtectRoot do its work once per process.
        /// </summary>
        static bool rootProtected;

        /// <summary>
        /// ProtectRoot runs first, so the root's links and ACL are settled before the path's own
        /// permissions are replaced.
        /// </summary>
        public static void AdminsOnly(string path) { ProtectRoot(); Apply(path, false); }
        public static void AdminsWriteUsersRead(string path) { ProtectRoot(); Apply(path, true); }

        // The root is rebuilt the same way every time: a link there is removed
        // first, then the root gets an inherited ACL, so what is created inside
        // it needs no permissions of its own.
        static readonly System.Security.Principal.SecurityIdentifier SystemSid = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null);
        static readonly System.Security.Principal.SecurityIdentifier Admins = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null);
        static readonly System.Security.Principal.SecurityIdentifier Users = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null);

        public static void ProtectRoot()
        {
            // Without elevation the call returns without setting the flag, so a later elevated
            // call still does the work. The flag is set before the work itself, so a failure is
            // logged once and not retried.
            if (rootProtected || !Collector.IsElevated()) return;
            rootProtected = true;
            try
            {
                string root = MachinePaths.Root;
                // A link at the root is removed before the folder is created, so the ACL below is
                // applied to a real folder at this path.
                RemoveLink(root);
                System.IO.Directory.CreateDirectory(root);
                System.Security.AccessControl.InheritanceFlags flags =
                    System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit;
                System.Security.AccessControl.DirectorySecurity d = new System.Security.AccessControl.DirectorySecurity();
                d.SetOwner(Admins);
                // This protects the ACL from inheritance and discards inherited rules. Only the
                // three rules below apply, and they flow to new children through the container and
                // object inherit flags.
                d.SetAccessRuleProtection(true, false);
                d.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(SystemSid, System.Security.AccessControl.FileSystemRights.FullControl, flags, System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
                d.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(Admins, System.Security.AccessControl.FileSystemRights.FullControl, flags, System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
                d.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(Users, System.Security.AccessControl.FileSystemRights.ReadAndExecute, flags, System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
                System.IO.Directory.SetAccessControl(root, d);
                // Links are removed from the fixed subfolders before CreateShared runs.
                // CreateShared leaves any existing folder as it is, so a link left in place would
                // otherwise be kept.
                foreach (string folder in new[] { MachinePaths.SecureFolder, MachinePaths.AgentFolder, MachinePaths.HistoryFolder, TestStore.Folder }) RemoveLink(folder);
                CreateShared(MachinePaths.HistoryFolder);
                CreateShared(TestStore.Folder);
            }
            catch (Exception ex) { AppLog.Write("Could not protect " + MachinePaths.Root + ": " + ex.Message); }
        }

        static void RemoveLink(string path)
        {
            if (!System.IO.Directory.Exists(path)) return;
            // A plain folder is left alone. Only a reparse point, such as a junction or symbolic
            // link, is deleted.
            if ((System.IO.File.GetAttributes(path) & System.IO.FileAttributes.ReparsePoint) == 0) return;
            // The delete is non-recursive, so only the link entry is removed and the target's
            // contents are not touched.
            System.IO.Directory.Delete(path, false);
            AppLog.Write("Removed a link at " + path + ": the app's folders are never links.");
        }

        // Creates the folder with SYSTEM and Administrators in full control and
        // Users allowed to create and read files; an existing folder is left as
        // it is.
        public static void CreateShared(string path)
        {
            // Because an existing folder is returned from at once, its permissions are never
            // corrected here.
            if (System.IO.Directory.Exists(path)) return;
            System.Security.AccessControl.InheritanceFlags flags =
                System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit;
            System.Security.AccessControl.DirectorySecurity d = new System.Security.AccessControl.DirectorySecurity();
            d.SetAccessRuleProtection(true, false);
            d.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(SystemSid, System.Security.AccessControl.FileSystemRights.FullControl, flags, System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
            d.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(Admins, System.Security.AccessControl.FileSystemRights.FullControl, flags, System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
            // Users may create and read back files, but not delete them or change
            // their permissions.
            d.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(Users, System.Security.AccessControl.FileSystemRights.ReadData | System.Security.AccessControl.FileSystemRights.WriteData | System.Security.AccessControl.FileSystemRights.AppendData | System.Security.AccessControl.FileSystemRights.ReadExtendedAttributes | System.Security.AccessControl.FileSystemRights.WriteExtendedAttributes | System.Security.AccessControl.FileSystemRights.ExecuteFile | System.Security.AccessControl.FileSystemRights.ReadAttributes | System.Security.AccessControl.FileSystemRights.WriteAttributes | System.Security.AccessControl.FileSystemRights.ReadPermissions, flags, System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
            // The ACL is passed to the create call, so the folder is created with these rules
            // already in place.
            System.IO.Directory.CreateDirectory(path, d);
        }

        /// <summary>
        /// For a directory, the rules carry inheritance flags so that new contents pick them up.
        /// For a file, the rules apply to the file alone. A path that exists as neither is skipped
        /// without logging.
        /// </summary>
        static void Apply(string path, bool usersRead)
        {
            try
            {
                if (System.IO.Directory.Exists(path))
                {
                    System.Security.AccessControl.InheritanceFlags flags =
                        System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit;
                    System.Security.AccessControl.DirectorySecurity d = new System.Security.AccessControl.DirectorySecurity();
                    d.SetAccessRuleProtection(true, false);
                    d.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(SystemSid, System.Security.AccessControl.FileSystemRights.FullControl, flags, System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
                    d.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(Admins, System.Security.AccessControl.FileSystemRights.FullControl, flags, System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
                    if (usersRead) d.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(Users, System.Security.AccessControl.FileSystemRights.ReadAndExecute, flags, System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
                    System.IO.Directory.SetAccessControl(path, d);
                }
                else if (System.IO.File.Exists(path))
                {
                    System.Security.AccessControl.FileSecurity f = new System.Security.AccessControl.FileSecurity();
                    f.SetAccessRuleProtection(true, false);
                    f.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(SystemSid, System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
                    f.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(Admins, System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
                    if (usersRead) f.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(Users, System.Security.AccessControl.FileSystemRights.ReadAndExecute, System.Security.AccessControl.AccessControlType.Allow));
                    System.IO.File.SetAccessControl(path, f);
                }
            }
            catch (Exception ex) { AppLog.Write("Could not set permissions on " + path + ": " + ex.Message); }
        }
    }

    public static class Schtasks
    {
        /// <summary>
        /// The full path under the system directory is used, so the schtasks.exe that runs does not
        /// depend on the search path.
        /// </summary>
        static string Exe { get { return System.IO.Path.Combine(Environment.SystemDirectory, "schtasks.exe"); } }

        /// <summary>
        /// Returns the schtasks exit code, or -1 if starting the process fails or it does not
        /// finish within 15 seconds. Output is read but not returned.
        /// </summary>
        public static int Run(string arguments)
        {
            try
            {
                System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo(Exe, arguments) { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                using (System.Diagnostics.Process p = System.Diagnostics.Process.Start(psi))
                {
                    System.Threading.Tasks.Task<string> err = p.StandardError.ReadToEndAsync();
                    p.StandardOutput.ReadToEndAsync();
                    // Both pipes are read asynchronously, so neither can fill and stall schtasks,
                    // and the waits below bound a schtasks that stalls; one still running is ended.
                    err.Wait(15000);
                    if (!p.WaitForExit(15000)) { p.Kill(); return -1; }
                    return p.ExitCode;
                }
            }
            catch (Exception) { return -1; }
        }

        /// <summary>
        /// Embedded quotes are removed, and trailing backslashes are trimmed because a backslash
        /// before the closing quote would escape it under Windows argument parsing. Null becomes
        /// "".
        /// </summary>
        public static string Quoted(string value)
        {
            return "\"" + (value ?? "").Replace("\"", "").TrimEnd('\\') + "\"";
        }

        /// <summary>
        /// An exit code of 0 from /Query means the task was found. Any other code, including -1,
        /// counts as absent.
        /// </summary>
        public static bool Exists(string name) { return Run("/Query /TN " + Quoted(name)) == 0; }

        // Hands the job to Task Scheduler as an XML definition. The file is
        // written into the Secure folder, which only administrators can read,
        // and deleted again once schtasks has read it.
        public static int Create(string name, string xml)
        {
            // The root is protected before the Secure folder is created, so that folder is never
            // created inside a link.
            Secure.ProtectRoot();
            System.IO.Directory.CreateDirectory(MachinePaths.SecureFolder);
            Secure.AdminsOnly(MachinePaths.SecureFolder);
            // The GUID in "N" format gives a fresh name for each call, so concurrent creates do
            // not collide on one file.
            string file = System.IO.Path.Combine(MachinePaths.SecureFolder, "task-" + Guid.NewGuid().ToString("N") + ".xml");
            try
            {
                // Encoding.Unicode writes UTF-16 with a byte-order mark.
                System.IO.File.WriteAllText(file, xml, System.Text.Encoding.Unicode);
                // /F replaces a task of the same name, and the exit code is returned as it is.
                return Run("/Create /TN " + Quoted(name) + " /XML \"" + file + "\" /F");
            }
            finally { try { System.IO.File.Delete(file); } catch (Exception) { } }
        }
    }
}
