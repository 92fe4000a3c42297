using System;
using System.Linq;
using DamageInsight.History;
using DamageInsight.Lang;
using DamageInsight.SaveSlots;
using DamageInsight.UI;
using Platforms;
using Services;

namespace DamageInsight.Daily
{
    public static partial class DailyRun
    {
        /// <summary>Whether the daily run can be started now: why not, or null if it can.</summary>
        public static string CannotPlay()
        {
            if (!DailyService.Enabled) return Loc.T("Turn on daily runs first.");
            var day = DailyService.Today;
            if (day == null) return Loc.T("Today's run isn't loaded yet. Is the game online?");
            var open = DailyService.State.TryOf(day.Date, day.Board);
            if (open != null && open.Played)
                return Loc.T("You played today's run. The next one comes at midnight (UTC).");
            if (day.Dlc && !OwnsDlc)
                return Loc.T("This board is played with the game's DLC (the Mythology Pack). You can watch it; playing needs the DLC.");
            if (!InCastle()) return Loc.T("Go to the castle first.");
            if (SlotSwitcher.Busy) return Loc.T("Please wait: the save slots are busy.");
            return null;
        }

        /// <summary>
        /// Starts today's run: builds the daily slot's save from the save the player has now,
        /// leaves for it and lets the game begin (one try).
        /// </summary>
        public static string Play(Action closeMenus)
        {
            var cannot = CannotPlay();
            if (cannot != null) return cannot;
            var day = DailyService.Today;

            // The slot's save, from the save the player has now.
            Platforms.SaveFileModel file;
            try
            {
                // The copy is made only from outside the slot; arming again inside it keeps the
                // slot's save and the first origin.
                if (!InDailySlot)
                {
                    var json = Singletons.PersistentSingleton<PlatformManager>.Instance.platform.data.ToJson();
                    file = SaveFileModel.FromJson(ref json);
                    // The copied save is evened to the day's facts before it is written, so the
                    // slot never holds the player's raw profile.
                    DailyProfile.Even(file, Facts(day));
                    SlotStore.WriteSave(9, file.ToJson());
                    // Read before the switch, so this is the player's own slot to return to later.
                    DailyService.State.Origin = SlotStore.Active;
                }
                // One armed try at a time: other boards' armed tries are dropped.
                foreach (var t in DailyService.State.Tries.Values
                         .Where(x => x.State == "armed" && x.Key != DailyBoards.Key(day.Date, day.Board)).ToList())
                    DailyService.State.Tries.Remove(t.Key);
                // Ensure reuses the record for this date and board, so arming twice rewrites the
                // same try instead of adding one.
                var tryRec = DailyService.State.Ensure(day.Date, day.Board);
                tryRec.State = "armed";
                tryRec.Seed = day.Seed;
                tryRec.Mode = day.Mode;
                tryRec.Level = day.Level;
                // State is saved before the switch, so the armed try exists when Tick runs in the
                // new slot.
                DailyService.SaveState();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Daily run: the daily slot could not be made: " + e);
                return Loc.T("Today's run could not be prepared. See BepInEx/LogOutput.log.");
            }
            Plugin.Log.LogInfo("Daily run: " + day.Date + " " + day.Board + " (" + day.Mode + " " +
                day.Level + ") armed; slot " + 9 + " from slot " + Origin);

            // The save is written: leave for the daily slot.
            if (!InDailySlot) return SlotSwitcher.Switch(9, closeMenus, true);
            return null;
        }

        /// <summary>
        /// Goes back from the daily slot to the player's own, once the day's ending is
        /// sent or skipped.
        /// </summary>
        public static string Leave(Action closeMenus)
        {
            if (!InDailySlot) return null;
            if (!InCastle()) return Loc.T("Go to the castle first.");
            // An unsent ending would be lost from view after leaving, so it must be sent or
            // skipped first.
            if (Ended != null) return Loc.T("Send your run to the board first (or skip it).");
            // The daily slot keeps the run as it is.
            return SlotSwitcher.Switch(Origin, closeMenus, true);
        }

        /// <summary>The day's profile facts: the gear that needs unlocking, the witch's top
        /// levels, every darktech and the Dark Mirror level.</summary>
        private static DailyProfileFacts Facts(DailyInfo day)
        {
            var f = new DailyProfileFacts();
            var gear = GameResources.GearResource.instance;
            if (gear != null)
                foreach (var g in gear.weapons.Cast<GameResources.GearReference>()
                             .Concat(gear.items.Cast<GameResources.GearReference>())
                             .Concat(gear.essences.Cast<GameResources.GearReference>()))
                    if (g != null && g.needUnlock)
                        f.GearUnlockKeys.Add($"gear/unlocked/{g.type}/{g.name}");
            var upgrades = Characters.Gear.Upgrades.UpgradeResource.instance?.upgradeReferences;
            if (upgrades != null)
                foreach (var u in upgrades)
                    if (u != null && u.needUnlock)
                        f.GearUnlockKeys.Add($"gear/unlocked/{Characters.Gear.Gear.Type.Upgrade}/{u.name}");
            // Each tree follows Progress.WitchMastery (order kept on the game's own list).
            var witch = Characters.WitchBonus.instance;
            // WitchBonus.instance is read without a null check, unlike the other resources here.
            foreach (var (tree, key) in new[] { (witch.skull, "skull"), (witch.body, "body"), (witch.soul, "soul") })
                if (tree?.list != null)
                    for (var i = 0; i < tree.list.Count; i++)
                        f.WitchTop[$"Progress/WitchMastery/{key}/{i}"] = tree.list[i].maxLevel;
            foreach (Hardmode.Darktech.DarktechData.Type skill in Enum.GetValues(typeof(Hardmode.Darktech.DarktechData.Type)))
                f.Darktech.Add(skill.ToString());
            // A Dark Mirror daily uses the day's level, any other the player's highest.
            f.TopDarkMirrorLevel = day.Mode == "darkmirror" ? day.Level : Data.GameData.HardmodeProgress.maxLevel;
            return f;
        }

        /// <summary>
        /// Runs every second: puts the daily castle to the day's armed try (the castle, the
        /// Dark Mirror level and the seed), reloading it once for each, and notices a ready
        /// try once.
        /// </summary>
        public static void Tick()
        {
            if (!InDailySlot) return;
            // Only armed tries matter here; a started run is never moved or reseeded.
            var cur = DailyService.State.Tries.Values   // the newest armed try
                .Where(x => x.State == "armed")
                .OrderByDescending(x => x.Date, StringComparer.Ordinal)
                .FirstOrDefault();
            if (cur == null) return;
            var svc = Service.Instance?.levelManager;
            var chapter = svc?.currentChapter;
            // Checks wait until a player stands in a castle; during loads or stages the tick does
            // nothing.
            if (chapter == null || svc.player == null || !IsCastle(chapter.type)) return;

            // The day's board decides the castle: a Dark Mirror one sits in its own.
            var hard = cur.Mode == "darkmirror";
            var dark = chapter.type == Level.Chapter.Type.DarkMirrorCastle;
            if (hard != dark)
            {
                // The flag holds back repeated resets while the reload is still running; it clears
                // once the castle matches.
                if (!_castleSwitching)
                {
                    _castleSwitching = true;   // the reload settles before the next look
                    Plugin.Log.LogInfo("Daily run: to the " + (hard ? "Dark Mirror" : "normal") + " castle");
                    svc.ResetGame(hard ? Level.Chapter.Type.DarkMirrorCastle : Level.Chapter.Type.Castle);
                }
                return;
            }
            _castleSwitching = false;

            // The Dark Mirror is set to the board's own level, then the castle is loaded
            // again once.
            if (hard && Data.GameData.HardmodeProgress.hardmodeLevel != cur.Level)
                Data.GameData.HardmodeProgress.hardmodeLevel = cur.Level;
            if (hard && Data.GameData.HardmodeProgress.clearedLevel != cur.Level)
            {
                Data.GameData.HardmodeProgress.clearedLevel = cur.Level;
                // One reload per try and step: if the value still differs after it, the value is
                // set again but the castle is not reloaded.
                if (_castleReloadedFor != cur.Key + "#level")
                {
                    _castleReloadedFor = cur.Key + "#level";
                    Plugin.Log.LogInfo("Daily run: Darktech up to Dark Mirror " + cur.Level +
                        ", the castle loads again");
                    svc.ResetGame(chapter.type);
                    return;
                }
            }

            var save = Data.GameData.Save.instance;
            if (save.randomSeed != cur.Seed)
            {
                // The value is saved at once so the reload reads the day's seed rather than the
                // old one.
                save._randomSeed.value = cur.Seed;
                save._randomSeed.Save();
                // Same once-per-try guard as the level step, so a seed that will not hold cannot
                // loop reloads.
                if (_castleReloadedFor != cur.Key + "#seed")
                {
                    _castleReloadedFor = cur.Key + "#seed";
                    Plugin.Log.LogInfo("Daily run: the castle loads again with the day's seed");
                    svc.ResetGame(chapter.type);
                    return;
                }
            }

            // The notice comes only after the castle, level and seed all match, and once per try.
            if (_seedNoticeFor != cur.Key)
            {
                _seedNoticeFor = cur.Key;
                Notice.Show("daily", Loc.F("Today's run is ready ({0}): leave the castle to begin. One try!",
                    DailyPages.Mode(cur.Mode, cur.Level)), 8f);
            }
        }

        /// <summary>The try whose run was left in the daily slot (started, but not ended),
        /// newest day first.</summary>
        public static DailyTry Interrupted(bool inDailySlot, System.Collections.Generic.IEnumerable<DailyTry> tries)
        {
            if (!inDailySlot) return null;
            // Ordinal date order, newest first, as with the armed tries.
            return tries.Where(t => t.State == "started")
                .OrderByDescending(t => t.Date, StringComparer.Ordinal).FirstOrDefault();
        }

        /// <summary>Stops an interrupted daily run: removes the open save from the daily slot
        /// so the game's own "continue" button does not bring it back. One try either way:
        /// the day stays finished on the board. The open run file gets an end record.</summary>
        public static void RefuseContinue()
        {
            var inSlot = InDailySlot;
            var run = Interrupted(inSlot, DailyService.State.Tries.Values);
            if (run == null) return;
            var save = Data.GameData.Save.instance;
            // Clearing hasSave and writing it to disk removes the game's continue option for this
            // slot.
            if (save.hasSave)
            {
                save.hasSave = false;
                save.SaveAll();   // the daily slot's code write
                Singletons.PersistentSingleton<PlatformManager>.Instance.SaveDataToFile();
            }
            var open = RunJournal.AbandonOpen();
            // Always true here, since Interrupted returns only started tries; the result becomes
            // abandoned with rank -2, as for a skip.
            if (run.State == "started")
            {
                run.State = "finished";
                run.Result = "abandoned";
                run.Rank = -2;
                DailyService.SaveState();
            }
            Plugin.Log.LogInfo("Daily run: " + run.Date + " was left during the run; not continued (" +
                (open != null ? "run " + open.Id : "no run file") + ")");
            Notice.Show("daily", Loc.T("Your daily run ended: it was left during the run (game closed or back to the title screen), and a daily run can't be continued. It goes on the board as it was."), 12f);
        }

        /// <summary>A new game begins: if it is the armed daily try with this seed, marks it
        /// as started and sends "start". Returns the try's key, or null.</summary>
        public static string OnRunBegins(int seed)
        {
            if (!InDailySlot) return null;
            // The match is on seed alone, so a plain run that happens to have the same seed in
            // this slot would also start the try.
            var t = DailyService.State.Tries.Values.FirstOrDefault(x => x.State == "armed" && x.Seed == seed);
            if (t == null) return null;
            t.State = "started";
            DailyService.SaveState();
            DailyService.SendStart(t);
            Plugin.Log.LogInfo("Daily run: " + t.Date + " " + t.Board + " started");
            return t.Key;
        }

        /// <summary>A run just ended: if it's today's daily run, banks its result for the slot.</summary>
        public static void OnRunEnded(RunRecord run)
        {
            if (string.IsNullOrEmpty(run.Daily)) return;
            var t = DailyService.State.TryOf(run.Daily);
            // An ended or finished try is never overwritten, so a second ending cannot replace the
            // first result.
            if (t == null || t.State is "ended" or "finished") return;
            t.RunId = run.Id;
            // Any result other than an ending or a death counts as abandoned.
            t.Result = run.Result == RunResult.Ending ? "win" : run.Result == RunResult.Death ? "death" : "abandoned";
            t.Numbers = ResultOf(run).NumbersJson();
            t.Run = run.ToJson();
            t.State = "ended";
            DailyService.SaveState();
            Plugin.Log.LogInfo("Daily run: " + t.Date + " ended (" + t.Result + ")");
        }

        /// <summary>The exact numbers of a run, as the daily result.</summary>
        internal static DailyResult ResultOf(RunRecord run)
        {
            var r = new DailyResult
            {
                Result = run.Result == RunResult.Ending ? "win" : run.Result == RunResult.Death ? "death" : "abandoned",
                PlaySeconds = run.PlaySeconds, Kills = (int)run.Number("kills"),
                BossKills = (int)run.Number("bossKills"),
                StagesReached = run.Maps.Select(m => m.Chapter + "/" + m.Stage).Distinct().Count(),
                Maps = run.Maps.Count, TotalDamage = (long)run.Number("totalDamage"),
                DamageTaken = (long)run.Number("damageTaken"), GoldLeft = (long)run.Number("goldLeft"),
            };
            var look = new RunLookup { Name = id => Codex.CodexPages.Entry(id)?.Name };
            r.EndBosses.AddRange(RunPages.Bosses(run, look).Select(b => b.Item2));
            var skull = run.Build.FirstOrDefault(g => g.Kind == "skull" && g.Extra.StartsWith("held"));
            // The codex name is preferred; the run's own name is used when the codex has no entry,
            // and empty when no held skull.
            r.Skull = skull != null ? Codex.CodexPages.Entry(skull.Id)?.Name ?? skull.Name : "";
            r.Mods.AddRange(DailyMods.Others().Select(m => m.Item1));
            // Any held skull, item or essence unknown to the codex flags the result.
            r.UnknownGear = run.Build.Any(g => g.Kind is "skull" or "item" or "essence" &&
                Codex.CodexPages.Entry(g.Id) == null);
            return r;
        }

        internal static bool InCastle()
        {
            try
            {
                var svc = Service.Instance?.levelManager;
                return svc?.player != null && svc.currentChapter != null &&
                       IsCastle(svc.currentChapter.type);
            }
            catch (Exception) { return false; }
        }
        private static bool IsCastle(Level.Chapter.Type type) =>
            type == Level.Chapter.Type.Castle || type == Level.Chapter.Type.DarkMirrorCastle;
    }

}
