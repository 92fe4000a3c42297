using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DamageInsight.Codex;
using DamageInsight.Patches;
using DamageInsight.Rewards;
using DamageInsight.UI;
using Platforms;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DamageInsight.SaveSlots
{
    // Lets the player read the other slots' saves and switch between them. The slot being
    // played saves to its own slot, and the other slot's save is read in (a new game when there
    // is none). Also copies the game being played into a slot, for a backup, and
    // clears a slot (the save, the Codex and the rewards/achievements progress of that slot).
    internal static class SlotSwitcher
    {
        public static bool Busy { get; private set; }

        /// <summary>
        /// Out-of-range settings are clamped: a count of 8 gives 5, and a selected slot of 0 gives
        /// 1.
        /// </summary>
        public static int SlotCount => Mathf.Clamp(Plugin.SaveSlotCount.Value, 3, SlotStore.MaxSlots);
        public static int Selected => Mathf.Clamp(Plugin.SaveSlotSelected.Value, 1, SlotCount);

        // the game's save data
        internal static SaveFileModel Model => Singletons.PersistentSingleton<PlatformManager>.Instance.platform.data;

        private static string CodexFolder => CodexTracker.Folder;

        // tell the Mod options page how to set the slots up, and how to tell which are used
        public static void ConnectSettingsPage()
        {
            SettingsCatalog.SlotCount = () => SlotCount;
            // The slot being played is labelled as playing whether or not its file holds a game.
            SettingsCatalog.SlotValue = slot => slot == SlotStore.Active
                ? Lang.Loc.F("{0} (playing)", slot)
                : SlotStore.HasGame(slot)
                    ? slot.ToString(CultureInfo.InvariantCulture)
                    : Lang.Loc.F("{0} (empty)", slot);
            SettingsCatalog.SlotDetails = Details;
        }

        // a save object as a flat list of key/value rows
        private static List<(string Key, string Value)> ValuesOf(SaveFileModel model)
        {
            var values = new List<(string Key, string Value)>();
            // Null strings become empty, and floats use round-trip "R" format; invariant culture
            // keeps the text the same in every locale.
            values.AddRange(model.StringData.Select(i => (i.Key, i.Value ?? "")));
            values.AddRange(model.IntData.Select(i => (i.Key, i.Value.ToString(CultureInfo.InvariantCulture))));
            values.AddRange(model.FloatData.Select(i => (i.Key, i.Value.ToString("R", CultureInfo.InvariantCulture))));
            values.AddRange(model.BoolData.Select(i => (i.Key, i.Value ? "true" : "false")));
            values.AddRange(model.UlongData.Select(i => (i.Key, i.Value.ToString(CultureInfo.InvariantCulture))));
            return values;
        }

        public static string Details(int slot)
        {
            try
            {
                SaveFileModel model;
                List<(string Key, string Value)> values;
                // The slot being played is read from the live model; its slot file is only written
                // when switching away from it.
                if (slot == SlotStore.Active)
                    model = Model;
                else
                {
                    string json = SlotStore.ReadSave(slot);
                    if (json == null)
                        return Lang.Loc.F("Slot {0} is empty. Play it to start a new game (intro and tutorial); your other slots stay as they are.", slot);
                    model = SaveFileModel.FromJson(ref json);
                }
                values = ValuesOf(model);

                // Case-insensitive, and later rows win: a key in both StringData and IntData shows
                // the int value.
                var byKey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach ((string key, string value) in values)
                    byKey[key] = value;
                var lines = SlotSummary.Lines(slot, slot == SlotStore.Active, SlotStore.LastPlayedAt(slot),
                    key => byKey.TryGetValue(key, out string value) ? value : null,
                    SlotSummary.WitchLevels(values), Place);
                return string.Join("\n", lines);
            }
            catch (Exception ex)
            {
                // A parse failure is logged and shown as an unreadable slot instead of reaching
                // the settings page.
                Plugin.Log.LogWarning($"Save slots: slot {slot} can't be read: {ex.Message}");
                return Lang.Loc.F("Slot {0} can't be read.", slot);
            }
        }

        // which place in the game a game has reached, as chapter and the room it is at,
        // with the names looked up in the game's localisation
        public static string Place(int chapterIndex, int stage, int path)
        {
            string chapterKey, stageKey;
            if (chapterIndex == 14)
            {
                chapterKey = "map/chapter6";
                stageKey = "map/chapter6/0";
            }
            else
            {
                // Indexes 9 and up are looked up as chapter type index minus 6: 10 becomes type 4.
                var chapter = (Level.Chapter.Type)(chapterIndex >= 9
                    ? chapterIndex - 6
                    : chapterIndex);
                chapterKey = $"map/{chapter}";
                stageKey = $"map/{chapter}/{stage}";
            }
            string chapterName = GameResources.Localization.TryGetLocalizedString(chapterKey, out string c)
                && !string.IsNullOrWhiteSpace(c) ? c : Lang.Loc.F("Chapter {0}", chapterIndex);
            string room = GameResources.Localization.TryGetLocalizedString(stageKey, out string r) && !string.IsNullOrWhiteSpace(r) ? r : "";
            // path is zero-based: 0 shows as room 1. A missing chapter name falls back to "Chapter
            // n", and a missing room name is left out.
            return Lang.Loc.F("{0}, room {1}", room.Length > 0 ? chapterName + " · " + room : chapterName, path + 1);
        }

        // can this slot be switched to right now, and if not, why
        public static string CannotSwitch(int slot)
        {
            if (Busy) return Lang.Loc.T("Please wait: the save slots are busy.");
            if (slot == SlotStore.Active) return Lang.Loc.F("Slot {0} is the game you are playing.", slot);
            // while the daily run's slot is being played, only the slot it was opened from can be switched to
            if (SlotStore.Active == SlotStore.DailySlot && slot != Daily.DailyRun.Origin)
                return Lang.Loc.T("You are playing today's daily run: leave it first (Codex, Daily).");
            bool inGame = Singletons.Singleton<Services.Service>.Instance?.levelManager != null
                && Scenes.Scene<Scenes.GameBase>.instance != null;
            return inGame ? null : Lang.Loc.T("Switch save slots during the game (castle or run).");
        }

        public static string Switch(int slot, Action closeMenus) => Switch(slot, closeMenus, false);

        // keepCodex leaves the Codex folder where it is instead of swapping it with the slot's
        public static string Switch(int slot, Action closeMenus, bool keepCodex)
        {
            string why = CannotSwitch(slot);
            if (why != null) return why;
            Busy = true;
            int from = SlotStore.Active;
            bool codexMoved = false;
            try
            {
                closeMenus?.Invoke();

                // Codex and rewards are flushed to disk before their folder is parked, and the
                // game's files are backed up before anything is written.
                CodexTracker.SaveIfNeeded(true);
                RewardStore.Flush();
                FightRecorder.ForgetSlot();
                History.RunJournal.ForgetSlot();
                BackupGameSave();

                if (!keepCodex)
                    FightRecorder.WhileNoFilmIsSaved(() =>
                    {
                        // park this slot's Codex folder in its slot, and bring in the other's
                        Directory.CreateDirectory(SlotStore.SlotFolder(from));
                        // Directory.Move throws when the target exists, so an older parked copy is
                        // removed first.
                        if (Directory.Exists(SlotStore.CodexPath(from))) Directory.Delete(SlotStore.CodexPath(from), true);
                        if (Directory.Exists(CodexFolder)) Directory.Move(CodexFolder, SlotStore.CodexPath(from));
                        // Set after the first move, so any later failure makes the catch block put
                        // the folders back.
                        codexMoved = true;
                        // A slot with no parked Codex leaves the Codex folder absent, so that slot
                        // starts without one.
                        if (Directory.Exists(SlotStore.CodexPath(slot))) Directory.Move(SlotStore.CodexPath(slot), CodexFolder);
                    });

                // this slot's save first
                var current = Model;
                // The slot being left is stored before the other is read in, so its latest state
                // is kept.
                SlotStore.WriteSave(from, current.ToJson());

                // the other's save, if it has one, or a new game
                string otherJson = SlotStore.ReadSave(slot);
                // No stored save means a new game.
                var other = otherJson != null ? SaveFileModel.FromJson(ref otherJson) : new SaveFileModel();

                // This runs only after the other save has been read and parsed, so a corrupt save
                // throws while the slot being played is still the active one.
                SlotStore.SetActive(slot, DateTime.Now);

                // The lists are changed in place on the live model, so the game keeps its own
                // settings.
                ReplaceKeepingSettings(current.StringData, other.StringData, i => i.Key);
                ReplaceKeepingSettings(current.IntData, other.IntData, i => i.Key);
                ReplaceKeepingSettings(current.FloatData, other.FloatData, i => i.Key);
                ReplaceKeepingSettings(current.BoolData, other.BoolData, i => i.Key);
                ReplaceKeepingSettings(current.UlongData, other.UlongData, i => i.Key);

                Singletons.PersistentSingleton<PlatformManager>.Instance.SaveDataToFile();

                Plugin.Log.LogInfo($"Save slots: now playing slot {slot} ({(otherJson == null ? "new game" : "its saved game")}); slot {from} kept.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Save slots: switching to slot {slot} failed: {ex}");
                // Codex folders are put back only while the active slot is still the old one; a
                // failure after SetActive leaves them as they are.
                if (codexMoved && SlotStore.Active == from) RestoreCodex(from, slot);
                Busy = false;
                return Lang.Loc.F("Switching to slot {0} failed; nothing was changed. See BepInEx/LogOutput.log.", slot);
            }

            // leave the run and go back to the title
            ForgetCodex();
            ReturnToTitle();
            Busy = false;
            return null;
        }

        private static void RestoreCodex(int from, int slot)
        {
            try
            {
                FightRecorder.WhileNoFilmIsSaved(() =>
                {
                    // Each move runs only when its target is missing, so restoring never
                    // overwrites a folder.
                    if (Directory.Exists(CodexFolder) && !Directory.Exists(SlotStore.CodexPath(slot))) Directory.Move(CodexFolder, SlotStore.CodexPath(slot));
                    if (Directory.Exists(SlotStore.CodexPath(from)) && !Directory.Exists(CodexFolder)) Directory.Move(SlotStore.CodexPath(from), CodexFolder);
                });
            }
            catch (Exception ex) { Plugin.Log.LogError($"Save slots: could not put the Codex folders back: {ex.Message}"); }
        }

        // the other save's rows replace these, except the settings rows (keys under "Settings/"),
        // which stay as they are
        private static void ReplaceKeepingSettings<T>(List<T> live, List<T> next, Func<T, string> key)
        {
            // Settings come from the live rows and game rows from the other save; the other save's
            // settings rows are dropped. The result is game rows first, then settings, with no
            // de-duplication.
            var settings = live.Where(i => IsSettings<T>(key(i))).ToList();
            var game = next.Where(i => !IsSettings<T>(key(i))).ToList();
            live.Clear();
            live.AddRange(game);
            live.AddRange(settings);
        }

        /// <summary>
        /// Each store drops what it held for the old slot; migrations then run on the Codex folder
        /// now in place.
        /// </summary>
        private static void ForgetCodex() => Guard.Run("Save slots (Codex)", () =>
        {
            CodexTracker.ForgetSlot();
            Achievements.AchievementStore.ForgetSlot();
            RewardStore.ForgetSlot();
            CodexAnimations.ForgetSlot();
            CodexPortraits.ForgetSlot();
            MoveHints.ForgetSlot();
            RunRecorder.ForgetSlot();
            CodexWindow.ForgetSlot();
            RoomRestart.ForgetSlot();
            CodexMigrations.Run();
        });

        internal static void ReturnToTitle(SaveFileModel roomSave = null)
        {
            var service = Singletons.Singleton<Services.Service>.Instance;
            Level.LevelManager levels = service.levelManager;
            Guard.Run("Save slots (leave the game)", () =>
            {
                Data.GameData.Generic.tutorial.Stop();
                Singletons.PersistentSingleton<SoundManager>.Instance.StopBackGroundMusic();
                levels.Reset();
            });
            levels.DestroyPlayer();
            levels._currentChapterIndex = -1;

            SceneManager.LoadScene("Main");
            levels.ClearEvents();

            // after the game's reset: the given save's rows replace the game's, keeping the settings
            if (roomSave != null)
            {
                var now = Model;
                ReplaceKeepingSettings(now.StringData, roomSave.StringData, i => i.Key);
                ReplaceKeepingSettings(now.IntData, roomSave.IntData, i => i.Key);
                ReplaceKeepingSettings(now.FloatData, roomSave.FloatData, i => i.Key);
                ReplaceKeepingSettings(now.BoolData, roomSave.BoolData, i => i.Key);
                ReplaceKeepingSettings(now.UlongData, roomSave.UlongData, i => i.Key);
            }

            // Runs after the rows are replaced, and the save file is written last, so the file
            // holds the replaced rows.
            Data.GameData.Initialize();
            PoolObject.DespawnAll();
            PoolObject.Clear();
            GameResourceLoader.instance?.PreloadSavedGear();

            Singletons.PersistentSingleton<PlatformManager>.Instance.SaveDataToFile();
        }

        // a copy of the game's save files (every .dat in its folder), if there are any,
        // into the slots' GameSaveBackup folder, up to five kept
        internal static void BackupGameSave()
        {
            try
            {
                string root = Path.Combine(SlotStore.Folder, "GameSaveBackup");
                var sources = Directory.GetFiles(Application.persistentDataPath, "*.dat");
                // With no .dat files, no folder is made and older backups are not pruned.
                if (sources.Length == 0) return;
                // Two backups in the same second share a folder; the copy overwrites.
                string folder = Path.Combine(root, DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture));
                Directory.CreateDirectory(folder);
                foreach (string file in sources) File.Copy(file, Path.Combine(folder, Path.GetFileName(file)), true);
                // The folder names are fixed-width timestamps, so ordinal descending order puts
                // the newest first and Skip(5) deletes all but five.
                foreach (string old in Directory.GetDirectories(root).OrderByDescending(d => d, StringComparer.Ordinal).Skip(5))
                    Directory.Delete(old, true);
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"Save slots: could not back up the game's save: {ex.Message}"); }
        }

        // can this slot receive a copy of the game being played right now, and if not, why
        public static string CannotCopy(int slot)
        {
            if (Busy) return Lang.Loc.T("Please wait: the save slots are busy.");
            if (slot == SlotStore.Active) return Lang.Loc.F("Slot {0} is the game you are playing.", slot);
            return null;
        }

        public static void Copy(int slot, Action<string> done)
        {
            string why = CannotCopy(slot);
            if (why != null) { done(why); return; }
            Busy = true;

            // the copy is written on a background thread; the game's own file is not
            // written to, so the game can be carried on
            CodexTracker.SaveIfNeeded(true);
            RewardStore.Flush();
            // The save text and Codex path are taken on the main thread; the task only touches
            // files, and later play does not change this copy.
            string json = Model.ToJson();
            string codex = CodexFolder;

            var task = Task.Run(() =>
            {
                // If the Codex copy throws, the save is not written.
                FightRecorder.WhileNoFilmIsSaved(() => SlotStore.CopyFolder(codex, SlotStore.CodexPath(slot)));
                SlotStore.WriteSave(slot, json);
            });
            CoroutineProxy.instance.StartCoroutine(WaitForCopy(task, slot, done));
        }

        private static IEnumerator WaitForCopy(Task task, int slot, Action<string> done)
        {
            while (!task.IsCompleted) yield return null;
            // Cleared before the result is checked, so it is reset on failure too; done runs on
            // the main thread.
            Busy = false;
            if (task.IsFaulted)
            {
                Plugin.Log.LogError($"Save slots: copying into slot {slot} failed: {task.Exception?.GetBaseException()}");
                done(Lang.Loc.F("Copying into slot {0} failed. See BepInEx/LogOutput.log.", slot));
                yield break;
            }
            Plugin.Log.LogInfo($"Save slots: the game being played was copied into slot {slot}.");
            done(Lang.Loc.F("Your game was copied into slot {0}.", slot));
        }

        // empty a slot: the save, the Codex and the rewards/achievements progress of that slot
        public static string Clear(int slot)
        {
            // Same rules as copying: not while busy and not the slot being played.
            string why = CannotCopy(slot);
            if (why != null) return why;
            if (!SlotStore.HasGame(slot)) return Lang.Loc.F("Slot {0} is empty.", slot);

            SlotStore.Clear(slot);
            Plugin.Log.LogInfo($"Save slots: slot {slot} cleared.");
            return Lang.Loc.F("Slot {0} is empty now.", slot);
        }

        /// <summary>
        /// A null key never counts as a settings key.
        /// </summary>
        internal static bool IsSettings<T>(string key) =>
            key != null && key.StartsWith("Settings/", StringComparison.OrdinalIgnoreCase);
    }
}
