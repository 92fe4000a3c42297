using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using BepInEx.Logging;
using Characters;
using Data;
using DamageInsight.Coop.Net;
using Level;
using Level.Objects;
using UnityEngine;
using Services;
using Singletons;

namespace DamageInsight.Coop
{
    /// <summary>
    /// One instance at a time is reached through Current by the Harmony patches below. _source
    /// records what kind of drop is running, so the currency and potion hooks can tell an enemy's
    /// drop, a prop's, a paid-out message and a followed hit apart. It is set by a prefix and
    /// cleared by a finalizer or a finally.
    /// </summary>
    internal sealed class SharedLoot : IDisposable
    {
        private enum Source
        {
            None,       // nothing of the kind is running waiting on this drop
            Enemy,      // an enemy the host also has, dropping for the bullet that killed it
            OwnEnemy,   // an enemy only the guest has, which dropped beside the guest
            Prop,       // a whole prop, wherever it is and whoever hit it
            Told,       // one that came here over the network: paid for, not counted as ours
            Quiet,      // a hit this machine makes that must not answer for itself: never paid for
        }

        internal static SharedLoot Current { get; private set; }

        /// <summary>
        /// Static, so it is filled by the DivineShield patch even before an instance exists.
        /// </summary>
        internal static readonly HashSet<Prop> ShieldProps = new HashSet<Prop>();

        private const float PropReach = 0.4f;
        private const int MaxFollowHits = 64;   // past this is not a prop, it is a mistake somewhere

        private static readonly FieldInfo PropHitListeners = HarmonyLib.AccessTools.Field(typeof(Prop), "onDidHit");

        private readonly CoopSession _session;
        private readonly Func<int, Character> _playerOf;

        private Source _source;
        private readonly List<LootDrop> _collected = new List<LootDrop>();
        private readonly NetWriter _writer = new NetWriter(64);

        // The enemy whose drop is running, as the log names it.
        private string _from = "";

        // The wallet is logged at most every ten seconds, and only when it changed.
        private double _nextWallet;
        private string _wallet = "";

        public SharedLoot(CoopSession session, Func<int, Character> playerOf)
        {
            _session = session;
            _playerOf = playerOf;
            session.RegisterHandler(MessageType.Loot, OnMessage);
            Current = this;
        }

        public void Dispose()
        {
            // Cleared only if still ours, so disposing an older instance never wipes a newer one.
            if (Current == this)
                Current = null;
        }

        private bool Active => _session.State == SessionState.Active && _session.Roster.Count > 1;
        private static LevelManager Levels => Service.Instance?.levelManager;

        public void Tick(double now)
        {
            // Runs only while tracing, at most every ten seconds.
            if (!CoopTrace.On || now < _nextWallet) return;
            _nextWallet = now + 10d;
            if (Data.GameData.Currency.gold == null) return;   // no wallet yet
            var shown = "gold " + Data.GameData.Currency.gold.balance.ToString(CultureInfo.InvariantCulture)
                      + ", dark quartz " + Data.GameData.Currency.darkQuartz.balance.ToString(CultureInfo.InvariantCulture)
                      + ", bones " + Data.GameData.Currency.bone.balance.ToString(CultureInfo.InvariantCulture);
            if (shown == _wallet) return;
            _wallet = shown;
            CoopTrace.Write("wallet", CoopWorld.CurrentRoom(), -1, null, shown,
                Data.GameData.Currency.gold.totalIncome, double.NaN, double.NaN, _session.LocalSlot);
        }

        // Returns false to swallow the drop. On the guest, a drop out of an ENEMY is swallowed: what
        // the host sends instead is that enemy's IDENTICAL drop off its own copy of it, onto a copy
        // the guest has already killed, and counting it locally as well is the doubling. Everything
        // else is counted, and on the host it is also how the guest gets it.
        private bool OnCurrency(Data.GameData.Currency.Type type, int amount, int count, Vector3 position, Vector2 force)
        {
            // A zero count sends nothing and is not swallowed.
            if (!Active || count == 0) return true;       // a drop that made nothing wants no account either
            uint room = CoopWorld.CurrentRoom();

            switch (_source)
            {
                // A payout of a received message counts here but is never sent again; sending it
                // would echo it straight back.
                case Source.Told:
                    return true;

                case Source.Quiet:
                    // What this machine just paid out for a hit it only followed is paid by the
                    // message that asked for the hit.
                    return false;

                case Source.Enemy:
                    if (!_session.IsHost)
                    {
                        CoopTrace.Write("loot-skipped", room, -1, null, type + " of " + _from, amount, double.NaN, double.NaN, -1);
                        return false;
                    }
                    // Positions travel relative to the map, so each machine places them on its own
                    // copy. A drop at (12.5, 3) with the map at (10, 0) is sent as (2.5, 3).
                    Vector3 origin = MapOrigin();
                    var fromEnemy = LootMessage.OfDrop(room, position.x - origin.x, position.y - origin.y,
                        new LootDrop((int)type, amount, count), force.x, force.y);
                    Send(fromEnemy, -1);
                    CoopTrace.Write("loot-sent", room, -1, null, type + " of " + _from, amount, double.NaN, double.NaN, -1);
                    return true;

                // Returns true: the machine that broke the prop keeps its own drops and only tells
                // the others.
                case Source.Prop:
                    // Held until the hit that broke it is over, so ONE message can carry the lot.
                    _collected.Add(new LootDrop((int)type, amount, count));
                    return true;

                default:
                    if (CoopTrace.On)
                        CoopTrace.Write("loot-own", room, -1, null, type + " from "
                            + (_source == Source.OwnEnemy ? _from + " (not synced)" : Caller()), amount, double.NaN, double.NaN, -1);
                    return true;
            }
        }

        private bool OnPotion(Potion potion, Vector3 position)
        {
            if (!Active || _source != Source.Enemy || potion == null) return true;
            uint room = CoopWorld.CurrentRoom();

            if (!_session.IsHost)
            {
                CoopTrace.Write("loot-skipped", room, -1, null, "a healing orb of " + _from, double.NaN, double.NaN, double.NaN, -1);
                return false;
            }

            var common = GameResources.CommonResource.instance;
            // 2 is large and 1 is medium, compared by name. A small orb or any other potion is
            // sent as 0.
            int size = potion.name == common.largePotion?.name ? 2 : potion.name == common.mediumPotion?.name ? 1 : 0;
            Vector3 origin = MapOrigin();
            var message = LootMessage.OfPotion(room, position.x - origin.x, position.y - origin.y, size);
            Send(message, -1);
            CoopTrace.Write("loot-sent", room, -1, null, "healing orb " + size + " of " + _from, double.NaN, double.NaN, double.NaN, -1);
            return true;
        }

        private void EnemyBegins(Character enemy)
        {
            if (!Active || _source != Source.None || enemy == null) return;
            // An enemy the host also has is Enemy. Any other is OwnEnemy and counts only here.
            _source = EnemySync.Current?.IsBound(enemy) == true ? Source.Enemy : Source.OwnEnemy;
            _from = CoopTrace.NameOf(enemy);
        }

        private void EnemyEnds()
        {
            // Only clears an enemy source, so a prop, Told or Quiet state set further up the stack
            // survives a death nested inside it.
            if (_source == Source.Enemy || _source == Source.OwnEnemy) _source = Source.None;
        }

        private bool PropBegins(Prop prop)
        {
            // Only the outermost hit takes the prop. Hits made while anything else is running,
            // including the Quiet hits of FollowProp, are never collected or sent.
            if (!Active || _source != Source.None || prop == null || prop.destroyed) return false;
            if (!Shared(prop)) return false;
            _source = Source.Prop;
            _collected.Clear();
            return true;
        }

        private void PropEnds(Prop prop)
        {
            if (_source != Source.Prop) return;
            _source = Source.None;
            // A hit that did not break the prop sends nothing. The drops left in _collected are
            // cleared by the next PropBegins.
            if (prop == null || !prop.destroyed) return;
            uint room = CoopWorld.CurrentRoom();
            Vector3 origin = MapOrigin();
            Vector3 at = prop.transform.position;
            int amount = 0;
            // The total is only for the log.
            foreach (var d in _collected) amount += d.Amount;
            var message = LootMessage.OfBroken(room, at.x - origin.x, at.y - origin.y, _collected.ToArray());
            Send(message, -1);
            CoopTrace.Write("prop-broken", room, -1, prop.name, _collected.Count + " drops", amount, double.NaN, double.NaN, _session.LocalSlot);
            _collected.Clear();
        }

        // Not every prop is taken here: only one with nothing attached to its breaking or its hits,
        // and one a shield stands on. Anything else keeps breaking on its own.
        private static bool Shared(Prop prop)
        {
            return Plain(prop) || ShieldProps.Contains(prop);
        }

        private static bool Plain(Prop prop)
        {
            // If the onDidHit field cannot be found, only _onDestroy decides.
            return prop._onDestroy == null && (PropHitListeners == null || PropHitListeners.GetValue(prop) == null);
        }

        private static Vector3 MapOrigin()
        {
            return Map.Instance != null ? Map.Instance.transform.position : Vector3.zero;
        }

        // What called for the drop: the first frame outside LevelManager, this class and Harmony.
        private static string Caller()
        {
            // Only feeds the log, so any failure just gives "?".
            try
            {
                // Skips this method's own frame. false means no file or line info is read.
                var frames = new StackTrace(1, false).GetFrames();
                if (frames == null) return "?";
                foreach (var f in frames)
                {
                    var m = f.GetMethod();
                    var declaring = m?.DeclaringType;
                    // The nested patch classes count as this class too.
                    if (declaring == null || declaring == typeof(LevelManager) || declaring == typeof(SharedLoot) || declaring.DeclaringType == typeof(SharedLoot)) continue;
                    var ns = declaring.Namespace;
                    if (ns != null && (ns.StartsWith("HarmonyLib", StringComparison.Ordinal) || ns.StartsWith("MonoMod", StringComparison.Ordinal))) continue;
                    return declaring.Name + "." + m.Name;
                }
            }
            catch { }
            return "?";
        }

        private void Send(in LootMessage message, int except)
        {
            // The message is written once and the same buffer is sent to every slot.
            _writer.Reset();
            LootMessages.Write(_writer, message);
            // A guest only ever talks to the host in slot 0. The host sends to each occupied slot
            // of the four except itself and `except`, the slot it came from.
            if (!_session.IsHost)
            {
                _session.Send(0, MessageType.Loot, _writer, Delivery.Reliable);
                return;
            }
            for (int slot = 0; slot < Protocol.MaxPlayers; slot++)
                if (slot != _session.LocalSlot && slot != except && _session.PlayerAt(slot) != null)
                    _session.Send(slot, MessageType.Loot, _writer, Delivery.Reliable);
        }

        private void OnMessage(GameMessage message, NetReader payload)
        {
            if (!LootMessages.TryRead(payload, out var loot)) return;
            if (loot.Kind == LootMessageKind.Broken)
            {
                if (_session.IsHost)
                {
                    // The host also receives its own broadcast; following it would break the prop
                    // twice.
                    if (message.FromSlot == _session.LocalSlot) return;
                    // The host relays a guest's broken prop to the other guests, then follows it
                    // itself.
                    Send(loot, message.FromSlot);
                }
                else if (message.FromSlot != 0)
                {
                    return;
                }
                FollowProp(loot, message.FromSlot);
                return;
            }
            // Plain drops and orbs go only from host to guest, so the host ignores them and a
            // guest takes them only from slot 0.
            if (_session.IsHost || message.FromSlot != 0) return;
            if (loot.Kind == LootMessageKind.Drop) TakeDrop(loot);
            else TakePotion(loot);
        }

        private static bool InRoom(uint room)
        {
            return Levels != null && Map.Instance != null && (CoopWorld.Current?.RoomLoaded ?? false) && CoopWorld.CurrentRoom() == room;
        }

        // Paid into the wallet whatever room this machine is standing in - the drop itself is only made
        // where something is there to see it, because DropCurrency puts it at Map.Instance.
        private void TakeDrop(in LootMessage message)
        {
            // Names a wallet worth taking it into. Indexing the dictionary directly would take a stray
            // byte down with it.
            if (message.Drop.Currency > 3 || message.Drop.Amount <= 0) return;
            var type = (Data.GameData.Currency.Type)message.Drop.Currency;
            bool here = InRoom(message.Room);
            // Restored in finally so a throwing drop cannot leave Told standing and mute every
            // later drop.
            var saved = _source;
            _source = Source.Told;
            try
            {
                // With no room loaded to drop into, the amount goes straight into the wallet and
                // no pickup is made.
                if (here)
                    Levels.DropCurrency(type, message.Drop.Amount, message.Drop.Count,
                        MapOrigin() + new Vector3(message.X, message.Y), new Vector2(message.ForceX, message.ForceY));
                else
                    Data.GameData.Currency.currencies[type].Earn(message.Drop.Amount);
            }
            finally { _source = saved; }
            CoopTrace.Write("loot-got", message.Room, -1, null, type + (here ? "" : " (not in that room: straight into the wallet)"), message.Drop.Amount, double.NaN, double.NaN, -1);
        }

        private void TakePotion(in LootMessage message)
        {
            if (!InRoom(message.Room))
            {
                // A healing orb somebody else brought out of a room nobody is in is of no use anywhere,
                // and has no wallet to go into; so it is just logged.
                CoopTrace.Write("loot-missed", message.Room, -1, null, "healing orb (not in that room)", double.NaN, double.NaN, double.NaN, -1);
                return;
            }
            var common = GameResources.CommonResource.instance;
            var potion = message.PotionSize == 2 ? common.largePotion : message.PotionSize == 1 ? common.mediumPotion : common.smallPotion;
            if (potion == null) return;
            var saved = _source;
            _source = Source.Told;
            try { Levels.DropPotion(potion, MapOrigin() + new Vector3(message.X, message.Y)); }
            finally { _source = saved; }
            CoopTrace.Write("loot-got", message.Room, -1, null, "healing orb " + message.PotionSize, double.NaN, double.NaN, double.NaN, -1);
        }

        // A whole prop broken on another machine is broken here too, by whoever broke it, at that
        // spot, and the drops that machine counted land there.
        private void FollowProp(in LootMessage message, int fromSlot)
        {
            if (!InRoom(message.Room))
            {
                CoopTrace.Write("prop-missed", message.Room, -1, null, "not in that room", double.NaN, double.NaN, double.NaN, fromSlot);
                return;
            }
            Vector2 point = MapOrigin() + new Vector3(message.X, message.Y);
            Prop prop = null;
            // Only a prop strictly closer than PropReach counts, and the nearest one wins.
            float best = PropReach;
            foreach (var candidate in Map.Instance.GetComponentsInChildren<Prop>())
            {
                if (candidate.destroyed || !Shared(candidate)) continue;
                float distance = Vector2.Distance(candidate.transform.position, point);
                if (distance < best)
                {
                    best = distance;
                    prop = candidate;
                }
            }
            // Falls back to the local player when that slot has no character here.
            var hitter = _playerOf(fromSlot) ?? Levels.player;
            if (prop == null || hitter == null)
            {
                CoopTrace.Write("prop-missed", message.Room, -1, null, "no whole prop there", double.NaN, double.NaN, double.NaN, fromSlot);
                return;
            }

            var saved = _source;
            // Quiet makes OnCurrency swallow what this hit drops, and PropBegins refuses the hit,
            // so nothing is paid twice or sent back.
            _source = Source.Quiet;
            try
            {
                // The ordinary hit on the prop found at this spot, until it breaks; what it drops
                // by itself is not paid for.
                var damage = new Damage((Attacker)hitter, 1e7, point, (Damage.Attribute)2,
                    (Damage.AttackType)4, (Damage.MotionType)8, 1.0, 0f, 0.0, 1.0, 1.0,
                    false, false, 0.0, 0.0, 0, null, 1.0);
                // Capped so a prop that never reports destroyed cannot loop forever.
                for (int i = 0; i < MaxFollowHits && prop != null && !prop.destroyed; i++)
                    prop.Hit(hitter, ref damage, Vector2.zero);

                // The sender's own drops are paid here under Told, so they count and are not sent
                // again.
                _source = Source.Told;
                int paid = 0;
                if (message.Drops != null)
                    foreach (var d in message.Drops)
                    {
                        // The same check TakeDrop makes. These are dropped without force.
                        if (d.Currency > 3 || d.Amount <= 0) continue;
                        Levels.DropCurrency((Data.GameData.Currency.Type)d.Currency, d.Amount, d.Count, point);
                        paid += d.Amount;
                    }
                CoopTrace.Write("prop-followed", message.Room, -1, null, (message.Drops?.Length ?? 0) + " drops", paid, double.NaN, double.NaN, fromSlot);
            }
            finally { _source = saved; }
        }

        private static void Report(string what, Exception e)
        {
            Plugin.Log.LogError("[Coop] shared loot (" + what + "): " + e);
        }

        [HarmonyLib.HarmonyPatch(typeof(Level.Objects.DivineShield), "Start")]
        public static class ShieldProp
        {
            private static void Postfix(DivineShield __instance)
            {
                // Destroyed props compare equal to null in Unity. They are pruned only once the
                // set grows past 64, reusing that limit as the threshold.
                if (ShieldProps.Count > MaxFollowHits)
                    ShieldProps.RemoveWhere(p => p == null);
                if (__instance != null && __instance._prop != null)
                    ShieldProps.Add(__instance._prop);
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(DropLootOnDie), "OnDie")]
        public static class EnemyLoot
        {
            private static void Prefix(DropLootOnDie __instance)
            {
                // An exception here is logged and the death goes on; the finalizer still clears
                // the source.
                try { Current?.EnemyBegins(__instance._character); }
                catch (Exception e) { Report("an enemy's loot", e); }
            }

            // The finalizer runs whether the original throws or not, which is the one reason this is
            // not a postfix: a death that failed partway must not leave the flag standing.
            private static void Finalizer() { try { Current?.EnemyEnds(); } catch (Exception e) { Report("an enemy's loot", e); } }
        }

        /// <summary>
        /// Both overloads of DropCurrency are patched. This one has no force, so zero is passed on.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(LevelManager), nameof(LevelManager.DropCurrency), new Type[] { typeof(Data.GameData.Currency.Type), typeof(int), typeof(int), typeof(Vector3) })]
        public static class CurrencyDropped
        {
            private static bool Prefix(Data.GameData.Currency.Type type, int amount, int count, Vector3 position)
            {
                // With no instance, or on an exception, the original runs, so a failure here never
                // swallows a drop.
                try { return Current == null || Current.OnCurrency(type, amount, count, position, Vector2.zero); }
                catch (Exception e) { Report("a drop", e); return true; }
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(LevelManager), nameof(LevelManager.DropCurrency), new Type[] { typeof(Data.GameData.Currency.Type), typeof(int), typeof(int), typeof(Vector3), typeof(Vector2) })]
        public static class CurrencyDroppedWithForce
        {
            private static bool Prefix(Data.GameData.Currency.Type type, int amount, int count, Vector3 position, Vector2 force)
            {
                try { return Current == null || Current.OnCurrency(type, amount, count, position, force); }
                catch (Exception e) { Report("a drop", e); return true; }
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(LevelManager), nameof(LevelManager.DropPotion), new Type[] { typeof(Potion), typeof(Vector3) })]
        public static class PotionDropped
        {
            private static bool Prefix(Potion potion, Vector3 position)
            {
                try { return Current == null || Current.OnPotion(potion, position); }
                catch (Exception e) { Report("a healing orb", e); return true; }
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(Prop), nameof(Prop.Hit), new Type[] { typeof(Character), typeof(Damage), typeof(Vector2) }, new[] { HarmonyLib.ArgumentType.Normal, HarmonyLib.ArgumentType.Ref, HarmonyLib.ArgumentType.Normal })]
        public static class PropHit
        {
            // __state is true only when this hit took the prop, so only that hit's finalizer ends
            // it.
            private static void Prefix(Prop __instance, out bool __state)
            {
                __state = false;
                try { __state = Current != null && Current.PropBegins(__instance); }
                catch (Exception e) { Report("a prop", e); }
            }

            // Runs even if Hit throws, so the Prop source is always cleared.
            private static void Finalizer(Prop __instance, bool __state)
            {
                if (!__state) return;
                try { Current?.PropEnds(__instance); }
                catch (Exception e) { Report("a prop", e); }
            }
        }
    }
}
