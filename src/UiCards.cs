/*
 * Custom-painted WinForms controls for the storage monitor's overview and console: a drive card, a
 * chip-row drive selector, glance tiles, a recent-activity list and a section-header label. Each
 * painted control draws everything itself in OnPaint with double buffering. It clears to a
 * background colour, then draws rounded shapes, text and glyphs through the Ui helpers, with every
 * pixel size passed through Ui.S. Status colours come from Theme, keyed by a Level. Callers fill
 * public fields such as Drive, Chips or Entries, and assigning those fields does not repaint by
 * itself. DriveCard and GlanceTile raise Click on Enter or Space, while DriveSelector reports user
 * choices through SelectedChanged.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;
using System.Windows.Forms;

namespace StorageHealthMonitor
{
    // The overview's card for a drive. Enter or Space act as a click.
    public class DriveCard : Control
    {
        /// <summary>
        /// Read once per paint into a local. When it is null, only the empty card frame is drawn.
        /// </summary>
        public DriveSnapshot Drive;
        public bool Fahrenheit;
        private bool hover;

        public DriveCard()
        {
            // StandardClick makes Click fire on mouse release. Selectable with TabStop lets the
            // card take keyboard focus. AllPaintingInWmPaint with OptimizedDoubleBuffer lets
            // OnPaint redraw the whole surface without flicker.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.StandardClick |
                     ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Cursor = Cursors.Hand;
            TabStop = true;
        }

        /// <summary>
        /// The layout below assumes this height. The ring spans S(72) to S(156), and the footer
        /// divider sits at Height - S(44), which is S(160) at this height, just under the ring.
        /// </summary>
        public static int PreferredHeight { get { return Ui.S(204); } }

        /// <summary>
        /// Hover changes the shadow depth, border colour and link colour, so each change forces a
        /// repaint.
        /// </summary>
        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
        /// <summary>
        /// Repaints so the inner focus ring appears or disappears with focus.
        /// </summary>
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Calls OnClick directly, so Click subscribers run the same way as for a mouse click.
            if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space) OnClick(EventArgs.Empty);
            base.OnKeyDown(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Clearing to the parent's colour makes the corners outside the rounded card blend
            // with the surroundings.
            g.Clear(Ui.ParentBack(this));
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Half-pixel offsets put the 1-pixel border on pixel centres. The translucent shadow
            // is drawn first, 1 pixel lower (2 when hovered), so it shows only under the card's
            // bottom edge.
            RectangleF card = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 2f);
            Ui.FillRound(g, new RectangleF(0.5f, hover ? 2.5f : 1.5f, Width - 1.5f, Height - 2f), Ui.S(8), Color.FromArgb(hover ? 22 : 12, 16, 32, 64));
            Ui.FillRound(g, card, Ui.S(8), Ui.Card);
            Ui.DrawRound(g, card, Ui.S(8), hover || Focused ? Ui.ControlBorderHover : Ui.CardBorder, 1f);
            // The inner ring is drawn only when focused and ShowFocusCues is set, which keeps it
            // hidden after a mouse-only focus change.
            if (Focused && ShowFocusCues) Ui.DrawRound(g, new RectangleF(2.5f, 2.5f, Width - 5.5f, Height - 6f), Ui.S(7), Ui.Text, 1f);

            DriveSnapshot d = Drive;
            if (d == null) return;
            int pad = Ui.S(20);

            // The icon tile sits S(18) from the top, and the name column starts S(12) to its
            // right.
            RectangleF tile = new RectangleF(pad, Ui.S(18), Ui.S(36), Ui.S(36));
            Ui.FillRound(g, tile, Ui.S(8), Ui.Hover);
            Ui.DrawGlyph(g, "\uEDA2", Rectangle.Round(tile), Ui.Secondary, Ui.S(18));

            string verdict = Levels.Label(d.Verdict);
            // The pill width is the label width plus S(26). That leaves room for the dot at S(9)
            // and text starting at S(19). The radius of pillH / 2 makes both ends fully round.
            int pillW = Ui.TextWidth(verdict, Ui.CaptionStrong) + Ui.S(26);
            int pillH = Ui.CaptionStrong.Height + Ui.S(8);
            Rectangle pill = new Rectangle(Width - pad - pillW, Ui.S(22), pillW, pillH);
            Ui.FillRound(g, pill, pillH / 2f, Theme.Bg(d.Verdict));
            using (SolidBrush dot = new SolidBrush(Theme.Strong(d.Verdict)))
                g.FillEllipse(dot, pill.X + Ui.S(9), pill.Y + (pillH - Ui.S(6)) / 2f, Ui.S(6), Ui.S(6));
            Ui.DrawText(g, verdict, Ui.CaptionStrong, new Rectangle(pill.X + Ui.S(19), pill.Y, pillW - Ui.S(19), pillH), Theme.Fg(d.Verdict), TextFormatFlags.VerticalCenter);

            int left = pad + Ui.S(48);
            // The name column runs from just right of the tile to S(8) short of the verdict pill,
            // so a long name ends in an ellipsis instead of running under it.
            int width = pill.X - left - Ui.S(8);
            Ui.DrawText(g, d.ShortName, Ui.BodyLargeStrong, new Rectangle(left, Ui.S(16), width, Ui.BodyLargeStrong.Height + 2), Ui.Text, TextFormatFlags.EndEllipsis);
            string sep = "  ·  ";
            // Empty parts are filtered out before joining, so a non-boot drive gets only the model
            // and capacity with no trailing separator.
            Ui.DrawText(g, string.Join(sep, new[] { d.Model, Fmt.Capacity(d.Size), d.IsBoot ? "Windows drive" : "" }.Where(x => !string.IsNullOrEmpty(x)).ToArray()),
                Ui.Caption, new Rectangle(left, Ui.S(18) + Ui.BodyLargeStrong.Height, width, Ui.Caption.Height + 2), Ui.Secondary, TextFormatFlags.EndEllipsis);

            Level healthTier = Theme.HealthTier(d.HealthPercent);
            // The ring colour normally follows the health tier. The risk level replaces it only
            // when risk is at least Warning and ranks above that tier. For example, if risk is
            // Warning but the tier already ranks above Warning, the tier is kept.
            Level risk = d.Risk != null && d.Risk.Level >= Level.Warning && d.Risk.Level > healthTier ? d.Risk.Level : healthTier;
            int ring = Ui.S(84);
            int ringTop = Ui.S(72);
            float th = Ui.S(7);
            // Insetting by half the pen width keeps the stroke inside the S(84) ring box.
            RectangleF arc = new RectangleF(pad + th / 2, ringTop + th / 2, ring - th, ring - th);
            using (Pen track = new Pen(Theme.Track, th)) g.DrawEllipse(track, arc);
            // The arc is drawn only for a positive percentage. It starts at 12 o'clock (-90
            // degrees), and values over 100 clamp to a full circle. For example, 75% gives a
            // 270-degree sweep.
            if (d.HealthPercent != null && d.HealthPercent.Value > 0)
                using (Pen pen = new Pen(Theme.Strong(risk), th) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    g.DrawArc(pen, arc, -90, 360f * Math.Min(100, d.HealthPercent.Value) / 100f);
            // A missing health value shows "n/a", with only the grey track ring behind it.
            string pct = d.HealthPercent != null ? d.HealthPercent.Value + "%" : "n/a";
            Ui.DrawText(g, pct, Ui.BodyLargeStrong, new Rectangle(pad, ringTop, ring, ring - Ui.S(10)), Ui.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            Ui.DrawText(g, "health", Ui.Caption, new Rectangle(pad, ringTop + ring / 2 + Ui.S(6), ring, Ui.Caption.Height + 2), Ui.Secondary, TextFormatFlags.HorizontalCenter);

            // The fact grid starts S(24) right of the ring and fills to the right padding, with
            // rows S(27) apart.
            int gridLeft = pad + ring + Ui.S(24);
            int gridWidth = Width - gridLeft - pad;
            int top = ringTop + Ui.S(2);
            int row = Ui.S(27);
            // A status dot and colour are passed only for Warning or worse. Temperature always
            // passes null, so it never gets a dot.
            Fact(g, gridLeft, top, gridWidth, "Data-loss risk", d.Risk == null ? "–" : d.Risk.Label, d.Risk != null && d.Risk.Level >= Level.Warning ? (Level?)d.Risk.Level : null);
            Fact(g, gridLeft, top + row, gridWidth, "Life expectancy", d.Life == null ? "–" : d.Life.Value,
                d.Life != null && d.Life.Level >= Level.Warning ? (Level?)d.Life.Level : null);
            Fact(g, gridLeft, top + 2 * row, gridWidth, "Temperature", Fmt.Temp(d.Temperature, Fahrenheit), null);

            // The footer is anchored to the bottom edge, with the divider S(6) above it.
            int footY = Height - Ui.S(38);
            using (Pen divider = new Pen(Ui.Divider))
                g.DrawLine(divider, pad, footY - Ui.S(6), Width - pad, footY - Ui.S(6));
            Color linkColor = hover ? Ui.AccentHover : Ui.AccentText;
            int linkW = Ui.TextWidth("View details", Ui.BodyStrong);
            Ui.DrawText(g, "View details", Ui.BodyStrong, new Rectangle(pad, footY, linkW + 2, Ui.S(28)), linkColor, TextFormatFlags.VerticalCenter);
            // The chevron glyph follows the measured link text with an S(4) gap.
            Ui.DrawGlyph(g, "\uE76C", new Rectangle(pad + linkW + Ui.S(4), footY, Ui.S(14), Ui.S(28)), linkColor, Ui.S(10));
        }

        /// <summary>
        /// Draws one name and value row, S(24) tall. The name column takes S(120) or half the
        /// width, whichever is smaller. The value starts S(8) after it, shifted a further S(13)
        /// when a level dot is drawn. When a level is given, the value takes that level's
        /// foreground colour.
        /// </summary>
        internal static void Fact(Graphics g, int x, int y, int w, string name, string value, Level? level)
        {
            int nameW = Math.Min(Ui.S(120), w / 2);
            Ui.DrawText(g, name, Ui.Body, new Rectangle(x, y, nameW, Ui.S(24)), Ui.Secondary, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            int vx = x + nameW + Ui.S(8);
            if (level != null)
            {
                float d = Ui.S(7);
                using (SolidBrush dot = new SolidBrush(Theme.Strong(level.Value)))
                    g.FillEllipse(dot, vx, y + (Ui.S(24) - d) / 2, d, d);
                vx += Ui.S(13);
            }
            Ui.DrawText(g, value, Ui.BodyStrong, new Rectangle(vx, y, x + w - vx, Ui.S(24)),
                level != null ? Theme.Fg(level.Value) : Ui.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        }
    }

    // The console's drive picker: a row of chips, one per drive, chosen by click or Left/Right.
    public class DriveSelector : Control
    {
        /// <summary>
        /// The list is edited directly by callers and read fresh on each paint and hit test. Chips
        /// sharing a Key would all show as selected, and hit tests and arrow keys would resolve to
        /// the first of them.
        /// </summary>
        public readonly List<Chip> Chips = new List<Chip>();
        /// <summary>
        /// An empty string means no chip, for both the selection and the hover target.
        /// </summary>
        private string selected = "";
        private string hot = "";
        /// <summary>
        /// Raised only from user input through Select. Setting the Selected property does not raise
        /// it.
        /// </summary>
        public event Action<string> SelectedChanged;

        public DriveSelector()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Height = Ui.S(60);
            TabStop = true;
        }

        /// <summary>
        /// Null is stored as an empty string, so the comparisons below never see null.
        /// </summary>
        public string Selected { get { return selected; } set { selected = value ?? ""; Invalidate(); } }

        /// <summary>
        /// Recomputes chip bounds from the current Chips each time. Each chip is at least S(150)
        /// wide and grows to fit the wider of its two text lines. Chips sit S(8) apart in a single
        /// row with no wrapping, so chips past the control's width are clipped.
        /// </summary>
        private List<Rectangle> Rects()
        {
            List<Rectangle> r = new List<Rectangle>();
            int x = 0;
            foreach (Chip c in Chips)
            {
                // The S(52) covers the text's S(36) left inset and S(8) right margin, plus a
                // little slack.
                int w = Math.Max(Ui.S(150), Math.Max(Ui.TextWidth(c.Name, Ui.BodyStrong), Ui.TextWidth(c.Sub, Ui.Caption)) + Ui.S(52));
                r.Add(new Rectangle(x, 0, w, Height - 2));
                x += w + Ui.S(8);
            }
            return r;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Ui.ParentBack(this));
            g.SmoothingMode = SmoothingMode.AntiAlias;
            List<Rectangle> rects = Rects();
            for (int i = 0; i < Chips.Count; i++)
            {
                Chip c = Chips[i];
                RectangleF pill = new RectangleF(rects[i].X + 0.5f, 0.5f, rects[i].Width - 1, Height - 2.5f);
                // Selection is matched by Key, not by index.
                bool on = c.Key == selected;
                Ui.FillRound(g, pill, Ui.S(8), on ? Ui.AccentSoft : c.Key == hot ? Ui.Hover : Ui.Card);
                Ui.DrawRound(g, pill, Ui.S(8), on ? Ui.Accent : Ui.CardBorder, on ? 1.5f : 1f);
                // The focus ring is drawn only on the selected chip, since the keyboard moves the
                // selection rather than a separate cursor.
                if (on && Focused && ShowFocusCues) Ui.DrawRound(g, new RectangleF(pill.X + 3, pill.Y + 3, pill.Width - 6, pill.Height - 6), Ui.S(6), Ui.Text, 1f);

                float dot = Ui.S(9);
                using (SolidBrush d = new SolidBrush(Theme.Strong(c.Level)))
                    g.FillEllipse(d, pill.X + Ui.S(16), pill.Y + (pill.Height - dot) / 2, dot, dot);

                int tx = (int)pill.X + Ui.S(36);
                int tw = (int)pill.Width - Ui.S(44);
                Ui.DrawText(g, c.Name, Ui.BodyStrong, new Rectangle(tx, Ui.S(10), tw, Ui.BodyStrong.Height + 2), on ? Ui.AccentText : Ui.Text, TextFormatFlags.EndEllipsis);
                Ui.DrawText(g, c.Sub, Ui.Caption, new Rectangle(tx, Ui.S(12) + Ui.BodyStrong.Height, tw, Ui.Caption.Height + 2), Ui.Secondary, TextFormatFlags.EndEllipsis);
            }
        }

        private string HitTest(Point p)
        {
            List<Rectangle> rects = Rects();
            for (int i = 0; i < Chips.Count; i++)
                if (rects[i].Contains(p)) return Chips[i].Key;
            // Points in the gaps or past the last chip return an empty string.
            return "";
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            string h = HitTest(e.Location);
            // Repaints and swaps the cursor only when the chip under the pointer changes, not on
            // every move.
            if (h != hot) { hot = h; Cursor = h.Length > 0 ? Cursors.Hand : Cursors.Default; Invalidate(); }
            base.OnMouseMove(e);
        }
        protected override void OnMouseLeave(EventArgs e) { hot = ""; Cursor = Cursors.Default; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseClick(MouseEventArgs e)
        {
            string h = HitTest(e.Location);
            // Focus is taken before selecting, so the arrow keys work immediately after a click.
            if (h.Length > 0) { Focus(); Select(h); }
            base.OnMouseClick(e);
        }

        protected override bool IsInputKey(Keys keyData)
        {
            // Left and Right would otherwise be used for focus navigation. Returning true delivers
            // them to OnKeyDown.
            if (keyData == Keys.Left || keyData == Keys.Right) return true;
            return base.IsInputKey(keyData);
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // When the selection matches no chip, i is -1. Right then selects the first chip (when
            // any exist), and Left does nothing.
            int i = Chips.FindIndex(c => c.Key == selected);
            if (e.KeyCode == Keys.Right && i < Chips.Count - 1) Select(Chips[i + 1].Key);
            if (e.KeyCode == Keys.Left && i > 0) Select(Chips[i - 1].Key);
            base.OnKeyDown(e);
        }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

        private void Select(string key)
        {
            // Choosing the already-selected chip returns early, so SelectedChanged never repeats
            // for the same key.
            if (key == selected) return;
            selected = key;
            Invalidate();
            if (SelectedChanged != null) SelectedChanged(key);
        }

        public class Chip
        {
            /// <summary>
            /// Key identifies the chip for selection. Name and Sub are the two displayed lines, and
            /// Level sets the dot colour.
            /// </summary>
            public string Key = "", Name = "", Sub = "";
            public Level Level;
        }
    }

    // One pane of the overview strip: a colored status dot, a label, a big answer, and an
    // optional link line.
    public class GlanceTile : Control
    {
        /// <summary>
        /// Glyph is drawn in the coloured circle. An empty Link hides the bottom link line.
        /// </summary>
        public string Glyph = "", Caption = "", Value = "", Link = "";
        public Level Level;
        private bool hover;

        public GlanceTile()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.StandardClick |
                     ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Cursor = Cursors.Hand;
            TabStop = true;
        }

        /// <summary>
        /// At this height the link line sits at S(100), below the value's two-line area that starts
        /// at S(60).
        /// </summary>
        public static int PreferredHeight { get { return Ui.S(132); } }

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space) OnClick(EventArgs.Empty);
            base.OnKeyDown(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Ui.ParentBack(this));
            g.SmoothingMode = SmoothingMode.AntiAlias;
            RectangleF card = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 2f);
            // Unlike DriveCard, the shadow deepens on hover but does not shift.
            Ui.FillRound(g, new RectangleF(0.5f, 1.5f, Width - 1.5f, Height - 2f), Ui.S(8), Color.FromArgb(hover ? 20 : 10, 16, 32, 64));
            Ui.FillRound(g, card, Ui.S(8), Ui.Card);
            Ui.DrawRound(g, card, Ui.S(8), hover || Focused ? Ui.ControlBorderHover : Ui.CardBorder, 1f);
            if (Focused && ShowFocusCues) Ui.DrawRound(g, new RectangleF(2.5f, 2.5f, Width - 5.5f, Height - 6f), Ui.S(7), Ui.Text, 1f);

            int pad = Ui.S(18);
            RectangleF tile = new RectangleF(pad, Ui.S(18), Ui.S(32), Ui.S(32));
            using (SolidBrush b = new SolidBrush(Theme.Bg(Level))) g.FillEllipse(b, tile);
            Ui.DrawGlyph(g, Glyph, Rectangle.Round(tile), Theme.Strong(Level), Ui.S(15));

            Ui.DrawText(g, Caption, Ui.Caption, new Rectangle(pad + Ui.S(44), Ui.S(18), Width - pad * 2 - Ui.S(44), Ui.S(32)), Ui.Secondary, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            // WordBreak with a height of two lines lets the value wrap once before ending in an
            // ellipsis.
            Ui.DrawText(g, Value, Ui.BodyStrong, new Rectangle(pad, Ui.S(60), Width - pad * 2, Ui.BodyStrong.Height * 2 + 2), Ui.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.WordBreak);
            if (Link.Length > 0)
            {
                Color linkColor = hover ? Ui.AccentHover : Ui.AccentText;
                int linkW = Ui.TextWidth(Link, Ui.Body);
                int fy = Height - Ui.S(32);
                Ui.DrawText(g, Link, Ui.Body, new Rectangle(pad, fy, linkW + 2, Ui.S(20)), linkColor, TextFormatFlags.VerticalCenter);
                Ui.DrawGlyph(g, "\uE76C", new Rectangle(pad + linkW + Ui.S(4), fy, Ui.S(12), Ui.S(20)), linkColor, Ui.S(9));
            }
        }
    }

    // Overview preview of recent activity: one row per entry, nothing clickable.
    public class ActivityPreview : Control
    {
        /// <summary>
        /// Entries are drawn in list order, one row each.
        /// </summary>
        public List<LogEntry> Entries = new List<LogEntry>();

        public ActivityPreview()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // This control fills with its own BackColor rather than the parent's colour, so it
            // blends with the card it sits on.
            BackColor = Ui.Card;
        }

        public static int RowHeight { get { return Ui.S(52); } }

        /// <summary>
        /// Reserves at least one row, so the empty-state message has room. For example, three
        /// entries give 3 × S(52).
        /// </summary>
        public int PreferredHeight { get { return Math.Max(1, Entries.Count) * RowHeight; } }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // An empty list shows a single explanatory line instead of rows.
            if (Entries.Count == 0)
            {
                Ui.DrawText(g, "Nothing yet. Alerts, setting changes and rescues will appear here.",
                    Ui.Body, new Rectangle(0, 0, Width, RowHeight), Ui.Secondary, TextFormatFlags.VerticalCenter);
                return;
            }
            for (int i = 0; i < Entries.Count; i++)
            {
                LogEntry l = Entries[i];
                int y = i * RowHeight;
                // Dividers go between rows only, never above the first.
                if (i > 0)
                    using (Pen p = new Pen(Ui.Divider)) g.DrawLine(p, 0, y, Width, y);

                Level tone = l.Level;
                float dot = Ui.S(8);
                // Info entries get the tertiary grey instead of a Theme status colour.
                using (SolidBrush d = new SolidBrush(tone == Level.Info ? Ui.Tertiary : Theme.Strong(tone)))
                    g.FillEllipse(d, Ui.S(2), y + Ui.S(14), dot, dot);

                string when = When(l.Time);
                // The time column is measured first and right-aligned. The title and details get
                // the remaining width, minus an S(12) gap.
                int whenW = Ui.TextWidth(when, Ui.Caption) + Ui.S(4);
                int x = Ui.S(22), w = Width - x - whenW - Ui.S(12);
                Ui.DrawText(g, l.Title, Ui.BodyStrong, new Rectangle(x, y + Ui.S(8), w, Ui.BodyStrong.Height + 2), Ui.Text, TextFormatFlags.EndEllipsis);
                Ui.DrawText(g, string.Join("  ·  ", new[] { l.Drive, l.Details }.Where(s => !string.IsNullOrEmpty(s)).ToArray()),
                    Ui.Caption, new Rectangle(x, y + Ui.S(10) + Ui.BodyStrong.Height, w, Ui.Caption.Height + 2), Ui.Secondary, TextFormatFlags.EndEllipsis);
                Ui.DrawText(g, when, Ui.Caption, new Rectangle(Width - whenW, y + Ui.S(10), whenW, Ui.Caption.Height + 2), Ui.Tertiary, TextFormatFlags.Right);
            }
        }

        /// <summary>
        /// Formats a time relative to today. Today and yesterday get a label plus the culture's
        /// short time, and anything less than 7 days back gets the weekday name. Anything else gets
        /// day, month and year. A date exactly 7 days ago gets the full date. A future date gives a
        /// negative difference, so it also shows as a weekday name.
        /// </summary>
        public static string When(DateTime t)
        {
            var ci = System.Globalization.CultureInfo.CurrentCulture;
            if (t.Date == DateTime.Today) return "Today " + t.ToString("t", ci);
            if (t.Date == DateTime.Today.AddDays(-1)) return "Yesterday " + t.ToString("t", ci);
            if ((DateTime.Today - t.Date).TotalDays < 7) return t.ToString("dddd", ci);
            return t.ToString("d MMM yyyy", ci);
        }
    }

    // A section heading inside the console scroller.
    public class SectionHeader : Label
    {
        public SectionHeader(string text)
        {
            Text = text;
            Font = Ui.BodyStrong;
            ForeColor = Ui.Text;
            AutoSize = true;
            // UseMnemonic off shows an ampersand literally instead of treating it as an access-key
            // marker.
            UseMnemonic = false;
            BackColor = Color.Transparent;
        }
    }
}
