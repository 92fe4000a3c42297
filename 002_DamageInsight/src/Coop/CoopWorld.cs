using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DamageInsight.Coop.Net;
using Data;
using DamageInsight.Lang;
using HarmonyLib;
using Level;
using Services;
using Singletons;
using UnityEngine;

namespace DamageInsight.Coop
{
    /// <summary>
    /// Keeps the games of a session in the same rooms of the same run. One game is the host:
    /// it makes the run's decisions (seed, chapter, the path of a stage, the door that comes next
    /// in it) and sends them. The others follow, catch up when they are out of step, and everyone
    /// waits at the start of a room until all games have loaded it.
    /// </summary>
    internal sealed class CoopWorld
    {
        public static CoopWorld Current { get; private set; }

        private readonly CoopSession _session;
        private readonly MonoBehaviour _host; // the run mod's mono, for its coroutines
        private readonly TeammateTags _tags;
        private readonly CoopDoors _doors;
        private readonly NetWriter _writer = new NetWriter(256);

        private (int Seed, int Chapter)? _runStart; // a run start to carry out
        private int _runStartLevel;       // the Dark Mirror level the host sends with the run start
        private int _hostDarkMirrorLevel; // the host's, from its last HostRoom message: see KeepHostLevel

        // When the run start came in: without the host's first path it is waited for 3s.
        private double _runStartSince;
        private double _nextNotice;          // notices no more often than every 3s (Time.realtimeSinceStartupAsDouble)
        private readonly Dictionary<string, List<(PathNodeData A, PathNodeData B)>> _paths = new Dictionary<string, List<(PathNodeData, PathNodeData)>>(); // the path of each stage of the host's run, by PathKey (seed:stage)
        private readonly Queue<(int Seed, string Stage, int Index, int Node)> _maps = new Queue<(int, string, int, int)>(); // the door of the host's rooms, in order

        // The time we started waiting for the host's door in.
        private double _mapWaitSince = -1;
        private LevelManager _subscribed; // the level manager OnMapIn hangs from; a new one after a scene reset is subscribed again

        private bool _following;          // we are running a room the level manager is taking us to
        private bool _loading;            // from when a room's load starts until its map is born
        private Map _roomIn;              // the map we are inside, so we notice when it changes
        private RunSpot? _hostSpot;       // the last place the host said it was in
        private double _nextHostRoom;      // when the host repeats where it is (3s)
        private int? _outTrackFrom;        // the map an out-of-track load started from

        // Waiting at the door.
        private readonly RoomBarrier _barrier = new RoomBarrier();
        private readonly CatchUp _catchUp = new CatchUp();
        private bool _gaveUpLogged;
        private bool _castleWaitLogged;
        private bool _reloadRoom;          // our path was replaced mid-stage: the room loads again
        private bool _rejoinChecked;
        private bool _hostInScene;       // the host has its letterbox up: it is in a conversation, a dialogue
        private bool _sentInScene;       // what the host last said, repeated only when it changes
        private double _sceneSince = -1; // since when there has been a scene on our screen while the host has none
        public const double StuckSceneSeconds = 3.0; // how much must pass with a scene on our screen and not on the host's before we take it down ourselves

        // The run's id and the seed it belongs to, made by the host and sent with its room.
        private static ulong s_runId;
        private static int s_runIdSeed;

        // The key under which the clock (Chronometer.global) is at 0 and input is blocked while we
        // wait at the barrier for the others to arrive.
        private static readonly object BarrierKey = new object();
        private bool _frozen;

        /// <summary>Where this game is: its castle, or the seed, chapter, stage, room and node of its run.</summary>
        private static RunSpot? OwnSpot()
        {
            Chapter chapter = Levels?.currentChapter;
            if (chapter == null) return null;
            if (InCastle()) return RunSpot.InCastle((int)chapter.type);
            IStageInfo stage = chapter.currentStage;
            return new RunSpot(false, Seed, (int)chapter.type, chapter.stageIndex,
                               stage?.pathIndex ?? 0, (int)(stage?.nodeIndex ?? 0));
        }

        private static bool InScene()
        {
            // UIManager.letterBox.visible: the letterbox is up during a scene
            try
            {
                global::UI.LetterBox lb = Scenes.Scene<Scenes.GameBase>.instance?.uiManager?.letterBox;
                return lb != null && lb.visible;
            }
            catch (Exception) { return false; }
        }

        /// <summary>A scene that is on here but not on the host's, and is not our own conversation
        /// (<see cref="OwnTalkOpen"/>), is taken down after <see cref="StuckSceneSeconds"/>.</summary>
        private void CheckScene(double now)
        {
            // The host being in a scene, our barrier freeze, a personal talk or our own open
            // conversation all count as a rightful scene.
            if (_frozen || _hostInScene || !InScene() || SharedScenes.LastTalkPersonal || OwnTalkOpen())
            {
                _sceneSince = -1;
                return;
            }
            // The first tick that sees the scene only starts the clock. The scene must then stay
            // on for StuckSceneSeconds in a row, because any tick that fails the checks above
            // resets it.
            if (_sceneSince < 0) { _sceneSince = now; return; }
            if (now - _sceneSince < StuckSceneSeconds) return;
            _sceneSince = -1;
            global::UI.UIManager ui = Scenes.Scene<Scenes.GameBase>.instance.uiManager;
            ui.letterBox.Disappear(0.4f);
            ui.headupDisplay.visible = true;
            int released = ReleaseInputBlocks();
            Plugin.Log.LogWarning($"[Coop] a scene stayed on here but not on the host: letterbox off, HUD on, {released} input block(s) released");
            CoopTrace.Write("scene-released", CurrentRoom(), -1, null, null,
                            released, double.NaN, double.NaN, -1);
        }

        /// <summary>Our own NPC conversation is open.</summary>
        private static bool OwnTalkOpen()
        {
            try
            {
                global::UI.UIManager ui = Scenes.Scene<Scenes.GameBase>.instance?.uiManager;
                global::UI.NpcConversation talk = ui?.npcConversation;
                return talk != null && talk.gameObject.activeInHierarchy && talk.visible;
            }
            catch (Exception) { return false; }
        }

        private static FieldInfo _blockList;

        /// <summary>TrueOnlyLogicalSumList has no API to list its keys: the list is read through its private
        /// field and each key is detached, but our own barrier key.</summary>
        private static int ReleaseInputBlocks()
        {
            TrueOnlyLogicalSumList blocked = Characters.Controllers.PlayerInput.blocked;
            if (_blockList == null)
                _blockList = blocked.GetType().GetField("_list", BindingFlags.NonPublic | BindingFlags.Instance);
            // If the private field is not found, or is not an IList, nothing is released and 0 is
            // reported.
            if (!(_blockList?.GetValue(blocked) is System.Collections.IList list)) return 0;
            var keys = new List<object>();
            foreach (object key in list)
                if (key != BarrierKey) keys.Add(key);
            // Detach changes the list being read, so the keys are copied out first and detached
            // afterwards.
            foreach (object key in keys) blocked.Detach(key);
            return keys.Count;
        }

        public CoopWorld(CoopSession session, MonoBehaviour host, TeammateTags tags, bool rejoin = false)
        {
            _session = session; _host = host; _tags = tags;
            Current = this;
            // Already in a room (a rejoin): that is the room we are in.
            if (Level.Map.Instance != null)
            {
                _roomIn = Level.Map.Instance;
                CoopTrace.Write("world-in-room", 0, -1, null, rejoin ? "rejoin" : "started in a loaded map", double.NaN, double.NaN, double.NaN, -1);
            }

            session.RegisterHandler(MessageType.RunStart, OnRunStart);
            session.RegisterHandler(MessageType.StagePath, OnStagePath);
            session.RegisterHandler(MessageType.NextMap, OnNextMap);
            // Where the host is, whether it is in a scene, its Dark Mirror level and the run's id.
            session.RegisterHandler(MessageType.HostRoom, (m, r) =>
            {
                RunSpot spot = WorldMessages.ReadHostRoom(r, out _hostInScene, out _hostDarkMirrorLevel, out ulong runId);
                _hostSpot = spot;
                // A castle report carries run id 0. It leaves the last run's id and seed as they
                // were instead of wiping them.
                if (runId != 0) { s_runId = runId; s_runIdSeed = spot.Seed; }
                KeepHostLevel();
            });
            // Another game has loaded its room: the barrier counts it.
            session.RegisterHandler(MessageType.RoomReady, (m, r) => _barrier.Reached(m.FromSlot, WorldMessages.ReadRoomReady(r)));
            // The host relays RoomReady, so each client also hears the other clients, not only the
            // host.
            if (session.IsHost) session.SetRelay(MessageType.RoomReady, true); // to the rest of the clients, not only to ourselves

            // If the remote leaves, we will not wait endlessly for them.
            session.PlayerLeft += (p, _) => _barrier.Forget(p.Slot);
            // A newcomer has not got the path of the stage we are in: it is sent again.
            session.PlayerJoined += _ => ResendPath();
            _doors = new CoopDoors(session, this, _tags);
        }

        /// <summary>Only with a session running and more than one player in it.</summary>
        public bool Active => _session.State == SessionState.Active && _session.Roster.Count > 1;
        public bool IsHost => Active && _session.IsHost;
        public bool IsClient => Active && !_session.IsHost;
        /// <summary>
        /// The room counts as loaded only once OnMapIn has recorded the current map and no load is
        /// pending.
        /// </summary>
        public bool RoomLoaded => !_loading && Level.Map.Instance != null && _roomIn == Level.Map.Instance;
        /// <summary>We are still on the way to a room or a run start; nothing of our own should start loading meanwhile.</summary>
        public bool Busy => _loading || _barrier.Waiting || _runStart.HasValue;

        private static LevelManager Levels => Singleton<Service>.Instance?.levelManager;
        private static int Seed => GameData.Save.instance.randomSeed;

        public void Dispose()
        {
            _doors.Dispose();
            Unfreeze();
            DarkMirrorLevel.Restore();
            if (_subscribed != null) _subscribed.onMapChangedAndFadedIn -= OnMapIn;
            // Current is cleared only if it is still this world, so a newer world is not unset by
            // an older one's Dispose.
            if (Current == this) Current = null;
        }

        private void Notice(string text)
        {
            double now = Time.realtimeSinceStartupAsDouble;
            if (now < _nextNotice) return;
            _nextNotice = now + 3;
            Characters.Character player = Levels?.player;
            if (player != null)
                Singleton<Service>.Instance.floatingTextSpawner.SpawnBuff(text, player.transform.position + Vector3.up * 2.2f, "#F2F2F2");
        }

        public void Tick(double now)
        {
            LevelManager levels = Levels;
            // A different level manager, or a null one after EventsCleared, moves the subscription
            // to the current one.
            if (levels != _subscribed)
            {
                // A new level manager (after a scene reset) is subscribed to again.
                if (_subscribed != null) _subscribed.onMapChangedAndFadedIn -= OnMapIn;
                _subscribed = levels;
                if (levels != null) levels.onMapChangedAndFadedIn += OnMapIn;
            }

            // An out-of-track map does not raise the map event: its change is noticed here.
            if (_outTrackFrom != null && Level.Map.Instance != null && Level.Map.Instance.GetInstanceID() != _outTrackFrom)
            {
                _outTrackFrom = null;
                Plugin.Log.LogInfo($"[Coop] out-of-track map {Level.Map.Instance.name}: room {CurrentRoom():x8}");
                CoopTrace.Write("out-track", CurrentRoom(), -1, Level.Map.Instance.name);
                // This passes the room we were in as the old map, as if the map event had fired.
                OnMapIn(_roomIn, Level.Map.Instance);
            }

            if (_runStart.HasValue && IsClient) TryStartRun(now);
            if (_maps.Count > 0 && IsClient) TryNextMap(now);
            if (IsHost)
            {
                // The host says where it is every 3s and whenever its scene changes (see SendHostRoom).
                if (now >= _nextHostRoom || InScene() != _sentInScene) SendHostRoom(now);
            }
            if (IsClient) { CheckInStep(now); CheckScene(now); }

            // Loading barrier: nobody plays on until the others have loaded this room too, or the barrier times out.
            if (_barrier.Waiting)
            {
                // Slots are read from the roster on every tick, so a player who has left is not
                // waited for.
                var slots = _session.Roster.Select(p => p.Slot).ToList();
                // Named before Release, which clears the room and with it who is missing.
                string missing = Names(_barrier.Missing(slots));
                if (_barrier.Release(slots, now, out bool timedOut))
                {
                    Unfreeze();
                    _tags.Banner("");
                    CoopDiagnostics.Current?.Barrier(_barrier.LastWaitSeconds, timedOut);
                    CoopTrace.Write(timedOut ? "barrier-timeout" : "barrier-released", CurrentRoom(), -1, null,
                                    timedOut ? missing : null, double.NaN, double.NaN, double.NaN, -1);
                    if (timedOut) Plugin.Log.LogWarning("[Coop] loading barrier: went on without " + missing);
                }
                else
                {
                    _tags.Banner(Loc.F("Waiting for {0}...", missing));
                }
            }

            _doors.Tick(now);
        }

        private string Names(IEnumerable<int> slots) =>
            string.Join(", ", slots.Select(s => _session.PlayerAt(s)?.Name ?? ("Player " + (s + 1))));

        // ----------------------------------------------------- start of the run

        private void SendRunStart(Chapter.Type chapter)
        {
            _writer.Reset();
            int darkMirrorLevel = GameData.HardmodeProgress.hardmodeLevel;
            WorldMessages.WriteRunStart(_writer, Seed, (int)chapter, darkMirrorLevel);
            _session.Broadcast(MessageType.RunStart, _writer, Delivery.Reliable);
            Plugin.Log.LogInfo($"[Coop] run start sent: {chapter}, seed {Seed}" + (DarkMirrorLevel.IsRunChapter((int)chapter) ? $", Dark Mirror level {darkMirrorLevel}" : ""));
            CoopTrace.Write("run-start", 0, -1, null, chapter + " seed " + Seed);
        }

        private void OnRunStart(GameMessage message, NetReader payload)
        {
            _runStart = WorldMessages.ReadRunStart(payload, out _runStartLevel);
            _runStartSince = Time.realtimeSinceStartupAsDouble;
            _catchUp.RunStarted(_runStart.Value.Seed);
            Plugin.Log.LogInfo($"[Coop] the host starts the run: {(Chapter.Type)_runStart.Value.Chapter}, seed {_runStart.Value.Seed}");
        }

        /// <summary>The run start is carried out once this game is in a loaded room and the host's
        /// first path has come in, or after 3s without it.</summary>
        private void TryStartRun(double now)
        {
            var (seed, chapterType) = _runStart.Value;
            // The trailing colon keeps one seed from matching another that starts with the same
            // digits. With seed 12 the prefix is "12:", which a key beginning "123:" does not
            // start with.
            bool pathGot = _paths.Keys.Any(key => key.StartsWith(seed + ":", StringComparison.Ordinal));

            LevelManager lm = Levels;
            // The run start waits for a player in a loaded room, and for the host's path or 3s
            // without it.
            if (lm?.currentChapter == null || lm.player == null || !RoomLoaded || (!pathGot && now - _runStartSince < 3)) return;

            // This is cleared before the coroutine starts, so the next Tick does not start the
            // same run a second time.
            _runStart = null;
            if (!pathGot) Plugin.Log.LogWarning("[Coop] run start: the host's first path didn't come in time; this game makes its own");
            _host.StartCoroutine(CStartRun(seed, (Chapter.Type)chapterType));
        }

        /// <summary>Fades out, takes the host's seed (and its Dark Mirror level in a run chapter) and loads the chapter.</summary>
        private IEnumerator CStartRun(int seed, Chapter.Type chapter)
        {
            // This is set before the fade, so Busy stays true and RoomLoaded stays false during
            // the fade. Meanwhile no door is followed and no catch-up is started.
            _loading = true;
            yield return Singleton<Service>.Instance.fadeInOut.CFadeOut();
            ((Data.Data<int>)Data.GameData.Save.instance._randomSeed).value = seed;
            if (DarkMirrorLevel.IsRunChapter((int)chapter))
                DarkMirrorLevel.Borrow(_runStartLevel);
            HostWorld.Reapply();
            // While this is set, NextMapPatch lets a client's LoadNextMap through. The finally
            // clears it even if Load throws.
            _following = true;
            try { Levels.Load(chapter); }
            finally { _following = false; }
        }

        // -------------------------------------------------- the stage's path

        private static string StageName(IStageInfo stage) => Levels?.currentChapter?.type + "/" + (stage ? stage.name : "");
        private static string PathKey(int seed, string stage) => seed + ":" + stage;

        /// <summary>The host, once a stage has generated its path: sends it to the others.</summary>
        private void SendPath(StageInfo stage)
        {
            if (stage._path == null || InCastle()) return;
            var nodes = stage._path.Select(p => (ToData(p.Item1), ToData(p.Item2))).ToList();
            _writer.Reset();
            WorldMessages.WriteStagePath(_writer, Seed, StageName(stage), nodes);
            _session.Broadcast(MessageType.StagePath, _writer, Delivery.Reliable);
            Plugin.Log.LogInfo($"[Coop] path of {StageName(stage)} sent ({nodes.Count} rooms)");
        }

        /// <summary>The host sends the path of the stage it is in again, for a newcomer.</summary>
        private void ResendPath()
        {
            if (!_session.IsHost || InCastle()) return;
            var stage = Levels?.currentChapter?.currentStage as StageInfo;
            if (stage != null && stage._path != null) SendPath(stage);
        }

        /// <summary>The same rooms in the same order.</summary>
        private static bool SamePath((PathNode A, PathNode B)[] own, List<(PathNodeData A, PathNodeData B)> host)
        {
            if (own == null || own.Length != host.Count) return false;
            for (int i = 0; i < own.Length; i++)
                if (ToData(own[i].Item1).Guid != host[i].Item1.Guid || ToData(own[i].Item2).Guid != host[i].Item2.Guid)
                    return false;
            return true;
        }

        private static PathNodeData ToData(PathNode node)
        {
            var d = new PathNodeData();
            // A missing node stays an empty one
            if (node == null) return d;
            d.Reward = (byte)node.reward;
            d.Gate = (byte)node.gate;
            GameResources.MapReference reference = node.reference;
            if (reference?.reference != null && !reference.empty)
            {
                d.Guid = reference.reference.AssetGUID ?? "";
                d.AssetPath = reference.path ?? "";
                d.MapType = (byte)reference.type;
                d.SpecialType = (byte)reference.specialMapType;
                d.DarkEnemy = reference.darkEnemy;
            }
            return d;
        }

        private static PathNode FromData(PathNodeData data)
        {
            GameResources.MapReference reference = null;
            if (!data.Empty)
            {
                reference = new GameResources.MapReference(
                    new UnityEngine.AddressableAssets.AssetReference(data.Guid)) {
                    path = data.AssetPath,
                    type = (Map.Type)data.MapType,
                    specialMapType = (SpecialMap.Type)data.SpecialType,
                    darkEnemy = data.DarkEnemy
                };
            }
            return new PathNode(reference, (MapReward.Type)data.Reward, (Gate.Type)data.Gate);
        }

        private void OnStagePath(GameMessage message, NetReader payload)
        {
            var (seed, stage, nodes) = WorldMessages.ReadStagePath(payload);
            // This overwrites any earlier path for the same seed and stage, so the latest one sent
            // is the one kept.
            _paths[PathKey(seed, stage)] = nodes; // always: the host's path is the current one for everyone
            // The stage we are in and have not left its first room yet: it takes the host's path.
            if (Levels?.currentChapter?.currentStage is StageInfo current && StageName(current) == stage
                && Seed == seed && ((IStageInfo)current).pathIndex <= 0)
            {
                current._path = nodes.Select(p => (FromData(p.A), FromData(p.B))).ToArray();
                Plugin.Log.LogInfo("[Coop] path of " + stage + " replaced by the host's");
            }
            else if (Levels?.currentChapter?.currentStage is StageInfo mid && StageName(mid) == stage && Seed == seed
                     && !SamePath(mid._path, nodes))
            {
                // Same seed and stage, further in, but our path differs from the host's: it is replaced
                // and the room loads again.
                mid._path = nodes.Select(p => (FromData(p.A), FromData(p.B))).ToArray();
                // The reload is not done here. CheckInStep carries it out once the room is loaded
                // and nothing else is under way.
                _reloadRoom = true;
                Plugin.Log.LogWarning("[Coop] path of " + stage + " differed from the host's in the middle of the stage: replaced, the room loads again");
                CoopTrace.Write("path-replaced", CurrentRoom(), -1, null, stage, ((IStageInfo)mid).pathIndex);
            }
        }

        // -------------------------------------------------------------- the doors

        private static bool InCastle() => Levels?.currentChapter?.type is Chapter.Type.Castle or Chapter.Type.HardmodeCastle or Chapter.Type.Tutorial;

        /// <summary>The host's path of this stage, if it has come in: used instead of generating one.</summary>
        private bool TryHostPath(StageInfo stage)
        {
            if (InCastle()) return false;
            string stageName = StageName(stage);
            if (!_paths.TryGetValue(PathKey(Seed, stageName), out var nodes))
            {
                Plugin.Log.LogWarning("[Coop] no host path for " + stageName + " yet: this game makes its own for now");
                return false;
            }
            stage._path = nodes.Select(p => (FromData(p.A), FromData(p.B))).ToArray();
            Plugin.Log.LogInfo($"[Coop] {stageName}: the host's path ({nodes.Count} rooms)");
            return true;
        }

        /// <summary>An id of the room we are in, the same in every game of the run.</summary>
        internal static uint CurrentRoom()
        {
            IStageInfo stage = Levels?.currentChapter?.currentStage;
            Map map = Map.Instance;
            return map == null ? 0 : WorldMessages.RoomId(Seed, StageName(stage), stage?.pathIndex ?? 0, map.name);
        }

        /// <summary>Which of two exits of the same type a room keeps: the same choice in every game.</summary>
        internal static bool ExitChoice()
        {
            IStageInfo stage = Levels?.currentChapter?.currentStage;
            // The constant "exits" stands in for the map name, so the choice depends only on seed,
            // stage and room index. Its low bit then picks the same exit in every game.
            return (WorldMessages.RoomId(Seed, StageName(stage), stage?.pathIndex ?? 0, "exits") & 1) == 0;
        }

        private void SendNextMap(NodeIndex node)
        {
            IStageInfo stage = Levels?.currentChapter?.currentStage;
            _writer.Reset();
            WorldMessages.WriteNextMap(_writer, Seed, StageName(stage), stage?.pathIndex ?? 0, (int)node);
            _session.Broadcast(MessageType.NextMap, _writer, Delivery.Reliable);
            CoopTrace.Write("door", CurrentRoom(), (int)node, null, $"{StageName(stage)} room {stage?.pathIndex ?? 0}");
        }

        private void OnNextMap(GameMessage message, NetReader payload)
        {
            _maps.Enqueue(WorldMessages.ReadNextMap(payload));
            // The timer starts only if no wait is running, so a door arriving behind others does
            // not reset it.
            if (_mapWaitSince < 0) _mapWaitSince = Time.realtimeSinceStartupAsDouble;
        }

        /// <summary>The host's doors are followed in order: when we are in the stage and room the host
        /// left, we take the same door.</summary>
        private void TryNextMap(double now)
        {
            LevelManager levels = Levels;
            IStageInfo stage = levels?.currentChapter?.currentStage;
            // Only from a loaded room, and not while a run start is pending.
            if (!RoomLoaded || stage == null || _runStart.HasValue) return;

            var tip = _maps.Peek();
            // Only the oldest door is looked at. A later door cannot be taken until we are in the
            // seed, stage and room index the oldest one was sent from.
            if (tip.Seed != Seed || tip.Stage != StageName(stage) || tip.Index != stage.pathIndex)
            {
                // Not in the room the host left: waited for, and reported now and then.
                if (now - _mapWaitSince > 15)
                {
                    Plugin.Log.LogError($"[Coop] out of step with the host: it left {tip.Stage} room {tip.Index}, " +
                                        $"this game is in {StageName(stage)} room {stage.pathIndex} (seed {Seed} vs {tip.Seed})");
                    _mapWaitSince = now;
                }
                return;
            }

            _maps.Dequeue();
            // The wait timer restarts for the next queued door, or goes idle at -1 when the queue
            // is empty.
            _mapWaitSince = _maps.Count > 0 ? now : -1;
            _loading = true;
            _following = true;
            CoopTrace.Write("door-followed", CurrentRoom(), tip.Node, null, $"{tip.Stage} room {tip.Index}");
            try { levels.LoadNextMap((NodeIndex)tip.Node); }
            finally { _following = false; }
        }

        // -------------------------------------------------------- where the host is

        private void SendHostRoom(double now)
        {
            // The next send is scheduled before the spot check, so an unknown spot is retried in
            // 3s and not on every tick.
            _nextHostRoom = now + 3;
            RunSpot? spot = OwnSpot();
            if (!spot.HasValue) return;
            _sentInScene = InScene();
            _writer.Reset();
            WorldMessages.WriteHostRoom(_writer, spot.Value, _sentInScene, GameData.HardmodeProgress.hardmodeLevel,
                                        spot.Value.Castle ? 0UL : HostRunId(spot.Value.Seed));
            _session.Broadcast(MessageType.HostRoom, _writer, Delivery.Reliable);
        }

        internal static ulong RunId => s_runId;
        internal static int RunIdSeed => s_runIdSeed;

        /// <summary>The run's id, new for each seed the host plays; never 0.</summary>
        private static ulong HostRunId(int seed)
        {
            // A new id is made on the first send and whenever the host's seed changes. The same
            // seed keeps its id.
            if (s_runId == 0 || s_runIdSeed != seed)
            {
                // The GUID's first eight bytes give a random 64-bit id, and OR-ing in 1 makes it
                // odd, so it is never 0. Receivers treat 0 as "no run id" and keep the one they
                // had.
                s_runId = BitConverter.ToUInt64(Guid.NewGuid().ToByteArray(), 0) | 1UL;
                s_runIdSeed = seed;
            }
            return s_runId;
        }

        /// <summary>A client in the host's Dark Mirror run plays at the host's Dark Mirror level.</summary>
        private void KeepHostLevel()
        {
            if (!IsClient || !(_hostSpot is RunSpot host) || host.Castle || !DarkMirrorLevel.IsRunChapter(host.Chapter)) return;
            RunSpot? own = OwnSpot();
            if (!own.HasValue || own.Value.Castle || !DarkMirrorLevel.IsRunChapter(own.Value.Chapter) || own.Value.Seed != host.Seed) return;
            // The host's level is borrowed again when ours differs or was given back, for example
            // after a castle restored it.
            if (GameData.HardmodeProgress.hardmodeLevel != _hostDarkMirrorLevel || !DarkMirrorLevel.Borrowed)
                DarkMirrorLevel.Borrow(_hostDarkMirrorLevel);
        }

        /// <summary>Compares where we are with where the host is, and catches up when we are out of step.</summary>
        private void CheckInStep(double now)
        {
            RunSpot? own = OwnSpot();
            if (!own.HasValue) return;

            // A rejoin whose run the host has already left: this game's run is over.
            if (!_rejoinChecked && _hostSpot is RunSpot host)
            {
                CoopRuntime runtime = CoopRuntime.Instance;
                if (runtime != null && runtime.InRejoinSession)
                {
                    _rejoinChecked = true;
                    // Only a rejoin that finds itself inside a run is ended. A rejoin into a
                    // castle just goes on. Either way the check runs once.
                    if (!own.Value.Castle && (host.Castle || host.Seed != own.Value.Seed))
                    {
                        CoopTrace.Write("rejoin-run-over", 0, -1, null, $"{own} / host {host}");
                        runtime.RejoinRunOver(host.ToString());
                        return;
                    }
                }
            }

            // Our path was replaced mid-stage: the room we share with the host loads again.
            if (_reloadRoom && _hostSpot is RunSpot target && !target.Castle && !Busy && RoomLoaded)
            {
                _reloadRoom = false;
                // The flag is cleared even when the rooms differ. The catch-up below then handles
                // the gap.
                if (target.SameRoom(own.Value))
                {
                    CoopTrace.Write("path-reload", CurrentRoom(), -1, null, target.ToString());
                    _catchUp.Jumped(target);
                    _host.StartCoroutine(CJump(target, own.Value));
                    return;
                }
            }

            // A door of the host's from this very room is waiting to be followed.
            bool doorPending = false;
            if (_maps.Count > 0)
            {
                IStageInfo stage = Levels?.currentChapter?.currentStage;
                var tip = _maps.Peek();
                // A door pending from this very room means the host has only moved on. Catch-up is
                // told so and is not treated as falling behind.
                doorPending = stage != null && tip.Seed == Seed && tip.Stage == StageName(stage) && tip.Index == stage.pathIndex;
            }

            switch (_catchUp.Decide(_hostSpot, own.Value, Busy || !RoomLoaded, doorPending, now))
            {
                case CatchUpStep.InStep:
                    _gaveUpLogged = false;
                    _castleWaitLogged = false;
                    break;
                case CatchUpStep.WaitInCastle:
                    if (_castleWaitLogged) break;
                    _castleWaitLogged = true;
                    Plugin.Log.LogInfo($"[Coop] this game is in its castle, the host in {_hostSpot}: waiting in the castle until the host's run is over");
                    CoopTrace.Write("castle-wait", 0, -1, null, _hostSpot.ToString());
                    // Clearing the throttle lets this notice show at once, even if another was
                    // shown less than 3s ago.
                    _nextNotice = 0;
                    Notice(Loc.T("Your run is over: wait here until the host's run ends."));
                    break;
                case CatchUpStep.Jump:
                    _catchUp.Jumped(_hostSpot.Value);
                    _host.StartCoroutine(CJump(_hostSpot.Value, own.Value));
                    break;
                case CatchUpStep.GiveUp:
                    if (!_gaveUpLogged)
                    {
                        _gaveUpLogged = true;
                        Plugin.Log.LogError($"[Coop] out of step: three tries to reach the host's room ({_hostSpot}) failed; staying in {own}");
                    }
                    break;
            }
        }

        /// <summary>Goes to where the host is: its castle, its chapter with its seed, or its room in the same chapter.</summary>
        private IEnumerator CJump(RunSpot to, RunSpot from)
        {
            _loading = true;
            // Queued doors refer to rooms we are leaving, so they are dropped along with their
            // wait timer.
            _maps.Clear();
            _mapWaitSince = -1;
            Plugin.Log.LogWarning($"[Coop] out of step: this game is in {from}, the host in {to}: going there");
            CoopTrace.Write("catch-up", CurrentRoom(), -1, null, $"{from} -> {to}");
            bool inChapter = to.SameChapter(from);
            // Only a change of chapter fades out. A jump inside the same chapter enters the room
            // directly.
            if (!inChapter)
                yield return Singleton<Service>.Instance.fadeInOut.CFadeOut();
            _following = true;
            try
            {
                LevelManager levels = Levels;
                HostWorld.Reapply();
                if (to.Castle)
                {
                    levels.Load((Chapter.Type)to.Chapter);
                    // The yield break still runs the finally, so _following is cleared.
                    yield break;
                }
                if (!inChapter)
                {
                    ((Data.Data<int>)Data.GameData.Save.instance._randomSeed).value = to.Seed;
                    if (DarkMirrorLevel.IsRunChapter(to.Chapter))
                        DarkMirrorLevel.Borrow(_hostDarkMirrorLevel);
                    levels.Load((Chapter.Type)to.Chapter);
                    yield break;
                }
                if (DarkMirrorLevel.IsRunChapter(to.Chapter))
                    DarkMirrorLevel.Borrow(_hostDarkMirrorLevel);
                levels.currentChapter.Enter(to.Stage, to.Path, to.Node);
                IStageInfo stage = levels.currentChapter.currentStage;
                // The node is set again after Enter, so the stage reports the host's node.
                if (stage != null) stage.nodeIndex = (NodeIndex)to.Node;
            }
            catch (Exception e)
            {
                // After a failure, _loading is cleared so Busy does not stay true forever. No map
                // event will come to clear it.
                _loading = false;
                Plugin.Log.LogError("[Coop] catch-up failed: " + e.Message);
            }
            finally { _following = false; }
        }

        /// <summary>A map has loaded and faded in: the host says where it is, and outside a castle
        /// everyone reports the room and waits at the barrier.</summary>
        private void OnMapIn(Map old, Map @new)
        {
            // Any load in progress, including a catch-up or an out-of-track load, ends here.
            _loading = false;
            _roomIn = @new;
            // The host reports its new room at once instead of waiting up to 3s.
            if (IsHost) SendHostRoom(Time.realtimeSinceStartupAsDouble);
            Chapter chapter = Levels?.currentChapter;
            // Unlike InCastle, the Tutorial counts as a chapter here, so its rooms report and wait
            // at the barrier too.
            bool castle = chapter != null && (chapter.type == Chapter.Type.Castle || chapter.type == Chapter.Type.HardmodeCastle);
            if (castle)
            {
                DarkMirrorLevel.Restore();
                HostWorld.Reapply();
            }
            // A castle map, or a game alone in the session, sends no RoomReady and never freezes.
            if (!Active || chapter == null || @new == null || castle) return;
            uint room = CurrentRoom();
            _writer.Reset();
            WorldMessages.WriteRoomReady(_writer, room);
            _session.Broadcast(MessageType.RoomReady, _writer, Delivery.Reliable);
            // Our own slot enters the barrier before Freeze. The freeze is undone only when Tick
            // sees the barrier release, or on Dispose.
            _barrier.Enter(_session.LocalSlot, room, Time.realtimeSinceStartupAsDouble);
            Freeze();
        }

        private void Freeze()
        {
            if (_frozen) return;
            _frozen = true;
            // The same key blocks input and sets the global clock's time scale to 0. Unfreeze
            // detaches it from both.
            Characters.Controllers.PlayerInput.blocked.Attach(BarrierKey);
            ((ChronometerBase)Chronometer.global).AttachTimeScale(BarrierKey, 0f);
        }

        private void Unfreeze()
        {
            if (!_frozen) return;
            _frozen = false;
            Characters.Controllers.PlayerInput.blocked.Detach(BarrierKey);
            ((ChronometerBase)Chronometer.global).DetachTimeScale(BarrierKey);
        }

        // -------------------------------------------------------------- patches

        /// <summary>A client takes the host's path instead of generating one; the host sends the one it generated.</summary>
        [HarmonyPatch(typeof(StageInfo), "GeneratePath")]
        public static class StagePathPatch
        {
            private static bool Prefix(StageInfo __instance)
            {
                // The original GeneratePath is skipped only on a client that has the host's path
                // for this seed and stage. Otherwise the game makes its own.
                return !(CoopWorld.Current?.IsClient ?? false) || !CoopWorld.Current.TryHostPath(__instance);
            }

            /// <summary>
            /// On the host the prefix never skips, so the path sent is the one just generated.
            /// </summary>
            private static void Postfix(StageInfo __instance)
            {
                if (CoopWorld.Current?.IsHost ?? false)
                    CoopWorld.Current.SendPath(__instance);
            }
        }

        [HarmonyPatch(typeof(HardmodeStageInfo), "GeneratePath")]
        public static class HardmodeStagePathPatch
        {
            private static bool Prefix(HardmodeStageInfo __instance)
            {
                return !(CoopWorld.Current?.IsClient ?? false) || !CoopWorld.Current.TryHostPath(__instance);
            }

            private static void Postfix(HardmodeStageInfo __instance)
            {
                if (CoopWorld.Current?.IsHost ?? false)
                    CoopWorld.Current.SendPath(__instance);
            }
        }

        /// <summary>Two exits of the same type: every game keeps the same one (<see cref="ExitChoice"/>).</summary>
        [HarmonyPatch(typeof(Map), "SetExits")]
        public static class SameExits
        {
            private static bool Prefix(Map __instance, PathNode node1, PathNode node2)
            {
                // Only two present gates of the same type go through the shared choice, and never
                // a boss gate. Anything else falls through to the game's own SetExits.
                if (CoopWorld.Current?.Active != true || __instance._gate1 == null || __instance._gate2 == null
                    || node1.gate != node2.gate || node1.gate == Gate.Type.Boss)
                    return true;
                // The two gates get different sorting orders, so gate1 draws in front of gate2
                // where they overlap.
                __instance._gate1.GetComponent<SpriteRenderer>().sortingOrder = -1;
                __instance._gate2.GetComponent<SpriteRenderer>().sortingOrder = -2;
                if (CoopWorld.ExitChoice())
                {
                    __instance._gate1.Set(node1.gate, NodeIndex.Node1);
                    // The exit not kept is shown destroyed. The true argument is passed only for a
                    // Terminal gate.
                    __instance._gate2.ShowDestroyed(node1.gate == Gate.Type.Terminal);
                }
                else
                {
                    __instance._gate1.ShowDestroyed(node1.gate == Gate.Type.Terminal);
                    __instance._gate2.Set(node2.gate, NodeIndex.Node2);
                }
                return false;
            }
        }

        /// <summary>The host sends a run start when it loads a first chapter, or leaves a castle for a chapter.</summary>
        [HarmonyPatch(typeof(LevelManager), "Load", new Type[] { typeof(Chapter.Type) })]
        public static class RunStartPatch
        {
            private static void Prefix(LevelManager __instance, Chapter.Type chapter)
            {
                if (CoopWorld.Current?.IsHost != true || IsCastleOrTutorial(chapter)) return;
                Chapter.Type? from = __instance.currentChapter?.type;
                // Only a first chapter, or leaving a castle, is a run start. Other chapter loads
                // are left to the doors.
                if (chapter == Chapter.Type.Chapter1 || chapter == Chapter.Type.HardmodeChapter1
                    || from == Chapter.Type.Castle || from == Chapter.Type.HardmodeCastle)
                    CoopWorld.Current.SendRunStart(chapter);
            }

            private static bool IsCastleOrTutorial(Chapter.Type type) =>
                type == Chapter.Type.Test || type == Chapter.Type.Castle || type == Chapter.Type.Tutorial
                || type == Chapter.Type.HardmodeCastle;
        }

        /// <summary>A client does not leave the castle on its own: the host starts the run.</summary>
        [HarmonyPatch(typeof(CastleCameraController), "CTransitionToOutside")]
        public static class ClientCastleExit
        {
            private static bool Prefix(CastleCameraController __instance, Vector3 playerPosition, ref IEnumerator __result)
            {
                if (CoopWorld.Current?.IsClient != true) return true;
                __result = Outside(__instance, playerPosition);
                return false;
            }

            private static IEnumerator Outside(CastleCameraController castle, Vector3 playerPosition)
            {
                // For a client, only the camera and light switch to outside. The transition that
                // would leave the castle is not run.
                castle._state = CastleCameraController.State.Outside;
                Map.Instance?.ChangeLight(castle._outsideLightColor, castle._outsideLightIntensity, castle._lightColorTransitionTime);
                castle._cameraController.zone = castle._outsideCameraZone;
                if (castle._portal.bounds.Contains(playerPosition))
                {
                    Characters.Character player = CoopWorld.Levels?.player;
                    if (player != null)
                    {
                        Vector3 position = player.transform.position;
                        // The player is put 1.5 units left of the portal's left edge, outside its
                        // bounds.
                        position.x = castle._portal.bounds.min.x - 1.5f;
                        player.transform.position = position;
                        player.movement?.controller?.ResetBounds();
                        Physics2D.SyncTransforms();
                    }
                    CoopWorld.Current?.Notice(Loc.T("The host starts the run."));
                }
                yield break;
            }
        }

        /// <summary>A client does not use the Dark Mirror: the host chooses the castle.</summary>
        [HarmonyPatch(typeof(HardmodeMagicMirror), "InteractWith")]
        public static class ClientMirror
        {
            private static bool Prefix()
            {
                CoopWorld world = CoopWorld.Current;
                // Only a client in an active session is refused. Solo games and the host use the
                // mirror as usual.
                if (world == null || !world.IsClient || !world.Active) return true;
                world.Notice(Loc.T("The host chooses the castle."));
                CoopTrace.Write("mirror-refused", CoopWorld.CurrentRoom(), -1, null, null);
                return false;
            }
        }

        [HarmonyPatch(typeof(LevelManager), "ClearEvents")]
        public static class EventsCleared
        {
            private static void Postfix()
            {
                CoopWorld world = CoopWorld.Current;
                if (world == null) return;
                // Clearing the reference makes the next Tick subscribe to the map event again. The
                // old handler was already removed by ClearEvents.
                world._subscribed = null;
                Plugin.Log.LogInfo("[Coop] the game cleared its level events (scene reset): subscribing again");
            }
        }

        [HarmonyPatch(typeof(LevelManager), "EnterOutTrack")]
        public static class EnterOutTrackPatch
        {
            private static void Prefix()
            {
                CoopWorld world = CoopWorld.Current;
                if (world == null) return;
                world._loading = true;
                // The map we leave is remembered, so Tick can notice the new one. An out-of-track
                // load raises no map event.
                world._outTrackFrom = Map.Instance != null ? Map.Instance.GetInstanceID() : 0;
            }
        }

        /// <summary>The host sends the door it takes; a client only takes the doors it follows.</summary>
        [HarmonyPatch(typeof(LevelManager), "LoadNextMap")]
        public static class NextMapPatch
        {
            private static bool Prefix(NodeIndex nodeIndex)
            {
                CoopWorld world = CoopWorld.Current;
                if (world?.Active != true) return true;
                if (world.IsHost)
                {
                    world.SendNextMap(nodeIndex);
                    // The host is busy from its own door press until the next map fades in.
                    world._loading = true;
                    return true;
                }
                // A client's LoadNextMap runs only while it is following a door of the host's.
                return world._following;
            }
        }

        [HarmonyPatch(typeof(Gate), "InteractWith")]
        public static class DoorPress
        {
            private static bool Prefix(Gate __instance)
            {
                CoopWorld world = CoopWorld.Current;
                if (world?.Active != true) return true;
                world._doors.Press(__instance);
                // Every gate press goes to CoopDoors while a session is active. The game's own
                // interaction never runs.
                return false;
            }
        }
    }
}
