using System;
using Data;
using HarmonyLib;
using Runnables;

namespace DamageInsight.Coop
{
    /// <summary>
    /// Ascension (Dark Mirror) as a co-op shared setting. The game keeps one
    /// hardmode level per save file (<see cref="GameData.HardmodeProgress"/>, persisted by a key
    /// the consumables already ride), so a client whose own save sits at another level would play
    /// the host's run with a castle rule it never picked - and <c>SaveAll</c> runs on its own
    /// level-ups, which would write the host's level into the client's invincible file. The
    /// client's own level is remembered (only if this is how the save was opened); while the run
    /// is the host's, every save write (<see cref="GameData.HardmodeProgress.SaveAll"/>) puts it
    /// back - the game's writes, Dark Mirror's progress, and our backup sweep all pass through it,
    /// and a plain-quit write (ExitWithoutSave) no-ops its own session too. The castle reads the
    /// level once per visit (<see cref="ControlHardmodeLevel.Run"/>) and restores its own
    /// cheese counts (<see cref="ControlHardmodeLevel.RestoreCheesedMode"/>) whenever
    /// <c>isApplied</c> is off, so restoring between runs and watching the switch is enough -
    /// no engine edits. A level higher than the client's own save is worth bringing levels and
    /// clears for (the host's tiers apply, and beating one in this run is real progress here);
    /// a lower one isn't; equal keeps the client's cheese state on its own levels.
    /// </summary>
    internal static class DarkMirrorLevel
    {
        // The game's valid levels: 0 off, then 1-5 (NormalHardmodes), 6-8 (HardHardmodes),
        // 9-14 (RunHardmodes - the long ones). Mirrored per game version if the engine ever grows
        public const int FirstRun = 9;

        /// <summary>
        /// Run chapters are 9..14 inclusive at both ends.
        /// </summary>
        public const int LastRun = 14;

        /// <summary>
        /// The client's own level for the run being visited (its save's count, remembered the
        /// moment a guest castle showed a different one); null while neither is in play.
        /// </summary>
        private static int? _own;

        /// <summary>
        /// The <see cref="ControlHardmodeLevel"/> pass in flight wrote into <see cref="_played"/>
        /// while a borrowed level was on; finished in the patch (one at a time - the castle writes
        /// sequentially, per the blocking run-visited poll).
        /// </summary>
        private static int _clearedBefore;

        /// <summary>
        /// This is the level the latest Borrow put on. It is the ceiling CapCleared allows a pass
        /// to claim.
        /// </summary>
        private static int _played;

        /// <summary>
        /// A host's level is on in this game for the client's run right now - so the run-over
        /// banner's timer stays up (<see cref="WorldSync.RunClientsView"/>).
        /// </summary>
        public static bool Borrowed { get { return _own != null; } }

        /// <summary>
        /// The bounds are inclusive, so both 9 and 14 are run chapters.
        /// </summary>
        public static bool IsRunChapter(int chapter)
        {
            return chapter >= FirstRun && chapter <= LastRun;
        }

        /// <summary>
        /// The progress cap for a pass that started out borrowing: 0/1 take whatever the pass
        /// produced (this game's first tier matches the host's exactly there); anything higher
        /// may have ridden the host's "+1" and is capped to one past what this game had cleared
        /// before - never fewer than it had.
        /// </summary>
        public static int CapCleared(int cleared, int clearedBefore, int played)
        {
            // The result is never above `cleared`. With clearedBefore 2, played 6 and cleared 6,
            // the answer is min(6, max(2, min(6, 3))) = 3. With clearedBefore 5, played 7 and
            // cleared 4, it is min(4, max(5, 6)) = 4.
            return Math.Min(cleared, Math.Max(clearedBefore, Math.Min(played, clearedBefore + 1)));
        }

        /// <summary>
        /// Start borrowing (when the host's level is higher than the client's own save has): the
        /// game's own count comes back between runs via the <see cref="SaveOwnLevel"/> patch, its
        /// <c>SaveAll</c> calls writing this client's number instead of the host's (so their
        /// level-ups can never leak the host's tier or clear state into this save). The first
        /// call keeps the client's own level; later calls - e.g. a host's level change mid-run -
        /// just switch which level is on. Every borrow writes a trace line for diagnosis
        /// </summary>
        public static void Borrow(int hostLevel)
        {
            // The host's number is clamped to 0..maxLevel so an out-of-range wire value never
            // lands in the game's field.
            int level = Math.Max(0, Math.Min(GameData.HardmodeProgress.maxLevel, hostLevel));
            // Only the first borrow captures the save's own level and cleared count. A later
            // borrow would otherwise capture the host's level as "own". This capture must run
            // before the assignment below overwrites the level.
            if (_own == null)
            {
                _own = GameData.HardmodeProgress.hardmodeLevel;
                _clearedBefore = GameData.HardmodeProgress.clearedLevel;
            }
            if (GameData.HardmodeProgress.hardmodeLevel != level)
                Plugin.Log.LogInfo("[Coop] Dark Mirror level " + level + " (the host's) for this run; this game's own " + _own.Value + " comes back in the castle");
            // `_played` follows every borrow, so a mid-run host change moves the cap's ceiling
            // too.
            GameData.HardmodeProgress.hardmodeLevel = _played = level;
            CoopTrace.Write("dm-level", 0, -1, null, "host " + level + ", own " + _own.Value + ", cleared " + _clearedBefore);
        }

        /// <summary>
        /// Put this game's level back (no-op while nothing is borrowed). The castle's own level
        /// was never changed - a restore skips the level application while a run is on - so only
        /// the in-run value needs flipping back; on a hub load (the promise reward) the castle
        /// reads the restored value, adds its reward, and plays the visit as that count
        /// </summary>
        public static void Restore()
        {
            if (_own == null) return;
            int own = _own.Value;
            // Clearing `_own` first makes Borrowed false and makes a second Restore a no-op.
            _own = null;
            if (GameData.HardmodeProgress.hardmodeLevel != own)
                Plugin.Log.LogInfo("[Coop] Dark Mirror level back to this game's own " + own);
            GameData.HardmodeProgress.hardmodeLevel = own;
        }

        /// <summary>
        /// Every <see cref="GameData.HardmodeProgress.SaveAll"/> write during a borrowed run
        /// carries this game's level instead (the level-up request, Dark Mirror's progress write,
        /// and our post-apply sweep all pass through it); a plain-quit write no-ops its own
        /// session and so wasn't going to write the host's level either. The prior value is
        /// threaded through the Prefix/Postfix pair so a write the vanilla method makes while the
        /// client's own level is back (the promise reward's count-up, which Restore's watcher runs
        /// on - it must wait for the castle to load, after VisitedType flips to hub) keeps that.
        /// A runtime-only count-up needs no such care - a SaveAll during a borrowed (run) session
        /// only happens off the castle promise's path
        /// </summary>
        [HarmonyPatch(typeof(GameData.HardmodeProgress), "SaveAll")]
        public static class SaveOwnLevel
        {
            /// <summary>
            /// `__state` stays null when nothing is borrowed, so the Postfix leaves whatever
            /// SaveAll produced untouched.
            /// </summary>
            static void Prefix(out int? __state)
            {
                __state = null;
                if (_own == null) return;
                __state = GameData.HardmodeProgress.hardmodeLevel;
                // From here until the Postfix, SaveAll sees and persists this game's own level.
                GameData.HardmodeProgress.hardmodeLevel = _own.Value;
            }

            static void Postfix(int? __state)
            {
                // This puts the host's level back after the write, so the run continues on the
                // borrowed tier.
                if (__state != null) GameData.HardmodeProgress.hardmodeLevel = __state.Value;
            }
        }

        /// <summary>
        /// Dark Mirror completions are client-side achievement progress like any other run's:
        /// cap its count to what this game had before the session (a tier beaten above its
        /// own level rides the host's "+1" step unless we cap it - one past the old progress is
        /// exactly its own next level), then write the real save
        /// </summary>
        [HarmonyPatch(typeof(ControlHardmodeLevel), "Run")]
        public static class CapProgress
        {
            static void Postfix()
            {
                // This only acts during a borrowed run. A pass in this game's own run keeps
                // whatever it produced.
                if (_own == null) return;
                int cleared = GameData.HardmodeProgress.clearedLevel;
                int capped = CapCleared(cleared, _clearedBefore, _played);
                // When the cap changes nothing, no extra save is made.
                if (capped == cleared) return;
                GameData.HardmodeProgress.clearedLevel = capped;
                // `_own` is still set here, so this SaveAll also goes through SaveOwnLevel and
                // persists the client's own level with the capped count.
                GameData.HardmodeProgress.SaveAll();
                Plugin.Log.LogInfo("[Coop] Dark Mirror progress: cleared level " + capped + " (this game's next level), not the host's " + cleared);
            }
        }
    }
}
