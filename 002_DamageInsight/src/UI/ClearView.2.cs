using Characters;
using Characters.Projectiles;
using DamageInsight.Codex;
using DamageInsight.Patches;
using Level;
using Services;
using Singletons;
using UnityEngine;

namespace DamageInsight.UI
{
    // Keeps the danger readable as the run goes on: the player's own effects and projectiles fade as the run
    // reaches later chapters or the screen fills up. The fade eases in and out, and a sprite is given back its
    // own alpha once it is no longer dimmed.
    public sealed class ClearView : MonoBehaviour
    {
        public const int BusyFrom = 8;
        public const int BusyFull = 40;

        // The dimmed sprites, and the sprites of the player's projectiles in flight.
        private float _nextPrune;
        /// <summary>
        /// Keyed by renderer, it holds only sprites this class has dimmed, so Restore can hand back
        /// their alpha.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<SpriteRenderer, Faded> Renderers =
            new System.Collections.Generic.Dictionary<SpriteRenderer, Faded>();
        private static readonly System.Collections.Generic.Dictionary<Projectile, SpriteRenderer[]> Projectiles =
            new System.Collections.Generic.Dictionary<Projectile, SpriteRenderer[]>();
        private static readonly System.Collections.Generic.List<SpriteRenderer> Stale =
            new System.Collections.Generic.List<SpriteRenderer>();
        /// <summary>
        /// Removals are gathered into these lists first because a dictionary cannot be changed
        /// while it is enumerated.
        /// </summary>
        private static readonly System.Collections.Generic.List<Projectile> Gone =
            new System.Collections.Generic.List<Projectile>();

        // The alpha a sprite had before it was dimmed, the alpha last written to it, and the frame it was written in.
        private sealed class Faded
        {
            public float Base;
            public float Written;
            public int Frame;
        }

        private static bool On => Plugin.ClearViewEnabled?.Value ?? false;

        // Caches the sprites of a projectile the player's side fired.
        public static void Fired(Projectile projectile, Character owner)
        {
            if (On && Plugin.ClearViewProjectiles?.Value == true && projectile != null && FilmClutter.IsPlayerSide(owner))
            {
                // Inactive children are included, so sprites switched on later in flight are
                // dimmed too.
                Projectiles[projectile] = projectile.GetComponentsInChildren<SpriteRenderer>(true);
            }
        }

        public static void Despawned(Projectile projectile)
        {
            if (projectile == null || !Projectiles.TryGetValue(projectile, out SpriteRenderer[] ours))
            {
                return;
            }
            // Removed before restoring so a despawned projectile is not dimmed again on the next
            // frame.
            Projectiles.Remove(projectile);
            foreach (SpriteRenderer renderer in ours)
            {
                Restore(renderer);
            }
        }

        private void LateUpdate()
        {
            // The delegate is cached so LateUpdate does not allocate a new one each frame.
            if (_apply == null)
            {
                _apply = Apply;
            }
            Guard.Run("Clear view", _apply);
        }

        private void Apply()
        {
            // Skipped only when nothing is dimmed or tracked and the feature is off; with it
            // switched off but sprites still dimmed, the fade must still ease back to 1.
            if (Renderers.Count == 0 && Projectiles.Count == 0 && !On)
            {
                return;
            }
            int frame = Time.frameCount;
            int busy = 0;
            foreach (EffectPoolInstance instance in FilmClutter.PlayerEffects)
            {
                if (instance != null && instance.state == EffectPoolInstance.State.Active)
                {
                    busy++;
                }
            }
            Gone.Clear();
            foreach (System.Collections.Generic.KeyValuePair<Projectile, SpriteRenderer[]> pair in Projectiles)
            {
                if (pair.Key == null || !pair.Key.isActiveAndEnabled)
                {
                    Gone.Add(pair.Key);
                }
            }
            foreach (Projectile projectile in Gone)
            {
                Projectiles.Remove(projectile);
            }
            busy += Projectiles.Count;
            float target = On ? Target(busy) : 1f;
            // At 1.2 per second a full swing from 1 to 0.4 takes half a second.
            _opacity = Mathf.MoveTowards(_opacity, target, Time.unscaledDeltaTime * 1.2f);
            // Near full opacity no sprite is touched; the stale pass below then restores every
            // tracked one.
            if (_opacity < 0.999f)
            {
                foreach (EffectPoolInstance instance in FilmClutter.PlayerEffects)
                {
                    if (instance != null && instance.state == EffectPoolInstance.State.Active && instance.renderer != null)
                    {
                        Dim(instance.renderer, frame);
                    }
                }
                foreach (SpriteRenderer[] sprites in Projectiles.Values)
                {
                    foreach (SpriteRenderer renderer in sprites)
                    {
                        if (renderer != null)
                        {
                            Dim(renderer, frame);
                        }
                    }
                }
            }
            Stale.Clear();
            foreach (System.Collections.Generic.KeyValuePair<SpriteRenderer, Faded> pair in Renderers)
            {
                // Any sprite not dimmed this frame, be it an effect that ended or one no longer in
                // the lists, is given its alpha back.
                if (pair.Value.Frame != frame)
                {
                    Stale.Add(pair.Key);
                }
            }
            foreach (SpriteRenderer renderer in Stale)
            {
                Restore(renderer);
            }
            if (Time.unscaledTime >= _nextPrune)
            {
                // Destroyed entries are pruned at most once every ten seconds rather than every
                // frame.
                _nextPrune = Time.unscaledTime + 10f;
                FilmClutter.PruneDestroyed();
            }
        }

        // The run's share and the count of effects on screen, whichever reads as more. Each is a setting, both on
        // by default; with both off the fade sits at its lowest.
        private float _opacity = 1f;
        private System.Action _apply;

        private static float Target(int busy)
        {
            bool overRun = Plugin.ClearViewOverRun?.Value ?? true;
            bool whenBusy = Plugin.ClearViewWhenBusy?.Value ?? true;
            // With both sources off lateness is 1, so the target sits at the lowest setting.
            float lateness = !overRun && !whenBusy
                ? 1f
                : System.Math.Max(overRun ? RunProgress() : 0f, whenBusy ? BusyFade(busy) : 0f);
            // The lowest alpha is held to 0.05..1, so sprites never vanish fully even with a bad
            // setting.
            float lowest = Mathf.Clamp(Plugin.ClearViewLowest?.Value ?? 0.4f, 0.05f, 1f);
            return Mathf.Lerp(1f, lowest, lateness);
        }

        // How far through its chapters the run is, from none to all.
        internal static float RunProgress(Level.Chapter.Type chapter)
        {
            switch (chapter)
            {
                case Chapter.Type.Chapter4:
                case Chapter.Type.Chapter4B:
                    return 0.25f;
                case Chapter.Type.Chapter5:
                case Chapter.Type.Chapter5B:
                    return 0.5f;
                case Chapter.Type.Chapter6:
                case Chapter.Type.Chapter6B:
                    return 0.75f;
                case Chapter.Type.Chapter7:
                case Chapter.Type.Chapter7B:
                case Chapter.Type.Chapter8:
                    return 1f;
                default:
                    return 0f;
            }
        }

        private static float RunProgress()
        {
            Chapter chapter = Singleton<Service>.Instance?.levelManager?.currentChapter;
            return chapter == null ? 0f : RunProgress(chapter.type);
        }

        // How full the screen is with the player's own effects and projectiles: none up to BusyFrom, all from
        // BusyFull on.
        internal static float BusyFade(int busy)
        {
            // E.g. with 8 and 40, 24 items give (24 - 8) / 32 = 0.5; 8 or fewer give 0, 40 or more
            // give 1.
            return Mathf.Clamp01((busy - BusyFrom) / (float)(BusyFull - BusyFrom));
        }

        private void Dim(SpriteRenderer renderer, int frame)
        {
            Color color = renderer.color;
            if (!Renderers.TryGetValue(renderer, out Faded faded))
            {
                Renderers[renderer] = faded = new Faded { Base = color.a };
            }
            else if (Mathf.Abs(color.a - faded.Written) > 0.002f)
            {
                faded.Base = color.a;
            }
            color.a = faded.Base * _opacity;
            renderer.color = color;
            faded.Written = color.a;
            faded.Frame = frame;
        }

        // A sprite whose alpha was changed by something else since it was dimmed is left as it is.
        private static void Restore(SpriteRenderer renderer)
        {
            // A renderer whose object was destroyed compares equal to null in Unity, yet its entry
            // must still be removed; only a true null reference is skipped.
            if (!ReferenceEquals(renderer, null))
            {
                ClearView.Faded faded;
                if (renderer == null || !Renderers.TryGetValue(renderer, out faded))
                {
                    Renderers.Remove(renderer);
                    return;
                }
                Renderers.Remove(renderer);
                Color color = renderer.color;
                if (Mathf.Abs(color.a - faded.Written) <= 0.002f)
                {
                    color.a = faded.Base;
                    renderer.color = color;
                }
            }
        }
    }
}
