// Stand-in for Unity's immediate-mode GUI (UnityEngine): GUI, GUIUtility, GUILayout, GUIStyle, GUIContent, GUISkin, Event; draws nothing, but records the labels and buttons of each repaint for the host.
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }

    /// <summary>A label drawn on a repaint: its text, rect (before GUI.matrix) and text colour.</summary>
    internal struct DrawnLabel
    {
        public string Text;
        public Rect Rect;
        public Color Color;
    }

    /// <summary>A button laid out on a repaint, and whether GUI.enabled was on for it.</summary>
    internal struct DrawnButton
    {
        public string Text;
        public Rect Rect;
        public bool Enabled;
    }

    public class Event
    {
        /// <summary>The event being handled; the host sets it before each OnGUI call.</summary>
        public static Event current { get; set; }

        public EventType type { get; set; }

        public Vector2 mousePosition { get; set; }

        public Vector2 delta { get; set; }

        public int button { get; set; }

        public bool isMouse => type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseMove || type == EventType.MouseDrag;

        public void Use() => type = EventType.Used;
    }

    public static class GUI
    {
        /// <summary>Labels drawn on repaints since the host last cleared the list.</summary>
        internal static readonly List<DrawnLabel> Labels = new List<DrawnLabel>();

        /// <summary>Buttons laid out on repaints since the host last cleared the list.</summary>
        internal static readonly List<DrawnButton> Buttons = new List<DrawnButton>();

        public static Color color { get; set; } = Color.white;

        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        public static int depth { get; set; }

        public static bool enabled { get; set; } = true;

        public static GUISkin skin { get; set; } = new GUISkin();

        internal static bool Repainting => Event.current != null && Event.current.type == EventType.Repaint;

        public static void DrawTexture(Rect position, Texture image)
        {
        }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords)
        {
        }

        public static void Label(Rect position, GUIContent content, GUIStyle style)
        {
            if (Repainting) Labels.Add(new DrawnLabel { Text = content.text, Rect = position, Color = style.normal.textColor });
        }
    }

    public static class GUIUtility
    {
        /// <summary>Would turn GUI.matrix; nothing reads the turned matrix, so it does nothing.</summary>
        public static void RotateAroundPivot(float angle, Vector2 pivot)
        {
        }
    }

    public sealed class GUILayoutOption
    {
        internal float Width;
    }

    /// <summary>Lays elements out left to right from the area's corner, 4 px apart.</summary>
    public static class GUILayout
    {
        /// <summary>Text of the button the host pressed, and which of the buttons with that text (0 the first) in a pass.</summary>
        private static string _pressedText;
        private static int _pressedIndex;
        private static int _seen;

        private static Rect _area;
        private static float _x;

        /// <summary>Host: presses the index-th button (0 the first) with this text in the next pass that is not Layout.</summary>
        internal static void Press(string text, int index = 0)
        {
            _pressedText = text;
            _pressedIndex = index;
            _seen = 0;
        }

        public static void BeginArea(Rect screenRect)
        {
            _area = screenRect;
            _x = screenRect.x;
        }

        public static void EndArea()
        {
        }

        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
        }

        public static void EndHorizontal()
        {
        }

        public static GUILayoutOption Width(float width) => new GUILayoutOption { Width = width };

        public static void Space(float pixels) => _x += pixels;

        public static void Label(string text, params GUILayoutOption[] options)
        {
            var style = GUI.skin.label;
            GUI.Label(Next(text, style, options), new GUIContent(text), style);
        }

        /// <summary>True when the host pressed this button, on an event other than Layout; the press is then used up, and a disabled button does not fire.</summary>
        public static bool Button(string text, params GUILayoutOption[] options)
        {
            var rect = Next(text, GUI.skin.button, options);
            if (GUI.Repainting) GUI.Buttons.Add(new DrawnButton { Text = text, Rect = rect, Enabled = GUI.enabled });
            var e = Event.current;
            if (_pressedText != text || e == null || e.type == EventType.Layout || _seen++ < _pressedIndex) return false;
            _pressedText = null;
            return GUI.enabled;
        }

        private static Rect Next(string text, GUIStyle style, GUILayoutOption[] options)
        {
            var size = style.CalcSize(new GUIContent(text));
            var width = options.Length > 0 ? options[0].Width : size.x;
            var rect = new Rect(_x, _area.y, width, size.y);
            _x += width + 4f;
            return rect;
        }
    }

    public class GUIContent
    {
        public GUIContent()
        {
        }

        public GUIContent(string text) => this.text = text;

        public string text { get; set; }
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    /// <summary>Measures text with a fixed width per character: 0.55 of the font size (13 when 0), lines 1.2 font sizes high.</summary>
    public class GUIStyle
    {
        private static readonly Regex Tags = new Regex("</?(b|i|size|color)(=[^>]*)?>");

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            alignment = other.alignment;
            richText = other.richText;
            wordWrap = other.wordWrap;
            normal.textColor = other.normal.textColor;
        }

        public int fontSize { get; set; }

        public TextAnchor alignment { get; set; }

        public bool richText { get; set; }

        public bool wordWrap { get; set; }

        public GUIStyleState normal { get; } = new GUIStyleState();

        private float CharWidth => 0.55f * (fontSize > 0 ? fontSize : 13);

        private float LineHeight => 1.2f * (fontSize > 0 ? fontSize : 13);

        private string[] Lines(GUIContent content) => (richText ? Tags.Replace(content.text ?? "", "") : content.text ?? "").Split('\n');

        public Vector2 CalcSize(GUIContent content)
        {
            var lines = Lines(content);
            var longest = 0;
            foreach (var line in lines) longest = Mathf.Max(longest, line.Length);
            return new Vector2(longest * CharWidth, lines.Length * LineHeight);
        }

        /// <summary>Height of the text within width, wrapped at spaces when wordWrap is on.</summary>
        public float CalcHeight(GUIContent content, float width)
        {
            var lines = Lines(content);
            if (!wordWrap) return lines.Length * LineHeight;
            var count = 0;
            foreach (var line in lines)
            {
                count++;
                var used = 0;
                foreach (var word in line.Split(' '))
                {
                    if (used > 0 && (used + 1 + word.Length) * CharWidth > width)
                    {
                        count++;
                        used = 0;
                    }
                    used += (used > 0 ? 1 : 0) + word.Length;
                }
            }
            return count * LineHeight;
        }
    }

    public class GUISkin
    {
        public GUIStyle label { get; set; } = new GUIStyle { richText = true, normal = { textColor = Color.white } };

        public GUIStyle button { get; set; } = new GUIStyle { alignment = TextAnchor.MiddleCenter, richText = true, normal = { textColor = Color.white } };
    }
}
