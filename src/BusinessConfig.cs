/*
 * Business alert settings, loaded from and saved to an XML file through Xml. Each secret is kept
 * only in its Protected field, as Base64 of DPAPI ciphertext. The matching XmlIgnore property
 * decrypts on every read and encrypts on every write, so only ciphertext reaches the file. Save
 * prepares and restricts the secure folder before it writes.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace StorageHealthMonitor {
    public class BusinessConfig {
        public string OfficeName = "";
        public string SupportContact = "";
        public bool ServiceEmail = true;
        public bool EmailEnabled = false;
        public string SmtpHost = "";
        public int SmtpPort = 587;
        public bool SmtpTls = true;
        public string SmtpUser = "";
        public string SmtpPasswordProtected = "";
        public string From = "";
        public string To = "";
        public string TeamsWebhookProtected = "";
        public string SlackWebhookProtected = "";
        public string WebhookProtected = "";
        public bool EventLog = true;
        public Level MinimumLevel = Level.Warning;
        public bool SendAllClear = true;
        public bool IncludeUserName = true;
        public bool WeeklySummary = true;
        public DayOfWeek SummaryDay = DayOfWeek.Monday;
        public int SummaryHour = 8;
        public int TestEveryWeeks = 4;

        [XmlIgnore]
        public string SmtpPassword { get { return Unprotect(SmtpPasswordProtected); } set { SmtpPasswordProtected = Protect(value); } }
        [XmlIgnore]
        public string TeamsWebhook { get { return Unprotect(TeamsWebhookProtected); } set { TeamsWebhookProtected = Protect(value); } }
        [XmlIgnore]
        public string SlackWebhook { get { return Unprotect(SlackWebhookProtected); } set { SlackWebhookProtected = Protect(value); } }
        [XmlIgnore]
        public string Webhook { get { return Unprotect(WebhookProtected); } set { WebhookProtected = Protect(value); } }
        /// <summary>
        /// Checks the stored ciphertext's length rather than decrypting it. With the defaults
        /// EventLog is true, so this is true even when nothing else is set up.
        /// </summary>
        [XmlIgnore]
        public bool AnyChannel { get { return ServiceEmailReady || EmailEnabled || TeamsWebhookProtected.Length > 0 || SlackWebhookProtected.Length > 0 || WebhookProtected.Length > 0 || EventLog; } }
        // Kept out of the file so the licence cannot be switched on by hand-editing it.
        [XmlIgnore]
        public bool ServiceEmailReady { get { return ServiceEmail && Licensing.Current != null && Licensing.Current.EmailAlerts; } }

        /// <summary>
        /// Passed to both Protect and Unprotect: changing it makes every stored secret read back as
        /// empty.
        /// </summary>
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("StorageHealthMonitor.Business.v1");

        public static BusinessConfig Load() { return Xml.Load<BusinessConfig>(MachinePaths.BusinessFile); }
        /// <summary>
        /// The folder is created and restricted before the file is written into it, and the file is
        /// restricted again after writing.
        /// </summary>
        public void Save() {
            Directory.CreateDirectory(MachinePaths.SecureFolder);
            Secure.AdminsOnly(MachinePaths.SecureFolder);
            Xml.Save(MachinePaths.BusinessFile, this);
            Secure.AdminsOnly(MachinePaths.BusinessFile);
        }

        // DPAPI ties the secrets to this machine: a copied settings file yields nothing.
        public static string Protect(string plain) {
            if (string.IsNullOrEmpty(plain)) return "";
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), Entropy, DataProtectionScope.LocalMachine));
        }
        public static string Unprotect(string stored) {
            if (string.IsNullOrEmpty(stored)) return "";
            // Bad Base64, another machine's key or altered data all give an empty string, the same
            // as an unset secret.
            try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored), Entropy, DataProtectionScope.LocalMachine)); }
            catch (Exception) { return ""; }
        }
    }
}
