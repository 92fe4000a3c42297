/*
 * Builds the rich-text pages of the run-records section of the codex. Each Page value gets an id
 * with the "records:" prefix, a title, a tab icon, a subtitle, a one-line list row and a full page
 * text. The figures come from RunRecords, the filtered run history, and GameRecords, the save's
 * own counters. RunLookup resolves names, and RunPages and PageBlocks supply formatting and layout
 * blocks. Text sends each page to one private builder; every page except the game page shares the
 * empty-history message and the closing "since" note. Row, Icon and the builders treat the first
 * entry of the Skulls and Killers lists as the top one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using DamageInsight.Codex;
using DamageInsight.Lang;

namespace DamageInsight.History
{
    /// <summary>
    /// The <c>records:</c> pages: the run and death records, shown as codex pages. <see cref="Page"/> are the codex tabs,
    /// <see cref="Row"/> the icon / numbers / caption columns of the list pages, and
    /// <see cref="RunLink"/> the links to the editor's <c>run:</c> pages.
    /// </summary>
    public static class RecordPages
    {
        /// <summary>
        /// Page ids are this prefix plus the lower-cased enum name, so Page.Bests becomes
        /// "records:bests"; PageOf matches against exactly this form.
        /// </summary>
        public const string IdPrefix = "records:";

        /// <summary>Link prefix for one record run's editor page: <c>run:&lt;record id&gt;</c>.</summary>
        public const string RunLink = "run:";

        /// <summary>
        /// Colour used in every color tag for secondary text: captions, notes, sub-lines and
        /// empty-state messages.
        /// </summary>
        private const string Dim = "#8A7058";
        /// <summary>
        /// Killer and place lists beyond this many are dropped silently, with no "more" line.
        /// </summary>
        private const int ListMax = 12; // killers / places per block
        /// <summary>
        /// Skulls past this cap are summed into an "…and N more" line; with 30 skulls, 25 bars are
        /// shown plus "…and 5 more".
        /// </summary>
        private const int SkullMax = 25;
        /// <summary>
        /// These ids are only passed to RunPages.BossName so that GameText can name the two boss
        /// lines.
        /// </summary>
        private const string HiddenBossId = "enemy:DarkSkul1";
        private const string EmperorId = "enemy:Alexander1";

        /// <summary>
        /// The member names double as id suffixes through IdOf, so renaming a member changes that
        /// page's id.
        /// </summary>
        public enum Page { Totals, Bests, Skulls, Bosses, Deaths, Game }

        /// <summary>
        /// Invariant lower-casing keeps ids the same under every UI culture.
        /// </summary>
        public static string IdOf(Page page) => IdPrefix + page.ToString().ToLowerInvariant();

        /// <summary>
        /// Scans every member and compares against IdOf; an unknown or null id falls back to Totals
        /// instead of throwing.
        /// </summary>
        public static Page PageOf(string id)
        {
            foreach (Page page in Enum.GetValues(typeof(Page)))
                if (IdOf(page) == id) return page;
            return Page.Totals;
        }

        /// <summary>
        /// Totals is the default arm, so any value not listed gets the Totals title.
        /// </summary>
        public static string Title(Page page) => page switch
        {
            Page.Bests => Loc.T("Bests"),
            Page.Skulls => Loc.T("Skulls"),
            Page.Bosses => Loc.T("Bosses"),
            Page.Deaths => Loc.T("Deaths"),
            Page.Game => Loc.T("The game's records"),
            _ => Loc.T("Totals")
        };

        /// <summary>
        /// All is the default arm, covering any filter value not listed.
        /// </summary>
        public static string FilterName(RecordFilter filter) => filter switch
        {
            RecordFilter.Normal => Loc.T("Normal"),
            RecordFilter.DarkMirror => Loc.T("Dark Mirror"),
            _ => Loc.T("All")
        };

        /// <summary>The page's tab icon, with the skull's own art and
        /// the most-defeated boss's image where there is one.</summary>
        public static string Icon(Page page, RunRecords records)
        {
            // Most pages use a fixed pix icon; Skulls and Bosses show codex art when the records
            // have data for them.
            switch (page)
            {
                case Page.Bests: return "pix:crown";
                case Page.Skulls:
                    // The first skull is the one Row captions "Most played"; with no skulls the
                    // heart icon is used.
                    return records.Skulls.Count > 0 ? "codex:" + records.Skulls[0].Id : "pix:heart";
                case Page.Bosses:
                    {
                        // Bosses never defeated are excluded, so the star is the fallback.
                        // OrderByDescending is stable, so on equal counts the boss earlier in the
                        // list wins.
                        var boss = records.Bosses.Where(b => b.Defeated > 0).OrderByDescending(b => b.Defeated).FirstOrDefault();
                        return boss != null ? "codex:" + boss.Id : "pix:star";
                    }
                case Page.Deaths: return "pix:bones";
                case Page.Game: return "pix:door";
                default: return "pix:hourglass";
            }
        }

        /// <summary>The page's subtitle: the runs' filter and count (the game's own records don't depend on it).</summary>
        public static string Subtitle(Page page, RunRecords records)
        {
            // The game's counters are not filtered by run kind, so the filter and run count would
            // be misleading here.
            if (page == Page.Game)
                return Loc.T("Since the save began");
            // Gives for example "Normal  ·  12 runs · 3 won" before localisation.
            return FilterName(records.Filter) + "  ·  " + Loc.F("{0} runs · {1} won", records.Runs, records.Wins);
        }

        /// <summary>
        /// One list row: the icon, the numbers, the caption.
        /// </summary>
        public static (string Icon, string Numbers, string Caption) Row(Page page, RunRecords records,
                                                                       GameRecords game, RunLookup look)
        {
            // Each case fills the icon, numbers and caption columns of the list page; any page not
            // listed falls to the Totals row.
            switch (page)
            {
                case Page.Bests:
                    {
                        // The first column is left empty when no biggest hit is recorded; the
                        // numbers column shows the fastest win time, or a dash.
                        var bd = records.BiggestHit != null
                            ? Loc.F("{0}: {1}", Loc.T("Biggest hit"), RunPages.N(records.BiggestHit.Value)) : "";
                        var wt = records.FastestWin != null ? RunPages.Time((int)records.FastestWin.Value) : "–";
                        var cap = records.FastestWin != null ? Loc.T("Fastest win") : Loc.T("No win yet");
                        return (bd, wt, cap);
                    }

                case Page.Skulls:
                    {
                        // With no skulls played the row shows only a dash.
                        if (records.Skulls.Count == 0) return ("", "–", "");
                        var top = records.Skulls[0];
                        // The numbers column is the top skull's share of all skull seconds: 600 of
                        // 2400 gives "25%". It is empty when the total is zero.
                        return (SkullName(top, look) + "\n" + Loc.P("{0} skull played", "{0} skulls played", records.Skulls.Count),
                                Share(top.Seconds, records.SkullSeconds), Loc.T("Most played"));
                    }

                case Page.Bosses:
                    {
                        // Only defeated bosses count. With two bosses at 3 and 2 defeats the
                        // caption lists both and the number reads "5".
                        var bosses = records.Bosses.Where(b => b.Defeated > 0).ToList();
                        var names = string.Join("  ·  ", bosses.Select(b => string.Format("{0} {1}", RunPages.BossName(b.Id, look), b.Defeated)));
                        return (names, bosses.Sum(b => b.Defeated).ToString(CultureInfo.InvariantCulture),
                                Loc.T("End bosses defeated"));
                    }

                case Page.Deaths:
                    // The killer line names Killers[0] and is empty when nobody has killed the
                    // player yet.
                    return (records.Killers.Count > 0
                                ? Loc.F("Most often: {0}", KillerName(records.Killers[0], look)) : "",
                            records.Deaths.ToString(CultureInfo.InvariantCulture), Loc.T("Deaths"));

                case Page.Game:
                    {
                        // A negative Deaths value is treated as no counter, and the line is
                        // dropped; DeathsText and GameText follow the same rule.
                        var deaths = game.Deaths >= 0 ? Loc.F("{0}: {1}", Loc.T("Deaths"), RunPages.N(game.Deaths)) + "\n" : "";
                        return (deaths + Loc.P("{0} best stage time", "{0} best stage times", game.BestTimes.Count),
                                game.ClearedLevel >= 0 ? game.ClearedLevel.ToString(CultureInfo.InvariantCulture) : "–",
                                Loc.T("Highest Dark Mirror level cleared"));
                    }

                default:
                    // Math.Min clamps the play seconds to int.MaxValue so the cast to int cannot
                    // overflow.
                    return (Loc.F("{0} runs · {1} won", records.Runs, records.Wins),
                            RunPages.Time((int)Math.Min(int.MaxValue, records.PlaySeconds)), Loc.T("Play time"));
            }
        }

        /// <summary>The "since" note under every page: where the run history's counting begins.</summary>
        public static string Note(RunRecords records)
        {
            // A default Since means no first-run date is known, so the fixed wording is used; a
            // known date is printed as yyyy-MM-dd in invariant culture.
            return records.Since != default
                ? Loc.F("The run history counts from its first run ({0}); the game's own records go back to the start of the save.",
                        records.Since.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
                : Loc.T("The run history counts every run from version 0.13 on; the game's own records go back to the start of the save.");
        }

        /// <summary>The page text.</summary>
        public static string Text(Page page, RunRecords records, GameRecords game, RunLookup look)
        {
            // The game page is handled first because it does not depend on runs, so an empty
            // history never hides it.
            if (page == Page.Game)
                return GameText(records.Filter, game, look);
            // Zero runs gives one message for an empty history (filter All) and another for a
            // filter that excludes every run; no note is added in this branch.
            if (records.Runs == 0)
                return "<color=" + Dim + ">" + (records.Filter == RecordFilter.All
                    ? Loc.T("No runs yet. Every run you play from now on is kept here.")
                    : Loc.T("No run fits this filter.")) + "</color>";

            // Any page not matched, Totals included, is built by TotalsText.
            string text = page switch
            {
                Page.Bests => BestsText(records, look),
                Page.Skulls => SkullsText(records, look),
                Page.Bosses => BossesText(records, look),
                Page.Deaths => DeathsText(records, game, look),
                _ => TotalsText(records)
            };
            // Every run-based page ends the same way: PageBlocks.Close() after the builder's text,
            // then the note in smaller dim type.
            return text + PageBlocks.Close()
                 + "<size=85%><color=" + Dim + ">" + Note(records) + "</color></size>";
        }

        private static string TotalsText(RunRecords records)
        {
            var sb = new StringBuilder();
            sb.Append(PageBlocks.Section(Loc.T("Runs"), "pix:flag"));
            // Pairs puts two entries on a line, so these seven give four lines, the last holding
            // one pair.
            Pairs(sb, new List<(string, string)>
            {
                (Loc.T("Runs"), RunPages.N(records.Runs)),
                (Loc.T("Play time"), RunPages.Time((int)Math.Min(int.MaxValue, records.PlaySeconds))),
                (Loc.T("Victories"), RunPages.N(records.Wins)),
                (Loc.T("Win rate"), Percent(records.WinRate)),
                (Loc.T("Defeats"), RunPages.N(records.Deaths)),
                (Loc.T("Average run"), RunPages.Time((int)(records.PlaySeconds / Math.Max(1, records.Runs)))),
                (Loc.T("Abandoned"), RunPages.N(records.Abandoned))
            });
            // The twelve counters here fill six full two-column lines.
            sb.Append(PageBlocks.Section(Loc.T("Numbers"), "inscription:Arms"));
            Pairs(sb, new List<(string, string)>
            {
                (Loc.T("Kills"), RunPages.N(records.Kills)),
                (Loc.T("Elite kills"), RunPages.N(records.EliteKills)),
                (Loc.T("Bosses"), RunPages.N(records.BossKills)),
                (Loc.T("Adventurers"), RunPages.N(records.AdventurerKills)),
                (Loc.T("Damage dealt"), RunPages.N(records.Damage)),
                (Loc.T("Damage taken"), RunPages.N(records.Taken)),
                (Loc.T("Healed"), RunPages.N(records.Healed)),
                (Loc.T("Gold earned"), RunPages.N(records.Gold)),
                (Loc.T("Dark quartz"), RunPages.N(records.DarkQuartz)),
                (Loc.T("Bones"), RunPages.N(records.Bones)),
                (Loc.T("Swaps"), RunPages.N(records.Swaps)),
                (Loc.T("Revives"), RunPages.N(records.Revives))
            });
            // This section appears only when some run counted healing orbs, which also keeps the
            // per-run divisions below from dividing by zero.
            if (records.RunsWithHeals > 0)
            {
                sb.Append(PageBlocks.Section(Loc.T("Healing orbs"), "pix:heal"));
                Pairs(sb, new List<(string, string)>
                {
                    (Loc.T("Heals missed"), RunPages.N(records.HealsMissed)),
                    (Loc.T("Health missed"), RunPages.N(records.HealthMissed)),
                    (Loc.T("Per run"), (records.HealsMissed / records.RunsWithHeals).ToString("0.0", CultureInfo.InvariantCulture)),
                    (Loc.T("Health per run"), RunPages.N(records.HealthMissed / records.RunsWithHeals))
                });
                sb.Append("<color=" + Dim + ">" + Loc.F("Small Healing Orbs left on a map while you weren't at full health (counted since 0.14, {0} runs).", records.RunsWithHeals) + "</color>\n");
            }
            // Dark Mirror levels are hidden under the Normal filter, where they cannot apply.
            if (records.Filter != RecordFilter.Normal && records.Levels.Count > 0)
            {
                sb.Append(PageBlocks.Section(Loc.T("Dark Mirror levels"), "pix:crown"));
                foreach (var level in records.Levels)
                {
                    // A FastestWin of zero or less means no win at that level, and the suffix is
                    // left out. The bar fills to Wins/Runs: 3 of 4 fills 0.75.
                    var fastest = level.FastestWin > 0
                        ? "<size=80%><color=" + Dim + ">  " + Loc.F("{0}: {1}", Loc.T("Fastest win"), RunPages.Time(level.FastestWin)) + "</color></size>" : "";
                    sb.Append(PageBlocks.Bar(Loc.F("Dark Mirror {0}", level.Level) + fastest,
                                             Loc.F("{0} of {1} won", level.Wins, level.Runs),
                                             level.Runs > 0 ? level.Wins / (double)level.Runs : 0));
                }
            }
            return sb.ToString();
        }

        private static string BestsText(RunRecords records, RunLookup look)
        {
            var sb = new StringBuilder();
            // Skips a best that is null, so a missing record produces no tile; callers compute the
            // value with a "?? 0" fallback so that argument never dereferences a null best.
            void Add(RunRecords.Best best, string label, string value)
            {
                if (best == null) return;
                var run = best.Run;
                var caption = RunPages.Mode(run) + " · <color=" + RunPages.ResultColor(run) + ">"
                            + RunPages.ResultWord(run) + "</color> · " + RunLinkOf(run);
                // The tile shows the run's held skull as its icon, the label, the value enlarged,
                // and a dim caption of mode, coloured result word and dated link.
                sb.Append(PageBlocks.Tile(HeldIcon(run), label + "\n<size=125%><b>" + value + "</b></size>\n<size=85%><color=" + Dim + ">" + caption + "</color></size>"));
            }
            sb.Append(PageBlocks.Section(Loc.T("Bests"), "pix:crown"));
            Add(records.FastestWin, Loc.T("Fastest win"), RunPages.Time((int)(records.FastestWin?.Value ?? 0)));
            Add(records.HighestLevelWon, Loc.T("Highest Dark Mirror level won"), Loc.F("Dark Mirror {0}", (int)(records.HighestLevelWon?.Value ?? 0)));
            Add(records.MostDamage, Loc.T("Most damage in a run"), RunPages.N(records.MostDamage?.Value ?? 0));
            Add(records.BiggestHit, Loc.T("Biggest hit"), RunPages.N(records.BiggestHit?.Value ?? 0));
            Add(records.MostKills, Loc.T("Most kills"), RunPages.N(records.MostKills?.Value ?? 0));
            Add(records.LongestRun, Loc.T("Longest run"), RunPages.Time((int)(records.LongestRun?.Value ?? 0)));
            // Without a fastest win there is no win at all, so a dim "No win yet" line follows the
            // tiles.
            if (records.FastestWin == null)
                sb.Append("<color=" + Dim + ">" + Loc.T("No win yet") + "</color>\n");
            return sb.ToString();
        }

        private static string SkullsText(RunRecords records, RunLookup look)
        {
            var sb = new StringBuilder();
            var total = records.SkullSeconds;
            // Bars scale to the most-played skull, so 300 s against a maximum of 600 s fills half
            // a bar. The bracketed percentage is the share of the total, not of the maximum.
            int max = records.Skulls.Count > 0 ? records.Skulls.Max(s => s.Seconds) : 0;
            sb.Append(PageBlocks.Section(Loc.T("Time per skull"), "pix:hourglass"));
            foreach (var skull in records.Skulls.Take(SkullMax))
            {
                var sub = "<size=80%><color=" + Dim + ">  " + Loc.F("{0} runs · {1} won", skull.Runs, skull.Wins) + "</color></size>";
                sb.Append(PageBlocks.Bar(RunPages.Ref(skull.Id, SkullName(skull, look), look) + sub,
                                         RunPages.Time(skull.Seconds) + "  (" + Share(skull.Seconds, total) + ")",
                                         max > 0 ? skull.Seconds / (double)max : 0));
            }
            if (records.Skulls.Count > SkullMax)
                sb.Append("<color=" + Dim + ">" + Loc.F("…and {0} more", records.Skulls.Count - SkullMax) + "</color>\n");
            // Skulls held at the end of a won run, ordered by wins. An icon links to a page only
            // when the lookup has one, otherwise its target is empty.
            var held = records.Skulls.Where(s => s.Wins > 0).OrderByDescending(s => s.Wins).ToList();
            if (held.Count > 0)
            {
                sb.Append(PageBlocks.Section(Loc.T("Held at the end of a win"), "pix:crown"));
                sb.Append(PageBlocks.Icons(held.Select(s => ("codex:" + s.Id, look.HasPage(s.Id) ? s.Id : ""))));
                sb.Append(string.Join("  ·  ", held.Select(s => string.Format("{0} {1}", RunPages.Ref(s.Id, SkullName(s, look), look), s.Wins))))
                  .Append('\n');
            }
            return sb.ToString();
        }

        private static string BossesText(RunRecords records, RunLookup look)
        {
            var sb = new StringBuilder();
            sb.Append(PageBlocks.Section(Loc.T("End bosses"), "pix:crown"));
            // A boss appears once it was either defeated or killed the player; bosses at zero for
            // both are left out.
            var known = records.Bosses.Where(b => b.Defeated + b.KilledYou > 0).ToList();
            // On an empty list the message stands alone and the loop adds nothing.
            if (known.Count == 0)
                sb.Append("<color=" + Dim + ">" + Loc.T("No end boss defeated yet.") + "</color>\n");
            foreach (var boss in known)
            {
                var title = look.Title(boss.Id);
                // The lookup's title, when there is one, follows the name in dim brackets.
                var sub = !string.IsNullOrEmpty(title) ? " <color=" + Dim + ">(" + title + ")</color>" : "";
                sb.Append(PageBlocks.Tile("codex:" + boss.Id, "<b>" + RunPages.Ref(boss.Id, RunPages.BossName(boss.Id, look), look) + "</b>" + sub + "\n"
                                          + Loc.F("Defeated: {0} · killed you: {1}", boss.Defeated, boss.KilledYou)));
            }
            return sb.ToString();
        }

        private static string DeathsText(RunRecords records, GameRecords game, RunLookup look)
        {
            var sb = new StringBuilder();
            sb.Append(PageBlocks.Section(Loc.T("Deaths"), "pix:bones"));
            sb.Append(Loc.T("In the run history")).Append("<pos=70%><b>").Append(RunPages.N(records.Deaths)).Append("</b>\n");
            // The save's own death counter covers every run, so it is shown only under the All
            // filter.
            if (game.Deaths >= 0 && records.Filter == RecordFilter.All)
                sb.Append(Loc.T("In this save (the game's counter)")).Append("<pos=70%><b>").Append(RunPages.N(game.Deaths)).Append("</b>\n");
            if (records.Killers.Count > 0)
            {
                var top = records.Killers[0];
                // The section icon is the top killer's art, or bones when that killer has no id.
                sb.Append(PageBlocks.Section(Loc.T("Who killed you"), top.Id.Length > 0 ? "codex:" + top.Id : "pix:bones"));
                // Bar fill is relative to the first killer, and the text shows the share of all
                // deaths. With 8 and 4 kills the bars fill 1.0 and 0.5.
                foreach (var killer in records.Killers.Take(ListMax))
                    sb.Append(PageBlocks.Bar(RunPages.Ref(killer.Id, KillerName(killer, look), look),
                                             CountShare(killer.Count, records.Deaths), killer.Count / (double)top.Count));
            }
            // Places follow the same pattern as killers: the first entry sets full width and the
            // text shows the share of all deaths.
            if (records.Places.Count > 0)
            {
                sb.Append(PageBlocks.Section(Loc.T("Where you died"), "pix:door"));
                foreach (var place in records.Places.Take(ListMax))
                    sb.Append(PageBlocks.Bar(place.Name, CountShare(place.Count, records.Deaths),
                                             place.Count / (double)records.Places[0].Count));
            }
            return sb.ToString();
        }

        private static string GameText(RecordFilter filter, GameRecords game, RunLookup look)
        {
            var sb = new StringBuilder();
            // Writes one label with its bold value at the 70% tab stop.
            void Line(string label, string value) => sb.Append(label).Append("<pos=70%><b>").Append(value).Append("</b>\n");
            sb.Append(PageBlocks.Section(Loc.T("Since the save began"), "pix:hourglass"));
            if (game.Deaths >= 0) Line(Loc.T("Deaths"), RunPages.N(game.Deaths));
            Line(Loc.T("Highest Dark Mirror level cleared"),
                 game.ClearedLevel >= 0 ? Loc.F("Dark Mirror {0}", game.ClearedLevel) : Loc.T("None"));
            Line(Loc.T("Dark Mirror clears"), RunPages.N(game.ClearedCount));
            Line(Loc.F("{0} defeated", RunPages.BossName(HiddenBossId, look)),
                 game.HiddenBossLevel >= 0 ? Loc.F("Dark Mirror {0}", game.HiddenBossLevel) : Loc.T("Not yet"));
            Line(Loc.F("{0} defeated", RunPages.BossName(EmperorId, look)),
                 game.EmperorCleared ? Loc.T("Yes") : Loc.T("Not yet"));
            var any = false;
            // Two passes are made, normal stage times first and then Dark Mirror ones.
            foreach (var dark in new[] { false, true })
            {
                // The filter narrows to the one kind of run.
                if (filter == (dark ? RecordFilter.Normal : RecordFilter.DarkMirror)) continue;
                // Under All both sections appear; under a narrower filter only the matching one
                // appears.
                sb.Append(PageBlocks.Section(Loc.T("Best stage times") + " · " + (dark ? Loc.T("Dark Mirror") : Loc.T("Normal")), "pix:door"));
                var times = game.BestTimes.Where(t => t.DarkMirror == dark).ToList();
                if (times.Count == 0)
                    sb.Append("<color=" + Dim + ">" + Loc.T("No best times yet.") + "</color>\n");
                else
                {
                    // The explanation is written once, just before the first non-empty list of
                    // times.
                    if (!any)
                    {
                        sb.Append("<size=85%><color=" + Dim + ">" + Loc.T("The quickest you reached each stage (the run's time when the stage began), as the game's loading screens show it.") + "</color></size>\n");
                        any = true;
                    }
                    foreach (var entry in times)
                    {
                        // A name used by more than one entry in this list gets its stage number
                        // added to tell them apart. Unnamed entries show chapter and stage; Stage
                        // is zero-based, so 0 shows as "stage 1".
                        var shared = entry.Name.Length > 0 && times.Count(o => o.Name == entry.Name) > 1;
                        var label = entry.Name.Length == 0
                            ? Loc.F("{0} · stage {1}", RunPages.ChapterName(entry.Chapter), entry.Stage + 1)
                            : "<color=" + Dim + ">" + RunPages.ChapterName(entry.Chapter) + "</color>  "
                              + (shared ? Loc.F("{0} · stage {1}", entry.Name, entry.Stage + 1) : entry.Name);
                        sb.Append(label).Append("<pos=80%><b>")
                          .Append(RunPages.Time(entry.Seconds)).Append("</b>\n");
                    }
                }
            }
            return sb.ToString();
        }

        /// <summary>Two-column key/value rows.</summary>
        private static void Pairs(StringBuilder sb, List<(string Label, string Value)> pairs)
        {
            // Tab stops sit at 31%, 52% and 83%; an odd count leaves the last line with only its
            // first pair.
            for (int i = 0; i < pairs.Count; i += 2)
            {
                sb.Append(pairs[i].Label).Append("<pos=31%>").Append(pairs[i].Value);
                if (i + 1 < pairs.Count)
                    sb.Append("<pos=52%>").Append(pairs[i + 1].Label).Append("<pos=83%>").Append(pairs[i + 1].Value);
                sb.Append('\n');
            }
        }

        /// <summary>The link to one record run's editor page (<c>run:&lt;record id&gt;</c>), labelled with its date.</summary>
        public static string RunLinkOf(RunRecord run) =>
            CodexPages.LinkTo(RunLink + run.Id, RunPages.Date(run.Started));

        /// <summary>The icon for a record run's tile: the skull it ended with, else the trophy.</summary>
        private static string HeldIcon(RunRecord run)
        {
            // Takes the first build entry of kind "skull" whose Extra starts with "held" (ordinal
            // compare); otherwise the crown is used.
            var held = run.Build.FirstOrDefault(g => g.Kind == "skull" && g.Extra.StartsWith("held", StringComparison.Ordinal));
            return held != null ? "codex:" + held.Id : "pix:crown";
        }

        /// <summary>
        /// The name comes from the lookup, then the stored name, then a readable form of the id
        /// after its first colon. Without a colon IndexOf gives -1, so the whole id is used.
        /// </summary>
        private static string SkullName(RunRecords.SkullTally skull, RunLookup look) =>
            look.Name(skull.Id) ?? (skull.Name.Length > 0 ? skull.Name : RunPages.Readable(skull.Id.Substring(skull.Id.IndexOf(':') + 1)));

        /// <summary>
        /// A killer with an id uses the lookup name, or else the stored name; a killer without an
        /// id only has a readable form of its stored name.
        /// </summary>
        private static string KillerName(RunRecords.Tally killer, RunLookup look) =>
            killer.Id.Length > 0 ? (look.Name(killer.Id) ?? killer.Name) : RunPages.Readable(killer.Name);

        /// <summary>
        /// Rounds to a whole percent: 0.256 gives "26%".
        /// </summary>
        private static string Percent(double fraction) => (fraction * 100).ToString("0", CultureInfo.InvariantCulture) + "%";
        /// <summary>
        /// Returns an empty string when the whole is zero, avoiding a division by zero.
        /// </summary>
        private static string Share(int part, int whole) => whole > 0 ? Percent(part / (double)whole) : "";
        /// <summary>
        /// The count formatted by RunPages.N, followed by its share in brackets; 3 of 12 shows a
        /// share of 25%.
        /// </summary>
        private static string CountShare(int count, int of) => RunPages.N(count) + "  (" + Share(count, of) + ")";
    }
}
