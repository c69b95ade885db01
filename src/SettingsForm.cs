/*
 * Builds a fixed-size dialog whose body is a stack of rows made by small helpers. Each helper adds
 * a control to the body and returns it, so the constructor can keep it in a field. Every box
 * starts from the AppSettings passed in, except Start with Windows, which reads StartupManager's
 * current state. Save copies each control back into that same object, then brings the startup
 * entry in line with the box, then sets DialogResult to OK. Cancel and Escape close the dialog
 * without touching the settings object. The test button only raises an event, and the form's owner
 * decides what to send.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace StorageHealthMonitor
{
    /// <summary>
    /// The settings window: how often the drives are checked, the health, temperature and space
    /// levels that count as a problem, which notifications and alerts to give, and starting with
    /// Windows. Nothing changes until Save; the caller saves, logs and applies the settings.
    /// </summary>
    public class SettingsForm : Form
    {
        /// <summary>
        /// Raised by the test button. The form sends nothing itself, so with no subscriber the
        /// button has no effect.
        /// </summary>
        public event EventHandler TestNotificationRequested;

        /// <summary>
        /// The caller's own object, which Save writes in place. No copy is kept, so the new values
        /// are already there when the dialog returns OK.
        /// </summary>
        private readonly AppSettings settings;
        /// <summary>
        /// Chooses the caption under Start with Windows. In Save it decides whether
        /// StartupManager.Enable sets up the elevated task or the Run key.
        /// </summary>
        private readonly bool fullAccess;
        private readonly StackPanel body;
        private readonly NumericUpDown nInterval, nWarn, nCrit, nSsd, nHdd, nSpace, nRemind;
        private readonly CheckBox cRemovable, cFahrenheit, cNotify, cSound, cShowWindow;
        private readonly CheckBox cHealth, cRisk, cTemp, cSpace, cErrors, cEvents, cDrives;
        private readonly CheckBox cStartup, cTray, cUpdates;

        public SettingsForm(AppSettings settings, bool fullAccess)
        {
            this.settings = settings;
            this.fullAccess = fullAccess;
            Text = "Settings - Storage Health Monitor";
            Icon = AppIcons.App;
            Font = Ui.Body;
            // Sizes below are all given through Ui.S, and WinForms' own automatic scaling is
            // turned off.
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            BackColor = Color.White;
            ClientSize = new Size(Ui.S(640), Ui.S(720));

            body = new StackPanel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(Ui.S(36), Ui.S(24), Ui.S(24), Ui.S(16)) };
            var footer = new Panel { Dock = DockStyle.Bottom, Height = Ui.S(72), BackColor = Ui.Canvas };
            footer.Paint += (s, e) => { using (var pen = new Pen(Ui.CardBorder)) e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0); };
            var save = new FluentButton("Save", ButtonKind.Primary) { MinimumSize = new Size(Ui.S(100), Ui.S(34)) };
            save.Click += (s, e) => Save();
            // A button with DialogResult.Cancel closes the modal dialog when clicked, without Save
            // running.
            var cancel = new FluentButton("Cancel", ButtonKind.Secondary) { DialogResult = DialogResult.Cancel, MinimumSize = new Size(Ui.S(100), Ui.S(34)) };
            footer.Controls.AddRange(new Control[] { save, cancel });
            // The footer buttons are placed by hand on every resize. Cancel sits 28 scaled pixels
            // from the right edge and Save 8 to the left of Cancel, both at their preferred size
            // and centred vertically.
            footer.Resize += (s, e) =>
            {
                var cs = cancel.PreferredSize;
                cancel.SetBounds(footer.Width - Ui.S(28) - cs.Width, (footer.Height - cs.Height) / 2, cs.Width, cs.Height);
                var ss = save.PreferredSize;
                save.SetBounds(cancel.Left - Ui.S(8) - ss.Width, (footer.Height - ss.Height) / 2, ss.Width, ss.Height);
            };

            // The body is docked before it is filled, so the rows are laid out at their full width.
            Controls.Add(body);
            // Being added after the body, the footer is docked first and takes its strip at the
            // bottom. The Fill body then gets only the space above it instead of running under it.
            Controls.Add(footer);

            Add(new Label { Text = "Settings", Font = Ui.Title, ForeColor = Ui.Text, BackColor = Color.White, Margin = new Padding(0, 0, 0, Ui.S(8)) });

            Heading("Checking");
            nInterval = Number("Check the drives every", settings.CheckIntervalMinutes, 1, 1440, "minutes");
            cRemovable = Check("Also check USB and other removable drives", settings.IncludeRemovable);

            Heading("When a drive counts as a problem");
            nWarn = Number("Needs attention when health is below", settings.HealthWarning, 1, 100, "%");
            nCrit = Number("A problem when health is below", settings.HealthCritical, 0, 100, "%");
            nSsd = Number("An SSD is too warm from", settings.SsdTempWarning, 40, 100, "°C");
            nHdd = Number("A hard disk is too warm from", settings.HddTempWarning, 35, 80, "°C");
            nSpace = Number("A volume is nearly full below", settings.LowSpacePercent, 1, 50, "% free");
            cFahrenheit = Check("Show temperatures in °F", settings.Fahrenheit);

            Heading("Notifications");
            cNotify = Check("Show a notification when something needs attention", settings.ShowNotifications);
            cSound = Check("Play a sound with warnings and problems", settings.PlaySound);
            cShowWindow = Check("Open this window when a drive has a problem", settings.ShowWindowOnCritical);
            // 0 is within the range and, as the unit says, turns reminders off.
            nRemind = Number("Remind me while a problem lasts, every", settings.ReminderHours, 0, 168, "hours (0: never)");
            Add(new Label { Text = "Alert me about:", Font = Ui.Body, ForeColor = Ui.Secondary, BackColor = Color.White, Margin = new Padding(0, Ui.S(6), 0, Ui.S(4)) });
            cHealth = Check("Health and life expectancy going down", settings.AlertHealthChange);
            cRisk = Check("A raised risk of losing data", settings.AlertDataLoss);
            cTemp = Check("Drives running too warm", settings.AlertTemperature);
            cSpace = Check("Volumes running out of space", settings.AlertLowSpace);
            cErrors = Check("Errors the drives report", settings.AlertErrors);
            cEvents = Check("Storage warnings in the Windows event log", settings.AlertEvents);
            cDrives = Check("Drives added or removed", settings.AlertDriveChanges);
            var test = Add(new FluentButton("Send a test notification", ButtonKind.Secondary, "\uEA8F") { Margin = new Padding(0, Ui.S(6), 0, Ui.S(4)) });   // Ringer
            test.Click += (s, e) => { if (TestNotificationRequested != null) TestNotificationRequested(this, EventArgs.Empty); };

            Heading("Starting and updates");
            // Reads whether a Run key entry or the scheduled task exists now, so the box reflects
            // the machine rather than a saved setting.
            cStartup = Check("Start with Windows", StartupManager.IsEnabled());
            Add(new Label
            {
                Text = fullAccess ? "It starts with full access, so every check runs, through the Windows Task Scheduler."
                                  : "Without full access now, it starts with limited access. Allow full access first to start with every check.",
                Font = Ui.Caption, ForeColor = Ui.Secondary, BackColor = Color.White, Margin = new Padding(Ui.S(20), 0, 0, Ui.S(6))
            });
            cTray = Check("Keep watching in the notification area when the window is closed", settings.CloseToTray);
            cUpdates = Check("Check for new versions", settings.CheckForUpdates);

            // Enter runs Save and Escape acts as Cancel.
            AcceptButton = save;
            CancelButton = cancel;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Ui.StyleTitleBar(this, null);
        }

        protected override void OnLoad(EventArgs e)
        {
            // Runs before base.OnLoad, so the form is fitted before any Load handlers run.
            Ui.FitToScreen(this);
            base.OnLoad(e);
        }

        /// <summary>
        /// Generic, so callers get back the control's own type, such as the FluentButton whose
        /// Click is wired for the test.
        /// </summary>
        private T Add<T>(T c) where T : Control { body.Controls.Add(c); return c; }

        private void Heading(string text)
        {
            Add(new SectionHeader(text) { BackColor = Color.White, Margin = new Padding(0, Ui.S(14), 0, Ui.S(6)) });
        }

        private CheckBox Check(string text, bool value)
        {
            return Add(new CheckBox { Text = text, Checked = value, AutoSize = true, BackColor = Color.White, UseMnemonic = false, Margin = new Padding(0, 0, 0, Ui.S(4)) });
        }

        /// <summary>
        /// A row: what the number means, the box, and its unit. A saved value outside the range
        /// is shown at the nearest end.
        /// </summary>
        private NumericUpDown Number(string text, int value, int min, int max, string unit)
        {
            // A fixed 520-wide row: the label spans 0 to 300, the box starts at 304 and is 80
            // wide, and the unit label spans 392 to 520.
            var row = Add(new Panel { BackColor = Color.White, Width = Ui.S(520), Height = Ui.S(34), Margin = new Padding(0, 0, 0, Ui.S(2)) });
            row.Controls.Add(new Label { Text = text, AutoSize = false, Bounds = new Rectangle(0, 0, Ui.S(300), Ui.S(32)), TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false });
            // Clamped because NumericUpDown throws when Value is set outside Minimum and Maximum.
            // For example, a saved interval of 2000 is shown as 1440, and Save then stores 1440.
            var box = new NumericUpDown { Minimum = min, Maximum = max, Value = Math.Max(min, Math.Min(max, value)), Bounds = new Rectangle(Ui.S(304), Ui.S(3), Ui.S(80), Ui.S(28)) };
            row.Controls.Add(box);
            row.Controls.Add(new Label { Text = unit, AutoSize = false, Bounds = new Rectangle(Ui.S(392), 0, Ui.S(128), Ui.S(32)), TextAlign = ContentAlignment.MiddleLeft, ForeColor = Ui.Secondary, UseMnemonic = false });
            return box;
        }

        private void Save()
        {
            // The decimal Value is cast to int. The boxes keep the default of no decimal places,
            // so each value is already whole.
            settings.CheckIntervalMinutes = (int)nInterval.Value;
            settings.IncludeRemovable = cRemovable.Checked;
            settings.HealthWarning = (int)nWarn.Value;
            settings.HealthCritical = (int)nCrit.Value;
            settings.SsdTempWarning = (int)nSsd.Value;
            settings.HddTempWarning = (int)nHdd.Value;
            settings.LowSpacePercent = (int)nSpace.Value;
            settings.Fahrenheit = cFahrenheit.Checked;
            settings.ShowNotifications = cNotify.Checked;
            settings.PlaySound = cSound.Checked;
            settings.ShowWindowOnCritical = cShowWindow.Checked;
            settings.ReminderHours = (int)nRemind.Value;
            settings.AlertHealthChange = cHealth.Checked;
            settings.AlertDataLoss = cRisk.Checked;
            settings.AlertTemperature = cTemp.Checked;
            settings.AlertLowSpace = cSpace.Checked;
            settings.AlertErrors = cErrors.Checked;
            settings.AlertEvents = cEvents.Checked;
            settings.AlertDriveChanges = cDrives.Checked;
            settings.CloseToTray = cTray.Checked;
            settings.CheckForUpdates = cUpdates.Checked;

            // Set up when it is off, or when it runs with limited access and full access is here
            // now, as at startup; turned off only when it is on.
            if (cStartup.Checked && (!StartupManager.IsEnabled() || (fullAccess && !StartupManager.TaskEnabled())))
            {
                // Two cases reach this call. If the box is ticked and nothing is set up yet, the
                // call creates the first startup entry. If only the Run key exists but full access
                // is here now, Enable(true) creates the task and removes the Run key. With limited
                // access and the Run key already set, nothing is called.
                string problem = StartupManager.Enable(fullAccess);
                // A failure is only reported. The settings are already written and the dialog
                // still closes with OK.
                if (problem != null)
                    MessageBox.Show(this, "Storage Health Monitor couldn't be set to start with Windows: " + problem, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            else if (!cStartup.Checked && StartupManager.IsEnabled()) StartupManager.Disable();
            // Setting DialogResult on a modal form closes it, which happens only after every value
            // is copied and startup is handled.
            DialogResult = DialogResult.OK;
        }
    }
}
