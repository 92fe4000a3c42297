// Stands in for the co-op matchmaking routes of the mod's own server (under /api/coop): not the real server.
// It keeps the tickets that queue, pairs two whose modes, mods, languages and pings fit, proposes the match,
// confirms it once both accept, and answers every request from that kept state. Long polls wait outside the lock.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace Servers
{
    public static partial class Server
    {
        /// <summary>The session wire version the plugin speaks (its Protocol.WireVersion).</summary>
        const int CoopProtocol = 1;
        const int MatchSize = 2;
        /// <summary>Seconds a proposal waits for every accept.</summary>
        const int ProposalSeconds = 30;
        /// <summary>The longest a poll is held, whatever it asks for.</summary>
        const int MaxPollWait = 25;
        /// <summary>A queued ticket nobody asked about for this long is dropped.</summary>
        const double AbsentSeconds = 60;
        /// <summary>A confirmed ticket not taken back for this long is done.</summary>
        const double ConfirmedSeconds = 600;
        /// <summary>Ended tickets are kept this long so that a late poll still hears why.</summary>
        const double EndedKeptSeconds = 600;
        /// <summary>A player who declines a proposal waits this long before queueing again.</summary>
        const int DeclineCooldownSeconds = 30;
        /// <summary>The ping guessed when two players' ping locations do not tell.</summary>
        const int GuessedPing = 250;

        sealed class CoopTicket
        {
            public string Id, Player, SteamId, Name, Mod, ModListHash, Mode, Language, PingLocation;
            public int ProtocolVersion, DmMin, DmMax, DmUnlocked, MaxPing;
            public bool Dlc, CanHost;
            public double QueuedAt, LastSeen;
            /// <summary>"queued", "proposed", "confirmed", or the end reason once <see cref="Ended"/>.</summary>
            public string State = "queued";
            public bool Ended;
            public double EndedAt;
            public int Version = 1;
            public string Notice = "";
            public CoopMatch Match;
            /// <summary>Tickets this one is not paired with again (a proposal it declined for ping).</summary>
            public readonly HashSet<string> Avoid = new HashSet<string>();
        }

        sealed class CoopMatch
        {
            public string Id, Mode;
            public int Level;
            public bool Dlc;
            public double ExpiresAt;
            public CoopTicket Host;
            public readonly List<CoopTicket> Members = new List<CoopTicket>();
            public readonly HashSet<CoopTicket> Accepted = new HashSet<CoopTicket>();
        }

        static readonly Dictionary<string, CoopTicket> CoopTickets = new Dictionary<string, CoopTicket>();
        static readonly Dictionary<string, CoopMatch> CoopMatches = new Dictionary<string, CoopMatch>();
        static readonly Dictionary<string, double> CoopCooldowns = new Dictionary<string, double>();
        /// <summary>When each confirmed match began (UTC), and how long its players had waited.</summary>
        static readonly List<(DateTime At, double Waited)> CoopStarted = new List<(DateTime, double)>();
        /// <summary>The Steam ids of each confirmed match, kept for the hearts given after it.</summary>
        static readonly Dictionary<string, List<string>> CoopPlayed = new Dictionary<string, List<string>>();
        static readonly Dictionary<string, int> CoopHearts = new Dictionary<string, int>();
        static readonly HashSet<string> CoopHeartsGiven = new HashSet<string>();
        /// <summary>Pulsed whenever a ticket changes, to wake the long polls.</summary>
        static readonly object CoopNews = new object();
        static readonly System.Diagnostics.Stopwatch CoopClock = System.Diagnostics.Stopwatch.StartNew();

        static double CoopNow => CoopClock.Elapsed.TotalSeconds;

        static partial void MapMatch()
        {
            Route("POST", "/api/coop/queue", CoopQueue);
            Route("GET", "/api/coop/queue/*", CoopPoll);
            Route("DELETE", "/api/coop/queue/*", CoopLeave);
            Route("POST", "/api/coop/match/*", CoopAnswer);
            Route("GET", "/api/coop/stats", CoopStats);
            Route("GET", "/api/coop/hearts", CoopHeartCounts);
            Route("POST", "/api/coop/heart", CoopGiveHeart);
        }

        static Answer Detail(int status, string detail, int seconds = -1)
        {
            var body = new Dictionary<string, object> { ["detail"] = detail };
            if (seconds >= 0) body["seconds"] = seconds;
            return Answer.Json(JsonSerializer.Serialize(body), status);
        }

        static string Str(JsonElement e, string key) =>
            e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : "";

        static int Int(JsonElement e, string key, int fallback) =>
            e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int n) ? n : fallback;

        static bool Bool(JsonElement e, string key) =>
            e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.True;

        static Answer CoopQueue(Req req)
        {
            JsonElement t;
            try { t = JsonDocument.Parse(req.Text).RootElement; }
            catch (JsonException) { return Detail(400, "body"); }
            if (t.ValueKind != JsonValueKind.Object) return Detail(400, "body");
            if (Int(t, "protocolVersion", -1) != CoopProtocol) return Detail(400, "protocolVersion");
            string hash = Str(t, "modListHash");
            if (hash.Length != 16 || !hash.All(Uri.IsHexDigit)) return Detail(400, "modListHash");
            var ticket = new CoopTicket
            {
                Id = Guid.NewGuid().ToString("N"),
                Player = Str(t, "player"),
                SteamId = Str(t, "steamId"),
                Name = Str(t, "name"),
                Mod = Str(t, "mod"),
                ModListHash = hash,
                Mode = Str(t, "mode"),
                Language = Str(t, "language"),
                PingLocation = Str(t, "pingLocation"),
                ProtocolVersion = CoopProtocol,
                DmMin = Int(t, "dmMin", 0),
                DmMax = Int(t, "dmMax", 10),
                DmUnlocked = Int(t, "dmUnlocked", -1),
                MaxPing = Int(t, "maxPing", 200),
                Dlc = Bool(t, "dlc"),
                CanHost = Bool(t, "canHost"),
            };
            if (ticket.Player.Length == 0) return Detail(422, "player");
            if (!ulong.TryParse(ticket.SteamId, NumberStyles.None, CultureInfo.InvariantCulture, out ulong steamId) || steamId == 0)
                return Detail(422, "steamId");
            if (ticket.Mode != "normal" && ticket.Mode != "darkmirror" && ticket.Mode != "any") return Detail(422, "mode");
            if (Int(t, "size", MatchSize) != MatchSize) return Detail(422, "size");
            if (ticket.MaxPing < 30 || ticket.MaxPing > 1000) return Detail(422, "maxPing");
            lock (State)
            {
                double now = CoopNow;
                if (CoopCooldowns.TryGetValue(ticket.Player, out double until) && until > now)
                    return Detail(409, "cooldown", (int)Math.Ceiling(until - now));
                // One ticket per player: a new one replaces the old.
                foreach (var old in CoopTickets.Values.Where(o => !o.Ended && o.Player == ticket.Player).ToList())
                    EndTicket(old, "replaced", now);
                ticket.QueuedAt = ticket.LastSeen = now;
                CoopTickets[ticket.Id] = ticket;
                CoopTick(now);
                return Answer.Json(StatusOf(ticket, now));
            }
        }

        /// <summary>The ticket id after "/api/coop/queue/".</summary>
        static string TicketIdOf(Req req) => req.Path.Substring("/api/coop/queue/".Length).Trim('/');

        static Answer CoopPoll(Req req)
        {
            string id = TicketIdOf(req);
            int since = int.TryParse(req.Q("since"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int s) ? s : 0;
            int wait = int.TryParse(req.Q("wait"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int w) ? w : 0;
            double until = CoopNow + Math.Max(0, Math.Min(MaxPollWait, wait));
            while (true)
            {
                lock (State)
                {
                    double now = CoopNow;
                    CoopTick(now);
                    if (!CoopTickets.TryGetValue(id, out var ticket)) return Detail(404, "ticket");
                    ticket.LastSeen = now;
                    if (ticket.Ended || ticket.Version > since || now >= until)
                        return Answer.Json(StatusOf(ticket, now));
                }
                // The lock is not held while waiting; a change pulses the news, and the wait is
                // short anyway so that expiries are seen.
                lock (CoopNews)
                    Monitor.Wait(CoopNews, 500);
            }
        }

        static Answer CoopLeave(Req req)
        {
            lock (State)
            {
                double now = CoopNow;
                if (!CoopTickets.TryGetValue(TicketIdOf(req), out var ticket)) return Detail(404, "ticket");
                if (!ticket.Ended)
                    EndTicket(ticket, ticket.State == "confirmed" ? "done" : "cancelled", now);
                CoopTick(now);
                return Answer.Json(StatusOf(ticket, now));
            }
        }

        /// <summary>POST /api/coop/match/{id}/accept or /decline, body {"ticket", "reason"}.</summary>
        static Answer CoopAnswer(Req req)
        {
            var parts = req.Path.Substring("/api/coop/match/".Length).Split('/');
            if (parts.Length != 2 || (parts[1] != "accept" && parts[1] != "decline")) return Detail(404, "route");
            JsonElement body;
            try { body = JsonDocument.Parse(req.Text).RootElement; }
            catch (JsonException) { return Detail(400, "body"); }
            if (body.ValueKind != JsonValueKind.Object) return Detail(400, "body");
            lock (State)
            {
                double now = CoopNow;
                CoopTick(now);
                if (!CoopTickets.TryGetValue(Str(body, "ticket"), out var ticket)) return Detail(404, "ticket");
                ticket.LastSeen = now;
                var match = ticket.Match;
                if (ticket.Ended || match == null || match.Id != parts[0] || ticket.State != "proposed")
                    return Detail(409, "not proposed");
                if (parts[1] == "accept")
                {
                    match.Accepted.Add(ticket);
                    if (match.Accepted.Count == match.Members.Count)
                    {
                        foreach (var m in match.Members) Change(m, "confirmed", "");
                        CoopStarted.Add((DateTime.UtcNow, match.Members.Average(m => now - m.QueuedAt)));
                        CoopPlayed[match.Id] = match.Members.Select(m => m.SteamId).ToList();
                    }
                    else
                    {
                        foreach (var m in match.Members) Change(m, "proposed", "");
                    }
                }
                else
                {
                    string reason = Str(body, "reason");
                    foreach (var m in match.Members.Where(m => m != ticket))
                    {
                        m.Match = null;
                        Change(m, "queued", "the other player declined");
                    }
                    ticket.Match = null;
                    if (reason == "ping")
                    {
                        // The decliner stays in line, but is not paired with these players again.
                        foreach (var m in match.Members.Where(m => m != ticket)) ticket.Avoid.Add(m.Id);
                        Change(ticket, "queued", "declined for ping");
                    }
                    else
                    {
                        CoopCooldowns[ticket.Player] = now + DeclineCooldownSeconds;
                        EndTicket(ticket, "declined", now);
                    }
                    CoopMatches.Remove(match.Id);
                }
                return Answer.Json(StatusOf(ticket, now));
            }
        }

        static Answer CoopStats(Req req)
        {
            lock (State)
            {
                double now = CoopNow;
                CoopTick(now);
                var live = CoopTickets.Values.Where(t => !t.Ended).ToList();
                var hours = new int[24];
                foreach (var start in CoopStarted) hours[start.At.Hour]++;
                var utcNow = DateTime.UtcNow;
                int days = CoopStarted.Count == 0 ? 0 : (int)Math.Ceiling((utcNow - CoopStarted[0].At).TotalDays + 1e-9);
                var body = new Dictionary<string, object>
                {
                    ["looking"] = live.Count(t => t.State != "confirmed"),
                    ["inMatch"] = live.Count(t => t.State == "confirmed"),
                    ["matchesLastHour"] = CoopStarted.Count(m => m.At >= utcNow.AddHours(-1)),
                    ["byMode"] = new Dictionary<string, int>
                    {
                        ["normal"] = live.Count(t => t.State != "confirmed" && t.Mode == "normal"),
                        ["darkmirror"] = live.Count(t => t.State != "confirmed" && t.Mode == "darkmirror"),
                        ["any"] = live.Count(t => t.State != "confirmed" && t.Mode == "any"),
                    },
                    ["hoursDays"] = days,
                    ["hoursUtc"] = hours,
                };
                return Answer.Json(JsonSerializer.Serialize(body));
            }
        }

        /// <summary>GET /api/coop/hearts?ids=a,b,…: the hearts each of up to four players was given.</summary>
        static Answer CoopHeartCounts(Req req)
        {
            var ids = (req.Q("ids") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
            if (ids.Length == 0 || ids.Length > 4 || ids.Any(id => !ulong.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out _)))
                return Answer.Error(400, "ids");
            lock (State)
            {
                var body = new Dictionary<string, int>();
                foreach (var id in ids) body[id] = CoopHearts.TryGetValue(id, out int n) ? n : 0;
                return Answer.Json(JsonSerializer.Serialize(body));
            }
        }

        /// <summary>POST /api/coop/heart {"match", "giver", "to"}: one heart per giver, partner and match.</summary>
        static Answer CoopGiveHeart(Req req)
        {
            JsonElement body;
            try { body = JsonDocument.Parse(req.Text).RootElement; }
            catch (JsonException) { return Answer.Error(400, "body"); }
            if (body.ValueKind != JsonValueKind.Object) return Answer.Error(400, "body");
            string matchId = Str(body, "match"), giver = Str(body, "giver"), to = Str(body, "to");
            lock (State)
            {
                if (!CoopPlayed.TryGetValue(matchId, out var members)) return Answer.Error(404, "no such match");
                if (giver == to || !members.Contains(giver) || !members.Contains(to)) return Answer.Error(403, "not partners in this match");
                if (!CoopHeartsGiven.Add(matchId + "/" + giver + "/" + to)) return Answer.Error(409, "already given");
                CoopHearts[to] = (CoopHearts.TryGetValue(to, out int n) ? n : 0) + 1;
                return Answer.Json(JsonSerializer.Serialize(new Dictionary<string, int> { ["hearts"] = CoopHearts[to] }));
            }
        }

        /// <summary>Moves a ticket on and wakes its polls. Called with the lock held.</summary>
        static void Change(CoopTicket ticket, string state, string notice)
        {
            ticket.State = state;
            ticket.Notice = notice;
            ticket.Version++;
            lock (CoopNews) Monitor.PulseAll(CoopNews);
        }

        static void EndTicket(CoopTicket ticket, string reason, double now)
        {
            var match = ticket.Match;
            // A proposal that loses a player dissolves: the others go back in line.
            if (match != null && ticket.State == "proposed")
            {
                foreach (var m in match.Members.Where(m => m != ticket && !m.Ended))
                {
                    m.Match = null;
                    Change(m, "queued", "the other player left");
                }
                CoopMatches.Remove(match.Id);
                ticket.Match = null;
            }
            ticket.Ended = true;
            ticket.EndedAt = now;
            Change(ticket, reason, "");
        }

        /// <summary>Times out what is due, then pairs the queued tickets. Called with the lock held.</summary>
        static void CoopTick(double now)
        {
            foreach (var ticket in CoopTickets.Values.ToList())
            {
                if (ticket.Ended)
                {
                    if (now - ticket.EndedAt > EndedKeptSeconds) CoopTickets.Remove(ticket.Id);
                }
                else if (ticket.State == "confirmed" ? now - ticket.LastSeen > ConfirmedSeconds : now - ticket.LastSeen > AbsentSeconds)
                    EndTicket(ticket, ticket.State == "confirmed" ? "done" : "expired", now);
            }
            foreach (var match in CoopMatches.Values.ToList())
            {
                if (match.Members.All(m => m.State == "confirmed" || m.Ended))
                {
                    if (match.Members.All(m => m.Ended)) CoopMatches.Remove(match.Id);
                    continue;
                }
                if (now < match.ExpiresAt) continue;
                // Nobody answered in time: who accepted queues again, who did not is timed out.
                CoopMatches.Remove(match.Id);
                foreach (var m in match.Members.Where(m => !m.Ended))
                {
                    m.Match = null;
                    if (match.Accepted.Contains(m)) Change(m, "queued", "the other player did not answer");
                    else EndTicket(m, "timeout", now);
                }
            }
            var queued = CoopTickets.Values.Where(t => !t.Ended && t.State == "queued").OrderBy(t => t.QueuedAt).ToList();
            for (int i = 0; i < queued.Count; i++)
            {
                if (queued[i].State != "queued") continue;
                for (int j = i + 1; j < queued.Count; j++)
                {
                    if (queued[j].State == "queued" && Fits(queued[i], queued[j]))
                    {
                        Propose(queued[i], queued[j], now);
                        break;
                    }
                }
            }
        }

        static bool Fits(CoopTicket a, CoopTicket b)
        {
            return a.Player != b.Player && a.SteamId != b.SteamId
                && a.Mod == b.Mod && a.ModListHash == b.ModListHash
                && (a.Mode == b.Mode || a.Mode == "any" || b.Mode == "any")
                && a.Language == b.Language
                && (a.CanHost || b.CanHost)
                && !a.Avoid.Contains(b.Id) && !b.Avoid.Contains(a.Id)
                && PingBetween(a, b) <= Math.Min(a.MaxPing, b.MaxPing);
        }

        /// <summary>
        /// The server's estimate between two players: the same ping location is the same place; anything
        /// else is the guess.
        /// </summary>
        static int PingBetween(CoopTicket a, CoopTicket b) =>
            a.PingLocation.Length > 0 && a.PingLocation == b.PingLocation ? 1 : GuessedPing;

        static void Propose(CoopTicket a, CoopTicket b, double now)
        {
            var host = a.CanHost ? a : b;
            string mode = a.Mode != "any" ? a.Mode : b.Mode != "any" ? b.Mode : "normal";
            var match = new CoopMatch
            {
                Id = Guid.NewGuid().ToString("N").Substring(0, 12),
                Mode = mode,
                // A Dark Mirror match plays the host's level, within what both asked for.
                Level = mode == "darkmirror"
                    ? Math.Max(Math.Max(a.DmMin, b.DmMin), Math.Min(Math.Min(a.DmMax, b.DmMax), Math.Max(0, host.DmUnlocked)))
                    : -1,
                Dlc = a.Dlc && b.Dlc,
                ExpiresAt = now + ProposalSeconds,
                Host = host,
            };
            match.Members.Add(a);
            match.Members.Add(b);
            CoopMatches[match.Id] = match;
            foreach (var m in match.Members)
            {
                m.Match = match;
                Change(m, "proposed", "");
            }
        }

        /// <summary>The status document of a ticket as the one who holds it sees it.</summary>
        static string StatusOf(CoopTicket ticket, double now)
        {
            var body = new Dictionary<string, object> { ["state"] = ticket.State, ["ticket"] = ticket.Id };
            if (ticket.Ended) return JsonSerializer.Serialize(body);
            var live = CoopTickets.Values.Where(t => !t.Ended).ToList();
            body["version"] = ticket.Version;
            body["waitSeconds"] = (int)(now - ticket.QueuedAt);
            if (CoopStarted.Count > 0) body["estimatedWait"] = (int)CoopStarted.Skip(Math.Max(0, CoopStarted.Count - 20)).Average(m => m.Waited);
            body["maxPing"] = ticket.MaxPing;
            body["position"] = 1 + live.Count(t => t.State == "queued" && t.QueuedAt < ticket.QueuedAt);
            body["looking"] = live.Count(t => t.State != "confirmed");
            body["otherMods"] = live.Count(t => t.Mod == ticket.Mod && t.ModListHash != ticket.ModListHash);
            body["otherVersion"] = live.Count(t => t.Mod != ticket.Mod);
            body["notice"] = ticket.Notice;
            var match = ticket.Match;
            if (match != null && (ticket.State == "proposed" || ticket.State == "confirmed"))
            {
                body["match"] = new Dictionary<string, object>
                {
                    ["id"] = match.Id,
                    ["mode"] = match.Mode,
                    ["level"] = match.Level,
                    ["dlc"] = match.Dlc,
                    ["size"] = match.Members.Count,
                    ["expiresIn"] = Math.Max(0, (int)Math.Ceiling(match.ExpiresAt - now)),
                    ["estimatedPing"] = match.Members.Where(m => m != ticket).Max(m => PingBetween(ticket, m)),
                    ["accepted"] = match.Accepted.Contains(ticket),
                    ["youHost"] = match.Host == ticket,
                    ["host"] = new Dictionary<string, object> { ["name"] = match.Host.Name, ["steamId"] = match.Host.SteamId },
                    ["members"] = match.Members.Select(m =>
                    {
                        var member = new Dictionary<string, object>
                        {
                            ["name"] = m.Name,
                            ["you"] = m == ticket,
                            ["accepted"] = match.Accepted.Contains(m),
                            ["host"] = m == match.Host,
                            ["pingLocation"] = m.PingLocation,
                            ["steamId"] = m.SteamId,
                        };
                        if (m != ticket) member["estimatedPing"] = PingBetween(ticket, m);
                        return member;
                    }).ToList(),
                };
            }
            return JsonSerializer.Serialize(body);
        }
    }
}
