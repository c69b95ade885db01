/*
 * Turns a small line-based report markup into plain text and into an HTML mail body. Plain and
 * Html both split the markup with Lines and classify each line by its prefix: a !level banner, "#
 * ", "## " and "### " headings, "- " bullets, "* label|value" rows, "> " notes, "---" before the
 * footer, and [[...]] around a highlighted code. Plain writes each line as it reads it. Html
 * buffers paragraph, bullet and row lines and renders them in one flush when another kind of line
 * arrives, into the body or, after "---", the footer. Inline and StripInline handle **bold** for
 * each rendering.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace StorageHealthMonitor
{
    // One report markup, two renderings: plain text and HTML mail. The same
    // markup is parsed by both, so a change shows up in both.
    public static class MailFormat
    {
        /// <summary>
        /// This font stack is placed on both the outer card table and the header cell.
        /// </summary>
        const string Font = "'Segoe UI',-apple-system,Roboto,Helvetica,Arial,sans-serif";

        /// <summary>
        /// This pattern matches lines such as "!warning[Check soon] Disk C: is filling up". Group 1
        /// is the level, the optional group 2 replaces the default label, and group 3 is the
        /// headline text.
        /// </summary>
        static readonly Regex Banner = new Regex(@"^!(critical|warning|good|info)(?:\[([^\]]*)\])?\s+(.*)$");

        /// <summary>
        /// Returns the text colour and passes the background, accent bar colour and default label
        /// out. Any level other than the first three renders as information.
        /// </summary>
        static string LevelColor(string level, out string bg, out string bar, out string label)
        {
            switch (level)
            {
                case "critical": bg = "#FDE7E9"; bar = "#C42B1C"; label = "Problem"; return "#A4262C";
                case "warning":  bg = "#FFF4CE"; bar = "#E29600"; label = "Needs attention"; return "#8A5300";
                case "good":     bg = "#DFF6DD"; bar = "#1F9440"; label = "All clear"; return "#0F7B0F";
                default:         bg = "#E8F0FC"; bar = "#0A5BC4"; label = "Information"; return "#094EA8";
            }
        }

        /// <summary>
        /// The text is HTML-encoded before the bold markers are replaced. Text from the report
        /// therefore cannot add tags, and the asterisks survive encoding unchanged.
        /// </summary>
        static string Inline(string text)
        {
            string s = WebUtility.HtmlEncode(text ?? "");
            s = Regex.Replace(s, @"\*\*(.+?)\*\*", "<strong>$1</strong>");
            return s;
        }

        /// <summary>
        /// Drops the bold markers and the [[ and ]] brackets but keeps their contents. For example,
        /// "**Disk 0** code [[123]]" becomes "Disk 0 code 123".
        /// </summary>
        static string StripInline(string text)
        {
            return Regex.Replace(text ?? "", @"\*\*(.+?)\*\*", "$1").Replace("[[", "").Replace("]]", "");
        }

        /// <summary>
        /// Each line is written immediately, with no buffering. Banners become "[LABEL] text", "##
        /// " headings are uppercased after a blank line, and unrecognised lines pass through with
        /// their markers stripped.
        /// </summary>
        public static string Plain(string markup)
        {
            StringBuilder b = new StringBuilder();
            foreach (string raw in Lines(markup))
            {
                string line = raw.TrimEnd();
                Match m = Banner.Match(line);
                if (m.Success)
                {
                    string bg, bar, label;
                    LevelColor(m.Groups[1].Value, out bg, out bar, out label);
                    // An empty bracket pair, as in "!good[] text", keeps the level's default
                    // label.
                    if (m.Groups[2].Success && m.Groups[2].Value.Length > 0) label = m.Groups[2].Value;
                    b.AppendLine("[" + label.ToUpperInvariant() + "] " + StripInline(m.Groups[3].Value));
                    b.AppendLine();
                }
                else if (line.StartsWith("# "))
                {
                    b.AppendLine(StripInline(line.Substring(2)));
                    b.AppendLine();
                }
                else if (line.StartsWith("### "))
                {
                    b.AppendLine(StripInline(line.Substring(4)));
                }
                else if (line.StartsWith("## "))
                {
                    string h = StripInline(line.Substring(3));
                    b.AppendLine();
                    b.AppendLine(h.ToUpperInvariant());
                }
                else if (line.StartsWith("- "))
                {
                    b.AppendLine("  • " + StripInline(line.Substring(2)));
                }
                else if (line.StartsWith("* "))
                {
                    // The split is limited to two parts, so further "|" characters stay in the
                    // value. A line with no "|" gets an empty value.
                    string[] parts = line.Substring(2).Split(new[] { '|' }, 2);
                    string value = parts.Length > 1 ? parts[1].Trim() : "";
                    // The level prefix is dropped because plain text has no colour. For example,
                    // "* Disk C:|!critical Failing" prints as "  Disk C:: Failing".
                    Match lm = Regex.Match(value, @"^!(critical|warning|good|info)\s+(.*)$");
                    if (lm.Success) value = lm.Groups[2].Value;
                    b.AppendLine("  " + StripInline(parts[0].Trim()) + ": " + StripInline(value));
                }
                else if (line.StartsWith("> "))
                {
                    b.AppendLine(StripInline(line.Substring(2)));
                }
                else if (line == "---")
                {
                    b.AppendLine();
                    b.AppendLine("--");
                }
                else
                {
                    b.AppendLine(StripInline(line));
                }
            }
            // On Windows, AppendLine ends lines with \r\n, which this pattern matches. Runs of
            // three or more line ends collapse to one blank line. The result is trimmed and ends
            // with exactly one line break.
            return Regex.Replace(b.ToString(), @"(\r\n){3,}", "\r\n\r\n").Trim() + "\r\n";
        }

        static IEnumerable<string> Lines(string markup)
        {
            // CRLF is normalised to LF before splitting. Any lone CR left at a line end is removed
            // by the TrimEnd in the callers' main loops.
            return (markup ?? "").Replace("\r\n", "\n").Split('\n');
        }

        // Everything is styled inline, because Outlook renders mail with Word's
        // HTML engine, which ignores <style>.
        public static string Html(string markup, string subject)
        {
            // These builders hold the body and footer markup. The three lists hold lines waiting
            // for flush, so consecutive lines of one kind render as one block.
            StringBuilder body = new StringBuilder();
            StringBuilder footer = new StringBuilder();
            List<string> paragraph = new List<string>();
            List<string> bullets = new List<string>();
            List<string[]> rows = new List<string[]>();
            // Preview text first: every inbox takes it as the line after the subject.
            string preheader = "";
            // The first line containing "[[" wins outright. Otherwise the preheader falls to the
            // first banner, code line or body paragraph met while rendering.
            foreach (string line in Lines(markup))
            {
                if (line.Contains("[["))
                {
                    preheader = StripInline(line).Trim();
                    break;
                }
            }
            bool inFooter = false;

            // The block is written to the footer or body according to inFooter at flush time, not
            // when its lines were read. Paragraph lines are joined with spaces into one <p>.
            Action flush = delegate
            {
                StringBuilder target = inFooter ? footer : body;
                if (paragraph.Count > 0)
                {
                    string text = string.Join(" ", paragraph.ToArray());
                    // Footer paragraphs never supply the preheader, because they carry no summary
                    // of the report.
                    if (preheader.Length == 0 && !inFooter) preheader = StripInline(text);
                    if (inFooter) target.Append("<p style=\"margin:0 0 6px 0;\">" + Inline(text) + "</p>");
                    else target.Append("<p style=\"margin:0 0 14px 0;font-size:15px;line-height:23px;\">" + Inline(text) + "</p>");
                    paragraph.Clear();
                }
                if (bullets.Count > 0)
                {
                    target.Append("<table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" style=\"margin:0 0 14px 0;\">");
                    foreach (string bullet in bullets)
                    {
                        target.Append("<tr><td width=\"18\" valign=\"top\" style=\"font-size:15px;line-height:23px;color:#0A5BC4;padding:0 0 8px 2px;\">&#8226;</td><td valign=\"top\" style=\"font-size:15px;line-height:23px;padding:0 0 8px 0;\">" + Inline(bullet) + "</td></tr>");
                    }
                    target.Append("</table>");
                    bullets.Clear();
                }
                if (rows.Count > 0)
                {
                    target.Append("<table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" style=\"margin:0 0 16px 0;border-collapse:collapse;\">");
                    foreach (string[] row in rows)
                    {
                        string value = row[1], color = "#1B1F24", dot = "";
                        // A value such as "!good Healthy" takes the level's text colour and gets a
                        // dot in the accent colour. Any other value uses the default dark text.
                        Match lm = Regex.Match(value, @"^!(critical|warning|good|info)\s+(.*)$");
                        if (lm.Success)
                        {
                            string bg, bar, label;
                            color = LevelColor(lm.Groups[1].Value, out bg, out bar, out label);
                            dot = "<span style=\"color:" + bar + ";\">&#9679;</span>&nbsp;";
                            value = lm.Groups[2].Value;
                        }
                        target.Append("<tr>"
                            + "<td valign=\"top\" style=\"padding:8px 16px 8px 0;border-bottom:1px solid #EAEDF1;font-size:14px;line-height:20px;color:#5B6675;width:38%;\">" + Inline(row[0]) + "</td>"
                            + "<td valign=\"top\" style=\"padding:8px 0;border-bottom:1px solid #EAEDF1;font-size:14px;line-height:20px;font-weight:600;color:" + color + ";\">" + dot + Inline(value) + "</td>"
                            + "</tr>");
                    }
                    target.Append("</table>");
                    rows.Clear();
                }
            };

            foreach (string raw in Lines(markup))
            {
                string line = raw.TrimEnd();
                Match m = Banner.Match(line);
                // A "block" line is any line that ends a running paragraph. This includes an empty
                // line, which separates two paragraphs.
                bool isBlock = m.Success || line.StartsWith("# ") || line.StartsWith("## ") || line.StartsWith("### ")
                    || line.StartsWith("> ") || line == "---" || line.Length == 0 || line.Contains("[[");
                // Consecutive list lines are one list; a paragraph right after them is not.
                if (!line.StartsWith("- ") && bullets.Count > 0) flush();
                // Any line that is not a row ends a pending table. Because flush emits all pending
                // content, this also closes any paragraph or bullets.
                if (!line.StartsWith("* ") && rows.Count > 0) flush();
                // A bullet or row line also ends a paragraph, so text directly above a list is not
                // merged into it.
                if (isBlock || line.StartsWith("- ") || line.StartsWith("* "))
                {
                    if (paragraph.Count > 0) flush();
                }

                if (m.Success)
                {
                    string bg, bar, label;
                    string color = LevelColor(m.Groups[1].Value, out bg, out bar, out label);
                    if (m.Groups[2].Success && m.Groups[2].Value.Length > 0) label = m.Groups[2].Value;
                    if (preheader.Length == 0) preheader = StripInline(m.Groups[3].Value);
                    body.Append("<table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" style=\"margin:0 0 20px 0;\"><tr>"
                        + "<td width=\"5\" style=\"background:" + bar + ";border-radius:6px 0 0 6px;\">&nbsp;</td>"
                        + "<td style=\"background:" + bg + ";border-radius:0 6px 6px 0;padding:14px 18px;\">"
                        + "<div style=\"font-size:12px;line-height:16px;font-weight:700;letter-spacing:0.06em;text-transform:uppercase;color:" + color + ";\">" + Inline(label) + "</div>"
                        + "<div style=\"font-size:20px;line-height:27px;font-weight:600;color:#1B1F24;margin-top:4px;\">" + Inline(m.Groups[3].Value) + "</div>"
                        + "</td></tr></table>");
                }
                else if (line.StartsWith("# "))
                {
                    // The title, banners and code lines always go to the body, even when they
                    // appear after "---".
                    body.Append("<div style=\"font-size:22px;line-height:29px;font-weight:600;color:#1B1F24;margin:0 0 16px 0;\">" + Inline(line.Substring(2)) + "</div>");
                }
                else if (line.StartsWith("### "))
                {
                    (inFooter ? footer : body).Append("<div style=\"font-size:15px;line-height:22px;font-weight:600;color:#1B1F24;margin:14px 0 4px 0;\">" + Inline(line.Substring(4)) + "</div>");
                }
                else if (line.StartsWith("## "))
                {
                    (inFooter ? footer : body).Append("<div style=\"font-size:13px;line-height:18px;font-weight:700;letter-spacing:0.06em;text-transform:uppercase;color:#5B6675;margin:26px 0 10px 0;padding-bottom:6px;border-bottom:2px solid #EAEDF1;\">" + Inline(line.Substring(3)) + "</div>");
                }
                else if (line.StartsWith("- "))
                {
                    bullets.Add(line.Substring(2));
                }
                else if (line.StartsWith("* "))
                {
                    string[] parts = line.Substring(2).Split(new[] { '|' }, 2);
                    rows.Add(new string[] { parts[0].Trim(), parts.Length > 1 ? parts[1].Trim() : "" });
                }
                else if (line.StartsWith("> "))
                {
                    (inFooter ? footer : body).Append("<p style=\"margin:0 0 14px 0;font-size:13px;line-height:19px;color:#5B6675;\">" + Inline(line.Substring(2)) + "</p>");
                }
                else if (line == "---")
                {
                    // Only the switch happens here. Content pending before "---" was flushed above
                    // while inFooter was still false, so it lands in the body.
                    inFooter = true;
                }
                else if (line.Contains("[["))
                {
                    // This splits "Your code is [[482913]] and expires soon" into before, code and
                    // after. If "]]" is missing, the whole line is used as the text before and the
                    // code box is empty.
                    Match cm = Regex.Match(line, @"^(.*?)\[\[(.+?)\]\](.*)$");
                    string before = cm.Success ? cm.Groups[1].Value.Trim() : line;
                    string code = cm.Success ? cm.Groups[2].Value : "";
                    string after = cm.Success ? cm.Groups[3].Value.Trim() : "";
                    if (preheader.Length == 0) preheader = StripInline(line);
                    if (before.Length > 0)
                        body.Append("<p style=\"margin:0 0 6px 0;font-size:15px;line-height:23px;\">" + Inline(before) + "</p>");
                    // The code is HTML-encoded but not parsed for bold, so asterisks inside it
                    // show literally.
                    body.Append("<p style=\"margin:0 0 18px 0;\"><span style=\"display:inline-block;font-family:Consolas,'Courier New',monospace;font-size:30px;line-height:38px;letter-spacing:8px;font-weight:700;color:#0A4FA8;background:#E8F0FC;border:1px solid #C9DAF6;border-radius:8px;padding:10px 18px;\">" + WebUtility.HtmlEncode(code) + "</span></p>");
                    if (after.Length > 0)
                        body.Append("<p style=\"margin:0 0 14px 0;font-size:15px;line-height:23px;\">" + Inline(after) + "</p>");
                }
                else if (line.Length > 0)
                {
                    // Plain lines collect until a block, bullet or row line or the end of input.
                    // Wrapped text across several lines therefore forms one paragraph.
                    paragraph.Add(line);
                }
            }
            // This final flush emits whatever is still buffered after the last line.
            flush();

            // The subject and preheader are encoded. A preheader over 140 characters is cut to 140
            // and followed by "...". The footer row is added only when the footer has content.
            return "<!DOCTYPE html><html lang=\"en\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><meta name=\"color-scheme\" content=\"light\"><title>" + WebUtility.HtmlEncode(subject ?? "") + "</title></head><body style=\"margin:0;padding:0;background:#F3F5F8;\">"
                + "<div style=\"display:none;max-height:0;overflow:hidden;opacity:0;color:#F3F5F8;\">" + WebUtility.HtmlEncode(preheader.Length > 140 ? preheader.Substring(0, 140) + "..." : preheader) + "</div>"
                + "<table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" style=\"background:#F3F5F8;\"><tr><td align=\"center\" style=\"padding:28px 12px;\">"
                + "<table role=\"presentation\" width=\"600\" cellpadding=\"0\" cellspacing=\"0\" style=\"width:100%;max-width:600px;background:#FFFFFF;border:1px solid #E0E4EA;border-radius:10px;"
                + "font-family:" + Font + ";color:#1B1F24;\">"
                + "<tr><td style=\"background:#0B2856;border-radius:10px 10px 0 0;padding:18px 32px;\">"
                + "<table role=\"presentation\" cellpadding=\"0\" cellspacing=\"0\"><tr>"
                + "<td width=\"28\" height=\"28\" align=\"center\" valign=\"middle\" style=\"width:28px;height:28px;background:#1E6FE0;background-image:linear-gradient(135deg,#3F8EF2,#0A5BC4);border-radius:7px;\">"
                + "<div style=\"width:16px;height:10px;margin:0 auto;background:#FFFFFF;border-radius:3px;font-size:0;line-height:0;\">&nbsp;</div></td>"
                + "<td style=\"padding-left:12px;font-size:16px;line-height:22px;font-weight:600;color:#FFFFFF;font-family:" + Font + ";\">Quarotix</td>"
                + "</tr></table>"
                + "</td></tr>"
                + "<tr><td style=\"padding:28px 32px 12px 32px;\">" + body + "</td></tr>"
                + (footer.Length > 0 ? "<tr><td style=\"padding:18px 32px 26px 32px;border-top:1px solid #EAEDF1;font-size:12px;line-height:18px;color:#5B6675;\">" + footer + "</td></tr>" : "")
                + "</table></td></tr></table></body></html>";
        }
    }
}
