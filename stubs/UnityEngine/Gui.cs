// Stand-in for the Unity engine (UnityEngine): the immediate mode GUI (GUI, GUIStyle, GUIContent,
// GUISkin) and Screen. Nothing is drawn; GUI.Box records what it would show so a host can print it.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GUI
    {
        // The text of every box drawn during the last frame's OnGUI calls, in drawing order.
        public static readonly List<string> Drawn = new List<string>();

        // The same boxes with where they went and the GUI matrix they were drawn with.
        public static readonly List<DrawnBox> DrawnBoxes = new List<DrawnBox>();

        public struct DrawnBox
        {
            public string text;
            public Rect position;
            public Matrix4x4 matrix;
        }

        private static GUISkin currentSkin = new GUISkin();

        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        public static GUISkin skin
        {
            get => currentSkin;
            set => currentSkin = value ?? new GUISkin();
        }

        public static void Box(Rect position, string text, GUIStyle style)
        {
            Drawn.Add(text);
            DrawnBoxes.Add(new DrawnBox { text = text, position = position, matrix = matrix });
        }

        internal static void Reset()
        {
            Drawn.Clear();
            DrawnBoxes.Clear();
            matrix = Matrix4x4.identity;
            currentSkin = new GUISkin();
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle box { get; set; } = new GUIStyle
        {
            alignment = TextAnchor.UpperCenter,
            padding = new RectOffset(4, 4, 4, 4),
        };
    }

    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        UpperRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        LowerLeft,
        LowerCenter,
        LowerRight,
    }

    public sealed class GUIStyle
    {
        // Used when fontSize is 0, as with the default font.
        private const int DefaultFontSize = 13;
        private const float CharacterWidthPerFontSize = 0.6f;
        private const float LineHeightPerFontSize = 1.2f;

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            fontSize = other.fontSize;
            richText = other.richText;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }

        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
        public bool richText { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
        public GUIStyleState normal { get; set; } = new GUIStyleState();

        // Wide enough for the longest line and tall enough for every line, plus the padding.
        public Vector2 CalcSize(GUIContent content)
        {
            string text = content?.text ?? "";
            string[] lines = text.Split('\n');
            int longest = 0;
            foreach (string line in lines)
            {
                longest = Math.Max(longest, line.Length);
            }
            float size = fontSize > 0 ? fontSize : DefaultFontSize;
            return new Vector2(
                longest * size * CharacterWidthPerFontSize + padding.horizontal,
                lines.Length * size * LineHeightPerFontSize + padding.vertical);
        }
    }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
    }

    public sealed class GUIContent
    {
        public GUIContent(string text)
        {
            this.text = text;
        }

        public string text { get; set; } = "";
    }

    public sealed class RectOffset
    {
        public RectOffset()
        {
        }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    // The window size; the host may set it.
    public static class Screen
    {
        private const int DefaultWidth = 1920;
        private const int DefaultHeight = 1080;

        public static int width { get; set; } = DefaultWidth;
        public static int height { get; set; } = DefaultHeight;

        internal static void Reset()
        {
            width = DefaultWidth;
            height = DefaultHeight;
        }
    }
}
