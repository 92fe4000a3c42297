/*
 * Folds a list of run records into one summary. Of drops null runs and in-progress runs, applies
 * the Dark Mirror filter, and walks the remaining runs from oldest to newest. For each run it adds
 * to the totals, updates best-run records, and updates the tallies for skulls, end bosses, Dark
 * Mirror levels, killers and death places. Each tally is built in a dictionary keyed by id and
 * copied into its public list, sorted, once every run has been read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DamageInsight.History
{
    // Which runs the records count: all of them (the default), only normal runs, or only Dark Mirror ones.
    public enum RecordFilter
    {
        All,
        Normal,
        DarkMirror,
    }

    // The body of your runs: every recorded run folded into one picture.
    public sealed class RunRecords
    {
        /// <summary>
        /// Set only by Of, to the filter the totals were built with.
        /// </summary>
        public RecordFilter Filter;

        /// <summary>
        /// Every kept run is counted in exactly one of Wins, Deaths or Abandoned; any result other
        /// than an ending or a death counts as abandoned.
        /// </summary>
        public int Runs, Wins, Deaths, Abandoned;
        public long PlaySeconds;

        public double Kills, EliteKills, BossKills, AdventurerKills;
        public double Damage, Taken, Healed;
        public double Gold, DarkQuartz, Bones;
        /// <summary>
        /// HealsMissed and HealthMissed are summed only over the runs that recorded healsMissed,
        /// and RunsWithHeals counts those runs, so an average must divide by RunsWithHeals rather
        /// than Runs.
        /// </summary>
        public double Swaps, Revives, HealsMissed, HealthMissed;
        public int RunsWithHeals;

        /// <summary>
        /// Abandoned runs are left out: 3 wins, 1 death and 5 abandoned runs give 0.75. With no
        /// wins or deaths the rate is 0.
        /// </summary>
        public double WinRate => Wins + Deaths > 0 ? (double)Wins / (Wins + Deaths) : 0;
        // Your oldest run, not your oldest won run.
        public DateTime Since;

        /// <summary>
        /// The value a record reached and the run that reached it; a record stays null until some
        /// run qualifies.
        /// </summary>
        public sealed class Best
        {
            public double Value;
            public RunRecord Run;
        }
        /// <summary>
        /// Only FastestWin prefers lower values. HighestLevelWon looks only at Dark Mirror wins.
        /// Because runs are read oldest first and comparisons are strict, the earliest run keeps a
        /// tied record.
        /// </summary>
        public Best FastestWin, HighestLevelWon, MostDamage, BiggestHit, MostKills, LongestRun;

        // How long each skull was carried across runs, and how many runs it was held at the win.
        public sealed class SkullTally
        {
            public string Id = "", Name = "";
            public int Runs, Seconds, Wins;
        }
        public readonly List<SkullTally> Skulls = new List<SkullTally>();
        public int SkullSeconds => Skulls.Sum(s => s.Seconds);

        // The bosses a run can end on, each listed once.
        public readonly List<BossTally> Bosses = new List<BossTally>();

        /// <summary>
        /// Defeated counts kept runs whose end bosses include this id; KilledYou counts deaths
        /// whose killer maps to this boss.
        /// </summary>
        public sealed class BossTally
        {
            public string Id = "";
            public int Defeated, KilledYou;
        }

        public sealed class Tally
        {
            public string Id = "", Name = "";
            public int Count;
        }
        public readonly List<Tally> Killers = new List<Tally>();
        public readonly List<Tally> Places = new List<Tally>();
        public readonly List<LevelTally> Levels = new List<LevelTally>();

        public sealed class LevelTally
        {
            /// <summary>
            /// FastestWin stays 0 until a won run with valid timing is seen.
            /// </summary>
            public int Level, Runs, Wins, FastestWin;
        }

        public static bool Fits(RunRecord r, RecordFilter filter)
        {
            switch (filter)
            {
                case RecordFilter.Normal:     return !r.DarkMirror;
                case RecordFilter.DarkMirror: return r.DarkMirror;
                default:                      return true;
            }
        }

        public static RunRecords Of(IEnumerable<RunRecord> runs, RecordFilter filter = RecordFilter.All)
        {
            // Null entries are dropped before anything else reads them.
            var all = runs.Where(r => r != null).ToList();
            var records = new RunRecords { Filter = filter };
            if (all.Count > 0)
                records.Since = all.Min(r => r.Started);

            // Sorting by start time, then by ordinal Id, makes ties in the records and the later
            // name overwrites deterministic.
            var kept = all
                .Where(r => r.Result != RunResult.InProgress && Fits(r, filter))
                .OrderBy(r => r.Started).ThenBy(r => r.Id, StringComparer.Ordinal).ToList();

            var skulls = new Dictionary<string, SkullTally>();
            // Every end boss is listed from the start, even one never met.
            var bosses = new Dictionary<string, BossTally>();
            // Several end-boss entries can name the same boss, so each boss is added only once.
            foreach (var (_, boss) in RunPages.EndBosses)
                if (!bosses.ContainsKey(boss))
                    records.Bosses.Add(bosses[boss] = new BossTally { Id = boss });
            var killers = new Dictionary<string, Tally>();
            var places = new Dictionary<string, Tally>();
            var levels = new Dictionary<int, RunRecords.LevelTally>();

            foreach (var r in kept)
            {
                var won = r.Result == RunResult.Ending;
                // A run that joined late, or has no play time, is left out of every timing record.
                var onTime = r.Number("joinedLate") <= 0 && r.PlaySeconds > 0;

                records.Runs++;
                if (won) records.Wins++; else if (r.Result == RunResult.Death) records.Deaths++; else records.Abandoned++;
                records.PlaySeconds += r.PlaySeconds;

                records.Kills += r.Number("kills");
                records.EliteKills += r.Number("eliteKills");
                records.BossKills += r.Number("bossKills");
                records.AdventurerKills += r.Number("adventurerKills");
                records.Damage += r.Number("totalDamage");
                records.Taken += r.Number("damageTaken");
                records.Healed += r.Number("healed");
                records.Gold += r.Number("gold");
                records.DarkQuartz += r.Number("darkQuartz");
                records.Bones += r.Number("bones");
                records.Swaps += r.Number("swaps");
                records.Revives += r.Number("revives");
                // Checks that the key exists rather than its value, so a run that recorded zero
                // missed heals still counts toward RunsWithHeals.
                if (r.Numbers.ContainsKey("healsMissed"))
                {
                    records.RunsWithHeals++;
                    records.HealsMissed += r.Number("healsMissed");
                    records.HealthMissed += r.Number("healthMissed");
                }

                // A joined co-op run's timer counted from someone else's start.
                if (won && onTime)
                    Better(ref records.FastestWin, r.PlaySeconds, r, true);
                if (won && r.DarkMirror)
                    if (records.HighestLevelWon == null || r.Level > records.HighestLevelWon.Value)
                        records.HighestLevelWon = new Best { Value = r.Level, Run = r };
                // The value passed to Better is also the one compared later, so a run without a
                // stat (0) never sets that record.
                Better(ref records.MostDamage, r.Number("totalDamage"), r);
                Better(ref records.BiggestHit, r.Number("bestDamage"), r);
                Better(ref records.MostKills, r.Number("kills"), r);
                if (onTime)
                    Better(ref records.LongestRun, r.PlaySeconds, r);

                // Every skull carried for some time this run, plus the one held at the end even
                // if it has no seconds of its own.
                {
                    // The skull held at the end is the first skull entry in the build whose Extra
                    // starts with "held".
                    var held = r.Build.FirstOrDefault(g => g.Kind == "skull" && g.Extra.StartsWith("held", StringComparison.Ordinal));
                    var ids = r.SkullSeconds.Where(p => p.Value > 0).Select(p => p.Key).ToList();
                    // Adding this id lets a skull that was held at the end with no carried seconds
                    // still count as a run and as a win.
                    if (held != null && !ids.Contains(held.Id)) ids.Add(held.Id);
                    foreach (var id in ids)
                    {
                        if (!skulls.TryGetValue(id, out var tally)) skulls[id] = tally = new SkullTally { Id = id };
                        tally.Runs++;
                        tally.Seconds += r.SkullSeconds.TryGetValue(id, out var s) ? s : 0;
                        // Only the skull held at the end of a won run gets the win.
                        if (won && held?.Id == id) tally.Wins++;
                        // The name the run saw.
                        var named = r.SkullNames.TryGetValue(id, out var said) ? said : held?.Id == id ? held.Name : "";
                        if (named.Length > 0) tally.Name = named;
                    }
                }

                // Counted for every kept run, including deaths; ids not in the end-boss list are
                // ignored.
                foreach (var id in RunPages.EndBossIds(r))
                    if (bosses.TryGetValue(id, out var boss)) boss.Defeated++;

                if (r.DarkMirror)
                {
                    if (!levels.TryGetValue(r.Level, out var level)) levels[r.Level] = level = new RunRecords.LevelTally { Level = r.Level };
                    level.Runs++;
                    if (won)
                    {
                        level.Wins++;
                        if (onTime && (level.FastestWin == 0 || r.PlaySeconds < level.FastestWin))
                            level.FastestWin = r.PlaySeconds;
                    }
                }

                if (r.Result == RunResult.Death)
                {
                    if (r.Killer.Length > 0 || r.KillerId.Length > 0)
                    {
                        // Uses the killer id when there is one, otherwise "name:" plus the name,
                        // so a killer known only by name, such as "X", is keyed "name:X" and keeps
                        // an empty Id.
                        var killerKey = r.KillerId.Length > 0 ? r.KillerId : "name:" + r.Killer;
                        if (!killers.TryGetValue(killerKey, out var killerTally)) killers[killerKey] = killerTally = new Tally { Id = r.KillerId };
                        killerTally.Count++;
                        if (r.Killer.Length > 0) killerTally.Name = r.Killer;
                        // A null result means the killer is not an end boss, so no boss tally
                        // changes.
                        var boss = RunPages.EndBossOf(r.KillerId);
                        if (boss != null && bosses.TryGetValue(boss, out var bossTally)) bossTally.KilledYou++;
                    }
                    var place = PlaceKey(r);
                    // Deaths with no chapter and no stage name give an empty key and are not
                    // counted as a place.
                    if (place.Length > 0)
                    {
                        if (!places.TryGetValue(place, out var placeTally)) places[place] = placeTally = new Tally { Id = place };
                        placeTally.Count++;
                        // The place name is overwritten by each matching death, so the newest
                        // run's wording is kept.
                        placeTally.Name = RunPages.Where(r);
                    }
                }
            }

            // Skulls are ordered by seconds, then runs, highest first, with ordinal id as the last
            // tie-break. Levels are ordered highest first.
            records.Skulls.AddRange(skulls.Values.OrderByDescending(s => s.Seconds).ThenByDescending(s => s.Runs).ThenBy(s => s.Id, StringComparer.Ordinal));
            records.Killers.AddRange(killers.Values.OrderByDescending(k => k.Count).ThenBy(k => k.Name, StringComparer.Ordinal));
            records.Places.AddRange(places.Values.OrderByDescending(p => p.Count).ThenBy(p => p.Name, StringComparer.Ordinal));
            records.Levels.AddRange(levels.Values.OrderByDescending(l => l.Level));
            return records;
        }

        // Lower is better where given, higher otherwise.
        static void Better(ref Best best, double value, RunRecord run, bool lower = false)
        {
            // Values of 0 or less never count. With a strict comparison, an equal value later on
            // leaves the earlier run in place.
            if (value <= 0) return;
            if (best == null || (lower ? value < best.Value : value > best.Value))
                best = new Best { Value = value, Run = run };
        }

        // Where a run ended: its chapter, with the Hardmode copies folded into their normal
        // chapter, and the stage; the stage's name when no chapter was recorded.
        public static string PlaceKey(RunRecord r)
        {
            // Example: EndChapter "HardmodeChapter2" at stage 3 gives "Chapter2/3", the same key
            // as a normal Chapter2 death. NormalChapter leaves "HardmodeChapter6" unchanged.
            return r.EndChapter.Length > 0
                ? GameRecords.NormalChapter(r.EndChapter) + "/" + r.EndStage.ToString(CultureInfo.InvariantCulture)
                : r.EndStageName;
        }
    }
}
