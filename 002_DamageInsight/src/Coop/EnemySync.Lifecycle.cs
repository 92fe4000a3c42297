using Characters;
using Characters.AI;
using Characters.AI.Behaviours;
using Characters.Monsters;
using HarmonyLib;
using DamageInsight.Coop.Net;
using DamageInsight.Coop.Sync;
using Level;
using Level.Traps;
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.AddressableAssets;

namespace DamageInsight.Coop
{
    /// <summary>
    /// Shared enemies. The host runs its own copies; here they are puppets.
    ///
    /// HOST: replicates the <i>result</i> of the AI — position, facing, animation, hit, death —
    /// keyed by wave index and child path, which are the same in both builds.
    ///
    /// CLIENT: the AI components are switched off and the snapshot is applied to the body, so
    /// the real <see cref="Character"/> is seen as an ordinary visible enemy.
    /// </summary>
    internal sealed partial class EnemySync
    {
        /// <summary>
        /// This list is reused every tick to avoid an allocation per tick.
        /// </summary>
        readonly List<Character> _straysToHide = new List<Character>();  // avoid re-alloc per tick

        readonly Dictionary<EnemyEvent, double> _darkEliteWaits = new Dictionary<EnemyEvent, double>();
        string _lastCensus = "";
        readonly Dictionary<(uint, string), int> _unboundHits = new Dictionary<(uint, string), int>();
        /// <summary>
        /// The writers are reused for every send, so each message is written before the next one
        /// starts.
        /// </summary>
        readonly NetWriter _writer = new NetWriter(1024), _hitWriter = new NetWriter(32);
        readonly List<EnemyState> _states = new List<EnemyState>();
        readonly List<Character> _byId = new List<Character>();
        readonly Dictionary<Character, ushort> _ids = new Dictionary<Character, ushort>();
        readonly List<Action> _unsubscribe = new List<Action>();

        readonly AdaptiveDelay _delay = AdaptiveDelay.ForInternet(0.05f);
        readonly Dictionary<ushort, SnapshotBuffer<EnemyState>> _buffers = new Dictionary<ushort, SnapshotBuffer<EnemyState>>();
        readonly TimedEvents<EnemyEvent> _events = new TimedEvents<EnemyEvent>(16);
        readonly Dictionary<ushort, double> _higherSince = new Dictionary<ushort, double>();
        readonly HashSet<ushort> _maxRaised = new HashSet<ushort>();
        readonly HashSet<Character> _puppets = new HashSet<Character>();
        readonly Dictionary<Character, EnemyWave> _waveOf = new Dictionary<Character, EnemyWave>();
        readonly Dictionary<ushort, double> _shownSince = new Dictionary<ushort, double>();
        readonly Dictionary<ushort, double> _hostDead = new Dictionary<ushort, double>();
        readonly HashSet<ushort> _deadRefusedTraced = new HashSet<ushort>();
        readonly HashSet<Character> _lifeOnly = new HashSet<Character>();
        readonly List<(double at, EnemyEvent ev)> _held = new List<(double, EnemyEvent)>();
        readonly HashSet<EnemyEvent> _wasHeld = new HashSet<EnemyEvent>();
        readonly Dictionary<Transform, Dictionary<string, Character>> _prefabsOf = new Dictionary<Transform, Dictionary<string, Character>>();
        readonly Dictionary<ushort, Character> _lifeById = new Dictionary<ushort, Character>();
        readonly List<Character> _summons = new List<Character>();
        readonly HashSet<AIController> _puppetAis = new HashSet<AIController>();
        readonly Dictionary<Character, List<AIController>> _aisOf = new Dictionary<Character, List<AIController>>();
        readonly Dictionary<Character, Dictionary<string, Characters.AI.Behaviours.Behaviour>> _behavioursOf = new Dictionary<Character, Dictionary<string, Characters.AI.Behaviours.Behaviour>>();
        readonly Dictionary<Character, (MonoBehaviour runner, Coroutine routine)> _replays = new Dictionary<Character, (MonoBehaviour, Coroutine)>();
        /// <summary>What each own behaviour has started moving the boss with, and until when they count as its own.</summary>
        readonly Dictionary<Character, (HashSet<Characters.Actions.Action> moves, double until)> _ownMoves = new Dictionary<Character, (HashSet<Characters.Actions.Action>, double)>();
        readonly Dictionary<ushort, byte> _sentTarget = new Dictionary<ushort, byte>();
        readonly HashSet<BehaviorDesigner.Runtime.Behavior> _puppetTrees = new HashSet<BehaviorDesigner.Runtime.Behavior>();
        readonly Dictionary<uint, List<(double at, EnemyEvent ev)>> _early = new Dictionary<uint, List<(double, EnemyEvent)>>();

        internal bool Bound => _map != null;
        internal IEnumerable<Character> BoundCharacters => _ids.Keys;

        double _lastRender = double.NegativeInfinity;
        readonly Dictionary<ushort, double> _diedHereAt = new Dictionary<ushort, double>();
        readonly HashSet<ushort> _diedSent = new HashSet<ushort>();
        readonly Dictionary<EnemyEvent, double> _summonWaits = new Dictionary<EnemyEvent, double>();
        readonly Dictionary<string, Character> _spawnPrefabs = new Dictionary<string, Character>();
        readonly Dictionary<Transform, Dictionary<string, Character>> _pooledPrefabsOf = new Dictionary<Transform, Dictionary<string, Character>>();
        readonly Dictionary<(Transform, string), double> _prefabsRebuilt = new Dictionary<(Transform, string), double>();
        readonly List<int> _catchUpWaiting = new List<int>();
        readonly Dictionary<(ushort, CharacterStatus.Kind), double> _lockOwnSince = new Dictionary<(ushort, CharacterStatus.Kind), double>();
        readonly Dictionary<(ushort, CharacterStatus.Kind), double> _lockTriedAt = new Dictionary<(ushort, CharacterStatus.Kind), double>();
        readonly Dictionary<(ushort, CharacterStatus.Kind), double> _ownStatusAt = new Dictionary<(ushort, CharacterStatus.Kind), double>();
        readonly Dictionary<(ushort, CharacterStatus.Kind), double> _shownTriedAt = new Dictionary<(ushort, CharacterStatus.Kind), double>();
        readonly List<(Character enemy, int frame)> _unsyncedLater = new List<(Character, int)>();
        readonly Dictionary<ushort, (int frame, byte slot)> _blows = new Dictionary<ushort, (int, byte)>();
        readonly Dictionary<Character, IronDoor> _doorOf = new Dictionary<Character, IronDoor>();
        /// <summary>The one door trace per boss, so a boss waiting out a long scene is seen but not repeated.</summary>
        readonly HashSet<ushort> _doorWaitTraced = new HashSet<ushort>();
        readonly Dictionary<ushort, (Character by, Damage hit)> _ownHits = new Dictionary<ushort, (Character, Damage)>();

        public EnemySync(CoopSession session,
            Func<int, Character> avatarOf, Func<Character, int> slotOf, Func<int, Character> playerOf)
        {
            _session = session;
            _avatarOf = avatarOf;
            _slotOf = slotOf;
            _playerOf = playerOf;
            _targeting = new HostTargeting(playerOf, slotOf);
            // A newer EnemySync replaces the current one and the kill counter hook.
            Current = this;
            Codex.CodexTracker.KillCounted = OnKillCounted;
            BossSync.EnsureApplied();

            session.RegisterHandler(MessageType.EnemySnapshot, OnSnapshot);
            session.RegisterHandler(MessageType.EnemyEvent, OnEvent);
            session.RegisterHandler(MessageType.EnemyHit, OnHit);
            session.RegisterHandler(MessageType.EnemyStatus, OnStatus);
            session.RegisterHandler(MessageType.EnemyPush, OnPush);
            session.PlayerJoined += OnPlayerJoined;
        }

        static CoopWorld World => CoopWorld.Current;
        /// <summary>
        /// With no world, neither role applies and both flags read false.
        /// </summary>
        public bool IsHost => World?.IsHost ?? false;
        public bool IsClient => World?.IsClient ?? false;
        /// <summary>
        /// Real time since startup keeps running when the game's time scale is paused or slowed.
        /// </summary>
        static double Now => Time.realtimeSinceStartupAsDouble;

        public void Dispose()
        {
            _session.PlayerJoined -= OnPlayerJoined;
            Unbind();
            HostCleared.Clear();
            _sentCleared = 0;
            // Only the instance that is still current clears the static hooks, so a newer session
            // keeps its own.
            if (ReferenceEquals(Current, this))
            {
                Current = null;
                Codex.CodexTracker.KillCounted = null;
            }
        }

        public void Tick(double now)
        {
            HideStrays();
            if (_unsyncedLater.Count > 0) CheckUnsyncedLater();
            var map = Map.Instance;
            if (World?.Active != true)
            {
                // Not in any room. If we were bound, the rooms went away with a (re)join.
                if (_map != null) Unbind();
                return;
            }

            // Same Map object but CurrentRoom changed (client rejoined into the same room
            // scene without destroying the Map instance) - rebind to get the correct room id and
            // fresh ids/_puppets for state sends.
            if (map != _map || (map != null && _room != CoopWorld.CurrentRoom()))
            {
                // A map that is loaded here while the host's room is not must not be bound.
                // Unbinding stops any send or simulation for it.
                if (map != null && World?.RoomLoaded != true)
                {
                    // Body side of a split: the scene is home but the host's is not.
                    // Nothing of it may be sent or simulated until it is.
                    if (_map != null) Unbind();
                    return;
                }
                Bind(map);
            }
            if (_map == null) return;
            Census(now);

            if (IsHost)
            {
                SendSnapshot(now);
                SampleBossPositions(now);
                // Summons are re-aimed, and target changes sent, only on ticks where the main
                // targeting reports a change.
                if (_targeting.Tick(_byId, now))
                {
                    _targeting.Tick(_summons, now, includeSummons: true);
                    SendTargetChanges(_byId);
                    SendTargetChanges(_summons);
                }
            }
            else
            {
                Draw(now);
                PuppetAim.Update();
                StrayTrees(now);
                DeadStillActive(now);
            }
        }

        /// <summary>
        /// An enemy the host killed can still be here, active: the died event arrived, but this
        /// enemy did not go away by itself. Any such enemy still active past its settle window
        /// gets put away; the look is once a second.
        /// </summary>
        void DeadStillActive(double now)
        {
            // Throttled to once a second, and skipped while no death is pending.
            if (now < _nextDeadLook || _diedHereAt.Count == 0) return;
            _nextDeadLook = now + 1.0;
            List<ushort> done = null;
            foreach (var kv in _diedHereAt)
            {
                // The settle window is 4 seconds from the death arriving here. Younger entries
                // wait for a later look.
                if (now - kv.Value < 4.0) continue;
                (done ??= new List<ushort>()).Add(kv.Key);
                // Enemies the host has not recorded as dead are left alone here, though their
                // entry still expires.
                if (!_hostDead.ContainsKey(kv.Key)) continue;      // only repeat what the host did
                var enemy = EnemyOf(kv.Key);
                bool stuck = enemy != null && enemy.gameObject.activeInHierarchy
                    && enemy.type != Character.Type.Adventurer && enemy.type != Character.Type.Boss;
                if (!stuck) continue;
                try
                {
                    var monster = enemy.GetComponent<Monster>();
                    // A pooled monster goes back through Despawn; anything else is only
                    // deactivated.
                    if (monster != null && monster.poolObject != null) monster.Despawn();
                    else enemy.gameObject.SetActive(false);
                    CoopTrace.Write("dead-switched-off", _room, kv.Key, CoopTrace.NameOf(enemy),
                        monster != null ? "pooled" : "off");
                }
                catch (Exception e) { Plugin.Log.LogWarning($"[Coop] a dead enemy stays on: {e.Message}"); }
            }
            // Removal waits until after the loop, because a dictionary cannot change while it is
            // being enumerated.
            if (done != null) foreach (var id in done) _diedHereAt.Remove(id);
        }

        /// <summary>
        /// A puppet's behaviour tree that is running again, or was never switched off, is
        /// switched off here, twice a second.
        /// </summary>
        void StrayTrees(double now)
        {
            if (now < _nextTreeLook || _puppets.Count == 0) return;
            _nextTreeLook = now + 0.5;
            // This scans every active behaviour tree in the scene, which is why it runs only twice
            // a second and only while there are puppets.
            foreach (var tree in UnityEngine.Object.FindObjectsOfType<BehaviorDesigner.Runtime.Behavior>())
            {
                if (tree == null || !tree.enabled) continue;
                bool ours = _puppetTrees.Contains(tree);
                var owner = TreeOwner(tree);
                // Trees neither recorded as puppet trees nor owned by a host-run character are
                // left running.
                if (!ours && (owner == null || !IsRunByHost(owner))) continue;
                // The tree stays recorded so it can be switched back on after the game is unbound.
                _puppetTrees.Add(tree);                 // keep it: LedgerTrees needs it after unbind
                LedgerTrees.Add(tree);
                // A failure to disable the tree is ignored; setting enabled to false still stops
                // it.
                try { tree.DisableBehavior(true); } catch (Exception) { }
                tree.enabled = false;
                string where = _map != null && tree.transform.IsChildOf(_map.transform)
                    ? RemoteAvatar.PathOf(tree.transform, _map.transform) : tree.name + " (outside the map)";
                CoopTrace.Write(ours ? "puppet-tree-again" : "puppet-tree-late",
                    _room, owner != null ? TraceIdOf(owner) : 0, owner != null ? CoopTrace.NameOf(owner) : tree.name, where);
                Plugin.Log.LogInfo($"[Coop] a behaviour tree of the host's enemy {(owner != null ? owner.name : tree.name)} was {(ours ? "running again" : "still running")} here ({where}): switched off");
            }
        }

        // The tree's own character; else a shared character variable, not the target, that the
        // host runs; else a character below the tree.
        static Character TreeOwner(BehaviorDesigner.Runtime.Behavior tree)
        {
            var self = tree.GetComponentInParent<Character>();
            if (self != null) return self;
            try
            {
                var vars = tree.GetAllVariables();
                if (vars != null) foreach (var v in vars)
                    if (v is BehaviorDesigner.Runtime.SharedCharacter c && c.Name != "Target"
                        && c.Value != null && IsRunByHost(c.Value)) return c.Value;
            }
            catch (Exception) { }
            // Inactive children count too, so a tree above a switched-off body still finds its
            // owner.
            return tree.GetComponentInChildren<Character>(includeInactive: true);
        }

        // ---- what this game switched off in the current map -------------------------
        static void Ledger(Map map)
        {
            // The lists are cleared only when the map changes. A rebind within the same map keeps
            // what was switched off before.
            if (_ledgerMap == map) return;
            _ledgerMap = map;
            LedgerPuppets.Clear();
            LedgerAis.Clear();
            LedgerTrees.Clear();
        }

        /// <summary>
        /// Once the shared game is gone, the enemies of the current map that were puppets here
        /// get their movement, AI controllers and behaviour trees back. Returns how many of
        /// them are still alive.
        /// </summary>
        internal static int ReleasePuppets(Character player)
        {
            // While an EnemySync is current, the puppets are still in use and nothing is released.
            if (Current != null) return 0;
            var map = Map.Instance;
            int held = 0;
            try
            {
                // The ledger holds references from one map only. For any other map they are stale,
                // so nothing is released.
                if (map == null || map != _ledgerMap) return 0;
                foreach (var e in LedgerPuppets)
                {
                    if (e == null || e.health == null) continue;
                    e.health.undying.Detach(Key);
                    if (e.movement != null) e.movement.enabled = true;
                    if (!e.health.dead) held++;
                }
                var checkStun = AccessTools.Method(typeof(AIController), "CCheckStun");
                foreach (var ai in LedgerAis)
                {
                    // Only AIs that are still switched off are touched, so a second pass cannot
                    // restart a running one.
                    if (ai == null || ai.enabled) continue;
                    try
                    {
                        ai.enabled = true;
                        // Enabling does not make an AI active under an inactive object. Such AIs,
                        // and those of dead or missing characters, are enabled but not started.
                        if (!ai.isActiveAndEnabled || ai.character == null || ai.character.health == null || ai.character.health.dead) continue;
                        var onEnable = ai.GetType().GetMethod("OnEnable", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                        // A type that declares its own OnEnable is left to start when enabled.
                        // Otherwise RunProcess starts it explicitly, since enabling alone would
                        // not.
                        if (onEnable == null || onEnable.DeclaringType == typeof(AIController)) ai.RunProcess();
                        // The stun check is a non-public coroutine reached by reflection. It is
                        // started only when the method exists and returns an enumerator.
                        if (checkStun != null && checkStun.Invoke(ai, null) is System.Collections.IEnumerator stun) ai.StartCoroutine(stun);
                        // A target this game already gave the AI is kept; only an empty one gets
                        // the player.
                        if (player != null && ai.target == null) ai.target = player;
                    }
                    catch (Exception e) { Plugin.Log.LogWarning($"[Coop] playing on alone: the AI of {ai.name} did not start: {e.Message}"); }
                }
                foreach (var tree in LedgerTrees)
                {
                    if (tree == null) continue;
                    try { tree.enabled = true; if (tree.isActiveAndEnabled) tree.EnableBehavior(); }
                    catch (Exception e) { Plugin.Log.LogWarning($"[Coop] playing on alone: a behaviour tree of {tree.name} did not start: {e.Message}"); }
                }
                if (player != null)
                {
                    foreach (var option in UnityEngine.Object.FindObjectsOfType<EnemyCharacterBehaviorOption>())
                    {
                        var c = CoopTargeting.CharacterOf(option);
                        if (c != null && LedgerPuppets.Contains(c) && option.isActiveAndEnabled)
                            try { option.SetTargetToPlayer(); } catch (Exception) { }
                    }
                }
                Plugin.Log.LogInfo($"[Coop] playing on alone: {held} enemies of {map.name} are this game's own again " +
                    $"({LedgerAis.Count} AIs, {LedgerTrees.Count} behaviour trees switched back on)");
            }
            finally { Ledger(null); }
            return held;
        }

        void Bind(Map map)
        {
            Unbind();
            Ledger(map);
            _map = map;
            _room = CoopWorld.CurrentRoom();
            // _map and _room are set before this check, so a map without a wave container still
            // counts as bound and is not rebound every tick.
            if (map == null || map.waveContainer == null || map.waveContainer.enemyWaves == null) return;
            // Assign one id at a time so a full table (32767 lives in a room is more
            // than any real one) cannot collide what came before it.
            {
            if (ReferenceEquals(_rosterMap, map) && _roster.Count > 0)
            {
                // Rebind of the same room layout: enqueue all keys through same dedup+cap,
                // keep _waveOf, reset ids/puppets (scene reloads destroyed them).
                foreach (var (character, wave) in _roster)
                {
                    // The cap of 32767 keeps each id within the positive range of a short.
                    if (_byId.Count >= short.MaxValue) break;
                    // Every roster entry takes a slot, even one whose character was destroyed.
                    // That keeps later ids at the same numbers as on the first bind; skipping a
                    // null would shift every id after it.
                    _byId.Add(character);
                    if (character != null && !_ids.ContainsKey(character))
                    {
                        // Ids start at 1, because each one is the list count after the add. The
                        // first enemy gets 1, so a wave id is never 0. Any enemy's id is its index
                        // in _byId plus one.
                        _ids[character] = (ushort)_byId.Count;
                        _waveOf[character] = wave;
                    }
                }
                CoopTrace.Write("room-rebound", _room, count: _roster.Count);
            }
            else
            {
                _roster.Clear();
                _rosterMap = map;
                foreach (var wave in map.waveContainer.enemyWaves)
                    foreach (var character in wave?.characters ?? Enumerable.Empty<Character>())
                    {
                        if (character != null && !_ids.ContainsKey(character) && _byId.Count < short.MaxValue)
                        {
                            _byId.Add(character);
                            _ids[character] = (ushort)_byId.Count;
                            _waveOf[character] = wave;
                            _roster.Add((character, wave));
                        }
                    }
            }
            }

            // Second load: anything under the map that no wave container shares a life with.
            var lives = new LifeIds();
            foreach (var c in map.GetComponentsInChildren<Character>(true))
            {
                if (c == null || _ids.ContainsKey(c)) continue;
                // Only characters that share a life, or run outside the waves, are numbered here.
                // Every other character under the map stays unsynced.
                if (!SharesLifeOnly(c) && !RunsOutsideWaves(c)) continue;
                var path = RemoteAvatar.PathOf(c.transform, map.transform);
                // Null means the id is already taken. The character then gets no id and is not
                // scaled, watched or made a puppet.
                var id = lives.Next(path);
                if (id == null)
                {
                    // Not collected and not numbered: the host counts it and we don't, and a
                    // hit on it then lands on a different enemy. The end has to say when.
                    CoopTrace.Write("life-skipped", _room, -1, CoopTrace.NameOf(c), "id taken");
                    continue;
                }
                _ids[c] = id.Value;
                _lifeById[id.Value] = c;
                // Life-only characters are neither health-scaled nor watched for motion or damage,
                // only for death and blows.
                if (SharesLifeOnly(c)) _lifeOnly.Add(c);
                CoopTrace.Write("life", _room, id.Value, CoopTrace.NameOf(c), null);
            }

            // Max health per enemy, traced before it is scaled below.
            if (CoopTrace.On)
            {
                // One per name: with several of a name, which is which is not
                // recoverable from the name alone, and the census has the live
                // counts the host's health scaling is made of.
                var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (var kv in _ids)
                    if (kv.Key != null && kv.Key.health != null && seen.Count < 60
                        && seen.Add(CoopTrace.NameOf(kv.Key)))
                        CoopTrace.Write("enemy-max", _room, kv.Value, CoopTrace.NameOf(kv.Key),
                            kv.Key.type.ToString(), kv.Key.health.maximumHealth);
            }

            // Everything numbered is scaled once and either watched on the host or
            // turned into a puppet on the client, in one pass.
            foreach (var kv in _ids)
            {
                var enemy = kv.Key; var id = kv.Value;
                if (enemy == null) continue;
                // Dead enemies are skipped, so they are neither scaled nor watched nor made
                // puppets.
                if (enemy.health != null && enemy.health.dead) continue;   // its copies are already gone behind it
                bool moves = !_lifeOnly.Contains(enemy);
                // Scaling happens once per bind, before the host's watchers or the puppet setup
                // see the enemy.
                if (moves) CoopHealthScaling.Current?.Scale(enemy);
                if (IsHost) WatchOnHost(enemy, id, moves);
                else MakePuppet(enemy, id);
            }
            Plugin.Log.LogInfo($"[Coop] room {_room:x8}: {_byId.Count} enemies + {_lifeById.Count} traps/dummies " +
                (IsHost ? "(host: sent from here)" : "(client: puppets of the host's)"));
            CoopTrace.Write("room", _room, -1, Loadout.GearName(map.name), null, _byId.Count);
            TraceUnsynced(map);

            // Catch-ups for players who joined before this room was bound are sent now that ids
            // exist.
            if (IsHost && _catchUpWaiting.Count > 0)
            {
                foreach (var slot in _catchUpWaiting) CatchUp(slot);
                _catchUpWaiting.Clear();
            }

            if (!IsHost && _early.TryGetValue(_room, out var forMe))
            {
                // Events are held per room id; only the ones for this room are taken.
                _early.Remove(_room);
                // Wave spawns from before the bind are applied at once; every other event
                // joins the timeline at its own time.
                foreach (var (at, ev) in forMe)
                    if (ev.Kind == EnemyEventKind.WaveSpawn) Apply(ev); else _events.Add(at, ev);
                Plugin.Log.LogInfo($"[Coop] room {_room:x8}: {forMe.Count} host event(s) from before this game was in");
            }
        }

        // ---- host ----------------------------------------------------------

        /// <summary>
        /// One host enemy: its motions, the damage it takes, its blows and its death are
        /// watched here and sent on.
        /// </summary>
        void WatchOnHost(Character enemy, ushort id, bool moves)
        {
            Character.OnStartMotionDelegate onMotion = (motion, speed) => OnHostMotion(enemy, id, motion, speed);
            Action onDied = () => SendDied(enemy, id);
            Characters.TookDamageDelegate onHurt = (in Damage originalDamage, in Damage tookDamage, double damageDealt) =>
            {
                SendHostHit(id, tookDamage.attacker.character, tookDamage);
                _targeting.OnDamaged(enemy, tookDamage.attacker.character, Now);
            };
            if (moves)
            {
                enemy.onStartMotion += onMotion;
                enemy.health.onTookDamage += onHurt;
            }
            enemy.health.onDiedTryCatch += onDied;
            WatchBlows(enemy, id);
            // The unsubscribe mirrors the subscribe: the damage handler is removed only where it
            // was added.
            _unsubscribe.Add(() =>
            {
                enemy.onStartMotion -= onMotion;
                enemy.health.onDiedTryCatch -= onDied;
                if (moves) enemy.health.onTookDamage -= onHurt;
            });
        }

        void SendDied(Character enemy, ushort id)
        {
            // HashSet.Add returns false for an id already sent, so each death goes out at most
            // once.
            if (!_diedSent.Add(id)) return;
            byte killer = KillerOf(id);
            CoopTrace.Write("died", _room, id, CoopTrace.NameOf(enemy), null,
                double.NaN, double.NaN, double.NaN, killer != NobodysKill ? killer : -1);
            SendEvent(new EnemyEvent { Kind = EnemyEventKind.Died, NetId = id, TargetSlot = killer });
            // Only a kill by another player's slot counts as a team kill; a local kill or no
            // killer does not.
            if (killer != NobodysKill && killer != _session.LocalSlot) TeamKill(enemy, id);
        }
    }
}
