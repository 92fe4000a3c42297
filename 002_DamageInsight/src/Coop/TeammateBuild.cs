/*
 * TeammateBuild carries a teammate's dark strings, inscriptions and stats in a fixed-order binary
 * layout: each section is a count byte followed by its entries, with counts capped and values
 * clamped on write and the same caps applied on read. Its equality compares lists in order and
 * stats with a small relative tolerance. TeammateEssences ties quintessences to the characters
 * their components reference, found by reflection and cached per type. Harmony hooks on
 * Quintessence.Use and its effect invocation tell whether the local player's use actually fired
 * effects and, if so, send it to teammates. Keep, Make and Use give each teammate copy its own
 * equipped instance by name and replay its effects when a use arrives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Characters;
using Characters.Gear;
using Characters.Gear.Quintessences;
using Characters.Gear.Quintessences.Effects;
using Level;
using Singletons;
using UnityEngine;

namespace DamageInsight.Coop
{
    /// <summary>
    /// Write and Read must stay in the same section order: dark strings, then inscriptions, then
    /// stats.
    /// </summary>
    public sealed class TeammateBuild : IEquatable<TeammateBuild>
    {
        public const int SkullMin = 1000;
        public const int SkullMax = 1001;
        public const int MaxDark = 8;
        public const int MaxInscriptions = 40;
        public const int MaxStats = 48;

        /// <summary>Up to MaxDark strings, each at most 128 characters on the wire.</summary>
        public List<string> Dark = new List<string>();

        /// <summary>(key, byte value, flag) per inscription, up to MaxInscriptions.</summary>
        public List<(int k, int a, bool b)> Inscriptions
            = new List<(int k, int a, bool b)>();

        /// <summary>Stat key -> amount, up to MaxStats, written in key order.</summary>
        public Dictionary<int, float> Stats = new Dictionary<int, float>();

        public void Write(Net.NetWriter w)
        {
            // The count byte is capped the same way as the Take that follows, so the count always
            // matches the number of entries written.
            w.WriteByte((byte)Math.Min(Dark.Count, MaxDark));
            foreach (var s in Dark.Take(MaxDark)) w.WriteString(s ?? "", 128);
            w.WriteByte((byte)Math.Min(Inscriptions.Count, MaxInscriptions));
            foreach (var (k, a, b) in Inscriptions.Take(MaxInscriptions))
            {
                // Keys are clamped to 0..65535 and values to 0..255 before narrowing; e.g. a value
                // of 300 is written as 255 and a key of -5 as 0.
                w.WriteUInt16((ushort)Math.Max(0, Math.Min(ushort.MaxValue, k)));
                w.WriteByte((byte)Math.Max(0, Math.Min(255, a)));
                w.WriteBool(b);
            }
            w.WriteByte((byte)Math.Min(Stats.Count, MaxStats));
            // Sorting by key makes the same stats always produce the same bytes, whatever order
            // the dictionary holds them in.
            foreach (var kv in Stats.OrderBy(p => p.Key).Take(MaxStats))
            {
                w.WriteUInt16((ushort)Math.Max(0, Math.Min(ushort.MaxValue, kv.Key)));
                w.WriteFloat(kv.Value);
            }
        }

        public static TeammateBuild Read(Net.NetReader r)
        {
            var build = new TeammateBuild();
            {
                // The caps are applied again on read, so a larger count byte from the sender still
                // yields at most MaxDark, MaxInscriptions or MaxStats entries.
                var n = Math.Min((int)r.ReadByte(), MaxDark);
                for (var i = 0; i < n; i++) build.Dark.Add(r.ReadString(128));
            }
            {
                var count = Math.Min((int)r.ReadByte(), MaxInscriptions);
                for (var i = 0; i < count; i++)
                {
                    var k = r.ReadUInt16();
                    var a = r.ReadByte();
                    build.Inscriptions.Add((k, a, r.ReadBool()));
                }
            }
            var m = Math.Min((int)r.ReadByte(), MaxStats);
            for (var i = 0; i < m; i++)
            {
                var k = r.ReadUInt16();
                build.Stats[k] = r.ReadFloat();
            }
            return build;
        }

        public bool Equals(TeammateBuild other)
        {
            if (other == null) return false;
            // Dark and inscriptions must match in order; stats are compared by key, so their order
            // doesn't matter.
            if (!Dark.SequenceEqual(other.Dark)
                || !Inscriptions.SequenceEqual(other.Inscriptions)
                || Stats.Count != other.Stats.Count) return false;
            // Tolerance is 0.1% of this build's value, and never less than 0.001: at 1000 a
            // difference of up to 1 counts as equal, at 0.5 only up to 0.001.
            foreach (var kv in Stats)
                if (!other.Stats.TryGetValue(kv.Key, out var v)
                    || Math.Abs(v - kv.Value) > 0.001f * Math.Max(1f, Math.Abs(kv.Value))) return false;
            return true;
        }

        public override bool Equals(object obj) => Equals(obj as TeammateBuild);
        /// <summary>
        /// Built only from the three counts, which Equals requires to match, so builds equal within
        /// the stat tolerance still hash alike.
        /// </summary>
        public override int GetHashCode() => Dark.Count * 31 + Inscriptions.Count * 7 + Stats.Count;
    }

    internal static class TeammateEssences
    {
        // Declared fields only: base classes are walked one by one.
        private const System.Reflection.BindingFlags Fields =
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
            | System.Reflection.BindingFlags.DeclaredOnly;

        // Every Character a quintessence's components reference, mapped to that
        // quintessence. Entries whose key or quintessence is gone are pruned
        // once the map grows past 256.
        private static readonly System.Collections.Generic.Dictionary<Character, Quintessence> CharacterOf =
            new System.Collections.Generic.Dictionary<Character, Quintessence>();
        /// <summary>
        /// Quintessences already walked by Register; destroyed entries are pruned once the set
        /// passes 64.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<Quintessence> Registered =
            new System.Collections.Generic.HashSet<Quintessence>();
        // Character-typed fields per component type, cached.
        private static readonly System.Collections.Generic.Dictionary<Type, System.Reflection.FieldInfo[]> CharacterFields =
            new System.Collections.Generic.Dictionary<Type, System.Reflection.FieldInfo[]>();

        internal static Quintessence Of(Character character)
            => character != null && CharacterOf.Count > 0 && CharacterOf.TryGetValue(character, out var q) && q != null ? q : null;

        internal static void Register(Quintessence essence)
        {
            // HashSet.Add returns false for an instance already registered, so each quintessence's
            // components are walked only once.
            if (essence == null || !Registered.Add(essence)) return; // walked once per instance
            if (Registered.Count > 64) Registered.RemoveWhere(e => e == null);
            if (CharacterOf.Count > 256)
            {
                var stale = new System.Collections.Generic.List<Character>();
                foreach (var kv in CharacterOf)
                    if (kv.Key == null || kv.Value == null) stale.Add(kv.Key);
                foreach (var c in stale) CharacterOf.Remove(c);
            }
            foreach (var behaviour in essence.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (behaviour == null) continue;
                foreach (var field in CharacterFieldsOf(behaviour.GetType()))
                {
                    // The null check after the type test also catches destroyed Character objects,
                    // which Unity compares equal to null.
                    if (!(field.GetValue(behaviour) is Character c) || c == null) continue;
                    CharacterOf[c] = essence;
                    // A character seen here is remapped to the latest quintessence that references
                    // it and is passed to CoopCopies.Forget.
                    CoopCopies.Forget(c);
                }
            }
        }

        private static System.Reflection.FieldInfo[] CharacterFieldsOf(Type type)
        {
            if (CharacterFields.TryGetValue(type, out var cached)) return cached;
            var all = new System.Collections.Generic.List<System.Reflection.FieldInfo>();
            // The walk stops at MonoBehaviour, so only fields declared by the game's and mods' own
            // component classes are considered.
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
                foreach (var field in t.GetFields(Fields))
                    if (typeof(Character).IsAssignableFrom(field.FieldType)) all.Add(field);
            // The list is cached per concrete type, including when it is empty, so each type is
            // reflected only once.
            return CharacterFields[type] = all.ToArray();
        }

        private sealed class Held
        {
            public Quintessence Instance;
            /// <summary>
            /// An empty Name means the copy holds no quintessence.
            /// </summary>
            public string Name = "";
        }

        private static readonly HashSet<string> Logged = new HashSet<string>(StringComparer.Ordinal);

        // The quintessence each teammate copy currently holds, by name.
        private static readonly System.Collections.Generic.Dictionary<Character, Held> CopiesHeld =
            new System.Collections.Generic.Dictionary<Character, Held>();

        // The quintessence whose Use is running, and whether its effects fired during it.
        private static Quintessence _using;
        /// <summary>
        /// Set by the OnEffects prefix while Use runs; Postfix sends only when it is true.
        /// </summary>
        private static bool _activated;
        private static System.Reflection.FieldInfo _onUseField; // looked up under either of two names
        /// <summary>
        /// Makes the onUse lookup run only once, even when neither field name exists.
        /// </summary>
        private static bool _onUseLooked;

        [HarmonyPatch(typeof(Quintessence), nameof(Quintessence.Use))]
        public static class OnUse
        {
            private static void Prefix(Quintessence __instance)
            {
                // Use may be entered for any quintessence, so both values are reset here before
                // this use's effects can be recorded.
                _using = __instance;
                _activated = false;
                try { Register(__instance); }
                catch (Exception) { }
            }

            // A local player's use whose effects fired is sent to the teammates.
            private static void Postfix(Quintessence __instance)
            {
                // A use that didn't trigger any effect subcomponents is never sent.
                if (!_activated || _using != __instance) return;
                try
                {
                    var owner = __instance.owner;
                    // Only the local player's quintessence is sent, and only when a sender is set.
                    if (owner == null || owner != TeammateProjectiles.Local
                        || TeammateProjectiles.Send == null) return;
                    var name = Loadout.GearName(__instance.name);
                    TeammateProjectiles.Send(TeammateEvent.ForEssence(name));
                    CoopTrace.Write("essence-sent", CoopWorld.CurrentRoom(), name: name);
                    Testing.BotEssences.Sent++;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("[Coop] a quintessence use was not sent: " + e.Message);
                }
            }

            /// <summary>
            /// Runs after every Use, including one that throws, so stale state never carries over
            /// into the next use.
            /// </summary>
            private static void Finalizer() { _using = null; _activated = false; }
        }

        // Marks the running Use as having fired its effects.
        [HarmonyPatch(typeof(QuintessenceEffect.Subcomponents), nameof(QuintessenceEffect.Subcomponents.Invoke))]
        public static class OnEffects
        {
            private static void Prefix(Quintessence quintessence)
            {
                // Effects invoked for any other quintessence, or outside a Use, leave the flag
                // alone.
                if (quintessence != null && quintessence == _using) _activated = true;
            }
        }

        /// <summary>Makes the copy hold the named quintessence: a different name
        /// discards the old one, an empty name leaves the copy without any.</summary>
        internal static void Keep(Character copy, string name)
        {
            if (copy == null) return;
            if (name == null) name = "";
            CopiesHeld.TryGetValue(copy, out var held);
            // An entry with the right name but no instance, left when Make failed, falls through
            // and is made again.
            if (held != null && held.Name == name && (name.Length == 0 || held.Instance != null)) return;
            if (held != null && held.Name != name)
            {
                Discard(held);
                CopiesHeld.Remove(copy);
                held = null;
            }
            // After any old instance is discarded, an empty name leaves the copy with no entry.
            if (name.Length == 0) return;
            var loaded = TeammateProjectiles.LoadedGear(name);
            var prefab = loaded != null ? loaded.GetComponent<Quintessence>() : null;
            // An unknown name leaves no entry, so a later Use reports the copy as carrying none.
            if (prefab == null) return;
            // Entries whose copy was destroyed are pruned once the map passes 8.
            if (CopiesHeld.Count > 8)
            {
                var gone = new System.Collections.Generic.List<Character>();
                foreach (var kv in CopiesHeld)
                    if (kv.Key == null) gone.Add(kv.Key);
                foreach (var c in gone) CopiesHeld.Remove(c);
            }
            CopiesHeld[copy] = new Held { Name = name, Instance = Make(copy, prefab, name) };
        }

        private static Quintessence Make(Character copy, Quintessence prefab, string name)
        {
            try
            {
                var levelManager = Singleton<Services.Service>.Instance?.levelManager;
                // The spawned instance appears at the copy's position and is then made
                // non-lootable, parented under the copy at zero offset, owned by it and marked
                // equipped.
                var essence = levelManager != null ? levelManager.DropQuintessence(prefab, copy.transform.position) : null;
                if (essence == null) return null;
                CoopCopies.Disown(essence);
                essence.lootable = false;
                essence.transform.parent = copy.@base;
                essence.transform.localPosition = Vector3.zero;
                essence.owner = copy;
                essence.state = Characters.Gear.Gear.State.Equipped;
                // Registering maps any characters its components reference back to this instance.
                Register(essence);
                CoopTrace.Write("essence-ready", CoopWorld.CurrentRoom(), name: name);
                return essence;
            }
            catch (Exception ex)
            {
                // The warning is logged once per name; the trace is written on every failure.
                if (Logged.Add("make " + name))
                    Plugin.Log.LogWarning("[Coop] teammate quintessence " + name + " not made: " + ex.Message);
                CoopTrace.Write("essence-missing", CoopWorld.CurrentRoom(), reason: "not made: " + ex.Message, name: name);
                return null;
            }
        }

        private static void Discard(Held held)
        {
            if ((held != null ? held.Instance : null) == null) return;
            try
            {
                var essence = held.Instance;
                var owner = essence.owner;
                var animations = owner != null && owner.animationController != null ? owner.animationController.animations : null;
                // Animations under the quintessence are removed from the owner's controller first,
                // so it holds no entries pointing into the destroyed object.
                animations?.RemoveAll(a => a == null || a.transform.IsChildOf(essence.transform));
                // Destroy is deferred to the end of the frame, so the instance is detached from
                // the copy's hierarchy right away.
                essence.transform.parent = null;
                UnityEngine.Object.Destroy(essence.gameObject);
            }
            catch (Exception) { }
        }

        /// <summary>Plays the copy's held quintessence. Returns false when the copy
        /// holds none by that name or the use failed.</summary>
        internal static bool Use(Character copy, string name)
        {
            if (copy == null || string.IsNullOrEmpty(name)) return false;
            CopiesHeld.TryGetValue(copy, out var held);
            var essence = held != null && held.Name == name ? held.Instance : null;
            if (essence == null)
            {
                // Either the copy holds another quintessence, or none at all, or it holds this
                // name but its instance was never made.
                string reason = held == null || held.Name != name
                    ? "the copy carries " + (held?.Name ?? "none")
                    : "not loaded";
                // Each Logged key combines a kind with the name, so each kind of message appears
                // once per quintessence name.
                if (Logged.Add("missing " + name))
                    Plugin.Log.LogInfo("[Coop] teammate quintessence " + name + " not shown: " + reason);
                CoopTrace.Write("essence-missing", CoopWorld.CurrentRoom(), reason: reason, name: name);
                return false;
            }
            try
            {
                // _active runs first, then the onUse action, when one is found, for quintessences
                // that summon a character.
                essence._active?.Invoke(essence);
                if (!_onUseLooked)
                {
                    _onUseLooked = true;
                    // The field is looked up under onUse first and then m_onUse; a miss is warned
                    // about once and later uses show only the effects.
                    _onUseField = typeof(Quintessence).GetField("onUse", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                        ?? typeof(Quintessence).GetField("m_onUse", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    if (_onUseField == null) Plugin.Log.LogWarning("[Coop] Quintessence.onUse not found: quintessences with a summoned character show only their effects");
                }
                ((_onUseField?.GetValue(essence)) as System.Action)?.Invoke();
                CoopTrace.Write("essence-shown", CoopWorld.CurrentRoom(), name: name);
                return true;
            }
            catch (Exception ex)
            {
                if (Logged.Add("failed " + name))
                    Plugin.Log.LogWarning("[Coop] teammate quintessence " + name + " failed: " + ex);
                CoopTrace.Write("essence-missing", CoopWorld.CurrentRoom(), reason: "failed: " + ex.Message, name: name);
                return false;
            }
        }
    }
}
