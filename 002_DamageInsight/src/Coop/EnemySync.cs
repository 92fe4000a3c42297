/*
 * Keeps co-op rooms in step by turning host-side monster happenings into messages and replaying
 * them on the other side. The host sends boss-part calls and dark-elite upgrades as events keyed
 * by the enemy's net id from _ids. Clients play them back on the same enemy, activating it or
 * holding the event first when it is not yet active. Clients also remove their own copies of
 * summons whose prefab the host shares, and send their knockbacks and smashes to the host, which
 * replays them. A periodic census and an unbound-hit log trace enemies missing from _ids; _map and
 * _room scope all of this to the current room.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using DamageInsight.Coop.Net;
using DamageInsight.Patches;
using UnityEngine;

namespace DamageInsight.Coop
{
    /// <summary>
    /// Keeps the monsters of a co-op room in step between the host and its clients.
    /// </summary>
    internal sealed partial class EnemySync
    {
        private readonly CoopSession _session;
        /// <summary>
        /// Maps a player slot to that player's character; OnPush uses it to pick the carrier of a
        /// client's push from the sender's slot.
        /// </summary>
        private readonly Func<int, Characters.Character> _avatarOf;
        /// <summary>
        /// Maps a character to its player slot; OnHostOperations sends the result as TargetSlot and
        /// treats anything outside 0..254 as no target.
        /// </summary>
        private readonly Func<Characters.Character, int> _slotOf;
        /// <summary>
        /// Maps a TargetSlot back to a player character, so PlayPartCall can aim a boss part at the
        /// same player the host's boss was targeting.
        /// </summary>
        private readonly Func<int, Characters.Character> _playerOf;

        private Level.Map _map;
        /// <summary>
        /// Id of the current room; incoming pushes for another room are dropped, and Census does
        /// nothing while it is 0.
        /// </summary>
        private uint _room;
        private double _nextSnapshot;
        private readonly HostTargeting _targeting;
        public const float SnapshotRate = 20f;

        public const float FinishWindow = 0.25f;
        public const ushort SummonFlag = 0x4000;
        public const double OwnMovesGrace = 0.5;
        public const double OwnMovesLongest = 15;

        public static EnemySync Current { get; private set; }

        public int SnapshotsSent;
        public int SnapshotsReceived;
        public int EventsSent;
        public int EventsPlayed;
        public int HitsSent;
        public int HitsApplied;
        public int Deaths;
        public int KillsCredited;

        /// <summary>
        /// The room the host has last sent as cleared; static, and compared with _room so the host
        /// knows when to start the census warning.
        /// </summary>
        private static uint _sentCleared;
        private double _nextDeadLook;
        private double _nextTreeLook;
        private double _nextBossSample;
        private static Level.Map _ledgerMap;
        private static Level.Map _rosterMap;
        private static Level.Map _begunMap;
        private Level.Map _doorsMap;
        private static bool _applyingTrap;
        private static int s_sharedKillFailuresLogged;

        internal const string MonsterHint = "|monster";
        public const double ShownWait = 0.5;
        public const double LockGrace = 1;
        public const double LockRetry = 0.5;
        public const double ShownGrace = 1;
        public const byte NobodysKill = 255;

        // ================================================================ plumbing

        private bool _applying;
        internal static Characters.Character HostDarkSummoner;
        /// <summary>
        /// While set on this thread, ClientAttach lets every character attach, so a summon made on
        /// the host's behalf is not removed as a stray.
        /// </summary>
        [ThreadStatic] private static bool s_applyingHostSummon;
        [ThreadStatic] private static Characters.Character SummonerHint;

        private bool _replaying;

        // ============================================================= boss parts

        internal void OnHostPartCall(Characters.Character enemy, string key, byte arg)
        {
            // Only the host sends, and only for an enemy that already has a net id; otherwise the
            // client could not find it.
            if (!IsHost || _map == null || enemy == null || !_ids.TryGetValue(enemy, out ushort id)) return;
            CoopTrace.Write("call", _room, id, CoopTrace.NameOf(enemy), $"{key} {arg}");
            SendEvent(new EnemyEvent { Kind = EnemyEventKind.Call, NetId = id, ActionPath = key, Extra = arg }, 0);
        }

        internal bool OnHostOperations(Characters.Operations.OperationInfos list, Characters.Character owner, string key)
        {
            // Returns false, letting the caller go on as usual, for anything that is not a bound
            // boss part on the host.
            if (!IsHost || _map == null || list == null || owner == null || !IsBossPart(owner)
                || !_ids.TryGetValue(owner, out ushort id)) return false;
            if (owner.name.StartsWith("Emperor_Renewal", StringComparison.Ordinal)) return false;
            // The action is sent as a transform path below the map, so an operation list outside
            // the map cannot be named on the client; only "ops:" keys are traced then.
            if (!list.transform.IsChildOf(_map.transform))
            {
                if (key == "ops:")
                    CoopTrace.Write("call-unbound", _room, id, CoopTrace.NameOf(owner), key + list.name + " (not below the map)");
                return false;
            }
            // For example, key "ops:" and a list two levels under the map become
            // "ops:Parent/List", which BossParts.Play resolves against the client's map.
            var path = key + BossParts.PathBelow(list.transform, _map.transform);
            var target = CoopTargeting.TargetOf(owner);
            var slot = target != null ? _slotOf(target) : -1;
            CoopTrace.Write("call", _room, id, CoopTrace.NameOf(owner), path, double.NaN, double.NaN, double.NaN, slot);
            SendEvent(new EnemyEvent { Kind = EnemyEventKind.Call, NetId = id, ActionPath = path,
                TargetSlot = slot >= 0 && slot < 255 ? (byte)slot : (byte)255 }, 0);
            return true;
        }

        private void PlayPartCall(EnemyEvent e)
        {
            var enemy = EnemyOf(e.NetId);
            // An enemy that is alive but not yet active here is first activated the way the host
            // did, so the call is not lost while it waits to appear.
            if (enemy != null && !enemy.health.dead && !enemy.gameObject.activeInHierarchy)
                ActivateLikeHost(e.NetId, enemy, true, 0);
            if (enemy == null || !enemy.gameObject.activeInHierarchy)
            {
                CoopTrace.Write("call-skipped", _room, e.NetId, CoopTrace.NameOf(enemy), e.ActionPath + (enemy == null ? " no such enemy" : ""));
                return;
            }
            if (e.TargetSlot != 255) CoopTargeting.SetTarget(enemy, _playerOf(e.TargetSlot));
            string error;
            // A null result means the call was found and played; any exception becomes the error
            // text, so a bad path is traced as call-not-found instead of breaking the receive
            // loop.
            try { error = BossParts.Play(enemy, e.ActionPath, e.Extra, _map != null ? _map.transform : null); }
            catch (Exception ex) { error = ex.GetType().Name + ": " + ex.Message; }
            // For Emperor.Anim the extra byte is added to the trace, since it carries the call's
            // argument.
            var detail = error != null ? $"{e.ActionPath} ({error})"
                : e.ActionPath == "Emperor.Anim" ? $"{e.ActionPath} {e.Extra}" : e.ActionPath;
            CoopTrace.Write(error == null ? "call-played" : "call-not-found", _room, e.NetId, CoopTrace.NameOf(enemy), detail,
                double.NaN, double.NaN, double.NaN, e.TargetSlot != 255 ? e.TargetSlot : -1);
        }

        // ================================================================ strays

        /// <summary>The prefab's name, without the " (number)" the game gives a copy.</summary>
        internal static string PrefabName(Characters.Character character) => character == null
            ? "" : CopySuffix.Replace(character.name ?? "", "").Trim();

        private static void NoteSharedSummon(Characters.Character summoned)
        {
            var name = PrefabName(summoned);
            // At most 400 names are kept; a prefab seen after that is never listed, so its client
            // copies are allowed to attach.
            if (name.Length > 0 && SharedSummonNames.Count < 400) SharedSummonNames.Add(name);
        }

        /// <summary>
        /// Returns true to let a character attach on this client and false when it was removed as a
        /// stray.
        /// </summary>
        private static bool ClientAttach(Characters.Character character, string where)
        {
            var sync = Current;
            // Only a bound client filters; the host, an unbound client, or a summon being made on
            // the host's behalf always lets the character through.
            if (sync == null || !sync.IsClient || !sync.Bound || s_applyingHostSummon || character == null) return true;
            if (character.type is Characters.Character.Type.Player or Characters.Character.Type.PlayerMinion) return true;
            // Player-side characters and any that already have a net id are never strays.
            if (CoopCopies.IsPlayerSide(character) || sync._ids.ContainsKey(character)) return true;
            var prefab = PrefabName(character);
            // A prefab the host has never shared is client-only, so it stays; it is traced once
            // per prefab name, up to 300 names.
            if (!SharedSummonNames.Contains(prefab))
            {
                if (ClientAttachTraced.Count < 300 && ClientAttachTraced.Add(prefab))
                    CoopTrace.Write("client-attach", sync._room, -1, CoopTrace.NameOf(character), where);
                return true;
            }
            CoopTrace.Write("stray-removed", sync._room, -1, CoopTrace.NameOf(character), where);
            // The host makes this prefab itself, so the client's own copy is removed: pooled ones
            // go back to the pool, others are queued for HideStrays. A failure is only logged, and
            // the character is still refused.
            try
            {
                var pool = character.GetComponent<PoolObject>();
                if (pool != null) pool.Despawn();
                else sync._straysToHide.Add(character);
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"[Coop] a client-made {prefab} stays: {ex.Message}"); }
            return false;
        }

        /// <summary>
        /// Deactivates the queued strays; one that received a net id since it was queued is left
        /// on, because the host now owns it.
        /// </summary>
        private void HideStrays()
        {
            if (_straysToHide.Count == 0) return;
            foreach (var stray in _straysToHide)
            {
                try
                {
                    if (stray != null && stray.gameObject.activeSelf && !_ids.ContainsKey(stray)) stray.gameObject.SetActive(false);
                }
                catch (Exception ex) { Plugin.Log.LogWarning($"[Coop] a client-made stray stays on: {ex.Message}"); }
            }
            // The queue is cleared after one pass, so each stray is tried once.
            _straysToHide.Clear();
        }

        private static bool SafeAttach(Characters.Character character, string where)
        {
            // If the check itself throws, the error is reported and the character is allowed to
            // attach.
            try { return ClientAttach(character, where); }
            catch (Exception ex) { Guard.Report("Co-op client strays", ex); return true; }
        }

        public const double SummonWait = 1.5;

        // ============================================================ dark elites

        private void OnHostDarkElite(Characters.Character enemy, IEnumerable<Characters.Abilities.Darks.DarkAbility> abilities)
        {
            // Host-only; an enemy without a net id cannot be named to clients, so it is traced as
            // unbound instead.
            if (!IsHost || _map == null || enemy == null) return;
            if (!_ids.TryGetValue(enemy, out ushort id))
            {
                CoopTrace.Write("dark-elite-unbound", _room, -1, CoopTrace.NameOf(enemy));
                return;
            }
            // Ability names are joined with '|', skipping nulls; PlayDarkElite splits them the
            // same way to compare with what it made.
            var names = string.Join("|", (abilities ?? Enumerable.Empty<Characters.Abilities.Darks.DarkAbility>())
                .Where(a => a != null).Select(a => a.name));
            // The host's hard-mode level, 0 when there is no manager, is clamped to a byte: 300 is
            // sent as 255 and -1 as 0.
            var hostLevel = Hardmode.HardmodeManager.Instance?.currentLevel ?? 0;
            CoopTrace.Write("dark-elite", _room, id, CoopTrace.NameOf(enemy), names, hostLevel);
            SendEvent(new EnemyEvent { Kind = EnemyEventKind.DarkElite, NetId = id, ActionPath = names,
                Extra = (byte)Math.Max(0, Math.Min(255, hostLevel)) }, 0);
        }

        /// <summary>
        /// Seconds a client holds a dark-elite event for an enemy that is not yet active before
        /// activating it itself.
        /// </summary>
        public const double DarkEliteWait = 3.0;

        private void PlayDarkElite(EnemyEvent e)
        {
            var enemy = EnemyOf(e.NetId);
            // A missing or dead enemy drops the event and its wait entry, so nothing is held
            // forever.
            if (enemy == null || enemy.health == null || enemy.health.dead)
            {
                _darkEliteWaits.Remove(e);
                CoopTrace.Write("dark-elite-missing", _room, e.NetId, CoopTrace.NameOf(enemy), enemy == null ? WhyMissing(e.NetId) : "dead");
                return;
            }

            if (!enemy.gameObject.activeInHierarchy)
            {
                // The first try is remembered per event, and the event is held again for 0.1 s.
                // Arriving at Now = 10, it is retried at about 10.1, 10.2 and so on until Now
                // reaches 13, when the enemy is activated.
                if (!_darkEliteWaits.TryGetValue(e, out double first)) _darkEliteWaits[e] = first = Now;
                if (Now - first < DarkEliteWait)
                {
                    _held.Add((Now + 0.1, e));
                    return;
                }
                ActivateLikeHost(e.NetId, enemy, true, 0);
            }
            _darkEliteWaits.Remove(e);
            // An enemy that already has an attacher has been made dark once, so a second set of
            // abilities is not added.
            if (enemy.GetComponentInChildren<Characters.Abilities.Darks.DarkAbilityAttacher>(true) != null)
            {
                CoopTrace.Write("dark-elite-twice", _room, e.NetId, CoopTrace.NameOf(enemy));
                return;
            }

            var constructors = Level.DarkEnemySelector.instance != null ? Level.DarkEnemySelector.instance._constructors : null;
            if (constructors == null || constructors.Length == 0)
            {
                CoopTrace.Write("dark-elite-failed", _room, e.NetId, CoopTrace.NameOf(enemy), "no constructors");
                return;
            }
            // The host level picks the constructor, clamped to the last one: Extra 5 with three
            // constructors uses index 2.
            var constructor = constructors[Math.Min(e.Extra, constructors.Length - 1)];
            var names = (e.ActionPath ?? "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
            if (!constructor.Provide(enemy))
            {
                CoopTrace.Write("dark-elite-failed", _room, e.NetId, CoopTrace.NameOf(enemy), "Provide");
                return;
            }
            var attacher = enemy.GetComponentInChildren<Characters.Abilities.Darks.DarkAbilityAttacher>(true);
            if (attacher != null && attacher._darkAbilityContainer != null)
                HostAbilities[attacher._darkAbilityContainer] = names;
            var dark = enemy.GetComponent<Characters.Abilities.Darks.DarkEnemy>();
            // A DarkEnemy plays its intro; otherwise the attacher is attached directly.
            if (dark != null) dark.RunIntro();
            else attacher?.Attach();
            NoteDarkAbilityPrefabs(attacher);
            // The abilities actually made here are compared with the host's list; a mismatch
            // traces both lists as dark-elite-differs.
            var applied = attacher != null && attacher._abilities != null
                ? string.Join("|", attacher._abilities.Where(a => a != null).Select(a => a.name)) : "";
            CoopTrace.Write(applied == e.ActionPath ? "dark-elite-applied" : "dark-elite-differs",
                _room, e.NetId, CoopTrace.NameOf(enemy), applied == e.ActionPath ? applied : $"host {e.ActionPath}, here {applied}", e.Extra);
        }

        /// <summary>
        /// Collects every character prefab a dark ability can spawn into _spawnPrefabs, keyed by
        /// Loadout.GearName of its name; a later prefab with the same key replaces the earlier one.
        /// </summary>
        private void NoteDarkAbilityPrefabs(Characters.Abilities.Darks.DarkAbilityAttacher attacher)
        {
            if (attacher?._abilities == null) return;
            foreach (var ability in attacher._abilities)
            {
                if (ability?._abilityComponents == null) continue;
                foreach (var component in ability._abilityComponents)
                {
                    // Each component's "ability" property is read by reflection; components
                    // without one are skipped.
                    var action = component?.GetType().GetProperty("ability")?.GetValue(component);
                    if (action == null) continue;
                    // Walks the type and its base types with DeclaredOnly, so private fields of
                    // base classes are read and each field is visited once.
                    for (var type = action.GetType(); type != null && type != typeof(object); type = type.BaseType)
                    foreach (var field in type.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
                        | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly))
                    {
                        var value = field.GetValue(action);
                        if (value is Characters.Character one && one != null) _spawnPrefabs[Loadout.GearName(one.name)] = one;
                        else if (value is Characters.Character[] many)
                            foreach (var each in many)
                                if (each != null) _spawnPrefabs[Loadout.GearName(each.name)] = each;
                    }
                }
            }
        }

        // ============================================================== the census

        private const double CensusSeconds = 10;
        private const double CensusRepeatSeconds = 60;
        private double _nextCensus;
        private double _lastCensusWrite;
        private uint _censusWarnedRoom;

        /// <summary>
        /// Counts the room's live enemy-side characters, bound and unbound, as a trace line every ten seconds, and
        /// warns once per room when the host has said the room is clear but unbound ones are still alive.
        /// </summary>
        private void Census(double now)
        {
            if (_map == null || _room == 0 || now < _nextCensus) return;
            _nextCensus = now + CensusSeconds;
            // The host checks its own cleared room, a client checks HostCleared; either way the
            // warning is considered only once per room.
            var shouldWarn = (IsHost ? _sentCleared == _room : HostCleared.Contains(_room)) && _censusWarnedRoom != _room;
            // With tracing off and no warning pending, the map is not scanned at all.
            if (!CoopTrace.On && !shouldWarn) return;

            int known = 0, unknown = 0;
            var byPrefab = new SortedDictionary<string, int>();
            // Only active children are gathered, into a shared buffer that is cleared again after
            // the loop.
            _map.GetComponentsInChildren(false, CensusBuffer);
            foreach (var character in CensusBuffer)
            {
                if (character == null || !character.liveAndActive || character.type is Characters.Character.Type.Trap
                    or Characters.Character.Type.Player or Characters.Character.Type.Dummy or Characters.Character.Type.PlayerMinion) continue;
                // Players' copies and anything belonging to them are not counted as enemies.
                if (CoopCopies.IsPlayerSide(character) || CoopCopies.BelongsToCopy(character)) continue;
                if (_ids.ContainsKey(character)) { known++; continue; }
                unknown++;
                // The key is the traced name, with the type added unless it is TrashMob, so bosses
                // end in "[Boss]".
                var key = CoopTrace.NameOf(character) + (character.type != Characters.Character.Type.TrashMob ? $" [{character.type}]" : "");
                byPrefab[key] = byPrefab.TryGetValue(key, out int count) ? count + 1 : 1;
                // The path of each unbound kind is traced once per room and name, up to 400 pairs.
                if (CoopTrace.On && UnboundTraced.Count < 400 && UnboundTraced.Add((_room, key)))
                    CoopTrace.Write("unbound-origin", _room, -1, key,
                        RemoteAvatar.PathOf(character.transform, _map.transform) + (character.GetComponent<Characters.Monsters.Monster>() != null ? " (pooled)" : ""));
            }
            CensusBuffer.Clear();
            // The eight most numerous kinds, for example "Bat x3, Slime" for three of one and one
            // of another.
            var detail = string.Join(", ", byPrefab.OrderByDescending(p => p.Value).Take(8).Select(p => p.Value > 1 ? $"{p.Key} x{p.Value}" : p.Key));
            var line = $"bound {known}, unbound {unknown}" + (unknown > 0 ? $": {detail}" : "");
            // The census line is written only when it changes or after 60 seconds without a write.
            if (CoopTrace.On && (line != _lastCensus || now - _lastCensusWrite >= CensusRepeatSeconds))
            {
                CoopTrace.Write("census", _room, -1, null, line, known, double.NaN, unknown);
                _lastCensus = line; _lastCensusWrite = now;
            }
            if (shouldWarn && unknown > 0)
            {
                // Unbound bosses alone do not warn; any other kind left alive after the clear
                // does.
                if (byPrefab.Keys.Any(k => !k.EndsWith("[Boss]")))
                {
                    _censusWarnedRoom = _room;
                    Plugin.Log.LogWarning($"[Coop] room cleared, but {unknown} enemy-side character(s) only this game "
                        + $"knows still live here: {detail}");
                    return;
                }
            }
            // The room is marked as checked even without a warning, so later censuses in a cleared
            // room stay quiet.
            if (shouldWarn) _censusWarnedRoom = _room;
        }

        private void NoteUnboundHit(Characters.Character target, in Characters.Damage damage, double dealt)
        {
            if (_map == null || target == null || CoopCopies.IsCopy(target) || CoopCopies.IsPlayerSide(target)) return;
            if (_ids.ContainsKey(target)) return;
            var attacker = damage.attacker.character;
            // Only hits made by a player-side character that does not belong to a copy are noted.
            if (attacker == null || CoopCopies.BelongsToCopy(attacker) || !CoopCopies.IsPlayerSide(attacker)) return;

            var key = CoopTrace.NameOf(target);
            var counterKey = (_room, key);
            // Hits are counted per room and name; past 500 entries the table is emptied and counts
            // restart, so the first three hits may be traced again.
            _unboundHits.TryGetValue(counterKey, out int hitCount);
            _unboundHits[counterKey] = ++hitCount;
            if (_unboundHits.Count > 500) _unboundHits.Clear();
            if (hitCount <= 3) CoopTrace.Write("hit-unbound", _room, -1, key, $"{target.type}", dealt, double.NaN,
                target.health != null ? target.health.currentHealth : double.NaN);

            // Each name is described in the log once, up to 200 names.
            if (UnboundDescribed.Count >= 200 || !UnboundDescribed.Add(key)) return;
            Plugin.Log.LogWarning($"[Coop] this player hit something the host doesn't share: {key} ({target.type}); "
                + $"its parts: {Describe(target)}");
        }

        /// <summary>
        /// Walks from the character up through its parents, listing each transform's component type
        /// names, and stops at the map, which ends the list, or after six entries; entries are
        /// joined with " &lt; ".
        /// </summary>
        private static string Describe(Characters.Character target)
        {
            var found = new List<string>();
            for (var t = target.transform; t != null; t = t.parent)
            {
                if (t.GetComponent<Level.Map>() != null) { found.Add($"[map {t.name}]"); break; }
                var parts = t.GetComponents<MonoBehaviour>().Where(c => c != null).Select(c => c.GetType().Name).Distinct();
                found.Add($"{t.name}: {string.Join(",", parts)}");
                if (found.Count >= 6) break;
            }
            return string.Join(" < ", found);
        }

        // ================================================================ pushes

        /// <summary>
        /// Sends the host a knockback or smash this player put on an enemy: both forces, each with the curve that
        /// decides how far it carries, so the host can replay it as it was.
        /// </summary>
        internal void OnLocalPush(Characters.Movements.Push push)
        {
            var enemy = push._owner;
            var carrier = push._from;
            // Client-only; enemies in _lifeOnly or without a net id are not pushed on the host.
            if (!IsClient || enemy == null || carrier == null || _lifeOnly.Contains(enemy) || !_ids.TryGetValue(enemy, out ushort id)) return;
            // Pushes carried by a copy or by a non-player character are not sent, so each push
            // comes from the player who made it.
            if (CoopCopies.BelongsToCopy(carrier) || !CoopCopies.IsPlayerSide(carrier)) return;
            var message = new EnemyPush { Id = id, Smash = push.smash,
                IgnoreOtherForce = push.ignoreOtherForce, ExpireOnGround = push.expireOnGround };
            // A push holds two forces, each with its own curve; both are copied into the two
            // parts.
            Fill(message.Parts[0], push._force.Item1, push._curve.Item1);
            Fill(message.Parts[1], push._force.Item2, push._curve.Item2);
            // The shared writer is reset before each message so no earlier bytes are sent.
            _writer.Reset();
            EnemyMessages.WritePush(_writer, _room, message);
            _session.Send(0, MessageType.EnemyPush, _writer, Delivery.Reliable);
            CoopTrace.Write("push-sent", _room, id, CoopTrace.NameOf(enemy), push.smash ? "smash" : "knockback",
                (push._force.Item1 + push._force.Item2).magnitude);
        }

        /// <summary>
        /// A null curve sends only the force, leaving the part's curve values as they were.
        /// </summary>
        private static void Fill(PushPart part, Vector2 force, Curve curve)
        {
            part.X = force.x;
            part.Y = force.y;
            if (curve == null) return;
            part.ValueMultiplier = curve._valueMultiplier;
            part.Duration = curve._durationMultiplier;
            var keys = curve._curve != null ? curve._curve.keys : Array.Empty<Keyframe>();
            // Keys are flattened four floats each, as time, value, in tangent and out tangent, up
            // to EnemyPush.MaxKeys: three keyframes give twelve floats.
            int n = Math.Min(keys.Length, EnemyPush.MaxKeys);
            part.Keys = new float[n * 4];
            for (int i = 0; i < n; i++)
            {
                part.Keys[i * 4] = keys[i].time;
                part.Keys[i * 4 + 1] = keys[i].value;
                part.Keys[i * 4 + 2] = keys[i].inTangent;
                part.Keys[i * 4 + 3] = keys[i].outTangent;
            }
        }

        private static Curve CurveOf(PushPart part)
        {
            // A part with no keys and zero multipliers becomes Curve.empty rather than a curve
            // with no keys.
            if (part.Keys.Length == 0 && part.Duration == 0f && part.ValueMultiplier == 0f) return Curve.empty;
            // Rebuilds one keyframe from each group of four floats, in the order Fill wrote them.
            var keys = new Keyframe[part.Keys.Length / 4];
            for (int i = 0; i < keys.Length; i++) keys[i] = new Keyframe(part.Keys[i * 4], part.Keys[i * 4 + 1], part.Keys[i * 4 + 2], part.Keys[i * 4 + 3]);
            return new Curve(new AnimationCurve(keys), part.ValueMultiplier, part.Duration);
        }

        /// <summary>A client's knockback or smash, put on the host's enemy with the client's avatar as its carrier, unless a smash is still running there.</summary>
        private void OnPush(GameMessage message, NetReader payload)
        {
            var push = EnemyMessages.ReadPush(payload, out uint room);
            // Only the host applies pushes, and only for its current room.
            if (!IsHost || room != _room) return;
            var enemy = EnemyOf(push.Id);
            var carrier = _avatarOf(message.FromSlot);
            var outcome = "push-refused";
            // An enemy that is gone, dead, inactive or unable to move, or a sender without an
            // avatar, gets nothing and is traced as refused.
            if (enemy != null && enemy.movement != null && enemy.health != null && !enemy.health.dead
                && enemy.gameObject.activeInHierarchy && carrier != null)
            {
                var target = enemy.movement.push;
                if (target.smash && !target.expired) outcome = "push-kept"; // a smash still running outranks this one
                else
                {
                    // The enemy's own push is rewritten in place with the client's forces and
                    // curves and the sender's avatar as carrier.
                    target._from = carrier;
                    target._force = (new Vector2(push.Parts[0].X, push.Parts[0].Y), new Vector2(push.Parts[1].X, push.Parts[1].Y));
                    target._curve = (CurveOf(push.Parts[0]), CurveOf(push.Parts[1]));
                    target.ignoreOtherForce = push.IgnoreOtherForce;
                    target.expireOnGround = push.ExpireOnGround;
                    // Sets the field held in OnEndField to null on this push before restarting it.
                    OnEndField?.SetValue(target, null);
                    target.smash = push.Smash;
                    // Intialize starts the rewritten push with the client's values.
                    target.Intialize();
                    outcome = "push-applied";
                }
            }
            // The outcome is traced with the sending player's slot.
            CoopTrace.Write(outcome, room, push.Id, CoopTrace.NameOf(enemy), push.Smash ? "smash" : "knockback", double.NaN, double.NaN, double.NaN, message.FromSlot);
        }
    }
}
