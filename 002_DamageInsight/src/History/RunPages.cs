/*
 * Turns a stored run record into the rich-text pages of the run history. Page picks the overview,
 * damage or timeline text for a tab, or hands the party tab to CoopRunPages. Each builder reads
 * the RunRecord and asks a RunLookup for names, titles and codex pages. Shared formatters (Time,
 * N, Short, Readable, vs, vt) and the Ref link builder serve every page, and the result helpers,
 * RowLine and NumbersLine give short texts for a run's row and end screen. No state is kept
 * between calls; two static tables map end-game boss ids and boss body parts to the pages they
 * belong to, and OpenScreen turns an endscreen: link written by the overview back into a loaded
 * run.
 */
using DamageInsight.Achievements;
using DamageInsight.Codex;
using DamageInsight.Lang;
using DamageInsight.Recording;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace DamageInsight.History
{
    // What the history page shows about one run, as rich text for the codex pages.
    public static class RunPages
    {
        /// <summary>
        /// Hex colours dropped into &lt;color=...&gt; tags. ResultColor picks one per result, and
        /// DimColor also tones down the side notes and sub-lines on every page.
        /// </summary>
        public const string WinColor = "#2F6E9E";
        public const string DeathColor = "#9C3B2A";
        public const string DimColor = "#8A7058";
        public const string LiveColor = "#4F7A2A";

        // The game's own result screen texts:
        public const string KeyTitle = "label/gameResult/title";
        /// <summary>
        /// ScreenFor copies one title, one subtitle and one stage key from these into a
        /// ResultScreen. The hardmode subtitle keys are reached only for Dark Mirror runs.
        /// </summary>
        public const string KeySubtitle = "label/gameResult/subTitle";
        public const string KeyHardSubtitle = "label/gameResult/hardmode/subTitle";
        public const string KeyEndingTitle = "label/gameResult/ending/title";
        public const string KeyEndingSubtitle = "label/gameResult/ending/subTitle";
        public const string KeyEndingStage = "label/gameResult/ending/stageName";
        public const string KeyHardEndingFirst = "label/gameResult/ending/hardmode/firstSubTitle";
        public const string KeyHardEnding = "label/gameResult/ending/hardmode/subTitle";
        public const string KeyEmperorEnding = "label/gameResult/ending/emperor/subTitle";
        public const string KeyEmperor10Ending = "label/gameResult/ending/emperor10/subTitle";
        public const string KeyEmperor10Stage = "label/gameResult/ending/emperor10/stageName";

        // The link on a run's page that shows its end screen again: this prefix and the run's id.
        public const string ScreenLink = "endscreen:";

        // Opens the end screen of the run a link names; false when the link is not one, the run
        // is gone or the screen cannot be shown now.
        public static bool OpenScreen(string link)
        {
            // The check is an ordinal prefix test, and everything after the prefix is taken as the
            // run id. For "endscreen:abc", Load receives "abc".
            if (link == null || !link.StartsWith(ScreenLink, StringComparison.Ordinal)) return false;
            var run = RunJournal.Load(link.Substring(ScreenLink.Length));
            // A null from Load means the run is no longer in the journal; otherwise the view's own
            // success flag is returned as is.
            return run != null && DamageInsight.UI.EndScreenView.Open(run);
        }

        /// <summary>
        /// Any result other than the three named ones falls through to the in-progress word.
        /// ResultColor and ResultIcon below use the same order.
        /// </summary>
        public static string ResultWord(RunRecord r) =>
            r.Result == RunResult.Ending ? Loc.T("Victory")
            : r.Result == RunResult.Death ? Loc.T("Defeat")
            : r.Result == RunResult.Abandoned ? Loc.T("Abandoned")
            : Loc.T("In progress");

        public static string ResultColor(RunRecord r) =>
            r.Result == RunResult.Ending ? WinColor
            : r.Result == RunResult.Death ? DeathColor
            : r.Result == RunResult.Abandoned ? DimColor
            : LiveColor;

        public static string ResultIcon(RunRecord r) =>
            r.Result == RunResult.Ending ? "pix:crown"
            : r.Result == RunResult.Death ? "pix:bones"
            : r.Result == RunResult.Abandoned ? "pix:flag"
            : "pix:hourglass";

        public static string Mode(RunRecord r)
        {
            // Dark Mirror wins over Rookie when both flags are set. A daily Dark Mirror run at
            // level 3 reads "Daily run · Dark Mirror 3".
            string m = r.DarkMirror ? Loc.F("Dark Mirror {0}", r.Level)
                : r.Easy ? Loc.T("Rookie mode")
                : Loc.T("Normal");
            return r.Daily.Length > 0 ? Loc.T("Daily run") + " · " + m : m;
        }

        // (id, name) of the boss the run ended at, '' when it did not: the killer
        // for a death, for a win r.LastBossId/r.LastBoss or else the last boss
        // event in the ledger.
        public static (string, string) Decider(RunRecord r)
        {
            // A death returns the stored killer pair as is, so both parts may be empty when no
            // killer was recorded.
            if (r.Result == RunResult.Death)
                return (r.KillerId, r.Killer);
            if (r.Result != RunResult.Ending) return ("", "");

            // The recorded id goes through EndBossOf, so a phase id such as "enemy:DarkSkul2"
            // becomes "enemy:DarkSkul1". An id missing from the table is kept unchanged.
            if (r.LastBossId.Length > 0)
                return (EndBossOf(r.LastBossId) ?? r.LastBossId, r.LastBoss);

            // Falls back to the ledger's last boss event; the event's own name is used, and a win
            // with no boss event at all gives empty strings.
            var last = r.Events.LastOrDefault(e => e.Kind == "boss");
            return last != null ? (EndBossOf(last.Id) ?? last.Id, last.Name)
                : ("", "");
        }

        // The result screen a run ended on, in the game's own words.
        //
        //   ending    won the run, false is a death
        //   hardmode  a Dark Mirror run,
        //   level     the Dark Mirror level,
        //   maxLevel  the highest level,
        //   cleared   the highest level beaten before this one,
        //   emperor   killed the emperor.
        public static ResultScreen ScreenFor(bool ending, bool hardmode, int level, int maxLevel,
            int clearedLevel, bool emperorCleared)
        {
            // The finale needs all three: a Dark Mirror run, at the top level, with the emperor
            // beaten. Only then does the panel become "emperor10".
            bool finale = hardmode && level == maxLevel && emperorCleared;

            var screen = new ResultScreen { Panel = finale ? "emperor10" : hardmode ? "hardmode" : "normal" };
            // A death gets the plain title and the normal or hardmode subtitle, with no stage key.
            // YourEnemy marks it as a loss.
            if (!ending)
            {
                screen.Title = KeyTitle;
                screen.Subtitle = hardmode ? KeyHardSubtitle : KeySubtitle;
                screen.YourEnemy = true;
                return screen;
            }

            screen.Title = KeyEndingTitle;
            // Trace for a win: not hardmode gives the ending subtitle. Hardmode with the emperor
            // beaten gives the emperor10 subtitle at level == maxLevel, else the emperor subtitle.
            // Hardmode without the emperor gives the first-clear subtitle only when level is above
            // clearedLevel.
            screen.Subtitle = !hardmode ? KeyEndingSubtitle
                : emperorCleared ? level == maxLevel ? KeyEmperor10Ending : KeyEmperorEnding
                : level > clearedLevel ? KeyHardEndingFirst : KeyHardEnding;
            // Unlike the panel, this test does not look at hardmode: any emperor clear at level ==
            // maxLevel takes the emperor10 stage name.
            screen.Stage = emperorCleared && level == maxLevel ? KeyEmperor10Stage : KeyEndingStage;

            return screen;
        }

        // The result screen a run ended on: as recorded, or worked out from the
        // record when the screen was not kept.
        public static ResultScreen Screen(RunRecord r)
        {
            // A recorded title takes priority over deriving one. An empty recorded panel falls
            // back to "normal", and any non-win result sets YourEnemy.
            if (r.ScreenTitle.Length > 0)
                return new ResultScreen
                {
                    Title = r.ScreenTitle,
                    Subtitle = r.ScreenSubtitle,
                    Stage = r.ScreenStage,
                    Panel = r.ScreenPanel.Length > 0 ? r.ScreenPanel : "normal",
                    YourEnemy = r.Result != RunResult.Ending,
                };

            // The top level is passed as 10 and the cleared level as the run's own level. So level
            // > clearedLevel is false here, and a hardmode win without the emperor gets
            // KeyHardEnding.
            return ScreenFor(r.Result == RunResult.Ending, r.DarkMirror, r.Level, 10, r.Level,
                r.Ending == "emperor");
        }

        // What the player found on the way: skulls, items and quintessences seen,
        // plus those in the build.
        public static (int Skulls, int Items, int Essences) Obtained(RunRecord r) =>
            (
                (int)r.Number("skullsSeen") + r.Build.Count(g => g.Kind == "skull"),
                (int)r.Number("itemsSeen") + r.Build.Count(g => g.Kind == "item"),
                (int)r.Number("essencesSeen") + r.Build.Count(g => g.Kind == "essence")
            );

        // Where the run ended: the stage's name, or the chapter and the stage's
        // number plus one.
        public static string Where(RunRecord r)
        {
            // EndStage is counted from zero, so EndStage 0 in "Chapter2" reads "Chapter 2 · stage
            // 1". A run with neither field set gives "".
            if (r.EndStageName.Length > 0) return r.EndStageName;
            if (r.EndChapter.Length == 0) return "";
            return Loc.F("{0} · stage {1}", ChapterName(r.EndChapter), r.EndStage + 1);
        }

        // The digits of a chapter id, through Loc.F, so translations may move the number.
        public static string ChapterName(string chapter)
        {
            // Every digit anywhere in the id is joined, so "Chapter3" gives "3" and "ch1_2" gives
            // "12". An id with no digits is returned unchanged.
            string digits = new string(chapter.Where(char.IsDigit).ToArray());
            return digits.Length > 0 ? Loc.F("Chapter {0}", digits) : chapter;
        }

        public static string Time(int seconds)
        {
            // Negative inputs are clamped so they print "0:00" instead of a minus sign.
            seconds = Math.Max(0, seconds);
            var t = TimeSpan.FromSeconds(seconds);
            // Hours appear only from one hour on. 3725 seconds gives "1:02:05", and 125 seconds
            // gives "2:05" with unpadded minutes.
            return t.TotalHours >= 1
                ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}"
                : $"{t.Minutes}:{t.Seconds:00}";
        }

        public static string Date(DateTime d)
        {
            // An unset DateTime prints as "" so pages can omit it. The invariant culture keeps the
            // format the same in every language.
            return d == default ? "" : d.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Rounds first and then groups with invariant separators, so 1234.6 becomes "1,235".
        /// Math.Round here rounds halves to even, so 2.5 gives "2".
        /// </summary>
        public static string N(double v) => Math.Round(v).ToString("N0", CultureInfo.InvariantCulture);

        // Large numbers shortened with K/M.
        public static string Short(double v)
        {
            v = Math.Round(v);
            // One decimal is kept only below ten of a unit. 1,234,567 gives "1.2M", 15,000,000
            // gives "15M", 12,345 gives "12.3K" and 150,000 gives "150K". Anything under 10,000
            // goes through N, so 9,999 stays "9,999".
            return v >= 1_000_000 ? (v / 1_000_000).ToString(v >= 10_000_000 ? "0" : "0.#", CultureInfo.InvariantCulture) + "M"
                : v >= 10_000 ? (v / 1_000).ToString(v >= 100_000 ? "0" : "0.#", CultureInfo.InvariantCulture) + "K"
                : N(v);
        }

        // The whole end-game boss id an id belongs to; null when it is not in EndBosses.
        public static string EndBossOf(string id)
        {
            // Null or empty gives null. Otherwise the table is tried in order and the first prefix
            // the id starts with decides.
            if (string.IsNullOrEmpty(id)) return null;
            foreach (var (path, whole) in EndBosses)
                if (id.StartsWith(path, StringComparison.Ordinal))
                    return whole;
            return null;
        }

        // The end-game bosses the run beat, in order, as whole ids, each once.
        public static List<string> EndBossIds(IEnumerable<RunEvent> events)
        {
            var done = new List<string>();
            // Only boss events count, and ids outside EndBosses are skipped. A boss beaten twice
            // keeps the place of its first event.
            foreach (var e in events.Where(e => e.Kind == "boss"))
            {
                string id = EndBossOf(e.Id);
                if (id != null && !done.Contains(id)) done.Add(id);
            }
            return done;
        }

        // For a run whose ledger has no boss events, the record's own list.
        public static List<string> EndBossIds(RunRecord r)
        {
            // The ledger wins whenever it holds any boss event. The stored list is used only when
            // it holds none.
            if (r.Events.Any(e => e.Kind == "boss"))
                return EndBossIds(r.Events);
            // The stored comma list is split as is, with empty pieces dropped, and the ids are not
            // mapped through EndBossOf. An empty string gives an empty list.
            return r.EndBosses.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        public static string BossName(string id, RunLookup look)
        {
            // The lookup's name is used when it has one. Otherwise the part after the first ':' is
            // spaced out, so "enemy:DarkSkul1" reads "Dark Skul1". An id with no ':' is used
            // whole, since IndexOf gives -1.
            if (look.Name(id) is string named) return named;
            return Readable(id.Substring(id.IndexOf(':') + 1));
        }

        /// <summary>
        /// Pairs each end-game boss id of the run with a display name, keeping EndBossIds' order.
        /// </summary>
        public static List<(string Id, string Name)> Bosses(RunRecord r, RunLookup look) =>
            EndBossIds(r).Select(id => (id, BossName(id, look))).ToList();

        // The run row's second line: the bosses beaten for a win, else where it ended.
        public static string RowLine(RunRecord r, RunLookup look)
        {
            // Only a win lists bosses. A win with no known end-game boss falls back to the place,
            // like every other result.
            if (r.Result != RunResult.Ending) return Where(r);
            var bosses = Bosses(r, look);
            return bosses.Count != 0 ? string.Join(" · ", bosses.Select(b => b.Name)) : Where(r);
        }

        // The end screen's numbers line.
        public static string NumbersLine(RunRecord r) =>
            Loc.F("{0} kills", Short(r.Number("kills"))) + "  ·  "
            + Loc.F("{0} damage", Short(r.Number("totalDamage"))) + "  ·  "
            + Loc.F("{0} gold", Short(r.Number("gold")));

        // The run's build: skulls (held ones first), then quintessences, dark
        // abilities and fragments; and the items apart.
        public static (List<RunGear> Main, List<RunGear> Items) Gear(RunRecord r) =>
            (r.Build.Where(g => g.Kind == "skull").OrderBy(g => g.Extra.StartsWith("held") ? 0 : 1).ToList()
                .Concat(r.Build.Where(g => g.Kind == "essence" || g.Kind == "dark" || g.Kind == "fragment")).ToList(),
             r.Build.Where(g => g.Kind == "item").ToList());

        public static string Page(RunRecord r, Tab tab, RunLookup look)
        {
            // Tab.Points has no case of its own, so it lands on the overview together with
            // Tab.Overview.
            switch (tab)
            {
                case Tab.Damage: return DamagePage(r, look);
                case Tab.Timeline: return TimelinePage(r, look);
                case Tab.Party: return CoopRunPages.Party(r, look);
                default: return Overview(r, look);
            }
        }

        /// <summary>
        /// Builds the overview tab top to bottom: how the run ended, notes, bosses, achievements,
        /// build, numbers, stats and dates, then closes the open section.
        /// </summary>
        private static string Overview(RunRecord r, RunLookup look)
        {
            var sb = new StringBuilder();
            sb.Append(PageBlocks.Section(Loc.T("How it went"), ResultIcon(r)));

            string where = Where(r);

            string how;
            switch (r.Result)
            {
                case RunResult.Ending:
                    var decider = Decider(r);
                    // A win names the deciding boss when Decider finds one. Otherwise it is a bare
                    // "Won.".
                    how = decider.Item1.Length > 0
                        ? Loc.F("Won: {0} defeated.", Ref(decider.Item1, decider.Item2, look))
                        : Loc.T("Won.");
                    break;
                case RunResult.Death:
                    // With no killer id, Ref falls back to the spaced-out killer text. With an id,
                    // the lookup's name is used, else the raw stored killer.
                    how = r.Killer.Length > 0
                        ? Loc.F("Killed by {0} in {1}.", Ref(r.KillerId, r.KillerId.Length > 0 ? r.Killer : Readable(r.Killer), look), where)
                        : Loc.F("Died in {0}.", where);
                    break;
                case RunResult.Abandoned:
                    how = Loc.F("Left in {0} (a new run started without an end).", where);
                    break;
                default:
                    how = Loc.F("Still running: {0}.", where);
                    break;
            }
            sb.Append(how).Append('\n');
            // A run that ended on the game's result screen can show that screen again.
            if (r.Result == RunResult.Ending || r.Result == RunResult.Death)
                sb.Append(CodexPages.LinkTo(ScreenLink + r.Id, Loc.T("End screen"))).Append('\n');
            // When the map list is empty, as after a run was shrunk to its summary, the stored
            // "maps" number stands in for the count.
            sb.Append(Loc.F("{0} · {1} maps · {2}", Mode(r), r.Maps.Count > 0 ? r.Maps.Count : (int)r.Number("maps"), Time(r.PlaySeconds))).Append('\n');

            // Each side note appears only when its flag or number is above zero. Numbers missing
            // from the record do not add a line.
            if (r.Number("joinedLate") > 0)
                sb.Append("<color=" + DimColor + ">" + Loc.T("Recorded from the middle of the run on (it started before the run history knew it).") + "</color>\n");
            if (r.Shrunk)
                sb.Append("<color=" + DimColor + ">" + Loc.T("An old run: only its summary is kept (star a run to keep it whole).") + "</color>\n");
            if (r.Number("healsMissed") > 0)
                sb.Append("<color=" + DimColor + ">" + Loc.F("Healing orbs left behind while you were hurt: {0} ({1} health).", N(r.Number("healsMissed")), N(r.Number("healthMissed"))) + "</color>\n");
            if (r.Number("rewards") > 0)
                sb.Append("<color=" + DimColor + ">" + Loc.F("Played with rewards on ({0} quests done, {1} coins earned).", N(r.Number("questsDone")), N(r.Number("coinsEarned"))) + "</color>\n");

            var bosses = Bosses(r, look);
            if (bosses.Count > 0)
            {
                // Each boss gets an icon slot; the second part is the page id only when the codex
                // has a page, else "".
                sb.Append(PageBlocks.Icons(bosses.Select(b => ("codex:" + b.Id, look.HasPage(b.Id) ? b.Id : ""))));
                sb.Append(Loc.F("Bosses defeated: {0}", string.Join(" · ", bosses.Select(b =>
                {
                    string title = look.Title(b.Id);
                    // The boss's title, when the lookup has a non-empty one, follows the linked
                    // name in dim brackets.
                    return Ref(b.Id, b.Name, look) + (title is { Length: > 0 } ? " <color=" + DimColor + ">(" + title + ")</color>" : "");
                })))).Append('\n');
            }

            // Achievements earned in this run, each linking to its page. A daily
            // run shows none.
            var earned = r.Daily.Length > 0 ? new List<string>() : AchievementStore.OfRun(r.Id)
                .Select(e => AchievementCatalog.Get(e.Id))
                .Where(a => a != null)
                .Select(a => CodexPages.LinkTo(AchievementPages.IdOf(a), a.Name))
                .ToList();
            // Entries the catalog returns null for were dropped above, so this list can be shorter
            // than what the store holds for the run.
            if (earned.Count > 0)
                sb.Append(Loc.F("Achievements: {0}", string.Join(" · ", earned))).Append('\n');

            BuildBlock(sb, r, look);

            sb.Append(PageBlocks.Section(Loc.T("Numbers"), "inscription:Arms"));
            // Each pair is label and formatted value. The list is laid out two pairs per line
            // below, so its order decides the columns.
            var stats = new[]
            {
                (Loc.T("Run time"), Time(r.PlaySeconds)),
                (Loc.T("Kills"), N(r.Number("kills"))),
                (Loc.T("Elite kills"), N(r.Number("eliteKills"))),
                (Loc.T("Bosses"), N(r.Number("bossKills"))),
                (Loc.T("Adventurers"), N(r.Number("adventurerKills"))),
                (Loc.T("Damage dealt"), N(r.Number("totalDamage"))),
                (Loc.T("Biggest hit"), N(r.Number("bestDamage"))),
                (Loc.T("Damage taken"), N(r.Number("damageTaken"))),
                (Loc.T("Healed"), N(r.Number("healed"))),
                (Loc.T("Gold earned"), N(r.Number("gold"))),
                (Loc.T("Dark quartz"), N(r.Number("darkQuartz"))),
                (Loc.T("Bones"), N(r.Number("bones"))),
                (Loc.T("Skulls seen"), N(r.Number("skullsSeen"))),
                (Loc.T("Items seen"), N(r.Number("itemsSeen"))),
                (Loc.T("Swaps"), N(r.Number("swaps"))),
                (Loc.T("Revives"), N(r.Number("revives"))),
            }.ToList();
            // The two heal rows depend on the key being present, not on its value. A recorded zero
            // still shows them, unlike the side note above.
            if (r.Numbers.ContainsKey("healsMissed"))
            {
                stats.Add((Loc.T("Heals missed"), N(r.Number("healsMissed"))));
                stats.Add((Loc.T("Health missed"), N(r.Number("healthMissed"))));
            }
            // Pairs side by side.
            for (int i = 0; i < stats.Count; i += 2)
            {
                // <pos=> tags place the first label at the left, its value at 31%, the second
                // label at 52% and its value at 83%. With an odd count, the last line holds one
                // pair.
                sb.Append(stats[i].Item1).Append("<pos=31%>").Append(stats[i].Item2);
                if (i + 1 < stats.Count)
                    sb.Append("<pos=52%>").Append(stats[i + 1].Item1).Append("<pos=83%>").Append(stats[i + 1].Item2);
                sb.Append('\n');
            }

            // The heading depends on whether the run is still going; nothing is added when no stat
            // was recorded.
            string myStats = StatsText(r, look);
            if (myStats.Length > 0)
            {
                sb.Append(PageBlocks.Section(r.Result == RunResult.InProgress ? Loc.T("Stats now") : Loc.T("Stats at the end"),
                    "inscription:Fortress"));
                sb.Append(myStats);
            }

            sb.Append(PageBlocks.Close());
            // The end date is appended only when it was set; the start date prints empty if unset.
            sb.Append("<color=" + DimColor + ">" + Loc.F("Started {0}", Date(r.Started)) +
                (r.Ended != default ? "  ·  " + Loc.F("ended {0}", Date(r.Ended)) : "") + "</color>");
            return sb.ToString();
        }

        // The run's build: the icons, each skull with what it wore, the fragment and the
        // inscriptions. Nothing is added for a run without a build.
        public static void BuildBlock(StringBuilder sb, RunRecord r, RunLookup look)
        {
            // Gear splits the build into main gear and items. Inscriptions fall in neither, so
            // they are read straight from the build further down.
            var (main, rest) = Gear(r);
            if (main.Count + rest.Count > 0)
            {
                sb.Append(PageBlocks.Section(Loc.T("Build"), "inscription:Mutation"));
                if (main.Count > 0) sb.Append(PageBlocks.Icons(main.Select(g => ("codex:" + g.Id, look.HasPage(g.Id) ? g.Id : ""))));
                if (rest.Count > 0) sb.Append(PageBlocks.Icons(rest.Select(g => ("codex:" + g.Id, look.HasPage(g.Id) ? g.Id : ""))));
                foreach (var g in main.Where(g => g.Kind == "skull"))
                {
                    // A skull's Extra holds the worn text after the first '|'. For "held|Some
                    // gear", the skull gets the held tag and ": Some gear" after its name.
                    int cut = g.Extra.IndexOf('|');
                    string worn = cut >= 0 ? g.Extra.Substring(cut + 1) : "";
                    string held = g.Extra.StartsWith("held") ? " <color=" + DimColor + ">(" + Loc.T("held") + ")</color>" : "";
                    sb.Append("<b>" + Ref(g.Id, g.Name, look) + "</b>" + held + (worn.Length > 0 ? ": " + worn : "")).Append('\n');
                }
                foreach (var g in main.Where(g => g.Kind == "fragment"))
                    sb.Append(Loc.F("Fragment: {0}", "<b>" + (look.Name(g.Id) ?? g.Name) + "</b>")).Append('\n');

                // Only inscriptions past step 0 are listed. Each shows its stored value, and an
                // Extra of "tuned" adds the highlighted tag.
                var insc = r.Build.Where(g => g.Kind == "insc" && g.Step > 0).ToList();
                if (insc.Count > 0)
                    sb.Append(string.Join("  ·  ", insc.Select(g => Ref("inscription:" + g.Id, g.Name, look) + " " + g.Value +
                        (g.Extra == "tuned" ? " <color=" + DeathColor + "><b>" + Loc.T("Tuned") + "</b></color>" : "")))).Append('\n');
            }
        }

        // The run's recorded stats, each named by the game where it has a key,
        // else by the fallback; a stat the record lacks is left out.
        private static string StatsText(RunRecord r, RunLookup look)
        {
            // Rows are written in the fixed order of the calls below. Each value is right-aligned
            // at the 62% tab and bold.
            var sb = new StringBuilder();
            void Row(string kind, string gameKey, string fallback, Func<double, string> format)
            {
                // Values are stored under "stat:" plus the kind; a missing kind writes no row at
                // all.
                if (!r.Numbers.TryGetValue("stat:" + kind, out double v)) return;
                // A null game key skips the lookup and always uses the translated fallback. So
                // does a key the lookup cannot name.
                string name = (gameKey != null ? look.StatName(gameKey) : null) ?? Loc.T(fallback);
                sb.Append(name).Append("<pos=62%><b>").Append(format(v)).Append("</b>\n");
            }
            // Multiplier style, for example 1.5 gives "x1.50".
            string X(double v) => "x" + v.ToString("0.00", CultureInfo.InvariantCulture);
            // Worked formats: vs turns 1.25 into "125%". Crit chance goes through vt(v - 1), so
            // 1.05 shows "+5%". Movement speed divides by 5 first, so 5 shows "100%".
            Row("Health", "health", "Health", v => N(v));
            Row("PhysicalAttackDamage", "physicalAttackDamage", "Physical attack", vs);
            Row("MagicAttackDamage", "magicalAttackDamage", "Magic attack", vs);
            Row("AttackDamage", null, "All damage", vs);
            Row("CriticalChance", "criticalChance", "Crit chance", v => vt(v - 1));
            Row("CriticalDamage", "criticalDamage", "Crit damage", X);
            Row("BasicAttackSpeed", "attackSpeed", "Attack speed", vs);
            Row("MovementSpeed", "movementSpeed", "Movement speed", v => vs(v / 5));
            Row("SkillCooldownSpeed", "skillCooldownSpeed", "Skill cooldown speed", vs);
            Row("SwapCooldownSpeed", "swapCooldownSpeed", "Swap cooldown speed", vs);
            Row("EssenceCooldownSpeed", "essenceCooldownSpeed", "Quintessence cooldown speed", vs);
            Row("ChargingSpeed", "chargingSpeed", "Charge speed", vs);
            Row("TakingDamage", "takingDamage", "Damage taken", X);
            Row("BasicAttackDamage", null, "Basic attack damage", vs);
            Row("SkillAttackDamage", null, "Skill damage", vs);
            Row("ProjectileAttackDamage", null, "Projectile damage", vs);
            return sb.ToString();
        }

        // Damage rows merged by group and name; an "Other" row whose origin the
        // lookup knows moves to that gear group.
        public static List<RunDamage> Regroup(IEnumerable<RunDamage> rows, RunLookup look)
        {
            // New objects are always added to merged, so summing into them below leaves the
            // caller's rows unchanged.
            var merged = new List<RunDamage>();
            foreach (var r0 in rows)
            {
                var target = r0;
                // An "Other" row whose name the lookup can trace moves to that gear group. A skull
                // origin is named as that skull's skills, e.g. "Skull: Skills".
                if (r0.Group == "Other" && look.Origin(r0.Name) is { } o)
                    target = new RunDamage
                    {
                        Group = o.Item1.ToString(),
                        Name = o.Item1 == GearGroup.Skulls ? Loc.F("{0}: {1}", o.Item2, Loc.T("Skills")) : o.Item2,
                        Amount = r0.Amount, Hits = r0.Hits, Biggest = r0.Biggest,
                    };
                // Rows match on both group and name. A match adds amount and hits and keeps the
                // larger single hit.
                var ex = merged.FirstOrDefault(m => m.Group == target.Group && m.Name == target.Name);
                if (ex == null) merged.Add(new RunDamage { Group = target.Group, Name = target.Name,
                    Amount = target.Amount, Hits = target.Hits, Biggest = target.Biggest });
                else { ex.Amount += target.Amount; ex.Hits += target.Hits; ex.Biggest = Math.Max(ex.Biggest, target.Biggest); }
            }
            // Groups sort by their GearGroup value; names that do not parse sort after all of them
            // via 99. Within a group, the biggest amount comes first.
            return merged.OrderBy(d => Enum.TryParse(d.Group, out GearGroup g) ? (int)g : 99)
                .ThenByDescending(d => d.Amount).ToList();
        }

        private static string DamagePage(RunRecord r, RunLookup look)
        {
            var sb = new StringBuilder();
            // A shrunk run and a run with no damage either way each get a single line instead of
            // the page.
            if (r.Shrunk || (r.Damage.Count == 0 && r.DamageTaken.Count == 0))
            {
                sb.Append(r.Shrunk
                    ? Loc.T("An old run: only its summary is kept (star a run to keep it whole).")
                    : Loc.T("No damage was recorded in this run."));
                return sb.ToString();
            }

            var rows = Regroup(r.Damage, look);
            // The total and the bar scale come from the regrouped rows. Bars are therefore sized
            // against the largest row on the whole page, not within each group.
            double total = rows.Sum(d => d.Amount);
            double max = rows.Count > 0 ? rows.Max(d => d.Amount) : 0;
            sb.Append(PageBlocks.Section(Loc.F("Damage dealt: {0}", N(total)), "inscription:Arms"));
            // The note appears only when the recorded total is more than 5% above the summed rows.
            // With rows of 100,000, a total of 106,000 shows it and 104,000 does not.
            if (r.Number("totalDamage") > total * 1.05)
                sb.Append("<size=85%><color=" + DimColor + ">" +
                    Loc.F("The health your hits took. The end screen's total damage ({0}) counts every hit in full, also beyond an enemy's last health.",
                        N(r.Number("totalDamage"))) + "</color></size>\n");
            // GroupBy keeps the order in which groups first appear, so Regroup's group order
            // carries over to the page.
            foreach (var g in rows.GroupBy(d => d.Group))
            {
                string name = Enum.TryParse(g.Key, out GearGroup gg) ? GearTable.GroupName(gg) : g.Key;
                sb.Append("<b>" + name + "</b>  <color=" + DimColor + ">" + N(g.Sum(d => d.Amount)) + "</color>").Append('\n');
                foreach (var d in g.OrderByDescending(d => d.Amount))
                {
                    // Share of the summed total with one decimal, e.g. 2,500 of 10,000 gives
                    // "25%". It stays empty if the total is zero.
                    string pct = total > 0 ? (d.Amount / total * 100).ToString("0.#", CultureInfo.InvariantCulture) + "%" : "";
                    string sub = "<size=80%><color=" + DimColor + ">  " +
                        Loc.P("{0} hit", "{0} hits", d.Hits) + " · " + Loc.F("best {0}", N(d.Biggest)) + "</color></size>";
                    sb.Append(PageBlocks.Bar(d.Name + sub, N(d.Amount) + "  (" + pct + ")", max > 0 ? d.Amount / max : 0));
                }
            }
            // What the player took, grouped by what dealt it.
            if (r.DamageTaken.Count > 0)
            {
                // Each entry's value pairs an amount (Item1) with a hit count (Item2). The header
                // total sums the amounts over all stored attackers.
                double taken = r.DamageTaken.Sum(p => p.Value.Item1);
                double most = r.DamageTaken.Max(p => p.Value.Item1);
                sb.Append(PageBlocks.Section(Loc.F("Damage taken: {0}", N(taken)), "pix:heart"));
                // Several stored attacker strings can map to one readable name, such as parts of
                // one boss. These are merged here, summing amounts and hits.
                var grouped = r.DamageTaken
                    .GroupBy(p => AttackerName(p.Key, look.Name))
                    .Select(g => (Name: g.Key, g.Sum(p => p.Value.Item1), g.Sum(p => p.Value.Item2)))
                    .ToList();
                // The bar scale is worked out again over the merged names, so the largest merged
                // attacker fills its bar.
                most = grouped.Count > 0 ? grouped.Max(p => p.Item2) : 0;
                // At most the 15 heaviest attackers are listed, though the header total still
                // counts all of them.
                foreach (var (name, amount, hits) in grouped.OrderByDescending(p => p.Item2).Take(15))
                    sb.Append(PageBlocks.Bar(name + "<size=80%><color=" + DimColor + ">  " +
                        Loc.P("{0} hit", "{0} hits", hits) + "</color></size>", N(amount), most > 0 ? amount / most : 0));
            }
            return sb.ToString();
        }

        private static string TimelinePage(RunRecord r, RunLookup look)
        {
            var sb = new StringBuilder();
            if (r.Shrunk)
            {
                sb.Append(Loc.T("An old run: only its summary is kept (star a run to keep it whole)."));
                return sb.ToString();
            }

            // The skull section is skipped when no skull time was recorded, which also keeps Max
            // below from running on an empty set.
            int totalSkull = r.SkullSeconds.Values.Sum();
            if (totalSkull > 0)
            {
                sb.Append(PageBlocks.Section(Loc.T("Skulls played"), "pix:hourglass"));
                int best = r.SkullSeconds.Values.Max();
                foreach (var p in r.SkullSeconds.OrderByDescending(p => p.Value))
                {
                    // Names come from the lookup first, then from the run's own name table, then
                    // the raw key.
                    string name = look.Name(p.Key) ?? (r.SkullNames.TryGetValue(p.Key, out var n) ? n : p.Key);
                    // Share rounded to whole percent, e.g. 90 of 270 seconds shows "33%". The bar
                    // is measured against the longest-played skull.
                    string pct = (p.Value * 100.0 / totalSkull).ToString("0", CultureInfo.InvariantCulture) + "%";
                    sb.Append(PageBlocks.Bar(name, Time(p.Value) + "  (" + pct + ")", best > 0 ? (double)p.Value / best : 0));
                }
            }

            // Events are sorted by time so they can be walked once alongside the maps, which are
            // used in their stored order.
            var events = r.Events.OrderBy(e => e.T).ToList();
            int i = 0;
            string curChapter = null;
            for (int mi = 0; mi < r.Maps.Count; mi++)
            {
                var m = r.Maps[mi];
                string chapter = m.Chapter + "/" + m.Stage;
                // A header is written only when chapter and stage change, so consecutive maps of
                // one stage share a single section.
                if (chapter != curChapter)
                {
                    curChapter = chapter;
                    string head = m.StageName.Length > 0 ? m.StageName : Loc.F("{0} · stage {1}",
                        ChapterName(m.Chapter), m.Stage + 1);
                    sb.Append(PageBlocks.Section(head, "pix:door"));
                }
                // The next map's start bounds this map's events, and the last map has no bound.
                int next = mi + 1 < r.Maps.Count ? r.Maps[mi + 1].T : int.MaxValue;
                // A map line is written only when the map has a duration. Its time is counted from
                // the run's play start.
                if (m.Seconds > 0)
                    sb.Append(PageBlocks.Line("", "<color=" + DimColor + ">" + Time(m.T - r.StartPlay) + "  " +
                        MapKind(m.Type) + " · " + Time(m.Seconds) + "</color>"));
                // Events before the second map's start all print under the first map, including
                // any before the first map began. The last map takes every event that remains.
                while (i < events.Count && (events[i].T < next || mi == r.Maps.Count - 1))
                {
                    string line = EventLine(events[i], r, look);
                    if (line != null) sb.Append(line);
                    i++;
                }
            }
            // With no maps recorded, the whole ledger prints as one list with no section headers.
            if (r.Maps.Count == 0)
                foreach (var e in events)
                {
                    string line = EventLine(e, r, look);
                    if (line != null) sb.Append(line);
                }
            // Only an empty page gets this note. A page with skull bars but no events does not.
            if (sb.Length == 0) sb.Append(Loc.T("Nothing was recorded in this run yet."));
            return sb.ToString();
        }

        /// <summary>
        /// Only "Npc" and "Special" have their own words; every other type reads as a plain room.
        /// </summary>
        private static string MapKind(string type) => type switch
        {
            "Npc" => Loc.T("Encounter"),
            "Special" => Loc.T("Special room"),
            _ => Loc.T("Room"),
        };

        // A timeline line with its icon; null for the events that print no line.
        public static string EventLine(RunEvent e, RunRecord r, RunLookup look)
        {
            string L(string id) => Ref(id, e.Name, look);
            // Each kind has its own wording, and kinds not listed give null so the caller prints
            // nothing. For "dark", a value of 1 or less reads as bought and 3 reads as "to level
            // 3". "skull" mentions the dropped skull only when Other is set.
            string text = e.Kind switch
            {
                "start" => Loc.F("Started with {0}", L(e.Id)),
                "skull" => e.Other.Length > 0 ? Loc.F("Took {0} (dropped {1})", L(e.Id), Ref(e.Other, e.OtherName, look)) : Loc.F("Took {0}", L(e.Id)),
                "skull-" => Loc.F("Dropped {0}", L(e.Id)),
                "awaken" => Loc.F("{0} awakened into {1}", Ref(e.Other, e.OtherName, look), L(e.Id)),
                "item" or "essence" or "fragment" => Loc.F("Took {0}", L(e.Id)),
                "item-" or "essence-" => Loc.F("Lost {0}", L(e.Id)),
                "item~" or "essence~" => Loc.F("{0} turned into {1}", Ref(e.Other, e.OtherName, look), L(e.Id)),
                "dark" => e.Value <= 1 ? Loc.F("Bought {0}", L(e.Id)) : Loc.F("{0} to level {1}", L(e.Id), e.Value),
                "insc" => Loc.F("{0} reached step {1}", Ref("inscription:" + e.Id, e.Name, look), e.Value),
                "tuned" => Loc.F("{0} took its tuned form", Ref("inscription:" + e.Id, e.Name, look)),
                "revive" => Loc.T("Revived"),
                "boss" or "adventurer" => Loc.F("Defeated {0}", L(e.Id)),
                _ => null,
            };
            if (text == null) return null;
            // Inscription events use the inscription's icon, and revives and starts use fixed
            // icons. Anything else uses the codex icon of its id, or "" when it has none.
            string icon = e.Kind switch
            {
                "insc" or "tuned" => "inscription:" + e.Id,
                "revive" => "pix:heart",
                "start" => "pix:flag",
                _ => e.Id.Length > 0 ? "codex:" + e.Id : "",
            };
            // Every line is stamped with its time since the run's play start, dimmed, before the
            // text.
            return PageBlocks.Line(icon, "<color=" + DimColor + ">" + Time(e.T - r.StartPlay) + "</color>  " + text);
        }

        // Body parts of end-game bosses and the boss page they belong to.
        private static readonly (string Part, string Boss)[] BossParts =
        {
            ("ShortHair", "enemy:LeianaShortHair"),
            ("LongHair", "enemy:LeianaShortHair"),
            ("DarkSkeleton", "enemy:DarkSkul1"),
            ("Emperor", "enemy:Alexander1"),
        };

        // End-game boss ids by prefix and the whole id each belongs to.
        public static readonly (string, string)[] EndBosses =
        {
            ("enemy:FirstDarkHero", "enemy:FirstHero1"),
            ("enemy:FirstHero", "enemy:FirstHero1"),
            ("enemy:DarkSkul", "enemy:DarkSkul1"),
            ("enemy:Alexander", "enemy:Alexander1"),
        };

        // The readable name for a stored attacker string: a boss part is named by
        // its boss's page where 'pageName' knows it, a GameObject name is spaced out.
        public static string AttackerName(string stored, Func<string, string> pageName)
        {
            // Strings with a space or any character above 127 are taken as already readable and
            // returned unchanged. Null gives "".
            if (string.IsNullOrEmpty(stored) || stored.Contains(' ') || stored.Any(c => (int)c > 127))
                return stored ?? "";
            // Body-part names match anywhere in the string, ignoring case, in table order. A part
            // whose boss page has no name is passed over so a later part can still match.
            foreach (var (part, boss) in BossParts)
                if (stored.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    string name = pageName(boss);
                    if (!string.IsNullOrEmpty(name)) return name;
                }
            // Only names that look like code, with an underscore or a capital after the first
            // letter, are spaced out. "Skeleton_Warrior(Clone)" becomes "Skeleton Warrior", and
            // "goblin" stays as it is.
            return stored.Contains('_') || stored.Skip(1).Any(char.IsUpper) ? Readable(stored) : stored;
        }

        public static string Readable(string name)
        {
            if (string.IsNullOrEmpty(name)) return name ?? "";
            // "(Clone)" is removed and underscores become spaces before the spacing pass; the ends
            // are trimmed after that.
            name = name.Replace("(Clone)", "").Replace('_', ' ').Trim();
            var sb = new StringBuilder();
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                // A space goes in only where a capital follows a lowercase letter. "ArcherBoss"
                // becomes "Archer Boss", while runs of capitals such as "HPBar" stay joined.
                if (i > 0 && char.IsUpper(c) && char.IsLower(name[i - 1])) sb.Append(' ');
                sb.Append(c);
            }
            return sb.ToString();
        }

        // A name that links to its codex page where there is one.
        internal static string Ref(string id, string fallback, RunLookup look)
        {
            // An empty id cannot be looked up, so the fallback text is used directly, or "" when
            // it is null.
            if (string.IsNullOrEmpty(id)) return fallback ?? "";
            // The name comes from the lookup, then the fallback, then the bare id. It is linked
            // only when the codex has a page for the id.
            string name = look.Name(id) ?? fallback ?? id;
            return look.HasPage(id) ? CodexPages.LinkTo(id, name) : name;
        }

        /// <summary>
        /// Whole percent of a ratio, for example 0.85 gives "85%".
        /// </summary>
        internal static string vs(double v) =>
            (v * 100).ToString("0", CultureInfo.InvariantCulture) + "%";

        /// <summary>
        /// Signed percent with one decimal: 0 gives "+0%" and -0.05 gives "-5%".
        /// </summary>
        internal static string vt(double v) =>
            (v >= 0 ? "+" : "") + (v * 100).ToString("0.#", CultureInfo.InvariantCulture) + "%";

        /// <summary>
        /// Holds text keys, or recorded text, for the end screen, with empty strings and the
        /// "normal" panel as defaults.
        /// </summary>
        public sealed class ResultScreen
        {
            /// <summary>
            /// Set for any result that is not a win: always by ScreenFor for a death, and by Screen
            /// for any non-win record with a stored title.
            /// </summary>
            public bool YourEnemy;
            public string Title = "";
            public string Subtitle = "";
            public string Stage = "";
            public string Panel = "normal";
        }

        /// <summary>
        /// The tabs of a run's page, passed to Page to choose the text.
        /// </summary>
        public enum Tab
        {
            Overview,
            Damage,
            Timeline,
            /// <summary>
            /// Page has no case for this tab, so it shows the overview.
            /// </summary>
            Points,
            Party,
        }
    }
}
