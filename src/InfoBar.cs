using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace StorageHealthMonitor
{
    // A banner across a page: the level's icon, a bold title, the text and an optional button.
    // A strong bar is tinted in its level's colours and its button is the primary one; the others
    // are white cards with a coloured edge.
    public class InfoBar : Control, IHeightForWidth
    {
        public readonly FluentButton Action = new FluentButton("", ButtonKind.Secondary, "") { Visible = false };
        public bool Strong;
        private Level level = Level.Info;
        private string title = "", text = "";
        private bool hasAction;
        private Rectangle titleRect, textRect;

        public InfoBar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Controls.Add(Action);
        }

        /// <summary>
        /// A null action hides the button; shield puts the elevation shield on it. Strong must be
        /// set before, because it picks the button's kind.
        /// </summary>
        public void Set(Level level, string title, string text, string action, bool shield)
        {
            this.level = level;
            this.title = title ?? "";
            this.text = text ?? "";
            // Kept apart from Action.Visible, which reads false while the page is hidden.
            hasAction = action != null;
            Action.Text = action ?? "";
            Action.Shield = shield;
            Action.Kind = Strong ? ButtonKind.Primary : ButtonKind.Secondary;
            Action.Visible = hasAction;
            PerformLayout();
            Invalidate();
            // The height follows the text, so a parent that stacks its children measures again.
            if (Parent != null) Parent.PerformLayout();
        }

        // The icon of each level in the icon font.
        public static string GlyphFor(Level level)
        {
            return level == Level.Good ? Glyph.Completed : level == Level.Info ? Glyph.Info : level == Level.Warning ? Glyph.Warning : Glyph.Error;
        }

        /// <summary>
        /// With apply false this only measures; OnLayout, OnPaint and the height share this one
        /// path. The button sits at the right while the text keeps 280 px, and under it otherwise.
        /// </summary>
        private int Arrange(int width, bool apply)
        {
            int pad = Ui.S(16), left = pad + Ui.S(46);
            Size b = hasAction ? Action.GetPreferredSize(Size.Empty) : Size.Empty;
            bool side = hasAction && width - left - pad - b.Width - Ui.S(16) >= Ui.S(280);
            int tw = Math.Max(Ui.S(80), width - left - pad - (side ? b.Width + Ui.S(16) : 0));
            int th = Ui.TextHeight(title, Ui.BodyStrong, tw);
            titleRect = new Rectangle(left, pad, tw, th);
            textRect = new Rectangle(left, pad + th + (th > 0 ? Ui.S(2) : 0), tw, Ui.TextHeight(text, Ui.Body, tw));
            int y = textRect.Bottom + (hasAction && !side ? Ui.S(10) + b.Height : 0);
            // Never shorter than the icon.
            int height = Math.Max(y, pad + Ui.S(32)) + pad;
            if (apply && hasAction)
                Action.SetBounds(side ? width - pad - b.Width : left, side ? (height - b.Height) / 2 : textRect.Bottom + Ui.S(10), b.Width, b.Height);
            return height;
        }

        public int PreferredHeight(int width) { return Arrange(width, false); }
        public override Size GetPreferredSize(Size proposedSize)
        {
            int w = proposedSize.Width > 0 ? proposedSize.Width : Width;
            return new Size(w, Arrange(w, false));
        }
        protected override void OnLayout(LayoutEventArgs levent) { Arrange(Width, true); base.OnLayout(levent); }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(Ui.ParentBack(this));
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Arrange(Width, false);
            var r = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            if (Strong)
            {
                Ui.FillRound(g, r, Ui.S(8), Theme.Bg(level));
                Ui.DrawRound(g, r, Ui.S(8), Theme.Strong(level));
            }
            else
            {
                Ui.FillRound(g, r, Ui.S(8), Ui.Card);
                Ui.DrawRound(g, r, Ui.S(8), Ui.CardBorder);
                // The coloured edge runs down the left side, inside the rounded corners.
                Ui.FillRound(g, new RectangleF(Ui.S(4), Ui.S(10), Ui.S(3), Height - Ui.S(20)), Ui.S(2), Theme.Strong(level));
            }
            var icon = new Rectangle(Ui.S(16), Ui.S(16), Ui.S(32), Ui.S(32));
            using (var b = new SolidBrush(Strong ? Theme.Strong(level) : Theme.Bg(level))) g.FillEllipse(b, icon);
            Ui.DrawGlyph(g, GlyphFor(level), icon, Strong ? Color.White : Theme.Strong(level), Ui.S(16));
            Ui.DrawText(g, title, Ui.BodyStrong, titleRect, Strong ? Theme.Fg(level) : Ui.Text, TextFormatFlags.WordBreak);
            Ui.DrawText(g, text, Ui.Body, textRect, Ui.Text, TextFormatFlags.WordBreak);
        }
    }

    // A tinted note in a page: the level's icon (unless Icon is off), an optional bold title and
    // the text, which may hold line breaks.
    public class NoteBox : Control
    {
        private Level level = Level.Info;
        private string title = "";
        private bool icon = true;

        public NoteBox()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        public Level Level { get { return level; } set { level = value; Invalidate(); } }
        public string Title { get { return title; } set { title = value ?? ""; Changed(); } }
        public bool Icon { get { return icon; } set { icon = value; Changed(); } }
        protected override void OnTextChanged(EventArgs e) { Changed(); base.OnTextChanged(e); }

        // The height follows the text, so a parent that stacks its children measures again.
        private void Changed() { Invalidate(); if (Parent != null) Parent.PerformLayout(); }

        private int Pad { get { return Ui.S(14); } }
        private int TextLeft { get { return icon ? Pad + Ui.S(30) : Pad + Ui.S(4); } }
        private int TitleHeight(int tw) { return Ui.TextHeight(title, Ui.BodyStrong, tw); }

        public override Size GetPreferredSize(Size proposedSize)
        {
            int w = proposedSize.Width > 0 ? proposedSize.Width : Width;
            int tw = Math.Max(Ui.S(80), w - TextLeft - Pad), th = TitleHeight(tw);
            int h = th + (th > 0 && Text.Length > 0 ? Ui.S(2) : 0) + Ui.TextHeight(Text, Ui.Body, tw);
            return new Size(w, Pad + Math.Max(h, Ui.S(20)) + Pad);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(Ui.ParentBack(this));
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Ui.FillRound(g, new RectangleF(0, 0, Width - 1, Height - 1), Ui.S(6), Theme.Bg(level));
            if (icon) Ui.DrawGlyph(g, InfoBar.GlyphFor(level), new Rectangle(Pad, Pad, Ui.S(20), Ui.S(20)), Theme.Strong(level), Ui.S(16));
            int tw = Math.Max(Ui.S(80), Width - TextLeft - Pad), th = TitleHeight(tw);
            Ui.DrawText(g, title, Ui.BodyStrong, new Rectangle(TextLeft, Pad, tw, th), Theme.Fg(level), TextFormatFlags.WordBreak);
            int top = Pad + th + (th > 0 ? Ui.S(2) : 0);
            Ui.DrawText(g, Text, Ui.Body, new Rectangle(TextLeft, top, tw, Math.Max(0, Height - top - Pad + Ui.S(2))), Ui.Text, TextFormatFlags.WordBreak);
        }
    }
}
