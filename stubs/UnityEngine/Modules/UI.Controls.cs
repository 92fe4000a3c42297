// Stand-in for Unity's UI controls (UnityEngine.UI: Selectable, Button, Scrollbar, ScrollRect, InputField,
// Navigation): not the real engine. Controls hold their values and invoke their events; nothing is drawn.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public struct Navigation
    {
        public enum Mode
        {
            None = 0,
            Horizontal = 1,
            Vertical = 2,
            Automatic = 3,
            Explicit = 4
        }

        public Mode mode { get; set; }
    }

    [RequireComponent(typeof(RectTransform))]
    public class Selectable : UIBehaviour
    {
        public enum Transition
        {
            None,
            ColorTint,
            SpriteSwap,
            Animation
        }

        public Transition transition { get; set; } = Transition.ColorTint;

        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };

        public Graphic targetGraphic { get; set; }

        public bool interactable { get; set; } = true;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        /// <summary>
        /// Unity's Button invokes onClick on a pointer click or a submit. Nothing here does, so
        /// only a direct Invoke raises it.
        /// </summary>
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class Scrollbar : Selectable
    {
        public enum Direction
        {
            LeftToRight,
            RightToLeft,
            BottomToTop,
            TopToBottom
        }

        public RectTransform handleRect { get; set; }

        public Direction direction { get; set; } = Direction.LeftToRight;
    }

    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour
    {
        public enum MovementType
        {
            Unrestricted,
            Elastic,
            Clamped
        }

        public enum ScrollbarVisibility
        {
            Permanent,
            AutoHide,
            AutoHideAndExpandViewport
        }

        public RectTransform content { get; set; }

        public RectTransform viewport { get; set; }

        public bool horizontal { get; set; } = true;

        public bool vertical { get; set; } = true;

        public MovementType movementType { get; set; } = MovementType.Elastic;

        public bool inertia { get; set; } = true;

        public float scrollSensitivity { get; set; } = 1f;

        public Scrollbar verticalScrollbar { get; set; }

        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }

        /// <summary>
        /// Unity works this value out from where the content sits and moves the content when it is
        /// set. Here it is only stored.
        /// </summary>
        public float verticalNormalizedPosition { get; set; }
    }

    // The plugin only asks whether a game's own InputField has the focus; it is focused while selected.
    public class InputField : Selectable
    {
        public bool isFocused => EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject;
    }
}
