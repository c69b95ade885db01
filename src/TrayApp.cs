/*
 * Runs the tray side of the drive monitor. The constructor loads settings and state, wires the
 * main form's events and the tray menu, starts a 15-second UI timer and schedules a first check
 * 700 ms later. Each Tick compares the clock with three deadlines (license, update, drive check)
 * and starts whichever is due. A drive check collects a snapshot on a worker thread, passes it
 * through the alert engine against persisted state, then refreshes the form, tray icon and
 * tooltip, and sends balloons, sounds and email. The busy, checkingUpdates, installingUpdate and
 * exiting flags keep the async void handlers from overlapping or touching the UI once Exit has
 * begun.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Media;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace StorageHealthMonitor
{
    public class TrayApp : ApplicationContext
    {
        /// <summary>
        /// Shared with the form, protection service and settings dialog; TogglePause and
        /// OpenSettings change it and save it.
        /// </summary>
        private readonly AppSettings settings;
        /// <summary>
        /// Persisted state (alert history, last version, reminder dates). Every mutation here is
        /// followed by Save.
        /// </summary>
        private readonly MonitorState state;
        private readonly AlertEngine engine = new AlertEngine();
        private readonly NotifyIcon tray;
        private readonly MainForm form;
        private readonly ProtectionService protection;
        private readonly System.Windows.Forms.Timer timer;
        private readonly ToolStripMenuItem pauseItem;
        private readonly ToolStripMenuItem checkItem;
        /// <summary>
        /// Most recent successful snapshot, or null until the first check succeeds. Failed checks
        /// leave it unchanged.
        /// </summary>
        private SystemSnapshot last;
        /// <summary>
        /// True while a collection runs. It blocks RunCheck re-entry and keeps "Check now"
        /// disabled.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Set by Exit. Every continuation after an await tests it, so nothing touches the form
        /// after teardown.
        /// </summary>
        private bool exiting;
        /// <summary>
        /// Volatile because SystemEvents may raise PowerModeChanged off the UI thread. The next
        /// Tick consumes it.
        /// </summary>
        private volatile bool resumed;
        private DateTime nextCheck = DateTime.Now;
        /// <summary>
        /// Read by the balloon click handler to decide whether the form opens in alert mode.
        /// </summary>
        private bool lastBalloonWasAlert;
        /// <summary>
        /// Previous version when this launch follows an update. It is cleared once the "updated"
        /// balloon has been shown.
        /// </summary>
        private string updatedFrom;
        /// <summary>
        /// The first automatic update attempt comes 3 minutes after start. CheckUpdates then pushes
        /// this out by an hour each time.
        /// </summary>
        private DateTime nextUpdateCheck = DateTime.Now.AddMinutes(3);
        private bool checkingUpdates;
        /// <summary>
        /// Lets the first automatic check of each session skip the 23-hour gap.
        /// </summary>
        private bool firstUpdateCheck = true;
        private bool installingUpdate;
        /// <summary>
        /// The first license check comes 2 minutes after start, then every 12 hours.
        /// </summary>
        private DateTime nextLicenseCheck = DateTime.Now.AddMinutes(2);

        public TrayApp(bool startHidden)
        {
            settings = AppSettings.Load();
            state = MonitorState.Load();
            ActivityLog.Begin(state, Collector.IsElevated());
            // Must run after state is loaded, because it compares and overwrites
            // state.LastVersion.
            NoteVersion();

            form = new MainForm(settings);
            form.InstallUpdateRequested += r => InstallUpdate(r);
            form.CheckForUpdatesRequested += (s, e) => CheckUpdates(true);
            form.CheckNowRequested += (s, e) => RunCheck();
            form.SettingsRequested += (s, e) => OpenSettings();
            form.RestartElevatedRequested += (s, e) => RestartElevated();
            form.TestNotificationRequested += (s, e) => TestNotification();
            form.ExitRequested += (s, e) => Exit();
            form.HiddenToTray += (s, e) => OnHiddenToTray();
            form.ShowLog(state.InstalledOn);

            var menu = new ContextMenuStrip();
            var open = new ToolStripMenuItem("Open Keepwell", null, (s, e) => form.ShowAndActivate(false))
            { Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
            checkItem = new ToolStripMenuItem("Check now", null, (s, e) => RunCheck());
            pauseItem = new ToolStripMenuItem("Pause monitoring", null, (s, e) => TogglePause()) { Checked = settings.MonitoringPaused };
            menu.Items.AddRange(new ToolStripItem[] {
                open,
                checkItem,
                pauseItem,
                new ToolStripMenuItem("File protection...", null, (s, e) => form.ShowProtection()),
                new ToolStripMenuItem("Rescue data...", null, (s, e) => form.OpenRescue("", false)),
                new ToolStripMenuItem("Fan speed...", null, (s, e) => form.ShowCooling()),
                new ToolStripMenuItem("Settings...", null, (s, e) => OpenSettings())
            });
            // The Exit item exists only when no policy applies or the policy allows exit.
            if (!Policy.Applies || Policy.Current.AllowExit)
            {
                menu.Items.AddRange(new ToolStripItem[] { new ToolStripSeparator(), new ToolStripMenuItem("Exit", null, (s, e) => Exit()) });
            }
            if (Policy.Applies) pauseItem.Visible = !Policy.Current.LockSettings;
            // Every item except "Open" is disabled while the main window is disabled, which
            // Windows does while a modal dialog it owns is open. The IsHandleCreated test avoids
            // querying a window that does not exist yet. "Check now" is also disabled during a
            // check.
            menu.Opening += (s, e) =>
            {
                bool enabled = !form.IsHandleCreated || Native.IsWindowEnabled(form.Handle);
                foreach (ToolStripItem item in menu.Items)
                    if (item != open) item.Enabled = enabled && (item != checkItem || !busy);
            };
            MenuRenderer.Apply(menu);

            tray = new NotifyIcon
            {
                Icon = AppIcons.ForLevel(Level.Info),
                Text = "Keepwell - starting",
                ContextMenuStrip = menu,
                Visible = true
            };
            tray.DoubleClick += (s, e) => form.ShowAndActivate(false);
            tray.BalloonTipClicked += (s, e) => form.ShowAndActivate(lastBalloonWasAlert);

            // The 15-second tick only sets the granularity. The deadlines decide the real
            // schedule, so a due check can start up to 15 s late.
            timer = new System.Windows.Forms.Timer { Interval = 15000 };
            timer.Tick += (s, e) => Tick();
            timer.Start();
            // A static event. Exit must unsubscribe, or SystemEvents keeps this object referenced.
            SystemEvents.PowerModeChanged += OnPowerModeChanged;

            // Reading Handle creates the window without showing it, so posts and BeginInvoke to
            // the form work while it is hidden.
            if (startHidden) { var h = form.Handle; }
            else form.Show();

            protection = new ProtectionService(settings, form);
            // Protection alerts go through DeliverMore, so they are stored, logged and delivered
            // the same way as check alerts.
            protection.Alert += a => DeliverMore(a);
            form.AttachProtection(protection);

            // A one-shot timer. It disposes itself and runs the first check once the message loop
            // is pumping.
            var first = new System.Windows.Forms.Timer { Interval = 700 };
            first.Tick += (s, e) => { first.Stop(); first.Dispose(); RunCheck(); };
            first.Start();

            UpdateStatus();
        }

        private void Tick()
        {
            // After waking from sleep the next check is set one minute out, whatever it was
            // before. For example, a check due in 40 minutes moves to 1 minute.
            if (resumed)
            {
                resumed = false;
                nextCheck = DateTime.Now.AddMinutes(1);
            }
            if (DateTime.Now >= nextLicenseCheck) CheckLicense();
            if (DateTime.Now >= nextUpdateCheck) CheckUpdates(false);
            // When no check starts, the status text is still refreshed so the "next check in N
            // min" countdown stays current.
            if (!busy && !settings.MonitoringPaused && DateTime.Now >= nextCheck)
                RunCheck();
            else
                UpdateStatus();
        }

        private void NoteVersion()
        {
            string now = Updates.Short(Updates.Current);
            // An empty stored version, as on a fresh install, logs nothing and leaves updatedFrom
            // null.
            if (state.LastVersion.Length > 0 && state.LastVersion != now)
            {
                updatedFrom = state.LastVersion;
                ActivityLog.Write(Level.Info, "App", "", "Updated to version " + now,
                    "From version " + state.LastVersion + ".");
            }
            state.LastVersion = now;
            state.Save();
            Updates.CleanUp();
        }

        private async void CheckUpdates(bool manual)
        {
            // The hourly reschedule happens before any early return, so a skipped or failed
            // automatic attempt is retried an hour later.
            if (!manual) nextUpdateCheck = DateTime.Now.AddHours(1);
            if (checkingUpdates || exiting) return;
            // Automatic checks also wait until 23 hours have passed since the last successful
            // check. For example, a success 10 h ago means the attempt is skipped. Manual checks
            // bypass both gates.
            if (!manual && (!settings.CheckForUpdates ||
                (!firstUpdateCheck && (DateTime.Now - state.LastUpdateCheck).TotalHours < 23))) return;
            firstUpdateCheck = false;
            checkingUpdates = true;

            string error = null;
            ReleaseInfo r = null;
            // An out parameter cannot be assigned inside the lambda, so the error is copied into
            // the captured local.
            try { r = await Task.Run(() => { string e; var x = Updates.Check(out e); error = e; return x; }); }
            catch (Exception e) { error = e.Message; }
            checkingUpdates = false;
            if (exiting) return;
            if (error != null) AppLog.Write("Update check failed: " + error);
            else { state.LastUpdateCheck = DateTime.Now; state.Save(); }

            bool newer = r != null && r.IsNewer;
            // A failed check leaves any existing banner in place. Only a successful check that
            // finds nothing newer hides it.
            if (newer && !installingUpdate) form.ShowUpdate(r);
            else if (error == null && !newer) form.HideUpdate();

            // The balloon appears once per version (tracked in UpdateNoticeFor) and only for
            // automatic checks. A manual check reports through the dialogs below instead.
            if (newer && state.UpdateNoticeFor != r.Version.ToString() && !manual)
            {
                state.UpdateNoticeFor = r.Version.ToString();
                state.Save();
                ShowBalloon("Version " + r.Name + " is available",
                    "Click to open Keepwell and update. It takes a minute, and your settings and history stay.", Level.Info, false);
            }
            if (!manual) return;

            form.ShowAndActivate(false);
            if (error != null)
            {
                MessageBox.Show(form, "Couldn't check for updates: " + error,
                    "Check for updates", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            else if (!newer)
            {
                MessageBox.Show(form, "You have the latest version, " + Updates.Short(Updates.Current) + ".",
                    "Check for updates", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else if (Policy.Applies && !Collector.IsElevated())
            {
                MessageBox.Show(form, "Version " + r.Name + " is available. Ask your IT administrator to install it.",
                    "Check for updates", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else if (MessageBox.Show(form,
                "Version " + r.Name + " is available (you have " + Updates.Short(Updates.Current) + ")." +
                (r.Notes.Length > 0 ? "\r\n\r\nWhat's new:\r\n" + r.Notes : "") +
                "\r\n\r\nInstall it now? The app closes, updates and starts again by itself. Your settings and history stay.",
                "Check for updates", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                InstallUpdate(r);
            }
        }

        private async void InstallUpdate(ReleaseInfo r)
        {
            if (installingUpdate || exiting) return;
            // Any other visible form blocks the update. Its titles are listed without the app
            // suffix.
            var open = System.Windows.Forms.Application.OpenForms.Cast<Form>().Where(alsoOpen).ToList();
            if (open.Count > 0)
            {
                form.ShowAndActivate(false);
                MessageBox.Show(form, "First finish or close the other Keepwell windows (" +
                    string.Join(", ", open.Select(f => "\"" + f.Text.Replace(" - Keepwell", "") + "\"").ToArray()) +
                    "), so nothing is cut short. Then update.",
                    "Update", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            installingUpdate = true;
            form.SetUpdateProgress("Downloading...", false);
            string error = null;
            FileStream file = null;
            try
            {
                file = await Task.Run(() => {
                    string e;
                    // Progress is marshalled to the UI thread. The installingUpdate test drops
                    // progress posts that arrive after the download has finished.
                    var f = Updates.Download(r, p => Ui.Post(form, () => {
                        if (installingUpdate) form.SetUpdateProgress("Downloading... " + p + "%", false);
                    }), () => exiting, out e);
                    error = e; return f;
                });
            }
            catch (Exception e) { error = e.Message; }
            installingUpdate = false;
            // On exit the downloaded file handle is released and nothing else happens.
            if (exiting) { if (file != null) file.Dispose(); return; }

            if (file == null)
            {
                AppLog.Write("Update download failed: " + error);
                form.SetUpdateProgress(error ?? "The download failed.", true);
                return;
            }
            form.SetUpdateProgress("Starting the setup...", false);
            // Returns null on success. An empty string means the permission prompt was declined.
            // Any other text is shown to the user as it stands.
            string refused = Updates.Run(file);
            if (refused != null)
            {
                form.SetUpdateProgress(refused.Length == 0
                    ? "Windows asked for permission to install it, and it wasn't given. Click Try again when you're ready."
                    : refused, true);
                return;
            }
            // On success the app exits, as the install prompt tells the user.
            Exit();
        }

        private bool alsoOpen(Form f) { return f != form && f.Visible; }

        private void RemindTrial()
        {
            LicenseInfo lic = Licensing.Current;
            // Only trials with 3 or fewer days left get a reminder, and at most one per calendar
            // day. A DaysLeft of 1 or 0 reads "ends today"; 3 reads "ends in 3 days".
            if (!Licensing.IsTrial || lic.DaysLeft > 3) return;
            if (state.LastTrialReminder.Date == DateTime.Today) return;
            state.LastTrialReminder = DateTime.Today;
            state.Save();
            ShowBalloon(
                "Your free trial " + (lic.DaysLeft <= 1 ? "ends today" : "ends in " + lic.DaysLeft + " days"),
                "Buy a license to keep your drives watched and your files protected. Your settings, history and file copies stay as they are.",
                Level.Warning, false);
        }

        private async void CheckLicense()
        {
            // Rescheduled first, so a failure still waits 12 hours before the next try.
            nextLicenseCheck = DateTime.Now.AddHours(12);
            try { await Task.Run(() => { Licensing.Load(); Licensing.Refresh(false); }); }
            catch (Exception e) { AppLog.Write("License check failed: " + e.Message); }
            // Even after an exception, the result comes from whatever license state Licensing
            // already holds.
            if (!Licensing.Licensed) ShowActivation();
            else form.ShowSnapshotAgain();
        }

        private void ShowActivation()
        {
            if (exiting) return;
            tray.Icon = AppIcons.ForLevel(Level.Warning);
            tray.Text = "Keepwell - not activated";
            form.ShowAndActivate(false);
            bool startup = false, full = false;
            // The dialog's choices are read before it is disposed.
            using (var f = new SetupForm(SetupMode.FirstRun)) { f.ShowDialog(form); startup = f.StartWithWindows; full = f.FullAccess; }
            if (!Licensing.Licensed)
            {
                form.SetMonitorStatus("Not monitoring: " + Licensing.StatusText);
                return;
            }
            bool elevated = Collector.IsElevated();
            if (startup && !StartupManager.IsEnabled()) StartupManager.Enable(elevated);
            // Choosing full access while not elevated restarts elevated instead of running a check
            // in this process.
            if (full && !elevated) { RestartElevated(); return; }
            form.ApplySettings(settings);
            RunCheck();
        }

        private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            if (e.Mode == PowerModes.Resume) resumed = true;
        }

        private async void RunCheck()
        {
            if (busy || exiting) return;
            // An unlicensed state returns before busy is set, so nothing needs to be undone.
            if (!Licensing.Licensed)
            {
                form.SetMonitorStatus("Not monitoring: " + Licensing.StatusText);
                return;
            }
            busy = true;
            checkItem.Enabled = false;
            form.SetBusy(true);
            UpdateStatus();

            var options = CollectorOptions.From(settings);
            SystemSnapshot snap = null;
            try { snap = await Task.Run(() => Collector.Collect(options)); }
            catch (Exception e) { AppLog.Write("Check failed: " + e); }

            busy = false;
            // The next check is timed from when this one finished, even if it failed. For example,
            // a 30-minute interval with collection ending at 10:02 gives 10:32.
            nextCheck = DateTime.Now.AddMinutes(settings.CheckIntervalMinutes);
            if (exiting) return;
            checkItem.Enabled = true;
            form.SetBusy(false);

            // A failed collection keeps the previous snapshot in last.
            if (snap == null) { UpdateStatus(); return; }
            last = snap;
            try { History.Append(snap); }
            catch (Exception e) { AppLog.Write("Could not save history: " + e.Message); }

            // Evaluate returns only the new alerts and updates state, which is saved before
            // anything is shown.
            var fresh = engine.Evaluate(snap, state, settings);
            state.Save();
            foreach (var a in fresh) ActivityLog.Write(a);

            form.ShowSnapshot(snap);
            form.ShowLog(state.InstalledOn);
            UpdateTray(snap);
            Deliver(fresh);
            EmailAlerts(snap, fresh);
            UpdateStatus();
            // The "updated" balloon and the trial reminder appear only when there are no new
            // alerts, so they never displace an alert balloon.
            if (fresh.Count == 0 && updatedFrom != null)
            {
                ShowBalloon("Updated to version " + Updates.Short(Updates.Current) + "",
                    "Keepwell is up to date. Your settings and history are as they were.", Level.Info, false);
                updatedFrom = null;
            }
            else if (fresh.Count == 0) RemindTrial();
            // Protection runs last, with the snapshot already stored and shown. Its failures are
            // only logged.
            try { protection.AfterCheck(snap); }
            catch (Exception e) { AppLog.Write("File protection failed: " + e); }
        }

        // Alerts the protection service raised between checks.
        private void DeliverMore(AlertRecord a)
        {
            if (exiting) return;
            // The newest alert goes first. At the cap, the insert makes one too many and
            // RemoveRange drops the single oldest entry at the cap index.
            state.Alerts.Insert(0, a);
            if (state.Alerts.Count > AlertEngine.MaxStoredAlerts) state.Alerts.RemoveRange(AlertEngine.MaxStoredAlerts, state.Alerts.Count - AlertEngine.MaxStoredAlerts);
            state.Save();
            ActivityLog.Write(a);
            var list = new List<AlertRecord> { a };
            Deliver(list);
            // Email needs a snapshot, so protection alerts before the first successful check are
            // not mailed.
            if (last != null) EmailAlerts(last, list);
            form.ShowLog(state.InstalledOn);
        }

        private async void EmailAlerts(SystemSnapshot snap, List<AlertRecord> fresh)
        {
            // Sent only when the current license includes email alerts.
            if (fresh.Count == 0 || Licensing.Current == null || !Licensing.Current.EmailAlerts) return;
            try {
                // When AgentManager reports an agent installed, no email is sent from here and the
                // error list is empty.
                List<string> errs = await Task.Run(() => AgentManager.IsInstalled()
                    ? new List<string>()
                    : Notifier.DeliverFromApp(snap, fresh));
                // Each failed send is written to both the app log and the activity log.
                foreach (string e in errs) { AppLog.Write("Alert email failed: " + e); ActivityLog.Write(Level.Warning, "App", "", "Alert email not sent", e); }
            } catch (Exception e) { AppLog.Write("Alert email failed: " + e.Message); }
        }

        private void UpdateStatus()
        {
            string s;
            if (busy) s = "Checking drives...";
            else if (settings.MonitoringPaused) s = "Monitoring is paused";
            else
            {
                // Rounds up: 90 s left gives 2, reading "in 2 min"; 30 s left or an overdue check
                // gives 1 or less, reading "within a minute".
                int mins = (int)Math.Ceiling((nextCheck - DateTime.Now).TotalMinutes);
                s = "Monitoring every " + settings.CheckIntervalMinutes + " min · next check " +
                    (mins <= 1 ? "within a minute" : "in " + mins + " min");
            }
            form.SetMonitorStatus(s);
        }

        private void UpdateTray(SystemSnapshot snap)
        {
            tray.Icon = AppIcons.ForLevel(snap.Overall);
            // One segment per non-virtual drive, such as "D0 97% 38 °C". A missing number shows as
            // "?".
            string[] lines = snap.Drives.Where(d => !d.IsVirtual)
                .Select(d => (d.Number.HasValue ? "D" + d.Number.Value : "?") + " " +
                             (d.HealthPercent.HasValue ? d.HealthPercent.Value + "%" : "") +
                             (d.Temperature.HasValue ? " " + Fmt.Temp(d.Temperature, settings.Fahrenheit) : ""))
                .ToArray();
            // Drives whose risk is Warning or worse are named first in the tooltip.
            string[] bad = snap.Drives.Where(d => d.Risk != null && (int)d.Risk.Level >= (int)Level.Warning)
                .Select(d => d.Number.HasValue ? "D" + d.Number.Value : "?").ToArray();
            string text = bad.Length > 0 ? "Data at risk on " + string.Join(",", bad) : "Storage: " + Levels.Label(snap.Overall);
            string full = text + (lines.Length > 0 ? " | " + string.Join(" | ", lines) : "");
            // NotifyIcon.Text rejects more than 63 characters, so longer text is cut to 62 plus an
            // ellipsis.
            tray.Text = full.Length > 63 ? full.Substring(0, 62) + "…" : full;
        }

        private void Deliver(List<AlertRecord> fresh)
        {
            if (fresh.Count == 0) return;
            // The worst level across all new alerts picks the balloon icon, the sound and whether
            // the window opens.
            var worst = fresh.Max(a => a.Level);
            if (settings.ShowNotifications)
            {
                string title, text;
                if (fresh.Count == 1)
                {
                    var a = fresh[0];
                    title = (a.Drive.Length > 0 ? a.Drive + ": " : "") + a.Title;
                    text = a.Message;
                }
                else
                {
                    title = fresh.Count + " storage alerts";
                    // With several alerts, the balloon lists the titles of the three most severe.
                    text = string.Join("\n", fresh.OrderByDescending(a => a.Level).Take(3)
                        .Select(a => (a.Drive.Length > 0 ? a.Drive + ": " : "") + a.Title).ToArray()) + "\nClick to see all of them.";
                }
                ShowBalloon(title, text, worst, true);
            }
            if (settings.PlaySound && worst >= Level.Warning)
            {
                if (worst == Level.Critical) SystemSounds.Hand.Play();
                else SystemSounds.Exclamation.Play();
            }
            if (settings.ShowWindowOnCritical && worst == Level.Critical)
            {
                form.ShowAndActivate(true);
                // A rescue is offered only for an alert with exactly this title whose drive title
                // matches a drive in the latest snapshot. That drive must not be nearly empty and
                // must be accessible.
                var atRisk = fresh.Where(a => a.Title == "High risk of losing data" && last != null)
                    .Select(a => last.Drives.FirstOrDefault(d => d.Title == a.Drive))
                    .FirstOrDefault(d => d != null && d.Risk != null && !d.Risk.NearlyEmpty && d.Accessible);
                if (atRisk != null)
                    form.BeginInvoke(new Action(() => form.OfferRescue(atRisk)));
            }
        }

        private void ShowBalloon(string title, string text, Level level, bool isAlert)
        {
            // Both fields are trimmed to fit balloon length limits.
            if (title.Length > 63) title = title.Substring(0, 62) + "…";
            if (text.Length > 250) text = text.Substring(0, 249) + "…";
            var icon = level == Level.Critical ? ToolTipIcon.Error : level == Level.Warning ? ToolTipIcon.Warning : ToolTipIcon.Info;
            lastBalloonWasAlert = isAlert;
            // ShowBalloonTip rejects empty text, so a single space stands in for it.
            tray.ShowBalloonTip(10000, title, text.Length == 0 ? " " : text, icon);
        }

        private void TestNotification()
        {
            // Uses the Warning icon but is not an alert, so clicking it opens the form normally.
            ShowBalloon("Test notification", "This is how Keepwell warns you about drive problems. If you see this, alerts are working.", Level.Warning, false);
            if (settings.PlaySound) SystemSounds.Exclamation.Play();
        }

        private void OnHiddenToTray()
        {
            // The hint appears once per installation, tracked in persisted state.
            if (state.TrayHintShown) return;
            state.TrayHintShown = true;
            state.Save();
            ShowBalloon("Still watching your drives", "Keepwell keeps running in the notification area and will warn you about problems. Right-click its icon to exit.", Level.Info, false);
        }

        private void TogglePause()
        {
            settings.MonitoringPaused = !settings.MonitoringPaused;
            pauseItem.Checked = settings.MonitoringPaused;
            settings.Save();
            ActivityLog.Write(Level.Info, "App", "", settings.MonitoringPaused ? "Monitoring paused" : "Monitoring resumed", "");
            // Resuming makes a check due at once, so it starts on the next Tick within 15 s.
            // Pausing does not stop a check already running.
            if (!settings.MonitoringPaused) nextCheck = DateTime.Now;
            UpdateStatus();
        }

        private void OpenSettings()
        {
            if (Policy.Applies && Policy.Current.LockSettings)
            {
                form.ShowAndActivate(false);
                MessageBox.Show(form, "These settings are managed by your IT administrator.", "Settings", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Elevation comes from the last snapshot when there is one; otherwise it is queried
            // directly.
            using (var dlg = new SettingsForm(settings, last != null ? last.Elevated : Collector.IsElevated()))
            {
                dlg.TestNotificationRequested += (s, e) => TestNotification();
                if (!form.Visible) form.ShowAndActivate(false);
                if (dlg.ShowDialog(form) != DialogResult.OK) return;
            }
            settings.Save();
            ActivityLog.Write(Level.Info, "Settings", "", "Settings changed",
                string.Format(CultureInfo.InvariantCulture,
                    "Check every {0} min; health alerts below {1}% / {2}%; SSD hot at {3} °C; start with Windows: {4}.",
                    settings.CheckIntervalMinutes, settings.HealthWarning, settings.HealthCritical, settings.SsdTempWarning,
                    StartupManager.IsEnabled() ? "on" : "off"));
            form.ApplySettings(settings);
            var when = DateTime.Now.AddMinutes(settings.CheckIntervalMinutes);
            // The deadline only moves earlier. For example, shortening the interval to 15 min with
            // 50 min left sets it 15 min out. RunCheck then runs at once, and if it returns early
            // the adjusted deadline stands.
            if (when < nextCheck) nextCheck = when;
            RunCheck();
        }

        private void RestartElevated()
        {
            try
            {
                var exe = System.Windows.Forms.Application.ExecutablePath;
                // The "runas" verb asks Windows for elevation. The flags tell the new process it
                // is a full-access restart and whether to show its window or stay in the tray.
                var si = new ProcessStartInfo(exe, "/restarted /full-access" + (form.Visible ? " /show" : " /tray"))
                { UseShellExecute = true, Verb = "runas" };
                Process.Start(si);
            }
            catch (Win32Exception) { return; }
            Exit();
        }

        private void Exit()
        {
            // Repeated calls return at once.
            if (exiting) return;
            exiting = true;
            form.AllowClose = true;
            form.Close();
            // If closing the form did not dispose it, shutdown is abandoned and both flags are
            // reset so the app keeps running.
            if (!form.IsDisposed) { form.AllowClose = false; exiting = false; return; }
            // The timer stops first so no Tick starts a check while teardown proceeds.
            timer.Stop();
            protection.Stop();
            SystemEvents.PowerModeChanged -= OnPowerModeChanged;
            ActivityLog.Write(Level.Info, "App", "", "App closed", "");
            state.Save();
            settings.Save();
            // The icon is hidden before disposal so it does not remain in the notification area.
            // ExitThread then ends the message loop.
            tray.Visible = false;
            tray.Dispose();
            ExitThread();
        }
    }
}
