// Stand-in for Unity's UnityEngine.EventSystems (EventSystem, input module, pointer events and handler interfaces):
// not the real engine. The event system keeps the selected object and tells it (ISelectHandler/IDeselectHandler);
// there is no pointer, so pointer and drag handlers are only called by whoever calls them.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake()
        {
            foreach (RequireComponent required in GetType().GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (required.m_Type0 == typeof(RectTransform))
                {
                    RectTransformOf(this);
                }
            }
        }

        // UI components live on a RectTransform; a plain Transform is swapped for one, as Unity's
        // RequireComponent(typeof(RectTransform)) does.
        internal static RectTransform RectTransformOf(Component component)
        {
            if (component.transform is RectTransform rect)
            {
                return rect;
            }
            return component.gameObject.AddComponent<RectTransform>();
        }
    }

    public class BaseEventData
    {
        /// <summary>
        /// The event system passed in is ignored here, while Unity's BaseEventData keeps it and
        /// reads currentInputModule and selectedObject from it.
        /// </summary>
        public BaseEventData(EventSystem eventSystem)
        {
        }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton
        {
            Left = 0,
            Right = 1,
            Middle = 2
        }

        public PointerEventData(EventSystem eventSystem)
            : base(eventSystem)
        {
        }

        public InputButton button { get; set; }

        public Vector2 delta { get; set; }
    }

    public interface IEventSystemHandler
    {
    }

    public interface IPointerDownHandler : IEventSystemHandler
    {
        void OnPointerDown(PointerEventData eventData);
    }

    public interface IPointerUpHandler : IEventSystemHandler
    {
        void OnPointerUp(PointerEventData eventData);
    }

    public interface IPointerEnterHandler : IEventSystemHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler : IEventSystemHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }

    public interface IBeginDragHandler : IEventSystemHandler
    {
        void OnBeginDrag(PointerEventData eventData);
    }

    public interface IDragHandler : IEventSystemHandler
    {
        void OnDrag(PointerEventData eventData);
    }

    public interface IEndDragHandler : IEventSystemHandler
    {
        void OnEndDrag(PointerEventData eventData);
    }

    public interface ISelectHandler : IEventSystemHandler
    {
        void OnSelect(BaseEventData eventData);
    }

    public interface IDeselectHandler : IEventSystemHandler
    {
        void OnDeselect(BaseEventData eventData);
    }

    public class EventSystem : UIBehaviour
    {
        // Enabled event systems in the order they were enabled; the first is current.
        private static readonly List<EventSystem> enabledSystems = new List<EventSystem>();

        public static EventSystem current
        {
            get
            {
                enabledSystems.RemoveAll(s => s == null);
                return enabledSystems.Count > 0 ? enabledSystems[0] : null;
            }
        }

        public bool sendNavigationEvents { get; set; } = true;

        public GameObject currentSelectedGameObject { get; private set; }

        /// <summary>
        /// Unity sends OnDeselect before it changes the selection and refuses a nested call made
        /// from a handler. Here the selection is already the new object while OnDeselect handlers
        /// run, and calls may nest. Handlers on disabled components are called too, though Unity
        /// passes over them.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected)
        {
            if (currentSelectedGameObject == selected)
            {
                return;
            }
            var data = new BaseEventData(this);
            var previous = currentSelectedGameObject;
            currentSelectedGameObject = selected;
            if (previous != null)
            {
                foreach (var handler in previous.GetComponents<IDeselectHandler>())
                {
                    handler.OnDeselect(data);
                }
            }
            if (selected != null)
            {
                foreach (var handler in selected.GetComponents<ISelectHandler>())
                {
                    handler.OnSelect(data);
                }
            }
        }

        protected virtual void OnEnable()
        {
            enabledSystems.Add(this);
        }

        protected virtual void OnDisable()
        {
            enabledSystems.Remove(this);
        }
    }

    /// <summary>
    /// Unity's module reads mouse, touch and keyboard input and sends pointer events. This one is
    /// empty, so no event ever comes from input.
    /// </summary>
    public class StandaloneInputModule : UIBehaviour
    {
    }
}
