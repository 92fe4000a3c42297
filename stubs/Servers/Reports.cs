// Stands in for the report routes of the mod's own server: not the real server. It keeps, in memory, the bug reports
// and ideas of the report window (POST /api/reports: JSON, or a zip whose report.json carries the same fields beside
// the logs), the co-op run logs (POST /api/coop/runlogs: a zip with run.json) and the balance votes
// (POST /api/coop/balance-vote: JSON). It opens no public issue. Each kind can be read back with a GET on its path.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Servers
{
    public static partial class Server
    {
        /// <summary>The largest body the mod sends with logs.</summary>
        const long MaxLogsBytes = 8323072;
        /// <summary>Reports taken in one hour; more are answered 429.</summary>
        const int ReportsPerHour = 10;
        /// <summary>The logs kept in all; past it a report is taken without them ("full").</summary>
        const long KeptLogsBytes = 256L << 20;

        sealed class KeptReport
        {
            public int Ticket;
            public DateTime At;
            public string Json;
            public byte[] Logs;
        }

        static readonly List<KeptReport> Reports = new List<KeptReport>();
        /// <summary>Each run's run.json and the zip it came in.</summary>
        static readonly List<(string Json, byte[] Zip)> RunLogs = new List<(string, byte[])>();
        static readonly List<string> BalanceVotes = new List<string>();

        static partial void MapReports()
        {
            Route("POST", "/api/reports", PostReport);
            Route("GET", "/api/reports/*", GetReport);
            Route("POST", "/api/coop/runlogs", PostRunLogs);
            Route("GET", "/api/coop/runlogs", GetRunLogs);
            Route("POST", "/api/coop/balance-vote", PostBalanceVote);
            Route("GET", "/api/coop/balance-vote", req => { lock (State) return Answer.Json("[" + string.Join(",", BalanceVotes) + "]"); });
        }

        /// <summary>A 400 that names the field the report was refused for.</summary>
        static Answer Refused(string field, string why) =>
            Answer.Json(JsonSerializer.Serialize(new Dictionary<string, string> { ["error"] = why, ["field"] = field }), 400);

        static Answer PostReport(Req req)
        {
            byte[] logs = null;
            string text = req.Text;
            if (IsZip(req))
            {
                if (req.Body.Length > MaxLogsBytes) return Answer.Error(413, "the logs are too big");
                logs = req.Body;
                text = ZipEntryText(req.Body, "report.json");
                if (text == null) return Refused("report.json", "the zip has no report.json");
            }
            JsonElement r = JsonDocument.Parse(text).RootElement;
            if (r.ValueKind != JsonValueKind.Object) return Refused("body", "not a JSON object");
            string kind = TextOf(r, "kind"), title = TextOf(r, "title").Trim();
            if (kind != "bug" && kind != "idea") return Refused("kind", "bug or idea");
            if (title.Length < 3) return Refused("title", "at least 3 characters");
            if (title.Length > 120) return Refused("title", "at most 120 characters");
            if (TextOf(r, "text").Length > 4000) return Refused("text", "at most 4000 characters");
            if (TextOf(r, "contact").Length > 60) return Refused("contact", "at most 60 characters");
            lock (State)
            {
                var now = DateTime.UtcNow;
                if (Reports.Count(k => now - k.At < TimeSpan.FromHours(1)) >= ReportsPerHour)
                    return Answer.Error(429, "too many reports this hour");
                string refused = "";
                if (logs != null && Reports.Sum(k => (long)(k.Logs?.Length ?? 0)) + logs.Length > KeptLogsBytes)
                {
                    refused = "full";
                    logs = null;
                }
                var kept = new KeptReport { Ticket = Reports.Count + 1, At = now, Json = r.GetRawText(), Logs = logs };
                Reports.Add(kept);
                return Answer.Json(JsonSerializer.Serialize(new Dictionary<string, object>
                {
                    ["ticket"] = kept.Ticket, ["issue"] = "", ["issueNumber"] = "", ["logsRefused"] = refused
                }));
            }
        }

        /// <summary>GET /api/reports/{ticket}: the report as it was taken, and the files of its logs.</summary>
        static Answer GetReport(Req req)
        {
            lock (State)
            {
                var kept = Reports.FirstOrDefault(k => k.Ticket.ToString() == req.Path.Substring("/api/reports/".Length).Trim('/'));
                if (kept == null) return Answer.Error(404, "no such ticket");
                return Answer.Json("{\"ticket\":" + kept.Ticket + ",\"report\":" + kept.Json + ",\"logs\":" + (kept.Logs?.Length ?? 0)
                    + ",\"files\":" + JsonSerializer.Serialize(kept.Logs != null ? ZipNames(kept.Logs) : new List<string>()) + "}");
            }
        }

        static Answer PostRunLogs(Req req)
        {
            if (!IsZip(req)) return Answer.Error(415, "a zip is expected");
            if (req.Body.Length > MaxLogsBytes) return Answer.Error(413, "the logs are too big");
            string json = ZipEntryText(req.Body, "run.json");
            if (json == null) return Answer.Error(400, "the zip has no run.json");
            JsonElement run = JsonDocument.Parse(json).RootElement;
            if (run.ValueKind != JsonValueKind.Object || TextOf(run, "run").Length == 0) return Answer.Error(400, "run.json has no run key");
            lock (State)
                RunLogs.Add((run.GetRawText(), req.Body));
            return Answer.Json("{}");
        }

        /// <summary>GET /api/coop/runlogs: every run's run.json with the size and files of its zip.</summary>
        static Answer GetRunLogs(Req req)
        {
            lock (State)
                return Answer.Json("[" + string.Join(",", RunLogs.Select(r => "{\"run\":" + r.Json + ",\"bytes\":" + r.Zip.Length
                    + ",\"files\":" + JsonSerializer.Serialize(ZipNames(r.Zip)) + "}")) + "]");
        }

        static Answer PostBalanceVote(Req req)
        {
            JsonElement vote = JsonDocument.Parse(req.Text).RootElement;
            if (vote.ValueKind != JsonValueKind.Object || TextOf(vote, "run").Length == 0) return Answer.Error(400, "run");
            if (vote.TryGetProperty("rating", out var rating) && rating.ValueKind != JsonValueKind.Null
                && !(rating.ValueKind == JsonValueKind.Number && rating.TryGetInt32(out int n) && n >= 0 && n <= 10))
                return Answer.Error(400, "rating");
            lock (State)
                BalanceVotes.Add(vote.GetRawText());
            return Answer.Json("{}");
        }

        static bool IsZip(Req req) =>
            req.Headers.TryGetValue("Content-Type", out var type) && type.StartsWith("application/zip", StringComparison.OrdinalIgnoreCase);

        static string TextOf(JsonElement e, string key) =>
            e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : "";

        /// <summary>One entry of a zip as text, or null when it is missing.</summary>
        static string ZipEntryText(byte[] zip, string name)
        {
            using (var archive = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read))
            {
                var entry = archive.GetEntry(name);
                if (entry == null) return null;
                using (var reader = new StreamReader(entry.Open(), Encoding.UTF8))
                    return reader.ReadToEnd();
            }
        }

        static List<string> ZipNames(byte[] zip)
        {
            using (var archive = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read))
                return archive.Entries.Select(e => e.FullName).ToList();
        }
    }
}
