using DamageInsight.Environment;
using DamageInsight.Lang;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DamageInsight.UI
{
    /// <summary>Drag handle wiring: hands grab events up to the window frame.</summary>
    internal sealed class DragHandle : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public WindowFrame Frame;
        public void OnBeginDrag(PointerEventData eventData) { }
        /// <summary>
        /// Frame must be assigned before the first drag. The delta is in screen pixels since the
        /// last event.
        /// </summary>
        public void OnDrag(PointerEventData eventData) { Frame.MoveBy(eventData.delta); }
        public void OnEndDrag(PointerEventData eventData) { Frame.EndDrag(); }
    }

    /// <summary>Resize handle wiring: a corner of the frame, with the edges it moves.</summary>
    internal sealed class ResizeHandle : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public WindowFrame Frame;
        public bool LeftEdge;
        public bool TopEdge;
        public void OnBeginDrag(PointerEventData eventData) { }
        /// <summary>
        /// LeftEdge and TopEdge pick which edges follow the pointer. The opposite edges stay put.
        /// </summary>
        public void OnDrag(PointerEventData eventData) { Frame.ResizeBy(LeftEdge, TopEdge, eventData.delta); }
        public void OnEndDrag(PointerEventData eventData) { Frame.EndDrag(); }
    }

    /// <summary>A window rectangle in screen pixels, origin at the top-left corner.</summary>
    public struct Edges
    {
        public float Left, Top, Right, Bottom;
        /// <summary>
        /// Takes a size but stores far edges. For example, (10, 20, 300, 200) gives Right 310 and
        /// Bottom 220.
        /// </summary>
        public Edges(float left, float top, float width, float height)
        {
            Left = left; Top = top; Right = left + width; Bottom = top + height;
        }
        public float Width => Right - Left;
        public float Height => Bottom - Top;
        /// <summary>
        /// Values are rounded to whole pixels for logging.
        /// </summary>
        public override string ToString() => $"({Left:0},{Top:0} {Width:0}x{Height:0})";
    }
}
