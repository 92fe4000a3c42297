/*
 * Takes each achievement the game grants (OnSet), drops it while in the daily slot or while the
 * Codex tracker is paused, and records it in AchievementStore for the open save, with a toast.
 * Before the first grant is recorded, CheckProofs credits once per save everything Proven finds in
 * the game's counters, Dark Mirror progress, platform best times, Codex and run history. EarnedOf
 * and Progress serve the list view, reading daily achievements from the daily state and counters
 * live from the game data. TakeOverSteam copies the Steam account's unlocks into slot 1 a single
 * time, and Unveiled decides whether a secret achievement is shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Characters;
using Data;
using DamageInsight.Codex;
using DamageInsight.Daily;
using DamageInsight.History;
using DamageInsight.SaveSlots;
using DamageInsight.UI;
using Hardmode.DCDefense;
using Platforms;
using Singletons;
using static Platforms.Achievement;

namespace DamageInsight.Achievements
{
    /// <summary>
    /// Records the achievements the game grants on the open save, credits those the save already proves, and can take over
    /// the Steam account's achievements into slot 1.
    /// </summary>
    public static class AchievementTracker
    {
        /// <summary>
        /// Ids already logged as unknown, so each unknown id is logged once; nothing here ever
        /// clears the set.
        /// </summary>
        private static readonly HashSet<string> UnknownSaid = new HashSet<string>();

        /// <summary>
        /// Every method that writes to the store checks this first, so nothing is recorded in the
        /// daily slot or while the Codex tracker is paused.
        /// </summary>
        private static bool Recording => !(DailyRun.InDailySlot || CodexTracker.Paused);

        /// <summary>One achievement the game granted, as the game sent it.</summary>
        public static void OnSet(Platforms.Achievement.Type type)
        {
            if (!Recording)
                return;

            // The enum name is the id, so the catalog must use the game's own enum names as keys.
            string id = type.ToString();
            AchievementInfo info = AchievementCatalog.Get(id);
            if (info == null)
            {
                if (UnknownSaid.Add(id))
                    Plugin.Log.LogInfo($"Achievements: the game gave {id}, which the table doesn't know (a game update?)");
                return;
            }

            // The proof check runs first. If the save already proves this achievement, it is
            // credited with How = Save, the Earn below returns false, and no log line or toast
            // follows.
            CheckProofs();
            bool earned = AchievementStore.Earn(id, DateTime.UtcNow, EarnedHow.Run, RunJournal.Current?.Id ?? "");
            // Earn refuses ids already recorded, so a repeated grant of the same achievement does
            // nothing more.
            if (!earned)
                return;
            Plugin.Log.LogInfo($"Achievements: slot {SlotStore.Active} earned {id} ({AchievementStore.Count()} / {AchievementCatalog.All.Count})");
            // When the setting is missing, toasts are shown.
            if (Plugin.AchievementNotice?.Value ?? true)
                AchievementToast.Show(info);
        }

        /// <summary>
        /// Credits, once per save, the achievements the save already proves: counters, the Dark Mirror progress, the stage best
        /// times, the Codex and the run history.
        /// </summary>
        public static void CheckProofs()
        {
            // ProofsChecked is stored in the save's file, so the check runs once per save and
            // again only after ForgetSlot and a different file.
            if (!Recording || AchievementStore.ProofsChecked)
                return;

            List<string> proven = Proven();
            DateTime now = DateTime.UtcNow;
            // Count calls Earn for every proven id and counts only the ones newly recorded; ids
            // already earned keep their first earning.
            int added = proven.Count(id => AchievementStore.Earn(id, now, EarnedHow.Save));
            // This is marked even when a source failed inside Try, so a source that could not be
            // read is not retried on this save.
            AchievementStore.MarkProofsChecked();
            Plugin.Log.LogInfo($"Achievements: slot {SlotStore.Active}: {added} proven by the save and the Codex ({string.Join(", ", proven)})");
        }

        private static List<string> Proven()
        {
            var ids = new List<string>();
            // Several sources can name the same achievement, so duplicates are dropped here, and
            // so are ids the catalog does not know.
            void Add(string id)
            {
                if (!ids.Contains(id) && AchievementCatalog.Get(id) != null)
                    ids.Add(id);
            }

            // Each source is guarded on its own, so a failure logs a warning and the remaining
            // sources are still read.
            void Try(string what, Action read)
            {
                try { read(); }
                catch (Exception e) { Plugin.Log.LogWarning($"Achievements: {what} not read for the save's proofs: {e.Message}"); }
            }

            Try("the counters", () =>
            {
                if (GameData.Progress.deaths > 0)
                    Add("TheLegendBegins");
                if (GameData.Progress.totalAdventurerKills >= 100)
                    Add("HeroSlayer");
                if (GameData.Currency.heartQuartz.totalIncome >= 100)
                    Add("Darkheart");
                if (GameData.Progress.cutscene.GetData(CutScenes.Key.HomeComing))
                    Add("GoHome");
            });

            Try("the Dark Mirror", () =>
            {
                // The cleared level is clamped to the table. With a 5-entry table, clearedLevel 9
                // credits indices 0 to 4, and a negative value credits none of them.
                int endless = Math.Min(GameData.HardmodeProgress.clearedLevel, AchievementCatalog.DarkMirrorLevels.Length - 1);
                if (endless >= 0)
                    Add("AnotherHarmonia");
                for (int i = 0; i <= endless; i++)
                    Add(AchievementCatalog.DarkMirrorLevels[i]);
                GameData.HardmodeProgress.DemonCastleDefense castle = GameData.HardmodeProgress.instance.demonCastleDefense;
                if (castle.emperorCleared)
                {
                    Add("TheWarBegins");
                    Add("TruePeace");
                }
                if (castle.hiddenBossClearedLevel >= 0)
                    Add("TrueSalvation");
                if (castle.fragmentGainCount >= Platforms.Achievement.BoneSpecialistCount)
                    Add("BoneSpecialist");
                if (castle.CountOfGainedSuperInscription() >= WitchsHelpCount)
                    Add("WitchsHelp");
                // A single clue found is enough, so the loop stops at the first one.
                foreach (HiddenBossClues.Type clue in (HiddenBossClues.Type[])Enum.GetValues(typeof(HiddenBossClues.Type)))
                    if (castle.GetHiddenBossClues(clue))
                    {
                        Add("HiddenExistence");
                        break;
                    }
            });

            Try("the stage best times", () =>
            {
                foreach (var item in Singletons.PersistentSingleton<PlatformManager>.Instance.platform.data.IntData)
                {
                    // Entries holding int.MaxValue are skipped, and so are keys outside the
                    // best-time prefix.
                    if (item.Value == int.MaxValue || !item.Key.StartsWith("Record/bestTime/", StringComparison.Ordinal))
                        continue;
                    // For "Record/bestTime/HardmodeChapter3/x" the cut gives "HardmodeChapter3",
                    // then "Chapter3", so normal and Hardmode times prove the same achievement.
                    string world = item.Key.Substring("Record/bestTime/".Length).Split('/')[0].Replace("Hardmode", "");
                    switch (world)
                    {
                        case "Chapter2": Add("SavedElderEnt"); break;
                        case "Chapter3": Add("TheendofGoldManeKnights"); break;
                        case "Chapter4": Add("FakeGoddessGone"); break;
                        case "Chapter5": Add("LeoniasFall"); break;
                        case "Chapter6": Add("TheWarBegins"); break;
                    }
                }
            });

            Try("the Codex", () =>
            {
                (string Entry, string Id)[] bosses =
                {
                    ("enemy:Yggdrasil", "SavedElderEnt"),
                    ("enemy:AwakenLeiana", "TheendofGoldManeKnights"),
                    ("enemy:Chimera", "FakeGoddessGone"),
                    ("enemy:Pope", "LeoniasFall"),
                    ("enemy:FirstHero3", "FirstHeroLastBattle"),
                    ("enemy:DarkSkul2", "TrueSalvation")
                };
                // A boss counts once its Codex entry shows at least one kill; a missing entry
                // counts as zero.
                foreach (var boss in bosses)
                    if ((CodexTracker.Progress.Peek(boss.Entry)?.Kills ?? 0) > 0)
                        Add(boss.Id);
                foreach (CodexEntry entry in CodexCatalog.Entries.Where(e => e.Category == CodexCategory.Skulls && e.Group == "Legendary"))
                {
                    if ((CodexTracker.Progress.Peek(entry.Id)?.PickedUp ?? 0) <= 0)
                        continue;
                    AchievementInfo skull = AchievementCatalog.ForSkull(entry.Key);
                    // Only a catalog entry of Skull kind is credited for a picked-up legendary
                    // skull.
                    if (skull != null && skull.Kind == AchievementKind.Skull)
                        Add(skull.Id);
                }
            });

            Try("the run history", () =>
            {
                foreach (RunRecord run in RunJournal.Runs())
                {
                    if (run.Easy)
                        Add("RookieWelcome");
                    if (run.DarkMirror && run.Result == RunResult.Death)
                        Add("NewBeginning");
                    if (run.Ending == "normal")
                        Add("FirstHeroLastBattle");
                    if (run.Ending == "emperor")
                        Add("TruePeace");
                }
            });
            return ids;
        }

        /// <summary>The earning of an achievement: daily ones from the daily state, the rest from this save.</summary>
        public static EarnedAchievement EarnedOf(AchievementInfo info)
        {
            if (info == null)
                return null;
            // Daily achievements are not in the store. The record is rebuilt from the daily state
            // on every call, with How always Run.
            if (info.Kind == AchievementKind.Daily)
            {
                return DailyService.State.Achievements.TryGetValue(info.Id, out var at)
                    ? new EarnedAchievement { Id = info.Id, At = at, How = EarnedHow.Run }
                    : null;
            }
            return AchievementStore.Get(info.Id);
        }

        /// <summary>
        /// How far a counter-based achievement has come toward its target, read live; null for achievements without a counter.
        /// </summary>
        public static (int Current, int Target)? Progress(AchievementInfo info)
        {
            if (info == null || info.Target <= 0)
                return null;
            if (info.Kind == AchievementKind.Daily)
            {
                // The counter is capped at the target, so 7 toward a target of 5 reads (5, 5).
                return (Math.Min(DailyService.State.Counter(info.Counts), info.Target), info.Target);
            }
            try
            {
                int have;
                switch (info.Id)
                {
                    case "HeroSlayer":
                        have = GameData.Progress.totalAdventurerKills;
                        break;
                    case "Darkheart":
                        have = GameData.Currency.heartQuartz.totalIncome;
                        break;
                    case "BoneSpecialist":
                        have = GameData.HardmodeProgress.instance.demonCastleDefense.fragmentGainCount;
                        break;
                    case "WitchsHelp":
                        have = GameData.HardmodeProgress.instance.demonCastleDefense.CountOfGainedSuperInscription();
                        break;
                    // An id without a live counter here yields null even when the catalog gives it
                    // a Target.
                    default:
                        have = -1;
                        break;
                }
                return have >= 0 ? (Math.Min(have, info.Target), info.Target) : ((int, int)?)null;
            }
            catch (Exception)
            {
                // Any failure reading the game data shows as no progress rather than throwing into
                // the UI.
                return null;
            }
        }

        /// <summary>Whether the open save may take over Steam's achievements: only slot 1, once.</summary>
        public static bool CanTakeOverSteam => Recording && SlotStore.Active == 1 && AchievementStore.SteamTaken == null;

        /// <summary>
        /// Takes the achievements the Steam account holds into slot 1, each with its unlock time where Steam has one.
        /// </summary>
        public static int TakeOverSteam()
        {
            // SteamTaken is kept in the save's file, so once it is set this returns 0 on every
            // later call for that save.
            if (!CanTakeOverSteam)
                return 0;
            int taken = 0;
            // TryState is false when Steam cannot be asked. An achievement already on the save
            // keeps its first earning, and a missing unlock time falls back to now.
            foreach (AchievementInfo info in AchievementCatalog.All.Where(a => a.OnSteam))
                if (AchievementSteam.TryState(info.Id, out bool achieved, out DateTime? at) && achieved
                    && AchievementStore.Earn(info.Id, at ?? DateTime.UtcNow, EarnedHow.Steam))
                    taken++;
            // This is marked even when nothing was taken, for example when Steam is not running,
            // so the take-over is not offered again on this slot.
            AchievementStore.MarkSteamTaken(DateTime.UtcNow);
            Plugin.Log.LogInfo($"Achievements: slot 1 took over {taken} achievements from Steam");
            return taken;
        }

        /// <summary>
        /// Whether an achievement may be shown openly: normal ones always, a secret one only when the veil is off, when it is
        /// earned or revealed on this save, or when the Codex entry that lifts it has been seen or killed.
        /// </summary>
        public static bool Unveiled(AchievementInfo info)
        {
            // Only an explicit false on the veil setting shows everything; a missing setting
            // leaves the veil on.
            if (info == null || !info.Secret || (Plugin.AchievementVeil?.Value == false))
                return true;
            if (AchievementStore.IsEarned(info.Id) || AchievementStore.IsRevealed(info.Id))
                return true;
            // A secret with no Codex entry to lift it stays hidden until it is earned or revealed.
            if (info.LiftedBy.Length == 0)
                return false;
            EntryProgress prog = CodexTracker.Progress.Peek(info.LiftedBy);
            // Seeing or killing the entry once is enough; an entry with no progress leaves the
            // secret hidden.
            return prog != null && (prog.Seen > 0 || prog.Kills > 0);
        }
    }
}
