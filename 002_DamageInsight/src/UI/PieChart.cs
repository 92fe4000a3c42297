/*
 * Draws a ring-shaped pie chart pixel by pixel on the CPU into a square RGBA texture. Draw turns
 * slice values into cumulative fractions of the total. For each pixel it then works out the radius
 * and angle from the center, fades both ring edges over one pixel, and colours the pixel with the
 * first slice whose fraction covers that angle. The constructor draws an empty ring, so the
 * texture already shows something before any data arrives.
 */
using System.Collections.Generic;
using DamageInsight.Core;
using UnityEngine;

namespace DamageInsight.UI
{
    // Sector pie drawn into a CPU-side texture; no mesh renderer needed.
    public sealed class PieChart
    {
        public Texture2D Texture { get; }
        private readonly int Size;
        /// <summary>
        /// Inner hole radius as a fraction of the outer radius.
        /// </summary>
        private const float InnerRadius = 0.56f;
        /// <summary>
        /// Reused by every Draw, so redrawing allocates no pixel buffer.
        /// </summary>
        private readonly Color32[] _pixels;

        public PieChart(int size = 256)
        {
            Size = size;
            _pixels = new Color32[size * size];
            Texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false); 
            Texture.filterMode = FilterMode.Bilinear;
            Texture.wrapMode = TextureWrapMode.Clamp;
            Draw(new List<(double, Color)>());
        }

        public void Draw(IReadOnlyList<(double value, Color color)> slices)
        {
            var total = 0.0;
            foreach (var s in slices) total += s.value;
            var bounds = new float[slices.Count];
            var run = 0.0;
            for (var i = 0; i < slices.Count; i++)
            {
                run += slices[i].value;
                // Running bounds: values 1, 1, 2 give 0.25, 0.5, 1.0; when the total is 0 every
                // pixel of the ring takes the empty color.
                bounds[i] = total > 0 ? (float)(run / total) : 0f;
            }
            var empty = new Color32(58, 48, 68, 255);

            var c = Size * 0.5f;
            for (var y = 0; y < Size; y++)
            {
                for (var x = 0; x < Size; x++)
                {
                    // Maps pixel centers into -1 to 1 with the texture center at 0, so r is 1 on
                    // the outer edge.
                    var dx = (x + 0.5f - c) / c;
                    var dy = (y + 0.5f - c) / c;
                    var r = Mathf.Sqrt(dx * dx + dy * dy);
                    var px = 1f / c;
                    // Each factor ramps from 0 to 1 across one pixel, softening the outer circle
                    // and the inner hole.
                    var alpha = Mathf.Clamp01((1f - r) / px) * Mathf.Clamp01((r - InnerRadius) / px);
                    if (alpha <= 0f) { _pixels[y * Size + x] = new Color32(0, 0, 0, 0); continue; }

                    Color color = empty;
                    if (total > 0)
                    {
                        // Atan2(dx, dy) counts from +y, which is up because texture row 0 is the
                        // bottom, and grows toward +x, so slices run clockwise from the top; dx 1,
                        // dy 0 gives 0.25.
                        var frac = Mathf.Atan2(dx, dy) / (Mathf.PI * 2f);
                        if (frac < 0f) frac += 1f;
                        for (var i = 0; i < bounds.Length; i++)
                        {
                            // A slice of value 0 shares its bound with the slice before it, so it
                            // gets no visible arc.
                            if (frac <= bounds[i]) { color = slices[i].color; break; }
                        }
                    }
                    color.a *= alpha;
                    _pixels[y * Size + x] = color;
                }
            }
            Texture.SetPixels32(_pixels);
            Texture.Apply();
        }
    }
}
