using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace StorageHealthMonitor
{
    // A white panel drawn as a rounded card with a thin border. Children sit inside its Padding
    // and, through Ui.ParentBack, paint on white.
    public class Card : Panel
    {
        public Card()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Ui.Card;
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Outside the corners the card shows what is behind it.
            g.Clear(Ui.ParentBack(this));
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var r = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            Ui.FillRound(g, r, Ui.S(8), BackColor);
            Ui.DrawRound(g, r, Ui.S(8), Ui.CardBorder);
        }
    }
}
