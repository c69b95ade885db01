/*
 * Builds alert, weekly-summary and test messages as one markup body and delivers them to each
 * configured channel: service email, SMTP email, Teams, Slack, a generic webhook and the Windows
 * event log. Deliver filters alerts by level, AlertMessage turns them into a subject and markup,
 * and Send dresses that markup once per channel: Compose adds the identity footer for mail, and
 * MailFormat.Plain flattens it for chat and webhooks. Every channel helper returns null on success
 * or a reason string on failure. Send keeps only the failures, while Test reports every outcome.
 * Event log writes happen apart from channel delivery and only land once EnsureEventSource has
 * registered the source.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Mime;
using System.Text;

namespace StorageHealthMonitor
{
    /// <summary>
    /// Delivers alerts to the systems a business already runs. One event carries up
    /// to four channels: email, a Microsoft Teams card, a Slack message, and a
    /// generic webhook that receives a neutral JSON document with a stable event ID
    /// per alert, so an RMM or ticketing tool can turn it into tickets or pager calls.
    ///
    /// Alerts are also written to the Application event log when EventLog is on.
    /// That is the channel an RMM watches for free: no credentials to store, no DNS
    /// and no firewall egress.
    /// </summary>
    public static class Notifier
    {
        /// <summary>
        /// EnsureEventSource registers this name and WriteEvent checks for it before every write.
        /// Until a source with exactly this name exists, WriteEvent writes nothing.
        /// </summary>
        public const string EventSource = "Storage Health Monitor";

        /// <summary>Delivers alerts with default settings and no event log, once the service email is ready.</summary>
        public static List<string> DeliverFromApp(SystemSnapshot snap, IList<AlertRecord> alerts)
        {
            // The event log is forced off, so this path only sends to channels. Every other
            // setting keeps its BusinessConfig default.
            BusinessConfig cfg = new BusinessConfig { EventLog = false };
            // When the service email is not ready, nothing is attempted at all, even if the
            // defaults enabled other channels.
            if (!cfg.ServiceEmailReady) return new List<string>();

            return Deliver(cfg, snap, alerts);
        }

        public static List<string> Deliver(BusinessConfig cfg, SystemSnapshot snap, IList<AlertRecord> alerts)
        {
            // Only failure reasons end up here. An empty list means either nothing was due or
            // every channel succeeded.
            List<string> results = new List<string>();
            if (alerts.Count == 0) return results;

            // The event log gets every alert before the MinimumLevel filter, so alerts below the
            // threshold still reach it. Each entry carries that alert's stable ID and the identity
            // rows flattened to plain text.
            if (cfg.EventLog)
            {
                foreach (AlertRecord a in alerts)
                    WriteEvent(a.Level, EventId(a), Line(a) + "\r\n\r\n" + MailFormat.Plain(IdentityRows(cfg)));
            }

            // Example: with MinimumLevel Warning and SendAllClear on, an Info "Back to normal"
            // alert and a Warning alert are both kept. With SendAllClear off, only the Warning
            // alert is kept.
            List<AlertRecord> send = alerts.Where(a => a.Level >= cfg.MinimumLevel || (cfg.SendAllClear && IsAllClear(a))).ToList();
            // Max below throws on an empty sequence, so this early return must stay ahead of it.
            if (send.Count == 0) return results;

            Level worst = send.Max(a => a.Level);
            // Only body has an initializer here; title is filled through the out parameter.
            string title, body = AlertMessage(cfg, snap, send, out title);

            results.AddRange(Send(cfg, worst, title, body, send));
            return results;
        }

        /// <summary>
        /// The message that goes out for a set of alerts, empty of channel details;
        /// the same one the preview shows and the same one Send dresses for each
        /// channel.
        /// </summary>
        public static string AlertMessage(BusinessConfig cfg, SystemSnapshot snap, IList<AlertRecord> send, out string subject)
        {
            // send must not be empty, because Max and First throw on an empty sequence. first is
            // the worst alert, and OrderByDescending is stable, so ties keep their input order.
            Level worst = send.Max(a => a.Level);
            AlertRecord first = send.OrderByDescending(a => a.Level).First();

            // Example: three alerts whose worst is critical give "[Quarotix] PROBLEM: <title> (C:)
            // on PC1 and 2 more".
            subject = Prefix(cfg) + Tag(worst) + ": " + first.Title + (first.Drive.Length > 0 ? " (" + ShortDrive(first.Drive) + ")" : "") + " on " + MachineIdentity.Name + (send.Count > 1 ? " and " + (send.Count - 1) + " more" : "");

            // clear is true only when every alert is an all-clear. In that case the header uses
            // "good" and the "What to do" section is skipped, even if some drive is still at
            // warning.
            bool clear = send.All(IsAllClear);
            StringBuilder sb = new StringBuilder();
            // One alert names its title and short drive; several collapse to a count.
            string what = send.Count == 1
                ? first.Title + (first.Drive.Length > 0 ? " on " + ShortDrive(first.Drive) : "")
                : send.Count + " storage alerts on " + MachineIdentity.Name;

            sb.AppendLine("!" + (clear ? "good" : Mark(worst)) + " " + what);
            // InvariantCulture keeps day and month names in English whatever the machine locale
            // is. The time shown is local time.
            sb.AppendLine("**" + MachineIdentity.Name + "** checked its drives on " + DateTime.Now.ToString("dddd d MMMM yyyy 'at' HH:mm", CultureInfo.InvariantCulture) + ".");
            sb.AppendLine();

            sb.AppendLine("## What happened");
            foreach (AlertRecord a in send.OrderByDescending(x => x.Level))
                sb.AppendLine("- **" + (a.Drive.Length > 0 ? ShortDrive(a.Drive) + ": " : "") + a.Title + ".** " + a.Message);

            // affected comes from the snapshot, not from the alerts. The advice therefore covers
            // every non-virtual drive whose risk is warning or worse, including drives with no
            // alert in this batch. Drives with a null Risk are skipped.
            List<DriveSnapshot> affected = snap.Drives.Where(d => !d.IsVirtual && d.Risk != null && d.Risk.Level >= Level.Warning).ToList();
            if (affected.Count > 0 && !clear)
            {
                sb.AppendLine();
                sb.AppendLine("## What to do");
                foreach (DriveSnapshot d in affected)
                    sb.AppendLine("- **" + d.ShortName + ":** " + d.Risk.Advice);
            }

            // DriveBlocks supplies its own leading line break and heading. It adds nothing when
            // there are no non-virtual drives.
            sb.Append(DriveBlocks(snap));
            return sb.ToString();
        }

        /// <summary>The weekly all-clear, or a reminder that some drives still need attention.</summary>
        public static List<string> Summary(BusinessConfig cfg, SystemSnapshot snap, DateTime? monitoringSince)
        {
            string subject;
            string body = SummaryMessage(cfg, snap, monitoringSince, out subject);

            // The summary always logs with the fixed ID 1002, carrying the subject and the body
            // flattened to plain text.
            if (cfg.EventLog)
                WriteEvent(Level.Info, 1002, subject + "\r\n\r\n" + MailFormat.Plain(body));

            // With no alerts, the generic webhook receives an empty "alerts" array. Level Info
            // gives the Teams card the "Good" color.
            return Send(cfg, Level.Info, subject, body, new List<AlertRecord>());
        }

        public static string SummaryMessage(BusinessConfig cfg, SystemSnapshot snap, DateTime? monitoringSince, out string subject)
        {
            // attention switches the subject from "All drives OK" to the label of the overall
            // level.
            bool attention = snap.Overall >= Level.Warning;
            subject = Prefix(cfg) + "Weekly summary for " + MachineIdentity.Name + ": " + (attention ? Levels.Label(snap.Overall) : "All drives OK");

            StringBuilder sb = new StringBuilder();
            // Unlike alert messages, the mark is followed directly by a bracketed title, the same
            // shape TestMarkup uses.
            sb.AppendLine("!" + (attention ? Mark(snap.Overall) : "good") + "[Weekly summary] " + (attention ? "Some drives on " + MachineIdentity.Name + " need attention" : "All drives on " + MachineIdentity.Name + " are working normally"));
            sb.AppendLine("Quarotix checked **" + MachineIdentity.Name + "** all week" + (monitoringSince.HasValue ? " (monitored since " + monitoringSince.Value.ToString("d MMMM yyyy", CultureInfo.InvariantCulture) + ")" : "") + ". Here is where each drive stands.");

            // This is the same filter as in AlertMessage, but nothing here suppresses it, since a
            // summary carries no all-clear alerts.
            List<DriveSnapshot> affected = snap.Drives.Where(d => !d.IsVirtual && d.Risk != null && d.Risk.Level >= Level.Warning).ToList();
            if (affected.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("## What to do");
                foreach (DriveSnapshot d in affected)
                    sb.AppendLine("- **" + d.ShortName + ":** " + d.Risk.Advice);
            }

            sb.Append(DriveBlocks(snap));
            return sb.ToString();
        }

        /// <summary>Sends a test message through every configured channel so the admin can see it work end to end.</summary>
        public static List<string> Test(BusinessConfig cfg)
        {
            List<string> results = new List<string>();
            string title = Prefix(cfg) + "Test message from " + MachineIdentity.Name;
            string body = TestMarkup();

            // Unlike Send, every outcome is reported: a null return means success and is replaced
            // by a confirmation.
            if (cfg.ServiceEmailReady)
                results.Add("Email through Quarotix: " + (Licensing.SendAlertEmail(title, Compose(cfg, body)) ?? "sent to " + Licensing.Current.AlertTo));
            else if (cfg.ServiceEmail)
                results.Add("Email through Quarotix: off (choose an address in Account and alerts)");  // switched on but nobody chosen is not a failure
            if (cfg.EmailEnabled)
                results.Add("Email: " + (SendEmail(cfg, title, Compose(cfg, body)) ?? "sent to " + cfg.To));
            if (cfg.TeamsWebhookProtected.Length > 0)
                results.Add("Teams: " + (PostJson(cfg.TeamsWebhook, TeamsJson(cfg, Level.Info, title, MailFormat.Plain(body))) ?? "sent"));
            if (cfg.SlackWebhookProtected.Length > 0)
                results.Add("Slack: " + (PostJson(cfg.SlackWebhook, SlackJson(title, MailFormat.Plain(body))) ?? "sent"));
            // The webhook gets one synthetic Info alert so receivers see a filled alerts array.
            // Its title matches no case in EventId, so its eventId falls to the level default,
            // 1000 for Info.
            if (cfg.WebhookProtected.Length > 0)
                results.Add("Webhook: " + (PostJson(cfg.Webhook, GenericJson(Level.Info, title, MailFormat.Plain(body), new List<AlertRecord>
                    {
                        new AlertRecord { Time = DateTime.Now, Level = Level.Info, Title = "Test message", Message = "Nothing is wrong: this is a test." }
                    })) ?? "sent"));

            if (cfg.EventLog)
            {
                // Test registers the source first. Deliver and Summary only write when the source
                // already exists.
                bool ok = EnsureEventSource();
                if (ok) WriteEvent(Level.Info, 1001, title + "\r\n\r\n" + MailFormat.Plain(body));
                results.Add("Windows event log: " + (ok ? "written (Application log, source \"" + EventSource + "\", event 1001)" : "needs administrator rights to register the event source"));
            }

            // An empty result means no channel is configured and the event log is off.
            if (results.Count == 0) results.Add("No alert channel is set up.");
            return results;
        }

        /// <summary>The test message, in the shape alerts take.</summary>
        public static string TestMarkup()
        {
            return "!info[Test message] Alerts from " + MachineIdentity.Name + " will reach you" + "\r\n"
                + "This is a test from Quarotix on **" + MachineIdentity.Describe() + "**. Nothing is wrong. If a drive "
                + "on this computer starts failing, or its data is at risk, you'll get a message like this one." + "\r\n";
        }

        /// <summary>The test message as the email recipient reads it, footer included.</summary>
        public static string TestEmailMarkup()
        {
            // A fresh BusinessConfig is used, so IncludeUserName and SupportContact take their
            // defaults in the footer.
            return Compose(new BusinessConfig(), TestMarkup());
        }

        // ------------------------------------------------------------------ channels

        private static List<string> Send(BusinessConfig cfg, Level level, string subject, string body, IList<AlertRecord> alerts)
        {
            // Only failures are added, so an empty list means every configured channel succeeded
            // or none was configured.
            List<string> results = new List<string>();

            // body is the user-visible markup (what the preview shows); every
            // channel below gets it dressed for itself, as Compose does for mail
            string dressed = Compose(cfg, body);
            string plain = MailFormat.Plain(body);   // Slack, Teams and the webhook

            string sent;
            // Each channel is tried on its own, and a failure in one does not stop the others.
            // Mail gets the dressed markup with its footer; chat and the webhook get the plain
            // body without it, and Teams adds the identity rows itself.
            if (cfg.ServiceEmailReady) { if ((sent = Licensing.SendAlertEmail(subject, dressed)) != null) results.Add("Email through Quarotix: " + sent); }
            if (cfg.EmailEnabled) { if ((sent = SendEmail(cfg, subject, dressed)) != null) results.Add("Email: " + sent); }
            if (cfg.TeamsWebhookProtected.Length > 0) { if ((sent = PostJson(cfg.TeamsWebhook, TeamsJson(cfg, level, subject, plain))) != null) results.Add("Teams: " + sent); }
            if (cfg.SlackWebhookProtected.Length > 0) { if ((sent = PostJson(cfg.SlackWebhook, SlackJson(subject, plain))) != null) results.Add("Slack: " + sent); }
            if (cfg.WebhookProtected.Length > 0) { if ((sent = PostJson(cfg.Webhook, GenericJson(level, subject, plain, alerts))) != null) results.Add("Webhook: " + sent); }

            return results;
        }

        private static string Prefix(BusinessConfig cfg)
        {
            // OneLine keeps a multi-line office name from splitting the subject header. Example:
            // OfficeName "Main" adds " - Main" inside the brackets.
            return "[Quarotix" + (cfg.OfficeName.Length > 0 ? " - " + OneLine(cfg.OfficeName) : "") + "] ";
        }

        private static string Tag(Level level)
        {
            // Other levels give "OK" only for the enum's default value and "Note" for anything
            // else. Mark follows the same pattern.
            switch (level) { case Level.Critical: return "PROBLEM"; case Level.Warning: return "Attention"; default: return level == default(Level) ? "OK" : "Note"; }
        }

        /// <summary>Kind of marked block ![ ] takes on the alert side.</summary>
        private static string Mark(Level level)
        {
            switch (level) { case Level.Critical: return "critical"; case Level.Warning: return "warning"; default: return level == default(Level) ? "good" : "info"; }
        }

        private static string ShortDrive(string drive)
        {
            // Example: "C: - System" becomes "C:". The i > 0 test means a string that starts with
            // " - " is kept whole.
            int i = drive.IndexOf(" - ", StringComparison.Ordinal);
            return i > 0 ? drive.Substring(0, i) : drive;
        }

        private static bool IsAllClear(AlertRecord a)
        {
            // All-clears are recognized by exact title text. EventId maps these same titles to
            // 1004 and 1005, so renaming an alert title changes both behaviors.
            return a.Title == "Back to normal" || a.Title == "Data-loss risk is lower now";
        }

        private static string Line(AlertRecord a)
        {
            // Unlike the message headings, this line keeps the full drive text rather than
            // ShortDrive.
            return "[" + Tag(a.Level) + "] " + (a.Drive.Length > 0 ? a.Drive + ": " : "") + a.Title + ". " + a.Message;
        }

        /// <summary>
        /// Table rows use "Label | value", so a pipe inside a value is replaced to keep the row to
        /// two cells.
        /// </summary>
        private static string Cell(string s) { return OneLine(s).Replace("|", "/"); }

        // The rows the foot shows.
        private static string IdentityRows(BusinessConfig cfg)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("* Computer | " + Cell(MachineIdentity.Describe()));
            if (cfg.IncludeUserName) sb.AppendLine("* Signed-in user | " + Cell(MachineIdentity.SignedInUser));
            sb.AppendLine("* Windows | " + Cell(MachineIdentity.OperatingSystem));
            // The zone name is always the standard-time name, even during daylight saving time.
            sb.AppendLine("* Time | " + DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " (" + TimeZoneInfo.Local.StandardName + ")");
            return sb.ToString();
        }

        public static string Compose(BusinessConfig cfg, string body)
        {
            StringBuilder sb = new StringBuilder();
            // Trailing whitespace is trimmed and exactly two line breaks follow, so the footer
            // always sits one blank line below the body.
            sb.Append(body.TrimEnd());
            sb.AppendLine();
            sb.AppendLine();
            sb.AppendLine("## This computer");
            sb.Append(IdentityRows(cfg));
            if (cfg.SupportContact.Length > 0) sb.AppendLine("* IT contact | " + Cell(cfg.SupportContact));
            sb.AppendLine("---");
            // Trial builds say so. A licensed build names its edition, plus the customer when
            // Licensing.Current is set.
            sb.AppendLine("Sent automatically by Quarotix " + (Licensing.IsTrial ? "(free trial)" : Licensing.EditionName + (Licensing.Current != null ? " (licensed to " + Cell(Licensing.Current.Customer) + ")" : "")) + ".");
            sb.AppendLine("This message describes drives only. It contains no file names or file contents.");
            return sb.ToString();
        }

        // The drive detail rides in the message too, so a ticket or pager alert carries
        // the status and data-loss risk of every drive.
        private static string DriveBlocks(SystemSnapshot snap)
        {
            // Virtual drives are left out, matching the filters of the "What to do" sections.
            List<DriveSnapshot> drives = snap.Drives.Where(x => !x.IsVirtual).ToList();
            if (drives.Count == 0) return "";

            StringBuilder sb = new StringBuilder("\r\n## Drives\r\n");
            foreach (DriveSnapshot d in drives)
            {
                sb.AppendLine("### " + Cell(d.ShortName) + "  ·  " + Cell(d.Model));
                sb.AppendLine("* Status | !" + Mark(d.Verdict) + " " + Levels.Label(d.Verdict));
                if (d.HealthPercent.HasValue) sb.AppendLine("* Health | " + d.HealthPercent.Value + "%");
                // Risk and life values get a mark only at warning or worse. Lower levels show the
                // bare label.
                if (d.Risk != null) sb.AppendLine("* Data-loss risk | " + (d.Risk.Level >= Level.Warning ? "!" + Mark(d.Risk.Level) + " " : "") + d.Risk.Label);
                if (d.Life != null) sb.AppendLine("* Life expectancy | " + (d.Life.Level >= Level.Warning ? "!" + Mark(d.Life.Level) + " " : "") + d.Life.Value);
                if (d.Temperature.HasValue) sb.AppendLine("* Temperature | " + d.Temperature.Value + " °C");
                // A Replace verdict is marked critical and KeepNotOnly is marked warning. The
                // headline is lowercased after the short result.
                if (d.LastTest != null) sb.AppendLine("* Last drive test | " + (d.LastTest.Verdict == TestVerdict.Replace ? "!critical " : d.LastTest.Verdict == TestVerdict.KeepNotOnly ? "!warning " : "") + Cell(d.LastTest.Short + ": " + d.LastTest.Headline.ToLowerInvariant()));
                if (d.Serial.Length > 0) sb.AppendLine("* Serial number | " + Cell(d.Serial));
                sb.AppendLine();
            }
            return sb.ToString();
        }

        /// <summary>
        /// null becomes "". Each CR and LF turns into a space before trimming, so "a\r\nb" becomes
        /// "a  b" with two spaces.
        /// </summary>
        private static string OneLine(string s) { return (s ?? "").Replace("\r", " ").Replace("\n", " ").Trim(); }

        // ------------------------------------------------------------------ webhooks

        /// <summary>The identity rows every chat channel repeats, so a multi-site operator knows which of their machines is speaking.</summary>
        private static string Identity(BusinessConfig cfg)
        {
            // The footer rows plus the IT contact, flattened, with the trailing newline trimmed so
            // the chat block ends cleanly.
            return MailFormat.Plain(IdentityRows(cfg) + (cfg.SupportContact.Length > 0 ? "* IT contact | " + Cell(cfg.SupportContact) + "\r\n" : "")).TrimEnd();
        }

        private static string SendEmail(BusinessConfig cfg, string subject, string markup)
        {
            try
            {
                // These checks run before any network work. Each returns a reason rather than
                // throwing.
                if (cfg.SmtpHost.Trim().Length == 0) return "no mail server set";
                if (cfg.SmtpPort == 465) return "port 465 (encryption from the first byte) isn't supported; use port 587, which encrypts with STARTTLS";
                if (!cfg.SmtpTls && cfg.SmtpUser.Length > 0) return "refusing to send the mail password without encryption; turn on TLS";

                // Example: "a@x; b@x,," yields two recipients; blank entries are dropped.
                string[] recipients = cfg.To.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
                if (recipients.Length == 0) return "no recipient set";

                Net.UseModernTls();

                using (SmtpClient client = new SmtpClient(cfg.SmtpHost.Trim(), cfg.SmtpPort))
                using (MailMessage mail = new MailMessage())
                {
                    client.EnableSsl = cfg.SmtpTls;
                    client.DeliveryMethod = SmtpDeliveryMethod.Network;
                    // Timeout is in milliseconds: 30 seconds.
                    client.Timeout = 30000;
                    client.UseDefaultCredentials = false;
                    // Credentials are attached only when a user name is set; otherwise the relay
                    // is contacted anonymously.
                    if (cfg.SmtpUser.Length > 0) client.Credentials = new NetworkCredential(cfg.SmtpUser, cfg.SmtpPassword);

                    // From falls back to the SMTP user name. If both are empty, MailAddress throws
                    // and the catch below returns its message.
                    mail.From = new MailAddress(cfg.From.Trim().Length > 0 ? cfg.From.Trim() : cfg.SmtpUser, "Quarotix");
                    foreach (string r in recipients) mail.To.Add(new MailAddress(r));

                    // Header values cannot hold line breaks, so the subject is flattened first.
                    mail.Subject = OneLine(subject);
                    mail.SubjectEncoding = Encoding.UTF8;

                    // Text first, HTML last: a client that can show both uses the
                    // last part, one that cannot uses the first. Base64 because
                    // every relay passes it and nothing gets re-wrapped between here
                    // and the inbox.
                    AlternateView plain = AlternateView.CreateAlternateViewFromString(MailFormat.Plain(markup), Encoding.UTF8, "text/plain");
                    plain.TransferEncoding = TransferEncoding.Base64;
                    AlternateView html = AlternateView.CreateAlternateViewFromString(MailFormat.Html(markup, OneLine(subject)), Encoding.UTF8, "text/html");
                    html.TransferEncoding = TransferEncoding.Base64;
                    mail.AlternateViews.Add(plain);
                    mail.AlternateViews.Add(html);

                    mail.Headers.Add("X-Mailer", "Quarotix");
                    client.Send(mail);
                }
                // null signals success to Send and Test.
                return null;
            }
            catch (Exception ex)
            {
                // the SMTP exception carries the useful part (why the relay refused)
                // in its inner exception
                string text = ex.InnerException != null ? ex.Message + " " + ex.InnerException.Message : ex.Message;
                return text.Trim();
            }
        }

        private static string PostJson(string url, string json)
        {
            Uri uri;
            // A null or blank URL, or a relative or malformed one, is rejected before any network
            // work.
            if (!Uri.TryCreate((url ?? "").Trim(), UriKind.Absolute, out uri)) return "the webhook address isn't valid";
            // HTTPS is required except for loopback addresses, where plain http is accepted.
            if (uri.Scheme != Uri.UriSchemeHttps && !uri.IsLoopback) return "webhooks must use HTTPS";

            try
            {
                Net.UseModernTls();
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                request.Method = "POST";
                request.ContentType = "application/json; charset=utf-8";
                request.UserAgent = "StorageHealthMonitor";
                request.Timeout = 20000;
                // With redirects off, a 3xx answer is not followed. It falls outside 200–299 and
                // is reported as the service's answer.
                request.AllowAutoRedirect = false;

                byte[] body = Encoding.UTF8.GetBytes(json);
                using (Stream s = request.GetRequestStream()) s.Write(body, 0, body.Length);

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    return (int)response.StatusCode >= 200 && (int)response.StatusCode < 300 ? null : "the service answered " + (int)response.StatusCode;
            }
            catch (WebException ex)
            {
                // An error status carries a response and its code. A timeout or name-resolution
                // failure has none, so the exception text is used instead.
                HttpWebResponse r = ex.Response as HttpWebResponse;
                return r != null ? "the service answered " + (int)r.StatusCode + " " + r.StatusDescription : ex.Message;
            }
            catch (Exception ex) { return ex.Message; }
        }

        // Teams "Adaptive Card" inside the standard message envelope
        private static string TeamsJson(BusinessConfig cfg, Level level, string subject, string body)
        {
            // Info and any other non-warning level fall through to "Good".
            string color = level == Level.Critical ? "Attention" : level == Level.Warning ? "Warning" : "Good";
            List<string> blocks = new List<string>
            {
                "{\"type\":\"TextBlock\",\"size\":\"Medium\",\"weight\":\"Bolder\",\"wrap\":true,\"color\":\"" + color + "\",\"text\":" + Json(subject) + "}",
                "{\"type\":\"TextBlock\",\"wrap\":true,\"isSubtle\":true,\"text\":" + Json(Identity(cfg).Replace("\r\n", "\n\n")) + "}",
                "{\"type\":\"TextBlock\",\"wrap\":true,\"fontType\":\"Monospace\",\"text\":" + Json(body.Replace("\r\n", "\n\n")) + "}"
            };

            // The JSON is assembled by hand, so every text value passes through Json.
            return "{\"type\":\"message\",\"attachments\":[{" +
                   "\"contentType\":\"application/vnd.microsoft.card.adaptive\",\"content\":{" +
                   "\"$schema\":\"http://adaptivecards.io/schemas/adaptive-card.json\",\"type\":\"AdaptiveCard\",\"version\":\"1.4\",\"body\":[" + string.Join(",", blocks.ToArray()) + "]}}]}";
        }

        private static string SlackJson(string subject, string body)
        {
            // The subject is bolded with asterisks, followed by the machine description. The body
            // goes in a triple-backtick block so its plain layout is kept.
            return "{\"text\":" + Json("*" + subject + "*\n" + MachineIdentity.Describe() + "\n```" + body + "```") + "}";
        }

        private static string GenericJson(Level level, string subject, string body, IList<AlertRecord> alerts)
        {
            // Each alert carries its level tag, stable event ID, drive, title, message and a
            // round-trip ISO 8601 time.
            var items = alerts.Select(a => "{\"level\":" + Json(Tag(a.Level)) + ",\"eventId\":" + EventId(a).ToString(CultureInfo.InvariantCulture) + ",\"drive\":" + Json(a.Drive) + ",\"title\":" + Json(a.Title) + ",\"message\":" + Json(a.Message) + ",\"time\":" + Json(a.Time.ToString("o", CultureInfo.InvariantCulture)) + "}");
            return "{\"source\":\"StorageHealthMonitor\",\"computer\":" + Json(MachineIdentity.Name) + ",\"model\":" + Json(MachineIdentity.Model) + ",\"serial\":" + Json(MachineIdentity.Serial) +
                   ",\"level\":" + Json(Tag(level)) + ",\"subject\":" + Json(subject) + ",\"text\":" + Json(body) + ",\"alerts\":[" + string.Join(",", items.ToArray()) + "]}";
        }

        /// <summary>JSON string literal; control characters and &lt; &gt; &amp; are escaped as \u sequences, carriage returns dropped.</summary>
        public static string Json(string s)
        {
            StringBuilder sb = new StringBuilder("\"");
            foreach (char c in s ?? "")
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20 || c == '<' || c == '>' || c == '&') sb.Append("\\u" + ((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.Append('"').ToString();
        }

        // ------------------------------------------------------------------ event log

        public static bool EnsureEventSource()
        {
            try
            {
                // Creating a source needs administrator rights. The failure is logged and reported
                // as false rather than thrown.
                if (!EventLog.SourceExists(EventSource)) EventLog.CreateEventSource(EventSource, "Application");
                return true;
            }
            catch (Exception ex) { AppLog.Write("Event source not available: " + ex.Message); return false; }
        }

        public static void WriteEvent(Level level, int id, string message)
        {
            try
            {
                // Writing is skipped silently while the source is unregistered.
                if (!EventLog.SourceExists(EventSource)) return;
                EventLogEntryType type = level == Level.Critical ? EventLogEntryType.Error :
                                         level == Level.Warning ? EventLogEntryType.Warning : EventLogEntryType.Information;
                // Messages are cut to 30000 characters to stay within the event log's entry size
                // limit.
                EventLog.WriteEntry(EventSource, message.Length > 30000 ? message.Substring(0, 30000) : message, type, id);
            }
            catch (Exception ex) { AppLog.Write("Could not write to the event log: " + ex.Message); }
        }

        /// <summary>
        /// Stable IDs an RMM can alert on. Written so a rule like
        /// "any event from Storage Health Monitor with EventID 3001" works, with no parsing.
        /// </summary>
        public static int EventId(AlertRecord a)
        {
            // Exact titles are checked first. "Data still at risk" and "Still unresolved" reuse
            // the IDs of their first alerts, 3xxx when critical and 2xxx otherwise.
            switch (a.Title)
            {
                case "High risk of losing data": return 3001;
                case "Raised risk of losing data": return 2001;
                case "Data still at risk": return a.Level == Level.Critical ? 3001 : 2001;
                case "Drive has a problem": return 3002;
                case "Drive needs attention": return 2002;
                case "Still unresolved": return a.Level == Level.Critical ? 3002 : 2002;
                case "Back to normal": return 1004;
                case "Data-loss risk is lower now": return 1005;
            }
            // Example: "Health is now 40%" at Warning gives 2003.
            if (a.Title.StartsWith("Health is now")) return a.Level == Level.Critical ? 3003 : (a.Level == Level.Warning ? 2003 : 1003);
            if (a.Title.EndsWith("has stopped")) return 3004;
            if (a.Title == "Drive is overheating") return 3005;
            if (a.Title == "Drive is running hot") return 2004;
            if (a.Title.EndsWith("is nearly full")) return 2005;
            // Any title containing "storage error" takes its ID from the alert's level.
            if (a.Title.Contains("storage error")) return a.Level == Level.Critical ? 3006 : (a.Level == Level.Warning ? 2006 : 1006);
            if (a.Title == "Drive no longer detected") return 2007;

            // Wear and media state, from SMART.
            if (a.Title == "Expected to wear out within a year") return 2008;
            if (a.Title.EndsWith("is very hot")) return 2009;
            if (a.Title == "New media errors") return 2011;
            if (a.Title == "More reallocated sectors") return 2012;
            if (a.Title == "Unreadable sectors found") return 2013;
            if (a.Title == "Uncorrectable sectors") return 3013;
            if (a.Title == "The drive reports a critical warning") return 3014;
            if (a.Title == "Spare capacity is too low") return 3015;
            if (a.Title == "Drive failure predicted") return 3016;
            if (a.Title == "Drive detected") return 1010;

            // Any title not listed falls back by level: 3000 for critical, 2000 for warning, 1000
            // otherwise.
            return a.Level == Level.Critical ? 3000 : (a.Level == Level.Warning ? 2000 : 1000);
        }
    }
}
