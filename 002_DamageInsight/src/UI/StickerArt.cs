/*
 * Turns a sticker index into a Sprite by looking up its name in SocialRules.Stickers, reading the
 * matching PNG from the assembly's embedded resources and keeping the result in a static cache
 * keyed by index. Every failure returns null and caches nothing, so a later call tries again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DamageInsight.Coop.Social;
using UnityEngine;

namespace DamageInsight.UI
{
    // The picture a sticker shows, read from the assembly's embedded
    // resources once and cached after that.
    internal static class StickerArt
    {
        private static readonly Dictionary<int, Sprite> Cache = new Dictionary<int, Sprite>();

        public static Sprite Get(int sticker)
        {
            if (sticker < 0 || sticker >= SocialRules.Stickers.Length) return null;
            // The truth test on the cached Sprite also rejects one that Unity has already
            // destroyed, which is then loaded again.
            if (Cache.TryGetValue(sticker, out var hit) && hit) return hit;

            const string prefix = "DamageInsight.Stickers.";
            var suffix = SocialRules.Stickers[sticker] + ".png";
            try
            {
                using (var stream = typeof(StickerArt).Assembly.GetManifestResourceStream(prefix + suffix))
                {
                    if (stream == null) return null;
                    // The resource stream is copied into memory because LoadImage needs the whole
                    // file as a byte array.
                    using (var copy = new MemoryStream())
                    {
                        stream.CopyTo(copy);
                        // The 2x2 size is only a start; LoadImage resizes the texture to the
                        // decoded image.
                        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                        {
                            filterMode = FilterMode.Point,
                            wrapMode = TextureWrapMode.Clamp,
                        };
                        if (!ImageConversion.LoadImage(texture, copy.ToArray())) return null;
                        texture.filterMode = FilterMode.Point;
                        // Both the texture and the sprite are kept across scene loads so that a
                        // cached entry stays usable.
                        UnityEngine.Object.DontDestroyOnLoad(texture);
                        var sprite = Sprite.Create(texture,
                            new Rect(0, 0, texture.width, texture.height),
                            new Vector2(0.5f, 0.5f), 100f);
                        UnityEngine.Object.DontDestroyOnLoad(sprite);
                        Cache[sticker] = sprite;
                        return sprite;
                    }
                }
            }
            catch (Exception e)
            {
                // Only the index and the exception message are logged; the caller just sees null.
                Plugin.Log.LogWarning("[Coop] stickers: picture " + sticker
                    + " could not be loaded (" + e.Message + ")");
                return null;
            }
        }
    }
}
