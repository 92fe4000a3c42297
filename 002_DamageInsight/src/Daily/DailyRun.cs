/*
 * Drives a daily run through the try states stored in DailyService.State, saving them with
 * DailyService.SaveState after each change. Play copies the current save into the daily slot,
 * evened out by DailyProfile, and arms a try with the day's seed, mode and level. Tick acts only
 * in a castle with a try armed: it moves to the matching castle, sets the Dark Mirror level and
 * the seed, and reloads the castle when needed. OnRunBegins turns the armed try whose seed matches
 * into a started one, and OnRunEnded stores the journal run's numbers and marks the try ended.
 * Send then queues the try for the board, Skip finishes it without sending, and RefuseContinue
 * finishes an interrupted try as abandoned, while ResultOf and its helpers turn a RunRecord into
 * the board's DailyResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Data;
using DamageInsight.Achievements;
using DamageInsight.Codex;
using DamageInsight.History;
using DamageInsight.Lang;
using DamageInsight.SaveSlots;
using DamageInsight.UI;
using UnityEngine;

namespace DamageInsight.Daily
{
    // Plays one board of today's run in the daily save slot, seeded, with the result read off
    // the finished run and sent to the board.
    public static class DailyRun
    {
        /// <summary>
        /// Holds the key of the last try whose "ready" notice Tick showed, so each try gets that
        /// notice once.
        /// </summary>
        private static string _seedNoticeFor = "";
        /// <summary>
        /// Holds a try key plus "#level" or "#seed" for the last castle reload Tick started, so
        /// each kind of reload happens once per try and not on every tick.
        /// </summary>
        private static string _castleReloadedFor = "";
        /// <summary>
        /// Set while a ResetGame into the other castle is under way, so Tick doesn't call it again
        /// before the chapter changes; cleared once the chapter matches the try's mode.
        /// </summary>
        private static bool _castleSwitching;

        public const string NoName = "Skul"; // not a nickname

        public static bool InDailySlot => SlotStore.Active == SlotStore.DailySlot;
        /// <summary>
        /// The slot the player came from, recorded by Play when it builds the daily slot, and the
        /// slot Leave switches back to.
        /// </summary>
        public static int Origin => DailyService.State.Origin;

        public static DailyTry TodaysTry
        {
            get
            {
                // Null while today's board isn't known; otherwise whatever TryOf gives for today's
                // date and board.
                var day = DailyService.Today;
                return day == null ? null : DailyService.State.TryOf(day.Date, day.Board);
            }
        }

        // Whether this player owns the DLC.
        public static bool OwnsDlc
        {
            get
            {
                // Any exception while reading the platform's DLC state counts as not owning it.
                try
                {
                    return Singletons.PersistentSingleton<Platforms.PlatformManager>.Instance.platform
                        .dlcManager.mythologyPack.owned;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        // The board being played now: what its cosmetics show.
        public static bool DlcBoard
        {
            get
            {
                // Through Current this is false outside the daily slot and when no try is armed or
                // started.
                var t = Current;
                return t != null && DailyBoards.HasDlc(t.Board);
            }
        }

        // A try whose run ended and has not been sent or skipped yet.
        public static DailyTry Ended => DailyService.State.Tries.Values.FirstOrDefault(t => t.State == "ended");

        /// <summary>
        /// The try in play: none outside the daily slot, otherwise the armed or started try with
        /// the latest date. Dates are ordered ordinally as strings, which ranks them by time only
        /// when they share one fixed-width format.
        /// </summary>
        private static DailyTry Current
        {
            get
            {
                if (!InDailySlot) return null;
                return DailyService.State.Tries.Values
                    .Where(x => x.State is "armed" or "started")
                    .OrderByDescending(x => x.Date, StringComparer.Ordinal)
                    .FirstOrDefault();
            }
        }

        // ---------------------------------------------------- gameplay (called from patches)

        // While a try is armed, the save keeps the day's seed.
        public static void KeepSeed(Data.GameData.Save save)
        {
            var t = Current;
            // Only an armed try is enforced; once started, the save's seed is left alone.
            if (t == null || t.State != "armed") return;
            // Sets the backing value directly; unlike Tick, this doesn't call Save on it.
            if (save.randomSeed != t.Seed) save._randomSeed.value = t.Seed;
        }

        // The blessing is drawn from the day's seed instead of by chance.
        public static bool SeededBlessing(CutScenes.Shots.Events.Customs.ApplyBlessing shot)
        {
            var t = Current;
            // False outside a daily try or with no blessings to pick from; true only after a
            // blessing was applied here.
            if (t == null || shot._blessings == null || shot._blessings.Length == 0) return false;
            var target = shot._target.character;
            // The seed is XORed with a fixed constant before seeding System.Random, so the same
            // day's seed always yields the same index from 0 to Length-1; with three blessings the
            // roll is 0, 1 or 2.
            var roll = new System.Random(t.Seed ^ 0x6B1E55).Next(shot._blessings.Length);
            // A fresh copy of the chosen blessing is applied, leaving the entry in the array
            // untouched.
            var chosen = UnityEngine.Object.Instantiate(shot._blessings[roll]);
            chosen.Apply(target);
            // The grail animation and the name and chat keys follow the chosen blessing so the
            // cutscene shows it.
            shot._holyGrailAnimator.Play(chosen.clip.name);
            shot._nameKeyCache.key = chosen.activatedNameKey;
            shot._chatKeyCache.key = chosen.activatedChatKey;
            Plugin.Log.LogInfo("Daily run: the blessing from the day's seed (" + chosen.name.Replace("(Clone)", "").Trim() + ")");
            return true;
        }

        // Why a run can't start now, or null when it can: the same reasons Play refuses.
        public static string CannotPlay()
        {
            // The checks run in this order, so the player sees the first reason that applies:
            // enabled, loaded, not played yet, DLC owned, in the castle, slots idle, not in co-op.
            if (!DailyService.Enabled) return Loc.T("Turn on daily runs first.");
            var today = DailyService.Today;
            if (today == null) return Loc.T("Today's run isn't loaded yet. Is the game online?");
            var t = DailyService.State.TryOf(today.Date, today.Board);
            // A missing try passes this check; only a try already marked played blocks.
            if (t is { Played: true }) return Loc.T("You played today's run. The next one comes at midnight (UTC).");
            if (today.Dlc && !OwnsDlc)
                return Loc.T("This board is played with the game's DLC (the Mythology Pack). You can watch it; playing needs the DLC.");
            if (!InCastle()) return Loc.T("Go to the castle first.");
            if (SlotSwitcher.Busy) return Loc.T("Please wait: the save slots are busy.");
            if (Coop.CoopWorld.Current?.Active == true) return Loc.T("Daily runs are played alone: leave the co-op session first.");
            return null;
        }

        public static string Play(Action closeMenus)
        {
            // Play refuses through CannotPlay, so day is not null below.
            var refusal = CannotPlay();
            if (refusal != null) return refusal;
            var day = DailyService.Today;

            try
            {
                // Only when coming from another slot: the platform save is serialised, evened out
                // for the day with Facts(day), written as the daily slot, and Origin set to the
                // slot being left. Already in the daily slot, the existing daily save is kept.
                if (!InDailySlot)
                {
                    var json = Singletons.PersistentSingleton<Platforms.PlatformManager>.Instance.platform.data.ToJson();
                    var model = Platforms.SaveFileModel.FromJson(ref json);
                    DailyProfile.Even(model, Facts(day));
                    SlotStore.WriteSave(SlotStore.DailySlot, model.ToJson());
                    DailyService.State.Origin = SlotStore.Active;
                }
                // Armed tries for other dates or boards are removed so only today's stays armed;
                // ToList copies them first because the dictionary can't change while it is
                // enumerated.
                foreach (var stale in DailyService.State.Tries.Values
                             .Where(x => x.State == "armed" && x.Key != DailyBoards.Key(day.Date, day.Board))
                             .ToList())
                    DailyService.State.Tries.Remove(stale.Key);
                // Ensure gives the try for today's date and board, which is re-armed with the
                // day's values even if it was armed already.
                var t = DailyService.State.Ensure(day.Date, day.Board);
                t.State = "armed";
                t.Seed = day.Seed;
                t.Mode = day.Mode;
                t.Level = day.Level;
                DailyService.SaveState();
            }
            catch (Exception e)
            {
                // Any failure while building the slot or the state returns a message without
                // switching slots.
                Plugin.Log.LogError($"Daily run: the daily slot could not be made: {e}");
                return Loc.T("Today's run could not be prepared. See BepInEx/LogOutput.log.");
            }
            Plugin.Log.LogInfo($"Daily run: {day.Date} {day.Board} ({day.Mode} {day.Level}) armed; slot {SlotStore.DailySlot} from slot {Origin}");
            // Already in the daily slot no switch is needed and null means success; otherwise
            // SlotSwitcher's answer is returned.
            return InDailySlot ? null : SlotSwitcher.Switch(SlotStore.DailySlot, closeMenus, true);
        }

        // Back to the chosen slot.
        public static string Leave(Action closeMenus)
        {
            // Outside the daily slot there is nothing to leave, which returns null as on success.
            if (!InDailySlot) return null;
            if (!InCastle()) return Loc.T("Go to the castle first.");
            // Ended searches all tries, so any unsent ended try blocks leaving.
            if (Ended != null) return Loc.T("Send your run to the board first (or skip it).");
            return SlotSwitcher.Switch(Origin, closeMenus, true);
        }

        // What the daily profile needs: the gear that needs unlocking, the witch's top levels,
        // every Darktech, and the highest Dark Mirror level.
        private static DailyProfileFacts Facts(DailyInfo day)
        {
            var f = new DailyProfileFacts();
            var res = GameResources.GearResource.instance;
            // Weapons, items and essences that need unlocking each add a key of the form
            // gear/unlocked/{type}/{name}; without a gear resource none are added.
            if (res != null)
                foreach (GameResources.GearReference g in res.weapons.Cast<GameResources.GearReference>()
                             .Concat(res.items.Cast<GameResources.GearReference>())
                             .Concat(res.essences.Cast<GameResources.GearReference>()))
                    if (g is { needUnlock: true })
                        f.GearUnlockKeys.Add($"gear/unlocked/{g.type}/{g.name}");
            // Upgrades use the same key form with the Upgrade gear type.
            var upgrades = Characters.Gear.Upgrades.UpgradeResource.instance?.upgradeReferences;
            if (upgrades != null)
                foreach (Characters.Gear.Upgrades.UpgradeResource.Reference u in upgrades)
                    if (u is { needUnlock: true })
                        f.GearUnlockKeys.Add(
                            $"gear/unlocked/{Characters.Gear.Gear.Type.Upgrade}/{u.name}");
            var witch = Characters.WitchBonus.instance;
            // Each witch tree maps its entries by index to their maxLevel, under keys such as
            // Progress/WitchMastery/skull/0.
            foreach (var tree in new[]
                     {
                         ((Characters.WitchBonus.Tree)witch.skull, "skull"),
                         ((Characters.WitchBonus.Tree)witch.body, "body"),
                         ((Characters.WitchBonus.Tree)witch.soul, "soul")
                     })
            {
                // A tree with no list adds nothing.
                if (tree.Item1?.list == null) continue;
                for (var i = 0; i < tree.Item1.list.Count; i++)
                    f.WitchTop[$"Progress/WitchMastery/{tree.Item2}/{i}"] = tree.Item1.list[i].maxLevel;
            }
            // Every value of the Darktech type enum is listed.
            foreach (Hardmode.Darktech.DarktechData.Type d in Enum.GetValues(typeof(Hardmode.Darktech.DarktechData.Type)))
                f.Darktech.Add(d.ToString());
            // On a Dark Mirror board the board's level is the top level; otherwise the player's
            // current hardmode maxLevel is kept.
            f.TopDarkMirrorLevel = day.Mode == DailyBoards.ModeDarkMirror
                ? day.Level
                : GameData.HardmodeProgress.maxLevel;
            return f;
        }

        // In the castle with a try armed: the right castle, the board's level and the day's seed.
        public static void Tick()
        {
            if (!InDailySlot) return;
            // Only armed tries are handled here, so a started run is never reset by Tick.
            var t = DailyService.State.Tries.Values
                .Where(x => x.State == "armed")
                .OrderByDescending(x => x.Date, StringComparer.Ordinal)
                .FirstOrDefault();
            if (t == null) return;
            var level = Singletons.Singleton<Services.Service>.Instance?.levelManager;
            var chapter = level?.currentChapter;
            // Nothing happens until a player exists in one of the two castles.
            if (chapter == null || level.player == null || !IsCastle(chapter.type)) return;
            var darkMirror = t.Mode == DailyBoards.ModeDarkMirror;
            var isDarkCastle = chapter.type == Level.Chapter.Type.HardmodeCastle;
            // When the castle doesn't match the mode, such as a Dark Mirror board in the normal
            // castle, the game is reset once into the matching castle and Tick waits for the
            // chapter to change.
            if (darkMirror != isDarkCastle)
            {
                if (!_castleSwitching)
                {
                    _castleSwitching = true;
                    Plugin.Log.LogInfo("Daily run: to the " + (darkMirror ? "Dark Mirror" : "normal") + " castle");
                    level.ResetGame(darkMirror ? Level.Chapter.Type.HardmodeCastle : Level.Chapter.Type.Castle);
                }
                return;
            }
            _castleSwitching = false;
            // The hardmode level is written on each tick it differs, without a reload.
            if (darkMirror && GameData.HardmodeProgress.hardmodeLevel != t.Level)
                GameData.HardmodeProgress.hardmodeLevel = t.Level;
            // a changed cleared level takes effect once the castle loads again
            if (darkMirror && GameData.HardmodeProgress.clearedLevel != t.Level)
            {
                GameData.HardmodeProgress.clearedLevel = t.Level;
                // The reload runs once per try; later ticks still write the cleared level but
                // don't reload for it again.
                if (_castleReloadedFor != t.Key + "#level")
                {
                    _castleReloadedFor = t.Key + "#level";
                    Plugin.Log.LogInfo($"Daily run: Darktech up to Dark Mirror {t.Level}, the castle loads again");
                    level.ResetGame(chapter.type);
                    return;
                }
            }
            var save = GameData.Save.instance;
            // The seed is saved and the castle reloaded so the day's seed takes effect, again once
            // per try through the same marker.
            if (save.randomSeed != t.Seed)
            {
                save._randomSeed.value = t.Seed;
                save._randomSeed.Save();
                if (_castleReloadedFor != t.Key + "#seed")
                {
                    _castleReloadedFor = t.Key + "#seed";
                    Plugin.Log.LogInfo("Daily run: the castle loads again with the day's seed");
                    level.ResetGame(chapter.type);
                    return;
                }
            }
            // The ready notice shows for eight seconds, once per try.
            if (_seedNoticeFor != t.Key)
            {
                _seedNoticeFor = t.Key;
                Notice.Show("daily", Loc.F("Today's run is ready ({0}): leave the castle to begin. One try!",
                    DailyPages.Mode(t.Mode, t.Level)), 8f);
            }
        }

        // The latest started try in the daily slot, which was left during its run; null when
        // there is none.
        public static DailyTry Interrupted(bool inDailySlot, IEnumerable<DailyTry> tries)
        {
            // Reads the slot flag and tries from its arguments; outside the daily slot nothing
            // counts as interrupted.
            if (!inDailySlot) return null;
            return tries
                .Where(t => t.State == "started")
                .OrderByDescending(t => t.Date, StringComparer.Ordinal)
                .FirstOrDefault();
        }

        // A daily run can't be continued: the saved run is dropped, the open journal run is
        // abandoned, and the try is finished as abandoned.
        public static void RefuseContinue()
        {
            var interrupted = Interrupted(InDailySlot, DailyService.State.Tries.Values);
            if (interrupted == null) return;
            var save = GameData.Save.instance;
            // The pending saved run is cleared and written out, then the platform data saved to
            // file, so the game has no run to resume.
            if (save.hasSave) { save.hasSave = false; save.SaveAll(); Singletons.PersistentSingleton<Platforms.PlatformManager>.Instance.SaveDataToFile(); }
            // The abandoned journal run, if any, is only used in the log line.
            var run = RunJournal.AbandonOpen();
            if (interrupted.State == "started")
            {
                interrupted.State = "finished";
                interrupted.Result = "abandoned";
                // Rank -2 is the same value Skip gives.
                interrupted.Rank = -2;
                DailyService.SaveState();
            }
            Plugin.Log.LogInfo($"Daily run: {interrupted.Date} was left during the run; not continued ({(run != null ? "run " + run.Id : "no run file")})");
            Notice.Show("daily", Loc.T("Your daily run ended: it was left during the run (game closed or back to the title screen), and a daily run can't be continued. It goes on the board as it was."), 12f);
        }

        // ---------------------------------------------------------- callbacks from patches

        // A run begins with an armed try's seed: the try is started.
        public static string OnRunBegins(int seed)
        {
            // Outside the daily slot or in co-op no run is daily, which returns null.
            if (!InDailySlot || Coop.CoopWorld.Current?.Active == true) return null;
            // The try is matched by seed, so only a run begun with an armed try's seed starts it;
            // its key is returned to the caller.
            var t = DailyService.State.Tries.Values
                .FirstOrDefault(x => x.State == "armed" && x.Seed == seed);
            if (t == null) return null;
            t.State = "started";
            // The list is cleared so it holds only achievements gained during this run.
            t.Achievements.Clear();
            DailyService.SaveState();
            DailyService.SendStart(t);
            Plugin.Log.LogInfo($"Daily run: {t.Date} {t.Board} started");
            return t.Key;
        }

        // Only a daily run's own journal run is the board's result.
        public static void OnRunEnded(RunRecord run)
        {
            // Runs without a daily key are not board results.
            if (string.IsNullOrEmpty(run.Daily)) return;
            var t = DailyService.State.TryOf(run.Daily);
            // An ended or finished try keeps its first result, so a later end for the same key
            // doesn't overwrite it.
            if (t == null || t.State is "ended" or "finished") return;
            t.RunId = run.Id;
            // Ending maps to "win", Death to "death", and any other result to "abandoned".
            t.Result = run.Result == RunResult.Ending ? "win" : run.Result == RunResult.Death ? "death" : "abandoned";
            var result = ResultOf(run);
            // The achievements OnAchievement gathered for the try are added to the result's own.
            result.Achievements.AddRange(t.Achievements);
            t.Numbers = result.NumbersJson();
            t.Run = run.ToJson(true);
            t.State = "ended";
            DailyService.SaveState();
            Plugin.Log.LogInfo($"Daily run: {t.Date} ended ({t.Result})");
        }

        // The nickname: the configured one, the last one, or the platform's user name, the
        // first that isn't empty or "Skul", capped at twelve characters.
        public static string StartingName(string configured, string last, string platform)
        {
            // The first candidate that is not empty or "Skul" after trimming wins. For example,
            // configured "  Skul ", last "" and platform "AVeryLongPlayerName" give
            // "AVeryLongPla"; with no usable candidate the result is empty.
            foreach (var candidate in new[] { configured, last, platform })
            {
                var c = (candidate ?? "").Trim();
                if (c.Length == 0 || c == NoName) continue;
                return c.Length <= 12 ? c : c.Substring(0, 12).TrimEnd(); // the board's limit
            }
            return "";
        }

        public static string PlatformName()
        {
            // A missing platform or any exception gives an empty name.
            try { return Singletons.PersistentSingleton<Platforms.PlatformManager>.Instance?.platform?.userName ?? ""; }
            catch (Exception) { return ""; }
        }

        // Save the nickname and send this try.
        public static void Send(DailyTry t, string name)
        {
            // The name is kept in the state and in the config entry, written only when it changed;
            // Send itself leaves the try's State unchanged.
            DailyService.State.Name = name;
            if (Plugin.DailyName != null && Plugin.DailyName.Value != name) Plugin.DailyName.Value = name;
            DailyService.QueueFinish(t, name);
        }

        public static void Skip(DailyTry t)
        {
            // The try is finished with rank -2 and nothing sent; it no longer counts as Ended, so
            // Leave can proceed.
            t.State = "finished";
            t.Rank = -2;
            DailyService.SaveState();
        }

        // ------------------------------------------------ what the run landed on (the viewers)

        internal static DailyResult ResultOf(RunRecord run)
        {
            // StagesReached counts distinct chapter/stage pairs while Maps counts every map entry,
            // so revisiting a stage raises only Maps.
            var result = new DailyResult
            {
                Result = run.Result == RunResult.Ending ? "win" : run.Result == RunResult.Death ? "death" : "abandoned",
                PlaySeconds = run.PlaySeconds,
                Kills = (int)run.Number("kills"),
                BossKills = (int)run.Number("bossKills"),
                StagesReached = run.Maps.Select(m => m.Chapter + "/" + m.Stage).Distinct().Count(),
                Maps = run.Maps.Count,
                TotalDamage = (long)run.Number("totalDamage"),
                DamageTaken = (long)run.Number("damageTaken"),
                GoldLeft = (long)run.Number("goldLeft")
            };
            // Boss names come from the codex through this lookup.
            var lookup = new RunLookup { Name = id => CodexPages.Entry(id)?.Name };
            result.EndBosses.AddRange(RunPages.Bosses(run, lookup).Select(b => b.Item2));
            FillRooms(result, run);
            // The held skull is the first skull whose Extra starts with "held"; its name comes
            // from the codex, falls back to the build's name, and is empty when there is none.
            var skull = run.Build.FirstOrDefault(g => g.Kind == "skull" && g.Extra.StartsWith("held", StringComparison.Ordinal));
            result.Skull = skull == null ? "" : CodexPages.Entry(skull.Id)?.Name ?? skull.Name;
            result.Mods.AddRange(DailyMods.Others().Select(m => m.Item1));
            // True when any skull, item or essence in the build has no codex entry.
            result.UnknownGear = run.Build.Any(g =>
                g.Kind is "skull" or "item" or "essence" && CodexPages.Entry(g.Id) == null);
            return result;
        }

        // The room numbers off the run's maps and events: fight rooms, flawless rooms, bones
        // left, room restarts, the held skull, flawless chapters, and every boss with its room.
        internal static void FillRooms(DailyResult result, RunRecord run)
        {
            // A fight room is a tracked map with at least one kill.
            result.FightRooms = run.Maps.Count(m => m.Tracked && m.Kills > 0);
            result.FlawlessRooms = run.Maps.Count(m => m.Flawless);
            result.BonesLeft = (long)run.Number("bonesLeft");
            result.RoomRestarts = (int)run.Number("roomRestarts");
            result.HeldSkull = run.Build.FirstOrDefault(g => g.Kind == "skull" && g.Extra.StartsWith("held", StringComparison.Ordinal))?.Id ?? "";
            result.FlawlessChapters.AddRange(FlawlessChapters(run));
            // every boss fight with the room it was in: {boss id, gold lost, seconds, tracked}
            foreach (var e in run.Events.Where(e => e.Kind == "boss" && e.Id.Length > 0))
            {
                // The boss's room is the last map in list order whose T is at or before the
                // event's T. With maps at 0, 50 and 120 and a boss at 90, the room is the one at
                // 50; a boss before every map gets zeros and untracked.
                RunMap room = null;
                foreach (var m in run.Maps) if (m.T <= e.T) room = m;
                // The gold lost in the room is rounded to a whole number.
                result.BossRooms.Add((e.Id, room == null ? 0 : (long)Math.Round(room.Lost),
                    room?.Seconds ?? 0, room?.Tracked ?? false));
            }
        }

        // Chapters whose rooms were all tracked and lost nothing; the last chapter counts only
        // in a won run.
        internal static IEnumerable<int> FlawlessChapters(RunRecord run)
        {
            // Maps are grouped by the number ending their chapter name, and chapters without one,
            // numbered 0, are dropped.
            var groups = run.Maps.GroupBy(m => ChapterNumber(m.Chapter)).Where(g => g.Key > 0).ToList();
            var last = groups.Count == 0 ? 0 : groups.Max(g => g.Key);
            foreach (var g in groups.OrderBy(g => g.Key))
            {
                // Every chapter below the highest counts as finished; the highest only in a won
                // run. With chapters 1, 2 and 3 and a death in 3, only 1 and 2 can count.
                var finished = g.Key < last || run.Result == RunResult.Ending;
                // A chapter qualifies only if every map in it was tracked and lost nothing.
                if (finished && g.All(m => m.Tracked && m.Lost <= 0)) yield return g.Key;
            }
        }

        // The number at the end of a chapter name, 0 when there is none.
        internal static int ChapterNumber(string chapter)
        {
            // Takes the trailing digits: "Chapter12" gives 12, "Castle" gives 0, and "3a" gives 0
            // because the digits must end the name.
            var digits = new string(chapter.Reverse().TakeWhile(char.IsDigit).Reverse().ToArray());
            return int.TryParse(digits, out var number) ? number : 0;
        }

        // ----------------------------------------------- an achievement during the daily run

        public static void OnAchievement(string id)
        {
            // Recorded on the first started try, each id once, and saved even when the board
            // doesn't list it, so OnRunEnded adds it to the result.
            var started = DailyService.State.Tries.Values.FirstOrDefault(x => x.State == "started");
            if (started == null || started.Achievements.Contains(id)) return;
            started.Achievements.Add(id);
            DailyService.SaveState();
            var info = DailyService.InfoOf(started.Board);
            // Only achievements listed on the board's info get the log line and toast.
            if (info == null || !info.Achievements.Any(a => a.Item1 == id)) return; // not on this board
            Plugin.Log.LogInfo("Daily run: one of the day's achievements: " + id);
            var def = AchievementCatalog.Get(id);
            if (def != null) AchievementToast.Show(def);
        }

        /// <summary>
        /// Any exception while reading the level manager counts as not in the castle.
        /// </summary>
        internal static bool InCastle()
        {
            try
            {
                var level = Singletons.Singleton<Services.Service>.Instance?.levelManager;
                return level?.player != null && level.currentChapter != null && IsCastle(level.currentChapter.type);
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Both the normal and the Dark Mirror castle count as the castle.
        /// </summary>
        private static bool IsCastle(Level.Chapter.Type type) =>
            type == Level.Chapter.Type.Castle || type == Level.Chapter.Type.HardmodeCastle;
    }
}
