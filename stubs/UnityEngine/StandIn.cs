// The stand-in's own host API (not part of Unity): what a console host program calls to do the
// engine's part: register and load scenes, run frames, feed the keyboard, mouse and UI, and read
// back the visible UI text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace UnityEngine
{
    /// <summary>
    /// Drives the Unity stand-in from a host program. Settings are environment variables, read
    /// when used: <see cref="DataFolderVariable"/>, <see cref="WebFolderVariable"/>,
    /// <see cref="VersionVariable"/>. Everything runs on the host's thread.
    /// </summary>
    public static class StandIn
    {
        /// <summary>UNITY_STANDIN_DATA: the folder under which Application.persistentDataPath (<c>FenraTix/WellaVel</c>), the cache and PlayerPrefs live (default <c>~/.config/unity3d</c>).</summary>
        public const string DataFolderVariable = "UNITY_STANDIN_DATA";

        /// <summary>UNITY_STANDIN_WEB: the folder UnityWebRequest answers from (<c>&lt;folder&gt;/&lt;host&gt;/&lt;path&gt;</c>); unset, every request fails as an unreachable host.</summary>
        public const string WebFolderVariable = "UNITY_STANDIN_WEB";

        /// <summary>UNITY_STANDIN_VERSION: Application.version (default 1.0.0).</summary>
        public const string VersionVariable = "UNITY_STANDIN_VERSION";

        /// <summary>
        /// Adds a scene to the build list under its path (the next build index). <paramref name="build"/>
        /// creates the scene's GameObjects when it loads; their scripts get Awake and OnEnable only
        /// after it returns, so it can set their [SerializeField] fields first.
        /// </summary>
        public static void RegisterScene(string scenePath, Action build) =>
            Engine.Scenes.Add(new KeyValuePair<string, Action>(scenePath, build));

        /// <summary>Starts the game: the BeforeSceneLoad [RuntimeInitializeOnLoadMethod] hooks, the scene with build index 0, then the AfterSceneLoad hooks.</summary>
        public static void LoadFirstScene() => Engine.Start();

        /// <summary>
        /// Runs one frame: Time advances 1/60 s, fed input takes effect, web requests progress, then
        /// Start, Update, the UI scheduler and LateUpdate in DefaultExecutionOrder order; at the end
        /// destroyed objects go, a requested scene loads and a requested quit happens.
        /// </summary>
        public static void RunFrame() => Engine.RunFrame();

        /// <summary>True once Application.Quit has taken effect (OnApplicationQuit sent, every object destroyed).</summary>
        public static bool HasQuit => Engine.HasQuit;

        /// <summary>Tags the camera's GameObject MainCamera, which makes it Camera.main.</summary>
        public static void SetMainCamera(Camera camera) => camera.gameObject.Tag = "MainCamera";

        /// <summary>A blank material for a scene's [SerializeField] material fields.</summary>
        public static Material CreateMaterial(string name) => new Material(name);

        /// <summary>Builds the document's tree from a UXML file (and gives it PanelSettings when it has none).</summary>
        public static void UseUxml(UIDocument document, string uxmlPath)
        {
            if (document.panelSettings == null) document.panelSettings = ScriptableObject.CreateInstance<PanelSettings>();
            document.LoadUxml(uxmlPath);
        }

        /// <summary>
        /// Presses a key, named as the Input System names keyboard controls ("w", "escape", "enter",
        /// "numpadEnter", "leftShift", "pageUp", "f9", "1"). A UI element with the focus also gets
        /// a KeyDownEvent for enter, numpadEnter and escape.
        /// </summary>
        public static void KeyDown(string key)
        {
            InputState.Queue(key, true);
            KeyCode code = KeyCodeOf(key);
            if (code == KeyCode.None) return;
            foreach (UIDocument document in Documents())
            {
                document.Panel?.Focused?.SendEvent(new KeyDownEvent { keyCode = code });
            }
        }

        /// <summary>Releases a key pressed with <see cref="KeyDown"/>.</summary>
        public static void KeyUp(string key) => InputState.Queue(key, false);

        /// <summary>Moves the mouse to a screen position in pixels, origin at the bottom left (the screen is 1920×1080).</summary>
        public static void MouseMove(float x, float y) => InputState.MousePosition = new Vector2(x, y);

        /// <summary>Presses (down) or releases a mouse button: 0 left, 1 right, 2 middle.</summary>
        public static void MouseButton(int button, bool down) =>
            InputState.Queue(button == 1 ? "rightButton" : button == 2 ? "middleButton" : "leftButton", down);

        /// <summary>Turns the mouse wheel for the next frame (positive: away from the player, zooming in).</summary>
        public static void Scroll(float y) => InputState.QueueScroll(y);

        /// <summary>
        /// Clicks the shown, enabled element with that name, or else the shown Button with that text,
        /// or else what lies under the shown text with that text (its nearest element that does not
        /// ignore the pointer, as a click on a label with PickingMode.Ignore lands on the element
        /// beneath it), in the current UI documents: it takes the focus (or the focus is dropped),
        /// gets PointerDown and PointerUp with that button (0 left, 1 right), and a Button fires
        /// clicked on the left one. False when there is none.
        /// </summary>
        public static bool Click(string nameOrText, int button = 0)
        {
            VisualElement element = Clickable(nameOrText);
            if (element == null) return false;
            Panel panel = element.OwningPanel;
            VisualElement focusTarget = element;
            while (focusTarget != null && !focusTarget.focusable) focusTarget = focusTarget.parent;
            panel.SetFocus(focusTarget);
            bool shift = InputState.IsDown("shift");
            element.SendEvent(new PointerDownEvent { button = button, pressedButtons = 1 << button, shiftKey = shift });
            element.SendEvent(new PointerUpEvent { button = button, pressedButtons = 0, shiftKey = shift });
            if (button == 0) (element as Button)?.Click();
            return true;
        }

        /// <summary>
        /// Drags with the left button from one element to another, each found as Click finds it:
        /// PointerDown on the first, PointerMove and PointerUp on the second (a stack onto the
        /// trash). Nothing is laid out, so the way between them is 100 pixels down the screen: the
        /// mouse moves that far and rests on the second, which the panel picks there (a building
        /// onto a hotbar slot). False when either is missing.
        /// </summary>
        public static bool Drag(string from, string to)
        {
            VisualElement start = Clickable(from), end = Clickable(to);
            if (start == null || end == null) return false;
            bool shift = InputState.IsDown("shift");
            start.SendEvent(new PointerDownEvent { button = 0, pressedButtons = 1, shiftKey = shift });
            InputState.MousePosition += new Vector2(0f, -100f);
            end.OwningPanel.PointAt(end, new Vector2(InputState.MousePosition.x, Screen.height - InputState.MousePosition.y));
            end.SendEvent(new PointerMoveEvent { pressedButtons = 1, shiftKey = shift });
            end.SendEvent(new PointerUpEvent { button = 0, pressedButtons = 0, shiftKey = shift });
            return true;
        }

        /// <summary>The shown, enabled element Click and Drag act on, or null.</summary>
        private static VisualElement Clickable(string nameOrText)
        {
            VisualElement element = FindShown<VisualElement>(e => e.name == nameOrText)
                ?? FindShown<Button>(b => PlainText(b) == nameOrText?.Trim());
            if (element == null)
            {
                element = FindShown<TextElement>(t => PlainText(t) == nameOrText?.Trim());
                while (element != null && element.pickingMode == PickingMode.Ignore) element = element.parent;
            }
            return element != null && element.enabledInHierarchy ? element : null;
        }

        /// <summary>Types into the shown, enabled TextField of that name: it takes the focus and its value becomes the text (cut to its maxLength), sending a ChangeEvent. False when there is none.</summary>
        public static bool TypeText(string fieldName, string text)
        {
            TextField field = FindShown<TextField>(f => f.name == fieldName);
            if (field == null || !field.enabledInHierarchy) return false;
            field.OwningPanel.SetFocus(field);
            text = text ?? "";
            field.value = field.maxLength >= 0 && text.Length > field.maxLength ? text.Substring(0, field.maxLength) : text;
            return true;
        }

        /// <summary>Sets the shown, enabled Toggle of that name, or else with that label, sending a ChangeEvent when it changes. False when there is none.</summary>
        public static bool SetToggle(string toggleName, bool value)
        {
            Toggle toggle = FindShown<Toggle>(t => t.name == toggleName) ?? FindShown<Toggle>(t => (t.label ?? t.text) == toggleName);
            if (toggle == null || !toggle.enabledInHierarchy) return false;
            toggle.value = value;
            return true;
        }

        /// <summary>Picks a choice of the shown DropdownField, or a number of the Slider, of that name (a DropdownField also by its label, as a sorter's outputs). False when there is none or the value does not fit.</summary>
        public static bool Choose(string fieldName, string value)
        {
            switch (FindShown<VisualElement>(e => e.name == fieldName && (e is DropdownField || e is Slider))
                ?? FindShown<DropdownField>(d => d.label == fieldName))
            {
                case DropdownField dropdown when dropdown.enabledInHierarchy && dropdown.choices.Contains(value):
                    dropdown.value = value;
                    return true;
                case Slider slider when slider.enabledInHierarchy && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float number):
                    slider.value = number;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The text the current UI documents show, one element a line in tree order: labels and
        /// buttons with their text, fields with their label and value, then "(disabled)" or
        /// "(focused)" where so. Elements hidden by the class "hidden" or display None are left out.
        /// </summary>
        public static string DumpUi()
        {
            var text = new StringBuilder();
            foreach (UIDocument document in Documents())
            {
                VisualElement focused = document.Panel?.Focused;
                foreach (VisualElement e in ShownElements(document.rootVisualElement))
                {
                    string id = e.GetType().Name + (string.IsNullOrEmpty(e.name) ? "" : " #" + e.name);
                    string line;
                    switch (e)
                    {
                        case TextElement t when PlainText(t).Length > 0: line = $"{id}: {PlainText(t)}"; break;
                        case TextField f: line = $"{id}{Caption(f.label)}: {(f.isPasswordField ? new string('*', f.value.Length) : f.value)}"; break;
                        case Toggle t: line = $"{id}{Caption(t.label ?? t.text)}: {(t.value ? "on" : "off")}"; break;
                        case Slider s: line = $"{id}{Caption(s.label)}: {s.value.ToString(CultureInfo.InvariantCulture)}"; break;
                        case DropdownField d: line = $"{id}{Caption(d.label)}: {d.value} [{string.Join(" | ", d.choices)}]"; break;
                        default: continue;
                    }
                    if (!e.enabledInHierarchy) line += " (disabled)";
                    if (e == focused) line += " (focused)";
                    text.AppendLine(line);
                }
            }
            return text.ToString();
        }

        private static string Caption(string label) => string.IsNullOrEmpty(label) ? "" : $" \"{label}\"";

        /// <summary>An element's text without rich-text tags, on one line.</summary>
        private static string PlainText(TextElement element)
        {
            string text = element.text ?? "";
            if (element.enableRichText) text = Regex.Replace(text, "</?(b|i|u|s|color|size|noparse|mark|sup|sub)(=[^>]*)?>", "");
            return text.Replace("\r", "").Replace("\n", " / ").Trim();
        }

        /// <summary>The documents whose trees are up: enabled, on active GameObjects.</summary>
        private static IEnumerable<UIDocument> Documents() =>
            Engine.FindAll<UIDocument>().Where(d => d.rootVisualElement.OwningPanel != null).ToList();

        private static IEnumerable<VisualElement> ShownElements(VisualElement e)
        {
            if (!e.IsShown) yield break;
            yield return e;
            foreach (VisualElement child in e.Hierarchy.ToArray())
            {
                foreach (VisualElement shown in ShownElements(child)) yield return shown;
            }
        }

        private static T FindShown<T>(Func<T, bool> match) where T : VisualElement =>
            Documents().SelectMany(d => ShownElements(d.rootVisualElement)).OfType<T>().FirstOrDefault(match);

        private static KeyCode KeyCodeOf(string key)
        {
            switch (key?.ToLowerInvariant())
            {
                case "enter": return KeyCode.Return;
                case "numpadenter": return KeyCode.KeypadEnter;
                case "escape": return KeyCode.Escape;
                default: return KeyCode.None;
            }
        }
    }
}
