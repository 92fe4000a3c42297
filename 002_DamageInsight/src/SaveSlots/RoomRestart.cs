using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DamageInsight.Codex;
using DamageInsight.Coop;
using DamageInsight.Crash;
using DamageInsight.Daily;
using DamageInsight.History;
using DamageInsight.Lang;
using DamageInsight.Patches;
using DamageInsight.Rewards;
using DamageInsight.UI;
using Characters;
using Data;
using Level;
using Platforms;
using Scenes;
using Services;
using Singletons;
using UnityEngine;

namespace DamageInsight.SaveSlots
{
    /// <summary>Restarts the current room: the run goes back to the save made when the room was entered.</summary>
    /// <remarks>
    /// <para>The save is taken every time a room is entered (<see cref="OnRoomSaved"/>), together with the
    /// seed and slot it belongs to, so a save owned by another run or slot is never used.</para>
    /// <para>In a daily slot with a try running, the restart ends that daily run instead, like leaving the
    /// game: no save is handed over and the rewards are not rewound.</para>
    /// </remarks>
    public static class RoomRestart
    {
        /// <summary>True while a restart is under way.</summary>
        public static bool Restarting => _restarting;

        /// <summary>Forget everything: used when the slot itself is wiped (Reset) or removed.</summary>
        public static void ForgetSlot()
        {
            // Seed and slot are left as they are: with _save null, CannotRestart refuses outside a
            // daily run anyway.
            _rewards = null;
            _save = null;
        }

        /// <summary>Ticked every frame. The key is armed with two presses (an accidental press must not
        /// reset the room).</summary>
        public static void Tick()
        {
            // The `!= true` form also covers a missing key setting, which counts as not pressed.
            if (!Enabled || Plugin.RoomRestartKey?.Value.IsDown() != true) return;
            // Presses made while typing or with one of these windows open are ignored, so they
            // neither arm nor fire.
            if (TextInput.IsTyping() || UI.SettingsPage.IsOpen || CodexWindow.IsOpen || CombatLogWindow.IsOpen) return;

            string reason = CannotRestart();
            // A refusal is shown on every press, including the first, so nothing is armed while a
            // restart can't happen.
            if (reason != null) { Notice.Show("restart", reason, 4f); return; }    // said loudly, never silently

            // The first press arms the key for ArmWindow seconds, and a second press inside that
            // window restarts. For example, a press at t=10 arms until 13; a press at 12 restarts,
            // but a press at 14 only arms again.
            if (Time.unscaledTime > _keyArmedUntil)
            {
                _keyArmedUntil = Time.unscaledTime + ArmWindow;
                string key = Plugin.RoomRestartKey.Value.ToString();
                Notice.Show("restart", EndsDailyRun
                    ? Loc.F("Press {0} again to restart the room. This ends your daily run (it goes on the board as it was).", key)
                    : Loc.F("Press {0} again to restart the room.", key), ArmWindow);
                return;
            }
            // Disarmed before restarting, so a third press starts a new arming.
            _keyArmedUntil = -1f;
            Restart();
        }

        /// <summary>Why the room can't be restarted right now, or null when it can.</summary>
        public static string CannotRestart()
        {
            if (!Enabled) return Loc.T("Restart room is switched off (SkulInsight settings).");
            if (CoopWorld.Current?.Active == true) return Loc.T("Restart room doesn't work in co-op: the room is shared.");
            if (_restarting || SlotSwitcher.Busy) return Loc.T("Please wait: the game is loading.");

            Character player = Service.Instance?.levelManager?.player;
            Chapter chapter = Service.Instance?.levelManager?.currentChapter;
            if (player == null || chapter == null || !InRunChapter(chapter.type))
                return Loc.T("Restart room works during a run (not in the castle).");
            if (player.health == null || player.health.dead)
                return Loc.T("Not after dying: the run is over.");
            if (CrashReporter.ScreenBlack || Map.Instance == null)
                return Loc.T("Please wait until the room has loaded.");            // mid-transition: let it settle first
            // Outside a daily run the room's save must belong to this run and this slot.
            if (!EndsDailyRun && (_save == null || _seed != Data.GameData.Save.instance.randomSeed
                || _slot != SlotStore.Active || !Data.GameData.Save.instance.hasSave))
                return Loc.T("This room has no save to go back to yet (it is made when you enter a room).");
            return null;
        }

        /// <summary>True in a daily slot while a try is running: a restart ends that run.</summary>
        public static bool EndsDailyRun => DailyRun.InDailySlot && DailyService.State.Tries.Values.Any(t => t.State == "started");

        /// <summary>Called every time a room is entered: this room's save, and the room's reward snapshot.</summary>
        public static void OnRoomSaved()
        {
            if (!Enabled) return;
            Chapter chapter = Service.Instance?.levelManager?.currentChapter;
            Data.GameData.Save saved = Data.GameData.Save.instance;
            if (chapter == null || !InRunChapter(chapter.type) || saved == null || !saved.hasSave)
            {
                _rewards = null;
                _save = null;                               // no run on screen: nothing worth having
                return;
            }
            // Taken at entry, so anything gained later in the room is not part of what a restart
            // returns to.
            _save = SlotSwitcher.Model.ToJson();
            _seed = saved.randomSeed;
            _slot = SlotStore.Active;
            _rewards = RewardStore.RoomSnapshot();
        }

        private static void Restart()
        {
            // Checked again so the conditions hold at the moment of the restart itself.
            string reason = CannotRestart();
            if (reason != null) { Notice.Show("restart", reason, 5f); return; }

            // Set before any work so CannotRestart refuses another restart meanwhile. It is
            // cleared in the catch block or at the end of ContinueAtTitle.
            _restarting = true;
            // Read once, so the whole restart follows a single branch even if the try's state
            // changes partway through.
            bool daily = EndsDailyRun;
            try
            {
                // Hide the room being unwound.
                Service.Instance.fadeInOut.FadeOutImmediately();
                CodexTracker.SaveIfNeeded(true);                // the last beats count before things rewind
                // A daily run hands over no model, so the run is not rewound.
                var model = daily ? null : SaveFileModel.FromJson(ref _save);
                if (!daily)
                {
                    // Rewards are rewound only outside a daily run; in a daily run they stay as
                    // they are.
                    RewardStore.RestoreRoom(_rewards);
                    RunJournal.NoteRoomRestart();
                }
                RewardStore.Flush();
                Plugin.Log.LogInfo(daily ? "Restart room: in a daily run (it ends there, like leaving the game)" : "Restart room: back to the room's start");
                CrashReporter.Note(daily ? "restart room (daily run: it ends)" : "restart room");
                SlotSwitcher.ReturnToTitle(model);
                CoroutineProxy.instance.StartCoroutine(ContinueAtTitle());
            }
            catch (Exception e)
            {
                // Without clearing this, every later press would be refused with "the game is
                // loading".
                _restarting = false;
                Plugin.Log.LogError($"Restart room failed: {e}");
                Notice.Show("restart", Loc.T("The room could not be restarted. See BepInEx/LogOutput.log."), 6f);
            }
        }

        /// <summary>After the reload the game is back at the title screen; put the player straight back in
        /// the world with the scene's own StartGame, after stopping whatever it had running.</summary>
        private static IEnumerator ContinueAtTitle()
        {
            // Waits at most 30 s for the title scene. If it never appears, main is null below and
            // StartGame is skipped.
            float until = Time.unscaledTime + 30f;
            while (Scene<Main>.instance == null && Time.unscaledTime < until) yield return null;   // title screen is up
            // Gives the title scene two frames to start before its coroutines are stopped.
            yield return null;
            yield return null;
            Guard.Run("Restart room (continue)", () =>
            {
                Main main = Scene<Main>.instance;
                if (main == null) return;
                // Stops the title's own coroutines so they don't run alongside the new StartGame.
                main.StopAllCoroutines();
                main.StartGame();
            });
            // _restarting stays true until the title scene is gone (or 30 s pass), so no press is
            // taken during the reload.
            until = Time.unscaledTime + 30f;                                // the re-entry itself can take a few frames
            while (Scene<Main>.instance != null && Time.unscaledTime < until) yield return null;
            _restarting = false;
        }

        /// <summary>
        /// A missing config entry counts as switched on.
        /// </summary>
        private static bool Enabled => Plugin.RoomRestartEnabled?.Value ?? true;

        /// <summary>
        /// Every chapter type except these four counts as part of a run.
        /// </summary>
        private static bool InRunChapter(Chapter.Type type) =>
            type != Chapter.Type.Test && type != Chapter.Type.Tutorial && type != Chapter.Type.Castle && type != Chapter.Type.HardmodeCastle;

        /// <summary>The save to go back to: taken when the room was entered, with the seed and slot it
        /// belongs to. Null outside a run.</summary>
        private static string _save;
        private static string _rewards;       // the room's starting reward state (see RewardStore.RoomSnapshot)
        private static int _seed;
        private static int _slot = -1;
        private static float _keyArmedUntil = -1f;
        private static bool _restarting;

        /// <summary>How long a first press stays armed.</summary>
        private const float ArmWindow = 3f;
    }
}
