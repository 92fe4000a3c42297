using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DamageInsight.UI
{
    /// <summary>How the pickup-support heal orbs are drawn.</summary>
    public sealed class HealOrbLook : MonoBehaviour
    {
        /// <summary>
        /// The field's default is Game, so an orb whose setting is already Game is never changed;
        /// any other setting builds its look on the first LateUpdate.
        /// </summary>
        public enum Kind
        {
            /// <summary>The game's own drawing.</summary>
            Game,
            Potion,
            Plus
        }

        /// <summary>The setting read as a look; a change applies at once.</summary>
        public static Kind Current => Enum.TryParse(Plugin.HealOrbLookSetting?.Value, out Kind kind) ? kind : Kind.Potion;

        private static float _nextSearch;
        private int _size;
        private Kind _kind;
        private SpriteRenderer _shown;
        /// <summary>
        /// Filled once, on the first look other than Game, and reused across later switches.
        /// </summary>
        private SpriteRenderer[] _originals = Array.Empty<SpriteRenderer>();
        private bool _drawnBottle;
        private float _nextLook;

        /// <summary>Attach the look to a spawned potion. size is the pickup size, 0 small to 2 big.</summary>
        public static void Attach(Component potion, int size)
        {
            HealOrbLook look = potion.gameObject.AddComponent<HealOrbLook>();
            look._size = Mathf.Clamp(size, 0, 2);
            // A random start point in the bob cycle keeps neighbouring orbs from moving in step.
            look._phase = UnityEngine.Random.value * 6f;
        }

        // The game's own bottle pictures, by sprite name.
        private static readonly string[] Bottles = { "PortablePotion", "AdvancedPotion", "KingPotion" };
        private static readonly Dictionary<string, Sprite> Found = new Dictionary<string, Sprite>();
        private static Sprite _glowSprite;
        /// <summary>
        /// Picture height in world units by size: small 0.7, medium 0.85, big 1.
        /// </summary>
        private static readonly float[] Heights = { 0.7f, 0.85f, 1f };
        private Transform _holder;
        private float _height;
        private float _phase;

        private void LateUpdate()
        {
            Kind want = Current;
            if (want != _kind)
            {
                Guard.Run("Heal orb look", () => Apply(want));
            }
            if (_kind == Kind.Game || _holder == null)
            {
                return;
            }
            if (_drawnBottle && Time.unscaledTime >= _nextLook)
            {
                _nextLook = Time.unscaledTime + 3f;
                Sprite bottle = Bottle(_size);
                if (bottle != null)
                {
                    Show(bottle);
                }
            }
            // The originals are switched off on every frame, so one that is re-enabled elsewhere
            // does not show through the new look.
            foreach (SpriteRenderer original in _originals)
            {
                if (original != null && original.enabled)
                {
                    original.enabled = false;
                }
            }
            // The bob amplitude is 8% of the picture height (0.08 units for a big orb), with a
            // period of about 2.9 seconds, and the scale pulses by 6%. Scaled time is used, so the
            // motion freezes at a time scale of zero.
            float t = Time.time * 2.2f + _phase;
            _holder.localPosition = new Vector3(0f, _height * 0.08f * Mathf.Sin(t), 0f);
            float breath = 1f + 0.06f * Mathf.Sin(t * 1.3f);
            _holder.localScale = new Vector3(breath, breath, 1f);
        }

        private void Apply(Kind kind)
        {
            // Any previous look is torn down and the originals re-enabled first, so switching to
            // Game restores the game's drawing.
            if (_holder != null)
            {
                Destroy(_holder.gameObject);
            }
            _holder = null;
            foreach (SpriteRenderer original in _originals)
            {
                if (original != null)
                {
                    original.enabled = true;
                }
            }
            _kind = kind;
            if (kind == Kind.Game)
            {
                return;
            }
            if (_originals.Length == 0)
            {
                _originals = GetComponentsInChildren<SpriteRenderer>(true);
            }
            // The new look copies the sorting layer and order of the first original with a sprite,
            // so it draws where the pickup did.
            SpriteRenderer source = _originals.FirstOrDefault(r => r.sprite != null) ?? _originals.FirstOrDefault();
            _height = Heights[_size];

            _holder = new GameObject("SkulInsight heal look").transform;
            _holder.SetParent(transform, false);
            Sprite picture = kind == Kind.Plus ? null : Bottle(_size);
            // Plus always uses the drawn heal icon; Potion falls back to a drawn bottle while the
            // game's sprite is not found, and marks it for later swapping.
            _drawnBottle = kind == Kind.Potion && picture == null;
            Sprite shown = picture ?? (kind == Kind.Plus ? PixelIcons.Get("heal") : PixelIcons.Get("bottle"));
            int layer = source != null ? source.sortingLayerID : 0;
            int order = source != null ? source.sortingOrder : 0;

            Glow(layer, order);

            _shown = new GameObject("Picture").AddComponent<SpriteRenderer>();
            _shown.transform.SetParent(_holder, false);
            _shown.sortingLayerID = layer;
            // The glow sits one step above the original's order and the picture two steps above,
            // so the picture covers the glow.
            _shown.sortingOrder = order + 2;
            Show(shown);

            foreach (SpriteRenderer original in _originals)
            {
                if (original != null)
                {
                    original.enabled = false;
                }
            }
        }

        private void Show(Sprite sprite)
        {
            if (_shown == null || sprite == null)
            {
                return;
            }
            _shown.sprite = sprite;
            // The mark stays only while the sprite name starts with "pix:", so the first game
            // bottle shown ends the 3-second rechecks.
            _drawnBottle = _drawnBottle && sprite.name.StartsWith("pix:", StringComparison.Ordinal);
            // Scales the sprite so its height matches the target: a sprite 0.32 units tall at size
            // 0 gets 0.7 / 0.32 ≈ 2.19.
            float scale = _height / Mathf.Max(0.01f, sprite.bounds.size.y);
            _shown.transform.localScale = new Vector3(scale, scale, 1f);
        }

        private void Glow(int layer, int order)
        {
            if (_glowSprite == null)
            {
                var texture = new Texture2D(32, 32, TextureFormat.RGBA32, mipChain: false);
                texture.wrapMode = TextureWrapMode.Clamp;
                var pixels = new Color32[32 * 32];
                for (int y = 0; y < 32; y++)
                {
                    for (int x = 0; x < 32; x++)
                    {
                        // Alpha falls from about 0.5 at the centre to 0 at the radius, squared for
                        // a soft edge; the corners stay clear.
                        float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(16f, 16f)) / 16f;
                        float a = Mathf.Clamp01(1f - d);
                        pixels[y * 32 + x] = new Color(0.45f, 1f, 0.55f, a * a * 0.55f);
                    }
                }
                texture.SetPixels32(pixels);
                texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
                _glowSprite = Sprite.Create(texture, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 100f);
            }
            var haze = new GameObject("Glow").AddComponent<SpriteRenderer>();
            haze.transform.SetParent(_holder, false);
            haze.sprite = _glowSprite;
            haze.sortingLayerID = layer;
            haze.sortingOrder = order + 1;
            // The 32-pixel sprite at 100 pixels per unit is 0.32 units tall, so the glow ends up
            // 1.9 times the picture height, or 1.9 units for a big orb.
            float scale = _height * 1.9f / _glowSprite.bounds.size.y;
            haze.transform.localScale = new Vector3(scale, scale, 1f);
        }

        /// <summary>The game's potion picture for a pickup size.</summary>
        private static Sprite Bottle(int size)
        {
            string name = Bottles[Mathf.Clamp(size, 0, 2)];
            if (Found.TryGetValue(name, out Sprite sprite) && sprite != null)
            {
                return sprite;
            }
            if (Time.unscaledTime < _nextSearch)
            {
                return null;
            }
            _nextSearch = Time.unscaledTime + 20f;
            // Collects each loaded sprite named like one of the three bottles; a later match with
            // the same name replaces the earlier one.
            foreach (Sprite candidate in Resources.FindObjectsOfTypeAll<Sprite>())
            {
                if (Array.IndexOf(Bottles, candidate.name) >= 0)
                {
                    Found[candidate.name] = candidate;
                }
            }
            if (Found.Count > 0)
            {
                Plugin.Log.LogInfo("Heal orbs: the game's potion pictures found (" + string.Join(", ", Found.Keys) + ")");
            }
            return Found.TryGetValue(name, out sprite) ? sprite : null;
        }
    }
}
