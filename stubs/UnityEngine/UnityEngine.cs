// Stand-in for Unity's UnityEngine assembly: the members MoreUIPanel calls, plus the setters a host
// needs to drive them. There is no renderer: GUI keeps what is drawn so that the host can show it,
// and GUIStyle measures text with a plain estimate.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class MonoBehaviour
    {
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 operator -(Vector2 a, Vector2 b)
        {
            return new Vector2(a.x - b.x, a.y - b.y);
        }

        public string ToString(string format)
        {
            return "(" + x.ToString(format) + ", " + y.ToString(format) + ")";
        }
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height) : this()
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }
        public float xMax => x + width;
        public float yMax => y + height;

        public bool Contains(Vector2 point)
        {
            return point.x >= x && point.x < xMax && point.y >= y && point.y < yMax;
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Abs(float f) => Math.Abs(f);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    }

    public static class Time
    {
        /// <summary>
        /// Settable here so a host can drive frames; these are read-only in Unity.
        /// </summary>
        public static float unscaledDeltaTime { get; set; }
        public static float unscaledTime { get; set; }
    }

    public enum KeyCode
    {
        None,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    /// <summary>Input as the host sets it for the current frame. mousePosition: origin bottom-left, Y up.</summary>
    public static class Input
    {
        public static readonly HashSet<KeyCode> KeysDown = new HashSet<KeyCode>();
        public static bool MouseDown { get; set; }
        public static bool MouseHeld { get; set; }
        /// <summary>
        /// A Vector2 here, whereas Unity's Input.mousePosition is a Vector3.
        /// </summary>
        public static Vector2 mousePosition { get; set; }

        public static bool GetKeyDown(KeyCode key) => KeysDown.Contains(key);
        /// <summary>
        /// Only button 0 can report a press here; Unity also reports the right and middle buttons.
        /// </summary>
        public static bool GetMouseButtonDown(int button) => button == 0 && MouseDown;
        public static bool GetMouseButton(int button) => button == 0 && MouseHeld;
    }

    public static class Screen
    {
        /// <summary>
        /// Settable, starting at 1920×1080; Unity's Screen.width and height are read-only.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum CursorLockMode
    {
        None,
        Locked
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public enum FontStyle
    {
        Normal,
        Bold
    }

    public enum TextAnchor
    {
        UpperLeft,
        UpperRight,
        MiddleCenter
    }

    public class Font
    {
        public string name;

        /// <summary>No OS fonts here: the first candidate is taken.</summary>
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
        {
            return new Font { name = fontnames != null && fontnames.Length > 0 ? fontnames[0] : "" };
        }
    }

    public class Texture
    {
    }

    public class Texture2D : Texture
    {
        public static Texture2D whiteTexture { get; } = new Texture2D();
    }

    public class GUIContent
    {
        public string text;

        public GUIContent(string text)
        {
            this.text = text;
        }
    }

    public class GUIStyleState
    {
        public Color textColor;
    }

    public class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
            fontSize = other.fontSize;
            font = other.font;
            normal.textColor = other.normal.textColor;
        }

        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public int fontSize { get; set; }
        public Font font { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();

        private float Size => fontSize > 0 ? fontSize : 13f;

        /// <summary>Estimate: 0.55 of the font size per character of the longest line.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = (content.text ?? "").Split('\n');
            int longest = 0;
            foreach (string l in lines) longest = Math.Max(longest, l.Length);
            return new Vector2((float)Math.Ceiling(longest * Size * 0.55f), lines.Length * (float)Math.Ceiling(Size * 1.2f));
        }

        /// <summary>
        /// The width is ignored, so wrapped text never gains lines here; Unity wraps at that width
        /// when wordWrap is set.
        /// </summary>
        public float CalcHeight(GUIContent content, float width)
        {
            return CalcSize(content).y;
        }
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle { fontSize = 13, alignment = TextAnchor.UpperLeft, wordWrap = true };
    }

    /// <summary>One label drawn by GUI.Label.</summary>
    public struct DrawnLabel
    {
        public Rect rect;
        public string text;
        public Color color;
        public string font;
        public int fontSize;
    }

    public static class GUI
    {
        public static readonly List<DrawnLabel> Labels = new List<DrawnLabel>();
        public static readonly List<Rect> Textures = new List<Rect>();

        public static Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public static GUISkin skin { get; } = new GUISkin();

        public static void Label(Rect position, string text, GUIStyle style)
        {
            // Only the style's text colour is kept; Unity also tints drawn text by GUI.color.
            Labels.Add(new DrawnLabel { rect = position, text = text, color = style.normal.textColor, font = style.font?.name, fontSize = style.fontSize });
        }

        public static void DrawTexture(Rect position, Texture image)
        {
            Textures.Add(position);
        }
    }

    public enum EventType
    {
        MouseDown,
        MouseUp,
        MouseDrag,
        Repaint,
        Used
    }

    public class Event
    {
        public static Event current { get; set; }

        public EventType type;
        public int button;
        public Vector2 mousePosition;

        public void Use()
        {
            type = EventType.Used;
        }
    }
}
