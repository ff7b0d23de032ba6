// Stand-in for UnityEngine.GUIStyle with GUIStyleState, RectOffset, Font and the text enums (Unity
// engine host, IMGUI): a text style that measures text with plain font metrics (Latin glyphs about
// half an em wide, Hangul and CJK one em, lines 1.2 em), wrapping words when wordWrap is set.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public class GUIStyle
    {
        public static GUIStyle none { get; } = new();

        /// <summary>
        /// Internal here, though public in Unity.
        /// </summary>
        internal GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            font = other.font;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
            clipping = other.clipping;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            normal.textColor = other.normal.textColor;
        }

        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public TextClipping clipping { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
        public GUIStyleState normal { get; } = new GUIStyleState();

        public Vector2 CalcSize(GUIContent content)
        {
            var lines = Lines(content.text, float.PositiveInfinity);
            return new Vector2(lines.Max(Width) + padding.left + padding.right, lines.Count * Em * 1.2f + padding.top + padding.bottom);
        }

        public float CalcHeight(GUIContent content, float width) =>
            Lines(content.text, wordWrap ? width - padding.left - padding.right : float.PositiveInfinity).Count * Em * 1.2f + padding.top + padding.bottom;

        // Size 0 means the font's own size (13 px for the built-in font).
        float Em => fontSize > 0 ? fontSize : font ? font.size : 13;

        float Width(string text) => text.Sum(c => c >= '\u1100' ? Em : Em * 0.55f);

        List<string> Lines(string text, float width)
        {
            // Tags are only stripped, so bold or size tags never change the measured size here,
            // unlike Unity, which lays the text out with them.
            if (richText) text = Regex.Replace(text, "</?(b|i|size|color)(=[^>]*)?>", "");
            var lines = new List<string>();
            foreach (var paragraph in text.Split('\n'))
            {
                string line = "";
                foreach (var word in paragraph.Split(' '))
                {
                    string joined = line.Length == 0 ? word : line + " " + word;
                    if (line.Length > 0 && Width(joined) > width)
                    {
                        lines.Add(line);
                        joined = word;
                    }
                    line = joined;
                }
                lines.Add(line);
            }
            return lines;
        }
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public class RectOffset
    {
        public RectOffset()
        {
        }

        internal RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        /// <summary>
        /// These are public properties in Unity but internal fields here, so outside code can't
        /// read or set a side.
        /// </summary>
        internal int left, right, top, bottom;
    }

    public class Font : Object
    {
        internal readonly int size;

        Font(int size) => this.size = size;

        // No OS font is read: the font keeps its names' first entry as its name and its size.
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => new(size) { name = fontnames[0] };
    }

    /// <summary>
    /// Unity also has Italic as 2; this stub doesn't.
    /// </summary>
    public enum FontStyle
    {
        Normal,
        Bold,
        BoldAndItalic = 3
    }

    public enum TextAnchor
    {
        UpperLeft,
        MiddleLeft = 3,
        MiddleCenter,
        MiddleRight
    }

    public enum TextClipping
    {
        Clip = 1
    }

    public enum ScaleMode
    {
        StretchToFill,
        ScaleToFit = 2
    }
}
