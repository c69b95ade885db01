/*
 * Builds a scrolling page of cards where the user picks folders to protect, a place for their copy
 * and a schedule, then shows how the copy and any files on damaged disk areas stand. Button and
 * check-box handlers write into the shared settings object, save it through the service and ask
 * the service to start copies, moves or lookups. The service's Changed event and the page becoming
 * visible both call RefreshView, which rebuilds every card from the service's state, snapshot and
 * summary. The updating flag is set for the whole refresh, and cached keys let the lists and the
 * destination detail skip rebuilding when nothing they show has changed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace StorageHealthMonitor
{
    /// <summary>
    /// The file-protection page: pick the files that matter, say where the extra copy goes
    /// and when, and see what protection you have — in four numbered steps and one
    /// plain-language status line, not a wall of thirty settings.
    /// </summary>
    public class ProtectionPage : Panel
    {
        /// <summary>
        /// Every action and every piece of state the page shows goes through this service.
        /// </summary>
        private readonly ProtectionService service;
        /// <summary>
        /// The same object as service.Settings: handlers change it directly, and the changes last
        /// only once service.SaveSettings is called.
        /// </summary>
        private readonly AppSettings settings;

        // The status banner at the top.
        private readonly InfoBar status;

        // Step one — your copy: where it is, how to look at it, stop it.
        private readonly StepCard copyCard;
        /// <summary>
        /// Copy now and Stop swap visibility in RefreshCopy depending on whether a backup job
        /// exists.
        /// </summary>
        private readonly FluentButton btnCopyNow, btnStop, btnOpenCopy, btnLog;

        // Step two — folders to protect.
        private readonly StepCard foldersCard;
        private readonly ListView lvFolders;
        /// <summary>
        /// Remove is enabled only while a row is selected. The usual-folders button is hidden once
        /// every usual folder is covered.
        /// </summary>
        private readonly FluentButton btnAdd, btnAddUsual, btnRemove;

        // Step three — where the copy is kept.
        private readonly StepCard whereCard;
        /// <summary>
        /// lblWhere shows the chosen path; lblWhereDetail shows either the destination problem or
        /// the drive's label and free space.
        /// </summary>
        private readonly Label lblWhere, lblWhereDetail;
        private readonly FluentButton btnChoose;

        // Step four — when to copy.
        private readonly StepCard whenCard;
        /// <summary>
        /// Three options map to settings.BackupEveryHours: index 0 stores 24, index 1 stores 168 (7
        /// × 24), and index 2 stores 0, meaning copies run only on drive trouble.
        /// </summary>
        private readonly Segmented when;

        // Files on failing areas — a card of its own under the steps.
        private readonly StepCard riskCard;
        private readonly ListView lvRisk;
        private readonly Label lblRiskNote;
        private readonly FluentButton btnCopyRisk, btnMove, btnLookAgain, btnOpenRisk;
        private readonly CheckBox cAutoRisk;
        private readonly CheckBox cAutoMove;

        /// <summary>
        /// Holds every card in the order the constructor adds them through Add.
        /// </summary>
        private readonly StackPanel body;
        /// <summary>
        /// Each key is a string built from everything one list or detail line shows. When a freshly
        /// built key equals the stored one, the rebuild is skipped.
        /// </summary>
        private string foldersKey, riskKey, whereKey;
        /// <summary>
        /// DestinationProblem's result, cached alongside whereKey and reused on each refresh to
        /// colour and mark the card.
        /// </summary>
        private string whereProblem;
        /// <summary>
        /// True while RefreshView runs. It makes nested refreshes return at once, and the change
        /// handlers return early, so values set during a refresh are never saved as user choices.
        /// </summary>
        private bool updating;

        /// <summary>
        /// Builds the banner, the four numbered steps and the risk card in that fixed order, wires
        /// their handlers, subscribes to service changes and fills everything once.
        /// </summary>
        public ProtectionPage(ProtectionService service)
        {
            this.service = service;
            this.settings = service.Settings;
            BackColor = Ui.Canvas;

            body = new StackPanel { Dock = DockStyle.Fill, BackColor = Ui.Canvas, Padding = new Padding(0, Ui.S(4), Ui.S(8), Ui.S(16)), MaxContentWidth = Ui.S(1040) };
            Controls.Add(body);

            // Banner -----------------------------------------------------------------
            status = Add(new InfoBar { Margin = new Padding(0, 0, 0, Ui.S(14)) });
            // The summary is read when the button is clicked, not when the handler is wired, so
            // the action follows whatever the latest summary asks for.
            status.Action.Click += (s, e) => Run(service.Summary().Do);

            // Step one: your copy.
            copyCard = Add(new StepCard(0, "Your copy", "", hide: false));
            copyCard.Add(Row(
                btnCopyNow = new FluentButton("Copy now", ButtonKind.Primary, "\uE8C8"),
                btnStop = new FluentButton("Stop", ButtonKind.Secondary, ""),
                btnOpenCopy = new FluentButton("Open the copy", ButtonKind.Secondary, "\uE8B7"),
                btnLog = new FluentButton("Open the log", ButtonKind.Secondary, "\uE8A5")));
            // Run("copy") starts a manual backup and shows any error the service returns.
            btnCopyNow.Click += (s, e) => Run("copy");
            // This only asks the running job to stop; the button stays until a later refresh finds
            // no job.
            btnStop.Click += (s, e) => { if (service.Backup != null) service.Backup.RequestStop(); };
            // Opens the Files subfolder of the copy's root when it exists, and the root itself
            // otherwise.
            btnOpenCopy.Click += (s, e) => Shell.OpenFolder(Directory.Exists(Path.Combine(service.Root, "Files"))
                ? Path.Combine(service.Root, "Files") : service.Root);
            // RefreshCopy enables this button only when the log path is set and the file exists.
            btnLog.Click += (s, e) => Shell.OpenText(service.State.LastLog);

            // Step two: folders to protect.
            foldersCard = Add(new StepCard(1, "Folders to protect", "",
                about: "Everything in them is copied, subfolders included. Choose the folders that hold what you "
                    + "couldn't replace: documents, photos, projects."));
            // Widths are unscaled and pass through Ui.S in List; the first column then stretches
            // to fill the remaining space.
            lvFolders = foldersCard.Add(List(new[] { "Folder", "Files", "Size", "On" }, new[] { 360, 80, 90, 280 }));
            // Remove follows the selection, so it can never act on an empty selection.
            lvFolders.SelectedIndexChanged += (s, e) => btnRemove.Enabled = lvFolders.SelectedItems.Count > 0;
            // The Delete key does the same thing as the Remove button.
            lvFolders.KeyDown += (s, e) => { if (e.KeyCode == Keys.Delete) RemoveFolders(); };
            foldersCard.Add(Row(
                btnAdd = new FluentButton("Add a folder...", ButtonKind.Secondary, "\uE8B7"),
                btnAddUsual = new FluentButton("Add Documents, Desktop and Pictures", ButtonKind.Secondary, ""),
                btnRemove = new FluentButton("Remove", ButtonKind.Secondary, "") { Enabled = false }));
            btnAdd.Click += (s, e) => AddFolder();
            btnAddUsual.Click += (s, e) => AddUsual();
            btnRemove.Click += (s, e) => RemoveFolders();

            // Step three: where the copy is kept — on a different drive.
            whereCard = Add(new StepCard(2, "Where the copy is kept", "",
                about: "On another drive than your folders: an external drive, a second drive in the computer, or a "
                    + "network folder. If one drive fails, the copy on the other is safe."));
            // UseMnemonic is off so an ampersand in a path is shown as written instead of
            // underlining the next letter.
            lblWhere = whereCard.Add(new Label { Font = Ui.BodyStrong, ForeColor = Ui.Text, BackColor = Color.White, UseMnemonic = false });
            lblWhereDetail = whereCard.Add(new Label { Font = Ui.Body, ForeColor = Ui.Secondary, BackColor = Color.White, UseMnemonic = false });
            whereCard.Add(Row(
                btnChoose = new FluentButton("Choose a drive...", ButtonKind.Secondary, "\uEDA2")));
            btnChoose.Click += (s, e) => ChooseWhere();

            // Step four: when to copy.
            whenCard = Add(new StepCard(3, "When to copy", "",
                about: "Only new and changed files are copied, in the background at low priority. Whatever you choose, "
                    + "the copy is also updated at once when a drive that holds these folders shows trouble, and every "
                    + "hour while it lasts."));
            // The initial selection comes from the stored hours: 0 or less selects option 2, 1 to
            // 167 select option 0, and 168 or more select option 1. For example, 48 shows as Every
            // day.
            when = whenCard.Add(new Segmented { AccessibleName = "When to copy" });
            when.SetOptions(new[] { new Segmented.Option("Every day", "recommended"), new Segmented.Option("Every week"),
                new Segmented.Option("Only when a drive shows trouble") },
                settings.BackupEveryHours <= 0 ? 2 : settings.BackupEveryHours < 7 * 24 ? 0 : 1);
            when.SelectedChanged += (s, e) =>
            {
                if (updating) return;
                // Writes back one of three fixed values, so a stored value such as 48 is replaced
                // by 24 only when the user changes the selection.
                settings.BackupEveryHours = when.SelectedIndex == 2 ? 0 : when.SelectedIndex == 1 ? 7 * 24 : 24;
                service.SaveSettings();
            };
            // The number of days comes from BackupJob.KeepVersionsDays and is built into the text
            // once, when the page is constructed.
            whenCard.Add(new Label { Font = Ui.Caption, ForeColor = Ui.Secondary, BackColor = Color.White, UseMnemonic = false,
                Text = "Files you delete stay in the copy. When a file changes, the copy it replaces is kept for "
                    + BackupJob.KeepVersionsDays + " days, in Previous versions. A file that can't be read in full never "
                    + "replaces a good copy." });

            // Files on failing areas.
            riskCard = Add(new StepCard(0, "Files on damaged areas", "",
                about: ""));
            // The note above the risk list. RefreshRisk fills it with move or lookup progress, or
            // with the last lookup time when neither is running.
            lblRiskNote = riskCard.Add(new Label { Font = Ui.Caption, ForeColor = Ui.Secondary, BackColor = Color.White, UseMnemonic = false });
            lvRisk = riskCard.Add(List(new[] { "File", "Drive", "Why", "Status" }, new[] { 360, 110, 220, 260 }));
            // A double-click opens the folder that holds the selected file's rescued copy, if it
            // has one.
            lvRisk.DoubleClick += (s, e) => OpenRiskCopy();
            riskCard.Add(Row(
                btnCopyRisk = new FluentButton("Copy to safety", ButtonKind.Primary, "\uE8C8"),
                btnMove = new FluentButton("Move to healthy areas", ButtonKind.Secondary, "\uE90F"),
                btnLookAgain = new FluentButton("Look again", ButtonKind.Secondary, "\uE72C"),
                btnOpenRisk = new FluentButton("Open the copies", ButtonKind.Secondary, "\uE8B7")));
            btnCopyRisk.Click += (s, e) => Run("copy-at-risk");
            btnMove.Click += (s, e) =>
            {
                // A non-null return is a message shown as information. The page refreshes whether
                // or not a message comes back.
                string err = service.MoveFiles(null, true);
                if (err != null) MessageBox.Show(this, err, "File protection", MessageBoxButtons.OK, MessageBoxIcon.Information);
                RefreshView();
            };
            // The page isn't refreshed here; the button's enabled state depends on
            // service.LookingUp, which the next refresh reads.
            btnLookAgain.Click += (s, e) => service.LookAgain();
            btnOpenRisk.Click += (s, e) => Shell.OpenFolder(Path.Combine(service.Root, "Files at risk"));
            cAutoRisk = riskCard.Add(new CheckBox { Text = "Copy them to safety on another drive, without asking",
                Checked = settings.CopyFilesAtRisk, AutoSize = false, Width = Ui.S(3000), Height = Ui.S(26), BackColor = Color.White });
            // Saves the choice at once unless a refresh is in progress.
            cAutoRisk.CheckedChanged += (s, e) =>
            { if (updating) return; settings.CopyFilesAtRisk = cAutoRisk.Checked; service.SaveSettings(); };
            cAutoMove = riskCard.Add(new CheckBox { Text = "Move them to healthy parts of the same drive, and tell me",
                Checked = settings.MoveFilesAtRisk, AutoSize = false, Width = Ui.S(3000), Height = Ui.S(26), BackColor = Color.White });
            cAutoMove.CheckedChanged += (s, e) =>
            { if (updating) return; settings.MoveFilesAtRisk = cAutoMove.Checked; service.SaveSettings(); };
            riskCard.Add(new Label { Font = Ui.Caption, ForeColor = Ui.Secondary, BackColor = Color.White, UseMnemonic = false,
                Text = "Moving rewrites a file to healthy sectors (on an SSD, fresh memory cells) and checks the new "
                    + "copy byte for byte before it replaces the old one, keeping its name, dates and permissions. A file "
                    + "with parts that can't be read is left as it is, because rewriting it would lose those parts for "
                    + "good; so are Windows' and programs' own files, and files open in another program until they're "
                    + "closed. Moving doesn't protect against the whole drive failing: that's what the copy on another "
                    + "drive is for." });

            // Changes that arrive while the page is hidden are ignored. The VisibleChanged handler
            // below catches up when the page is shown again.
            service.Changed += () => { if (Visible) RefreshView(); };
            VisibleChanged += (s, e) => { if (Visible) RefreshView(); };
            RefreshView();
        }

        /// <summary>
        /// Returns the control it was given, so the constructor can add a card and keep it in a
        /// field in one expression.
        /// </summary>
        private T Add<T>(T c) where T : Control
        {
            body.Controls.Add(c);
            return c;
        }

        /// <summary>
        /// Lays the buttons out on one line with no wrapping, on the white background the cards
        /// use.
        /// </summary>
        private static FlowLayoutPanel Row(params FluentButton[] buttons)
        {
            var r = new FlowLayoutPanel { WrapContents = false, BackColor = Color.White, Width = Ui.S(3000), Height = Ui.S(34), Margin = new Padding(0) };
            r.Controls.AddRange(buttons);
            return r;
        }

        /// <summary>
        /// Builds a details-view list with multi-select and full-row select; Ui.S scales each
        /// width.
        /// </summary>
        private static ListView List(string[] columns, int[] widths)
        {
            var lv = new ListView
            {
                View = View.Details, FullRowSelect = true, MultiSelect = true, HideSelection = false,
                Width = Ui.S(3000), Height = Ui.S(120),
            };
            Ui.StyleList(lv);
            for (int i = 0; i < columns.Length; i++) lv.Columns.Add(columns[i], Ui.S(widths[i]));
            // The first column takes whatever the others leave, but never less than a scaled 160.
            // For example, with a client width of 1000 and the folder list's other columns at 80 +
            // 90 + 280 = 450, the first column becomes 548 (before scaling).
            lv.Resize += (s, e) =>
            {
                int sum = 0;
                for (int i = 1; i < lv.Columns.Count; i++) sum += lv.Columns[i].Width;
                lv.Columns[0].Width = Math.Max(Ui.S(160), lv.ClientSize.Width - sum - 2);
            };
            return lv;
        }

        /// <summary>
        /// Fits the height to the row count, clamped from 1 to max rows. Unscaled, 3 items give 30
        /// + 3×30 + 4 = 124; an empty list still reserves one row; 12 items with a max of 8 give
        /// 274. Setting the height only when it differs avoids extra layout passes.
        /// </summary>
        private static void FitRows(ListView lv, int max)
        {
            int row = Ui.S(30), header = Ui.S(30);
            int h = header + Math.Max(1, Math.Min(max, lv.Items.Count)) * row + Ui.S(4);
            if (lv.Height != h) lv.Height = h;
        }

        public void RefreshView()
        {
            // Guards against re-entry, for example when a Changed event fires while a refresh is
            // already running.
            if (updating) return;
            updating = true;
            try
            {
                var state = service.State;
                var snap = service.Snapshot;
                // The summary is computed once per refresh and drives only the banner.
                var s = service.Summary();

                status.Strong = s.Strong;
                // A summary whose action is "view" gets no button, because null is passed in place
                // of the action.
                status.Set(s.Level, s.Title, s.Text, s.Do == "view" ? null : s.Action, false);

                RefreshCopy(state);
                RefreshFolders(state, snap);
                RefreshWhere(state, snap);
                // The When step counts as done as soon as the service is configured, whichever
                // option is chosen.
                whenCard.SetState(service.Configured ? StepState.Done : StepState.Idle);
                // Uses the same thresholds as the initial selection, so the card's status agrees
                // with the segmented control.
                whenCard.SetStatus(settings.BackupEveryHours <= 0 ? "When a drive shows trouble"
                    : settings.BackupEveryHours >= 7 * 24 ? "Every week" : "Every day", null);
                RefreshRisk(state);
                // Lays the page out once, after all card contents and visibility have changed.
                body.PerformLayout();
            }
            finally { updating = false; }
        }

        private void RefreshCopy(ProtectionState state)
        {
            // Step one is about the copy itself: it says what state the copy is in, how to look
            // at it, and how to stop it while it's copying.
            copyCard.Tag = service.Configured || service.Backup != null || state.LastRun != DateTime.MinValue ? null : "hidden";
            var job = service.Backup;
            btnStop.Visible = job != null;
            btnCopyNow.Visible = job == null;
            // Copy now stays disabled while a rescue job for at-risk files is running.
            btnCopyNow.Enabled = service.Configured && service.AtRiskJob == null;
            // The length check comes first, so Directory.Exists is never asked about an empty
            // root.
            btnOpenCopy.Enabled = service.Root.Length > 0 && Directory.Exists(service.Root);
            btnLog.Enabled = !string.IsNullOrEmpty(state.LastLog) && File.Exists(state.LastLog);

            if (job != null)
            {
                BackupStatus bs = job.Status;
                string step, detail;
                double progress;
                // The status fields are read under the job's Gate lock, so the step, detail and
                // fraction come from one moment while the job keeps updating them.
                lock (job.Gate)
                {
                    step = bs.Scanned ? "Copying new and changed files" : "Looking for new and changed files";
                    // Before the scan finishes, the detail shows how many files have been looked
                    // at and the current path. After it, the detail shows bytes copied of the
                    // total and the current file's name.
                    detail = bs.Scanned ? Fmt.Capacity(bs.BytesCopied) + " of " + Fmt.Capacity(bs.BytesToCopy)
                              + (bs.Current.Length > 0 ? "  ·  " + Path.GetFileName(bs.Current) : "")
                              : Protection.Plural(bs.Files, "file", "files") + " looked at  ·  " + bs.Current;
                    // The fraction stays 0 until the scan is done and whenever there is nothing to
                    // copy. For example, 300 MB of 1.2 GB gives 0.25.
                    progress = bs.Scanned && bs.BytesToCopy > 0 ? (double)bs.BytesCopied / bs.BytesToCopy : 0;
                }
                copyCard.SetAbout(job.Trigger + ". Only new and changed files are copied, to " + job.Root + ".", Ui.Secondary);
                copyCard.SetStatus(null, null);
                copyCard.SetState(StepState.Running);
                copyCard.SetProgress(step, detail, progress);
                // Returning here keeps the idle status text below from replacing the progress
                // display.
                return;
            }

            copyCard.SetState(StepState.Idle);
            // DateTime.MinValue in LastComplete means no copy has ever finished.
            string about = state.LastComplete == DateTime.MinValue
                ? "No copy has been made yet."
                : "Last copy " + ProtectionService.When(state.LastComplete) + ": " + state.LastResult;
            // A failure is reported only when the latest run is newer than the last completed copy
            // and an error was recorded.
            if (state.LastRun > state.LastComplete && state.LastError.Length > 0)
                about += "\r\nThe latest try, " + ProtectionService.When(state.LastRun) + ", didn't finish: " + state.LastError;
            about += "\r\n" + NextCopy();
            // The status is chosen from this flag. For example, a copy completed yesterday plus a
            // failed run today gives "Not up to date"; a completed copy with 3 problems gives
            // "Some files missing". Both of these are warnings.
            bool badState = state.LastComplete == DateTime.MinValue
                || (state.LastError.Length > 0 && state.LastRun > state.LastComplete);
            copyCard.SetAbout(about, Ui.Secondary);
            copyCard.SetStatus(state.LastComplete == DateTime.MinValue ? "Not made yet"
                : badState ? "Not up to date" : state.LastProblems > 0 ? "Some files missing" : "Up to date",
                badState || state.LastProblems > 0 ? Level.Warning : Level.Good);
        }

        /// <summary>When the next copy runs on its own, in plain words for step one.</summary>
        private string NextCopy()
        {
            // Returns an empty string when the service isn't configured, so the about text then
            // ends with an empty line.
            if (!service.Configured) return "";
            var trouble = service.TroubleOnFolders(service.Snapshot);
            // Trouble on any drive that holds the folders takes precedence over the schedule; only
            // the first such drive is named.
            if (trouble.Count > 0) return "Next copy: within the hour, and every hour while " + trouble[0].ShortName + " shows trouble.";
            if (settings.BackupEveryHours <= 0) return "Next copy: when a drive that holds your folders shows trouble.";
            // The due time is the last completion plus the interval: 09:00 with a daily interval
            // gives 09:00 the next day. A copy that never finished leaves LastComplete at
            // MinValue, so the due time has passed and the text says within a few minutes.
            var due = service.State.LastComplete.AddHours(settings.BackupEveryHours);
            return due <= DateTime.Now ? "Next copy: within a few minutes." : "Next copy: " + ProtectionService.When(due) + ".";
        }

        private void RefreshFolders(ProtectionState state, SystemSnapshot snap)
        {
            var list = settings.ProtectedFolders;
            // The key joins the folder list, each folder's file count and the snapshot time. A
            // change in any of them rebuilds the rows.
            string key = string.Join("|", list.ToArray()) + "#" + string.Join("|", state.Folders.Select(f => f.Folder + f.Files).ToArray())
                + "#" + (snap == null ? "" : snap.Time.Ticks.ToString());

            foldersCard.SetState(list.Count > 0 ? StepState.Done : StepState.Idle);
            foldersCard.SetStatus(list.Count > 0 ? Protection.Plural(list.Count, "folder", "folders") : "None chosen yet",
                list.Count > 0 ? Level.Good : Level.Warning);
            // The folders people usually want — shown as a one-click option until they're all on the list.
            var missing = Protection.UsualFolders().Where(u => !list.Any(f => Covers(f, u))).ToList();
            btnAddUsual.Visible = missing.Count > 0;
            btnAddUsual.Text = "Add " + ProtectionService.Names(missing);

            lvFolders.Tag = list.Count == 0 ? "hidden" : null;
            lvFolders.Visible = list.Count > 0;
            // The card status above is updated on every refresh; only the rows wait for a new key.
            if (key == foldersKey) return;
            foldersKey = key;
            lvFolders.BeginUpdate();
            lvFolders.Items.Clear();
            foreach (string f in list)
            {
                // Statistics are matched case-insensitively. A folder with no statistics yet shows
                // dashes for its file count and size.
                var stat = state.Folders.FirstOrDefault(x => x.Folder.Equals(f, StringComparison.OrdinalIgnoreCase));
                var item = new ListViewItem(new[] { f, stat == null ? "–" : stat.Files.ToString("N0"),
                    stat == null ? "–" : Fmt.Capacity(stat.Bytes), DriveOf(f, snap) });
                // The Tag keeps the exact settings string, which RemoveFolders matches when
                // removing.
                item.Tag = f;
                lvFolders.Items.Add(item);
            }
            lvFolders.EndUpdate();
            FitRows(lvFolders, 8);
        }

        /// <summary>Which drive a folder is on, and whether that drive shows trouble.</summary>
        private static string DriveOf(string folder, SystemSnapshot snap)
        {
            // When DisksOf gives no disk numbers, a UNC path (\\server\share) is labelled Network
            // and anything else a dash. With no snapshot, the bare disk numbers are listed, as in
            // "Disk 0, 1".
            var disks = Native.DisksOf(folder);
            if (disks == null) return folder.StartsWith(@"\\") ? "Network" : "–";
            if (snap == null) return "Disk " + string.Join(", ", disks.Select(n => n.ToString()).ToArray());
            // Takes the first snapshot drive whose number is among the folder's disks. Trouble at
            // Warning or above adds either the drive's risk label or "damaged areas".
            var d = snap.Drives.FirstOrDefault(x => x.Number.HasValue && disks.Contains(x.Number.Value));
            if (d == null) return "–";
            var trouble = Protection.TroubleOf(d);
            return d.ShortName + (trouble >= Level.Warning
                ? "  ·  " + (d.Risk != null && d.Risk.Level >= Level.Warning
                    ? d.Risk.Label.ToLowerInvariant() + " risk" : "damaged areas") : "");
        }

        private void RefreshWhere(ProtectionState state, SystemSnapshot snap)
        {
            string dest = settings.BackupFolder;
            // With no destination, Choose becomes the primary button as soon as folders have been
            // chosen, pointing to the step that is left.
            if (dest.Length == 0)
            {
                lblWhere.Text = "Not chosen yet";
                lblWhereDetail.Text = "";
                whereCard.SetState(StepState.Idle);
                whereCard.SetStatus("Not chosen yet", Level.Warning);
                btnChoose.Kind = settings.ProtectedFolders.Count > 0 ? ButtonKind.Primary : ButtonKind.Secondary;
                return;
            }
            btnChoose.Kind = ButtonKind.Secondary;
            btnChoose.Text = "Choose another...";

            // The current hour and minute are part of the key, so the free-space detail is
            // recomputed at most once a minute unless the destination, the folders or the snapshot
            // change.
            string key = dest + "#" + string.Join("|", settings.ProtectedFolders.ToArray()) + "#" + DateTime.Now.ToString("HHmm")
                + (snap == null ? "" : snap.Time.Ticks.ToString());
            if (key != whereKey)
            {
                whereKey = key;
                // When DestinationProblem returns text, that text replaces the whole detail.
                whereProblem = Protection.DestinationProblem(dest, settings.ProtectedFolders);
                string detail;
                if (whereProblem != null) detail = whereProblem;
                else
                {
                    string root = Path.GetPathRoot(dest);
                    // A network root is not queried through DriveInfo; it is just described as a
                    // network folder.
                    detail = root.StartsWith(@"\\") ? "A network folder" : "";
                    // DriveInfo can throw for a drive that is missing or not ready. The empty
                    // catch keeps whatever detail was built before the failure.
                    try
                    {
                        if (!root.StartsWith(@"\\"))
                        {
                            var d = new DriveInfo(root);
                            detail = (d.VolumeLabel.Length > 0 ? d.VolumeLabel + "  ·  " : "") + Fmt.Capacity(d.AvailableFreeSpace) + " free";
                            long need = state.Folders.Sum(f => f.Bytes);
                            // The fit warning appears only before the first complete copy. For
                            // example, 200 GB of folders against 150 GB free shows it.
                            if (need > 0 && need > d.AvailableFreeSpace && state.LastComplete == DateTime.MinValue)
                                detail += "  ·  your folders hold " + Fmt.Capacity(need) + ": it may not all fit";
                        }
                    }
                    catch (Exception) { }
                    var risky = service.BackupDriveAtRisk();
                    // Every detail ends with either a warning about the backup drive or a note
                    // that the copy is on a different drive.
                    detail += (detail.Length > 0 ? "  ·  " : "") + (risky != null ? risky.ShortName + " shows trouble: choose another drive" : "a different drive from your folders");
                }
                lblWhereDetail.Text = detail;
            }

            // Checked again on every refresh, not cached with the key, so trouble on the backup
            // drive marks the card even when the detail isn't rebuilt.
            bool good = whereProblem == null && service.BackupDriveAtRisk() == null;
            lblWhere.Text = dest;
            lblWhereDetail.ForeColor = good ? Ui.Secondary : Theme.Fg(Level.Warning);
            whereCard.SetState(good ? StepState.Done : StepState.Idle);
            whereCard.SetStatus(ProtectionService.DriveName(dest) + (good ? "" : ": needs attention"), good ? Level.Good : Level.Warning);
        }

        private void RefreshRisk(ProtectionState state)
        {
            var all = state.AtRisk;
            // Files already moved in place are split off; the counts below use only the rest.
            var moved = all.Where(f => f.Moved == "moved").ToList();
            var copyable = all.Where(f => f.Moved != "moved").ToList();

            int onDamaged = copyable.Count(f => !f.Near);
            int near = copyable.Count(f => f.Near);
            // Both "copied" and "damaged" files have a copy; a damaged copy is missing the parts
            // that couldn't be read.
            int protectedCount = copyable.Count(f => f.Status == "copied" || f.Status == "damaged");
            // The pending count comes from the service and drives both the card status and whether
            // Copy to safety is enabled.
            int atRisk = service.PendingAtRisk;
            int moveable = copyable.Count(f => !f.Near);
            // With no at-risk files, a fixed explanation is shown. Otherwise the text describes
            // the damaged and nearby files, the plan for them and how many are copied, then adds
            // how many were moved.
            string about = all.Count == 0
                ? "None of your files is on a known damaged area. Keepwell learns where the trouble is from Windows' disk errors, the "
                    + "drives' own error logs and drive tests, and finds the files there by itself."
                : (copyable.Count == 0 ? ""
                       : (onDamaged > 0 ? Protection.Plural(onDamaged, "file sits", "files sit") + " on damaged or hard-to-read areas"
                            + (near > 0 ? ", and " + Protection.Plural(near, "is", "are") + " right next to them" : "")
                            : Protection.Plural(near, "file is", "files are") + " right next to damaged areas")
                   + ". Damage tends to spread, so they're copied to safety while they can still be read"
                   + (settings.MoveFilesAtRisk && onDamaged > 0 ? ", and moved to healthy parts of the drive." : ".")
                   + (protectedCount > 0 ? " " + Protection.Plural(protectedCount, "is", "are") + " copied." : "") + " ")
                   + (moved.Count > 0 ? Protection.Plural(moved.Count, "file was", "files were")
                        + " moved off damaged areas to healthy parts of the drive." : "");
            // Trim removes the trailing space left when no file was moved.
            riskCard.SetAbout(about.Trim(), Ui.Secondary);

            // What the note above the list says.
            if (service.Moving) lblRiskNote.Text = service.MoveProgress;
            else if (service.LookingUp) lblRiskNote.Text = service.LookupProgress;
            else
                lblRiskNote.Text = (state.LastLookup == DateTime.MinValue ? "No trouble spots known so far."
                        : "Last looked " + ProtectionService.When(state.LastLookup) + ".")
                    + (state.Outside > 0 ? " " + Protection.Plural(state.Outside, "known trouble spot isn't", "known trouble spots aren't")
                        + " inside any file." : "")
                    + (state.LookupError.Length > 0 ? " Couldn't look on " + state.LookupError : "");

            // While a rescue job runs, the card shows progress in the same way step one does for a
            // backup.
            var rescue = service.AtRiskJob;
            if (rescue != null)
            {
                string detail;
                double progress;
                lock (rescue.Gate)
                {
                    detail = rescue.Status.FilesDone + " of " + rescue.Status.FilesTotal + " files  ·  " + Path.GetFileName(rescue.Status.Current ?? "");
                    // The bar follows bytes while the text counts files. For example, 50 MB of 200
                    // MB gives 0.25 whatever the file count is.
                    progress = rescue.Status.BytesTotal > 0 ? (double)rescue.Status.BytesDone / rescue.Status.BytesTotal : 0;
                }
                riskCard.SetStatus(null, null);
                riskCard.SetState(StepState.Running);
                riskCard.SetProgress("Copying files at risk to safety", detail, progress);
            }
            else
            {
                riskCard.SetState(StepState.Idle);
                // The card shows "Moving..." while a move runs, then "None found", a pending count
                // or "All safe". Any pending file makes the level Critical.
                riskCard.SetStatus(service.Moving ? "Moving..." : all.Count == 0 ? "None found" : atRisk > 0 ? Protection.Plural(atRisk, "not safe yet", "not safe yet") : "All safe",
                    service.Moving ? Level.Info : all.Count == 0 || atRisk == 0 ? Level.Good : Level.Critical);
            }
            btnCopyRisk.Visible = copyable.Count > 0;
            // Copy to safety needs pending files and no rescue already running; Move is likewise
            // blocked during a rescue.
            btnCopyRisk.Enabled = atRisk > 0 && rescue == null;
            btnMove.Visible = moveable > 0;
            btnMove.Enabled = !service.Moving && rescue == null;
            btnLookAgain.Enabled = !service.LookingUp && service.Snapshot != null;
            btnOpenRisk.Visible = service.Root.Length > 0 && Directory.Exists(Path.Combine(service.Root, "Files at risk"));

            lvRisk.Tag = all.Count == 0 ? "hidden" : null;
            lvRisk.Visible = all.Count > 0;
            // The key covers each file's path, status, nearness and move outcome; rows are rebuilt
            // only when one of them changes.
            string key = string.Join("|", all.Select(f => f.Path + f.Status + f.Near + f.Moved + f.MoveDetail).ToArray());
            if (key == riskKey) return;
            riskKey = key;
            lvRisk.BeginUpdate();
            lvRisk.Items.Clear();
            // Unsafe files come first (false sorts before true), then files on damaged areas
            // before nearby ones, then by path. The list is capped at 1000 rows.
            foreach (var f in all.OrderBy(x => x.IsSafe).ThenBy(x => x.Near).ThenBy(x => x.Path).Take(1000))
            {
                var item = new ListViewItem(new[] { f.Path, f.Drive, f.Moved == "moved" ? "Was on a damaged area" : f.Problem, StatusOf(f) });
                item.Tag = f;
                // Unsafe rows are red for files on damaged areas, and amber for nearby files and
                // those of kind "slow".
                if (!f.IsSafe) item.ForeColor = Theme.Fg(f.Near || f.Kind == "slow" ? Level.Warning : Level.Critical);
                // Tooltips carry the move detail only for move outcomes other than none and
                // "moved".
                if (f.Moved != "" && f.Moved != "moved") item.ToolTipText = f.MoveDetail;
                lvRisk.Items.Add(item);
            }
            // ShowItemToolTips has to be on for the items' ToolTipText to appear.
            lvRisk.ShowItemToolTips = true;
            lvRisk.EndUpdate();
            FitRows(lvRisk, 10);
        }

        private static string StatusOf(AtRiskFile f)
        {
            // Moved in place: the file is healthy where it is now.
            if (f.Moved == "moved") return "Moved to a healthy part" + (f.MovedAt.HasValue ? " " + ProtectionService.When(f.MovedAt.Value) : "");
            // Describes the copy first, then adds the move outcome after a semicolon. For example,
            // a copied file with Moved "left" and detail "File is open" gives "Copied …; not
            // moved: file is open".
            string text = f.Status == "copied" ? "Copied" + (f.CopiedAt.HasValue ? " " + ProtectionService.When(f.CopiedAt.Value) : "")
                : f.Status == "damaged" ? "Copied, but parts couldn't be read"
                : f.Status == "failed" ? "Couldn't be copied: " + f.Detail : "Not copied yet";
            // Nearby files get no move note; only files on damaged areas are move candidates.
            string moved = f.Near ? ""
                : f.Moved == "unreadable" ? "can't be moved: parts can't be read"
                : f.Moved == "left" || f.Moved == "failed" ? "not moved: " + f.MoveDetail.ToLowerInvariant() : "";
            return moved.Length > 0 ? text + "; " + moved : text;
        }

        /// <summary>
        /// Handles the verbs "setup", "where", "copy" and "copy-at-risk". Any other verb, such as
        /// the banner's "view", just refreshes the page.
        /// </summary>
        public void Run(string what)
        {
            switch (what)
            {
                case "setup":
                    // Setup fills the usual folders when none are chosen, asks for a destination
                    // once folders exist, then scrolls to whichever step still needs attention.
                    if (settings.ProtectedFolders.Count == 0) AddUsual();
                    if (settings.ProtectedFolders.Count > 0 && settings.BackupFolder.Length == 0) ChooseWhere();
                    body.ScrollControlIntoView(settings.ProtectedFolders.Count == 0 ? (Control)foldersCard : whereCard);
                    break;
                case "where":
                    ChooseWhere();
                    break;
                case "copy":
                    string err = service.StartBackup("Started by you", manual: true);
                    if (err != null) MessageBox.Show(this, err, "File protection", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    break;
                case "copy-at-risk":
                    // Copying at-risk files needs a destination. If the chooser is cancelled, the
                    // method returns without refreshing.
                    if (settings.BackupFolder.Length == 0) ChooseWhere();
                    if (settings.BackupFolder.Length == 0) return;
                    string riskErr = service.CopyAtRisk();
                    if (riskErr != null) MessageBox.Show(this, riskErr, "File protection", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    body.ScrollControlIntoView(riskCard);
                    break;
            }
            RefreshView();
        }

        private static bool Covers(string folder, string path)
        {
            // A backslash is appended to both paths, so C:\Photos covers C:\Photos\2024 but not
            // C:\Photos2. Equal paths cover each other, and the comparison ignores case.
            string a = folder.TrimEnd('\\') + "\\", b = path.TrimEnd('\\') + "\\";
            return b.StartsWith(a, StringComparison.OrdinalIgnoreCase);
        }

        private bool AddFolders(IEnumerable<string> add)
        {
            // Works on a copy of the list, so refusing any folder leaves the settings untouched.
            var list = new List<string>(settings.ProtectedFolders);
            foreach (string raw in add)
            {
                // Paths are made absolute first, so relative input compares correctly with the
                // stored folders.
                string f = Path.GetFullPath(raw);
                // Skips a folder that is already covered by one on the list.
                if (list.Any(x => Covers(x, f))) continue;
                // Refuses a folder that contains the copy or lies inside it, and stops the whole
                // batch at that folder.
                if (settings.BackupFolder.Length > 0 && (Covers(f, settings.BackupFolder) || Covers(settings.BackupFolder, f)))
                {
                    MessageBox.Show(this, f + " can't be protected: the copy is kept there.", "File protection", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
                // The new folder replaces any folders under it: adding C:\Data removes C:\Data\A.
                list.RemoveAll(x => Covers(f, x));
                list.Add(f);
            }
            if (settings.BackupFolder.Length > 0)
            {
                string problem = Protection.DestinationProblem(settings.BackupFolder, list);
                // Problems are enforced only while the destination's drive root exists. An
                // unplugged drive doesn't block adding folders.
                if (problem != null && Directory.Exists(Path.GetPathRoot(settings.BackupFolder)))
                {
                    MessageBox.Show(this, problem + "\r\n\r\nThe folder wasn't added. To protect it, choose another place for the copy first.",
                        "File protection", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
            }
            settings.ProtectedFolders = list;
            service.SaveSettings();
            ActivityLog.Write(Level.Info, "Protection", "", "Protected folders changed", string.Join("; ", list.ToArray()));
            // FirstCopy may start the first copy, and it always refreshes the page.
            FirstCopy();
            return true;
        }

        /// <summary>
        /// The true or false result of AddFolders isn't used here.
        /// </summary>
        private void AddUsual() => AddFolders(Protection.UsualFolders());

        private void AddFolder()
        {
            // The picker opens in the user profile folder and returns null when cancelled.
            string f = FolderPicker.Pick(FindForm(), "Choose a folder to protect", "Protect this folder",
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
            if (f != null) AddFolders(new[] { f });
        }

        private void RemoveFolders()
        {
            // Reads the paths from the row Tags, as stored by RefreshFolders.
            var remove = lvFolders.SelectedItems.Cast<ListViewItem>().Select(i => (string)i.Tag).ToList();
            if (remove.Count == 0) return;
            // Removal ignores case. No copy is started, and files already copied stay where they
            // are, as the log entry says.
            settings.ProtectedFolders = settings.ProtectedFolders
                .Where(f => !remove.Contains(f, StringComparer.OrdinalIgnoreCase)).ToList();
            service.SaveSettings();
            ActivityLog.Write(Level.Info, "Protection", "", "Protected folders changed",
                "No longer protected: " + string.Join("; ", remove.ToArray())
                + ". Their copy so far stays in " + service.Root + ".");
        }

        private void ChooseWhere()
        {
            // The dialog gets the current folders, destination and snapshot; the using block
            // disposes of it.
            using (var f = new DestinationForm(settings.ProtectedFolders, settings.BackupFolder, service.Snapshot))
            {
                if (f.ShowDialog(FindForm()) != DialogResult.OK || f.Chosen == null) return;
                string dest = f.Chosen;
                // The choice is checked again here. On a problem, nothing is saved and the old
                // destination stays.
                string problem = Protection.DestinationProblem(dest, settings.ProtectedFolders);
                if (problem != null)
                {
                    MessageBox.Show(this, problem, "File protection", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                settings.BackupFolder = dest;
                service.SaveSettings();
                ActivityLog.Write(Level.Info, "Protection", "", "Place for the copy chosen", dest);
                FirstCopy();
            }
        }

        private void FirstCopy()
        {
            // Starts an automatic first copy only when the service is configured, no copy has ever
            // completed and the service isn't busy.
            if (service.Configured && service.State.LastComplete == DateTime.MinValue && !service.Busy)
                service.StartBackup("The first copy", manual: false);
            RefreshView();
        }

        private void OpenRiskCopy()
        {
            // Only the first selected row counts, and a file that was never copied opens nothing.
            if (lvRisk.SelectedItems.Count == 0) return;
            var f = (AtRiskFile)lvRisk.SelectedItems[0].Tag;
            if (f.CopiedTo.Length > 0)
            {
                // The copy sits under CopiedTo at the file's relative path; the folder that
                // contains it is opened.
                string kept = Path.Combine(f.CopiedTo, Protection.RelativePath(f.Path));
                Shell.OpenFolder(Path.GetDirectoryName(kept));
            }
        }
    }
}
