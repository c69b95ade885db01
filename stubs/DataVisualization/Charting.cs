// Stand-in for the chart control of the .NET Framework's System.Windows.Forms.DataVisualization,
// with only the members StorageHealthMonitor uses: a chart with one area, titles and series of
// (x, y) points, drawn as a plain line over the points' range (or the axis' Minimum/Maximum).
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace System.Windows.Forms.DataVisualization.Charting
{
    public enum AntiAliasingStyles { None = 0, Text = 1, Graphics = 2, All = 3 }
    public enum TextAntiAliasingQuality { Normal, High, SystemDefault }
    public enum SeriesChartType { Point = 0, Line = 3, StepLine = 5, Column = 10, Area = 13 }
    public enum ChartValueType { Auto, Double, Single, Int32, Int64, UInt32, UInt64, String, DateTime, Date, Time, DateTimeOffset }
    public enum Docking { Top, Right, Bottom, Left }

    public class Grid { public bool Enabled { get; set; } = true; public Color LineColor { get; set; } = Color.Black; }
    public class TickMark : Grid { }
    public class LabelStyle { public Color ForeColor { get; set; } = Color.Black; public Font Font { get; set; } public string Format { get; set; } = ""; }

    public class Axis
    {
        public Grid MajorGrid { get; } = new Grid();
        public TickMark MajorTickMark { get; } = new TickMark();
        public LabelStyle LabelStyle { get; } = new LabelStyle();
        public Color LineColor { get; set; } = Color.Black;
        public bool IsMarginVisible { get; set; } = true;
        public double Minimum { get; set; } = double.NaN;
        public double Maximum { get; set; } = double.NaN;
    }

    public class ChartArea
    {
        public ChartArea() { }
        public ChartArea(string name) { Name = name; }
        public string Name { get; set; } = "";
        public Color BackColor { get; set; } = Color.Empty;
        public Axis AxisX { get; } = new Axis();
        public Axis AxisY { get; } = new Axis();
    }

    public class Title
    {
        public Title() { }
        public Title(string text, Docking docking, Font font, Color color) { Text = text; Docking = docking; Font = font; ForeColor = color; }
        public string Text { get; set; } = "";
        public Docking Docking { get; set; }
        public Font Font { get; set; }
        public Color ForeColor { get; set; } = Color.Black;
        public ContentAlignment Alignment { get; set; } = ContentAlignment.MiddleCenter;
    }

    public class DataPoint
    {
        public double XValue { get; set; }
        public double[] YValues { get; set; } = new double[1];
    }

    public class DataPointCollection : List<DataPoint>
    {
        // DateTime x values are kept as OLE automation dates, as the real chart keeps them.
        public int AddXY(object xValue, params object[] yValue)
        {
            Add(new DataPoint { XValue = xValue is DateTime t ? t.ToOADate() : Convert.ToDouble(xValue), YValues = yValue.Select(y => Convert.ToDouble(y)).ToArray() });
            return Count - 1;
        }
    }

    public class Series
    {
        public Series() { }
        public Series(string name) { Name = name; }
        public string Name { get; set; } = "";
        public SeriesChartType ChartType { get; set; } = SeriesChartType.Column;
        public ChartValueType XValueType { get; set; }
        public int BorderWidth { get; set; } = 1;
        public Color Color { get; set; } = Color.SteelBlue;
        public Color BorderColor { get; set; } = Color.Empty;
        public string ChartArea { get; set; } = "";
        public DataPointCollection Points { get; } = new DataPointCollection();
    }

    public class Chart : Control
    {
        public Chart() { SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true); }
        public AntiAliasingStyles AntiAliasing { get; set; } = AntiAliasingStyles.All;
        public TextAntiAliasingQuality TextAntiAliasingQuality { get; set; } = TextAntiAliasingQuality.High;
        public List<ChartArea> ChartAreas { get; } = new List<ChartArea>();
        public List<Title> Titles { get; } = new List<Title>();
        public List<Series> Series { get; } = new List<Series>();

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            int top = 0;
            // Titles are stacked at the top left whatever their Docking and Alignment, unlike the
            // real chart, which honours both.
            foreach (Title t in Titles)
            {
                Font f = t.Font ?? Font;
                TextRenderer.DrawText(g, t.Text, f, new Rectangle(0, top, Width, f.Height + 4), t.ForeColor, TextFormatFlags.Left);
                top += f.Height + 6;
            }
            Rectangle plot = new Rectangle(4, top + 4, Width - 8, Height - top - 8);
            Axis y = ChartAreas.Count > 0 ? ChartAreas[0].AxisY : new Axis();
            // Every series becomes a line on the first area's Y axis, whatever its ChartType, and
            // a series with a single point draws nothing; the real chart draws each series by its
            // type.
            foreach (Series s in Series.Where(x => x.Points.Count > 1))
            {
                double x0 = s.Points.Min(p => p.XValue), x1 = s.Points.Max(p => p.XValue);
                double y0 = double.IsNaN(y.Minimum) ? s.Points.Min(p => p.YValues[0]) : y.Minimum;
                double y1 = double.IsNaN(y.Maximum) ? s.Points.Max(p => p.YValues[0]) : y.Maximum;
                PointF[] line = s.Points.Select(p => new PointF(
                    plot.Left + (float)((p.XValue - x0) / Math.Max(x1 - x0, 1e-9) * plot.Width),
                    plot.Bottom - (float)((p.YValues[0] - y0) / Math.Max(y1 - y0, 1e-9) * plot.Height))).ToArray();
                using (Pen pen = new Pen(s.BorderColor.IsEmpty ? s.Color : s.BorderColor, s.BorderWidth)) g.DrawLines(pen, line);
            }
        }
    }
}
