using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace StorageHealthMonitor
{
    // The band at the top of the setup guide: the app's icon and name, where the guide is
    // ("Step 2 of 5" with one bar per step), the page's title and a line under it. A Step of 0
    // hides the steps.
    public class SetupHeader : Control
    {
        public string Title = "", Subtitle = "";
        public int Step, Steps;

        public SetupHeader()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Ui.Canvas;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int pad = Ui.S(44), top = Ui.S(22), sz = Ui.S(24);
            using (Bitmap b = AppIcons.DrawBitmap(Color.Empty, sz)) g.DrawImage(b, pad, top, sz, sz);
            Ui.DrawText(g, "Storage Health Monitor", Ui.BodyStrong, new Rectangle(pad + sz + Ui.S(10), top, Ui.S(200), sz), Ui.Text, TextFormatFlags.VerticalCenter);

            if (Step > 0 && Steps > 0)
            {
                // The bars end at the right edge; the steps done and this one are filled.
                int bw = Ui.S(28), gap = Ui.S(4), x = Width - pad - Steps * bw - (Steps - 1) * gap;
                for (int i = 0; i < Steps; i++)
                    Ui.FillRound(g, new RectangleF(x + i * (bw + gap), top + (sz - Ui.S(4)) / 2f, bw, Ui.S(4)), Ui.S(2), i < Step ? Ui.Accent : Theme.Track);
                string where = "Step " + Math.Min(Step, Steps) + " of " + Steps;
                int ww = Ui.TextWidth(where, Ui.Caption);
                Ui.DrawText(g, where, Ui.Caption, new Rectangle(x - ww - Ui.S(10), top, ww, sz), Ui.Secondary, TextFormatFlags.VerticalCenter);
            }

            int y = top + sz + Ui.S(18), w = Width - 2 * pad;
            int h = Ui.Title.Height + Ui.S(2);
            Ui.DrawText(g, Title, Ui.Title, new Rectangle(pad, y, w, h), Ui.Text, TextFormatFlags.EndEllipsis);
            y += h + Ui.S(2);
            Ui.DrawText(g, Subtitle, Ui.Body, new Rectangle(pad, y, w, Math.Max(0, Height - y - Ui.S(4))), Ui.Secondary, TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis);
            using (var line = new Pen(Ui.CardBorder)) g.DrawLine(line, 0, Height - 1, Width, Height - 1);
        }
    }
}
