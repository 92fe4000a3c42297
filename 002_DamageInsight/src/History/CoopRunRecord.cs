using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using DamageInsight.Describe;

namespace DamageInsight.History
{
    /// <summary>A shared run: the roster, every player's part keyed by slot,
    /// and the shared event log. `Self` names the running player's own part.</summary>
    public sealed class CoopRunRecord
    {
        public const int FormatVersion = 1;

        /// <summary>Each player's part, keyed by slot.</summary>
        public readonly Dictionary<int, CoopPart> Parts = new Dictionary<int, CoopPart>();
        /// <summary>The roster, kept ordered by slot.</summary>
        public readonly List<CoopPlayer> Players = new List<CoopPlayer>();
        /// <summary>The run's shared log. Entries are merged by Key; the entry
        /// holding more facts wins.</summary>
        public readonly List<CoopEvent> Events = new List<CoopEvent>();
        public int Seed;
        public DateTime Started, Ended;
        public RunResult Result;
        public bool DarkMirror;
        public int Level;
        public int Rooms;
        /// <summary>The party's own id -- empty when unknown.</summary>
        public string Id = "";
        /// <summary>Whose part is the running player's own - -1 when nobody's.</summary>
        public int Self = -1;
        /// <summary>The balance label - "" when none.</summary>
        public string Balance = "";
        /// <summary>The run's rating, -1 when none.</summary>
        public int Rating = -1;
        /// <summary>The shared favourite - "" none.</summary>
        public string Favourite = "";
        public bool Blind;

        /// <summary>Set on shrunk and summary copies.</summary>
        public bool Shrunk;

        /// <summary>One roster entry, or null.</summary>
        public CoopPlayer Player(int slot)
        {
            return Players.FirstOrDefault(p => p.Slot == slot);
        }

        /// <summary>One player's part, or null.</summary>
        public CoopPart Part(int slot)
        {
            CoopPart p;
            return Parts.TryGetValue(slot, out p) ? p : null;
        }

        /// <summary>The player's display name - the roster's own, or the
        /// part's, or "Player N".</summary>
        public string NameOf(int slot)
        {
            string name = Player(slot)?.Name;
            if (string.IsNullOrEmpty(name)) name = Part(slot)?.Name;
            return string.IsNullOrEmpty(name) ? "Player " + (slot + 1).ToString(CultureInfo.InvariantCulture) : name;
        }

        /// <summary>Merges one shared-log entry in by Key; an entry without a Key
        /// gets one from its kind, room, player and ordinal. Returns the entry
        /// actually logged.</summary>
        public CoopEvent Add(CoopEvent e)
        {
            // An entry logged without a Key gets its ordinal among entries of the same kind, room
            // and player already here. With two earlier "left" entries for player 1 in room 3, the
            // next one gets ordinal 3.
            if (e.Key.Length == 0)
            {
                int n = 1 + Events.Count(x => x.Kind == e.Kind && x.Room == e.Room && x.Player == e.Player);
                e.Key = CoopEvent.KeyFor(e.Kind, e.Room, e.Player, n);
            }
            MergeEvents(new[] { e });
            // The log holds a copy rather than e itself, and a known key may keep its older entry
            // when that one holds more facts, so the entry is looked up again by key.
            return Events.First(x => x.Key == e.Key);
        }

        /// <summary>Learns one roster entry, merged with what is already known.</summary>
        public CoopPlayer AddPlayer(int slot, string playerId, string name, int color, bool host, int joined = 0)
        {
            MergePlayers(new[] { new CoopPlayer { Slot = slot, PlayerId = playerId ?? "",
                Name = name ?? "", Color = color, Host = host, Joined = joined } });
            // The roster entry returned is the merged copy, not an object built here.
            return Player(slot);
        }

        /// <summary>This player's own part, fitted with their doc and
        /// version-bumped. Returns a copy the caller may keep.</summary>
        public CoopPart OwnPart(RunRecord own)
        {
            var mine = Part(Self);
            if (mine == null)
                Parts[Self] = mine = new CoopPart { Slot = Self,
                        PlayerId = Player(Self)?.PlayerId ?? "",
                        Name = Player(Self)?.Name ?? "" };
            mine.Run = own;
            // The bumped version makes receivers' Newer prefer this part over any earlier copy
            // they hold.
            mine.Version++;
            return CoopPart.FromJson(mine.ToJson()); // a copy the caller may keep
        }

        /// <summary>Merge one received part, learning its sender into the roster.
        /// Returns true when the roster changed or the part was newer.</summary>
        public bool MergePart(CoopPart part)
        {
            // A part sent for this player's own slot is ignored, because that part is only set
            // through OwnPart and Attach. While Self is -1, every slot is accepted.
            if (part == null || (Self >= 0 && part.Slot == Self)) return false;
            // Joined -1 marks the join as unknown, so MergePlayers keeps whatever join is already
            // known.
            bool rosterChanged = MergePlayers(new[] { new CoopPlayer { Slot = part.Slot, PlayerId = part.PlayerId,
                Name = part.Name, Color = part.Slot, Joined = -1 } });
            CoopPart have = Part(part.Slot);
            // A stale or identical part changes nothing, but the roster may still have changed.
            if (have != null && !Newer(part, have)) return rosterChanged;
            // The part is stored as a round-tripped copy, so the sender's object is never shared.
            // If the round trip yields nothing, the part is dropped.
            CoopPart copy = CoopPart.FromJson(part.ToJson());
            if (copy == null) return rosterChanged;
            Parts[part.Slot] = copy;
            // Normalize re-derives the sender's skulls and leave state from the new part.
            Normalize();
            return true;
        }

        /// <summary>Merges shared-log entries in: new keys are added, known keys
        /// are replaced by a copy holding more facts. Returns true when anything
        /// changed.</summary>
        public bool MergeEvents(System.Collections.Generic.IEnumerable<CoopEvent> events)
        {
            bool got = false;
            foreach (CoopEvent e in events ?? Enumerable.Empty<CoopEvent>())
            {
                if (e == null || e.Key.Length == 0) continue;
                int i = Events.FindIndex(x => x.Key == e.Key);
                // Entries are stored as JSON round-tripped copies, so the caller's objects never
                // end up in this log.
                if (i < 0) { Events.Add(CoopEvent.FromNode(GearDoc.ParseNode(e.ToJson()))); got = true; }
                else if (BetterEvent(e, Events[i]))
                    { Events[i] = CoopEvent.FromNode(GearDoc.ParseNode(e.ToJson())); got = true; }
            }
            // Normalize re-sorts the log and re-derives rooms, result and leave state, but only
            // when something changed.
            if (got) Normalize();
            return got;
        }

        /// <summary>Merges roster entries in, slot by slot: the fuller record's
        /// facts win, the earliest known join is kept and host-ness is kept once
        /// seen. Returns true when anything actually changed.</summary>
        public bool MergePlayers(System.Collections.Generic.IEnumerable<CoopPlayer> players)
        {
            bool changed = false;
            foreach (CoopPlayer incoming in players ?? Enumerable.Empty<CoopPlayer>())
            {
                CoopPlayer had = Player(incoming.Slot);
                if (had == null)
                    // A fresh copy -- nobody's doc keeps a reference inside another's.
                    { Players.Add(CoopPlayer.FromNode(GearDoc.ParseNode(incoming.ToJson()))); Players.Sort((a, b) => a.Slot.CompareTo(b.Slot)); changed = true; continue; }

                CoopPlayer fuller = Fuller(incoming, had) ? incoming : had;
                string prevPlayer = had.ToJson();
                // The list is copied with ToList before had.Skulls is cleared, since fuller may be
                // had itself. An empty skull list on the fuller side falls back to the other
                // side's list.
                var skulls = (fuller.Skulls.Count > 0 ? fuller.Skulls
                        : ReferenceEquals(fuller, incoming) ? had.Skulls : incoming.Skulls).ToList();
                // A Joined of -1 means unknown, and the earliest known join wins. For example, -1
                // and 4 give 4, and 5 and 2 give 2.
                int joined = incoming.Joined < 0 ? had.Joined : had.Joined < 0 ? incoming.Joined
                        : Math.Min(incoming.Joined, had.Joined);
                bool host = incoming.Host || had.Host;
                had.PlayerId = fuller.PlayerId; had.Name = fuller.Name;
                had.Color = fuller.Color; had.Left = fuller.Left;
                had.LeftRoom = fuller.LeftRoom;
                had.Skulls.Clear(); had.Skulls.AddRange(skulls);
                had.Joined = joined; had.Host = host;
                // The change is detected by comparing the serialised form before and after the
                // merge.
                changed |= had.ToJson() != prevPlayer;
            }
            return changed;
        }

        /// <summary>Merge someone else's record of the same run into this one:
        /// run facts, roster, parts and shared log. Returns false when the ids
        /// disagree.</summary>
        public bool Merge(CoopRunRecord other, RunRecord otherOwn = null)
        {
            // Ids only conflict when both are known. A record with an empty id merges with
            // anything and adopts the other's id.
            if (other == null || (Id.Length > 0 && other.Id.Length > 0
                    && other.Id != Id)) return false;
            if (Id.Length == 0) Id = other.Id;
            // A seed of 0 counts as unknown. Otherwise the smaller seed wins, so the merge order
            // doesn't matter: 0 and 7 give 7, and 9 and 7 give 7.
            Seed = Seed == 0 ? other.Seed : other.Seed == 0 ? Seed : Math.Min(Seed, other.Seed);
            // The default DateTime counts as unknown. The earliest start and the latest end are
            // kept.
            if (other.Started != default(DateTime)
                && (Started == default(DateTime) || other.Started < Started))
                Started = other.Started;
            if (other.Ended > Ended) Ended = other.Ended;
            DarkMirror |= other.DarkMirror;
            Level = Math.Max(Level, other.Level);
            Rooms = Math.Max(Rooms, other.Rooms);
            if (Balance.Length == 0 && other.Balance.Length > 0) Balance = other.Balance;
            Blind |= other.Blind;
            // Rank puts InProgress below every other result, so any other result replaces it.
            if (Rank(other.Result) > Rank(Result)) Result = other.Result;
            MergePlayers(other.Players);
            foreach (CoopPart part in other.Parts.Values.ToList())
            {
                // The other side's own part arrives without its run, because its ToJson omits the
                // owner's doc. Its run is rebuilt from otherOwn, and the version is kept so Newer
                // compares like with like.
                if (part.Run == null && other.Self == part.Slot && otherOwn != null)
                {
                    MergePart(new CoopPart
                    {
                        Slot = part.Slot,
                        PlayerId = part.PlayerId,
                        Name = part.Name,
                        Version = part.Version,
                        Run = otherOwn
                    });
                }
                else MergePart(part);
            }
            MergeEvents(other.Events);
            // This runs even when no part or event changed, so merged roster entries still get
            // their leave state and skulls re-derived.
            Normalize();
            return true;
        }

        private static int Rank(RunResult r)
        {
            return r == RunResult.InProgress ? 0 : (int)r + 1;
        }

        private static bool Newer(CoopPart a, CoopPart b)
        {
            // The higher version wins. On a tie, the ordinal comparison of JSON picks the same
            // copy on every machine, and an identical copy is never counted as newer.
            return a.Version != b.Version
                ? a.Version > b.Version
                : string.CompareOrdinal(a.ToJson(), b.ToJson()) > 0;
        }

        private static bool BetterEvent(CoopEvent a, CoopEvent b)
        {
            int af = Facts(a), bf = Facts(b);
            if (af != bf) return af > bf;
            return string.CompareOrdinal(a.ToJson(), b.ToJson()) > 0;
        }

        private static int Facts(CoopEvent e)
        {
            // Each share is worth 4, each vote of 0 or more is worth 2, and a name is worth 1. One
            // share, two votes and a name give 4+4+1=9.
            return (e.Shares?.Count ?? 0) * 4
                + ((e.Votes?.Count(v => v >= 0) ?? 0) * 2)
                + (e.Name.Length > 0 ? 1 : 0);
        }

        private static bool Fuller(CoopPlayer a, CoopPlayer b)
        {
            // A known join (4) outweighs a name and an id together (2+1=3).
            int Facts(CoopPlayer p) => (p.Joined >= 0 ? 4 : 0)
                + (p.Name.Length > 0 ? 2 : 0) + (p.PlayerId.Length > 0 ? 1 : 0);
            int af = Facts(a), bf = Facts(b);
            if (af != bf) return af > bf;
            return string.CompareOrdinal(a.ToJson(), b.ToJson()) > 0;
        }

        /// <summary>The on-disk and over-the-wire shape. A part whose run is the
        /// given owner is written without it.</summary>
        public string ToJson(RunRecord owner = null)
        {
            var j = new StringBuilder();
            j.Append("{\"format\":").Append(FormatVersion)
             .Append(",\"id\":").Append(Q(Id))
             .Append(",\"seed\":").Append(Seed)
             .Append(",\"started\":").Append(Q(Started == default(DateTime) ? "" : Date(Started)))
             .Append(",\"ended\":").Append(Q(Ended == default(DateTime) ? "" : Date(Ended)))
             .Append(",\"result\":").Append(Q(Result.ToString()))
             .Append(",\"darkMirror\":").Append(DarkMirror ? "true" : "false")
             .Append(",\"level\":").Append(Level).Append(",\"self\":").Append(Self)
             .Append(",\"rooms\":").Append(Rooms)
             .Append(",\"balance\":").Append(Q(Balance))
             .Append(",\"blind\":").Append(Blind ? "true" : "false")
             .Append(",\"rating\":").Append(Rating)
             .Append(",\"favourite\":").Append(Q(Favourite))
             .Append(",\"shrunk\":").Append(Shrunk ? "true" : "false");
            j.Append(",\n\"players\":[").Append(string.Join(",",
                    Players.OrderBy(p => p.Slot).Select(p => "\n " + p.ToJson()))).Append(']');
            // A part whose run is the owner's doc, or that has no run, is written without the run,
            // so the player's own doc is not repeated inside this one.
            j.Append(",\n\"parts\":[").Append(string.Join(",",
                    Parts.OrderBy(p => p.Key).Select(p => "\n " + p.Value.ToJson(
                            p.Value.Run != null && !ReferenceEquals(p.Value.Run, owner))))).Append(']');
            j.Append(",\n\"events\":[").Append(string.Join(",",
                    Events.Select(e => "\n " + e.ToJson()))).Append("]\n}");
            return j.ToString();
        }

        /// <summary>Read one; null when it isn't one (never throws).</summary>
        public static CoopRunRecord FromJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try { return FromNode(GearDoc.ParseNode(json), null); }
            catch (Exception) { return null; }
        }

        internal static CoopRunRecord FromNode(Node n, RunRecord owner)
        {
            // A node without "players" is not read as a shared run.
            if (n.IsNull || !n.Has("players")) return null;
            var c = new CoopRunRecord
            {
                Id = n.Str("id") ?? "",
                Seed = (int)n.Num("seed", 0),
                Started = ParseDate(n.Str("started")),
                Ended = ParseDate(n.Str("ended")),
                Result = Enum.TryParse(n.Str("result"), out RunResult rr) ? rr : RunResult.Unknown,
                DarkMirror = n.Bool("darkMirror"),
                Level = (int)n.Num("level", 0),
                Self = (int)n.Num("self", -1),
                Rooms = (int)n.Num("rooms", 0),
                Balance = n.Str("balance") ?? "",
                Blind = n.Bool("blind"),
                Rating = (int)n.Num("rating", -1),
                Favourite = n.Str("favourite") ?? "",
                Shrunk = n.Bool("shrunk")
            };
            foreach (Node p in n.List("players")) c.Players.Add(CoopPlayer.FromNode(p));
            foreach (Node pn in n.List("parts"))
            {
                CoopPart part = CoopPart.FromNode(pn);
                if (part == null) continue;
                // The own part was written without its run, so the owner's doc is put back under
                // it.
                if (part.Run == null && owner != null && part.Slot == c.Self) part.Run = owner;
                c.Parts[part.Slot] = part;
            }
            foreach (Node pn in n.List("events"))
                c.Events.Add(CoopEvent.FromNode(pn));
            // When an owner is given, the own slot always ends up with a part holding that doc.
            if (owner != null && c.Self >= 0 && !c.Parts.ContainsKey(c.Self))
                c.Parts[c.Self] = new CoopPart { Slot = c.Self, Run = owner };
            return c;
        }

        /// <summary>Attach the player's own doc under their slot.</summary>
        public void Attach(RunRecord own)
        {
            // The record is linked to the doc even when Self is -1, but no part is made in that
            // case.
            own.Coop = this;
            if (Self < 0) return;
            var mine = Part(Self);
            if (mine == null) Parts[Self] = mine = new CoopPart { Slot = Self,
                    PlayerId = Player(Self)?.PlayerId ?? "",
                    Name = Player(Self)?.Name ?? "" };
            mine.Run = own;
            Normalize();
        }

        /// <summary>A shrunk copy: every other player's run is shrunk, every
        /// part's room list and the shared log are dropped. The live record is
        /// left untouched.</summary>
        internal CoopRunRecord Shrink(RunRecord owner)
        {
            // Passing the owner keeps the own part pointing at the live doc, so only other
            // players' runs are shrunk below.
            CoopRunRecord copy = FromNode(GearDoc.ParseNode(ToJson(owner)), owner);
            foreach (var part in copy.Parts.Values)
            {
                if (part.Run != null && !ReferenceEquals(part.Run, owner))
                    part.Run = part.Run.Shrink();
                part.Rooms.Clear();
            }
            copy.Events.Clear();
            copy.Shrunk = true;
            return copy;
        }

        /// <summary>A header copy: no parts and no shared log, just the run's
        /// facts and roster.</summary>
        internal CoopRunRecord Summary()
        {
            // This sorts and re-derives on the live record too, so the copy carries current rooms,
            // result and leave state.
            Normalize();
            var copy = FromNode(GearDoc.ParseNode(ToJson(null)), null);
            copy.Parts.Clear();
            copy.Events.Clear();
            copy.Shrunk = true;
            return copy;
        }

        /// <summary>Sorts the shared log, then derives the room count, the
        /// result, each player's leave state and their skulls from it and the
        /// parts.</summary>
        public void Normalize()
        {
            // Ordering by time, then room, then key gives the same order on every machine as long
            // as keys are unique.
            Events.Sort((a, b) => a.T != b.T ? a.T.CompareTo(b.T)
                : a.Room != b.Room ? a.Room.CompareTo(b.Room)
                : string.CompareOrdinal(a.Key, b.Key));
            // The room count only ever grows.
            if (Events.Count > 0) Rooms = Math.Max(Rooms, Events.Max(e => e.Room));
            CoopEvent end = Events.LastOrDefault(e => e.Kind == "end");
            // The last "end" entry decides the result, even over a result merged in by rank. An
            // unparsable How leaves the result as it was.
            if (end != null && Enum.TryParse(end.How, out RunResult result)) Result = result;

            foreach (CoopPlayer player in Players)
            {
                var moves = Events.Where(e => e.Player == player.Slot
                    && (e.Kind == "left" || e.Kind == "rejoin")).ToList();
                if (moves.Count > 0)
                {
                    CoopEvent last = moves[moves.Count - 1];
                    // Only the last left or rejoin counts, and -1 means the player is present.
                    if (last.Kind == "left") { player.Left = last.T; player.LeftRoom = last.Room; }
                    else { player.Left = -1; player.LeftRoom = -1; }
                }
                RunRecord doc = Part(player.Slot)?.Run;
                // Skulls are only replaced when the doc lists some, otherwise the merged roster
                // list stays.
                if (doc != null && doc.Build.Any(g => g.Kind == "skull"))
                {
                    player.Skulls.Clear();
                    player.Skulls.AddRange(doc.Build.Where(g => g.Kind == "skull")
                        .OrderBy(g => !g.Extra.StartsWith("held", StringComparison.Ordinal) ? 1 : 0)
                        .Select(g => g.Id));
                }
            }
        }

        private static string Q(string s) { return Recording.LogJson.Quote(s ?? ""); }
        /// <summary>
        /// Seconds precision with no zone, matching ParseDate. Fractions of a second are lost on a
        /// round trip.
        /// </summary>
        private static string Date(DateTime d) { return d.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture); }
        private static DateTime ParseDate(string s)
        {
            return DateTime.TryParseExact(s ?? "", "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out DateTime d) ? d : default(DateTime);
        }
    }
}
