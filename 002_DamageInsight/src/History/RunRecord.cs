/*
 * Keeps a self-contained record of one game run: its result, play times, the maps passed, timed
 * events, the final build, damage dealt per item and damage taken per attacker. ToJson writes the
 * record as JSON by hand, in a fixed field order, and sorts dictionary keys ordinally. FromJson
 * parses that text with GearDoc.ParseNode, and FromNode rebuilds a record from it, turning missing
 * strings into "". Shrink and Summary copy a record by a JSON round trip and then drop the bulky
 * lists. RunDamageCounter sums damage per group and name while a run is played, and it converts
 * those sums to and from RunDamage rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using DamageInsight.Describe;
using DamageInsight.Recording;

namespace DamageInsight.History {
    /// <summary>
    /// How a run ended. Saved by name, so names must not change; the default (0) is a run still
    /// being played.
    /// </summary>
    public enum RunResult {
        /// <summary>
        /// FromNode reads back the name that ToJson writes, using Enum.TryParse. Any other text,
        /// including a missing field, becomes Unknown, so renaming a member would turn older files
        /// into Unknown.
        /// </summary>
        InProgress,
        Ending,                                 // won: an ending screen
        Death,
        Abandoned,                              // back in the castle without an end screen
        Unknown,                                // a file whose result could not be read
    }

    /// <summary>
    /// Something that happened during a run: a relic taken, an upgrade, a blessing, a merge...
    /// </summary>
    public sealed class RunEvent {
        public int T;                           // seconds into the run
        /// <summary>
        /// Shrink treats events whose Kind is "boss" as boss fights when it works out LastBoss and
        /// EndBosses.
        /// </summary>
        public string Kind = "";
        public string Id = "";
        public string Name = "";
        /// <summary>
        /// ToJson writes other and otherName only when Other is non-empty, and it writes value only
        /// when Value is non-zero. FromNode reads missing ones back as "" and 0, so nothing is lost
        /// on the round trip.
        /// </summary>
        public string Other = "";
        public string OtherName = "";
        public int Value;
    }

    /// <summary>
    /// One map the run went through.
    /// </summary>
    public sealed class RunMap {
        public int T;                           // seconds into the run when the map was entered
        public string Chapter = "";
        public int Stage;
        public string StageName = "";
        public string Map = "";
        public string Type = "";
        public int Seconds;                     // stopwatch time
        /// <summary>
        /// ToJson writes lost, hits and kills only for tracked maps. FromNode sets Tracked from
        /// whether a "kills" field is present, so that field decides tracking on load.
        /// </summary>
        public bool Tracked;                    // whether this entry has hit totals
        public double Lost;                     // HP taken there
        public int Hits;
        /// <summary>
        /// Flawless also needs at least one kill, so a tracked map left with 0 kills and 0 HP lost
        /// does not count.
        /// </summary>
        public int Kills;

        /// <summary>Entered and left without losing a point. Always false for maps without hit totals.</summary>
        public bool Flawless => Tracked && Kills > 0 && Lost <= 0;
    }

    /// <summary>
    /// One piece of the build a run ended with.
    /// </summary>
    public sealed class RunGear {
        public string Kind = "";
        public string Id = "";
        public string Name = "";
        public string Rarity = "";
        public string Extra = "";
        public int Value;
        public int Step;
    }

    /// <summary>
    /// Damage dealt by one named thing over a run.
    /// </summary>
    public sealed class RunDamage {
        /// <summary>
        /// Holds a GearGroup name as text. RunDamageCounter.Load drops rows whose Group is not a
        /// valid name.
        /// </summary>
        public string Group = "";
        public string Name = "";
        public double Amount;
        public int Hits;
        public double Biggest;
    }

    /// <summary>
    /// A self-contained record of a finished run.
    /// </summary>
    public sealed class RunRecord {
        /// <summary>
        /// Written as the "format" field of every saved record.
        /// </summary>
        public const int FormatVersion = 1;

        /// <summary>
        /// FromNode rejects a record whose id is missing or empty. IdFor builds the usual
        /// year-month-day_hour-minute-second form, in which ordinal string order follows time
        /// order.
        /// </summary>
        public string Id = "";                  // timestamp of when the run started
        public int Seed;
        public DateTime Started;
        /// <summary>
        /// Dates are saved to the whole second with no time zone. A default Ended is written as "",
        /// which ParseDate turns back into default.
        /// </summary>
        public DateTime Ended;
        public string Daily = "";
        public RunResult Result;
        public bool DarkMirror;
        public int Level;
        public bool Easy;
        public string ModVersion = "";

        public bool Favourite;
        public bool Shrunk;                     // event list / damage rows were removed

        /// <summary>Seconds into the run the stopwatch started.</summary>
        public int StartPlay;

        /// <summary>Last stopwatch reading of the run.</summary>
        public int EndPlay;

        /// <summary>Stopwatch seconds between the start and the end of play.</summary>
        public int PlaySeconds => Math.Max(0, EndPlay - StartPlay);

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
        /// <summary>
        /// Shrink fills LastBoss and LastBossId from the last boss event, but only when LastBossId
        /// is still empty.
        /// </summary>
        public string LastBoss = "";
        public string LastBossId = "";
        public string EndBosses = "";           // comma separated boss IDs

        /// <summary>
        /// Values are saved with at most three decimals, so 1.23456 reloads as 1.235.
        /// </summary>
        public readonly Dictionary<string, double> Numbers = new Dictionary<string, double>();
        public readonly List<RunMap> Maps = new List<RunMap>();
        public readonly List<RunEvent> Events = new List<RunEvent>();
        /// <summary>
        /// Saved as JSON numbers and read back through a double, so any fraction would be cut off
        /// toward zero.
        /// </summary>
        public readonly Dictionary<string, int> SkullSeconds = new Dictionary<string, int>();
        public readonly Dictionary<string, string> SkullNames = new Dictionary<string, string>();
        public readonly List<RunGear> Build = new List<RunGear>();
        public readonly List<RunDamage> Damage = new List<RunDamage>();
        /// <summary>
        /// Each key holds one attacker, with a total amount and hit count. Shrink empties this
        /// along with the other per-run lists.
        /// </summary>
        public readonly Dictionary<string, (double Amount, int Hits)> DamageTaken = new Dictionary<string, (double, int)>(); // per attacker

        /// <summary>The companion player's part of a shared run, or null.</summary>
        public CoopRunRecord Coop;

        public bool Picture;                    // a screenshot was attached

        /// <summary>
        /// A missing key reads as 0, so callers cannot tell an absent number from a zero.
        /// </summary>
        public double Number(string key) => Numbers.TryGetValue(key, out double v) ? v : 0;

        // ---- JSON ------------------------------------------------------------

        /// <summary>
        /// <paramref name="withCoop"/> false leaves the companion data out.
        /// </summary>
        public string ToJson(bool withCoop = true) {
            // Q escapes every string through LogJson.Quote and writes null as "". N and Date use
            // the invariant culture, so the output does not depend on the machine's locale.
            StringBuilder sb = new StringBuilder();
            sb.Append("{\n");
            sb.Append($"\"format\":{FormatVersion},\"id\":{Q(Id)},\"seed\":{Seed},\"started\":{Q(Date(Started))},");
            // Started is always written, even when it is default. Ended is left empty until the
            // run has an end time.
            sb.Append($"\"ended\":{Q(Ended == default ? "" : Date(Ended))},");
            sb.Append($"\"result\":{Q(Result.ToString())},\"darkMirror\":{(DarkMirror ? "true" : "false")},\"level\":{Level},\"easy\":{(Easy ? "true" : "false")},");
            sb.Append($"\"daily\":{Q(Daily)},\"favourite\":{(Favourite ? "true" : "false")},\"shrunk\":{(Shrunk ? "true" : "false")},\"mod\":{Q(ModVersion)},\n");
            sb.Append($"\"startPlay\":{StartPlay},\"endPlay\":{EndPlay},\"endChapter\":{Q(EndChapter)},\"endStage\":{EndStage},\"endStageName\":{Q(EndStageName)},");
            sb.Append($"\"killer\":{Q(Killer)},\"killerId\":{Q(KillerId)},\"ending\":{Q(Ending)},");
            sb.Append($"\"screenTitle\":{Q(ScreenTitle)},\"screenSubtitle\":{Q(ScreenSubtitle)},\"screenStage\":{Q(ScreenStage)},\"screenPanel\":{Q(ScreenPanel)},");
            sb.Append($"\"lastBoss\":{Q(LastBoss)},\"lastBossId\":{Q(LastBossId)},\"endBosses\":{Q(EndBosses)},\"picture\":{(Picture ? "true" : "false")}");

            sb.Append(",\n\"numbers\":{");
            // Ordinal key order makes the text for a record the same whatever order its
            // dictionaries hold their entries in.
            sb.Append(string.Join(",", Numbers.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => $"{Q(p.Key)}:{N(p.Value)}")));
            sb.Append('}');

            sb.Append(",\n\"skullSeconds\":{");
            sb.Append(string.Join(",", SkullSeconds.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => $"{Q(p.Key)}:{p.Value}")));
            sb.Append("},\"skullNames\":{");
            sb.Append(string.Join(",", SkullNames.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => $"{Q(p.Key)}:{Q(p.Value)}")));
            sb.Append('}');

            sb.Append(",\n\"build\":[");
            // Build and Damage are written in list order. FromNode appends in the same order, so
            // order survives a reload.
            sb.Append(string.Join(",", Build.Select(g => $"\n {{\"kind\":{Q(g.Kind)},\"id\":{Q(g.Id)},\"name\":{Q(g.Name)},\"rarity\":{Q(g.Rarity)},\"extra\":{Q(g.Extra)},\"value\":{g.Value},\"step\":{g.Step}}}")));
            sb.Append(']');

            sb.Append(",\n\"damage\":[");
            sb.Append(string.Join(",", Damage.Select(d => $"\n {{\"group\":{Q(d.Group)},\"name\":{Q(d.Name)},\"amount\":{N(d.Amount)},\"hits\":{d.Hits},\"biggest\":{N(d.Biggest)}}}")));
            sb.Append(']');

            sb.Append(",\n\"damageTaken\":[");
            // Damage taken is written largest amount first. Equal amounts keep the dictionary's
            // order.
            sb.Append(string.Join(",", DamageTaken.OrderByDescending(p => p.Value.Amount)
                .Select(p => $"\n {{\"name\":{Q(p.Key)},\"amount\":{N(p.Value.Amount)},\"hits\":{p.Value.Hits}}}")));
            sb.Append(']');

            sb.Append(",\n\"maps\":[");
            sb.Append(string.Join(",", Maps.Select(m => $"\n {{\"t\":{m.T},\"chapter\":{Q(m.Chapter)},\"stage\":{m.Stage},\"stageName\":{Q(m.StageName)},\"map\":{Q(m.Map)},\"type\":{Q(m.Type)},\"seconds\":{m.Seconds}"
                + (m.Tracked ? $",\"lost\":{N(m.Lost)},\"hits\":{m.Hits},\"kills\":{m.Kills}" : "") + "}")));
            sb.Append(']');

            sb.Append(",\n\"events\":[");
            sb.Append(string.Join(",", Events.Select(e => $"\n {{\"t\":{e.T},\"kind\":{Q(e.Kind)},\"id\":{Q(e.Id)},\"name\":{Q(e.Name)}"
                + (e.Other.Length > 0 ? $",\"other\":{Q(e.Other)},\"otherName\":{Q(e.OtherName)}" : "")
                + (e.Value != 0 ? $",\"value\":{e.Value}" : "") + "}")));
            sb.Append(']');

            // The companion part gets this record passed in. With withCoop false there is no
            // "coop" field, and FromNode then leaves Coop null.
            if (withCoop && Coop != null)
                sb.Append(",\n\"coop\":" + Coop.ToJson(this));

            sb.Append("\n}\n");
            return sb.ToString();
        }

        /// <summary>
        /// Returns null for blank text, for text GearDoc.ParseNode cannot parse, and for anything
        /// FromNode rejects, so callers must handle null.
        /// </summary>
        public static RunRecord FromJson(string json) {
            if (string.IsNullOrWhiteSpace(json)) return null;
            Node n;
            try { n = GearDoc.ParseNode(json); } catch (Exception) { return null; }
            return FromNode(n);
        }

        public static RunRecord FromNode(Node n) {
            if (n.IsNull) return null;
            string id = n.Str("id");
            // A record without an id is treated as unreadable and returns null rather than a
            // record with empty fields.
            if (string.IsNullOrEmpty(id)) return null;

            RunRecord r = new RunRecord {
                Id = id,
                Seed = (int)n.Num("seed"),
                Started = ParseDate(n.Str("started")),
                Ended = ParseDate(n.Str("ended")),
                Result = Enum.TryParse(n.Str("result"), out RunResult rr) ? rr : RunResult.Unknown,
                DarkMirror = n.Bool("darkMirror"),
                Level = (int)n.Num("level"),
                Easy = n.Bool("easy"),
                Daily = n.Str("daily") ?? "",
                Favourite = n.Bool("favourite"),
                Shrunk = n.Bool("shrunk"),
                ModVersion = n.Str("mod") ?? "",

                StartPlay = (int)n.Num("startPlay"),
                EndPlay = (int)n.Num("endPlay"),
                EndChapter = n.Str("endChapter") ?? "",
                EndStage = (int)n.Num("endStage"),
                EndStageName = n.Str("endStageName") ?? "",
                Killer = n.Str("killer") ?? "",
                KillerId = n.Str("killerId") ?? "",
                Ending = n.Str("ending") ?? "",
                ScreenTitle = n.Str("screenTitle") ?? "",
                ScreenSubtitle = n.Str("screenSubtitle") ?? "",
                ScreenStage = n.Str("screenStage") ?? "",
                ScreenPanel = n.Str("screenPanel") ?? "",
                LastBoss = n.Str("lastBoss") ?? "",
                LastBossId = n.Str("lastBossId") ?? "",
                EndBosses = n.Str("endBosses") ?? "",
                Picture = n.Bool("picture")
            };

            Node numbers = n.Child("numbers");
            // Only numeric values are kept and any other value type is skipped. A repeated key
            // keeps its last value.
            foreach (var (key, value) in numbers.Fields()) if (value is double d) r.Numbers[key] = d;

            Node skulls = n.Child("skullSeconds");
            foreach (var (key, value) in skulls.Fields()) if (value is double d) r.SkullSeconds[key] = (int)d;
            Node skullNames = n.Child("skullNames");
            // Only string values are kept, so a name stored as a number or other value is dropped.
            foreach (var (key, value) in skullNames.Fields()) if (value is string s) r.SkullNames[key] = s;

            foreach (Node g in n.List("build"))
                r.Build.Add(new RunGear {
                    Kind = g.Str("kind") ?? "", Id = g.Str("id") ?? "", Name = g.Str("name") ?? "",
                    Rarity = g.Str("rarity") ?? "", Extra = g.Str("extra") ?? "", Value = (int)g.Num("value"), Step = (int)g.Num("step")
                });

            foreach (Node d in n.List("damage"))
                r.Damage.Add(new RunDamage {
                    Group = d.Str("group") ?? "", Name = d.Str("name") ?? "",
                    Amount = d.Num("amount"), Hits = (int)d.Num("hits"), Biggest = d.Num("biggest")
                });

            foreach (Node d in n.List("damageTaken"))
                if (d.Str("name") is string dn) r.DamageTaken[dn] = (d.Num("amount"), (int)d.Num("hits"));

            foreach (Node m in n.List("maps"))
                r.Maps.Add(new RunMap {
                    T = (int)m.Num("t"), Chapter = m.Str("chapter") ?? "", Stage = (int)m.Num("stage"),
                    StageName = m.Str("stageName") ?? "", Map = m.Str("map") ?? "", Type = m.Str("type") ?? "",
                    Seconds = (int)m.Num("seconds"), Tracked = m.Raw("kills") != null,
                    Lost = m.Num("lost"), Hits = (int)m.Num("hits"), Kills = (int)m.Num("kills")
                });

            foreach (Node e in n.List("events"))
                r.Events.Add(new RunEvent {
                    T = (int)e.Num("t"), Kind = e.Str("kind") ?? "", Id = e.Str("id") ?? "", Name = e.Str("name") ?? "",
                    Other = e.Str("other") ?? "", OtherName = e.Str("otherName") ?? "", Value = (int)e.Num("value")
                });

            // CoopRunRecord.FromNode receives the record being built, which is passed as the
            // parent.
            if (n.Has("coop"))
                r.Coop = CoopRunRecord.FromNode(n.Child("coop"), r);

            return r;
        }

        /// <summary>
        /// A copy without the event list, maps, damage rows and picture, marked as shrunk.
        /// The bosses at the end of the run are worked out from the events before they go.
        /// </summary>
        public RunRecord Shrink() {
            // Round-trip through JSON rather than a hand list of fields.
            RunRecord r = FromJson(ToJson());
            // Boss data is taken from this record's own events before the copy's events are
            // cleared. EndBosses is replaced whenever there is any boss event.
            if (Events.Any(e => e.Kind == "boss")) {
                r.EndBosses = string.Join(",", RunPages.EndBossIds(Events));
                RunEvent last = Events.Last(e => e.Kind == "boss");
                if (r.LastBossId.Length == 0) { r.LastBossId = last.Id; r.LastBoss = last.Name; }
            }
            // Build, Numbers and the skull tables stay in the copy. Only per-run detail is
            // dropped.
            r.Events.Clear();
            r.Maps.Clear();
            r.Damage.Clear();
            r.DamageTaken.Clear();
            r.Picture = false;
            r.Shrunk = true;
            // The companion part is shrunk against the new record, not this one.
            if (r.Coop != null) r.Coop = r.Coop.Shrink(r);
            return r;
        }

        /// <summary>Like <see cref="Shrink"/>, but keeps this record's shrunk and picture flags.</summary>
        public RunRecord Summary() {
            // Shrink always sets Shrunk to true and Picture to false. Copying this record's flags
            // back lets a summary of a full record still show that it is full and has a
            // screenshot.
            RunRecord r = Shrink();
            r.Shrunk = Shrunk;
            r.Picture = Picture;
            // The companion part that Shrink produced is passed through its own Summary, so it
            // gets the same treatment.
            r.Coop = r.Coop?.Summary();
            return r;
        }

        /// <summary>A filesystem-safe, comparable id taken from when the run started.</summary>
        public static string IdFor(DateTime start) =>
            start.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture);

        // ---- plumbing --------------------------------------------------------

        static string Q(string s) => LogJson.Quote(s ?? "");

        /// <summary>
        /// Keeps up to three decimals and drops trailing zeros, so 12.34567 gives "12.346" and 5
        /// gives "5".
        /// </summary>
        static string N(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
        /// <summary>
        /// Milliseconds and the DateTime kind are not saved.
        /// </summary>
        static string Date(DateTime d) => d.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        /// <summary>
        /// Only the exact pattern Date writes is accepted. Anything else, including null or "",
        /// gives default.
        /// </summary>
        static DateTime ParseDate(string s) =>
            DateTime.TryParseExact(s ?? "", "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d) ? d : default;
    }

    /// <summary>
    /// Accumulates damage per named thing across one run.
    /// </summary>
    public sealed class RunDamageCounter {
        /// <summary>
        /// Totals are keyed by group and name together, so the same name in two groups is counted
        /// twice, once per group.
        /// </summary>
        readonly Dictionary<(GearGroup Group, string Name), GearTotal> _byGear = new Dictionary<(GearGroup, string), GearTotal>();

        public void Add(GearGroup group, string name, double amount) {
            // A total is created on the first hit for a pair. Two hits of 10 and 25 add 35 to
            // Amount and 2 to Hits, and Biggest becomes 25 if it was lower.
            if (!_byGear.TryGetValue((group, name), out GearTotal t)) _byGear[(group, name)] = t = new GearTotal();
            t.Amount += amount;
            t.Hits++;
            if (amount > t.Biggest) t.Biggest = amount;
        }

        public void Load(IEnumerable<RunDamage> rows) {
            // Load replaces every total rather than merging. Rows whose Group does not parse are
            // dropped, and a repeated pair keeps its last row.
            _byGear.Clear();
            foreach (RunDamage d in rows)
                if (Enum.TryParse(d.Group, out GearGroup g))
                    _byGear[(g, d.Name)] = new GearTotal { Amount = d.Amount, Hits = d.Hits, Biggest = d.Biggest };
        }

        /// <summary>
        /// Rows are ordered by the numeric value of GearGroup, then by amount from largest to
        /// smallest within each group.
        /// </summary>
        public List<RunDamage> Rows() => _byGear
            .OrderBy(p => p.Key.Group).ThenByDescending(p => p.Value.Amount)
            .Select(p => new RunDamage { Group = p.Key.Group.ToString(), Name = p.Key.Name, Amount = p.Value.Amount, Hits = p.Value.Hits, Biggest = p.Value.Biggest })
            .ToList();
    }
}
