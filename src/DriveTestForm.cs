/*
 * Lets the user choose which of three parts to run on one drive (a self-test, a read test and a
 * write test), runs them as a DriveTest, and shows progress and the verdict. Build fills the body
 * with option cards, and each selector change calls UpdateStart, which turns the selection into a
 * Plan and sets the Start button and footer text. StartTest turns the selection into
 * DriveTestOptions, starts the test and a 500 ms timer. Poll then reads the test's state under its
 * lock, moves the step cards along, and on finish shows the result and raises events. The field
 * `test` is non-null exactly while a test runs, and the footer buttons, the inputs and closing all
 * depend on it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace StorageHealthMonitor
{
    /// <summary>Runs the user's chosen tests on one drive. Lets them decide how much to test, shows progress, and blocks the write test on a drive that's already failing.</summary>
    public class DriveTestForm : Form
    {
        /// <summary>
        /// Shown both by the Stop button and by Poll while `stopping` is set, so the progress text
        /// doesn't overwrite it until the test reports finished.
        /// </summary>
        const string StoppingText = "Stopping: the drive's self-test is stopped and the test files are deleted...";

        /// <summary>
        /// Indexed by the test's Step minus one: step 1 is the self-test, 2 the read test, 3 the
        /// write test, matching `cards`.
        /// </summary>
        static readonly string[] PartNames = { "Self-test", "Read test", "Write test" };

        /// <summary>
        /// Raised by the Allow full access button just before this form closes itself.
        /// </summary>
        public event EventHandler RestartElevatedRequested;
        /// <summary>
        /// Raised from the rescue bar on an at-risk drive, and after a Replace verdict if the user
        /// agrees to copy files.
        /// </summary>
        public event EventHandler RescueRequested;
        /// <summary>
        /// Raised once each time Poll sees a test finish, after the result is shown.
        /// </summary>
        public event EventHandler TestFinished;

        readonly DriveSnapshot d;
        readonly bool elevated;
        readonly TestAbilities abilities;
        readonly StackPanel body;
        Segmented selfTest;
        Segmented readTest;
        Segmented writeTest;
        ComboBox cbVolume;
        NoteBox result;
        NoteBox lastTest;
        readonly Panel footer;
        readonly Label lblFooter;
        readonly FluentButton btnStart;
        readonly FluentButton btnStop;
        readonly FluentButton btnClose;
        readonly FluentButton btnAdmin;
        readonly Timer timer;
        /// <summary>
        /// Set in StartTest and cleared in Poll when the test reports Finished.
        /// </summary>
        DriveTest test;
        /// <summary>
        /// Set when the user closes the form during a test, so Poll closes it once the stopped test
        /// finishes.
        /// </summary>
        bool closeWhenDone;
        bool writeAllowed;
        bool stopping;
        readonly StepCard[] cards = new StepCard[3];
        /// <summary>
        /// Write sizes in GB, in the same order as the first options of `writeTest`; the Skip
        /// option always follows them, at index writeSizes.Count.
        /// </summary>
        readonly List<long> writeSizes = new List<long>();
        /// <summary>
        /// Zero-based indices of the parts chosen for the current run, used for the "Part n of m"
        /// footer text.
        /// </summary>
        List<int> running = new List<int>();

        public string DriveKey { get { return d.Key; } }

        public bool Busy { get { return test != null; } }

        public DriveTestForm(DriveSnapshot drive, bool elevated)
        {
            d = drive;
            this.elevated = elevated;
            abilities = TestAbilities.For(drive);
            Text = "Test this drive - Keepwell";
            Icon = AppIcons.App;
            Font = Ui.Body;
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(Ui.S(860), Ui.S(980));
            MinimumSize = new Size(Ui.S(680), Ui.S(600));
            BackColor = Ui.Canvas;

            body = new StackPanel { Dock = DockStyle.Fill, BackColor = Ui.Canvas, Padding = new Padding(Ui.S(28), Ui.S(16), Ui.S(28), Ui.S(12)) };

            footer = new Panel { Dock = DockStyle.Bottom, Height = Ui.S(68), BackColor = Color.White };
            footer.Paint += (s, e) => { using (var p = new Pen(Ui.CardBorder)) e.Graphics.DrawLine(p, 0, 0, footer.Width, 0); };
            lblFooter = new Label { AutoSize = false, AutoEllipsis = true, UseMnemonic = false, Font = Ui.Body, ForeColor = Ui.Secondary, BackColor = Color.White, TextAlign = ContentAlignment.MiddleLeft };

            btnStart = new FluentButton("Start the test", ButtonKind.Primary, "\uE9D5");
            btnStart.Click += (s, e) => StartTest();
            btnStop = new FluentButton("Stop the test", ButtonKind.Secondary, "");
            btnStop.Click += (s, e) =>
            {
                // Only asks the test to stop: it keeps running until Poll sees Finished. The
                // button is disabled so the request isn't repeated.
                if (test != null)
                {
                    test.RequestStop();
                    stopping = true;
                    btnStop.Enabled = false;
                    lblFooter.Text = StoppingText;
                }
            };
            btnClose = new FluentButton("Close", ButtonKind.Secondary, "") { MinimumSize = new Size(Ui.S(100), Ui.S(34)) };
            btnClose.Click += (s, e) => Close();
            btnAdmin = new FluentButton("Allow full access", ButtonKind.Primary, "") { Shield = true };
            btnAdmin.Click += (s, e) => { if (RestartElevatedRequested != null) RestartElevatedRequested(this, EventArgs.Empty); Close(); };
            // Escape goes through Close and so through OnFormClosing, which asks before stopping a
            // running test.
            CancelButton = btnClose;
            footer.Controls.AddRange(new Control[] { lblFooter, btnClose, btnStop, btnStart, btnAdmin });
            footer.Resize += (s, e) => LayoutFooter();

            Controls.Add(body);
            Controls.Add(footer);
            Build();

            timer = new Timer { Interval = 500 };
            timer.Tick += (s, e) => Poll();
            UpdateStart();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Ui.StyleTitleBar(this, Ui.Canvas);
        }

        protected override void OnLoad(EventArgs e) { Ui.FitToScreen(this); base.OnLoad(e); }

        /// <summary>
        /// Lays buttons out from the right edge, leftwards: Close first, then Allow full access
        /// when not elevated, otherwise Stop during a test or Start when idle; the rest are hidden.
        /// Taking Ui.S(n) as n, an 800-wide footer with a 100-wide Close and a 150-wide Start gives
        /// Close at 672, Start at 514, and a label 470 wide.
        /// </summary>
        void LayoutFooter()
        {
            var right = new List<FluentButton> { btnClose };
            if (!elevated) right.Add(btnAdmin);
            else right.Add(test != null ? btnStop : btnStart);

            int x = footer.Width - Ui.S(28);
            foreach (var b in new[] { btnClose, btnStop, btnStart, btnAdmin }) b.Visible = right.Contains(b);
            foreach (var b in right)
            {
                var ps = b.PreferredSize;
                x -= ps.Width;
                b.SetBounds(x, (footer.Height - ps.Height) / 2, ps.Width, ps.Height);
                x -= Ui.S(8);
            }
            // The label fills what's left of the buttons, and Math.Max keeps its width at zero on
            // a very narrow footer.
            lblFooter.SetBounds(Ui.S(28), 1, Math.Max(0, x - Ui.S(36)), footer.Height - 1);
        }

        T Add<T>(T c) where T : Control { body.Controls.Add(c); return c; }

        Label Line(string text, Font font, Color color, int bottom)
        {
            // UseMnemonic is off so an ampersand in a drive name is shown as text rather than as
            // an access key.
            return Add(new Label { Text = text, Font = font, ForeColor = color, BackColor = Ui.Canvas, UseMnemonic = false, Margin = new Padding(0, 0, 0, Ui.S(bottom)) });
        }

        /// <summary>
        /// Minutes(1) gives "1 minute", Minutes(3) gives "3 minutes".
        /// </summary>
        static string Minutes(int n) { return n + " minute" + (n == 1 ? "" : "s"); }

        void Build()
        {
            // Critical or worse shows the rescue bar and disables the write test through
            // writeAllowed.
            bool atRisk = d.Risk != null && d.Risk.Level >= Level.Critical;

            Line("Test this drive", Ui.Title, Ui.Text, 2);
            // Joins the media type, bus type and capacity, dropping empty values and
            // "Unspecified".
            Line(d.Title + "  ·  " + string.Join("  ·  ", new[] { d.MediaType, d.BusType, Fmt.Capacity(d.Size) }.Where(x => !string.IsNullOrEmpty(x) && x != "Unspecified").ToArray()),
                Ui.Body, Ui.Secondary, 14);

            // Starts with Tag "hidden"; Poll clears the tag when it writes a result here, and
            // StartTest sets it back.
            result = Add(new NoteBox { Level = Level.Info, Tag = "hidden", Margin = new Padding(0, 0, 0, Ui.S(10)) });

            if (atRisk)
            {
                var bar = Add(new InfoBar { Strong = true, Margin = new Padding(0, 0, 0, Ui.S(10)) });
                bar.Set(Level.Critical, "Rescue your files first",
                    "This drive shows signs of failing (" + d.Risk.Summary + "). Testing it puts extra strain on it, so copy what you need first. The write test isn't offered.",
                    "Rescue data", false);
                bar.Action.Click += (s, e) => { if (RescueRequested != null) RescueRequested(this, EventArgs.Empty); };
            }
            if (!elevated)
            {
                var bar = Add(new InfoBar { Margin = new Padding(0, 0, 0, Ui.S(10)) });
                bar.Set(Level.Warning, "The test needs full access",
                    "Starting the drive's self-test and reading the drive directly need full access. Choose Allow full access below: the app restarts with it, then open the test again.",
                    null, false);
            }
            if (d.LastTest != null)
            {
                // Only a Replace verdict shows as Critical; every other earlier verdict shows as
                // Good.
                lastTest = Add(new NoteBox
                {
                    Level = d.LastTest.Verdict == TestVerdict.Replace ? Level.Critical : Level.Good,
                    Margin = new Padding(0, 0, 0, Ui.S(10)),
                    Title = "Last tested " + d.LastTest.Time.ToString("d MMMM yyyy, HH:mm", CultureInfo.InvariantCulture),
                    Text = d.LastTest.Headline + "." + (d.LastTest.Parts.Length > 0 ? " It ran: " + d.LastTest.Parts + "." : "")
                });
            }
            Add(new NoteBox
            {
                Level = Level.Info,
                Title = "What a test can and can't tell you",
                Margin = new Padding(0, 0, 0, Ui.S(14)),
                Text = "It finds problems that exist now. No test can predict a sudden failure, for example of the controller or the power circuit, so keep a backup of anything important, whatever the result."
            });

            // 1. The drive's self-test.
            cards[0] = Add(new StepCard(1, "Drive self-test", "Nothing is written", false,
                abilities.SelfTest
                    ? "The drive checks its own memory and controller, and keeps working normally meanwhile."
                    : abilities.SelfTestNote + " The read test still tells you a lot.",
                abilities.SelfTest ? Ui.Secondary : Theme.Fg(Level.Warning)));
            // When the drive can't self-test, Short and Extended are disabled and Skip (index 2)
            // is selected; Extended leaves out its time when ExtendedMinutes is 0.
            selfTest = cards[0].Add(new Segmented { AccessibleName = "Drive self-test" });
            selfTest.SetOptions(new[]
            {
                new Segmented.Option("Short", "about " + Minutes(abilities.ShortMinutes), abilities.SelfTest),
                new Segmented.Option("Extended", (abilities.ExtendedMinutes > 0 ? "about " + Minutes(abilities.ExtendedMinutes) + ", " : "") + "checks the whole drive", abilities.SelfTest),
                new Segmented.Option("Skip", "", true)
            }, abilities.SelfTest ? 0 : 2);

            // 2. The read test.
            bool hdd = d.MediaType == "HDD";
            // NTFS volumes with a letter count their used space (Size minus Free, at least 0);
            // every other volume counts its full size. An NTFS C: of 500 GB with 200 GB free plus
            // a 1 GB unlettered partition gives about 301 GB.
            double stored = d.Volumes.Sum(v => v.Letter.Length > 0 && v.FileSystem == "NTFS" ? Math.Max(0, v.Size - v.Free) : v.Size);
            cards[1] = Add(new StepCard(2, "Read test", "Nothing is written", false,
                "Finds any part that can't be read, or is so slow to read that the drive has to retry." +
                (hdd ? " Reading a hard drive's whole surface takes hours; reading only what's stored is quicker." : " On an SSD only stored data is really read, so a nearly empty drive proves less."),
                Ui.Secondary));
            readTest = cards[1].Add(new Segmented { AccessibleName = "Read test" });
            // All three read options are enabled and Stored data is selected first.
            readTest.SetOptions(new[]
            {
                new Segmented.Option("Stored data", "about " + Fmt.Capacity(stored), true),
                new Segmented.Option("Whole surface", "every sector, " + (hdd ? HoursFor(d.Size) : Fmt.Capacity(d.Size)), true),
                new Segmented.Option("Skip", "", true)
            }, 0);

            // 3. The write test.
            var free = d.Volumes.Where(v => v.Letter.Length > 0 && v.FileSystem.Length > 0 && v.Free > 3e9).OrderByDescending(v => v.Free).ToList();
            // Candidate volumes need a letter, a file system and more than 3e9 bytes free, largest
            // free space first, so the default choice has the most room.
            writeAllowed = !atRisk && free.Count > 0;
            string unavailable = atRisk
                ? "Not offered for a drive that shows signs of failing: writing puts extra strain on it. Rescue your files instead."
                : free.Count == 0 ? "Not available: the drive needs a volume with a drive letter and at least 3 GB free."
                : "The only check that new data is stored correctly: writes test files into free space, checks every byte, then deletes them. Your own files aren't touched. The drive's health shouldn't change; if it falls, the drive has a fault.";
            cards[2] = Add(new StepCard(3, "Write test", "Writes to the drive", true, unavailable, writeAllowed ? Ui.Secondary : Theme.Fg(Level.Warning)));
            writeTest = cards[2].Add(new Segmented { AccessibleName = "Write test" });

            // The volume row is hidden as well as disabled when the write test isn't allowed.
            var writeRow = cards[2].Add(new FlowLayoutPanel { WrapContents = false, BackColor = Color.White, Width = Ui.S(600), Height = Ui.S(32) });
            cbVolume = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Ui.S(320) };
            foreach (var v in free)
                cbVolume.Items.Add(new VolumeChoice { Volume = v });
            writeRow.Controls.AddRange(new Control[] { new Label { Text = "Write to:", AutoSize = true, BackColor = Color.White, Margin = new Padding(0, Ui.S(6), Ui.S(8), 0) }, cbVolume });
            if (!writeAllowed) { writeRow.Tag = "hidden"; writeRow.Visible = false; }
            cbVolume.SelectedIndexChanged += (s, e) => FillSizes();
            // Selecting the first volume triggers FillSizes; with no volumes it's called directly
            // so the write selector still gets its options.
            if (cbVolume.Items.Count > 0) cbVolume.SelectedIndex = 0;
            else FillSizes();

            selfTest.SelectedChanged += (s, e) => UpdateStart();
            readTest.SelectedChanged += (s, e) => UpdateStart();
            writeTest.SelectedChanged += (s, e) => UpdateStart();
        }

        /// <summary>
        /// Estimates a whole-surface read at 150 MB/s. 2e12 bytes gives about 13,333 s, 3.7 hours,
        /// shown as "about 4 hours"; anything under 1.5 hours shows as "about an hour".
        /// </summary>
        static string HoursFor(double bytes)
        {
            double hours = bytes / (150.0 * 1000 * 1000) / 3600;
            return hours < 1.5 ? "about an hour" : "about " + Math.Round(hours) + " hours";
        }

        /// <summary>
        /// Rebuilds the write-size options for the chosen volume and keeps the old size selected if
        /// it's still offered. Otherwise it falls back to Skip.
        /// </summary>
        void FillSizes()
        {
            var v = cbVolume.SelectedItem as VolumeChoice;
            long room = v == null ? 0 : (long)v.Volume.Free;
            // Read before writeSizes is cleared, so it is the previous choice in GB, or 0 when
            // Skip or nothing was chosen.
            long current = WriteBytes >> 30;
            writeSizes.Clear();
            foreach (long gb in new[] { 4L, 16L, 64L })
                if (!writeAllowed || gb * (1L << 30) + (2L << 30) <= room) writeSizes.Add(gb);
            // If no size fits, a single 1 GB option is offered.
            if (writeSizes.Count == 0) writeSizes.Add(1);

            var options = writeSizes.Select(gb => new Segmented.Option(gb + " GB", writeAllowed ? Cost(gb << 30) : "", writeAllowed)).ToList();
            options.Add(new Segmented.Option("Skip", "", true));
            int sel = writeSizes.IndexOf(current);
            writeTest.SetOptions(options, sel >= 0 ? sel : options.Count - 1);
        }

        long WriteBytes
        {
            // Zero when writing isn't allowed, nothing is selected, or Skip is selected, since
            // Skip's index equals writeSizes.Count. Otherwise the GB count is shifted into bytes
            // (GiB).
            get { int i = writeTest == null ? -1 : writeTest.SelectedIndex; return writeAllowed && i >= 0 && i < writeSizes.Count ? writeSizes[i] << 30 : 0; }
        }

        /// <summary>
        /// Turns a write size into a share of the drive's rated life, treating wear as proportional
        /// to data written. Without a health figure, without a positive data-written count, or at
        /// 100% health it returns a fixed phrase.
        /// </summary>
        string Cost(long bytes)
        {
            if (!d.HealthPercent.HasValue || !(d.DataWrittenBytes.GetValueOrDefault() > 0) || d.HealthPercent.Value >= 100)
                return "a tiny part of its rated life";

            // Scales the data written so far by the health points lost (plus 0.5) up to a whole
            // 100 points. 1e12 bytes written at 99% health gives 1e14 / 1.5, about 6.67e13.
            double onePoint = d.DataWrittenBytes.Value * 100.0 / (100 - d.HealthPercent.Value + 0.5);
            // A 64 GiB write (about 6.87e10 bytes) against 6.67e13 gives about 0.103, shown as
            // "about 0.1%"; results below 0.01 show as "under 0.01%".
            double points = bytes / onePoint * 100;
            return (points < 0.01 ? "under 0.01%" : "about " + points.ToString("0.0#", CultureInfo.CurrentCulture) + "%") + " of its rated life";
        }

        /// <summary>
        /// Index 0 and 1 of each selector are the two run choices and index 2 is Skip; the write
        /// part counts only when WriteBytes is non-zero.
        /// </summary>
        List<string> Plan()
        {
            var items = new List<string>();
            if (selfTest.SelectedIndex == 0) items.Add("short self-test");
            else if (selfTest.SelectedIndex == 1) items.Add("extended self-test");

            if (readTest.SelectedIndex == 0) items.Add("read test of the stored data");
            else if (readTest.SelectedIndex == 1) items.Add("read test of the whole surface");

            if (WriteBytes > 0) items.Add("write test of " + Fmt.Capacity(WriteBytes));
            return items;
        }

        void UpdateStart()
        {
            // Returns until all three selectors exist.
            if (selfTest == null || readTest == null || writeTest == null) return;
            var plan = Plan();
            // Start needs full access, at least one chosen part, no running test, and a drive
            // number.
            btnStart.Enabled = elevated && plan.Count > 0 && test == null && d.Number.HasValue;
            cbVolume.Enabled = test == null && writeAllowed && WriteBytes > 0;
            // The footer text is only set when idle, so Poll's progress text isn't replaced during
            // a test.
            if (test == null)
            {
                lblFooter.Text = !elevated ? "The test needs full access."
                    : !d.Number.HasValue ? "This drive can't be tested directly."
                    : plan.Count == 0 ? "Choose at least one part of the test."
                    : "Will run: " + string.Join(", ", plan.ToArray()) + ".";
            }
        }

        void StartTest()
        {
            var volume = cbVolume.SelectedItem as VolumeChoice;
            var plan = Plan();
            // SelfTest is 1 for short, 2 for extended and 0 for none; without a chosen volume the
            // write size is forced to 0.
            var opt = new DriveTestOptions
            {
                Drive = d,
                SelfTest = selfTest.SelectedIndex == 0 ? 1 : selfTest.SelectedIndex == 1 ? 2 : 0,
                ReadTest = readTest.SelectedIndex == 0 || readTest.SelectedIndex == 1,
                WholeSurface = readTest.SelectedIndex == 1,
                WriteBytes = volume != null ? WriteBytes : 0,
                WriteFolder = volume == null ? "" : volume.Volume.Letter + ":\\Keepwell test files"
            };

            // Only a write test asks for confirmation; answering No leaves everything unchanged.
            if (opt.WriteBytes > 0 && MessageBox.Show(this,
                "The write test writes " + Fmt.Capacity(opt.WriteBytes) + " of test files to " + volume.Volume.Letter + ": and deletes them afterwards. Your own files aren't touched.\r\n\r\nStart the test?",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            bool[] chosen = { opt.SelfTest > 0, opt.ReadTest, opt.WriteBytes > 0 };
            running = Enumerable.Range(0, 3).Where(i => chosen[i]).ToList();
            // Cards start as Waiting or Skipped, and Poll moves only the non-skipped ones forward.
            for (int i = 0; i < 3; i++) cards[i].SetState(chosen[i] ? StepState.Waiting : StepState.Skipped);
            result.Tag = "hidden";

            // `test` is assigned before LayoutFooter so the footer shows Stop instead of Start.
            test = new DriveTest(opt);
            stopping = false;
            SetInputs(false);
            btnStop.Enabled = true;
            LayoutFooter();
            lblFooter.Text = "Starting the test...";
            ActivityLog.Write(Level.Info, "Test", d.ShortName, "Drive test started", d.Title + ": " + string.Join(", ", plan.ToArray()));
            test.Start();
            timer.Start();
            body.PerformLayout();
        }

        void SetInputs(bool enabled)
        {
            selfTest.Enabled = readTest.Enabled = writeTest.Enabled = enabled;
            // The volume list stays disabled unless writing is allowed and a size other than Skip
            // is chosen.
            cbVolume.Enabled = enabled && writeAllowed && WriteBytes > 0;
        }

        class VolumeChoice
        {
            public VolumeInfo Volume;
            public override string ToString()
            {
                // Builds the list text from the letter, the label if any, and the free space.
                return Volume.Letter + ":  " + (Volume.Label.Length > 0 ? Volume.Label + "  " : "") + "(" + Fmt.Capacity(Volume.Free) + " free)";
            }
        }

        void Poll()
        {
            // Works on a local copy because `test` is set to null when the run finishes.
            var t = test;
            if (t == null) return;

            int step;
            string phase, detail;
            double fraction;
            bool finished;
            DriveTestRecord result;
            // All fields are read together under the test's Gate so one tick sees a consistent
            // set.
            lock (t.Gate)
            {
                step = t.Step;
                phase = t.Phase;
                detail = t.Detail;
                fraction = t.Fraction;
                finished = t.Finished;
                result = t.Result;
            }

            StepCard current = null;
            for (int i = 0; i < 3; i++)
            {
                var card = cards[i];
                if (card.State == StepState.Skipped) continue;
                if (step == i + 1)
                {
                    // `current` is set only when a card first turns Running, so the view scrolls
                    // once per part, not every tick.
                    if (card.State != StepState.Running) { card.SetState(StepState.Running); current = card; }
                    card.SetProgress(phase, detail, fraction);
                }
                else if (step > i + 1 && card.State == StepState.Running)
                {
                    card.SetState(StepState.Done);
                }
            }

            if (!finished)
            {
                // Maps the step to its place among chosen parts: with running = [0, 2] and step 3,
                // doing is 1, giving "Part 2 of 2: write test, 40% done". A step outside the list,
                // such as 0, shows the phase text instead.
                int doing = running.IndexOf(step - 1);
                lblFooter.Text = stopping ? StoppingText
                    : doing >= 0 ? "Part " + (doing + 1) + " of " + running.Count + ": " + PartNames[step - 1].ToLowerInvariant() + ", " + (int)(fraction * 100) + "% done"
                    : phase;
                body.PerformLayout();
                if (current != null) body.ScrollControlIntoView(current);
                return;
            }

            timer.Stop();
            // Cleared before SetInputs, UpdateStart and LayoutFooter so they show the idle state.
            test = null;
            stopping = false;
            foreach (var c in cards)
                if (c.State == StepState.Running || c.State == StepState.Waiting)
                    c.SetState(result.Verdict == TestVerdict.Incomplete ? StepState.Unfinished : StepState.Done);

            // Replace maps to Critical, KeepNotOnly to Warning, Keep to Good, and anything else to
            // Info.
            this.result.Level = result.Verdict == TestVerdict.Replace ? Level.Critical
                : result.Verdict == TestVerdict.KeepNotOnly ? Level.Warning
                : result.Verdict == TestVerdict.Keep ? Level.Good : Level.Info;
            this.result.Title = result.Headline;
            this.result.Text = result.Advice
                + "\r\n\r\nWhat the test found:\r\n•  " + string.Join("\r\n•  ", result.Steps.ToArray())
                + (result.Problems.Count > 0 ? "\r\n\r\nWhy:\r\n•  " + string.Join("\r\n•  ", result.Problems.ToArray()) : "");
            this.result.Tag = null;
            // The earlier result is hidden once a new one is shown.
            if (lastTest != null) lastTest.Tag = "hidden";

            SetInputs(true);
            UpdateStart();
            LayoutFooter();
            lblFooter.Text = "Finished at " + DateTime.Now.ToString("t", CultureInfo.CurrentCulture) + ". The result is saved, and the drive's data-loss risk takes it into account.";
            ActivityLog.Write(result.Verdict == TestVerdict.Replace ? Level.Critical : result.Verdict == TestVerdict.KeepNotOnly ? Level.Warning : Level.Info,
                "Test", d.ShortName, "Drive test: " + result.Headline.ToLowerInvariant(),
                string.Join(" ", result.Steps.ToArray()) + (result.Problems.Count > 0 ? " " + string.Join(" ", result.Problems.ToArray()) : ""));
            body.PerformLayout();
            // Scrolls back to the top, where the result box sits.
            body.AutoScrollPosition = Point.Empty;

            // The rescue offer appears only if something listens for RescueRequested.
            if (result.Verdict == TestVerdict.Replace && RescueRequested != null)
            {
                if (MessageBox.Show(this, "The test found problems: " + (result.Problems.Count > 0 ? result.Problems[0] : "") + "\r\n\r\nCopy your files off this drive now?",
                    Text, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.Yes)
                    RescueRequested(this, EventArgs.Empty);
            }
            if (TestFinished != null) TestFinished(this, EventArgs.Empty);
            // Completes a close the user asked for while the test was running.
            if (closeWhenDone) Close();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A running test cancels the close. If the user agrees, the test is asked to stop and
            // Poll closes the form once the test reports finished.
            if (test != null)
            {
                if (MessageBox.Show(this, "The test is still running. Stop it?\r\n\r\nThe drive's self-test is stopped and any test files are deleted.",
                    Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                { e.Cancel = true; return; }
                test.RequestStop();
                stopping = true;
                closeWhenDone = true;
                e.Cancel = true;
                return;
            }
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
