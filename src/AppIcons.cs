using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace StorageHealthMonitor
{
    // The app's icons, drawn at run time: a blue tile with a white shield and check, and for the
    // tray a status dot in the level's colour.
    public static class AppIcons
    {
        static Icon app;
        static readonly Dictionary<Level, Icon> tray = new Dictionary<Level, Icon>();

        /// <summary>The window icon, in the sizes Windows asks for (title bar to Alt+Tab).</summary>
        public static Icon App { get { return app ?? (app = ToIcon(Color.Empty, 16, 20, 24, 32, 40, 48, 64)); } }

        /// <summary>
        /// The tray icon for a level. Info (nothing known yet) shows the plain tile; the other
        /// levels add their dot. Made once per level, so setting it again leaks nothing.
        /// </summary>
        public static Icon ForLevel(Level level)
        {
            Icon i;
            if (!tray.TryGetValue(level, out i))
                tray[level] = i = ToIcon(level == Level.Info ? Color.Empty : Theme.Strong(level), SystemInformation.SmallIconSize.Width);
            return i;
        }

        /// <summary>The icon as a bitmap of this size; Color.Empty draws no status dot.</summary>
        public static Bitmap DrawBitmap(Color badge, int size)
        {
            var b = new Bitmap(size, size, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(b))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // Drawn on a 32-unit grid and scaled to the size.
                g.ScaleTransform(size / 32f, size / 32f);
                Ui.FillRound(g, new RectangleF(1, 1, 30, 30), 7, Ui.Accent);
                using (var shield = new GraphicsPath())
                {
                    shield.AddLine(16f, 5f, 25f, 8.5f);
                    shield.AddLine(25f, 8.5f, 25f, 15f);
                    shield.AddBezier(25f, 15f, 25f, 21f, 21f, 25f, 16f, 27f);
                    shield.AddBezier(16f, 27f, 11f, 25f, 7f, 21f, 7f, 15f);
                    shield.AddLine(7f, 15f, 7f, 8.5f);
                    shield.CloseFigure();
                    g.FillPath(Brushes.White, shield);
                }
                using (var check = new Pen(Ui.Accent, 2.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                    g.DrawLines(check, new[] { new PointF(11.5f, 16f), new PointF(14.8f, 19.3f), new PointF(20.5f, 12.5f) });
                if (badge != Color.Empty)
                {
                    // A large dot, so it still reads at 16 pixels, ringed in white to stand off the tile.
                    using (var dot = new SolidBrush(badge)) g.FillEllipse(dot, 17f, 17f, 14f, 14f);
                    using (var ring = new Pen(Color.White, 2f)) g.DrawEllipse(ring, 17f, 17f, 14f, 14f);
                }
            }
            return b;
        }

        // An .ico in memory with a 32-bit image per size (the form Windows and Mono both read).
        static Icon ToIcon(Color badge, params int[] sizes)
        {
            var images = new List<byte[]>();
            foreach (int n in sizes)
                using (Bitmap b = DrawBitmap(badge, n))
                {
                    int mask = (n + 31) / 32 * 4 * n;
                    var ms = new MemoryStream();
                    var w = new BinaryWriter(ms);
                    // BITMAPINFOHEADER: the height counts the colour rows and the mask rows.
                    w.Write(40); w.Write(n); w.Write(2 * n); w.Write((short)1); w.Write((short)32);
                    w.Write(0); w.Write(n * n * 4 + mask); w.Write(0L); w.Write(0L);
                    // Rows bottom up, BGRA; the AND mask stays clear because the alpha does the work.
                    for (int y = n - 1; y >= 0; y--)
                        for (int x = 0; x < n; x++)
                        {
                            Color c = b.GetPixel(x, y);
                            w.Write(c.B); w.Write(c.G); w.Write(c.R); w.Write(c.A);
                        }
                    w.Write(new byte[mask]);
                    images.Add(ms.ToArray());
                }
            var ico = new MemoryStream();
            var iw = new BinaryWriter(ico);
            iw.Write((short)0); iw.Write((short)1); iw.Write((short)sizes.Length);
            int offset = 6 + 16 * sizes.Length;
            for (int i = 0; i < sizes.Length; i++)
            {
                iw.Write((byte)(sizes[i] % 256)); iw.Write((byte)(sizes[i] % 256)); iw.Write((short)0);
                iw.Write((short)1); iw.Write((short)32); iw.Write(images[i].Length); iw.Write(offset);
                offset += images[i].Length;
            }
            foreach (byte[] d in images) iw.Write(d);
            ico.Position = 0;
            return new Icon(ico);
        }
    }
}
