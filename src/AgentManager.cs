using System.IO;
using System.Security;

namespace StorageHealthMonitor
{
    // Puts the background agent into Task Scheduler and takes it out again. Each action returns
    // null when it worked, or the problem as text.
    public static class AgentManager
    {
        const string TaskName = "Storage Health Monitor Agent";

        public static bool IsInstalled() { return Schtasks.Exists(TaskName); }

        // Registers the installed copy with /agent, as SYSTEM at startup, and starts it now.
        // Running it again replaces the task, which is how the agent is updated.
        public static string Install()
        {
            // The task runs the copy in Program Files, where only administrators can change files,
            // never the copy this is run from.
            if (!File.Exists(MachinePaths.InstalledExe)) return "Storage Health Monitor isn't installed in " + MachinePaths.InstallFolder + ". Install it there first.";
            int code = Schtasks.Create(TaskName, TaskXml());
            if (code != 0) return "Task Scheduler didn't accept the agent (schtasks exit code " + code + ").";
            code = Schtasks.Run("/Run /TN " + Schtasks.Quoted(TaskName));
            if (code != 0) return "The agent is installed, but didn't start (schtasks exit code " + code + "). It starts with Windows.";
            return null;
        }

        // Stops the running agent first: deleting the task alone would leave it checking until the
        // next restart.
        public static string Uninstall()
        {
            if (!IsInstalled()) return "The background agent isn't installed.";
            Schtasks.Run("/End /TN " + Schtasks.Quoted(TaskName));
            int code = Schtasks.Run("/Delete /TN " + Schtasks.Quoted(TaskName) + " /F");
            if (code != 0) return "Task Scheduler didn't remove the agent (schtasks exit code " + code + ").";
            return null;
        }

        // At startup, as SYSTEM (S-1-5-18), with no time limit and on battery too; one copy at a
        // time, restarted if it stops with an error.
        static string TaskXml()
        {
            return "<?xml version=\"1.0\" encoding=\"UTF-16\"?>\r\n"
                + "<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">\r\n"
                + "  <RegistrationInfo><Description>Checks the drives and sends the storage alerts, even when nobody is signed in.</Description></RegistrationInfo>\r\n"
                + "  <Triggers><BootTrigger><Enabled>true</Enabled></BootTrigger></Triggers>\r\n"
                + "  <Principals><Principal id=\"Agent\"><UserId>S-1-5-18</UserId><RunLevel>HighestAvailable</RunLevel></Principal></Principals>\r\n"
                + "  <Settings><MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy><DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>"
                + "<StopIfGoingOnBatteries>false</StopIfGoingOnBatteries><ExecutionTimeLimit>PT0S</ExecutionTimeLimit>"
                + "<RestartOnFailure><Interval>PT5M</Interval><Count>3</Count></RestartOnFailure></Settings>\r\n"
                + "  <Actions Context=\"Agent\"><Exec><Command>" + SecurityElement.Escape(MachinePaths.InstalledExe) + "</Command><Arguments>/agent</Arguments>"
                + "<WorkingDirectory>" + SecurityElement.Escape(MachinePaths.InstallFolder) + "</WorkingDirectory></Exec></Actions>\r\n"
                + "</Task>\r\n";
        }
    }
}
