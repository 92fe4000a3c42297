using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using DamageInsight.Codex;
using DamageInsight.Coop.Rules;
using DamageInsight.Lang;

namespace DamageInsight.History
{
    /// <summary>
    /// A co-op run's pages: "the whole party", and - from the link there - any one player's own run, which is put back so all the ordinary pages work on it.
    ///
    /// The link is "party:3" rather than a number, on purpose: a bare number in the text means a skull's Codex page (the Chapters and the House already rely on that), and
    /// a single link tap takes only the first number it finds.
    ///
    /// Whoever it is about is always named in colour, the same blue / gold / green / pink as their blocks and their cards: 2 players are blue and gold, 3 them and green,
    /// 4 the whole party - so "gold passed at room 3" reads at a glance as whose.
    /// </summary>
    public static class CoopRunPages
    {
        /// <summary>The Codex link that opens a player's own run (rendered in-game).</summary>
        public const string PartLink = "party:";

        // The same four colours as a player's block and card, the order of DamageInsight.Coop.Rules.OtherPlayers.
        private static readonly string[] SlotHex = { "#C9962A", "#2B8FB8", "#5E9E36", "#C2508F" };

        /// <summary>The colour for a player, derived from the slot, which is what everything else uses.</summary>
        public static string Hex(int slot) => SlotHex[Math.Max(0, slot) % SlotHex.Length];

        /// <summary>Their name, in their colour - used wherever a line refers to them.</summary>
        public static string Name(CoopRunRecord c, int slot)
            => "<color=" + Hex(slot) + ">" + c.NameOf(slot) + "</color>";

        /// <summary>Who played with you, in colour: "Co-op with Bob" · "Co-op with Bob and Cit" - so the list says at a glance who each run was with.</summary>
        public static string ListMark(RunRecord r)
        {
            // The local player is dropped by slot, so a run where nobody else shows up in the row
            // leaves this list empty.
            var others = CoopPages.ListRow(r).Where(p => p.Slot != r.Coop.Self).ToList();
            var names = string.Join(", ", others.Select(p => "<color=" + Hex(p.Slot) + ">" + p.Name + "</color>"));
            // With no other names there is no "with" at all: just "Co-op".
            return names.Length == 0 ? Loc.T("Co-op") : Loc.F("Co-op with {0}", names);
        }

        /// <summary>The note on a player's own run, with back to yours.</summary>
        public static string PartNote(RunRecord r, int slot)
            => "<color=#8A7058>" + Loc.F("{0}'s own run (their game's record).", Name(r.Coop, slot)) + " "
               + CodexPages.LinkTo(PartLink + r.Coop.Self, Loc.T("Back to your own")) + "</color>\n\n";

        /// <summary>Which balance they chose to play - and, for northstar's own modes, which reading; plus your own rating and favourite, from your file alone.</summary>
        internal static string BalanceLine(CoopRunRecord c)
        {
            // A missing record or a blank balance gives an empty line, which the party page then
            // leaves out altogether.
            if (c == null || c.Balance.Length == 0) return "";
            var mode = BalanceModes.IsMode(c.Balance) ? Loc.T(BalanceModes.Find(c.Balance).Name) : c.Balance; // modded figures by their own name until a package is asked for them
            if (c.Blind) mode += " (" + Loc.T("Random") + ")";
            var line = Loc.F("Balance: {0}", mode);
            // A negative rating means none was given, so only 0 and up is shown.
            if (c.Rating >= 0) line += " · " + Loc.F("your rating {0} / 10", c.Rating);
            // The favourite shows only when it names a known mode; a blank or unknown favourite is
            // left off rather than shown raw.
            if (BalanceModes.IsMode(c.Favourite)) line += " · " + Loc.F("your favourite {0}", Loc.T(BalanceModes.Find(c.Favourite).Name));
            return line;
        }

        /// <summary>The party page: each player's numbers with a link to their own pages, the shared boss fights, then the run set beat by beat.</summary>
        public static string Party(RunRecord r, RunLookup look)
        {
            var coop = r.Coop;
            var sb = new StringBuilder();
            var players = CoopPages.Party(coop);

            sb.Append(PageBlocks.Section(Loc.T("The party"), RunPages.ResultIcon(r)));
            // The room count takes the larger of the two, e.g. 5 recorded rooms but 7 maps reads
            // "7 rooms". The result goes in as its ToString text, which Result matches by name.
            sb.Append(Loc.F("{0} players · {1} rooms · {2}", players.Count, Math.Max(coop.Rooms, r.Maps.Count), Result(coop.Result.ToString()))).Append('\n');
            var bal = BalanceLine(coop);
            if (bal != null && bal.Length > 0) sb.Append(bal).Append('\n');
            sb.Append("<color=#8A7058>" + Loc.T("Click a name to see that player's own run in the other tabs.") + "</color>\n\n");

            foreach (var p in players)
            {
                // The link carries the slot, e.g. "party:2"; that is the one number a tap on it
                // picks up.
                var link = CodexPages.LinkTo(PartLink + p.Slot, coop.NameOf(p.Slot));
                sb.Append("<color=" + Hex(p.Slot) + ">■</color> ").Append(link);
                if (p.Host) sb.Append(" <color=#8A7058>(" + Loc.T("host") + ")</color>");
                if (p.Slot == coop.Self) sb.Append(" <color=#8A7058>(" + Loc.T("you") + ")</color>");
                sb.Append('\n');

                // Their own skulls and essences, clickable - their gear is part of how their numbers turned out.
                var part = coop.Part(p.Slot);
                // A player without a part, or a part without a run, falls back to bare skull and
                // essence icons below.
                var own = part == null ? null : part.Run;
                if (own != null)
                {
                    // Their own page, whole - the same blocks a run of yours gets, with their own final numbers.
                    RunPages.BuildBlock(sb, own, look);
                }
                else if (p.Skulls.Count + p.Essences.Count > 0)
                {
                    // Each icon links to "codex:" plus its id, but is labelled with the id only
                    // when the Codex has a page for it, and with an empty string otherwise.
                    sb.Append(PageBlocks.Icons(p.Skulls.Concat(p.Essences).Select(g => ("codex:" + g.Id, look.HasPage(g.Id) ? g.Id : ""))));
                }
                // Downs and revives still print for a player with no numbers, since those come
                // from the party's own events.
                sb.Append(p.NoPart
                    ? "<color=#8A7058>" + Loc.T("Their numbers didn't come in (an older version, or they left early).") + "</color>\n"
                    : Loc.F("Damage {0} ({1} %) · taken {2} · kills {3}",
                        RunPages.N(p.Dealt), p.Percent, RunPages.N(p.Taken), RunPages.N(p.Kills)) + '\n');
                sb.Append(Loc.F("Went down {0} times · revived others {1} times · was revived {2} times", p.Downs, p.Revives, p.Revived)).Append('\n');
                // LeftRoom counts from zero, so room 0 reads as "room 1".
                if (p.Left) sb.Append("<color=#8A7058>" + Loc.F("Left the run in room {0}.", p.LeftRoom + 1) + "</color>\n");
                sb.Append('\n');
            }

            var bosses = CoopPages.Bosses(coop);
            if (bosses.Count > 0)
            {
                sb.Append(PageBlocks.Section(Loc.T("Boss fights"), "pix:crown"));
                foreach (var b in bosses)
                {
                    var name = RunPages.Ref(b.Id, b.Name, look);
                    sb.Append(Loc.F("{0} in {1}", name, RunPages.Time(b.Seconds))).Append('\n');
                    // A fight where nobody dealt damage gets no split line.
                    if (b.Shares.Any(s => s.Dealt > 0)) sb.Append(SharesLine(coop, b.Shares)).Append('\n');
                }
                sb.Append('\n');
            }

            sb.Append(PageBlocks.Section(Loc.T("Party timeline"), "pix:door"));
            foreach (var t in CoopPages.Timeline(coop))
            {
                // The stage name is given by the game itself - older files didn't record one, so fall back on the run's own chapter.
                var area = t.StageName.Length > 0 ? t.StageName : RunPages.ChapterName(t.Chapter);
                // Rooms count from zero here as well, hence the +1.
                sb.Append("<color=#8A7058>" + RunPages.Time(t.T) + "</color>  ").Append(Loc.F("Room {0}", t.Room + 1));
                if (area.Length > 0) sb.Append(" · ").Append(area);
                sb.Append('\n');
                foreach (var l in t.Lines) sb.Append("    ").Append(Text(l, coop)).Append('\n');
                // A single share is not a split, so it needs two or more shares and some damage.
                if (t.Shares.Count > 1 && t.Shares.Any(s => s.Dealt > 0)) sb.Append("    ").Append(SharesLine(coop, t.Shares)).Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>Who of them did how much, with a star by the ones who didn't take a hit - works for the eight bosses and for an arena's waves alike.</summary>
        private static string SharesLine(CoopRunRecord c, IEnumerable<CoopPages.Share> shares)
            => "<color=#8A7058>" + Loc.T("Damage:") + "</color> " + string.Join(" · ", shares.Select(s =>
                string.Format("{0} {1} %", Name(c, s.Slot), s.Percent) + (s.Flawless ? " ★" : "")));

        /// <summary>
        /// Anything but the three names, an unknown or empty one included, reads as a run still
        /// going.
        /// </summary>
        private static string Result(string how)
        {
            switch (how)
            {
                case "Ending": return Loc.T("Victory");
                case "Death": return Loc.T("Defeat");
                case "Abandoned": return Loc.T("Abandoned");
                default: return Loc.T("In progress");
            }
        }

        /// <summary>One timeline line. Each argument that is a player's slot is given as such, so its name goes out in that player's colour.</summary>
        public static string Text(CoopPages.Line l, CoopRunRecord c)
        {
            var a = new object[l.Args.Length];
            // Slots lines up with the first arguments: where argument i has a slot, the coloured
            // name replaces the raw text. Slots beyond Args.Length are ignored, because the array
            // is sized by Args.
            for (int i = 0; i < a.Length; i++) a[i] = i < l.Slots.Length ? (object)Name(c, l.Slots[i]) : l.Args[i];
            // A missing argument becomes "", so a line with fewer arguments than its text expects
            // still formats.
            object A(int i) => i < a.Length ? a[i] : (object)"";
            // The key is both the match and the text handed to Loc, so changing a case's wording
            // here changes what gets translated.
            switch (l.Key)
            {
                case "{0} voted for door {1}": return Loc.F("{0} voted for door {1}", A(0), A(1));
                case "Everyone agreed: door {0}": return Loc.F("Everyone agreed: door {0}", A(0));
                case "Coin flip: door {0} won ({1} chance)": return Loc.F("Coin flip: door {0} won ({1} chance)", A(0), A(1));
                case "Time ran out: door {0} by the votes in": return Loc.F("Time ran out: door {0} by the votes in", A(0));
                case "{0} took {1}": return Loc.F("{0} took {1}", A(0), A(1));
                case "{0} took {1} gold": return Loc.F("{0} took {1} gold", A(0), A(1));
                case "{0} took {1} bones": return Loc.F("{0} took {1} bones", A(0), A(1));
                case "{0} bought {1} for {2} gold": return Loc.F("{0} bought {1} for {2} gold", A(0), A(1), A(2));
                case "{0} upgraded {1} into {2}": return Loc.F("{0} upgraded {1} into {2}", A(0), A(1), A(2));
                case "{0} went down": return Loc.F("{0} went down", A(0));
                case "{0} went down ({1})": return Loc.F("{0} went down ({1})", A(0), A(1));
                case "{0} went down again and stays down until the room is cleared": return Loc.F("{0} went down again and stays down until the room is cleared", A(0));
                case "{0} revived {1}": return Loc.F("{0} revived {1}", A(0), A(1));
                case "{0} came back (room cleared)": return Loc.F("{0} came back (room cleared)", A(0));
                case "{0} defeated in {1}": return Loc.F("{0} defeated in {1}", A(0), A(1));
                case "{0} joined the run": return Loc.F("{0} joined the run", A(0));
                case "{0} left the run": return Loc.F("{0} left the run", A(0));
                case "{0} came back to the run": return Loc.F("{0} came back to the run", A(0));
                // The end line's argument is a result name, not a slot, so it goes through Result
                // to be translated.
                case "The run ended: {0}": return Loc.F("The run ended: {0}", Result(l.Args.Length > 0 ? l.Args[0] : ""));
            }
            // An unknown key is shown untranslated. Every placeholder in it must have an argument
            // here, because string.Format has no "" fallback like A.
            return string.Format(CultureInfo.InvariantCulture, l.Key, a);
        }
    }
}
