/*
 * Paints a Button itself in one of several kinds, with an optional icon-font glyph and an
 * administrator shield. Changing the kind, glyph, shield or text goes through Resized, which
 * re-sizes an auto-sized button from GetPreferredSize and asks the parent to lay out again.
 * GetPreferredSize and OnPaint both rely on ContentWidth, so the measured width and the painted
 * content stay in step. The mouse, enable and focus overrides only set the hover and pressed flags
 * and repaint, and OnPaint reads those flags to pick its colours.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace StorageHealthMonitor
{
    // A button with the Fluent look: filled accent (Primary), outlined (Secondary), flat until
    // hovered (Subtle) or link text (Link). An optional glyph from the icon font goes before the
    // text (after it on a link), and Shield adds the administrator shield. Still a real Button, so
    // AcceptButton, CancelButton and DialogResult work as usual.
    public class FluentButton : Button
    {
        ButtonKind kind;
        string glyph;
        bool shield, hover, pressed;

        public FluentButton(string text, ButtonKind kind, string glyph = "")
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer | ControlStyles.SupportsTransparentBackColor, true);
            this.kind = kind;
            // A null glyph is stored as "", so every later Length check works.
            this.glyph = glyph ?? "";
            Text = text;
            Font = Ui.Body;
            Cursor = Cursors.Hand;
            AutoSize = true;
            // Set right away so the button already has its content size before it is placed.
            Size = GetPreferredSize(Size.Empty);
        }

        /// <summary>
        /// Each setter ignores an unchanged value, which skips a needless relayout; Glyph compares
        /// after turning null into "".
        /// </summary>
        public ButtonKind Kind { get { return kind; } set { if (kind == value) return; kind = value; Resized(); } }
        public string Glyph { get { return glyph; } set { if (glyph == (value ?? "")) return; glyph = value ?? ""; Resized(); } }
        public bool Shield { get { return shield; } set { if (shield == value) return; shield = value; Resized(); } }

        /// <summary>
        /// Accent is painted exactly like Primary.
        /// </summary>
        bool Filled { get { return kind == ButtonKind.Primary || kind == ButtonKind.Accent; } }
        int IconSize { get { return Ui.S(16); } }
        int Gap { get { return Ui.S(8); } }
        int PadX { get { return kind == ButtonKind.Link ? Ui.S(2) : Ui.S(12); } }

        // Shield, glyph and text side by side, with a gap only between parts that are there.
        int ContentWidth()
        {
            // Text 60 wide: with a glyph 60 + 16 + 8 = 84, adding the shield 84 + 16 + 8 = 108; a
            // glyph alone gives 16, with no gap (sizes before Ui.S scaling).
            int w = Text.Length > 0 ? Ui.TextWidth(Text, Font) : 0;
            if (glyph.Length > 0) w += IconSize + (w > 0 ? Gap : 0);
            if (shield) w += IconSize + (w > 0 ? Gap : 0);
            return w;
        }

        /// <summary>Content plus padding, never below MinimumSize.</summary>
        public override Size GetPreferredSize(Size proposedSize)
        {
            // With a 15-pixel font, non-link kinds get max(32, 27) = 32 and a link gets 23 (before
            // Ui.S scaling).
            int h = kind == ButtonKind.Link ? Font.Height + Ui.S(8) : Math.Max(Ui.S(32), Font.Height + Ui.S(12));
            // Content of 108 plus 2 × 12 padding gives 132, raised to MinimumSize when that is
            // larger.
            return new Size(Math.Max(MinimumSize.Width, ContentWidth() + 2 * PadX), Math.Max(MinimumSize.Height, h));
        }

        // A new kind, shield or text can change the width: an auto-sized button follows it.
        void Resized()
        {
            if (AutoSize) Size = GetPreferredSize(Size.Empty);
            // The size may have changed, so the parent lays its children out again.
            Parent?.PerformLayout();
            Invalidate();
        }
        /// <summary>
        /// Text changes also go through Resized, so an auto-sized button follows its caption.
        /// </summary>
        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Resized(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Clears to the parent's background, so the corners outside the rounded shape blend
            // in.
            g.Clear(Ui.ParentBack(this));
            g.SmoothingMode = SmoothingMode.AntiAlias;
            bool on = Enabled;
            // The half-pixel inset puts one-pixel borders on pixel centres, so they stay sharp
            // with antialiasing.
            var r = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            float radius = Ui.S(4);
            Color fore;
            if (Filled)
            {
                // Disabled takes precedence, then pressed, then hover, then the normal accent.
                Ui.FillRound(g, r, radius, !on ? Ui.Hover : pressed ? Ui.Brand : hover ? Ui.AccentHover : Ui.Accent);
                fore = on ? Color.White : Ui.Disabled;
            }
            else if (kind == ButtonKind.Secondary)
            {
                Ui.FillRound(g, r, radius, pressed ? Ui.Hover : hover ? Color.FromArgb(0xF9, 0xF9, 0xF9) : Color.White);
                Ui.DrawRound(g, r, radius, !on ? Ui.Divider : hover ? Ui.ControlBorderHover : Ui.ControlBorder);
                fore = on ? Ui.Text : Ui.Disabled;
            }
            else if (kind == ButtonKind.Subtle)
            {
                // A Subtle button has no fill unless it is enabled and hovered or pressed.
                if (on && (hover || pressed)) Ui.FillRound(g, r, radius, pressed ? Ui.Pressed : Ui.Hover);
                fore = on ? Ui.Text : Ui.Disabled;
            }
            else fore = !on ? Ui.Disabled : hover ? Ui.AccentHover : Ui.AccentText;
            // The focus ring sits two pixels inside the edge and is drawn only while focus cues
            // are shown.
            if (Focused && ShowFocusCues) Ui.DrawRound(g, new RectangleF(2.5f, 2.5f, Width - 5.5f, Height - 5.5f), Ui.S(3), Filled ? Color.White : Ui.Text);

            // Uses the same ContentWidth as GetPreferredSize, so the content is centred and fits.
            int x = (Width - ContentWidth()) / 2;
            var box = new Rectangle(0, 0, IconSize, Height);
            if (shield)
            {
                int y = (Height - IconSize) / 2;
                using (var icon = new Icon(SystemIcons.Shield, IconSize, IconSize)) g.DrawIcon(icon, new Rectangle(x, y, IconSize, IconSize));
                x += IconSize + Gap;
            }
            // A link draws its glyph after the text, at size 10 instead of 14.
            bool glyphFirst = glyph.Length > 0 && kind != ButtonKind.Link;
            if (glyphFirst) { box.X = x; Ui.DrawGlyph(g, glyph, box, fore, Ui.S(14)); x += IconSize + Gap; }
            if (Text.Length > 0)
            {
                int tw = Ui.TextWidth(Text, Font);
                Ui.DrawText(g, Text, Font, new Rectangle(x, 0, tw + 1, Height), fore, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
                // Advancing by Gap puts a trailing glyph exactly where ContentWidth allowed for
                // it.
                x += tw + Gap;
            }
            if (glyph.Length > 0 && !glyphFirst) { box.X = x; Ui.DrawGlyph(g, glyph, box, fore, Ui.S(10)); }
        }

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        /// <summary>
        /// Leaving also clears pressed, so dragging off the button doesn't leave it looking held
        /// down.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { hover = pressed = false; Invalidate(); base.OnMouseLeave(e); }
        /// <summary>
        /// Only the left button shows the pressed look.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { if (e.Button == MouseButtons.Left) { pressed = true; Invalidate(); } base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { pressed = false; Invalidate(); base.OnMouseUp(e); }
        /// <summary>
        /// Repaints so the disabled colours show at once.
        /// </summary>
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
        /// <summary>
        /// Repaints so the focus ring appears or disappears with focus.
        /// </summary>
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
    }
}
