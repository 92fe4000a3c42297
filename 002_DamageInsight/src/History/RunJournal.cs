using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DamageInsight.Codex;
using DamageInsight.Patches;
using UnityEngine;

namespace DamageInsight.History
{
    /// <summary>
    /// Keeps the record of the run being played now: the build, the rooms, the time
    /// held with each skull, the damage and the kills. It is written out as the run
    /// goes on, finished when the end screen comes, and kept as abandoned when the
    /// player is back in the castle before that.
    /// </summary>
    public static class RunJournal
    {
        private static RunRecord _run;
        private static BuildSnapshot _last;
        private static float _nextTick;
        private static float _nextWrite;
        private static float _settleUntil;
        private static bool _dirty;
        private static int _lastPlay;
        private static Level.Map _mapRef;
        private static RunMap _map;
        private static int _lastRevive;
        private static List<RunRecord> _index;
        private static RunRecord _loaded;
        private static bool _startPending;
        private static byte[] _photo;
        private static string _photoRun;

        private static readonly Dictionary<string, int> _maxSteps = new Dictionary<string, int>();
        private static readonly List<(string, string)> _changed = new List<(string, string)>();
        private static readonly RunDamageCounter DamageCounter = new RunDamageCounter();
        private static string _held = "";
        private static string _lastAttacker = "";
        private static string _lastAttackerId = "";
        private static float _lastAttackerAt = -100f;
        private static readonly HashSet<int> _killedThisRun = new HashSet<int>();

        /// <summary>The folder where run files are kept</summary>
        public static string Folder => Path.Combine(DamageInsight.Codex.CodexTracker.Folder, "Runs");

        private static string OpenMarker => Path.Combine(Folder, "open.txt");

        /// <summary>The file a run or a picture is kept in</summary>
        public static string PathOf(string id, string extension = ".json")
        {
            return Path.Combine(Folder, id + extension);
        }

        /// <summary>On when the setting is on, or when the daily challenge is being played</summary>
        private static bool On =>
            (Plugin.RunHistory?.Value ?? true) || DamageInsight.Daily.DailyRun.InDailySlot;

        /// <summary>The run being played now, or null when no run is running</summary>
        public static RunRecord Current => _run;

        /// <summary>Adds to the count of changes to the list of runs, so the page does not read it every time it draws</summary>
        public static int Version { get; private set; }

        /// <summary>
        /// A run is ending: its result, end time and end play are set and it is about to be
        /// written for the last time, so what a handler adds to it is kept.
        /// </summary>
        public static event System.Action<RunRecord> Ending;

        /// <summary>Something was added to the run being played (its co-op part), so its next save writes it</summary>
        public static void Touch()
        {
            if (_run != null) _dirty = true;
        }

        /// <summary>The damage the player has dealt so far in this run, as the damage rows count it</summary>
        public static double DealtSoFar => DamageCounter.Rows().Sum(d => d.Amount);

        /// <summary>Takes the record when the ending screen is kept</summary>
        public static void Attach()
        {
            DamageInsight.Recording.DamageLog.Recorded += OnRecord;
            // Any run still being played is saved when the game quits. Save does nothing when the
            // record is clean.
            Application.quitting += () => Guard.Run("Run history: save at quit", () => Save());
        }

        /// <summary>
        /// The save slot has changed, so the run being written no longer belongs to it.
        /// What has been kept so far is written out, the record is let go, and the lists
        /// read from disk are read again.
        /// </summary>
        internal static void ForgetSlot()
        {
            // The current run is saved before it is dropped, so progress on the old slot is kept.
            Save();
            Reset();
            _index = null;
            _loaded = null;
            Version++;
        }

        /// <summary>
        /// The runs that are kept, with the one being played first. The list on disk is
        /// read only once, so flipping through the page does not go back to the disk for
        /// every page.
        /// </summary>
        public static List<RunRecord> Runs()
        {
            if (_index == null)
            {
                try
                {
                    _index = RunIndex.Load(Folder, out _);
                }
                catch (System.Exception e)
                {
                    Plugin.Log.LogWarning($"Run history: the run list could not be read: {e.Message}");
                    _index = new List<RunRecord>();
                }
            }
            // The list is a copy, so removing and inserting the live run never changes the cached
            // index.
            var runs = new List<RunRecord>(_index);
            if (_run != null && _run.Result == RunResult.InProgress)
            {
                // A stale saved summary of the running run is replaced by a fresh one at the top
                // of the list.
                runs.RemoveAll(r => r.Id == _run.Id);
                runs.Insert(0, _run.Summary());
            }
            return runs;
        }

        /// <summary>
        /// One run's record, whether the one that is running or one that was kept.
        ///
        /// The record that was kept is read only once and then kept, because turning
        /// the page of one run back and forth used to read it off the disk every time.
        /// </summary>
        public static RunRecord Load(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            if (_run != null && _run.Id == id)
            {
                // The live run's damage and build are refreshed from the counters before it is
                // returned, since they are otherwise only copied in on save.
                _run.Damage.Clear();
                _run.Damage.AddRange(DamageCounter.Rows());
                if (_last != null)
                {
                    _run.Build.Clear();
                    _run.Build.AddRange(ToBuild(_last));
                }
                return _run;
            }
            if (_loaded != null && _loaded.Id == id) return _loaded;

            try
            {
                var path = PathOf(id);
                // Only one kept run is cached at a time. A missing file caches null, so the next
                // call for that id reads the disk again.
                _loaded = File.Exists(path) ? RunRecord.FromJson(File.ReadAllText(path, Encoding.UTF8)) : null;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"Run history: run {id} not read: {e.Message}");
                _loaded = null;
            }
            return _loaded;
        }

        /// <summary>Marks a run as kept (a favourite), so the page keeps it under its own filter</summary>
        public static void SetFavourite(string id, bool favourite)
        {
            // A run that ended but is still held in _run is taken as it is, because Load only
            // refreshes a run that matches _run.
            var run = _run != null && _run.Id == id ? _run : Load(id);
            if (run == null || run.Favourite == favourite) return;

            run.Favourite = favourite;
            if (run == _run)
            {
                // It is the run being played, so what has been kept so far is written with it
                _dirty = true;
                Save(force: true);
            }
            else Write(run);
            UpdateIndex(run);
        }

        /// <summary>
        /// A teammate's part of a co-op run, merged into the run (being played or kept) whose
        /// co-op record has this id. False when no such run is kept yet, so the part can wait.
        /// </summary>
        public static bool MergeCoopPart(string runId, CoopPart part)
        {
            var run = CoopRunOf(runId);
            if (run == null) return false;
            if (run.Coop.MergePart(part)) KeepChanged(run);
            return true;
        }

        /// <summary>The balance survey's answers, kept with the co-op run they were about</summary>
        public static void SetCoopSurvey(string runKey, int rating, string favourite)
        {
            var run = CoopRunOf(runKey);
            if (run == null) return;
            run.Coop.Rating = rating;
            run.Coop.Favourite = favourite ?? "";
            KeepChanged(run);
        }

        /// <summary>The run, being played or kept, whose co-op record has this id; null when there is none</summary>
        private static RunRecord CoopRunOf(string coopId)
        {
            if (string.IsNullOrEmpty(coopId)) return null;
            if (_run?.Coop != null && _run.Coop.Id == coopId) return _run;
            // The list holds each run's summary, which keeps the co-op record's id.
            var kept = Runs().FirstOrDefault(r => r.Coop != null && r.Coop.Id == coopId);
            var run = kept == null ? null : Load(kept.Id);
            return run?.Coop != null && run.Coop.Id == coopId ? run : null;
        }

        /// <summary>
        /// Writes a run that was changed: the one being played with its next save, an ended or
        /// kept one at once, with its entry in the list.
        /// </summary>
        private static void KeepChanged(RunRecord run)
        {
            if (run == _run && run.Result == RunResult.InProgress)
            {
                _dirty = true;
                return;
            }
            if (run == _run)
            {
                _dirty = true;
                Save(force: true);
            }
            else if (!Write(run)) return;
            UpdateIndex(run);
        }

        /// <summary>Replaces one run in the list on disk and the list read from it</summary>
        private static void UpdateIndex(RunRecord run)
        {
            try
            {
                // Runs() is called to make sure _index is loaded before it is updated.
                Runs();
                _index = RunIndex.Upsert(_index, run);
                RunIndex.Save(Folder, _index);
                Version++;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"Run history: the run list was not updated: {e.Message}");
            }
        }

        /// <summary>
        /// Shrinks the runs older than the kept ones down to their summary, so the page
        /// that loads a run's rooms and fights does not read them all back
        /// </summary>
        private static void Shrink()
        {
            try
            {
                Runs();
                // The number of runs kept whole is never below 20, whatever the setting says, and
                // it is 100 when there is no setting.
                var keep = System.Math.Max(20, Plugin.RunHistoryKeep?.Value ?? 100);
                var old = RunIndex.ToShrink(_index, keep);
                if (old.Count == 0) return;

                foreach (var id in old)
                {
                    // Any run that cannot be read or parsed throws, and that stops the whole batch
                    // through the outer catch. A null parse only skips that run.
                    var run = RunRecord.FromJson(File.ReadAllText(PathOf(id), Encoding.UTF8));
                    if (run == null) continue;

                    var small = run.Shrink();
                    // The picture and the index entry are only changed once the shrunk record has
                    // replaced the full one on disk.
                    if (!Write(small)) continue;

                    // The picture is no use once the run is no longer what it was, so it is let go too
                    if (File.Exists(PathOf(id, ".jpg"))) File.Delete(PathOf(id, ".jpg"));
                    _index = RunIndex.Upsert(_index, small);
                }
                RunIndex.Save(Folder, _index);

                Plugin.Log.LogInfo($"Run history: {old.Count} old run(s) shrunk to their summary");
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"Run history: old runs not shrunk: {e.Message}");
            }
        }

        /// <summary>Puts the record back to empty, for the next run</summary>
        private static void Reset()
        {
            _run = null;
            _last = null;
            _maxSteps.Clear();
            _changed.Clear();
            // Loading an empty array clears the damage counter, so damage from the old run is not
            // carried into the next one.
            DamageCounter.Load(System.Array.Empty<RunDamage>());
            _mapRef = null;
            _map = null;
            _held = "";
            // None of what the open record holds is kept any more, so the next save on
            // disk must not be left thinking it still has unwritten parts in it
            _dirty = false;
            _startPending = false;
            _killedThisRun.Clear();
        }

        // --- what is watched, twice a second -------------------------------------

        /// <summary>Called often from the run's own loop; only looks twice a second</summary>
        public static void Tick(Characters.Character player)
        {
            if (!On || Time.unscaledTime < _nextTick) return;
            _nextTick = Time.unscaledTime + 0.5f;

            var level = Singletons.Singleton<Services.Service>.Instance?.levelManager;
            var chapter = level?.currentChapter;
            if (chapter == null) return;

            if (!IsRunChapter(chapter.type))
            {
                // Back in the castle: a run that did not end is kept as abandoned
                if (_run != null && IsCastle(chapter.type))
                {
                    // A run that already ended with a win or a death is only reset here. It is not
                    // written again as abandoned.
                    if (_run.Result == RunResult.InProgress) Finish(RunResult.Abandoned, "");
                    Reset();
                }
                return;
            }

            if (player == null) return;

            if (_run == null)
            {
                Begin();
                // The run settles a second and a half before the build is looked at
                _settleUntil = Time.unscaledTime + 1.5f;
                return;
            }
            // From here on only an unfinished run past its settle time is updated. A finished run
            // waits for the castle to be reset.
            if (_run.Result != RunResult.InProgress || Time.unscaledTime < _settleUntil) return;

            // The starting gear arrives from the game as it loads, after run_start, so
            // the first look at the build is the start of the run rather than a change.
            // It is taken once, after a pause, so the real gear is read
            if (_startPending)
            {
                RecordStart(player);
                return;
            }

            var playTime = Data.GameData.Progress.playTime;
            var build = Snapshot(player);

            // Same skulls in a different order is the same parts: the order is what
            // Swap does to them, and Swap is on its own line
            var sameParts = _last != null
                && _last.Skulls.Select(s => s.Id).OrderBy(x => x)
                    .SequenceEqual(build.Skulls.Select(s => s.Id).OrderBy(x => x));

            // What has been held is given the time it was held for, kept from now on
            if (_held.Length > 0 && playTime > _lastPlay)
            {
                _run.SkullSeconds[_held] =
                    (_run.SkullSeconds.TryGetValue(_held, out var so) ? so : 0) + (playTime - _lastPlay);
                _dirty = true;
            }

            // Switching to another skull is counted; the first look at the build, and
            // a change of the skulls themselves, are not
            if (build.Held != _held && _held.Length > 0 && sameParts)
                _run.Numbers["swaps"] = _run.Number("swaps") + 1;
            _held = build.Held;

            foreach (var s in build.Skulls) _run.SkullNames[s.Id] = s.Name;
            // _lastPlay moves forward on every tick, even when nothing was added, so the same
            // seconds are never counted twice.
            _lastPlay = playTime;

            // A new room is a stop on the line of the run's time
            var map = Level.Map.Instance;
            // A room is told apart by its object reference, not by its name, so entering the same
            // map a second time is still a new stop. The room being left gets its final time
            // before it is replaced.
            if (map != null && map != _mapRef)
            {
                if (_map != null) _map.Seconds = System.Math.Max(0, playTime - _map.T);
                _mapRef = map;
                _map = new RunMap
                {
                    T = playTime,
                    Chapter = chapter.type.ToString(),
                    Stage = chapter.stageIndex,
                    StageName = Safe(() => chapter.stageName),
                    Map = map.name.Replace("(Clone)", "").Trim(),
                    Type = map.type.ToString(),
                    // Hits taken and kills are counted for the rooms entered from here on.
                    Tracked = true,
                };
                _run.Maps.Add(_map);
                _run.Numbers["maps"] = _run.Maps.Count;
                _dirty = true;
                // A new room is written out at once rather than waiting up to 30 seconds.
                _nextWrite = 0f;
            }
            // A room not yet left grows its own time as the run goes on, so it is
            // right on the screen rather than only once the run has ended
            else if (_map != null) _map.Seconds = System.Math.Max(0, playTime - _map.T);

            // What changed in the build since the last look
            if (_last != null)
            {
                // BuildDiff receives the gear swaps gathered by OnGearChanged since the last look.
                // They are cleared right after, so each swap is used by one compare only.
                var events = BuildDiff.Compare(_last, build, playTime, _changed, _maxSteps);
                if (events.Count > 0)
                {
                    _run.Events.AddRange(events);
                    _dirty = true;
                }
            }
            _changed.Clear();
            _last = build;

            // A revive used at the last moment leaves no death behind, so it is watched for
            var revive = Data.GameData.Progress.revive;
            // The game's revive count only goes up during a run, so any rise since the last tick
            // adds one revive event. A rise of 2 in one tick still adds one event.
            if (revive > _lastRevive)
            {
                _run.Events.Add(new RunEvent { T = playTime, Kind = "revive" });
                _dirty = true;
            }
            _lastRevive = revive;

            // Easy mode makes every damage number lower, so a run is kept apart from one
            // played without it rather than living among them. Once it is set it is not
            // let go of - it is not switched off without starting again.
            if (!_run.Easy && !_run.DarkMirror && Safe(() => Data.GameData.Settings.easyMode))
            {
                _run.Easy = true;
                _dirty = true;
            }

            _run.EndPlay = playTime;
            _run.EndChapter = chapter.type.ToString();
            _run.EndStage = chapter.stageIndex;

            // A save waits for the 30-second gap even when something is dirty. Forced and
            // immediate writes go around this.
            if (_dirty && Time.unscaledTime >= _nextWrite) Save();
        }

        // --- beginnings ----------------------------------------------------------

        /// <summary>A run is starting. Either it is one that was left running, or it is a new one.</summary>
        private static void Begin()
        {
            var seed = Data.GameData.Save.instance.randomSeed;
            var open = ReadOpen();

            // The decision about whether a run that is still marked 'open' is the run
            // in front of us is the part an update cannot afford to get wrong, because
            // getting it wrong throws a run away silently. It is kept apart from this
            // and from the disk, so that it can be looked at and proved.
            var (resume, stale) = RunResume.Decide(open == null ? System.Array.Empty<RunRecord>() : new[] { open }, seed);

            // One that is not it is finished now, as abandoned, so it does not stay
            // marked open for good
            foreach (var old in stale)
            {
                old.Result = RunResult.Abandoned;
                // A record with no end time is given the time its file was last written, as the
                // nearest known moment it was still being played. Safe leaves it at default if the
                // file cannot be read.
                if (old.Ended == default) old.Ended = Safe(() => File.GetLastWriteTime(PathOf(old.Id)));
                Write(old);
                UpdateIndex(old);
            }

            var playTime = Data.GameData.Progress.playTime;

            if (resume != null)
            {
                _run = resume;
                DamageCounter.Load(resume.Damage);
                // Seeded from the inscriptions that were kept, so a number that only ever
                // goes up is never allowed to move back down
                foreach (var e in resume.Events.Where(e => e.Kind == "insc"))
                    _maxSteps[e.Id] = System.Math.Max(_maxSteps.TryGetValue(e.Id, out var m) ? m : 0, e.Value);
                _last = FromBuild(resume.Build);
                // The build that was kept still shows what was there; what was held is
                // kept through its id
                foreach (var i in _last.Inscriptions)
                    _maxSteps[i.Key] = System.Math.Max(_maxSteps.TryGetValue(i.Key, out var s2) ? s2 : 0, i.Value.Item3);
                // _held is taken from the kept build, so time and swaps go on counting against the
                // same skull instead of starting a fresh first look.
                _held = _last.Held;
                // A resumed run already has its start, so the start is not recorded a second time.
                _startPending = false;
                _lastPlay = playTime;
                _lastRevive = Data.GameData.Progress.revive;
                Plugin.Log.LogInfo($"Run history: continuing the run of {resume.Started:g}");
                return;
            }

            // A run met after its first room has no start of its own to record, so it
            // is marked as joined late instead
            var started = System.DateTime.Now;
            var firstChapter = Singletons.Singleton<Services.Service>.Instance.levelManager.currentChapter;
            // A run is joined late if it is first seen outside chapter 1, past stage 0, or after a
            // kill has already been counted. For example, a run first seen at Chapter1 stage 2 is
            // joined late.
            var joined = (firstChapter.type != Level.Chapter.Type.Chapter1
                          && firstChapter.type != Level.Chapter.Type.HardmodeChapter1)
                      || firstChapter.stageIndex > 0 || Data.GameData.Progress.kills > 0;
            _run = new RunRecord
            {
                Id = RunRecord.IdFor(started),
                Seed = seed,
                Started = started,
                DarkMirror = DamageInsight.Codex.CodexMode.DarkMirrorNow,
                Level = DamageInsight.Codex.CodexMode.DarkMirrorNow
                    ? Safe(() => Data.GameData.HardmodeProgress.hardmodeLevel) : 0,
                ModVersion = MyPluginInfo.PLUGIN_VERSION,
                StartPlay = playTime,
                EndPlay = playTime,
            };
            // The missed heals start at zero, so a run that missed none still shows it
            _run.Numbers["healsMissed"] = 0;
            _run.Numbers["healthMissed"] = 0;
            // Whether one of the choices the mod has taken over was in use. A run is
            // kept apart the same way as one played on easy mode.
            if (Rewards.RewardApplier.On) _run.Numbers["rewards"] = 1;
            if (joined) _run.Numbers["joinedLate"] = 1;
            else _run.Daily = Daily.DailyRun.OnRunBegins(seed) ?? "";
            _last = null;
            _lastPlay = playTime;
            _lastRevive = Data.GameData.Progress.revive;
            // The start is recorded on a later tick, once the settle time has passed, and only for
            // a run seen from its beginning.
            _startPending = !joined;
            Plugin.Log.LogInfo($"Run history: a new run ({(_run.DarkMirror ? "Dark Mirror " + _run.Level : "normal")})");
        }

        /// <summary>Records the start of a run, from the gear the game gave it</summary>
        private static void RecordStart(Characters.Character player)
        {
            // The flag is cleared first, so a failure below does not repeat the start on every
            // tick.
            _startPending = false;
            var playTime = Data.GameData.Progress.playTime;
            var build = Snapshot(player);

            _run.Events.Add(new RunEvent { T = playTime, Kind = "start", Id = build.Held,
                Name = build.Skulls.FirstOrDefault(s => s.Id == build.Held)?.Name ?? "" });
            // The gear the game put in the player's hands is recorded as the run's own,
            // not as a trade for nothing - they are arrivals rather than changes
            var first = BuildDiff.Compare(new BuildSnapshot(), build, playTime,
                null, _maxSteps);
            _run.Events.AddRange(first);

            _last = build;
            _held = build.Held;
            _dirty = true;
            _nextWrite = 0f;
        }

        /// <summary>A hit that was taken and one that was dealt, counted by what it was done with</summary>
        private static void OnRecord(DamageInsight.Recording.DamageRecord record)
        {
            if (_run == null || _run.Result != RunResult.InProgress) return;
            try
            {
                var key = DamageInsight.Recording.GearTable.KeyOf(record);
                if (key != null)
                {
                    DamageCounter.Add(key.Value.Item1, key.Value.Item2, record.Amount);
                    _dirty = true;
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"Run history: a hit was not counted: {e.Message}");
            }
        }

        /// <summary>
        /// A hit on either side. A hit the player takes is counted against whoever
        /// dealt it; a boss or an adventurer killed by the player is recorded.
        /// </summary>
        public static void OnHit(Characters.Character target, in Characters.Damage damage, double dealt)
        {
            // A hit is only counted while a run is unfinished and history is on, so hits after the
            // end screen do not change the record.
            if (!On || _run == null || _run.Result != RunResult.InProgress || target == null) return;

            var attacker = damage.attacker.character;
            if (target.type == Characters.Character.Type.Player)
            {
                // Who hit the player, with how much
                if (attacker != null)
                {
                    _lastAttackerId = CodexTracker.EntryOf(attacker)?.Item1 ?? "";
                    _lastAttacker = NameOf(attacker, _lastAttackerId);
                }
                else if (damage.attacker.trap != null)
                {
                    _lastAttacker = Loc_Trap();
                    _lastAttackerId = "";
                }
                _lastAttackerAt = Time.unscaledTime;
                var who = _lastAttacker.Length > 0 ? _lastAttacker : "?";
                // Damage taken is kept per attacker name as the total and the number of hits. Hits
                // with no name known go under "?".
                var got = _run.DamageTaken.TryGetValue(who, out var d) ? d : (0d, 0);
                _run.DamageTaken[who] = (got.Item1 + dealt, got.Item2 + 1);
                // The room's own totals count only hits that took health.
                if (_map != null && dealt > 0)
                {
                    _map.Lost += dealt;
                    _map.Hits++;
                }
                _dirty = true;
                return;
            }

            // The kill - by the player or one of its minions
            var killed = target.health.dead
                && attacker != null
                && (attacker.type == Characters.Character.Type.Player
                    || attacker.type == Characters.Character.Type.PlayerMinion);
            if (!killed) return;
            Killed(target, true);
        }

        /// <summary>
        /// A co-op kill, credited to a player of the party (team) or to nobody: the room counts
        /// it, and a boss or an adventurer that a player was behind is recorded
        /// </summary>
        public static void OnTeamKill(Characters.Character enemy, bool team)
        {
            if (!On || _run == null || _run.Result != RunResult.InProgress || enemy == null) return;
            Killed(enemy, team);
        }

        /// <summary>A kill, counted once per thing killed whichever way it is reported</summary>
        private static void Killed(Characters.Character target, bool record)
        {
            // Once per thing killed, however long the body takes to go
            if (!_killedThisRun.Add(target.GetInstanceID())) return;
            if (_map != null) _map.Kills++;
            _dirty = true;
            if (!record) return;

            var boss = target.type == Characters.Character.Type.Boss;
            // Only bosses and adventurers are recorded. The instance id is still marked for other
            // kills, so they are skipped early next time.
            if (!boss && target.type != Characters.Character.Type.Adventurer) return;

            var tid = CodexTracker.EntryOf(target)?.Item1 ?? "";
            var tname = NameOf(target, tid);
            _run.Events.Add(new RunEvent
            {
                T = Data.GameData.Progress.playTime,
                Kind = boss ? "boss" : "adventurer",
                Id = tid,
                Name = tname,
            });
            if (!boss) _run.Numbers["adventurerKills"] = _run.Number("adventurerKills") + 1;
            else { _run.LastBoss = tname; _run.LastBossId = tid; }
            _dirty = true;
        }

        /// <summary>
        /// A name, from the codex entry when there is one, or from the character's own
        /// name when there is not
        /// </summary>
        private static string NameOf(Characters.Character character, string codexId)
        {
            // The codex name is used first. When there is no entry or no name, the name is built
            // from the damage log's name for the character.
            var name = codexId.Length > 0
                ? Safe(() => DamageInsight.Codex.CodexPages.Entry(codexId)?.Name)
                : null;
            return name ?? RunPages.AttackerName(
                DamageInsight.Recording.DamageLog.NameOf(character),
                id => Safe(() => DamageInsight.Codex.CodexPages.Entry(id)?.Name));
        }

        private static string Loc_Trap() => Lang.Loc.T("Trap");

        /// <summary>A skull, item or essence being put in the place of another</summary>
        public static void OnGearChanged(Characters.Gear.Gear from, Characters.Gear.Gear to)
        {
            // A swap is only recorded while a run exists. It is used by the next Tick or by
            // Finish.
            if (_run == null || from == null || to == null) return;
            _changed.Add((GearId(from), GearId(to)));
        }

        // --- ending --------------------------------------------------------------

        /// <summary>The ending screen is being kept: this was a finished run</summary>
        public static void OnGameResult(bool ending)
        {
            // Only the first end screen of an unfinished run is used, so showing the screen again
            // does not finish the run twice.
            if (!On || _run == null || _run.Result != RunResult.InProgress) return;

            var endingKind = "";
            var hm = Singletons.Singleton<Hardmode.HardmodeManager>.Instance;
            var emperor = Safe(() => hm.emperorCleared);
            if (ending)
                endingKind = !CodexMode.DarkMirrorNow ? "normal" : emperor ? "emperor" : "darkmirror";

            // Which of the game's own screens this was, by its title - kept as words
            // rather than numbers, so a later game that puts something new on the
            // screen is still showing the right page rather than the wrong one
            try
            {
                var screen = RunPages.ScreenFor(ending,
                    hm.hardmode, hm.currentLevel, hm.maxLevel, hm.clearedLevel, emperor);
                _run.ScreenTitle = screen.Title;
                _run.ScreenSubtitle = screen.Subtitle;
                _run.ScreenStage = screen.Stage;
                _run.ScreenPanel = screen.Panel;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"Run history: end screen kind not read: {e.Message}");
            }

            // A win lets go of the heal orbs still being watched; a death closes their count
            if (ending) HealOrbs.Forget();
            else
            {
                try
                {
                    HealOrbs.Close(true);
                }
                catch (System.Exception e)
                {
                    Plugin.Log.LogWarning($"Run history: heal orbs not counted: {e.Message}");
                }
            }

            Finish(ending ? RunResult.Ending : RunResult.Death, endingKind);
        }

        /// <summary>Adds to a named total, kept until the run is written out</summary>
        public static void AddNumber(string key, double amount)
        {
            if (!On || _run == null || _run.Result != RunResult.InProgress || amount == 0) return;
            _run.Numbers[key] = _run.Number(key) + amount;
            _dirty = true;
        }

        /// <summary>The room was restarted (Restart room): counted with the run</summary>
        public static void NoteRoomRestart() => AddNumber("roomRestarts", 1);

        /// <summary>Heal orbs that were not taken in time, and what they would have healed</summary>
        public static void AddHealsMissed(int orbs, double health)
        {
            if (!On || _run == null || _run.Result != RunResult.InProgress || orbs <= 0) return;
            _run.Numbers["healsMissed"] = _run.Number("healsMissed") + orbs;
            _run.Numbers["healthMissed"] = _run.Number("healthMissed") + System.Math.Round(health);
            _dirty = true;
            Plugin.Log.LogInfo($"Run history: {orbs} heal orb(s) left behind ({System.Math.Round(health)} health)");
        }

        private static void Finish(RunResult result, string ending)
        {
            var run = _run;
            var level = Singletons.Singleton<Services.Service>.Instance?.levelManager;
            var player = level?.player;

            // The final build diff is taken only for a win or a death, after the settle time and
            // when the player can still be read. Otherwise the build kept is the last one seen by Tick.
            if (result != RunResult.Abandoned && player != null && Time.unscaledTime >= _settleUntil)
            {
                var build = Snapshot(player);
                if (_last != null)
                    run.Events.AddRange(BuildDiff.Compare(_last, build, Data.GameData.Progress.playTime, _changed, _maxSteps));
                _last = build;
            }

            run.Result = result;
            run.Ending = ending;
            run.Ended = System.DateTime.Now;
            // An abandoned run keeps the play time and chapter seen by the last tick. End-screen
            // totals and stats are only read for a win or a death.
            if (result != RunResult.Abandoned)
            {
                run.EndPlay = Data.GameData.Progress.playTime;

                // The game's own end-screen totals, read once here
                ReadEndScreen(run);
                // The run's own stats, while they are still there - once the scene is
                // left they go
                ReadStats(run);
                var chapter = level?.currentChapter;
                if (chapter != null)
                {
                    run.EndChapter = chapter.type.ToString();
                    run.EndStage = chapter.stageIndex;
                    run.EndStageName = Safe(() => chapter.stageName);
                }
            }

            // The time on the room the run ended in
            if (_map != null) _map.Seconds = System.Math.Max(0, run.EndPlay - _map.T);

            // The last one to hit the player is its killer, if the hit was recent enough
            if (result == RunResult.Death && Time.unscaledTime - _lastAttackerAt < 15f)
            {
                run.Killer = _lastAttacker;
                run.KillerId = _lastAttackerId;
            }

            // The picture kept off the end screen is saved beside the record; a death
            // with no picture kept has one taken now
            if (result != RunResult.Abandoned)
                run.Picture = SavePicture(run.Id, result == RunResult.Death);

            // The damage rows and the build are brought up to date for whoever handles the end
            // (the co-op record adds its end and sends its last part); the save below keeps it.
            run.Damage.Clear();
            run.Damage.AddRange(DamageCounter.Rows());
            if (_last != null)
            {
                run.Build.Clear();
                run.Build.AddRange(ToBuild(_last));
            }
            Guard.Run("Run history: run end", () => Ending?.Invoke(run));

            // The save is forced so the final result is written even when nothing was marked
            // dirty. The run is no longer unfinished at this point, so the open marker is not
            // written again and is removed just after.
            Save(force: true);
            Safe(() => { if (File.Exists(OpenMarker)) File.Delete(OpenMarker); return 0; });
            _killedThisRun.Clear();

            // The list is updated and old runs shrunk only once the run is complete, so
            // the summary and the full record are never out of step with each other
            UpdateIndex(run);
            // Old runs are shrunk only after this run is in the index, so a newly ended run is
            // counted among the ones to keep.
            Shrink();
            Guard.Run("Daily run (end)", () => Daily.DailyRun.OnRunEnded(run));

            Plugin.Log.LogInfo($"Run history: run ended ({result}{(ending.Length > 0 ? " " + ending : "")}, {run.Maps.Count} maps)");
        }

        /// <summary>
        /// The run that is running is given up, and finished here as abandoned. If there
        /// is no run to finish, one still marked open on disk is closed instead.
        /// </summary>
        public static RunRecord AbandonOpen()
        {
            // The running run is finished and also reset, because without the castle check in Tick
            // nothing else would clear it.
            if (_run != null && _run.Result == RunResult.InProgress)
            {
                var done = _run;
                Finish(RunResult.Abandoned, "");
                Reset();
                return done;
            }

            var open = ReadOpen();
            // A marker pointing to a run that already ended, or to a missing file, closes nothing.
            // The marker is left as it is in that case.
            if (open == null || open.Result != RunResult.InProgress) return null;

            open.Result = RunResult.Abandoned;
            if (open.Ended == default)
                open.Ended = Safe(() => File.GetLastWriteTime(PathOf(open.Id)));
            Write(open);
            UpdateIndex(open);
            Safe(() => { if (File.Exists(OpenMarker)) File.Delete(OpenMarker); return 0; });
            Guard.Run("Daily run (end)", () => Daily.DailyRun.OnRunEnded(open));

            Plugin.Log.LogInfo($"Run history: the open run of {open.Started:g} ended as abandoned");
            return open;
        }

        /// <summary>
        /// The player's stats kept with a run, in its list of numbers rather than a
        /// field each, so a stat added later needs no new field. Read when the run is
        /// saved, because the stat is gone once the scene is left.
        /// </summary>
        internal static readonly Characters.Stat.Kind[] EndStats =
        {
            Characters.Stat.Kind.Health,
            Characters.Stat.Kind.PhysicalAttackDamage, Characters.Stat.Kind.MagicAttackDamage,
            Characters.Stat.Kind.AttackDamage, Characters.Stat.Kind.BasicAttackSpeed,
            Characters.Stat.Kind.MovementSpeed, Characters.Stat.Kind.CriticalChance,
            Characters.Stat.Kind.CriticalDamage, Characters.Stat.Kind.SkillCooldownSpeed,
            Characters.Stat.Kind.SwapCooldownSpeed, Characters.Stat.Kind.EssenceCooldownSpeed,
            Characters.Stat.Kind.ChargingSpeed, Characters.Stat.Kind.TakingDamage,
            Characters.Stat.Kind.BasicAttackDamage, Characters.Stat.Kind.SkillAttackDamage,
            Characters.Stat.Kind.ProjectileAttackDamage,
        };

        private static void ReadStats(RunRecord run)
        {
            var stat = Singletons.Singleton<Services.Service>.Instance?.levelManager?.player?.stat;
            if (stat == null) return;
            foreach (var kind in EndStats)
            {
                // A stat that cannot be read is left out, rather than stopping the rest
                // of the record being kept
                try { run.Numbers["stat:" + kind] = stat.GetFinal(kind); }
                catch (System.Exception) { }
            }
        }

        /// <summary>The running totals the game itself puts on the end screen</summary>
        private static void ReadEndScreen(RunRecord run)
        {
            try { run.Numbers["playTime"] = Data.GameData.Progress.playTime; } catch (System.Exception) { }
            try { run.Numbers["kills"] = Data.GameData.Progress.kills; } catch (System.Exception) { }
            try { run.Numbers["eliteKills"] = Data.GameData.Progress.eliteKills; } catch (System.Exception) { }
            try { run.Numbers["bossKills"] = Data.GameData.Progress.bossKills; } catch (System.Exception) { }
            try { run.Numbers["totalDamage"] = Data.GameData.Progress.totalDamage; } catch (System.Exception) { }
            try { run.Numbers["damageTaken"] = Data.GameData.Progress.totalTakingDamage; } catch (System.Exception) { }
            try { run.Numbers["bestDamage"] = Data.GameData.Progress.bestDamage; } catch (System.Exception) { }
            try { run.Numbers["healed"] = Data.GameData.Progress.totalHeal; } catch (System.Exception) { }
            try { run.Numbers["lostHealth"] = Data.GameData.Progress.lostHealth; } catch (System.Exception) { }
            try { run.Numbers["gold"] = Data.GameData.Currency.gold.income; } catch (System.Exception) { }
            try { run.Numbers["goldLeft"] = Data.GameData.Currency.gold.balance; } catch (System.Exception) { }
            try { run.Numbers["darkQuartz"] = Data.GameData.Currency.darkQuartz.income; } catch (System.Exception) { }
            try { run.Numbers["bones"] = Data.GameData.Currency.bone.income; } catch (System.Exception) { }
            try { run.Numbers["bonesLeft"] = Data.GameData.Currency.bone.balance; } catch (System.Exception) { }
            try { run.Numbers["heartQuartz"] = Data.GameData.Currency.heartQuartz.income; } catch (System.Exception) { }
            try { run.Numbers["skullsSeen"] = Data.GameData.Progress.encounterWeaponCount; } catch (System.Exception) { }
            try { run.Numbers["itemsSeen"] = Data.GameData.Progress.encounterItemCount; } catch (System.Exception) { }
            try { run.Numbers["essencesSeen"] = Data.GameData.Progress.encounterEssenceCount; } catch (System.Exception) { }
            try { run.Numbers["revives"] = Data.GameData.Progress.revive; } catch (System.Exception) { }
            try { run.Numbers["deaths"] = Data.GameData.Progress.deaths; } catch (System.Exception) { }
        }

        /// <summary>A still picture of whatever the player is being shown for its death, kept until its run is written</summary>
        public static void OnPhoto()
        {
            if (!On || _run == null || _run.Result != RunResult.InProgress) return;
            _photo = CapturePhoto();
            // The picture is tied to this run's id, so it can never be saved beside a different
            // run.
            _photoRun = _photo != null ? _run.Id : null;
        }

        /// <summary>Writes the still picture next to a run, and tells whether there was one to write</summary>
        private static bool SavePicture(string id, bool death)
        {
            try
            {
                // The still picture is written for the run it was kept for, and never
                // left behind to be put on another one
                var jpg = _photoRun == id ? _photo
                    : death ? CapturePhoto() // what the ending screen would have shown
                    : null;
                _photo = null;
                _photoRun = null;
                if (jpg == null) return false;

                Directory.CreateDirectory(Folder);
                File.WriteAllBytes(PathOf(id, ".jpg"), jpg);
                return true;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"Run history: the end screen's picture was not saved: {e.Message}");
                return false;
            }
        }

        /// <summary>Takes the picture the end screen's own camera has built for its background</summary>
        private static byte[] CapturePhoto()
        {
            Texture2D picture = null;
            // The active render target is put back and the temporary texture destroyed in finally,
            // whether or not the read works.
            var active = RenderTexture.active;
            try
            {
                var source = GameResources.CommonResource.instance?.deathCamRenderTexture;
                if (source == null) return null;
                RenderTexture.active = source;
                picture = new Texture2D(source.width, source.height, TextureFormat.RGB24, false);
                picture.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0);
                picture.Apply();
                // Saved as a JPEG at quality 85 on a scale of 1 to 100.
                return picture.EncodeToJPG(85);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"Run history: the end screen's picture was not taken: {e.Message}");
                return null;
            }
            finally
            {
                RenderTexture.active = active;
                if (picture != null) Object.Destroy(picture);
            }
        }

        // --- storing -------------------------------------------------------------

        /// <summary>
        /// Writes the run being played out, no more often than once every 30 seconds
        /// unless something changed that is worth keeping now.
        /// </summary>
        private static void Save(bool force = false)
        {
            var run = _run;
            // A forced save still writes when nothing is marked changed. This is used for a
            // favourite set on the running run and for the end of a run.
            if (run == null || (!_dirty && !force)) return;

            run.Damage.Clear();
            run.Damage.AddRange(DamageCounter.Rows());
            if (_last != null)
            {
                run.Build.Clear();
                run.Build.AddRange(ToBuild(_last));
            }
            // While the run goes on the stats are taken with every save, since they
            // cannot be reached once the scene is gone
            if (run.Result == RunResult.InProgress) ReadStats(run);

            // The open marker is only written after the record itself is on disk, and only while
            // the run is unfinished. Its first line is the run's id and its second line is the
            // seed, which is how ReadOpen finds the file again after a restart.
            if (Write(run) && run.Result == RunResult.InProgress)
            {
                // Marks the run as the one in progress, so a run restarted from the main
                // menu is still recognised when the game goes on instead of being lost
                Safe(() => { File.WriteAllText(OpenMarker, run.Id + "\n" + run.Seed, new UTF8Encoding(false)); return 0; });
            }
            // Cleared even when the write failed, so a failing disk is retried on the next change
            // or forced save rather than on every tick.
            _dirty = false;
            // The next ordinary save is held back 30 seconds from now. A new room or the start of
            // a run sets _nextWrite to zero to bring it forward.
            _nextWrite = Time.unscaledTime + 30f;
        }

        /// <summary>
        /// Writes the whole record to a ".tmp" file first and only then moves it over the old one,
        /// so a failed write leaves the last good file in place rather than half a file. File.Move
        /// cannot overwrite on .NET Framework, which is why the old file is deleted just before it.
        /// Returns false on any failure, and callers use that to decide whether the open marker is
        /// written or a shrunk run replaces the full one.
        /// </summary>
        private static bool Write(RunRecord run)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                var path = PathOf(run.Id);
                var tmp = path + ".tmp";
                File.WriteAllText(tmp, run.ToJson(), new UTF8Encoding(false));
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
                Version++;
                return true;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"Run history: run file not written: {e.Message}");
                return false;
            }
        }

        private static RunRecord ReadOpen()
        {
            try
            {
                if (!File.Exists(OpenMarker)) return null;
                // Only the id on the first line is used. The seed on the second line is not read
                // here.
                var lines = File.ReadAllText(OpenMarker).Split('\n');
                var path = PathOf(lines[0].Trim());
                return File.Exists(path) ? RunRecord.FromJson(File.ReadAllText(path, Encoding.UTF8)) : null;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"Run history: the open run could not be read: {e.Message}");
                return null;
            }
        }

        public static List<RunRecord> LoadAll()
        {
            var runs = new List<RunRecord>();
            if (!Directory.Exists(Folder)) return runs;
            foreach (var file in Directory.GetFiles(Folder, "*.json"))
            {
                try
                {
                    var run = RunRecord.FromJson(File.ReadAllText(file, Encoding.UTF8));
                    if (run != null) runs.Add(run);
                }
                catch (System.Exception e)
                {
                    Plugin.Log.LogWarning($"Run history: {Path.GetFileName(file)} not read: {e.Message}");
                }
            }
            // The newest runs come first. Files that cannot be read are logged and skipped.
            return runs.OrderByDescending(r => r.Started).ToList();
        }

        // --- the build, as far as it can be kept on a disk -----------------------

        /// <summary>What the player is walking in with, as far as they can be read off</summary>
        private static BuildSnapshot Snapshot(Characters.Character player)
        {
            var snap = new BuildSnapshot();
            var inventory = player.playerComponents?.inventory;
            if (inventory == null) return snap;

            var weapon = inventory.weapon;
            if (weapon?.weapons != null)
            {
                // The skulls the player carries, held or not
                foreach (var skull in weapon.weapons)
                {
                    if (skull == null) continue;
                    // What the next level of this skull is, in the same id namespace as
                    // the level-up screen's own cards
                    var next = Safe(() => skull.upgradable
                        ? CodexCatalog.GearId(skull.type, skull.nextLevelReference.name) : "");
                    snap.Skulls.Add(new BuildSnapshot.Piece
                    {
                        Id = GearId(skull),
                        Name = Safe(() => skull.displayName),
                        Rarity = skull.rarity.ToString(),
                        Next = next ?? "",
                        Extra = Safe(() => string.Join(" · ", skull.currentSkills
                            .Where(s => s != null).Select(s => s.displayName))),
                    });
                }
                if (weapon.current != null) snap.Held = GearId(weapon.current);
            }

            foreach (var item in inventory.item?.items ?? new List<Characters.Gear.Items.Item>())
            {
                if (item == null) continue;
                snap.Items.Add(new BuildSnapshot.Piece
                {
                    Id = GearId(item), Name = Safe(() => item.displayName), Rarity = item.rarity.ToString(),
                });
            }

            foreach (var essence in inventory.quintessence?.items ?? new List<Characters.Gear.Quintessences.Quintessence>())
            {
                if (essence == null) continue;
                snap.Essences.Add(new BuildSnapshot.Piece
                {
                    Id = GearId(essence), Name = Safe(() => essence.displayName), Rarity = essence.rarity.ToString(),
                });
            }

            foreach (var upgrade in inventory.upgrade?.upgrades ?? new List<Characters.Gear.Upgrades.UpgradeObject>())
            {
                if (upgrade?.reference == null) continue;
                snap.Darks.Add(new BuildSnapshot.Piece
                {
                    Id = CodexCatalog.DarkId(upgrade.reference.name),
                    Name = Safe(() => upgrade.displayName),
                    Level = upgrade.level,
                });
            }

            // Only the first fragment is kept. An empty fragment list throws, and Safe turns that
            // into null.
            var fragment = Safe(() => inventory.fragment?.fragments[0]);
            if (fragment != null)
            {
                snap.Fragment = new BuildSnapshot.Piece
                {
                    Id = "fragment:" + fragment.name.Replace("(Clone)", "").Trim(),
                    Name = Safe(() => fragment.displayName),
                };
            }

            // Every inscription the player has, and what it is at
            var synergy = inventory.synergy?.inscriptions;
            if (synergy != null)
            {
                foreach (var key in Characters.Gear.Synergy.Inscriptions.Inscription.keys)
                {
                    if (key == Characters.Gear.Synergy.Inscriptions.Inscription.Key.None) continue;
                    var ins = synergy[key];
                    // Inscriptions with no count are left out, so the build only lists the ones
                    // that are active.
                    if (ins == null || ins.count <= 0) continue;
                    snap.Inscriptions[key.ToString()] = (Safe(() => ins.name), ins.count, ins.step);
                    if (Safe(() => ins.isSuper)) snap.Tuned.Add(key.ToString());
                }
            }

            return snap;
        }

        /// <summary>The snapshot, as the list of pieces that is written out</summary>
        private static List<RunGear> ToBuild(BuildSnapshot s)
        {
            var build = new List<RunGear>();
            foreach (var p in s.Skulls)
                build.Add(new RunGear { Kind = "skull", Id = p.Id, Name = p.Name, Rarity = p.Rarity,
                    Extra = ((p.Id == s.Held) ? "held" : "") + "|" + p.Extra });
            foreach (var p in s.Essences)
                build.Add(new RunGear { Kind = "essence", Id = p.Id, Name = p.Name, Rarity = p.Rarity });
            foreach (var p in s.Items)
                build.Add(new RunGear { Kind = "item", Id = p.Id, Name = p.Name, Rarity = p.Rarity });
            foreach (var p in s.Darks)
                build.Add(new RunGear { Kind = "dark", Id = p.Id, Name = p.Name, Value = p.Level });
            if (s.Fragment != null)
                build.Add(new RunGear { Kind = "fragment", Id = s.Fragment.Id, Name = s.Fragment.Name });
            // Inscriptions are ordered by step first and then by count, highest first.
            foreach (var c in s.Inscriptions.OrderByDescending(p => p.Value.Item3).ThenByDescending(p => p.Value.Item2))
                build.Add(new RunGear { Kind = "insc", Id = c.Key, Name = c.Value.Item1, Value = c.Value.Item2,
                    Step = c.Value.Item3, Extra = s.Tuned.Contains(c.Key) ? "tuned" : "" });
            return build;
        }

        /// <summary>A snapshot of the kept build, for the ordering of inscriptions after a reload</summary>
        internal static BuildSnapshot FromBuild(System.Collections.Generic.IEnumerable<RunGear> build)
        {
            var snap = new BuildSnapshot();
            foreach (var g in build)
            {
                var piece = new BuildSnapshot.Piece { Id = g.Id, Name = g.Name, Rarity = g.Rarity, Level = g.Value };
                switch (g.Kind)
                {
                    case "skull":
                        var i = g.Extra.IndexOf('|');
                        // Older records with no '|' keep the whole field as the skill names.
                        piece.Extra = i < 0 ? g.Extra : g.Extra.Substring(i + 1);
                        snap.Skulls.Add(piece);
                        if (g.Extra.StartsWith("held")) snap.Held = g.Id;
                        break;
                    case "item": snap.Items.Add(piece); break;
                    case "essence": snap.Essences.Add(piece); break;
                    case "dark": snap.Darks.Add(piece); break;
                    case "fragment": snap.Fragment = piece; break;
                    case "insc":
                        snap.Inscriptions[g.Id] = (g.Name, g.Value, g.Step);
                        if (g.Extra == "tuned") snap.Tuned.Add(g.Id);
                        break;
                }
            }
            return snap;
        }

        private static string GearId(Characters.Gear.Gear gear) =>
            CodexCatalog.GearId(gear.type, gear.name.Replace("(Clone)", "").Trim());

        private static bool IsRunChapter(Level.Chapter.Type type)
        {
            switch (type)
            {
                case Level.Chapter.Type.Chapter1:
                case Level.Chapter.Type.Chapter2:
                case Level.Chapter.Type.Chapter3:
                case Level.Chapter.Type.Chapter4:
                case Level.Chapter.Type.Chapter5:
                case Level.Chapter.Type.HardmodeChapter1:
                case Level.Chapter.Type.HardmodeChapter2:
                case Level.Chapter.Type.HardmodeChapter3:
                case Level.Chapter.Type.HardmodeChapter4:
                case Level.Chapter.Type.HardmodeChapter5:
                case Level.Chapter.Type.HardmodeTrueEnding:
                    return true;
                default:
                    return false;
            }
        }

        private static bool IsCastle(Level.Chapter.Type type) =>
            type == Level.Chapter.Type.Castle || type == Level.Chapter.Type.HardmodeCastle;

        /// <summary>
        /// Returns default for the type when the read throws, so null for names and false for
        /// flags.
        /// </summary>
        private static T Safe<T>(System.Func<T> read)
        {
            try { return read(); } catch (System.Exception) { return default; }
        }
    }
}
