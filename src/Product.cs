/*
 * Provides the text and actions for choosing an edition. Editions holds fixed strings (tagline,
 * prices, feature lists) and builds bulleted summaries from them; it opens the store page and
 * shows the upgrade offer. UpgradeForm is the modal dialog behind OfferUpgrade: it lists the
 * Business extras and price, and its key button opens ActivationForm. Licensing is checked only
 * after that dialog closes, so a key entered inside it shows up in OfferUpgrade's result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace StorageHealthMonitor
{
    /// <summary>Keepwell's editions: the Home edition watches and alerts to you; the Business edition is for offices and IT, adding the
    /// background agent, IT policy, deployment and technician tools. Offline; the product key says which edition this computer has.</summary>
    public static class Editions
    {
        public const string Publisher = "Northwind Software Ltd";
        public const string Tagline = "Drive health, file protection and data rescue for Windows";
        public const string HomePrice = "$39 one-time for 1 computer, or $59 for up to 3 computers, with free updates to version 1";
        public const string BusinessPrice = "$24 per computer per year, from 5 computers ($19 from 25 computers, $14 from 100)";
        /// <summary>
        /// Built again on each read; the 14 is joined into the sentence as the text "14".
        /// </summary>
        public static string TrialOffer => "Try everything in Home free for " + 14 + " days. No account or payment details needed.";

        /// <summary>The store page for an edition, where the key is bought.</summary>
        public static string BuyUrl(bool business) => Licensing.Server + (business ? "/buy/business" : "/buy/home");

        /// <summary>Opens the store page in the browser, through Explorer when this copy runs as Administrator.</summary>
        public static void OpenBuy(IWin32Window owner, bool business)
        {
            // Adds one of two path suffixes to Licensing.Server, depending on the business flag.
            string url = BuyUrl(business);
            try
            {
                // Quoting keeps the whole URL as one Explorer argument; on the other path,
                // UseShellExecute makes Windows open the URL with its default handler instead of
                // treating it as a file to run.
                if (Collector.IsElevated()) Process.Start("explorer.exe", "\"" + url + "\"");
                else Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // Any failure from either launch path ends here, and the URL is shown so it can be
                // opened by hand.
                MessageBox.Show(owner, "The web page couldn't be opened (" + ex.Message + "). Open " + url + " in your browser.",
                    "Buy a license", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Join only puts the separator between items, so the first bullet is added in front:
        /// {"a","b"} gives "•  a\r\n•  b". An empty array gives a lone "•  ".
        /// </summary>
        private static string Bullets(string[] lines) => "•  " + string.Join("\r\n•  ", lines);

        public static readonly string[] HomeFeatures =
        {
            "Drive health, data-loss risk and life expectancy, with Windows notifications",
            "File protection: a copy of your important folders on another drive, kept up to date every day and at once when a drive shows trouble",
            "Files on damaged areas found by themselves, copied to safety and moved to healthy parts of the drive",
            "Test this drive: the drive's self-test, a read test and an optional write test, with a clear answer: replace or keep",
            "Email alerts to you, with no mail server needed",
            "History, charts, the permanent log and reports",
            "Cooling and fan control",
            "Rescue: copy files off a failing drive, and find the files in its damaged areas",
            "Recover: the Recycle Bin, Previous versions, Quick scan (deleted files, RAW drives) and Deep scan (photos, documents, videos)",
        };

        /// <summary>
        /// Feature bullets, a blank line, then the price with a closing period.
        /// </summary>
        public static string HomeSummary => Bullets(HomeFeatures) + "\r\n\r\n" + HomePrice + ".";

        public static readonly string[] BusinessExtras =
        {
            "Alerts to IT through your own mail server, Teams, Slack, a webhook or the Windows event log",
            "The background agent: monitoring and alerts even when nobody is signed in, and a weekly summary",
            "IT policy (lock settings, fan control, exit and rescue), silent deployment, settings export and JSON reports",
            "Automatic drive tests on every computer, with each drive's last result in the weekly summary",
            "Files on damaged areas found by the agent on every computer, with IT told how many (never which)",
            "Technician tools: an image of a whole drive, finding lost partitions, and scanning disk images",
            "Priority support, and every update while the subscription runs",
        };

        /// <summary>
        /// Same layout as HomeSummary, with a heading line in front of the Business extras.
        /// </summary>
        public static string BusinessSummary => "Everything in Home, plus:\r\n" + Bullets(BusinessExtras) + "\r\n\r\n" + BusinessPrice + ".";

        /// <summary>Offers a Business upgrade for a feature locked on this computer. Returns true if the licence is now
        /// Business, so the caller can retry the action.</summary>
        public static bool OfferUpgrade(IWin32Window owner, string what)
        {
            // ShowDialog blocks until the form closes, and the using block then disposes it; the
            // dialog result is ignored.
            using (var form = new UpgradeForm(what)) form.ShowDialog(owner);
            // Read after the dialog, so a Business key activated from inside UpgradeForm makes
            // this true and the caller can retry.
            return Licensing.IsBusiness;
        }
    }

    /// <summary>The Business upgrade pitch, shown where a Business-only feature is switched on while this computer is on Home.</summary>
    public class UpgradeForm : Form
    {
        public UpgradeForm(string what)
        {
            Text = "Business edition - Keepwell";
            Icon = AppIcons.App;
            Font = Ui.Body;
            // Automatic scaling is off; the sizes below are scaled through Ui.S instead.
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.White;
            ClientSize = new Size(Ui.S(620), Ui.S(560));

            var panel = new StackPanel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(Ui.S(32), Ui.S(26), Ui.S(32), Ui.S(12)) };
            panel.Controls.Add(new Label { Text = what + " is part of Business", Font = Ui.Subtitle, ForeColor = Ui.Text, BackColor = Color.White,
                Margin = new Padding(0, 0, 0, Ui.S(8)) });
            // When Licensing.Edition is None, the sentence about the current edition is left out.
            panel.Controls.Add(new Label {
                Text = (Licensing.Edition == Edition.None ? "" : "This computer has the " + Licensing.EditionName + " edition. ") +
                       "Keepwell Business is for offices and IT. It has everything in Home, and adds:",
                Font = Ui.Body, ForeColor = Ui.Secondary, BackColor = Color.White, Margin = new Padding(0, 0, 0, Ui.S(12)) });
            // Builds the same bullet text as Editions.Bullets, which is private to that class.
            panel.Controls.Add(new NoteBox { Level = Level.Info, Icon = false, Text = "•  " + string.Join("\r\n•  ", Editions.BusinessExtras),
                Margin = new Padding(0, 0, 0, Ui.S(14)) });
            panel.Controls.Add(new Label { Text = "Price", Font = Ui.BodyStrong, ForeColor = Ui.Text, BackColor = Color.White, Margin = new Padding(0, 0, 0, Ui.S(4)) });
            panel.Controls.Add(new Label { Text = Editions.BusinessPrice + ".", Font = Ui.Body, ForeColor = Ui.Text, BackColor = Color.White,
                Margin = new Padding(0, 0, 0, Ui.S(14)) });
            panel.Controls.Add(new Label { Text = "Once you have a Business key, enter it in the License window: this computer switches to Business at once, and nothing needs to be reinstalled.",
                Font = Ui.Body, ForeColor = Ui.Secondary, BackColor = Color.White, Margin = new Padding(0) });

            // The Fill panel is added before this bottom-docked footer, and WinForms docks
            // controls from the end of the collection. So the footer takes its strip first and the
            // panel fills what is left.
            var footer = new Panel { Dock = DockStyle.Bottom, Height = Ui.S(72), BackColor = Ui.Canvas };
            footer.Paint += (s, e) => { using (var pen = new Pen(Ui.CardBorder)) e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0); };
            FluentButton key = new FluentButton("Enter a Business key", ButtonKind.Primary, "\uE8D7");
            // Closes this dialog only if activation actually switched the licence to Business;
            // otherwise it stays open.
            key.Click += (s, e) => { using (var form = new ActivationForm(false)) form.ShowDialog(this); if (Licensing.IsBusiness) Close(); };
            // A Cancel DialogResult closes the modal form when this button is clicked.
            var close = new FluentButton("Not now", ButtonKind.Secondary, "") { DialogResult = DialogResult.Cancel, MinimumSize = new Size(Ui.S(100), Ui.S(34)) };
            footer.Controls.AddRange(new Control[] { key, close });
            // Right-aligns both buttons and centres them vertically. Close sits S(28) from the
            // right edge and key sits S(8) to its left. Example at scale 1: a 620-wide footer and
            // a 100-wide close button put close at left 492.
            footer.Resize += (s, e) =>
            {
                var size = close.PreferredSize;
                close.SetBounds(footer.Width - Ui.S(28) - size.Width, (footer.Height - size.Height) / 2, size.Width, size.Height);
                var ks = key.PreferredSize;
                key.SetBounds(close.Left - Ui.S(8) - ks.Width, (footer.Height - ks.Height) / 2, ks.Width, ks.Height);
            };

            Controls.Add(panel);
            Controls.Add(footer);
            // Esc presses Not now and Enter presses the key button.
            CancelButton = close;
            AcceptButton = key;
        }

        /// <summary>
        /// StyleTitleBar runs only once the window handle exists, which is why it comes after
        /// base.OnHandleCreated.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); Ui.StyleTitleBar(this); }
    }
}
