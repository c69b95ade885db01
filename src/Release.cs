/*
 * Finds, fetches and launches a newer installer. Check posts the running version, verifies the
 * signed reply, validates each field and builds a ReleaseInfo. Download reuses a matching file or
 * streams a fresh one to a ".part" file, renames it, and reopens it through OpenVerified, which
 * returns the stream still open. Run starts the installer from that stream's path and then
 * disposes the stream. CleanUp removes old files from the same temp folder.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace StorageHealthMonitor
{
    // A release the server published. The download is verified against the size and checksum the server signed,
    // so a tampered mirror or a hijacked link can't deliver a file the program vouches for.
    public class ReleaseInfo
    {
        public Version Version;
        public string Url = "";
        /// <summary>
        /// Lower-case hex, 64 characters once Check accepts it, to match the form OpenVerified
        /// produces.
        /// </summary>
        public string Sha256 = "";
        /// <summary>
        /// Exact byte count the file must have; Check accepts only values above zero.
        /// </summary>
        public long Size;
        public string Notes = "";
        /// <summary>
        /// Stays at its default when the server's date can't be parsed.
        /// </summary>
        public DateTime Published;

        /// <summary>
        /// Compared with the running assembly's version.
        /// </summary>
        public bool IsNewer { get { return Version > Updates.Current; } }
        public string Name { get { return Updates.Short(Version); } }
    }

    public static class Updates
    {
        public static Version Current { get { return typeof(Updates).Assembly.GetName().Version; } }

        public static string Short(Version v)
        {
            if (v == null) return "";
            return v.Revision > 0 ? v.ToString(4) : v.Build > 0 ? v.ToString(3) : v.ToString(2);
        }

        // Asks the server whether there's a newer release. A declined or invalid answer comes back with a message.
        public static ReleaseInfo Check(out string error)
        {
            error = null;
            string raw;
            string reply = Licensing.Post("/api/latest", Licensing.Form("version", Licensing.Version), out raw);
            // A non-null reply is a refusal or failure message, shown with any "DENIED:" prefix
            // removed.
            if (reply != null) { error = reply.Replace("DENIED:", ""); return null; }
            raw = (raw ?? "").Trim();
            // "NONE" means no release; returning null with error still null lets the caller tell
            // this apart from a failure.
            if (raw == "NONE") return null;

            Fields f;
            // Signature problems can arrive either as an error string or as an exception; both end
            // up in error.
            try { f = new Fields(Licensing.VerifySigned(raw, "SHMR1", out error)); }
            catch (Exception ex) { error = ex.Message; return null; }
            if (error != null || f.Get("kind") != "release")
            {
                error = "The update information isn't valid (" + (error ?? "wrong kind") + ").";
                return null;
            }
            ReleaseInfo r = new ReleaseInfo { Url = f.Get("url"), Sha256 = f.Get("sha256").ToLowerInvariant() };
            Version v;
            long size;
            // Rejects the reply unless the version parses, the size is a positive integer, the
            // checksum has 64 characters and the link uses https.
            if (!Version.TryParse(f.Get("version"), out v) || !long.TryParse(f.Get("size"), NumberStyles.Integer, CultureInfo.InvariantCulture, out size) || size <= 0
                || r.Sha256.Length != 64 || !r.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            { error = "The update information isn't complete."; return null; }
            r.Version = v;
            r.Size = size;
            DateTime pub;
            // The date is read as UTC; if it fails to parse, Published keeps its default.
            if (DateTime.TryParse(f.Get("published"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out pub)) r.Published = pub;
            r.Notes = Unescape(f.Get("notes"));
            return r;
        }

        /// <summary>
        /// A backslash followed by n becomes CRLF and one followed by any other character yields
        /// that character, so "a\nb" becomes two lines and "\\" a single backslash; a lone trailing
        /// backslash is kept.
        /// </summary>
        static string Unescape(string s)
        {
            StringBuilder b = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '\\' && i + 1 < s.Length)
                {
                    char n = s[++i];
                    b.Append(n == 'n' ? "\r\n" : n.ToString());
                }
                else b.Append(s[i]);
            }
            return b.ToString();
        }

        // Downloads the release to a temp folder and verifies it, stopping (and deleting the copy) if anything's off.
        static string Folder { get { return Path.Combine(Path.GetTempPath(), "Quarotix-Update"); } }

        public static FileStream Download(ReleaseInfo r, Action<int> progress, Func<bool> cancelled, out string error)
        {
            error = null;
            // The file name carries the version, so a finished download of the same release can be
            // reused on a later attempt.
            string path = Path.Combine(Folder, "Quarotix-Setup-" + r.Version + ".exe");
            try
            {
                Directory.CreateDirectory(Folder);
                FileStream kept = OpenVerified(path, r);
                // An already verified copy skips the network and reports 100 percent straight
                // away.
                if (kept != null) { progress(100); return kept; }

                // Bytes go to a ".part" name first, so the final name only ever belongs to a
                // complete file that is checked again.
                string part = path + ".part";
                Net.UseModernTls();
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(r.Url);
                req.UserAgent = "StorageHealthMonitor/" + Licensing.Version;
                // Milliseconds: 30 seconds to get a response, 60 seconds for each read.
                req.Timeout = 30000;
                req.ReadWriteTimeout = 60000;
                using (WebResponse resp = req.GetResponse())
                using (Stream s = resp.GetResponseStream())
                using (FileStream f = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    byte[] buf = new byte[81920];
                    long done = 0; int shown = -1, n;
                    while ((n = s.Read(buf, 0, buf.Length)) > 0)
                    {
                        if (cancelled()) { error = "Stopped."; break; }
                        done += n;
                        // Stops before writing bytes past the signed size.
                        if (done > r.Size) { error = "The download is larger than it should be."; break; }
                        f.Write(buf, 0, n);
                        // E.g. 40,960,000 of 81,920,000 bytes gives 50; progress is reported only
                        // when the whole percentage changes.
                        int pct = (int)(done * 100 / r.Size);
                        if (pct != shown) { progress(pct); shown = pct; }
                    }
                }
                if (error != null) { TryDelete(part); return null; }
                // Clears any leftover file first, since File.Move fails when the destination
                // exists.
                TryDelete(path);
                File.Move(part, path);
                // The renamed file is checked again and handed back open, ready for Run.
                FileStream verified = OpenVerified(path, r);
                if (verified == null) { TryDelete(path); error = "The downloaded file isn't the one our server published (its size or checksum is different), so it wasn't run. Try again later."; }
                return verified;
            }
            catch (Exception ex) { error = "The update couldn't be downloaded (" + ex.Message + ")."; return null; }
        }

        // Opens the file and checks it matches the published size and checksum; whatever's returned stays open, so
        // the file can't be swapped (by the user or anything else) between the check and running it.
        static FileStream OpenVerified(string path, ReleaseInfo r)
        {
            if (!File.Exists(path)) return null;
            FileStream fs = null;
            try
            {
                // FileShare.Read lets others read but not write while the stream stays open.
                fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                if (fs.Length != r.Size) { fs.Dispose(); return null; }
                byte[] hash;
                // Hashing reads the stream to its end, which is why the position is reset before
                // returning.
                using (SHA256 h = SHA256.Create()) hash = h.ComputeHash(fs);
                // BitConverter gives dash-separated upper-case hex; removing the dashes and
                // lowering the case matches the stored checksum.
                string got = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
                if (got != r.Sha256) { fs.Dispose(); return null; }
                fs.Position = 0;
                return fs;
            }
            catch (Exception) { if (fs != null) fs.Dispose(); return null; }
        }

        static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch (Exception) { }
        }

        // Hands off to the verified installer; an installed copy gets the silent update switches
        public static string Run(FileStream verified)
        {
            bool installed = MachinePaths.RunningFromInstallFolder;
            // Without the install folder the installer starts with no arguments; either way it
            // runs through the shell.
            ProcessStartInfo psi = new ProcessStartInfo(verified.Name, installed ? "/SILENT /SP- /SUPPRESSMSGBOXES /NORESTART /update=1" : "") { UseShellExecute = true };
            // Returns null on success, an empty string for error code 1223 and a message for other
            // start failures; the stream is disposed in every case.
            try { Process.Start(psi); ActivityLog.Write(Level.Info, "App", "", "Update started", "Installing " + Path.GetFileName(verified.Name) + "."); return null; }
            catch (System.ComponentModel.Win32Exception ex) { return ex.NativeErrorCode == 1223 ? "" : "The setup program couldn't be started (" + ex.Message + ")."; }
            finally { verified.Dispose(); }
        }

        // Removes downloads older than ten minutes from the temp folder (anything still open isn't deletable)
        public static void CleanUp()
        {
            try
            {
                if (!Directory.Exists(Folder)) return;
                foreach (string p in Directory.GetFiles(Folder))
                    try { if (File.GetLastWriteTimeUtc(p) < DateTime.UtcNow.AddMinutes(-10)) File.Delete(p); } catch (Exception) { }
            }
            catch (Exception) { }
        }

        // The signed fields by name; a missing one reads as empty.
        sealed class Fields
        {
            private readonly System.Collections.Generic.Dictionary<string, string> d;
            /// <summary>
            /// A null dictionary becomes an empty one, so Get never fails and every field reads as
            /// empty.
            /// </summary>
            public Fields(System.Collections.Generic.Dictionary<string, string> d) { this.d = d ?? new System.Collections.Generic.Dictionary<string, string>(); }
            public string Get(string k) { string v; return d.TryGetValue(k, out v) ? v : ""; }
        }
    }
}
