/*
 * Shares slow motions between co-op players and applies them to the enemies this game has bound.
 * This player's effects go through Send, which stamps them with the current room, broadcasts them
 * and applies them here. Effects from other players arrive through OnMessage, which drops any
 * meant for another room and then uses the same Apply. Apply and Tick keep _table, which times
 * each effect, in step with _slows, which records the enemies each effect is attached to. Both
 * methods clear everything once the map object changes. The Harmony patches share the static
 * Current, Sources and OperationOwner.Current.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Characters;
using DamageInsight.Coop.Net;
using DamageInsight.Recording;
using HarmonyLib;
using Level;
using Services;
using Singletons;
using UnityEngine;

namespace DamageInsight.Coop
{
    // Sends each time effect a player starts to the other players, and slows
    // every bound enemy by it for as long as it runs.
    internal sealed partial class CoopTimeEffects
    {
        /// <summary>
        /// TimedSlowMotion lets World effects run as the game does them, sends Local ones to
        /// everyone, and drops Copy ones.
        /// </summary>
        internal enum Side { World = 0, Local = 1, Copy = 2 }

        /// <summary>
        /// Each Slow instance is itself the key passed to AttachTimeScale, so each effect is
        /// attached and detached on a chronometer apart from the others and from the game's own
        /// keys.
        /// </summary>
        private sealed class Slow
        {
            public float Scale;  // what this slow motion asks for
            /// <summary>
            /// Enemies this slow has been attached to. AttachNew adds to it and End detaches from
            /// each one, checking every entry for null and for a master chronometer first.
            /// </summary>
            public readonly HashSet<Character> On = new HashSet<Character>();
        }

        // Who each slow motion is on, by its effect key. When one asks for a
        // different scale, the enemies it is on are given the new one.
        private readonly Dictionary<uint, Slow> _slows = new Dictionary<uint, Slow>();

        private readonly DamageInsight.Coop.Net.CoopSession _session;
        /// <summary>
        /// Reused for every outgoing message and reset before each write.
        /// </summary>
        private readonly DamageInsight.Coop.Net.NetWriter _writer = new DamageInsight.Coop.Net.NetWriter(32);
        /// <summary>
        /// Times each effect by key, and its Set, Expire and Remove results decide when an entry in
        /// _slows is ended.
        /// </summary>
        private readonly TimeEffectTable _table = new TimeEffectTable();
        /// <summary>
        /// Scratch list for ClearAll, reused between calls.
        /// </summary>
        private readonly List<uint> _keys = new List<uint>();
        /// <summary>
        /// The map seen by the last Apply or Tick; a different Map.Instance means a new level.
        /// </summary>
        private Map _map;

        /// <summary>
        /// Becomes Current for the static patches and takes TimeEffect messages. On the host,
        /// relaying is also switched on for this message type.
        /// </summary>
        public CoopTimeEffects(DamageInsight.Coop.Net.CoopSession session)
        {
            _session = session;
            Current = this;
            session.RegisterHandler(MessageType.TimeEffect, OnMessage);
            if (session.IsHost) session.SetRelay(MessageType.TimeEffect, true);
        }

        internal static CoopTimeEffects Current { get; private set; }

        /// <summary>
        /// Ends every slow on the enemies and forgets held sources. Current is cleared only if no
        /// newer instance has replaced it.
        /// </summary>
        public void Dispose()
        {
            ClearAll("session end");
            Sources.Clear();
            if (Current == this) Current = null;
        }

        private static double Now => Time.realtimeSinceStartupAsDouble;

        /// <summary>
        /// Combines the local slot with the identity hash of the source object, so the same object
        /// gives the same key on every call whatever its own GetHashCode does. Tick's trace reads
        /// the slot back from the key's top eight bits.
        /// </summary>
        internal uint KeyOf(object source)
        {
            return TimeEffect.KeyFor(
                _session.LocalSlot,
                System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(source));
        }

        /// <summary>
        /// Receivers in another room skip the effect because of the room stamp. After the broadcast
        /// the effect is applied here as well, with the send count kept only for the trace.
        /// </summary>
        internal void Send(uint key, float scale, float seconds, string source)
        {
            var e = new TimeEffect
            {
                Room = CoopWorld.CurrentRoom(),
                Key = key,
                Scale = scale,
                Seconds = seconds,
            };
            _writer.Reset();
            TimeEffectMessages.Write(_writer, e);
            int copies = _session.Broadcast(MessageType.TimeEffect, _writer, Delivery.Reliable);
            CoopTrace.Write("time-effect-sent", e.Room, name: source,
                what: $"{key:x8} x{scale:0.###} " + (e.Ends ? "end" : e.UntilEnded ? "until ended" : seconds.ToString("0.00") + " s") + $" to {copies}",
                amount: scale, after: seconds, slot: _session.LocalSlot);
            Apply(e, Now);
        }

        private void OnMessage(GameMessage message, NetReader payload)
        {
            // Payloads that fail to read are dropped without a trace row.
            if (!TimeEffectMessages.TryRead(payload, out TimeEffect effect)) return;
            uint local = CoopWorld.CurrentRoom();
            // Effects from another room are only traced, never applied.
            if (effect.Room != local)
            {
                CoopTrace.Write("time-effect-skipped", local,
                    what: $"{effect.Key:x8} for room {effect.Room:x8}", slot: message.FromSlot);
                return;
            }
            Apply(effect, Now);
        }

        private void Apply(TimeEffect effect, double now)
        {
            // Compares references through object, and drops every effect of the old map before the
            // new one is stored.
            if ((object)Map.Instance != _map) ClearAll("room change");
            _map = Map.Instance;
            // A false result from Set ends the effect in both the table and _slows. Otherwise the
            // slow is created, or its scale is updated.
            if (!_table.Set(effect, now)) End(effect.Key);
            else
            {
                if (!_slows.TryGetValue(effect.Key, out Slow slow))
                {
                    slow = new Slow { Scale = effect.Scale };
                    _slows[effect.Key] = slow;
                }
                else if (slow.Scale != effect.Scale)
                {
                    // A changed scale, say 0.5 to 0.3 under the same key, is attached again with
                    // the same Slow key on every enemy already held, because AttachNew skips
                    // those.
                    slow.Scale = effect.Scale;
                    foreach (var c in slow.On)
                        if (c != null && c.chronometer?.master != null)
                            c.chronometer.master.AttachTimeScale(slow, slow.Scale);
                }
                // Attaches a new slow to all bound enemies, and each running slow to enemies bound
                // since the last pass.
                AttachNew();
            }
            // Counts enemies after the update, so an ended effect reports 0.
            int holders = _slows.TryGetValue(effect.Key, out Slow s) ? s.On.Count : 0;
            CoopTrace.Write("time-effect-applied", CoopWorld.CurrentRoom(),
                what: $"{effect.Key:x8} x{effect.Scale:0.###} "
                    + (effect.Ends ? "end" : effect.UntilEnded ? "until ended" : effect.Seconds.ToString("0.00") + " s")
                    + $" on {holders} enemies",
                amount: effect.Scale, before: double.NaN, after: effect.Seconds, slot: effect.SourceSlot);
        }

        /// <summary>
        /// Takes the current time, ends effects whose time has run out, and attaches running ones
        /// to newly bound enemies.
        /// </summary>
        public void Tick(double now)
        {
            // A new level ends every effect of the old one.
            if ((object)Map.Instance != _map)
            {
                ClearAll("room change");
                _map = Map.Instance;
            }
            // Apply always creates a slow whenever Set keeps a key, so an empty _slows leaves
            // nothing to expire or attach.
            if (_slows.Count == 0) return;
            // Each expired key is fully ended, and its trace slot is the key's top byte.
            foreach (uint key in _table.Expire(now))
            {
                End(key);
                CoopTrace.Write("time-effect-expired", CoopWorld.CurrentRoom(),
                    what: $"{key:x8}", slot: (int)(key >> 24));
            }
            AttachNew();
        }

        // Enemies bound while a slow motion runs get it too.
        private void AttachNew()
        {
            // Only enemies EnemySync has bound are considered, and without EnemySync nothing is
            // attached.
            var characters = EnemySync.Current?.BoundCharacters;
            if (characters == null || _slows.Count == 0) return;
            foreach (var c in characters)
            {
                if (!Slows(c)) continue;
                foreach (var slow in _slows.Values)
                {
                    // HashSet.Add returns false when an enemy already has this slow, so each enemy
                    // and slow pair is attached once.
                    if (!slow.On.Add(c)) continue;
                    c.chronometer.master.AttachTimeScale(slow, slow.Scale);
                }
            }
        }

        /// <summary>
        /// Player-side characters, copies and characters without a master chronometer are never
        /// slowed.
        /// </summary>
        private static bool Slows(Character c)
        {
            return c != null && !CoopCopies.IsPlayerSide(c) && !CoopCopies.IsCopy(c)
                && c.chronometer?.master != null;
        }

        /// <summary>
        /// Removes the key from the table even when no slow exists for it. It then detaches the
        /// Slow key from each held enemy that still has a chronometer.
        /// </summary>
        private void End(uint key)
        {
            _table.Remove(key);
            if (!_slows.TryGetValue(key, out Slow slow)) return;
            _slows.Remove(key);
            foreach (var c in slow.On)
                if (c != null && c.chronometer?.master != null)
                    c.chronometer.master.DetachTimeScale(slow);
        }

        /// <summary>
        /// Keys are copied to _keys first because End removes from _slows, which cannot change
        /// while being enumerated. The table is cleared afterwards for any entries left without a
        /// slow.
        /// </summary>
        private void ClearAll(string why)
        {
            if (_slows.Count == 0 && _table.Count == 0) return;
            _keys.Clear();
            _keys.AddRange(_slows.Keys);
            foreach (uint key in _keys) End(key);
            _table.Clear();
            CoopTrace.Write("time-effect-cleared", CoopWorld.CurrentRoom(),
                what: why + ", " + _keys.Count + " effects");
        }

        /// <summary>
        /// Null when the service or its level manager is missing.
        /// </summary>
        private static Character LocalPlayer => Singleton<Service>.Instance?.levelManager?.player;

        // Whose side an effect's owner is on: this player's, another
        // player's (their own character or one of their copies), or the world's.
        internal static Side SideOf(Character owner)
        {
            // Checks run in order: a copy's character is Copy before its type is looked at, and a
            // player-type owner is Local only if it is the very object the level manager holds.
            // Any other owner is judged by the character PlayerBehind returns, and is World when
            // that is null.
            if (owner == null) return Side.World;
            if (CoopCopies.BelongsToCopy(owner)) return Side.Copy;
            if (owner.type == Character.Type.Player)
                return (object)owner == (object)LocalPlayer ? Side.Local : Side.Copy;
            Character player = CoopCopies.PlayerBehind(owner);
            if (player == null) return Side.World;
            if (player.type != Character.Type.Player) return Side.Copy;
            return (object)player == (object)LocalPlayer ? Side.Local : Side.Copy;
        }

        /// <summary>
        /// True only while an instance exists and the co-op world is active.
        /// </summary>
        private static bool InCoop => Current != null && (CoopWorld.Current?.Active ?? false);

        // Held effects by their source: the effect key, the scale their
        // copies are multiplied by, and whether ending one is sent.
        internal static readonly Dictionary<object, (uint Key, float Scale, bool Send)> Sources
            = new Dictionary<object, (uint, float, bool)>();

        // A held effect on the global chronometer goes through `Global`; on
        // any other one it is multiplied by what its source asked for, and
        // left out where that comes to one.
        [HarmonyPatch(typeof(ChronometerBase), "AttachTimeScale",
            new[] { typeof(object), typeof(float) })]
        internal static partial class HeldSlowMotion
        {
            // Returning false skips the game's attach. With timeScale 2 and a source asking for
            // 0.5, the product is 1.0, within 0.01 of one, so nothing is attached; 0.8 and 0.5
            // give 0.4, which is passed on.
            private static bool Prefix(ChronometerBase __instance, object key, ref float timeScale)
            {
                // Only these two key types count as held effects, and any other key goes through
                // unchanged.
                var held = key is Characters.Abilities.Customs.FighterPassive
                    || key is Characters.Abilities.ModifyTimeScale.Instance;
                if (!held) return true;
                try
                {
                    if (__instance == Chronometer.global) return Global(key, timeScale);
                    // A held key with no registered source attaches unchanged.
                    if (!Sources.TryGetValue(key, out var source)) return true;
                    float scaled = timeScale * source.Scale;
                    if (Math.Abs(scaled - 1f) < 0.01f) return false;
                    timeScale = scaled;
                    return true;
                }
                catch (Exception e) { Plugin.Log.LogWarning("[Coop] slow motion: " + e.Message); }
                // After an exception the game's attach still runs, with the scale it was given.
                return true;
            }
        }

        // When a held effect on the global chronometer ends, its copies end too.
        [HarmonyPatch(typeof(ChronometerBase), "DetachTimeScale")]
        internal static class HeldSlowMotionEnds
        {
            /// <summary>
            /// The source is removed before sending, so a second detach of the same key sends
            /// nothing.
            /// </summary>
            private static void Prefix(ChronometerBase __instance, object key)
            {
                // Quick exit when nothing is held.
                if (Sources.Count == 0) return;
                if (__instance != Chronometer.global) return;
                try
                {
                    if (!Sources.TryGetValue(key, out var source)) return;
                    Sources.Remove(key);
                    // Reuses the stored key so receivers match it to the effect they hold, sending
                    // scale 1 and 0 seconds.
                    if (source.Send) CoopTimeEffects.Current?.Send(source.Key, 1f, 0f, key.GetType().Name);
                }
                catch (Exception e) { Plugin.Log.LogWarning("[Coop] slow motion end: " + e.Message); }
            }
        }

        // A timed slow motion of the global chronometer started by an
        // operation: this player's own is sent to everyone, another
        // player's is left to the message that brings it.
        [HarmonyPatch(typeof(ChronometerBase), "AttachTimeScale",
            new[] { typeof(object), typeof(float), typeof(float) })]
        internal static class TimedSlowMotion
        {
            // Returning false stops the game slowing the global chronometer, and a Local effect
            // reaches enemies through Send and Apply instead.
            private static bool Prefix(ChronometerBase __instance, object key, float timeScale, float duration)
            {
                // Other key types, other chronometers, and calls outside any tracked operation run
                // as the game does them.
                if (!(key is Characters.Operations.ChronoInfo) || __instance != Chronometer.global
                    || OperationOwner.Current == null) return true;
                try
                {
                    if (!InCoop) return true;
                    Character owner = OperationOwner.Current;
                    Side side = SideOf(owner);
                    if (side == Side.World) return true;
                    // Duration is sent as at least 0.01 s, so a duration of 0 goes out as 0.01.
                    if (side == Side.Local)
                        Current.Send(Current.KeyOf(key), timeScale, Math.Max(0.01f, duration),
                            "ChronoInfo of " + CoopTrace.NameOf(owner));
                    // Copy effects are skipped here because the owning player's own message brings
                    // them.
                    return false;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("[Coop] slow motion (operation): " + e.Message);
                    // On any error the game's own slow runs.
                    return true;
                }
            }
        }

        // The character whose attack is running, while it runs.
        [HarmonyPatch]
        internal static class OperationOwner
        {
            /// <summary>
            /// Set by the prefixes below and read by TimedSlowMotion; it is null outside any
            /// patched call.
            /// </summary>
            internal static Character Current;

            /// <summary>
            /// Each listed method's first argument is taken as the running character.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods()
            {
                var one = new[] { typeof(Character) };
                var two = new[] { typeof(Character), typeof(Character) };
                yield return AccessTools.Method(typeof(Characters.Operations.Attack.BoundsAttackInfo), "ApplyChrono", one);
                yield return AccessTools.Method(typeof(Characters.Operations.Attack.BoundsAttackInfo), "ApplyChrono", two);
                yield return AccessTools.Method(typeof(Characters.Operations.Attack.CastAttackInfo), "ApplyChrono", one);
                yield return AccessTools.Method(typeof(Characters.Operations.Attack.CastAttackInfo), "ApplyChrono", two);
                yield return AccessTools.Method(typeof(Characters.Operations.Attack.GlobalAttack), "Attack",
                    new[] { typeof(Character), typeof(List<Character>) });
                yield return AccessTools.Method(typeof(Characters.Operations.Attack.InstantAttack), "Run", one);
                yield return AccessTools.Method(typeof(Characters.Operations.Attack.PlayerAttack), "Attack", one);
                yield return AccessTools.Method(typeof(Characters.Operations.Attack.RingAttack), "Detect", one);
            }

            /// <summary>
            /// Saves the previous owner in __state so a nested call gives back the outer owner,
            /// like a stack.
            /// </summary>
            private static void Prefix(Character __0, out Character __state)
            {
                __state = Current;
                Current = __0;
            }

            /// <summary>
            /// A finalizer runs even when the method throws, so the owner is never left set after
            /// the call.
            /// </summary>
            private static void Finalizer(Character __state)
            {
                Current = __state;
            }
        }

        // A time scale operation belongs to its target unless a player-side
        // character is already running it.
        [HarmonyPatch(typeof(Characters.Operations.ModifyTimeScale), "Run", new[] { typeof(Character) })]
        internal static class TimeScaleOperationOwner
        {
            // With no owner set, or one that is not player-side, the target becomes the owner.
            private static void Prefix(Character target, out Character __state)
            {
                __state = OperationOwner.Current;
                Character owner = OperationOwner.Current;
                if (owner == null || !CoopCopies.IsPlayerSide(owner))
                    OperationOwner.Current = target;
            }

            // Restores the owner saved on entry, even after an exception.
            private static void Finalizer(Character __state)
            {
                OperationOwner.Current = __state;
            }
        }
    }
}
