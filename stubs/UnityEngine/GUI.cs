// Stand-in for the Unity engine: immediate-mode GUI. What is drawn is recorded as the frame's screen list.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's immediate-mode GUI by recording each box, label, texture and button, mapped
    /// through GUI.matrix to screen pixels, as an item in the frame's screen list. RunOnGUI calls
    /// OnGUI on each script that is live, active and enabled and has that method: once per
    /// key-down, mouse-down and mouse-up event of the frame, then once for Repaint. Inside OnGUI,
    /// items are kept only from the Repaint pass.
    /// </summary>
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }
    public enum EventType { MouseDown = 0, MouseUp = 1, KeyDown = 4, KeyUp = 5, Repaint = 7, Layout = 8, Used = 12 }

    public sealed class Event
    {
        public static Event current { get; internal set; } = new Event { type = EventType.Layout };
        public EventType type { get; internal set; }
        public KeyCode keyCode { get; internal set; }
        public void Use() => type = EventType.Used;
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public sealed class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.white;
    }

    public sealed class GUIStyle
    {
        internal GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            alignment = other.alignment; fontSize = other.fontSize; fontStyle = other.fontStyle;
            border = other.border; padding = other.padding;
            normal = new GUIStyleState { background = other.normal.background, textColor = other.normal.textColor };
            hover = new GUIStyleState { background = other.hover.background, textColor = other.hover.textColor };
            active = new GUIStyleState { background = other.active.background, textColor = other.active.textColor };
        }

        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public GUIStyleState normal { get; private set; } = new GUIStyleState();
        public GUIStyleState hover { get; private set; } = new GUIStyleState();
        public GUIStyleState active { get; private set; } = new GUIStyleState();
    }

    public sealed class GUISkin : Object
    {
        public GUIStyle box { get; } = new GUIStyle();
        public GUIStyle button { get; } = new GUIStyle { alignment = TextAnchor.MiddleCenter };
        public GUIStyle label { get; } = new GUIStyle();
    }

    public class GUIContent
    {
        public string text;
        public static GUIContent none => new GUIContent { text = "" };
    }

    public class GUI
    {
        static readonly GUISkin defaultSkin = new GUISkin();

        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        /// <summary>
        /// Unity lets GUI.skin be assigned; here it is read-only and always gives the one default
        /// skin.
        /// </summary>
        public static GUISkin skin => defaultSkin;

        /// <summary>
        /// Every Box and Label overload ignores the style argument and records only kind, screen
        /// rect and text, whereas Unity draws with the given style.
        /// </summary>
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Record("box", position, content?.text);
        public static void Box(Rect position, GUIContent content) => Record("box", position, content?.text);
        public static void Box(Rect position, string text, GUIStyle style) => Record("box", position, text);
        public static void Box(Rect position, string text) => Record("box", position, text);
        public static void Label(Rect position, string text, GUIStyle style) => Record("label", position, text);
        public static void DrawTexture(Rect position, Texture image) => Record("texture", position, image != null ? "[" + image.name + "]" : "");

        /// <summary>True on the pass where the left mouse button is let go inside the rect after it went down inside it.</summary>
        public static bool Button(Rect position, string text, GUIStyle style)
        {
            Record("button", position, text);
            if (Event.current.type != EventType.MouseUp) return false;
            Rect screen = ToScreen(position);
            if (!screen.Contains(Input.GuiMousePosition) || !screen.Contains(Input.GuiPressPosition)) return false;
            Event.current.Use();
            return true;
        }

        static Rect ToScreen(Rect rect)
        {
            Vector3 a = matrix.MultiplyPoint3x4(new Vector3(rect.x, rect.y, 0f));
            Vector3 b = matrix.MultiplyPoint3x4(new Vector3(rect.x + rect.width, rect.y + rect.height, 0f));
            return new Rect(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Abs(b.x - a.x), Math.Abs(b.y - a.y));
        }

        static bool repainting;

        internal static void Record(string kind, Rect rect, string text)
        {
            if (!repainting && StandInEngine.InOnGUI) return;
            StandInEngine.drawing.Add(new ScreenItem { Kind = kind, Rect = ToScreen(rect), Text = text ?? "" });
        }

        /// <summary>Unity calls OnGUI once for each input event of the frame, then once to repaint.</summary>
        internal static void RunOnGUI(Behaviour[] scripts)
        {
            List<Event> events = new List<Event>();
            foreach (KeyCode key in Input.KeysDownThisFrame) events.Add(new Event { type = EventType.KeyDown, keyCode = key });
            if (Input.GetMouseButtonDown(0)) events.Add(new Event { type = EventType.MouseDown });
            if (Input.GetMouseButtonUp(0)) events.Add(new Event { type = EventType.MouseUp });
            events.Add(new Event { type = EventType.Repaint });
            StandInEngine.InOnGUI = true;
            try
            {
                foreach (Event e in events)
                {
                    repainting = e.type == EventType.Repaint;
                    foreach (Behaviour script in scripts)
                    {
                        if (script.destroyed || !script.isActiveAndEnabled || StandInEngine.FindMessage(script.GetType(), "OnGUI") == null) continue;
                        color = Color.white;
                        matrix = Matrix4x4.identity;
                        Event.current = e;
                        StandInEngine.Call(script, "OnGUI");
                    }
                }
            }
            finally
            {
                repainting = false;
                StandInEngine.InOnGUI = false;
                Event.current = new Event { type = EventType.Layout };
            }
        }
    }
}
