using System;
using System.Globalization;

namespace StorageHealthMonitor
{
    /// <summary>
    /// Display text for sizes, counts, times and temperatures. A missing value reads as a dash.
    /// </summary>
    public static class Fmt
    {
        static readonly string[] Units = { "bytes", "KB", "MB", "GB", "TB", "PB" };

        /// <summary>A size of a drive, volume or file, in 1024-based units as File Explorer shows it.</summary>
        public static string Capacity(double? bytes) { return Size(bytes, 1024); }

        /// <summary>An amount of data read or written, in 1000-based units: "652 GB".</summary>
        public static string Data(double? bytes) { return Size(bytes, 1000); }

        // Three significant digits from KB up: 9.53 GB, 95.3 GB, 953 GB.
        static string Size(double? bytes, double step)
        {
            if (!bytes.HasValue) return "–";
            double v = bytes.Value;
            int unit = 0;
            while (Math.Abs(v) >= step && unit < Units.Length - 1) { v /= step; unit++; }
            if (unit == 0) return Num(Math.Round(v)) + " bytes";
            string format = Math.Abs(v) < 10 ? "0.##" : Math.Abs(v) < 100 ? "0.#" : "0";
            return v.ToString(format, CultureInfo.CurrentCulture) + " " + Units[unit];
        }

        /// <summary>A count with thousands separators; a fraction keeps two decimals at most.</summary>
        public static string Num(double? value)
        {
            if (!value.HasValue) return "–";
            double v = value.Value;
            return v.ToString(v == Math.Floor(v) ? "N0" : "#,0.##", CultureInfo.CurrentCulture);
        }

        public static string Hours(double? hours)
        {
            return hours.HasValue ? Num(hours) + (hours.Value == 1 ? " hour" : " hours") : "–";
        }

        public static string Minutes(double? minutes)
        {
            return minutes.HasValue ? Num(minutes) + (minutes.Value == 1 ? " minute" : " minutes") : "–";
        }

        /// <summary>A duration in seconds: "42 s", "3 min 20 s", "2 h 05 min".</summary>
        public static string Elapsed(double seconds)
        {
            long s = (long)Math.Round(Math.Max(0, seconds));
            if (s < 60) return s + " s";
            if (s < 3600) return (s / 60) + " min " + (s % 60).ToString("00", CultureInfo.InvariantCulture) + " s";
            return (s / 3600) + " h " + (s / 60 % 60).ToString("00", CultureInfo.InvariantCulture) + " min";
        }

        /// <summary>A date and time: "2024-05-01 14:30".</summary>
        public static string Stamp(DateTime time)
        {
            return time.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        }

        /// <summary>A temperature given in °C, shown in °F when fahrenheit is set.</summary>
        public static string Temp(int? celsius, bool fahrenheit)
        {
            if (!celsius.HasValue) return "–";
            return fahrenheit
                ? Math.Round(celsius.Value * 9 / 5.0 + 32).ToString(CultureInfo.InvariantCulture) + " °F"
                : celsius.Value.ToString(CultureInfo.InvariantCulture) + " °C";
        }
    }
}
