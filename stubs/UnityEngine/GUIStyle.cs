// Part of the engine stand-in (a plain stand-in for the game engine, not the engine):
// immediate-mode GUI styles and skins. Text is measured with fixed metrics (a fixed width per
// character, a fixed line height, word wrap); nothing is rendered.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }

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

        public int horizontal { get { return left + right; } }
        public int vertical { get { return top + bottom; } }
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }

        public GUIStyleState()
        {
        }

        internal GUIStyleState(GUIStyleState other)
        {
            background = other.background;
        }
    }

    public class GUIStyle
    {
        // The fixed text metrics: pixels per character and per line.
        internal const float CharWidth = 8f;
        internal const float LineHeight = 18f;

        public string name { get; set; }
        public GUIStyleState normal { get; set; }
        public GUIStyleState hover { get; set; }
        public GUIStyleState active { get; set; }
        public RectOffset margin { get; set; }
        public RectOffset padding { get; set; }
        public RectOffset overflow { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool wordWrap { get; set; }
        public bool stretchWidth { get; set; }

        public GUIStyle()
        {
            name = "";
            normal = new GUIStyleState();
            hover = new GUIStyleState();
            active = new GUIStyleState();
            margin = new RectOffset();
            padding = new RectOffset();
            overflow = new RectOffset();
            stretchWidth = true;
        }

        // A copy: later changes to either style leave the other alone.
        public GUIStyle(GUIStyle other)
        {
            name = other.name;
            normal = new GUIStyleState(other.normal);
            hover = new GUIStyleState(other.hover);
            active = new GUIStyleState(other.active);
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            overflow = new RectOffset(other.overflow.left, other.overflow.right, other.overflow.top, other.overflow.bottom);
            fixedWidth = other.fixedWidth;
            fixedHeight = other.fixedHeight;
            wordWrap = other.wordWrap;
            stretchWidth = other.stretchWidth;
        }

        // A style name used where a style is expected is looked up in the current skin.
        public static implicit operator GUIStyle(string str)
        {
            return GUI.skin.GetStyle(str);
        }

        // The size of the content on one line per paragraph (no word wrap), padding included.
        public Vector2 CalcSize(GUIContent content)
        {
            string text = content.text ?? "";
            string[] lines = text.Split('\n');
            int longest = 0;
            foreach (string line in lines)
            {
                longest = Math.Max(longest, line.Length);
            }
            float width = fixedWidth != 0 ? fixedWidth : longest * CharWidth + padding.horizontal;
            float height = fixedHeight != 0 ? fixedHeight : lines.Length * LineHeight + padding.vertical;
            return new Vector2(width, height);
        }

        // The height of the content at the given width, wrapped when wordWrap is set.
        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight != 0)
            {
                return fixedHeight;
            }
            return CountLines(content.text ?? "", width - padding.horizontal, wordWrap) * LineHeight + padding.vertical;
        }

        // Paints the style with a text: recorded as a drawn label.
        public void Draw(Rect position, string text, bool isHover, bool isActive, bool on, bool hasKeyboardFocus)
        {
            GUIDriver.Record("label", text, position, null);
        }

        // Lines taken by a text: one per paragraph, and with wrap, words go on while they fit in
        // the width; a word longer than a line is broken.
        internal static int CountLines(string text, float width, bool wrap)
        {
            int perLine = Math.Max(1, (int)(width / CharWidth));
            int lines = 0;
            foreach (string paragraph in text.Split('\n'))
            {
                lines++;
                if (!wrap)
                {
                    continue;
                }
                int column = 0;
                foreach (string word in paragraph.Split(' '))
                {
                    int needed = column == 0 ? word.Length : column + 1 + word.Length;
                    if (needed <= perLine)
                    {
                        column = needed;
                        continue;
                    }
                    if (column > 0)
                    {
                        lines++;
                    }
                    column = word.Length;
                    while (column > perLine)
                    {
                        lines++;
                        column -= perLine;
                    }
                }
            }
            return lines;
        }
    }

    public class GUISkin : Object
    {
        static GUISkin defaultSkin;

        // Style names are matched without regard to case, as the engine does.
        readonly Dictionary<string, GUIStyle> styles = new Dictionary<string, GUIStyle>(StringComparer.OrdinalIgnoreCase);

        public GUISkin()
        {
        }

        // The skin used when GUI.skin is null.
        internal static GUISkin Default
        {
            get
            {
                if (defaultSkin == null)
                {
                    defaultSkin = new GUISkin();
                    defaultSkin.name = "GameSkin";
                }
                return defaultSkin;
            }
        }

        // Any name gives a style: a blank skin answers with default styles, the same object each
        // time for the same name.
        public GUIStyle GetStyle(string styleName)
        {
            GUIStyle style;
            if (!styles.TryGetValue(styleName, out style))
            {
                style = MakeDefaultStyle(styleName);
                styles[styleName] = style;
            }
            return style;
        }

        // The default look: a small margin and padding so layouts have room; texts wrap except on
        // single-line controls; scrollbars have the engine's 15 px thickness.
        static GUIStyle MakeDefaultStyle(string styleName)
        {
            GUIStyle style = new GUIStyle();
            style.name = styleName;
            style.margin = new RectOffset(4, 4, 4, 4);
            style.padding = new RectOffset(4, 4, 4, 4);
            string lower = styleName.ToLowerInvariant();
            style.wordWrap = lower != "button" && lower != "textfield" && lower != "toggle";
            // Only text fields take the width they are given; other controls take their content's.
            style.stretchWidth = lower == "textfield" || lower == "textarea";
            if (lower == "verticalscrollbar")
            {
                style.fixedWidth = 15;
                style.margin = new RectOffset(0, 0, 0, 0);
                style.padding = new RectOffset(0, 0, 0, 0);
            }
            else if (lower == "horizontalscrollbar")
            {
                style.fixedHeight = 15;
                style.margin = new RectOffset(0, 0, 0, 0);
                style.padding = new RectOffset(0, 0, 0, 0);
            }
            return style;
        }
    }
}
