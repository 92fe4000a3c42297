/*
 * Turns a run's stored co-op block into the data behind the co-op views: a compact player list,
 * per-player party rows, per-room timeline blocks with event sentences, and boss fights. Every
 * per-player view walks the same ascending slot set built by Slots, which joins the player list
 * with the parts that hold per-player runs. Damage totals come from each part through Dealt, Taken
 * and Kills, and every split of damage goes through Shares, so percentages are rounded the same
 * way everywhere. LinesOf turns one event into zero or more sentence lines, and Timeline and the
 * boss list reuse it and RoomShares.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DamageInsight.History
{
    // Co-op run pages: the player list, the 'Party' and 'Timeline' pages, the boss fights,
    // per-room per-player split and the event sentences. Shares and lines are computed from
    // the stored co-op block only.
    public static class CoopPages
    {
        /// <summary>
        /// True only when the record has a co-op block; a null record gives false.
        /// </summary>
        public static bool IsCoop(RunRecord r) => r?.Coop != null;
        /// <summary>
        /// One player's entry in the run list row; Skulls is a fresh copy of the player's skull
        /// list.
        /// </summary>
        public sealed class ListEntry
        {
            public int Slot;
            public int Color;
            public bool Host, Left;
            public string Name = "";
            public List<string> Skulls = new List<string>();
        }

        // The run list row summary: one entry per player, ordered by slot.
        public static List<ListEntry> ListRow(RunRecord r)
        {
            // A null or solo record gives an empty list rather than null.
            if (r?.Coop == null)
                return new List<ListEntry>();
            return r.Coop.Players.OrderBy(p => p.Slot).Select(p => new ListEntry
            {
                Slot = p.Slot, Color = p.Color, Name = r.Coop.NameOf(p.Slot),
                Host = p.Host, Left = p.HasLeft, Skulls = p.Skulls.ToList(),
            }).ToList();
        }

        /// <summary>
        /// One slot's row on the Party page; NoPart marks a slot with no run of its own, and Share
        /// is a 0 to 1 fraction of the party's damage dealt, with Percent its rounded whole
        /// percentage.
        /// </summary>
        public sealed class PartyRow
        {
            public int Slot;
            public int Color;
            public string Name = "";
            public bool Host, Left, NoPart;
            public RunResult Result;
            /// <summary>
            /// -1 means no room is known for the player leaving.
            /// </summary>
            public int LeftRoom = -1;
            public List<RunGear> Skulls = new List<RunGear>();
            public List<RunGear> Essences = new List<RunGear>();
            public List<RunGear> Inscriptions = new List<RunGear>();
            public int Items;
            public double Dealt, Taken;
            public int Kills, Downs, Revives, Revived;
            public double Share;
            public int Percent;
        }

        /// <summary>
        /// Player details come from the player entry, and down and revive counts from the event
        /// log. Build lists and damage come only when the slot has a part with a run, so a slot
        /// without one keeps empty lists and zero damage. The shares are worked out once all rows
        /// exist.
        /// </summary>
        public static List<PartyRow> Party(CoopRunRecord c)
        {
            var rows = new List<PartyRow>();
            foreach (var slot in Slots(c))
            {
                var p = c.Player(slot);
                var part = c.Part(slot);
                RunRecord run = part?.Run;
                var row = new PartyRow
                {
                    Slot = slot,
                    Color = p?.Color ?? slot,
                    Name = c.NameOf(slot),
                    Host = p?.Host ?? false,
                    Left = p?.HasLeft ?? false,
                    LeftRoom = p?.LeftRoom ?? -1,
                    NoPart = run == null,
                    Result = run?.Result ?? RunResult.Unknown,
                    Downs = c.Events.Count(e => e.Kind == "down" && e.Player == slot),
                    Revives = c.Events.Count(e => e.Kind == "revive" && e.By == slot),
                    Revived = c.Events.Count(e => e.Kind == "revive" && e.Player == slot),
                };
                // A player who left before the run was decided never has a result of his own.
                if (row.Left && row.Result == default(RunResult))
                    row.Result = RunResult.Abandoned;
                // Without a run, Dealt stays 0, so Shares gives this row 0% and none of the
                // leftover.
                if (run != null)
                {
                    // Skulls whose Extra starts with "held" come first; OrderBy is stable, so the
                    // build order is kept inside each group.
                    row.Skulls = run.Build.Where(g => g.Kind == "skull")
                        .OrderBy(g => g.Extra.StartsWith("held", StringComparison.Ordinal) ? 0 : 1).ToList();
                    row.Essences = run.Build.Where(g => g.Kind == "essence").ToList();
                    // Only inscriptions with a Step above zero are listed.
                    row.Inscriptions = run.Build.Where(g => g.Kind == "insc" && g.Step > 0).ToList();
                    row.Items = run.Build.Count(g => g.Kind == "item");
                    row.Dealt = Dealt(part);
                    row.Taken = Taken(part);
                    row.Kills = Kills(part);
                }
                rows.Add(row);
            }
            // Flawless plays no part on the Party page, so every row passes false.
            var shares = Shares(rows.Select(r => (r.Slot, r.Dealt, r.Taken, Flawless: false)));
            foreach (var row in rows)
            {
                // Shares returns one entry for each input slot, so First finds a match for every
                // row.
                var s = shares.First(x => x.Slot == row.Slot);
                row.Share = s.Fraction;
                row.Percent = s.Percent;
            }
            return rows;
        }

        /// <summary>
        /// One room on the Timeline page; T is the time of the room's "room" event when there is
        /// one, else that of its first event.
        /// </summary>
        public sealed class RoomBlock
        {
            public int Room;
            public int T;
            public int Stage;
            public string Chapter = "";
            public string StageName = "";
            public string Map = "";
            public string Type = "";
            public readonly List<Line> Lines = new List<Line>();
            public List<Share> Shares = new List<Share>();
        }

        // The 'Timeline' page's data: one block per room that happened, with the sentences of
        // its events.
        public static List<RoomBlock> Timeline(CoopRunRecord c)
        {
            // Keyed by room number, so blocks come out in ascending room order whatever order the
            // events were logged in.
            var blocks = new SortedDictionary<int, RoomBlock>();
            // A block is created on the first event of its room, with that event's time; a later
            // "room" event overwrites T.
            RoomBlock BlockOf(int room, int t)
            {
                if (!blocks.TryGetValue(room, out var b))
                    blocks[room] = b = new RoomBlock { Room = room, T = t };
                return b;
            }
            foreach (var e in c.Events)
            {
                var b = BlockOf(e.Room, e.T);
                // A "room" event fills the block's header and produces no sentence.
                if (e.Kind == "room")
                {
                    b.T = e.T; b.Map = e.Id; b.StageName = e.Name;
                    b.Chapter = e.Other; b.Type = e.OtherName; b.Stage = e.Value;
                    continue;
                }
                b.Lines.AddRange(LinesOf(e, c));
            }
            // A room that only a part's room records know of still gets a block and its split.
            foreach (var part in c.Parts.Values)
                foreach (var r in part.Rooms)
                    BlockOf(r.Room, 0);
            // Splits are worked out only after every block exists, including the ones added from
            // room records alone.
            foreach (var b in blocks.Values)
                b.Shares = RoomShares(c, b.Room);
            return blocks.Values.ToList();
        }

        // Each player's damage dealt and taken in one room; a player with nothing recorded for
        // that room contributes nothing.
        public static List<Share> RoomShares(CoopRunRecord c, int room) =>
            Shares(Slots(c).Select(slot =>
            {
                // Only the first record a part holds for this room is counted.
                var r = c.Part(slot)?.Rooms.FirstOrDefault(x => x.Room == room);
                return (slot, r?.Dealt ?? 0, r?.Taken ?? 0, false);
            }));

        /// <summary>
        /// One boss kill; Seconds is the fight length stored in the event's Value.
        /// </summary>
        public sealed class BossFight
        {
            public int Room;
            public int T;
            public int Seconds;
            public string Id = "";
            public string Name = "";
            public List<Share> Shares = new List<Share>();
        }

        // Every boss the run met, with its own split of the damage done and kept.
        public static List<BossFight> Bosses(CoopRunRecord c) =>
            c.Events.Where(e => e.Kind == "boss").Select(e => new BossFight
            {
                Room = e.Room, T = e.T, Seconds = e.Value, Id = e.Id, Name = e.Name,
                // A boss the shares were never recorded for falls back to the room's split.
                Shares = e.Shares?.Count > 0
                    ? Shares(Slots(c).Select(slot =>
                    {
                        // A slot missing from the boss's recorded shares counts as 0 dealt, 0
                        // taken and not flawless.
                        var s = e.Shares.FirstOrDefault(x => x.Player == slot);
                        return (slot, s?.Dealt ?? 0.0, s?.Taken ?? 0.0, s?.Flawless ?? false);
                    }))
                    : RoomShares(c, e.Room),
            }).ToList();

        /// <summary>
        /// One player's part of a split; Fraction is dealt divided by the group total, and Percent
        /// is the rounded value whose sum is 100.
        /// </summary>
        public sealed class Share
        {
            public int Slot;
            public double Dealt;
            public double Taken;
            public double Fraction;
            public int Percent;
            public bool Flawless;
        }

        // Share percentages that add up to 100: the raw shares are rounded down and the leftover
        // percentages go to the largest remainders (a player who dealt nothing keeps 0% and
        // takes none of the leftover).
        public static List<Share> Shares(IEnumerable<(int Slot, double Dealt, double Taken, bool Flawless)> values)
        {
            // Negative dealt values are clamped to 0; Taken is kept as given.
            var list = values.Select(v => new Share
                { Slot = v.Slot, Dealt = Math.Max(0, v.Dealt), Taken = v.Taken, Flawless = v.Flawless }).ToList();
            double sum = list.Sum(s => s.Dealt);
            // When nobody dealt damage, every Fraction and Percent stays 0, so the percentages
            // then sum to 0, not 100.
            if (sum <= 0)
                return list;
            foreach (var s in list)
            {
                s.Fraction = s.Dealt / sum;
                // For example, three players who each dealt 10 get 0.333 and 33% each, which
                // leaves 1 percent over.
                s.Percent = (int)Math.Floor(s.Fraction * 100);
            }
            int leftover = 100 - list.Sum(s => s.Percent);
            // Equal remainders go to the lowest slot first, so in the three-way tie the lowest
            // slot gets 34% and the others keep 33%.
            foreach (var s in list.OrderByDescending(s => s.Fraction * 100 - s.Percent).ThenBy(s => s.Slot).Take(leftover))
                s.Percent++;
            return list;
        }

        // A line rendered as English: its key formatted with its arguments.
        public static string English(Line line) =>
            string.Format(CultureInfo.InvariantCulture, line.Key, line.Args.Cast<object>().ToArray());

        /// <summary>
        /// One sentence: Key is a composite format string filled by Args. Slots lists the players
        /// the sentence names, and Ids runs parallel to Args, holding an item or boss id where an
        /// argument names one and "" elsewhere.
        /// </summary>
        public sealed class Line
        {
            public int T;
            public int Room;
            public string Kind = "";
            public string Key = "";
            public string[] Args = Array.Empty<string>();
            public int[] Slots = Array.Empty<int>();
            public string[] Ids = Array.Empty<string>();
            public CoopEvent Event;
        }

        // Every sentence an event produces.
        public static List<Line> LinesOf(CoopEvent e, CoopRunRecord c)
        {
            // An empty name falls back to the raw id.
            string Named(string id, string name) => name.Length > 0 ? name : id;
            string PlayerName(int slot) => c.NameOf(slot);
            // Uses the event's door label when one exists and is non-empty, else the 1-based door
            // number, so door 0 with no label reads "1".
            string DoorName(int door) =>
                e.Doors != null && door >= 0 && door < e.Doors.Length && e.Doors[door].Length > 0
                    ? e.Doors[door] : (door + 1).ToString(CultureInfo.InvariantCulture);
            var lines = new List<Line>();
            // When no ids are given, each argument gets an empty id so Ids stays as long as Args.
            Line L(string key, string[] args, int[] slots, string[] ids = null) => new Line
            {
                T = e.T, Room = e.Room, Kind = e.Kind, Key = key,
                Args = args, Slots = slots, Ids = ids ?? args.Select(_ => "").ToArray(), Event = e,
            };
            // Case order matters: guarded cases come before the plain case of the same kind. Kinds
            // not listed, including "room", produce no lines.
            switch (e.Kind)
            {
                case "door":
                    // Votes is indexed by slot, and a negative entry means that player cast no
                    // vote.
                    if (e.Votes != null)
                        for (int i = 0; i < e.Votes.Length; i++)
                            if (e.Votes[i] >= 0)
                                lines.Add(L("{0} voted for door {1}", new[] { PlayerName(i), DoorName(e.Votes[i]) }, new[] { i }));
                    // A coin flip takes precedence over a timeout.
                    string how = e.Flip ? "Coin flip: door {0} won ({1} chance)"
                               : e.TimedOut ? "Time ran out: door {0} by the votes in"
                               : "Everyone agreed: door {0}";
                    string[] howArgs = e.Flip
                        ? new[] { DoorName(e.Door), Math.Round(e.Chance * 100).ToString("0", CultureInfo.InvariantCulture) + "%" }
                        : new[] { DoorName(e.Door) };
                    lines.Add(L(how, howArgs, Array.Empty<int>()));
                    break;
                // Gold and bones rewards are amounts rather than items, so their line carries no
                // id.
                case "reward" when e.How == "gold" || e.How == "bones":
                    lines.Add(L(e.How == "gold" ? "{0} took {1} gold" : "{0} took {1} bones",
                        new[] { PlayerName(e.Player), e.Value.ToString(CultureInfo.InvariantCulture) }, new[] { e.Player }));
                    break;
                case "reward":
                    lines.Add(L("{0} took {1}", new[] { PlayerName(e.Player), Named(e.Id, e.Name) }, new[] { e.Player }, new[] { "", e.Id }));
                    break;
                case "shop":
                    lines.Add(L("{0} bought {1} for {2} gold",
                        new[] { PlayerName(e.Player), Named(e.Id, e.Name), e.Value.ToString(CultureInfo.InvariantCulture) },
                        new[] { e.Player }, new[] { "", e.Id, "" }));
                    break;
                case "upgrade":
                    lines.Add(L("{0} upgraded {1} into {2}",
                        new[] { PlayerName(e.Player), Named(e.Other, e.OtherName), Named(e.Id, e.Name) },
                        new[] { e.Player }, new[] { "", e.Other, e.Id }));
                    break;
                // A player who stays down gets that sentence even when the cause of the down is
                // known.
                case "down" when e.StaysDown:
                    lines.Add(L("{0} went down again and stays down until the room is cleared", new[] { PlayerName(e.Player) }, new[] { e.Player }));
                    break;
                case "down" when e.Name.Length > 0 || e.Id.Length > 0:
                    lines.Add(L("{0} went down ({1})", new[] { PlayerName(e.Player), Named(e.Id, e.Name) }, new[] { e.Player }, new[] { "", e.Id }));
                    break;
                case "down":
                    lines.Add(L("{0} went down", new[] { PlayerName(e.Player) }, new[] { e.Player }));
                    break;
                case "revive":
                    // Both the reviver and the revived player are listed in Slots.
                    lines.Add(L("{0} revived {1}", new[] { PlayerName(e.By), PlayerName(e.Player) }, new[] { e.By, e.Player }));
                    break;
                case "back":
                    lines.Add(L("{0} came back (room cleared)", new[] { PlayerName(e.Player) }, new[] { e.Player }));
                    break;
                case "boss":
                    // The boss's id sits against the first argument; the fight time in seconds is
                    // formatted by RunPages.Time.
                    lines.Add(L("{0} defeated in {1}", new[] { Named(e.Id, e.Name), RunPages.Time(e.Value) }, Array.Empty<int>(), new[] { e.Id, "" }));
                    break;
                case "join":
                    lines.Add(L("{0} joined the run", new[] { PlayerName(e.Player) }, new[] { e.Player }));
                    break;
                case "left":
                    lines.Add(L("{0} left the run", new[] { PlayerName(e.Player) }, new[] { e.Player }));
                    break;
                case "rejoin":
                    lines.Add(L("{0} came back to the run", new[] { PlayerName(e.Player) }, new[] { e.Player }));
                    break;
                case "end":
                    lines.Add(L("The run ended: {0}", new[] { e.How }, Array.Empty<int>()));
                    break;
            }
            return lines;
        }

        // One part's damage dealt and taken: the summed room blocks when there are any, else
        // the snapshot tallies, else the run's stored totals.
        public static double Dealt(CoopPart part)
        {
            // Room records count only if some room has a positive total; otherwise the snapshot
            // damage list is summed, and failing that the run's stored number.
            if (part.Rooms.Any(r => r.Dealt > 0))
                return part.Rooms.Sum(r => r.Dealt);
            if (part.Run.Damage.Count > 0)
                return part.Run.Damage.Sum(d => d.Amount);
            return part.Run.Number("totalDamage");
        }

        /// <summary>
        /// The same fallback order as Dealt, read from the damage-taken side.
        /// </summary>
        public static double Taken(CoopPart part)
        {
            if (part.Rooms.Any(r => r.Taken > 0))
                return part.Rooms.Sum(r => r.Taken);
            if (part.Run.DamageTaken.Count > 0)
                return part.Run.DamageTaken.Sum(p => p.Value.Amount);
            return part.Run.Number("damageTaken");
        }

        /// <summary>
        /// The run's stored kill count wins when positive; otherwise the room records are summed,
        /// or the per-map tallies when there are no room records.
        /// </summary>
        public static int Kills(CoopPart part)
        {
            if (part.Run.Number("kills") > 0)
                return (int)part.Run.Number("kills");
            return part.Rooms.Count > 0 ? part.Rooms.Sum(r => r.Kills) : part.Run.Maps.Sum(m => m.Kills);
        }

        /// <summary>
        /// A slot with a part but no player entry, or a player with no part, still appears once,
        /// and slots come out in ascending order.
        /// </summary>
        private static List<int> Slots(CoopRunRecord c) =>
            c.Players.Select(p => p.Slot).Concat(c.Parts.Keys).Distinct().OrderBy(s => s).ToList();

    }
}
