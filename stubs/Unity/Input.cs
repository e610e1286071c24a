// Stand-in for part of Unity's Input System (UnityEngine.InputSystem: devices, controls, actions, binding paths), written for this project's build.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.Controls
{
    public abstract class InputControl
    {
        internal readonly Dictionary<string, InputControl> kids = new(StringComparer.OrdinalIgnoreCase);
        public InputDevice device { get; internal set; }
        public InputControl parent { get; internal set; }
    }

    public class ButtonControl : InputControl
    {
        internal float value;
        internal int pressFrame = -1, releaseFrame = -1;
        public bool isPressed => value >= 0.5f;
        public bool wasPressedThisFrame => pressFrame == Time.frameCount;
        public bool wasReleasedThisFrame => releaseFrame == Time.frameCount;
        // A change between frames counts in the next frame.
        internal void Set(float v)
        {
            var was = isPressed;
            value = v;
            if (isPressed != was) _ = was ? releaseFrame = Time.frameCount + 1 : pressFrame = Time.frameCount + 1;
        }
    }

    // x/y axes and up/down/left/right directions; on a d-pad the direction buttons drive it.
    public class Vector2Control : InputControl
    {
        internal Vector2 value;
        internal bool isDelta, isDpad; // mouse delta and scroll last one frame
        internal int setFrame;
        internal ButtonControl K(string n) => (ButtonControl)kids[n];
        internal void Set(Vector2 v)
        {
            (value, setFrame) = (v, Time.frameCount + 1);
            // Sticks get no deadzone or other processing here, so a value of 0.05 is read back as
            // 0.05. Unity's stick controls apply a deadzone by default.
            foreach (var (n, x) in new[] { ("x", v.x), ("y", v.y), ("up", v.y), ("down", -v.y), ("left", -v.x), ("right", v.x) })
                K(n).Set(n.Length == 1 ? x : MathF.Max(0f, x));
        }
        internal void FromButtons() => Set(new Vector2(K("right").value - K("left").value, K("up").value - K("down").value));
    }
}

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button }

    public abstract class InputDevice
    {
        internal readonly Dictionary<string, InputControl> controls = new(StringComparer.OrdinalIgnoreCase);
        public string name { get; }
        protected InputDevice(string name, IEnumerable<string> buttons, params string[] vectors)
        {
            this.name = name;
            foreach (var b in buttons) controls[b] = new ButtonControl { device = this };
            foreach (var v in vectors)
            {
                var c = new Vector2Control { device = this, isDelta = v is "delta" or "scroll", isDpad = v == "dpad" };
                foreach (var k in "x y up down left right".Split(' ')) c.kids[k] = new ButtonControl { device = this, parent = c };
                controls[v] = c;
            }
        }
        // "control" or "control/child", case-insensitive.
        internal InputControl Control(string path)
        {
            var parts = path.Split('/');
            if (!controls.TryGetValue(parts[0], out var c)) return null;
            foreach (var p in parts.Skip(1)) if (!c.kids.TryGetValue(p, out c)) return null;
            return c;
        }
    }

    public sealed class Keyboard : InputDevice
    {
        public static Keyboard current { get; } = new();
        Keyboard() : base("Keyboard", Enumerable.Range('a', 26).Select(c => ((char)c).ToString()).Concat(Enumerable.Range(0, 10).Select(i => i.ToString()))
            .Concat("space tab enter escape backspace leftShift rightShift leftCtrl rightCtrl leftAlt rightAlt upArrow downArrow leftArrow rightArrow backquote minus equals comma period slash".Split(' '))) { }
    }

    public sealed class Mouse : InputDevice
    {
        public static Mouse current { get; } = new();
        Mouse() : base("Mouse", "leftButton rightButton middleButton forwardButton backButton".Split(' '), "delta", "scroll", "position") { }
    }

    public sealed class Gamepad : InputDevice
    {
        public static Gamepad current { get; } = new();
        Gamepad() : base("Gamepad", "buttonSouth buttonEast buttonWest buttonNorth leftShoulder rightShoulder leftTrigger rightTrigger start select leftStickPress rightStickPress".Split(' '),
            "dpad", "leftStick", "rightStick") { }
    }

    public struct BindingSyntax { }

    // An action is enabled with its whole map.
    public class InputAction
    {
        internal readonly List<InputControl> bound = new();
        internal InputActionMap map;
        public string name { get; }
        public bool enabled => map.enabled;
        internal InputAction(string name, InputActionMap map) => (this.name, this.map) = (name, map);

        // A bound stick counts as pressed past half way.
        IEnumerable<ButtonControl> Buttons => enabled ? bound.OfType<ButtonControl>() : Enumerable.Empty<ButtonControl>();
        public bool IsPressed() => Buttons.Any(b => b.isPressed) || (enabled && bound.OfType<Vector2Control>().Any(v => v.value.magnitude >= 0.5f));
        public bool WasPressedThisFrame() => Buttons.Any(b => b.wasPressedThisFrame);
        public bool WasReleasedThisFrame() => Buttons.Any(b => b.wasReleasedThisFrame) && !IsPressed();
        // The bound control with the largest actuation wins.
        public TValue ReadValue<TValue>() where TValue : struct
        {
            // A float read from a stick gives x when y is zero and the vector's length otherwise,
            // and a Vector2 read from a button gives (value, 0). Unity throws when the requested
            // type does not match the control's value type.
            var values = enabled ? bound.Select(c => c is Vector2Control v ? v.value : new Vector2(((ButtonControl)c).value, 0f)) : Enumerable.Empty<Vector2>();
            var best = values.OrderByDescending(v => v.sqrMagnitude).FirstOrDefault();
            if (typeof(TValue) == typeof(Vector2)) return (TValue)(object)best;
            if (typeof(TValue) == typeof(float)) return (TValue)(object)(best.y == 0f ? best.x : best.magnitude);
            throw new InvalidOperationException($"Cannot read value of type '{typeof(TValue).Name}' from action '{name}'");
        }
    }

    public sealed class InputActionMap(string name = null) : IDisposable
    {
        internal readonly List<InputAction> list = new();
        public string name { get; } = name ?? "";
        public bool enabled { get; private set; }
        public void Enable() => enabled = true;
        public void Disable() => enabled = false;
        public void Dispose() => Disable();
    }

    public static class InputActionSetupExtensions
    {
        public static InputAction AddAction(this InputActionMap map, string name, InputActionType type = default)
        {
            if (map.enabled) throw new InvalidOperationException($"Cannot add action '{name}' to map '{map.name}' while it is enabled");
            if (string.IsNullOrEmpty(name) || map.list.Exists(a => string.Equals(a.name, name, StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException($"Invalid or duplicate action name '{name}' in map '{map.name}'");
            // The type argument is never stored, so Button and Value actions behave alike here. In
            // Unity the type changes how an action starts and how its bindings are resolved.
            var a = new InputAction(name, map);
            map.list.Add(a);
            return a;
        }
        // A malformed path throws.
        public static BindingSyntax AddBinding(this InputAction action, string path)
        {
            if (action.enabled) throw new InvalidOperationException($"Cannot add a binding to action '{action.name}' while it is enabled");
            // Unity accepts any path and binds no controls when it matches none. Here only
            // <Device>/control or <Device>/control/child resolves, and only against the single
            // instance of each device.
            action.bound.Add(InputSystem.Resolve(path));
            return default;
        }
    }

    public static class InputSystem
    {
        static readonly Regex form = new(@"^<(\w+)>/(\w+(/\w+)?)$");
        static readonly InputDevice[] devices = { Keyboard.current, Mouse.current, Gamepad.current };
        // stand-in: the device of the last pressed button or moved stick.
        public static InputDevice lastDevice { get; private set; } = Keyboard.current;

        internal static InputControl Resolve(string path)
        {
            var m = form.Match(path ?? "");
            if (!m.Success) throw new ArgumentException($"Invalid control path '{path}': expected '<Device>/control'");
            var device = devices.FirstOrDefault(d => string.Equals(d.name, m.Groups[1].Value, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException($"Unknown device '{m.Groups[1].Value}' in path '{path}'");
            return device.Control(m.Groups[2].Value) ?? throw new ArgumentException($"Cannot find control '{m.Groups[2].Value}' on {device.name} (path '{path}')");
        }

        static void SetButton(ButtonControl b, float v)
        {
            b.Set(v);
            if (v >= 0.5f) lastDevice = b.device;
            if (b.parent is Vector2Control { isDpad: true } d) d.FromButtons();
        }
        // Buttons and d-pad directions only; the derived parts of sticks are set through SetValue.
        static ButtonControl Button(string path) => Resolve(path) is ButtonControl b && (b.parent is null or Vector2Control { isDpad: true })
            ? b : throw new ArgumentException($"'{path}' is not a button; use SetValue");

        // stand-in: presses a button.
        public static void Press(string path) => SetButton(Button(path), 1f);
        // stand-in: releases a button.
        public static void Release(string path) => SetButton(Button(path), 0f);
        // stand-in: sets a 2D control (or, with x, an analog button).
        public static void SetValue(string path, Vector2 value)
        {
            switch (Resolve(path))
            {
                case Vector2Control { isDpad: true } d:
                    foreach (var (n, x) in new[] { ("right", value.x), ("left", -value.x), ("up", value.y), ("down", -value.y) }) SetButton(d.K(n), MathF.Max(0f, x));
                    break;
                case Vector2Control v:
                    v.Set(value);
                    if (value != Vector2.zero) lastDevice = v.device;
                    break;
                case ButtonControl b:
                    SetButton(b, value.x);
                    break;
            }
        }

        // Deltas set before this frame go back to zero at its end.
        internal static void EndFrame()
        {
            foreach (var v in devices.SelectMany(d => d.controls.Values).OfType<Vector2Control>())
                if (v.isDelta && v.value != Vector2.zero && Time.frameCount >= v.setFrame) v.Set(Vector2.zero);
        }
    }
}

namespace UnityEngine.InputSystem.OnScreen
{
    /// <summary>
    /// Empty here. Unity's OnScreenControl is abstract and feeds the control named by its
    /// controlPath.
    /// </summary>
    public class OnScreenControl : MonoBehaviour { }
}
