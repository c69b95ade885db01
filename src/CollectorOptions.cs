/*
 * Carries collector thresholds and the event window, with field defaults used when constructed
 * directly and a factory that copies each value from AppSettings.
 */
namespace StorageHealthMonitor
{
    /// <summary>User thresholds + scan window handed to the collector.</summary>
    public class CollectorOptions
    {
        public int EventDays = 30;
        public bool IncludeRemovable = true;
        public int SsdTempWarning = 70, HddTempWarning = 55;
        public int HealthWarning = 30, HealthCritical = 10;
        public int LowSpacePercent = 10;

        /// <summary>
        /// Copies all seven fields, overriding every default; a null s throws
        /// NullReferenceException on the first read.
        /// </summary>
        public static CollectorOptions From(AppSettings s)
        {
            return new CollectorOptions
            {
                EventDays = s.EventDays,
                IncludeRemovable = s.IncludeRemovable,
                SsdTempWarning = s.SsdTempWarning,
                HddTempWarning = s.HddTempWarning,
                HealthWarning = s.HealthWarning,
                HealthCritical = s.HealthCritical,
                LowSpacePercent = s.LowSpacePercent,
            };
        }
    }
}
