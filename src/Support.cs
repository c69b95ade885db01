/*
 * Shared enums, status strings, interfaces and WMI helpers for the rest of the program. The Wmi
 * readers turn every query or property failure into an empty list, empty string, null, false or
 * empty array instead of an exception, so callers check values rather than catch errors.
 * DeviceProperties calls GetDeviceProperties on a Plug and Play entity and collects the keys that
 * come back with data. IHeightForWidth is the interface StackPanel asks for heights, and Glyph
 * holds icon-font characters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;

namespace StorageHealthMonitor
{
    /// <summary>
    /// Numeric values follow declaration order, Good 0 through Critical 3, so comparing with &lt;
    /// or &gt; ranks them that way.
    /// </summary>
    public enum Level { Good, Info, Warning, Critical }

    public enum LicenseStatus { Missing, Valid, Expired, WrongComputer, Invalid, Revoked }

    public enum Edition { None, Home, Business }

    public enum Feature { Monitoring, Rescue, Recovery, Cooling, AdminAlerts, Agent, Policy, Deployment, JsonReport, TechnicianTools }

    public enum ButtonKind { Primary, Secondary, Subtle, Link, Accent }

    public enum RescueEffort { Quick, Normal, Thorough }

    public enum SetupMode { FirstRun, Account }

    public enum StepState { Idle, Waiting, Running, Done, Skipped, Unfinished }

    public enum TestVerdict { Incomplete, Keep, KeepNotOnly, Replace }

    public static class AreaKind
    {
        /// <summary>
        /// "unreadable" and "failed" also appear in MoveStatus, and "failed" in AtRiskStatus, so a
        /// stored string alone doesn't show which set it came from.
        /// </summary>
        public const string Unreadable = "unreadable";
        public const string Failed = "failed";
        public const string Retried = "retried";
        public const string DriveLog = "drive log";
        public const string Slow = "slow";
    }

    public static class AtRiskStatus
    {
        public const string Copied = "copied";
        public const string Damaged = "damaged";
        public const string Failed = "failed";
    }

    public static class MoveStatus
    {
        public const string Moved = "moved";
        public const string Unreadable = "unreadable";
        public const string Left = "left";
        public const string Failed = "failed";
    }

    public static class Wmi
    {
        public static List<ManagementObject> Query(string scope, string wql, List<string> errors = null)
        {
            // Items are copied into the list before the searcher and collection are disposed; if
            // enumeration fails part way, the items already added are still returned.
            List<ManagementObject> result = new List<ManagementObject>();
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(new ManagementScope(scope), new ObjectQuery(wql)))
                using (ManagementObjectCollection items = searcher.Get())
                    foreach (ManagementObject item in items) result.Add(item);
            }
            catch (Exception ex) { if (errors != null) errors.Add(wql + ": " + ex.Message); }
            return result;
        }

        /// <summary>
        /// The indexer throws for a property the object doesn't have; that case reads as null.
        /// </summary>
        public static object Raw(ManagementBaseObject item, string property) { try { return item[property]; } catch (Exception) { return null; } }

        public static string Str(ManagementBaseObject item, string property)
        {
            object value = Raw(item, property);
            // Converted with the invariant culture and trimmed; a missing value becomes an empty
            // string.
            return value == null ? "" : Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
        }

        public static long? Long(ManagementBaseObject item, string property)
        {
            object value = Raw(item, property);
            if (value == null) return null;
            // Non-numeric text or a value too large for a long comes back null.
            try { return Convert.ToInt64(value, CultureInfo.InvariantCulture); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Values outside the int range give null rather than wrapping; 3,000,000,000 gives null.
        /// </summary>
        public static int? Int(ManagementBaseObject item, string property) { long? v = Long(item, property); return v.HasValue && v.Value <= int.MaxValue && v.Value >= int.MinValue ? (int)v.Value : (int?)null; }

        public static double? Double(ManagementBaseObject item, string property)
        {
            object value = Raw(item, property);
            if (value == null) return null;
            try { return Convert.ToDouble(value, CultureInfo.InvariantCulture); }
            catch (Exception) { return null; }
        }

        public static bool Bool(ManagementBaseObject item, string property)
        {
            object value = Raw(item, property);
            if (value == null) return false;
            // A missing or unconvertible value reads as false, so false and absent can't be told
            // apart.
            try { return Convert.ToBoolean(value, CultureInfo.InvariantCulture); }
            catch (Exception) { return false; }
        }

        public static int[] IntArray(ManagementBaseObject item, string property)
        {
            Array value = Raw(item, property) as Array;
            if (value == null) return new int[0];
            List<int> result = new List<int>();
            // Entries that won't convert are skipped, so the result can be shorter than the source
            // array.
            foreach (object entry in value) try { result.Add(Convert.ToInt32(entry, CultureInfo.InvariantCulture)); } catch (Exception) { }
            return result.ToArray();
        }

        // Reads a device's properties straight from Windows by their property keys.
        public static Dictionary<string, object> DeviceProperties(string deviceId, params string[] keys)
        {
            Dictionary<string, object> result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(deviceId)) return result;
            try
            {
                // The WMI object path needs backslashes doubled and quotes escaped inside the
                // quoted DeviceID.
                string path = "Win32_PnPEntity.DeviceID=\"" + deviceId.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
                using (ManagementObject device = new ManagementObject("root\\cimv2", path, null))
                {
                    ManagementBaseObject parameters = device.GetMethodParameters("GetDeviceProperties");
                    parameters["devicePropertyKeys"] = keys;
                    ManagementBaseObject outParams = device.InvokeMethod("GetDeviceProperties", parameters, null);
                    ManagementBaseObject[] props = outParams == null ? null : outParams["deviceProperties"] as ManagementBaseObject[];
                    if (props == null) return result;
                    foreach (ManagementBaseObject prop in props)
                    {
                        string key = Str(prop, "KeyName");
                        object data = Raw(prop, "Data");
                        // Entries with no key name or null data are dropped; lookups on the result
                        // ignore case.
                        if (key.Length > 0 && data != null) result[key] = data;
                    }
                }
            }
            catch (Exception) { }
            return result;
        }

        public static DateTime? ToDate(object value)
        {
            if (value == null) return null;
            // A DateTime passes through unchanged; anything else is converted to text and parsed
            // as a WMI date string, giving null if that fails.
            if (value is DateTime) return (DateTime)value;
            try { return ManagementDateTimeConverter.ToDateTime(Convert.ToString(value, CultureInfo.InvariantCulture)); }
            catch (Exception) { return null; }
        }
    }

    public interface IBlockSource : IDisposable { long Length { get; } int SectorSize { get; } int Read(long offset, byte[] target, int count); }

    /// <summary>
    /// StackPanel passes the width it assigns and uses the returned value as the control's height.
    /// </summary>
    public interface IHeightForWidth { int PreferredHeight(int width); }

    // Code points in the icon font.
    public static class Glyph
    {
        /// <summary>
        /// Each constant is one private-use Unicode character, so it shows as intended only in the
        /// icon font.
        /// </summary>
        public const string Protect = "\uE8A6";
        public const string Home = "\uE80F";
        public const string Drive = "\uEDA2";
        public const string Settings = "\uE713";
        public const string Help = "\uE897";
        public const string Info = "\uE946";
        public const string Shield = "\uEA18";
        public const string Account = "\uE77B";
        public const string History = "\uE81C";
        public const string Refresh = "\uE72C";
        public const string Document = "\uE8A5";
        public const string Save = "\uE74E";
        public const string Copy = "\uE8C8";
        public const string Download = "\uE896";
        public const string Admin = "\uE7EF";
        public const string Pulse = "\uE9D9";
        public const string Warning = "\uE7BA";
        public const string Error = "\uE783";
        public const string Check = "\uE73E";
        public const string Completed = "\uE930";
        public const string ErrorBadge = "\uEA39";
        public const string Repair = "\uE90F";
        public const string Restore = "\uE777";
        public const string Gauge = "\uEC4A";
        public const string Thermometer = "\uE9CA";
        public const string Report = "\uE9F9";
        public const string More = "\uE712";
        public const string ChevronDown = "\uE70D";
        public const string ChevronRight = "\uE76C";
        public const string Close = "\uE8BB";
        public const string Power = "\uE7E8";
        public const string OpenExternal = "\uE8A7";
        public const string List = "\uE8FD";
        public const string Key = "\uE8D7";
        public const string Globe = "\uEC27";
        public const string Folder = "\uE8B7";
        public const string Mail = "\uE715";
        public const string Sliders = "\uE9E9";
        public const string Monitor = "\uE7F4";
        public const string Checklist = "\uE9D5";
        public const string Lightbulb = "\uEA80";
    }
}
