/*
 * Handles the enemy side of co-op play: kill credit, warnings about enemies that were never
 * synced, iron-door trap events, and Harmony patches that keep waves, dark elites, summons and the
 * room reward check in step between host and client. On the host, per-enemy blow records
 * (`_blows`) and the local player's own hits (`_ownHits`) decide who gets credit for a death, and
 * `CreditKill` then runs the on-kill effects. Door and wave changes on the host become
 * `EnemyEvent`s, which the client replays. Several static patches reach the live sync through
 * `Current`, so each patch does nothing when no session exists.
 */
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using BepInEx.Logging;
using Characters;
using Characters.AI;
using Characters.Abilities.Darks;
using Characters.Monsters;
using UnityEngine;
using Characters.Projectiles;
using Characters.Projectiles.Operations;
using DamageInsight.Codex;
using DamageInsight.Coop.Net;
using DamageInsight.History;
using HarmonyLib;
using Level;
using Level.Traps;
using Services;
using Singletons;
using System;
using System.Reflection;
using System.Text.RegularExpressions;

namespace DamageInsight.Coop
{
    internal sealed partial class EnemySync
    {
        /// <summary>
        /// Gear names already warned about; being static, each name gives at most one warning for
        /// the whole process, however many rooms or sessions follow.
        /// </summary>
        static readonly HashSet<string> UnsyncedLogged = new HashSet<string>();

        /// <summary>
        /// Ignores characters that are already bound (in `_ids` or `_lifeOnly`), that arrive with
        /// no map, or whose type is trap, player, dummy or player minion. The client reports at
        /// once, but the host defers the check by one frame so enemies bound later in the same
        /// frame aren't reported.
        /// </summary>
        void NoteUnsynced(Character character)
        {
            if (_map == null || !character || _ids.ContainsKey(character) ||
                _lifeOnly.Contains(character) ||
                character.type == Character.Type.Trap || character.type == Character.Type.Player ||
                character.type == Character.Type.Dummy || character.type == Character.Type.PlayerMinion)
            {
                return;
            }
            if (IsHost)
            {
                // At most 64 deferred checks are held; once the list is full, further unsynced
                // enemies on the host are dropped without a report.
                if (_unsyncedLater.Count < 64)
                    _unsyncedLater.Add((character, Time.frameCount));
                return;
            }
            ReportUnsynced(character);
        }

        void CheckUnsyncedLater()
        {
            // Walks backwards so `RemoveAt` never shifts an entry that hasn't been visited yet.
            for (int i = _unsyncedLater.Count - 1; i >= 0; i--)
            {
                var (enemy, frame) = _unsyncedLater[i];
                // An entry noted in this frame is kept until a later frame, which gives the host's
                // binding code that frame to claim it.
                if (Time.frameCount <= frame)
                    continue;
                _unsyncedLater.RemoveAt(i);
                // Checks again, since the enemy may have been destroyed or bound while it waited.
                if (enemy && _map != null && !_ids.ContainsKey(enemy) && !_lifeOnly.Contains(enemy))
                    ReportUnsynced(enemy);
            }
        }

        /// <summary>
        /// Writes a trace line on every call, but logs the warning with its stack trace only the
        /// first time a gear name is seen.
        /// </summary>
        void ReportUnsynced(Character character)
        {
            var name = Loadout.GearName(character.name);
            CoopTrace.Write("unsynced-enemy", _room, -1, CoopTrace.NameOf(character), character.type.ToString());
            if (!UnsyncedLogged.Add(name))
                return;
            Plugin.Log.LogWarning($"[Coop] an enemy appeared that isn't synced: {name} ({character.type}); " +
                $"spawned by:\n{Environment.StackTrace}");
        }

        /// <summary>
        /// Lazily maps each door's character to its `IronDoor` for the current map. Inactive
        /// children are included because `true` is passed to `GetComponentsInChildren`.
        /// </summary>
        IronDoor DoorOf(Character character)
        {
            if (character == null || _map == null)
            {
                return null;
            }
            // The cache is rebuilt only when `_map` is a different object. That rebuild also
            // clears the once-per-id door trace set and calls `DoorPatches.Forget`.
            if (_doorsMap != _map)
            {
                _doorsMap = _map;
                _doorOf.Clear();
                _doorWaitTraced.Clear();
                DoorPatches.Forget();
                foreach (var door in _map.GetComponentsInChildren<IronDoor>(true))
                {
                    // If two doors share a character, the one found later wins.
                    if (door && door._character)
                        _doorOf[door._character] = door;
                }
            }
            return _doorOf.TryGetValue(character, out var found) ? found : null;
        }

        /// <summary>
        /// True for any enemy that is some door's character. The trace is written once per id until
        /// the map changes, because `DoorOf` clears `_doorWaitTraced` on a new map.
        /// </summary>
        bool IsDoorWaitingForTrap(ushort id, Character enemy)
        {
            if (DoorOf(enemy) == null)
            {
                return false;
            }
            if (_doorWaitTraced.Add(id))
            {
                CoopTrace.Write("door-waits-for-trap", _room, id, CoopTrace.NameOf(enemy),
                    "a door comes on with the host's trap event only");
            }
            return true;
        }

        /// <summary>
        /// Host only: turns a door turning on or off into a Trap event, with `Extra` 1 for closed
        /// and 0 for opened. If the door's character has no net id, only an unbound trace is
        /// written and nothing is sent.
        /// </summary>
        void OnHostDoor(IronDoor door, bool on)
        {
            if (!IsHost || _map == null || door == null || !door._character)
            {
                return;
            }
            if (!_ids.TryGetValue(door._character, out var id))
            {
                CoopTrace.Write("trap-unbound", _room, -1, door.name, on ? "closed" : "opened");
                return;
            }
            CoopTrace.Write("trap-sent", _room, id, CoopTrace.NameOf(door._character),
                on ? "closed" : "opened");
            SendEvent(new EnemyEvent
            {
                Kind = EnemyEventKind.Trap,
                NetId = id,
                Extra = (byte)(on ? 1 : 0),
            }, 0);
        }

        void PlayTrap(EnemyEvent e)
        {
            // When the id is unknown, `enemy` is null and `DoorOf(null)` returns null. So the
            // `door == null` test is reached before `enemy.health` is touched, and no null
            // dereference happens.
            var enemy = EnemyOf(e.NetId);
            var door = DoorOf(enemy);
            if (door == null || enemy.health == null || enemy.health.dead)
            {
                // The reason chosen: no enemy gives `WhyMissing`, no door gives "not a door here",
                // and a missing or dead health gives "broken here".
                CoopTrace.Write("trap-missing", _room, e.NetId, CoopTrace.NameOf(enemy),
                    enemy == null ? WhyMissing(e.NetId) : door == null ? "not a door here" : "broken here");
                return;
            }
            bool on = e.Extra != 0;
            // The flag is true only for the duration of the Activate or Deactivate call; `finally`
            // clears it even if that call throws.
            _applyingTrap = true;
            try
            {
                if (on)
                    door.Activate();
                else
                    door.Deactivate();
            }
            finally
            {
                _applyingTrap = false;
            }
            // Reports whether the door ended in the state asked for. For example, on=true with
            // `activated` still false is traced as "closed (refused: still open)".
            CoopTrace.Write("trap-applied", _room, e.NetId, CoopTrace.NameOf(enemy),
                (on ? "closed" : "opened") + (door.activated == on ? "" :
                " (refused: " + (door.activated ? "still closed" : "still open") + ")"));
        }

        /// <summary>Host: notes, per enemy, the frame of each blow and the player slot behind it.</summary>
        void WatchBlows(Character enemy, ushort id)
        {
            Health.BeforeTakeHealth onBlow = (Damage damage) =>
            {
                // Overwrites the enemy's entry on each blow, so only the latest frame and slot are
                // kept.
                _blows[id] = (Time.frameCount, SlotBehind(damage.attacker.character));
            };
            enemy.health.OnBeforeTakeHealth += onBlow;
            // The unsubscribe step checks that the enemy and its health still exist, since either
            // may be destroyed before cleanup runs.
            _unsubscribe.Add(() =>
            {
                if (enemy && enemy.health)
                    enemy.health.OnBeforeTakeHealth -= onBlow;
            });
        }

        /// <summary>Host: the player slot behind an attacker, 255 when there is none.</summary>
        byte SlotBehind(Character attacker)
        {
            var owner = CoopCopies.PlayerBehind(attacker);
            if (owner == null)
            {
                return NobodysKill;
            }
            // An owner with no slot of its own falls back to the local slot.
            int slot = _slotOf(owner);
            if (slot < 0)
            {
                slot = _session.LocalSlot;
            }
            // Any slot outside 0 to 254 becomes 255. For example, `_slotOf` returning -1 with a
            // `LocalSlot` of -1 gives 255, while slot 3 stays 3.
            return (slot < 0 || slot >= 255) ? (byte)255 : (byte)slot;
        }

        /// <summary>Host: the player who last hit that enemy this frame, so its death
        /// counts for them (255 when no one hit it this frame).</summary>
        byte KillerOf(ushort id)
        {
            // A blow counts only if it landed in the same frame as the death. A hit at frame 100
            // followed by a death at frame 101 gives `NobodysKill`.
            bool fresh = _blows.TryGetValue(id, out var blow) && blow.frame == Time.frameCount;
            return fresh ? blow.slot : NobodysKill;
        }

        /// <summary>
        /// Keeps only the latest local hit per enemy id, with the character that dealt it, for
        /// `CreditKill` to use.
        /// </summary>
        void NoteOwnHit(ushort id, Character by, in Damage hit)
        {
            _ownHits[id] = (by, hit);
        }

        /// <summary>
        /// Counts the kill, then, if the credited slot is the local player's, runs that player's
        /// on-kill effects. The codex is told only about team kills, while the journal is told
        /// about every kill along with the team flag. A failure in either is logged and does not
        /// stop the credit.
        /// </summary>
        void CreditKill(Character enemy, ushort id, byte slot)
        {
            bool team = slot != NobodysKill;
            try
            {
                if (team)
                {
                    CodexTracker.OnTeamKill(enemy);
                }
                RunJournal.OnTeamKill(enemy, team);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[Coop] a team kill was not counted: {ex.Message}");
            }
            // Another player's kill, or nobody's (when the local slot differs), only drops the
            // stored own hit; team kills also go through `TeamKill`.
            if (slot != _session.LocalSlot)
            {
                _ownHits.Remove(id);
                if (team)
                {
                    TeamKill(enemy, id);
                }
                return;
            }
            var self = _playerOf(_session.LocalSlot);
            var owner = self;
            Damage hit;
            // Prefers the real stored hit and its dealer. Without one, it synthesizes kill damage
            // from the local player, which needs both the player and the enemy's collider; with
            // neither, nothing is credited.
            if (_ownHits.TryGetValue(id, out var ownHit))
            {
                _ownHits.Remove(id);
                // If the stored dealer has been destroyed, the local player is used as owner
                // instead.
                if (ownHit.by)
                    owner = ownHit.by;
                hit = ownHit.hit;
            }
            else if (self && enemy.collider)
            {
                hit = Damage.CreateKillDamage(self, enemy);
            }
            else
            {
                return;
            }
            if (!owner)
            {
                return;
            }
            // The `Target` is searched for among inactive children as well.
            var target = enemy.GetComponentInChildren<Target>(true);
            if (!target)
            {
                CoopTrace.Write("kill-uncredited", _room, id, CoopTrace.NameOf(enemy), "no target part", slot: slot);
                return;
            }
            // `KillsCredited` rises only once a target exists, before the effects run, so a
            // failing effect still counts.
            KillsCredited++;
            CoopTrace.Write("kill-credited", _room, id, CoopTrace.NameOf(enemy),
                owner == self ? null : "by " + owner.name, slot: slot);
            try
            {
                // The damage is passed by ref to the whole `onKilled` chain. An exception is
                // logged as an error with its full text instead of escaping.
                owner.onKilled?.Invoke(target, ref hit);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("[Coop] an on-kill effect failed for " + CoopTrace.NameOf(enemy) + ": " + ex);
            }
        }

        /// <summary>A shared kill of an adventurer or boss by the other player runs the
        /// local player's on-kill effects, each on its own, so one failing doesn't stop
        /// the others.</summary>
        void TeamKill(Character enemy, ushort id)
        {
            // Only adventurers and bosses share their on-kill effects with the player who didn't
            // land the kill.
            if (enemy == null ||
                (enemy.type != Character.Type.Adventurer && enemy.type != Character.Type.Boss))
            {
                return;
            }
            var self = _playerOf(_session.LocalSlot);
            var target = enemy.GetComponentInChildren<Target>(true);
            if (!self || !target || !enemy.collider)
            {
                return;
            }
            var hit = Damage.CreateKillDamage(self, enemy);
            CoopTrace.Write("kill-shared", _room, id, CoopTrace.NameOf(enemy), enemy.type.ToString(),
                slot: _session.LocalSlot);
            var onKilled = self.onKilled;
            if (onKilled == null)
                return;
            int failures = 0;
            string first = null;
            // Calls each subscriber separately through the invocation list, so one exception
            // doesn't skip the subscribers after it.
            var all = onKilled.GetInvocationList();
            foreach (var step in all)
            {
                try
                {
                    ((Character.OnKilledDelegate)step)(target, ref hit);
                }
                catch (Exception ex)
                {
                    failures++;
                    // Records only the first failure: its exception type plus the handler's target
                    // type, or its declaring type for a static handler.
                    first ??= ex.GetType().Name + " in " +
                        (step.Target?.GetType().FullName ?? step.Method.DeclaringType?.FullName);
                }
            }
            // The counter is only incremented when something failed, because of short-circuit
            // evaluation. So at most five of these warnings are written.
            if (failures > 0 && s_sharedKillFailuresLogged++ < 5)
            {
                Plugin.Log.LogWarning($"[Coop] {failures} of {all.Length} on-kill effects failed for the shared kill of " +
                    CoopTrace.NameOf(enemy) + " (the others ran): " + first);
            }
        }

        /// <summary>One trace line per kill the host counted.</summary>
        void OnKillCounted(Character enemy)
        {
            if (CoopTrace.On && _map != null)
            {
                // An enemy with no net id is traced with id -1.
                CoopTrace.Write("kill-counted", _room,
                    _ids.TryGetValue(enemy, out var id) ? id : -1, CoopTrace.NameOf(enemy));
            }
        }

        /// <summary>
        /// Ordinal comparison, so names must match exactly, case included.
        /// </summary>
        static readonly HashSet<string> SharedSummonNames = new HashSet<string>(StringComparer.Ordinal)
        {
            "Cannoneer", "Recharge", "LooseSubject", "StrangeSubject", "Servant",
            "StickySubject_S_0", "StickySubject_S_1", "StickySubject_M_0", "StickySubject_M_1",
        };

        /// <summary>
        /// Keeps one representative character per gear name. `pooledByName` keeps the first
        /// character carrying a `Monster` component. `byName` keeps the first character, but
        /// replaces it if that one was destroyed, or if it is a `Monster` and the new one is not.
        /// For example, Monster A and then plain B of the same name leave `pooledByName`=A and
        /// `byName`=B.
        /// </summary>
        static void AddRepresentative(Character character, ref EnemyCensus census)
        {
            if (character == null)
            {
                return;
            }
            var name = Loadout.GearName(character.name);
            bool monster = character.GetComponent<Monster>() != null;
            if (monster && !census.pooledByName.ContainsKey(name))
            {
                census.pooledByName[name] = character;
            }
            if (!census.byName.TryGetValue(name, out var prior) || !prior ||
                (!monster && prior.GetComponent<Monster>() != null))
            {
                census.byName[name] = character;
            }
        }

        static readonly HashSet<string> ClientAttachTraced = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Matches any run of trailing "(Clone)" and " (n)" suffixes; in "Skeleton (2)(Clone)" it
        /// matches " (2)(Clone)".
        /// </summary>
        static readonly Regex CopySuffix = new Regex(@"(\(Clone\)|\s*\(\d+\))+$", RegexOptions.Compiled);

        [HarmonyPatch(typeof(EnemyWaveContainer), "Attach")]
        public static class ClientStrayAttach
        {
            /// <summary>
            /// When `SafeAttach` returns false, Harmony skips the original `Attach`.
            /// </summary>
            static bool Prefix(Character character) => SafeAttach(character, "wave");
        }

        [HarmonyPatch(typeof(SummonWave), "Attach")]
        public static class ClientStraySummonWave
        {
            static bool Prefix(Character character) => SafeAttach(character, "summon wave");
        }

        [HarmonyPatch]
        public static class DarkAbilitySummons
        {
            /// <summary>
            /// `DeclaredMethod` finds only a `TryToSummon` declared on the type itself. A type
            /// without one is logged and left unpatched.
            /// </summary>
            static IEnumerable<MethodBase> TargetMethods()
            {
                foreach (var type in new[] { typeof(Characters.Abilities.Darks.Ballista.Instance),
                    typeof(Characters.Abilities.Darks.Recharge.Instance) })
                {
                    var m = AccessTools.DeclaredMethod(type, "TryToSummon");
                    if (m != null) yield return m;
                    else Plugin.Log.LogWarning($"[Coop] dark ability {type.DeclaringType?.Name}: " +
                        $"no TryToSummon (not watched)");
                }
            }

            /// <summary>
            /// Caches the "owner" property per runtime type. A null result is cached too, and
            /// `OwnerOf` then returns null without looking it up again.
            /// </summary>
            static readonly Dictionary<Type, PropertyInfo> Owners = new Dictionary<Type, PropertyInfo>();
            static Character OwnerOf(object instance)
            {
                var type = instance.GetType();
                if (!Owners.TryGetValue(type, out var property)) Owners[type] = property =
                    AccessTools.Property(type, "owner");
                return property?.GetValue(instance) as Character;
            }

            /// <summary>
            /// With no sync, the summon runs as usual. On a client, a summon whose owner is a
            /// puppet is skipped. On the host, the summoner is recorded for the length of the call.
            /// </summary>
            static bool Prefix(object __instance)
            {
                var sync = Current;
                if (sync == null)
                    return true;
                var owner = OwnerOf(__instance);
                if (sync.IsClient && IsPuppet(owner))
                {
                    return false;
                }
                if (sync.IsHost)
                {
                    HostDarkSummoner = owner;
                }
                return true;
            }

            /// <summary>
            /// Harmony runs a finalizer even when the method throws, so `HostDarkSummoner` never
            /// outlives the call.
            /// </summary>
            static void Finalizer() => HostDarkSummoner = null;
        }

        /// <summary>The client never runs the dark-enemy election.</summary>
        [HarmonyPatch(typeof(DarkEnemySelector), "ElectIn")]
        public static class NoElectionOnClients
        {
            static bool Prefix(System.Collections.Generic.ICollection<Character> candidates)
            {
                var sync = Current;
                if (sync == null || !sync.IsClient)
                {
                    return true;
                }
                // Traces the number of candidates skipped, with 0 when the collection is null.
                CoopTrace.Write("dark-elect-skipped", CoopWorld.CurrentRoom(), -1, null,
                    null, candidates?.Count ?? 0);
                return false;
            }
        }

        [HarmonyPatch(typeof(DarkAbilityAttacher), "Attach")]
        public static class HostElite
        {
            /// <summary>
            /// Hands the elite's owner and abilities to the host's sync after `Attach`. Any
            /// exception is logged as a warning so it doesn't reach `Attach`'s caller.
            /// </summary>
            static void Postfix(DarkAbilityAttacher __instance)
            {
                try
                {
                    var sync = Current;
                    if (sync != null && sync.IsHost)
                    {
                        sync.OnHostDarkElite(__instance._owner, __instance._abilities);
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("[Coop] dark elite (host): " + ex.Message);
                }
            }
        }

        /// <summary>The host's dark-ability assignments, keyed by the container GetDarkAbility
        /// is about to draw for.</summary>
        static readonly Dictionary<DarkAbilityContainer, string[]> HostAbilities =
            new Dictionary<DarkAbilityContainer, string[]>();

        [HarmonyPatch(typeof(DarkAbilityContainer), nameof(DarkAbilityContainer.GetDarkAbility))]
        public static class HostAbilityRoll
        {
            /// <summary>
            /// Each stored assignment is used once: it is removed, then rebuilt by name from the
            /// container's weighted list. Returning false replaces the random draw. Containers with
            /// no stored assignment roll as usual.
            /// </summary>
            static bool Prefix(DarkAbilityContainer __instance, ref ICollection<DarkAbility> __result)
            {
                if (!HostAbilities.TryGetValue(__instance, out var names))
                {
                    return true;
                }
                HostAbilities.Remove(__instance);
                var list = new List<DarkAbility>();
                // A missing weighted list becomes empty, so every name is then traced as missing.
                var weighted = __instance._weightedDarkAbility?.components ?? Array.Empty<Characters.Abilities.Darks.WeightedDarkAbility>();
                foreach (var name in names)
                {
                    // Takes the first entry whose key has that name; a name listed twice yields
                    // two copies.
                    var original = weighted.FirstOrDefault(w => w != null && w.key != null && w.key.name == name)?.key;
                    if (original == null)
                    {
                        CoopTrace.Write("dark-ability-missing", CoopWorld.CurrentRoom(), -1,
                            CoopTrace.NameOf(__instance._owner), name);
                        continue;
                    }
                    var copy = UnityEngine.Object.Instantiate(original, __instance._owner.attach.transform);
                    // Unity's `Instantiate` appends "(Clone)", so the original name is restored on
                    // the copy.
                    copy.name = original.name;
                    copy.Initialize();
                    list.Add(copy);
                }
                __instance._electedAbilities = list;
                __result = list;
                return false;
            }
        }

        [HarmonyPatch(typeof(Health), nameof(Health.TakeDamage), new[] { typeof(Damage), typeof(double) },
            new[] { ArgumentType.Ref, ArgumentType.Out })]
        public static class UnboundHits
        {
            // Only hits where `TakeDamage` returned false are noted, and only while tracing is on.
            // Exceptions are swallowed so the damage path continues.
            static void Postfix(Health __instance, bool __result, ref Damage damage, ref double dealtDamage)
            {
                if (__result || Current == null || !CoopTrace.On) return;
                try { Current.NoteUnboundHit(__instance.owner, in damage, dealtDamage); }
                catch (Exception) { }
            }
        }

        [HarmonyPatch(typeof(Characters.Movements.Push), nameof(Characters.Movements.Push.Intialize))]
        public static class PushGiven
        {
            /// <summary>
            /// Runs after each `Push.Intialize` and passes the push on if a sync exists.
            /// </summary>
            static void Postfix(Characters.Movements.Push __instance)
            {
                Current?.OnLocalPush(__instance);
            }
        }

        [HarmonyPatch]
        public static class ProjectileSpawns
        {
            static IEnumerable<MethodBase> TargetMethods()
            {
                // A spawner's `Run(IProjectile)` is patched only if that spawner declares it; an
                // inherited `Run` is skipped.
                foreach (var type in new[] { typeof(SpawnBDRandomCharacter), typeof(SpawnRandomEnemy) })
                {
                    var method = AccessTools.Method(type, "Run", new[] { typeof(IProjectile) });
                    if (method != null && method.DeclaringType == type)
                        yield return method;
                }
                var objects = AccessTools.Method(typeof(SpawnObject), "Run", new[] { typeof(IProjectile), typeof(RaycastHit2D) });
                if (objects != null)
                    yield return objects;
            }

            /// <summary>
            /// With no sync, or when unbound, the spawn runs. On a client, player-side owners still
            /// spawn, a `SpawnObject` runs only if `NoteSpawnObjects` returns false, and other
            /// spawners are noted and skipped. On the host, a snapshot of existing characters goes
            /// to the postfix through `__state`.
            /// </summary>
            static bool Prefix(Component __instance, IProjectile projectile, out HashSet<Character> __state)
            {
                __state = null;
                var sync = Current;
                if (sync == null || !sync.Bound)
                {
                    return true;
                }
                var owner = projectile?.owner;
                if (sync.IsClient)
                {
                    if (CoopCopies.IsPlayerSide(owner))
                    {
                        return true;
                    }
                    if (__instance is SpawnObject spawnObject)
                    {
                        return !sync.NoteSpawnObjects(spawnObject);
                    }
                    sync.NoteSpawnPrefabs(__instance);
                    return false;
                }
                if (sync.IsHost)
                {
                    // This is a full-scene scan of active characters, done once before the spawn
                    // and again after it.
                    __state = new HashSet<Character>(UnityEngine.Object.FindObjectsOfType<Character>());
                }
                return true;
            }

            static void Postfix(IProjectile projectile, HashSet<Character> __state)
            {
                var sync = Current;
                if (__state == null || sync == null)
                {
                    return;
                }
                // Each character present after the spawn but not before, other than players and
                // player minions, is reported as a summon by the projectile's owner. Because
                // `__state` is null on clients, this runs only on the host.
                foreach (var character in UnityEngine.Object.FindObjectsOfType<Character>())
                {
                    if (character && !__state.Contains(character) &&
                        character.type != Character.Type.Player && character.type != Character.Type.PlayerMinion)
                    {
                        sync.OnHostSummon(projectile?.owner, character);
                    }
                }
            }
        }

        [HarmonyPatch(typeof(CharacterStatus), nameof(CharacterStatus.Apply))]
        public static class StatusGiven
        {
            static void Postfix(CharacterStatus __instance, Character attacker, CharacterStatus.ApplyInfo applyInfo, bool __result)
            {
                // Forwards only statuses that `Apply` reported as applied, and only when the apply
                // info isn't null.
                if (__result && applyInfo != null)
                {
                    Current?.OnLocalStatus(__instance._character, attacker, applyInfo.kind);
                }
            }
        }

        /// <summary>
        /// The client checks this in `AfterHost` to learn whether the host has cleared the current
        /// room.
        /// </summary>
        static readonly RecentRooms HostCleared = new RecentRooms(8);

        /// <summary>Host: tells the client once per room that the room's waves are over.</summary>
        [HarmonyPatch(typeof(EnemyWaveContainer), "Stop")]
        public static class RoomStopPatch
        {
            static void Postfix(EnemyWaveContainer __instance)
            {
                var sync = Current;
                // Only the current map's own wave container counts; other containers stopping are
                // ignored.
                if (sync == null || !sync.IsHost || __instance != Level.Map.Instance?.waveContainer)
                {
                    return;
                }
                uint room = CoopWorld.CurrentRoom();
                // Room 0 is never announced. Since only the last announced room is kept, stopping
                // twice in room 7 sends one event, but a return to an earlier room would send
                // again.
                if (room == 0 || room == _sentCleared)
                {
                    return;
                }
                _sentCleared = room;
                CoopTrace.Write("room-cleared", room, -1, null, null);
                sync.SendEvent(new EnemyEvent { Kind = EnemyEventKind.RoomCleared }, room);
            }
        }

        /// <summary>The room's reward check waits: on the host until the room has begun or
        /// its own player is in the reward range, on the client until the host cleared the room.</summary>
        [HarmonyPatch(typeof(Map), "CCheckRewardActivating")]
        public static class RewardCheckPatch
        {
            /// <summary>
            /// Set while `RunOwn` creates the real coroutine, so `Prefix` lets that call through
            /// instead of wrapping it again.
            /// </summary>
            static bool _passThrough;

            /// <summary>
            /// Replaces the reward coroutine with a waiting wrapper that runs the original
            /// afterwards. When no sync exists, the original runs unchanged.
            /// </summary>
            static bool Prefix(Map __instance, ref IEnumerator __result)
            {
                if (_passThrough || Current == null)
                {
                    return true;
                }
                __result = Current.IsClient ? AfterHost(__instance) : HostAfterStart(__instance);
                return false;
            }

            static IEnumerator HostAfterStart(Map map)
            {
                double since = Now;
                // Polls once per frame. Losing host status also ends the wait.
                while (map != null && (Current?.IsHost ?? false) && !RoomBegun(map) && !OwnPlayerInRewardRange(map))
                {
                    yield return null;
                }
                if (map == null)
                {
                    yield break;
                }
                // Only holds longer than 1 by `Now` are traced.
                if (Now - since > 1d)
                {
                    CoopTrace.Write("reward-check-held", CoopWorld.CurrentRoom(), -1, null, null, Now - since);
                }
                foreach (var step in RunOwn(map))
                {
                    yield return step;
                }
            }

            /// <summary>
            /// `RunOwn` is lazy, so the flag is set only when the first step is requested. Calling
            /// the coroutine method returns its enumerator at once, so the flag only has to cover
            /// that call; the enumerator is then stepped by hand.
            /// </summary>
            static IEnumerable<object> RunOwn(Map map)
            {
                _passThrough = true;
                IEnumerator own;
                try
                {
                    own = map.CCheckRewardActivating();
                }
                finally
                {
                    _passThrough = false;
                }
                while (own.MoveNext())
                {
                    yield return own.Current;
                }
            }

            static bool OwnPlayerInRewardRange(Map map)
            {
                // No range or no player means not in range.
                var range = map._mapRewardActivatingRange;
                var player = Singleton<Service>.Instance?.levelManager?.player;
                if (range == null || player == null)
                {
                    return false;
                }
                var collider = player.collider;
                if (collider == null)
                {
                    // Without a collider, only the player's position is tested against the range.
                    return range.OverlapPoint(player.transform.position);
                }
                // `Bounds.Intersects` compares axis-aligned boxes, so this can be true when the
                // shapes themselves don't overlap.
                return range.bounds.Intersects(collider.bounds);
            }

            static IEnumerator AfterHost(Map map)
            {
                double since = Now;
                uint room = 0;
                // The client waits frame by frame until the host's clear for the current room
                // arrives. It stops waiting early if the sync goes away, stops being a client, or
                // the world isn't active.
                while (map != null)
                {
                    var sync = Current;
                    if (sync == null || !sync.IsClient)
                    {
                        break;
                    }
                    if (World?.Active != true)
                    {
                        break;
                    }
                    room = CoopWorld.CurrentRoom();
                    if (HostCleared.Contains(room))
                    {
                        break;
                    }
                    yield return null;
                }
                if (map == null)
                {
                    yield break;
                }
                // `room` is the last room read in the loop, and the elapsed time is traced with
                // it.
                CoopTrace.Write("room-finish-allowed", room, -1, null, null, Now - since);
                foreach (var step in RunOwn(map))
                {
                    yield return step;
                }
            }
        }

        /// <summary>
        /// Static, so these sets outlive any single `EnemySync` instance.
        /// </summary>
        static readonly HashSet<Character> LedgerPuppets = new HashSet<Character>();
        static readonly HashSet<AIController> LedgerAis = new HashSet<AIController>();
        static readonly HashSet<BehaviorDesigner.Runtime.Behavior> LedgerTrees = new HashSet<BehaviorDesigner.Runtime.Behavior>();
        static readonly List<(Character enemy, EnemyWave wave)> _roster = new List<(Character, EnemyWave)>();

        [HarmonyPatch(typeof(EnemyWave), "Spawn")]
        public static class WaveSpawnPatch
        {
            static bool Prefix(EnemyWave __instance, out bool __state)
            {
                // Records whether the wave was Ready before `Spawn`, so the postfix can tell a
                // real spawn from a call on an already-cleared wave.
                __state = __instance.state == Wave.State.Ready;
                var sync = Current;
                // Clients skip wave spawning unless the host's state is being applied.
                return sync == null || !sync.IsClient || ApplyingHost;
            }
            static void Postfix(EnemyWave __instance, bool __state)
            {
                // A cleared wave under the current map marks that map as begun, for this side as
                // well as the other.
                if (__instance.state == Wave.State.Cleared && Level.Map.Instance != null &&
                    __instance.transform.IsChildOf(Level.Map.Instance.transform))
                {
                    _begunMap = Level.Map.Instance;
                }
                var sync = Current;
                // only an actual ready-to-cleared spawn, not a no-op call on an
                // already-cleared wave
                if (__state && sync != null && sync.IsHost && __instance.state == Wave.State.Cleared)
                {
                    sync.OnHostWave(__instance);
                }
            }
        }

        static readonly List<Character> CensusBuffer = new List<Character>();
        static readonly HashSet<(uint, string)> UnboundTraced = new HashSet<(uint, string)>();
        static readonly HashSet<string> UnboundDescribed = new HashSet<string>();
        /// <summary>
        /// Looked up once by reflection. It is null if `Push` has no field named "onEnd".
        /// </summary>
        static readonly FieldInfo OnEndField = AccessTools.Field(typeof(Characters.Movements.Push), "onEnd");
        static readonly object Key = new object();
        static readonly Dictionary<Type, FieldInfo[]> PrefabFieldCache = new Dictionary<Type, FieldInfo[]>();
        static readonly List<Characters.AI.Behaviours.Behaviour> HoldKeys = new List<Characters.AI.Behaviours.Behaviour>();
        static readonly HashSet<string> StatusFailures = new HashSet<string>();
        static readonly object HostHold = new object();
    }
}
