using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.EventSystems;

namespace DamageInsight.UI
{
    /// <summary>
    /// A window the player moves and sizes with its handles: its rectangle in screen pixels, the
    /// panel placed from it, and the setting it is kept in ("x, y, width, height").
    /// </summary>
    public sealed class WindowFrame : MonoBehaviour
    {
        public RectTransform Panel;
        public ConfigEntry<string> Saved;
        public Vector2 MinSize = new Vector2(320f, 200f);
        public Edges Rect;

        /// <summary>The saved rectangle, or <paramref name="first"/> when none is saved or it cannot be read.</summary>
        public void Restore(Edges first)
        {
            Rect = first;
            var parts = (Saved?.Value ?? "").Split(',');
            var v = new float[4];
            if (parts.Length == 4 && System.Array.TrueForAll(new[] { 0, 1, 2, 3 },
                    i => float.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])))
                Rect = new Edges(v[0], v[1], Mathf.Max(v[2], MinSize.x), Mathf.Max(v[3], MinSize.y));
            Apply();
        }

        /// <summary>Screen deltas have y up; the rectangle's y goes down.</summary>
        public void MoveBy(Vector2 screenDelta)
        {
            Rect.Left += screenDelta.x; Rect.Right += screenDelta.x;
            Rect.Top -= screenDelta.y; Rect.Bottom -= screenDelta.y;
            Apply();
        }

        /// <summary>Moves the chosen edges, never below the smallest size.</summary>
        public void ResizeBy(bool leftEdge, bool topEdge, Vector2 delta)
        {
            if (leftEdge) Rect.Left = Mathf.Min(Rect.Left + delta.x, Rect.Right - MinSize.x);
            else Rect.Right = Mathf.Max(Rect.Right + delta.x, Rect.Left + MinSize.x);
            if (topEdge) Rect.Top = Mathf.Min(Rect.Top - delta.y, Rect.Bottom - MinSize.y);
            else Rect.Bottom = Mathf.Max(Rect.Bottom - delta.y, Rect.Top + MinSize.y);
            Apply();
        }

        /// <summary>A drag ended: the rectangle is kept.</summary>
        public void EndDrag()
        {
            if (Saved != null)
                Saved.Value = string.Format(CultureInfo.InvariantCulture, "{0:0}, {1:0}, {2:0}, {3:0}", Rect.Left, Rect.Top, Rect.Width, Rect.Height);
        }

        /// <summary>Places the panel: screen pixels become canvas units.</summary>
        private void Apply()
        {
            if (Panel == null) return;
            float scale = UiKit.CanvasScale > 0f ? UiKit.CanvasScale : 1f;
            UiKit.Place(Panel, Rect.Left / scale, Rect.Top / scale, Rect.Width / scale, Rect.Height / scale);
        }
    }

    // Drag handle of a window: moves the frame by the mouse delta.
    internal sealed class DragHandle : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public WindowFrame Frame;

        public void OnBeginDrag(PointerEventData eventData) { }

        /// <summary>
        /// Frame must be assigned before any drag.
        /// </summary>
        public void OnDrag(PointerEventData eventData) { Frame.MoveBy(eventData.delta); }

        public void OnEndDrag(PointerEventData eventData) { Frame.EndDrag(); }
    }

    // Resize handle of a window: sizes the frame from the given edges.
    internal sealed class ResizeHandle : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public WindowFrame Frame;
        public bool LeftEdge;
        public bool TopEdge;

        public void OnBeginDrag(PointerEventData eventData) { }

        /// <summary>
        /// The two flags choose which edges ResizeBy moves.
        /// </summary>
        public void OnDrag(PointerEventData eventData) { Frame.ResizeBy(LeftEdge, TopEdge, eventData.delta); }

        public void OnEndDrag(PointerEventData eventData) { Frame.EndDrag(); }
    }

    /// <summary>
    /// A rectangle stored as its four edges. Y grows downward: Bottom = Top + Height.
    /// </summary>
    public struct Edges
    {
        public float Left;
        public float Top;
        public float Right;
        public float Bottom;

        /// <summary>
        /// Takes a size but stores edges. (10, 20, 300, 200) gives Right 310 and Bottom 220.
        /// </summary>
        public Edges(float left, float top, float width, float height)
        {
            Left = left;
            Top = top;
            Right = left + width;
            Bottom = top + height;
        }

        public float Width => Right - Left;
        public float Height => Bottom - Top;

        public override string ToString()
        {
            // Rounds to whole units: "(10,20 300x200)".
            return string.Format("({0:0},{1:0} {2:0}x{3:0})", Left, Top, Width, Height);
        }
    }
}
