using System;
using System.Security;
using System.Windows.Forms;
using Microsoft.Win32;

namespace StorageHealthMonitor
{
    /// <summary>
    /// Starts the app in the tray when the user signs in: with limited access through the Run key,
    /// with full access through a scheduled task that runs it elevated. Only one of the two is set
    /// at a time.
    /// </summary>
    public static class StartupManager
    {
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string ValueName = "Storage Health Monitor";
        // One task per user, since the task starts the app in that user's session.
        static string TaskName { get { return "Storage Health Monitor (" + Environment.UserName + ")"; } }
        static string Command { get { return "\"" + Application.ExecutablePath + "\" /tray"; } }

        public static bool IsEnabled() { return RunKeySet() || TaskEnabled(); }

        /// <summary>True when the app starts through the scheduled task, with full access.</summary>
        public static bool TaskEnabled() { return Schtasks.Exists(TaskName); }

        static bool RunKeySet()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey))
                return key != null && key.GetValue(ValueName) != null;
        }

        /// <summary>
        /// Sets up the start with Windows; fullAccess needs this process to be elevated. Returns
        /// null when it worked, or the problem as text.
        /// </summary>
        public static string Enable(bool fullAccess)
        {
            try
            {
                if (fullAccess)
                {
                    int code = Schtasks.Create(TaskName, TaskXml());
                    if (code != 0) return "Task Scheduler didn't accept the task (schtasks exit code " + code + ").";
                    SetRunKey(false);
                }
                else SetRunKey(true);
                return null;
            }
            catch (Exception ex) { return ex.Message; }
        }

        /// <summary>Removes both ways of starting; deleting the task needs full access.</summary>
        public static void Disable()
        {
            try { SetRunKey(false); }
            catch (Exception ex) { AppLog.Write("Could not remove the Run key entry: " + ex.Message); }
            if (TaskEnabled()) Schtasks.Run("/Delete /TN " + Schtasks.Quoted(TaskName) + " /F");
        }

        static void SetRunKey(bool on)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (on) key.SetValue(ValueName, Command);
                else key.DeleteValue(ValueName, false);
            }
        }

        // At this user's sign-in, in the user's session, elevated; no time limit, on battery too.
        static string TaskXml()
        {
            string user = SecurityElement.Escape(Environment.UserDomainName + "\\" + Environment.UserName);
            return "<?xml version=\"1.0\" encoding=\"UTF-16\"?>\r\n"
                + "<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">\r\n"
                + "  <RegistrationInfo><Description>Starts Storage Health Monitor with full access when you sign in.</Description></RegistrationInfo>\r\n"
                + "  <Triggers><LogonTrigger><Enabled>true</Enabled><UserId>" + user + "</UserId></LogonTrigger></Triggers>\r\n"
                + "  <Principals><Principal id=\"User\"><UserId>" + user + "</UserId><LogonType>InteractiveToken</LogonType><RunLevel>HighestAvailable</RunLevel></Principal></Principals>\r\n"
                + "  <Settings><MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy><DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>"
                + "<StopIfGoingOnBatteries>false</StopIfGoingOnBatteries><ExecutionTimeLimit>PT0S</ExecutionTimeLimit></Settings>\r\n"
                + "  <Actions Context=\"User\"><Exec><Command>" + SecurityElement.Escape(Application.ExecutablePath) + "</Command><Arguments>/tray</Arguments></Exec></Actions>\r\n"
                + "</Task>\r\n";
        }
    }
}
