/*
 * Builds the rich-text strings for the daily run pages: TodayPage describes the day's run, the
 * player's try and the rules, and PointsPage splits a board entry's score into parts. Both append
 * sections from Codex.PageBlocks to a StringBuilder. Most sentences pass through Loc for
 * translation, while numbers go through N, so they always use comma thousands separators whatever
 * the locale. Status, Mode, BoardName and the label helpers feed these two pages. The rules text
 * follows the day's Formula: 3 or more gets the newer scoring text, anything lower the older one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using DamageInsight.History;
using DamageInsight.Lang;

namespace DamageInsight.Daily
{
    /// <summary>The Daily codex page and the daily run points board.</summary> 
    public static class DailyPages
    {
        /// <summary>
        /// Prefixed with "url:" and handed to Codex.CodexPages.LinkTo in the shoutout section of
        /// TodayPage.
        /// </summary>
        public const string ShoutoutUrl = "https://streamer.example/rowan";

        /// <summary>
        /// Replaceable lookup from an achievement id to a display name. AchievementText passes the
        /// whole prefixed id and shows the text after the prefix when this returns null. The
        /// null-conditional makes an unknown entry yield null instead of throwing.
        /// </summary>
        public static Func<string, string> SkullName = id => Codex.CodexPages.Entry(id)?.Name;

        // The daily achievements a win with no health lost also counts for: catalogue entries the run
        // history grades as flawless (win without losing health).
        private static readonly HashSet<string> NoHit = new HashSet<string>
        {
            "SavedElderEnt_2", "TheendofGoldManeKnights_2", "FakeGoddessGone_2",
            "LeoniasFall_2", "FirstHeroLastBattle_2", "WorldsBest",
        };

        /// <summary>
        /// Any mode other than "darkmirror", null included, reads as Normal and ignores the level.
        /// For example, ("darkmirror", 4) gives the localised "Dark Mirror 4", and ("normal", 4)
        /// gives "Normal".
        /// </summary>
        public static string Mode(string mode, int level)
        {
            return mode == "darkmirror" ? Loc.F("Dark Mirror {0}", level) : Loc.T("Normal");
        }

        /// <summary>The title the page gives the game: Normal, Dark Mirror n — with the DLC mark when the day's run uses it.</summary>
        public static string BoardName(DailyInfo day) =>
            day == null ? "" : Mode(day.Mode, day.Level) + (day.Dlc ? " · DLC" : "");

        /// <summary>
        /// Uses the same clock format RunPages uses for run times, so the countdown matches the run
        /// pages.
        /// </summary>
        public static string Left(int seconds)
        {
            return RunPages.Time(seconds);
        }

        /// <summary>
        /// Picks one line for the try in a fixed order: the in-progress states first, then unsent
        /// data, then the negative Rank codes, then the placing. When a loaded board has the same
        /// date, its live entry replaces the place stored with the try, so a run taken off the
        /// board reads as removed.
        /// </summary>
        public static string Status(DailyTry t, bool inDailySlot, Board board = null)
        {
            // A null try, or one with an empty State, has not been armed, so it reads as not
            // played.
            if (t == null || t.State == "")
                return Loc.T("Not played yet.");
            switch (t.State)
            {
                // An armed try only reads as ready inside the daily save slot; anywhere else it
                // still shows as not played.
                case "armed": return inDailySlot ? Loc.T("Ready: leave the castle to begin. One try!") : Loc.T("Not played yet.");
                case "started": return Loc.T("Running.");
                case "ended": return Loc.T("Over: enter your name for the board and send it.");
            }
            // Any State not matched above falls through to these checks. Data still waiting to be
            // sent comes before whatever Rank holds.
            if (t.Pending.Length > 0)
                return Loc.T("Waiting to be sent (no connection yet).");
            // The Rank values -1, -2 and -3 are outcome codes, not places, and each has its own
            // sentence. Any other value is shown as a place.
            if (t.Rank == -2)
                return Loc.T("Not sent to the board.");
            if (t.Rank == -1)
                return Loc.T("The server didn't take this run.");
            if (t.Rank == -3)
                return Loc.T("Not on the board: other mods were loaded (only runs with SkulInsight alone count).");
            // The dates must match so that a board for another day never stands in for this try.
            // Without a matching board, the try's own saved Points, Rank and Of are shown.
            if (board != null && board.Date == t.Date)
            {
                // board.You is the player's row on the loaded board. Null means the board no
                // longer lists this run, even though the try was sent.
                BoardEntry mine = board.You;
                return mine == null
                    ? Loc.T("No longer on the board (removed).")
                    : Loc.F("On the board: {0} points, place {1} of {2}.", N(mine.Points), mine.Rank, board.Count);
            }
            return Loc.F("On the board: {0} points, place {1} of {2}.", N(t.Points), t.Rank, t.Of);
        }

        /// <summary>
        /// The first two cases return early: a disabled feature shows only the opt-in explanation,
        /// and a missing day shows a single loading or no-connection line. Both return before Close
        /// is appended. problem and otherMods are read through Length, so neither may be null.
        /// </summary>
        public static string TodayPage(DailyInfo day, DailyTry t, bool enabled, string problem, bool inDailySlot,
                                      string otherMods = "", Board board = null)
        {
            StringBuilder sb = new StringBuilder();
            if (!enabled)
            {
                sb.Append(Codex.PageBlocks.Section(Loc.T("Daily runs"), "pix:crown"));
                sb.Append(Loc.T("Every day one run for everyone: the same seed, the same difficulty, one try. Daily and monthly boards show who did best.")).Append('\n');
                sb.Append("<color=#8A7058>" + Loc.T("This connects to the daily run server and sends a random player id made by the mod, the name you enter and your daily run (its numbers, build, damage and timeline: others can look at it on the board). Nothing else.") + "</color>\n");
                return sb.ToString();
            }
            if (day == null)
            {
                // With no day, a non-empty problem means the server could not be reached; an empty
                // one means the day is still loading.
                sb.Append(problem.Length > 0 ? Loc.T("No connection to the daily run server.") : Loc.T("Loading today's run..."));
                return sb.ToString();
            }
            sb.Append(Codex.PageBlocks.Section(Loc.T("Today's run"), "pix:hourglass"));
            sb.Append("<b>" + day.Date + "</b>  ·  " + BoardName(day) + "\n");
            sb.Append(Loc.F("A new run in {0} (midnight UTC).", Left(day.SecondsLeft))).Append('\n');
            sb.Append("<color=#8A7058>" + (day.Dlc
                ? Loc.T("With the game's DLC (the Mythology Pack): its skulls and items can come. Only for players who own it.")
                : Loc.T("Without DLC: the same run for everyone, whether they own the DLC or not.")) + "</color>\n");
            sb.Append(Codex.PageBlocks.Section(Loc.T("Your try"), "pix:star"));
            sb.Append(Status(t, inDailySlot, board)).Append('\n');
            // The freeze advice only shows while a finished run waits for its name. t?. keeps a
            // null try from throwing here.
            if (t?.State == "ended")
                sb.Append("<color=#8A7058>" + Loc.T("Does the game freeze while you type your name? Windows' input methods (Pinyin, IME) can freeze full-screen games. Put your name into the mod manager's config instead (SkulInsight QoL, Daily, Name), start the game again and press Send, or play in windowed mode.") + "</color>\n");
            if (day.Achievements.Count > 0)
            {
                sb.Append(Codex.PageBlocks.Section(Loc.T("Today's achievements"), "pix:crown"));
                // Each achievement is an (id, bonus) pair. It is tagged done only when the try's
                // own achievement list holds the same id; a null try leaves every row untagged.
                foreach ((string id, int bonus) in day.Achievements)
                {
                    bool done = t != null && t.Achievements.Contains(id);
                    string tag = done ? "<color=#2F6E9E>" + Loc.T("done") + "</color>  " : "";
                    sb.Append(Codex.PageBlocks.Line("", tag + AchievementText(id) + "  <color=#8A7058>+" + N(bonus) + "</color>"));
                }
                // The extra no-hit sentence is added only when at least one of the day's ids is in
                // NoHit.
                sb.Append("<color=#8A7058>" + (day.Achievements.Any(a => NoHit.Contains(a.Id))
                    ? Loc.T("Bonus points (times the difficulty) for each of the day's achievements your run gets; a no-hit one also counts when the run history saw that fight without health lost.")
                    : Loc.T("Bonus points (times the difficulty) for each of the day's achievements your run gets.")) + "</color>\n");
            }
            if (otherMods.Length > 0)
                sb.Append("<color=#9C3B2A>" + Loc.F("Other mods are loaded ({0}): today's run won't count on the board. Only runs with SkulInsight alone count.", otherMods) + "</color>\n");
            sb.Append(Codex.PageBlocks.Section(Loc.T("Shoutout"), "pix:heart"));
            sb.Append(Loc.F("Shoutout to Rowan and his community for using and promoting this passion project. Leave him some support on {0}.", Codex.CodexPages.LinkTo("url:" + ShoutoutUrl, "Bilibili"))).Append('\n');
            sb.Append(Codex.PageBlocks.Section(Loc.T("How it works"), "pix:door"));
            sb.Append(Loc.T("Every day has three runs, each with and without DLC: Normal, the Dark Mirror at a random level, and Dark Mirror 10. Each has its own seed, its own boards and one try.")).Append('\n');
            sb.Append(Loc.T("You play in a daily save slot made from your game: every gear unlocked, the Witch at her top, the Dark Mirror (and its machines) up to the day's level, the whole Codex open, no rewards, no Steam achievements. Your own game waits as it is; \"Back to my game\" returns to it.")).Append('\n');
            sb.Append(Loc.T("One try means one go: closing the game or going back to the title screen during the run ends it (a daily run can't be continued), and it goes on the board as it was.")).Append('\n');
            // Formula 3 and above explains flawless rooms, optional bosses and a 30-day streak.
            // Lower formulas keep the older text with kills, damage and the day's records.
            if (day.Formula >= 3)
            {
                sb.Append(Loc.T("Wins rank first, then how far a run got. Points: a win and how fast, the boss fights (Dark Mirror: the two optional ones count extra), flawless rooms and boss fights (no health lost), little damage taken, gold and bones left; harder days count more.")).Append('\n');
                sb.Append(Loc.T("The month adds up your days, plus your daily streak (up to 30 days). Click a run on the board to look at it, see its points part by part and give it a thumbs up.")).Append('\n');
            }
            else
            {
                sb.Append(Loc.T("Wins rank first, then how far a run got. Points: a win, stages, bosses, kills, damage, little damage taken, gold left and a fast win; harder days count more. The month adds up your days.")).Append('\n');
                sb.Append(Loc.T("The day's records (first win, fastest win, most damage, ...) and a daily streak give bonus points. Click a run on the board to look at it, see its points part by part and give it a thumbs up.")).Append('\n');
            }
            // Even with a day loaded, a set problem is still reported, as a warning after the
            // rules.
            if (problem.Length > 0)
                sb.Append("<color=#9C3B2A>" + Loc.T("No connection to the daily run server.") + "</color>\n");
            // Only the full page reaches this line, so only it closes the sections opened above.
            sb.Append(Codex.PageBlocks.Close());
            return sb.ToString();
        }

        /// <summary>
        /// When e is null, the detail's own entry is used; d itself must not be null. Breakdown
        /// parts are drawn as bars scaled to the largest absolute part. Their raw sum is then shown
        /// next to the factor and the entry's Base, and the rest of the page follows d.Formula.
        /// </summary>
        public static string PointsPage(RunDetail d, BoardEntry e)
        {
            StringBuilder sb = new StringBuilder();
            if (e == null) e = d.Entry;
            sb.Append(Codex.PageBlocks.Section(Loc.T("Points"), "pix:star"));
            if (d.Breakdown.Count == 0)
                sb.Append("<color=#8A7058>" + Loc.T("This run came from an older version: its points aren't split up.") + "</color>\n");
            long sum = 0;
            // Each bar width is |points| / widest. For example, parts +20,000 and -1,200 give
            // widest 20,000, so widths 1.0 and 0.06. DefaultIfEmpty and Math.Max(1, ...) keep the
            // divisor at 1 or more when there are no parts or all are zero.
            double widest = Math.Max(1, d.Breakdown.Select(p => Math.Abs((double)p.Points)).DefaultIfEmpty(1).Max());
            foreach ((string key, long value, int points) in d.Breakdown)
            {
                // The sum is a long, so many int parts can add up past the int range. It is the
                // raw total before the difficulty factor.
                sum += points;
                sb.Append(Codex.PageBlocks.Bar(PartName(key, value), Signed(points), Math.Abs(points) / widest));
            }
            // Base is read from the entry, not computed here, so the page shows the stored value
            // even if sum times Factor would round differently. The factor is written with at most
            // two decimals, so 1.6 shows as x1.6.
            if (d.Breakdown.Count > 0)
                sb.Append(Loc.T("Sum") + ": <b>" + N(sum) + "</b>  x" + d.Factor.ToString("0.##", CultureInfo.InvariantCulture)
                          + " (" + Mode(d.Mode, d.Level) + ")  =  <b>" + N(e.Base) + "</b>\n");
            if (d.Formula >= 3)
            {
                // A streak section appears only from two days in a row on. Its value is the
                // entry's MonthBonus, drawn as a full-width bar.
                if (e.Streak >= 2)
                {
                    sb.Append(Codex.PageBlocks.Section(Loc.T("Daily streak"), "pix:hourglass"));
                    sb.Append(Codex.PageBlocks.Bar(Loc.P("{0} day in a row", "{0} days in a row", e.Streak), Signed(e.MonthBonus), 1));
                    sb.Append("<color=#8A7058>" + Loc.T("Counts on the month board only: the day's board compares the runs alone.") + "</color>\n");
                }
                sb.Append(Codex.PageBlocks.Section(Loc.T("Total"), "pix:star"));
                sb.Append("<size=130%><b>" + N(e.Points) + "</b></size>  ·  " + Loc.F("place {0}", e.Rank) + "\n");
                sb.Append(Codex.PageBlocks.Section(Loc.T("How points are counted"), "pix:door"));
                sb.Append("<color=#8A7058>");
                // Rules is read by key for all ten values below, so a non-empty table must hold
                // every one of those keys. An empty table falls back to the fixed default text.
                if (d.Rules.Count > 0)
                {
                    // The day's own point table, so the page never disagrees with the numbers above.
                    var r = d.Rules;
                    sb.Append(Loc.F("A win {0} · a fast win {1} for every second under an hour · a run that didn't win {2} per stage it reached · {3} per boss fight won (a win counts all five) · {4} per optional boss (the Dark Mirror's two after the First Hero) · {5} per flawless room · {6} per flawless boss fight · -{7} per damage taken · 1 per {8} gold left · {9} per bone left. Harder days count more (Dark Mirror n: x(1 + 0.15 n)).",
                        N(r["win"]), N(r["speed"]), N(r["stage"]), N(r["boss"]), N(r["extraBoss"]),
                        N(r["flawlessRoom"]), N(r["flawlessBoss"]), N(r["taken"]), N(r["goldPerPoint"]), N(r["bone"]))).Append('\n');
                }
                else
                    sb.Append(Loc.T("A win 20,000 · a fast win 5 for every second under an hour · a run that didn't win 1,000 per stage it reached · 1,000 per boss fight won (a win counts all five) · 3,000 per optional boss (the Dark Mirror's two after the First Hero) · 150 per flawless room · 1,000 per flawless boss fight · -2 per damage taken · 1 per 10 gold left · 2 per bone left. Harder days count more (Dark Mirror n: x(1 + 0.15 n)).")).Append('\n');
                sb.Append(Loc.T("Flawless: a room with a fight (an enemy died) or a boss fight in which you lost no health. A shield taking a hit, a dodge or a hit that does nothing keeps it flawless.")).Append('\n');
                sb.Append(Loc.T("The daily streak (100 per day in a row, up to 30 days, times the difficulty) counts on the month board only.")).Append('\n');
                // With the day's own rules, the number of achievements isn't fixed, so the text
                // points to the Daily page instead of naming four kinds.
                sb.Append(d.Rules.Count > 0
                    ? Loc.T("The day's achievements: each day and board has its own (the Daily page lists them), worth 300 to 1,500 each.")
                    : Loc.T("The day's achievements: each day and board has four (two of the game's, a skull of the day, a flawless chapter), worth 300 to 1,500 each.")).Append('\n');
                sb.Append("</color>");
                return sb.ToString();
            }
            // Below formula 3, the entry's Bonuses hold the day's records and the streak in one
            // list. The streak is split off to get its own section.
            List<(string Key, int Points, int Value)> bonuses = e.Bonuses.Where(b => b.Key != "streak").ToList();
            (string Key, int Points, int Value) streak = e.Bonuses.FirstOrDefault(b => b.Key == "streak");
            sb.Append(Codex.PageBlocks.Section(Loc.T("The day's records"), "pix:crown"));
            if (bonuses.Count == 0)
                sb.Append("<color=#8A7058>" + Loc.T("This run holds none of the day's records (yet).") + "</color>\n");
            // Record bars scale to the largest bonus, with 1 as the smallest divisor. For example,
            // bonuses of 3,000 and 1,000 give widths 1.0 and about 0.33.
            double top = Math.Max(1, bonuses.Select(b => (double)b.Points).DefaultIfEmpty(1).Max());
            foreach ((string key, int points, int value) in bonuses)
                sb.Append(Codex.PageBlocks.Bar(BonusName(key, value), Signed(points), points / top));
            // FirstOrDefault yields a default tuple with a null Key when no streak exists, so this
            // check only passes when a streak bonus was found.
            if (streak.Key == "streak")
            {
                sb.Append(Codex.PageBlocks.Section(Loc.T("Daily streak"), "pix:hourglass"));
                sb.Append(Codex.PageBlocks.Bar(Loc.P("{0} day in a row", "{0} days in a row", streak.Value), Signed(streak.Points), 1));
            }
            sb.Append(Codex.PageBlocks.Section(Loc.T("Total"), "pix:star"));
            sb.Append("<size=130%><b>" + N(e.Points) + "</b></size>  ·  " + Loc.F("place {0}", e.Rank) + "\n");
            sb.Append(Codex.PageBlocks.Section(Loc.T("How points are counted"), "pix:door"));
            sb.Append("<color=#8A7058>");
            sb.Append(Loc.T("A win 10,000 · a fast win 3 for every second under an hour · 500 per stage reached · 1,000 per boss · 5 per kill · 1 per 2,000 damage dealt · -2 per damage taken · 1 per 10 gold left. The sum is multiplied by the day's difficulty (Normal x1, Dark Mirror +0.15 per level).")).Append('\n');
            sb.Append(Loc.T("The day's records go to whoever holds them when the board is read: first win 3,000 · fastest win 3,000 · most damage 2,000 · least damage taken in a win 2,000 · most gold left 1,000 · most kills 1,000. A daily streak gives 250 for every day in a row before today (up to 2,500). Both are multiplied by the difficulty too.")).Append('\n');
            sb.Append(Loc.T("Most damage, most gold and most kills only count for runs that defeated at least one boss.")).Append('\n');
            sb.Append("</color>");
            return sb.ToString();
        }

        /// <summary>The catalogue's name and description, or the one kept with the run.</summary>
        public static string AchievementText(string id)
        {
            // Prefixed ids are described from the text after the colon. Skull and essence ids
            // first ask SkullName with the full id; chapter ids show the number as it stands, so
            // "chapter:2" gives the flawless-chapter sentence with 2. Other ids go to the
            // catalogue, and an id it doesn't know is shown unchanged.
            if (id.StartsWith("skull:", StringComparison.Ordinal))
                return Loc.F("Skull of the day: win holding {0} (any of its forms)", SkullName(id) ?? id.Substring(6));
            if (id.StartsWith("essence:", StringComparison.Ordinal))
                return Loc.F("Quintessence of the day: win holding {0}", SkullName(id) ?? id.Substring(8));
            if (id.StartsWith("chapter:", StringComparison.Ordinal))
                return Loc.F("Flawless chapter: clear chapter {0} without losing health", id.Substring(8));
            Achievements.AchievementInfo info = Achievements.AchievementCatalog.Get(id);
            return info == null ? id : info.Name + ": " + info.Description;
        }

        /// <summary>
        /// Maps a breakdown key to its label and adds the part's raw value in muted colour. "speed"
        /// treats the value as seconds. "stages" and "progress" share one label, and an unknown key
        /// shows as itself.
        /// </summary>
        public static string PartName(string key, long value)
        {
            switch (key)
            {
                case "win": return Loc.T("Victory");
                case "speed": return Loc.T("Fast win") + "  <color=#8A7058>" + RunPages.Time((int)value) + "</color>";
                case "stages": return Loc.T("Stages reached") + "  <color=#8A7058>" + N(value) + "</color>";
                case "bosses": return Loc.T("Bosses") + "  <color=#8A7058>" + N(value) + "</color>";
                case "kills": return Loc.T("Kills") + "  <color=#8A7058>" + N(value) + "</color>";
                case "damage": return Loc.T("Damage dealt") + "  <color=#8A7058>" + N(value) + "</color>";
                case "taken": return Loc.T("Damage taken") + "  <color=#8A7058>" + N(value) + "</color>";
                case "gold": return Loc.T("Gold left") + "  <color=#8A7058>" + N(value) + "</color>";
                case "progress": return Loc.T("Stages reached") + "  <color=#8A7058>" + N(value) + "</color>";
                case "extraBosses": return Loc.T("Optional bosses") + "  <color=#8A7058>" + N(value) + "</color>";
                case "flawlessRooms": return Loc.T("Flawless rooms") + "  <color=#8A7058>" + N(value) + "</color>";
                case "flawlessBosses": return Loc.T("Flawless boss fights") + "  <color=#8A7058>" + N(value) + "</color>";
                case "bones": return Loc.T("Bones left") + "  <color=#8A7058>" + N(value) + "</color>";
                case "achievements": return Loc.T("The day's achievements") + "  <color=#8A7058>" + N(value) + "</color>";
                default: return key;
            }
        }

        /// <summary>
        /// Labels the older day's-records keys the same way. "fastest" holds seconds and "streak" a
        /// day count.
        /// </summary>
        public static string BonusName(string key, long value)
        {
            switch (key)
            {
                case "firstClear": return Loc.T("First win of the day");
                case "fastest": return Loc.T("Fastest win") + "  <color=#8A7058>" + RunPages.Time((int)value) + "</color>";
                case "mostDamage": return Loc.T("Most damage") + "  <color=#8A7058>" + N(value) + "</color>";
                case "leastTaken": return Loc.T("Least damage taken in a win") + "  <color=#8A7058>" + N(value) + "</color>";
                case "mostGold": return Loc.T("Most gold left") + "  <color=#8A7058>" + N(value) + "</color>";
                case "mostKills": return Loc.T("Most kills") + "  <color=#8A7058>" + N(value) + "</color>";
                case "streak": return Loc.P("{0} day in a row", "{0} days in a row", (int)value);
                default: return key;
            }
        }

        /// <summary>
        /// Always writes an explicit sign: 1500 gives "+1,500" and -2 gives "-2".
        /// </summary>
        public static string Signed(long points)
        {
            return points >= 0 ? "+" + N(points) : "-" + N(-points);
        }

        /// <summary>
        /// Math.Round rounds halves to the even neighbour, so 2.5 gives 2 and 3.5 gives 4. "N0"
        /// with the invariant culture then groups thousands with commas. Long arguments widen to
        /// double on the way in.
        /// </summary>
        public static string N(double v)
        {
            return Math.Round(v).ToString("N0", CultureInfo.InvariantCulture);
        }
    }
}
