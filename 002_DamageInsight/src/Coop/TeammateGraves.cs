using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Characters;
using Characters.Abilities.Customs;
using Characters.Gear.Weapons;
using Level;

namespace DamageInsight.Coop
{
    internal static class TeammateGraves
    {
        /// <summary>
        /// True only while Show replays a spot. It lets a copy's passive make a spirit and lets the
        /// copy's spirits take hits.
        /// </summary>
        private static bool _replaying;
        private static readonly HashSet<string> Logged = new HashSet<string>(StringComparer.Ordinal);

        // --- The spot ---
        // Spots travel relative to the map's origin: the sender takes its own
        // off, and we add ours.
        private static Vector3 MapOrigin => Map.Instance != null ? Map.Instance.transform.position : Vector3.zero;

        // --- Graves and spirits, by value ---
        // A copy's passive makes no spirits or graves on its own; only the
        // sender's spots are replayed on it.
        private static void SendSpot(TeammateEventKind kind, Vector3 position)
        {
            // Sent relative to the sender's map origin, with z dropped. For example, spot (13, 2)
            // with origin (10, 0) sends (3, 2); a receiver whose origin is (-5, 0) places it at
            // (-2, 2).
            var o = position - MapOrigin;
            TeammateProjectiles.Send(TeammateEvent.ForSpot(kind, o.x, o.y));
            CoopTrace.Write(kind == TeammateEventKind.Corpse ? "spirit-sent" : "grave-sent", CoopWorld.CurrentRoom());
        }

        /// <summary>
        /// Nothing counts as local, so nothing is sent, while Send is unset.
        /// </summary>
        private static bool IsLocal(Character owner) => owner != null && owner == TeammateProjectiles.Local && TeammateProjectiles.Send != null;

        internal static void Show(Character copy, TeammateEvent e, Vector3 mapOrigin)
        {
            if (copy == null || e == null) return;
            // A spot that arrives before the copy's passive exists is dropped, not queued.
            if (!Passives.TryGetValue(copy, out var passive) || passive == null)
            {
                if (Logged.Add("no passive"))
                    Plugin.Log.LogInfo("[Coop] a teammate's Gravedigger spirit / grave came, but its copy has no Gravedigger passive (yet)");
                CoopTrace.Write("grave-missing", CoopWorld.CurrentRoom(), detail: e.Kind.ToString());
                return;
            }
            // Z comes from the map origin alone.
            var position = mapOrigin + new Vector3(e.OffsetX, e.OffsetY, 0f);
            _replaying = true;
            try
            {
                if (e.Kind == TeammateEventKind.Corpse)
                {
                    passive.SpawnCorpse(position);
                    CoopTrace.Write("spirit-shown", CoopWorld.CurrentRoom());
                }
                else
                {
                    // A copy's spirit standing on the new grave is broken first.
                    BreakNearest(position);
                    // Breaking comes first because HandleCorpseDie is skipped on a copy. The
                    // killed spirit leaves no grave of its own, so only this grave appears.
                    passive.SpawnGrave(position);
                    CoopTrace.Write("grave-shown", CoopWorld.CurrentRoom());
                }
            }
            catch (Exception ex)
            {
                if (Logged.Add("failed " + e.Kind))
                    Plugin.Log.LogWarning($"[Coop] teammate Gravedigger {e.Kind} failed: {ex.Message}");
                CoopTrace.Write("grave-missing", CoopWorld.CurrentRoom(), -1, ex.Message, e.Kind.ToString());
            }
            finally { _replaying = false; }
        }

        // The nearest active copy spirit within 2.5 units of the spot, measured
        // in the plane, is killed to make way for the new grave.
        private static void BreakNearest(Vector3 at)
        {
            GraveDiggerCorpse nearest = null;
            // Distances are compared squared, so 2.5 units becomes 6.25. A spirit exactly 2.5 away
            // is not taken.
            float best = 2.5f * 2.5f;
            foreach (var spirit in CopySpirits)
            {
                if (spirit == null || !spirit.isActiveAndEnabled) continue;
                // The Vector2 cast drops z.
                var d = ((Vector2)(spirit.transform.position - at)).sqrMagnitude;
                if (d < best) { best = d; nearest = spirit; }
            }
            var copy = nearest != null && nearest.minion != null ? nearest.minion.character : null;
            // A spirit that is already dead is left alone.
            if (copy != null && copy.health != null && !copy.health.dead) copy.health.Kill();
        }

        // One passive per character, remembered when its instance is created.
        private static readonly Dictionary<Character, GraveDiggerPassive> Passives = new Dictionary<Character, GraveDiggerPassive>();

        // --- What a copy's spirits are told apart by ---
        // GraveDiggerCorpse.SetPassive tells us whose passive a spirit belongs to;
        // the ones that belong to a copy are kept here.
        private static readonly List<GraveDiggerCorpse> CopySpirits = new List<GraveDiggerCorpse>();

        [HarmonyPatch(typeof(GraveDiggerPassive), "CreateInstance")]
        public static class Remember
        {
            private static void Postfix(GraveDiggerPassive __instance, Character owner)
            {
                if (owner == null) return;
                // Destroyed characters or passives are cleared only once more than eight are held.
                // The newest passive for an owner replaces the old one.
                if (Passives.Count > 8)
                {
                    var stale = new List<Character>();
                    foreach (var entry in Passives) if (entry.Key == null || entry.Value == null) stale.Add(entry.Key);
                    foreach (var c in stale) Passives.Remove(c);
                }
                Passives[owner] = __instance;
            }
        }

        // --- The sender: the spot it was made on ---
        [HarmonyPatch(typeof(GraveDiggerPassive), "SpawnCorpse")]
        public static class Spirit
        {
            private static bool Prefix(GraveDiggerPassive __instance, Vector3 position)
            {
                try
                {
                    var owner = __instance._owner;
                    // On a copy the original runs only during a replay, so the copy makes spirits
                    // only where the sender did.
                    if (CoopCopies.IsCopy(owner)) return _replaying;
                    if (IsLocal(owner)) SendSpot(TeammateEventKind.Corpse, position);
                }
                catch (Exception e) { Plugin.Log.LogWarning("[Coop] Gravedigger spirit not handled: " + e.Message); }
                // After an exception the original still runs.
                return true;
            }
        }

        [HarmonyPatch(typeof(GraveDiggerPassive), "HandleCorpseDie")]
        public static class SpiritBroken
        {
            private static bool Prefix(GraveDiggerPassive __instance, Vector3 position)
            {
                try
                {
                    var owner = __instance._owner;
                    // On the copy the grave comes only from the sender.
                    if (CoopCopies.IsCopy(owner)) return false;
                    if (IsLocal(owner)) SendSpot(TeammateEventKind.Grave, position);
                }
                catch (Exception e) { Plugin.Log.LogWarning("[Coop] Gravedigger grave not handled: " + e.Message); }
                return true;
            }
        }

        [HarmonyPatch(typeof(GraveDiggerCorpse), nameof(GraveDiggerCorpse.SetPassive))]
        public static class SpiritOwner
        {
            private static void Postfix(GraveDiggerCorpse __instance, Character owner)
            {
                var minion = __instance.minion != null ? __instance.minion.character : null;
                if (minion == null) return;
                // Setting a spirit to an owner that is not a copy removes it from the copy list,
                // so a reassigned spirit takes hits again.
                if (CoopCopies.IsCopy(owner))
                {
                    // A copy's spirit is adopted by that copy.
                    CoopCopies.Adopt(minion, owner);
                    // Destroyed spirits are pruned on each add.
                    CopySpirits.RemoveAll(s => s == null);
                    if (!CopySpirits.Contains(__instance)) CopySpirits.Add(__instance);
                }
                else
                {
                    CoopCopies.Unadopt(minion);
                    CopySpirits.Remove(__instance);
                }
            }
        }

        // A copy's spirits take hits only while a spot is being replayed.
        [HarmonyPatch(typeof(GraveDiggerCorpse), nameof(GraveDiggerCorpse.Hit),
            new[] { typeof(Character), typeof(Damage), typeof(Vector2) },
            new[] { ArgumentType.Normal, ArgumentType.Ref, ArgumentType.Normal })]
        public static class SpiritHit
        {
            // With no copy spirits tracked, every hit goes through.
            private static bool Prefix(GraveDiggerCorpse __instance) =>
                _replaying || CopySpirits.Count == 0 || !CopySpirits.Contains(__instance);
        }

        // Ghouls are summoned for the owner of the weapon that holds the
        // container, where that differs from the container's own owner.
        [HarmonyPatch(typeof(GraveDiggerGraveContainer), nameof(GraveDiggerGraveContainer.SummonMinionFromGraves),
            new[] { typeof(Minion), typeof(int) })]
        public static class GhoulsForTheSkullsOwner
        {
            private static void Prefix(GraveDiggerGraveContainer __instance)
            {
                try
                {
                    var weapon = __instance.GetComponentInParent<Weapon>();
                    // The owner is written only when the weapon's owner differs; otherwise the
                    // container keeps its own.
                    if (weapon != null && weapon.owner != null && weapon.owner != __instance._owner)
                        __instance._owner = weapon.owner;
                }
                catch (Exception) { /* the game's own default stands */ }
            }
        }
    }
}
