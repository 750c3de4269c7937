// Stand-in for Unity's UI: UnityEngine.Events (UnityEvent), UnityEngine.EventSystems (pointer events,
// EventTrigger) and UnityEngine.UI (Graphic, Image, RawImage, Text, Button, Toggle, Slider).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    /// <summary>
    /// Provides listener lists, pointer handler interfaces, EventTrigger and a few controls, all
    /// called straight from code. UnityEvent here keeps only listeners added at runtime, with none
    /// of Unity's persistent, serialized ones.
    /// </summary>
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    /// <summary>Listeners: a listener that throws is logged, the others still run.</summary>
    public abstract class UnityEventBase
    {
        private readonly List<Delegate> listeners = new List<Delegate>();


        protected void Add(Delegate call) => this.listeners.Add(call);
        protected void Remove(Delegate call) => this.listeners.Remove(call);

        protected void Fire(params object[] args)
        {
            foreach (Delegate listener in this.listeners.ToArray())
            {
                try
                {
                    listener.DynamicInvoke(args);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException);
                }
            }
        }
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => this.Add(call);
        public void RemoveListener(UnityAction call) => this.Remove(call);
        public void Invoke() => this.Fire();
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => this.Add(call);
        public void RemoveListener(UnityAction<T0> call) => this.Remove(call);
        public void Invoke(T0 arg0) => this.Fire(arg0);
    }
}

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

    public class EventSystem : UIBehaviour
    {
    }

    public class BaseEventData
    {
        /// <summary>
        /// The event system argument is ignored and not stored, unlike Unity, where the event data
        /// keeps it.
        /// </summary>
        public BaseEventData(EventSystem eventSystem)
        {
        }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }

        public Vector2 position { get; set; }
        public GameObject pointerPress { get; set; }
    }

    public enum EventTriggerType
    {
        PointerEnter = 0, PointerExit = 1, PointerDown = 2, PointerUp = 3, PointerClick = 4, Drag = 5, Drop = 6, Scroll = 7,
        UpdateSelected = 8, Select = 9, Deselect = 10, Move = 11, InitializePotentialDrag = 12, BeginDrag = 13, EndDrag = 14,
        Submit = 15, Cancel = 16,
    }

    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => this.isActiveAndEnabled;
    }

    /// <summary>Runs the callbacks of its entries for the pointer events it receives.</summary>
    public class EventTrigger : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler
    {
        public List<Entry> triggers { get; set; } = new List<Entry>();

        public void OnPointerEnter(PointerEventData eventData) => this.Execute(EventTriggerType.PointerEnter, eventData);
        public void OnPointerExit(PointerEventData eventData) => this.Execute(EventTriggerType.PointerExit, eventData);
        public void OnPointerDown(PointerEventData eventData) => this.Execute(EventTriggerType.PointerDown, eventData);
        public void OnPointerUp(PointerEventData eventData) => this.Execute(EventTriggerType.PointerUp, eventData);
        public void OnPointerClick(PointerEventData eventData) => this.Execute(EventTriggerType.PointerClick, eventData);

        /// <summary>
        /// Only the five pointer handlers reach this, so entries for drag, drop, scroll, select,
        /// submit and the other types never fire, unlike in Unity's EventTrigger.
        /// </summary>
        private void Execute(EventTriggerType id, BaseEventData eventData) => this.triggers.Where(e => e.eventID == id).ToList().ForEach(e => e.callback.Invoke(eventData));

        public class TriggerEvent : UnityEvent<BaseEventData>
        {
        }

        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerClick;
            public TriggerEvent callback = new TriggerEvent();
        }
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        [field: SerializeField]
        public virtual Color color { get; set; } = Color.white;
    }

    public class Image : Graphic
    {
    }

    /// <summary>An image showing a texture through a uv rectangle.</summary>
    public class RawImage : Graphic
    {
        [field: SerializeField]
        public Texture texture { get; set; }

        [field: SerializeField]
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public class Text : Graphic
    {
        [field: SerializeField]
        public virtual string text { get; set; } = "";
    }

    public class Selectable : UIBehaviour
    {
        [field: SerializeField]
        public bool interactable { get; set; } = true;

        public virtual bool IsInteractable() => this.interactable;
    }

    /// <summary>A button: a click invokes onClick when active and interactable.</summary>
    public class Button : Selectable, IPointerClickHandler
    {
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        /// <summary>
        /// eventData is not read. Unity's Button reacts only to the left pointer button, while this
        /// stub reacts to any click.
        /// </summary>
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (this.IsActive() && this.IsInteractable())
            {
                this.onClick.Invoke();
            }
        }

        public class ButtonClickedEvent : UnityEvent
        {
        }
    }

    /// <summary>An on/off switch: setting isOn to a new value invokes onValueChanged; a click flips it.</summary>
    public class Toggle : Selectable, IPointerClickHandler
    {
        [SerializeField]
        private bool m_IsOn;

        public ToggleEvent onValueChanged = new ToggleEvent();

        public bool isOn
        {
            get { return this.m_IsOn; }
            set
            {
                if (this.m_IsOn != value)
                {
                    this.m_IsOn = value;
                    this.onValueChanged.Invoke(value);
                }
            }
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (this.IsActive() && this.IsInteractable())
            {
                this.isOn = !this.isOn;
            }
        }

        public class ToggleEvent : UnityEvent<bool>
        {
        }
    }

    /// <summary>A slider: value clamped to minValue..maxValue; onValueChanged fires when it changes.</summary>
    public class Slider : Selectable
    {
        [SerializeField]
        private float m_Value;

        public SliderEvent onValueChanged = new SliderEvent();

        [field: SerializeField]
        public float minValue { get; set; }

        [field: SerializeField]
        public float maxValue { get; set; } = 1f;

        public float value
        {
            get { return this.m_Value; }
            set
            {
                // Only this setter clamps. Unity also re-clamps the value when minValue or
                // maxValue changes, and rounds it when wholeNumbers is set; this stub does
                // neither.
                value = Mathf.Clamp(value, this.minValue, this.maxValue);
                if (value != this.m_Value)
                {
                    this.m_Value = value;
                    this.onValueChanged.Invoke(value);
                }
            }
        }

        public class SliderEvent : UnityEvent<float>
        {
        }
    }
}

namespace UnityEngine
{
    public class Canvas : Behaviour
    {
    }
}
