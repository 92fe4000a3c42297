using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace DamageInsight.History
{
    /// <summary>What a player issued and took in one encounter (a boss fight, or an arena wave) - what the boss page's damage split is made of.</summary>
    public sealed class CoopShare
    {
        public double Dealt, Taken;                // damage issued / taken
        public int Hits;                           // how many hits produced it
        public bool Flawless;                      // ★ - finished the whole fight without taking a single hit
        /// <summary>The slot of the player this is about.</summary>
        public int Player = -1;
    }

    /// <summary>
    /// A thing that happened in a co-op run, for pages that anyone else and you both look at.
    ///
    /// Why a record of it and not the journal: the journal has what the other player's game said about itself, but which choices anyone made together - who voted for which
    /// door, what the party took and at what price, who went down and who brought them back - goes nowhere once the room is paid for. This is that, kept.
    /// </summary>
    public sealed class CoopEvent
    {
        /// <summary>What this is, for matching it up later.</summary>
        public string Key = "";

        /// <summary>Seconds into the run.</summary>
        public int T;
        public int Room;

        /// <summary>door, take, buy, upgrade, down, revive, back, end, room</summary>
        public string Kind = "";

        /// <summary>Who it is about, plus whom that did something (the one who revived, the one taken or bought).</summary>
        public int Player = -1, By = -1;

        /// <summary>What was involved - a skull, an essence, a door - with its name for pages that don't follow the record back.</summary>
        public string Id = "", Name = "";

        /// <summary>What became of it, upgrades only.</summary>
        public string Other = "", OtherName = "";
        public int Value;                          // gold spent, for a purchase

        /// <summary>Doors: who voted which way, and what happened about it.</summary>
        public int[] Votes;                        // every player's vote, -1 for one that hadn't voted
        public int Door = -1;                      // the door the party went for
        public bool Flip, TimedOut;                // how it was decided, when it wasn't unanimous
        public double Chance;                      // a coin flip's chance
        public string[] Doors;

        /// <summary>Downs: where it happened, and how it ended.</summary>
        public bool StaysDown;                     // didn't come back until the room was cleared
        public double Health;                      // a revive's and a coming-back's - how much health, and it is stored as health so it can read as a percentage whatever the balance was set at

        /// <summary>How players' damage stood in what happened - boss encounters and challenge waves both fill this in, left empty for everything else.</summary>
        public List<CoopShare> Shares;

        /// <summary>Which way a player voted, or -1 if they hadn't.</summary>
        public int VoteOf(int slot) => Votes != null && slot >= 0 && slot < Votes.Length ? Votes[slot] : -1;

        /// <summary>The synced dictionary's key - unique per event, and the same on every machine that keeps the run.</summary>
        public static string KeyFor(string kind, int room, int player, int number)
            => kind + "-" + room.ToString(CultureInfo.InvariantCulture) + (player >= 0 ? "-p" + player.ToString(CultureInfo.InvariantCulture) : "") + "-" + number.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Votes and doors are copied, so later changes to the caller's arrays don't reach the
        /// stored event.
        /// </summary>
        public static CoopEvent DoorResult(int room, int t, int[] votes, int door, bool flip, bool timedOut, double chance, string[] doors = null)
            => new CoopEvent { Kind = "door", Room = room, T = t, Votes = votes == null ? null : votes.ToArray(), Door = door, Flip = flip, TimedOut = timedOut, Chance = chance, Doors = doors == null ? null : doors.ToArray() };

        /// <summary>
        /// A null killer id or name becomes "", which keeps the Length checks in ToJson from
        /// meeting a null.
        /// </summary>
        public static CoopEvent Downed(int room, int t, int slot, bool staysDown, string killerId = "", string killer = "")
            => new CoopEvent { Kind = "down", Room = room, T = t, Player = slot, StaysDown = staysDown, Id = killerId ?? "", Name = killer ?? "" };

        public static CoopEvent Revived(int room, int t, int slot, int by, double health)
            => new CoopEvent { Kind = "revive", Room = room, T = t, Player = slot, By = by, Health = health };

        public static CoopEvent Returned(int room, int t, int slot, double health)
            => new CoopEvent { Kind = "back", Room = room, T = t, Player = slot, Health = health };

        /// <summary>
        /// The result is kept as its ToString text; the pages turn "Ending", "Death" and
        /// "Abandoned" back into words.
        /// </summary>
        public static CoopEvent RunEnd(int room, int t, RunResult result)
            => new CoopEvent { Kind = "end", Room = room, T = t, How = result.ToString() };

        /// <summary>How the run ended, for the end event.</summary>
        public string How = "";

        /// <summary>Which room the party went into: its chapter, stage, stage name, map and type.</summary>
        public static CoopEvent Entered(int room, int t, string chapter, int stage, string stageName, string map, string type)
            => new CoopEvent { Kind = "room", Room = room, T = t, Id = map ?? "", Name = stageName ?? "", Other = chapter ?? "", OtherName = type ?? "", Value = stage };

        /// <summary>
        /// Key, t, room and kind are always written. Every other field is left out at its default
        /// (-1, "", 0, false or null), and FromNode reads the same defaults back, so a write then a
        /// read gives the same event.
        /// </summary>
        internal string ToJson()
        {
            var s = new StringBuilder();
            s.Append("{\"key\":").Append(Q(Key)).Append(",\"t\":").Append(T).Append(",\"room\":").Append(Room).Append(",\"kind\":").Append(Q(Kind));
            if (Player >= 0) s.Append(",\"p\":").Append(Player);
            if (By >= 0) s.Append(",\"by\":").Append(By);
            if (Id.Length > 0) s.Append(",\"id\":").Append(Q(Id));
            if (Name.Length > 0) s.Append(",\"name\":").Append(Q(Name));
            if (Other.Length > 0) s.Append(",\"other\":").Append(Q(Other));
            if (OtherName.Length > 0) s.Append(",\"otherName\":").Append(Q(OtherName));
            // A stage of 0 in a room event is dropped here and read back as 0 anyway.
            if (Value != 0) s.Append(",\"value\":").Append(Value);
            if (How.Length > 0) s.Append(",\"how\":").Append(Q(How));
            if (Door >= 0) s.Append(",\"door\":").Append(Door);
            if (Votes != null) s.Append(",\"votes\":[").Append(string.Join(",", Votes.Select(v => v.ToString(CultureInfo.InvariantCulture)))).Append(']');
            if (Flip) s.Append(",\"flip\":true");
            if (TimedOut) s.Append(",\"timedOut\":true");
            if (Chance != 0) s.Append(",\"chance\":").Append(N(Chance));
            if (Doors != null) s.Append(",\"doors\":[").Append(string.Join(",", Doors.Select(Q))).Append(']');
            if (StaysDown) s.Append(",\"staysDown\":true");
            if (Health != 0) s.Append(",\"health\":").Append(N(Health));
            // Shares are written sorted by player, so the same shares give the same text on every
            // machine. An empty list is still written as [] and reads back empty, not null.
            if (Shares != null) s.Append(",\"shares\":[").Append(string.Join(",", Shares.OrderBy(x => x.Player).Select(x => "{\"p\":" + x.Player + ",\"dealt\":" + N(x.Dealt) + ",\"taken\":" + N(x.Taken) + ",\"hits\":" + x.Hits + ",\"flawless\":" + (x.Flawless ? "true" : "false") + "}"))).Append(']');
            return s.Append('}').ToString();
        }

        /// <summary>
        /// Missing numbers read as 0, except p, by and door, which read as -1 to match what ToJson
        /// leaves out.
        /// </summary>
        internal static CoopEvent FromNode(Describe.Node n)
        {
            var e = new CoopEvent
            {
                Key = n.Str("key") ?? "", T = (int)n.Num("t"), Room = (int)n.Num("room"), Kind = n.Str("kind") ?? "", Player = (int)n.Num("p", -1),
                By = (int)n.Num("by", -1), Id = n.Str("id") ?? "", Name = n.Str("name") ?? "", Other = n.Str("other") ?? "", OtherName = n.Str("otherName") ?? "",
                Value = (int)n.Num("value"), How = n.Str("how") ?? "", Door = (int)n.Num("door", -1), Flip = n.Bool("flip"), TimedOut = n.Bool("timedOut"),
                Chance = n.Num("chance"), StaysDown = n.Bool("staysDown"), Health = n.Num("health")
            };
            // A vote that isn't a number becomes -1, the same as not having voted; numbers are cut
            // to whole ints.
            if (n.Raw("votes") is List<object> votes) e.Votes = votes.Select(v => v is double d ? (int)d : -1).ToArray();
            // A door entry that isn't text becomes "", so the array keeps its length and
            // positions.
            if (n.Raw("doors") is List<object> ds) e.Doors = ds.Select(v => v as string ?? "").ToArray();
            if (n.Has("shares")) e.Shares = n.List("shares").Select(s => new CoopShare { Player = (int)s.Num("p", -1), Dealt = s.Num("dealt"), Taken = s.Num("taken"), Hits = (int)s.Num("hits"), Flawless = s.Bool("flawless") }).ToList();
            return e;
        }

        /// <summary>
        /// Null is quoted as "", so the output is always a JSON string.
        /// </summary>
        private static string Q(string s) => Recording.LogJson.Quote(s ?? "");
        /// <summary>
        /// Up to three decimals in the invariant culture, so the point is always '.', e.g. 12.34567
        /// gives "12.346" and 5.0 gives "5".
        /// </summary>
        private static string N(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>Who is playing, as the record has them (the local game's list, which is the same on every copy of it).</summary>
    public sealed class CoopPlayer
    {
        public int Slot;
        public string PlayerId = "";
        public string Name = "";
        public int Color;
        public bool Host;
        public int Joined;

        /// <summary>How the record stood when they left, or -1 if they're still there.</summary>
        public int Left = -1;
        public int LeftRoom = -1;

        /// <summary>
        /// Left is -1 until they leave, so any value from 0 up counts as gone.
        /// </summary>
        public bool HasLeft => Left >= 0;

        /// <summary>What they took - their skulls as guids; essences aren't synced, so they need none.</summary>
        public readonly List<string> Skulls = new List<string>();

        /// <summary>
        /// Unlike events, left and leftRoom are always written, even at -1.
        /// </summary>
        internal string ToJson() =>
            "{\"slot\":" + Slot + ",\"id\":" + Q(PlayerId) + ",\"name\":" + Q(Name) + ",\"color\":" + Color + ",\"host\":" + (Host ? "true" : "false") +
            ",\"joined\":" + Joined + ",\"left\":" + Left + ",\"leftRoom\":" + LeftRoom + ",\"skulls\":[" + string.Join(",", Skulls.Select(Q)) + "]}";

        /// <summary>
        /// A missing left or leftRoom reads as -1, so an older record has everyone still present.
        /// </summary>
        internal static CoopPlayer FromNode(Describe.Node n)
        {
            var p = new CoopPlayer
            {
                Slot = (int)n.Num("slot"), PlayerId = n.Str("id") ?? "", Name = n.Str("name") ?? "", Color = (int)n.Num("color"),
                Host = n.Bool("host"), Joined = (int)n.Num("joined"), Left = (int)n.Num("left", -1), LeftRoom = (int)n.Num("leftRoom", -1)
            };
            // Entries that aren't text are skipped, not turned into empty skulls.
            if (n.Raw("skulls") is List<object> skulls) p.Skulls.AddRange(skulls.OfType<string>());
            return p;
        }

        private static string Q(string s) => Recording.LogJson.Quote(s ?? "");
    }

    /// <summary>What one player's own run did in one room - their own figures, kept the way the combat log first speaks (a pushed difficulty cancels out of a percentage).</summary>
    public sealed class CoopRoom
    {
        public int Room;
        public double Dealt, Taken;
        public int Hits, Kills;
    }

    /// <summary>
    /// One player's own run, in full - their numbers by room, and their own skulls, essences, hoard, final totals and every capped tally, because those are theirs and not the party's.
    /// </summary>
    public sealed class CoopPart
    {
        public string PlayerId = "";
        public string Name = "";
        public int Slot;

        /// <summary>Bumped on every save those numbers are seen to have changed, so the same numbers read twice settle.</summary>
        public int Version;

        /// <summary>Their run - their own companions, upgrades and end group - whole, so their per-point figures stay in the game's own measure.</summary>
        public RunRecord Run = new RunRecord();
        public readonly List<CoopRoom> Rooms = new List<CoopRoom>();

        /// <summary>
        /// Gets the room's entry, making it on first use, so callers can add to a room's figures
        /// without checking first.
        /// </summary>
        public CoopRoom RoomOf(int room)
        {
            var r = Rooms.FirstOrDefault(x => x.Room == room);
            if (r == null)
            {
                Rooms.Add(r = new CoopRoom { Room = room });
                // Sorting after each insert keeps Rooms in room order, even when rooms come in out
                // of order.
                Rooms.Sort((a, b) => a.Room.CompareTo(b.Room));
            }
            return r;
        }

        public string ToJson() => ToJson(true);

        /// <summary>The part on its own, without the run it is a part of - for a machine that already has that run and needs only this much more of it.</summary>
        internal string ToJson(bool withRun)
        {
            var s = new StringBuilder();
            s.Append("{\"slot\":").Append(Slot).Append(",\"id\":").Append(Q(PlayerId)).Append(",\"name\":").Append(Q(Name)).Append(",\"version\":").Append(Version);
            // The rooms are written in room order whatever order the list is in.
            s.Append(",\"rooms\":[").Append(string.Join(",", Rooms.OrderBy(r => r.Room).Select(r => "{\"room\":" + r.Room + ",\"dealt\":" + N(r.Dealt) +
                ",\"taken\":" + N(r.Taken) + ",\"hits\":" + r.Hits + ",\"kills\":" + r.Kills + "}"))).Append(']');
            // Without the run, only the slot, names, version and per-room figures go out.
            if (withRun && Run != null) s.Append(",\"run\":").Append(Run.ToJson(false).Trim());
            return s.Append('}').ToString();
        }

        public static CoopPart FromJson(string json)
        {
            // Blank text gives no part rather than an exception.
            if (string.IsNullOrWhiteSpace(json)) return null;
            // Any parse or read failure also gives null, so a damaged part is dropped instead of
            // stopping the load.
            try { return FromNode(Describe.GearDoc.ParseNode(json)); } catch (Exception) { return null; }
        }

        internal static CoopPart FromNode(Describe.Node n)
        {
            // A JSON null gives no part.
            if (n.IsNull) return null;
            var p = new CoopPart { Slot = (int)n.Num("slot"), PlayerId = n.Str("id") ?? "", Name = n.Str("name") ?? "", Version = (int)n.Num("version"), Run = RunRecord.FromNode(n.Child("run")) };
            foreach (var x in n.List("rooms")) p.Rooms.Add(new CoopRoom { Room = (int)x.Num("room"), Dealt = x.Num("dealt"), Taken = x.Num("taken"), Hits = (int)x.Num("hits"), Kills = (int)x.Num("kills") });
            if (p.Run != null) p.Run.Coop = null; // a part's run is theirs, not a surface with parts of its own
            return p;
        }

        private static string Q(string s) => Recording.LogJson.Quote(s ?? "");
        private static string N(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    }
}
