/*
 * Builds the contents of each page and fills them from the latest SystemSnapshot, activity log and
 * hardware readings. The owner pushes data in through ShowSnapshot, which runs FillDrives (and
 * through it ShowSelectedDrive for every detail tab and the history charts), then FillEvents,
 * UpdateOverview and the nav status. ShowLog, ShowUpdate and AttachProtection feed the overview's
 * bars and activity preview, and each ends in LayoutOverview, which places every overview control
 * by hand. The Cooling page reads the hardware once and then polls the sensors on background
 * tasks, posting results back to ShowHardware and ShowSensors. Fan changes go through
 * ApplyFanSetting, which writes the BIOS and then marks the change as applied, pending a restart,
 * or watched for a minute.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace StorageHealthMonitor
{
    public partial class MainForm
    {
        /// <summary>
        /// Creates the overview controls with their click handlers but no content. UpdateOverview
        /// fills them and LayoutOverview positions them, because the panel places its children by
        /// hand rather than by docking.
        /// </summary>
        private Control BuildOverview()
        {
            overviewPage = new Panel { AutoScroll = true, BackColor = Ui.Canvas };

            // All four bars start hidden; their visibility is decided later from elevation,
            // updates, trial state and protection.
            accessBar = new InfoBar { Visible = false };
            accessBar.Action.Click += (s, e) => Raise(RestartElevatedRequested);
            protectBar = new InfoBar { Visible = false };
            protectBar.Action.Click += (s, e) => ProtectAction();
            updateBar = new InfoBar { Visible = false };
            // Installs only if someone has subscribed, an update is on offer and no install is
            // already running.
            updateBar.Action.Click += (s, e) =>
            {
                Action<ReleaseInfo> install = InstallUpdateRequested;
                if (install != null && offeredUpdate != null && !updating) install(offeredUpdate);
            };
            trialBar = new InfoBar { Visible = false };
            trialBar.Action.Click += (s, e) => Editions.OpenBuy(this, false);
            hero = new StatusHero();
            hero.Primary.Click += (s, e) => HeroAction(true);
            hero.Secondary.Click += (s, e) => HeroAction(false);
            secDrives = new SectionHeader("Drives");
            secGlance = new SectionHeader("Protection at a glance");
            secActivity = new SectionHeader("Recent activity");
            // Both licence-related tiles open modal dialogs; the email tile redraws from the last
            // snapshot afterwards so the tile shows the new state.
            tileEmail = Tile("\uE715", "Email alerts", () => { using (SetupForm f = new SetupForm(SetupMode.Account)) f.ShowDialog(this); ShowSnapshotAgain(); });     // Mail
            // The access tile asks for a restart only when the last snapshot (or the lack of one)
            // shows no full access.
            tileAccess = Tile("\uEA18", "Full access", () => { if (snapshot == null || !snapshot.Elevated) Raise(RestartElevatedRequested); });         // Permissions
            tileStartup = Tile("\uE7E8", "Start with Windows", () => Raise(SettingsRequested));        // PowerButton
            tileLicense = Tile("\uE8D7", "License", () => { using (ActivationForm f = new ActivationForm(false)) f.ShowDialog(this); });            // VerifiedBrand
            activityCard = new Card { Padding = new Padding(S(20), S(8), S(20), S(8)) };
            activity = new ActivityPreview { Dock = DockStyle.Fill };
            activityCard.Controls.Add(activity);
            btnAllActivity = new FluentButton("View the full activity log", ButtonKind.Link, "\uE76C"); // Forward
            btnAllActivity.Click += (s, e) => ShowPage("log");

            overviewPage.Controls.AddRange(new Control[] { accessBar, updateBar, trialBar, hero, protectBar, secDrives, secGlance,
                tileEmail, tileAccess, tileStartup, tileLicense, secActivity, activityCard, btnAllActivity });
            // Every size change of the overview re-runs the manual layout.
            overviewPage.Resize += (s, e) => LayoutOverview();
            return overviewPage;
        }

        /// <summary>
        /// Wraps a glance tile so that a click runs the given action.
        /// </summary>
        private GlanceTile Tile(string glyph, string caption, Action click)
        {
            GlanceTile t = new GlanceTile { Glyph = glyph, Caption = caption };
            t.Click += (s, e) => click();
            return t;
        }

        /// <summary>
        /// Stacks the overview controls top to bottom in content coordinates and sets the scroll
        /// size to the total height. The laying flag prevents re-entry, because SetBounds and
        /// AutoScrollMinSize can raise Resize again.
        /// </summary>
        private void LayoutOverview()
        {
            if (laying || overviewPage == null) return;
            laying = true;
            try
            {
                // AutoScrollPosition is zero or negative when scrolled, so adding it to each
                // content y gives the client position of the control.
                Point scroll = overviewPage.AutoScrollPosition;
                // Subtracts the scrollbar width even when the bar is hidden (ClientSize already
                // excludes it when shown), so the width does not jump when a scrollbar appears. A
                // further 4 px is kept as margin.
                int w = overviewPage.ClientSize.Width - (overviewPage.VerticalScroll.Visible ? 0 : SystemInformation.VerticalScrollBarWidth) - S(4);
                int y = S(4);

                // Access, update and trial bars are placed only when in use: the access bar by its
                // own visibility, the update bar when a release is offered, and the trial bar by
                // trialShown. Each placed bar takes its preferred height for this width plus a 16
                // px gap.
                foreach (InfoBar b in new InfoBar[] { accessBar, updateBar, trialBar })
                    if (b == accessBar ? accessBar.Visible : b == updateBar ? offeredUpdate != null : trialShown)
                    { b.SetBounds(scroll.X, y + scroll.Y, w, b.PreferredHeight(w)); y += b.Height + S(16); }
                hero.SetBounds(scroll.X, y + scroll.Y, w, hero.PreferredHeight(w));
                y += hero.Height + S(16);
                // The protection bar gets a slot only once a protection service is attached.
                if (protection != null) { protectBar.SetBounds(scroll.X, y + scroll.Y, w, protectBar.PreferredHeight(w)); y += protectBar.Height + S(16); }

                y += S(12);
                secDrives.Location = new Point(scroll.X, y + scroll.Y);
                y += secDrives.Height + S(10);
                int gap = S(16);
                // Two drive-card columns from 760 px up, and three only with at least three cards
                // and at least 1180 px. For example, w = 1200 at scale 1 with 4 cards gives 3
                // columns of (1200 - 2×16)/3 = 389 px each.
                int cols = w >= S(760) ? 2 : 1;
                if (driveCards.Count >= 3 && w >= S(1180)) cols = 3;
                int colW = (w - (cols - 1) * gap) / cols;
                int cardH = DriveCard.PreferredHeight;
                // Cards fill row by row: card i goes to column i % cols and row i / cols.
                for (int i = 0; i < driveCards.Count; i++)
                    driveCards[i].SetBounds(scroll.X + (i % cols) * (colW + gap), scroll.Y + y + (i / cols) * (cardH + gap), colW, cardH);
                // Rounds the row count up; for example, 4 cards in 3 columns take (4 + 2)/3 = 2
                // rows.
                y += ((driveCards.Count + cols - 1) / cols) * (cardH + gap) + S(12);

                secGlance.Location = new Point(scroll.X, y + scroll.Y);
                y += secGlance.Height + S(10);
                GlanceTile[] tiles = new[] { tileEmail, tileAccess, tileStartup, tileLicense };
                // Four tiles sit in one row from 860 px up, otherwise in two rows of two.
                int tileCols = w >= S(860) ? 4 : 2;
                int tileW = (w - (tileCols - 1) * gap) / tileCols;
                int tileH = GlanceTile.PreferredHeight;
                for (int i = 0; i < tiles.Length; i++)
                    tiles[i].SetBounds(scroll.X + (i % tileCols) * (tileW + gap), scroll.Y + y + (i / tileCols) * (tileH + gap), tileW, tileH);
                y += ((tiles.Length + tileCols - 1) / tileCols) * (tileH + gap) + S(12);

                secActivity.Location = new Point(scroll.X, y + scroll.Y);
                y += secActivity.Height + S(10);
                // The activity card's height follows the preview's preferred height plus its
                // padding, so it grows with the number of entries shown.
                int actH = activity.PreferredHeight + activityCard.Padding.Vertical + S(2);
                activityCard.SetBounds(scroll.X, y + scroll.Y, w, actH);
                y += actH + S(8);
                Size link = btnAllActivity.PreferredSize;
                btnAllActivity.SetBounds(scroll.X, y + scroll.Y, link.Width, link.Height);
                y += link.Height + S(8);

                // The width is zero so only vertical scrolling is set up; y is the total content
                // height stacked above.
                overviewPage.AutoScrollMinSize = new Size(0, y);
            }
            finally { laying = false; }
        }

        /// <summary>
        /// The primary button opens rescue only when the banner is offering rescue, which is
        /// detected from its text starting with "Rescue". Every other case switches to the Drives
        /// page, on the banner's drive when there is one.
        /// </summary>
        private void HeroAction(bool primary)
        {
            if (primary && heroDrive.Length > 0 && hero.Primary.Text.StartsWith("Rescue")) OpenRescue(heroDrive, false);
            else
            {
                if (heroDrive.Length > 0) selectedKey = heroDrive;
                ShowSelectedDrive();
                ShowPage("drives");
            }
        }

        /// <summary>
        /// Rewrites the hero banner, drive cards, access bar and tiles from the snapshot, then
        /// refreshes the protection and trial bars and re-lays the page. It assumes a snapshot is
        /// present.
        /// </summary>
        private void UpdateOverview()
        {
            // Drives with a data-loss risk of Warning or above, highest first. The first one
            // decides the banner, and all of them are named in the headline.
            List<DriveSnapshot> atRisk = snapshot.Drives.Where(d => d.Risk != null && d.Risk.Level >= Level.Warning)
                .OrderByDescending(d => d.Risk.Level).ToList();
            DriveSnapshot withProblem = snapshot.Drives.Where(d => d.Verdict >= Level.Warning).OrderByDescending(d => d.Verdict).FirstOrDefault();

            // An overall Info level is shown as Good, so an informational finding alone does not
            // colour the banner.
            hero.Level = snapshot.Overall == Level.Info ? Level.Good : snapshot.Overall;
            heroDrive = "";
            // Both buttons start hidden, and each branch below shows what it needs; in the healthy
            // case neither is shown.
            hero.Primary.Visible = hero.Secondary.Visible = false;

            if (atRisk.Count > 0)
            {
                DriveSnapshot d = atRisk[0];
                string names = string.Join(", ", atRisk.Select(x => x.ShortName).ToArray());
                hero.Level = d.Risk.Level;
                hero.Headline = (d.Risk.Level == Level.Critical ? "High risk of losing data on " : "Raised risk of losing data on ") + names;
                hero.Details = d.Risk.Advice;
                heroDrive = d.Key;
                // Rescue is offered only when the drive is readable and not nearly empty;
                // otherwise the primary button just opens the drive. The secondary View button
                // appears only alongside rescue.
                hero.Primary.Text = d.Risk.NearlyEmpty || !d.Accessible ? "View " + d.ShortName : "Rescue data from " + d.ShortName;
                hero.Primary.Glyph = d.Risk.NearlyEmpty || !d.Accessible ? "\uEDA2" : "\uE777";
                hero.Primary.Visible = true;
                if (!d.Risk.NearlyEmpty && d.Accessible) { hero.Secondary.Text = "View " + d.ShortName; hero.Secondary.Visible = true; }
            }
            else if (withProblem != null)
            {
                // With no risk but a drive whose verdict is Warning or worse, the banner uses the
                // worst such drive and shows its most severe finding's text.
                hero.Headline = withProblem.Verdict == Level.Critical ? withProblem.ShortName + " has a problem that needs action" : withProblem.ShortName + " needs your attention";
                hero.Details = withProblem.Findings.OrderByDescending(f => f.Level).Select(f => f.Text).FirstOrDefault() ?? "";
                heroDrive = withProblem.Key;
                hero.Primary.Text = "View " + withProblem.ShortName;
                hero.Primary.Glyph = "\uEDA2";
                hero.Primary.Visible = true;
            }
            else
            {
                // The healthy text lists every drive with a health percentage, for example
                // "Health: C: 96%, D: 100%.", and adds a note about normal wear if any of them is
                // below 100.
                hero.Headline = snapshot.Drives.Count(d => !d.IsVirtual) == 1 ? "Your drive is healthy" : "Your drives are healthy";
                List<DriveSnapshot> withHealth = snapshot.Drives.Where(d => d.HealthPercent.HasValue).ToList();
                hero.Details = "No problems found." +
                    (withHealth.Count > 0 ? " Health: " + string.Join(", ", withHealth.Select(d => d.ShortName + " " + d.HealthPercent.Value + "%").ToArray()) + "." : "") +
                    (withHealth.Any(d => d.HealthPercent.Value < 100) ? " Below 100% is normal wear." : "") +
                    " Keepwell keeps checking in the background and warns you if anything changes.";
            }

            hero.Meta = "Checked " + ActivityPreview.When(snapshot.Time).Replace("Today ", "today at ").Replace("Yesterday ", "yesterday at ") +
                        (snapshot.Elevated ? "  ·  full access" : "  ·  limited access");

            // Cards are disposed and recreated on every refresh. Each click handler captures a
            // copy of the drive key, so it still opens the right drive after later refreshes.
            foreach (DriveCard c in driveCards) { overviewPage.Controls.Remove(c); c.Dispose(); }
            driveCards.Clear();
            // Virtual drives get no card, which matches the drive count in the subtitle.
            foreach (DriveSnapshot d in snapshot.Drives.Where(x => !x.IsVirtual))
            {
                DriveCard card = new DriveCard { Drive = d, Fahrenheit = settings.Fahrenheit };
                string key = d.Key;
                card.Click += (s, e) => { selectedKey = key; ShowSelectedDrive(); ShowPage("drives"); };
                driveCards.Add(card);
                overviewPage.Controls.Add(card);
            }

            accessBar.Visible = !snapshot.Elevated;
            // Brings the header button in line with the snapshot's elevation and re-lays the
            // header only when that changes.
            if (showAccess != !snapshot.Elevated) { showAccess = btnAccess.Visible = !snapshot.Elevated; LayoutHeader(); }
            if (!snapshot.Elevated)
            {
                accessBar.Strong = true;
                accessBar.Set(Level.Warning, "Full access is off, so some checks are skipped",
                    "Without it the app can't read SATA health data, the drives' error counters, BitLocker status or fan sensors, and can't test a drive, recover deleted files or copy from snapshots. Windows asks you to confirm; when the app starts with Windows, it keeps full access.",
                    "Allow full access", true);
            }

            LicenseInfo lic = Licensing.Current;
            // Email alerts count as on only with licence info that has them enabled. Offline
            // licences get a fixed "not available" text and no link.
            bool emailOn = lic != null && lic.EmailAlerts;
            tileEmail.Level = emailOn ? Level.Good : Level.Warning;
            tileEmail.Value = emailOn ? "On: sent to " + lic.AlertTo : lic != null && lic.Offline ? "Not available with an offline license" : "Off";
            tileEmail.Link = lic != null && lic.Offline ? "" : emailOn ? "Change" : "Turn on";
            tileAccess.Level = snapshot.Elevated ? Level.Good : Level.Warning;
            tileAccess.Value = snapshot.Elevated ? "On: every check runs" : "Off: some checks are skipped";
            tileAccess.Link = snapshot.Elevated ? "" : "Allow full access";
            // The startup tile separates starting through the scheduled task (full access) from a
            // plain startup entry (limited access).
            bool startup = StartupManager.IsEnabled();
            bool task = startup && StartupManager.TaskEnabled();
            tileStartup.Level = startup ? Level.Good : Level.Warning;
            tileStartup.Value = task ? "Yes, with full access" : startup ? "Yes, with limited access" : "No";
            tileStartup.Link = "Settings";
            bool trial = Licensing.IsTrial;
            // During a trial, three days or fewer turns the licence tile to Warning; otherwise a
            // licence is Good and no licence is Warning.
            tileLicense.Level = trial ? (lic.DaysLeft <= 3 ? Level.Warning : Level.Info) : Licensing.Licensed ? Level.Good : Level.Warning;
            tileLicense.Value = lic == null ? "Not activated" : trial ? "Free trial: " + DaysLeftText(lic) : lic.Edition + " edition, " + lic.Customer;
            tileLicense.Link = trial ? "Buy" : "Details";
            // The tiles are invalidated because their properties change the drawing but not their
            // size.
            foreach (GlanceTile t in new[] { tileEmail, tileAccess, tileStartup, tileLicense }) t.Invalidate();
            hero.RefreshLayout();
            UpdateProtectBar();
            UpdateTrialBar();
            LayoutOverview();
        }

        /// <summary>
        /// Any value above one gives a count, for example "5 days left"; one or less gives "ends
        /// today".
        /// </summary>
        private static string DaysLeftText(LicenseInfo info)
        {
            return info.DaysLeft > 1 ? info.DaysLeft + " days left" : "ends today";
        }

        /// <summary>
        /// Shows the trial bar only during a trial and sets trialShown to match for LayoutOverview.
        /// With three days or fewer the bar turns to a strong Warning.
        /// </summary>
        private void UpdateTrialBar()
        {
            LicenseInfo license = Licensing.Current;
            bool trial = Licensing.IsTrial;
            trialShown = trialBar.Visible = trial;
            if (!trial) return;
            bool soon = license.DaysLeft <= 3;
            trialBar.Strong = soon;
            trialBar.Set(soon ? Level.Warning : Level.Info, "Free trial: " + DaysLeftText(license),
                "Everything in Home works until " + license.EndsText + ". Buy a license to keep your drives watched and " +
                "your files protected after that. Your settings, history and file copies stay as they are.",
                "Buy a license", false);
        }

        /// <summary>
        /// Offers a release in the update bar. When a policy applies and the app lacks full access,
        /// the text points to the administrator and the bar has no button, since a null action text
        /// is passed. The release notes are flattened onto one line.
        /// </summary>
        public void ShowUpdate(ReleaseInfo release)
        {
            offeredUpdate = release;
            updating = false;
            updateBar.Visible = true;
            updateBar.Strong = false;
            bool managed = Policy.Applies && !(snapshot != null ? snapshot.Elevated : Collector.IsElevated());
            string notes = release.Notes.Length > 0 ? " What's new: " + release.Notes.Replace("\r\n", " ").Trim() : "";
            updateBar.Set(Level.Info, "Version " + release.Name + " is available",
                (managed ? "Ask your IT administrator to install it." : "Installing it takes a minute; the app closes and starts again by itself, and your settings and history stay.") + notes,
                managed ? null : "Update now", false);
            LayoutOverview();
        }

        /// <summary>
        /// Does nothing unless an update is on offer. A failure clears updating and offers "Try
        /// again", which reuses the bar's install handler; progress keeps updating set and shows no
        /// button.
        /// </summary>
        public void SetUpdateProgress(string text, bool failed)
        {
            if (offeredUpdate == null) return;
            updating = !failed;
            updateBar.Set(failed ? Level.Warning : Level.Info, failed ? "The update wasn't installed" : "Updating to version " + offeredUpdate.Name,
                text, failed ? "Try again" : null, false);
            LayoutOverview();
        }

        /// <summary>
        /// Clearing the offered release also removes the bar's slot in the next layout.
        /// </summary>
        public void HideUpdate()
        {
            offeredUpdate = null;
            updateBar.Visible = false;
            LayoutOverview();
        }

        // The file protection page, plus the bar on the overview page that tracks it.
        public void AttachProtection(ProtectionService service)
        {
            // Registers the protection page under "protection", so ShowPage and the nav can reach
            // it from now on, and gives the bar a slot on the overview.
            protection = service;
            protectionPage = new ProtectionPage(service) { Dock = DockStyle.Fill, Visible = false };
            pages["protection"] = protectionPage;
            host.Controls.Add(protectionPage);
            protectBar.Visible = true;
            // Time of the last bar refresh, shared by every Changed callback through the closure.
            DateTime lastBar = DateTime.MinValue;
            service.Changed += () =>
            {
                // While the service is busy, changes within two seconds of the last refresh are
                // skipped; for example, a burst of file copies redraws the bar at most about every
                // two seconds. Once it is no longer busy, each change refreshes.
                if ((DateTime.Now - lastBar).TotalSeconds < 2 && service.Busy) return;   // keep copying files per change fast
                lastBar = DateTime.Now;
                UpdateProtectBar(); LayoutOverview();
            };
            UpdateProtectBar();
        }

        public void ShowProtection()
        {
            ShowAndActivate(false);
            ShowPage("protection");
        }

        /// <summary>
        /// The service's summary supplies level, text and button; an empty action text becomes null
        /// so the bar shows no button.
        /// </summary>
        private void UpdateProtectBar()
        {
            if (protection == null) return;
            ProtectionSummary s = protection.Summary();
            protectBar.Strong = s.Strong;
            protectBar.Set(s.Level, s.Title, s.Text, s.Action.Length > 0 ? s.Action : null, false);
        }

        /// <summary>
        /// Reads the action the summary suggests now, switches to the protection page and lets that
        /// page carry it out.
        /// </summary>
        private void ProtectAction()
        {
            if (protection == null) return;
            string action = protection.Summary().Do;
            ShowPage("protection");
            protectionPage.Run(action);
        }

        /// <summary>
        /// Lays out the Drives page: drive chips on top, a tab strip, and a card holding one detail
        /// view per tab.
        /// </summary>
        private Control BuildDrivesPage()
        {
            Panel page = new Panel { BackColor = Ui.Canvas };

            selector = new DriveSelector { Dock = DockStyle.Top };
            // Choosing a chip changes the selected drive and refills every detail view for it.
            selector.SelectedChanged += key => { selectedKey = key; ShowSelectedDrive(); };

            detailStrip = new TabStrip { Dock = DockStyle.Top };
            detailStrip.Tabs.AddRange(new[] { "Overview", "Health data", "Volumes", "History", "Events", "Details" });
            // Shows the view whose index matches the selected tab and hides the rest.
            detailStrip.SelectedChanged += (s, e) => { for (int i = 0; i < detailViews.Count; i++) detailViews[i].Visible = i == detailStrip.SelectedIndex; };

            detailCard = new Card { Dock = DockStyle.Fill, Padding = new Padding(S(2), S(4), S(4), S(6)) };
            overview = new DetailOverview(S) { Dock = DockStyle.Fill };
            // "Find affected files" goes to the protection page when protection is attached;
            // otherwise both kinds of request open the rescue window.
            overview.RescueRequested += (key, find) =>
            {
                if (find && protection != null) ShowPage("protection");   // File protection takes over when it's on
                else OpenRescue(key, find);
            };
            overview.TestRequested += key => OpenDriveTest(key);
            lvHealth = NewList("Field", "Value", "What it means");
            lvVolumes = NewList("Volume", "Label", "File system", "Size", "Free", "Free %", "Health", "BitLocker", "Disk check");
            lvDriveEvents = NewList("Time", "Source", "ID", "Level", "What it means", "Details");
            lvDetails = NewList("Property", "Value");
            // This order must match the tab names above, since tab switching and PreviewShow work
            // by index.
            detailViews.AddRange(new Control[] { overview, ListHost(lvHealth), ListHost(lvVolumes), BuildHistoryView(), ListHost(lvDriveEvents), ListHost(lvDetails) });
            foreach (Control c in detailViews)
            {
                c.Dock = DockStyle.Fill;
                c.Visible = false;
                detailCard.Controls.Add(c);
            }
            detailViews[0].Visible = true;

            // Added in reverse of how they appear, because the last docked control is placed
            // first: selector on top, then an 8 px gap, the tabs, a 12 px gap, and the card
            // filling the rest.
            page.Controls.Add(detailCard);
            page.Controls.Add(Spacer(S(12)));
            page.Controls.Add(detailStrip);
            page.Controls.Add(Spacer(S(8)));
            page.Controls.Add(selector);
            return page;
        }

        private static Panel Spacer(int height)
        {
            return new Panel { Dock = DockStyle.Top, Height = height, BackColor = Color.Transparent };
        }

        /// <summary>
        /// Wraps a list in a padded card-coloured panel so the list does not touch the card's
        /// border.
        /// </summary>
        private Panel ListHost(ListView lv)
        {
            Panel p = new Panel { BackColor = Ui.Card, Padding = new Padding(S(14), S(8), S(10), S(4)) };
            lv.Dock = DockStyle.Fill;
            p.Controls.Add(lv);
            return p;
        }

        /// <summary>
        /// The History tab: a range picker and export button, a summary line, then temperature and
        /// health charts splitting the remaining height 50/50.
        /// </summary>
        private Control BuildHistoryView()
        {
            Panel p = new Panel { BackColor = Ui.Card, Padding = new Padding(S(18), S(12), S(18), S(8)) };
            FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false, BackColor = Ui.Card, Margin = new Padding(0) };
            bar.Controls.Add(new Label { Text = "Show", AutoSize = true, Font = Ui.Body, ForeColor = Ui.Secondary, Margin = new Padding(0, S(8), S(8), 0) });
            cbRange = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = S(150), Font = Ui.Body, Margin = new Padding(0, S(3), S(12), 0) };
            cbRange.Items.AddRange(new object[] { "Last 24 hours", "Last 7 days", "Last 30 days", "Last year", "Everything" });
            // Defaults to the last 7 days. The index is set before the change handler is attached,
            // so building the view does not trigger LoadHistory.
            cbRange.SelectedIndex = 1;
            cbRange.SelectedIndexChanged += (s, e) => LoadHistory();
            bar.Controls.Add(cbRange);
            FluentButton export = new FluentButton("Export CSV", ButtonKind.Secondary, "\uE896"); // Save
            export.Click += (s, e) => ExportHistory();
            bar.Controls.Add(export);

            lblHistory = new Label { AutoSize = true, Dock = DockStyle.Top, Font = Ui.Caption, ForeColor = Ui.Secondary, BackColor = Ui.Card, Padding = new Padding(0, S(8), 0, S(4)), UseMnemonic = false };
            chartTemp = NewChart("Temperature");
            chartHealth = NewChart("Health (%)");
            // Health changes in whole steps between readings, so a step line shows it more
            // faithfully than an area chart.
            chartHealth.Series[0].ChartType = SeriesChartType.StepLine;
            chartHealth.Series[0].Color = Theme.Strong(Level.Good);

            TableLayoutPanel grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = Ui.Card };
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50)); grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            grid.Controls.Add(chartTemp, 0, 0);
            grid.Controls.Add(chartHealth, 0, 1);

            p.Controls.Add(grid);
            p.Controls.Add(lblHistory);
            p.Controls.Add(bar);
            return p;
        }

        /// <summary>
        /// Creates a one-series DateTime area chart in the app's colours. Callers and LoadHistory
        /// reach the series by index 0.
        /// </summary>
        private Chart NewChart(string title)
        {
            Chart chart = new Chart { Dock = DockStyle.Fill, BackColor = Ui.Card, AntiAliasing = AntiAliasingStyles.All, TextAntiAliasingQuality = TextAntiAliasingQuality.High };
            ChartArea area = new ChartArea("main") { BackColor = Ui.Card };
            foreach (Axis a in new Axis[] { area.AxisX, area.AxisY })
            {
                a.MajorGrid.LineColor = Ui.Divider;
                a.LineColor = Ui.CardBorder;
                a.MajorTickMark.LineColor = Ui.CardBorder;
                a.LabelStyle.ForeColor = Ui.Tertiary;
                a.LabelStyle.Font = Ui.Caption;
            }
            // Only horizontal grid lines are drawn, and the Y axis line and ticks are hidden.
            area.AxisX.MajorGrid.Enabled = false;
            area.AxisY.LineColor = Color.Transparent;
            area.AxisY.MajorTickMark.Enabled = false;
            area.AxisX.IsMarginVisible = false;
            chart.ChartAreas.Add(area);
            chart.Titles.Add(new Title(title, Docking.Top, Ui.BodyStrong, Ui.Text) { Alignment = ContentAlignment.TopLeft });
            chart.Series.Add(new Series("values")
            {
                ChartType = SeriesChartType.Area, XValueType = ChartValueType.DateTime, BorderWidth = 2,
                Color = Color.FromArgb(40, Ui.Accent), BorderColor = Ui.Accent, ChartArea = "main"
            });
            return chart;
        }

        private Control BuildLogPage()
        {
            Panel page = new Panel { BackColor = Ui.Canvas };
            FlowLayoutPanel bar = Bar();
            // The filter's index drives the cases in FillLog, so the item order here must match
            // them.
            cbLogFilter = Combo(S(260), "Everything", "Alerts only", "Warnings and problems only", "Copies, rescues, fans and settings");
            cbLogFilter.SelectedIndexChanged += (s, e) => FillLog();
            bar.Controls.Add(cbLogFilter);
            FluentButton save = new FluentButton("Export CSV", ButtonKind.Secondary, "\uE896"); // Save
            save.Click += (s, e) => ExportLog();
            FluentButton test = new FluentButton("Send a test notification", ButtonKind.Secondary, "\uEA80"); // Ringer
            test.Click += (s, e) => Raise(TestNotificationRequested);
            bar.Controls.Add(save);
            bar.Controls.Add(test);
            lblLog = new Label { AutoSize = true, Font = Ui.Caption, ForeColor = Ui.Secondary, Margin = new Padding(S(8), S(9), 0, 0), UseMnemonic = false };
            bar.Controls.Add(lblLog);

            // Six columns in the order FillLog adds the values.
            lvAlerts = NewList("Time", "Level", "Type", "Drive", "Event", "Details");
            Card card = new Card { Dock = DockStyle.Fill, Padding = new Padding(S(2), S(4), S(4), S(6)) };
            Panel host = ListHost(lvAlerts);
            host.Dock = DockStyle.Fill;
            card.Controls.Add(host);

            page.Controls.Add(card);
            page.Controls.Add(Spacer(S(12)));
            page.Controls.Add(bar);
            return page;
        }

        private FlowLayoutPanel Bar()
        {
            return new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false, BackColor = Ui.Canvas, Margin = new Padding(0), Padding = new Padding(0) };
        }

        /// <summary>
        /// Makes a drop-down list with the first item selected. Callers attach their change
        /// handlers after this, so the initial selection runs no handler.
        /// </summary>
        private ComboBox Combo(int width, params string[] items)
        {
            ComboBox c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = width, Font = Ui.Body, Margin = new Padding(0, S(3), S(12), 0) };
            c.Items.AddRange(items.Cast<object>().ToArray());
            c.SelectedIndex = 0;
            return c;
        }

        /// <summary>
        /// Refills the log list in reverse order of logEntries, filtered by the chosen view, and
        /// writes a count of all entries (not only the shown ones) below it.
        /// </summary>
        private void FillLog()
        {
            IEnumerable<LogEntry> shown = logEntries.AsEnumerable().Reverse();
            switch (cbLogFilter.SelectedIndex)
            {
                // Index 1 keeps alerts, 2 keeps Warning and above, and 3 keeps fan, rescue,
                // settings and protection entries; index 0 keeps everything.
                case 1: shown = shown.Where(e => e.Category == "Alert"); break;
                case 2: shown = shown.Where(e => e.Level >= Level.Warning); break;
                case 3: shown = shown.Where(e => e.Category == "Fan" || e.Category == "Rescue" || e.Category == "Settings" || e.Category == "Protection"); break;
            }
            lvAlerts.BeginUpdate();
            lvAlerts.Items.Clear();
            foreach (LogEntry e in shown)
            {
                ListViewItem item = new ListViewItem(Fmt.Stamp(e.Time));
                // Good and Info rows keep the default colour; only Warning and above are coloured.
                if (e.Level != Level.Good && e.Level != Level.Info) item.ForeColor = Theme.Fg(e.Level);
                item.SubItems.Add(Levels.Label(e.Level));
                item.SubItems.Add(e.Category);
                item.SubItems.Add(e.Drive);
                item.SubItems.Add(e.Title);
                item.SubItems.Add(e.Details);
                lvAlerts.Items.Add(item);
            }
            FitColumns(lvAlerts);
            lvAlerts.EndUpdate();
            // The count uses N0, so 1234 entries shows with grouping in the current culture, for
            // example "1,234 entries", and exactly one shows as "1 entry".
            lblLog.Text = string.Format(CultureInfo.CurrentCulture, logEntries.Count == 1 ? "{0:N0} entry" : "{0:N0} entries", logEntries.Count)
                + (monitoringSince.HasValue ? ", kept since " + monitoringSince.Value.ToString("d MMM yyyy", CultureInfo.CurrentCulture) : "")
                + ". Every drive reading is kept too.";
        }

        /// <summary>
        /// Copies the log file as it is. Nothing happens if the file does not exist yet or the
        /// dialog is cancelled.
        /// </summary>
        private void ExportLog()
        {
            if (!File.Exists(ActivityLog.FilePath)) return;
            using (SaveFileDialog save = new SaveFileDialog { Filter = "CSV file (*.csv)|*.csv", FileName = "Keepwell log " + DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".csv" })
            {
                if (save.ShowDialog(this) != DialogResult.OK) return;
                try { File.Copy(ActivityLog.FilePath, save.FileName, true); }
                catch (Exception ex) { MessageBox.Show(this, "The log could not be saved: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            }
        }

        private Control BuildEventsPage()
        {
            Panel page = new Panel { BackColor = Ui.Canvas };
            FlowLayoutPanel bar = Bar();
            // Index 1 shows events with a recognized meaning, and index 2 shows those whose level
            // name is Error or Critical.
            cbEventFilter = Combo(S(260), "All storage warnings and errors", "Recognized storage problems", "Errors and critical only");
            cbEventFilter.SelectedIndexChanged += (s, e) => FillEvents();
            bar.Controls.Add(cbEventFilter);
            bar.Controls.Add(new Label { Text = "Disk numbers in older events show how the drives were numbered at the time.", AutoSize = true, Font = Ui.Caption, ForeColor = Ui.Secondary, Margin = new Padding(0, S(9), 0, 0) });

            // Has one more column ("Where") than the per-drive events list, which is why EventItem
            // takes withWhere.
            lvEvents = NewList("Time", "Where", "Source", "ID", "Level", "What it means", "Details");
            Card card = new Card { Dock = DockStyle.Fill, Padding = new Padding(S(2), S(4), S(4), S(6)) };
            Panel host = ListHost(lvEvents);
            host.Dock = DockStyle.Fill;
            card.Controls.Add(host);

            page.Controls.Add(card);
            page.Controls.Add(Spacer(S(12)));
            page.Controls.Add(bar);
            return page;
        }

        /// <summary>
        /// The Cooling page: a hardware summary card on top, a fan-control card at the bottom, and
        /// the sensor list filling the middle. Only the timer is created here;
        /// CoolingVisibilityChanged starts it.
        /// </summary>
        private Control BuildCoolingPage()
        {
            Panel page = new Panel { BackColor = Ui.Canvas };
            Card top = new Card { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(S(24), S(18), S(24), S(18)) };
            lblHardware = new Label { AutoSize = true, Dock = DockStyle.Top, Font = Ui.Body, ForeColor = Ui.Text, BackColor = Ui.Card, UseMnemonic = false, Text = "Reading the hardware..." };
            top.Controls.Add(lblHardware);
            top.Controls.Add(new Label { Text = "This computer", AutoSize = true, Dock = DockStyle.Top, Font = Ui.BodyStrong, ForeColor = Ui.Text, BackColor = Ui.Card, Padding = new Padding(0, 0, 0, S(8)) });

            Card sensors = new Card { Dock = DockStyle.Fill, Padding = new Padding(S(2), S(4), S(4), S(6)) };
            lvSensors = NewList("Sensor", "Reading", "Status", "Source");
            Panel sensorHost = ListHost(lvSensors);
            sensorHost.Dock = DockStyle.Fill;
            sensors.Controls.Add(sensorHost);

            Card fans = new Card { Dock = DockStyle.Bottom, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(S(24), S(18), S(24), S(18)) };
            fanPanel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Dock = DockStyle.Top, BackColor = Ui.Card };
            fans.Controls.Add(fanPanel);
            fans.Controls.Add(new Label { Text = "Fan control", AutoSize = true, Dock = DockStyle.Top, Font = Ui.BodyStrong, ForeColor = Ui.Text, BackColor = Ui.Card, Padding = new Padding(0, 0, 0, S(6)) });

            // Dock order is reversed: the last added panel is docked first (outermost).
            page.Controls.Add(sensors);
            page.Controls.Add(Spacer(S(14), DockStyle.Bottom));
            page.Controls.Add(fans);
            page.Controls.Add(Spacer(S(14)));
            page.Controls.Add(top);

            // Two-second polling; each tick only asks for a refresh, and RefreshSensors skips the
            // tick if the previous read is still running.
            coolingTimer = new Timer { Interval = 2000 };
            coolingTimer.Tick += (s, e) => RefreshSensors();
            return page;
        }

        private static Panel Spacer(int height, DockStyle dock)
        {
            return new Panel { Dock = dock, Height = height, BackColor = Color.Transparent };
        }

        /// <summary>
        /// Called when the form's visibility changes and on every page switch. The timer stops
        /// unless the window is visible and on Cooling. On entry, the hardware read starts if
        /// needed and sensors refresh at once, so the page does not wait for the first tick.
        /// </summary>
        private void CoolingVisibilityChanged()
        {
            // The timer is created with the cooling page, so calls made before that do nothing.
            if (coolingTimer == null) return;
            bool show = Visible && page == "cooling";
            if (!show) { coolingTimer.Stop(); return; }
            LoadHardware(false);
            coolingTimer.Start();
            RefreshSensors();
        }

        /// <summary>
        /// Reads the hardware description on a background task, once unless reload is true, in
        /// which case the cache is dropped first. The fields are set only inside the Ui.Post
        /// callback, which then shows the hardware and triggers a sensor read.
        /// </summary>
        private void LoadHardware(bool reload)
        {
            if (loadingHardware || hardware != null && !reload) return;
            loadingHardware = true;
            // Uses the snapshot's elevation when there is one, otherwise a live check.
            bool elevated = snapshot != null ? snapshot.Elevated : Collector.IsElevated();
            if (reload) Hardware.Forget();
            Task.Run(() =>
            {
                HardwareInfo info = Hardware.Cached(elevated);
                // An existing load meter is kept across reloads, and a new one is made from the
                // CPU clock only the first time.
                LoadMeter m = meter ?? new LoadMeter(info.CpuMhz);
                Ui.Post(this, () => { hardware = info; meter = m; loadingHardware = false; ShowHardware(); RefreshSensors(); });
            });
        }

        /// <summary>
        /// Writes the hardware summary and rebuilds the fan-control panel from scratch: an optional
        /// full-access prompt, the speed slider for the writable numeric setting, one row per other
        /// setting, a BIOS password box when something is writable, and the notes.
        /// </summary>
        private void ShowHardware()
        {
            HardwareInfo h = hardware;
            // The board is added only if known and not already part of the machine name; no
            // graphics adapters gives "none found".
            lblHardware.Text = h.Machine + (h.Board.Length > 0 && !h.Machine.Contains(h.Board) ? "  ·  board " + h.Board : "") +
                               "  ·  BIOS " + h.Bios + "\r\nProcessor: " + h.Cpu + "  ·  Memory: " + h.Memory +
                               "\r\nGraphics: " + (h.Gpus.Count > 0 ? string.Join(";  ", h.Gpus.ToArray()) : "none found");

            fanPanel.SuspendLayout();
            // Copies the child list before disposing, since removing from a collection while
            // enumerating it would fail.
            foreach (Control c in fanPanel.Controls.Cast<Control>().ToList()) { fanPanel.Controls.Remove(c); c.Dispose(); }
            fanSpeed = null;
            // Matches two maker name prefixes, ignoring case. Only for those makers and without
            // full access is the prompt to allow full access shown.
            bool hp = h.Maker.StartsWith("HP", StringComparison.OrdinalIgnoreCase) || h.Maker.StartsWith("Hewlett", StringComparison.OrdinalIgnoreCase);
            if (hp && !h.Elevated)
            {
                fanPanel.Controls.Add(new Label { Text = "Changing the fan speed needs full access.", Font = Ui.Body, ForeColor = Ui.Secondary, AutoSize = true, Margin = new Padding(0, S(2), 0, S(8)) });
                FluentButton relaunch = new FluentButton("Allow full access", ButtonKind.Primary, "\uEA18") { Shield = true, Margin = new Padding(0, 0, 0, S(8)) };
                relaunch.Click += (s, e) => Raise(RestartElevatedRequested);
                fanPanel.Controls.Add(relaunch);
            }
            // Only writable settings count as controls; read-only ones still get a display row
            // below.
            List<FanSetting> controls = h.FanSettings.Where(f => !f.ReadOnly).ToList();

            // Policy can forbid fan control outright; show the findings but no way to change them.
            if (Policy.Applies && !Policy.Current.AllowFanControl)
            {
                controls.Clear();
                // h is swapped for a bare description carrying the administrator note, so the
                // notes shown at the end explain why nothing can be changed.
                h = new HardwareInfo { Maker = h.Maker, Machine = h.Machine, FanNotes = new List<string> { "Fan control is turned off by your IT administrator. The fan is controlled automatically by the computer." } };
            }
            // The slider is used for the first writable setting that has no fixed choices and a
            // numeric value; every other setting gets a generic row.
            FanSetting speed = controls.FirstOrDefault(f => f.Choices.Length == 0 && f.Value.HasValue);
            if (speed != null)
            {
                fanSpeed = new FanSpeedPanel(speed, S);
                // Show a pending change the only time it's worth mentioning: right after it was made.
                if (settings.PendingFanSetting == speed.Name)
                {
                    // A boot after the change was saved means the change has been applied by a
                    // restart, so the pending mark is cleared and saved. Otherwise the pending
                    // change is shown again on the slider.
                    if (h.BootTime.HasValue && h.BootTime.Value > settings.PendingFanSince)
                    {
                        // Took effect at a restart since then, so there's nothing left to say that's worth seeing.
                        settings.PendingFanSetting = "";
                        settings.Save();
                    }
                    else
                    {
                        fanSpeed.ShowPending(settings.PendingFanValue, settings.PendingFanFrom, false);
                    }
                }
                // The slider's own apply sends its value as an invariant-culture number; "default"
                // sends the panel's default and marks the change as a return to default.
                fanSpeed.ApplyRequested += value => ApplyFanSetting(speed, value.ToString(CultureInfo.InvariantCulture), false);
                fanSpeed.DefaultRequested += (s, e) => ApplyFanSetting(speed, fanSpeed.DefaultValue.ToString(CultureInfo.InvariantCulture), true);
                fanSpeed.RestartRequested += (s, e) => RestartComputer();
                fanPanel.Controls.Add(fanSpeed);
            }
            // Every setting except the one on the slider gets a row, including read-only ones,
            // whose editor is disabled.
            foreach (FanSetting f in h.FanSettings.Where(x => x != speed))
            {
                FlowLayoutPanel row = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false, Margin = new Padding(0, S(2), 0, S(2)), BackColor = Ui.Card };
                row.Controls.Add(new Label { AutoSize = true, Text = f.Name + ":", Font = Ui.BodyStrong, Margin = new Padding(0, S(8), S(8), S(3)), UseMnemonic = false });
                Control editor;
                if (f.Choices.Length > 0)
                {
                    ComboBox combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = S(220), Enabled = !f.ReadOnly, Font = Ui.Body };
                    combo.Items.AddRange(f.Choices.Cast<object>().ToArray());
                    // Selects the choice that matches the current value, ignoring leading
                    // asterisks on both sides; with no match it falls back to the first choice.
                    combo.SelectedItem = f.Choices.FirstOrDefault(c => c.TrimStart('*') == f.Current.TrimStart('*')) ?? (f.Choices.Length > 0 ? f.Choices[0] : null);
                    editor = combo;
                }
                else if (f.Value.HasValue || f.Min.HasValue)
                {
                    // Bounds default to 0 to 100 when the setting has none. The value is clamped
                    // into range; for example, a value of 10 with a minimum of 20 shows 20.
                    NumericUpDown number = new NumericUpDown { Minimum = f.Min ?? 0, Maximum = f.Max ?? 100, Width = S(80), Enabled = !f.ReadOnly, Font = Ui.Body };
                    number.Value = Math.Max(number.Minimum, Math.Min(number.Maximum, f.Value ?? 0));
                    editor = number;
                }
                else
                {
                    editor = new Label { AutoSize = true, Text = f.Current, Margin = new Padding(S(3), S(8), S(3), S(3)) };
                }
                editor.Margin = new Padding(0, S(4), S(8), 0);
                row.Controls.Add(editor);
                // A row gets an Apply button only if it is writable and has an editor rather than
                // a plain label.
                if (!f.ReadOnly && !(editor is Label))
                {
                    FluentButton apply = new FluentButton("Apply", ButtonKind.Secondary, "\uE73E"); // Accept
                    FanSetting setting = f;
                    // Sends the selected choice's text, or the number with no decimals, through
                    // the same apply path as the slider.
                    apply.Click += (s, e) => ApplyFanSetting(setting, editor is ComboBox ? Convert.ToString(((ComboBox)editor).SelectedItem, CultureInfo.InvariantCulture) : ((NumericUpDown)editor).Value.ToString("0", CultureInfo.InvariantCulture), false);
                    row.Controls.Add(apply);
                }
                row.Controls.Add(new Label
                {
                    AutoSize = true,
                    ForeColor = Ui.Secondary,
                    Margin = new Padding(S(4), S(9), S(3), S(3)),
                    Text = "now " + (f.Current.Length > 0 ? f.Current : "not set") +
                           (f.Min.HasValue && f.Max.HasValue ? "  (" + f.Min + " to " + f.Max + ")" : "")
                });
                fanPanel.Controls.Add(row);
            }
            // The password box is created only when at least one setting can be changed;
            // ApplyFanSetting reads it and clears it after each attempt.
            if (controls.Count > 0)
            {
                FlowLayoutPanel passwordRow = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false, BackColor = Ui.Card, Margin = new Padding(0, S(8), 0, 0) };
                passwordRow.Controls.Add(new Label { AutoSize = true, Text = "BIOS administrator password (only if one is set):", ForeColor = Ui.Secondary, Margin = new Padding(0, S(7), S(8), S(3)) });
                tbBiosPassword = new TextBox { Width = S(180), UseSystemPasswordChar = true, Font = Ui.Body };
                passwordRow.Controls.Add(tbBiosPassword);
                fanPanel.Controls.Add(passwordRow);
            }
            foreach (string note in h.FanNotes)
            {
                fanPanel.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(S(1000), 0), Text = note, Font = Ui.Caption, ForeColor = Ui.Secondary, Margin = new Padding(0, S(6), 0, S(2)), UseMnemonic = false });
            }
            fanPanel.ResumeLayout();
        }

        public void ShowCooling()
        {
            ShowAndActivate(false);
            ShowPage("cooling");
        }

        /// <summary>
        /// After a confirmation, restarts Windows at once. /r restarts, /t 0 sets no delay, and /d
        /// p:0:0 records it as a planned restart. Failure to start the process is reported, not
        /// thrown.
        /// </summary>
        private void RestartComputer()
        {
            if (MessageBox.Show(this,
                "Restart the computer now so the new fan speed takes effect?\r\n\r\nSave your work in other programs first.",
                "Restart now", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "shutdown.exe",
                    Arguments = "/r /t 0 /d p:0:0",
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Windows could not restart: " + ex.Message, "Restart now", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// The percentage the fan actually runs at. While a change to this setting is pending, the
        /// BIOS already holds the new value, so the earlier value saved with the pending change is
        /// used instead.
        /// </summary>
        private int RunningFanValue(FanSetting f)
        {
            return settings.PendingFanSetting == f.Name ? settings.PendingFanFrom : f.Value ?? 0;
        }

        /// <summary>
        /// Asks for confirmation, writes the BIOS setting and logs it. For the slider setting it
        /// then picks one of three outcomes: done now, pending until restart, or a one-minute
        /// watch. A null error string means the write succeeded.
        /// </summary>
        private void ApplyFanSetting(FanSetting f, string value, bool toDefault)
        {
            // FanAppliesLive is three-state: true and false are learned from earlier watches, and
            // null (unknown) makes the app watch the fan.
            string live = settings.FanAppliesLive == true ? "This computer applies fan changes right away."
                : settings.FanAppliesLive == false ? "The change takes effect the next time the computer starts."
                : "Some computers apply it right away and others only after a restart, so the app watches the fan for a minute to see whether it changed.";
            string what = toDefault ? "Set the fan back to its default, automatic control (" + value + "%)?"
                : "Set \"" + Hardware.FanDisplayName(f.Name) + "\" to " + value + (f.Value.HasValue ? "%" : "") + "?";
            if (MessageBox.Show(this, what + "\r\n\r\nThis changes a setting in the computer's BIOS. " + live + " The fan will still speed up on its own when the computer gets warm.",
                "Fan speed", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            string error = Hardware.SetHpBiosSetting(f.Name, value, tbBiosPassword == null ? "" : tbBiosPassword.Text);
            // The password is cleared after every attempt, whether it succeeded or not.
            if (tbBiosPassword != null) tbBiosPassword.Text = "";
            if (error != null)
            {
                MessageBox.Show(this, "The fan speed was not changed: " + error, "Fan speed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            AppLog.Write("BIOS setting '" + f.Name + "' changed from '" + f.Current + "' to '" + value + "'.");
            ActivityLog.Write(Level.Info, "Fan", "", toDefault ? "Fan set back to default (automatic)" : "Fan speed changed",
                Hardware.FanDisplayName(f.Name) + " set to " + value + (f.Value.HasValue ? "%" : "") + ".");
            // The follow-up applies only to the slider's own numeric setting when the value parses
            // as an integer. Other settings stop after logging.
            if (fanSpeed != null && fanSpeed.Setting == f && f.Value.HasValue && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int chosen))
            {
                int running = RunningFanValue(f);
                // Any watch still running for an earlier change is dropped before the new outcome
                // is set.
                fanWatching = false;
                // Nothing to wait for when the fan already runs at the chosen speed or the computer applies changes right away.
                if (chosen == running || settings.FanAppliesLive == true)
                {
                    settings.PendingFanSetting = "";
                    settings.Save();
                    f.Value = chosen;
                    f.Current = value;
                    fanSpeed.ShowCurrent(chosen, chosen == running && settings.FanAppliesLive != true
                        ? "Done: back to " + chosen + "%, which the fan is already running at."
                        : "Done: the fan is now set to " + chosen + "%.");
                    return;
                }
                // Records the pending change with its old value and time, so that a restart can be
                // detected later (see ShowHardware) and RunningFanValue reports the old speed.
                settings.PendingFanSetting = f.Name;
                settings.PendingFanValue = chosen;
                settings.PendingFanFrom = running;
                settings.PendingFanSince = DateTime.Now;
                settings.Save();
                if (settings.FanAppliesLive == false)
                {
                    fanSpeed.ShowPending(chosen, running, false);
                }
                else
                {
                    // Unknown behaviour: watch for 60 seconds from the latest fan and CPU
                    // readings. For example, a change from 40 to 70 is confirmed if the fan speeds
                    // up by 20% or more.
                    fanWatching = true;
                    fanWatchSetting = f;
                    fanWatchFrom = running;
                    fanWatchTo = chosen;
                    fanWatchSamples = 0;
                    fanWatchStartRpm = lastFanRpm;
                    fanWatchStartTemp = lastCpuTemp;
                    fanWatchUntil = DateTime.Now.AddSeconds(60);
                    fanSpeed.ShowPending(chosen, running, true);
                }
            }
        }

        // Called from sensor readings while a change is being watched.
        private void CheckFanWatch(Sensor fan, Sensor cpu)
        {
            // Does nothing without a running watch or without the slider panel.
            if (!fanWatching || fanSpeed == null) return;
            // A reading counts only when the starting RPM was known and above zero, since the
            // change is relative to it.
            if (fan != null && fan.Reading.HasValue && fanWatchStartRpm.GetValueOrDefault() > 0)
            {
                fanWatchSamples++;
                // Relative change; for example, from 1200 to 1500 RPM gives 0.25.
                double change = (fan.Reading.Value - fanWatchStartRpm.Value) / fanWatchStartRpm.Value;
                bool raised = fanWatchTo > fanWatchFrom;
                // A CPU that warmed by 3 degrees or more could speed the fan up on its own, so an
                // increase is credited only while the CPU stayed within 3 degrees of its starting
                // temperature. Missing readings count as steady.
                bool cpuSteady = cpu == null || !cpu.Reading.HasValue || !fanWatchStartTemp.HasValue || cpu.Reading.Value - fanWatchStartTemp.Value < 3;
                // A raise needs at least +20% and a steady CPU; a lowering needs at least -20%,
                // with no CPU check.
                if (raised && change >= 0.20 && cpuSteady || !raised && change <= -0.20)
                {
                    FanWatchDone(true);
                    return;
                }
            }
            // Runs only when a sensor reading arrives, so if the Cooling page is left, the timeout
            // is noticed on the next reading after returning.
            if (DateTime.Now > fanWatchUntil) FanWatchDone(false);
        }

        /// <summary>
        /// Ends the watch. A confirmed change marks the computer as applying changes live, clears
        /// the pending mark and updates the setting. A timeout leaves the change pending until
        /// restart.
        /// </summary>
        private void FanWatchDone(bool changed)
        {
            fanWatching = false;
            if (changed)
            {
                settings.FanAppliesLive = true;
                settings.PendingFanSetting = "";
                settings.Save();
                fanWatchSetting.Value = fanWatchTo;
                fanWatchSetting.Current = fanWatchTo.ToString(CultureInfo.InvariantCulture);
                fanSpeed.ShowCurrent(fanWatchTo, "Done: the fan changed right away, so no restart is needed. This computer applies fan changes immediately.");
                ActivityLog.Write(Level.Info, "Fan", "", "Fan change took effect right away", "The fan reacted within a minute, without a restart.");
            }
            else
            {
                // Enough readings for a large change and the fan didn't react: this computer applies changes at the next start.
                if (fanWatchSamples >= 5 && Math.Abs(fanWatchTo - fanWatchFrom) >= 25)
                {
                    settings.FanAppliesLive = false;
                    settings.Save();
                }
                fanSpeed.ShowPending(fanWatchTo, fanWatchFrom, false);
            }
        }

        /// <summary>
        /// Reads the sensors on a background task using the fields as they are at call time. Errors
        /// are logged and shown as an empty list, and readingSensors is cleared only inside the
        /// posted callback.
        /// </summary>
        private void RefreshSensors()
        {
            HardwareInfo info = hardware;
            LoadMeter m = meter;
            // Nothing to read until the hardware description exists, and no new read while one is
            // running.
            if (info == null || readingSensors) return;
            readingSensors = true;
            Task.Run(() =>
            {
                List<Sensor> list;
                try { list = Hardware.ReadSensors(info); if (m != null) m.Read(list); }
                catch (Exception ex) { AppLog.Write("Reading sensors failed: " + ex.Message); list = new List<Sensor>(); }
                Ui.Post(this, () => { readingSensors = false; ShowSensors(list); });
            });
        }

        /// <summary>
        /// Picks the fan sensor with "CPU" in its name (or else the first fan) and the CPU
        /// temperature, feeds them to the slider and the fan watch, then rebuilds the sensor list
        /// grouped by kind, adding drive temperatures from the last check.
        /// </summary>
        private void ShowSensors(List<Sensor> list)
        {
            Sensor speed = list.FirstOrDefault(x => x.Group == "Fan" && x.Name.IndexOf("CPU", StringComparison.OrdinalIgnoreCase) >= 0)
                           ?? list.FirstOrDefault(x => x.Group == "Fan");
            Sensor temp = list.FirstOrDefault(x => x.Group == "Temperature" && x.Name.IndexOf("CPU", StringComparison.OrdinalIgnoreCase) >= 0);
            // These become the starting values of the next fan watch; a missing sensor leaves
            // null.
            lastFanRpm = speed?.Reading;
            lastCpuTemp = temp?.Reading;
            if (fanSpeed != null)
            {
                fanSpeed.SetLive((speed != null ? speed.Name.Replace(" Speed", "") + " now " + SensorValue(speed) : "The fan's speed isn't reported")
                    + (temp != null ? "   ·   CPU " + SensorValue(temp) : ""));
                CheckFanWatch(speed, temp);
            }
            lvSensors.BeginUpdate();
            lvSensors.Items.Clear();
            lvSensors.Groups.Clear();
            Dictionary<string, ListViewGroup> groups = new Dictionary<string, ListViewGroup>();
            // Creates a list group on first use and reuses it afterwards. Known group keys get
            // plural captions; any other key is used as its own caption.
            Func<string, ListViewGroup> group = key =>
            {
                ListViewGroup g;
                if (!groups.TryGetValue(key, out g)) { g = lvSensors.Groups.Add(key, key == "Fan" ? "Fans" : key == "Temperature" ? "Temperatures" : key == "Load" ? "Load" : key); groups[key] = g; }
                return g;
            };
            // Creating these three groups first fixes their order in the list, whether or not each
            // has sensors.
            foreach (string key in new[] { "Temperature", "Fan", "Load" }) group(key);
            // Sorted temperatures first, then fans, then everything else.
            foreach (Sensor x in list.OrderBy(x => x.Group == "Temperature" ? 0 : x.Group == "Fan" ? 1 : 2))
            {
                ListViewItem item = new ListViewItem(x.Name, group(x.Group));
                item.SubItems.Add(SensorValue(x));
                // A sensor's own state text wins over the generic level label.
                item.SubItems.Add(x.State.Length > 0 ? x.State : Levels.Label(x.Level));
                item.SubItems.Add(x.Source);
                if (x.Level != Level.Good) item.ForeColor = Theme.Fg(x.Level);
                lvSensors.Items.Add(item);
            }

            // Drive temperatures from the last check are worth seeing next to the fans.
            if (snapshot != null)
            {
                ListViewGroup drives = group("Drives");
                foreach (DriveSnapshot d in snapshot.Drives.Where(x => x.Temperature.HasValue))
                {
                    // A drive counts as hot at or above its temperature limit for the current
                    // settings.
                    bool hot = d.Temperature.Value >= Collector.TemperatureLimit(d, CollectorOptions.From(settings));
                    ListViewItem item = new ListViewItem(d.ShortName + " - " + d.Model, drives);
                    item.SubItems.Add(Fmt.Temp(d.Temperature, settings.Fahrenheit));
                    item.SubItems.Add(hot ? "Hot" : "Normal");
                    item.SubItems.Add("Drive (last check)");
                    if (hot) item.ForeColor = Theme.Fg(Level.Warning);
                    lvSensors.Items.Add(item);
                }
            }
            // With no fan sensor, one placeholder row explains why. The full-access hint is used
            // only when the maker name begins with the two-letter prefix checked and the matching
            // BIOS flag is not set.
            if (hardware != null && !list.Any(x => x.Group == "Fan"))
            {
                // Only say this if reading the hardware already finished; otherwise no sensor on the list is the correct answer right now.
                lvSensors.Items.Add(new ListViewItem(hardware.HpBios || !hardware.Maker.StartsWith("HP", StringComparison.OrdinalIgnoreCase)
                    ? "This computer doesn't report its fan speeds to Windows"
                    : "Fan speeds: allow full access to read them", group("Fan")) { ForeColor = Ui.Secondary });
            }
            FitColumns(lvSensors);
            lvSensors.EndUpdate();
        }

        /// <summary>
        /// Formats a reading by unit. Celsius goes through the temperature formatter, so it follows
        /// the Fahrenheit setting; RPM and MHz get a space before the unit; other units are
        /// appended directly, for example "45%". A missing reading shows a dash.
        /// </summary>
        private string SensorValue(Sensor x)
        {
            if (!x.Reading.HasValue) return "–";
            if (x.Unit == "°C") return Fmt.Temp((int)Math.Round(x.Reading.Value), settings.Fahrenheit);
            if (x.Unit == "RPM" || x.Unit == "MHz") return Fmt.Num(x.Reading) + " " + x.Unit;
            return Fmt.Num(x.Reading) + x.Unit;
        }

        /// <summary>
        /// Makes a details-view list with the given columns, a Copy context menu and Ctrl+C. Two
        /// hooks re-run FitColumns once the list has a handle and is visible, if an earlier fit was
        /// deferred.
        /// </summary>
        private ListView NewList(params string[] columns)
        {
            ListView lv = new ListView { View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false, Dock = DockStyle.Fill };
            Ui.StyleList(lv);
            foreach (string c in columns) lv.Columns.Add(c);
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("Copy", null, (s, e) => CopyRows(lv));
            MenuRenderer.Apply(menu);
            lv.ContextMenuStrip = menu;
            lv.KeyDown += (s, e) => { if (e.Control && e.KeyCode == Keys.C) CopyRows(lv); };
            // The Tag "refit" marks a deferred fit; BeginInvoke runs it after the current event
            // completes.
            lv.VisibleChanged += (s, e) => { if (lv.Visible && (string)lv.Tag == "refit") lv.BeginInvoke(new Action(() => FitColumns(lv))); };
            lv.HandleCreated += (s, e) => { if ((string)lv.Tag == "refit") lv.BeginInvoke(new Action(() => FitColumns(lv))); };
            return lv;
        }

        /// <summary>
        /// Copies every selected row as tab-separated cells, one row per line, ready to paste into
        /// a spreadsheet. A busy clipboard is reported in a message box.
        /// </summary>
        private static void CopyRows(ListView lv)
        {
            string[] lines = lv.SelectedItems.Cast<ListViewItem>().Select(i => string.Join("\t", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(x => x.Text).ToArray())).ToArray();
            if (lines.Length > 0)
                try { Clipboard.SetText(string.Join(Environment.NewLine, lines)); }
                catch (ExternalException) { MessageBox.Show(lv, "The clipboard is busy: try again.", lv.FindForm().Text); }
        }

        /// <summary>
        /// Sizes every column to fit its content and header, then adds 16 px to every column except
        /// the last. When the list is hidden or has no handle, only the first step is done and the
        /// list is tagged for a later refit.
        /// </summary>
        private static void FitColumns(ListView lv)
        {
            foreach (ColumnHeader c in lv.Columns) c.Width = -2;
            // Laying out a control that nobody can see triggers the native list view
            // to send its parent a colour request, and the parent needs its handle
            // then. A multi page window that is still building would try to create
            // every page at once. Width -2 already fits every column to its content,
            // so there is nothing to gain by laying the list out again until it shows.
            if (!lv.IsHandleCreated || !lv.Visible) { lv.Tag = "refit"; return; }
            // A width of zero or less is left alone, so the last column and any zero-width column
            // get no extra space.
            foreach (ColumnHeader c in lv.Columns)
                if (c.Index < lv.Columns.Count - 1 && c.Width > 0) c.Width += Ui.S(16);
            lv.Tag = null;
        }

        /// <summary>
        /// Entry point for a new check result. Drives go first so the selection is settled, then
        /// the events, overview, subtitle and nav status are rebuilt.
        /// </summary>
        public void ShowSnapshot(SystemSnapshot snap)
        {
            snapshot = snap;
            FillDrives();
            FillEvents();
            UpdateOverview();
            UpdateSubtitle();
            UpdateNavStatus();
        }

        /// <summary>
        /// Reloads the whole activity log, refills the log page, sets the nav badge and shows the
        /// last five entries on the overview. The badge counts alerts of Warning or above from the
        /// last 24 hours, and turns Critical if any of them was Critical.
        /// </summary>
        public void ShowLog(DateTime? since)
        {
            monitoringSince = since;
            logEntries = ActivityLog.Load();
            FillLog();
            int recentAlerts = logEntries.Count(e => e.Category == "Alert" && e.Level >= Level.Warning && (DateTime.Now - e.Time).TotalHours < 24);
            NavItem item = nav.Items.First(i => i.Key == "log");
            item.Badge = recentAlerts;
            item.BadgeLevel = logEntries.Any(e => e.Category == "Alert" && e.Level == Level.Critical && (DateTime.Now - e.Time).TotalHours < 24) ? Level.Critical : Level.Warning;
            nav.Invalidate();
            activity.Entries = logEntries.AsEnumerable().Reverse().Take(5).ToList();
            activity.Invalidate();
            LayoutOverview();
        }

        /// <summary>
        /// A null text is treated as empty.
        /// </summary>
        public void SetMonitorStatus(string text)
        {
            monitorText = text ?? "";
            UpdateNavStatus();
        }

        private void UpdateNavStatus()
        {
            // The status dot is Info before the first check; afterwards an overall Info is shown
            // as Good, as on the overview.
            nav.StatusLevel = snapshot == null ? Level.Info : snapshot.Overall == Level.Info ? Level.Good : snapshot.Overall;
            // A running check takes priority over the last check time, which is shown in the
            // culture's short time format.
            nav.StatusText = busy ? "Checking drives..." : snapshot == null ? "Starting..." : "Last check " + snapshot.Time.ToString("t", CultureInfo.CurrentCulture);
            nav.StatusDetail = monitorText;
            nav.Invalidate();
        }

        /// <summary>
        /// Disables Check now while busy and re-lays the header, because the button's text and
        /// width change.
        /// </summary>
        public void SetBusy(bool isBusy)
        {
            busy = isBusy;
            btnCheck.Enabled = !isBusy;
            btnCheck.Text = isBusy ? "Checking..." : "Check now";
            LayoutHeader();
            UpdateNavStatus();
        }

        /// <summary>
        /// Re-renders from the last snapshot so units, thresholds and colours follow the new
        /// settings.
        /// </summary>
        public void ApplySettings(AppSettings s)
        {
            settings = s;
            if (snapshot != null) ShowSnapshot(snapshot);
        }

        /// <summary>
        /// Restores a minimized window before activating it. When asked for alerts it switches to
        /// the log page.
        /// </summary>
        public void ShowAndActivate(bool showAlerts)
        {
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            if (showAlerts) ShowPage("log");
            Activate();
            BringToFront();
        }

        /// <summary>
        /// Names accepted by PreviewShow: "drives-N" picks detail tab N, and "overview-bottom"
        /// scrolls the overview down.
        /// </summary>
        public string[] PreviewPages()
        {
            return new[] { "overview", "overview-bottom", "drives-0", "drives-1", "drives-2", "drives-3", "drives-4", "drives-5", "cooling", "log", "events" };
        }

        public void PreviewShow(string name)
        {
            if (name.StartsWith("drives-"))
            {
                ShowPage("drives");
                // Parses the number after "drives-", for example "drives-3" selects the History
                // tab.
                detailStrip.SelectedIndex = int.Parse(name.Substring(7), CultureInfo.InvariantCulture);
            }
            else if (name == "overview-bottom")
            {
                ShowPage("overview");
                // Scrolls far past the end; the scrolling panel limits it to the bottom.
                overviewPage.AutoScrollPosition = new Point(0, 10000);
            }
            else ShowPage(name);
        }

        // --- drives -----------------------------------------------------------

        private void FillDrives()
        {
            // Rebuilds the drive chips. A chip's level is the worse of risk and verdict, with Info
            // shown as Good.
            selector.Chips.Clear();
            foreach (DriveSnapshot d in snapshot.Drives)
            {
                Level level = d.Risk != null && d.Risk.Level > d.Verdict ? d.Risk.Level : d.Verdict;
                selector.Chips.Add(new DriveSelector.Chip
                {
                    Key = d.Key,
                    Name = d.ShortName,
                    Level = level == Level.Info ? Level.Good : level,
                    Sub = string.Join("  ·  ", new[] { d.HealthPercent.HasValue ? d.HealthPercent.Value + "% health" : Levels.Label(d.Verdict), d.Temperature.HasValue ? Fmt.Temp(d.Temperature, settings.Fahrenheit) : "" }.Where(x => x.Length > 0).ToArray())
                });
            }
            // Keeps the current drive if it is still in the snapshot, otherwise falls back to the
            // first drive.
            if (!snapshot.Drives.Any(d => d.Key == selectedKey) && snapshot.Drives.Count > 0) selectedKey = snapshot.Drives[0].Key;
            selector.Selected = selectedKey;
            selector.Invalidate();
            ShowSelectedDrive();
        }

        private DriveSnapshot SelectedDrive()
        {
            return snapshot == null ? null : snapshot.Drives.FirstOrDefault(d => d.Key == selectedKey);
        }

        /// <summary>
        /// Fills every detail tab and the history for the selected drive. If the drive is not
        /// found, the tabs keep what they showed before.
        /// </summary>
        private void ShowSelectedDrive()
        {
            DriveSnapshot d = SelectedDrive();
            if (d == null) return;
            selector.Selected = selectedKey;
            overview.SetDrive(d, settings.Fahrenheit, Collector.TemperatureLimit(d, CollectorOptions.From(settings)));
            FillHealthData(d);
            FillVolumes(d);
            FillDriveEvents(d);
            FillDetails(d);
            LoadHistory();
        }

        /// <summary>
        /// The column set depends on what the drive reports: three columns for NVMe health log
        /// fields, seven for SMART attributes, or one information line when there is neither. The
        /// columns are cleared each time so a drive of a different kind gets the right ones.
        /// </summary>
        private void FillHealthData(DriveSnapshot d)
        {
            lvHealth.BeginUpdate();
            lvHealth.Items.Clear();
            lvHealth.Columns.Clear();
            if (d.Nvme != null)
            {
                foreach (string c in new[] { "Field", "Value", "What it means" }) lvHealth.Columns.Add(c);
                NvmeHealth h = d.Nvme;
                Row(lvHealth, h.CriticalWarnings.Count > 0 ? Level.Critical : Level.Good, "Critical warnings", h.CriticalWarnings.Count == 0 ? "None" : string.Join("; ", h.CriticalWarnings.ToArray()), "Problems the drive itself is flagging");
                Row(lvHealth, null, "Percentage used", h.PercentageUsed + "%", "Share of the rated write endurance used up. Health = 100% minus this. It can go past 100%.");
                // Spare is Critical when it has fallen below the drive's own threshold; otherwise
                // the row is uncoloured.
                Row(lvHealth, h.AvailableSpare < h.AvailableSpareThreshold ? Level.Critical : (Level?)null, "Available spare", h.AvailableSpare + "%", "Reserve space left for replacing worn-out memory cells");
                Row(lvHealth, null, "Spare threshold", h.AvailableSpareThreshold + "%", "Below this, the drive raises a critical warning");
                Row(lvHealth, null, "Temperature", Fmt.Temp(h.Temperature, settings.Fahrenheit), h.Sensors.Count > 0 ? "Sensors: " + string.Join(", ", h.Sensors.Select(t => Fmt.Temp(t, settings.Fahrenheit)).ToArray()) : "Composite temperature");
                if (d.TemperatureWarning.HasValue) Row(lvHealth, null, "Temperature limits", "warning " + Fmt.Temp(d.TemperatureWarning, settings.Fahrenheit) + ", critical " + Fmt.Temp(d.TemperatureCritical, settings.Fahrenheit), "Set by the manufacturer");
                Row(lvHealth, null, "Time above warning temperature", Fmt.Minutes(h.WarningTempMinutes), "Over the drive's whole life");
                Row(lvHealth, h.CriticalTempMinutes > 0 ? Level.Warning : (Level?)null, "Time above critical temperature", Fmt.Minutes(h.CriticalTempMinutes), "Should be 0");
                // A data unit counts 512,000 bytes, so the count is shown beside the converted
                // size.
                Row(lvHealth, null, "Data written", Fmt.Data(h.DataWrittenBytes), Fmt.Num(h.DataUnitsWritten) + " units of 512,000 bytes");
                Row(lvHealth, null, "Data read", Fmt.Data(h.DataReadBytes), Fmt.Num(h.DataUnitsRead) + " units of 512,000 bytes");
                Row(lvHealth, null, "Write commands", Fmt.Num(h.HostWriteCommands), "");
                Row(lvHealth, null, "Read commands", Fmt.Num(h.HostReadCommands), "");
                Row(lvHealth, null, "Controller busy time", Fmt.Minutes(h.ControllerBusyMinutes), "Time spent processing commands");
                Row(lvHealth, null, "Power-on hours", Fmt.Hours(h.PowerOnHours), "");
                Row(lvHealth, null, "Power cycles", Fmt.Num(h.PowerCycles), "");
                Row(lvHealth, null, "Unsafe shutdowns", Fmt.Num(h.UnsafeShutdowns), "Power lost without a clean shutdown (a power outage, or holding the power button). Some are normal.");
                Row(lvHealth, h.MediaErrors > 0 ? Level.Warning : (Level?)null, "Media and data integrity errors", Fmt.Num(h.MediaErrors), "Data the drive could not recover. Should be 0.");
                Row(lvHealth, null, "Error log entries", Fmt.Num(h.ErrorLogEntries), "Commands that returned an error. Often harmless, e.g. requests for features the drive doesn't support.");
                // At most 16 entries from the drive's error log are listed; media errors are
                // coloured as warnings.
                foreach (NvmeErrorEntry e in h.ErrorLog.Take(16))
                {
                    Row(lvHealth, e.IsMediaError ? Level.Warning : (Level?)null, "  Error log entry " + Fmt.Num(e.Count), e.Meaning, e.Lba.HasValue ? "At sector " + Fmt.Num(e.Lba) : "");
                }
            }
            else if (d.Smart.Count > 0)
            {
                foreach (string c in new[] { "ID", "Attribute", "Current", "Worst", "Threshold", "Raw value", "Status" }) lvHealth.Columns.Add(c);
                foreach (SmartAttribute a in d.Smart)
                {
                    // The ID is shown in decimal and hexadecimal; for example, 194 reads "194
                    // (C2)".
                    ListViewItem item = new ListViewItem(a.Id + " (" + a.Id.ToString("X2") + ")");
                    item.SubItems.Add(a.Name);
                    item.SubItems.Add(a.Current.ToString(CultureInfo.CurrentCulture));
                    item.SubItems.Add(a.Worst.ToString(CultureInfo.CurrentCulture));
                    item.SubItems.Add(a.Threshold.HasValue ? a.Threshold.Value.ToString(CultureInfo.CurrentCulture) : "–");
                    item.SubItems.Add(Fmt.Num(a.Raw));
                    item.SubItems.Add(a.Status == Level.Good ? "OK" : Levels.Label(a.Status));
                    if (a.Status != Level.Good) item.ForeColor = Theme.Fg(a.Status);
                    lvHealth.Items.Add(item);
                }
            }
            else
            {
                lvHealth.Columns.Add("Information");
                // The text says whether the drive is unreadable, virtual, or simply silent, and
                // for the last case adds a hint about full access when it is missing.
                lvHealth.Items.Add(d.Accessible
                    ? (d.IsVirtual ? "Virtual disks have no health data of their own." : "This drive doesn't report health data to Windows" + (snapshot.Elevated ? "." : " without full access. Allow full access on the Overview page."))
                    : "Windows can't read this drive.");
            }
            FitColumns(lvHealth);
            lvHealth.EndUpdate();
        }

        /// <summary>
        /// Adds a three-column row. Only a non-null level other than Good colours it.
        /// </summary>
        private static void Row(ListView lv, Level? level, string field, string value, string meaning)
        {
            ListViewItem item = new ListViewItem(field);
            item.SubItems.Add(value);
            item.SubItems.Add(meaning);
            if (level.HasValue && level.Value != Level.Good) item.ForeColor = Theme.Fg(level.Value);
            lv.Items.Add(item);
        }

        /// <summary>
        /// Lists the drive's volumes. Colour rules are applied in order, so a later rule wins:
        /// hidden volumes are grey, a pending disk check, low free space or Warning health turn
        /// them Warning, and Unhealthy turns them Critical.
        /// </summary>
        private void FillVolumes(DriveSnapshot d)
        {
            lvVolumes.BeginUpdate();
            lvVolumes.Items.Clear();
            foreach (VolumeInfo v in d.Volumes)
            {
                ListViewItem item = new ListViewItem(v.Name);
                item.SubItems.Add(v.Label);
                item.SubItems.Add(v.FileSystem);
                item.SubItems.Add(Fmt.Capacity(v.Size));
                item.SubItems.Add(Fmt.Capacity(v.Free));
                item.SubItems.Add(v.PercentFree.HasValue ? v.PercentFree.Value.ToString("0", CultureInfo.CurrentCulture) + "%" : "–");
                item.SubItems.Add(v.Health);
                // An empty encryption status reads "needs full access" only without full access on
                // a volume with a drive letter; otherwise it shows a dash. Encryption progress is
                // added while encrypting or decrypting.
                string bitlocker = v.BitLocker.Length == 0 ? (snapshot.Elevated || v.Letter.Length == 0 ? "–" : "needs full access") : v.BitLocker;
                if ((v.BitLocker == "Encrypting" || v.BitLocker == "Decrypting") && v.BitLockerPercent.HasValue)
                    bitlocker += " (" + v.BitLockerPercent.Value + "% done; this is encryption progress, not drive health)";
                item.SubItems.Add(bitlocker);
                item.SubItems.Add(v.Dirty == true ? "Pending" : v.Dirty == false ? "Not needed" : (snapshot.Elevated || v.Letter.Length == 0 ? "–" : "needs full access"));
                if (v.Hidden) item.ForeColor = Ui.Secondary;
                // Low space is below the settings' percentage; for example, with a limit of 10, a
                // volume with 8% free turns Warning.
                if (v.Dirty == true || v.PercentFree.HasValue && v.PercentFree.Value < settings.LowSpacePercent || v.Health == "Warning")
                    item.ForeColor = Theme.Fg(Level.Warning);
                if (v.Health == "Unhealthy") item.ForeColor = Theme.Fg(Level.Critical);
                lvVolumes.Items.Add(item);
            }
            // One placeholder row when there are no volumes, worded by whether the drive is
            // readable.
            if (d.Volumes.Count == 0) lvVolumes.Items.Add(d.Accessible ? "No volumes on this drive." : "Windows can't read this drive's volumes.");
            FitColumns(lvVolumes);
            lvVolumes.EndUpdate();
        }

        private void FillDriveEvents(DriveSnapshot d)
        {
            lvDriveEvents.BeginUpdate();
            lvDriveEvents.Items.Clear();
            foreach (StorageEvent e in d.Events) lvDriveEvents.Items.Add(EventItem(e, false));
            // The placeholder names the snapshot's event window in days.
            if (d.Events.Count == 0) lvDriveEvents.Items.Add("No storage warnings or errors for this drive in the last " + snapshot.EventDays + " days.");
            FitColumns(lvDriveEvents);
            lvDriveEvents.EndUpdate();
        }

        /// <summary>
        /// Builds one event row; withWhere adds the column the all-events list has. Only events
        /// with a recognized meaning and severity Warning or above are coloured.
        /// </summary>
        private ListViewItem EventItem(StorageEvent e, bool withWhere)
        {
            ListViewItem item = new ListViewItem(Fmt.Stamp(e.Time));
            if (withWhere) item.SubItems.Add(e.Where);
            item.SubItems.Add(e.Provider);
            item.SubItems.Add(e.Id.ToString(CultureInfo.InvariantCulture));
            item.SubItems.Add(e.LevelName);
            item.SubItems.Add(e.Meaning);
            item.SubItems.Add(e.Message);
            if (e.Meaning.Length > 0 && e.Severity >= Level.Warning) item.ForeColor = Theme.Fg(e.Severity);
            return item;
        }

        /// <summary>
        /// Refills the Windows events list from the snapshot with the chosen filter. It does
        /// nothing before the first snapshot, and an empty result gets one placeholder row.
        /// </summary>
        private void FillEvents()
        {
            if (snapshot == null) return;
            lvEvents.BeginUpdate();
            lvEvents.Items.Clear();
            IEnumerable<StorageEvent> shown = snapshot.Events;
            if (cbEventFilter.SelectedIndex == 1) shown = shown.Where(e => e.Meaning.Length > 0);
            if (cbEventFilter.SelectedIndex == 2) shown = shown.Where(e => e.LevelName == "Error" || e.LevelName == "Critical");
            foreach (StorageEvent e in shown) lvEvents.Items.Add(EventItem(e, true));
            if (lvEvents.Items.Count == 0) lvEvents.Items.Add("No matching storage events in the last " + snapshot.EventDays + " days.");
            FitColumns(lvEvents);
            lvEvents.EndUpdate();
        }

        /// <summary>
        /// Fills the Details tab in three groups: the drive's identity, its life expectancy and
        /// wear trend, and Windows' reliability counters. Empty values show as dashes through
        /// Detail.
        /// </summary>
        private void FillDetails(DriveSnapshot d)
        {
            lvDetails.BeginUpdate();
            lvDetails.Items.Clear();
            lvDetails.Groups.Clear();
            ListViewGroup identity = lvDetails.Groups.Add("identity", "Drive");
            Detail(identity, "Model", d.Model);
            // When Windows' own ID differs from the serial, the serial is marked as the printed
            // one and the Windows ID gets its own row.
            Detail(identity, "Serial number", d.Serial + (d.WindowsId.Length > 0 && d.WindowsId != d.Serial ? "   (as printed on the label)" : ""));
            if (d.WindowsId.Length > 0 && d.WindowsId != d.Serial) Detail(identity, "Windows ID", d.WindowsId);
            Detail(identity, "Firmware", d.Firmware);
            Detail(identity, "Interface", string.Join(", ", new[] { d.BusType, d.Interface }.Where(x => x.Length > 0).ToArray()));
            Detail(identity, "Type", d.MediaType);
            Detail(identity, "Capacity", Fmt.Capacity(d.Size) + "  (" + Fmt.Num(d.Size) + " bytes)");
            if (d.LogicalSectorSize.HasValue) Detail(identity, "Sector size", d.LogicalSectorSize + " bytes logical / " + d.PhysicalSectorSize + " bytes physical");
            Detail(identity, "Location", d.Location);
            Detail(identity, "Partition style", d.PartitionStyle);
            Detail(identity, "Windows health status", d.WindowsHealth);
            Detail(identity, "Operational status", d.OperationalStatus);
            if (d.InstalledSince.HasValue) Detail(identity, "First seen by Windows", Fmt.Stamp(d.InstalledSince.Value));
            Detail(identity, "Monitoring ID", d.Key);

            WearTrend trend = d.Trend;
            ListViewGroup group = lvDetails.Groups.Add("trend", "Life expectancy and wear trend");
            Detail(group, "Life expectancy", d.Life == null ? "" : d.Life.Value + (d.Life.Basis.Length > 0 ? "  (" + d.Life.Basis + ")" : ""));
            Detail(group, "Data-loss risk", d.Risk == null ? "" : d.Risk.Label + (d.Risk.Level > Level.Good ? "  (" + d.Risk.Summary + ")" : ""));
            Detail(group, "History for this drive", trend.Days > 0 ? Assessment.Duration(trend.Days) : "none yet");
            // Shows the recent pace of health loss, for example "2 points in 10 days (0.2 a day)".
            // Without a pace, the text depends on whether a past burst was found; drives without a
            // health percentage get an empty (dash) value.
            Detail(group, "Recent pace of health loss", trend.PointsPerDay.HasValue ? Assessment.Points(trend.PacePoints) + " in " + Assessment.Duration(trend.PaceDays) + " (" + trend.PointsPerDay.Value.ToString("0.##", CultureInfo.CurrentCulture) + " a day)" + (trend.Abnormal ? ", far faster than its writes explain" : "")
                : d.HealthPercent.HasValue ? (Assessment.PastEpisode(trend) ? "none since the burst below" : "not measured yet (needs two health drops within 30 days)") : "");
            if (trend.Episode != null) Detail(group, "Unexplained wear", Assessment.Points(trend.Episode.Points) + " (" + trend.Episode.FromHealth + "% to " + trend.Episode.ToHealth + "%) " + Assessment.When(trend.Episode) + (trend.Episode.Ongoing ? "; still falling" : "; stopped after that"));
            Detail(group, "Powered on per day", trend.HoursPerDay.HasValue ? trend.HoursPerDay.Value.ToString("0.#", CultureInfo.CurrentCulture) + " h" : "measured after 2 days of history");
            if (d.DataWrittenBytes.HasValue) Detail(group, "Written per day in this PC", trend.BytesPerDay.HasValue ? Fmt.Data(trend.BytesPerDay) : "measured after 7 days of history");

            WindowsCounters c = d.Counters;
            ListViewGroup counters = lvDetails.Groups.Add("counters", "Windows reliability counters");
            // Missing counters are explained as not reported by the drive or as needing full
            // access.
            if (c == null) Detail(counters, "Counters", snapshot.Elevated ? "Not reported by this drive" : "Need full access");
            else
            {
                // A zero temperature or limit is treated as not reported.
                Detail(counters, "Temperature / limit", Fmt.Temp(c.Temperature > 0 ? (int?)c.Temperature : null, settings.Fahrenheit) + " / " + Fmt.Temp(c.TemperatureMax > 0 ? (int?)c.TemperatureMax : null, settings.Fahrenheit));
                Detail(counters, "Wear", c.Wear.HasValue ? c.Wear.Value + "%  (Windows' own figure; many drives report 0 here, so the drive's health log is more accurate)" : "–");
                Detail(counters, "Power-on hours", Fmt.Num(c.PowerOnHours));
                Detail(counters, "Start/stop cycles", Fmt.Num(c.StartStopCycles));
                Detail(counters, "Load/unload cycles", Fmt.Num(c.LoadUnloadCycles));
                Detail(counters, "Read errors (total / corrected / uncorrected)", Fmt.Num(c.ReadErrorsTotal) + " / " + Fmt.Num(c.ReadErrorsCorrected) + " / " + Fmt.Num(c.ReadErrorsUncorrected));
                Detail(counters, "Write errors (total / corrected / uncorrected)", Fmt.Num(c.WriteErrorsTotal) + " / " + Fmt.Num(c.WriteErrorsCorrected) + " / " + Fmt.Num(c.WriteErrorsUncorrected));
                Detail(counters, "Slowest read / write / flush", Ms(c.ReadLatencyMaxMs) + " / " + Ms(c.WriteLatencyMaxMs) + " / " + Ms(c.FlushLatencyMaxMs));
            }
            FitColumns(lvDetails);
            lvDetails.EndUpdate();
        }

        private static string Ms(long? v)
        {
            return v.HasValue ? Fmt.Num(v) + " ms" : "–";
        }

        /// <summary>
        /// A null or empty value is shown as a dash.
        /// </summary>
        private void Detail(ListViewGroup group, string name, string value)
        {
            ListViewItem item = new ListViewItem(name, group);
            item.SubItems.Add(string.IsNullOrEmpty(value) ? "–" : value);
            lvDetails.Items.Add(item);
        }

        /// <summary>
        /// Start of the chart range for the chosen index; "Everything" returns the earliest
        /// possible date, so no reading is excluded.
        /// </summary>
        private DateTime RangeStart()
        {
            switch (cbRange.SelectedIndex)
            {
                case 0: return DateTime.Now.AddHours(-24);
                case 1: return DateTime.Now.AddDays(-7);
                case 2: return DateTime.Now.AddDays(-30);
                case 3: return DateTime.Now.AddDays(-365);
                default: return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Loads the selected drive's stored readings for the chosen range, plots temperature and
        /// health, sets the axis label format and the health scale, and writes a summary line. The
        /// charts are cleared first, so they stay empty when no drive is selected.
        /// </summary>
        private void LoadHistory()
        {
            DriveSnapshot d = SelectedDrive();
            Series temp = chartTemp.Series[0];
            Series health = chartHealth.Series[0];
            temp.Points.Clear();
            health.Points.Clear();
            if (d == null) return;
            List<HistoryPoint> points = History.Load(d.Key, RangeStart());
            // Thins long histories to about 1500 plotted points; for example, 4500 readings give a
            // step of 3. The summary below still uses every reading.
            int step = Math.Max(1, points.Count / 1500);
            for (int i = 0; i < points.Count; i += step)
            {
                HistoryPoint p = points[i];
                // Fahrenheit is converted and rounded for plotting; for example, 40 °C plots as
                // 104.
                if (p.Temperature.HasValue) temp.Points.AddXY(p.Time, settings.Fahrenheit ? Math.Round(p.Temperature.Value * 9.0 / 5 + 32) : p.Temperature.Value);
                if (p.Health.HasValue) health.Points.AddXY(p.Time, p.Health.Value);
            }
            // The last-24-hours view labels times of day; longer ranges label month and day.
            string format = cbRange.SelectedIndex == 0 ? "HH:mm" : "MM-dd";
            chartTemp.ChartAreas[0].AxisX.LabelStyle.Format = format;
            chartHealth.ChartAreas[0].AxisX.LabelStyle.Format = format;
            chartTemp.Titles[0].Text = "Temperature (" + (settings.Fahrenheit ? "°F" : "°C") + ")";
            Axis y = chartHealth.ChartAreas[0].AxisY;
            if (health.Points.Count > 0)
            {
                y.Maximum = 100;
                // The health axis runs to 100 and starts at 5 below the lowest point, rounded down
                // to a multiple of 5 and not below 0. For example, a minimum of 87 gives
                // floor(82/5)×5 = 80. Without points, both bounds are reset to automatic.
                y.Minimum = Math.Max(0, Math.Floor((health.Points.Min(x => x.YValues[0]) - 5) / 5) * 5);
            }
            else
            {
                y.Minimum = double.NaN;
                y.Maximum = double.NaN;
            }

            if (points.Count == 0)
            {
                lblHistory.Text = "No history for this period yet. A reading is stored at every check while the monitor runs.";
                return;
            }
            HistoryPoint first = points.First();
            HistoryPoint last = points.Last();
            string summary = string.Format(points.Count == 1 ? "{0} reading since {1}." : "{0} readings since {1}.", Fmt.Num(points.Count), Fmt.Stamp(first.Time));
            // Health and data written are compared between the first and last reading, for example
            // "Health 98% → 96%."
            if (first.Health.HasValue && last.Health.HasValue)
                summary += first.Health == last.Health ? " Health unchanged at " + last.Health + "%." : " Health " + first.Health + "% → " + last.Health + "%.";
            if (first.DataWritten.HasValue && last.DataWritten.HasValue)
                summary += " Written: " + Fmt.Data(last.DataWritten.Value - first.DataWritten.Value) + ".";
            // The temperature range covers every reading in the period, not just the plotted ones.
            List<int> temps = points.Where(x => x.Temperature.HasValue).Select(x => x.Temperature.Value).ToList();
            if (temps.Count > 0) summary += " Temperature " + Fmt.Temp(temps.Min(), settings.Fahrenheit) + " to " + Fmt.Temp(temps.Max(), settings.Fahrenheit) + ".";
            lblHistory.Text = summary;
        }

        // --- actions ----------------------------------------------------------

        private void Raise(EventHandler handler)
        {
            // Raises an event only when something has subscribed.
            if (handler != null) handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Opens the rescue window for a drive, or with no drive preselected when the key is empty.
        /// It needs a snapshot and is blocked when a policy turns rescue off. Only one rescue
        /// window exists at a time.
        /// </summary>
        public void OpenRescue(string driveKey, bool findAffected)
        {
            if (snapshot == null)
            {
                MessageBox.Show(this, "Wait for the first check to finish, then try again.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (Policy.Applies && !Policy.Current.AllowRescue)
            {
                MessageBox.Show(this, "Rescuing files is turned off by your IT administrator. Contact them if a drive is failing.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            ShowAndActivate(false);
            if (rescueForm != null && !rescueForm.IsDisposed)
            {
                // An open window is reused when no drive is asked for, when it already shows this
                // drive, or while it is busy. Otherwise it is closed to make way for the new
                // drive.
                if (driveKey.Length == 0 || rescueForm.DriveKey == driveKey || rescueForm.Busy) { rescueForm.Activate(); return; }
                rescueForm.Close();
                // If the close went through, FormClosed has already set the field to null. If the
                // window refused to close, it is brought forward instead of opening a second one.
                if (rescueForm != null && !rescueForm.IsDisposed) { rescueForm.Activate(); return; }
            }
            rescueForm = new RescueForm(snapshot, snapshot.Elevated, driveKey, findAffected);
            // The rescue window closes before the restart is requested, so the elevation prompt
            // replaces it.
            rescueForm.RestartElevatedRequested += (s, e) => { rescueForm.Close();    // the ask replaces this window
                Raise(RestartElevatedRequested); };
            rescueForm.FormClosed += (s, e) => rescueForm = null;
            rescueForm.Show(this);
        }

        /// <summary>
        /// Opens the drive test for a drive from the current snapshot. A test window already
        /// showing this drive is reused, and one busy with another drive blocks the new test with a
        /// message.
        /// </summary>
        public void OpenDriveTest(string driveKey)
        {
            DriveSnapshot d = snapshot == null ? null : snapshot.Drives.FirstOrDefault(x => x.Key == driveKey);
            if (d == null)
            {
                MessageBox.Show(this, "Wait for the first check to finish, then try again.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            ShowAndActivate(false);
            if (testForm != null && !testForm.IsDisposed)
            {
                if (testForm.DriveKey == driveKey) { testForm.Activate(); return; }
                if (testForm.Busy) { testForm.Activate(); MessageBox.Show(testForm, "A test of another drive is running. Wait for it to finish (or stop it), then test this drive.", testForm.Text, MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                testForm.Close();
            }
            testForm = new DriveTestForm(d, snapshot.Elevated);
            testForm.RestartElevatedRequested += (s, e) => { Raise(RestartElevatedRequested); };
            testForm.RescueRequested += (s, e) => OpenRescue(driveKey, false);
            // A finished test asks for a fresh check, so the new results appear in the main
            // window.
            testForm.TestFinished += (s, e) => Raise(CheckNowRequested);
            testForm.FormClosed += (s, e) => testForm = null;
            testForm.Show(this);
        }

        /// <summary>
        /// Asks whether to rescue a high-risk drive. It does nothing while a rescue window is open,
        /// so repeated alerts do not stack prompts.
        /// </summary>
        public void OfferRescue(DriveSnapshot d)
        {
            if (rescueForm != null && !rescueForm.IsDisposed) return;
            string why = d.Risk == null ? "" : d.Risk.Summary;
            if (MessageBox.Show(this, d.ShortName + " has a high risk of losing data" + (why.Length > 0 ? ":\r\n" + why + "." : ".") +
                    "\r\n\r\nCopy its files to another drive now? Nothing is written to " + d.ShortName + ".", "Rescue data?",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                OpenRescue(d.Key, false);
        }

        // --- files ------------------------------------------------------------

        private void CopyReport()
        {
            // Copies the text report of the last check. The outcome goes to the nav status line
            // instead of a dialog, and a busy clipboard is reported there too.
            if (snapshot == null) return;
            try { Clipboard.SetText(ReportWriter.Build(snapshot, settings.Fahrenheit)); }
            catch (ExternalException) { SetMonitorStatus("The clipboard is busy: try again."); return; }
            SetMonitorStatus("Report copied to the clipboard.");
        }

        /// <summary>
        /// Saves the report as UTF-8 text named after the check time, for example "... report
        /// 2024-01-31 0915.txt"; write errors are shown in a message box.
        /// </summary>
        private void SaveReport()
        {
            if (snapshot == null) return;
            using (SaveFileDialog dialog = new SaveFileDialog
            {
                Filter = "Text file (*.txt)|*.txt",
                FileName = "Keepwell report " + snapshot.Time.ToString("yyyy-MM-dd HHmm", CultureInfo.InvariantCulture) + ".txt"
            })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try { File.WriteAllText(dialog.FileName, ReportWriter.Build(snapshot, settings.Fahrenheit), Encoding.UTF8); }
                catch (Exception ex) { MessageBox.Show(this, "The report could not be saved: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            }
        }

        /// <summary>
        /// Copies the selected drive's stored history file as it is. Colons are removed from the
        /// drive name for the file name, since Windows file names cannot contain them; for example,
        /// "C:" becomes "C".
        /// </summary>
        private void ExportHistory()
        {
            DriveSnapshot d = SelectedDrive();
            if (d == null) return;
            string source = History.FileFor(d.Key);
            if (!File.Exists(source))
            {
                MessageBox.Show(this, "There is no history for this drive yet.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            using (SaveFileDialog dialog = new SaveFileDialog { Filter = "CSV file (*.csv)|*.csv", FileName = "Keepwell history - " + d.ShortName.Replace(":", "") + ".csv" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try { File.Copy(source, dialog.FileName, true); }
                catch (Exception ex) { MessageBox.Show(this, "The history could not be saved: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            }
        }

        private static void OpenDataFolder()
        {
            // Creating the folder first means there is something to open even before anything has
            // been saved.
            Directory.CreateDirectory(AppSettings.UserDataFolder);
            Shell.OpenFolder(AppSettings.UserDataFolder);
        }

        /// <summary>
        /// Explains how health, life expectancy and risk are worked out. The warning and critical
        /// thresholds in the text come from the current settings, so the explanation matches what
        /// the app applies.
        /// </summary>
        private void ShowHelp()
        {
            MessageBox.Show(this,
                "Health % is the drive's own wear figure.\r\n\r\n" +
                "NVMe SSDs: 100% minus \"Percentage Used\" from the drive's health log, i.e. how much of the manufacturer's rated write endurance is left.\r\n" +
                "SATA SSDs: the SMART wear attribute (for example 231, 233, 202 or 177).\r\n" +
                "Hard drives: no percentage; health comes from error counters such as reallocated and pending sectors.\r\n\r\n" +
                "Some wear is normal and nothing needs fixing until health gets low: below " + settings.HealthWarning + "% is marked 'Needs attention' and below " +
                settings.HealthCritical + "% is a 'Problem'. Health that falls much faster than the drive's writes explain is a warning sign in itself.\r\n\r\n" +
                "Life expectancy is how long the drive should last before it wears out, based on the pace its health is actually falling or the rate this PC writes to it, both measured from the monitor's history. Until there is enough history it uses the drive's average pace so far, assuming the PC runs 24/7.\r\n\r\n" +
                "Data-loss risk (Low, Slight, Moderate, High) weighs the signs that data may be lost: failure predictions, unreadable or failed sectors, media errors, read-only mode, errors in the event log, file system damage, fast-falling health and overheating.\r\n\r\n" +
                "Health data can't predict every failure: drives can also fail suddenly (for example, when the controller fails). Keep a backup of anything important on another device or in the cloud.",
                "How health, life expectancy and risk are worked out", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
