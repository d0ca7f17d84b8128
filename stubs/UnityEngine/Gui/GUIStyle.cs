// Stand-in for Unity's GUIStyle, GUIStyleState, GUIContent and GUISkin (the engine cannot be had here): styles
// keep their settings; CalcHeight measures text with a plain font model (line height 1.2 x font size, average
// glyph .55 x font size, font size 0 meaning 13) instead of real glyph metrics.
using System;

namespace UnityEngine;

public class GUIStyle
{
    public GUIStyle()
    {
    }

    public GUIStyle(GUIStyle other)
    {
        font = other.font;
        fontSize = other.fontSize;
        fontStyle = other.fontStyle;
        alignment = other.alignment;
        wordWrap = other.wordWrap;
        clipping = other.clipping;
        border = other.border;
        normal = new GUIStyleState(other.normal);
        hover = new GUIStyleState(other.hover);
        active = new GUIStyleState(other.active);
        focused = new GUIStyleState(other.focused);
    }

    public Font font { get; set; }
    public int fontSize { get; set; }
    public FontStyle fontStyle { get; set; }
    public TextAnchor alignment { get; set; }
    public bool wordWrap { get; set; }
    public TextClipping clipping { get; set; }
    public RectOffset border { get; set; } = new RectOffset(0, 0, 0, 0);
    public GUIStyleState normal { get; } = new GUIStyleState();
    public GUIStyleState hover { get; } = new GUIStyleState();
    public GUIStyleState active { get; } = new GUIStyleState();
    public GUIStyleState focused { get; } = new GUIStyleState();

    // Lines after word wrapping at width, times the line height.
    public float CalcHeight(GUIContent content, float width)
    {
        int size = fontSize > 0 ? fontSize : 13;
        string text = content == null || content.text == null ? "" : content.text;
        int perLine = Math.Max(1, (int)Math.Floor(width / (0.55f * size)));
        int lines = 0;
        foreach (string paragraph in text.Split('\n'))
        {
            lines++;
            if (!wordWrap)
            {
                continue;
            }
            int column = -1;
            foreach (string word in paragraph.Split(' '))
            {
                if (column < 0)
                {
                    column = word.Length;
                }
                else if (column + 1 + word.Length <= perLine)
                {
                    column += 1 + word.Length;
                }
                else
                {
                    lines++;
                    column = word.Length;
                }
                // A word longer than a line is broken across lines.
                while (column > perLine)
                {
                    lines++;
                    column -= perLine;
                }
            }
        }
        return lines * 1.2f * size;
    }
}

public class GUIStyleState
{
    internal GUIStyleState()
    {
    }

    internal GUIStyleState(GUIStyleState other)
    {
        background = other.background;
        textColor = other.textColor;
    }

    public Texture2D background { get; set; }
    public Color textColor { get; set; } = Color.black;
}

public class GUIContent
{
    public GUIContent(string text)
    {
        this.text = text;
    }

    public string text { get; set; }
}

// The default skin: a light-grey, clipped, word-wrapped label and a centred button.
public sealed class GUISkin : ScriptableObject
{
    public GUIStyle label { get; } = new GUIStyle
    {
        wordWrap = true,
        clipping = TextClipping.Clip,
        normal = { textColor = new Color(0.9f, 0.9f, 0.9f) },
        hover = { textColor = new Color(0.9f, 0.9f, 0.9f) }
    };

    public GUIStyle button { get; } = new GUIStyle
    {
        alignment = TextAnchor.MiddleCenter,
        clipping = TextClipping.Clip,
        border = new RectOffset(6, 6, 4, 4),
        normal = { textColor = new Color(0.9f, 0.9f, 0.9f) },
        hover = { textColor = Color.white },
        active = { textColor = Color.white }
    };
}
