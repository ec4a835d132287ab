// Stand-in for Unity's UI Toolkit runtime documents: UIDocument with its panel, the tree built
// from a plain UXML file (element types by local name; name, class, text, label, value and a
// slider's low-value/high-value, a drop-down's choices), focus per panel, and the panel helpers.
// Nothing is laid out: picking finds only the element a drag left the pointer on, and panel space
// equals screen space.
using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    /// <summary>A panel: where a document's tree is shown.</summary>
    public interface IPanel
    {
        /// <summary>The element under a panel position: the one the pointer was put on there, else null, as nothing is laid out.</summary>
        VisualElement Pick(Vector2 point);
    }

    /// <summary>A document's panel, which owns the focus.</summary>
    internal sealed class Panel : IPanel
    {
        private readonly UIDocument _document;
        private VisualElement _focused;
        private VisualElement _pointerOver;
        private Vector2 _pointerAt;

        public Panel(UIDocument document) => _document = document;

        /// <summary>Live while its document is enabled on an active, undestroyed GameObject.</summary>
        public bool IsLive => _document != null && _document.enabled && _document.gameObject.activeInHierarchy;

        public VisualElement Pick(Vector2 point) => point == _pointerAt && _pointerOver?.OwningPanel == this ? _pointerOver : null;

        /// <summary>Puts the pointer on an element at a panel position, until it moves or the element leaves the panel.</summary>
        public void PointAt(VisualElement element, Vector2 point)
        {
            _pointerOver = element;
            _pointerAt = point;
        }

        /// <summary>The focused element, while it is still in this panel.</summary>
        public VisualElement Focused => _focused != null && _focused.OwningPanel == this ? _focused : null;

        /// <summary>Moves the focus (null: nowhere); the element losing it gets FocusOutEvent.</summary>
        public void SetFocus(VisualElement element)
        {
            if (element != null && (!element.focusable || !element.enabledInHierarchy || element.OwningPanel != this)) return;
            VisualElement previous = Focused;
            if (previous == element) return;
            _focused = element;
            previous?.SendEvent(new FocusOutEvent());
        }
    }

    /// <summary>Shared panel settings (theme, scale); only their presence matters here.</summary>
    public sealed class PanelSettings : ScriptableObject { }

    /// <summary>Shows a UI tree (set up by StandIn.UseUxml) on its own panel.</summary>
    public sealed class UIDocument : MonoBehaviour
    {
        private VisualElement _root;
        private Panel _panel;

        public PanelSettings panelSettings { get; set; }

        /// <summary>The root of the document's tree.</summary>
        public VisualElement rootVisualElement
        {
            get
            {
                if (_root == null)
                {
                    _panel = new Panel(this);
                    _root = new VisualElement { name = name + "-container", RootOf = _panel };
                }
                return _root;
            }
        }

        internal Panel Panel => _panel;

        /// <summary>Replaces the tree with the elements of a UXML file.</summary>
        internal void LoadUxml(string path)
        {
            XElement top = XDocument.Load(path).Root;
            VisualElement root = rootVisualElement;
            root.Clear();
            foreach (XElement element in top.Name.LocalName == "UXML" ? top.Elements() : new[] { top })
            {
                if (!Skipped(element)) root.Add(Build(element));
            }
        }

        private static bool Skipped(XElement element) => element.Name.LocalName == "Style" || element.Name.LocalName == "Template";

        private static VisualElement Build(XElement x)
        {
            string type = x.Name.LocalName;
            VisualElement e;
            switch (type)
            {
                case "Label": e = new Label(); break;
                case "Button": e = new Button(); break;
                case "TextField": e = new TextField(); break;
                case "Toggle": e = new Toggle(); break;
                case "Slider": e = new Slider(); break;
                case "DropdownField": e = new DropdownField(); break;
                case "ScrollView": e = new ScrollView(); break;
                case "VisualElement": e = new VisualElement(); break;
                default:
                    Debug.LogWarning($"UXML: <{type}> is not one of the stand-in's elements; it becomes a plain VisualElement.");
                    e = new VisualElement();
                    break;
            }

            string Attr(string attribute) => (string)x.Attribute(attribute);
            float Number(string attribute) => float.Parse(Attr(attribute), CultureInfo.InvariantCulture);

            e.name = Attr("name");
            foreach (string cls in (Attr("class") ?? "").Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)) e.AddToClassList(cls);
            if (Attr("focusable") != null) e.focusable = Attr("focusable") == "true";
            if (Attr("tooltip") != null) e.tooltip = Attr("tooltip");
            if (Attr("text") != null)
            {
                if (e is TextElement textElement) textElement.text = Attr("text");
                else if (e is Toggle toggle) toggle.text = Attr("text");
            }
            switch (e)
            {
                case TextField field:
                    field.label = Attr("label");
                    if (Attr("value") != null) field.SetValueWithoutNotify(Attr("value"));
                    break;
                case Toggle toggle:
                    toggle.label = Attr("label");
                    if (Attr("value") != null) toggle.SetValueWithoutNotify(Attr("value") == "true");
                    break;
                case Slider slider:
                    slider.label = Attr("label");
                    if (Attr("low-value") != null) slider.lowValue = Number("low-value");
                    if (Attr("high-value") != null) slider.highValue = Number("high-value");
                    if (Attr("value") != null) slider.SetValueWithoutNotify(Number("value"));
                    break;
                case DropdownField dropdown:
                    dropdown.label = Attr("label");
                    if (Attr("choices") != null) dropdown.choices = Attr("choices").Split(',').Select(c => c.Trim()).ToList();
                    if (Attr("value") != null) dropdown.SetValueWithoutNotify(Attr("value"));
                    break;
            }
            foreach (XElement child in x.Elements())
            {
                if (!Skipped(child)) e.Add(Build(child));
            }
            return e;
        }
    }

    /// <summary>Conversions between screen and panel space; the panel has the screen's size and scale.</summary>
    public static class RuntimePanelUtils
    {
        /// <summary>The same point: panel space is screen space (y from the top) here.</summary>
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition) => screenPosition;

        /// <summary>Where a world point shows on the panel (y from the top).</summary>
        public static Vector2 CameraTransformWorldToPanel(IPanel panel, Vector3 worldPosition, Camera camera)
        {
            Vector3 viewport = camera.WorldToViewportPoint(worldPosition);
            return new Vector2(viewport.x * Screen.width, (1f - viewport.y) * Screen.height);
        }
    }
}
