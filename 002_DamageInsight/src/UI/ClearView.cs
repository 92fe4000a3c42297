/*
 * Each frame, after the game's updates, this counts live player effects plus tracked projectiles
 * and turns that count and the current chapter into a target opacity, which a per-instance opacity
 * eases toward. It then multiplies down the alpha of live player effects, registered teammate
 * runners and recorded projectiles; a teammate's things take the player opacity times the teammate
 * look's opacity. Fired, Despawned and TeammateRunner fill static collections that Apply reads and
 * trims. Every dimmed renderer keeps its own alpha and the alpha last written, and any renderer
 * not dimmed in the current frame gets its own alpha back.
 */
using System.Collections.Generic;
using Characters;
using Characters.Projectiles;
using DamageInsight.Patches;
using Singletons;
using UnityEngine;

namespace DamageInsight.UI
{
    /// <summary>
    /// Fades the player's own effects and projectiles, and a co-op teammate's, so the action stays
    /// readable. Whatever dims gets a single opacity, so nothing sits at a different level to the rest.
    /// </summary>
    public sealed class ClearView : MonoBehaviour
    {
        /// <summary>
        /// BusyFade ramps between these counts: at 8 or fewer it gives no fade, and at 40 or more
        /// it gives the full fade.
        /// </summary>
        public const int BusyFrom = 8;
        public const int BusyFull = 40;

        /// <summary>
        /// Every renderer currently dimmed, with its own alpha, the alpha last written and the
        /// frame it was last dimmed on; entries leave only through Restore.
        /// </summary>
        private static readonly Dictionary<SpriteRenderer, Faded> Renderers = new Dictionary<SpriteRenderer, Faded>();

        // What each dimmed projectile holds, captured when it is fired.
        private static readonly Dictionary<Projectile, SpriteRenderer[]> Projectiles = new Dictionary<Projectile, SpriteRenderer[]>();

        // Which projectiles a teammate fired.
        private static readonly HashSet<Projectile> TeammateShots = new HashSet<Projectile>();

        // Each resident teammate, captured once; see TeammateRunner.
        private static readonly Dictionary<OperationRunner, SpriteRenderer[]> TeammateRunners = new Dictionary<OperationRunner, SpriteRenderer[]>();
        /// <summary>
        /// These scratch lists are reused each frame so that entries can be removed after
        /// enumeration ends, because removing from a Dictionary inside its foreach throws.
        /// </summary>
        private static readonly List<OperationRunner> RunnersGone = new List<OperationRunner>();

        private static readonly List<SpriteRenderer> Stale = new List<SpriteRenderer>();
        private static readonly List<Projectile> Gone = new List<Projectile>();
        /// <summary>
        /// Starts at 0, so the first Apply that gets past the early exit prunes at once.
        /// </summary>
        private float _nextPrune;
        /// <summary>
        /// Starts at 1, which means no dimming, and moves by at most FadeRate per unscaled second.
        /// </summary>
        private float _opacity = 1f;

        /// <summary>
        /// Registers a teammate's renderers once, so they dim with the teammate opacity.
        /// </summary>
        public static void TeammateRunner(OperationRunner runner)
        {
            // Once more than 200 runners are held, further ones are ignored; Apply drops destroyed
            // or inactive runners, but only while teammates are dimmed.
            if (runner == null || TeammateRunners.ContainsKey(runner) || TeammateRunners.Count > 200)
            {
                return;
            }
            // Inactive children are included, so children switched on later still dim, but
            // renderers added after this call are never picked up.
            TeammateRunners[runner] = runner.GetComponentsInChildren<SpriteRenderer>(true);
        }

        private void LateUpdate()
        {
            // The delegate is cached so that a new one is not created from the method group on
            // every frame.
            if (_apply == null)
            {
                _apply = Apply;
            }
            Guard.Run("Clear view", _apply);
        }

        private System.Action _apply;

        private static bool On { get { return Plugin.ClearViewEnabled != null && Plugin.ClearViewEnabled.Value; } }

        /// <summary>Records a fired projectile: a teammate's always, the player's own when projectiles
        /// are set to dim.</summary>
        public static void Fired(Projectile projectile, Character owner)
        {
            if (projectile == null)
            {
                return;
            }
            bool teammate = Coop.CoopCopies.Count > 0 && Coop.CoopCopies.BelongsToCopy(owner);
            if (teammate)
            {
                TeammateShots.Add(projectile);
            }
            else
            {
                TeammateShots.Remove(projectile);
            }
            // Teammate shots are always recorded; the player's own only when clear view and
            // projectile dimming are on and the owner is player-side.
            if (!teammate && (!On || Plugin.ClearViewProjectiles?.Value != true
                || !Codex.FilmClutter.IsPlayerSide(owner)))
            {
                return;
            }
            // Renderers are captured once here, inactive ones included.
            Projectiles[projectile] = projectile.GetComponentsInChildren<SpriteRenderer>(true);
        }

        private static float TeammateOpacity
        {
            get
            {
                return Coop.CoopCopies.Count > 0 ? Coop.TeammateLook.Opacity : 1f;
            }
        }

        /// <summary>Gives a despawned projectile's renderers their own opacity back.</summary>
        public static void Despawned(Projectile projectile)
        {
            SpriteRenderer[] renderers;
            // Only recorded projectiles have anything to give back.
            if (projectile == null || !Projectiles.TryGetValue(projectile, out renderers))
            {
                return;
            }
            Projectiles.Remove(projectile);
            TeammateShots.Remove(projectile);
            foreach (SpriteRenderer renderer in renderers)
            {
                Restore(renderer);
            }
        }

        private void Apply()
        {
            // Apply keeps running while the feature is off as long as anything is still dimmed or
            // tracked, so those renderers get restored.
            if (Renderers.Count == 0 && Projectiles.Count == 0 && !On
                && Coop.CoopCopies.Count == 0)
            {
                return;
            }
            int frame = Time.frameCount;

            // For example, 20 alive effects and 12 tracked projectiles give a busy count of 32.
            int busy = 0;
            foreach (EffectPoolInstance instance in Codex.FilmClutter.PlayerEffects)
            {
                if (instance != null && instance.state == EffectPoolInstance.State.Alive)
                {
                    busy++;
                }
            }

            Gone.Clear();
            foreach (KeyValuePair<Projectile, SpriteRenderer[]> pair in Projectiles)
            {
                // Destroyed or disabled projectiles are dropped; their renderers are not dimmed
                // this frame, so the stale pass below restores them.
                if (pair.Key == null || !pair.Key.isActiveAndEnabled)
                {
                    Gone.Add(pair.Key);
                }
            }
            foreach (Projectile projectile in Gone)
            {
                Projectiles.Remove(projectile);
                TeammateShots.Remove(projectile);
            }
            busy += Projectiles.Count;

            // When off, the target is 1, so opacity eases back up rather than snapping.
            float target = On ? Target(busy) : 1f;
            // From 1 down to 0.4 at a FadeRate of 1.2, this takes half a second; at 60 frames a
            // second it is about 0.02 per frame.
            _opacity = Mathf.MoveTowards(_opacity, target, Time.unscaledDeltaTime * FadeRate);
            // A teammate's opacity multiplies in on top of the player's own.
            float teammateOpacity = _opacity * TeammateOpacity;

            // Anything at 0.999 or above counts as not dimmed; skipping it leaves renderers
            // unstamped, and the stale pass then restores them.
            if (_opacity < 0.999f || teammateOpacity < 0.999f)
            {
                foreach (EffectPoolInstance instance in Codex.FilmClutter.PlayerEffects)
                {
                    if (instance == null || instance.state != EffectPoolInstance.State.Alive || instance.renderer == null)
                    {
                        continue;
                    }
                    float mine = Codex.FilmClutter.IsTeammates(instance) ? teammateOpacity : _opacity;
                    if (mine >= 0.999f)
                    {
                        continue;
                    }
                    Dim(instance.renderer, frame, mine);
                }
                if (teammateOpacity < 0.999f && TeammateRunners.Count > 0)
                {
                    RunnersGone.Clear();
                    foreach (KeyValuePair<OperationRunner, SpriteRenderer[]> pair in TeammateRunners)
                    {
                        // A destroyed or inactive runner is dropped, and its renderers fall to the
                        // stale pass.
                        if (pair.Key == null || !pair.Key.gameObject.activeInHierarchy)
                        {
                            RunnersGone.Add(pair.Key);
                            continue;
                        }
                        foreach (SpriteRenderer renderer in pair.Value)
                        {
                            if (renderer != null)
                            {
                                Dim(renderer, frame, teammateOpacity);
                            }
                        }
                    }
                    foreach (OperationRunner gone in RunnersGone)
                    {
                        TeammateRunners.Remove(gone);
                    }
                }
                foreach (KeyValuePair<Projectile, SpriteRenderer[]> pair in Projectiles)
                {
                    float mine = TeammateShots.Contains(pair.Key) ? teammateOpacity : _opacity;
                    if (mine >= 0.999f)
                    {
                        continue;
                    }
                    foreach (SpriteRenderer renderer in pair.Value)
                    {
                        if (renderer != null)
                        {
                            Dim(renderer, frame, mine);
                        }
                    }
                }
            }

            // Anything this frame no longer touched goes back to its own opacity.
            Stale.Clear();
            // Every Dim stamps the frame, so anything unstamped here was not dimmed this frame:
            // the feature was turned off, its opacity rose back near 1, or it is no longer
            // tracked.
            foreach (KeyValuePair<SpriteRenderer, Faded> pair in Renderers)
            {
                if (pair.Value.Frame != frame)
                {
                    Stale.Add(pair.Key);
                }
            }
            foreach (SpriteRenderer renderer in Stale)
            {
                Restore(renderer);
            }

            // Destroyed entries are pruned every 10 unscaled seconds.
            if (Time.unscaledTime >= _nextPrune)
            {
                _nextPrune = Time.unscaledTime + 10f;
                Codex.FilmClutter.PruneDestroyed();
            }
        }

        /// <summary>
        /// How far to dim, by how far the run has got and by how much is happening; the larger one
        /// wins.
        /// </summary>
        private static float Target(int busy)
        {
            // A missing setting counts as on.
            bool runs = Plugin.ClearViewOverRun?.Value ?? true;
            bool intense = Plugin.ClearViewWhenBusy?.Value ?? true;
            // With both switches off, fade is 1 and the target is the floor itself. For example,
            // in chapter 2 with 32 busy, the fade is max(0.5, 0.75) = 0.75, and with the default
            // floor of 0.4 this gives 1 − 0.6 × 0.75 = 0.55.
            float fade = !runs && !intense ? 1f : Mathf.Max(
                runs ? RunProgress() : 0f,
                intense ? BusyFade(busy) : 0f);
            // The floor is clamped to between 0.05 and 1, so nothing is ever driven fully
            // invisible.
            return Mathf.Lerp(1f, Mathf.Clamp(Plugin.ClearViewLowest?.Value ?? DefaultLowest, 0.05f, 1f), fade);
        }

        /// <summary>
        /// Any chapter type not listed gives 0, and so no run-based dimming.
        /// </summary>
        internal static float RunProgress(Level.Chapter.Type chapter)
        {
            switch (chapter)
            {
                case Level.Chapter.Type.Chapter1:
                case Level.Chapter.Type.HardmodeChapter1: return 0.25f;
                case Level.Chapter.Type.Chapter2:
                case Level.Chapter.Type.HardmodeChapter2: return 0.5f;
                case Level.Chapter.Type.Chapter3:
                case Level.Chapter.Type.HardmodeChapter3: return 0.75f;
                case Level.Chapter.Type.Chapter4:
                case Level.Chapter.Type.HardmodeChapter4:
                case Level.Chapter.Type.HardmodeChapter5: return 1f;
                default: return 0f;
            }
        }

        private static float RunProgress()
        {
            // Without a service, level manager or current chapter, the progress is 0.
            Level.Chapter chapter = Singleton<Services.Service>.Instance?.levelManager?.currentChapter;
            return chapter == null ? 0f : RunProgress(chapter.type);
        }

        /// <summary>The default floor the dim goes down to.</summary>
        internal const float DefaultLowest = 0.4f;
        /// <summary>
        /// In opacity per unscaled second, so pausing or slowing game time does not stall the fade.
        /// </summary>
        private const float FadeRate = 1.2f;

        internal static float BusyFade(int busy)
        {
            if (busy <= BusyFrom)
            {
                return 0f;
            }
            // For example, a busy count of 24 gives (24 − 8) / 32 = 0.5.
            return Mathf.Clamp01((busy - BusyFrom) / (float)(BusyFull - BusyFrom));
        }

        /// <summary>
        /// How each renderer has been touched: its own opacity, what was last written, and the frame
        /// it was last dimmed on. A renderer whose opacity is no longer the one last written has been
        /// changed by something else, and that opacity becomes its own.
        /// </summary>
        private sealed class Faded
        {
            public float Base;
            public float Written;
            /// <summary>
            /// Compared with Time.frameCount in Apply's stale pass.
            /// </summary>
            public int Frame;
        }

        private static void Dim(SpriteRenderer renderer, int frame, float opacity)
        {
            Color color = renderer.color;
            Faded faded;
            if (!Renderers.TryGetValue(renderer, out faded))
            {
                // The first time a renderer is dimmed, its current alpha becomes its own.
                faded = new Faded { Base = color.a };
                Renderers[renderer] = faded;
            }
            else if (Mathf.Abs(color.a - faded.Written) > 0.002f)
            {
                // An alpha more than 0.002 away from the one last written was set by something
                // else, so it becomes the new base rather than being dimmed twice.
                faded.Base = color.a;
            }
            // For example, a base of 0.8 at opacity 0.5 writes 0.4.
            color.a = faded.Base * opacity;
            renderer.color = color;
            faded.Written = color.a;
            faded.Frame = frame;
        }

        private static void Restore(SpriteRenderer renderer)
        {
            // A true null cannot be a Dictionary key. A destroyed renderer compares equal to null
            // under Unity's overload yet is still an object, so it is only removed from Renderers
            // without its color being touched.
            if ((object)renderer == null)
            {
                return;
            }
            Faded faded;
            if (renderer == null || !Renderers.TryGetValue(renderer, out faded))
            {
                Renderers.Remove(renderer);
                return;
            }
            Renderers.Remove(renderer);

            Color color = renderer.color;
            // If something else wrote a new alpha after this code did, that value is left in
            // place.
            if (Mathf.Abs(color.a - faded.Written) > 0.002f)
            {
                return;      // Something else has written to it since.
            }
            color.a = faded.Base;
            renderer.color = color;
        }
    }
}
