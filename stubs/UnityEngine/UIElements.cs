// Stand-in for Unity's UI Toolkit element tree: VisualElement with names, classes, children,
// userData, SetEnabled and the scheduler; the controls (Label, Button, TextField, Toggle, Slider,
// DropdownField, ScrollView) with their values and change events; callbacks dispatched by
// trickle-down, target and bubble-up; focus per panel. There is no layout: styles are stored,
// resolved sizes are 0 and picking finds nothing.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    /// <summary>Something events can be sent to.</summary>
    public interface IEventHandler { }

    public delegate void EventCallback<in TEventType>(TEventType evt);

    /// <summary>Whether a callback runs on the way down to the target (before the target's own) or on the way up.</summary>
    public enum TrickleDown
    {
        NoTrickleDown = 0,
        TrickleDown = 1,
    }

    /// <summary>Holds callbacks by event type.</summary>
    public abstract class CallbackEventHandler : IEventHandler
    {
        private readonly List<KeyValuePair<Type, KeyValuePair<Delegate, bool>>> _callbacks = new List<KeyValuePair<Type, KeyValuePair<Delegate, bool>>>();

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase
        {
            _callbacks.Add(new KeyValuePair<Type, KeyValuePair<Delegate, bool>>(typeof(TEventType), new KeyValuePair<Delegate, bool>(callback, useTrickleDown == TrickleDown.TrickleDown)));
        }

        /// <summary>Runs the callbacks for this event registered for one phase (trickle-down or bubble-up).</summary>
        internal void Invoke(EventBase evt, bool trickleDown)
        {
            foreach (var callback in _callbacks.ToArray())
            {
                if (callback.Key != evt.GetType() || callback.Value.Value != trickleDown) continue;
                try
                {
                    callback.Value.Key.DynamicInvoke(evt);
                }
                catch (System.Reflection.TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException ?? e);
                }
            }
        }
    }

    /// <summary>An element that can take the keyboard focus.</summary>
    public abstract class Focusable : CallbackEventHandler
    {
        public bool focusable { get; set; }

        /// <summary>Takes the focus in its panel when focusable, enabled and attached; the element that had it gets FocusOutEvent.</summary>
        public void Focus() => (this as VisualElement)?.OwningPanel?.SetFocus(this as VisualElement);

        /// <summary>Gives up the focus if it has it.</summary>
        public void Blur()
        {
            Panel panel = (this as VisualElement)?.OwningPanel;
            if (panel != null && panel.Focused == this) panel.SetFocus(null);
        }
    }

    public enum PickingMode
    {
        Position = 0,
        Ignore = 1,
    }

    /// <summary>A node of the UI tree.</summary>
    public class VisualElement : Focusable
    {
        internal readonly List<VisualElement> Hierarchy = new List<VisualElement>();
        private readonly List<string> _classes = new List<string>();
        private VisualElement _parent;
        private bool _enabledSelf = true;

        /// <summary>Set on the root of a UIDocument's tree.</summary>
        internal Panel RootOf;

        public string name { get; set; }
        public object userData { get; set; }
        public string tooltip { get; set; }
        public PickingMode pickingMode { get; set; }
        public IStyle style { get; } = new Style();
        public IResolvedStyle resolvedStyle { get; } = new Style();
        public Rect contentRect => default;
        public Action<MeshGenerationContext> generateVisualContent { get; set; }
        public void MarkDirtyRepaint() { }

        /// <summary>Where Add puts children (a ScrollView's inner container; otherwise the element itself).</summary>
        public virtual VisualElement contentContainer => this;

        public VisualElement parent => _parent;

        /// <summary>The panel of the document this element is in, or null while it is detached (or its document is off).</summary>
        public IPanel panel => OwningPanel;

        internal Panel OwningPanel
        {
            get
            {
                VisualElement e = this;
                while (e._parent != null) e = e._parent;
                return e.RootOf != null && e.RootOf.IsLive ? e.RootOf : null;
            }
        }

        public IVisualElementScheduler schedule => new Scheduler(this);

        internal bool enabledInHierarchy => _enabledSelf && (_parent == null || _parent.enabledInHierarchy);

        public void SetEnabled(bool value) => _enabledSelf = value;

        // Children: the public calls act on the content container, as in Unity.

        public int childCount => contentContainer.Hierarchy.Count;
        public IEnumerable<VisualElement> Children() => contentContainer.Hierarchy.ToArray();
        public int IndexOf(VisualElement element) => contentContainer.Hierarchy.IndexOf(element);
        public void Add(VisualElement child) => Insert(childCount, child);

        public void Insert(int index, VisualElement element)
        {
            VisualElement container = contentContainer;
            if (element == null || element == container) return;
            if (element._parent == container && container.Hierarchy.IndexOf(element) < index) index--;
            element.RemoveFromHierarchy();
            element._parent = container;
            container.Hierarchy.Insert(Math.Max(0, Math.Min(index, container.Hierarchy.Count)), element);
        }

        public void Remove(VisualElement element)
        {
            if (element != null && element._parent == contentContainer) element.RemoveFromHierarchy();
        }

        public void RemoveAt(int index) => contentContainer.Hierarchy[index].RemoveFromHierarchy();

        public void Clear()
        {
            foreach (VisualElement child in contentContainer.Hierarchy.ToArray()) child.RemoveFromHierarchy();
        }

        public void RemoveFromHierarchy()
        {
            _parent?.Hierarchy.Remove(this);
            _parent = null;
        }

        /// <summary>Moves the element to the end of its parent's children, in front of its siblings.</summary>
        public void BringToFront()
        {
            if (_parent == null) return;
            _parent.Hierarchy.Remove(this);
            _parent.Hierarchy.Add(this);
        }

        /// <summary>True when <paramref name="child"/> is somewhere below this element.</summary>
        public bool Contains(VisualElement child)
        {
            for (VisualElement e = child?._parent; e != null; e = e._parent)
            {
                if (e == this) return true;
            }
            return false;
        }

        /// <summary>Adds a child below the element itself, not its content container (for a control's own parts).</summary>
        internal void AddOwnPart(VisualElement part)
        {
            part._parent = this;
            Hierarchy.Add(part);
        }

        // USS classes.

        public void AddToClassList(string className)
        {
            if (!string.IsNullOrEmpty(className) && !_classes.Contains(className)) _classes.Add(className);
        }

        public void RemoveFromClassList(string className) => _classes.Remove(className);

        public void EnableInClassList(string className, bool enable)
        {
            if (enable) AddToClassList(className);
            else RemoveFromClassList(className);
        }

        public bool ClassListContains(string cls) => _classes.Contains(cls);

        public IEnumerable<string> GetClasses() => _classes.ToArray();

        /// <summary>Shown unless it or an ancestor has the class "hidden" or display None.</summary>
        internal bool IsShown
        {
            get
            {
                for (VisualElement e = this; e != null; e = e._parent)
                {
                    if (e.ClassListContains("hidden") || e.style.display.value == DisplayStyle.None) return false;
                }
                return true;
            }
        }

        /// <summary>Sends an event to this element: trickle-down callbacks from the root, the target's own, then bubble-up callbacks to the root.</summary>
        internal void SendEvent(EventBase evt)
        {
            evt.target = this;
            var path = new List<VisualElement>();
            for (VisualElement e = _parent; e != null; e = e._parent) path.Add(e);
            for (int i = path.Count - 1; i >= 0; i--) path[i].Invoke(evt, true);
            Invoke(evt, true);
            Invoke(evt, false);
            if (!evt.Bubbles) return;
            foreach (VisualElement e in path) e.Invoke(evt, false);
        }

        /// <summary>This element and everything below it, depth first.</summary>
        internal IEnumerable<VisualElement> SelfAndDescendants()
        {
            yield return this;
            foreach (VisualElement child in Hierarchy.ToArray())
            {
                foreach (VisualElement e in child.SelfAndDescendants()) yield return e;
            }
        }
    }

    /// <summary>Finding elements by name and class.</summary>
    public static class UQueryExtensions
    {
        /// <summary>The first element of type T below or at <paramref name="e"/> with that name and class (null: any), or null.</summary>
        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement =>
            e.SelfAndDescendants().OfType<T>().FirstOrDefault(x => (name == null || x.name == name) && (className == null || x.ClassListContains(className)));
    }

    /// <summary>An element showing text.</summary>
    public class TextElement : VisualElement
    {
        public string text { get; set; } = "";
        public bool enableRichText { get; set; } = true;
    }

    public class Label : TextElement
    {
        public Label() { }
        public Label(string text) => this.text = text;
    }

    /// <summary>A button; <see cref="clicked"/> fires when it is clicked.</summary>
    public class Button : TextElement
    {
        public Button() : this(null) { }

        public Button(Action clickEvent)
        {
            focusable = true;
            if (clickEvent != null) clicked += clickEvent;
        }

        public event Action clicked;

        internal void Click() => clicked?.Invoke();
    }

    /// <summary>A control whose value can be watched.</summary>
    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (!(control is CallbackEventHandler handler)) return false;
            handler.RegisterCallback(callback);
            return true;
        }
    }

    /// <summary>A labelled control holding a value; setting <see cref="value"/> sends a ChangeEvent while attached to a panel.</summary>
    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        private TValueType _value;

        protected BaseField(string label)
        {
            this.label = label;
            focusable = true;
        }

        public string label { get; set; }

        public TValueType value
        {
            get => _value;
            set
            {
                if (EqualityComparer<TValueType>.Default.Equals(_value, value)) return;
                TValueType previous = _value;
                SetValueWithoutNotify(value);
                if (panel != null) SendEvent(new ChangeEvent<TValueType> { previousValue = previous, newValue = _value });
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue) => _value = newValue;
    }

    /// <summary>A text box; its typing area is a child with <see cref="inputUssClassName"/>.</summary>
    public class TextField : BaseField<string>
    {
        public static readonly string inputUssClassName = "unity-base-text-field__input";

        public TextField() : this(null) { }

        public TextField(string label) : base(label)
        {
            var input = new VisualElement { name = "unity-text-input" };
            input.AddToClassList(inputUssClassName);
            AddOwnPart(input);
            SetValueWithoutNotify("");
        }

        public bool isPasswordField { get; set; }

        /// <summary>The most characters typing may enter; -1 for no limit.</summary>
        public int maxLength { get; set; } = -1;

        public override void SetValueWithoutNotify(string newValue) => base.SetValueWithoutNotify(newValue ?? "");
    }

    /// <summary>A check box.</summary>
    public class Toggle : BaseField<bool>
    {
        public Toggle() : this(null) { }
        public Toggle(string label) : base(label) { }

        public string text { get; set; }
    }

    /// <summary>A slider; the value is kept within lowValue..highValue.</summary>
    public class Slider : BaseField<float>
    {
        public Slider() : this(null) { }
        public Slider(string label, float start = 0f, float end = 10f) : base(label)
        {
            lowValue = start;
            highValue = end;
        }

        public float lowValue { get; set; }
        public float highValue { get; set; }

        public override void SetValueWithoutNotify(float newValue) =>
            base.SetValueWithoutNotify(Math.Max(Math.Min(lowValue, highValue), Math.Min(Math.Max(lowValue, highValue), newValue)));
    }

    /// <summary>A drop-down choice of strings.</summary>
    public class DropdownField : BaseField<string>
    {
        public DropdownField() : this(null, new List<string>(), null) { }

        public DropdownField(string label, List<string> choices, string defaultValue) : base(label)
        {
            this.choices = choices ?? new List<string>();
            SetValueWithoutNotify(defaultValue);
        }

        public DropdownField(string label, List<string> choices, int defaultIndex) : base(label)
        {
            this.choices = choices ?? new List<string>();
            SetValueWithoutNotify(defaultIndex >= 0 && defaultIndex < this.choices.Count ? this.choices[defaultIndex] : null);
        }

        public List<string> choices { get; set; }
    }

    public enum ScrollViewMode
    {
        Vertical = 0,
        Horizontal = 1,
        VerticalAndHorizontal = 2,
    }

    /// <summary>A scrolling area: children go into its content container.</summary>
    public class ScrollView : VisualElement
    {
        private readonly VisualElement _content = new VisualElement { name = "unity-content-container" };

        public ScrollView() : this(ScrollViewMode.Vertical) { }

        public ScrollView(ScrollViewMode scrollViewMode)
        {
            _content.AddToClassList("unity-scroll-view__content-container");
            AddOwnPart(_content);
        }

        public override VisualElement contentContainer => _content;
        public Vector2 scrollOffset { get; set; }
    }

    // Events.

    /// <summary>An event sent to an element.</summary>
    public abstract class EventBase
    {
        public IEventHandler target { get; internal set; }

        /// <summary>Whether callbacks on the target's ancestors get it after the target.</summary>
        internal virtual bool Bubbles => true;
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new() { }

    /// <summary>A pointer event: where (panel space), which button, and the keys and buttons held.</summary>
    public abstract class PointerEventBase<T> : EventBase<T> where T : PointerEventBase<T>, new()
    {
        public Vector3 position { get; internal set; }
        public int button { get; internal set; }
        public int pressedButtons { get; internal set; }
        public bool shiftKey { get; internal set; }
    }

    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent> { }

    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent> { }

    public sealed class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }

    public sealed class PointerEnterEvent : PointerEventBase<PointerEnterEvent>
    {
        internal override bool Bubbles => false;
    }

    public sealed class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent>
    {
        internal override bool Bubbles => false;
    }

    /// <summary>A key went down while the element had the focus.</summary>
    public sealed class KeyDownEvent : EventBase<KeyDownEvent>
    {
        public KeyCode keyCode { get; internal set; }
    }

    /// <summary>The element lost the focus.</summary>
    public sealed class FocusOutEvent : EventBase<FocusOutEvent> { }

    /// <summary>A control's value changed.</summary>
    public sealed class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T previousValue { get; internal set; }
        public T newValue { get; internal set; }
    }

    // Scheduling.

    public interface IVisualElementScheduler
    {
        /// <summary>Runs the action at the next scheduler pass of a frame (after Update) while the element is attached.</summary>
        IVisualElementScheduledItem Execute(Action timerUpdateEvent);
    }

    public interface IVisualElementScheduledItem
    {
        /// <summary>Delays the run by that many milliseconds of game time.</summary>
        IVisualElementScheduledItem ExecuteLater(long delayMs);
    }

    /// <summary>One-shot actions of elements, run by the frame loop.</summary>
    internal sealed class Scheduler : IVisualElementScheduler
    {
        private static readonly List<Item> Items = new List<Item>();
        private readonly VisualElement _element;

        public Scheduler(VisualElement element) => _element = element;

        private static long Now => (long)Math.Round(Time.unscaledTime * 1000.0);

        public IVisualElementScheduledItem Execute(Action timerUpdateEvent)
        {
            var item = new Item { Element = _element, Action = timerUpdateEvent, Due = Now };
            Items.Add(item);
            return item;
        }

        /// <summary>Runs the actions that are due; one whose element is detached by then is dropped.</summary>
        public static void RunDue()
        {
            long now = Now;
            foreach (Item item in Items.ToArray())
            {
                if (item.Due > now) continue;
                Items.Remove(item);
                if (item.Element.panel == null) continue;
                try
                {
                    item.Action?.Invoke();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        private sealed class Item : IVisualElementScheduledItem
        {
            public VisualElement Element;
            public Action Action;
            public long Due;

            public IVisualElementScheduledItem ExecuteLater(long delayMs)
            {
                Due = Now + delayMs;
                return this;
            }
        }
    }
}

namespace UnityEngine
{
    /// <summary>Key codes of the keys the UI reacts to (sent with KeyDownEvent).</summary>
    public enum KeyCode
    {
        None = 0,
        Return = 13,
        Escape = 27,
        KeypadEnter = 271,
    }
}
