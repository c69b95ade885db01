using System.Drawing;

namespace StorageHealthMonitor
{
    // The status colours, one set per Level: Fg for text on a Bg tint, Strong for dots, rings
    // and badges.
    public static class Theme
    {
        //                                     Good                          Info                          Warning                       Critical
        static readonly Color[] fg =     { Color.FromArgb(0x0E, 0x70, 0x0E), Color.FromArgb(0x11, 0x5E, 0xA3), Color.FromArgb(0xBC, 0x4B, 0x09), Color.FromArgb(0xB1, 0x0E, 0x1C) };
        static readonly Color[] bg =     { Color.FromArgb(0xF1, 0xFA, 0xF1), Color.FromArgb(0xEB, 0xF3, 0xFC), Color.FromArgb(0xFF, 0xF4, 0xEC), Color.FromArgb(0xFD, 0xF3, 0xF4) };
        static readonly Color[] strong = { Color.FromArgb(0x10, 0x7C, 0x10), Color.FromArgb(0x0F, 0x6C, 0xBD), Color.FromArgb(0xF7, 0x63, 0x0C), Color.FromArgb(0xD1, 0x34, 0x38) };

        public static Color Fg(Level l) { return fg[(int)l]; }
        public static Color Bg(Level l) { return bg[(int)l]; }
        public static Color Strong(Level l) { return strong[(int)l]; }

        public static Color Text { get { return Ui.Text; } }
        public static Color Muted { get { return Ui.Secondary; } }
        // Disabled and neutral surfaces, a step off white; Track is the empty part of rings and bars.
        public static readonly Color Surface2 = Color.FromArgb(0xF7, 0xF7, 0xF7);
        public static readonly Color Track = Color.FromArgb(0xE6, 0xE6, 0xE6);

        /// <summary>
        /// The level of a health percentage, at the default thresholds of CollectorOptions. An
        /// unknown health is Info.
        /// </summary>
        public static Level HealthTier(int? percent)
        {
            if (percent == null) return Level.Info;
            var o = new CollectorOptions();
            return percent.Value < o.HealthCritical ? Level.Critical : percent.Value < o.HealthWarning ? Level.Warning : Level.Good;
        }
    }
}
