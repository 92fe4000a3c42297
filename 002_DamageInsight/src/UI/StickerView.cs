/*
 * Shows received stickers on a lazily made overlay canvas, with one reused image per player slot
 * placed over that player's character. Show restarts a slot's timer and makes its image visible.
 * Tick, run each frame, places, scales and fades every visible image by its age and hides it once
 * the age passes Stay. Destroy removes the canvas and forgets all slots.
 */
using System.Collections.Generic;
using DamageInsight.Coop;
using UnityEngine;
using UnityEngine.UI;

namespace DamageInsight.UI
{
    // Floats over a teammate's head: pop in, hold, fade out, then gone.
    internal sealed class StickerView
    {
        private const float Stay = 2.5f;
        private const float Pop = 0.15f;
        private const float Fade = 0.4f;

        private const float Size = 96;  // virtual canvas pixels
        private const float Lift = 30;  // rises this far over the stay

        /// <summary>
        /// Keyed by slot, so a new sticker from the same player replaces the one still showing
        /// instead of stacking.
        /// </summary>
        private readonly Dictionary<int, Shown> _shown = new Dictionary<int, Shown>();
        private Canvas _canvas;

        public void Show(int slot, int sticker, bool heart)
        {
            var art = StickerArt.Get(sticker);
            if (art == null) return;
            if (_canvas == null) _canvas = UiKit.OverlayCanvas("DamageInsight_Stickers", 45);

            if (!_shown.TryGetValue(slot, out var shown) || shown.Image == null)
            {
                var image = UiKit.Image("Sticker " + slot, _canvas.transform, Color.white, null);
                image.preserveAspect = true;
                image.raycastTarget = false;
                var rt = image.rectTransform;
                rt.anchorMin = rt.anchorMax = Vector2.zero;
                // The bottom-centre pivot makes the image sit above the point it is placed at.
                rt.pivot = new Vector2(0.5f, 0f);
                rt.sizeDelta = new Vector2(Size, Size);
                shown = new Shown { Image = image };
                _shown[slot] = shown;
            }
            shown.Image.sprite = art;
            shown.Image.color = heart ? new Color(1f, 0.75f, 0.78f, 1f) : Color.white;
            // Unscaled time keeps the animation the same when the game's time scale changes.
            shown.At = Time.unscaledTime;
            shown.Image.gameObject.SetActive(true);
            ReviveSound.Pop();
        }

        public void Tick()
        {
            if (_canvas == null || _shown.Count == 0) return;
            float now = Time.unscaledTime;
            foreach (var pair in _shown)
            {
                var shown = pair.Value;
                if (shown.Image == null || !shown.Image.gameObject.activeSelf) continue;
                float age = now - shown.At;
                var owner = CoopRuntime.Instance?.CharacterOf(pair.Key);
                if (age > Stay) { shown.Image.gameObject.SetActive(false); continue; }
                // When the owner can't be found or Spot reports off, the image is only made
                // transparent and stays active, so it comes back if the player is found again
                // before Stay runs out.
                if ((owner == null || !TeammateTags.Spot(owner, out var at, out var off, out _)) || off)
                {
                    var faded = shown.Image.color;
                    faded.a = 0;
                    shown.Image.color = faded;
                    continue;
                }
                // Pops from 0.3 up to 1.2 over the first 0.15 s, then settles back to 1 by 0.3 s;
                // at age 0.075 the scale is 0.75.
                float scale = age < Pop ? Mathf.Lerp(0.3f, 1.2f, age / Pop)
                    : age < 0.3f ? Mathf.Lerp(1.2f, 1f, (age - Pop) / Pop)
                    : 1f;
                // Fades over the last 0.4 s; at age 2.3 alpha is (2.5 − 2.3) / 0.4 = 0.5.
                float alpha = age > Stay - Fade ? Mathf.Clamp01((Stay - age) / Fade)
                    : 1f;
                var rt = shown.Image.rectTransform;
                // Sits 42 virtual px above the spot plus a share of Lift that grows with age; at
                // age 1.25 the offset is 42 + 15 = 57.
                rt.anchoredPosition = at + new Vector2(0, 42 + Lift * Mathf.Clamp01(age / Stay));
                rt.localScale = Vector3.one * scale;
                var c = shown.Image.color;
                c.a = alpha;
                shown.Image.color = c;
            }
        }

        public void Destroy()
        {
            // The images are children of the canvas, so destroying it removes them too.
            if (_canvas != null) Object.Destroy(_canvas.gameObject);
            _canvas = null;
            _shown.Clear();
        }

        private sealed class Shown
        {
            public Image Image;
            public float At;
        }
    }
}
