using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace StorageHealthMonitor
{
    // This computer's license and everything that talks to the license server: activation, the
    // free trial, the account, alert emails and (for Updates) the release check. Every license
    // and release is signed by the vendor; only the public half of the key is held here.
    public static class Licensing
    {
        // The vendor's public signing key (RSA 2048, SHA-256, PKCS#1 v1.5).
        const string VendorKey = "<RSAKeyValue><Modulus>sxanh0gDfbkFQfwhcDOJsfFZVbnR+EIrkdx1Fy67j/rmoij8ZD3CtsGW59w4CpOGSG+pczia5Vbgm4R4JYViemoyEDNFKBcpmPhw0SYYXmuRaSl6bYpIIdcgBxu7cRGZOP8V05hgj8bpbRx0VrUWN9ztWVfNxSEs/lnIBB9um6jfBsbmmLjJGhhJi26nxiK08pgPW55q5JkBP45fZb8xC7RPFlAzKCHqCdqSIGJDMcTFHqSo7ckgo643jgnRys+3FGbbV+47MYkX+t8sjPfL4nJEJ0GDA06Pvd19uYj/Qi0fYOtNGSB2LL+JTZ/eHu9O567Sk9CGFqFAnH1+p/A0Cw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        const string Denied = "DENIED:";
        static string machineId;

        /// <summary>
        /// The license server. A non-empty SHM_LICENSE_SERVER replaces it, as SHM_DATA_ROOT
        /// replaces the data folder.
        /// </summary>
        public static string Server
        {
            get
            {
                string overrideUrl = Environment.GetEnvironmentVariable("SHM_LICENSE_SERVER");
                return string.IsNullOrEmpty(overrideUrl) ? "https://license.example.com" : overrideUrl.TrimEnd('/');
            }
        }

        public static string Version { get { return Updates.Short(Updates.Current); } }

        // The license file as last loaded: null when there is none or its signature fails; an
        // expired or foreign one is kept so its details can still be shown.
        public static LicenseInfo Current { get; private set; }
        public static LicenseStatus Status { get; private set; }

        public static bool Licensed { get { return Status == LicenseStatus.Valid && Current != null; } }
        public static bool IsTrial { get { return Licensed && Current.Trial; } }
        public static bool TrialEnded { get { return Current != null && Current.Trial && Status == LicenseStatus.Expired; } }
        public static Edition Edition { get { return Licensed ? Current.Edition : Edition.None; } }
        public static string EditionName { get { return Edition == Edition.None ? "Unlicensed" : Edition.ToString(); } }
        public static bool IsBusiness { get { return Edition == Edition.Business; } }

        /// <summary>Home has the four everyday features; every other feature is Business only.</summary>
        public static bool Allows(Feature feature)
        {
            switch (feature)
            {
                case Feature.Monitoring: case Feature.Rescue: case Feature.Recovery: case Feature.Cooling: return Licensed;
                default: return IsBusiness;
            }
        }

        public static string StatusText
        {
            get
            {
                LicenseInfo l = Current;
                switch (Status)
                {
                    case LicenseStatus.Valid:
                        return l.Trial ? "Free trial of Home until " + l.EndsText + " (" + (l.DaysLeft == 1 ? "1 day" : l.DaysLeft + " days") + " left)."
                                       : l.Edition + " edition, licensed to " + l.Customer + ".";
                    case LicenseStatus.Expired:
                        if (l.Trial) return "The free trial ended on " + l.EndsText + ".";
                        return l.DaysLeft == 0 ? "The license ended on " + l.EndsText + "."
                            : "The license needs confirming by our server: connect to the internet, or import a new license file.";
                    case LicenseStatus.WrongComputer: return "The license here was made for another computer.";
                    case LicenseStatus.Invalid: return "The license file on this computer isn't valid.";
                    case LicenseStatus.Revoked: return "Our server withdrew this computer's license.";
                    default: return "This computer has no license.";
                }
            }
        }

        // --- the license file ---

        public static LicenseStatus Load()
        {
            Current = null;
            if (!File.Exists(MachinePaths.LicenseFile)) return Status = LicenseStatus.Missing;
            string error;
            try { Current = Parse(File.ReadAllText(MachinePaths.LicenseFile), out error); }
            catch (Exception ex) { AppLog.Write("The license file could not be read: " + ex.Message); }
            return Status = Current == null ? LicenseStatus.Invalid : Check(Current);
        }

        static LicenseStatus Check(LicenseInfo l)
        {
            if (l.Machine != MachineId()) return LicenseStatus.WrongComputer;
            // An online license must be confirmed again by ValidUntil; an offline one ends then.
            return l.DaysLeft == 0 || l.ValidUntil < DateTime.UtcNow ? LicenseStatus.Expired : LicenseStatus.Valid;
        }

        static LicenseInfo Parse(string raw, out string error)
        {
            Dictionary<string, string> f = VerifySigned(raw, "SHML1", out error);
            if (f == null) return null;
            Func<string, string> get = k => { string v; return f.TryGetValue(k, out v) ? v : ""; };
            Func<string, DateTime> date = k => DateTime.Parse(get(k), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
            try
            {
                if (get("kind") != "license") throw new FormatException("wrong kind");
                return new LicenseInfo
                {
                    Key = get("key"), Edition = (Edition)Enum.Parse(typeof(Edition), get("edition"), true),
                    Seats = int.Parse(get("seats"), CultureInfo.InvariantCulture), Customer = get("customer"), Machine = get("machine"),
                    Issued = date("issued"), ValidUntil = date("validuntil"), Expires = get("expires").Length > 0 ? date("expires") : (DateTime?)null,
                    Offline = get("offline") == "1", Trial = get("trial") == "1", Account = get("account"), AlertTo = get("alertto")
                };
            }
            catch (Exception ex) { error = "incomplete license: " + ex.Message; return null; }
        }

        // Checks a license the server sent or a file brought in, and keeps it only when it is
        // valid on this computer. Null means it is now the license here.
        static string Install(string raw)
        {
            string error;
            LicenseInfo l = Parse(raw, out error);
            if (l == null) return "That isn't a license we issued (" + error + ").";
            LicenseStatus s = Check(l);
            if (s == LicenseStatus.WrongComputer) return "That license is for another computer, not this one (computer ID " + MachineId() + ").";
            if (s == LicenseStatus.Expired) return "That license has already ended.";
            Directory.CreateDirectory(MachinePaths.Root);
            File.WriteAllText(MachinePaths.LicenseFile, raw.Trim());
            Current = l;
            Status = s;
            return null;
        }

        public static string ImportFile(string path)
        {
            try { return Install(File.ReadAllText(path)); }
            catch (Exception ex) { return "The license file couldn't be read (" + ex.Message + ")."; }
        }

        // --- this computer ---

        /// <summary>
        /// A fingerprint of this computer: Windows' installation ID and the BIOS serial number,
        /// hashed, so neither is sent as it is. The computer's name stands in when both are missing.
        /// </summary>
        public static string MachineId()
        {
            if (machineId != null) return machineId;
            string guid = "";
            try
            {
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey k = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    if (k != null) guid = Convert.ToString(k.GetValue("MachineGuid"), CultureInfo.InvariantCulture);
            }
            catch (Exception) { }
            string seed = guid + "|" + MachineIdentity.Serial;
            if (seed == "|") seed = Environment.MachineName;
            byte[] hash;
            using (SHA256 h = SHA256.Create()) hash = h.ComputeHash(Encoding.UTF8.GetBytes(seed.ToUpperInvariant()));
            string hex = BitConverter.ToString(hash, 0, 8).Replace("-", "");
            return machineId = hex.Substring(0, 4) + "-" + hex.Substring(4, 4) + "-" + hex.Substring(8, 4) + "-" + hex.Substring(12, 4);
        }

        /// <summary>SHMH-XXXXX-XXXXX-XXXXX-XXXXX in capitals, whatever the spacing and case typed; null if it isn't a key.</summary>
        public static string NormalizeKey(string key)
        {
            string k = Regex.Replace((key ?? "").ToUpperInvariant(), @"[\s-]", "");
            if (!Regex.IsMatch(k, "^SHM[A-Z][A-Z0-9]{20}$")) return null;
            return string.Join("-", k.Substring(0, 4), k.Substring(4, 5), k.Substring(9, 5), k.Substring(14, 5), k.Substring(19, 5));
        }

        public static bool ValidEmail(string email)
        {
            return Regex.IsMatch(email ?? "", @"^[^@\s]+@[^@\s]+\.[^@\s.]+$");
        }

        // --- the server ---

        /// <summary>A form body from name, value pairs.</summary>
        public static string Form(params string[] pairs)
        {
            StringBuilder b = new StringBuilder();
            for (int i = 0; i + 1 < pairs.Length; i += 2)
                b.Append(i == 0 ? "" : "&").Append(Uri.EscapeDataString(pairs[i])).Append('=').Append(Uri.EscapeDataString(pairs[i + 1] ?? ""));
            return b.ToString();
        }

        /// <summary>
        /// Posts the form to the server. Null means it answered, with the answer in raw; otherwise
        /// the result is the server's refusal, starting with "DENIED:", or why it couldn't be asked.
        /// </summary>
        public static string Post(string path, string form, out string raw)
        {
            raw = null;
            try
            {
                Net.UseModernTls();
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Server + path);
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";
                req.UserAgent = "StorageHealthMonitor/" + Version;
                req.Timeout = 30000;
                byte[] body = Encoding.UTF8.GetBytes(form);
                using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
                using (WebResponse resp = req.GetResponse())
                using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) raw = r.ReadToEnd().Trim();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                // A refusal may come with an error status; any other error answer is not one.
                using (StreamReader r = new StreamReader(ex.Response.GetResponseStream(), Encoding.UTF8)) raw = r.ReadToEnd().Trim();
                if (!raw.StartsWith(Denied, StringComparison.Ordinal)) return "Our server answered with an error (" + ex.Message + "). Try again later.";
            }
            catch (Exception ex) { return "Our server couldn't be reached (" + ex.Message + "). Check the internet connection and try again."; }
            return raw.StartsWith(Denied, StringComparison.Ordinal) ? raw : null;
        }

        /// <summary>
        /// Checks text the vendor signed: the format's name on the first line, name=value lines,
        /// and last "sig=" with the base64 RSA signature of everything above it. Returns the fields,
        /// or null with the reason in error.
        /// </summary>
        public static Dictionary<string, string> VerifySigned(string raw, string format, out string error)
        {
            error = null;
            string[] lines = (raw ?? "").Trim().Replace("\r\n", "\n").Split('\n');
            int last = lines.Length - 1;
            if (last < 1 || lines[0] != format || !lines[last].StartsWith("sig=", StringComparison.Ordinal)) { error = "not signed text of the expected kind"; return null; }
            try
            {
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(VendorKey);
                    if (!rsa.VerifyData(Encoding.UTF8.GetBytes(string.Join("\n", lines, 0, last)), "SHA256", Convert.FromBase64String(lines[last].Substring(4))))
                    { error = "the signature doesn't match"; return null; }
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is CryptographicException) { error = "the signature is damaged"; return null; }
            Dictionary<string, string> fields = new Dictionary<string, string>();
            for (int i = 1; i < last; i++)
            {
                int eq = lines[i].IndexOf('=');
                if (eq > 0) fields[lines[i].Substring(0, eq)] = lines[i].Substring(eq + 1);
            }
            return fields;
        }

        // Asks the server with this computer's fingerprint and name added, and installs the
        // license it answers with. Null on success; a refusal keeps its "DENIED:" mark.
        static string Obtain(string path, params string[] pairs)
        {
            string raw;
            string[] all = new string[pairs.Length + 4];
            pairs.CopyTo(all, 0);
            all[pairs.Length] = "machine"; all[pairs.Length + 1] = MachineId();
            all[pairs.Length + 2] = "name"; all[pairs.Length + 3] = MachineIdentity.Name;
            return Post(path, Form(all), out raw) ?? Install(raw);
        }

        // A refusal as the person reads it.
        static string Plain(string problem) { return problem == null ? null : problem.Replace(Denied, "").Trim(); }

        static string Ask(string path, params string[] pairs)
        {
            string raw;
            return Plain(Post(path, Form(pairs), out raw));
        }

        static string Key { get { return Current == null ? "" : Current.Key; } }

        // --- activation ---

        public static string Activate(string key)
        {
            // The windows check the key's form first; the command line leaves that to the server.
            return Obtain("/api/activate", "key", NormalizeKey(key) ?? key.Trim());
        }

        public static string StartTrial() { return Plain(Obtain("/api/trial")); }

        /// <summary>
        /// Removes the license from this computer and tells the server, so its place is freed. The
        /// license is removed even when the server can't be told.
        /// </summary>
        public static string Deactivate()
        {
            LicenseInfo l = Current;
            if (l == null) return "This computer has no license to remove.";
            string problem = l.Offline ? null : Ask("/api/deactivate", "key", l.Key, "machine", MachineId());
            File.Delete(MachinePaths.LicenseFile);
            Load();
            return problem == null ? null : "The license was removed from this computer, but our server couldn't be told (" + problem + "), so its place on the license may still be taken.";
        }

        /// <summary>
        /// Asks the server for a fresh copy of this computer's license: when forced, or once the
        /// copy is a day old. Offline licenses are never refreshed. A refusal withdraws a valid
        /// license; an unreachable server changes nothing.
        /// </summary>
        public static void Refresh(bool force)
        {
            LicenseInfo l = Current;
            if (l == null || l.Offline || (!force && l.Issued > DateTime.UtcNow.AddDays(-1))) return;
            string problem = Obtain("/api/refresh", "key", l.Key);
            if (problem == null || !problem.StartsWith(Denied, StringComparison.Ordinal) || Status != LicenseStatus.Valid) return;
            AppLog.Write("License withdrawn by the server: " + Plain(problem));
            File.Delete(MachinePaths.LicenseFile);
            Current = null;
            Status = LicenseStatus.Revoked;
        }

        // --- the account ---

        public static string CreateAccount(string key, string email, string password, string person)
        {
            return Ask("/api/account/create", "key", NormalizeKey(key), "email", email, "password", password, "person", person);
        }

        public static string ConfirmAccount(string email, string code) { return Plain(Obtain("/api/account/confirm", "email", email, "code", code)); }

        /// <summary>An empty key uses the license already on the account.</summary>
        public static string SignIn(string email, string password, string key)
        {
            return Plain(Obtain("/api/signin", "email", email, "password", password, "key", NormalizeKey(key) ?? ""));
        }

        public static string ForgotPassword(string email) { return Ask("/api/password/forgot", "email", email); }

        public static string ResetPassword(string email, string code, string password)
        {
            return Ask("/api/password/reset", "email", email, "code", code, "password", password);
        }

        // --- this computer's alert address ---

        /// <summary>
        /// Sets where this computer's alerts are emailed ("" for nowhere). A new address first
        /// gets a code: the server answers PENDING and pending is set; otherwise it sends the
        /// license with the address in it.
        /// </summary>
        public static string SetAlertEmail(string account, string password, string address, out bool pending)
        {
            string raw;
            string problem = Post("/api/alerts/set", Form("account", account, "password", password, "key", Key, "machine", MachineId(), "address", address), out raw);
            pending = problem == null && raw == "PENDING";
            return Plain(problem ?? (pending ? null : Install(raw)));
        }

        public static string ConfirmAlertEmail(string account, string password, string code)
        {
            return Plain(Obtain("/api/alerts/confirm", "account", account, "password", password, "key", Key, "code", code));
        }

        /// <summary>Emails the alert to this computer's address through the server. Null when sent.</summary>
        public static string SendAlertEmail(string subject, string body)
        {
            if (Current == null || !Current.EmailAlerts) return "email alerts are off for this computer";
            return Ask("/api/alerts/send", "key", Key, "machine", MachineId(), "subject", subject, "body", body);
        }
    }
}
