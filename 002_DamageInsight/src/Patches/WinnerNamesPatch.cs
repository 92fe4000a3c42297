/*
 * Replaces the name on an adventurer label with a daily-run winner's name, chosen by Pick. In the
 * daily slot, the winner of the board being played takes priority. Otherwise a random distinct
 * winner is chosen. ScriptOf guesses the name's script from its characters, so FontFallback can
 * prepare glyphs before the text is set.
 */
using System.Collections.Generic;
using System.Linq;
using DamageInsight.Daily;
using DamageInsight.Lang;
using HarmonyLib;

namespace DamageInsight.Patches
{
    // The adventurers carry the names of daily-run winners: the winner of the
    // board being played when in the daily slot, otherwise any winner.
    [HarmonyPatch(typeof(global::UI.Adventurer.AdventurerNamePool), "OnEnable")]
    public static class WinnerNamesPatch
    {
        static void Postfix(global::UI.Adventurer.AdventurerNamePool __instance)
        {
            Guard.Run("Winners as adventurers", () =>
            {
                string name = Pick();
                if (name == null || __instance._text == null)
                    return;
                FontFallback.For(ScriptOf(name));
                __instance._text.text = name;
            });
        }

        internal static string Pick()
        {
            // Returns null when the setting is off, the daily service is disabled, or there are no
            // champions, and the label then keeps its own name.
            if (Plugin.DailyWinnerNames?.Value == false || !DailyService.Enabled)
                return null;
            List<(string Board, string Name)> champions = DailyService.Champions;
            if (champions == null || champions.Count == 0)
                return null;

            if (DailyRun.InDailySlot)
            {
                // The try that is armed or started identifies the board in play. If there is none,
                // the lookup finds no match and yields a default tuple whose Name is null.
                DailyTry playing = DailyService.State.Tries.Values
                    .FirstOrDefault(t => t.State == "armed" || t.State == "started");
                (string Board, string Name) mine = champions
                    .FirstOrDefault(c => playing != null && c.Board == playing.Board);
                if (!string.IsNullOrEmpty(mine.Name))
                    return mine.Name;
            }

            // Empty names are dropped and duplicates removed, so a winner of several boards is not
            // more likely to be chosen. Range with ints excludes its upper bound, so the index
            // stays valid.
            List<string> names = champions.Select(c => c.Name).Where(n => n.Length > 0).Distinct().ToList();
            if (names.Count == 0)
                return null;
            return names[UnityEngine.Random.Range(0, names.Count)];
        }

        internal static string ScriptOf(string name)
        {
            // The order matters: Hangul syllables and kana both lie above U+2E80, so they must be
            // tested before the broad CJK catch-all. A name with none of these gives an empty
            // string.
            if (name.Any(c => c >= '\uAC00' && c <= '\uD7AF'))
                return "ko";
            if (name.Any(c => c >= '\u3040' && c <= '\u30FF'))
                return "ja";
            if (name.Any(c => c >= '\u2E80'))
                return "zh-Hans";
            return "";
        }
    }
}
