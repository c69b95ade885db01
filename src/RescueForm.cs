/*
 * Runs the rescue window's first tab, which copies chosen folders, or a whole drive as an image,
 * from a failing drive to a folder on another disk. Selecting a drive runs DriveChanged,
 * ModeChanged and CheckDestination in turn; together they refill the source list, suggest a
 * destination and enable Start only when the inputs are valid. StartRescue hands a RescueOptions
 * to a background RescueJob. A 300 ms timer then reads the job's status under its lock to update
 * the bar, counters and problem list. A thread can first look up which files lie in known bad
 * areas, and closing the window waits for a running copy to stop.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace StorageHealthMonitor
{
    /// <summary>
    /// The "Rescue data" window: copy files off a failing drive, find deleted and lost files,
    /// restore earlier versions, and other ways to get files back. The copy tab copies every
    /// readable file first, then retries the damaged areas, with a progress bar and a log.
    /// </summary>
    public partial class RescueForm : Form
    {
        /// <summary>
        /// The drives, volumes, bad areas and risk levels that the drive list, the suggestions and
        /// most destination checks are built from.
        /// </summary>
        readonly SystemSnapshot snapshot;
        /// <summary>
        /// Whether the process runs with administrator rights. Image mode, whole-disk reads and
        /// snapshot listing depend on it, and the "Allow full access" buttons are shown only
        /// without it.
        /// </summary>
        readonly bool elevated;
        /// <summary>
        /// Screen DPI divided by 96, read once in the constructor; S multiplies each pixel size by
        /// it.
        /// </summary>
        readonly float scale;

        ComboBox cbDrive;
        RadioButton rbFiles, rbImage, rbQuick, rbNormal, rbThorough;
        CheckedListBox clbSources;
        Button btnAddFolder, btnAddFiles, btnRemove, btnFind, btnBrowse, btnStart, btnSkip, btnStop, btnOpenDest, btnOpenLog, btnAdmin, btnClose;
        CheckBox cSmallFirst, cSkipSystem;
        TextBox tbDest;
        Label lblRisk, lblFind, lblImage, lblDest, lblPhase, lblCounts, lblActivity;
        ProgressBar bar;
        ListView lvProblems;
        System.Windows.Forms.Timer timer;

        /// <summary>
        /// The copy that is currently running, or null. Poll sets it back to null when the job
        /// reports finished, and the rest of the form uses that to tell that a copy is over.
        /// </summary>
        RescueJob job;
        /// <summary>
        /// When StartRescue began the job; Poll uses it for the elapsed time and the transfer rate.
        /// </summary>
        DateTime started;
        /// <summary>
        /// Short name of the drive the rescue reads from, kept for the activity-log entry written
        /// when the job finishes.
        /// </summary>
        string rescueDrive = "";
        /// <summary>
        /// How many of the job's problems are already in lvProblems; Poll adds only the ones past
        /// this count.
        /// </summary>
        int shownProblems;
        /// <summary>
        /// Set when the window was asked to close during a copy; Poll closes the window once the
        /// job has stopped.
        /// </summary>
        bool closeWhenDone;
        /// <summary>
        /// Result of the last CheckDestination. It is true only when the path wasn't empty and that
        /// check found nothing Critical.
        /// </summary>
        bool destinationOk;

        /// <summary>
        /// Reads the DPI, builds the controls, lists the drives and selects one. driveKey picks the
        /// drive, and findAffected starts the damaged-area search once the window is shown.
        /// </summary>
        public RescueForm(SystemSnapshot snapshot, bool elevated, string driveKey, bool findAffected)
        {
            this.snapshot = snapshot;
            this.elevated = elevated;
            // Reads the DPI of the screen's device context. At 120 DPI the scale is 1.25, so S(24)
            // gives 30 pixels.
            var g = Graphics.FromHwnd(IntPtr.Zero); try { scale = g.DpiX / 96f; } finally { g.Dispose(); }
            // All controls are built before the drive list is filled, because selecting a drive
            // runs handlers that touch them.
            Build();

            // Only non-virtual drives with a size above zero that are accessible are offered to
            // rescue from.
            foreach (var d in snapshot.Drives.Where(x => !x.IsVirtual && x.Size > 0 && x.Accessible))
                cbDrive.Items.Add(new DriveChoice { Drive = d });
            // Preselects the drive the caller named. If none matches, it picks the one with the
            // highest risk level, and a drive without a risk assessment counts as Good. Setting
            // SelectedItem fires DriveChanged.
            var first = cbDrive.Items.Cast<DriveChoice>().FirstOrDefault(c => c.Drive.Key == driveKey)
                        ?? cbDrive.Items.Cast<DriveChoice>().OrderByDescending(c => c.Drive.Risk == null ? Level.Good : c.Drive.Risk.Level).FirstOrDefault();
            if (first != null) cbDrive.SelectedItem = first;

            // The search for files in damaged areas waits until the window is shown, so its
            // progress appears in a visible window. The test uses btnFind's state after the drive
            // was selected.
            if (findAffected && btnFind.Enabled) Shown += delegate { FindAffected(); };
        }

        /// <summary>
        /// Scales a size given in 96-DPI pixels to the screen. Math.Round rounds halves to even, so
        /// at 144 DPI (scale 1.5) S(3) is 4 and S(5) is 8.
        /// </summary>
        int S(int px) { return (int)Math.Round(px * scale); }

        /// <summary>
        /// An entry in the source list: the path handed to the job and the text shown, which the
        /// CheckedListBox takes from ToString.
        /// </summary>
        class Source
        {
            public string Path;
            public string Text;
            public override string ToString() { return Text; }
        }

        /// <summary>
        /// Combo box entry for a drive. Its ToString is the text the combo box shows, with the risk
        /// label appended when there is one.
        /// </summary>
        class DriveChoice
        {
            public DriveSnapshot Drive;
            public override string ToString()
            {
                return Drive.ShortName + "  -  " + Drive.Model + (Drive.Risk != null ? "  (data-loss risk: " + Drive.Risk.Label + ")" : "");
            }
        }

        /// <summary>
        /// The DriveSnapshot behind the selected combo entry, or null when nothing is selected.
        /// </summary>
        DriveSnapshot Drive { get { var c = cbDrive.SelectedItem as DriveChoice; return c == null ? null : c.Drive; } }

        /// <summary>The key of the selected drive.</summary>
        public string DriveKey { get { var d = Drive; return d == null ? "" : d.Key; } }

        /// <summary>True while a read or a copy is running, so the window can't be closed under it.</summary>
        public bool Busy { get { return (job != null && job.Running) || RecoverBusy || (findThread != null && findThread.IsAlive); } }

        /// <summary>Fires when the person asks to relaunch the elevated helper.</summary>
        public event EventHandler RestartElevatedRequested;

        /// <summary>
        /// Lays out the copy tab in a one-column table and builds the other three tabs. It stacks
        /// them under a tab strip and a fixed title banner. The polling timer is created here but
        /// started only by StartRescue.
        /// </summary>
        void Build()
        {
            Text = "Rescue data - Keepwell";
            Icon = AppIcons.App;
            Font = Ui.Body;
            // Sizes are scaled by hand with S, so WinForms' own autoscaling is switched off to
            // keep them from being scaled twice.
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(S(1080), S(1060));
            MinimumSize = new Size(S(880), S(760));
            BackColor = Ui.Canvas;

            var view = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(S(24), S(12), S(24), S(16)), BackColor = Ui.Canvas };
            view.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            view.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            view.RowStyles.Add(new RowStyle(SizeType.AutoSize)); // from a failing drive
            view.RowStyles.Add(new RowStyle(SizeType.AutoSize)); // destination | damaged areas
            view.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); // progress
            view.RowStyles.Add(new RowStyle(SizeType.AutoSize)); // buttons

            // Rows 0 and 1 hold empty zero-height labels, so the first group sits in row 2.
            view.Controls.Add(new Label { Height = 0, Margin = new Padding(0) }, 0, 0);
            view.Controls.Add(new Label { Height = 0, Margin = new Padding(0) }, 0, 1);

            var source = Grid(3);
            // The middle column takes the spare width, while the label and the side buttons keep
            // their natural size.
            source.ColumnStyles[1].SizeType = SizeType.Percent; source.ColumnStyles[1].Width = 100;
            source.Controls.Add(new Label { Text = "Drive:", AutoSize = true, Margin = new Padding(S(3), S(7), S(3), S(3)) }, 0, 0);
            cbDrive = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
            // Changing the drive rebuilds the sources, the notes and the destination suggestion.
            cbDrive.SelectedIndexChanged += delegate { DriveChanged(); };
            source.Controls.Add(cbDrive, 1, 0);
            source.SetColumnSpan(cbDrive, 2);
            lblRisk = Note();
            source.Controls.Add(lblRisk, 1, 1);
            source.SetColumnSpan(lblRisk, 2);
            rbFiles = new RadioButton { Text = "Files and folders", AutoSize = true, Checked = true, Margin = new Padding(S(3), S(6), S(3), S(3)) };
            // rbFiles and rbImage sit in the same table, so they form one radio group, and each
            // calls ModeChanged when it changes.
            rbFiles.CheckedChanged += delegate { ModeChanged(); };
            source.Controls.Add(rbFiles, 0, 2);
            source.SetColumnSpan(rbFiles, 3);
            // A fixed height keeps the list from growing with its items; with IntegralHeight off,
            // the list can end mid-row.
            clbSources = new CheckedListBox { Dock = DockStyle.Fill, Height = S(96), CheckOnClick = true, IntegralHeight = false, HorizontalScrollbar = true };
            // ItemCheck fires before the checked state changes, so the Start button is
            // re-evaluated after the event through BeginInvoke, when CheckedItems is current.
            // BeginInvoke needs a window handle, hence the guard.
            clbSources.ItemCheck += delegate { if (IsHandleCreated) BeginInvoke((Action)UpdateStart); };
            source.Controls.Add(clbSources, 0, 3);
            source.SetColumnSpan(clbSources, 2);
            var side = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
            btnAddFolder = SideButton("Add folder...", delegate { AddFolder(); });
            btnAddFiles = SideButton("Add files...", delegate { AddFiles(); });
            // Removes the selected entry, checked or not, and then rechecks whether Start can be
            // enabled.
            btnRemove = SideButton("Remove", delegate { if (clbSources.SelectedIndex >= 0) clbSources.Items.RemoveAt(clbSources.SelectedIndex); UpdateStart(); });
            btnFind = SideButton("Find files in damaged areas", delegate { FindAffected(); });
            side.Controls.AddRange(new Control[] { btnAddFolder, btnAddFiles, btnRemove, btnFind });
            source.Controls.Add(side, 2, 3);
            lblFind = Note();
            source.Controls.Add(lblFind, 0, 4);
            source.SetColumnSpan(lblFind, 3);
            // The licence check at build time decides whether the label mentions that the image
            // needs another edition.
            rbImage = new RadioButton
            {
                Text = "The whole drive, as an image file (advanced" + (Licensing.Allows(Feature.TechnicianTools) ? ")" : "; Business edition)"),
                AutoSize = true,
                Margin = new Padding(S(3), S(8), S(3), 0)
            };
            rbImage.CheckedChanged += delegate { ModeChanged(); };
            source.Controls.Add(rbImage, 0, 5);
            source.SetColumnSpan(rbImage, 3);
            lblImage = Note();
            lblImage.Margin = new Padding(S(22), 0, S(3), S(3));
            lblImage.Text = "Copies every sector, so it also saves data the file system can no longer find. Needs administrator rights and free space the size of the drive. Windows can open the image like a drive (Disk Management > Action > Attach VHD).";
            source.Controls.Add(lblImage, 0, 6);
            source.SetColumnSpan(lblImage, 3);
            view.Controls.Add(Group("1. What to rescue", source), 0, 2);

            var dest = Grid(3);
            dest.ColumnStyles[1].SizeType = SizeType.Percent; dest.ColumnStyles[1].Width = 100;
            dest.Controls.Add(new Label { Text = "Save to:", AutoSize = true, Margin = new Padding(S(3), S(7), S(3), S(3)) }, 0, 0);
            tbDest = new TextBox { Dock = DockStyle.Fill };
            // Each edit of the destination reruns the checks, which also re-evaluate the Start
            // button.
            tbDest.TextChanged += delegate { CheckDestination(); };
            dest.Controls.Add(tbDest, 1, 0);
            btnBrowse = new FluentButton("Browse...", ButtonKind.Secondary, "\uE8B7") { Margin = new Padding(S(8), 0, 0, 0) };
            btnBrowse.Click += delegate { Browse(); };
            dest.Controls.Add(btnBrowse, 2, 0);
            lblDest = Note();
            dest.Controls.Add(lblDest, 1, 1);
            dest.SetColumnSpan(lblDest, 2);

            // The three effort buttons share this panel, so they form their own radio group, apart
            // from the files/image pair.
            var options = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Dock = DockStyle.Fill };
            rbQuick = new RadioButton { Text = "Quick: skip damaged areas", AutoSize = true, Margin = new Padding(S(3), 0, S(3), 0) };
            rbNormal = new RadioButton { Text = "Normal: then retry them sector by sector (recommended)", AutoSize = true, Checked = true, Margin = new Padding(S(3), 0, S(3), 0) };
            rbThorough = new RadioButton { Text = "Thorough: retry each damaged sector 3 times (slow)", AutoSize = true, Margin = new Padding(S(3), 0, S(3), 0) };
            cSmallFirst = new CheckBox { Text = "Smaller files first (saves the most files soonest)", AutoSize = true, Checked = true, Margin = new Padding(S(3), S(6), S(3), 0) };
            cSkipSystem = new CheckBox { Text = "Skip Windows, programs and temporary files", AutoSize = true, Checked = true, Margin = new Padding(S(3), 0, S(3), 0) };
            options.Controls.AddRange(new Control[] { rbQuick, rbNormal, rbThorough });
            cSmallFirst.Margin = new Padding(S(3), S(8), S(3), 0);
            dest.Controls.Add(cSmallFirst, 0, 2);
            dest.SetColumnSpan(cSmallFirst, 3);
            dest.Controls.Add(cSkipSystem, 0, 3);
            dest.SetColumnSpan(cSkipSystem, 3);

            // The destination and the damaged area options side by side.
            var pair = new TableLayoutPanel
            {
                ColumnCount = 2,
                AutoSize = true,
                Dock = DockStyle.Fill,
                Margin = new Padding(0)
            };
            pair.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55F));
            pair.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45F));
            // Caps the destination note's width so that long messages wrap inside its half of the
            // row.
            lblDest.MaximumSize = new Size(S(440), 0);
            pair.Controls.Add(Group("2. Where to save the copies (an external drive is best)", dest), 0, 0);
            pair.Controls.Add(Group("3. Damaged areas: everything that reads easily is copied first", options), 1, 0);
            view.Controls.Add(pair, 0, 3);

            // Progress
            var progress = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1 };
            progress.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            progress.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            progress.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            progress.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            progress.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // Maximum 1000 gives the bar per-mille steps: 250 MB done of 1,000 MB shows 250.
            bar = new ProgressBar { Dock = DockStyle.Fill, Height = S(18), Maximum = 1000 };
            lblPhase = new Label { AutoSize = true, Font = Ui.BodyStrong, Text = "Not started", Margin = new Padding(S(3), S(6), S(3), 0), UseMnemonic = false, AutoEllipsis = true };
            lblCounts = new Label { AutoSize = true, Margin = new Padding(S(3), S(2), S(3), 0), UseMnemonic = false, Visible = false };
            lblActivity = new Label { AutoSize = true, ForeColor = Theme.Muted, Margin = new Padding(S(3), S(2), S(3), S(6)), UseMnemonic = false, Visible = false };
            // Empty count and activity texts hide their labels, so the auto-sized rows collapse
            // instead of leaving a gap.
            lblCounts.TextChanged += delegate { lblCounts.Visible = lblCounts.Text.Length > 0; };
            lblActivity.TextChanged += delegate { lblActivity.Visible = lblActivity.Text.Length > 0; };
            lvProblems = new ListView { View = View.Details, FullRowSelect = true, Dock = DockStyle.Fill };
            lvProblems.Columns.Add("Result", S(110));
            lvProblems.Columns.Add("File", S(420));
            lvProblems.Columns.Add("Details", S(600));
            progress.Controls.Add(bar, 0, 0);
            progress.Controls.Add(lblPhase, 0, 1);
            progress.Controls.Add(lblCounts, 0, 2);
            progress.Controls.Add(lblActivity, 0, 3);
            progress.Controls.Add(lvProblems, 0, 4);
            var progressGroup = Group("Progress (files that couldn't be copied in full are listed here and in the log)", progress);
            // This group fills its percent row and stops auto-sizing, so the problem list takes
            // the remaining height.
            progressGroup.Dock = DockStyle.Fill;
            progressGroup.AutoSize = false;
            view.Controls.Add(progressGroup, 0, 4);

            // Buttons
            var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, S(6), 0, 0) };
            btnStart = new FluentButton("Start rescue", ButtonKind.Primary, "\uE777");
            btnStart.Click += delegate { StartRescue(); };
            btnSkip = new FluentButton("Skip this file", ButtonKind.Secondary, "") { Enabled = false };
            // Asks the job to give up on the file it is reading and move on; StartRescue enables
            // the button only for file copies.
            btnSkip.Click += delegate { if (job != null) job.SkipCurrentFile(); };
            btnStop = new FluentButton("Stop", ButtonKind.Secondary, "") { Enabled = false };
            // Stop serves both the copy job and the damaged-area search, whichever is running. The
            // search sees the flag only at its next cancel check.
            btnStop.Click += delegate
            {
                if (job != null) { job.RequestStop(); lblPhase.Text = "Stopping..."; }
                else if (findThread != null && findThread.IsAlive) { findCancel = true; lblPhase.Text = "Stopping..."; }
            };
            btnOpenDest = new FluentButton("Open destination", ButtonKind.Secondary, "\uE8B7") { Enabled = false };
            btnOpenDest.Click += delegate { Shell.OpenFolder(tbDest.Text); };
            btnOpenLog = new FluentButton("Open log", ButtonKind.Secondary, "\uE8A5") { Enabled = false };
            btnOpenLog.Click += delegate { OpenLog(); };
            // Hidden until ModeChanged shows it for image mode without administrator rights. A
            // click only raises RestartElevatedRequested for the owner to handle.
            btnAdmin = new FluentButton("Allow full access", ButtonKind.Secondary, "") { Shield = true, Visible = false };
            btnAdmin.Click += delegate { if (RestartElevatedRequested != null) RestartElevatedRequested(this, EventArgs.Empty); };
            btnClose = new FluentButton("Close", ButtonKind.Secondary, "") { DialogResult = DialogResult.Cancel, Margin = new Padding(S(24), 0, 0, 0) };
            btnClose.Click += delegate { Close(); };
            buttons.Controls.AddRange(new Control[] { btnStart, btnSkip, btnStop, btnOpenDest, btnOpenLog, btnAdmin, btnClose });
            view.Controls.Add(buttons, 0, 5);
            CancelButton = btnClose;

            // One tab per job.
            var firstView = view;
            // The copy tab and the three other tabs share one host panel, and only the selected
            // tab is visible.
            var views = new List<Control> { firstView, BuildFindView(), BuildVersionsView(), BuildMoreView() };
            var host = new Panel { Dock = DockStyle.Fill, BackColor = Ui.Canvas };
            foreach (var v in views) { v.Dock = DockStyle.Fill; v.Visible = false; host.Controls.Add(v); }
            firstView.Visible = true;
            strip = new TabStrip { Dock = DockStyle.Top };
            strip.Tabs.AddRange(new[] { "Copy from a failing drive", "Find deleted and lost files", "Previous versions", "More ways to get files back" });
            strip.SelectedChanged += delegate
            {
                // Shows only the view at the strip's selected index, so the order of views must
                // match the order of tab titles.
                for (int i = 0; i < views.Count; i++) views[i].Visible = i == strip.SelectedIndex;
            };

            // A fixed page head above the tabs: the title stays in one place on every tab.
            var tabBar = new Panel { Dock = DockStyle.Top, Height = strip.Height, BackColor = Ui.Canvas, Padding = new Padding(S(20), 0, 0, 0) };
            tabBar.Controls.Add(strip);

            var banner = new Panel { Dock = DockStyle.Top, Height = S(78), BackColor = Ui.Canvas };
            banner.Controls.Add(new Label { Text = "Rescue data", Font = Ui.Title, ForeColor = Ui.Text, AutoSize = true, Location = new Point(S(28), S(14)) });
            banner.Controls.Add(new Label { Text = "Get your files back: copy them off a failing drive, find deleted or lost files, or restore earlier versions. Nothing is ever written to the drive you recover from.", Font = Ui.Body, ForeColor = Ui.Secondary, AutoSize = true, Location = new Point(S(30), S(16) + Ui.Title.Height) });

            // Docked controls are laid out from the last added to the first. The banner therefore
            // takes the top edge, the tab bar goes under it, and the host fills the rest.
            Controls.Add(host);
            Controls.Add(tabBar);
            Controls.Add(banner);

            // Polls the job about three times a second. StartRescue starts it, and it stops when
            // the job finishes or the window closes.
            timer = new System.Windows.Forms.Timer { Interval = 300 };
            timer.Tick += delegate { Poll(); };
        }

        protected override bool ProcessDialogKey(Keys keyData)
        {
            // Escape closes the window from anywhere in it, even when a control would otherwise
            // take the key. Closing still goes through OnFormClosing's checks.
            if (keyData == Keys.Escape) { Close(); return true; }
            return base.ProcessDialogKey(keyData);
        }

        protected override void OnLoad(EventArgs e)
        {
            // Fits the window to the screen before the Load handlers run.
            Ui.FitToScreen(this);
            base.OnLoad(e);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The title bar can be styled only once the window handle exists, so this runs after
            // the base call.
            Ui.StyleTitleBar(this, Ui.Canvas);
        }

        #region Layout helpers

        /// <summary>
        /// A table with the given number of auto-sized columns; callers switch one column to
        /// percent width.
        /// </summary>
        TableLayoutPanel Grid(int columns)
        {
            var grid = new TableLayoutPanel { ColumnCount = columns, AutoSize = true, Dock = DockStyle.Fill };
            for (int i = 0; i < columns; i++) grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            return grid;
        }

        /// <summary>
        /// Wraps content in a card with a bold title. The title is added after the filled content
        /// because docking lays out later controls first, so the title takes the top and the
        /// content fills the rest.
        /// </summary>
        Card Group(string title, Control content)
        {
            var group = new Card { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Fill, Padding = new Padding(S(20), S(14), S(20), S(16)), Margin = new Padding(0, 0, S(6), S(12)) };
            content.Dock = DockStyle.Fill;
            group.Controls.Add(content);
            group.Controls.Add(new Label { Text = title, Font = Ui.BodyStrong, ForeColor = Ui.Text, AutoSize = true, Dock = DockStyle.Top, Padding = new Padding(0, 0, 0, S(8)) });
            return group;
        }

        Label Note()
        {
            // A note label in the secondary colour that wraps at S(840). With UseMnemonic off, an
            // ampersand in a path shows as itself.
            return new Label { AutoSize = true, ForeColor = Ui.Secondary, MaximumSize = new Size(S(840), 0), Margin = new Padding(S(3), S(2), S(3), S(3)), UseMnemonic = false };
        }

        /// <summary>
        /// A fixed-size secondary button for the side column, so buttons with different texts line
        /// up.
        /// </summary>
        Button SideButton(string text, EventHandler click)
        {
            var b = new FluentButton(text, ButtonKind.Secondary, "") { AutoSize = false, Width = S(230), Height = S(30), Margin = new Padding(S(10), 0, 0, S(4)) };
            b.Click += click;
            return b;
        }

        #endregion

        #region Drive, destination, sources

        /// <summary>
        /// Rebuilds the source list for the newly selected drive and refreshes its risk and
        /// damaged-area notes. The list depends on whether the user profile lies on this drive. If
        /// it does, the known folders found on it are offered checked, and the whole profile and
        /// each volume unchecked. If not, each lettered volume is offered checked.
        /// </summary>
        void DriveChanged()
        {
            var d = Drive;
            clbSources.Items.Clear();
            if (d == null) return;
            // Volume roots such as D:\ for each lettered volume, used both as sources and as
            // prefixes to test paths against.
            var letters = d.Volumes.Where(v => v.Letter.Length > 0).Select(v => v.Letter + ":\\").ToList();
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // A case-insensitive prefix test: a profile under C:\Users counts as on this drive
            // when C:\ is among the letters.
            bool onIt = letters.Any(l => profile.StartsWith(l, StringComparison.OrdinalIgnoreCase));
            if (onIt)
            {
                foreach (var folder in new[] {
                        new KeyValuePair<string, string>("Desktop", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)),
                        new KeyValuePair<string, string>("Documents", Environment.GetFolderPath(Environment.SpecialFolder.Personal)),
                        new KeyValuePair<string, string>("Pictures", Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)),
                        new KeyValuePair<string, string>("Videos", Environment.GetFolderPath(Environment.SpecialFolder.MyVideos)),
                        new KeyValuePair<string, string>("Music", Environment.GetFolderPath(Environment.SpecialFolder.MyMusic)),
                        new KeyValuePair<string, string>("Downloads", Path.Combine(profile, "Downloads")) })
                {
                    // A folder is offered only if it has a path, exists and lies on one of this
                    // drive's volumes, so a Documents folder redirected to another drive is
                    // skipped.
                    if (folder.Value.Length > 0 && Directory.Exists(folder.Value) && letters.Any(l => folder.Value.StartsWith(l, StringComparison.OrdinalIgnoreCase)))
                        clbSources.Items.Add(new Source { Path = folder.Value, Text = folder.Key + "   (" + folder.Value + ")" }, true);
                }
                clbSources.Items.Add(new Source { Path = profile, Text = "Everything in your user folder, including app data   (" + profile + ")" }, false);
            }
            foreach (var letter in letters)
                clbSources.Items.Add(new Source { Path = letter, Text = "The entire drive " + letter + (onIt ? "" : "   (all files on it)") }, !onIt);

            // The summary in brackets is shown only for levels whose numeric value is above zero.
            // A note is added when the drive holds almost nothing.
            lblRisk.Text = (d.Risk == null ? "" : "Data-loss risk: " + d.Risk.Label + ((int)d.Risk.Level > 0 ? " (" + d.Risk.Summary + ")." : ".")) +
                           (d.Risk != null && d.Risk.NearlyEmpty ? " Almost nothing is stored on it." : "");
            // Warning and above takes the level's colour; anything lower stays muted.
            lblRisk.ForeColor = (d.Risk != null && (int)d.Risk.Level >= (int)Level.Warning) ? Theme.Fg(d.Risk.Level) : Theme.Muted;

            // Bad-area entries are counted by distinct LBA, so two reports of the same sector
            // count as one area.
            int damagedAreas = d.BadAreas.Select(a => a.Lba).Distinct().Count();
            btnFind.Enabled = damagedAreas > 0;
            // Singular and plural wording for one area and for several.
            lblFind.Text = damagedAreas > 0
                ? (damagedAreas == 1
                    ? "1 damaged or hard-to-read area is known on this drive. 'Find files in damaged areas' lists the files on it so you can rescue those first."
                    : damagedAreas + " damaged or hard-to-read areas are known on this drive. 'Find files in damaged areas' lists the files on them so you can rescue those first.")
                : "No damaged areas are known on this drive. Areas found while rescuing are listed in the progress list and the log.";

            // Suggest another drive to save to, unless a choice off this drive was already made.
            if (tbDest.Text.Length == 0 || DiskOf(tbDest.Text) == d.Number) tbDest.Text = SuggestDestination(d);
            // ModeChanged finishes the refresh: it enables the controls for the mode and rechecks
            // the destination against the new drive.
            ModeChanged();
        }

        /// <summary>
        /// Applies the files-or-image choice to the controls and rechecks the destination. Both
        /// radio buttons call it on each change, so it runs twice per switch and must give the same
        /// result each time.
        /// </summary>
        void ModeChanged()
        {
            // The whole drive as an image is a technician's job, so it's gated here.
            if (rbImage.Checked && !Licensing.Allows(Feature.TechnicianTools))
            {
                // While one upgrade offer is pending, offering blocks a second one, since both
                // radio buttons' events lead here. BeginInvoke defers the work so that the current
                // radio change completes before it is undone.
                if (!offering && IsHandleCreated)
                {
                    offering = true;
                    BeginInvoke(new Action(() =>
                    {
                        rbFiles.Checked = true; // back at once, before the dialog can be left open
                        // A true result is taken as the feature now being available: the label
                        // drops its edition note and image mode is selected again, which re-enters
                        // ModeChanged.
                        bool gone = Editions.OfferUpgrade(this, "An image of a whole drive");
                        offering = false;
                        if (gone)
                        {
                            rbImage.Text = "The whole drive, as an image file (advanced)";
                            rbImage.Checked = true;
                        }
                    }));
                }
                // Leaves the controls in their files-mode state until the deferred code switches
                // back.
                return;
            }
            bool files = rbFiles.Checked;
            clbSources.Enabled = btnAddFolder.Enabled = btnAddFiles.Enabled = btnRemove.Enabled = files;
            var d = Drive;
            // Finding files in damaged areas needs files mode, a selected drive and known bad
            // areas.
            btnFind.Enabled = files && d != null && d.BadAreas.Count > 0;
            cSmallFirst.Enabled = cSkipSystem.Enabled = files;
            // Image mode needs administrator rights, so the restart button and a warning colour on
            // the image note appear only when those rights are missing.
            btnAdmin.Visible = rbImage.Checked && !elevated;
            lblImage.ForeColor = (rbImage.Checked && !elevated) ? Theme.Fg(Level.Warning) : Theme.Muted;
            CheckDestination();
        }

        /// <summary>
        /// Proposes a "Rescued files" folder on another disk. First choice is the lettered,
        /// non-hidden volume with the most free space on a drive below Warning risk. Failing that,
        /// it takes a ready removable, fixed or network drive on another disk. Otherwise it returns
        /// an empty string.
        /// </summary>
        string SuggestDestination(DriveSnapshot source)
        {
            // Prefer the healthy drive with the most free space; fall back to any ready drive that isn't this one.
            var best = snapshot.Drives
                .Where(x => x.Number != source.Number && (x.Risk == null || (int)x.Risk.Level < (int)Level.Warning))
                .SelectMany(x => x.Volumes.Where(v => v.Letter.Length > 0 && !v.Hidden))
                .OrderByDescending(v => v.Free)
                .FirstOrDefault();
            if (best != null) return best.Letter + @":\Rescued files";
            var other = DriveInfo.GetDrives()
                .Where(i => i.IsReady && (i.DriveType == DriveType.Removable || i.DriveType == DriveType.Fixed || i.DriveType == DriveType.Network) && DiskOf(i.Name) != source.Number)
                .OrderByDescending(i => i.AvailableFreeSpace)
                .FirstOrDefault();
            // Combine supplies the separator after a root such as E:\.
            return other == null ? "" : Path.Combine(other.Name, "Rescued files");
        }

        // Where a drive or folder typed by hand lives. Drive letters are remembered per
        // run, so a drive taken and put back a letter later isn't recognised by its
        // letter; Windows knows which disk a partition or folder is on.
        int? DiskOf(string path)
        {
            // Native.DisksOf can return several disks for one path; the lowest number is returned.
            var disks = Native.DisksOf(path);
            if (disks != null && disks.Count > 0) return disks.Min();
            // Windows can't resolve it: fall back to the known drive letters.
            try
            {
                // GetFullPath resolves relative input, and an invalid path throws and ends up as
                // null through the catch.
                string root = Path.GetPathRoot(Path.GetFullPath(path));
                if (root == null || root.Length < 2 || root[1] != Path.VolumeSeparatorChar)
                    return null; // not a drive letter: a \\server\share path

                // Maps the letter back to a drive through the snapshot's volumes; a letter that no
                // volume has gives null.
                string letter = root.Substring(0, 1).ToUpperInvariant();
                foreach (var d in snapshot.Drives)
                    if (d.Volumes.Any(v => v.Letter == letter)) return d.Number;
            }
            catch { }
            return null;
        }

        // Writing the image across a partition of the same disk is no different from
        // doing it to the disk itself, and Windows sees the two differently.
        static bool OnDisk(string path, int? disk)
        {
            var disks = Native.DisksOf(path);
            // False when the disk is unknown or Windows can't name the disks under the path.
            return disk != null && disks != null && disks.Contains(disk.Value);
        }

        static bool OnSameDisk(string path, string other)
        {
            // True only when both paths resolve to disk sets and the sets share a disk, as with
            // two partitions of one drive.
            var a = Native.DisksOf(path);
            var b = Native.DisksOf(other);
            return a != null && b != null && a.Overlaps(b);
        }

        /// <summary>
        /// Validates the destination and writes the verdict under the box. An empty path or any
        /// Critical finding leaves destinationOk false, while a Warning about the destination
        /// drive's own risk still allows Start. The checks run in order: same disk first, then
        /// readiness, then the image's file-system and space limits.
        /// </summary>
        void CheckDestination()
        {
            destinationOk = false;
            var d = Drive;
            string p = tbDest.Text.Trim();
            Level risk = Level.Good;
            string message;
            try
            {
                // An empty path is a Warning, not Critical, but it still leaves destinationOk
                // false.
                if (p.Length == 0) { message = "Choose a folder on another drive."; risk = Level.Warning; }
                else
                {
                    string full = Path.GetFullPath(p);
                    string root = Path.GetPathRoot(full);
                    // The disk itself: the only check that survives a drive being remounted under
                    // another letter, and the one that covers a partition of the drive too.
                    var disk = DiskOf(full);
                    // UNC paths get no DriveInfo, so info stays null and the folder is treated as
                    // a network folder without free-space checks.
                    var info = root.StartsWith(@"\\") ? null : new DriveInfo(root);
                    // The source disk matches either through DiskOf's answer or through DisksOf
                    // listing it among several disks under the path.
                    if (d != null && ((disk.HasValue && disk == d.Number) || OnDisk(full, d.Number)))
                    {
                        message = "This folder is on the drive you are rescuing from. Choose another drive: writing to a failing drive can destroy the data you want to save.";
                        risk = Level.Critical;
                    }
                    else if (info != null && !info.IsReady) { message = "Drive " + root + " isn't ready."; risk = Level.Critical; }
                    else
                    {
                        // -1 marks unknown free space, which skips the space check below.
                        long free = info == null ? -1 : info.AvailableFreeSpace;
                        var dest = snapshot.Drives.FirstOrDefault(x => disk != null && x.Number == disk);
                        message = (info == null ? "Network folder" : root + " " + (info.VolumeLabel.Length > 0 ? "\"" + info.VolumeLabel + "\" " : "") + "(" + info.DriveFormat + ", " + Fmt.Capacity(free) + " free)") + ".";
                        if (rbImage.Checked && d != null)
                        {
                            // An image is one file the size of the drive, and FAT can't hold files
                            // over 4 GB, so a 16 GB drive can't be imaged onto a FAT32 stick.
                            if (info != null && info.DriveFormat.StartsWith("FAT", StringComparison.OrdinalIgnoreCase) && d.Size > 4e9)
                            { message += " FAT drives can't hold files over 4 GB; use an NTFS or exFAT drive for the image."; risk = Level.Critical; }
                            else if (free >= 0 && free < d.Size + 1e6) { message += " Not enough space: the image needs " + Fmt.Capacity(d.Size) + "."; risk = Level.Critical; }
                        }
                        // The destination's own risk adds a warning only when nothing critical was
                        // found, and it doesn't block Start.
                        if (risk < Level.Critical && dest != null && dest.Risk != null && (int)dest.Risk.Level >= (int)Level.Warning)
                        { message += " Careful: this drive's own data-loss risk is " + dest.Risk.Label.ToLowerInvariant() + ". An external drive is safer."; risk = Level.Warning; }
                        if (risk < Level.Critical) destinationOk = true;
                    }
                }
            }
            catch (Exception ex) { message = "That folder can't be used: " + ex.Message; risk = Level.Critical; }
            lblDest.Text = message;
            lblDest.ForeColor = risk >= Level.Warning ? Theme.Fg(risk) : Theme.Muted;
            UpdateStart();
        }

        /// <summary>
        /// Start needs a valid destination, a drive and no running damaged-area search. It also
        /// needs checked sources in files mode, or administrator rights in image mode. While a copy
        /// runs, the button is left alone.
        /// </summary>
        void UpdateStart()
        {
            if (job != null && job.Running) return;
            bool sources = rbImage.Checked ? elevated : clbSources.CheckedItems.Count > 0;
            btnStart.Enabled = destinationOk && sources && Drive != null && (findThread == null || !findThread.IsAlive);
        }

        void Browse()
        {
            using (var dialog = new FolderBrowserDialog { Description = "Choose where to save the rescued files (on another drive)", ShowNewFolderButton = true })
            {
                // The dialog opens at the current destination when that folder exists.
                if (Directory.Exists(tbDest.Text)) dialog.SelectedPath = tbDest.Text;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    tbDest.Text = rbImage.Checked ? dialog.SelectedPath : Path.Combine(dialog.SelectedPath, "Rescued files");
            }
        }

        /// <summary>
        /// Puts a path at the top of the list, checked. Entries with the same path, in any case,
        /// are removed first, so a path is never listed twice. The loop runs backwards so that
        /// removals don't shift entries not yet visited.
        /// </summary>
        void AddSource(string path, string text)
        {
            for (int i = clbSources.Items.Count - 1; i >= 0; i--)
                if ((clbSources.Items[i] as Source) != null && ((Source)clbSources.Items[i]).Path.Equals(path, StringComparison.OrdinalIgnoreCase))
                    clbSources.Items.RemoveAt(i);
            clbSources.Items.Insert(0, new Source { Path = path, Text = text });
            clbSources.SetItemChecked(0, true);
        }

        void AddFolder()
        {
            using (var dialog = new FolderBrowserDialog { Description = "Choose a folder to rescue" })
            {
                var d = Drive;
                // The folder dialog starts at the drive's first lettered volume.
                var volume = d == null ? null : d.Volumes.FirstOrDefault(v => v.Letter.Length > 0);
                if (volume != null) dialog.SelectedPath = volume.Letter + ":\\";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                AddSource(dialog.SelectedPath, dialog.SelectedPath);
            }
        }

        void AddFiles()
        {
            using (var dialog = new OpenFileDialog { Multiselect = true, Title = "Choose files to rescue", CheckFileExists = true })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // Each file is inserted at the top, so they are added in reverse to keep the
                // dialog's order. A, B, C are inserted as C, then B, then A, which leaves A, B, C.
                foreach (var f in dialog.FileNames.Reverse()) AddSource(f, f);
            }
        }

        #endregion

        #region Finding files in damaged areas

        /// <summary>
        /// Starts a background search for the files covering the drive's known bad areas. Inputs
        /// are locked and Stop is enabled while it runs. The thread posts activity and its result
        /// back to the UI thread with Ui.Post, and FindDone restores the inputs.
        /// </summary>
        void FindAffected()
        {
            var d = Drive;
            // The search needs a disk number for raw reads and at least one bad area.
            if (d == null || !d.Number.HasValue || d.BadAreas.Count == 0) return;
            // SetInputs(false) also turns Start off.
            SetInputs(false);
            btnStop.Enabled = true;
            findCancel = false;
            lblPhase.Text = "Finding the files in damaged areas...";
            int disk = d.Number.Value;
            // The sector size defaults to 512 bytes when the drive reports none.
            int sector = (int)(d.LogicalSectorSize ?? 512);
            // The thread is handed its own list of the bad areas.
            var areas = d.BadAreas.ToList();
            findThread = new Thread(delegate ()
            {
                BadAreaFinder.Result result = null; string error = null;
                // Cancellation is polled through findCancel, which is volatile so that the worker
                // sees the UI thread's write.
                try { result = BadAreaFinder.FindFiles(disk, sector, areas, delegate { return findCancel; }, delegate (string msg) { Ui.Post(this, delegate { lblActivity.Text = msg; }); }); }
                catch (Exception ex) { error = ex.Message; AppLog.Write("Finding affected files failed: " + ex); }
                Ui.Post(this, delegate { FindDone(result, error); });
            }) { IsBackground = true, Name = "Find affected files" };
            findThread.Start();
        }

        /// <summary>
        /// Restores the inputs and, on success, replaces the selection with the files that were
        /// found.
        /// </summary>
        void FindDone(BadAreaFinder.Result result, string error)
        {
            btnStop.Enabled = false;
            SetInputs(true);
            // ModeChanged after SetInputs(true) re-applies the per-mode enabling that SetInputs
            // doesn't handle.
            ModeChanged();
            if (error != null || result == null) { lblPhase.Text = "Could not check the damaged areas: " + error; return; }
            // The same file can cover several bad areas, so duplicates are dropped
            // case-insensitively.
            var files = result.Files.Select(f => f.Path).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // What this job will copy is these files and nothing else, so other
            // selections are cleared to avoid copying far more than was asked for.
            for (int i = 0; i < clbSources.Items.Count; i++) clbSources.SetItemChecked(i, false);
            // Added in reverse, as in AddFiles, so the found files keep their order at the top,
            // each checked by AddSource.
            foreach (var f in ((IEnumerable<string>)files).Reverse()) AddSource(f, "In a damaged area:  " + f);
            // Bad areas that are not inside any file appear as Info rows in the problem list.
            foreach (var line in result.NotInFiles) AddProblem("Info", "", line);
            // A stop is reported first, even if some files were found before it.
            lblPhase.Text = findCancel ? "Stopped looking."
                : files.Count == 0 ? "None of the known damaged areas is inside a file."
                : files.Count == 1 ? "1 file is in a damaged area. It is at the top of the list, checked and ready to rescue."
                : files.Count + " files are in damaged areas. They are at the top of the list, checked and ready to rescue.";
            lblActivity.Text = "Checked " + result.Checked.ToString("N0", CultureInfo.CurrentCulture) + " files." +
                (result.NotInFiles.Count > 0 ? (result.NotInFiles.Count == 1 ? " 1 area is not inside any file (see the list below)." : " " + result.NotInFiles.Count + " areas are not inside any file (see the list below).") : "");
            UpdateStart();
        }

        #endregion

        #region Running the rescue

        /// <summary>
        /// Builds the job options from the form and starts the copy. Files mode passes the checked
        /// paths, while image mode passes the disk instead. The destination is created first; if
        /// that fails, a message is shown and nothing starts.
        /// </summary>
        void StartRescue()
        {
            var d = Drive;
            if (d == null) return;
            var options = new RescueOptions
            {
                Destination = Path.GetFullPath(tbDest.Text.Trim()),
                Effort = rbQuick.Checked ? RescueEffort.Quick : (rbThorough.Checked ? RescueEffort.Thorough : RescueEffort.Normal),
                SmallFilesFirst = cSmallFirst.Checked,
                SkipSystemFolders = cSkipSystem.Checked
            };
            if (rbImage.Checked)
            {
                // Image mode identifies the disk by number, title and key and leaves Sources
                // unset.
                options.DiskNumber = d.Number;
                options.DiskName = d.Title;
                options.DiskKey = d.Key;
            }
            else options.Sources = clbSources.CheckedItems.Cast<Source>().Select(x => x.Path).ToList();
            try { Directory.CreateDirectory(options.Destination); }
            catch (Exception ex) { MessageBox.Show(this, "The destination folder can't be created: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

            lvProblems.Items.Clear();
            // Resetting the counter makes Poll add problems from the new job's list starting at
            // its first entry.
            shownProblems = 0;
            job = new RescueJob(options);
            started = DateTime.Now;
            rescueDrive = d.ShortName;
            // The log names at most ten sources: with 14, it lists the first 10 and adds " and 4
            // more".
            ActivityLog.Write(Level.Info, "Rescue", d.ShortName, rbImage.Checked ? "Drive image started" : "Rescue started",
                (rbImage.Checked ? "Whole drive" : string.Join("; ", options.Sources.Take(10).ToArray()) + (options.Sources.Count > 10 ? " and " + (options.Sources.Count - 10) + " more" : "")) +
                " -> " + options.Destination + " (" + options.Effort + ")");
            SetInputs(false);
            btnStart.Enabled = false;
            btnStop.Enabled = true;
            // Skipping a file applies only to file copies, so the button stays off for an image.
            btnSkip.Enabled = !rbImage.Checked;
            btnOpenDest.Enabled = true;
            // Poll enables the log button again once the job reports its log path.
            btnOpenLog.Enabled = false;
            job.Start();
            // The job is started before the timer, so the first tick already has a job to read.
            timer.Start();
        }

        /// <summary>
        /// Enables or disables the copy tab's inputs together. Find also needs bad areas on the
        /// drive. Disabling turns Start off, while enabling leaves Start to UpdateStart.
        /// </summary>
        void SetInputs(bool enabled)
        {
            cbDrive.Enabled = rbFiles.Enabled = rbImage.Enabled = clbSources.Enabled = btnAddFolder.Enabled = btnAddFiles.Enabled = btnRemove.Enabled = enabled;
            btnFind.Enabled = enabled && Drive != null && Drive.BadAreas.Count > 0;
            tbDest.Enabled = btnBrowse.Enabled = rbQuick.Enabled = rbNormal.Enabled = rbThorough.Enabled = cSmallFirst.Enabled = cSkipSystem.Enabled = enabled;
            if (!enabled) btnStart.Enabled = false;
        }

        /// <summary>
        /// Timer tick that copies the job's status under its lock, so the values belong together,
        /// and then updates the view outside the lock. When the job reports finished, it logs the
        /// outcome, clears job, restores the inputs and closes the window if a close was waiting.
        /// </summary>
        void Poll()
        {
            if (job == null) return;
            RescueStatus status = job.Status;

            string phase, current, error, logPath;
            long done, total, unreadable;
            int filesDone, filesTotal, ok, damaged, failed, skipped, already; bool finished, stopped;
            List<RescueProblem> novel;
            lock (job.Gate)
            {
                phase = status.Phase;
                current = status.Current;
                error = status.Error;
                logPath = status.LogPath;
                done = status.BytesDone;
                total = status.BytesTotal;
                unreadable = status.Unreadable;
                filesDone = status.FilesDone;
                filesTotal = status.FilesTotal;
                ok = status.Ok;
                damaged = status.Damaged;
                failed = status.Failed;
                skipped = status.Skipped;
                already = status.AlreadyCopied;
                finished = status.Finished;
                stopped = status.Stopped;
                // Only problems added since the last tick are copied out, counted from
                // shownProblems.
                novel = status.Problems.Skip(shownProblems).ToList();
            }
            foreach (var p in novel) AddProblem(p.Status, p.Path, p.Detail);
            shownProblems += novel.Count;

            bar.Value = total > 0 ? (int)Math.Min(1000.0, (1000.0 * done) / total) : 0;
            // Elapsed time is taken as at least one second, which keeps the rate finite.
            double seconds = Math.Max(1, (DateTime.Now - started).TotalSeconds);
            double rate = done / seconds;
            // The estimate is the remaining bytes over the average rate. 2 GB done in 100 s is 20
            // MB/s, so 8 GB left gives about 400 s.
            string remaining = rate > 0 && total > done && !finished ? ", about " + Fmt.Elapsed((total - done) / rate) + " left" : "";

            // Once finished, files already copied by an earlier run count as copied in full.
            lblPhase.Text = finished ? Summary(stopped, error, ok + already, damaged, failed)
                            : phase + (current.Length > 0 ? ":  " + current : "");
            lblCounts.Text = rbImage.Checked
                ? string.Format(CultureInfo.CurrentCulture, "{0} of {1} read ({2}/s{3}).{4}", Fmt.Capacity(done), Fmt.Capacity(total), Fmt.Capacity(rate), remaining,
                    unreadable > 0 ? " Unreadable so far: " + Fmt.Capacity(unreadable) + "." : "")
                : string.Format(CultureInfo.CurrentCulture,
                    "{0:N0} of {1:N0} files ({2} of {3}, {4}/s{5}).  Copied in full: {6:N0}{7}   With damaged parts: {8:N0}   Could not copy: {9:N0}   Skipped: {10:N0}",
                    filesDone, filesTotal, Fmt.Capacity(done), Fmt.Capacity(total), Fmt.Capacity(rate), remaining,
                    ok + already, already > 0 ? " (" + already.ToString("N0", CultureInfo.CurrentCulture) + " from an earlier run)" : "", damaged, failed, skipped);

            // How long the job has been waiting on the drive; three seconds or more switches the
            // activity line to a warning.
            var waiting = job.Waiting;
            lblActivity.Text = finished ? (logPath.Length > 0 ? "Log: " + logPath : "")
                : waiting.TotalSeconds >= 3 ? "Waiting for the drive to respond (" + (int)waiting.TotalSeconds + " s). A damaged area can take a while" + (rbImage.Checked ? "." : "; you can skip this file.")
                : "Elapsed " + Fmt.Elapsed(seconds) + ".";
            lblActivity.ForeColor = !finished && waiting.TotalSeconds >= 3 ? Theme.Fg(Level.Warning) : Theme.Muted;

            if (!finished) return;
            // The timer is stopped before the finish is handled, so a later tick can't report it
            // again.
            timer.Stop();
            // The level is Warning when there was an error, a failed file or a damaged one, and
            // Info otherwise.
            ActivityLog.Write(error.Length > 0 || failed > 0 ? Level.Warning : (damaged > 0 ? Level.Warning : Level.Info),
                "Rescue", rescueDrive, error.Length > 0 ? "Rescue stopped by an error" : (stopped ? "Rescue stopped" : "Rescue finished"),
                Summary(stopped, error, ok + already, damaged, failed) + (logPath.Length > 0 ? " Log: " + logPath : ""));
            // Clearing job lets UpdateStart, reached through ModeChanged and CheckDestination,
            // enable Start again.
            job = null;
            btnStop.Enabled = btnSkip.Enabled = false;
            btnOpenLog.Enabled = logPath.Length > 0;
            // The log path is kept on the button for OpenLog.
            btnOpenLog.Tag = logPath;
            SetInputs(true);
            ModeChanged();
            // Completes a close the user confirmed while the copy was running.
            if (closeWhenDone) Close();
        }

        /// <summary>
        /// Returns a one-line outcome. An error takes precedence over the counts, and a stop adds
        /// that starting again with the same destination continues the copy.
        /// </summary>
        static string Summary(bool stopped, string error, int ok, int damaged, int failed)
        {
            if (error.Length > 0) return "The rescue stopped: " + error;
            string line = string.Format(CultureInfo.CurrentCulture, "{0}: {1:N0} copied in full, {2:N0} with damaged parts, {3:N0} could not be copied.", stopped ? "Stopped" : "Finished", ok, damaged, failed);
            return line + (stopped ? " Start again with the same destination to continue." : "");
        }

        /// <summary>
        /// Colours a row by its status text: Damaged and Not finished as Warning, Failed as
        /// Critical, and anything else, such as Info, as Info.
        /// </summary>
        void AddProblem(string status, string path, string detail)
        {
            var level = status == "Damaged" || status == "Not finished" ? Level.Warning : (status == "Failed" ? Level.Critical : Level.Info);
            var item = new ListViewItem(status) { ForeColor = Theme.Fg(level) };
            item.SubItems.Add(path);
            item.SubItems.Add(detail);
            lvProblems.Items.Add(item);
        }

        void OpenLog()
        {
            string path = btnOpenLog.Tag as string;
            Shell.OpenText(path);
        }

        #endregion

        /// <summary>
        /// Asks before closing while a copy or a recovery task runs. A recovery task is stopped and
        /// the window closes. A copy is asked to stop and the close is cancelled, and Poll
        /// completes it later. A running damaged-area search is cancelled without asking.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            bool copying = job != null && job.Running, finding = RecoverBusy;
            if (copying || finding)
            {
                string what = copying ? "A rescue is running. Stop it?\r\n\r\nFiles copied so far are kept, and starting again with the same destination continues where it stopped."
                              : "A scan or recovery is still running. Stop it and close?\r\n\r\nFiles recovered so far are kept.";
                if (MessageBox.Show(this, what, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                { e.Cancel = true; return; }
                // Any recovery task on the other tabs is asked to stop in both cases.
                RecoverStop();
                if (copying)
                {
                    // The window closes once the job has stopped.
                    job.RequestStop();
                    closeWhenDone = true;
                    e.Cancel = true;
                    return;
                }
            }
            // A running damaged-area search is told to stop; as a background thread it doesn't
            // hold up the close.
            if (findThread != null && findThread.IsAlive) findCancel = true;
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Written by the UI thread and read by the search thread, so it is volatile to keep the
        /// read from being cached.
        /// </summary>
        volatile bool findCancel;
        /// <summary>
        /// The damaged-area search thread, or null before the first search; Busy, UpdateStart and
        /// the Stop button check IsAlive.
        /// </summary>
        Thread findThread;

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Stops both tabs' polling and frees the scan session, so no tick runs after the
            // window has closed.
            timer.Stop();
            RecoverClosed();
            base.OnFormClosed(e);
        }

    }
}
