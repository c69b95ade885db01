/*
 * Shows the computer's current license state and lets the person activate online with a key,
 * import a license file, or remove the license. The constructor builds a fixed footer and a body
 * panel, and Fill rebuilds the body from Licensing whenever the state may have changed: after
 * construction, after activation and import, and after removal. Fill picks one of three layouts
 * (trial, licensed, not licensed). ActivateKey and Remove run the licensing call through Task.Run
 * and check IsDisposed before touching controls again. A successful activation or import sets
 * DialogResult to OK, which closes the form when it was opened with ShowDialog.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace StorageHealthMonitor
{
    /// <summary>
    /// The license screen: shows what the computer is entitled to, lets the person enter a key, or
    /// imports a license file for machines that never reach a network.
    /// </summary>
    public class ActivationForm : Form
    {
        /// <summary>
        /// atStartup decides whether the form appears in the taskbar and whether the close button
        /// first reads Quit; Fill relabels it Close once a license is in force.
        /// </summary>
        public ActivationForm(bool atStartup)
        {
            Text = "License - Quarotix";
            Icon = AppIcons.App;
            Font = Ui.Body;
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = atStartup;
            BackColor = Color.White;
            ClientSize = new Size(Ui.S(680), Ui.S(720));

            body = new StackPanel { Dock = DockStyle.Fill, BackColor = Color.White,
                                    Padding = new Padding(Ui.S(36), Ui.S(28), Ui.S(36), Ui.S(12)) };

            var footer = new Panel { Dock = DockStyle.Bottom, Height = Ui.S(72), BackColor = Ui.Canvas };
            // Draws a one-pixel line along the top edge of the footer to separate it from the
            // white body.
            footer.Paint += (s, e) => { using (var pen = new Pen(Ui.CardBorder)) e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0); };

            btnRemove = new FluentButton("Remove the license from this computer", ButtonKind.Subtle, "\uE8BB");
            btnRemove.Click += (s, e) => Remove();
            // Clicking this button returns Cancel to a modal caller, and CancelButton below makes
            // Escape do the same.
            btnClose = new FluentButton(atStartup ? "Quit" : "Close", ButtonKind.Secondary)
                       { DialogResult = DialogResult.Cancel, MinimumSize = new Size(Ui.S(100), Ui.S(34)) };
            // The status label gets no position here; Status sizes it each time a message is
            // shown. UseMnemonic is off so an ampersand in a message shows as typed.
            lblStatus = new Label { AutoSize = false, BackColor = Ui.Canvas, Font = Ui.Body, UseMnemonic = false, TextAlign = ContentAlignment.MiddleLeft };
            footer.Controls.AddRange(new Control[] { btnRemove, btnClose, lblStatus });
            // Keeps Close against the right edge and Remove at the left, each centred vertically:
            // a 34-high button in a 72-high footer gets top (72 - 34) / 2 = 19.
            footer.Resize += (s, e) =>
            {
                var cs = btnClose.PreferredSize;
                btnClose.SetBounds(footer.Width - Ui.S(28) - cs.Width, (footer.Height - cs.Height) / 2, cs.Width, cs.Height);
                var rs = btnRemove.PreferredSize;
                btnRemove.SetBounds(Ui.S(20), (footer.Height - rs.Height) / 2, rs.Width, rs.Height);
            };

            // The fill-docked body goes in before the bottom-docked footer because WinForms docks
            // from the back of the z-order forward, so the footer takes its strip first and the
            // body fills the rest.
            Controls.Add(body);
            Controls.Add(footer);
            CancelButton = btnClose;
            // Fill must come after the footer buttons exist, since it sets btnRemove.Visible and
            // btnClose.Text.
            Fill();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Runs after base.OnHandleCreated so the window handle exists when the title bar is
            // styled.
            Ui.StyleTitleBar(this, null);
        }

        protected override void OnLoad(EventArgs e)
        {
            Ui.FitToScreen(this);
            base.OnLoad(e);
        }

        // --- construction ---

        readonly StackPanel body;
        readonly FluentButton btnRemove, btnClose;
        /// <summary>
        /// tbKey and btnActivate are replaced on every Fill, so they cannot be readonly; lblStatus
        /// is created once and stays in the footer.
        /// </summary>
        FluentTextBox tbKey;
        FluentButton btnActivate;
        Label lblStatus;

        void Fill()
        {
            body.SuspendLayout();
            // Disposing a child also removes it from body.Controls, so the list is copied first to
            // avoid changing the collection while it is being enumerated.
            foreach (Control c in body.Controls.Cast<Control>().ToList()) c.Dispose();

            var lic = Licensing.Current;
            // licensed needs both the flag and a non-null Current, so every use of lic below sits
            // under licensed or trial.
            bool licensed = Licensing.Licensed && lic != null;
            Add(new Label { Text = "License", Font = Ui.Title, ForeColor = Ui.Text, BackColor = Color.White,
                            Margin = new Padding(0, 0, 0, Ui.S(12)) });

            // What the computer is entitled to right now. Four states, which differ in how the
            // person gets past this screen, and whether there is something to remove.
            bool trial = licensed && lic.Trial;
            // Edition notes collect here and are added after the key-entry section, so they appear
            // below it rather than at this point.
            var extra = new List<Control>();
            // Level: a trial with DaysLeft 3 warns while one with 4 is Info, a paid license is
            // Good, and no license warns. The hint to enter a key is appended only for the Missing
            // and Invalid statuses.
            Add(new NoteBox
            {
                Level = trial ? (lic.DaysLeft <= 3 ? Level.Warning : Level.Info) : licensed ? Level.Good : Level.Warning,
                Title = trial ? "Free trial" : licensed ? "Activated" : Licensing.TrialEnded ? "Free trial ended" : "Not activated",
                Text = (licensed ? Licensing.StatusText
                                 : Licensing.StatusText + ((Licensing.Status == LicenseStatus.Missing || Licensing.Status == LicenseStatus.Invalid) ? " Enter your license key to start." : "")),
                Margin = new Padding(0, 0, 0, Ui.S(16))
            });

            if (trial)
            {
                Fact("Edition", "Home, free trial");
                Fact("Trial ends", lic.Expires.Value.ToLocalTime().ToString("d MMMM yyyy", System.Globalization.CultureInfo.CurrentCulture));
                // An empty Account string is replaced by a pointer to where an account can be
                // created.
                Fact("Account", lic.Account.Length > 0 ? lic.Account : "none: create one in Account and alerts");
                Fact("Email alerts", lic.EmailAlerts ? "sent to " + lic.AlertTo : "off");
                Fact("Computer ID", Licensing.MachineId());
                Add(new Panel { Height = Ui.S(14), BackColor = Color.White, Margin = new Padding(0) });
                BuyButtons();
                extra.Add(new NoteBox
                {
                    Level = Level.Info, Title = "Home edition",
                    Text = Editions.HomeSummary, Margin = new Padding(0, 0, 0, Ui.S(8))
                });
                extra.Add(new NoteBox
                {
                    Level = Level.Info, Title = "Business edition, for offices and IT",
                    Text = Editions.BusinessSummary, Margin = new Padding(0, 0, 0, Ui.S(18))
                });
            }
            else if (licensed)
            {
                Fact("Edition", lic.Edition + " edition");
                Fact("Licensed to", lic.Customer);
                // Seats picks the plural, so 1 gives "(1 computer)" and 5 gives "(5 computers)".
                Fact("Key", lic.MaskedKey + "  (" + lic.Seats + " computer" + (lic.Seats == 1 ? "" : "s") + ")");
                Fact("Account", lic.Account.Length > 0 ? lic.Account : "none: create one in Account and alerts");
                Fact("Email alerts", lic.EmailAlerts ? "sent to " + lic.AlertTo : "off");
                Fact("Subscription", lic.Expires.HasValue
                    ? "ends " + lic.Expires.Value.ToLocalTime().ToString("d MMMM yyyy", System.Globalization.CultureInfo.CurrentCulture)
                    : "no end date");
                // An offline license shows the date it stays valid until; an online one shows when
                // it was issued, with the time of day.
                Fact(lic.Offline ? "Offline license" : "Last confirmed",
                     lic.Offline ? "valid until " + lic.ValidUntil.ToLocalTime().ToString("d MMMM yyyy", System.Globalization.CultureInfo.CurrentCulture)
                                 : lic.Issued.ToLocalTime().ToString("d MMMM yyyy, t", System.Globalization.CultureInfo.CurrentCulture));
                Fact("Computer ID", Licensing.MachineId());
                Add(new Panel { Height = Ui.S(14), BackColor = Color.White, Margin = new Padding(0) });
                // The Business note, with its switch-over hint, is offered only when the current
                // edition is not Business.
                if (!Licensing.IsBusiness)
                    extra.Add(new NoteBox
                    {
                        Level = Level.Info, Title = "Business edition, for offices and IT",
                        Text = Editions.BusinessSummary + "\r\nWith a Business key, enter it above: this computer switches at once.",
                        Margin = new Padding(0, 0, 0, Ui.S(18))
                    });
            }
            else
            {
                BuyButtons();
                // Without a key on the machine, show what each edition covers before asking for one.
                extra.Add(new NoteBox
                {
                    Level = Level.Info, Title = "Home edition",
                    Text = Editions.HomeSummary, Margin = new Padding(0, 0, 0, Ui.S(8))
                });
                extra.Add(new NoteBox
                {
                    Level = Level.Info, Title = "Business edition, for offices and IT",
                    Text = Editions.BusinessSummary, Margin = new Padding(0, 0, 0, Ui.S(18))
                });
            }

            // "Different key" wording is used only for a paid license; trial and unlicensed states
            // get the plain heading.
            Add(new Label { Text = licensed && !trial ? "Activate with a different key" : "Activate with a license key",
                            Font = Ui.BodyStrong, ForeColor = Ui.Text, BackColor = Color.White, Margin = new Padding(0, 0, 0, Ui.S(8)) });

            // Key box and button are placed by absolute bounds inside this row: the button starts
            // 12 units past the 420-wide box.
            var row = Add(new Panel { BackColor = Color.White, Width = Ui.S(588), Height = Ui.S(36), Margin = new Padding(0, 0, 0, Ui.S(6)) });
            tbKey = new FluentTextBox { CharacterCasing = CharacterCasing.Upper,
                                        Bounds = new Rectangle(0, 0, Ui.S(420), Ui.S(36)) };
            tbKey.BoxFont = new Font("Consolas", 11f);
            btnActivate = new FluentButton("Activate", ButtonKind.Primary) { Enabled = false,
                                                                              MinimumSize = new Size(Ui.S(110), Ui.S(34)) };
            // Button width is its minimum or its preferred width, whichever is larger, so a longer
            // caption still fits.
            btnActivate.SetBounds(Ui.S(432), 1, Math.Max(Ui.S(110), btnActivate.PreferredSize.Width), Ui.S(34));
            btnActivate.Click += (s, e) => ActivateKey();
            // Activate is enabled only while NormalizeKey returns non-null for the current text,
            // so an empty box leaves it disabled only if NormalizeKey rejects empty text.
            tbKey.TextChanged += (s, e) => btnActivate.Enabled = Licensing.NormalizeKey(tbKey.Text) != null;
            row.Controls.AddRange(new Control[] { tbKey, btnActivate });
            // AcceptButton is pointed at the newly built button on each Fill, so Enter activates.
            AcceptButton = btnActivate;

            Add(new Label { Text = "The key is checked with our license server over an encrypted connection. "
                                 + "Only the key, a fingerprint of this computer and the computer's name are sent.",
                            Font = Ui.Caption, ForeColor = Ui.Secondary, BackColor = Color.White,
                            Margin = new Padding(0, 0, 0, Ui.S(18)) });

            // Edition summaries, where there are any.
            foreach (var n in extra) Add(n);

            // The same ceremony with no network: tell us the computer ID, send back a file.
            Add(new Label { Text = "No internet on this computer?", Font = Ui.BodyStrong, ForeColor = Ui.Text,
                            BackColor = Color.White, Margin = new Padding(0, 0, 0, Ui.S(6)) });
            Add(new Label { Text = "Send us your license key and this computer's ID, " + Licensing.MachineId()
                                   + ". You'll get a license file to import here.",
                            Font = Ui.Body, ForeColor = Ui.Text, BackColor = Color.White,
                            Margin = new Padding(0, 0, 0, Ui.S(10)) });
            var offlineRow = Add(new FlowLayoutPanel { BackColor = Color.White, Width = Ui.S(588), Height = Ui.S(40),
                                                  WrapContents = false, Margin = new Padding(0) });
            var copyId = new FluentButton("Copy computer ID", ButtonKind.Secondary, "\uE8C8");
            copyId.Click += (s, e) =>
            {
                // Clipboard.SetText throws ExternalException when another program holds the
                // clipboard; that case becomes a status message instead of an unhandled exception.
                try { Clipboard.SetText(Licensing.MachineId()); Status("Computer ID copied.", Level.Good); }
                catch (System.Runtime.InteropServices.ExternalException) { Status("The clipboard is busy: try again.", Level.Warning); }
            };
            var import = new FluentButton("Import license file", ButtonKind.Secondary, "\uE896");
            import.Click += (s, e) => ImportFile();
            offlineRow.Controls.AddRange(new Control[] { copyId, import });

            body.ResumeLayout(true);
            // Remove shows only when a license is stored and Policy.Applies is false.
            btnRemove.Visible = Licensing.Current != null && !Policy.Applies;
            // The label only ever changes from Quit to Close, never back.
            if (Licensing.Licensed) btnClose.Text = "Close";
            // Once the form is showing, focus is deferred with BeginInvoke until the current event
            // finishes, and the IsDisposed check covers a later Fill having replaced the box.
            // Before the handle exists, ActiveControl makes the inner box take focus when the form
            // appears.
            if (IsHandleCreated) BeginInvoke(new Action(() => { if (!tbKey.IsDisposed) tbKey.Focus(); }));
            else ActiveControl = tbKey.Box;
        }

        /// <summary>
        /// Returns its argument with its own type so callers can keep configuring the control they
        /// added.
        /// </summary>
        T Add<T>(T c) where T : Control { body.Controls.Add(c); return c; }

        /// <summary>Where to buy: the two editions without leaving the app.</summary>
        void BuyButtons()
        {
            var row = Add(new FlowLayoutPanel { BackColor = Color.White, Width = Ui.S(588), Height = Ui.S(40),
                                                WrapContents = false, Margin = new Padding(0, 0, 0, Ui.S(4)) });
            var buyHome = new FluentButton("Buy Home", ButtonKind.Primary) { MinimumSize = new Size(Ui.S(110), Ui.S(34)) };
            // The second argument picks the edition: false for Home, true for Business.
            buyHome.Click += (s, e) => Editions.OpenBuy(this, false);
            var buyBiz = new FluentButton("Buy Business", ButtonKind.Secondary) { MinimumSize = new Size(Ui.S(110), Ui.S(34)) };
            buyBiz.Click += (s, e) => Editions.OpenBuy(this, true);
            row.Controls.AddRange(new Control[] { buyHome, buyBiz });
            Add(new Label { Text = "After buying, enter the license key from your purchase email just below. "
                                   + "Your settings and history stay as they are.",
                            Font = Ui.Caption, ForeColor = Ui.Secondary, BackColor = Color.White,
                            Margin = new Padding(0, 0, 0, Ui.S(16)) });
        }

        /// <summary>
        /// One name/value line: a 140-wide grey name label, then the value from 148 across, with an
        /// ellipsis when the value overflows 440.
        /// </summary>
        void Fact(string name, string value)
        {
            var row = Add(new Panel { BackColor = Color.White, Height = Ui.S(28), Width = Ui.S(588), Margin = new Padding(0) });
            row.Controls.Add(new Label { Text = name, Font = Ui.Body, ForeColor = Ui.Secondary,
                                         AutoSize = false, Bounds = new Rectangle(0, 0, Ui.S(140), Ui.S(26)),
                                         TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false });
            row.Controls.Add(new Label { Text = value, Font = Ui.BodyStrong, ForeColor = Ui.Text,
                                         AutoSize = false, Bounds = new Rectangle(Ui.S(148), 0, Ui.S(440), Ui.S(26)),
                                         TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, UseMnemonic = false });
        }

        // --- actions ---

        void Status(string text, Level level)
        {
            lblStatus.Text = text;
            // Info messages use the secondary text colour; every other level takes its colour from
            // Theme.Fg.
            lblStatus.ForeColor = level == Level.Info ? Ui.Secondary : Theme.Fg(level);
            // The label starts 16 past a visible Remove button, or 28 from the edge, and stretches
            // to 12 short of Close, never narrower than 80. With left 28 and Close at 560 the
            // width is 560 - 28 - 12 = 520.
            int left = btnRemove.Visible ? btnRemove.Right + Ui.S(16) : Ui.S(28);
            lblStatus.SetBounds(left, 0, Math.Max(Ui.S(80), btnClose.Left - left - Ui.S(12)), lblStatus.Parent.Height);
        }

        async void ActivateKey()
        {
            UseWaitCursor = true;
            btnActivate.Enabled = false;
            // The key text is read on the UI thread before the work moves to a worker thread,
            // which must not touch controls.
            string key = tbKey.Text;
            string error = null;
            // A null result means success; a thrown exception is turned into its message and
            // handled like a returned error.
            try { error = await Task.Run(() => Licensing.Activate(key)); }
            catch (Exception ex) { error = ex.Message; }
            // The form can be closed while the call runs, so nothing after the await touches a
            // disposed form.
            if (IsDisposed) return;
            UseWaitCursor = false;
            btnActivate.Enabled = true;
            if (error != null)
            {
                // The "DENIED:" marker text is removed from the message before it is shown.
                MessageBox.Show(this, error.Replace("DENIED:", ""), "Activation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Fill runs before the confirmation box, so the dialog behind it already shows the new
            // state.
            Fill();
            MessageBox.Show(this, "Activated. " + Licensing.StatusText, "Activation", MessageBoxButtons.OK, MessageBoxIcon.Information);
            DialogResult = DialogResult.OK;
        }

        void ImportFile()
        {
            using (var dlg = new OpenFileDialog { Filter = "License file (*.lic)|*.lic|All files (*.*)|*.*", Title = "Import license file" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // Import runs on the UI thread; a null result means the file was accepted.
                string error = Licensing.ImportFile(dlg.FileName);
                if (error != null) { MessageBox.Show(this, error, "Activation", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                Fill();
                DialogResult = DialogResult.OK;
            }
        }

        async void Remove()
        {
            if (MessageBox.Show(this, "Remove the license from this computer? Monitoring stops, and the computer's "
                               + "place on the license is freed for another computer.",
                    "License", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            UseWaitCursor = true;
            btnRemove.Enabled = false;
            string error = null;
            // Deactivate also runs off the UI thread, with the same error convention as
            // activation.
            try { error = await Task.Run(() => Licensing.Deactivate()); }
            catch (Exception ex) { error = ex.Message; }
            if (IsDisposed) return;
            UseWaitCursor = false;
            btnRemove.Enabled = true;
            // Errors are shown but not treated as final: Fill still runs so the screen matches
            // whatever state resulted, and the form stays open.
            if (error != null) MessageBox.Show(this, error, "License", MessageBoxButtons.OK, MessageBoxIcon.Information);
            Fill();
        }
    }
}
