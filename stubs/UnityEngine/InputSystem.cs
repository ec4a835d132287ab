// Stand-in for Unity's Input System package: actions with bindings and 2DVector composites over
// a keyboard and mouse whose state a host program feeds (StandIn.KeyDown, MouseMove, ...). Input
// fed between two frames takes effect when the next frame starts, so a press and release between
// frames still counts as pressed this frame.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>The keyboard and mouse state, per frame.</summary>
    internal static class InputState
    {
        private static readonly List<KeyValuePair<string, bool>> Queued = new List<KeyValuePair<string, bool>>();
        private static readonly HashSet<string> Down = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> PressedThisFrame = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> ReleasedThisFrame = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static float _queuedScroll;

        public static Vector2 MousePosition;
        public static float Scroll;

        /// <summary>Queues a press or release of a control by its Input System name ("w", "escape", "leftButton").</summary>
        public static void Queue(string control, bool down) => Queued.Add(new KeyValuePair<string, bool>(control, down));

        public static void QueueScroll(float y) => _queuedScroll += y;

        /// <summary>Applies what was fed since the last frame.</summary>
        public static void BeginFrame()
        {
            PressedThisFrame.Clear();
            ReleasedThisFrame.Clear();
            foreach (KeyValuePair<string, bool> change in Queued)
            {
                if (change.Value && Down.Add(change.Key)) PressedThisFrame.Add(change.Key);
                else if (!change.Value && Down.Remove(change.Key)) ReleasedThisFrame.Add(change.Key);
            }
            Queued.Clear();
            Scroll = _queuedScroll;
            _queuedScroll = 0f;
        }

        // "shift" stands for either shift key, as in the Input System.
        private static IEnumerable<string> Keys(string control)
        {
            yield return control;
            if (!control.Equals("shift", StringComparison.OrdinalIgnoreCase)) yield break;
            yield return "leftShift";
            yield return "rightShift";
        }

        public static bool IsDown(string control) => Any(Down, control);
        public static bool WasPressed(string control) => Any(PressedThisFrame, control);
        public static bool WasReleased(string control) => Any(ReleasedThisFrame, control);

        private static bool Any(HashSet<string> set, string control)
        {
            foreach (string key in Keys(control))
            {
                if (set.Contains(key)) return true;
            }
            return false;
        }
    }

    /// <summary>A control's value of type TValue.</summary>
    public abstract class InputControl<TValue> where TValue : struct
    {
        public abstract TValue ReadValue();
    }

    /// <summary>A pointing device.</summary>
    public class Pointer
    {
        /// <summary>The pointer position in pixels, origin at the bottom left of the screen.</summary>
        public Vector2Control position { get; } = new Vector2Control();
    }

    /// <summary>The mouse, which the host moves and clicks.</summary>
    public sealed class Mouse : Pointer
    {
        public static Mouse current { get; } = new Mouse();

        public ButtonControl leftButton { get; } = new ButtonControl("leftButton");
    }

    public enum InputActionType
    {
        Value = 0,
        Button = 1,
        PassThrough = 2,
    }

    /// <summary>A named input read from its bindings while enabled.</summary>
    public sealed class InputAction : IDisposable
    {
        internal readonly List<Binding> Bindings = new List<Binding>();

        public InputAction(string name = null, InputActionType type = default, string binding = null, string interactions = null, string processors = null, string expectedControlType = null)
        {
            this.name = name;
            this.type = type;
            if (binding != null) Bindings.Add(new Binding(binding));
        }

        public string name { get; }
        public InputActionType type { get; }
        public bool enabled { get; private set; }

        public void Enable() => enabled = true;
        public void Disable() => enabled = false;
        public void Dispose() => enabled = false;

        /// <summary>True in the frame one of its buttons went down.</summary>
        public bool WasPressedThisFrame()
        {
            if (!enabled) return false;
            foreach (Binding binding in Bindings)
            {
                if (binding.WasPressed()) return true;
            }
            return false;
        }

        /// <summary>True while one of its buttons (or a composite) is held.</summary>
        public bool IsPressed()
        {
            if (!enabled) return false;
            foreach (Binding binding in Bindings)
            {
                if (binding.Magnitude() >= 0.5f) return true;
            }
            return false;
        }

        /// <summary>The value of the binding that is actuated most (a float or a Vector2); default when disabled.</summary>
        public TValue ReadValue<TValue>() where TValue : struct
        {
            if (!enabled) return default;
            object best = null;
            float bestMagnitude = -1f;
            foreach (Binding binding in Bindings)
            {
                object value = binding.Read();
                float magnitude = value is Vector2 v ? v.magnitude : value is float f ? Math.Abs(f) : 0f;
                if (value is TValue && magnitude > bestMagnitude)
                {
                    best = value;
                    bestMagnitude = magnitude;
                }
            }
            return best is TValue result ? result : default;
        }

        /// <summary>One binding: a control path, or a composite with its parts.</summary>
        internal sealed class Binding
        {
            private readonly string _device, _control;
            public readonly Dictionary<string, Binding> Parts;

            public Binding(string path)
            {
                // "<Keyboard>/w", "<Mouse>/scroll/y"
                int slash = path.IndexOf('/');
                _device = slash > 0 ? path.Substring(0, slash).Trim('<', '>') : path;
                _control = slash > 0 ? path.Substring(slash + 1) : "";
            }

            public Binding(string composite, bool isComposite)
            {
                _device = composite;
                Parts = new Dictionary<string, Binding>(StringComparer.OrdinalIgnoreCase);
            }

            private bool IsButton => !(_device == "Mouse" && (_control == "position" || _control.StartsWith("scroll", StringComparison.Ordinal)));

            public bool WasPressed()
            {
                if (Parts != null)
                {
                    foreach (Binding part in Parts.Values)
                    {
                        if (part.WasPressed()) return true;
                    }
                    return false;
                }
                return IsButton && InputState.WasPressed(_control);
            }

            public float Magnitude()
            {
                object value = Read();
                return value is Vector2 v ? v.magnitude : value is float f ? Math.Abs(f) : 0f;
            }

            public object Read()
            {
                if (Parts != null)
                {
                    float Part(string partName) => Parts.TryGetValue(partName, out Binding part) && part.Magnitude() >= 0.5f ? 1f : 0f;
                    return new Vector2(Part("Right") - Part("Left"), Part("Up") - Part("Down")).normalized;
                }
                if (_device == "Mouse" && _control == "position") return InputState.MousePosition;
                if (_device == "Mouse" && _control == "scroll") return new Vector2(0f, InputState.Scroll);
                if (_device == "Mouse" && _control == "scroll/y") return InputState.Scroll;
                return InputState.IsDown(_control) ? 1f : 0f;
            }
        }
    }

    /// <summary>Adding bindings to an action.</summary>
    public static class InputActionSetupExtensions
    {
        public static void AddBinding(this InputAction action, string path, string interactions = null, string processors = null, string groups = null) =>
            action.Bindings.Add(new InputAction.Binding(path));

        /// <summary>Adds a composite ("2DVector": Up, Down, Left, Right); its parts follow with With.</summary>
        public static CompositeSyntax AddCompositeBinding(this InputAction action, string composite, string interactions = null, string processors = null)
        {
            var binding = new InputAction.Binding(composite, true);
            action.Bindings.Add(binding);
            return new CompositeSyntax(binding);
        }

        /// <summary>Adds the parts of a composite.</summary>
        public struct CompositeSyntax
        {
            private readonly InputAction.Binding _composite;

            internal CompositeSyntax(InputAction.Binding composite) => _composite = composite;

            public CompositeSyntax With(string name, string binding, string groups = null, string processors = null)
            {
                _composite.Parts[name] = new InputAction.Binding(binding);
                return this;
            }
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    /// <summary>A button of the mouse.</summary>
    public sealed class ButtonControl : InputControl<float>
    {
        private readonly string _control;

        internal ButtonControl(string control) => _control = control;

        public bool isPressed => InputState.IsDown(_control);
        public bool wasPressedThisFrame => InputState.WasPressed(_control);
        public bool wasReleasedThisFrame => InputState.WasReleased(_control);
        public override float ReadValue() => isPressed ? 1f : 0f;
    }

    /// <summary>The mouse position.</summary>
    public sealed class Vector2Control : InputControl<Vector2>
    {
        public override Vector2 ReadValue() => InputState.MousePosition;
    }
}
