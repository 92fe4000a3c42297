/*
 * Mirrors enemy summons and enemy actions from a co-op host to its clients and keeps the lookup
 * state behind them. On the host, OnHostSummon files each new summon in _summons under an id made
 * from SummonFlag and its one-based slot, then broadcasts it. On a client, PlaySummon turns that
 * id back into the same slot and finds the prefab by name: first under the summoner's root, then
 * under the map, then in _spawnPrefabs, which NoteSpawnPrefabs and NoteSpawnObjects fill. Events
 * whose prefab is not found yet go into _held for retries. EnemyOf resolves ids against _lifeById,
 * _summons and _byId, and Unbind empties all of this per-room state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using Characters;
using Characters.AI;
using Characters.AI.Behaviours;
using Characters.AI.Pope;
using Characters.Actions;
using Characters.Monsters;
using DamageInsight.Coop.Net;
using Hardmode;
using Level;
using Level.EssenceSanctuary;
using Level.Objects;
using Level.Traps;
using Singletons;
using UnityEngine;
using Behaviour = Characters.AI.Behaviours.Behaviour;
using Motion = Characters.Actions.Motion;

namespace DamageInsight.Coop
{
    internal sealed partial class EnemySync
    {
        // ------------------------------------------------------------------
        //  Replaying a host's summon on a client's copy
        // ------------------------------------------------------------------

        // The host files a new summon under a summon id and tells the clients what was summoned, by whom
        // and where.
        internal void OnHostSummon(Character summoner, Character summoned)
        {
            // Only the host numbers summons. A character already in _ids is not filed twice. The
            // cap keeps the one-based slot within the 16383 mask that EnemyOf and PlaySummon use
            // to read the slot back out of the id.
            if (!IsHost || _map == null || summoned == null || _ids.ContainsKey(summoned) || _summons.Count >= 16383) return;

            _summons.Add(summoned);
            // The slot is the count just after the Add, so the third summon gets SummonFlag | 3,
            // and EnemyOf reads it back as _summons[2].
            ushort id = (ushort)(SummonFlag | _summons.Count);
            _ids[summoned] = id;
            CoopHealthScaling.Current?.Scale(summoned);
            WatchOnHost(summoned, id, true);

            // The summoner travels in the event's Wave field. It is 0 when the summoner is null or
            // has no id, and PlaySummon reads 0 as no summoner.
            int summonerNetId = summoner != null && _ids.TryGetValue(summoner, out ushort summonerId) ? summonerId : 0;
            // The position is sent relative to the map, so each client adds its own map position
            // back.
            Vector2 position = (Vector2)summoned.transform.position - (Vector2)_map.transform.position;
            // Extra = 1 tells the client to attach its copy to the wave container, because the
            // host's summon sits under the summon wave.
            bool intoWave = _map.waveContainer?.summonWave != null && summoned.transform.IsChildOf(_map.waveContainer.summonWave.transform);
            // A summon with a Monster component gets the MonsterHint suffix. PlaySummon strips it
            // and takes it to mean that a pooled prefab is wanted.
            string path = Loadout.GearName(summoned.name) + (summoned.GetComponent<Monster>() != null ? MonsterHint : "");
            CoopTrace.Write("summon", _room, id, CoopTrace.NameOf(summoned), $"{path} by #{summonerNetId}" + (intoWave ? " (wave)" : ""));
            SendEvent(new EnemyEvent
            {
                Kind = EnemyEventKind.Summon, NetId = id, Wave = summonerNetId, ActionPath = path,
                X = position.x, Y = position.y, Extra = (byte)(intoWave ? 1 : 0),
            });
        }

        // Play what the host summoned. While it is made, s_applyingHostSummon marks the summon as the
        // host's, so the copy does not announce it as its own.
        private void PlaySummon(EnemyEvent e)
        {
            // A summon that already has a local copy is not made again, so a repeated event is
            // harmless.
            if (_map == null || EnemyOf(e.NetId) != null) return;
            // The host has already reported this id dead before its summon could be played here.
            if (_hostDead.ContainsKey(e.NetId))
            {
                CoopTrace.Write("summon-skipped", _room, e.NetId, null, $"{e.ActionPath}: the host said it died");
                return;
            }

            Character summoner = e.Wave != 0 ? EnemyOf((ushort)e.Wave) : null;
            string path = e.ActionPath ?? "";
            bool pooled = path.EndsWith(MonsterHint, StringComparison.Ordinal);
            string name = pooled ? path.Substring(0, path.Length - MonsterHint.Length) : path;
            // The summoner's root is searched first, because its prefab fields are the likeliest
            // to hold what it summons. Otherwise, or when nothing is found there, the whole map is
            // searched.
            Character prefab = PrefabNamed(summoner != null ? RootOf(summoner) : null, name, pooled) ?? PrefabNamed(_map.transform, name, pooled);
            // Failing the summoner and the map, the prefab comes from what spawn operations were seen to hold.
            if (prefab == null && !_spawnPrefabs.TryGetValue(name, out prefab))
            {
                // Not found yet: the summon is held and retried until SummonWait has passed.
                if (!_summonWaits.TryGetValue(e, out double since)) _summonWaits[e] = since = Now;
                // The first try is recorded under the event itself, so every retry of the same
                // event measures from that first time. Each retry is scheduled 0.05 seconds later
                // until SummonWait has passed.
                if (Now - since < SummonWait)
                {
                    _held.Add((Now + 0.05, e));
                    return;
                }
                // After SummonWait the event is dropped and traced, and its wait record is removed
                // so it does not linger.
                _summonWaits.Remove(e);
                CoopTrace.Write("summon-not-found", _room, e.NetId, null, $"{e.ActionPath} by #{e.Wave}");
                return;
            }
            // A retry that succeeds clears its wait record here.
            _summonWaits.Remove(e);

            Vector2 position = (Vector2)_map.transform.position + new Vector2(e.X, e.Y);
            Monster gear = prefab.GetComponent<Monster>();
            Character summoned;
            // The finally block resets the flag even when Summon or Instantiate throws, so later
            // local summons are not mistaken for the host's.
            s_applyingHostSummon = true;
            try
            {
                // Gear with a pool object goes through Monster.Summon. Anything else is
                // instantiated as a child of the map at the host's position.
                if (gear != null && gear._poolObject != null)
                    // Pooled gear is summoned the way the game summons it.
                    summoned = gear.Summon(position).character;
                else
                    summoned = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity, _map.transform);
                // The copy is activated whatever state the prefab was stored in.
                summoned.gameObject.SetActive(true);
                if (e.Extra == 1) _map.waveContainer?.Attach(summoned);
            }
            finally
            {
                s_applyingHostSummon = false;
            }
            NoteSharedSummon(summoned);

            // The slot comes from the id's low bits. _summons is padded with nulls so the copy
            // lands in the host's slot even when earlier summons were skipped. For example, slot 5
            // with a count of 2 adds three nulls and then fills index 4.
            int index = e.NetId & 16383;
            while (_summons.Count < index) _summons.Add(null);
            _summons[index - 1] = summoned;
            _ids[summoned] = e.NetId;
            CoopHealthScaling.Current?.Scale(summoned);
            // The copy is filed under the host's id before it becomes a puppet, so later events
            // for that id find it through EnemyOf.
            MakePuppet(summoned, e.NetId);

            // A divine summon needs its beam re-cast: the summoned is not divine until it has been linked to
            // its summoner.
            DivineShieldEffect beam = summoner != null ? summoned.GetComponentInChildren<DivineShieldEffect>(true) : null;
            // The beam is re-cast only when the summoner is known locally, since Activate is given
            // the summoner.
            if (beam != null) beam.Activate(summoner);
            CoopTrace.Write("summon-applied", _room, e.NetId, CoopTrace.NameOf(summoned), e.ActionPath + (beam != null ? " (beam)" : ""));
        }

        // Whether a client leaves the summon that `operation` makes to the host. A player's side summons
        // for itself, and so does an ownerless operation that makes only player minions.
        internal bool LeavesSummonToHost(Character owner, Component operation)
        {
            // A false result means the client makes the summon itself. That includes the case
            // where there is no bound map or no operation.
            if (_map == null || operation == null) return false;
            if (owner != null && CoopCopies.IsPlayerSide(owner)) return false;
            // An operation without an owner is kept local only when every prefab it holds is a
            // player minion.
            if (owner == null && MakesOnlyMinions(operation)) return false;
            // A true result is traced, so the log shows which operation's summon was left to the
            // host.
            CoopTrace.Write("summon-left", _room, TraceIdOf(owner), CoopTrace.NameOf(owner), operation.GetType().Name);
            return true;
        }

        // Every summon an operation holds is a player's minion, and it holds at least one. Empty slots
        // are passed over.
        private static bool MakesOnlyMinions(Component operation)
        {
            // any stays false until one non-empty slot is seen. An operation with no characters in
            // its fields therefore counts as not minion-only and is left to the host.
            bool any = false;
            foreach (FieldInfo field in PrefabFields(operation.GetType()))
            {
                object value = field.GetValue(operation);
                // Only Character and Character[] values are inspected here. Monster, Monster[] and
                // TentacleAI fields that PrefabFields also returns give no match and count neither
                // way.
                if (value is Character one && one != null)
                {
                    if (one.type != Character.Type.PlayerMinion) return false;
                    any = true;
                    continue;
                }
                if (value is Character[] many)
                    foreach (Character minion in many)
                    {
                        if (minion == null) continue;
                        if (minion.type != Character.Type.PlayerMinion) return false;
                        any = true;
                    }
            }
            return any;
        }

        /// <summary>
        /// Each character in the operation's prefab fields is stored under its gear name. A later
        /// prefab with the same name replaces the earlier one.
        /// </summary>
        private void NoteSpawnPrefabs(Component operation)
        {
            foreach (FieldInfo field in PrefabFields(operation.GetType()))
                foreach (Character character in CharactersIn(field.GetValue(operation)))
                    _spawnPrefabs[Loadout.GearName(character.name)] = character;
        }

        /// <summary>
        /// Returns whether at least one of the spawn's objects carried a Character and was recorded
        /// in _spawnPrefabs.
        /// </summary>
        private bool NoteSpawnObjects(Characters.Projectiles.Operations.SpawnObject spawn)
        {
            bool any = false;
            void Add(GameObject o)
            {
                // Objects without a Character component are skipped and do not set any.
                Character prefab = o != null ? o.GetComponent<Character>() : null;
                if (prefab == null) return;
                _spawnPrefabs[Loadout.GearName(prefab.name)] = prefab;
                any = true;
            }

            // The variant the game would use here: the hardmode list in hardmode, else the base one.
            HardmodeManager hardmode = Singleton<HardmodeManager>.Instance;
            GameObject[] objects = hardmode != null && hardmode.hardmode
                ? spawn._objectsInHardmode : spawn._objects;
            // A null or empty list falls back to the spawn's single _object.
            if (objects != null && objects.Length > 0)
                foreach (GameObject option in objects) Add(option);
            else
                Add(spawn._object);
            return any;
        }

        // The prefab under `root` that is called `name`, found in the prefab fields of its components.
        // `pooled`: the prefab must be what the gear pool would hand out, not the same-named wave echo. A
        // tracked summon carries the gear's name while the echo merely shares it: preferring the echo made
        // _spawnPrefabs hold an echo, which has no pool and cannot summon.
        private Character PrefabNamed(Transform root, string name, bool pooled = false)
        {
            // A null root or an empty name finds nothing.
            if (root == null || string.IsNullOrEmpty(name)) return null;

            Dictionary<string, Character> pooledIndex = null;
            // Fast path: a pooled request is answered from the pooled index of an already built
            // root.
            if (pooled && _pooledPrefabsOf.TryGetValue(root, out pooledIndex) && pooledIndex.TryGetValue(name, out Character pooledPrefab) && pooledPrefab != null)
                return pooledPrefab;
            if (_prefabsOf.TryGetValue(root, out var built))
            {
                // A missing or mismatched entry rebuilds the index, at most every two seconds per name.
                if (!built.TryGetValue(name, out Character found) || found == null
                    || found.GetComponent<Monster>() != null != pooled)
                {
                    var key = (root, name);
                    // While throttled the old index stays, so the lookup below may return nothing
                    // or an entry of the other kind.
                    if (!_prefabsRebuilt.TryGetValue(key, out double rebuiltAt) || Now - rebuiltAt > 2.0)
                    {
                        _prefabsRebuilt[key] = Now;
                        _prefabsOf.Remove(root);
                        _pooledPrefabsOf.Remove(root);
                    }
                }
            }
            // A root without an index, including one just dropped above, is scanned again across
            // all its children, inactive ones included.
            if (!_prefabsOf.TryGetValue(root, out Dictionary<string, Character> prefabs))
            {
                _prefabsOf[root] = prefabs = new Dictionary<string, Character>();
                _pooledPrefabsOf[root] = pooledIndex = new Dictionary<string, Character>();
                var census = new EnemyCensus { byName = prefabs, pooledByName = pooledIndex };
                // A FanaticFactory keeps its prefabs in a dictionary rather than a field.
                foreach (MonoBehaviour component in root.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    // Fanatic prefabs are added from the FanaticFactory's dictionary values before
                    // its fields are read.
                    if (component is FanaticFactory fanatics && fanatics._fanatics != null)
                        foreach (Character fanatic in fanatics._fanatics.Values) AddRepresentative(fanatic, ref census);
                    // Destroyed components are skipped before their fields are read.
                    if (component == null) continue;
                    foreach (FieldInfo field in PrefabFields(component.GetType()))
                        foreach (Character character in CharactersIn(field.GetValue(component)))
                            AddRepresentative(character, ref census);
                }
                // A pooled request takes a pooled entry from the fresh index first.
                if (pooled && pooledIndex.TryGetValue(name, out Character freshPooledPrefab) && freshPooledPrefab != null)
                    return freshPooledPrefab;
            }
            // Otherwise the name index answers, so a pooled request can still get a non-pooled
            // prefab with the same name.
            return prefabs.TryGetValue(name, out Character prefab) ? prefab : null;
        }

        /// <summary>
        /// Returns the fields of a type that can hold prefabs, cached per type.
        /// </summary>
        private static FieldInfo[] PrefabFields(Type type)
        {
            if (PrefabFieldCache.TryGetValue(type, out FieldInfo[] cached)) return cached;
            var fields = new List<FieldInfo>();
            // The walk climbs the base types up to, but not including, MonoBehaviour. DeclaredOnly
            // at each level picks up private fields of base classes without listing any field
            // twice.
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (FieldInfo field in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    if (field.FieldType == typeof(Character) || field.FieldType == typeof(Character[])
                        || field.FieldType == typeof(Monster) || field.FieldType == typeof(Monster[])
                        || field.FieldType == typeof(TentacleAI))
                        fields.Add(field);
            return PrefabFieldCache[type] = fields.ToArray();
        }

        /// <summary>
        /// Flattens a prefab field's value into characters. Null or destroyed entries are skipped,
        /// and Monster and TentacleAI values give their character.
        /// </summary>
        private static IEnumerable<Character> CharactersIn(object value)
        {
            switch (value)
            {
                case Character one:
                    if (one != null) yield return one;
                    break;
                case Character[] many:
                    foreach (Character element in many)
                        if (element != null) yield return element;
                    break;
                case Monster monster:
                    if (monster != null && monster.character != null) yield return monster.character;
                    break;
                case Monster[] monsters:
                    foreach (Monster element in monsters)
                        if (element != null && element.character != null) yield return element.character;
                    break;
                case TentacleAI tentacle:
                    if (tentacle != null && tentacle.character != null) yield return tentacle.character;
                    break;
            }
        }

        // ------------------------------------------------------------------
        //  The unrecognised
        // ------------------------------------------------------------------

        // A character that moves but fits neither set - recorded once, for the log to point at when this
        // narrow classification misses something it should catch.
        private void TraceUnsynced(Map map)
        {
            // This runs only while tracing is on, so without tracing it subscribes nothing.
            if (!CoopTrace.On) return;
            foreach (Character character in map.GetComponentsInChildren<Character>(true))
            {
                // Characters with an id, players and player minions are not reported.
                if (character == null || _ids.ContainsKey(character)) continue;
                if (character.type == Character.Type.Player || character.type == Character.Type.PlayerMinion) continue;

                // The room is captured now, so motions that arrive later are traced under the room
                // where the character was first seen.
                uint room = _room;
                Character watched = character;
                CoopTrace.Write("unsynced", room, -1, CoopTrace.NameOf(watched), watched.type.ToString());
                Character.OnStartMotionDelegate onMotion = (motion, speed) =>
                    CoopTrace.Write("unsynced-motion", room, -1, CoopTrace.NameOf(watched), MotionName(watched, motion));
                watched.onStartMotion += onMotion;
                // The unsubscriber is queued for Unbind and checks for a destroyed character
                // before detaching.
                _unsubscribe.Add(() => { if (watched != null) watched.onStartMotion -= onMotion; });
            }
        }

        // The life is mirrored, the behaviour is not.
        private static bool SharesLifeOnly(Character c)
            => (c.type == Character.Type.Trap || c.type == Character.Type.Dummy) && c.health != null;

        // Characters that fight outside the room's waves: adventurers, named enemies, the boss's parts,
        // the chest recruits and the sanctuary patrols.
        private static bool RunsOutsideWaves(Character c)
            => (c.type == Character.Type.Adventurer || c.type == Character.Type.Named || IsBossPart(c) || IsChestRecruit(c) || IsSanctuaryPatrol(c))
               && c.health != null;

        /// <summary>
        /// A trash mob placed anywhere under an essence sanctuary Area.
        /// </summary>
        internal static bool IsSanctuaryPatrol(Character c)
            => c.type == Character.Type.TrashMob
               && c.GetComponentInParent<Level.EssenceSanctuary.Area>() != null;

        // An ordinary enemy placed under a "Spawn - Recruit" object.
        internal static bool IsChestRecruit(Character c)
        {
            if (c.type != Character.Type.TrashMob) return false;
            // The walk starts at the parent and checks every ancestor's name with an ordinal
            // prefix match.
            for (Transform t = c.transform.parent; t != null; t = t.parent)
                if (t.name.StartsWith("Spawn - Recruit", StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Only bosses whose object name starts with "Emperor" count as parts.
        /// </summary>
        internal static bool IsBossPart(Character c)
            => c.type == Character.Type.Boss && c.name.StartsWith("Emperor", StringComparison.Ordinal);

        private static string MotionName(Character c, Motion motion)
        {
            // Gives "?" for a null motion and a marked motion name when the motion has no action.
            if (motion?.action == null) return motion != null ? "(no action) " + motion.name : "?";
            // The action's path below the character, then the motion's index in its action. The
            // index is -1 when the action does not list that motion.
            return $"{RemoteAvatar.PathOf(motion.action.transform, c.transform)}#{Array.IndexOf(motion.action.motions, motion)}";
        }

        // ------------------------------------------------------------------
        //  Helpers
        // ------------------------------------------------------------------

        private void Unbind()
        {
            // Each unsubscriber runs inside its own try, so one that throws does not stop the rest
            // or the clearing below.
            foreach (System.Action u in _unsubscribe) { try { u(); } catch (Exception) { } }
            _unsubscribe.Clear();
            _byId.Clear();
            _held.Clear();
            _wasHeld.Clear();
            _summons.Clear();
            _prefabsOf.Clear();
            _pooledPrefabsOf.Clear();
            _prefabsRebuilt.Clear();
            _targeting.Clear();
            _lifeById.Clear();
            _waveOf.Clear();
            _shownSince.Clear();
            _hostDead.Clear();
            _deadRefusedTraced.Clear();
            _ids.Clear();
            _buffers.Clear();
            _events.Clear();
            _higherSince.Clear();
            _maxRaised.Clear();
            _diedHereAt.Clear();
            // Running replays are stopped and their holds released before the dictionary is
            // emptied, so no coroutine keeps acting on the old room.
            foreach (var replay in _replays)
                if (replay.Value.Item1 != null && replay.Value.Item2 != null) { replay.Value.Item1.StopCoroutine(replay.Value.Item2); ReleaseHolds(replay.Key, replay.Value.Item1); }
            _replays.Clear();
            _lockOwnSince.Clear();
            _lockTriedAt.Clear();
            _ownStatusAt.Clear();
            _shownTriedAt.Clear();
            _diedSent.Clear();
            _blows.Clear();
            _ownHits.Clear();
            _summonWaits.Clear();
            _spawnPrefabs.Clear();
            _ownMoves.Clear();
            _sentTarget.Clear();
            BossSync.ForgetCalls();
            _puppetAis.Clear();
            _aisOf.Clear();
            _behavioursOf.Clear();
            _puppets.Clear();
            _lifeOnly.Clear();
            _puppetTrees.Clear();
            PuppetAim.Clear();
            BossMarkers.Clear();
            // A null _map and a room of 0 are what the other methods test to treat the sync as
            // unbound.
            _map = null;
            _room = 0;
        }

        // Why an id does not name a local enemy - in the words the refusal is traced with.
        private string WhyMissing(ushort id)
        {
            // Life ids and summon ids get the plain wording. The detailed reasons below apply only
            // to ids in the wave range.
            if (LifeIds.IsLifeId(id) || (id & SummonFlag) != 0) return "no such enemy";
            if (_byId.Count == 0) return "no such enemy (the room is not bound)";
            if (id < 1 || id > _byId.Count) return "no such enemy (id out of range)";
            // `is null` is true only for a slot that was never filled. A destroyed Unity object is
            // a non-null reference, so it reports as destroyed.
            return _byId[id - 1] is null ? "no such enemy" : "no such enemy (its object was destroyed)";
        }

        /// <summary>
        /// Decodes the three id spaces: life ids through their dictionary, summon ids through the
        /// masked one-based slot, and the rest as one-based indexes into _byId. Id 0 and anything
        /// out of range give null.
        /// </summary>
        private Character EnemyOf(ushort id)
        {
            if (LifeIds.IsLifeId(id)) return _lifeById.TryGetValue(id, out Character c) ? c : null;
            if ((id & SummonFlag) != 0)
            {
                int index = id & 16383;
                return index >= 1 && index <= _summons.Count ? _summons[index - 1] : null;
            }
            return id >= 1 && id <= _byId.Count ? _byId[id - 1] : null;
        }

        // ------------------------------------------------------------------
        //  The host announces
        // ------------------------------------------------------------------

        // A player joined the host's session: he is caught up on the current room, or once a room is bound.
        private void OnPlayerJoined(RosterEntry player)
        {
            // Only the host catches players up, and never its own slot or while the session is not
            // active.
            if (!IsHost || player == null || player.Slot == _session.LocalSlot || _session.State != SessionState.Active) return;
            if (_map == null)
            {
                // A player who joins before any room is bound is queued once by slot.
                if (!_catchUpWaiting.Contains(player.Slot)) _catchUpWaiting.Add(player.Slot);
                return;
            }
            CatchUp(player.Slot);
        }

        // Tells one player which waves have spawned, which enemies are dead and whether the room is cleared.
        private void CatchUp(int slot)
        {
            // The player is looked up again and nothing is sent if the slot is no longer in the
            // session.
            if (_map == null || _session.State != SessionState.Active || _session.PlayerAt(slot) == null) return;
            RosterEntry player = _session.PlayerAt(slot);
            int waves = 0;
            int dead = 0;
            EnemyWave[] enemyWaves = _map.waveContainer != null ? _map.waveContainer.enemyWaves : null;
            if (enemyWaves != null)
                for (int i = 0; i < enemyWaves.Length; i++)
                {
                    if (enemyWaves[i] == null) continue;
                    Wave wave = enemyWaves[i];
                    // Waves are announced by their index in enemyWaves, and only once they have
                    // spawned or been cleared.
                    if (wave.state != Wave.State.Spawned && wave.state != Wave.State.Cleared) continue;
                    SendEventTo(player.Slot, new EnemyEvent { Kind = EnemyEventKind.WaveSpawn, Wave = i });
                    waves++;
                }
            for (int i = 0; i < _byId.Count; i++)
            {
                Character enemy = _byId[i];
                // Null and dead entries of _byId are both sent as deaths with id i + 1 and no
                // killer. Summons are not part of the catch-up.
                if (enemy == null || enemy.health != null && enemy.health.dead)
                {
                    SendEventTo(player.Slot, new EnemyEvent { Kind = EnemyEventKind.Died, NetId = (ushort)(i + 1), TargetSlot = NobodysKill });
                    dead++;
                }
            }
            // The room counts as cleared only when that event was already broadcast for this room,
            // so a room of 0 is never cleared.
            bool cleared = _room != 0 && _sentCleared == _room;
            if (cleared) SendEventTo(player.Slot, new EnemyEvent { Kind = EnemyEventKind.RoomCleared });
            CoopTrace.Write("catch-up-sent", _room, -1, null, $"{waves} waves, {dead} dead" + (cleared ? ", cleared" : ""), targetSlot: player.Slot);
        }

        /// <summary>
        /// This sends regardless of session state; CatchUp has already checked it. The shared
        /// writer is reset before each message.
        /// </summary>
        private void SendEventTo(int slot, EnemyEvent e)
        {
            _writer.Reset();
            EnemyMessages.WriteEvent(_writer, _room, Now, e);
            _session.Send(slot, MessageType.EnemyEvent, _writer, Delivery.Reliable);
            EventsSent++;
        }

        /// <summary>
        /// Broadcasts are dropped while the session is not active. A non-zero room overrides the
        /// current one.
        /// </summary>
        private void SendEvent(EnemyEvent e, uint room = 0)
        {
            if (_session.State != SessionState.Active) return;
            _writer.Reset();
            EnemyMessages.WriteEvent(_writer, room != 0 ? room : _room, Now, e);
            _session.Broadcast(MessageType.EnemyEvent, _writer, Delivery.Reliable);
            EventsSent++;
        }

        // An enemy on the host started a motion: the clients get the motion, where it started, whom the
        // enemy is fighting and the boss markers that changed.
        private void OnHostMotion(Character enemy, ushort id, Motion motion, float speed)
        {
            if (motion?.action == null || enemy == null) return;
            int index = Array.IndexOf(motion.action.motions, motion);
            // A motion that is not in its action's list cannot be named by index, so it is not
            // sent.
            if (index < 0) return;
            // A dead enemy's death goes out before its motion.
            if (enemy.health != null && enemy.health.dead) SendDied(enemy, id);

            Character targeted = CoopTargeting.TargetOf(enemy);
            int target = targeted != null ? _slotOf(targeted) : -1;
            CoopTrace.Write("motion", _room, id, CoopTrace.NameOf(enemy), MotionName(enemy, motion), targetSlot: target);
            NoteTarget(id, target);
            // As with summons, the position is sent relative to the map.
            Vector2 position = (Vector2)enemy.transform.position - (Vector2)_map.transform.position;
            // The list is null when no marker changed, and the event then carries none.
            List<EnemyMarker> markers = BossMarkers.Changed(enemy, (Vector2)_map.transform.position);
            if (markers != null)
                CoopTrace.Write("markers-sent", _room, id, CoopTrace.NameOf(enemy), MotionName(enemy, motion), markers.Count);
            SendEvent(new EnemyEvent
            {
                Kind = EnemyEventKind.Motion, NetId = id, MotionIndex = index, Speed = speed, X = position.x, Y = position.y,
                ActionPath = RemoteAvatar.PathOf(motion.action.transform, enemy.transform),
                TargetSlot = target is >= 0 and < 255 ? (byte)target : (byte)255, Markers = markers,
            });
        }

        private void NoteTarget(ushort id, int slot)
        {
            // Only real slots are recorded, so a missing target never overwrites the last target
            // sent.
            if (slot is >= 0 and < 255) _sentTarget[id] = (byte)slot;
        }

        private void SendTargetChanges(IReadOnlyList<Character> enemies)
        {
            for (int i = 0; i < enemies.Count; i++) SendTargetChange(enemies[i]);
        }

        // Tells the clients when a living enemy has turned to another player than the one last sent.
        private void SendTargetChange(Character enemy)
        {
            // Dead, inactive, life-only and unnumbered enemies are skipped.
            if (enemy == null || enemy.health == null || enemy.health.dead || !enemy.gameObject.activeInHierarchy
                || _lifeOnly.Contains(enemy) || !_ids.TryGetValue(enemy, out ushort id)) return;
            Character targeted = CoopTargeting.TargetOf(enemy);
            int target = targeted != null ? _slotOf(targeted) : -1;
            // A missing target or an unchanged target sends nothing. For example, going from slot
            // 1 to slot 2 sends once, and a further check still at 2 sends nothing.
            if (target < 0 || target >= 255 || _sentTarget.TryGetValue(id, out byte sent) && sent == target) return;
            _sentTarget[id] = (byte)target;
            CoopTrace.Write("target", _room, id, CoopTrace.NameOf(enemy), null, targetSlot: target);
            SendEvent(new EnemyEvent { Kind = EnemyEventKind.Target, NetId = id, TargetSlot = (byte)target });
        }

        private static Transform RootOf(Character enemy)
        {
            // The nearest Enemy on the character or above it is the root. It keys the prefab index
            // and roots behaviour paths.
            Enemy owner = enemy.GetComponentInParent<Enemy>();
            return owner != null ? owner.transform : enemy.transform;
        }

        // The host tells the clients which behaviour an enemy picked: the behaviour's path, its random
        // pick where there was one, and whom the enemy is fighting.
        internal void OnHostBehaviour(Behaviour behaviour, AIController controller)
        {
            // Behaviour picks are sent only by the host and only while a room is bound.
            if (!IsHost || _map == null || behaviour == null) return;
            Character enemy = controller != null ? controller.character : null;
            // An AI whose character has no id is traced rather than sent.
            if (enemy == null || !_ids.TryGetValue(enemy, out ushort id))
            {
                CoopTrace.Write("behaviour-unbound", _room, -1, enemy != null ? CoopTrace.NameOf(enemy) : null, behaviour.GetType().Name);
                return;
            }
            string path = BossSync.PathOf(behaviour, RootOf(enemy));
            // A pick of 0 is left out of the trace line.
            byte pick = BossSync.PickOnHost(behaviour);
            Character targeted = CoopTargeting.TargetOf(enemy);
            int target = targeted != null ? _slotOf(targeted) : -1;
            CoopTrace.Write("behaviour", _room, id, CoopTrace.NameOf(enemy), $"{behaviour.GetType().Name} {path}" + (pick != 0 ? $" pick {pick}" : ""), targetSlot: target);
            NoteTarget(id, target);
            SendEvent(new EnemyEvent { Kind = EnemyEventKind.Behaviour, NetId = id, ActionPath = path, Extra = pick,
                TargetSlot = target is >= 0 and < 255 ? (byte)target : (byte)255 });
        }

        // A boss's single call, by its key, with its argument and value, and whom the boss is fighting.
        internal void OnHostCall(AIController ai, string key, byte arg, float value)
        {
            if (!IsHost || _map == null || ai == null) return;
            Character enemy = ai.character;
            if (enemy == null || !_ids.TryGetValue(enemy, out ushort id))
            {
                CoopTrace.Write("call-unbound", _room, -1, enemy != null ? CoopTrace.NameOf(enemy) : null, key);
                return;
            }
            // Only calls that carry a routine get a sequence number; every other call is sent with 0.
            ushort seq = BossSync.Calls.TryGetValue(key, out BossSync.CallInfo info) && info.Routine != null
                ? BossSync.NextSeq(enemy) : (ushort)0;
            Character targeted = CoopTargeting.TargetOf(enemy);
            int target = targeted != null ? _slotOf(targeted) : -1;
            CoopTrace.Write("call", _room, id, CoopTrace.NameOf(enemy), $"{key} {arg} {value:0.##} #{seq}", targetSlot: target);
            NoteTarget(id, target);
            // The call's argument travels in Extra and its value in Speed, reusing the event's
            // fields.
            SendEvent(new EnemyEvent { Kind = EnemyEventKind.Call, NetId = id, ActionPath = key, Extra = arg, Speed = value,
                Seq = seq, TargetSlot = target is >= 0 and < 255 ? (byte)target : (byte)255 });
        }
    }
}
