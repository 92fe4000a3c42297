using System;
using System.Globalization;
using System.Text;
using DamageInsight.Describe;
using DamageInsight.Recording;

namespace DamageInsight.Crash
{
    public enum ReportKind
    {
        Bug,
        Idea
    }

    /// <summary>What the player wrote in the report window.</summary>
    public sealed class ReportForm
    {
        public ReportKind Kind;
        public string Title = "";
        public string Text = "";
        public string Contact = "";
        public bool AttachLogs;
    }

    /// <summary>
    /// The bodies the mod sends to its server: a report (POST /api/reports, JSON or a zip with
    /// report.json), a co-op run's run.json (POST /api/coop/runlogs), and the run keys both sides
    /// of a co-op run agree on; and the server's answer to a report.
    /// </summary>
    public static class ReportPayload
    {
        public const int TitleMin = 3;
        public const int TitleMax = 120;
        public const int TextMax = 4000;
        public const int ContactMax = 60;

        /// <summary>What keeps a report from going out.</summary>
        public enum Problem
        {
            None,
            TitleShort,
            TooLong
        }

        /// <summary>The server's answer to a report that it took.</summary>
        public sealed class Answer
        {
            public string Ticket = "";
            /// <summary>The public issue's address, "" when none was opened.</summary>
            public string Issue = "";
            public string IssueNumber = "";
            /// <summary>Why the logs were not kept, "" when they were (or none were sent).</summary>
            public string LogsRefused = "";
        }

        public static Problem Check(ReportForm form)
        {
            if (form == null || Clean(form.Title, false).Length < TitleMin) return Problem.TitleShort;
            if (Clean(form.Title, false).Length > TitleMax || Clean(form.Text, true).Length > TextMax
                || Clean(form.Contact, false).Length > ContactMax) return Problem.TooLong;
            return Problem.None;
        }

        /// <summary>
        /// The text without control characters and outer spaces; line breaks (as "\n") are kept only
        /// when <paramref name="multiLine"/>, otherwise they and tabs become spaces. Null gives "".
        /// </summary>
        public static string Clean(string text, bool multiLine)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var sb = new StringBuilder(text.Length);
            foreach (char c in text.Replace("\r\n", "\n").Replace('\r', '\n'))
            {
                if (c == '\n') sb.Append(multiLine ? '\n' : ' ');
                else if (c == '\t') sb.Append(' ');
                else if (!char.IsControl(c)) sb.Append(c);
            }
            return sb.ToString().Trim();
        }

        /// <summary>The report as JSON; <paramref name="source"/> is where the mod came from (the store it was installed from).</summary>
        public static string Json(ReportForm form, string mod, string game, string source, string language, bool coop)
        {
            return new StringBuilder(512)
                .Append("{\"kind\":").Append(LogJson.Quote(form.Kind == ReportKind.Idea ? "idea" : "bug"))
                .Append(",\"title\":").Append(LogJson.Quote(Clean(form.Title, false)))
                .Append(",\"text\":").Append(LogJson.Quote(Clean(form.Text, true)))
                .Append(",\"contact\":").Append(LogJson.Quote(Clean(form.Contact, false)))
                .Append(",\"logs\":").Append(form.AttachLogs ? "true" : "false")
                .Append(",\"mod\":").Append(LogJson.Quote(mod))
                .Append(",\"game\":").Append(LogJson.Quote(game))
                .Append(",\"source\":").Append(LogJson.Quote(source))
                .Append(",\"language\":").Append(LogJson.Quote(language))
                .Append(",\"coop\":").Append(coop ? "true" : "false")
                .Append('}').ToString();
        }

        /// <summary>The answer to a taken report, or null when the text is not one (no ticket).</summary>
        public static Answer ParseAnswer(string text)
        {
            try
            {
                Node n = GearDoc.ParseNode(text);
                string ticket = Value(n, "ticket");
                if (ticket.Length == 0) return null;
                return new Answer { Ticket = ticket, Issue = Value(n, "issue"), IssueNumber = Value(n, "issueNumber"), LogsRefused = Value(n, "logsRefused") };
            }
            catch (Exception) { return null; }
        }

        /// <summary>Which field a refused report (400) failed on, or the server's reason.</summary>
        public static string RefusedField(string text)
        {
            try
            {
                Node n = GearDoc.ParseNode(text);
                string field = Value(n, "field");
                return field.Length > 0 ? field : Value(n, "error");
            }
            catch (Exception) { return ""; }
        }

        /// <summary>A string or a whole number of the answer as text; "" when absent.</summary>
        private static string Value(Node n, string key)
        {
            object raw = n.Raw(key);
            return raw is double d ? d.ToString("0", CultureInfo.InvariantCulture) : raw as string ?? "";
        }

        /// <summary>The key of a co-op run with a shared run id: sixteen hex digits.</summary>
        public static string RunKeyOf(ulong runId) => runId.ToString("x16", CultureInfo.InvariantCulture);

        /// <summary>
        /// The key of a run without a shared id, from what both players know alike: the seed, the
        /// first room and the host's name (FNV-1a, so every process gets the same key).
        /// </summary>
        public static string RunKey(int seed, uint firstRoom, string hostName)
        {
            ulong hash = 14695981039346656037UL;
            foreach (byte b in Encoding.UTF8.GetBytes(seed.ToString(CultureInfo.InvariantCulture) + "\n"
                + firstRoom.ToString(CultureInfo.InvariantCulture) + "\n" + (hostName ?? "")))
            {
                hash ^= b;
                hash *= 1099511628211UL;
            }
            return RunKeyOf(hash);
        }

        /// <summary>The run.json of a co-op run's logs.</summary>
        public static string RunJson(string key, bool host, int slot, string mod, string game, string mode, int level, int rooms,
            int seconds, int players, string end, string balance, bool blind)
        {
            string Int(int v) => v.ToString(CultureInfo.InvariantCulture);
            return new StringBuilder(384)
                .Append("{\"run\":").Append(LogJson.Quote(key))
                .Append(",\"host\":").Append(host ? "true" : "false")
                .Append(",\"slot\":").Append(Int(slot))
                .Append(",\"mod\":").Append(LogJson.Quote(mod))
                .Append(",\"game\":").Append(LogJson.Quote(game))
                .Append(",\"mode\":").Append(LogJson.Quote(mode))
                .Append(",\"level\":").Append(Int(level))
                .Append(",\"rooms\":").Append(Int(rooms))
                .Append(",\"seconds\":").Append(Int(seconds))
                .Append(",\"players\":").Append(Int(players))
                .Append(",\"end\":").Append(LogJson.Quote(end))
                .Append(",\"balance\":").Append(LogJson.Quote(balance))
                .Append(",\"blind\":").Append(blind ? "true" : "false")
                .Append('}').ToString();
        }
    }
}
