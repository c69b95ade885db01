/*
 * Adds the rescue window's other three tabs. The find tab scans a volume, a whole drive or an
 * image file for deleted and lost files with a RecoveryTask. It polls the task every 300 ms to
 * grow the result list, then recovers the checked files to a folder off the scanned disk using the
 * scan's ScanSession. The versions tab lists Windows shadow copies on a thread and copies chosen
 * folders from one with a RescueJob. The last tab is advice with buttons that open outside tools.
 * RecoverBusy, RecoverStop and RecoverClosed let the window's closing code deal with these tasks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace StorageHealthMonitor
{
    public partial class RescueForm : Form
    {
        /// <summary>Rows shown at once: thousands of item rows make Windows' list painting sluggish, so the rest wait behind "narrow the filter".</summary>
        const int MaxShown = 5000;

        #region Find deleted and lost files

        /// <summary>
        /// The tab strip, built in Build.
        /// </summary>
        TabStrip strip;
        /// <summary>
        /// True while ModeChanged has an upgrade offer pending.
        /// </summary>
        bool offering;
        ComboBox cbTarget;
        ComboBox cbShow, cbKind;
        TextBox tbSearch, tbFindDest;
        CheckBox cThoroughScan, cFreeOnly;
        Button btnQuick, btnDeep, btnImageFile, btnPartitions, btnRecover, btnFindStop, btnFindOpen, btnFindLog, btnFindAdmin, btnCheckShown, btnUncheck, btnFindBrowse;
        Label lblTarget, lblFound, lblChecked, lblFindDest, lblFindPhase, lblFindInfo;
        ProgressBar findBar;
        ListView lvFound;

        /// <summary>
        /// The scan, partition search or recovery running on the find tab, or null. PollFind sets
        /// it back to null when the task finishes.
        /// </summary>
        RecoveryTask findTask;
        /// <summary>
        /// The kind of task findTask is: "quick", "deep", "partitions" or "recover". PollFind uses
        /// it to pick the progress text and to decide whether the list refreshes.
        /// </summary>
        string findKind = "";
        /// <summary>
        /// The session of the last scan. It is disposed when a new scan starts or the window
        /// closes, and recovery reads from it and stays disabled without it.
        /// </summary>
        ScanSession session;
        /// <summary>
        /// Every file the last scan found, whether shown or not. The list view shows a filtered,
        /// capped view of it, and each FoundFile's Checked flag records what to recover.
        /// </summary>
        List<FoundFile> allFound = new List<FoundFile>();
        System.Windows.Forms.Timer findTimer;
        /// <summary>
        /// findStarted times the task, and lastListRefresh limits list rebuilds to one every three
        /// seconds.
        /// </summary>
        DateTime findStarted, lastListRefresh;
        bool findDestOk;
        /// <summary>
        /// True while code sets the item checkboxes, so the ItemChecked handler doesn't copy them
        /// back or recount for each row.
        /// </summary>
        bool filling;
        /// <summary>
        /// The found count at the last list rebuild; -1 means no list exists yet for this scan, so
        /// the first poll always differs from it.
        /// </summary>
        int listedCount = -1;

        ListView lvSnapshots;
        CheckedListBox clbSnapFolders;
        TextBox tbSnapDest;
        Label lblSnapNote, lblSnapDest, lblSnapPhase, lblSnapInfo;
        Button btnSnapLoad, btnSnapCopy, btnSnapStop, btnSnapAdd;
        ProgressBar snapBar;
        /// <summary>
        /// The copy from a snapshot, or null when none is running.
        /// </summary>
        RescueJob snapJob;
        System.Windows.Forms.Timer snapTimer;
        DateTime snapStarted;
        /// <summary>
        /// Set by CheckSnapDestination; the copy button needs it.
        /// </summary>
        bool snapDestOk;

        /// <summary>
        /// Builds the find tab: the target and scan buttons, the filtered list of found files, the
        /// destination, progress and action buttons. FillTargets runs last because selecting the
        /// first target fires TargetChanged, which uses the controls built above.
        /// </summary>
        Control BuildFindView()
        {
            var grid = new TableLayoutPanel { ColumnCount = 1, Padding = new Padding(S(24), S(12), S(24), S(16)), BackColor = Ui.Canvas };
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            grid.Controls.Add(new Label
            {
                AutoSize = true,
                MaximumSize = new Size(S(960), 0),
                Margin = new Padding(0, 0, 0, S(12)),
                ForeColor = Ui.Secondary,
                Text = "For files that were deleted, a drive that was formatted, or a drive Windows can no longer open (\"RAW\", \"needs to be formatted\"). The drive is read directly, below Windows' file system, and nothing is written to it."
            }, 0, 0);

            var top = Grid(4);
            top.ColumnStyles[1].SizeType = SizeType.Percent; top.ColumnStyles[1].Width = 100;
            top.Controls.Add(new Label { Text = "Drive or image:", AutoSize = true, Margin = new Padding(S(3), S(7), S(3), S(3)) }, 0, 0);
            cbTarget = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
            // Changing the target refreshes the notes, the buttons and the destination.
            cbTarget.SelectedIndexChanged += delegate { TargetChanged(); };
            top.Controls.Add(cbTarget, 1, 0);
            // The licence check at build time chooses the icons and tooltips; the click handlers
            // check again and offer an upgrade if needed.
            bool wholeDrives = Licensing.Allows(Feature.TechnicianTools);
            btnImageFile = new FluentButton("Image file...", ButtonKind.Secondary, wholeDrives ? "\uE8A5" : "\uE8D7") { Margin = new Padding(S(8), 0, 0, 0) };
            // The image is added only if the feature is allowed or the upgrade offer returns true.
            btnImageFile.Click += delegate { if (Licensing.Allows(Feature.TechnicianTools) || Editions.OfferUpgrade(this, "Scanning a disk image")) AddImage(); };
            top.Controls.Add(btnImageFile, 2, 0);
            btnPartitions = new FluentButton("Find lost partitions", ButtonKind.Secondary, wholeDrives ? "" : "\uE8D7") { Margin = new Padding(S(8), 0, 0, 0) };
            btnPartitions.Click += delegate { if (Licensing.Allows(Feature.TechnicianTools) || Editions.OfferUpgrade(this, "Finding lost partitions")) StartPartitionSearch(); };
            top.Controls.Add(btnPartitions, 3, 0);
            if (!wholeDrives)
            {
                // Scanning an image of a drive and partition hunting are Business edition features.
                var upsell = new ToolTip();
                upsell.SetToolTip(btnImageFile, "Business edition: scan an image of a drive instead of the drive itself");
                upsell.SetToolTip(btnPartitions, "Business edition: look for partitions that were deleted or are no longer listed");
            }
            lblTarget = Note();
            top.Controls.Add(lblTarget, 1, 1);
            top.SetColumnSpan(lblTarget, 3);

            // The two scans side by side, each with its own note and option.
            var scans = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, S(8), 0, 0) };
            scans.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            scans.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            // Both scans go through StartScan, and only the flag differs.
            btnQuick = new FluentButton("Quick scan", ButtonKind.Primary, "\uE72C"); btnQuick.Click += delegate { StartScan(false); };
            btnDeep = new FluentButton("Deep scan", ButtonKind.Secondary, "\uEC4A"); btnDeep.Click += delegate { StartScan(true); };
            cThoroughScan = new CheckBox { Text = "Also search the whole drive for file records (slower)", AutoSize = true, Margin = new Padding(S(3), S(4), S(3), 0) };
            var thoroughTip = new ToolTip();
            thoroughTip.SetToolTip(cThoroughScan, "Finds the records of files from before a quick format, and records outside a damaged file table. Reads the whole drive.");
            // Free space only is on by default, but StartScan uses it only while the box is
            // enabled, which UpdateFindButtons allows for NTFS targets.
            cFreeOnly = new CheckBox { Text = "Free space only (faster; finds deleted files)", AutoSize = true, Checked = true, MaximumSize = new Size(S(440), 0), Margin = new Padding(S(3), S(4), S(3), 0) };
            scans.Controls.Add(ScanBlock(btnQuick, "Reads the drive's NTFS records: deleted files with their names and folders, files Windows can't open any more, and the Recycle Bin. Seconds to minutes. After a quick format or heavy damage, also search the whole drive.", cThoroughScan), 0, 0);
            scans.Controls.Add(ScanBlock(btnDeep, "Reads every sector and recognizes more than 40 kinds of files by their contents (photos and camera RAW, videos, music, Office, PDF, archives, mail). Works after a format and on any file system, but finds no names or folders.", cFreeOnly), 1, 0);
            top.Controls.Add(scans, 0, 2);
            top.SetColumnSpan(scans, 4);
            grid.Controls.Add(Group("1. Where to look", top), 0, 1);

            // Results
            var middle = new TableLayoutPanel { ColumnCount = 1, Dock = DockStyle.Fill };
            middle.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            middle.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            middle.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            var filters = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, S(6)) };
            cbShow = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = S(250) };
            cbShow.Items.AddRange(new object[] { "Deleted and lost files", "All files, also the existing ones" });
            cbShow.SelectedIndex = 0;
            // Each filter change rebuilds the rows from allFound; checks survive because they are
            // stored on the FoundFile objects.
            cbShow.SelectedIndexChanged += delegate { ShowFound(); };
            cbKind = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = S(140) };
            cbKind.Items.AddRange(new object[] { "All types", "Photos", "Videos", "Music", "Documents", "Archives", "Mail", "Other" });
            cbKind.SelectedIndex = 0;
            cbKind.SelectedIndexChanged += delegate { ShowFound(); };
            tbSearch = new TextBox { Width = S(220) };
            tbSearch.TextChanged += delegate { ShowFound(); };
            lblFound = new Label { AutoSize = true, ForeColor = Ui.Secondary, Margin = new Padding(S(16), S(8), 0, 0), UseMnemonic = false };
            filters.Controls.AddRange(new Control[] { Caption("Show:"), cbShow, Caption("Type:"), cbKind, Caption("Name contains:"), tbSearch });
            middle.Controls.Add(filters, 0, 0);

            // With CheckBoxes on, each row's check mirrors its FoundFile.
            lvFound = new ListView { View = View.Details, FullRowSelect = true, CheckBoxes = true, Dock = DockStyle.Fill, HideSelection = false };
            lvFound.Columns.Add("Name", S(260));
            lvFound.Columns.Add("Folder", S(330));
            lvFound.Columns.Add("Size", S(90), HorizontalAlignment.Right);
            lvFound.Columns.Add("Date", S(140));
            lvFound.Columns.Add("State", S(220));
            // A virtual list would be right for this, but plain rows are simpler and can be
            // filtered cheaply up to the display cap above.
            lvFound.ItemChecked += delegate (object s, ItemCheckedEventArgs e)
            {
                // Copies a row's check into its FoundFile, the record StartRecover reads. Skipped
                // while code fills or bulk-changes the rows.
                if (filling) return;
                ((FoundFile)e.Item.Tag).Checked = e.Item.Checked;
                UpdateChecked();
            };
            middle.Controls.Add(lvFound, 0, 1);

            var checks = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Dock = DockStyle.Fill, Margin = new Padding(0, S(6), 0, 0) };
            btnCheckShown = new FluentButton("Check all shown", ButtonKind.Secondary, "");
            btnCheckShown.Click += delegate
            {
                // Checks only the rows shown under the current filters and cap. filling stays on
                // during the loop, so the total is counted once at the end.
                filling = true;
                foreach (ListViewItem item in lvFound.Items) { item.Checked = true; ((FoundFile)item.Tag).Checked = true; }
                filling = false;
                UpdateChecked();
            };
            btnUncheck = new FluentButton("Uncheck all", ButtonKind.Secondary, "") { Margin = new Padding(S(6), 0, 0, 0) };
            btnUncheck.Click += delegate
            {
                // Unchecking clears every found file, including those hidden by the filters or the
                // cap.
                foreach (var f in allFound) f.Checked = false;
                filling = true;
                foreach (ListViewItem item in lvFound.Items) item.Checked = false;
                filling = false;
                UpdateChecked();
            };
            lblChecked = new Label { AutoSize = true, Margin = new Padding(S(12), S(8), 0, 0), UseMnemonic = false };
            checks.Controls.AddRange(new Control[] { btnCheckShown, btnUncheck, lblChecked, lblFound });
            middle.Controls.Add(checks, 0, 2);
            var found = Group("2. Found files: check the ones to recover", middle);
            found.Dock = DockStyle.Fill; found.AutoSize = false;
            grid.Controls.Add(found, 0, 2);

            // Destination and progress
            var dest = Grid(3);
            dest.ColumnStyles[1].SizeType = SizeType.Percent; dest.ColumnStyles[1].Width = 100;
            dest.Controls.Add(new Label { Text = "Save to:", AutoSize = true, Margin = new Padding(S(3), S(7), S(3), S(3)) }, 0, 0);
            tbFindDest = new TextBox { Dock = DockStyle.Fill };
            tbFindDest.TextChanged += delegate { CheckFindDestination(); };
            dest.Controls.Add(tbFindDest, 1, 0);
            btnFindBrowse = new FluentButton("Browse...", ButtonKind.Secondary, "\uE8B7") { Margin = new Padding(S(8), 0, 0, 0) };
            btnFindBrowse.Click += delegate
            {
                using (var dialog = new FolderBrowserDialog { Description = "Choose where to save the recovered files (on another drive)", ShowNewFolderButton = true })
                    if (dialog.ShowDialog(this) == DialogResult.OK) tbFindDest.Text = Path.Combine(dialog.SelectedPath, "Recovered files");
            };
            dest.Controls.Add(btnFindBrowse, 2, 0);
            lblFindDest = Note();
            lblFindDest.MaximumSize = new Size(S(440), 0);
            dest.Controls.Add(lblFindDest, 1, 1);
            dest.SetColumnSpan(lblFindDest, 2);

            var progress = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Dock = DockStyle.Fill };
            findBar = new ProgressBar { Width = S(400), Height = S(16), Maximum = 1000, Margin = new Padding(S(3), S(2), S(3), S(4)) };
            lblFindPhase = new Label { AutoSize = true, Font = Ui.BodyStrong, Text = "Choose a drive and a scan.", MaximumSize = new Size(S(420), 0), UseMnemonic = false };
            lblFindInfo = new Label { AutoSize = true, ForeColor = Theme.Muted, MaximumSize = new Size(S(420), 0), UseMnemonic = false, Margin = new Padding(S(3), S(2), S(3), 0) };
            progress.Controls.AddRange(new Control[] { findBar, lblFindPhase, lblFindInfo });
            // Size the bar and the text to the panel width.
            progress.Resize += delegate
            {
                // The bar and both labels follow the panel's width but never get narrower than
                // S(200).
                findBar.Width = Math.Max(S(200), progress.Width - S(10));
                lblFindPhase.MaximumSize = lblFindInfo.MaximumSize = new Size(Math.Max(S(200), progress.Width - S(10)), 0);
            };
            var lower = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0) };
            lower.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55F));
            lower.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45F));
            lower.Controls.Add(Group("3. Where to save them (another drive)", dest), 0, 0);
            lower.Controls.Add(Group("Progress", progress), 1, 0);
            grid.Controls.Add(lower, 0, 3);

            var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, S(6), 0, 0) };
            // Disabled until UpdateChecked finds checked files, a valid destination and a scan
            // session.
            btnRecover = new FluentButton("Recover checked files", ButtonKind.Primary, "\uE777") { Enabled = false }; btnRecover.Click += delegate { StartRecover(); };
            // Stop only makes a request; PollFind clears findTask once the task reports finished.
            btnFindStop = new FluentButton("Stop", ButtonKind.Secondary, "") { Enabled = false }; btnFindStop.Click += delegate { if (findTask != null) { findTask.RequestStop(); lblFindPhase.Text = "Stopping..."; } };
            btnFindOpen = new FluentButton("Open destination", ButtonKind.Secondary, "\uE8B7"); btnFindOpen.Click += delegate { Shell.OpenFolder(tbFindDest.Text); };
            btnFindLog = new FluentButton("Open log", ButtonKind.Secondary, "\uE8A5") { Enabled = false }; btnFindLog.Click += delegate { Shell.OpenText(btnFindLog.Tag as string); };
            // Shown whenever the process lacks administrator rights; a click only raises
            // RestartElevatedRequested.
            btnFindAdmin = new FluentButton("Allow full access", ButtonKind.Secondary, "") { Shield = true, Visible = !elevated };
            btnFindAdmin.Click += delegate { if (RestartElevatedRequested != null) RestartElevatedRequested(this, EventArgs.Empty); };
            var close = new FluentButton("Close", ButtonKind.Secondary, "") { Margin = new Padding(S(24), 0, 0, 0) };
            close.Click += delegate { Close(); };
            buttons.Controls.AddRange(new Control[] { btnRecover, btnFindStop, btnFindOpen, btnFindLog, btnFindAdmin, close });
            grid.Controls.Add(buttons, 0, 4);

            // The same 300 ms polling as the copy tab, for whichever find task is running.
            findTimer = new System.Windows.Forms.Timer { Interval = 300 };
            findTimer.Tick += delegate { PollFind(); };

            FillTargets();
            return grid;
        }

        /// <summary>
        /// A scan button with its explanation and its option, stacked from top to bottom.
        /// </summary>
        Control ScanBlock(Button button, string text, CheckBox option)
        {
            var b = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 0, S(12), 0) };
            var note = Note();
            note.MaximumSize = new Size(S(450), 0);
            note.Text = text;
            b.Controls.AddRange(new Control[] { button, note, option });
            return b;
        }

        Label Caption(string text)
        {
            // A label that lines up with the combo boxes in the filter row.
            return new Label { Text = text, AutoSize = true, Margin = new Padding(S(10), S(7), S(4), 0), UseMnemonic = false };
        }

        /// <summary>
        /// The selected volume, whole drive, image or partition, or null.
        /// </summary>
        ScanTarget Target { get { return cbTarget.SelectedItem as ScanTarget; } }

        /// <summary>
        /// Lists what can be scanned. First come the lettered volumes of each non-virtual,
        /// non-empty drive in the snapshot. Next come removable or fixed drives Windows reports
        /// whose letter isn't among those volumes. Last comes each whole physical drive with a disk
        /// number. Failures while reading DriveInfo are ignored so that the list still fills.
        /// </summary>
        void FillTargets()
        {
            cbTarget.Items.Clear();
            var letters = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var d in snapshot.Drives.Where(x => !x.IsVirtual && x.Size > 0))
                foreach (var v in d.Volumes.Where(x => x.Letter.Length > 0))
                {
                    letters.Add(v.Letter);
                    // A volume with no file system is shown as RAW.
                    cbTarget.Items.Add(new ScanTarget { Letter = v.Letter[0], FileSystem = v.FileSystem, PhysicalDisk = d.Number, Title = v.Letter + ":  " + (v.Label.Length > 0 ? v.Label + "  " : "") + "(" + (v.FileSystem.Length > 0 ? v.FileSystem : "RAW") + ", " + Fmt.Capacity(v.Size) + ")  -  " + d.ShortName + "  " + d.Model });
                }
            // Drives Windows lists that no known volume covers.
            try
            {
                foreach (var di in DriveInfo.GetDrives().Where(x => x.DriveType == DriveType.Removable || x.DriveType == DriveType.Fixed))
                {
                    string l = di.Name.Substring(0, 1);
                    // Only the first character of the drive name is compared against the letters
                    // already listed.
                    if (letters.Contains(l)) continue;
                    string fs = ""; long total = 0;
                    // A drive that isn't ready keeps an empty file system and zero size, so it is
                    // shown as RAW without a size.
                    try { if (di.IsReady) { fs = di.DriveFormat; total = di.TotalSize; } } catch { }
                    // Here PhysicalDisk comes from Windows, since no snapshot volume has this
                    // letter.
                    cbTarget.Items.Add(new ScanTarget { Letter = l[0], FileSystem = fs, PhysicalDisk = DiskOf(di.Name), Title = l + ":  " + (di.DriveType == DriveType.Removable ? "USB drive or memory card" : "Drive") + " (" + (fs.Length > 0 ? fs : "RAW") + (total > 0 ? ", " + Fmt.Capacity(total) : "") + ")" });
                }
            }
            catch { }
            // Whole drives too, for damaged ones Windows has not given letters to.
            foreach (var d in snapshot.Drives.Where(x => !x.IsVirtual && x.Size > 0 && x.Number.HasValue))
                cbTarget.Items.Add(new ScanTarget { Disk = d.Number.Value, PhysicalDisk = d.Number, Title = d.ShortName + "  -  " + d.Model + " (the whole drive, " + Fmt.Capacity(d.Size) + ")" });
            // Selecting the first entry fires TargetChanged.
            if (cbTarget.Items.Count > 0) cbTarget.SelectedIndex = 0;
        }

        /// <summary>
        /// Explains what each scan can do for the target and warns when direct reads need
        /// administrator rights. It moves the destination off the target's disk if needed, then
        /// refreshes the buttons and the destination check. The note is chosen in this order:
        /// image, NTFS volume, FAT or exFAT volume, unreadable volume, any other file system, then
        /// whole drive.
        /// </summary>
        void TargetChanged()
        {
            var t = Target;
            if (t == null) return;
            string fs = t.FileSystem.ToUpperInvariant();
            string note;
            if (t.Image.Length > 0 && t.WholeDevice) note = "A disk image. Scanning an image instead of a failing drive is the safest way: the drive is read only once, to make the image (first tab).";
            else if (!t.WholeDevice && fs == "NTFS") note = "Quick scan reads this drive's own NTFS records: deleted files keep their names and folders. Deep scan finds files by their contents.";
            else if (!t.WholeDevice && (fs.StartsWith("FAT") || fs == "EXFAT")) note = "Quick scan reads NTFS drives only. For this " + t.FileSystem + " drive (common on USB sticks and memory cards), use Deep scan: it finds photos, videos and documents by their contents.";
            else if (!t.WholeDevice && (fs.Length == 0 || fs == "RAW")) note = "Windows can't read this drive's file system. If it was NTFS, Quick scan can still read its records; otherwise use Deep scan.";
            else if (!t.WholeDevice) note = "Quick scan reads NTFS only; for " + t.FileSystem + ", use Deep scan.";
            else note = "The whole drive. Quick scan looks inside its NTFS partition; Deep scan reads every sector; Find lost partitions" + (Licensing.Allows(Feature.TechnicianTools) ? "" : " (Business edition)") + " looks for partitions that were deleted or are no longer listed.";
            // Targets that need administrator rights can't be scanned until the process is
            // elevated; UpdateFindButtons keeps the scan buttons off until then.
            bool locked = t.NeedsAdmin && !elevated;
            if (locked) note += " Reading a drive directly needs full access: choose Allow full access below.";
            lblTarget.Text = note;
            lblTarget.ForeColor = locked ? Theme.Fg(Level.Warning) : Theme.Muted;
            // Don't save onto the disk being read: suggest away from it, unless
            // somewhere else has already been chosen.
            if (tbFindDest.Text.Length == 0 || (t.PhysicalDisk.HasValue && DiskOf(tbFindDest.Text) == t.PhysicalDisk)) tbFindDest.Text = SuggestAway(t);
            UpdateFindButtons();
            CheckFindDestination();
        }

        // Another drive to save to that isn't the one being read (another partition of it included).
        string SuggestAway(ScanTarget t)
        {
            // First choice is the lettered, non-hidden volume with the most free space on a drive
            // below Warning risk. It must be neither on the target's disk nor on the target's own
            // letter. A target without a letter has Letter zero, which turns the letter test off,
            // and one without a disk number turns the disk test off.
            var best = snapshot.Drives
                .Where(x => !t.PhysicalDisk.HasValue || x.Number != t.PhysicalDisk)
                .Where(x => x.Risk == null || (int)x.Risk.Level < (int)Level.Warning)
                .SelectMany(x => x.Volumes.Where(v => v.Letter.Length > 0 && !v.Hidden && (t.Letter == 0 || v.Letter[0] != t.Letter)))
                .OrderByDescending(v => v.Free)
                .FirstOrDefault();
            if (best != null) return best.Letter + @":\Recovered files";
            try
            {
                // Fallback: any ready removable or fixed drive with another letter and on another
                // disk, most free space first; network drives aren't offered here. Any error gives
                // an empty suggestion.
                var drives = DriveInfo.GetDrives()
                    .Where(i => i.IsReady && (i.DriveType == DriveType.Removable || i.DriveType == DriveType.Fixed) && i.Name[0] != t.Letter && (!t.PhysicalDisk.HasValue || DiskOf(i.Name) != t.PhysicalDisk))
                    .OrderByDescending(i => i.AvailableFreeSpace).ToList();
                return drives.Count > 0 ? Path.Combine(drives[0].Name, "Recovered files") : "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Like CheckDestination, for the find tab: a folder is refused if any of four tests puts
        /// it on the target's disk, or if its drive isn't ready. There is no space check, and only
        /// the final branch sets findDestOk.
        /// </summary>
        void CheckFindDestination()
        {
            findDestOk = false;
            var t = Target;
            string p = tbFindDest.Text.Trim();
            Level risk = Level.Good;
            string message;
            try
            {
                if (p.Length == 0) { message = "Choose a folder on another drive."; risk = Level.Warning; }
                else
                {
                    string full = Path.GetFullPath(p);
                    string root = Path.GetPathRoot(full);
                    // The drive being read, whichever name it's reached by now: the disk is the
                    // answer that holds when Windows remounts it under another letter.
                    var disk = DiskOf(full);
                    var info = root.StartsWith(@"\\") ? null : new DriveInfo(root);
                    // The four tests are: DiskOf matches the target's disk; the target's disk is
                    // among the path's disks; the root letter equals the target's letter in any
                    // case (target E: against e:\Recovered files); or the path shares a disk with
                    // the target's letter.
                    if (t != null && ((t.PhysicalDisk.HasValue && disk == t.PhysicalDisk) || OnDisk(full, t.PhysicalDisk) || (t.Letter != 0 && (char.ToUpperInvariant(root[0]) == char.ToUpperInvariant(t.Letter) || OnSameDisk(full, t.Letter + ":\\")))))
                    {
                        message = "This folder is on the drive you are recovering from. Choose another drive: saving files there can overwrite the deleted files you want back.";
                        risk = Level.Critical;
                    }
                    else if (info != null && !info.IsReady) { message = "Drive " + root + " isn't ready."; risk = Level.Critical; }
                    else { message = (info == null ? "Network folder." : root + " " + (info.VolumeLabel.Length > 0 ? "\"" + info.VolumeLabel + "\" " : "") + "(" + info.DriveFormat + ", " + Fmt.Capacity(info.AvailableFreeSpace) + " free)."); findDestOk = true; }
                }
            }
            catch (Exception ex) { message = "That folder can't be used: " + ex.Message; risk = Level.Critical; }
            lblFindDest.Text = message;
            lblFindDest.ForeColor = risk >= Level.Warning ? Theme.Fg(risk) : Theme.Muted;
            // UpdateChecked decides whether Recover can be enabled now.
            UpdateChecked();
        }

        /// <summary>
        /// A find task counts as running until PollFind sees it finish.
        /// </summary>
        bool FindBusy { get { return findTask != null; } }

        /// <summary>
        /// Enables the scan controls for the target. Scans need a target, no running task and,
        /// where required, administrator rights. Partition search works only on a whole device.
        /// Free space only works on NTFS, and on a whole device only when its Length isn't
        /// negative.
        /// </summary>
        void UpdateFindButtons()
        {
            var t = Target;
            bool ok = t != null && !FindBusy && (!t.NeedsAdmin || elevated);
            btnQuick.Enabled = btnDeep.Enabled = ok;
            btnPartitions.Enabled = ok && t.WholeDevice;
            cFreeOnly.Enabled = t != null && !FindBusy && (!t.WholeDevice || t.Length >= 0) && t.FileSystem.ToUpperInvariant() == "NTFS";
            cThoroughScan.Enabled = cbTarget.Enabled = btnImageFile.Enabled = !FindBusy;
            btnFindStop.Enabled = FindBusy;
            btnFindAdmin.Visible = !elevated;
            UpdateChecked();
        }

        /// <summary>
        /// Adds a disk image file as a target at the top of the list and selects it, which runs
        /// TargetChanged. PhysicalDisk is the disk the image file sits on, so the destination
        /// checks keep recovered files off that disk too. The size stays 0 if the file can't be
        /// read.
        /// </summary>
        void AddImage()
        {
            using (var dialog = new OpenFileDialog { Title = "Choose a disk image to scan", Filter = "Disk images (*.img; *.dd; *.raw; *.bin; *.vhd; *.ima)|*.img;*.dd;*.raw;*.bin;*.vhd;*.ima|All files (*.*)|*.*" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                long size = 0; try { size = new FileInfo(dialog.FileName).Length; } catch { }
                var t = new ScanTarget { Image = dialog.FileName, PhysicalDisk = DiskOf(dialog.FileName), Title = "Image  -  " + Path.GetFileName(dialog.FileName) + " (" + Fmt.Capacity(size) + ")" };
                cbTarget.Items.Insert(0, t);
                cbTarget.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Starts a quick or deep scan. The previous session is disposed and the result list
        /// emptied before a new session is bound to the target. Both checkbox values are read here,
        /// so changing them while the scan runs doesn't affect it.
        /// </summary>
        void StartScan(bool deep)
        {
            var t = Target;
            if (t == null) return;
            if (session != null) { session.Dispose(); session = null; }
            allFound = new List<FoundFile>();
            listedCount = -1;
            // Clearing the list and resetting listedCount shows an empty result at once.
            ShowFound();
            var s = session = new ScanSession { Target = t };
            bool thorough = cThoroughScan.Checked;
            // Free space only counts only while its box is enabled, so a checked but disabled box
            // has no effect.
            bool free = cFreeOnly.Checked && cFreeOnly.Enabled;
            findKind = deep ? "deep" : "quick";
            ActivityLog.Write(Level.Info, "Rescue", "", deep ? "Deep scan started" : "Quick scan started", t.Title + (deep && free ? " (free space only)" : ""));
            // The delegate captures s, so it works on this scan's session even if the session
            // field is replaced later.
            RunFindTask(delegate (RecoveryTask task) { if (deep) Recovery.DeepScan(task, s, free); else Recovery.QuickScan(task, s, thorough); }, deep ? "Deep scan" : "Quick scan");
        }

        /// <summary>
        /// A partition search keeps the current session and list; its finds are added to the target
        /// list when it ends.
        /// </summary>
        void StartPartitionSearch()
        {
            var t = Target;
            if (t == null) return;
            findKind = "partitions";
            RunFindTask(delegate (RecoveryTask task) { Recovery.FindPartitions(task, t); }, "Find partitions");
        }

        /// <summary>
        /// Recovers every checked file in allFound, whether shown or hidden by the filters, using
        /// the last scan's session. The destination is resolved and created first; if that fails, a
        /// message is shown and nothing starts.
        /// </summary>
        void StartRecover()
        {
            var files = allFound.Where(f => f.Checked).ToList();
            if (files.Count == 0 || session == null) return;
            string dest;
            try { dest = Path.GetFullPath(tbFindDest.Text.Trim()); Directory.CreateDirectory(dest); }
            catch (Exception ex) { MessageBox.Show(this, "The destination folder can't be created: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            findKind = "recover";
            ActivityLog.Write(Level.Info, "Rescue", "", "Recovery started", files.Count.ToString("N0", CultureInfo.CurrentCulture) + " files from " + session.Target.Title + " -> " + dest);
            RunFindTask(delegate (RecoveryTask task) { Recovery.Recover(task, files, dest); }, "Recover files");
        }

        /// <summary>
        /// Shared start for all find tasks. It resets the progress, locks the inputs through
        /// UpdateFindButtons (findTask is already set), then starts the work and the polling timer.
        /// </summary>
        void RunFindTask(Action<RecoveryTask> work, string name)
        {
            findTask = new RecoveryTask();
            findStarted = DateTime.Now;
            // MinValue makes the first list refresh due right away.
            lastListRefresh = DateTime.MinValue;
            findBar.Value = 0;
            lblFindInfo.Text = "";
            UpdateFindButtons();
            findTask.Start(work, name);
            findTimer.Start();
        }

        /// <summary>
        /// Timer tick for the find tab. It copies the task's state under its lock, updates the bar
        /// and text, and rebuilds the list when due. When the task finishes, it clears findTask,
        /// shows the outcome, adds found partitions to the targets and logs the result.
        /// </summary>
        void PollFind()
        {
            var task = findTask;
            if (task == null) return;
            string phase, error, summary, logPath;
            long done, total;
            bool finished;
            int found;
            List<FoundFile> files = null;
            List<ScanTarget> partitions = null;
            lock (task.Gate)
            {
                phase = task.Phase; error = task.Error; summary = task.Summary; logPath = task.LogPath;
                done = task.Done; total = task.Total; finished = task.Finished;
                found = task.Found.Count;
                // A recovery or a partition search never shows a list, so the last scan's stays; the scans show theirs as they grow.
                // Rebuilding it is the expensive part, so it waits until the count has moved and three seconds have gone since last time.
                bool refresh = findKind != "recover" && findKind != "partitions" && (finished || (found != listedCount && (DateTime.Now - lastListRefresh).TotalSeconds >= 3));
                // listedCount starts at -1, so with 0 files found the first tick already rebuilds
                // the list. Later counts rebuild it only once three seconds have passed since the
                // last rebuild.
                if (refresh) files = task.Found.ToList();
                // Partitions are copied out once, when the task ends.
                if (finished) partitions = task.Partitions.ToList();
            }
            findBar.Value = total > 0 ? (int)Math.Min(1000.0, 1000.0 * done / total) : 0;
            double seconds = Math.Max(1, (DateTime.Now - findStarted).TotalSeconds);
            string remaining = "";
            // Remaining time scales the elapsed time by the work left: 300 of 1,200 done in 60 s
            // gives 900 × 60 / 300 = 180 s.
            if (!finished && total > 0 && done > 0 && done < total) remaining = ", about " + Fmt.Elapsed((total - done) * seconds / done) + " left";
            if (!finished)
            {
                lblFindPhase.Text = phase.Length > 0 ? phase : "Starting...";
                // Deep scans, partition searches and recoveries show their progress as capacities;
                // a quick scan shows it as plain counts.
                lblFindInfo.Text = (total > 0 ? ((findKind == "deep" || findKind == "partitions" || findKind == "recover") ? Fmt.Capacity(done) + " of " + Fmt.Capacity(total) : done.ToString("N0", CultureInfo.CurrentCulture) + " of " + total.ToString("N0", CultureInfo.CurrentCulture)) : "") + remaining + (findKind == "deep" ? ". " + found.ToString("N0", CultureInfo.CurrentCulture) + " files found so far." : ".") + " Elapsed " + Fmt.Elapsed(seconds) + ".";
            }
            if (files != null)
            {
                allFound = files;
                // listedCount records which found count this rebuild covers.
                listedCount = found;
                lastListRefresh = DateTime.Now;
                ShowFound();
            }
            if (!finished) return;

            findTimer.Stop();
            findTask = null;
            // An error message replaces the task's summary.
            lblFindPhase.Text = error.Length > 0 ? "Stopped: " + error : summary;
            lblFindInfo.Text = "Took " + Fmt.Elapsed(seconds) + "." + (findKind == "recover" && logPath.Length > 0 ? " Log: " + logPath : "");
            if (partitions != null && partitions.Count > 0)
            {
                // Found partitions are inserted right after the selected target, in order,
                // skipping titles already listed. With entry 2 selected, two new ones land at 3
                // and 4.
                int at = Math.Max(0, cbTarget.SelectedIndex) + 1;
                foreach (var p in partitions)
                    if (!cbTarget.Items.Cast<ScanTarget>().Any(x => x.Title == p.Title)) cbTarget.Items.Insert(Math.Min(at++, cbTarget.Items.Count), p);
            }
            // Only a recovery writes a log the button can open.
            if (findKind == "recover")
            {
                btnFindLog.Tag = logPath; btnFindLog.Enabled = logPath.Length > 0;
                ActivityLog.Write(error.Length > 0 ? Level.Warning : Level.Info, "Rescue", "", "Recovery finished", error.Length > 0 ? error : summary);
            }
            else if (findKind != "partitions")
                ActivityLog.Write(Level.Info, "Rescue", "", findKind == "deep" ? "Deep scan finished" : "Quick scan finished", error.Length > 0 ? error : summary);
            UpdateFindButtons();
        }

        /// <summary>
        /// Rebuilds the rows from allFound using the Show, Type and Name filters and shows at most
        /// MaxShown rows. Rows are sorted by best chance first, then by folder and name. filling
        /// stays on while rows are added, so their checks aren't copied back.
        /// </summary>
        void ShowFound()
        {
            IEnumerable<FoundFile> shown = allFound;
            // "Deleted and lost files" hides the files in the Existing state.
            if (cbShow.SelectedIndex == 0) shown = shown.Where(f => f.State != "Existing");
            if (cbKind.SelectedIndex > 0)
            {
                var kind = (string)cbKind.SelectedItem;
                shown = shown.Where(f => f.Kind == kind);
            }
            string term = tbSearch.Text.Trim();
            if (term.Length > 0)
                shown = shown.Where(f => f.Name.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0 || f.Folder.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0);
            var list = shown.OrderByDescending(f => f.Chance).ThenBy(f => f.Folder, StringComparer.OrdinalIgnoreCase).ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToList();
            var culture = CultureInfo.CurrentCulture;
            filling = true;
            lvFound.BeginUpdate();
            lvFound.Items.Clear();
            lvFound.Items.AddRange(list.Take(MaxShown).Select(f =>
            {
                var item = new ListViewItem(f.Name) { Tag = f, Checked = f.Checked, UseItemStyleForSubItems = false };
                item.SubItems.Add(f.Folder);
                item.SubItems.Add(Fmt.Capacity(f.Size));
                // Shows the deletion date when known, else the modification time, else nothing.
                item.SubItems.Add(f.Deleted.HasValue ? "deleted " + f.Deleted.Value.ToString("d MMM yyyy", culture) : (f.Modified.HasValue ? f.Modified.Value.ToString("d MMM yyyy HH:mm", culture) : ""));
                // The state's colour follows the chance of getting the file back.
                var stateItem = item.SubItems.Add(f.State);
                // The colour follows the chance: Existing is muted, chance 3 or a known save path
                // is Good, 2 is Warning, 1 is Critical, and other values use plain text.
                stateItem.ForeColor = f.State == "Existing" ? Theme.Muted
                    : ((f.Chance == 3 || f.SavePath != null) ? Theme.Fg(Level.Good)
                    : (f.Chance == 2 ? Theme.Fg(Level.Warning) : (f.Chance == 1 ? Theme.Fg(Level.Critical) : Ui.Text)));
                return item;
            }).ToArray());
            lvFound.EndUpdate();
            filling = false;
            // With 7,000 matches only the first 5,000 become rows, and the note asks the user to
            // narrow the filter.
            lblFound.Text = allFound.Count == 0 ? "" : (list.Count > MaxShown
                ? string.Format(culture, "Showing the first {0:N0} of {1:N0}: narrow it down with the type or a name.", MaxShown, list.Count)
                : string.Format(culture, "{0:N0} shown of {1:N0} found.", list.Count, allFound.Count));
            UpdateChecked();
        }

        /// <summary>
        /// Counts checked files across allFound, not only the shown rows, with negative sizes
        /// counted as zero. Recover is enabled when some are checked, the destination is valid, no
        /// task is running and a scan session exists.
        /// </summary>
        void UpdateChecked()
        {
            // Returns while the label doesn't exist yet, so calls made during BuildFindView do
            // nothing.
            if (lblChecked == null) return;
            long size = 0; int n = 0;
            foreach (var f in allFound) if (f.Checked) { n++; size += Math.Max(0, f.Size); }
            lblChecked.Text = n == 0 ? "" : string.Format(CultureInfo.CurrentCulture, "{0:N0} checked ({1})", n, Fmt.Capacity(size));
            btnRecover.Enabled = n > 0 && findDestOk && !FindBusy && session != null;
        }

        #endregion

        #region Earlier versions (shadow copies)

        /// <summary>
        /// Builds the earlier-versions tab: the snapshot list, the folders to copy from the chosen
        /// snapshot, the destination, progress and buttons. Listing snapshots needs administrator
        /// rights, so the load button is enabled only when elevated.
        /// </summary>
        Control BuildVersionsView()
        {
            var grid = new TableLayoutPanel { ColumnCount = 1, Padding = new Padding(S(24), S(12), S(24), S(16)), BackColor = Ui.Canvas };
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            grid.Controls.Add(new Label
            {
                AutoSize = true,
                MaximumSize = new Size(S(960), 0),
                Margin = new Padding(0, 0, 0, S(12)),
                ForeColor = Ui.Secondary,
                Text = "Windows keeps snapshots of a drive when System Protection or a backup is on, for example before updates. They hold earlier versions of your files, including files deleted or overwritten since. File Explorer shows the same under a folder's Properties > Previous Versions."
            }, 0, 0);

            // 1 Pick a snapshot
            var pickTop = new TableLayoutPanel { ColumnCount = 1, Dock = DockStyle.Fill };
            pickTop.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            pickTop.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            var loadRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, S(6)) };
            btnSnapLoad = new FluentButton("Look for snapshots", ButtonKind.Primary, "\uE81C"); btnSnapLoad.Click += delegate { LoadSnapshots(); };
            // Without elevation, the note explains why the load button is off.
            lblSnapNote = new Label { AutoSize = true, ForeColor = Ui.Secondary, Margin = new Padding(S(12), S(8), 0, 0), MaximumSize = new Size(S(700), 0), UseMnemonic = false, Text = elevated ? "" : "Listing snapshots needs full access: choose Allow full access below." };
            loadRow.Controls.AddRange(new Control[] { btnSnapLoad, lblSnapNote });
            pickTop.Controls.Add(loadRow, 0, 0);
            lvSnapshots = new ListView { View = View.Details, FullRowSelect = true, MultiSelect = false, Dock = DockStyle.Fill, HideSelection = false };
            lvSnapshots.Columns.Add("Drive", S(90));
            lvSnapshots.Columns.Add("Taken", S(320));
            lvSnapshots.Columns.Add("Age", S(160));
            lvSnapshots.SelectedIndexChanged += delegate { SnapshotChanged(); };
            pickTop.Controls.Add(lvSnapshots, 0, 1);
            var pick = Group("1. Choose a snapshot", pickTop);
            pick.Dock = DockStyle.Fill; pick.AutoSize = false;
            grid.Controls.Add(pick, 0, 1);

            // 2 What to copy, 3 destination and progress
            var folders = new TableLayoutPanel { ColumnCount = 2, Dock = DockStyle.Fill };
            folders.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            folders.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            clbSnapFolders = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false, HorizontalScrollbar = true };
            // Deferred like the copy tab's source list, because ItemCheck fires before
            // CheckedItems changes.
            clbSnapFolders.ItemCheck += delegate { if (IsHandleCreated) BeginInvoke((Action)UpdateSnapButtons); };
            folders.Controls.Add(clbSnapFolders, 0, 0);
            btnSnapAdd = SideButton("Add folder...", delegate { AddSnapFolder(); });
            folders.Controls.Add(btnSnapAdd, 1, 0);
            var copy = Group("2. Folders to copy as they were then", folders);
            copy.Dock = DockStyle.Fill; copy.AutoSize = false;
            grid.Controls.Add(copy, 0, 2);

            var bottom = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0) };
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55F));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45F));
            var dest = Grid(3);
            dest.ColumnStyles[1].SizeType = SizeType.Percent; dest.ColumnStyles[1].Width = 100;
            dest.Controls.Add(new Label { Text = "Save to:", AutoSize = true, Margin = new Padding(S(3), S(7), S(3), S(3)) }, 0, 0);
            tbSnapDest = new TextBox { Dock = DockStyle.Fill };
            tbSnapDest.TextChanged += delegate { CheckSnapDestination(); };
            dest.Controls.Add(tbSnapDest, 1, 0);
            var browse = new FluentButton("Browse...", ButtonKind.Secondary, "\uE8B7") { Margin = new Padding(S(8), 0, 0, 0) };
            browse.Click += delegate
            {
                using (var dialog = new FolderBrowserDialog { Description = "Choose where to save the earlier versions", ShowNewFolderButton = true })
                    if (dialog.ShowDialog(this) == DialogResult.OK) tbSnapDest.Text = dialog.SelectedPath;
            };
            dest.Controls.Add(browse, 2, 0);
            lblSnapDest = Note();
            dest.Controls.Add(lblSnapDest, 1, 1);
            dest.SetColumnSpan(lblSnapDest, 2);
            bottom.Controls.Add(Group("3. Where to save them", dest), 0, 0);

            var progress = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Dock = DockStyle.Fill };
            snapBar = new ProgressBar { Width = S(400), Height = S(16), Maximum = 1000, Margin = new Padding(S(3), S(2), S(3), S(4)) };
            lblSnapPhase = new Label { AutoSize = true, Font = Ui.BodyStrong, Text = "Not started", MaximumSize = new Size(S(420), 0), UseMnemonic = false };
            lblSnapInfo = new Label { AutoSize = true, ForeColor = Theme.Muted, MaximumSize = new Size(S(420), 0), UseMnemonic = false };
            progress.Controls.AddRange(new Control[] { snapBar, lblSnapPhase, lblSnapInfo });
            progress.Resize += delegate
            {
                snapBar.Width = Math.Max(S(200), progress.Width - S(10));
                lblSnapPhase.MaximumSize = lblSnapInfo.MaximumSize = new Size(Math.Max(S(200), progress.Width - S(10)), 0);
            };
            bottom.Controls.Add(Group("Progress", progress), 1, 0);
            grid.Controls.Add(bottom, 0, 3);

            var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, S(6), 0, 0) };
            btnSnapCopy = new FluentButton("Copy from this snapshot", ButtonKind.Primary, "\uE777") { Enabled = false }; btnSnapCopy.Click += delegate { StartSnapshotCopy(); };
            btnSnapStop = new FluentButton("Stop", ButtonKind.Secondary, "") { Enabled = false }; btnSnapStop.Click += delegate { if (snapJob != null) { snapJob.RequestStop(); lblSnapPhase.Text = "Stopping..."; } };
            var openDest = new FluentButton("Open destination", ButtonKind.Secondary, "\uE8B7"); openDest.Click += delegate { Shell.OpenFolder(tbSnapDest.Text); };
            var admin = new FluentButton("Allow full access", ButtonKind.Secondary, "") { Shield = true, Visible = !elevated };
            admin.Click += delegate { if (RestartElevatedRequested != null) RestartElevatedRequested(this, EventArgs.Empty); };
            var close = new FluentButton("Close", ButtonKind.Secondary, "") { Margin = new Padding(S(24), 0, 0, 0) };
            close.Click += delegate { Close(); };
            buttons.Controls.AddRange(new Control[] { btnSnapCopy, btnSnapStop, openDest, admin, close });
            grid.Controls.Add(buttons, 0, 4);

            snapTimer = new System.Windows.Forms.Timer { Interval = 300 };
            snapTimer.Tick += delegate { PollSnapshot(); };

            btnSnapLoad.Enabled = elevated;
            return grid;
        }

        /// <summary>
        /// The ShadowCopy tagged on the selected row, or null.
        /// </summary>
        ShadowCopy SelectedSnapshot { get { return lvSnapshots.SelectedItems.Count > 0 ? lvSnapshots.SelectedItems[0].Tag as ShadowCopy : null; } }

        /// <summary>
        /// Lists shadow copies on a background thread and fills the list back on the UI thread,
        /// showing any error in the note. Selecting the first row runs SnapshotChanged.
        /// </summary>
        void LoadSnapshots()
        {
            btnSnapLoad.Enabled = false;
            lblSnapNote.Text = "Looking...";
            new Thread(delegate ()
            {
                List<ShadowCopy> list = null; string error = null;
                try { list = ShadowCopy.List(); }
                catch (Exception ex) { error = ex.Message; }
                Ui.Post(this, delegate
                {
                    btnSnapLoad.Enabled = true;
                    lvSnapshots.Items.Clear();
                    if (error != null) { lblSnapNote.Text = "Could not list the snapshots: " + error; return; }
                    foreach (var c in list)
                    {
                        // The row keeps its ShadowCopy in Tag for SelectedSnapshot.
                        var item = new ListViewItem(c.Letter + ":") { Tag = c };
                        item.SubItems.Add(c.Created.ToString("dddd d MMMM yyyy, HH:mm", CultureInfo.CurrentCulture));
                        double days = (DateTime.Now - c.Created).TotalDays;
                        // Age in days: under 1 reads "today", under 2 "yesterday", and anything
                        // else is rounded, so 3.6 days reads "4 days ago".
                        item.SubItems.Add(days < 1 ? "today" : days < 2 ? "yesterday" : Math.Round(days) + " days ago");
                        lvSnapshots.Items.Add(item);
                    }
                    lblSnapNote.Text = list.Count == 0 ? "No snapshots were found. They exist only when System Protection or a backup is turned on for a drive (Control Panel > System > System Protection)." : string.Format(CultureInfo.CurrentCulture, "{0:N0} snapshot(s) found. The newest are at the top for each drive.", list.Count);
                    if (lvSnapshots.Items.Count > 0) lvSnapshots.Items[0].Selected = true;
                });
            }) { IsBackground = true, Name = "Snapshots" }.Start();
        }

        /// <summary>
        /// Refills the folder list for the selected snapshot: the user's known folders on the
        /// snapshot's drive are offered checked and the whole profile unchecked. A destination away
        /// from that drive is suggested.
        /// </summary>
        void SnapshotChanged()
        {
            var s = SelectedSnapshot;
            clbSnapFolders.Items.Clear();
            if (s == null) { UpdateSnapButtons(); return; }
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            foreach (var f in new[] { Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Environment.GetFolderPath(Environment.SpecialFolder.Personal), Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), Path.Combine(profile, "Downloads") }
                          .Where(f => f.Length > 3 && f.StartsWith(s.Letter + ":", StringComparison.OrdinalIgnoreCase)))
                clbSnapFolders.Items.Add(f, true);
            // The whole user folder too, unchecked.
            if (profile.StartsWith(s.Letter + ":", StringComparison.OrdinalIgnoreCase)) clbSnapFolders.Items.Add(profile, false);
            // The destination is re-suggested only when it is empty or starts with the snapshot's
            // drive letter.
            if (tbSnapDest.Text.Length == 0 || tbSnapDest.Text.StartsWith(s.Letter + ":", StringComparison.OrdinalIgnoreCase))
            {
                string suggest = SuggestAway(new ScanTarget { Letter = s.Letter[0], PhysicalDisk = DiskOf(s.Letter + @":\") });
                // SuggestAway returns a path such as D:\Recovered files. Its parent D:\ is kept
                // and the folder name replaced, giving D:\Earlier versions.
                tbSnapDest.Text = suggest.Length > 0 ? Path.Combine(Path.GetDirectoryName(suggest) ?? suggest, "Earlier versions") : "";
            }
            CheckSnapDestination();
        }

        /// <summary>
        /// Adds a folder at the top, checked. It must lie on the snapshot's drive, since its
        /// contents are read as they were in that snapshot.
        /// </summary>
        void AddSnapFolder()
        {
            var s = SelectedSnapshot;
            using (var dialog = new FolderBrowserDialog { Description = "Choose a folder: its contents are copied as they were when the snapshot was taken" })
            {
                if (s != null) dialog.SelectedPath = s.Letter + @":\";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                if (s != null && !dialog.SelectedPath.StartsWith(s.Letter + ":", StringComparison.OrdinalIgnoreCase))
                { MessageBox.Show(this, "Choose a folder on drive " + s.Letter + ":, the drive this snapshot was taken of.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                clbSnapFolders.Items.Insert(0, dialog.SelectedPath);
                clbSnapFolders.SetItemChecked(0, true);
            }
        }

        /// <summary>
        /// Accepts a ready drive or a network folder that is neither on the snapshot's drive letter
        /// nor on its disk. An empty path leaves the copy disabled, and no space check is made.
        /// </summary>
        void CheckSnapDestination()
        {
            snapDestOk = false;
            string p = tbSnapDest.Text.Trim();
            string message = "";
            Level risk = Level.Good;
            try
            {
                if (p.Length == 0) { message = "Choose a folder on another drive."; risk = Level.Warning; }
                else
                {
                    string root = Path.GetPathRoot(Path.GetFullPath(p));
                    var info = root.StartsWith(@"\\") ? null : new DriveInfo(root);
                    if (info != null && !info.IsReady) { message = "Drive " + root + " isn't ready."; risk = Level.Critical; }
                    else
                    {
                        message = (info == null ? "Network folder." : root + " (" + Fmt.Capacity(info.AvailableFreeSpace) + " free).");
                        var s = SelectedSnapshot;
                        // StartsWith compares the drive letter ignoring case, and OnSameDisk also
                        // catches another partition of the same disk.
                        if (s != null && (root.StartsWith(s.Letter, StringComparison.OrdinalIgnoreCase) || OnSameDisk(p, s.Letter + @":\")))
                        { message = "This folder is on the drive the snapshot is of. Choose another drive: copying there uses the space the snapshots live in, and Windows may delete this snapshot halfway through the copy."; risk = Level.Critical; }
                        else snapDestOk = true;
                    }
                }
            }
            catch (Exception ex) { message = "That folder can't be used: " + ex.Message; risk = Level.Critical; }
            lblSnapDest.Text = message;
            lblSnapDest.ForeColor = risk >= Level.Warning ? Theme.Fg(risk) : Theme.Muted;
            UpdateSnapButtons();
        }

        /// <summary>
        /// Copy needs no job running, a valid destination, a selected snapshot and at least one
        /// checked folder; the other inputs are locked while a copy runs.
        /// </summary>
        void UpdateSnapButtons()
        {
            bool busy = snapJob != null;
            btnSnapCopy.Enabled = !busy && snapDestOk && SelectedSnapshot != null && clbSnapFolders.CheckedItems.Count > 0;
            btnSnapStop.Enabled = busy; btnSnapLoad.Enabled = !busy && elevated;
            lvSnapshots.Enabled = clbSnapFolders.Enabled = btnSnapAdd.Enabled = tbSnapDest.Enabled = !busy;
        }

        /// <summary>
        /// Copies the checked folders as they were in the snapshot into a subfolder named after its
        /// creation time, in invariant yyyy-MM-dd HHmm format. The job gets fixed options plus the
        /// snapshot's device root and letter: normal effort, small files first, system folders
        /// skipped. Map turns each live path into its path inside the snapshot.
        /// </summary>
        void StartSnapshotCopy()
        {
            var s = SelectedSnapshot;
            if (s == null) return;
            string dest = Path.Combine(Path.GetFullPath(tbSnapDest.Text.Trim()), "Version of " + s.Created.ToString("yyyy-MM-dd HHmm", CultureInfo.InvariantCulture));
            var options = new RescueOptions
            {
                Destination = dest,
                Effort = RescueEffort.Normal,
                SmallFilesFirst = true,
                SkipSystemFolders = true,
                SnapshotRoot = s.Device.TrimEnd('\\'),
                SnapshotLetter = s.Letter,
                Sources = clbSnapFolders.CheckedItems.Cast<string>().Select(f => s.Map(f)).ToList()
            };
            // Creating the folder up front gives an immediate message when it can't be created.
            try { Directory.CreateDirectory(dest); }
            catch (Exception ex) { MessageBox.Show(this, "The destination folder can't be created: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            ActivityLog.Write(Level.Info, "Rescue", s.Letter + ":", "Copy from a snapshot started", s.ToString() + " -> " + dest);
            snapJob = new RescueJob(options);
            snapStarted = DateTime.Now;
            UpdateSnapButtons();
            snapJob.Start(); snapTimer.Start();
        }

        /// <summary>
        /// Timer tick for the snapshot copy. It reads the status under the job's lock and shows the
        /// progress, counting files from an earlier run as copied. When the job finishes, it stops
        /// polling, clears snapJob and logs the summary.
        /// </summary>
        void PollSnapshot()
        {
            var task = snapJob;
            if (task == null) return;
            RescueStatus status = task.Status;
            string phase, current, error, logPath;
            long done, total;
            int filesDone, filesTotal, okCount, damagedCount, failedCount;
            bool finished, stopped;
            lock (task.Gate)
            {
                phase = status.Phase; current = status.Current; error = status.Error; logPath = status.LogPath;
                done = status.BytesDone; total = status.BytesTotal;
                filesDone = status.FilesDone; filesTotal = status.FilesTotal;
                okCount = status.Ok + status.AlreadyCopied; damagedCount = status.Damaged; failedCount = status.Failed;
                finished = status.Finished; stopped = status.Stopped;
            }
            snapBar.Value = total > 0 ? (int)Math.Min(1000.0, 1000.0 * done / total) : 0;
            lblSnapPhase.Text = finished ? Summary(stopped, error, okCount, damagedCount, failedCount) : phase;
            // While running, the file being copied is appended to the progress line.
            lblSnapInfo.Text = finished ? (logPath.Length > 0 ? "Log: " + logPath : "") : string.Format(CultureInfo.CurrentCulture, "{0:N0} of {1:N0} files ({2} of {3}). ", filesDone, filesTotal, Fmt.Capacity(done), Fmt.Capacity(total)) + current;
            if (!finished) return;
            snapTimer.Stop(); snapJob = null;
            // The level is Warning when there was an error or a failed file, and Info otherwise.
            ActivityLog.Write(error.Length > 0 || failedCount > 0 ? Level.Warning : Level.Info, "Rescue", "", "Copy from a snapshot finished", Summary(stopped, error, okCount, damagedCount, failedCount));
            UpdateSnapButtons();
        }

        #endregion

        #region More ways to get files back

        /// <summary>
        /// Builds the advice tab as a scrolling stack of notes and link rows, laid out by hand on
        /// resize. The three local delegates append a note box, a row of link buttons or a gap to
        /// items, in order. The Resize handler then positions them top to bottom.
        /// </summary>
        Control BuildMoreView()
        {
            var panel = new Panel { AutoScroll = true, BackColor = Ui.Canvas, Padding = new Padding(S(24), S(12), S(24), S(16)) };
            var items = new List<Control>();
            Action<Level, string, string> note = delegate (Level level, string title, string text)
            {
                items.Add(new NoteBox { Level = level, Title = title, Text = text, Margin = new Padding(0, 0, 0, S(6)) });
            };
            // texts and actions are paired by index. Each button catches any failure to open its
            // target and reports it in a message box.
            Action<string[], Action[]> links = delegate (string[] texts, Action[] actions)
            {
                var row = new FlowLayoutPanel { AutoSize = true, WrapContents = true, BackColor = Ui.Canvas, Margin = new Padding(0, 0, 0, S(18)) };
                for (int i = 0; i < texts.Length; i++)
                {
                    var b = new FluentButton(texts[i], ButtonKind.Secondary, "\uE8A7") { Margin = new Padding(0, 0, S(8), 0) };
                    // Copied to a local inside the loop, so each handler keeps its own action
                    // instead of sharing the loop variable.
                    Action act = actions[i];
                    b.Click += delegate { try { act(); } catch (Exception ex) { MessageBox.Show(this, "Could not open it: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Information); } };
                    row.Controls.Add(b);
                }
                items.Add(row);
            };
            // A fixed S(12) gap between groups of notes.
            Action spacer = delegate { items.Add(new Panel { Height = S(12), BackColor = Ui.Canvas, Margin = new Padding(0) }); };

            // The advice depends on whether the drive-image tools are licensed.
            note(Level.Good, "The order that saves the most",
                 Licensing.Allows(Feature.TechnicianTools)
                 ? "1.  If the drive may be failing, copy your most important files first (first tab), then make an image of the whole drive.\r\n2.  Scan the image instead of the drive (Find deleted and lost files > Image file). The failing drive is then read only once.\r\n3.  Start with Quick scan. Use Deep scan if files are still missing, or the drive was formatted."
                 : "1.  If the drive may be failing, copy your most important files first (first tab), before anything else.\r\n2.  Start with Quick scan. Use Deep scan if files are still missing, or the drive was formatted.\r\n3.  For a drive that is failing badly, the Business edition can image the whole drive and scan the image, so the drive is read only once.");
            spacer();
            note(Level.Info, "Look in these places too",
                 "•  OneDrive, Google Drive and Dropbox keep deleted files in their own recycle bin on the web for 30 days or more, and earlier versions of each file.\r\n" +
                 "•  File History or Windows Backup, if it was turned on, keeps copies on another drive.\r\n" +
                 "•  Email: attachments you sent or received. Phones, cameras and other computers that synced the files.\r\n" +
                 "•  Earlier versions that Windows kept (the Previous versions tab).");
            links(new[] { "OneDrive recycle bin", "Google Drive trash", "Dropbox deleted files", "File History" }, new Action[] {
                delegate { System.Diagnostics.Process.Start("https://onedrive.live.com/?v=recyclebin"); },
                delegate { System.Diagnostics.Process.Start("https://drive.google.com/drive/trash"); },
                delegate { System.Diagnostics.Process.Start("https://www.dropbox.com/deleted_files"); },
                delegate { try { System.Diagnostics.Process.Start("FileHistory.exe"); } catch { System.Diagnostics.Process.Start("control.exe", "/name Microsoft.FileHistory"); } } });

            note(Level.Info, "Encrypted drives (BitLocker)",
                 "A drive encrypted with BitLocker must be unlocked before anything on it can be read. If Windows asks for a recovery key, it is in the Microsoft account used on the computer, or with your IT department. Once it is unlocked, scan its drive letter.");
            links(new[] { "Find my BitLocker recovery key" }, new Action[] {
                delegate { System.Diagnostics.Process.Start("https://aka.ms/myrecoverykey"); } });

            note(Level.Warning, "What not to do",
                 "•  Don't save anything to the drive you want files back from, and don't install recovery programs on it: new data can overwrite deleted files.\r\n" +
                 "•  Don't run chkdsk /f or /r, defragment or \"repair\" a failing drive before its files are copied.\r\n" +
                 "•  Don't format or initialize the drive when Windows offers to.\r\n" +
                 "•  Don't keep restarting a failing drive to see whether it comes back.");
            spacer();
            note(Level.Critical, "When to stop and get professional help",
                 "•  The drive clicks, grinds, beeps or doesn't spin up.\r\n" +
                 "•  It isn't detected at all, or keeps disconnecting.\r\n" +
                 "•  It was dropped, or got wet or burnt.\r\n" +
                 "•  The files are worth more than a recovery lab costs.\r\n" +
                 "Turn it off: running a mechanically failing drive can destroy more data. A data recovery lab can replace failed parts in a clean room. Don't open the drive yourself.");
            spacer();
            var close = new FluentButton("Close", ButtonKind.Secondary, "");
            close.Click += delegate { Close(); };
            items.Add(close);

            // Added in order; their positions are set only by the Resize handler.
            foreach (var c in items) panel.Controls.Add(c);
            panel.Resize += delegate
            {
                // The content width is capped at S(960) and leaves room for the vertical scroll
                // bar.
                int width = Math.Min(S(960), panel.ClientSize.Width - panel.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth);
                // AutoScrollPosition.Y is negative when the panel is scrolled, so starting from it
                // keeps the stack in place while scrolled.
                int y = panel.Padding.Top + panel.AutoScrollPosition.Y;
                foreach (var c in items)
                {
                    // Notes and link rows take their height from their preferred size at that
                    // width, while buttons keep their own size.
                    int h = c is NoteBox ? c.GetPreferredSize(new Size(width, 0)).Height
                          : c is FlowLayoutPanel ? c.GetPreferredSize(new Size(width, 0)).Height : c.Height;
                    c.SetBounds(panel.Padding.Left, y, c is FluentButton ? c.PreferredSize.Width : width, c is FluentButton ? c.PreferredSize.Height : h);
                    y += h + c.Margin.Bottom;
                }
            };
            return panel;
        }

        #endregion

        /// <summary>
        /// True while a find-tab task or a snapshot copy runs; OnFormClosing asks before closing in
        /// that case.
        /// </summary>
        bool RecoverBusy { get { return findTask != null || snapJob != null; } }

        /// <summary>
        /// Requests a stop from whichever find task or snapshot copy is running; neither is waited
        /// for here.
        /// </summary>
        void RecoverStop()
        {
            if (findTask != null) findTask.RequestStop();
            if (snapJob != null) snapJob.RequestStop();
        }

        /// <summary>
        /// Called from OnFormClosed: stops both pollers and disposes the scan session.
        /// </summary>
        void RecoverClosed()
        {
            if (findTimer != null) findTimer.Stop();
            if (snapTimer != null) snapTimer.Stop();
            if (session != null) { session.Dispose(); session = null; }
        }
    }
}
