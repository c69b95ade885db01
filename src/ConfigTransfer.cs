using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace StorageHealthMonitor
{
    // ============================================================================
    // ConfigTransfer - moving a configuration between machines.
    //
    //   - Exporting or importing a config only reads or produces the file it was given;
    //     applying an imported package is left to the caller.
    //   - The file is encrypted with a key derived from a passphrase the operator supplies.
    //   - Decryption is authenticated. A wrong passphrase or a corrupt, truncated, or
    //     altered file fails closed: the import stops and nothing is returned.
    // ============================================================================
    public static class ConfigTransfer
    {
        // Format v1:  Magic | salt(16) | iv(16) | ciphertext | HMAC-SHA256(salt|iv|ciphertext) (32)
        // Encrypt-then-MAC, 64 bytes of derived key split into an AES-256 key and an HMAC key,
        // so the two are independent. The MAC is verified BEFORE decryption begins, which
        // avoids decrypting an attacker-chosen ciphertext.
        private const string Magic = "SHMCFG1";
        private const int Iterations = 200000;   // PBKDF2-SHA256.

        // Carries the alert secrets alongside the configuration; Import puts them back
        // into Alerts itself rather than asking every caller to remember to.
        public class Package
        {
            public BusinessConfig Alerts;
            public Policy Policy;
            public AppSettings Thresholds;
            public string SmtpPassword  = "";
            public string TeamsWebhook  = "";
            public string SlackWebhook  = "";
            public string Webhook       = "";
        }

        public static void Export(string path, string passphrase, BusinessConfig config,
                                  Policy policy, AppSettings thresholds)
        {
            // The length check runs before any work so a short passphrase never produces a file.
            if (string.IsNullOrEmpty(passphrase) || passphrase.Length < 10)
                throw new ArgumentException("Use a passphrase of at least 10 characters.");

            var pkg = new Package
            {
                Alerts = config, Policy = policy, Thresholds = thresholds,
                SmtpPassword = config.SmtpPassword, TeamsWebhook = config.TeamsWebhook,
                SlackWebhook = config.SlackWebhook, Webhook = config.Webhook,
            };

            byte[] plaintext;
            using (var ms = new MemoryStream())
            {
                new XmlSerializer(typeof(Package)).Serialize(ms, pkg);
                plaintext = ms.ToArray();
            }

            // A fresh salt and iv per export mean two exports with the same passphrase yield
            // different keys and ciphertext.
            byte[] salt = Random(16), iv = Random(16);
            DeriveKeys(passphrase, salt, out byte[] encKey, out byte[] macKey);

            byte[] cipher;
            using (var aes = Aes.Create())
            {
                aes.Key = encKey; aes.IV = iv;
                aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
                using (var enc = aes.CreateEncryptor()) cipher = enc.TransformFinalBlock(plaintext, 0, plaintext.Length);
            }

            // Magic goes into the authenticated head, so changing the header also breaks the tag.
            byte[] head = Concat(Encoding.ASCII.GetBytes(Magic), salt, iv, cipher);
            byte[] tag;
            using (var hmac = new HMACSHA256(macKey)) tag = hmac.ComputeHash(head);

            File.WriteAllBytes(path, Concat(head, tag));
            // Clears the serialized plaintext; the cipher and file are unaffected.
            Array.Clear(plaintext, 0, plaintext.Length);
        }

        // Throws CryptographicException on a bad passphrase or tampered file.
        // Caller must not write anything if this throws - that is the whole point.
        public static Package Import(string path, string passphrase)
        {
            byte[] all = File.ReadAllBytes(path);
            int o = Magic.Length;
            // Smallest accepted file is magic (7) + salt 16 + iv 16 + one AES block 16 + tag 32 =
            // 87 bytes; anything shorter can't be sliced safely below.
            if (all.Length < o + 16 + 16 + 16 + 32 || Encoding.ASCII.GetString(all, 0, o) != Magic)
                throw new InvalidDataException("This isn't a Quarotix settings file.");

            byte[] salt   = Slice(all, o,      16);
            byte[] iv     = Slice(all, o + 16, 16);
            // Ciphertext is whatever lies between the iv and the trailing 32-byte tag; for an
            // 87-byte file that is 87 - 7 - 32 - 32 = 16 bytes.
            byte[] cipher = Slice(all, o + 32, all.Length - o - 32 - 32);
            byte[] tag    = Slice(all, all.Length - 32, 32);

            // A null passphrase is treated as empty so it reaches the tag check and fails there
            // like any wrong passphrase.
            DeriveKeys(passphrase ?? "", salt, out byte[] encKey, out byte[] macKey);

            // Constant-time tag check, and no decryption at all before it passes.
            byte[] expected;
            // The tag covers everything before the last 32 bytes, magic included, matching the
            // head Export hashed.
            using (var hmac = new HMACSHA256(macKey)) expected = hmac.ComputeHash(all, 0, all.Length - 32);
            int diff = 0;
            // OR-ing every byte difference makes the loop run all 32 steps whether the first or
            // last byte differs, so timing doesn't reveal how much of the tag matched.
            for (int i = 0; i < 32; i++) diff |= expected[i] ^ tag[i];
            if (diff != 0) throw new CryptographicException("Wrong passphrase, or the file has been changed.");

            byte[] plaintext;
            using (var aes = Aes.Create())
            {
                aes.Key = encKey; aes.IV = iv;
                aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
                using (var dec = aes.CreateDecryptor()) plaintext = dec.TransformFinalBlock(cipher, 0, cipher.Length);
            }
            using (var ms = new MemoryStream(plaintext))
            {
                var pkg = (Package)new XmlSerializer(typeof(Package)).Deserialize(ms);
                // The plaintext buffer is wiped once deserialized; the secrets now live only in
                // the package strings.
                Array.Clear(plaintext, 0, plaintext.Length);

                // Restore the carried secrets into the in-memory config.
                pkg.Alerts.SmtpPassword = pkg.SmtpPassword;
                pkg.Alerts.TeamsWebhook = pkg.TeamsWebhook;
                pkg.Alerts.SlackWebhook = pkg.SlackWebhook;
                pkg.Alerts.Webhook      = pkg.Webhook;
                // After the secrets are copied back into Alerts, the carrier fields are blanked so
                // each secret is held in one place.
                pkg.SmtpPassword = pkg.TeamsWebhook = pkg.SlackWebhook = pkg.Webhook = "";
                return pkg;
            }
        }

        private static void DeriveKeys(string passphrase, byte[] salt, out byte[] encKey, out byte[] macKey)
        {
            // 64 bytes out -> first 32 for AES-256, second 32 for HMAC. Independent by construction.
            using (var kdf = new Rfc2898DeriveBytes(passphrase, salt, Iterations, HashAlgorithmName.SHA256))
            {
                // PBKDF2 output is 64 bytes: bytes 0-31 become the AES key, 32-63 the HMAC key.
                byte[] k = kdf.GetBytes(64);
                encKey = Slice(k, 0, 32);
                macKey = Slice(k, 32, 32);
            }
        }
        /// <summary>
        /// Salt and iv come from the cryptographic generator, not System.Random, which this name
        /// shadows inside the class.
        /// </summary>
        private static byte[] Random(int n) { var b = new byte[n]; using (var r = RandomNumberGenerator.Create()) r.GetBytes(b); return b; }
        private static byte[] Slice(byte[] s, int o, int n) { var r = new byte[n]; Buffer.BlockCopy(s, o, r, 0, n); return r; }
        private static byte[] Concat(params byte[][] parts)
        { int n = 0; foreach (var p in parts) n += p.Length; var r = new byte[n]; int i = 0;
          foreach (var p in parts) { Buffer.BlockCopy(p, 0, r, i, p.Length); i += p.Length; } return r; }
    }
}
