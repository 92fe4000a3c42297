using System;
using System.Globalization;
using System.Linq;
using DamageInsight.Codex;
using DamageInsight.History;
using DamageInsight.Lang;

namespace DamageInsight.Daily
{
    // Texts of the daily page (the tab of the same name in the Codex): the run of
    // the day, the player's try, the rules and points by parts.
    // Texts told to the player go through Loc; the components inside them (links,
    // pixel icons) and the data read from the server stay as they are.
    public static class DailyPages
    {
        // Where the shoutout on the page links to; kept in one spot so a change is one edit.
        public const string ShoutoutUrl = "https://streamer.example/profile";

        // Label of a mode: Normal, or Dark Mirror with its level.
        public static string Mode(string mode, int level)
            => mode == "darkmirror" ? Loc.F("Dark Mirror {0}", level) : Loc.T("Normal");

        // Label of a day's board: its mode, and whether it is played with the DLC.
        public static string BoardName(DailyInfo day)
            => day == null ? "" : Mode(day.Mode, day.Level) + (day.Dlc ? " · DLC" : "");

        // Time left to the next run (seconds), written like the history page's times.
        public static string Left(int seconds) => RunPages.Time(seconds);

        // The player's state for the day's run, in words.
        public static string Status(DailyTry t, bool inDailySlot, Board board = null)
        {
            // A missing try and an empty State both mean nothing is recorded for today. Empty is
            // tested before the switch so it never reaches the pending check in the default
            // branch.
            if (t == null || t.State == "")
                return Loc.T("Not played yet.");
            switch (t.State)
            {
                case "armed":
                    // Armed but not in the daily slot: no run yet.
                    return inDailySlot ? Loc.T("Ready: leave the castle to begin. One try!")
                                       : Loc.T("Not played yet.");
                case "started": return Loc.T("Running.");
                case "ended":
                    return Loc.T("Over: enter your name for the board and send it.");
                // Any state other than the three named ones is a finished try. It waits for
                // sending while Pending holds anything; otherwise it falls through to the rank
                // checks.
                default:
                    if (t.Pending.Length > 0)
                        return Loc.T("Waiting to be sent (no connection yet).");
                    break;
            }

            // Negative ranks each mean the run is not on the board. They are caught here so a
            // negative number is never printed as a place.
            if (t.Rank == -2)
                return Loc.T("Not sent to the board.");
            if (t.Rank == -1)
                return Loc.T("The server didn't take this run.");
            if (t.Rank == -3)
                return Loc.T("Not on the board: other mods were loaded (only runs with SkulInsight alone count).");

            // When the day's board has been read, its place for the player is the newer one: use it.
            if (board != null && board.Date == t.Date)
            {
                // The day's board was read and the player is not on it, so the stored rank is not
                // used as a fallback.
                return board.You == null
                    ? Loc.T("No longer on the board (removed).")
                    : Loc.F("On the board: {0} points, place {1} of {2}.", N(board.You.Points), board.You.Rank, board.Count);
            }
            // Fallback: the place stored with the try, where Of is the board's size when the rank
            // was given.
            return Loc.F("On the board: {0} points, place {1} of {2}.", N(t.Points), t.Rank, t.Of);
        }

        // The page for the day's run: level, the try, links and the rules.
        public static string TodayPage(DailyInfo day, DailyTry t, bool enabled, string problem, bool inDailySlot,
            string otherMods = "", Board board = null)
        {
            var sb = new System.Text.StringBuilder();
            // Disabled: only the title, the description and the privacy note are written. It
            // returns before day, try or problem are read, so those may be unset here.
            if (!enabled)
            {
                sb.Append(PageBlocks.Section(Loc.T("Daily runs"), "pix:crown"));
                // Identity first: the title says what this is; the paragraph below
                // (what the page does and the privacy note) is the description.
                sb.Append(Loc.T("Every day one run for everyone: the same seed, the same difficulty, one try. Daily and monthly boards show who did best.")).Append('\n');
                sb.Append("<color=#8A7058>" + Loc.T("This connects to the daily run server and sends a random player id made by the mod, the name you enter and your daily run (its numbers, build, damage and timeline: others can look at it on the board). Nothing else.") + "</color>\n");
                return sb.ToString();
            }
            // With no day, a non-empty problem means the server failed; an empty one means
            // loading. Problem must not be null.
            if (day == null)
            {
                sb.Append(problem.Length > 0 ? Loc.T("No connection to the daily run server.") : Loc.T("Loading today's run..."));
                return sb.ToString();
            }
            sb.Append(PageBlocks.Section(Loc.T("Today's run"), "pix:hourglass"));
            sb.Append("<b>" + day.Date + "</b>  ·  " + BoardName(day) + "\n");
            sb.Append(Loc.F("A new run in {0} (midnight UTC).", Left(day.SecondsLeft))).Append('\n');
            sb.Append("<color=#8A7058>" + (day.Dlc ? Loc.T("With the game's DLC (the Mythology Pack): its skulls and items can come. Only for players who own it.")
                                                   : Loc.T("Without DLC: the same run for everyone, whether they own the DLC or not.")) + "</color>\n");

            // Their own try right away: where it stands.
            sb.Append(PageBlocks.Section(Loc.T("Your try"), "pix:star"));
            sb.Append(Status(t, inDailySlot, board)).Append('\n');
            // An empty otherMods, the default, means no other mods, so no warning is shown.
            if (otherMods.Length > 0)
                sb.Append("<color=#9C3B2A>" + Loc.F("Other mods are loaded ({0}): today's run won't count on the board. Only runs with SkulInsight alone count.", otherMods) + "</color>\n");

            // A thank-you note, above how runs are won.
            sb.Append(PageBlocks.Section(Loc.T("Shoutout"), "pix:heart"));
            sb.Append(Loc.F("Shoutout to Corvane and his community for using and promoting this passion project. Leave him some support on {0}.", CodexPages.LinkTo("url:" + ShoutoutUrl, "Bilibili"))).Append('\n');

            sb.Append(PageBlocks.Section(Loc.T("How it works"), "pix:door"));
            sb.Append(Loc.T("Every day has three runs, each with and without DLC: Normal, the Dark Mirror at a random level, and Dark Mirror 10. Each has its own seed, its own boards and one try.")).Append('\n');
            sb.Append(Loc.T("You play in a daily save slot made from your game: every gear unlocked, the Witch at her top, the Dark Mirror (and its machines) up to the day's level, the whole Codex open, no rewards, no Steam achievements. Your own game waits as it is; \"Back to my game\" returns to it.")).Append('\n');
            sb.Append(Loc.T("One try means one go: closing the game or going back to the title screen during the run ends it (a daily run can't be continued), and it goes on the board as it was.")).Append('\n');
            sb.Append(Loc.T("Wins rank first, then how far a run got. Points: a win, stages, bosses, kills, damage, little damage taken, gold left and a fast win; harder days count more. The month adds up your days.")).Append('\n');
            sb.Append(Loc.T("The day's records (first win, fastest win, most damage, ...) and a daily streak give bonus points. Click a run on the board to look at it, see its points part by part and give it a thumbs up.")).Append('\n');
            // The connection problem is repeated at the bottom even when a day is shown, because
            // the day may be one read earlier.
            if (problem.Length > 0)
                sb.Append("<color=#9C3B2A>" + Loc.T("No connection to the daily run server.") + "</color>\n");
            sb.Append(PageBlocks.Close());
            return sb.ToString();
        }

        // A run's points, part by part: what each one was converted from, the day's
        // difficulty in between, the day's records, the streak and the total.
        public static string PointsPage(RunDetail d, BoardEntry e)
        {
            var sb = new System.Text.StringBuilder();
            // Without a board entry, the run detail's own entry is used, so d must not be null.
            if (e == null) e = d.Entry;
            sb.Append(PageBlocks.Section(Loc.T("Points"), "pix:star"));
            // An empty breakdown still shows the records, the streak and the total from the entry;
            // only the sum line is skipped.
            if (d.Breakdown.Count == 0)
                sb.Append("<color=#8A7058>" + Loc.T("This run came from an older version: its points aren't split up.") + "</color>\n");

            long sum = 0;
            // Bars are scaled to the largest absolute part, at least 1, so lengths stay within
            // 0..1 and an empty or all-zero list divides safely. With parts +10,000, -400 and
            // +1,500, the divisor is 10,000 and the -400 bar is 0.04 long.
            double biggest = Math.Max(1, d.Breakdown.Select(p => Math.Abs((double)p.Item3)).DefaultIfEmpty(1).Max());
            foreach (var part in d.Breakdown)
            {
                string key = part.Item1;
                long value = part.Item2;
                int points = part.Item3;
                // The sum is the raw total before the difficulty factor.
                sum += points;
                sb.Append(PageBlocks.Bar(PartName(key, value), Signed(points), Math.Abs(points) / biggest));
            }
            // Base comes from the entry and is not recomputed from sum and factor. For example, a
            // sum of 12,000 at x1.6 shows 19,200 when the two agree. The factor prints with up to
            // two decimals, such as 1.6 or 1.15.
            if (d.Breakdown.Count > 0)
                sb.Append(Loc.T("Sum") + ": <b>" + N(sum) + "</b>  x" + d.Factor.ToString("0.##", CultureInfo.InvariantCulture) +
                          " (" + Mode(d.Mode, d.Level) + ")  =  <b>" + N(e.Base) + "</b>\n");

            // The day's records this run holds; the daily streak is shown apart.
            var records = e.Bonuses.Where(b => b.Item1 != "streak").ToList();
            var streak = e.Bonuses.FirstOrDefault(b => b.Item1 == "streak");
            sb.Append(PageBlocks.Section(Loc.T("The day's records"), "pix:crown"));
            if (records.Count == 0)
                sb.Append("<color=#8A7058>" + Loc.T("This run holds none of the day's records (yet).") + "</color>\n");
            // Same floor of 1 as the parts, so an empty records list does not throw.
            double recBiggest = Math.Max(1, records.Select(r => (double)r.Item2).DefaultIfEmpty(1).Max());
            foreach (var b in records)
            {
                string key = b.Item1;
                int points = b.Item2;
                int count = b.Item3;
                sb.Append(PageBlocks.Bar(BonusName(key, count), Signed(points), points / recBiggest));
            }
            // A streak that is not found comes back as the default element, so the key test, not a
            // null test, tells whether one was found.
            if (streak.Item1 == "streak")
            {
                sb.Append(PageBlocks.Section(Loc.T("Daily streak"), "pix:hourglass"));
                // The streak stands alone in its section, so its bar is always full. Item3 is the
                // day count and Item2 the points.
                sb.Append(PageBlocks.Bar(Loc.P("{0} day in a row", "{0} days in a row", streak.Item3), Signed(streak.Item2), 1.0));
            }

            sb.Append(PageBlocks.Section(Loc.T("Total"), "pix:star"));
            // The total and place come from the board entry, not from the sum above.
            sb.Append("<size=130%><b>" + N(e.Points) + "</b></size>  ·  " + Loc.F("place {0}", e.Rank) + "\n");
            sb.Append(PageBlocks.Section(Loc.T("How points are counted"), "pix:door"));
            sb.Append("<color=#8A7058>");
            // These figures are only text; nothing on this page computes with them. For example, a
            // 40-minute win gets 3 × 1,200 = 3,600 for speed.
            sb.Append(Loc.T("A win 10,000 · a fast win 3 for every second under an hour · 500 per stage reached · 1,000 per boss · 5 per kill · 1 per 2,000 damage dealt · -2 per damage taken · 1 per 10 gold left. The sum is multiplied by the day's difficulty (Normal x1, Dark Mirror +0.15 per level).")).Append('\n');
            sb.Append(Loc.T("The day's records go to whoever holds them when the board is read: first win 3,000 · fastest win 3,000 · most damage 2,000 · least damage taken in a win 2,000 · most gold left 1,000 · most kills 1,000. A daily streak gives 250 for every day in a row before today (up to 2,500). Both are multiplied by the difficulty too.")).Append('\n');
            sb.Append(Loc.T("Most damage, most gold and most kills only count for runs that defeated at least one boss.")).Append('\n');
            sb.Append("</color>");
            return sb.ToString();
        }

        // Name of a points part for the list.
        public static string PartName(string key, long value)
        {
            switch (key)
            {
                case "win": return Loc.T("Victory");
                // The speed value is seconds, cast to int for the time format.
                case "speed": return Loc.T("Fast win") + "  <color=#8A7058>" + RunPages.Time((int)value) + "</color>";
                case "stages": return Loc.T("Stages reached") + "  <color=#8A7058>" + N(value) + "</color>";
                case "bosses": return Loc.T("Bosses") + "  <color=#8A7058>" + N(value) + "</color>";
                case "kills": return Loc.T("Kills") + "  <color=#8A7058>" + N(value) + "</color>";
                case "damage": return Loc.T("Damage dealt") + "  <color=#8A7058>" + N(value) + "</color>";
                case "taken": return Loc.T("Damage taken") + "  <color=#8A7058>" + N(value) + "</color>";
                case "gold": return Loc.T("Gold left") + "  <color=#8A7058>" + N(value) + "</color>";
                // Unknown keys are shown as they are, so parts this list lacks still appear.
                default: return key;
            }
        }

        // Name of a day's record (or the daily streak) for the list.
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
                case "streak": return Loc.P("{0} day in a row", "{0} days in a row", value);
                default: return key;
            }
        }

        // A part's points with its sign.
        public static string Signed(long points)
            => points >= 0 ? "+" + N(points) : "-" + N(-points);

        // Whole numbers with thousands separators, whatever the game's language setting.
        public static string N(double v) => Math.Round(v).ToString("N0", CultureInfo.InvariantCulture);
    }
}
