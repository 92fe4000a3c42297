/*
 * Builds small sprites from text patterns in which each character looks up a palette color. Pixels
 * turns a name into a grid of colors, with star_empty derived from the star as its outline. Get
 * copies that grid bottom-up into a point-filtered texture, wraps it in a centered sprite, and
 * caches the result by name. Names lists the pattern names plus star_empty, which are the names
 * that Pixels resolves.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DamageInsight.UI
{
    // Tiny hand-authored sprites for icon buttons — uploaded once, scaled up
    // with a point filter.
    public static class PixelIcons
    {
        /// <summary>
        /// Any pattern character missing here, such as '.', becomes a fully transparent pixel in
        /// Pixels.
        /// </summary>
        private static readonly Dictionary<char, Color32> Palette = new Dictionary<char, Color32>
        {
            ['y'] = new Color32(232, 184, 74, 255),  // gold
            ['Y'] = new Color32(255, 232, 154, 255), // gold highlight
            ['o'] = new Color32(168, 116, 36, 255),  // gold shade / outline
            ['r'] = new Color32(184, 58, 46, 255),   // red
            ['R'] = new Color32(122, 30, 24, 255),   // red shade
            ['w'] = new Color32(242, 236, 220, 255), // parchment
            ['g'] = new Color32(154, 143, 128, 255), // pale stone
            ['k'] = new Color32(58, 42, 30, 255),    // ink
            ['b'] = new Color32(107, 74, 46, 255),   // leather
            ['B'] = new Color32(156, 107, 60, 255),  // leather light
            ['c'] = new Color32(127, 200, 224, 255), // ice
            ['e'] = new Color32(20, 92, 44, 255),    // heal dark
            ['E'] = new Color32(61, 220, 110, 255),  // heal
            ['l'] = new Color32(184, 255, 200, 255), // heal shine
        };

        /// <summary>An empty 11 by 11 pattern: the placeholder of icons asked for but not drawn yet.</summary>
        private static readonly string[] Blank = Enumerable.Repeat("...........", 11).ToArray();

        /// <summary>
        /// Pixels takes the width from row 0 and indexes each row up to it, so every row of a
        /// pattern must be at least as long as its first.
        /// </summary>
        private static readonly Dictionary<string, string[]> Patterns = new Dictionary<string, string[]>
        {
            ["crown"] = new[]
            {
                "...........", "y....Y....y", "yy..yyy..yy", "yyy.yyy.yyy", "yyyyyyyyyyy",
                "yyYyyRyyYyy", "yyyyyyyyyyy", "ooooooooooo", "...........", "...........", "..........."
            },
            ["bones"] = new[]
            {
                "ww.......ww", "wwg.....gww", ".wwg...gww.", "..wwg.gww..", "...wwgww...",
                "....www....", "...wwgww...", "..wwg.gww..", ".wwg...gww.", "wwg.....gww", "ww.......ww"
            },
            ["flag"] = new[]
            {
                "bwwwwww....", "bwwwwwwwww.", "bwwwwgwwww.", "bwwwwwwwww.", "bwwwwwwg...",
                "b..........", "b..........", "b..........", "b..........", "b..........", "bb........."
            },
            ["hourglass"] = new[]
            {
                "bbbbbbbbbbb", ".b.......b.", ".bcccccccb.", "..bcccccb..", "...bcccb...",
                "....bcb....", "...b.c.b...", "..b..c..b..", ".b..ccc..b.", ".bcccccccb.", "bbbbbbbbbbb"
            },
            // A plus on emerald — reads as a heal at icon size.
            ["heal"] = new[]
            {
                "....eee....", "...elEEe...", "...elEEe...", ".eeelEEeee.", "ellllllEEEe",
                "eEEElEEEEEe", "eEEElEEEEEe", ".eeeEEEeee.", "...eEEEe...", "...eEEEe...", "....eee...."
            },
            // A corked red bottle.
            ["bottle"] = new[]
            {
                "....bbb....", "....BBB....", "....www....", "...wrrrw...", "..wrrrrrw..",
                ".wrrYrrrrw.", ".wrYrrrrrw.", ".wrrrrrrrw.", ".wRrrrrrRw.", "..wRRRRRw..", "...wwwww..."
            },
            // Down arrow over a tray.
            ["download"] = new[]
            {
                "....www....", "....www....", "....www....", "....www....", ".wwwwwwwww.",
                "..wwwwwww..", "...wwwww...", "....www....", ".....w.....", "w.........w", "wwwwwwwwwww"
            },
            ["chest"] = new[]
            {
                "...........", ".BBBBBBBBB.", "BbbbbbbbbbB", "BbbbbbbbbbB", "BBBBByBBBBB",
                "BbbbyYybbbB", "BbbbbybbbbB", "BbbbbbbbbbB", "BbbbbbbbbbB", "BBBBBBBBBBB", "..........."
            },
            ["trophy"] = new[]
            {
                "..yyyyyyy..", "yyyYyyyyoyy", "y.yYyyyyo.y", "y.yYyyyyo.y",
                ".yyYyyyyoy.", "...yYyyo...", "....yyo....", "....yyo....",
                "...yyyyo...", "..bbbbbbb..", "..BBBBBBB.."
            },
            // Gold star; star_empty reuses its mask as an outline.
            ["star"] = new[]
            {
                ".....y.....", "....yyy....", "....yYy....", "yyyyyYyyyyy", ".yyyyYyyyy.",
                "..yyyyyyy..", "..yyyyyyy..", ".yyyy.yyyy.", ".yyy...yyy.", "yy.......yy", "..........."
            },
            ["heart"] = new[]
            {
                "...........", ".rr.....rr.", "rrYr...rrrr", "rYrrr.rrrrr", "rrrrrrrrrrr",
                "rrrrrrrrrrR", ".rrrrrrrrR.", "..rrrrrrR..", "...rrrrR...", "....rrR....", ".....R....."
            },
            ["thumb"] = new[]
            {
                "....kk.....", "...kwk.....", "...kwk.....", "..kwwk.....", "kkkwwkkkkk.",
                "kbkwwwwwwwk", "kbkwwwwkkk.", "kbkwwwwwwwk", "kbkwwwwkkk.", "kbkwwwwwwk.", "kkkkkkkkk.."
            },
            // A wooden door with a knob.
            ["door"] = new[]
            {
                "...bbbbb...", "..bBBBBBb..", ".bBBBkBBBb.", "bBBBBkBBBBb", "bBBBBkBBBBb",
                "bBBBBkBBYBb", "bBBBBkBBBBb", "bBBBBkBBBBb", "bBBBBkBBBBb", "bBBBBkBBBBb", "bbbbbbbbbbb"
            },
            // Asked for by the co-op window, the door votes and the teammate tags; blank until drawn.
            ["skull"] = Blank, ["friend"] = Blank, ["mute"] = Blank, ["block"] = Blank,
            ["arrow"] = Blank, ["coins"] = Blank, ["sword"] = Blank,
        };

        /// <summary>
        /// star_empty is added by hand because it has no entry of its own; each read builds a new
        /// list.
        /// </summary>
        public static IReadOnlyCollection<string> Names => Patterns.Keys.Concat(new[] { "star_empty" }).ToList();

        // Cells -> color grid. star_empty reuses the star's silhouette and keeps just its
        // outline ring.
        public static Color32[,] Pixels(string name)
        {
            var empty = name == "star_empty";
            // star_empty reads the star pattern; an unknown name yields null, which Get passes on.
            if (!Patterns.TryGetValue(empty ? "star" : name, out var rows)) return null;
            var h = rows.Length;
            var w = rows[0].Length;
            var pixels = new Color32[h, w];
            // Cells outside the grid count as empty, so opaque cells on the border always count as
            // edge cells.
            bool Empty(int x, int y) => x < 0 || y < 0 || x >= w || y >= h || pixels[y, x].a == 0;
            for (var y = 0; y < h; y++)
            {
                for (var x = 0; x < w; x++)
                    pixels[y, x] = Palette.TryGetValue(rows[y][x], out var c) ? c : new Color32(0, 0, 0, 0);
            }
            if (!empty) return pixels;
            var ring = new Color32[h, w];
            for (var y = 0; y < h; y++)
            {
                for (var x = 0; x < w; x++)
                {
                    if (pixels[y, x].a == 0) continue;
                    // Only the four side neighbours are tested, not diagonals. In the star, the
                    // top tip at row 0, column 5 has empty cells to its left and right, so it is
                    // kept as outline. The 'Y' at row 3, column 5 has opaque cells on all four
                    // sides, so it becomes transparent.
                    var edge = Empty(x - 1, y) || Empty(x + 1, y) || Empty(x, y - 1) || Empty(x, y + 1);
                    ring[y, x] = edge ? Palette['o'] : new Color32(0, 0, 0, 0);
                }
            }
            return ring;
        }

        // Cached per name so repeated lookups reuse the texture. Pivot-centered so the sprite
        // can be scaled in place.
        private static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();

        public static Sprite Get(string name)
        {
            // A null or empty name returns null and is not cached.
            if (string.IsNullOrEmpty(name)) return null;
            // A destroyed Unity sprite compares equal to null, so the extra check rebuilds it
            // instead of returning the dead object.
            if (Cache.TryGetValue(name, out var cached) && cached != null) return cached;
            var pixels = Pixels(name);
            if (pixels == null) return null;

            var h = pixels.GetLength(0);
            var w = pixels.GetLength(1);
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            var data = new Color32[w * h];
            for (var y = 0; y < h; y++)
            {
                // Pattern row 0 is the top, but texture data starts at the bottom row; in an
                // 11-row icon, row 0 goes to data row 10.
                for (var x = 0; x < w; x++) data[(h - 1 - y) * w + x] = pixels[y, x];
            }
            tex.SetPixels32(data);
            // makeNoLongerReadable drops the CPU-side copy, so this texture's pixels cannot be
            // read back afterwards.
            tex.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            // At 100 pixels per unit, an 11-pixel icon is 0.11 units wide; the point filter keeps
            // cell edges hard when the sprite is scaled up.
            var sprite = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = "pix:" + name;
            // Keyed by the requested name, so star and star_empty get separate sprites.
            Cache[name] = sprite;
            return sprite;
        }
    }
}
