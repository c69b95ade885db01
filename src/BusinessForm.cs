/*
 * Builds a dialog that edits the machine-wide alert settings and the user policy, manages the
 * background agent, and exports everything for deployment. The constructor tests elevation once
 * into admin. That flag decides whether the stored config is loaded, gates every button that
 * writes, and leaves only the Deployment page enabled when false. Each page builder creates its
 * controls from cfg and policy and keeps them in fields. SaveAll later reads those fields back,
 * validates them through CheckInput, writes cfg and a fresh Policy, and logs the change. The test
 * and export actions both run SaveAll first and stop if it fails, so they act on what was just
 * saved.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace StorageHealthMonitor
{
    /// <summary>Settings that apply to the whole computer: what happens when a drive is
    /// unhealthy, how alerts are sent, and a policy describing what other users may change.
    /// Checking and repairing a drive needs administrator rights, so monitoring runs as a
    /// background agent, and these settings live here, behind an administrator prompt or
    /// the policy file.</summary>
    public class BusinessForm : Form
    {
        /// <summary>
        /// Read once, when the form is built. Every admin-only path below checks this field instead
        /// of testing elevation again, so gaining rights needs a new form: the elevate button
        /// raises RestartElevatedRequested and closes this one.
        /// </summary>
        private readonly bool admin = Collector.IsElevated();
        /// <summary>
        /// Screen DPI divided by 96, set in the constructor before Build runs. S multiplies every
        /// pixel size by it.
        /// </summary>
        private readonly float scale;
        /// <summary>
        /// Without admin rights this stays a default BusinessConfig, so the pages show default
        /// values rather than the stored ones.
        /// </summary>
        private BusinessConfig cfg;
        /// <summary>
        /// Replaced by a new Policy built from the check boxes each time SaveAll passes validation.
        /// Export writes whichever instance is current at that moment.
        /// </summary>
        private Policy policy;

        // Alerts controls
        private TextBox tbOffice, tbContact, tbHost, tbUser, tbPassword, tbFrom, tbTo;
        /// <summary>
        /// Filled through Secret, so a stored webhook address shows as the placeholder rather than
        /// as its value.
        /// </summary>
        private TextBox tbTeams, tbSlack, tbWebhook;
        /// <summary>
        /// nTestWeeks sits on the agent page but is saved into cfg together with the alert fields.
        /// </summary>
        private NumericUpDown nPort, nHour, nTestWeeks;
        private CheckBox cService, cEmail, cTls, cEventLog, cAllClear, cUserName, cSummary;
        private CheckBox cLock, cFan, cExit, cRescue, cProtect;
        /// <summary>
        /// cbLevel has two items, mapped to Warning and Critical; cbDay holds boxed DayOfWeek
        /// values.
        /// </summary>
        private ComboBox cbLevel, cbDay;
        /// <summary>
        /// Text and colour are set by ShowAgent, both when the page is built and after each install
        /// or remove.
        /// </summary>
        private Label lblAgent;
        private Label lblLicense;

        /// <summary>
        /// Shown in a secret box when a value is already stored. SecretValue and CheckInput compare
        /// the box text against it exactly to tell an untouched box from a new entry.
        /// </summary>
        private const string Unchanged = "•••••• (saved)";

        /// <summary>
        /// Raised by the elevate button just before the form closes. This form does nothing else to
        /// gain rights.
        /// </summary>
        public event EventHandler RestartElevatedRequested;

        public BusinessForm()
        {
            // Measures the horizontal DPI of the screen's device context. At 144 DPI, scale is
            // 1.5. This must run before Build, which sizes everything through S.
            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero)) scale = g.DpiX / 96f;
            cfg = admin ? BusinessConfig.Load() : new BusinessConfig();
            policy = admin ? Policy.Current : Policy.Current;
            Build();
        }

        /// <summary>
        /// Rounds to the nearest pixel. At scale 1.25, S(80) gives 100 and S(3) gives 3.75, rounded
        /// to 4.
        /// </summary>
        private int S(int px) { return (int)Math.Round(px * scale); }

        private void Build()
        {
            Text = "Business settings - Quarotix";
            Icon = AppIcons.App;
            Font = Ui.Body;
            // Automatic scaling is off, so the explicit S() sizes are the only scaling applied to
            // the layout.
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterParent;
            Size = new System.Drawing.Size(S(880), S(800));
            MinimumSize = new System.Drawing.Size(S(760), S(620));
            BackColor = Ui.Canvas;

            // Band header, like the rest of the app.
            Panel top = new Panel { Dock = DockStyle.Top, Height = S(80), BackColor = Ui.Canvas };
            // The subtitle's top is placed by adding the title font's height, so it stays under
            // the title at any DPI.
            top.Controls.Add(new Label { Text = "Business settings", Font = Ui.Title, ForeColor = Ui.Text, AutoSize = true, Location = new System.Drawing.Point(S(28), S(18)) });
            top.Controls.Add(new Label { Text = "Alerts to IT, background monitoring, the IT policy and deployment. These apply to the whole computer.", Font = Ui.Body, ForeColor = Ui.Secondary, AutoSize = true, Location = new System.Drawing.Point(S(30), S(20) + Ui.Title.Height) });

            TabStrip strip = new TabStrip { Dock = DockStyle.Top };
            // The tab order here must match the order of the views array, because SelectedIndex is
            // used directly as an index into it.
            strip.Tabs.AddRange(new[] { "Alerts", "Background monitoring", "IT policy", "Deployment" });

            // The strip sits inside a padded panel so that it starts 20 scaled pixels from the
            // left edge.
            Panel stripPanel = new Panel { Dock = DockStyle.Top, Height = strip.Height, BackColor = Ui.Canvas, Padding = new Padding(S(20), 0, 0, 0) };
            stripPanel.Controls.Add(strip);

            Card card = new Card { Dock = DockStyle.Fill, Padding = new Padding(S(4), S(6), S(4), S(6)) };
            Panel content = new Panel { Dock = DockStyle.Fill, BackColor = Ui.Canvas, Padding = new Padding(S(24), S(8), S(24), 0) };
            content.Controls.Add(card);

            // The order must match the strip's tab names. The non-admin loop at the end also
            // treats index 3 (Deployment) as the one page left enabled.
            Panel[] views = { Page(AlertsPage()), Page(AgentPage()), Page(PolicyPage()), Page(DeploymentPage()) };
            foreach (Panel v in views) { v.Visible = false; card.Controls.Add(v); }
            views[0].Visible = true;
            // Exactly one view is visible at a time: the one whose index equals the selected tab.
            strip.SelectedChanged += (s, e) => { for (int i = 0; i < views.Length; i++) views[i].Visible = i == strip.SelectedIndex; };

            // Fluent buttons (no system buttons).
            Panel bottom = new Panel { Dock = DockStyle.Bottom, Height = S(72), BackColor = Ui.Canvas };
            // DialogResult Cancel, together with CancelButton below, lets Escape close the form.
            FluentButton cancel = new FluentButton("Close", ButtonKind.Secondary) { DialogResult = DialogResult.Cancel, MinimumSize = new System.Drawing.Size(S(100), S(34)) };
            cancel.Click += (s, e) => Close();
            // Disabled without admin rights. SaveAll also returns false in that case, so saving is
            // refused on both paths.
            FluentButton save = new FluentButton("Save", ButtonKind.Primary) { Enabled = admin, MinimumSize = new System.Drawing.Size(S(100), S(34)) };
            save.Click += (s, e) => SaveAll(true);

            // The order matters. The Resize handler lays the buttons out from the right edge in
            // list order, so Close is rightmost, Save comes next, and the elevate button, when
            // added, is leftmost.
            List<FluentButton> buttons = new List<FluentButton> { cancel, save };
            Label warning = null;
            if (!admin)
            {
                FluentButton elevate = new FluentButton("Restart with full access", ButtonKind.Primary) { Shield = true };
                elevate.Click += (s, e) => { RestartElevatedRequested?.Invoke(this, EventArgs.Empty); Close(); };
                buttons.Add(elevate);
                warning = new Label
                {
                    Text = "These settings apply to the whole computer, so they need full access.",
                    AutoSize = false,
                    ForeColor = Theme.Fg(Level.Warning),
                    TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                    BackColor = Ui.Canvas
                };
                bottom.Controls.Add(warning);
            }

            bottom.Controls.AddRange(buttons.ToArray());
            // The layout is recomputed on every resize and walks leftward from 24 scaled pixels
            // inside the right edge. For example, at scale 1, with an 800-pixel panel and a
            // 100-pixel Close button, x starts at 776 and Close spans 676 to 776. After the
            // 8-pixel gap, Save ends at 668. Each button is centred vertically.
            bottom.Resize += (s, e) =>
            {
                int x = bottom.Width - S(24);
                foreach (FluentButton b in buttons)
                {
                    System.Drawing.Size p = b.PreferredSize;
                    x -= p.Width;
                    b.SetBounds(x, (bottom.Height - p.Height) / 2, p.Width, p.Height);
                    x -= S(8);
                }
                // x now sits 8 pixels left of the leftmost button, so the warning runs from 28
                // pixels to 16 pixels short of that button. Its width never drops below 100 scaled
                // pixels, even if that makes it overlap the buttons.
                if (warning != null) warning.SetBounds(S(28), 0, Math.Max(S(100), x - S(36)), bottom.Height);
            };

            CancelButton = cancel;
            // Fill is added first and the edge panels last. WinForms docks from the back of the
            // z-order forward, so bottom and top claim their edges first, the strip sits under the
            // header, and content fills what is left.
            Controls.Add(content);
            Controls.Add(stripPanel);
            Controls.Add(top);
            Controls.Add(bottom);

            // Without administrator rights almost everything here would be refused anyway;
            // show it, but let people read it.
            if (!admin)
                for (int i = 0; i < views.Length; i++)
                    foreach (Control c in views[i].Controls) c.Enabled = i == 3;
        }

        /// <summary>
        /// Fits the window to the screen before base.OnLoad raises the Load event.
        /// </summary>
        protected override void OnLoad(EventArgs e) { Ui.FitToScreen(this); base.OnLoad(e); }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Runs after the base call, so the window handle exists when the title bar is styled.
            Ui.StyleTitleBar(this, Ui.Canvas);
        }

        // ---------------------------------------------------------------- pages

        private Panel Page(Control content)
        {
            // AutoScroll on the page panel, with the content docked to the top, lets a tall grid
            // scroll vertically inside the card instead of being clipped.
            Panel p = new Panel { Dock = DockStyle.Fill, BackColor = Ui.Card, AutoScroll = true, Padding = new Padding(S(16), S(8), S(16), S(8)) };
            content.Dock = DockStyle.Top;
            p.Controls.Add(content);
            return p;
        }

        private TableLayoutPanel Grid()
        {
            // The label column autosizes to the widest label, and the field column takes the
            // remaining width.
            TableLayoutPanel t = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Padding = new Padding(S(10)), BackColor = Ui.Card };
            t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            return t;
        }

        private void Row(TableLayoutPanel t, string label, Control c)
        {
            // With two columns, each Row call fills exactly one table row: the label in the left
            // cell, the control in the right cell.
            t.Controls.Add(new Label { Text = label, AutoSize = true, ForeColor = Ui.Text, Margin = new Padding(S(3), S(8), S(14), S(3)) });
            c.Margin = new Padding(S(3), S(4), S(3), S(4));
            // Only text boxes get the fixed scaled width of 440 and the body font. Other controls
            // keep their own size.
            if (c is TextBox) { c.Width = S(440); c.Font = Ui.Body; }
            t.Controls.Add(c);
        }

        /// <summary>
        /// Spanning both columns uses a whole row, so the next Row call still starts at the left
        /// cell.
        /// </summary>
        private void Wide(TableLayoutPanel t, Control c) { t.Controls.Add(c); t.SetColumnSpan(c, 2); }

        private Label Note(string text, Level level = Level.Info)
        {
            // A MaximumSize with height 0 lets AutoSize wrap the text at 720 scaled pixels and
            // grow downward. UseMnemonic off keeps an ampersand as literal text. Info notes use
            // the secondary colour; other levels use the theme colour for that level.
            return new Label
            {
                Text = text,
                AutoSize = true,
                MaximumSize = new System.Drawing.Size(S(720), 0),
                Font = Ui.Caption,
                ForeColor = level == Level.Info ? Ui.Secondary : Theme.Fg(level),
                Margin = new Padding(S(3), S(2), S(3), S(10)),
                UseMnemonic = false
            };
        }

        /// <summary>Secrets already saved show as a placeholder, so the stored secret is never
        /// copied anywhere: only a newly typed password or webhook address is saved.</summary>
        private TextBox Secret(string stored)
        {
            // Masking is off here so the placeholder reads as text. The password box turns masking
            // on by itself.
            TextBox t = new TextBox { UseSystemPasswordChar = false };
            // An empty stored value leaves the box empty, with nothing marking it as saved.
            if (stored.Length > 0) { t.Text = Unchanged; t.ForeColor = Theme.Muted; }
            // SelectAll is posted with BeginInvoke so that it runs after the focus change
            // finishes. Typing then replaces the whole placeholder at once.
            t.Enter += (s, e) => { if (t.Text == Unchanged) t.BeginInvoke(new Action(t.SelectAll)); };
            t.TextChanged += (s, e) => t.ForeColor = t.Text == Unchanged ? Theme.Muted : Theme.Text;
            return t;
        }

        private static string SecretValue(TextBox t, string current)
        {
            // The comparison is exact and happens before trimming. The untouched placeholder keeps
            // the current value, while any other text, including an emptied box, becomes the new
            // value, so clearing a box and saving stores an empty secret.
            if (t.Text == Unchanged) return current;
            return t.Text.Trim();
        }

        // ---------------------------------------------------------------- alerts

        private Control AlertsPage()
        {
            TableLayoutPanel t = Grid();
            Wide(t, Note("Alerts go to IT when a drive's data-loss risk rises, a drive fails or disappears, a fan stops or a " +
                "computer overheats. The background agent (next tab) sends them through every channel below, even when nobody " +
                "is signed in; without it, only the Quarotix email is sent, and only while someone is signed in. Messages contain " +
                "only computer and drive details: never file names or file contents."));

            // Unlike the secret boxes, these fields show their stored values directly.
            tbOffice = new TextBox { Text = cfg.OfficeName };
            Row(t, "Office name (shown in subjects):", tbOffice);
            tbContact = new TextBox { Text = cfg.SupportContact };
            Row(t, "IT contact (shown in messages):", tbContact);

            LicenseInfo lic = Licensing.Current;
            cService = new CheckBox { Text = "Email through Quarotix (no mail server needed)", AutoSize = true, Checked = cfg.ServiceEmail, Font = Ui.BodyStrong, Margin = new Padding(S(3), S(12), S(3), S(3)) };
            Wide(t, cService);
            // Licensing.Current may be null. The note becomes a warning both when there is no
            // license and when the license has no email alerts.
            Wide(t, Note(lic != null && lic.EmailAlerts
                ? "This computer's alerts are emailed to " + lic.AlertTo + ". The address is set separately on each computer: to change it, use " +
                  "Account and alerts. The messages pass through our license server; nothing about them is stored there."
                : "No address is set for this computer yet. Choose one in Account and alerts (it needs the account password).",
                  lic != null && lic.EmailAlerts ? Level.Info : Level.Warning));

            cEmail = new CheckBox { Text = "Email through your own mail server", AutoSize = true, Checked = cfg.EmailEnabled, Font = Ui.BodyStrong, Margin = new Padding(S(3), S(12), S(3), S(3)) };
            Wide(t, cEmail);

            tbHost = new TextBox { Text = cfg.SmtpHost };
            Row(t, "Mail server (SMTP):", tbHost);

            FlowLayoutPanel portRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            // Setting Value outside 1 to 65535 throws, so a stored port outside that range would
            // stop the page from being built.
            nPort = new NumericUpDown { Minimum = 1, Maximum = 65535, Value = cfg.SmtpPort, Width = S(80) };
            cTls = new CheckBox { Text = "Encrypt (STARTTLS)", AutoSize = true, Checked = cfg.SmtpTls, Margin = new Padding(S(14), S(5), S(3), S(3)) };
            portRow.Controls.AddRange(new Control[] { nPort, cTls });
            Row(t, "Port:", portRow);

            tbUser = new TextBox { Text = cfg.SmtpUser };
            Row(t, "User name:", tbUser);
            tbPassword = Secret(cfg.SmtpPasswordProtected);
            // Masking starts on only when nothing is stored, so the placeholder stays readable.
            // The Enter handler turns masking on once the box gets focus, so anything typed is
            // hidden.
            tbPassword.UseSystemPasswordChar = cfg.SmtpPasswordProtected.Length == 0;
            tbPassword.Enter += (s, e) => tbPassword.UseSystemPasswordChar = true;
            Row(t, "Password or app password:", tbPassword);

            tbFrom = new TextBox { Text = cfg.From };
            Row(t, "From address:", tbFrom);
            tbTo = new TextBox { Text = cfg.To };
            Row(t, "Send to (separate with ;):", tbTo);

            Wide(t, Note("Microsoft 365: smtp.office365.com, port 587, with a mailbox allowed to use SMTP AUTH, or your " +
                "organization's SMTP relay. Gmail: smtp.gmail.com, port 587, with an app password. The password is encrypted for " +
                "this computer and only administrators can read the settings file."));

            // Webhook addresses are treated like passwords: only a newly typed address replaces
            // the stored one.
            tbTeams = Secret(cfg.TeamsWebhookProtected);
            Row(t, "Microsoft Teams workflow URL:", tbTeams);
            tbSlack = Secret(cfg.SlackWebhookProtected);
            Row(t, "Slack incoming webhook URL:", tbSlack);
            tbWebhook = Secret(cfg.WebhookProtected);
            Row(t, "Other webhook (JSON POST):", tbWebhook);
            Wide(t, Note("Webhooks must use HTTPS. Teams: in the channel, use Workflows > \"Post to a channel when a webhook request is received\" and paste its URL here."));

            cEventLog = new CheckBox
            {
                Text = "Write alerts to the Windows Application event log (source \"Storage Health Monitor\") for RMM and SIEM tools",
                AutoSize = true,
                Checked = cfg.EventLog
            };
            Wide(t, cEventLog);

            cbLevel = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = S(320) };
            cbLevel.Items.AddRange(new object[] { "Moderate and high risk, and other warnings", "Only high risk and other problems" });
            // Any level at or above Critical selects the second item, and every lower level
            // selects the first. SaveAll maps the choice back to Critical or Warning, so a stored
            // level other than those two comes back as one of them after saving.
            cbLevel.SelectedIndex = cfg.MinimumLevel >= Level.Critical ? 1 : 0;
            Row(t, "Send:", cbLevel);

            cAllClear = new CheckBox { Text = "Also send \"back to normal\" messages", AutoSize = true, Checked = cfg.SendAllClear };
            Wide(t, cAllClear);
            cUserName = new CheckBox { Text = "Include the signed-in user's name", AutoSize = true, Checked = cfg.IncludeUserName };
            Wide(t, cUserName);

            FlowLayoutPanel summaryRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            cSummary = new CheckBox { Text = "Weekly summary on", AutoSize = true, Checked = cfg.WeeklySummary, Margin = new Padding(S(3), S(5), S(6), S(3)) };
            cbDay = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = S(110) };
            // Enum.GetValues lists Sunday to Saturday. Items are boxed DayOfWeek values, so
            // SelectedItem matches the stored day by value, and SaveAll casts the selection back.
            foreach (DayOfWeek d in Enum.GetValues(typeof(DayOfWeek))) cbDay.Items.Add(d);
            cbDay.SelectedItem = cfg.SummaryDay;
            // Like the port, setting Value throws if the stored hour is outside 0 to 23.
            nHour = new NumericUpDown { Minimum = 0, Maximum = 23, Value = cfg.SummaryHour, Width = S(55), Margin = new Padding(S(10), S(3), S(3), S(3)) };
            summaryRow.Controls.AddRange(new Control[] { cSummary, cbDay, new Label { Text = "at", AutoSize = true, Margin = new Padding(S(6), S(7), 0, 0) }, nHour, new Label { Text = ":00 (so you know monitoring is still running)", AutoSize = true, Margin = new Padding(0, S(7), 0, 0) } });
            Wide(t, summaryRow);

            FluentButton test = new FluentButton("Save and send a test", ButtonKind.Secondary, "\uE715") { Margin = new Padding(S(3), S(14), S(3), S(3)), Enabled = admin };
            test.Click += async (s, e) =>
            {
                // Saves first, so the test uses the settings as stored. Validation or save
                // failures have already shown their own message, and the test stops there.
                if (!SaveAll(false)) return;
                UseWaitCursor = true; test.Enabled = false;
                List<string> result;
                // Notifier.Test runs on a worker thread so the window stays responsive. The await
                // resumes on the UI thread. Any exception becomes a single line of the result
                // instead of escaping the handler.
                try { result = await System.Threading.Tasks.Task.Run(() => Notifier.Test(cfg)); }
                catch (Exception ex) { result = new List<string> { "The test failed: " + ex.Message }; }
                // The form may have been closed while the test ran. In that case, the cursor, the
                // button and the message box are skipped.
                if (IsDisposed) return;
                UseWaitCursor = false; test.Enabled = true;
                MessageBox.Show(this, string.Join("\r\n", result.ToArray()), "Test", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            Wide(t, test);

            return t;
        }

        // ---------------------------------------------------------------- service

        private Control AgentPage()
        {
            TableLayoutPanel t = Grid();
            // The install folder is read from MachinePaths when the page is built, so the text
            // shows the real path.
            Wide(t, Note("The background agent checks the drives every few minutes with full rights, even when nobody is " +
                "signed in, and sends the alerts set up on the Alerts tab. It runs as SYSTEM from " + MachinePaths.InstallFolder +
                ", where only administrators can change files, and starts with Windows."));

            lblAgent = new Label { AutoSize = true, MaximumSize = new System.Drawing.Size(S(720), 0), Font = Ui.BodyStrong, Margin = new Padding(S(3), S(6), S(3), S(10)), UseMnemonic = false };
            Wide(t, lblAgent);

            FlowLayoutPanel buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BackColor = Ui.Card, Margin = new Padding(S(3), S(4), S(3), S(4)) };
            FluentButton install = new FluentButton("Install or update", ButtonKind.Primary, "\uE896") { Enabled = admin };
            install.Click += (s, e) =>
            {
                // Install returns null on success, or an error message. The message box icon
                // follows that result, and the status label is refreshed either way.
                string error = AgentManager.Install();
                MessageBox.Show(this, error ?? "The background agent is installed and running.", Text, MessageBoxButtons.OK, error == null ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                ShowAgent();
            };
            FluentButton remove = new FluentButton("Remove", ButtonKind.Secondary) { Enabled = admin };
            remove.Click += (s, e) =>
            {
                string error = AgentManager.Uninstall();
                MessageBox.Show(this, error ?? "The background agent was removed.", Text, MessageBoxButtons.OK, error == null ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                ShowAgent();
            };
            FluentButton copy = new FluentButton("Use my monitoring settings for the agent", ButtonKind.Secondary, "\uE9E9") { Enabled = admin };
            copy.Click += (s, e) =>
            {
                // The agent folder is created and restricted to administrators before the current
                // user's settings are written into it.
                Directory.CreateDirectory(MachinePaths.AgentFolder);
                Secure.AdminsOnly(MachinePaths.AgentFolder);
                AppSettings.LoadFrom(AppSettings.UserDataFolder).SaveTo(MachinePaths.AgentFolder);
                ActivityLog.Write(Level.Info, "Settings", "", "Agent thresholds updated", "Copied from " + Environment.UserName + "'s settings.");
                MessageBox.Show(this, "The agent now uses your check interval, thresholds and alert choices (from Settings). It picks them up at its next check.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            buttons.Controls.AddRange(new Control[] { install, remove, copy });
            Wide(t, buttons);

            FlowLayoutPanel drives = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BackColor = Ui.Card, Margin = new Padding(0, S(16), 0, 0) };
            // The stored value is clamped into 0 to 52 before it is assigned, so a stored 60 shows
            // as 52 and a stored -3 as 0 instead of throwing. Saving then writes the clamped
            // value.
            nTestWeeks = new NumericUpDown { Minimum = 0, Maximum = 52, Value = Math.Max(0, Math.Min(52, cfg.TestEveryWeeks)), Width = S(60), Margin = new Padding(S(8), S(3), S(6), S(3)) };
            drives.Controls.AddRange(new Control[] { new Label { Text = "Test every drive automatically every", AutoSize = true, Margin = new Padding(S(3), S(7), 0, 0) }, nTestWeeks, new Label { Text = "weeks (0 = never)", AutoSize = true, Margin = new Padding(0, S(7), 0, 0) } });
            Wide(t, drives);

            Wide(t, Note("The agent runs each drive's short self-test and a read test of the data stored on it, one drive at a " +
                "time, and never a write test. A drive that shows signs of failing isn't tested automatically, because reading " +
                "puts extra strain on it. A test that finds problems raises the drive's risk to high, which sends the usual " +
                "alert, and each drive's last test is in the weekly summary."));

            ShowAgent();
            return t;
        }

        private void ShowAgent()
        {
            // The last check time is read only when elevated. Without admin rights, an installed
            // agent shows just "Installed.", with neither a time nor the "hasn't reported"
            // sentence.
            bool installed = AgentManager.IsInstalled();
            DateTime? last = admin ? Agent.LastCheck() : null;
            // The time is formatted with the invariant culture as year-month-day and 24-hour
            // hours:minutes, so it reads the same in every locale.
            lblAgent.Text = installed
                ? "Installed." + (last.HasValue ? " Last check: " + last.Value.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) + "." : admin ? " It hasn't reported a check yet." : "")
                : "Not installed: only the Quarotix email is sent, and only while someone is signed in. Teams, Slack, your own mail server and the event log need the agent.";
            lblAgent.ForeColor = installed ? Theme.Fg(Level.Good) : Theme.Fg(Level.Warning);
        }

        // ---------------------------------------------------------------- policy

        private Control PolicyPage()
        {
            TableLayoutPanel t = Grid();
            // The boxes start from policy, which is read whether or not the form has admin rights.
            Wide(t, Note("What people without administrator rights can do on this computer. Administrators running the app as administrator are never restricted.", Level.Info));

            cLock = new CheckBox { Text = "Lock the monitoring settings (only administrators can change them)", AutoSize = true, Checked = policy.LockSettings };
            cFan = new CheckBox { Text = "Allow BIOS fan changes from the Cooling tab", AutoSize = true, Checked = policy.AllowFanControl };
            cExit = new CheckBox { Text = "Allow users to close the app from the notification area", AutoSize = true, Checked = policy.AllowExit };
            cRescue = new CheckBox { Text = "Allow users to rescue their own files from a failing drive", AutoSize = true, Checked = policy.AllowRescue };
            cProtect = new CheckBox { Text = "Allow users to keep a copy of their folders on another drive (File protection)", AutoSize = true, Checked = policy.AllowFileProtection };
            // Gives the five policy boxes the same margin, each on its own full-width row.
            foreach (CheckBox b in new[] { cLock, cFan, cExit, cRescue, cProtect })
            {
                b.Margin = new Padding(S(3), S(4), S(3), S(4));
                Wide(t, b);
            }
            Wide(t, Note("Rescue and File protection only copy files the user can already open. Turn File protection off if your rules don't allow copies on other drives, or if you back the computers up another way; files on damaged areas are still listed and reported. Closing the app doesn't stop the background agent.", Level.Info));
            return t;
        }

        // ---------------------------------------------------------------- deployment

        private Control DeploymentPage()
        {
            TableLayoutPanel t = Grid();
            LicenseInfo info = Licensing.Current;
            lblLicense = new Label
            {
                AutoSize = true, MaximumSize = new System.Drawing.Size(S(660), 0), UseMnemonic = false,
                Margin = new Padding(S(3), S(3), S(3), S(10)),
                Text = info == null ? ""
                    : "License: " + info.Customer + ", " + info.Seats + (info.Seats == 1 ? " computer, key " : " computers, key ") + info.MaskedKey +
                      (info.Expires.HasValue ? ", ends " + info.Expires.Value.ToLocalTime().ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : "") + "."
            };
            Wide(t, lblLicense);
            Wide(t, Note("To set up other computers the same way: export these settings to a file protected by a passphrase, then run the deployment script on each computer (or through Intune, Group Policy or your RMM tool). The script installs the app to Program Files, activates it, imports the settings and installs the background agent."));

            // Disabled without admin rights. Export also calls SaveAll, which refuses in that
            // case.
            FluentButton export = new FluentButton("Export settings...", ButtonKind.Primary, "\uE74E") { Enabled = admin };
            export.Click += (s, e) => Export();
            Wide(t, export);

            // Points one folder above the executable's folder, then into deploy. If
            // GetDirectoryName returns null, the path becomes relative. The ".." is only resolved
            // later, by GetFullPath in the folder button.
            string script = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath) ?? "", "..", "deploy", "Install-StorageHealthMonitor.ps1");
            // Read-only sample commands for the reader to copy. Nothing in this box is run.
            TextBox help = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                Height = S(120),
                Width = S(720),
                Font = new System.Drawing.Font("Consolas", 9.5f),
                ScrollBars = ScrollBars.Vertical,
                BackColor = Theme.Surface2,
                BorderStyle = BorderStyle.None,
                Text =
                    "# On each computer, as administrator, from the folder with the app and the script:\r\n" +
                    "$env:SHM_CONFIG_PASSPHRASE = '<the passphrase>'\r\n" +
                    ".\\Install-StorageHealthMonitor.ps1 -LicenseKey SHMB-XXXXX-XXXXX-XXXXX-XXXXX -ConfigFile .\\office-settings.shmcfg\r\n" +
                    "# Check one computer from an RMM script: StorageHealthMonitor.exe /report C:\\Temp\\drives.json (exit 0 OK, 1 attention, 2 problem)"
            };
            Wide(t, help);

            FluentButton folder = new FluentButton("Open the deployment folder", ButtonKind.Secondary, "\uE8B7");
            // Opens the folder that contains the script, with the path normalised to an absolute
            // one.
            folder.Click += (s, e) => Shell.OpenFolder(Path.GetFullPath(Path.GetDirectoryName(script)));
            Wide(t, folder);

            return t;
        }

        private void Export()
        {
            // The order is: save, ask for the passphrase twice, choose the file, then write.
            // Cancelling either prompt, or the file dialog, stops quietly with no message.
            if (!SaveAll(false)) return;
            string pass = Prompt("Choose a passphrase (at least 10 characters). You'll need it on the other computers.");
            if (pass == null) return;
            // The length is checked before the second prompt, so a short passphrase is never asked
            // for twice. Spaces count, because Prompt returns the text untrimmed.
            if (pass.Length < 10) { MessageBox.Show(this, "The passphrase needs at least 10 characters.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            string again = Prompt("Type the passphrase again.");
            if (again == null) return;
            if (pass != again) { MessageBox.Show(this, "The passphrases don't match.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

            using (SaveFileDialog dialog = new SaveFileDialog { Filter = "Quarotix settings (*.shmcfg)|*.shmcfg", FileName = "office-settings.shmcfg" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // Uses the settings copied to the machine agent folder when a settings.xml
                    // exists there; otherwise it uses the current user's settings. Any failure
                    // from loading or exporting is shown as "Export failed".
                    bool loadMachine = File.Exists(Path.Combine(MachinePaths.AgentFolder, "settings.xml"));
                    ConfigTransfer.Export(dialog.FileName, pass, cfg, policy, AppSettings.LoadFrom(loadMachine ? MachinePaths.AgentFolder : AppSettings.UserDataFolder));
                    ActivityLog.Write(Level.Info, "Settings", "", "Business settings exported", Path.GetFileName(dialog.FileName));
                    MessageBox.Show(this, "Exported. Mail passwords and webhook addresses in the file are encrypted with the passphrase.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex) { MessageBox.Show(this, "Export failed: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            }
        }

        /// <summary>
        /// Returns the typed text as entered, or null when the user cancels or closes the dialog.
        /// AcceptButton makes Enter confirm, and CancelButton makes Escape cancel.
        /// </summary>
        private string Prompt(string text)
        {
            using (Form dialog = new Form
            {
                Text = "Passphrase",
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false, MaximizeBox = false,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(S(12)),
                Font = Font
            })
            using (FlowLayoutPanel panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true })
            using (TextBox box = new TextBox { Width = S(320), UseSystemPasswordChar = true })
            using (Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true })
            using (Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true })
            using (FlowLayoutPanel row = new FlowLayoutPanel { AutoSize = true, Margin = Padding.Empty })
            {
                row.Controls.AddRange(new Control[] { ok, cancel });
                panel.Controls.AddRange(new Control[]
                {
                    new Label { Text = text, AutoSize = true, MaximumSize = new System.Drawing.Size(S(340), 0) },
                    box, row
                });
                dialog.Controls.Add(panel);
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;
                // ShowDialog blocks until the dialog closes. The using blocks then dispose the
                // dialog and its controls after the text has been read.
                return dialog.ShowDialog(this) == DialogResult.OK ? box.Text : null;
            }
        }

        // ---------------------------------------------------------------- save

        private bool SaveAll(bool announce)
        {
            // Returns false silently without admin rights. Callers treat false as "stop" without
            // showing anything more.
            if (!admin) return false;
            string problem = CheckInput();
            if (problem != null) { MessageBox.Show(this, problem, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return false; }

            // Every field is copied into cfg before anything is written to disk. If Save then
            // throws, cfg in memory holds the new values while the file keeps the previous ones.
            cfg.OfficeName = tbOffice.Text.Trim();
            cfg.SupportContact = tbContact.Text.Trim();
            cfg.ServiceEmail = cService.Checked;
            cfg.EmailEnabled = cEmail.Checked;
            cfg.SmtpHost = tbHost.Text.Trim();
            cfg.SmtpPort = (int)nPort.Value;
            cfg.SmtpTls = cTls.Checked;
            cfg.SmtpUser = tbUser.Text.Trim();
            // Each secret falls back to its current in-memory value when its box still shows the
            // placeholder.
            cfg.SmtpPassword = SecretValue(tbPassword, cfg.SmtpPassword);
            cfg.From = tbFrom.Text.Trim();
            cfg.To = tbTo.Text.Trim();
            cfg.TeamsWebhook = SecretValue(tbTeams, cfg.TeamsWebhook);
            cfg.SlackWebhook = SecretValue(tbSlack, cfg.SlackWebhook);
            cfg.Webhook = SecretValue(tbWebhook, cfg.Webhook);
            cfg.EventLog = cEventLog.Checked;
            // Index 1 stores Critical, and index 0 stores Warning.
            cfg.MinimumLevel = cbLevel.SelectedIndex == 1 ? Level.Critical : Level.Warning;
            cfg.SendAllClear = cAllClear.Checked;
            cfg.IncludeUserName = cUserName.Checked;
            cfg.WeeklySummary = cSummary.Checked;
            cfg.TestEveryWeeks = (int)nTestWeeks.Value;
            cfg.SummaryDay = (DayOfWeek)cbDay.SelectedItem;
            cfg.SummaryHour = (int)nHour.Value;

            // A new object is built from the check boxes; the old policy object is not modified.
            policy = new Policy
            {
                LockSettings = cLock.Checked,
                AllowFanControl = cFan.Checked,
                AllowExit = cExit.Checked,
                AllowRescue = cRescue.Checked,
                AllowFileProtection = cProtect.Checked
            };

            try
            {
                cfg.Save();
                policy.Save();
                // The event source is registered only when event-log alerts are on. It sits inside
                // the try, so a failure there counts as a failed save and skips the activity log
                // entry.
                if (cfg.EventLog) Notifier.EnsureEventSource();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Saving failed: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // The log line records only a summary: the two email switches, the event log, the
            // lock, and fan control.
            ActivityLog.Write(Level.Info, "Settings", "", "Business settings changed",
                "Quarotix email " + (cfg.ServiceEmail ? "on" : "off") + ", own mail server " + (cfg.EmailEnabled ? "on" : "off") +
                ", event log " + (cfg.EventLog ? "on" : "off") + ", settings " + (policy.LockSettings ? "locked" : "unlocked") +
                ", fan control " + (policy.AllowFanControl ? "allowed" : "off") + ".");
            // When the agent is missing, an install hint is appended to the message.
            if (announce)
                MessageBox.Show(this, "Saved." + (AgentManager.IsInstalled() ? "" : " Install the background agent so alerts are sent."), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return true;
        }

        private string CheckInput()
        {
            // Returns the first problem found as a message, or null when everything passes. The
            // mail fields are checked only while the own-mail-server box is ticked, so they can
            // hold anything while it is off.
            if (cEmail.Checked)
            {
                if (tbHost.Text.Trim().Length == 0) return "Enter the mail server.";
                if (tbTo.Text.Trim().Length == 0) return "Enter at least one address to send to.";
                if ((int)nPort.Value == 465) return "Port 465 isn't supported. Use port 587, which encrypts with STARTTLS.";
                // A user name without STARTTLS is refused, even if the password box is empty.
                if (!cTls.Checked && tbUser.Text.Trim().Length > 0) return "A mail password can't be sent without encryption. Turn on \"Encrypt (STARTTLS)\".";
                // To and From are joined and then split on both semicolons and commas. An empty
                // From adds no entry, so only To must be non-empty. For example, "it@office; bob"
                // fails on "bob" with the invalid address message.
                string[] all = (tbTo.Text + ";" + tbFrom.Text).Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string a in all.Select(x => x.Trim()).Where(x => x.Length > 0))
                {
                    try { new System.Net.Mail.MailAddress(a); }
                    catch (FormatException) { return "\"" + a + "\" isn't a valid email address."; }
                }
            }
            foreach (TextBox box in new[] { tbTeams, tbSlack, tbWebhook })
            {
                string value = box.Text.Trim();
                // Empty boxes and untouched placeholders are skipped, so a stored address is not
                // checked again here.
                if (value.Length == 0 || value == Unchanged) continue;
                // The address must be absolute and use https, except that any scheme is allowed
                // when the host is loopback. An http address to localhost passes, while an http
                // address to any other host is refused.
                if (!Uri.TryCreate(value, UriKind.Absolute, out Uri uri) || (uri.Scheme != Uri.UriSchemeHttps && !uri.IsLoopback))
                    return "Webhook addresses must start with https://";
            }
            return null;
        }
    }
}
