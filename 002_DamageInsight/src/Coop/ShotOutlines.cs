/*
 * Harmony hooks on Projectile.Fire and Projectile.Despawn move the plain-shader sprite renderers
 * of each qualifying shot onto the local player's outline-capable material, recording the replaced
 * materials in the static Shots map keyed by projectile instance. On every LateUpdate the
 * component writes outline properties through one shared MaterialPropertyBlock: a pulsing red for
 * enemy shots and a steady green for this player's own. Despawn, a re-fire of a pooled projectile,
 * a shot found inactive in LateUpdate, and the component's destruction all put the recorded
 * materials back. StandingGround is separate: a downward raycast that corrects the controller's
 * recorded standing collider.
 */
using System;
using System.Collections.Generic;
using Characters;
using Characters.Projectiles;
using HarmonyLib;
using Level;
using Singletons;
using UnityEngine;

namespace DamageInsight.Coop
{
    /// <summary>
    /// Outlines shots so they can be told apart: red on the enemies', green on this
    /// player's own. The shot's plain sprite renderers get the player's outlined
    /// material while the shot lives, and their original materials back when it ends.
    /// </summary>
    internal sealed class ShotOutlines : MonoBehaviour
    {
        /// <summary>
        /// Only renderers whose shared material uses this exact shader name are repainted; any
        /// other sprite renderer under the projectile keeps its material.
        /// </summary>
        private const string PlainShader = "Lightweight Render Pipeline/2D/Simple";
        private const float SolidAlpha = 0.5f;
        /// <summary>
        /// Property IDs are hashed once; each LateUpdate reuses them for every renderer.
        /// </summary>
        private static readonly int OutlineEnabled = Shader.PropertyToID("_IsOutlineEnabled");
        private static readonly int OutlineColor = Shader.PropertyToID("_OutlineColor");
        private static readonly int OutlineSize = Shader.PropertyToID("_OutlineSize");
        private static readonly int AlphaThreshold = Shader.PropertyToID("_AlphaThreshold");
        private enum Side : byte { Enemy, Own }

        /// <summary>
        /// Renderers[i] and Originals[i] are filled together in Fired, so index i pairs a renderer
        /// with the material it had before painting.
        /// </summary>
        private sealed class Shot
        {
            public Side Side;
            public SpriteRenderer[] Renderers;
            public Material[] Originals;
        }

        // Keyed on the instance, not the prefab: the pool hands out many instances
        // of the same prefab.
        private static readonly Dictionary<Projectile, Shot> Shots = new Dictionary<Projectile, Shot>();
        /// <summary>
        /// Scratch list for LateUpdate: entries can't be removed from Shots while it is being
        /// enumerated, so dead keys are collected here and removed afterwards.
        /// </summary>
        private static readonly List<Projectile> Gone = new List<Projectile>();
        private static readonly MaterialPropertyBlock Block = new MaterialPropertyBlock();
        /// <summary>
        /// Stays null until the player's material exposes the outline property, so Outlined keeps
        /// retrying on later shots.
        /// </summary>
        private static Material _outlined;
        private static readonly HashSet<string> NotOursTraced = new HashSet<string>(); // once per owner name

        private static bool EnemyOn => Plugin.CoopEnemyShotOutline?.Value ?? true;
        private static bool OwnOn => Plugin.CoopOwnShotOutline?.Value ?? true;
        /// <summary>
        /// Config entries default to on when missing; own-shot outlines only matter while at least
        /// one copy exists, so with enemy outlines off and no copies the hooks do nothing.
        /// </summary>
        private static bool Active => EnemyOn || (OwnOn && CoopCopies.Count > 0);

        /// <summary>The player's own material, once it supports an outline; cached.</summary>
        private static Material Outlined()
        {
            if (_outlined != null) return _outlined;
            var player = Singleton<Services.Service>.Instance?.levelManager?.player;
            var mine = player != null ? player.spriteEffectStack?.mainRenderer?.sharedMaterial : null;
            // A material without _IsOutlineEnabled is not cached, so a later call can pick up the
            // player's material once it gains outline support.
            if (mine != null && mine.HasProperty(OutlineEnabled)) _outlined = mine;
            return _outlined;
        }

        private static void Fired(Projectile projectile, Character owner)
        {
            // This check repeats the one in the Fire postfix because Fired can be reached with the
            // setting changed in between.
            if (!Active || projectile == null || owner == null) return;

            // A pooled projectile fires again without despawning: the old paint
            // would be caught as the new shot's recorded "original", so restore it first.
            if (Shots.TryGetValue(projectile, out var previous))
            {
                Shots.Remove(projectile);
                Restore(previous);
            }

            // Shots fired by a copy are dropped here, after any previous paint on this instance
            // was already restored above.
            if (CoopCopies.BelongsToCopy(owner)) return; // a copy's shot
            Side side;
            var behind = CoopCopies.PlayerBehind(owner);
            if (behind != null)
            {
                if (!OwnOn || CoopCopies.Count == 0) return;
                // Only the local player's own shots go green; another player's are left plain.
                if (behind != Singleton<Services.Service>.Instance?.levelManager?.player)
                {
                    // A players' side shot that isn't this player's: traced once per owner name.
                    if (NotOursTraced.Count < 64 && NotOursTraced.Add(owner.name))
                        CoopTrace.Write("outline-skipped", CoopWorld.CurrentRoom(), -1, CoopTrace.NameOf(owner),
                            $"a players' side shot that isn't this player's ({owner.type}, behind it: {behind.name})");
                    return;
                }
                side = Side.Own;
            }
            else
            {
                if (!EnemyOn) return;
                side = Side.Enemy;
            }

            // Without an outline-capable material nothing is painted and nothing is recorded, so
            // Despawn finds no entry to restore.
            var outlined = Outlined();
            if (outlined == null) return;
            // The true argument includes inactive children, so a renderer switched on later in the
            // shot's life is still repainted.
            var renderers = projectile.GetComponentsInChildren<SpriteRenderer>(true);
            var paintedRenderers = new List<SpriteRenderer>();
            var originals = new List<Material>();
            foreach (var renderer in renderers)
            {
                var material = renderer != null ? renderer.sharedMaterial : null;
                if (material == null || material.shader == null || material.shader.name != PlainShader) continue;
                paintedRenderers.Add(renderer);
                originals.Add(material);
                renderer.sharedMaterial = outlined;
            }
            // A shot with no plain-shader renderers gets no entry, which keeps Shots and the
            // LateUpdate loop limited to painted shots.
            if (paintedRenderers.Count == 0) return;
            Shots[projectile] = new Shot { Side = side, Renderers = paintedRenderers.ToArray(), Originals = originals.ToArray() };
        }

        private static void Ended(Projectile projectile)
        {
            // Removal happens before Restore, so a shot is never restored twice even if Restore
            // throws.
            if (projectile == null || !Shots.TryGetValue(projectile, out var shot)) return;
            Shots.Remove(projectile);
            Restore(shot);
        }

        private static void Restore(Shot shot)
        {
            for (var i = 0; i < shot.Renderers.Length; i++)
            {
                var renderer = shot.Renderers[i];
                if (renderer == null) continue; // gone with its shot
                // Clearing the property block drops the outline overrides written by LateUpdate;
                // otherwise they would stay on the renderer alongside the original material.
                renderer.SetPropertyBlock(null);
                renderer.sharedMaterial = shot.Originals[i];
            }
        }

        [HarmonyPatch(typeof(Projectile), nameof(Projectile.Fire))]
        public static class OnFire
        {
            private static void Postfix(Projectile __instance, Character owner)
            {
                // Exceptions are swallowed so a failure here never interrupts the game's own Fire.
                if (!Active) return;
                try { Fired(__instance, owner); }
                catch (Exception) { }
            }
        }

        [HarmonyPatch(typeof(Projectile), nameof(Projectile.Despawn))]
        public static class OnDespawn
        {
            private static void Prefix(Projectile __instance)
            {
                // Runs as a prefix so the projectile's renderers are still in place when their
                // materials are restored.
                if (Shots.Count == 0) return;
                try { Ended(__instance); }
                catch (Exception) { }
            }
        }

        private void LateUpdate()
        {
            if (Shots.Count == 0) return;
            Gone.Clear();
            float pulse = Time.unscaledTime;
            // The intensity swings between 1.5 and 2.9 (2.2 ± 0.7); with sin(t·7) one full pulse
            // takes about 0.9 seconds of unscaled time, so pausing or slowing time doesn't freeze
            // it.
            var red = new Color(1f, 0.12f, 0.10f, 1f) * (2.2f + 0.7f * Mathf.Sin(pulse * 7f));
            var green = new Color(0.25f, 1f, 0.30f, 1f) * 1.8f;
            // Multiplying a Color scales alpha too, so alpha is set back to 1 after scaling.
            red.a = green.a = 1f;
            foreach (var pair in Shots)
            {
                // A destroyed or disabled projectile is treated as ended: its renderers are
                // restored below even though Despawn was never seen.
                if (pair.Key == null || !pair.Key.isActiveAndEnabled) { Gone.Add(pair.Key); continue; }
                var color = pair.Value.Side == Side.Enemy ? red : green;
                foreach (var renderer in pair.Value.Renderers)
                {
                    if (renderer == null) continue;
                    // Reading the existing block first keeps any other overrides on the renderer
                    // and only sets the four outline values.
                    renderer.GetPropertyBlock(Block);
                    Block.SetFloat(OutlineEnabled, 1);
                    Block.SetColor(OutlineColor, color);
                    Block.SetFloat(OutlineSize, 1);
                    Block.SetFloat(AlphaThreshold, 0.5f);
                    renderer.SetPropertyBlock(Block);
                }
            }
            foreach (var projectile in Gone)
            {
                if (Shots.TryGetValue(projectile, out var shot)) Restore(shot);
                Shots.Remove(projectile);
            }
        }

        private void OnDestroy()
        {
            foreach (var shot in Shots.Values) Restore(shot);
            Shots.Clear();
            // Dropping the cached material makes a later instance read the player's material
            // afresh.
            _outlined = null;
        }
    }

    /// <summary>
    /// Re-decides which collider a character stands on with a downward ray, and
    /// forces it onto the controller when it differs from the recorded one.
    /// </summary>
    internal static class StandingGround
    {
        /// <summary>
        /// The ray starts 0.2 above the feet and is cast range + 0.2 long, so it reaches exactly
        /// 0.35 (or 30) below the feet.
        /// </summary>
        private const float Above = 0.2f; // start the ray just above the feet
        private const float Near = 0.35f; // range while a standing collider is recorded
        private const float Far = 30f;    // range while none is recorded

        public static void Update(Character character, bool grounded)
        {
            var controller = character != null && character.movement != null ? character.movement.controller : null;
            if (controller == null || controller.collisionState == null) return;
            var standing = controller.collisionState.lastStandingCollider;
            // An airborne character with a recorded collider keeps it; only a grounded one, or one
            // with none recorded, is re-checked.
            if (standing != null && !grounded) return;
            int terrains = (int)controller.terrainMask | (int)controller.oneWayPlatformMask;
            var here = (Vector2)character.transform.position;
            float range = standing == null ? Far : Near;
            // Both solid terrain and one-way platforms count as ground; a hit equal to the
            // recorded collider leaves the controller untouched.
            var hit = Physics2D.Raycast(here + Vector2.up * Above, Vector2.down, range + Above, terrains);
            if (hit.collider != null && hit.collider != standing)
                controller.ForceUpdateLastStandingCollier(hit.collider);
        }
    }
}
