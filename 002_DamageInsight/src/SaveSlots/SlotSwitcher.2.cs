using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DamageInsight.Achievements;
using DamageInsight.Codex;
using DamageInsight.Daily;
using DamageInsight.History;
using DamageInsight.Lang;
using DamageInsight.Patches;
using DamageInsight.Rewards;
using DamageInsight.UI;
using Platforms;
using Scenes;
using Services;
using Singletons;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DamageInsight.SaveSlots
{
    /// <summary>
    /// The slot setting in game, and switching between the game's own slots.
    ///
    /// Switching rewrites the save model in place while it stays alive; then it is saved
    /// again and the scene is reloaded. The player's chosen language stays (Settings/ is
    /// never taken from another slot).
    /// </summary>
    internal static class SlotSwitcher
    {
        /// <summary>True while a switch or a copy is under way; the save slots button waits it out.</summary>
        public static bool Busy { get; private set; }

        /// <summary>
        /// The setting is clamped to 3..5 slots, and the selection to 1..SlotCount, so a
        /// hand-edited config can't pick a slot outside the range.
        /// </summary>
        public static int SlotCount => Mathf.Clamp(Plugin.SaveSlotCount.Value, 3, 5);
        public static int Selected => Mathf.Clamp(Plugin.SaveSlotSelected.Value, 1, SlotCount);

        private static SaveFileModel Model => PersistentSingleton<PlatformManager>.Instance.platform.data;
        private static string CodexFolder => CodexTracker.Folder;

        public static void ConnectSettingsPage()
        {
            SettingsCatalog.SlotCount = () => SlotCount;
            SettingsCatalog.SlotValue = slot => slot == SlotStore.Active
                ? Loc.F("{0} (playing)", slot)
                : SlotStore.HasGame(slot)
                    ? slot.ToString(CultureInfo.InvariantCulture)
                    : Loc.F("{0} (empty)", slot);
            SettingsCatalog.SlotDetails = Details;
        }

        /// <summary>
        /// Flattens all five typed stores into text pairs in the form SlotSummary reads: invariant
        /// numbers, "R" for floats so they round-trip, and "true"/"false" for bools.
        /// </summary>
        private static List<(string Key, string Value)> ValuesOf(SaveFileModel model)
        {
            var values = new List<(string Key, string Value)>();
            values.AddRange(model.StringData.Select(i => (i.Key, i.Value ?? "")));
            values.AddRange(model.IntData.Select(i => (i.Key, i.Value.ToString(CultureInfo.InvariantCulture))));
            values.AddRange(model.FloatData.Select(i => (i.Key, i.Value.ToString("R", CultureInfo.InvariantCulture))));
            values.AddRange(model.BoolData.Select(i => (i.Key, i.Value ? "true" : "false")));
            values.AddRange(model.UlongData.Select(i => (i.Key, i.Value.ToString(CultureInfo.InvariantCulture))));
            return values;
        }

        /// <summary>What a slot holds, in words: nothing, or chapters, witch and last time.</summary>
        public static string Details(int slot)
        {
            try
            {
                SaveFileModel model;
                // The active slot is read from the live model, because its file on disk can be
                // older than what is being played.
                if (slot == SlotStore.Active)
                    model = Model;
                else
                {
                    var json = SlotStore.ReadSave(slot);
                    if (json == null)
                        return Loc.F("Slot {0} is empty. Play it to start a new game (intro and tutorial); your other slots stay as they are.", slot);
                    // Any read or parse failure falls to the catch below, so one broken slot shows
                    // as unreadable instead of breaking the picker.
                    model = SaveFileModel.FromJson(ref json);
                }

                var values = ValuesOf(model);
                // When a key turns up in two stores, the later store wins (order: string, int,
                // float, bool, ulong).
                var byKey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var (key, value) in values)
                    byKey[key] = value;

                var lines = SlotSummary.Lines(
                    slot,
                    playing: slot == SlotStore.Active,
                    lastPlayed: SlotStore.LastPlayedAt(slot),
                    value: key => byKey.TryGetValue(key, out var value) ? value : null,
                    witchLevels: SlotSummary.WitchLevels(values),
                    place: Place);
                return string.Join("\n", lines);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Save slots: slot " + slot + " can't be read: " + ex.Message);
                return Loc.F("Slot {0} can't be read.", slot);
            }
        }

        /// <summary>A chapter and room in words.</summary>
        public static string Place(int chapterIndex, int stage, int path)
        {
            string chapterKey, stageKey;
            // Chapter index 14 has its own keys. Indexes 9 and up map 6 lower onto
            // Level.Chapter.Type, so 9 reads as type 3 and 13 as type 7.
            if (chapterIndex == 14)
            {
                chapterKey = "map/chapter6";
                stageKey = chapterKey + "/0";
            }
            else
            {
                var type = (Level.Chapter.Type)(chapterIndex >= 9 ? chapterIndex - 6 : chapterIndex);
                chapterKey = "map/" + type;
                stageKey = chapterKey + "/" + stage;
            }

            string chapter;
            if (!GameResources.Localization.TryGetLocalizedString(chapterKey, out chapter) || string.IsNullOrWhiteSpace(chapter))
                chapter = Loc.F("Chapter {0}", chapterIndex);
            string stageName;
            if (!GameResources.Localization.TryGetLocalizedString(stageKey, out stageName) || string.IsNullOrWhiteSpace(stageName))
                stageName = "";
            // The path index is 0-based, so path 0 is shown as "room 1". With no stage name, only
            // the chapter is shown.
            return Loc.F("{0}, room {1}", stageName.Length > 0 ? chapter + " · " + stageName : chapter, path + 1);
        }

        /// <summary>Why switching now would lose something, or null when it is safe.</summary>
        public static string CannotSwitch(int slot)
        {
            if (Busy) return Loc.T("Please wait: the save slots are busy.");
            if (slot == SlotStore.Active) return Loc.F("Slot {0} is the game you are playing.", slot);
            // Slot 9 is the daily run's slot: from it, only a switch back to DailyRun.Origin is
            // allowed.
            if (SlotStore.Active == 9 && slot != DailyRun.Origin)
                return Loc.T("You are playing today's daily run: leave it first (Codex, Daily).");
            // Requires a loaded level manager and game scene, because ReturnToTitle uses both.
            if (Singleton<Service>.Instance?.levelManager == null || Scene<GameBase>.instance == null)
                return Loc.T("Switch save slots during the game (castle or run).");
            return null;
        }

        /// <summary>
        /// Play the other slot. closeMenus shuts the dialog windows (which still write to the
        /// current slot until they close). The game then returns to its title screen.
        /// </summary>
        public static string Switch(int slot, Action closeMenus)
        {
            return Switch(slot, closeMenus, false);
        }

        /// <summary>
        /// keepCodex moves the Codex with the game, for an export being swapped in.
        /// </summary>
        public static string Switch(int slot, Action closeMenus, bool keepCodex)
        {
            var blocked = CannotSwitch(slot);
            if (blocked != null) return blocked;

            // Busy is cleared on every exit: in the catch on failure, and after ReturnToTitle on
            // success.
            Busy = true;
            var from = SlotStore.Active;
            var codexMoved = false;
            try
            {
                closeMenus?.Invoke();

                // Last writes on the current slot: its Codex and the last save frame.
                CodexTracker.SaveIfNeeded(force: true);
                FightRecorder.ForgetSlot();
                RunJournal.ForgetSlot();

                // The backup is taken before any Codex or save file moves, so it holds the state
                // from before the switch.
                BackupGameSave();

                if (!keepCodex)
                    FightRecorder.WhileNoFilmIsSaved(() =>
                    {
                        // Two atomic moves: the current slot's finished folder is put aside (a
                        // crash in between loses only unfinished recordings, never a slot),
                        // then the other slot's is put in place.
                        Directory.CreateDirectory(SlotStore.SlotFolder(from));
                        if (Directory.Exists(SlotStore.CodexPath(from))) Directory.Delete(SlotStore.CodexPath(from), true);
                        if (Directory.Exists(CodexFolder)) Directory.Move(CodexFolder, SlotStore.CodexPath(from));
                        // Set right after the first move. If the second move fails, the catch sees
                        // codexMoved and moves the folders back.
                        codexMoved = true;
                        if (Directory.Exists(SlotStore.CodexPath(slot))) Directory.Move(SlotStore.CodexPath(slot), CodexFolder);
                    });

                var model = Model;
                // The current slot is written out before the live model is overwritten. Otherwise
                // its progress would exist only in memory.
                SlotStore.WriteSave(from, model.ToJson());

                var othersJson = SlotStore.ReadSave(slot);
                // A slot with no save gets a fresh default model, which starts a new game.
                var others = othersJson != null ? SaveFileModel.FromJson(ref othersJson) : new SaveFileModel();
                // The active slot is changed before the model is replaced. The catch restores the
                // Codex only while Active is still the old slot.
                SlotStore.SetActive(slot, DateTime.Now);

                // The player's language stays as on screen.
                ReplaceKeepingSettings(model.StringData, others.StringData, i => i.Key);
                ReplaceKeepingSettings(model.IntData, others.IntData, i => i.Key);
                ReplaceKeepingSettings(model.FloatData, others.FloatData, i => i.Key);
                ReplaceKeepingSettings(model.BoolData, others.BoolData, i => i.Key);
                ReplaceKeepingSettings(model.UlongData, others.UlongData, i => i.Key);

                // Saves the merged model to the game's own file, so the next load is the new slot.
                PersistentSingleton<PlatformManager>.Instance.SaveDataToFile();
                Plugin.Log.LogInfo("Save slots: now playing slot " + slot + " (" + (othersJson == null ? "new game" : "its saved game") + "); slot " + from + " kept.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Save slots: switching to slot " + slot + " failed: " + ex);
                if (codexMoved && SlotStore.Active == from) RestoreCodex(from, slot);
                Busy = false;
                return Loc.F("Switching to slot {0} failed; nothing was changed. See BepInEx/LogOutput.log.", slot);
            }

            // Runs only after a successful switch, so the Codex-side caches reload from the folder
            // that was moved in.
            ForgetCodex();
            ReturnToTitle();
            Busy = false;
            return null;
        }

        /// <summary>
        /// Puts the Codex back after a failed switch: a second move undoes the first,
        /// once no film is being saved.
        /// </summary>
        private static void RestoreCodex(int from, int slot)
        {
            try
            {
                FightRecorder.WhileNoFilmIsSaved(() =>
                {
                    // Each move runs only when its target is free, so a move that never happened
                    // is not attempted, and nothing is overwritten.
                    if (Directory.Exists(CodexFolder) && !Directory.Exists(SlotStore.CodexPath(slot)))
                        Directory.Move(CodexFolder, SlotStore.CodexPath(slot));
                    if (Directory.Exists(SlotStore.CodexPath(from)) && !Directory.Exists(CodexFolder))
                        Directory.Move(SlotStore.CodexPath(from), CodexFolder);
                });
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Save slots: could not put the Codex folders back: " + ex.Message);
            }
        }

        /// <summary>The live list takes the other slot's keys, but keeps its own player's language (Settings/).</summary>
        private static void ReplaceKeepingSettings<T>(List<T> live, List<T> next, Func<T, string> key)
        {
            // Settings are appended after the game keys, and any Settings/ keys in the other slot
            // are dropped.
            var settings = live.Where(i => IsSetting(key(i))).ToList();
            var game = next.Where(i => !IsSetting(key(i))).ToList();
            live.Clear();
            live.AddRange(game);
            live.AddRange(settings);
        }

        /// <summary>
        /// Null keys are never treated as settings, so they follow the other slot.
        /// </summary>
        internal static bool IsSetting(string key) => key != null && key.StartsWith("Settings/", StringComparison.OrdinalIgnoreCase);

        private static void ForgetCodex()
        {
            Guard.Run("Save slots (Codex)", () =>
            {
                CodexTracker.ForgetSlot();
                AchievementStore.ForgetSlot();
                RewardStore.ForgetSlot();
                CodexAnimations.ForgetSlot();
                CodexPortraits.ForgetSlot();
                MoveHints.ForgetSlot();
                RunRecorder.ForgetSlot();
                CodexWindow.ForgetSlot();
                CodexMigrations.Run();
            });
        }

        private static void ReturnToTitle()
        {
            var service = Singleton<Service>.Instance;
            var levels = service.levelManager;
            Guard.Run("Save slots (leave the game)", () =>
            {
                Data.GameData.Generic.tutorial.Stop();
                PersistentSingleton<SoundManager>.Instance.StopBackGroundMusic();
                levels.Reset();
            });
            // These steps run outside Guard, so a failure here reaches the caller after the save
            // was already switched.
            levels._currentChapterIndex = -1;
            SceneManager.LoadScene("Main");
            levels.ClearEvents();
            Data.GameData.Initialize();
            PoolObject.DespawnAll();
            PoolObject.Clear();
            // Saves once more after GameData.Initialize, so the file on disk matches the reset
            // state.
            PersistentSingleton<PlatformManager>.Instance.SaveDataToFile();
        }

        /// <summary>
        /// A copy of the game's .dat files in a time-stamped folder under GameSaveBackup,
        /// keeping the five newest. A failure is logged and the switch goes on (the game
        /// saves again afterwards).
        /// </summary>
        private static void BackupGameSave()
        {
            try
            {
                var folder = Path.Combine(SaveSlots.SlotStore.Folder, "GameSaveBackup");
                var files = Directory.GetFiles(Application.persistentDataPath, "*.dat");
                // With no .dat files, no folder is created and no old backups are pruned.
                if (files.Length == 0) return;
                var backup = Path.Combine(folder, DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture));
                Directory.CreateDirectory(backup);
                foreach (var file in files) File.Copy(file, Path.Combine(backup, Path.GetFileName(file)), true);
                // The time-stamped names sort as time, so ordinal order newest first keeps the
                // five newest. Two switches within one second share a folder and overwrite its
                // files.
                foreach (var old in Directory.GetDirectories(folder).OrderByDescending(d => d, StringComparer.Ordinal).Skip(5))
                    Directory.Delete(old, true);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Save slots: could not back up the game's save: " + ex.Message); }
        }

        /// <summary>Why copying now would lose something, or null when it is safe.</summary>
        public static string CannotCopy(int slot)
        {
            if (Busy) return Loc.T("Please wait: the save slots are busy.");
            if (slot == SlotStore.Active) return Loc.F("Slot {0} is the game you are playing.", slot);
            return null;
        }

        /// <summary>
        /// Copies the save the game is writing right now (Codex included) into a slot, overwriting
        /// it. The running game is never reloaded and never switches. done gets the outcome in words.
        /// </summary>
        public static void Copy(int slot, Action<string> done)
        {
            var blocked = CannotCopy(slot);
            if (blocked != null)
            {
                done(blocked);
                return;
            }

            Busy = true;
            // The Codex is flushed, and the JSON taken, on the main thread before the background
            // task starts.
            CodexTracker.SaveIfNeeded(force: true);
            var json = Model.ToJson();
            var codex = CodexFolder;
            var copying = Task.Run(() =>
            {
                // The Codex is copied before the save, so a slot that has its save file also has
                // its Codex.
                FightRecorder.WhileNoFilmIsSaved(() => SlotStore.CopyFolder(codex, SlotStore.CodexPath(slot)));
                // The JSON is handed over as a string: the model's own dictionaries are
                // written by the running game after this returns.
                SlotStore.WriteSave(slot, json);
            });
            CoroutineProxy.instance.StartCoroutine(WaitForCopy(copying, slot, done));
        }

        private static IEnumerator WaitForCopy(Task task, int slot, Action<string> done)
        {
            while (!task.IsCompleted) yield return null;

            // Busy is cleared before done runs, so a follow-up action started from done isn't
            // blocked.
            Busy = false;
            if (task.IsFaulted)
            {
                Plugin.Log.LogError("Save slots: copying into slot " + slot + " failed: " + task.Exception?.GetBaseException());
                done(Loc.F("Copying into slot {0} failed. See BepInEx/LogOutput.log.", slot));
                yield break;
            }

            Plugin.Log.LogInfo("Save slots: the game being played was copied into slot " + slot + ".");
            done(Loc.F("Your game was copied into slot {0}.", slot));
        }

        /// <summary>Empties a slot; the next play starts a new game there (intro and tutorial).</summary>
        public static string Clear(int slot)
        {
            // Same guards as copying: the active slot can't be cleared, and nothing can be cleared
            // while busy.
            var blocked = CannotCopy(slot);
            if (blocked != null) return blocked;
            if (!SlotStore.HasGame(slot)) return Loc.F("Slot {0} is empty.", slot);

            SlotStore.Clear(slot);
            Plugin.Log.LogInfo("Save slots: slot " + slot + " cleared.");
            return Loc.F("Slot {0} is empty now.", slot);
        }
    }
}
