/*
 * Custom-drawn WinForms controls: a side navigation rail, a flat tab strip, a card that acts as a
 * radio button or checkbox, and a bordered wrapper around a native TextBox. The first three paint
 * themselves double-buffered through the Ui helpers, with sizes passed through Ui.S. They track
 * hover and focus in fields and call Invalidate so OnPaint redraws from that state. Hit tests
 * reuse the same bounds methods as painting, so clicks line up with what is drawn. Changes are
 * reported through ItemClicked, SelectedChanged and CheckedChanged.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace StorageHealthMonitor
{
    /// <summary>
    /// A vertical list of keyed items in two groups: top items stacked under the heading, and
    /// Footer items pinned just above a status band. A click or keyboard activation only raises
    /// ItemClicked; the highlighted item moves only when the handler sets Selected.
    /// </summary>
    public class NavRail : Control
    {
        public event System.Action<string> ItemClicked;
        /// <summary>
        /// Keys should be unique: ItemBounds stores rectangles by key, so two items with the same
        /// key both paint into the later item's rectangle.
        /// </summary>
        public readonly List<NavItem> Items = new List<NavItem>();
        /// <summary>
        /// Null is stored as "" so key comparisons in OnPaint and OnKeyDown never see null; the
        /// setter repaints right away.
        /// </summary>
        public string Selected { get => sel; set { sel = value ?? ""; Invalidate(); } }
        /// <summary>
        /// hot holds the key under the mouse or the key chosen with the arrow keys; "" means none.
        /// </summary>
        string sel = "", hot = "";
        public string Edition = "";   // a small heading above the nav
        public string StatusText = "", StatusDetail = "";
        public Level StatusLevel = Level.Info;
        /// <summary>
        /// Used only to show the full text of an item whose label is too wide to fit.
        /// </summary>
        readonly ToolTip tip = new ToolTip();

        public NavRail()
        {
            // Selectable together with TabStop lets the rail take focus, so Up/Down/Enter/Space
            // reach OnKeyDown.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.White;
            TabStop = true;
        }

        int ItemHeight => Ui.S(40);
        int Top0 => Ui.S(84); // below the caption band
        int StatusHeight => Ui.S(76);

        /// <summary>
        /// Top items stack down from Top0 with a 2 px gap. Footer items stack upward from the
        /// status band. For example, with Ui.S as identity, Height 600 and two footer items, y =
        /// 600 - 76 - 2*42 - 8 = 432. The footer items then sit at 432 and 474, and the last one
        /// ends 10 px above the band.
        /// </summary>
        Dictionary<string, Rectangle> ItemBounds()
        {
            var r = new Dictionary<string, Rectangle>();
            int y = Top0;
            foreach (var it in Items.Where(x => !x.Footer))
            {
                r[it.Key] = new Rectangle(Ui.S(8), y, Width - Ui.S(16), ItemHeight);
                y += ItemHeight + Ui.S(2);
            }
            var footer = Items.Where(x => x.Footer).ToList();
            y = Height - StatusHeight - footer.Count * (ItemHeight + Ui.S(2)) - Ui.S(8);
            foreach (var it in footer) { r[it.Key] = new Rectangle(Ui.S(8), y, Width - Ui.S(16), ItemHeight); y += ItemHeight + Ui.S(2); }
            return r;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // A 1 px line on the right edge separates the rail from the page.
            using (var line = new Pen(Ui.CardBorder)) g.DrawLine(line, Width - 1, 0, Width - 1, Height);

            // App icon + product heading
            int sz = Ui.S(32);
            using (Bitmap b = AppIcons.DrawBitmap(Color.Empty, sz)) g.DrawImage(b, Ui.S(18), Ui.S(22), sz, sz);
            Ui.DrawText(g, "Keepwell", Ui.BodyStrong, new Rectangle(Ui.S(60), Ui.S(20), Width - Ui.S(64), Ui.BodyStrong.Height + 2), Ui.Text);
            // A non-empty Edition replaces the default subtitle under the heading.
            Ui.DrawText(g, Edition.Length > 0 ? Edition : "Drive health and file protection", Ui.Caption, new Rectangle(Ui.S(60), Ui.S(22) + Ui.BodyStrong.Height, Width - Ui.S(64), Ui.Caption.Height + 2), Ui.Secondary);

            var bounds = ItemBounds();
            foreach (var it in Items)
            {
                // This lookup cannot miss, because ItemBounds adds an entry for every key in
                // Items.
                var r = bounds[it.Key];
                bool isSel = it.Key == sel, isHot = it.Key == hot;
                // The selected fill takes precedence over the hover fill when both apply.
                if (isSel || isHot) Ui.FillRound(g, r, Ui.S(4), isSel ? Ui.AccentSoft : Ui.Hover);
                // The selected item gets a 3×16 accent bar at its left edge, centred vertically.
                if (isSel) Ui.FillRound(g, new RectangleF(r.X, r.Y + (r.Height - Ui.S(16)) / 2f, Ui.S(3), Ui.S(16)), Ui.S(2), Ui.Accent);

                Ui.DrawGlyph(g, it.Glyph, new Rectangle(r.X + Ui.S(12), r.Y, Ui.S(20), r.Height), isSel ? Ui.Accent : Ui.Secondary, Ui.S(16));
                // The text starts 44 px in, and the width leaves 80 px in total so the label does
                // not run under a badge.
                Ui.DrawText(g, it.Text, isSel ? Ui.BodyStrong : Ui.Body,
                    new Rectangle(r.X + Ui.S(44), r.Y, r.Width - Ui.S(80), r.Height), isSel ? Ui.AccentText : Ui.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                if (it.Badge > 0)
                {
                    // A Badge of zero or less draws nothing, and counts above 99 are shown as
                    // "99+".
                    string n = it.Badge > 99 ? "99+" : it.Badge.ToString();
                    // The pill is at least 20 px wide, or the text width plus 10. The radius of
                    // bh/2 turns it into a capsule.
                    int bw = Math.Max(Ui.S(20), Ui.TextWidth(n, Ui.CaptionStrong) + Ui.S(10)); int bh = Ui.S(18);
                    var br = new RectangleF(r.Right - bw - Ui.S(10), r.Y + (r.Height - bh) / 2f, bw, bh);
                    Ui.FillRound(g, br, bh / 2f, Theme.Strong(it.BadgeLevel));
                    Ui.DrawText(g, n, Ui.CaptionStrong, Rectangle.Round(br), Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
            }

            // Status footer
            int top = Height - StatusHeight;
            using (var sep = new Pen(Ui.Divider)) g.DrawLine(sep, Ui.S(16), top, Width - Ui.S(16), top);
            float dot = Ui.S(8);
            // The status dot's colour follows StatusLevel.
            using (var b = new SolidBrush(Theme.Strong(StatusLevel))) g.FillEllipse(b, Ui.S(20), top + Ui.S(19), dot, dot);
            Ui.DrawText(g, StatusText, Ui.CaptionStrong, new Rectangle(Ui.S(36), top + Ui.S(14), Width - Ui.S(44), Ui.CaptionStrong.Height + 2), Ui.Text, TextFormatFlags.EndEllipsis);
            // The detail text wraps within the space left in the status band and ends with an
            // ellipsis if it overflows.
            Ui.DrawText(g, StatusDetail, Ui.Caption, new Rectangle(Ui.S(36), top + Ui.S(16) + Ui.CaptionStrong.Height, Width - Ui.S(44), StatusHeight - Ui.S(20) - Ui.CaptionStrong.Height), Ui.Secondary, TextFormatFlags.EndEllipsis | TextFormatFlags.WordBreak);
        }

        /// <summary>
        /// Returns the key of the item containing p, or "" for gaps, the heading and the status
        /// band.
        /// </summary>
        string HitTest(Point p)
        {
            foreach (var kv in ItemBounds()) if (kv.Value.Contains(p)) return kv.Key;
            return "";
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            string h = HitTest(e.Location);
            // Work runs only when the hovered key changes, so ordinary mouse movement neither
            // repaints nor resets the tooltip.
            if (h != hot)
            {
                hot = h; Cursor = h.Length > 0 ? Cursors.Hand : Cursors.Default;
                var it = Items.FirstOrDefault(x => x.Key == h);
                // The tooltip gets the full text only when its width exceeds Width - 100;
                // otherwise passing "" clears it.
                tip.SetToolTip(this, it != null && Ui.TextWidth(it.Text, Ui.Body) > Width - Ui.S(100) ? it.Text : "");
                Invalidate();
            }
            base.OnMouseMove(e);
        }
        /// <summary>
        /// Leaving with the mouse clears hot, which also drops any arrow-key highlight.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { hot = ""; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseClick(MouseEventArgs e)
        {
            string h = HitTest(e.Location);
            // Clicks in gaps (empty key) raise nothing.
            if (h.Length > 0) ItemClicked?.Invoke(h);
            base.OnMouseClick(e);
        }
        /// <summary>
        /// Reporting Up/Down as input keys sends them to OnKeyDown instead of letting them move
        /// focus.
        /// </summary>
        protected override bool IsInputKey(Keys keyData)
        {
            switch (keyData)
            {
                case Keys.Up: case Keys.Down: return true;
            }

            return base.IsInputKey(keyData);
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Navigation follows the order of Items, footer items included, not their order on
            // screen. It starts from hot, or else from sel. If neither is found, i is -1, so both
            // Down and Up land on the first item.
            var keys = Items.Select(x => x.Key).ToList();
            int i = keys.IndexOf(hot.Length > 0 ? hot : sel);
            if (e.KeyCode == Keys.Down) { hot = keys[Math.Min(keys.Count - 1, i + 1)]; Invalidate(); }
            else if (e.KeyCode == Keys.Up) { hot = keys[Math.Max(0, i - 1)]; Invalidate(); }
            else if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space) { if (hot.Length > 0) ItemClicked?.Invoke(hot); }
            base.OnKeyDown(e);
        }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    }

    // ══════════════════════════════════════════════════════════════════════
    // Custom-drawn inputs
    // ══════════════════════════════════════════════════════════════════════
    // Page tabs, drawn flat so they match the cards.
    public class TabStrip : Control
    {
        /// <summary>
        /// The index into Tabs; it starts at 0.
        /// </summary>
        int selected;
        public event EventHandler SelectedChanged;
        public int SelectedIndex
        {
            get => selected;
            set
            {
                // Out-of-range and unchanged values are ignored, so SelectedChanged fires only on
                // a real change. A value set before the tabs are added is dropped.
                if (value == selected || value < 0 || value >= Tabs.Count) return;
                selected = value; Invalidate(); SelectedChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public readonly List<string> Tabs = new List<string>();
        /// <summary>
        /// The index of the tab under the mouse, or -1 for none.
        /// </summary>
        int hot = -1;

        public TabStrip()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Height = Ui.S(44);
            TabStop = true;
        }

        List<Rectangle> TabBounds()
        {
            var list = new List<Rectangle>();
            int x = 0;
            // Every tab is measured in the bold font plus 24 px padding, whether selected or not.
            // This keeps widths from shifting when the selection toggles between Body and
            // BodyStrong. Tabs are spaced 4 px apart.
            foreach (string t in Tabs) { int w = Ui.TextWidth(t, Ui.BodyStrong) + Ui.S(24); list.Add(new Rectangle(x, 0, w, Height)); x += w + Ui.S(4); }
            return list;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            // Clearing to the parent's background lets the strip blend into whatever it sits on.
            g.Clear(Ui.ParentBack(this));
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var tabs = TabBounds();
            for (int i = 0; i < Tabs.Count; i++)
            {
                Rectangle r = tabs[i];
                bool isSel = i == selected;
                // The hover pill is inset 6 px top and bottom, and it is never drawn behind the
                // selected tab.
                if (i == hot && !isSel) Ui.FillRound(g, new RectangleF(r.X, r.Y + Ui.S(6), r.Width, r.Height - Ui.S(12)), Ui.S(4), Ui.Hover);
                Ui.DrawText(g, Tabs[i], isSel ? Ui.BodyStrong : Ui.Body, r, isSel ? Ui.Text : Ui.Secondary, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                if (isSel)
                {
                    // The underline indicator is 28 px wide, or the tab width minus 16 if that is
                    // smaller. It is centred and sits 5 px above the bottom edge.
                    int w = Math.Min(Ui.S(28), r.Width - Ui.S(16));
                    Ui.FillRound(g, new RectangleF(r.X + (r.Width - w) / 2f, r.Bottom - Ui.S(5), w, Ui.S(3)), Ui.S(2), Ui.Accent);
                }
                // A focus outline is drawn around the selected tab only while focused with focus
                // cues on.
                if (isSel && Focused && ShowFocusCues) Ui.DrawRound(g, new RectangleF(r.X + 1, r.Y + Ui.S(5), r.Width - 2, r.Height - Ui.S(10)), Ui.S(4), Ui.Text);
            }
        }

        int HitTest(Point p) { var tabs = TabBounds(); for (int i = 0; i < tabs.Count; i++) if (tabs[i].Contains(p)) return i; return -1; }
        protected override void OnMouseMove(MouseEventArgs e) { int h = HitTest(e.Location); if (h != hot) { hot = h; Cursor = h >= 0 ? Cursors.Hand : Cursors.Default; Invalidate(); } base.OnMouseMove(e); }
        protected override void OnMouseLeave(EventArgs e) { hot = -1; Invalidate(); base.OnMouseLeave(e); }
        /// <summary>
        /// A click takes focus and selects the tab. Clicking the tab that is already selected
        /// raises no event.
        /// </summary>
        protected override void OnMouseClick(MouseEventArgs e) { int h = HitTest(e.Location); if (h >= 0) { Focus(); SelectedIndex = h; } base.OnMouseClick(e); }
        protected override bool IsInputKey(Keys keyData)
        {
            switch (keyData)
            {
                case Keys.Left: case Keys.Right: return true;
            }

            return base.IsInputKey(keyData);
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Right/Left clamp at the ends. At the last or first tab the setter sees an unchanged
            // value and raises nothing.
            if (e.KeyCode == Keys.Right) SelectedIndex = Math.Min(Tabs.Count - 1, selected + 1);
            if (e.KeyCode == Keys.Left) SelectedIndex = Math.Max(0, selected - 1);
            base.OnKeyDown(e);
        }
        /// <summary>
        /// Repainting on focus changes shows or hides the outline drawn in OnPaint.
        /// </summary>
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
    }

    // A clickable radio card
    public class ChoiceCard : Control
    {
        bool isChecked, hover;
        public event EventHandler CheckedChanged;
        /// <summary>
        /// When true, the card toggles on click and takes no part in sibling exclusivity.
        /// </summary>
        public bool CheckBox; // checkbox instead of radio
        public bool ShowShield;
        public string Description = "";

        /// <summary>
        /// StandardClick is what routes mouse clicks to OnClick below.
        /// </summary>
        public ChoiceCard() { SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.StandardClick | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); TabStop = true; Cursor = Cursors.Hand; }

        public bool Checked
        {
            get => isChecked;
            // Checking a radio card unchecks every other radio-style ChoiceCard in the same
            // Parent. Checkbox cards neither clear others nor get cleared. The siblings are
            // cleared, raising their own CheckedChanged, before this card raises its event. A card
            // with no Parent yet clears nothing.
            set { if (isChecked == value) return; isChecked = value; if (value && !CheckBox && Parent != null) foreach (var c in Parent.Controls.OfType<ChoiceCard>().Where(x => x != this && !x.CheckBox)) c.Checked = false; Invalidate(); CheckedChanged?.Invoke(this, EventArgs.Empty); }
        }

        /// <summary>
        /// This mirrors the layout in OnPaint: 14 px top, the title line, an optional 2 px gap plus
        /// wrapped description, and 14 px bottom. The 60 here equals the 48 text offset plus the 12
        /// right margin; keep both in sync when changing either.
        /// </summary>
        public int PreferredHeight(int width)
        {
            int textW = width - Ui.S(60) - (ShowShield ? Ui.S(28) : 0);
            // The shield's 28 px must match the same reduction in OnPaint's textW, or the measured
            // height and the drawn wrapping will disagree.
            return Ui.S(14) + Ui.BodyStrong.Height + (Description.Length > 0 ? Ui.S(2) + Ui.TextHeight(Description, Ui.Body, textW) : 0) + Ui.S(14);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(Ui.ParentBack(this));
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The half-pixel inset puts the anti-aliased 1 px border on pixel centres so it is not
            // clipped at the edges.
            var r = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            Ui.FillRound(g, r, Ui.S(6), isChecked ? Ui.AccentSoft : (hover ? Ui.Hover : Color.White));
            Ui.DrawRound(g, r, Ui.S(6), isChecked ? Ui.Accent : (hover ? Ui.ControlBorderHover : Ui.ControlBorder), isChecked ? 1.5f : 1f);
            // The focus ring is drawn 2 px inside the card border.
            if (Focused && ShowFocusCues) Ui.DrawRound(g, new RectangleF(2.5f, 2.5f, Width - 5.5f, Height - 5.5f), Ui.S(5), Ui.Text);

            // radio / checkbox indicator
            float ind = Ui.S(18), ix = Ui.S(16), iy = Ui.S(15);
            if (CheckBox)
            {
                var box = new RectangleF(ix, iy, ind, ind);
                // A checked box is filled with the accent colour, and the glyph is drawn in white
                // at 12 px over it.
                if (isChecked) { Ui.FillRound(g, box, Ui.S(4), Ui.Accent); Ui.DrawGlyph(g, "\uE73E", Rectangle.Round(box), Color.White, Ui.S(12)); }
                else { Ui.FillRound(g, box, Ui.S(4), Color.White); Ui.DrawRound(g, box, Ui.S(4), Ui.ControlUnderline); }
            }
            else
            {
                using (var pen = new Pen(isChecked ? Ui.Accent : Ui.ControlUnderline, 1.2f)) g.DrawEllipse(pen, ix, iy, ind, ind);
                if (isChecked)
                {
                    // The 10 px dot is centred in the 18 px ring, offset 4 px on each side.
                    using (var b = new SolidBrush(Ui.Accent)) { float d = Ui.S(10); g.FillEllipse(b, ix + (ind - d) / 2, iy + (ind - d) / 2, d, d); }
                }
            }

            int textX = Ui.S(48);
            int textW = Width - textX - Ui.S(12) - (ShowShield ? Ui.S(28) : 0);
            Ui.DrawText(g, Text, Ui.BodyStrong, new Rectangle(textX, Ui.S(14), textW, Ui.BodyStrong.Height + 2), Ui.Text, TextFormatFlags.EndEllipsis);
            // The description starts at 16, 2 px below the title's 14 offset, matching the gap
            // PreferredHeight adds.
            if (Description.Length > 0) Ui.DrawText(g, Description, Ui.Body, new Rectangle(textX, Ui.S(16) + Ui.BodyStrong.Height, textW, Height - Ui.S(16) - Ui.BodyStrong.Height), Ui.Secondary, TextFormatFlags.WordBreak);
            if (ShowShield)
            {
                // The shield icon sits 36 px from the right edge, inside the 28 px reserved from
                // the text width plus the 12 px margin.
                using (Icon i = new Icon(SystemIcons.Shield, Ui.S(20), Ui.S(20))) g.DrawIcon(i, new Rectangle(Width - Ui.S(36), Ui.S(14), Ui.S(20), Ui.S(20)));
            }
        }

        /// <summary>
        /// A radio card is always set to true, so clicking one that is already checked changes
        /// nothing. A checkbox card toggles.
        /// </summary>
        protected override void OnClick(EventArgs e) { Focus(); if (CheckBox) Checked = !isChecked; else Checked = true; base.OnClick(e); }
        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
        /// <summary>
        /// Space does the same as a click; Handled stops further processing of the key.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e) { if (e.KeyCode == Keys.Space) { Checked = CheckBox ? !isChecked : true; e.Handled = true; } base.OnKeyDown(e); }
    }

    // A single-line text input with a Fluent 2 look: 1px outline and a 2px
    // accent underline when focused. Wraps a borderless native TextBox.
    public class FluentTextBox : UserControl
    {
        /// <summary>
        /// The native TextBox does the editing, while this host paints the border and underline
        /// around it.
        /// </summary>
        public readonly TextBox Box = new TextBox { BorderStyle = BorderStyle.None };
        public int MaxWidth { get; set; }

        public FluentTextBox()
        {
            // The host is not Selectable; focus is meant for Box, and its events drive repainting
            // here.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.White;
            Box.Font = Ui.Body; Box.BackColor = Color.White; Box.ForeColor = Ui.Text;
            Controls.Add(Box);
            // The border and underline depend on Box.Focused, so the host repaints when the inner
            // box gains or loses focus.
            Box.GotFocus += (s, e) => Invalidate();
            Box.LostFocus += (s, e) => Invalidate();
            // Forwarding the event lets subscribers to this control's TextChanged see edits typed
            // into Box.
            Box.TextChanged += (s, e) => OnTextChanged(e);
            Box.MouseEnter += (s, e) => { hover = true; Invalidate(); };
            Box.MouseLeave += (s, e) => { hover = false; Invalidate(); };
            Height = Ui.S(34); Width = Ui.S(380);
            Padding = new Padding(0); Margin = new Padding(0);
        }

        bool hover;
        public override string Text { get => Box.Text; set => Box.Text = value; }
        public bool UseSystemPasswordChar { get => Box.UseSystemPasswordChar; set => Box.UseSystemPasswordChar = value; }
        /// <summary>
        /// The read-only tint is applied to both Box and host so the padding around the box
        /// matches. OnPaint also drops the underline in this state.
        /// </summary>
        public bool ReadOnly { get => Box.ReadOnly; set { Box.ReadOnly = value; Box.BackColor = value ? Color.FromArgb(248, 249, 251) : Color.White; BackColor = Box.BackColor; Invalidate(); } }
        public CharacterCasing CharacterCasing { get => Box.CharacterCasing; set => Box.CharacterCasing = value; }
        public int MaxLength { get => Box.MaxLength; set => Box.MaxLength = value; }
        /// <summary>
        /// The height grows to the font height plus 14 px, with a minimum of 34; for example, a 28
        /// px font gives 42. PerformLayout then re-centres Box.
        /// </summary>
        public Font BoxFont { get => Box.Font; set { Box.Font = value; Height = Math.Max(Ui.S(34), value.Height + Ui.S(14)); PerformLayout(); } }

        /// <summary>
        /// This hides the base Focus so callers focus the inner TextBox rather than the container.
        /// </summary>
        new public bool Focus() => Box.Focus();
        public void SelectAll() => Box.SelectAll();
        public new bool IsFocused => Box.Focused;

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            int pad = Ui.S(10);
            // Box keeps its own height, centred vertically, with 10 px of padding on the left and
            // right.
            Box.SetBounds(pad, (Height - Box.Height) / 2, Width - 2 * pad, Box.Height);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(Ui.ParentBack(this));
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var r = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            Ui.FillRound(g, r, Ui.S(4), Box.BackColor);
            // The hover border applies only while unfocused; a focused box shows the normal border
            // plus the accent underline.
            Ui.DrawRound(g, r, Ui.S(4), Box.Focused ? Ui.ControlBorder : (hover ? Ui.ControlBorderHover : Ui.ControlBorder));
            // Anti-aliasing is turned off so the underline stays a crisp, pixel-aligned bar.
            g.SmoothingMode = SmoothingMode.None;
            if (Box.Focused)
            {
                // When focused, a 2 px accent bar is drawn at the bottom, inset 3 px on each side.
                using (var b = new SolidBrush(Ui.Accent)) g.FillRectangle(b, Ui.S(3), Height - Ui.S(2), Width - Ui.S(6), Ui.S(2));
            }
            else if (!Box.ReadOnly)
            {
                // When unfocused and editable, a 1 px underline is drawn on the bottom row;
                // read-only boxes get none.
                using (var p = new Pen(Ui.ControlUnderline)) g.DrawLine(p, Ui.S(4), Height - 1, Width - Ui.S(5), Height - 1);
            }
        }

        /// <summary>
        /// Clicks on the padding around Box pass focus to the inner TextBox.
        /// </summary>
        protected override void OnClick(EventArgs e) { Box.Focus(); base.OnClick(e); }
    }
}
