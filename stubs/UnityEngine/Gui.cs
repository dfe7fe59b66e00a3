// Stand-in for UnityEngine's IMGUI (GUI, GUIStyle, GUISkin, GUIContent, GUIUtility, Event, Font): draws are recorded per frame instead of rendered.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextClipping { Overflow, Clip }

    public sealed class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
        public Vector2 mousePosition { get; set; }
        public int button { get; set; }
        public void Use() => type = EventType.Used;
    }

    public sealed class Font : Object
    {
        public int fontSize { get; private set; }
        public string[] fontNames { get; private set; }

        public Font() { }
        public Font(string name) { this.name = name; }

        // No font files are read in the stand-in; the font keeps the names and size it was asked for.
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) =>
            new Font(fontnames != null && fontnames.Length > 0 ? fontnames[0] : "") { fontNames = fontnames, fontSize = size };
    }

    public class GUIContent
    {
        public string text;
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyleState
    {
        public Color textColor = Color.black;
        public Texture2D background;
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState();
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public TextClipping clipping;
        public bool wordWrap;
        public bool richText = true;

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle;
            alignment = other.alignment; clipping = other.clipping; wordWrap = other.wordWrap; richText = other.richText;
        }

        // Text metrics without font files: an average advance of 0.55 em (0.6 em bold) per
        // character and a line height of 1.15 em, for the widest line.
        public Vector2 CalcSize(GUIContent content)
        {
            float size = fontSize > 0 ? fontSize : font != null && font.fontSize > 0 ? font.fontSize : 13;
            string[] lines = (content?.text ?? "").Split('\n');
            int widest = 0;
            foreach (string line in lines) widest = Math.Max(widest, line.Length);
            float advance = fontStyle == FontStyle.Bold || fontStyle == FontStyle.BoldAndItalic ? 0.6f : 0.55f;
            return new Vector2(widest * size * advance, lines.Length * size * 1.15f);
        }
    }

    public sealed class GUISkin : Object
    {
        public GUIStyle label = new GUIStyle { normal = { textColor = new Color(0.9f, 0.9f, 0.9f, 1f) }, wordWrap = true };
    }

    public static class GUIUtility
    {
        // Rotates by angle degrees about pivot, in the current GUI space.
        public static void RotateAroundPivot(float angle, Vector2 pivot)
        {
            float r = angle * Mathf.Deg2Rad, cos = Mathf.Cos(r), sin = Mathf.Sin(r);
            Matrix4x4 m = Matrix4x4.identity;
            m.m00 = cos; m.m01 = -sin; m.m10 = sin; m.m11 = cos;
            m.m03 = pivot.x - cos * pivot.x + sin * pivot.y;
            m.m13 = pivot.y - sin * pivot.x - cos * pivot.y;
            GUI.matrix = GUI.matrix * m;
        }
    }

    public static class GUI
    {
        // One recorded draw: what, where (as passed, and on screen through GUI.matrix) and in which colour.
        public sealed class Drawn
        {
            public string kind;
            public string text;
            public Texture texture;
            public Rect rect;
            public Rect screenRect;
            public Color color;
            public float rotation; // degrees clockwise on screen, from GUI.matrix
            public override string ToString() =>
                $"{kind} \"{text ?? (texture?.name is { Length: > 0 } n ? n : $"{texture?.width}x{texture?.height} texture")}\" at ({screenRect.x:0},{screenRect.y:0}) {screenRect.width:0}x{screenRect.height:0}" +
                (Math.Abs(rotation) > 0.5f ? $" turned {rotation:0}" : "") + $" colour ({color.r:0.00}, {color.g:0.00}, {color.b:0.00}, {color.a:0.00})";
        }

        private static GUISkin defaultSkin;
        private static readonly Queue<Event> Pending = new Queue<Event>();

        public static Color color { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static int depth { get; set; }
        public static GUISkin skin => defaultSkin != null ? defaultSkin : defaultSkin = new GUISkin { name = "GameSkin" };

        // Stand-in-only: what the last frame's OnGUI passes drew on Repaint.
        public static readonly List<Drawn> Recorded = new List<Drawn>();

        // Stand-in-only, called by the engine loop before the OnGUI messages: clears Recorded,
        // resets the GUI state and queues this frame's events - a mouse press or release that
        // happened this frame first, then Repaint - with the first one as Event.current.
        public static void BeginFrame()
        {
            Recorded.Clear();
            color = contentColor = Color.white;
            matrix = Matrix4x4.identity;
            depth = 0;
            Pending.Clear();
            var mouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            KeyCode[] buttons = { KeyCode.Mouse0, KeyCode.Mouse1, KeyCode.Mouse2 };
            for (int b = 0; b < buttons.Length; b++)
            {
                if (Input.GetKeyDown(buttons[b])) Pending.Enqueue(new Event { type = EventType.MouseDown, button = b, mousePosition = mouse });
                if (Input.GetKeyUp(buttons[b])) Pending.Enqueue(new Event { type = EventType.MouseUp, button = b, mousePosition = mouse });
            }
            Pending.Enqueue(new Event { type = EventType.Repaint, mousePosition = mouse });
            Event.current = Pending.Dequeue();
        }

        // Stand-in-only: moves Event.current to the frame's next event; false when all were sent
        // (Event.current is then null, as outside OnGUI). The loop sends OnGUI once per event.
        public static bool NextEvent()
        {
            Event.current = Pending.Count > 0 ? Pending.Dequeue() : null;
            return Event.current != null;
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            Color c = style.normal.textColor;
            Record("Label", text, null, position, new Color(c.r * color.r * contentColor.r, c.g * color.g * contentColor.g, c.b * color.b * contentColor.b, c.a * color.a * contentColor.a));
        }

        public static void DrawTexture(Rect position, Texture image)
        {
            if (image == null) throw new ArgumentNullException(nameof(image), "Texture is null");
            Record("Texture", null, image, position, color);
        }

        private static void Record(string kind, string text, Texture texture, Rect rect, Color c)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            Matrix4x4 m = matrix;
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            for (int i = 0; i < 4; i++)
            {
                float x = (i & 1) == 0 ? rect.x : rect.x + rect.width, y = (i & 2) == 0 ? rect.y : rect.y + rect.height;
                float sx = m.m00 * x + m.m01 * y + m.m03, sy = m.m10 * x + m.m11 * y + m.m13;
                minX = Math.Min(minX, sx); minY = Math.Min(minY, sy); maxX = Math.Max(maxX, sx); maxY = Math.Max(maxY, sy);
            }
            Recorded.Add(new Drawn { kind = kind, text = text, texture = texture, rect = rect, color = c, screenRect = new Rect(minX, minY, maxX - minX, maxY - minY),
                rotation = Mathf.Repeat(Mathf.Atan2(m.m10, m.m00) * Mathf.Rad2Deg + 0.5f, 360f) - 0.5f });
        }
    }
}
