using System;
using System.Linq;
using DamageInsight.Lang;
using DamageInsight.SaveSlots;
using DamageInsight.UI;
using UnityEngine;

namespace DamageInsight.Daily
{
    /// <summary>
    /// The player's side of daily runs. The daily slot is a normal save slot:
    /// leaving for it copies the current save into it, and the day's seed is
    /// kept on the slot's save.
    /// </summary>
    public static partial class DailyRun
    {
        /// <summary>Remembers the try and step that already reloaded the castle
        /// (one reload each).</summary>
        private static string _castleReloadedFor = "";
        // Last try we showed the "ready" notice for (show once per try).
        private static string _seedNoticeFor = "";

        /// <summary>true while the player is in the daily slot.</summary>
        public static bool InDailySlot => SlotStore.Active == 9;

        /// <summary>The slot the player was in when the day began.</summary>
        public static int Origin => DailyService.State.Origin;

        /// <summary>Today's own try (today's date and board).</summary>
        public static DailyTry TodaysTry
        {
            get
            {
                var today = DailyService.Today;
                // Null until the day's info has loaded; callers must handle a null try.
                return today == null ? null : DailyService.State.TryOf(today.Date, today.Board);
            }
        }

        /// <summary>True if the player owns the game's DLC pack (they have to play it to run its boards).</summary>
        public static bool OwnsDlc
        {
            get
            {
                try
                {
                    // Any failure reaching the platform or its DLC manager counts as not owned, so
                    // a missing manager blocks DLC boards instead of throwing.
                    return Singletons.PersistentSingleton<Platforms.PlatformManager>.Instance.platform
                        .dlcManager.mythologyPack.owned;
                }
                catch (Exception) { return false; }
            }
        }

        /// <summary>True if the daily try on the player's hands is played on a DLC board.</summary>
        public static bool DlcBoard
        {
            get
            {
                var cur = Current;
                return cur != null && DailyBoards.HasDlc(cur.Board);
            }
        }

        /// <summary>An unsent ending, waiting in the daily slot.</summary>
        public static DailyTry Ended => DailyService.State.Tries.Values
            .FirstOrDefault(t => t.State == "ended");

        /// <summary>The daily try on the player's hands right now (the newest one left
        /// open here, whatever its board).</summary>
        private static DailyTry Current
        {
            get
            {
                if (!InDailySlot) return null;
                // Ordinal order on the date string picks the newest only while dates share one
                // fixed-width format.
                return DailyService.State.Tries.Values
                    .Where(x => x.State == "armed" || x.State == "started")
                    .OrderByDescending(x => x.Date, StringComparer.Ordinal)
                    .FirstOrDefault();
            }
        }

        /// <summary>True for the busy reload where the daily run goes to the castle
        /// of its board.</summary>
        private static bool _castleSwitching;

        /// <summary>Called from the game's save writes: in the daily slot the
        /// seed only ever comes from the day.</summary>
        public static void KeepSeed(Data.GameData.Save save)
        {
            var cur = Current;
            // Only an armed try pins the seed; once started or ended, the game's own writes stand.
            if (cur == null || cur.State != "armed") return;
            if (save.randomSeed != cur.Seed) save._randomSeed.value = cur.Seed;
        }

        /// <summary>The blessing chosen from the day's seed, so every player of the day
        /// gets the same one.</summary>
        public static bool SeededBlessing(CutScenes.Shots.Events.Customs.ApplyBlessing shot)
        {
            var cur = Current;
            if (cur == null || shot._blessings == null || shot._blessings.Length == 0) return false;
            var character = shot._target.character;
            // The fixed XOR keeps the blessing roll apart from other draws on the same seed, and a
            // fresh Random per call gives every player the same index for the day.
            var index = new System.Random(cur.Seed ^ 7020117).Next(shot._blessings.Length);
            var blessing = UnityEngine.Object.Instantiate(shot._blessings[index]);
            blessing.Apply(character);
            // The clone's clip and keys are used, so the shot's cached keys point at the chosen
            // blessing, not the prefab's.
            shot._holyGrailAnimator.Play(blessing.clip.name);
            shot._nameKeyCache.key = blessing.activatedNameKey;
            shot._chatKeyCache.key = blessing.activatedChatKey;
            Plugin.Log.LogInfo("Daily run: the blessing from the day's seed (" +
                blessing.name.Replace("(Clone)", "").Trim() + ")");
            return true;
        }

    }
}
