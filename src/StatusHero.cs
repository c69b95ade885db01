using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace StorageHealthMonitor
{
    // The overview's headline card: a large status icon in the level's colours, the headline,
    // what it means, a small line about the last check, and up to two buttons. The owner sets
    // the fields and the buttons, then calls RefreshLayout.
    public class StatusHero : Control, IHeightForWidth
    {
        public Level Level = Level.Good;
        public string Headline = "", Details = "", Meta = "";
        public readonly HeroButton Primary = new HeroButton(ButtonKind.Primary), Secondary = new HeroButton(ButtonKind.Secondary);

        // A button that remembers whether it was asked to show: Visible reads false while the
        // page or the window is hidden, and the layout must not follow that.
        public class HeroButton : FluentButton
        {
            // Hidden until the owner gives it a text and shows it, so no empty button shows before
            // the first check.
            private bool shown;
            public HeroButton(ButtonKind kind) : base("", kind, "") { base.Visible = false; }
            public new bool Visible { get { return shown; } set { shown = value; base.Visible = value; } }
        }

        public StatusHero()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Controls.Add(Primary);
            Controls.Add(Secondary);
        }

        private int Pad { get { return Ui.S(24); } }
        private int IconSize { get { return Ui.S(56); } }
        private int TextLeft { get { return Pad + IconSize + Ui.S(20); } }
        private int TextWidth(int width) { return Math.Max(Ui.S(120), width - TextLeft - Pad); }

        /// <summary>
        /// With apply false this only measures, so the height and the layout agree. The buttons
        /// go in one row under the text.
        /// </summary>
        private int Arrange(int width, bool apply)
        {
            int tw = TextWidth(width);
            int y = Pad + Ui.TextHeight(Headline, Ui.Subtitle, tw);
            if (Details.Length > 0) y += Ui.S(6) + Ui.TextHeight(Details, Ui.Body, tw);
            if (Meta.Length > 0) y += Ui.S(8) + Ui.TextHeight(Meta, Ui.Caption, tw);
            int x = TextLeft, row = 0;
            foreach (HeroButton b in new[] { Primary, Secondary })
            {
                if (!b.Visible) continue;
                Size s = b.GetPreferredSize(Size.Empty);
                if (apply) b.SetBounds(x, y + Ui.S(16), s.Width, s.Height);
                x += s.Width + Ui.S(8);
                row = Math.Max(row, Ui.S(16) + s.Height);
            }
            return Math.Max(y + row, Pad + IconSize) + Pad;
        }

        public int PreferredHeight(int width) { return Arrange(width, false); }
        protected override void OnLayout(LayoutEventArgs levent) { Arrange(Width, true); base.OnLayout(levent); }

        /// <summary>Lays the buttons out again and repaints, after the fields have changed.</summary>
        public void RefreshLayout()
        {
            PerformLayout();
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(Ui.ParentBack(this));
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // A soft shadow one pixel lower, as the drive cards have.
            Ui.FillRound(g, new RectangleF(0.5f, 1.5f, Width - 1.5f, Height - 2f), Ui.S(8), Color.FromArgb(12, 16, 32, 64));
            var card = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 2f);
            Ui.FillRound(g, card, Ui.S(8), Ui.Card);
            Ui.DrawRound(g, card, Ui.S(8), Ui.CardBorder);
            // The top edge carries the level's colour.
            Ui.FillRound(g, new RectangleF(Ui.S(8), 0.5f, Width - Ui.S(16), Ui.S(3)), Ui.S(2), Theme.Strong(Level));

            var icon = new Rectangle(Pad, Pad, IconSize, IconSize);
            using (var b = new SolidBrush(Theme.Bg(Level))) g.FillEllipse(b, icon);
            Ui.DrawGlyph(g, InfoBar.GlyphFor(Level), icon, Theme.Strong(Level), Ui.S(28));

            int tw = TextWidth(Width), y = Pad;
            int h = Ui.TextHeight(Headline, Ui.Subtitle, tw);
            Ui.DrawText(g, Headline, Ui.Subtitle, new Rectangle(TextLeft, y, tw, h), Ui.Text, TextFormatFlags.WordBreak);
            y += h;
            if (Details.Length > 0)
            {
                y += Ui.S(6);
                h = Ui.TextHeight(Details, Ui.Body, tw);
                Ui.DrawText(g, Details, Ui.Body, new Rectangle(TextLeft, y, tw, h), Ui.Secondary, TextFormatFlags.WordBreak);
                y += h;
            }
            if (Meta.Length > 0)
            {
                y += Ui.S(8);
                Ui.DrawText(g, Meta, Ui.Caption, new Rectangle(TextLeft, y, tw, Ui.TextHeight(Meta, Ui.Caption, tw)), Ui.Tertiary, TextFormatFlags.WordBreak);
            }
        }
    }
}
