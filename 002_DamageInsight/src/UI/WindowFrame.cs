using UnityEngine;
using UnityEngine.EventSystems;

namespace DamageInsight.UI
{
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
