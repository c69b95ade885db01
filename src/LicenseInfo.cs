/*
 * Holds a license's fields and derives display values from them: whether email alerts apply, whole
 * days left, a localized end date and a shortened key.
 */
using Microsoft.Win32;
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace StorageHealthMonitor
{
    public class LicenseInfo
    {
        public string Key = "";
        public Edition Edition;
        public int Seats;
        public string Customer = "";
        public string Machine = "";
        public DateTime Issued;
        public DateTime ValidUntil;
        public DateTime? Expires;
        public bool Offline;
        public bool Trial;
        public string Account = "";
        public string AlertTo = "";
        public bool EmailAlerts { get { return AlertTo.Length > 0 && !Offline; } }
        /// <summary>
        /// Partial days round up and the result never drops below zero, so 1.2 days remaining gives
        /// 2; with no expiry it returns int.MaxValue.
        /// </summary>
        public int DaysLeft { get { return Expires.HasValue ? Math.Max(0, (int)Math.Ceiling((Expires.Value - DateTime.UtcNow).TotalDays)) : int.MaxValue; } }
        public string EndsText { get { return Expires.HasValue ? Expires.Value.ToLocalTime().ToString("d MMMM", CultureInfo.CurrentCulture) : ""; } }
        /// <summary>
        /// Keys of ten characters or fewer are shown whole; longer ones keep only their first four
        /// and last five characters.
        /// </summary>
        public string MaskedKey { get { return Key.Length > 10 ? Key.Substring(0, 4) + "-...-" + Key.Substring(Key.Length - 5) : Key; } }
    }
}
