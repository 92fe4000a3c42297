/*
 * Holds the saved form of one finished run and converts it to and from JSON text. RunRecord keeps
 * flat fields, dictionaries and lists of RunEvent, RunMap, RunGear and RunDamage rows. ToJson
 * writes them by hand in a fixed key order. FromJson parses the text with GearDoc.ParseNode and
 * hands the result to FromNode, which reads each key back and turns missing strings into "" and
 * missing lists into nothing. Shrink and Summary make a reduced copy by going through ToJson and
 * FromJson and then clearing the bulky lists. RunDamageCounter adds up damage per gear during play
 * and returns it as RunDamage rows, the same shape that RunRecord.Damage holds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using DamageInsight.Describe;
using DamageInsight.Recording;

namespace DamageInsight.History
{
    /// One thing that happened during a run.
    public sealed class RunEvent
    {
        public int T;            // seconds since the run began
        public string Kind = "";
        public string Id = "";
        public string Name = "";
        public string Other = "";
        public string OtherName = "";
        /// <summary>
        /// Value is written only when it is non-zero, and Other and OtherName only when Other is
        /// non-empty; on load the missing keys come back as 0 and "", so these defaults survive a
        /// save and load unchanged.
        /// </summary>
        public int Value;
    }

    /// Where the hero was at one moment of the run.
    public sealed class RunMap
    {
        public int T;            // seconds since the run began
        public int Stage;
        public int Seconds;      // how long she stayed on it
        public string Chapter = "";
        public string StageName = "";
        public string Map = "";  // the area, as the game names it
        public string Type = "";
    }

    /// <summary>
    /// One item of the build; ToJson writes the items in list order and FromNode appends them in
    /// file order, so their order survives a save and load.
    /// </summary>
    public sealed class RunGear
    {
        public int Value;
        public int Step;
        public string Kind = "";
        public string Id = "";
        public string Name = "";
        public string Rarity = "";
        public string Extra = "";
    }

    /// <summary>
    /// Group holds a GearGroup name as text, which RunDamageCounter.Load parses back; Load drops
    /// any row whose Group does not parse.
    /// </summary>
    public sealed class RunDamage
    {
        public double Amount;
        public int Hits;
        public double Biggest;
        public string Group = "";
        public string Name = "";
    }

    /// One whole run, saved to a file when it finishes.
    public sealed class RunRecord
    {
        /// <summary>
        /// Written as "format" at the head of every file; FromNode does not read it back.
        /// </summary>
        public const int FormatVersion = 1;
        /// <summary>
        /// FromNode rejects a node whose id is missing or empty, so a record saved with Id ""
        /// cannot be loaded again.
        /// </summary>
        public string Id = "";              // the file name, too
        public int Seed;
        public DateTime Started;
        public DateTime Ended;
        public RunResult Result;
        public bool DarkMirror;
        public int Level;
        public bool Easy;
        public string Daily = "";
        public bool Favourite;
        public bool Shrunk;                  // the trace is gone
        public string ModVersion = "";

        // seconds of play this run contains, from the game's own counter.
        public int StartPlay;
        public int EndPlay;
        /// <summary>
        /// Clamped at zero: StartPlay 500 and EndPlay 1700 give 1200, and an EndPlay still behind
        /// StartPlay gives 0 rather than a negative count.
        /// </summary>
        public int PlaySeconds { get { return Math.Max(0, EndPlay - StartPlay); } }

        public string EndChapter = "";
        public int EndStage;
        public string EndStageName = "";
        public string Killer = "";
        public string KillerId = "";
        public string Ending = "";
        public string ScreenTitle = "";
        public string ScreenSubtitle = "";
        public string ScreenStage = "";
        public string ScreenPanel = "";
        public string LastBoss = "";
        public string LastBossId = "";
        public string EndBosses = "";        // every boss up when she died, separated by commas
        public bool Picture;                 // a picture of the screen was saved beside this file

        // every stat at the end of the run.
        public readonly Dictionary<string, double> Numbers = new Dictionary<string, double>();

        /// <summary>
        /// Saved as whole numbers; on load a parsed 12.9 is truncated to 12.
        /// </summary>
        public readonly Dictionary<string, int> SkullSeconds = new Dictionary<string, int>();
        public readonly Dictionary<string, string> SkullNames = new Dictionary<string, string>();
        public readonly List<RunMap> Maps = new List<RunMap>();
        public readonly List<RunEvent> Events = new List<RunEvent>();
        public readonly List<RunGear> Build = new List<RunGear>();
        public readonly List<RunDamage> Damage = new List<RunDamage>();
        /// <summary>
        /// Saved as a list sorted by amount, largest first; on load a name that appears twice keeps
        /// its last row.
        /// </summary>
        public readonly Dictionary<string, (double, int)> DamageTaken = new Dictionary<string, (double, int)>(); // entity -> amount, hits

        /// <summary>
        /// A missing key returns 0, so callers cannot tell an absent stat from a stored zero.
        /// </summary>
        public double Number(string key) { double v; return Numbers.TryGetValue(key, out v) ? v : 0; }

        // -- save -------------------------------------------------------------

        public string ToJson()
        {
            // Strings go through Q, which writes null as "" before quoting, and doubles go through
            // N with the invariant culture, so the decimal separator is always a point whatever
            // the machine's culture.
            StringBuilder b = new StringBuilder();
            // a newline now and then, so the file is not one long line.
            b.Append("{\n\"format\":").Append(FormatVersion);
            b.Append(",\"id\":").Append(Q(Id)).Append(",\"seed\":").Append(Seed);
            // An Ended left at its default is written as "", which ParseDate turns back into the
            // default, so an unfinished run round-trips; Started is always formatted, even when it
            // is the default.
            b.Append(",\"started\":").Append(Q(Date(Started))).Append(",\"ended\":").Append(Q(Ended == default(DateTime) ? "" : Date(Ended)));
            b.Append(",\"result\":").Append(Q(Result.ToString())).Append(",\"darkMirror\":").Append(DarkMirror ? "true" : "false");
            b.Append(",\"level\":").Append(Level).Append(",\"easy\":").Append(Easy ? "true" : "false").Append(",\"daily\":").Append(Q(Daily));
            b.Append(",\"favourite\":").Append(Favourite ? "true" : "false").Append(",\"shrunk\":").Append(Shrunk ? "true" : "false").Append(",\"mod\":").Append(Q(ModVersion));
            b.Append(",\n\"startPlay\":").Append(StartPlay).Append(",\"endPlay\":").Append(EndPlay);
            b.Append(",\"endChapter\":").Append(Q(EndChapter)).Append(",\"endStage\":").Append(EndStage).Append(",\"endStageName\":").Append(Q(EndStageName));
            b.Append(",\"killer\":").Append(Q(Killer)).Append(",\"killerId\":").Append(Q(KillerId)).Append(",\"ending\":").Append(Q(Ending));
            b.Append(",\"screenTitle\":").Append(Q(ScreenTitle)).Append(",\"screenSubtitle\":").Append(Q(ScreenSubtitle)).Append(",\"screenStage\":").Append(Q(ScreenStage)).Append(",\"screenPanel\":").Append(Q(ScreenPanel));
            b.Append(",\"lastBoss\":").Append(Q(LastBoss)).Append(",\"lastBossId\":").Append(Q(LastBossId)).Append(",\"endBosses\":").Append(Q(EndBosses)).Append(",\"picture\":").Append(Picture ? "true" : "false");

            b.Append(",\n\"numbers\":{");
            // Keys are sorted with ordinal comparison so the same numbers always produce the same
            // text.
            b.Append(string.Join(",", Numbers.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => Q(p.Key) + ":" + N(p.Value)).ToArray()));
            b.Append('}');

            b.Append(",\n\"skullSeconds\":{");
            b.Append(string.Join(",", SkullSeconds.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => Q(p.Key) + ":" + p.Value).ToArray()));
            b.Append("},\"skullNames\":{");
            b.Append(string.Join(",", SkullNames.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => Q(p.Key) + ":" + Q(p.Value)).ToArray()));
            b.Append('}');

            b.Append(",\n\"build\":[");
            b.Append(string.Join(",", Build.Select(g => "\n {\"kind\":" + Q(g.Kind) + ",\"id\":" + Q(g.Id) + ",\"name\":" + Q(g.Name) + ",\"rarity\":" + Q(g.Rarity) + ",\"extra\":" + Q(g.Extra) + ",\"value\":" + g.Value + ",\"step\":" + g.Step + "}").ToArray()));
            b.Append(']');

            b.Append(",\n\"damage\":[");
            b.Append(string.Join(",", Damage.Select(d => "\n {\"group\":" + Q(d.Group) + ",\"name\":" + Q(d.Name) + ",\"amount\":" + N(d.Amount) + ",\"hits\":" + d.Hits + ",\"biggest\":" + N(d.Biggest) + "}").ToArray()));
            b.Append(']');

            b.Append(",\n\"damageTaken\":[");
            // Sorted by amount, largest first.
            b.Append(string.Join(",", DamageTaken.OrderByDescending(p => p.Value.Item1).Select(p => "\n {\"name\":" + Q(p.Key) + ",\"amount\":" + N(p.Value.Item1) + ",\"hits\":" + p.Value.Item2 + "}").ToArray()));
            b.Append(']');

            b.Append(",\n\"maps\":[");
            b.Append(string.Join(",", Maps.Select(m => "\n {\"t\":" + m.T + ",\"chapter\":" + Q(m.Chapter) + ",\"stage\":" + m.Stage + ",\"stageName\":" + Q(m.StageName) + ",\"map\":" + Q(m.Map) + ",\"type\":" + Q(m.Type) + ",\"seconds\":" + m.Seconds + "}").ToArray()));
            b.Append(']');

            b.Append(",\n\"events\":[");
            // Optional keys are left out instead of being written as empty values, which keeps
            // long event lists short.
            b.Append(string.Join(",", Events.Select(e => "\n {\"t\":" + e.T + ",\"kind\":" + Q(e.Kind) + ",\"id\":" + Q(e.Id) + ",\"name\":" + Q(e.Name) + (e.Other.Length > 0 ? ",\"other\":" + Q(e.Other) + ",\"otherName\":" + Q(e.OtherName) : "") + (e.Value != 0 ? ",\"value\":" + e.Value : "") + "}").ToArray()));
            b.Append("]\n}\n");
            return b.ToString();
        }

        public static RunRecord FromJson(string json)
        {
            // Blank text and any parse exception both give null, so callers only need to check one
            // failure value.
            if (string.IsNullOrWhiteSpace(json)) return null;
            Node root;
            try { root = GearDoc.ParseNode(json); } catch (Exception) { return null; }
            return FromNode(root);
        }

        public static RunRecord FromNode(Node n)
        {
            if (n.IsNull) return null;
            string id = n.Str("id");
            if (id == null || id.Length == 0) return null;    // without an id it is not a record

            RunRecord r = new RunRecord();
            r.Id = id;
            r.Seed = (int)n.Num("seed");
            r.Started = ParseDate(n.Str("started"));
            r.Ended = ParseDate(n.Str("ended"));
            // A missing or unknown result falls back to RunResult.Open.
            RunResult res; r.Result = Enum.TryParse(n.Str("result"), out res) ? res : RunResult.Open;
            r.DarkMirror = n.Bool("darkMirror");
            r.Level = (int)n.Num("level");
            r.Easy = n.Bool("easy");
            r.Daily = n.Str("daily") ?? "";
            r.Favourite = n.Bool("favourite");
            r.Shrunk = n.Bool("shrunk");
            r.ModVersion = n.Str("mod") ?? "";
            r.StartPlay = (int)n.Num("startPlay");
            r.EndPlay = (int)n.Num("endPlay");
            r.EndChapter = n.Str("endChapter") ?? "";
            r.EndStage = (int)n.Num("endStage");
            r.EndStageName = n.Str("endStageName") ?? "";
            r.Killer = n.Str("killer") ?? "";
            r.KillerId = n.Str("killerId") ?? "";
            r.Ending = n.Str("ending") ?? "";
            r.ScreenTitle = n.Str("screenTitle") ?? "";
            r.ScreenSubtitle = n.Str("screenSubtitle") ?? "";
            r.ScreenStage = n.Str("screenStage") ?? "";
            r.ScreenPanel = n.Str("screenPanel") ?? "";
            r.LastBoss = n.Str("lastBoss") ?? "";
            r.LastBossId = n.Str("lastBossId") ?? "";
            r.EndBosses = n.Str("endBosses") ?? "";
            r.Picture = n.Bool("picture");

            Node numbers = n.Child("numbers");
            // Only values the parser produced as doubles are kept; entries of any other kind are
            // skipped without error.
            foreach (var kv in numbers.Fields()) { if (kv.Item2 is double) r.Numbers[kv.Item1] = (double)kv.Item2; }

            Node skullSeconds = n.Child("skullSeconds");
            foreach (var kv in skullSeconds.Fields()) { if (kv.Item2 is double) r.SkullSeconds[kv.Item1] = (int)(double)kv.Item2; }
            Node skullNames = n.Child("skullNames");
            foreach (var kv in skullNames.Fields()) { string s = kv.Item2 as string; if (s != null) r.SkullNames[kv.Item1] = s; }

            foreach (Node g in n.List("build"))
                r.Build.Add(new RunGear { Kind = g.Str("kind") ?? "", Id = g.Str("id") ?? "", Name = g.Str("name") ?? "", Rarity = g.Str("rarity") ?? "", Extra = g.Str("extra") ?? "", Value = (int)g.Num("value"), Step = (int)g.Num("step") });
            foreach (Node d in n.List("damage"))
                r.Damage.Add(new RunDamage { Group = d.Str("group") ?? "", Name = d.Str("name") ?? "", Amount = d.Num("amount"), Hits = (int)d.Num("hits"), Biggest = d.Num("biggest") });
            foreach (Node t in n.List("damageTaken"))
            {
                string name = t.Str("name");
                // Rows without a name are skipped, because the name is the dictionary key.
                if (name != null) r.DamageTaken[name] = (t.Num("amount"), (int)t.Num("hits"));
            }
            foreach (Node m in n.List("maps"))
                r.Maps.Add(new RunMap { T = (int)m.Num("t"), Chapter = m.Str("chapter") ?? "", Stage = (int)m.Num("stage"), StageName = m.Str("stageName") ?? "", Map = m.Str("map") ?? "", Type = m.Str("type") ?? "", Seconds = (int)m.Num("seconds") });
            foreach (Node e in n.List("events"))
                r.Events.Add(new RunEvent { T = (int)e.Num("t"), Kind = e.Str("kind") ?? "", Id = e.Str("id") ?? "", Name = e.Str("name") ?? "", Other = e.Str("other") ?? "", OtherName = e.Str("otherName") ?? "", Value = (int)e.Num("value") });
            return r;
        }

        // The same identity, numbers, gear, bosses and death, with no event log, no maps, no damage
        // rows and no picture.
        public RunRecord Shrink()
        {
            // The round trip means the copy shares no lists or dictionaries with this record, but
            // it also passes every double through N, so 1.23456 in Numbers becomes 1.235 in the
            // copy, and dates lose anything finer than a second.
            RunRecord s = FromJson(ToJson()); // deep copy, through the one serialiser there is
            // The roster is rebuilt only from this record's own events; with no boss events,
            // EndBosses, LastBoss and LastBossId keep the values the copy got from the round trip.
            if (Events.Any(e => e.Kind == "boss"))
            {
                // keep the roster of bosses before the events go
                s.EndBosses = string.Join(",", RunPages.EndBossIds(Events).ToArray());
                var last = Events.Last(e => e.Kind == "boss");
                // A LastBossId that is already set takes precedence; the last boss event only
                // fills it when it is empty.
                if (s.LastBossId.Length == 0) { s.LastBossId = last.Id; s.LastBoss = last.Name; }
            }
            s.Events.Clear();
            s.Maps.Clear();
            s.Damage.Clear();
            s.DamageTaken.Clear();
            // Set after the round trip, so a shrunk copy always reports no picture and no trace,
            // whatever this record says.
            s.Picture = false;
            s.Shrunk = true;
            return s;
        }

        // The compact form of this run, keeping its own shrunk and picture flags.
        public RunRecord Summary()
        {
            // Puts back the two flags Shrink overwrote, so a summary of a full record still
            // reports Shrunk false and keeps its Picture flag.
            RunRecord s = Shrink();
            s.Shrunk = Shrunk;
            s.Picture = Picture;
            return s;
        }

        /// <summary>
        /// Has a resolution of one second, so two runs started in the same second get the same id;
        /// dashes and an underscore stand in for colons because the id also names the file.
        /// </summary>
        public static string IdFor(DateTime start) { return start.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture); }

        static string Q(string s) { return LogJson.Quote(s ?? ""); }
        /// <summary>
        /// At most three decimals with trailing zeros dropped: 2.5 gives "2.5", 3.0 gives "3" and
        /// 0.0004 gives "0".
        /// </summary>
        static string N(double v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }
        static string Date(DateTime d) { return d.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Accepts only the exact pattern that Date writes; anything else, including "", gives
        /// default(DateTime), and with DateTimeStyles.None the parsed value has an unspecified
        /// Kind.
        /// </summary>
        static DateTime ParseDate(string s) { DateTime d; return DateTime.TryParseExact(s ?? "", "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? d : default(DateTime); }
    }

    /// Damage totals as the meter sees them, gathered until the run ends and written out then.
    public sealed class RunDamageCounter
    {
        /// <summary>
        /// Keyed by the pair of group and name, so the same name under two groups counts as two
        /// separate rows.
        /// </summary>
        readonly Dictionary<(GearGroup, string), GearTotal> _byGear = new Dictionary<(GearGroup, string), GearTotal>();

        /// <summary>
        /// Each call counts as one hit; the first call for a pair creates its total, and Biggest is
        /// replaced only by a strictly larger amount.
        /// </summary>
        public void Add(GearGroup group, string name, double amount)
        {
            GearTotal g;
            if (!_byGear.TryGetValue((group, name), out g)) _byGear[(group, name)] = g = new GearTotal();
            g.Amount += amount; g.Hits++;
            if (amount > g.Biggest) g.Biggest = amount;
        }

        /// Replaces the totals with the saved rows.
        public void Load(IEnumerable<RunDamage> rows)
        {
            // Clears first, so loading replaces the current totals instead of adding to them; when
            // two rows have the same group and name, the later one wins.
            _byGear.Clear();
            foreach (var r in rows)
            {
                GearGroup group;
                if (Enum.TryParse(r.Group, out group)) _byGear[(group, r.Name)] = new GearTotal { Amount = r.Amount, Hits = r.Hits, Biggest = r.Biggest };
            }
        }

        public List<RunDamage> Rows()
        {
            // Ordered by the GearGroup enum's underlying value, then by amount, largest first
            // within each group.
            return _byGear.OrderBy(p => p.Key.Item1).ThenByDescending(p => p.Value.Amount)
                .Select(p => new RunDamage { Group = p.Key.Item1.ToString(), Name = p.Key.Item2, Amount = p.Value.Amount, Hits = p.Value.Hits, Biggest = p.Value.Biggest })
                .ToList();
        }
    }
}
