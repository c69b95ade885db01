/*
 * Runs the main window: a left navigation rail, a header with the page title, subtitle and action
 * buttons, and a content host in which one page panel is visible at a time. Build creates the
 * pages once and keeps them in a dictionary keyed by page name. ShowPage switches which one is
 * visible, rewrites the header text and starts or stops the cooling timer. Work that reaches
 * beyond the window goes out through events the owner subscribes to: check now, settings, restart
 * with full access, test notification, exit and hidden to tray. Closing is caught twice, at the
 * system close command in WndProc and in OnFormClosing, so the window hides to the tray or asks
 * the owner to exit unless AllowClose is set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace StorageHealthMonitor
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Replaced as a whole by ApplySettings. It is read on every refresh for units, thresholds
        /// and close-to-tray, and the fan code also writes to it and saves it directly.
        /// </summary>
        private AppSettings settings;
        /// <summary>
        /// The latest check result. It is null until the first ShowSnapshot, and while it is null
        /// the report, rescue and drive-test actions either return early or ask the user to wait.
        /// </summary>
        private SystemSnapshot snapshot;
        /// <summary>
        /// Ratio of the screen's horizontal DPI to 96, fixed for the window's life; for example,
        /// 144 DPI gives 1.5.
        /// </summary>
        private readonly float scale;
        /// <summary>
        /// Set by SetBusy while a check runs; it changes only the nav status text and the Check now
        /// button.
        /// </summary>
        private bool busy;

        // Layout
        private NavRail nav;
        private Panel header;
        private Panel host;
        private Label lblTitle;
        private Label lblSubtitle;
        private FluentButton btnCheck;
        private FluentButton btnReport;
        private FluentButton btnMore;
        private FluentButton btnAccess;
        /// <summary>
        /// Whether the header shows the Allow full access button. It starts from the process's own
        /// elevation, and UpdateOverview syncs it with each snapshot and re-lays the header when it
        /// changes.
        /// </summary>
        private bool showAccess;
        /// <summary>
        /// Stays null until AttachProtection. The protection page, the overview's protection bar
        /// and its action all depend on it.
        /// </summary>
        private ProtectionService protection;
        private ProtectionPage protectionPage;

        // Overview
        private Panel overviewPage;
        private InfoBar accessBar;
        private InfoBar protectBar;
        private InfoBar updateBar;
        private InfoBar trialBar;
        /// <summary>
        /// Release offered in the update bar. A non-null value is what makes LayoutOverview place
        /// the bar; HideUpdate clears it.
        /// </summary>
        private ReleaseInfo offeredUpdate;
        /// <summary>
        /// True while an install is in progress, so a second click on the update bar's button does
        /// not start a second install.
        /// </summary>
        private bool updating;
        public event Action<ReleaseInfo> InstallUpdateRequested;
        public event EventHandler CheckForUpdatesRequested;
        private StatusHero hero;
        private SectionHeader secDrives;
        private SectionHeader secGlance;
        private SectionHeader secActivity;
        private GlanceTile tileEmail;
        private GlanceTile tileAccess;
        private GlanceTile tileStartup;
        private GlanceTile tileLicense;
        private Card activityCard;
        private ActivityPreview activity;
        private FluentButton btnAllActivity;
        /// <summary>
        /// Rebuilt from scratch by each UpdateOverview. The number of cards also decides whether
        /// the overview may use three columns.
        /// </summary>
        private readonly List<DriveCard> driveCards = new List<DriveCard>();
        /// <summary>
        /// Key of the drive the hero banner is about, or empty when no drive needs attention; both
        /// hero buttons act on it.
        /// </summary>
        private string heroDrive = "";

        // Drives page
        private DriveSelector selector;
        private TabStrip detailStrip;
        private Card detailCard;
        /// <summary>
        /// Key of the drive shown on the Drives page. It survives a new snapshot while that drive
        /// is still listed; otherwise FillDrives resets it to the first drive.
        /// </summary>
        private string selectedKey = "";
        private ListView lvHealth, lvVolumes, lvDriveEvents, lvDetails;
        private ListView lvAlerts, lvEvents;
        private DetailOverview overview;
        private Chart chartTemp, chartHealth;
        private ComboBox cbRange, cbEventFilter;
        private Label lblHistory;
        /// <summary>
        /// Index-aligned with the tabs of detailStrip: the view at position i is the one made
        /// visible when tab i is selected.
        /// </summary>
        private readonly List<Control> detailViews = new List<Control>();

        // Log page
        private ComboBox cbLogFilter;
        private Label lblLog;
        /// <summary>
        /// Entries as returned by ActivityLog.Load. FillLog shows them in reverse order, and
        /// ShowLog takes the last five for the overview preview.
        /// </summary>
        private List<LogEntry> logEntries = new List<LogEntry>();
        /// <summary>
        /// Start of monitoring, shown as "kept since" under the log when known.
        /// </summary>
        private DateTime? monitoringSince;
        /// <summary>
        /// Extra status line under the nav status. CopyReport also uses it to report whether the
        /// clipboard write worked.
        /// </summary>
        private string monitorText = "";

        // Cooling
        private Label lblHardware;
        private ListView lvSensors;
        private FlowLayoutPanel fanPanel;
        private TextBox tbBiosPassword;
        /// <summary>
        /// Polls the sensors every two seconds, but runs only while the window is visible and the
        /// Cooling page is shown.
        /// </summary>
        private Timer coolingTimer;
        private HardwareInfo hardware;
        private LoadMeter meter;
        /// <summary>
        /// Set while a sensor read is in flight; RefreshSensors returns early while it is set, so
        /// slow reads do not pile up on each two-second tick.
        /// </summary>
        private bool readingSensors;
        /// <summary>
        /// Set while the hardware description is being read in the background, so that LoadHardware
        /// does not start a second read.
        /// </summary>
        private bool loadingHardware;
        /// <summary>
        /// Slider panel for the writable numeric fan setting, or null when there is none. Without
        /// it, the fan-watch checks do nothing.
        /// </summary>
        private FanSpeedPanel fanSpeed;
        /// <summary>
        /// State of the one-minute watch after a fan change: whether it is running, the old and new
        /// percentages, and how many fan readings have arrived.
        /// </summary>
        private bool fanWatching;
        private int fanWatchFrom, fanWatchTo, fanWatchSamples;
        /// <summary>
        /// Fan RPM and CPU temperature when the watch began, plus the latest of each.
        /// ApplyFanSetting copies the latest values into the start values.
        /// </summary>
        private double? fanWatchStartRpm, fanWatchStartTemp, lastFanRpm, lastCpuTemp;
        private DateTime fanWatchUntil;
        private FanSetting fanWatchSetting;

        // Pages and forms
        private readonly Dictionary<string, Control> pages = new Dictionary<string, Control>();
        /// <summary>
        /// Key of the page shown now. UpdateSubtitle and the cooling timer check it.
        /// </summary>
        private string page = "overview";
        /// <summary>
        /// Title and subtitle for each page key. ShowPage indexes this table directly, so every key
        /// added to pages needs an entry here. The overview's empty subtitle is replaced by a live
        /// status in UpdateSubtitle.
        /// </summary>
        private static readonly Dictionary<string, string[]> Titles = new Dictionary<string, string[]>
        {
            { "overview", new[] { "Overview", "" } },
            { "drives", new[] { "Drives", "Health, wear, volumes and history for each drive." } },
            { "protection", new[] { "File protection", "A copy of your important folders on another drive, and the files on damaged areas copied to safety and moved to healthy parts." } },
            { "cooling", new[] { "Cooling", "Temperatures, fans and the fan speed this computer allows." } },
            { "log", new[] { "Activity log", "Every alert, fan change, rescue and setting change since monitoring began." } },
            { "events", new[] { "Windows events", "Storage warnings and errors from the Windows System log." } }
        };

        /// <summary>
        /// Each secondary window is kept as a single instance; the FormClosed handlers set the
        /// field back to null so the next request builds a new one.
        /// </summary>
        private RescueForm rescueForm;
        private DriveTestForm testForm;
        private BusinessForm businessForm;
        /// <summary>
        /// Re-entrancy guard for LayoutOverview, whose own bounds and scroll-size changes can raise
        /// Resize again.
        /// </summary>
        private bool laying;
        /// <summary>
        /// Mirrors whether the trial bar is in use. LayoutOverview checks this flag, not the bar's
        /// Visible property, when deciding whether to place it.
        /// </summary>
        private bool trialShown;

        // Message to a second instance asking it to come to the front.
        public static readonly int ShowMessage = Native.RegisterWindowMessage("StorageHealthMonitor.Show");

        /// <summary>
        /// Takes the settings first, because the page builders read them (for example, for units)
        /// while Build runs.
        /// </summary>
        public MainForm(AppSettings settings)
        {
            this.settings = settings;
            // Reads the DPI once from the screen's device context, with no window yet. Every size
            // later goes through S with this value.
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) scale = g.DpiX / 96f;
            Build();
        }

        // A pixel value written for 96 DPI, scaled to this screen.
        private int S(int px)
        {
            // Rounds to the nearest pixel; for example, at scale 1.25 S(36) = 45, and at 1.5 S(36)
            // = 54.
            return (int)Math.Round(px * scale);
        }

        /// <summary>
        /// Sets up the window, builds the nav and header, builds every page into the host, and then
        /// shows the overview. The order matters because ShowPage at the end uses nav and lblTitle.
        /// </summary>
        private void Build()
        {
            // The trial suffix takes priority; otherwise the edition name is appended unless there
            // is no edition.
            Text = "Keepwell" + (Licensing.IsTrial ? " (free trial)"
                : Licensing.Edition == Edition.None ? "" : " " + Licensing.EditionName);
            Icon = AppIcons.App;
            Font = Ui.Body;
            // Sizes are already multiplied by S, so WinForms' own automatic scaling would scale
            // them a second time.
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(S(1260), S(840));
            MinimumSize = new Size(S(1000), S(640));
            BackColor = Ui.Canvas;
            // Lets the form see key presses before the focused control does.
            KeyPreview = true;

            BuildNav();
            BuildHeader();

            // The host fills whatever the nav and header leave, and its padding gives the page
            // margins.
            host = new Panel { Dock = DockStyle.Fill, BackColor = Ui.Canvas, Padding = new Padding(S(36), S(4), S(36), S(28)) };
            // The protection page is not built here; AttachProtection adds it to pages and host
            // later, once a ProtectionService exists.
            pages["overview"] = BuildOverview();
            pages["drives"] = BuildDrivesPage();
            pages["cooling"] = BuildCoolingPage();
            pages["log"] = BuildLogPage();
            pages["events"] = BuildEventsPage();
            // Every page fills the host and starts hidden, so switching pages is only a matter of
            // visibility.
            foreach (Control p in pages.Values)
            {
                p.Dock = DockStyle.Fill;
                p.Visible = false;
                host.Controls.Add(p);
            }
            pages["overview"].Visible = true;

            // Docking is applied in reverse order of adding. The nav, added last, takes the full
            // left height; the header spans the remaining top; and the host fills the rest.
            Controls.Add(host);
            Controls.Add(header);
            Controls.Add(nav);

            // Hiding to the tray changes Visible, and that stops the cooling timer through
            // CoolingVisibilityChanged.
            VisibleChanged += (s, e) => CoolingVisibilityChanged();
            ShowPage("overview");
        }

        private void BuildNav()
        {
            // The rail shows the edition name, or nothing when there is no edition.
            nav = new NavRail { Dock = DockStyle.Left, Width = S(248), Edition = Licensing.Edition == Edition.None ? "" : Licensing.EditionName };
            nav.Items.Add(new NavItem { Key = "overview", Text = "Overview", Glyph = "\uE80F" });   // Home
            nav.Items.Add(new NavItem { Key = "drives", Text = "Drives", Glyph = "\uEDA2" });      // HardDrive
            nav.Items.Add(new NavItem { Key = "protection", Text = "File protection", Glyph = "\uE8A6" }); // OurBeaches
            nav.Items.Add(new NavItem { Key = "cooling", Text = "Cooling", Glyph = "\uE9CA" });    // Temperature
            nav.Items.Add(new NavItem { Key = "rescue", Text = "Rescue data", Glyph = "\uE777" });  // Download
            nav.Items.Add(new NavItem { Key = "log", Text = "Activity log", Glyph = "\uE81C" });    // History
            nav.Items.Add(new NavItem { Key = "events", Text = "Windows events", Glyph = "\uE9F9" }); // ReportHacked
            // The business entry exists only for business licences. Footer items are grouped at
            // the bottom of the rail.
            if (Licensing.IsBusiness) nav.Items.Add(new NavItem { Key = "business", Text = "Business settings", Glyph = "\uE7EF", Footer = true });
            nav.Items.Add(new NavItem { Key = "account", Text = "Account and alerts", Glyph = "\uE77B", Footer = true }); // Contact
            nav.Items.Add(new NavItem { Key = "settings", Text = "Settings", Glyph = "\uE713", Footer = true });
            nav.Items.Add(new NavItem { Key = "help", Text = "Help and about", Glyph = "\uE897", Footer = true });
            nav.Selected = "overview";
            // NavClicked decides whether a key switches to a page or opens a dialog or menu.
            nav.ItemClicked += NavClicked;
        }

        private void BuildHeader()
        {
            header = new Panel { Dock = DockStyle.Top, Height = S(96), BackColor = Ui.Canvas };
            lblTitle = new Label { AutoSize = true, Font = Ui.Title, ForeColor = Ui.Text, Location = new Point(S(36), S(24)), UseMnemonic = false, BackColor = Ui.Canvas };
            // Placed under the title using the title font's height, so the gap follows the font
            // size. UseMnemonic is false on both labels so an ampersand shows as itself.
            lblSubtitle = new Label { AutoSize = true, Font = Ui.Body, ForeColor = Ui.Secondary, Location = new Point(S(38), S(24) + Ui.Title.Height + S(2)), UseMnemonic = false, BackColor = Ui.Canvas };

            btnCheck = new FluentButton("Check now", ButtonKind.Secondary, "\uE72C"); // Refresh
            // The header buttons only raise events or open menus; the owner does the work.
            btnCheck.Click += (s, e) => Raise(CheckNowRequested);
            btnReport = new FluentButton("Report", ButtonKind.Secondary, "\uE8A5"); // Share
            btnReport.Click += (s, e) => ShowMenu(btnReport, ReportMenu());
            btnMore = new FluentButton("", ButtonKind.Subtle, "\uE712") { MinimumSize = new Size(S(36), S(32)) }; // More
            btnMore.Click += (s, e) => ShowMenu(btnMore, MoreMenu());
            new ToolTip().SetToolTip(btnMore, "More");
            new ToolTip().SetToolTip(btnCheck, "Check all drives now (F5)");
            // Starts from this process's elevation; UpdateOverview later overrides it from each
            // snapshot.
            showAccess = !Collector.IsElevated();
            btnAccess = new FluentButton("Allow full access", ButtonKind.Primary, "") { Shield = true, Visible = showAccess };
            btnAccess.Click += (s, e) => Raise(RestartElevatedRequested);
            new ToolTip().SetToolTip(btnAccess, "Restart the app with full access, so every check runs. Windows asks you once.");
            header.Controls.AddRange(new Control[] { lblTitle, lblSubtitle, btnAccess, btnCheck, btnReport, btnMore });
            // Buttons are right-aligned, so they must be re-placed on every header resize.
            header.Resize += (s, e) => LayoutHeader();
        }

        /// <summary>
        /// Places the header buttons right to left from the right margin, skipping the access
        /// button when it is hidden. For example, with a 1000 px header at scale 1, x starts at
        /// 964; a 36 px More button goes to 928, and the next button ends at 920.
        /// </summary>
        private void LayoutHeader()
        {
            int x = header.Width - S(36);
            foreach (FluentButton b in new FluentButton[] { btnMore, btnReport, btnCheck, btnAccess })
            {
                if (b == btnAccess && !showAccess) continue;
                Size s = b.PreferredSize;
                x -= s.Width;
                // Every button shares the same top, and its size comes from PreferredSize, so a
                // text change (such as "Checking...") is only reflected after another layout.
                b.SetBounds(x, S(30), s.Width, s.Height);
                x -= S(8);
            }
        }

        /// <summary>
        /// An unknown key is ignored, so "protection" does nothing until AttachProtection has
        /// registered that page.
        /// </summary>
        private void ShowPage(string key)
        {
            if (!pages.ContainsKey(key)) return;
            page = key;
            // Hides every other page, so only one page is visible at a time.
            foreach (KeyValuePair<string, Control> p in pages) p.Value.Visible = p.Key == key;
            nav.Selected = key;
            lblTitle.Text = Titles[key][0];
            UpdateSubtitle();
            // Starts the cooling timer on the Cooling page and stops it everywhere else.
            CoolingVisibilityChanged();
        }

        /// <summary>
        /// For the overview, builds a status line such as "Last checked today at 14:05 · 3 drives
        /// monitored". It lowercases the leading day word from ActivityPreview.When and counts only
        /// non-virtual drives, so one drive reads "1 drive". Other pages use their fixed subtitle.
        /// </summary>
        private void UpdateSubtitle()
        {
            if (page == "overview")
                lblSubtitle.Text = snapshot == null ? "Checking the drives..."
                    : "Last checked " + ActivityPreview.When(snapshot.Time).Replace("Today ", "today at ").Replace("Yesterday ", "yesterday at ")
                      + "  ·  " + snapshot.Drives.Count(d => !d.IsVirtual) + " drive" + (snapshot.Drives.Count(d => !d.IsVirtual) == 1 ? "" : "s") + " monitored";
            else
                lblSubtitle.Text = Titles[page][1];
        }

        /// <summary>
        /// Keys without their own case go to ShowPage. "rescue", "settings", "account", "business"
        /// and "help" open a window, raise an event or show a menu instead of switching pages.
        /// </summary>
        private void NavClicked(string key)
        {
            switch (key)
            {
                case "rescue": OpenRescue(selectedKey, false); break;
                case "settings": Raise(SettingsRequested); break;
                case "account":
                    // The dialog may change the licence or alert settings, so the last snapshot is
                    // redrawn afterwards.
                    using (SetupForm f = new SetupForm(SetupMode.Account)) f.ShowDialog(this);
                    ShowSnapshotAgain();
                    break;
                case "business":
                    OpenBusiness();
                    break;
                case "help":
                    ShowMenu(null, HelpMenu());
                    break;
                default:
                    ShowPage(key);
                    break;
            }
        }

        /// <summary>
        /// Redraws everything from the last snapshot; it does nothing before the first check.
        /// </summary>
        public void ShowSnapshotAgain()
        {
            if (snapshot != null) ShowSnapshot(snapshot);
        }

        /// <summary>
        /// Styles and shows a menu that is built fresh for each click, and disposes it after it
        /// closes.
        /// </summary>
        private void ShowMenu(Control anchor, ContextMenuStrip menu)
        {
            MenuRenderer.Apply(menu);
            // The dispose is posted instead of run directly, so the menu is not destroyed while
            // its own Closed event is still being raised.
            menu.Closed += (s, e) => BeginInvoke(new Action(menu.Dispose));
            // With an anchor, the menu's right edge lines up with the button's right edge, 4 px
            // below it. Without one (the help menu), it opens just above the rail's bottom area.
            if (anchor != null)
                menu.Show(anchor, new Point(anchor.Width - menu.PreferredSize.Width, anchor.Height + S(4)));
            else
                menu.Show(nav, new Point(S(16), nav.Height - S(76) - menu.PreferredSize.Height - S(4)));
        }

        private ContextMenuStrip ReportMenu()
        {
            // The shortcut texts are only for display; ProcessCmdKey handles the actual keys.
            return new ContextMenuStrip
            {
                Items =
                {
                    new ToolStripMenuItem("Copy report", null, (s, e) => CopyReport()) { ShortcutKeyDisplayString = "Ctrl+Shift+C" },
                    new ToolStripMenuItem("Save report...", null, (s, e) => SaveReport()) { ShortcutKeyDisplayString = "Ctrl+S" },
                    new ToolStripSeparator(),
                    new ToolStripMenuItem("Export drive history (CSV)...", null, (s, e) => ExportHistory()),
                    new ToolStripMenuItem("Export activity log (CSV)...", null, (s, e) => ExportLog()),
                }
            };
        }

        private ContextMenuStrip MoreMenu()
        {
            ContextMenuStrip menu = new ContextMenuStrip();
            // Prefers the elevation recorded in the snapshot and falls back to a live check before
            // the first snapshot.
            bool elevated = snapshot != null ? snapshot.Elevated : Collector.IsElevated();
            if (!elevated)
                menu.Items.Add(new ToolStripMenuItem("Allow full access (restart as administrator)", SystemIcons.Shield.ToBitmap(), (s, e) => Raise(RestartElevatedRequested)));
            menu.Items.Add(new ToolStripMenuItem("Send a test notification", null, (s, e) => Raise(TestNotificationRequested)));
            menu.Items.Add(new ToolStripMenuItem("Open data folder", null, (s, e) => OpenDataFolder()));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(new ToolStripMenuItem("Settings...", null, (s, e) => Raise(SettingsRequested)) { ShortcutKeyDisplayString = "Ctrl+," });
            // The exit item is left out when a policy applies and does not allow exit.
            if (!Policy.Applies || Policy.Current.AllowExit)
            {
                menu.Items.Add(new ToolStripSeparator());
                menu.Items.Add(new ToolStripMenuItem("Exit Keepwell", null, (s, e) => Raise(ExitRequested)));
            }
            return menu;
        }

        private ContextMenuStrip HelpMenu()
        {
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add(new ToolStripMenuItem("How health, life expectancy and risk are worked out", null, (s, e) => ShowHelp()));
            menu.Items.Add(new ToolStripMenuItem("License...", null, (s, e) =>
            {
                using (ActivationForm f = new ActivationForm(false)) f.ShowDialog(this);
                ShowSnapshotAgain();
            }));
            // The buy entry is offered only during a trial or without a licence.
            if (Licensing.IsTrial || !Licensing.Licensed)
                menu.Items.Add(new ToolStripMenuItem("Buy a license", null, (s, e) => Editions.OpenBuy(this, false)));
            menu.Items.Add(new ToolStripMenuItem("Check for updates", null, (s, e) => Raise(CheckForUpdatesRequested)));
            menu.Items.Add(new ToolStripMenuItem("About Keepwell", null, (s, e) => ShowAbout()));
            return menu;
        }

        private void OpenBusiness()
        {
            // Reuses an open business window instead of opening a second one.
            if (businessForm != null && !businessForm.IsDisposed) { businessForm.Activate(); return; }
            businessForm = new BusinessForm();
            businessForm.RestartElevatedRequested += (s, e) => Raise(RestartElevatedRequested);
            // Clearing the field on close lets the next click build a new window.
            businessForm.FormClosed += (s, e) => businessForm = null;
            businessForm.Show(this);
        }

        private void ShowAbout()
        {
            // Shows the licence line only when there is licence info: trial end for a trial,
            // otherwise the customer and masked key.
            LicenseInfo l = Licensing.Current;
            MessageBox.Show(this,
                "Keepwell " + Licensing.EditionName + " " + Application.ProductVersion + "\r\n" +
                "Drive health, file protection and data rescue for Windows\r\n" +
                (l != null && Licensing.IsTrial ? "Free trial until " + l.EndsText + "\r\n"
                 : l != null ? "Licensed to " + l.Customer + " (" + l.MaskedKey + ")\r\n" : "") +
                "Published by Sample Software Ltd.\r\n\r\n" +
                "Watches the health of the drives in this PC, keeps a copy of your important files, and warns you about problems.\r\n" +
                "It never repairs or reformats a drive. It writes only where you allow it: the copies of your files, files rescued or recovered to another drive, the write test you start, and moving files off damaged parts of a drive (which you can turn off).\r\n\r\n" +
                "Settings, history and the log are stored in:\r\n" + AppSettings.UserDataFolder,
                "About", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        protected override void OnLoad(EventArgs e)
        {
            // Fits the window to the screen before base.OnLoad raises Load.
            Ui.FitToScreen(this);
            base.OnLoad(e);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Lets the registered show message through Windows' message filtering for this window,
            // so another instance running at a lower integrity level can still reach it when this
            // one is elevated.
            Native.ChangeWindowMessageFilterEx(Handle, ShowMessage, Native.AllowMessage, IntPtr.Zero);
            Ui.StyleTitleBar(this);
        }

        protected override void WndProc(ref Message m)
        {
            // A second instance sends this registered message; the window comes forward without
            // switching pages.
            if (m.Msg == ShowMessage)
            {
                ShowAndActivate(false);
                return;
            }
            // The low four bits of a system command's WParam are used by Windows, so they are
            // masked off before comparing with SC_CLOSE. With close-to-tray on and AllowClose off,
            // the window hides instead of closing.
            if (m.Msg == Native.WM_SYSCOMMAND && ((int)m.WParam & 0xFFF0) == Native.SC_CLOSE && !AllowClose && settings.CloseToTray)
            {
                Hide();
                Raise(HiddenToTray);
                return;
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// The owner sets this before a real shutdown of the app; while it is false, a user close
        /// is turned into hide or exit.
        /// </summary>
        public bool AllowClose;
        public event EventHandler CheckNowRequested;
        public event EventHandler SettingsRequested;
        public event EventHandler RestartElevatedRequested;
        public event EventHandler TestNotificationRequested;
        public event EventHandler ExitRequested;
        public event EventHandler HiddenToTray;

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only user-initiated closes are intercepted; other close reasons fall through to the
            // base handler. The close is always cancelled here, and either the tray or the owner's
            // exit path takes over.
            if (!AllowClose && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                if (settings.CloseToTray)
                {
                    Hide();
                    Raise(HiddenToTray);
                }
                else
                    Raise(ExitRequested);
                return;
            }
            base.OnFormClosing(e);
        }


        /// <summary>
        /// Form-wide shortcuts that work whichever control has focus; returning true stops the key
        /// from reaching that control.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            switch (keyData)
            {
                case Keys.F5:
                    Raise(CheckNowRequested);
                    return true;
                case Keys.S | Keys.Control:
                    SaveReport();
                    return true;
                case Keys.R | Keys.Control:
                    // Ctrl+R opens rescue for the drive selected on the Drives page, or with an
                    // empty key before any drive has been chosen.
                    OpenRescue(selectedKey, false);
                    return true;
                case Keys.C | Keys.Control | Keys.Shift:
                    CopyReport();
                    return true;
                case Keys.Oemcomma | Keys.Control:
                    Raise(SettingsRequested);
                    return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
