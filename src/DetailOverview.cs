using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace StorageHealthMonitor
{
    // The first tab of the Drives page: the chosen drive at a glance (the health ring and the
    // facts of its overview card), everything the check found, what to do about it, and the
    // ways to act on the drive.
    public class DetailOverview : StackPanel
    {
        public event Action<string, bool> RescueRequested;   // the drive's key; true to find the files on damaged areas
        public event Action<string> TestRequested;           // the drive's key

        private readonly Summary summary = new Summary();
        private readonly NoteBox advice;
        private readonly FluentButton btnRescue, btnFind, btnTest;
        private DriveSnapshot drive;

        public DetailOverview(Func<int, int> S)
        {
            BackColor = Ui.Card;
            Padding = new Padding(S(20), S(18), S(20), S(12));
            summary.Margin = new Padding(0, 0, 0, S(14));
            advice = new NoteBox { Title = "What to do", Margin = new Padding(0, 0, 0, S(14)), Tag = "hidden" };
            var row = new ButtonRow { BackColor = Ui.Card, Margin = new Padding(0) };
            btnRescue = new FluentButton("Rescue data", ButtonKind.Secondary, "\uE777") { Margin = new Padding(0, 0, S(8), 0) };   // Restore
            btnFind = new FluentButton("Find the files on damaged areas", ButtonKind.Secondary, "\uE721") { Margin = new Padding(0, 0, S(8), 0) };   // Search
            btnTest = new FluentButton("Test this drive", ButtonKind.Secondary, "\uE9D9") { Margin = new Padding(0) };   // Diagnostic
            btnRescue.Click += (s, e) => { if (drive != null && RescueRequested != null) RescueRequested(drive.Key, false); };
            btnFind.Click += (s, e) => { if (drive != null && RescueRequested != null) RescueRequested(drive.Key, true); };
            btnTest.Click += (s, e) => { if (drive != null && TestRequested != null) TestRequested(drive.Key); };
            row.Controls.AddRange(new Control[] { btnRescue, btnFind, btnTest });
            Controls.AddRange(new Control[] { summary, advice, row });
        }

        /// <summary>
        /// Shows a drive; limit is the temperature its alert starts at, in °C.
        /// </summary>
        public void SetDrive(DriveSnapshot d, bool fahrenheit, int limit)
        {
            // Another drive starts at the top; the same drive after a new check keeps its place.
            if (drive == null || drive.Key != d.Key) AutoScrollPosition = new Point(0, 0);
            drive = d;
            summary.Drive = d;
            summary.Fahrenheit = fahrenheit;
            summary.Limit = limit;
            summary.Invalidate();
            bool atRisk = d.Risk != null && d.Risk.Level >= Level.Warning;
            advice.Level = atRisk ? d.Risk.Level : Level.Info;
            advice.Text = d.Risk == null ? "" : string.Join("\r\n\r\n", new[] { d.Risk.Advice, d.Risk.Note }.Where(x => !string.IsNullOrEmpty(x)).ToArray());
            advice.Tag = advice.Text.Length > 0 ? null : "hidden";
            // Rescue leads while the data is at risk; the search only helps once bad areas are known.
            btnRescue.Kind = atRisk ? ButtonKind.Primary : ButtonKind.Secondary;
            btnFind.Visible = d.BadAreas.Any(a => !a.IsSlow);
            // A drive that can't be read has nothing to test.
            btnTest.Enabled = d.Accessible && !d.IsVirtual;
            btnFind.Parent.PerformLayout();
            PerformLayout();
        }

        // The buttons, wrapping onto more rows when the page is narrow; as a height-for-width
        // control it takes the page's full width.
        private class ButtonRow : FlowLayoutPanel, IHeightForWidth
        {
            public int PreferredHeight(int width) { return GetPreferredSize(new Size(width, 0)).Height + Ui.S(8); }
        }

        // The painted part: the drive's name and verdict, the health ring with the card's facts
        // beside it, and the findings, one dotted line each.
        private class Summary : Control, IHeightForWidth
        {
            public DriveSnapshot Drive;
            public bool Fahrenheit;
            public int Limit;

            public Summary()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = Ui.Card;
            }

            public int PreferredHeight(int width) { return Draw(null, width); }

            protected override void OnPaint(PaintEventArgs e)
            {
                e.Graphics.Clear(BackColor);
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                Draw(e.Graphics, Width);
            }

            /// <summary>
            /// Measures and, with a Graphics, draws; one path for both keeps the height and the
            /// picture in step.
            /// </summary>
            private int Draw(Graphics g, int width)
            {
                DriveSnapshot d = Drive;
                if (d == null) return 0;
                string verdict = Levels.Label(d.Verdict);
                int pillW = Ui.TextWidth(verdict, Ui.CaptionStrong) + Ui.S(26), pillH = Ui.CaptionStrong.Height + Ui.S(8);
                int left = Ui.S(52), nameW = Math.Max(Ui.S(80), width - left - pillW - Ui.S(8));
                if (g != null)
                {
                    var tile = new RectangleF(0, 0, Ui.S(40), Ui.S(40));
                    Ui.FillRound(g, tile, Ui.S(8), Ui.Hover);
                    Ui.DrawGlyph(g, Glyph.Drive, Rectangle.Round(tile), Ui.Secondary, Ui.S(20));
                    Ui.DrawText(g, d.ShortName, Ui.BodyLargeStrong, new Rectangle(left, 0, nameW, Ui.BodyLargeStrong.Height + 2), Ui.Text, TextFormatFlags.EndEllipsis);
                    Ui.DrawText(g, string.Join("  ·  ", new[] { d.Model, Fmt.Capacity(d.Size), d.MediaType == "Unspecified" ? "" : d.MediaType, d.BusType, d.IsBoot ? "Windows drive" : "" }
                        .Where(x => !string.IsNullOrEmpty(x)).ToArray()),
                        Ui.Caption, new Rectangle(left, Ui.S(2) + Ui.BodyLargeStrong.Height, nameW, Ui.Caption.Height + 2), Ui.Secondary, TextFormatFlags.EndEllipsis);
                    var pill = new Rectangle(width - pillW, Ui.S(4), pillW, pillH);
                    Ui.FillRound(g, pill, pillH / 2f, Theme.Bg(d.Verdict));
                    using (var dot = new SolidBrush(Theme.Strong(d.Verdict)))
                        g.FillEllipse(dot, pill.X + Ui.S(9), pill.Y + (pillH - Ui.S(6)) / 2f, Ui.S(6), Ui.S(6));
                    Ui.DrawText(g, verdict, Ui.CaptionStrong, new Rectangle(pill.X + Ui.S(19), pill.Y, pillW - Ui.S(19), pillH), Theme.Fg(d.Verdict), TextFormatFlags.VerticalCenter);
                }

                // The ring as on the overview's card: the risk colour wins only when it is the worse.
                int top = Ui.S(64), ring = Ui.S(96), row = Ui.S(27);
                if (g != null)
                {
                    Level tier = Theme.HealthTier(d.HealthPercent);
                    Level tone = d.Risk != null && d.Risk.Level >= Level.Warning && d.Risk.Level > tier ? d.Risk.Level : tier;
                    float th = Ui.S(8);
                    var arc = new RectangleF(th / 2, top + th / 2, ring - th, ring - th);
                    using (var track = new Pen(Theme.Track, th)) g.DrawEllipse(track, arc);
                    if (d.HealthPercent != null && d.HealthPercent.Value > 0)
                        using (var pen = new Pen(Theme.Strong(tone), th) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                            g.DrawArc(pen, arc, -90, 360f * Math.Min(100, d.HealthPercent.Value) / 100f);
                    Ui.DrawText(g, d.HealthPercent != null ? d.HealthPercent.Value + "%" : "n/a", Ui.BodyLargeStrong, new Rectangle(0, top, ring, ring - Ui.S(12)), Ui.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    Ui.DrawText(g, "health", Ui.Caption, new Rectangle(0, top + ring / 2 + Ui.S(6), ring, Ui.Caption.Height + 2), Ui.Secondary, TextFormatFlags.HorizontalCenter);

                    int gx = ring + Ui.S(28), gw = width - gx, fy = top + Ui.S(2);
                    DriveCard.Fact(g, gx, fy, gw, "Data-loss risk", d.Risk == null ? "–" : d.Risk.Label,
                        d.Risk != null && d.Risk.Level >= Level.Warning ? (Level?)d.Risk.Level : null);
                    DriveCard.Fact(g, gx, fy + row, gw, "Life expectancy", d.Life == null ? "–" : d.Life.Value, d.Life != null && d.Life.Level >= Level.Warning ? (Level?)d.Life.Level : null);
                    bool hot = d.Temperature.HasValue && d.Temperature.Value >= Limit;
                    DriveCard.Fact(g, gx, fy + 2 * row, gw, "Temperature", Fmt.Temp(d.Temperature, Fahrenheit) + (d.Temperature.HasValue ? "  (alert at " + Fmt.Temp(Limit, Fahrenheit) + ")" : ""),
                        hot ? (Level?)Level.Warning : null);
                    DriveCard.Fact(g, gx, fy + 3 * row, gw, "Last test", d.LastTest == null ? "never tested" : d.LastTest.Short,
                        d.LastTest != null && d.LastTest.Verdict == TestVerdict.Replace ? (Level?)Level.Critical : null);
                }
                int y = top + Math.Max(ring, Ui.S(2) + 4 * row) + Ui.S(12);
                if (!string.IsNullOrEmpty(d.HealthNote))
                {
                    int nh = Ui.TextHeight(d.HealthNote, Ui.Caption, width);
                    if (g != null) Ui.DrawText(g, d.HealthNote, Ui.Caption, new Rectangle(0, y, width, nh), Ui.Secondary, TextFormatFlags.WordBreak);
                    y += nh + Ui.S(4);
                }

                y += Ui.S(12);
                if (g != null)
                {
                    using (var line = new Pen(Ui.Divider)) g.DrawLine(line, 0, y - Ui.S(6), width, y - Ui.S(6));
                    Ui.DrawText(g, "What the check found", Ui.BodyStrong, new Rectangle(0, y, width, Ui.BodyStrong.Height + 2), Ui.Text);
                }
                y += Ui.BodyStrong.Height + Ui.S(8);
                // Worst first; a drive with no findings says so in one line.
                var findings = d.Findings.OrderByDescending(f => f.Level).ToList();
                if (findings.Count == 0) findings.Add(new Finding(Level.Good, "No problems found."));
                int tx = Ui.S(18), tw = Math.Max(Ui.S(80), width - tx);
                foreach (Finding f in findings)
                {
                    int h = Math.Max(Ui.Body.Height, Ui.TextHeight(f.Text, Ui.Body, tw));
                    if (g != null)
                    {
                        float dot = Ui.S(8);
                        using (var b = new SolidBrush(f.Level == Level.Info ? Ui.Tertiary : Theme.Strong(f.Level)))
                            g.FillEllipse(b, Ui.S(2), y + (Ui.Body.Height - dot) / 2, dot, dot);
                        Ui.DrawText(g, f.Text, Ui.Body, new Rectangle(tx, y, tw, h), Ui.Text, TextFormatFlags.WordBreak);
                    }
                    y += h + Ui.S(6);
                }
                return y;
            }
        }
    }
}
