// Stand-in for the Input System's devices and controls (Mouse, Keyboard, buttons, positions) and InputControlPath.
// Not Unity API: InputControl<TValue>.Set(value), with which the host or a test moves a control; the new state is
// seen from the start of the next frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Layouts;

namespace UnityEngine.InputSystem.Layouts
{
    public struct InputDeviceDescription
    {
        public string deviceClass { get; set; }
    }
}

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        internal InputControl(string name, InputDevice device, params string[] usages)
        {
            this.name = name;
            this.device = device ?? (InputDevice)this;
            this.usages = usages;
        }

        public string name { get; }
        public InputDevice device { get; }
        internal string[] usages { get; }

        public virtual InputControl TryGetChildControl(string path) => null;
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        internal InputControl(string name, InputDevice device, params string[] usages) : base(name, device, usages) { }

        internal TValue value;

        public TValue ReadValue() => value;

        /// <summary>Not Unity API: the control moves to this value at the start of the next frame.</summary>
        public void Set(TValue newValue) => InputUpdate.Enqueue(() => Apply(newValue));

        internal virtual void Apply(TValue newValue) => value = newValue;
    }

    public class InputDevice : InputControl
    {
        readonly Dictionary<string, InputControl> _controls = new Dictionary<string, InputControl>(StringComparer.OrdinalIgnoreCase);

        internal InputDevice(string layout) : base(layout, null) => description = new InputDeviceDescription { deviceClass = layout };

        public InputDeviceDescription description { get; }

        /// <summary>The layouts this device also counts as in binding paths ("Pointer" for a mouse).</summary>
        internal virtual string[] baseLayouts => new string[0];

        /// <summary>A control by name; a device not modelled control by control makes buttons on demand.</summary>
        public override InputControl TryGetChildControl(string path)
        {
            string key = path.TrimStart('/');
            if (_controls.TryGetValue(key, out InputControl control)) return control;
            if (!CreatesControlsOnDemand || key.Contains("/") || key.StartsWith("{")) return null;
            return Add(new ButtonControl(key, this));
        }

        internal virtual bool CreatesControlsOnDemand => true;

        internal T Add<T>(T control) where T : InputControl
        {
            _controls[control.name] = control;
            return control;
        }

        internal InputControl FindByUsage(string usage) => _controls.Values.FirstOrDefault(c => c.usages.Contains(usage, StringComparer.OrdinalIgnoreCase));

        static readonly Dictionary<string, InputDevice> _others = new Dictionary<string, InputDevice>(StringComparer.OrdinalIgnoreCase);

        static InputDevice() => EngineHost.onReset += _others.Clear;

        /// <summary>The current device of a layout named in a binding path: the keyboard, the mouse, or one made for that layout.</summary>
        internal static InputDevice ForLayout(string layout)
        {
            if (string.Equals(layout, "Keyboard", StringComparison.OrdinalIgnoreCase)) return Keyboard.current;
            if (string.Equals(layout, "Mouse", StringComparison.OrdinalIgnoreCase) || string.Equals(layout, "Pointer", StringComparison.OrdinalIgnoreCase)) return Mouse.current;
            if (!_others.TryGetValue(layout, out InputDevice device)) _others[layout] = device = new InputDevice(layout);
            return device;
        }
    }

    public sealed class Mouse : InputDevice
    {
        static Mouse _current;

        static Mouse() => EngineHost.onReset += () => _current = null;

        Mouse() : base("Mouse")
        {
            position = Add(new Vector2Control("position", this));
            leftButton = Add(new ButtonControl("leftButton", this, "PrimaryAction"));
            rightButton = Add(new ButtonControl("rightButton", this, "SecondaryAction"));
            middleButton = Add(new ButtonControl("middleButton", this));
        }

        public static Mouse current => _current ?? (_current = new Mouse());

        public Vector2Control position { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }

        internal override string[] baseLayouts => new[] { "Pointer" };
        internal override bool CreatesControlsOnDemand => false;
    }

    public sealed class Keyboard : InputDevice
    {
        static Keyboard _current;

        static Keyboard() => EngineHost.onReset += () => _current = null;

        Keyboard() : base("Keyboard") { }

        public static Keyboard current => _current ?? (_current = new Keyboard());

        public KeyControl escapeKey => Key("escape");
        public KeyControl leftShiftKey => Key("leftShift");
        public KeyControl qKey => Key("q");

        /// <summary>Every key is a button named as in binding paths ("space", "upArrow", "a").</summary>
        public override InputControl TryGetChildControl(string path) =>
            path.TrimStart('/').Contains("/") || path.StartsWith("{") ? null : Key(path.TrimStart('/'));

        KeyControl Key(string keyName) => base.TryGetChildControl(keyName) as KeyControl ?? Add(new KeyControl(keyName, this));

        internal override bool CreatesControlsOnDemand => false;
    }

    public static class InputControlPath
    {
        /// <summary>
        /// "&lt;Keyboard&gt;/space" reads "Space [Keyboard]"; a text that is not a control path comes back as it is.
        /// Also callable on the string itself (the scripts do both).
        /// </summary>
        public static string ToHumanReadableString(this string path)
        {
            if (!TryParse(path, out string layout, out string control)) return path;
            return ControlNames.Display(control) + " [" + layout + "]";
        }

        /// <summary>"&lt;Layout&gt;/control" into its layout and control name.</summary>
        internal static bool TryParse(string path, out string layout, out string control)
        {
            layout = control = null;
            if (string.IsNullOrEmpty(path) || !path.StartsWith("<")) return false;
            int close = path.IndexOf('>');
            if (close < 0 || close + 2 >= path.Length || path[close + 1] != '/') return false;
            layout = path.Substring(1, close - 1);
            control = path.Substring(close + 2);
            return true;
        }

        /// <summary>The control a path names on the current devices (null when there is none).</summary>
        internal static InputControl Resolve(string path)
        {
            if (!TryParse(path, out string layout, out string control)) return null;
            InputDevice device = InputDevice.ForLayout(layout);
            if (control.StartsWith("{") && control.EndsWith("}")) return device.FindByUsage(control.Trim('{', '}'));
            return device.TryGetChildControl(control);
        }

        /// <summary>Whether a binding path names this control: same or base layout, same name or one of its usages.</summary>
        internal static bool Matches(string path, InputControl control)
        {
            if (!TryParse(path, out string layout, out string name)) return false;
            InputDevice device = control.device;
            bool layoutMatches = string.Equals(layout, device.name, StringComparison.OrdinalIgnoreCase)
                || device.baseLayouts.Contains(layout, StringComparer.OrdinalIgnoreCase);
            if (!layoutMatches) return false;
            if (name.StartsWith("{") && name.EndsWith("}")) return control.usages.Contains(name.Trim('{', '}'), StringComparer.OrdinalIgnoreCase);
            return string.Equals(name, control.name, StringComparison.OrdinalIgnoreCase);
        }
    }

    internal static class ControlNames
    {
        /// <summary>Mouse buttons are shown by their short names in binding display strings.</summary>
        static readonly Dictionary<string, string> _short = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["leftButton"] = "LMB",
            ["rightButton"] = "RMB",
            ["middleButton"] = "MMB"
        };

        internal static string Short(string name) => _short.TryGetValue(name, out string shortName) ? shortName : Display(name);

        /// <summary>A camel-case control name as words with capitals: "upArrow" is "Up Arrow".</summary>
        internal static string Display(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            var text = new StringBuilder();
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                if (i == 0) text.Append(char.ToUpperInvariant(c));
                else if (char.IsUpper(c) || (char.IsDigit(c) && !char.IsDigit(name[i - 1]))) text.Append(' ').Append(c);
                else text.Append(c);
            }
            return text.ToString();
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl<float>
    {
        internal ButtonControl(string name, InputDevice device, params string[] usages) : base(name, device, usages) { }

        int _pressFrame = -1;
        int _releaseFrame = -1;

        /// <summary>Pressed at or past the press point (0.5).</summary>
        public bool isPressed => value >= 0.5f;
        public bool wasPressedThisFrame => _pressFrame == Time.frameCount;
        public bool wasReleasedThisFrame => _releaseFrame == Time.frameCount;

        internal override void Apply(float newValue)
        {
            bool was = isPressed;
            base.Apply(newValue);
            if (!was && isPressed)
            {
                _pressFrame = Time.frameCount;
                InputUpdate.RaisePressed(this);
            }
            else if (was && !isPressed) _releaseFrame = Time.frameCount;
        }
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(string name, InputDevice device) : base(name, device) { }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        internal Vector2Control(string name, InputDevice device) : base(name, device) { }
    }
}
