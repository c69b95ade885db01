using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace StorageHealthMonitor
{
    /// <summary>
    /// The log the Activity page shows: alerts, checks of the app itself, settings, rescues,
    /// fan changes. A CSV file in time order (Time, Level, Category, Drive, Title, Details), so
    /// it can be exported as it is.
    /// </summary>
    public static class ActivityLog
    {
        static readonly object Gate = new object();
        const string TimeFormat = "yyyy-MM-dd HH:mm:ss";

        public static string FilePath { get { return Path.Combine(AppSettings.UserDataFolder, "activity.csv"); } }

        /// <summary>
        /// Notes the start of a run. The first run on this account also begins the log, and its
        /// date is kept as state.InstalledOn.
        /// </summary>
        public static void Begin(MonitorState state, bool elevated)
        {
            if (!state.InstalledOn.HasValue)
            {
                state.InstalledOn = DateTime.Now;
                Write(Level.Info, "App", "", "Monitoring started", "The log begins here.");
            }
            Write(Level.Info, "App", "", "App started", elevated ? "With full access." : "With limited access: some checks are skipped.");
        }

        /// <summary>An alert, under the category "Alert", at the time it was raised.</summary>
        public static void Write(AlertRecord a)
        {
            Write(a.Time, a.Level, "Alert", a.Drive, a.Title, a.Message);
        }

        public static void Write(Level level, string category, string drive, string title, string details)
        {
            Write(DateTime.Now, level, category, drive, title, details);
        }

        // Never throws: a failed write is noted in the diagnostic log.
        static void Write(DateTime time, Level level, string category, string drive, string title, string details)
        {
            string line = string.Join(",", new[] { time.ToString(TimeFormat, CultureInfo.InvariantCulture), level.ToString(), category, drive, title, details }
                .Select(Field).ToArray()) + "\r\n";
            lock (Gate)
            {
                try
                {
                    Directory.CreateDirectory(AppSettings.UserDataFolder);
                    bool fresh = !File.Exists(FilePath);
                    // The byte order mark lets spreadsheet programs read the file as UTF-8.
                    File.AppendAllText(FilePath, (fresh ? "Time,Level,Category,Drive,Title,Details\r\n" : "") + line, new UTF8Encoding(true));
                }
                catch (Exception ex) { AppLog.Write("Could not write the activity log: " + ex.Message); }
            }
        }

        /// <summary>Every entry, oldest first; an empty list when there is no log yet.</summary>
        public static List<LogEntry> Load()
        {
            var list = new List<LogEntry>();
            string text;
            lock (Gate)
            {
                try { if (!File.Exists(FilePath)) return list; text = File.ReadAllText(FilePath); }
                catch (Exception ex) { AppLog.Write("Could not read the activity log: " + ex.Message); return list; }
            }
            // The header row has no time in it, so it is skipped with any damaged row.
            foreach (List<string> row in Rows(text))
            {
                DateTime time;
                Level level;
                if (row.Count < 6 || !DateTime.TryParseExact(row[0], TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out time)
                    || !Enum.TryParse(row[1], out level)) continue;
                list.Add(new LogEntry { Time = time, Level = level, Category = row[2], Drive = row[3], Title = row[4], Details = row[5] });
            }
            return list;
        }

        // Quoted when it holds a comma, a quote or a line break; quotes inside are doubled.
        static string Field(string value)
        {
            value = value ?? "";
            return value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        // Splits CSV text into rows of fields; a quoted field may span lines.
        static IEnumerable<List<string>> Rows(string text)
        {
            var row = new List<string>();
            var field = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quoted)
                {
                    if (c != '"') field.Append(c);
                    else if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                    else quoted = false;
                }
                else if (c == '"') quoted = true;
                else if (c == ',') { row.Add(field.ToString()); field.Clear(); }
                else if (c == '\n')
                {
                    row.Add(field.ToString()); field.Clear();
                    yield return row;
                    row = new List<string>();
                }
                else if (c != '\r') field.Append(c);
            }
            if (field.Length > 0 || row.Count > 0) { row.Add(field.ToString()); yield return row; }
        }
    }
}
