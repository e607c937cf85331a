// Stand-in for the Unity engine's event system (UnityEngine.EventSystems: EventSystem, event data, handler
// interfaces, UIBehaviour, input modules), for building and running WeatherOverhaul off the engine.
// Nothing reads the mouse or casts rays: a caller hands events to a control's own handlers
// (e.g. button.OnPointerClick(new PointerEventData(EventSystem.current))), and selection runs through
// SetSelectedGameObject, which sends OnDeselect/OnSelect as the engine does.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler
    {
    }

    public interface IPointerEnterHandler : IEventSystemHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler : IEventSystemHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }

    public interface IPointerDownHandler : IEventSystemHandler
    {
        void OnPointerDown(PointerEventData eventData);
    }

    public interface IPointerUpHandler : IEventSystemHandler
    {
        void OnPointerUp(PointerEventData eventData);
    }

    public interface IPointerClickHandler : IEventSystemHandler
    {
        void OnPointerClick(PointerEventData eventData);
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

    public interface IScrollHandler : IEventSystemHandler
    {
        void OnScroll(PointerEventData eventData);
    }

    public interface ISelectHandler : IEventSystemHandler
    {
        void OnSelect(BaseEventData eventData);
    }

    public interface IDeselectHandler : IEventSystemHandler
    {
        void OnDeselect(BaseEventData eventData);
    }

    public interface ISubmitHandler : IEventSystemHandler
    {
        void OnSubmit(BaseEventData eventData);
    }

    public class BaseEventData
    {
        readonly EventSystem m_EventSystem;

        public BaseEventData(EventSystem eventSystem)
        {
            m_EventSystem = eventSystem;
        }

        public bool used { get; private set; }

        public void Use() => used = true;

        public BaseInputModule currentInputModule => m_EventSystem != null ? m_EventSystem.currentInputModule : null;
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton
        {
            Left = 0,
            Right = 1,
            Middle = 2
        }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }

        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 pressPosition { get; set; }
        public Vector2 scrollDelta { get; set; }
        public InputButton button { get; set; }
        public int clickCount { get; set; }
        public Camera pressEventCamera { get; set; }
    }

    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake()
        {
        }

        protected virtual void OnEnable()
        {
        }

        protected virtual void OnDisable()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public abstract class BaseInputModule : UIBehaviour
    {
    }

    public class StandaloneInputModule : BaseInputModule
    {
    }

    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> s_Systems = new List<EventSystem>();

        GameObject m_Selected;

        // The first enabled event system, as the engine keeps it.
        public static EventSystem current
        {
            get
            {
                s_Systems.RemoveAll(s => s == null);
                return s_Systems.Count > 0 ? s_Systems[0] : null;
            }
            set
            {
                if (value == null) return;
                // A system that is not in the list is added here as well, while Unity moves a
                // system to the front only if OnEnable has already registered it.
                s_Systems.Remove(value);
                s_Systems.Insert(0, value);
            }
        }

        public bool alreadySelecting { get; private set; }

        public GameObject currentSelectedGameObject => m_Selected != null ? m_Selected : null;

        // The first enabled input module on the event system's object.
        public BaseInputModule currentInputModule
        {
            get
            {
                // Found again on each read, while Unity returns the module it activated in its own
                // Update; with no Update here, a module counts as soon as it is active.
                foreach (BaseInputModule m in GetComponents<BaseInputModule>())
                {
                    if (m != null && m.IsActive()) return m;
                }
                return null;
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (!s_Systems.Contains(this)) s_Systems.Add(this);
        }

        protected override void OnDisable()
        {
            s_Systems.Remove(this);
            base.OnDisable();
        }

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));

        // The old selection is told it lost the selection, then the new one that it has it.
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (alreadySelecting)
            {
                Debug.LogError("Attempting to select " + selected + " while already selecting an object.");
                return;
            }
            alreadySelecting = true;
            try
            {
                if (selected == currentSelectedGameObject) return;
                GameObject old = currentSelectedGameObject;
                if (old != null)
                {
                    foreach (IDeselectHandler h in Handlers<IDeselectHandler>(old)) h.OnDeselect(pointer);
                }
                m_Selected = selected;
                if (selected != null)
                {
                    foreach (ISelectHandler h in Handlers<ISelectHandler>(selected)) h.OnSelect(pointer);
                }
            }
            finally
            {
                alreadySelecting = false;
            }
        }

        // The enabled components on an object that take an event, as the engine picks them.
        static List<T> Handlers<T>(GameObject go) where T : class
        {
            var list = new List<T>();
            foreach (Component c in go.GetComponents<Component>())
            {
                if (c is T handler && (!(c is Behaviour b) || b.isActiveAndEnabled)) list.Add(handler);
            }
            return list;
        }
    }
}
