// Stand-in for the Unity engine: one device state set by the host, read by the legacy Input class and the Input System.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's legacy Input class and the Input System over one shared device state. The
    /// host sets keys, mouse position and motion, scroll, typed text and gamepads, and the controls
    /// read that state back through closures. EndFrame clears the per-frame sets, deltas and text,
    /// so down and up flags last one frame.
    /// </summary>
    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        static Vector3 m_MousePosition = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
        static Vector2 mouseDelta, scroll;
        static string typed = "";

        public static bool anyKeyDown => down.Count > 0;
        public static string inputString => typed;
        public static Vector3 mousePosition => m_MousePosition;
        public static bool mousePresent => true;
        public static Vector2 mouseScrollDelta => scroll;

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetMouseButton(int button) => held.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => down.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => up.Contains(KeyCode.Mouse0 + button);

        /// <summary>Mouse axes are the frame's motion in pixels times Unity's default sensitivity 0.1.</summary>
        public static float GetAxisRaw(string axisName)
        {
            switch (axisName)
            {
                case "Mouse X": return mouseDelta.x * 0.1f;
                case "Mouse Y": return mouseDelta.y * 0.1f;
                // Only the two mouse axes exist here; any other name throws, including axes such
                // as Horizontal that Unity's default input settings define.
                default: throw new ArgumentException("Input Axis " + axisName + " is not setup.");
            }
        }

        public static float GetAxis(string axisName) => GetAxisRaw(axisName);

        internal static IEnumerable<KeyCode> KeysDownThisFrame => down;
        internal static Vector2 MouseDelta => mouseDelta;
        internal static Vector2 GuiMousePosition => new Vector2(m_MousePosition.x, Screen.height - m_MousePosition.y);
        internal static Vector2 GuiPressPosition { get; private set; } = new Vector2(-1f, -1f);

        // ---- set by the host ----

        public static void SetKey(KeyCode key, bool pressed)
        {
            if (pressed == held.Contains(key)) return;
            if (pressed) { held.Add(key); down.Add(key); }
            else { held.Remove(key); up.Add(key); }
            if (key == KeyCode.Mouse0 && pressed) GuiPressPosition = GuiMousePosition;
            // Enter and backspace reach the typed text as Unity puts them there.
            if (pressed && (key == KeyCode.Return || key == KeyCode.KeypadEnter)) typed += "\n";
            if (pressed && key == KeyCode.Backspace) typed += "\b";
        }

        /// <summary>Screen pixels with the origin at the top left, as the screen list gives them.</summary>
        public static void SetMousePosition(float x, float yFromTop) => m_MousePosition = new Vector3(x, Screen.height - yFromTop, 0f);
        public static void AddMouseDelta(float dx, float dy) => mouseDelta = new Vector2(mouseDelta.x + dx, mouseDelta.y + dy);
        public static void AddScroll(float amount) => scroll = new Vector2(0f, scroll.y + amount);
        public static void AddText(string text) => typed += text;

        internal static void EndFrame()
        {
            down.Clear(); up.Clear();
            mouseDelta = scroll = Vector2.zero;
            typed = "";
            Gamepad.EndFrame();
        }

        internal static void Reset()
        {
            held.Clear();
            EndFrame();
            m_MousePosition = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
            GuiPressPosition = new Vector2(-1f, -1f);
            Gamepad.RemoveAll();
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public abstract class InputControl { }

    public abstract class InputControl<TValue> : InputControl
    {
        public abstract TValue ReadValue();
    }

    public class AxisControl : InputControl<float>
    {
        readonly Func<float> read;
        internal AxisControl(Func<float> read) { this.read = read; }
        public override float ReadValue() => read();
    }

    public class ButtonControl : AxisControl
    {
        readonly Func<bool> pressed, pressedThisFrame;
        internal ButtonControl(Func<bool> pressed, Func<bool> pressedThisFrame) : base(() => pressed() ? 1f : 0f)
        {
            this.pressed = pressed;
            this.pressedThisFrame = pressedThisFrame;
        }
        public bool isPressed => pressed();
        public bool wasPressedThisFrame => pressedThisFrame();
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(KeyCode key) : base(() => Input.GetKey(key), () => Input.GetKeyDown(key)) { }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        readonly Func<Vector2> read;
        internal Vector2Control(Func<Vector2> read) { this.read = read; }
        public override Vector2 ReadValue() => read();
    }

    public class StickControl : Vector2Control { internal StickControl(Func<Vector2> read) : base(read) { } }
    public class DeltaControl : Vector2Control { internal DeltaControl(Func<Vector2> read) : base(read) { } }

    public class DpadControl : Vector2Control
    {
        internal DpadControl(ButtonControl up, ButtonControl down, ButtonControl left, ButtonControl right)
            : base(() => new Vector2(right.ReadValue() - left.ReadValue(), up.ReadValue() - down.ReadValue()))
        {
            this.up = up; this.down = down; this.left = left; this.right = right;
        }
        public ButtonControl up { get; }
        public ButtonControl down { get; }
        public ButtonControl left { get; }
        public ButtonControl right { get; }
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    public struct ReadOnlyArray<TValue>
    {
        readonly TValue[] items;
        internal ReadOnlyArray(TValue[] items) { this.items = items; }
        public int Count => items?.Length ?? 0;
        public TValue this[int index] => items[index];
        public ReadOnlyArrayEnumerator<TValue> GetEnumerator() => new ReadOnlyArrayEnumerator<TValue>(items ?? new TValue[0]);
    }

    public struct ReadOnlyArrayEnumerator<TValue>
    {
        readonly TValue[] items;
        int index;
        internal ReadOnlyArrayEnumerator(TValue[] items) { this.items = items; index = -1; }
        public TValue Current => items[index];
        public bool MoveNext() => ++index < items.Length;
    }
}

namespace UnityEngine.InputSystem
{
    using UnityEngine.InputSystem.Controls;
    using UnityEngine.InputSystem.Utilities;

    public class InputDevice { }

    public class Keyboard : InputDevice
    {
        /// <summary>
        /// Always an instance here, while Unity gives null when no keyboard is present.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();
        public KeyControl aKey { get; } = new KeyControl(KeyCode.A);
        public KeyControl dKey { get; } = new KeyControl(KeyCode.D);
        public KeyControl sKey { get; } = new KeyControl(KeyCode.S);
        public KeyControl wKey { get; } = new KeyControl(KeyCode.W);
        public KeyControl rKey { get; } = new KeyControl(KeyCode.R);
        public KeyControl vKey { get; } = new KeyControl(KeyCode.V);
        public KeyControl spaceKey { get; } = new KeyControl(KeyCode.Space);
        public KeyControl escapeKey { get; } = new KeyControl(KeyCode.Escape);
        public KeyControl leftShiftKey { get; } = new KeyControl(KeyCode.LeftShift);
        public KeyControl upArrowKey { get; } = new KeyControl(KeyCode.UpArrow);
        public KeyControl downArrowKey { get; } = new KeyControl(KeyCode.DownArrow);
        public KeyControl leftArrowKey { get; } = new KeyControl(KeyCode.LeftArrow);
        public KeyControl rightArrowKey { get; } = new KeyControl(KeyCode.RightArrow);
    }

    public class Pointer : InputDevice
    {
        public DeltaControl delta { get; } = new DeltaControl(() => Input.MouseDelta);
    }

    public class Mouse : Pointer
    {
        public static Mouse current { get; } = new Mouse();
        public ButtonControl leftButton { get; } = new KeyControl(KeyCode.Mouse0);
        public ButtonControl rightButton { get; } = new KeyControl(KeyCode.Mouse1);
    }

    /// <summary>A pad the host added; buttons by name: South (A), East (B), West (X), North (Y), Start, LT, RT, Up, Down, Left, Right.</summary>
    public class Gamepad : InputDevice
    {
        static readonly List<Gamepad> pads = new List<Gamepad>();
        readonly HashSet<string> held = new HashSet<string>(), down = new HashSet<string>();
        Vector2 left, right;

        public static ReadOnlyArray<Gamepad> all => new ReadOnlyArray<Gamepad>(pads.ToArray());

        Gamepad()
        {
            buttonSouth = Button("South"); buttonEast = Button("East"); buttonWest = Button("West"); buttonNorth = Button("North");
            startButton = Button("Start");
            // Triggers read only 0 or 1 here, while Unity's gamepad triggers give an analog value
            // between 0 and 1.
            leftTrigger = Button("LT"); rightTrigger = Button("RT");
            dpad = new DpadControl(Button("Up"), Button("Down"), Button("Left"), Button("Right"));
            // Stick values come back exactly as set, with no dead zone applied as Unity's default
            // gamepad layout does.
            leftStick = new StickControl(() => left);
            rightStick = new StickControl(() => right);
        }

        ButtonControl Button(string name) => new ButtonControl(() => held.Contains(name), () => down.Contains(name));

        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl buttonWest { get; }
        public ButtonControl buttonNorth { get; }
        public ButtonControl startButton { get; }
        public ButtonControl leftTrigger { get; }
        public ButtonControl rightTrigger { get; }
        public DpadControl dpad { get; }
        public StickControl leftStick { get; }
        public StickControl rightStick { get; }

        // ---- set by the host ----

        public static Gamepad Add()
        {
            Gamepad pad = new Gamepad();
            pads.Add(pad);
            return pad;
        }

        static readonly Dictionary<string, string> aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["A"] = "South", ["B"] = "East", ["X"] = "West", ["Y"] = "North", ["South"] = "South", ["East"] = "East", ["West"] = "West", ["North"] = "North",
            ["Start"] = "Start", ["LT"] = "LT", ["RT"] = "RT",
            ["Up"] = "Up", ["Down"] = "Down", ["Left"] = "Left", ["Right"] = "Right",
        };

        public void SetButton(string name, bool pressed)
        {
            if (!aliases.TryGetValue(name, out string button)) throw new ArgumentException("unknown pad button " + name);
            if (pressed == held.Contains(button)) return;
            if (pressed) { held.Add(button); down.Add(button); }
            else held.Remove(button);
        }

        public void SetStick(bool leftSide, Vector2 value)
        {
            if (leftSide) left = value; else right = value;
        }

        internal static void EndFrame()
        {
            foreach (Gamepad pad in pads) pad.down.Clear();
        }

        internal static void RemoveAll() => pads.Clear();
    }
}
