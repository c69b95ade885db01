/*
 * Starts the program in one of three ways, chosen from the command line: as the background agent,
 * as a one-shot command that prints its result and returns an exit code, or as the single-instance
 * tray application. The tray path holds a named mutex for its lifetime and requires a license,
 * running first-run setup and restarting itself when needed. It may also register the program to
 * start with Windows before running TrayApp. Commands are gated in tiers by license, edition and
 * elevation.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace StorageHealthMonitor
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            Net.UseModernTls();
            // Only logs the fatal exception; it does not keep the process alive.
            AppDomain.CurrentDomain.UnhandledException += (s, e) => AppLog.Write("Fatal error: " + e.ExceptionObject);

            bool startInTray = false, restarted = false, agent = false, once = false, show = false;
            bool startupFlag = false, fullAccess = false;
            string command = null, value = null;

            for (int i = 0; i < args.Length; i++)
            {
                // Options are case-insensitive and may start with -, -- or /. For example, --Tray
                // becomes /tray. Unknown options are ignored.
                string arg = args[i].ToLowerInvariant();
                if (arg.StartsWith("-")) arg = "/" + arg.TrimStart('-');
                switch (arg)
                {
                    case "/tray": startInTray = true; break;
                    case "/restarted": restarted = true; break;
                    case "/agent": agent = true; break;
                    case "/once": once = true; break;
                    case "/show": show = true; break;
                    case "/startup": startupFlag = true; break;
                    case "/full-access": fullAccess = true; break;
                    case "/report": case "/activate": case "/import-license": case "/import-config":
                    case "/export-config": case "/signin": case "/alert-email": case "/confirm-alert-email":
                        // These commands take the next argument as their value, or an empty string
                        // when nothing follows. A later command replaces an earlier one.
                        command = arg;
                        value = i + 1 < args.Length ? args[++i] : "";
                        break;
                    case "/deactivate": case "/license": case "/machine-id": case "/install-agent":
                    case "/uninstall-agent": case "/test-alerts": case "/test-email":
                        command = arg;
                        break;
                }
            }

            // The agent flag wins over any command, and /once is passed through to it.
            if (agent) return Agent.Run(once);
            if (command != null) return RunCommand(command, value);

            using (Mutex mutex = new Mutex(false, @"Local\StorageHealthMonitor.Instance"))
            {
                bool owned;
                // A restarted instance waits up to 20 seconds for the previous process to release
                // the mutex; a normal start doesn't wait at all.
                try { owned = mutex.WaitOne(restarted ? 20000 : 0); }
                catch (AbandonedMutexException) { owned = true; }
                if (!owned)
                {
                    // A second instance broadcasts ShowMessage so the running instance can show
                    // itself, then exits with 0.
                    Native.PostMessage(Native.Broadcast, MainForm.ShowMessage, IntPtr.Zero, IntPtr.Zero);
                    return 0;
                }
                try
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Application.ThreadException += (s, e) => AppLog.Write("Unexpected error: " + e.Exception);

                    // A stored license that loads as anything other than Valid or Missing is
                    // refreshed online; with no license, nothing is refreshed.
                    if (Licensing.Load() != LicenseStatus.Valid && Licensing.Status != LicenseStatus.Missing) Licensing.Refresh(true);
                    if (!Licensing.Licensed)
                    {
                        using (var setup = new SetupForm(SetupMode.FirstRun) { ShowInTaskbar = true })
                        {
                            setup.ShowDialog();
                            // Leaving setup still unlicensed exits with 4.
                            if (!Licensing.Licensed) return 4;
                            // The new process starts while this one still holds the mutex. Its
                            // /restarted flag makes it wait until the finally below releases the
                            // mutex.
                            RestartAfterSetup(setup.StartWithWindows, setup.FullAccess);
                            return 0;
                        }
                    }

                    bool full = Collector.IsElevated();
                    // Start with Windows is set up when /startup asks for it. It is also set up
                    // when an elevated /full-access start finds startup enabled but the scheduled
                    // task not; per the log text, full access uses Task Scheduler and limited
                    // access the Run key.
                    if (startupFlag || (fullAccess && full && StartupManager.IsEnabled() && !StartupManager.TaskEnabled()))
                    {
                        string problem = StartupManager.Enable(full);
                        if (problem != null) AppLog.Write("Start with Windows could not be set up: " + problem);
                        else ActivityLog.Write(Level.Info, "Settings", "", "Starts with Windows", full ? "With full access (Task Scheduler)." : "With limited access (Run key).");
                    }

                    // /show overrides /tray, so a restart after setup always opens the window.
                    Application.Run(new TrayApp(startInTray && !show));
                }
                finally
                {
                    // Released only after the tray application's message loop ends.
                    mutex.ReleaseMutex();
                }
            }
            return 0;
        }

        /// <summary>
        /// Loads the license first, then handles commands in tiers. The first switch needs no
        /// active license, the later ones need one, and the last also needs the Business edition
        /// and elevation. Unmatched commands return 0, and any exception prints Failed and returns
        /// 3.
        /// </summary>
        static int RunCommand(string command, string value)
        {
            try
            {
                Licensing.Load();
                switch (command)
                {
                    case "/activate":
                        {
                            string problem = Licensing.Activate(value);
                            // Strips any DENIED: prefix from the problem text before printing it.
                            Cli.Print(problem == null ? "Activated. " + Licensing.StatusText : "Not activated: " + problem.Replace("DENIED:", ""));
                            return problem == null ? 0 : 1;
                        }
                    case "/deactivate":
                        {
                            string problem = Licensing.Deactivate();
                            // Exits with 0 even when a problem message is printed.
                            Cli.Print(problem ?? "The license was removed from this computer.");
                            return 0;
                        }
                    case "/import-license":
                        {
                            string problem = Licensing.ImportFile(value);
                            Cli.Print(problem ?? "Activated. " + Licensing.StatusText);
                            return problem == null ? 0 : 1;
                        }
                    case "/license":
                        {
                            var info = Licensing.Current;
                            // Account and alert details are added only when license info exists
                            // and the computer is licensed; the exit code is 4 when it isn't
                            // licensed.
                            Cli.Print(Licensing.EditionName + ": " + Licensing.StatusText + " Computer ID " + Licensing.MachineId() + "."
                                + (info != null && Licensing.Licensed ? " Account: " + (info.Account.Length > 0 ? info.Account : "none") + ". Email alerts: " + (info.EmailAlerts ? info.AlertTo : "off") + "." : ""));
                            return Licensing.Licensed ? 0 : 4;
                        }
                    case "/machine-id":
                        Cli.Print(Licensing.MachineId());
                        return 0;
                    case "/signin":
                        {
                            // AccountPassword throws when the variable is unset, and the outer
                            // catch reports that with exit code 3.
                            string problem = Licensing.SignIn(value, AccountPassword(), "");
                            Cli.Print(problem == null ? "Signed in and activated. " + Licensing.StatusText : "Not activated: " + problem);
                            return problem == null ? 0 : 1;
                        }
                }

                // An active license is refreshed before licensed commands run. A refresh that
                // leaves it unlicensed leads to exit code 4 just below.
                if (Licensing.Licensed) Licensing.Refresh(false);
                if (!Licensing.Licensed)
                {
                    Cli.Print("This computer isn't activated: " + Licensing.StatusText);
                    return 4;
                }
                // A report needs only an active license; the JSON format is checked inside
                // WriteReport.
                if (command == "/report") return WriteReport(value);
                switch (command)
                {
                    case "/alert-email":
                        {
                            // The value off, in any letter case, clears the alert address.
                            string email = value.Equals("off", StringComparison.OrdinalIgnoreCase) ? "" : value;
                            bool pending;
                            string problem = Licensing.SetAlertEmail(Licensing.Current.Account, AccountPassword(), email, out pending);
                            // When pending is set, the address takes effect only after
                            // /confirm-alert-email is run with the emailed code.
                            Cli.Print(problem ?? (pending ? "A code was emailed to " + email + ". Run: StorageHealthMonitor.exe /confirm-alert-email <code>"
                                : email.Length > 0 ? "Alerts for this computer are emailed to " + email + "." : "Email alerts are off for this computer."));
                            return problem == null ? 0 : 1;
                        }
                    case "/confirm-alert-email":
                        {
                            string problem = Licensing.ConfirmAlertEmail(Licensing.Current.Account, AccountPassword(), value);
                            Cli.Print(problem ?? "Confirmed: alerts for this computer are emailed to " + Licensing.Current.AlertTo + ".");
                            return problem == null ? 0 : 1;
                        }
                    case "/test-email":
                        {
                            string problem = Licensing.SendAlertEmail("[Keepwell] Test email from " + MachineIdentity.Name,
                                Notifier.TestEmailMarkup());
                            Cli.Print(problem == null ? "Test email sent to " + Licensing.Current.AlertTo + "." : "Not sent: " + problem);
                            return problem == null ? 0 : 1;
                        }
                }
                // Only the agent and config commands get this far: a non-Business license exits
                // with 5, and a non-elevated run with 6.
                if (!Licensing.IsBusiness)
                {
                    Cli.Print("This is a Business edition feature.");
                    return 5;
                }
                if (!Collector.IsElevated())
                {
                    Cli.Print("Run this as administrator.");
                    return 6;
                }
                switch (command)
                {
                    case "/install-agent":
                        {
                            string problem = AgentManager.Install();
                            Cli.Print(problem ?? "Background agent installed: it runs " + MachinePaths.InstalledExe + " as SYSTEM at startup, and is running now.");
                            return problem == null ? 0 : 1;
                        }
                    case "/uninstall-agent":
                        {
                            string problem = AgentManager.Uninstall();
                            Cli.Print(problem ?? "Background agent removed.");
                            return problem == null ? 0 : 1;
                        }
                    case "/import-config":
                        {
                            // Both config commands read the passphrase from SHM_CONFIG_PASSPHRASE;
                            // when the variable is unset, null is passed.
                            var bundle = ConfigTransfer.Import(value, Environment.GetEnvironmentVariable("SHM_CONFIG_PASSPHRASE"));
                            ApplyPackage(bundle);
                            Cli.Print("Settings imported: alerts, IT policy and monitoring thresholds.");
                            return 0;
                        }
                    case "/export-config":
                        // Exports the current business alert config, the current policy and the
                        // thresholds saved in the agent folder.
                        ConfigTransfer.Export(value, Environment.GetEnvironmentVariable("SHM_CONFIG_PASSPHRASE"),
                            BusinessConfig.Load(), Policy.Current, AppSettings.LoadFrom(MachinePaths.AgentFolder));
                        Cli.Print("Settings exported to " + Path.GetFullPath(value) + ".");
                        return 0;
                    case "/test-alerts":
                        foreach (string line in Notifier.Test(BusinessConfig.Load())) Cli.Print(line);
                        return 0;
                }
                return 0;
            }
            catch (Exception ex)
            {
                Cli.Print("Failed: " + ex.Message);
                AppLog.Write(command + " failed: " + ex);
                return 3;
            }
        }

        /// <summary>
        /// Starts a new copy with /restarted /show, adding /startup when it was chosen. When full
        /// access was chosen and this process isn't elevated, it asks for elevation with the runas
        /// verb. If the user declines, which surfaces as Win32Exception, it falls back to a normal
        /// start.
        /// </summary>
        static void RestartAfterSetup(bool startWithWindows, bool fullAccess)
        {
            string args = "/restarted /show" + (startWithWindows ? " /startup" : "");
            if (fullAccess && !Collector.IsElevated())
            {
                try
                {
                    Process.Start(new ProcessStartInfo(Application.ExecutablePath, args + " /full-access") { UseShellExecute = true, Verb = "runas" });
                    return;
                }
                catch (System.ComponentModel.Win32Exception) { AppLog.Write("Full access was declined at the end of the setup; starting with limited access."); }
            }
            Process.Start(new ProcessStartInfo(Application.ExecutablePath, args) { UseShellExecute = true });
        }

        /// <summary>
        /// Reads the account password from SHM_ACCOUNT_PASSWORD. A null or empty value throws
        /// InvalidOperationException, which RunCommand turns into exit code 3.
        /// </summary>
        static string AccountPassword()
        {
            string password = Environment.GetEnvironmentVariable("SHM_ACCOUNT_PASSWORD");
            if (string.IsNullOrEmpty(password)) throw new InvalidOperationException("Set the account password in the SHM_ACCOUNT_PASSWORD environment variable first.");
            return password;
        }

        public static void ApplyPackage(ConfigTransfer.Package package)
        {
            package.Alerts.Save();
            package.Policy.Save();
            // The agent folder is created and passed to Secure.AdminsOnly before thresholds are
            // written into it. Thresholds are optional in a package.
            Directory.CreateDirectory(MachinePaths.AgentFolder);
            Secure.AdminsOnly(MachinePaths.AgentFolder);
            if (package.Thresholds != null) package.Thresholds.SaveTo(MachinePaths.AgentFolder);
            ActivityLog.Write(Level.Info, "Settings", "", "Business settings imported", "Alerts, IT policy and monitoring thresholds.");
        }

        static int WriteReport(string path)
        {
            try
            {
                var settings = AppSettings.Load();
                var snapshot = Collector.Collect(CollectorOptions.From(settings));
                // A path ending in .json, in any letter case, selects JSON output, which needs the
                // JsonReport feature.
                bool json = path.EndsWith(".json", StringComparison.OrdinalIgnoreCase);
                if (json && !Licensing.Allows(Feature.JsonReport))
                {
                    Cli.Print("JSON reports are part of the Business edition.");
                    return 5;
                }
                File.WriteAllText(Path.GetFullPath(path),
                    json ? ReportWriter.BuildJson(snapshot) : ReportWriter.Build(snapshot, settings.Fahrenheit),
                    new UTF8Encoding(!json));
                // The exit code reflects the snapshot: 2 for Critical, 1 for Warning and 0
                // otherwise. Any exception is logged and returns 3.
                return snapshot.Overall == Level.Critical ? 2 : snapshot.Overall == Level.Warning ? 1 : 0;
            }
            catch (Exception ex)
            {
                AppLog.Write("Report failed: " + ex);
                return 3;
            }
        }
    }
}
