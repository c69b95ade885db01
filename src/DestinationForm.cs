/*
 * Shows a dialog for choosing where the copy of the protected folders goes, and returns the folder
 * for that copy in Chosen. The constructor makes a DriveChoice card for each ready fixed,
 * removable or network drive through Choice. Choice combines DriveInfo, the disks matched in the
 * snapshot, and Protection's check against the protected folders. Usable cards are ordered and
 * ranked, and unusable ones follow them. Folder cards from AddCustom sit just above the folder
 * button, and UpdateOk keeps the OK button tied to whether any card is checked.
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
    /// Where the copy of the protected folders is kept: one card per connected drive, best first,
    /// the ones that can't hold it greyed out with the reason, and any other folder through the
    /// folder picker. Chosen is the folder for the copy inside the place picked, or null.
    /// </summary>
    public class DestinationForm : Form
    {
        /// <summary>
        /// Stays null until OK is pressed with a card checked. It then holds
        /// Protection.BackupFolderFor of that card's path, not the path itself.
        /// </summary>
        public string Chosen { get; private set; }

        /// <summary>
        /// Passed to Protection.DestinationProblem for every card, so each card is checked against
        /// the same folders.
        /// </summary>
        private readonly List<string> folders;
        private readonly SystemSnapshot snapshot;
        private readonly StackPanel body;
        private readonly FluentButton btnPick, btnOk;
        /// <summary>
        /// Holds only the latest folder from Pick, so the next pick can remove it. The card for the
        /// place in use now is never stored here, so it stays.
        /// </summary>
        private DriveChoice picked;

        public DestinationForm(IEnumerable<string> folders, string current, SystemSnapshot snapshot)
        {
            this.folders = folders.ToList();
            this.snapshot = snapshot;
            Text = "Where the copy is kept - Storage Health Monitor";
            Icon = AppIcons.App;
            Font = Ui.Body;
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            BackColor = Color.White;
            ClientSize = new Size(Ui.S(620), Ui.S(600));

            body = new StackPanel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(Ui.S(32), Ui.S(24), Ui.S(24), Ui.S(12)) };
            body.Controls.Add(new Label { Text = "Where should the copy be kept?", Font = Ui.Subtitle, ForeColor = Ui.Text, BackColor = Color.White, UseMnemonic = false,
                                          Margin = new Padding(0, 0, 0, Ui.S(6)) });
            body.Controls.Add(new Label { Text = "On another drive than your folders: an external drive, a second drive in the computer, or a network folder. "
                                                 + "A folder named " + Protection.FolderName + " is made there.",
                                          Font = Ui.Body, ForeColor = Ui.Secondary, BackColor = Color.White, UseMnemonic = false, Margin = new Padding(0, 0, 0, Ui.S(14)) });

            var drives = new List<DriveChoice>();
            foreach (DriveInfo info in DriveInfo.GetDrives())
            {
                // A card reader without a card, or a drive that went away, offers nothing.
                bool ready;
                // Any exception while querying a drive counts as not ready, so one failing drive
                // leaves the rest of the list intact.
                try { ready = info.IsReady && (info.DriveType == DriveType.Fixed || info.DriveType == DriveType.Removable || info.DriveType == DriveType.Network); }
                catch (Exception) { ready = false; }
                // A drive card's path is its root name, such as "D:\".
                if (ready) drives.Add(Choice(info.Name, false));
            }
            // Healthy drives before troubled ones, then by free space; the ones that can't hold
            // the copy go last, unranked.
            var usable = drives.Where(c => c.Usable).OrderBy(c => c.Warning != null ? 1 : 0).ThenByDescending(c => c.Free).ToList();
            // Ranks follow display order. With a healthy drive with 200 GB free, a healthy one
            // with 50 GB and a troubled one with 500 GB, the ranks are 0, 1 and 2.
            for (int i = 0; i < usable.Count; i++) usable[i].Rank = i;
            foreach (var c in drives.Where(c => !c.Usable)) c.Rank = int.MaxValue;
            // If every usable drive has a warning, none is recommended.
            if (usable.Count > 0 && usable[0].Warning == null) usable[0].Note = "Recommended: the healthy drive with the most free space.";
            // Cards are added in display order: the sorted usable ones, then the unusable ones in
            // the order the drives were listed.
            foreach (var c in usable.Concat(drives.Where(c => !c.Usable))) body.Controls.Add(c);

            btnPick = new FluentButton("Choose a folder...", ButtonKind.Secondary, Glyph.Folder) { Margin = new Padding(0, Ui.S(4), 0, Ui.S(8)) };
            btnPick.Click += (s, e) => Pick();
            body.Controls.Add(btnPick);

            var footer = new Panel { Dock = DockStyle.Bottom, Height = Ui.S(72), BackColor = Ui.Canvas };
            footer.Paint += (s, e) => { using (var pen = new Pen(Ui.CardBorder)) e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0); };
            // Starts disabled; UpdateOk enables it once a card is checked.
            btnOk = new FluentButton("Keep the copy here", ButtonKind.Primary) { MinimumSize = new Size(Ui.S(100), Ui.S(34)), Enabled = false };
            btnOk.Click += (s, e) =>
            {
                // With no card checked the handler returns and the dialog stays open.
                var c = body.Controls.OfType<DriveChoice>().FirstOrDefault(x => x.Checked);
                if (c == null) return;
                Chosen = Protection.BackupFolderFor(c.Path);
                // Setting DialogResult closes the modal dialog with OK.
                DialogResult = DialogResult.OK;
            };
            var cancel = new FluentButton("Cancel", ButtonKind.Secondary) { DialogResult = DialogResult.Cancel, MinimumSize = new Size(Ui.S(100), Ui.S(34)) };
            footer.Controls.AddRange(new Control[] { btnOk, cancel });
            // Right-aligns the buttons: Cancel sits Ui.S(28) from the right edge and OK Ui.S(8) to
            // its left, both centred vertically in the footer.
            footer.Resize += (s, e) =>
            {
                var cs = cancel.PreferredSize;
                cancel.SetBounds(footer.Width - Ui.S(28) - cs.Width, (footer.Height - cs.Height) / 2, cs.Width, cs.Height);
                var os = btnOk.PreferredSize;
                btnOk.SetBounds(cancel.Left - Ui.S(8) - os.Width, (footer.Height - os.Height) / 2, os.Width, os.Height);
            };

            Controls.Add(body);
            Controls.Add(footer);
            AcceptButton = btnOk;
            CancelButton = cancel;

            // The place in use now is marked and chosen; with none yet, the recommended drive is.
            DriveChoice now = null;
            if (!string.IsNullOrEmpty(current))
            {
                // Compares each drive card's backup folder with current, ignoring case. If no
                // drive card matches, current gets a folder card of its own.
                now = drives.FirstOrDefault(c => string.Equals(Protection.BackupFolderFor(c.Path), current, StringComparison.OrdinalIgnoreCase)) ?? AddCustom(current);
                now.ChipText = "In use now";
                now.ChipLevel = Level.Info;
            }
            // The place in use wins, then the top usable drive. With neither, nothing is checked
            // and OK stays disabled.
            var first = now ?? usable.FirstOrDefault();
            // Checking raises CheckedChanged, which calls UpdateOk and reads btnOk, so this must
            // come after btnOk is created.
            if (first != null) first.Checked = true;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Runs once the window handle exists, after the base handler.
            Ui.StyleTitleBar(this, null);
        }

        protected override void OnLoad(EventArgs e)
        {
            // Runs before base.OnLoad, so the size is fitted before any Load handlers run.
            Ui.FitToScreen(this);
            base.OnLoad(e);
        }

        /// <summary>
        /// A card for a drive's root or, custom, a folder: what it is, its free space, and why it
        /// can't hold the copy or what is wrong with its drive.
        /// </summary>
        private DriveChoice Choice(string path, bool custom)
        {
            // A null root becomes "" so StartsWith still works; a UNC root such as
            // "\\server\share" marks a network path.
            string root = Path.GetPathRoot(path) ?? "";
            bool network = root.StartsWith(@"\\");
            var c = new DriveChoice { Path = path, IsCustom = custom, Title = path, Margin = new Padding(0, 0, 0, Ui.S(8)) };
            // Every card re-evaluates the OK button when its check changes.
            c.CheckedChanged += (s, e) => UpdateOk();
            var disks = Native.DisksOf(path);
            // Takes the first snapshot drive whose number is among the disks under the path.
            // Without a snapshot or disk numbers it is null, and the card gets no health warning.
            DriveSnapshot disk = snapshot == null || disks == null ? null : snapshot.Drives.FirstOrDefault(x => x.Number.HasValue && disks.Contains(x.Number.Value));
            string kind = custom ? (network ? "A network folder" : "A folder") : "Drive in this computer";
            c.Glyph = custom ? Glyph.Folder : Glyph.Drive;
            // Any exception here leaves kind and glyph as set so far, without the free-space text.
            // UNC paths skip DriveInfo entirely, so Free keeps its default.
            try
            {
                if (!network)
                {
                    var info = new DriveInfo(root);
                    if (info.DriveType == DriveType.Network) { kind = custom ? "A folder on a network drive" : "Network drive"; c.Glyph = custom ? Glyph.Folder : "\uE8CE"; }   // MapDrive
                    else if (!custom && (info.DriveType == DriveType.Removable || (disk != null && (disk.IsRemovable || disk.BusType == "USB"))))
                    { kind = "External drive"; c.Glyph = "\uE88E"; }   // USB
                    // "D:\" with the label "Backup" becomes "D:  Backup"; an empty label leaves
                    // just "D:".
                    if (!custom) c.Title = root.TrimEnd('\\') + (info.VolumeLabel.Length > 0 ? "  " + info.VolumeLabel : "");
                    // Free is what the usable cards are sorted by, largest first.
                    c.Free = info.AvailableFreeSpace;
                    kind += "  ·  " + Fmt.Capacity(info.AvailableFreeSpace) + " free of " + Fmt.Capacity(info.TotalSize);
                }
            }
            catch (Exception) { }
            // Reads, for example, "External drive  ·  120 GB free of 931 GB  ·  " followed by the
            // disk's title.
            c.Detail = kind + (disk != null ? "  ·  " + disk.Title : "");

            string problem = Protection.DestinationProblem(Protection.BackupFolderFor(path), folders);
            // A card with no matched disk counts as Good.
            Level trouble = disk == null ? Level.Good : Protection.TroubleOf(disk);
            c.Usable = problem == null;
            // A destination problem takes precedence over drive trouble. Both set Warning, which
            // pushes a card behind the healthy ones in the ordering.
            if (problem != null) c.Note = c.Warning = problem;
            else if (trouble >= Level.Warning)
            {
                // When the trouble does not come from the risk level, the text falls back to
                // "damaged areas".
                c.Note = c.Warning = disk.ShortName + " shows trouble (" + (disk.Risk != null && disk.Risk.Level >= Level.Warning ? disk.Risk.Summary : "damaged areas")
                                   + "): a copy there may be lost with it.";
                c.ChipText = Levels.Label(trouble);
                c.ChipLevel = trouble;
            }
            return c;
        }

        // Save is there for a card that is chosen.
        private void UpdateOk() { btnOk.Enabled = body.Controls.OfType<DriveChoice>().Any(x => x.Checked); }

        // A folder card goes just above the folder button.
        private DriveChoice AddCustom(string path)
        {
            var c = Choice(path, true);
            // Rank -1 places folder cards before every drive, whose ranks start at 0.
            c.Rank = -1;
            body.Controls.Add(c);
            // Taking the button's index puts the card in its place and moves the button down by
            // one.
            body.Controls.SetChildIndex(c, body.Controls.GetChildIndex(btnPick));
            return c;
        }

        private void Pick()
        {
            var now = body.Controls.OfType<DriveChoice>().FirstOrDefault(x => x.Checked);
            // Starts the picker at the checked card's path, or at "" when none is checked.
            string f = FolderPicker.Pick(this, "Choose where the copy is kept", "Keep the copy here", now != null ? now.Path : "");
            // Null means the picker was cancelled; nothing changes.
            if (f == null) return;
            // A drive's root picked this way is that drive's card.
            var card = body.Controls.OfType<DriveChoice>().FirstOrDefault(x => !x.IsCustom && string.Equals(x.Path.TrimEnd('\\'), f.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase));
            // The comparison ignores trailing backslashes, so a picked "D:\" matches the card for
            // "D:\" or "D:".
            if (card == null)
            {
                // A new pick replaces the previous one; the place in use now keeps its card.
                if (picked != null) { body.Controls.Remove(picked); picked.Dispose(); }
                // AddCustom inserts the card above the button, and picked keeps it so the next
                // pick can replace it.
                card = picked = AddCustom(f);
            }
            card.Checked = true;
            UpdateOk();
            // Layout runs first so the new card has its final position before scrolling to it.
            body.PerformLayout();
            body.ScrollControlIntoView(card);
        }
    }
}
