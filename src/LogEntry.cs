using System;

namespace StorageHealthMonitor
{
    /// <summary>One line of the history log.</summary>
    public class LogEntry
    {
        /// <summary>
        /// Initialised to empty strings so readers can use the text fields without null checks.
        /// </summary>
        public DateTime Time;
        public Level Level;
        public string Category = "", Drive = "", Title = "", Details = "";
    }
}
