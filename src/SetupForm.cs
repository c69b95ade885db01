/*
 * A guided setup dialog that moves a user through licensing pages: welcome, account creation or
 * sign-in, email code confirmation, alert address choice, and a final summary. Each page method
 * queues its controls, then calls Page, which swaps them into the body and wires the footer's Next
 * and Back buttons to that page's actions. Slow calls into Licensing go through Run, which blocks
 * input and shows either an error or the next page. The email, password, key, name and code
 * address are kept in fields, so later pages and resends can reuse them. The caller reads
 * StartWithWindows and FullAccess once the dialog has closed with OK.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace StorageHealthMonitor
{
    /// <summary>
    /// The guide. Sequence only: welcome, account, sign-in, verify. Every decision lives in Licensing.
    ///
    /// Signing in (email + password) is how a paid license is added, and how this computer is re-activated after a
    /// reinstall.
    /// </summary>
    public class SetupForm : Form
    {
        /// <summary>
        /// The effective mode; the constructor may downgrade the requested mode to FirstRun.
        /// </summary>
        SetupMode mode;
        readonly SetupHeader header;
        readonly StackPanel body;
        readonly Label lblStatus;
        readonly FluentButton btnNext;
        readonly FluentButton btnBack;
        readonly FluentButton btnCancel;
        /// <summary>
        /// Handlers for the footer's Next and Back buttons, replaced by every Page call; null hides
        /// the button.
        /// </summary>
        Action next;
        Action back;
        /// <summary>
        /// True while Run is awaiting background work; the button and link handlers ignore clicks
        /// while it is set.
        /// </summary>
        bool busy;
        /// <summary>
        /// Controls built for the page being prepared; Page moves them into the body and empties
        /// the list.
        /// </summary>
        readonly System.Collections.Generic.List<Control> pending = new System.Collections.Generic.List<Control>();

        // Collected across pages.
        string path = "", email = "", password = "", person = "", key = "", codeAddress = "";
        /// <summary>
        /// Whether the confirm-code page is confirming an alert address (true) or the account
        /// sign-up (false); ConfirmCode and Resend branch on it.
        /// </summary>
        bool codeForAlerts;
        /// <summary>
        /// These point at the text boxes on the current page; once the page is replaced, the boxes
        /// are disposed.
        /// </summary>
        FluentTextBox tbKey, tbPerson, tbEmail, tbPassword, tbPassword2, tbCode, tbOther;

        // Choices this guide is collecting, read by the caller when it closes.
        ChoiceCard rTrial, rNew, rAccount, rOther, rNone, cStartup, cFull;
        /// <summary>
        /// Set only when the final first-run page's Start button is pressed; otherwise it stays
        /// false.
        /// </summary>
        public bool StartWithWindows { get; private set; }
        public bool FullAccess { get; private set; }

        public SetupForm(SetupMode mode)
        {
            // A family member whose treatment lapsed and who never signed in has nothing left to manage.
            this.mode = (mode == SetupMode.Account && !Licensing.Licensed) ? SetupMode.FirstRun : mode;
            Text = this.mode == SetupMode.FirstRun ? "Set up Keepwell" : "Account and email alerts - Keepwell";
            Icon = AppIcons.App;
            Font = Ui.Body;
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            BackColor = Color.White;
            ClientSize = new Size(Ui.S(720), Ui.S(640));

            header = new SetupHeader { Dock = DockStyle.Top, Height = Ui.S(140) };
            body = new StackPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                Padding = new Padding(Ui.S(44), Ui.S(28), Ui.S(44), Ui.S(16))
            };

            var footer = new Panel { Dock = DockStyle.Bottom, Height = Ui.S(76), BackColor = Ui.Canvas };
            footer.Paint += (s, e) => { using (var pen = new Pen(Ui.CardBorder)) e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0); };
            lblStatus = new Label { AutoSize = false, Font = Ui.Body, BackColor = Ui.Canvas, UseMnemonic = false, TextAlign = ContentAlignment.MiddleLeft };
            btnNext = new FluentButton("Next", ButtonKind.Primary, "") { MinimumSize = new Size(Ui.S(110), Ui.S(34)) };
            // The busy check stops a second Next click from starting another request while one is
            // running; pressing Enter also reaches this handler through AcceptButton.
            btnNext.Click += (s, e) => { if (!busy && next != null) next(); };
            btnBack = new FluentButton("Back", ButtonKind.Secondary, "") { MinimumSize = new Size(Ui.S(90), Ui.S(34)) };
            btnBack.Click += (s, e) => { if (!busy && back != null) back(); };
            // Because this button has DialogResult.Cancel, pressing it or Escape closes the dialog
            // when it is shown modally.
            btnCancel = new FluentButton("Quit", ButtonKind.Subtle, "") { MinimumSize = new Size(Ui.S(80), Ui.S(34)), DialogResult = DialogResult.Cancel };
            footer.Controls.AddRange(new Control[] { lblStatus, btnNext, btnBack, btnCancel });
            footer.Resize += (s, e) => LayoutFooter(footer);
            footer.Layout += (s, e) => LayoutFooter(footer);

            Controls.Add(body);
            Controls.Add(footer);
            Controls.Add(header);
            AcceptButton = btnNext;
            CancelButton = btnCancel;
            // Clears the remembered password when the form closes, so it does not stay in the
            // field afterwards.
            FormClosed += (s, e) => password = "";

            // The first page is built while the form is still being constructed, before it has a
            // handle; Page therefore sets ActiveControl instead of queuing a focus call.
            if (this.mode == SetupMode.FirstRun) ShowWelcome();
            else ShowAccount();
        }

        /// <summary>
        /// The title bar is styled after the base call, because only then does the window handle
        /// exist.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); Ui.StyleTitleBar(this, Ui.Brand); }
        /// <summary>
        /// The form is fitted to the screen before base.OnLoad raises Load, so Load handlers
        /// already see the final size.
        /// </summary>
        protected override void OnLoad(EventArgs e) { Ui.FitToScreen(this); base.OnLoad(e); }

        /// <summary>
        /// Lays the buttons out right to left: Next, then Back, then Cancel, each at its preferred
        /// size and centred vertically. For example, in a 700-wide footer with a 110-wide Next and
        /// Ui.S values of 28 and 8, x starts at 672, Next sits at 562, and the next button ends at
        /// 554. Buttons whose Tag is "hidden" take no space.
        /// </summary>
        void LayoutFooter(Panel footer)
        {
            int x = footer.Width - Ui.S(28);
            foreach (var b in new[] { btnNext, btnBack, btnCancel })
            {
                if (Equals(b.Tag, "hidden")) { b.Visible = false; continue; }
                b.Visible = true;
                var p = b.PreferredSize;
                x -= p.Width;
                b.SetBounds(x, (footer.Height - p.Height) / 2, p.Width, p.Height);
                x -= Ui.S(8);
            }
            // The status label fills what remains to the left of the leftmost button, less a
            // 40-unit gap, and is never narrower than 100 units.
            lblStatus.SetBounds(Ui.S(28), Ui.S(8), Math.Max(Ui.S(100), x - Ui.S(40)), footer.Height - Ui.S(16));
        }

        // --- page plumbing ------------------------------------------------------------------------

        void Page(string title, string subtitle, int step, int steps, string nextText, Action onNext, Action onBack)
        {
            // The header properties are set first and then invalidated, so the title and step
            // counter repaint together.
            header.Title = title;
            header.Subtitle = subtitle;
            header.Step = step;
            header.Steps = steps;
            header.Invalidate();

            body.SuspendLayout();
            // The old page's controls are disposed, not only removed. Any field still pointing at
            // one of them, such as a text box from the previous page, now refers to a disposed
            // control.
            foreach (Control c in body.Controls.Cast<Control>().ToList()) c.Dispose();
            // Every page method must queue its controls before calling Page; controls added to
            // pending after this line wait for the next page.
            body.Controls.AddRange(pending.ToArray());
            pending.Clear();
            body.AutoScrollPosition = new Point(0, 0);
            body.ResumeLayout(true);

            next = onNext;
            back = onBack;
            btnNext.Text = nextText;
            btnNext.Shield = false;
            // The "hidden" tag is what LayoutFooter reads to leave a button out; PerformLayout
            // below raises the footer's Layout event to apply it.
            btnNext.Tag = (onNext == null ? "hidden" : null);
            btnBack.Tag = (onBack == null ? "hidden" : null);
            // A licensed computer sees "Close", because quitting no longer leaves it unset.
            btnCancel.Text = Licensing.Licensed ? "Close" : (mode == SetupMode.FirstRun ? "Quit" : "Cancel");
            btnCancel.Tag = null;
            btnNext.Parent.PerformLayout();
            // The status is cleared on every page change, so any message meant for the new page
            // must be set after Page returns, as ResetPassword does.
            Status("", Level.Info);

            // Focus goes to the first empty editable text box, else the first editable one, else
            // the Next button.
            var focus = body.Controls.OfType<FluentTextBox>().FirstOrDefault(t => !t.ReadOnly && t.Text.Length == 0)
                ?? body.Controls.OfType<FluentTextBox>().FirstOrDefault(t => !t.ReadOnly);
            Control toFocus = (focus == null ? (Control)btnNext : focus.Box);
            // Once the form has a handle, focus is queued with BeginInvoke so it runs after the
            // new page is laid out; the check skips controls that were disposed or hidden in the
            // meantime.
            if (IsHandleCreated) BeginInvoke(new Action(() => { if (!toFocus.IsDisposed && toFocus.Visible) toFocus.Focus(); }));
            else ActiveControl = toFocus;
        }

        // Controls are built off-screen and only parented when the page is put on screen, so every control takes
        // its colour explicitly.
        T Add<T>(T c) where T : Control { pending.Add(c); return c; }

        Label Para(string text)
        {
            return Add(new Label
            {
                Text = text, Font = Ui.Body, ForeColor = Ui.Text, BackColor = Color.White, UseMnemonic = false,
                Margin = new Padding(0, 0, 0, Ui.S(14))
            });
        }

        Label Note(string text, Level level = Level.Info)
        {
            return Add(new Label
            {
                Text = text, Font = Ui.Caption, ForeColor = level == Level.Info ? Ui.Secondary : Theme.Fg(level),
                BackColor = Color.White, UseMnemonic = false, Margin = new Padding(0, Ui.S(6), 0, Ui.S(6))
            });
        }

        FluentTextBox Field(string label, string value, bool secret)
        {
            Add(new Label
            {
                Text = label, Font = Ui.Body, ForeColor = Ui.Text, BackColor = Color.White,
                UseMnemonic = false, Margin = new Padding(0, 0, 0, Ui.S(6))
            });
            // UseSystemPasswordChar masks the text when secret is true; the label above it is
            // queued first, so it appears above the box.
            return Add(new FluentTextBox { Text = value, UseSystemPasswordChar = secret, MaxWidth = Ui.S(440), Margin = new Padding(0, 0, 0, Ui.S(14)) });
        }

        FluentTextBox KeyField(string label, string value)
        {
            var t = Field(label, value, false);
            // Upper casing converts typed letters as they are entered, so a key typed in lower
            // case reaches Licensing.NormalizeKey in upper case.
            t.CharacterCasing = CharacterCasing.Upper;
            t.BoxFont = new Font("Consolas", 11F);
            return t;
        }

        FluentTextBox CodeField()
        {
            var t = Field("Code", "", false);
            t.BoxFont = new Font("Consolas", 17F);
            t.MaxWidth = Ui.S(180);
            // Seven characters leaves room for one separator between digits, such as 123-456;
            // ConfirmCode counts only the digits.
            t.MaxLength = 7;
            return t;
        }

        void ShowPasswordBox(params FluentTextBox[] boxes)
        {
            CheckBox show = Add(new CheckBox
            {
                Text = "Show password", Font = Ui.Body, AutoSize = true, BackColor = Color.White,
                Margin = new Padding(0, 0, 0, Ui.S(10)), Height = Ui.S(24)
            });
            // A single checkbox unmasks all the given boxes together, so both password boxes on a
            // page show or hide at once.
            show.CheckedChanged += (s, e) => { foreach (var b in boxes) b.UseSystemPasswordChar = !show.Checked; };
        }

        ChoiceCard Choice(string text, string detail, bool isChecked, bool checkBox = false)
        {
            return Add(new ChoiceCard
            {
                Text = text, Description = detail, CheckBox = checkBox, Checked = isChecked,
                Margin = new Padding(0, 0, 0, Ui.S(10))
            });
        }

        FluentButton Link(string text, Action click)
        {
            var b = Add(new FluentButton(text, ButtonKind.Link, "") { Margin = new Padding(0, Ui.S(2), 0, Ui.S(10)) });
            // Links follow the same busy rule as the footer buttons.
            b.Click += (s, e) => { if (!busy) click(); };
            return b;
        }

        // A name/value row for the account pages. A Panel with its own background, for the same reason as above.
        void Fact(string name, string value)
        {
            // Fixed pixel widths: the name column is 140 wide and the value starts at 148; long
            // values end in an ellipsis.
            var row = Add(new Panel { BackColor = Color.White, Height = Ui.S(30), Width = Ui.S(632), Margin = new Padding(0, 0, 0, Ui.S(2)) });
            row.Controls.Add(new Label
            {
                Text = name, Font = Ui.Body, ForeColor = Ui.Secondary, AutoSize = false,
                Bounds = new Rectangle(0, 0, Ui.S(140), Ui.S(28)), TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false
            });
            row.Controls.Add(new Label
            {
                Text = value, Font = Ui.BodyStrong, ForeColor = Ui.Text, AutoSize = false,
                Bounds = new Rectangle(Ui.S(148), 0, Ui.S(480), Ui.S(28)), TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true, UseMnemonic = false
            });
        }

        void Status(string text, Level level) { lblStatus.Text = text; lblStatus.ForeColor = level == Level.Info ? Ui.Secondary : Theme.Fg(level); }

        /// <summary>
        /// A null focus box is allowed; only the warning is shown. CreateAccount relies on this
        /// when no key box exists.
        /// </summary>
        void Fail(string text, FluentTextBox focus) { Status(text, Level.Warning); if (focus != null) { focus.Focus(); focus.SelectAll(); } }

        // Runs slow work off the form thread, disabling everything so it cannot be answered twice.
        async void Run(string working, Func<string> work, Action success)
        {
            // A second call while one is running is dropped, not queued.
            if (busy) return;
            busy = true;
            // The box that had focus is remembered so it can get focus back if the work fails.
            FluentTextBox focus = body.Controls.OfType<FluentTextBox>().FirstOrDefault(t => t.IsFocused);
            body.Enabled = btnNext.Enabled = btnBack.Enabled = false;
            UseWaitCursor = true;
            Status(working, Level.Info);
            string err;
            // The work returns null on success or a message to show; an exception is shown by its
            // message instead, so the page stays open either way.
            try { err = await Task.Run(work); }
            catch (Exception ex) { err = ex.Message; }
            // If the form closed while the work was running, nothing is touched on the disposed
            // controls.
            if (IsDisposed) return;
            busy = false;
            body.Enabled = btnNext.Enabled = btnBack.Enabled = true;
            UseWaitCursor = false;
            // The work may have just licensed this computer, so the Cancel text is refreshed here
            // the same way Page sets it.
            btnCancel.Text = Licensing.Licensed ? "Close" : btnCancel.Text;
            if (err != null)
            {
                Status(err, Level.Warning);
                var f = focus ?? body.Controls.OfType<FluentTextBox>().FirstOrDefault(t => !t.ReadOnly);
                if (f != null) { f.Focus(); f.SelectAll(); }
                return;
            }
            Status("", Level.Info);
            // success usually builds the next page, and that Page call clears the status again.
            success();
        }

        // --- pages --------------------------------------------------------------------------------

        int Steps { get { return path == "signin" ? 4 : (path == "key" || path == "trial") ? 2 : 5; } }

        /// <summary>
        /// Also the Back target of the sign-in page and the first-run create page. It resets path
        /// so Steps falls back to its default count.
        /// </summary>
        void ShowWelcome()
        {
            path = "";
            bool ended = Licensing.TrialEnded;
            // An ended trial gets a titled warning. Any other state that is neither missing nor
            // licensed gets the status text alone.
            if (ended) Add(new NoteBox
            {
                Level = Level.Warning, Title = "Your free trial has ended",
                Text = Licensing.StatusText + " Your settings, drive history and file copies are all kept.",
                Margin = new Padding(0, 0, 0, Ui.S(16))
            });
            else if (Licensing.Status != LicenseStatus.Missing && !Licensing.Licensed)
                Add(new NoteBox { Level = Level.Warning, Text = Licensing.StatusText, Margin = new Padding(0, 0, 0, Ui.S(16)) });

            Para("Keepwell watches the health of every drive in this computer, keeps a copy of your important files, and warns you, by notification and by email, before you lose data. Let's set it up.");
            // A lapsed trial pre-selects the purchase paths.
            rTrial = ended ? null : Choice("Try it free for " + 14 + " days", "Everything in the Home edition. No account or payment details needed, and you can buy a license at any time.", true);
            rNew = Choice("I bought a license", "Create your account with the license key from your purchase email.", ended);
            // The third choice is not kept; Next falls through to the sign-in page whenever
            // neither of the first two is checked.
            Choice("I already have an account", "Sign in to use your license on this computer: a new computer, or this one after reinstalling Windows.", false);
            Link("Buy a license", () => Editions.OpenBuy(this, false)).Margin = new Padding(0, Ui.S(10), 0, 0);
            Link("Activate with a license key only, or import a license file (for IT staff, or computers without internet)", KeyOnly).Margin = new Padding(0, Ui.S(2), 0, 0);

            // The welcome page is step 1 of 5 and has no Back button.
            Page("Welcome", ended ? "Buy a license to keep your drives watched." : "Set up this computer. It takes about a minute.", 1, 5, "Next",
                () => { if (rTrial != null && rTrial.Checked) StartTrial(); else if (rNew.Checked) ShowCreate(); else ShowSignIn(); }, null);
        }

        // No account and no card: the computer just starts the full Home edition for the trial period.
        void StartTrial()
        {
            path = "trial";
            // Both trial and key-only activation set a path that makes Steps 2, so the done page
            // shows step 2 of 2.
            Run("Starting your free trial...", Licensing.StartTrial, ShowDone);
        }

        // Key-only activation path, for computers that will never have an account.
        void KeyOnly()
        {
            // Activation runs in its own modal dialog. If the computer is still not licensed
            // afterwards, the welcome page stays as it was.
            using (var f = new ActivationForm(false)) f.ShowDialog(this);
            if (!Licensing.Licensed) return;
            path = "key";
            email = Licensing.Current.Account;
            ShowDone();
        }

        void ShowCreate()
        {
            path = "new";
            LicenseInfo cur = Licensing.Current;
            // In account mode with a license in place, the key cannot be changed. A trial has no
            // key box at all, and its key is taken from the current license.
            bool lockedHere = mode == SetupMode.Account && cur != null && Licensing.Licensed;
            // The trial has no license key to type. This page exists to tie it to an account.
            if (lockedHere && cur.Trial) { tbKey = null; key = cur.Key; }
            else { tbKey = KeyField("License key (from your purchase email)", lockedHere ? cur.Key : key); tbKey.ReadOnly = lockedHere; }
            tbPerson = Field("Your name, or your company's name", person, false);
            tbEmail = Field("Email address", email, false);
            tbPassword = Field("Choose a password", password, true);
            tbPassword2 = Field("Type the password again", password, true);
            ShowPasswordBox(tbPassword, tbPassword2);
            Note("At least 10 characters, without your email address in it. The password only travels over an encrypted connection, and our server keeps only a scrambled (hashed) form of it, so nobody can read it, not even us. We'll email you a code to confirm the address.");

            // In first-run mode this is step 2 of 5; account mode passes step 0. Back returns to
            // whichever page opened it.
            Page("Create your account", tbKey == null ? "With an account, alert emails can reach you, and buying later takes one step."
                 : "Your email and password prove the license is yours.", mode == SetupMode.FirstRun ? 2 : 0, 5, "Create account",
                 CreateAccount, mode == SetupMode.FirstRun ? (Action)ShowWelcome : ShowAccount);
        }

        void CreateAccount()
        {
            string k = tbKey != null ? tbKey.Text : key;
            string n = tbPerson.Text.Trim(), e = tbEmail.Text.Trim(), p = tbPassword.Text;
            // Checks run in page order: key, name, email, password length, then the match, and
            // each failure focuses the box at fault.
            if (Licensing.NormalizeKey(k) == null) { Fail("That doesn't look like a license key. A license key looks like SHMH-XXXXX-XXXXX-XXXXX-XXXXX.", tbKey); return; }
            if (n.Length == 0) { Fail("Enter your name, or your company's name.", tbPerson); return; }
            if (!Licensing.ValidEmail(e)) { Fail("Enter a valid email address.", tbEmail); return; }
            if (p.Length < 10) { Fail("Use a password of at least 10 characters.", tbPassword); return; }
            if (p != tbPassword2.Text) { Fail("The two passwords don't match.", tbPassword2); return; }
            // The values are kept so the confirm page's resend can repeat the same request, and so
            // the alert page knows the account email.
            key = k; person = n; email = e; password = p;
            Run("Creating your account...", () => Licensing.CreateAccount(k, e, p, n), () => ShowCode(false, e));
        }

        void ShowCode(bool forAlerts, string address)
        {
            codeForAlerts = forAlerts;
            codeAddress = address;
            Para("We sent a 6-digit code to " + address + ". Enter it below. It's valid for 15 minutes.");
            tbCode = CodeField();
            Note("Can't find it? Look in the spam or junk folder. It comes from Keepwell.");
            Link("Send a new code", Resend);

            // The sign-up code page is step 3 of 5. The alert-address code page takes the step
            // before the last, for example 4 of 5 on the "new" path or 3 of 4 after sign-in.
            int s = mode == SetupMode.Account ? 0 : (forAlerts ? Steps - 1 : 3);
            Page("Check your email", forAlerts ? "Confirm that alerts may be sent to " + address + "." : "Confirm your email address to finish creating your account.",
                 s, Steps, "Confirm", ConfirmCode, forAlerts ? (Action)ShowAlerts : ShowCreate);
        }

        void ConfirmCode()
        {
            string code = tbCode.Text.Trim();
            // Only digits are counted, so a code typed with a separator passes; the trimmed text
            // is passed on as typed.
            if (code.Count(char.IsDigit) != 6) { Fail("Enter the 6-digit code from the email.", tbCode); return; }
            // An alert-address code needs the password and finishes the guide; a sign-up code
            // needs only the email and goes on to the alert choice.
            if (codeForAlerts)
                Run("Confirming...", () => Licensing.ConfirmAlertEmail(email, password, code), ShowDone);
            else
                Run("Confirming...", () => Licensing.ConfirmAccount(email, code), ShowAlerts);
        }

        // Re-sends whichever code the guide is waiting for, so one button serves both the sign-up and the add-an-
        // alert-email versions of the confirm page.
        void Resend()
        {
            // The address is copied now, so the success message names the address this code was
            // sent to.
            string address = codeAddress;
            Func<string> work = codeForAlerts
                ? (Func<string>)(() => { bool _; return Licensing.SetAlertEmail(email, password, address, out _); })
                : () => Licensing.CreateAccount(key, email, password, person);
            Run("Sending a new code...", work, () => Status("A new code is on its way to " + address + ".", Level.Good));
        }

        void ShowSignIn()
        {
            path = "signin";
            tbEmail = Field("Email address", email, false);
            tbPassword = Field("Password", password, true);
            ShowPasswordBox(tbPassword);
            // The email is read when the link is clicked, so the reset code goes to whatever is
            // typed at that moment.
            Link("Forgot your password?", () => Forgot(tbEmail.Text.Trim(), tbEmail));
            // Users in a trial or an ended trial are prompted for the key they bought; everyone
            // else sees the key as optional.
            tbKey = KeyField(Licensing.TrialEnded || Licensing.IsTrial
                ? "The license key from your purchase, if you haven't added it to your account yet"
                : "Bought another license? Enter its key (optional)", "");
            Note("Leave the key empty to use the license already on your account. This computer counts as one of the computers your license allows.");
            Page("Sign in", "Use the email and password of your Keepwell account.", 2, 4, "Sign in", SignIn,
                 ShowWelcome);
        }

        void SignIn()
        {
            string e = tbEmail.Text.Trim(), p = tbPassword.Text, k = tbKey.Text.Trim();
            if (!Licensing.ValidEmail(e)) { Fail("Enter your account's email address.", tbEmail); return; }
            if (p.Length == 0) { Fail("Enter your password.", tbPassword); return; }
            // An empty key is accepted and passed on as empty; a key is checked only when
            // something is typed.
            if (k.Length > 0 && Licensing.NormalizeKey(k) == null) { Fail("That doesn't look like a license key. A license key looks like SHMH-XXXXX-XXXXX-XXXXX-XXXXX.", tbKey); return; }
            email = e; password = p;
            Run("Signing in...", () => Licensing.SignIn(e, p, k), ShowAlerts);
        }

        void Forgot(string address, FluentTextBox focus)
        {
            if (!Licensing.ValidEmail(address)) { Fail("Type your account's email address first.", focus); return; }
            email = address;
            Run("Sending a code...", () => Licensing.ForgotPassword(address), ShowReset);
        }

        void ShowReset()
        {
            // The message is the same whether or not the address has an account.
            Para("If " + email + " has an account, we've emailed it a 6-digit code. It's valid for 15 minutes.");
            tbCode = CodeField();
            tbPassword = Field("New password (at least 10 characters)", "", true);
            tbPassword2 = Field("Type it again", "", true);
            ShowPasswordBox(tbPassword, tbPassword2);
            Page("Choose a new password", "Then sign in with it.", mode == SetupMode.FirstRun ? 2 : 0, 4, "Save password",
                 ResetPassword, mode == SetupMode.FirstRun ? (Action)ShowSignIn : ShowAccount);
        }

        void ResetPassword()
        {
            string code = tbCode.Text.Trim(), p = tbPassword.Text;
            if (code.Count(char.IsDigit) != 6) { Fail("Enter the 6-digit code from the email.", tbCode); return; }
            if (p.Length < 10) { Fail("Use a password of at least 10 characters.", tbPassword); return; }
            if (p != tbPassword2.Text) { Fail("The two passwords don't match.", tbPassword2); return; }
            Run("Saving your new password...", () => Licensing.ResetPassword(email, code, p), () =>
            {
                // The new password is remembered, so the sign-in or account page that follows has
                // it already filled in.
                password = p;
                if (mode == SetupMode.FirstRun) ShowSignIn(); else ShowAccount();
                // This runs after the page change, because Page clears the status.
                Status("Password changed.", Level.Good);
            });
        }

        // The account's details, and the password needed before changing where alerts go.
        void ShowAccount()
        {
            // Three cases: a trial with no account, a license with no account, and a computer with
            // an account. Only the last leads on to the alert choice.
            LicenseInfo info = Licensing.Current;
            if (info.Account.Length == 0 && info.Trial)
            {
                Para("You're trying Keepwell free until " + info.EndsText + ".");
                Para("Create an account to get alert emails during your trial. When you buy a license, sign in with the same account and add your new key.");
                Page("Account and email alerts", "Your Keepwell account and where alerts go.", 0, 0, "Create account",
                    () => ShowCreate(), null);
                return;
            }
            // An offline license gets no Next button, because without a server connection there is
            // no account to create.
            if (info.Account.Length == 0)
            {
                Para("This computer's license (" + info.MaskedKey + ", " + info.Customer + ") isn't registered to an account yet.");
                Para("Create one to get alert emails, and to set up the app again later with just your email and password.");
                if (info.Offline)
                    Add(new NoteBox { Level = Level.Warning, Text = "This computer has an offline license, so it can't reach our server to send emails.", Margin = new Padding(0, 0, 0, Ui.S(10)) });
                Page("Account and email alerts", "Your Keepwell account and where alerts go.", 0, 0, "Create account",
                     info.Offline ? null : new Action(() => ShowCreate()), null);
                return;
            }

            email = info.Account;
            Fact("Account", info.Account);
            Fact("Licensed to", info.Trial ? ("Free trial of Home, until " + info.EndsText) :
                 (info.Customer + " (" + info.Edition + " edition)"));
            Fact("Email alerts", info.EmailAlerts ? "sent to " + info.AlertTo : info.Offline ? "not available with an offline license" : "off");
            // With an offline license, the account page is only a summary, and Next closes the
            // form.
            if (info.Offline) { Page("Account and email alerts", "Your Keepwell account and where alerts go.", 0, 0, "Close", () => Close(), null); return; }

            Add(new Panel { Height = Ui.S(10), BackColor = Color.White, Margin = new Padding(0) });
            // The password is required here because ShowAlerts and SaveAlerts pass it to
            // Licensing.SetAlertEmail.
            tbPassword = Field("To change where alerts go, enter your account password", password, true);
            ShowPasswordBox(tbPassword);
            Link("Forgot your password?", () => Forgot(info.Account, null));
            Page("Account and email alerts", "Your Keepwell account and where alerts go.", 0, 0, "Next", () =>
            {
                if (tbPassword.Text.Length == 0) { Fail("Enter your account password.", tbPassword); return; }
                password = tbPassword.Text; ShowAlerts();
            }, null);
        }

        // Where alerts go, as a choice: the account's address, another address, or nowhere.
        void ShowAlerts()
        {
            LicenseInfo info = Licensing.Current;
            string existing = info == null ? "" : info.AlertTo;
            // With no alert address saved yet, the account address is pre-selected only in
            // first-run mode, and account mode starts on "Don't send emails". An address saved in
            // a different letter case from the account email still counts as the account address.
            bool atAccount = existing.Length == 0 ? mode == SetupMode.FirstRun
                : string.Equals(existing, email, StringComparison.OrdinalIgnoreCase);
            bool other = existing.Length > 0 && !atAccount;

            Para("If a drive starts failing or its data is at risk, you're warned on this computer. We can also email you, so you find out even when you're away from it.");
            rAccount = Choice("Email me at " + email, "Alerts go to the address of your account.", atAccount);
            rOther = Choice("Email a different address", "For example your IT person, or a shared mailbox. We'll send that address a code to confirm.", other);
            tbOther = Add(new FluentTextBox { Text = other ? existing : "", MaxWidth = Ui.S(440), Margin = new Padding(Ui.S(48), 0, 0, Ui.S(12)) });
            // The other-address box can be used only while its choice is checked, and the handler
            // below moves focus into it when that choice is picked.
            tbOther.Enabled = other;
            rNone = Choice("Don't send emails", "You'll still be warned on this computer.", !atAccount && !other);
            rOther.CheckedChanged += (s, e) => { tbOther.Enabled = rOther.Checked; if (rOther.Checked) tbOther.Focus(); };
            Note("Alert emails describe this computer and its drives only, never your files. At most 24 a day.");
            if (Licensing.IsBusiness)
                Note("Business edition: Teams, Slack, your own mail server and the Windows event log are in Business settings.");

            // In first-run mode this is the step before the last, and there is no Back button; in
            // account mode Back returns to the account page.
            Page("Email alerts", "Where should we email you if a drive is in trouble?", mode == SetupMode.FirstRun ? Steps - 1 : 0, Steps, "Next",
                 SaveAlerts, mode == SetupMode.Account ? (Action)ShowAccount : null);
        }

        void SaveAlerts()
        {
            // "Don't send emails" becomes an empty target, so turning alerts off is handled as a
            // change to an empty address.
            string target = rAccount.Checked ? email : (rOther.Checked ? tbOther.Text.Trim() : "");
            if (rOther.Checked && !Licensing.ValidEmail(target)) { Fail("Enter a valid email address.", tbOther); return; }
            string existing = Licensing.Current == null ? "" : Licensing.Current.AlertTo;
            // If the address is unchanged, ignoring case, no request is sent and the guide goes
            // straight to the summary.
            if (string.Equals(target, existing, StringComparison.OrdinalIgnoreCase)) { ShowDone(); return; }
            // SetAlertEmail sets codeSent on the worker thread, and the success action reads it
            // only after Run has awaited that work.
            bool codeSent = false;
            Run("Saving...", () => Licensing.SetAlertEmail(email, password, target, out codeSent),
                () => { if (codeSent) ShowCode(true, target); else ShowDone(); });
        }

        void ShowDone()
        {
            LicenseInfo info = Licensing.Current;
            bool first = mode == SetupMode.FirstRun;
            // The summary is read from the license after all changes, so it shows what Licensing
            // now holds, not what was typed.
            Fact("Edition", info.Trial ? ("Free trial of Home, until " + info.EndsText)
                : (info.Edition + ", licensed to " + info.Customer));
            Fact("Account", info.Account.Length > 0 ? info.Account : (info.Trial ? "none yet" : "none (activated with a key)"));
            Fact("Email alerts", info.EmailAlerts ? "sent to " + info.AlertTo : (info.Trial && info.Account.Length == 0 ? "off: create an account any time to get them" : "off"));
            // The test link appears only when alerts are on; otherwise a spacer keeps the layout
            // the same.
            if (info.EmailAlerts)
                Link("Send me a test email", TestEmail).Margin = new Padding(0, Ui.S(6), 0, Ui.S(14));
            else Add(new Panel { Height = Ui.S(14), BackColor = Color.White, Margin = new Padding(0) });

            if (first)
            {
                bool elevated = Collector.IsElevated();
                cStartup = Choice("Start with Windows", "Keep watching the drives from the moment you sign in. Recommended.", true, true);
                cFull = Choice("Full access to drive health data", elevated ? "Already on: every check runs."
                    : "Reads SATA health data, error counters, BitLocker status and fan sensors. Windows asks you once; after that it starts with full access without asking. Recommended.",
                    true, true);
                cFull.ShowShield = !elevated;
                // The shield on Next follows the full-access box and shows only while the process
                // is not elevated.
                cFull.CheckedChanged += (s, e) => btnNext.Shield = cFull.Checked && !Collector.IsElevated();
            }
            else Note("To change where alerts go later: Account and alerts, in the app's side menu.");

            Page(first ? "You're all set" : "Saved", first ? "Keepwell is ready to watch your drives." : "Your changes are saved.",
                 first ? Steps : 0, Steps, first ? "Start" : "Close", () => { StartWithWindows = cStartup != null && cStartup.Checked; FullAccess = cFull != null && cFull.Checked; DialogResult = DialogResult.OK; Close(); }, null);
            // This runs after Page, because Page clears the shield and unhides Cancel; on the
            // final first-run page, Cancel is hidden so only Start remains.
            if (first) { btnNext.Shield = cFull.Checked && !Collector.IsElevated(); btnCancel.Tag = "hidden"; btnNext.Parent.PerformLayout(); }
        }

        void TestEmail()
        {
            // The address is read before sending, so the confirmation names where the email went.
            string to = Licensing.Current.AlertTo;
            Run("Sending a test email...", () => Licensing.SendAlertEmail("[Keepwell] Test email from " + MachineIdentity.Name, Notifier.TestEmailMarkup()),
                () => Status("Sent to " + to + ". It should arrive within a minute.", Level.Good));
        }

        /// <summary>Opens a specific page of the guide.</summary>
        public void GoTo(string page)
        {
            // Opens a named page directly. An unknown name throws KeyNotFoundException from the
            // dictionary lookup. The "code", "alerts" and "done" entries set path to "new" first,
            // so Steps counts 5.
            var pages = new System.Collections.Generic.Dictionary<string, Action>
            {
                { "welcome", ShowWelcome },
                { "create", ShowCreate },
                { "code", () => { path = "new"; ShowCode(false, "you@example.com"); } },
                { "signin", ShowSignIn },
                { "reset", ShowReset },
                { "account", ShowAccount },
                { "alerts", () => { path = "new"; ShowAlerts(); } },
                { "done", () => { path = "new"; ShowDone(); } }
            };
            pages[page]();
        }
    }
}
