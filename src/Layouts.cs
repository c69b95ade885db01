/*
 * Lays page controls out in one column and styles context menus. StackPanel's OnLayout walks its
 * children in order and asks each kind of control for a height at the available width. It places
 * each child below the previous one and sets the scroll extent from where the last child ends.
 * MenuRenderer paints item backgrounds, text and separators from the Ui palette. Apply sets the
 * renderer, font and padding on a strip and, through Pad, on every nested drop-down.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace StorageHealthMonitor
{
    // Vertical flow layout for the app's pages. Lays controls out top to bottom itself, giving each its preferred
    // height at the panel's width, and sizes the scroll area to fit.
    public class StackPanel : Panel
    {
        /// <summary>
        /// Re-entry guard: SetBounds and AutoScrollMinSize inside OnLayout can raise layout again,
        /// and the flag makes those nested calls return at once.
        /// </summary>
        private bool laying;
        /// <summary>
        /// Upper bound on child width; the default int.MaxValue means no cap.
        /// </summary>
        public int MaxContentWidth = int.MaxValue;

        public StackPanel()
        {
            AutoScroll = true;
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            if (laying) return;
            laying = true;
            try
            {
                // Reserves the scrollbar's width while the bar is hidden, so children get the same
                // width whether or not it appears; e.g. client 600, padding 20, bar 17 gives 563.
                int w = Math.Min(MaxContentWidth, ClientSize.Width - Padding.Horizontal - (VerticalScroll.Visible ? 0 : SystemInformation.VerticalScrollBarWidth));
                // Positions start at DisplayRectangle, the padding offset by the scroll position,
                // so children land where they belong in the scrolled view rather than at the top.
                // (Mono's AutoScrollPosition already holds the padding; DisplayRectangle is the same on both.)
                int x = DisplayRectangle.X, y = DisplayRectangle.Y;
                foreach (Control c in Controls)
                {
                    // A "hidden" tag collapses the control to nothing, and it takes no vertical
                    // space.
                    if (c.Tag as string == "hidden") { c.SetBounds(0, 0, 0, 0); continue; }
                    // The Ui.S(80) floor keeps a very narrow panel from handing out zero or
                    // negative widths.
                    int cw = Math.Max(Ui.S(80), w - c.Margin.Horizontal), ch;
                    Label lab = c as Label;
                    ChoiceCard card = c as ChoiceCard;
                    NoteBox note = c as NoteBox;
                    FluentButton fb = c as FluentButton;
                    FluentTextBox ft = c as FluentTextBox;
                    if (lab != null)
                    {
                        lab.AutoSize = false;
                        // Turning AutoSize off lets the label keep the assigned size; its height
                        // is the word-wrapped text at cw plus its vertical padding and 2.
                        ch = TextRenderer.MeasureText(lab.Text, lab.Font, new Size(cw, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height + lab.Padding.Vertical + 2;
                    }
                    else if (card != null) ch = card.PreferredHeight(cw);
                    else if (note != null || c is InfoBar) ch = c.GetPreferredSize(new Size(cw, 0)).Height;
                    else if (fb != null)
                    {
                        // Buttons keep their natural size instead of being stretched to the column
                        // width.
                        Size ps = fb.GetPreferredSize(Size.Empty);
                        cw = ps.Width;
                        ch = ps.Height;
                    }
                    else if (ft != null)
                    {
                        // A positive MaxWidth narrows text boxes; their height never drops below
                        // Ui.S(34).
                        cw = Math.Min(cw, ft.MaxWidth > 0 ? ft.MaxWidth : cw);
                        ch = Math.Max(Ui.S(34), ft.Height);
                    }
                    else if (c is IHeightForWidth) ch = ((IHeightForWidth)c).PreferredHeight(cw);
                    else
                    {
                        // Other controls keep their own width if it's narrower than the column,
                        // and keep their current height.
                        cw = c.Width > 0 && c.Width < cw ? c.Width : cw;
                        ch = c.Height;
                    }
                    c.SetBounds(x + c.Margin.Left, y + c.Margin.Top, cw, ch);
                    // Neighbouring margins add rather than overlap: a bottom margin of 8 followed
                    // by a top margin of 4 leaves a 12 gap.
                    y += c.Margin.Top + ch + c.Margin.Bottom;
                }
                // Only the height drives scrolling; the zero width means no horizontal scroll is
                // asked for.
                AutoScrollMinSize = new Size(0, y - DisplayRectangle.Y + Padding.Vertical);
            }
            finally { laying = false; }
            // Called after the flag is cleared, so the base layout isn't swallowed by the guard.
            base.OnLayout(e);
        }
    }

    // Context menus in the app's look: flat white tiles with rounded hover, body text, generous padding.
    public class MenuRenderer : ToolStripProfessionalRenderer
    {
        public MenuRenderer() : base(new Colors()) { RoundedEdges = false; }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            // Only a selected, enabled item gets a highlight; others show the white drop-down
            // background.
            if (!e.Item.Selected || !e.Item.Enabled) return;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The highlight is inset Ui.S(4) on each side and 1 pixel top and bottom, with corners
            // of radius Ui.S(4).
            Ui.FillRound(e.Graphics, new RectangleF(Ui.S(4), 1, e.Item.Width - Ui.S(8), e.Item.Height - 2), Ui.S(4), Ui.Hover);
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            e.TextColor = e.Item.Enabled ? Ui.Text : Ui.Disabled;
            base.OnRenderItemText(e);
        }

        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            // Draws a single line across the item's middle, inset Ui.S(12) at both ends.
            int y = e.Item.Height / 2;
            using (Pen p = new Pen(Ui.Divider))
                e.Graphics.DrawLine(p, Ui.S(12), y, e.Item.Width - Ui.S(12), y);
        }

        /// <summary>
        /// Palette for the parts the renderer leaves to the base class: white background and image
        /// margin, card-coloured border, no item border.
        /// </summary>
        class Colors : ProfessionalColorTable
        {
            public override Color ToolStripDropDownBackground { get { return Color.White; } }
            public override Color ImageMarginGradientBegin { get { return Color.White; } }
            public override Color ImageMarginGradientMiddle { get { return Color.White; } }
            public override Color ImageMarginGradientEnd { get { return Color.White; } }
            public override Color MenuBorder { get { return Ui.CardBorder; } }
            public override Color SeparatorDark { get { return Ui.Divider; } }
            public override Color SeparatorLight { get { return Color.White; } }
            public override Color MenuItemSelected { get { return Ui.Hover; } }
            public override Color MenuItemBorder { get { return Color.Transparent; } }
        }

        // Applies the renderer and the app's padding everywhere it has to be set (it doesn't propagate to submenus)
        public static void Apply(ToolStrip menu)
        {
            menu.Renderer = new MenuRenderer();
            menu.Font = Ui.Body;
            menu.Padding = new Padding(Ui.S(2), Ui.S(6), Ui.S(2), Ui.S(6));
            foreach (ToolStripItem item in menu.Items) Pad(item);
        }

        /// <summary>
        /// Separators keep their default padding; a menu item with a drop-down gets its own
        /// renderer and font, and its children are padded recursively.
        /// </summary>
        static void Pad(ToolStripItem item)
        {
            if (!(item is ToolStripSeparator)) item.Padding = new Padding(Ui.S(4), Ui.S(5), Ui.S(4), Ui.S(5));
            ToolStripMenuItem mi = item as ToolStripMenuItem;
            if (mi != null && mi.DropDown != null)
            {
                mi.DropDown.Renderer = new MenuRenderer();
                mi.DropDown.Font = Ui.Body;
                foreach (ToolStripItem child in mi.DropDownItems) Pad(child);
            }
        }
    }
}
