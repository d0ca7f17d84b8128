/*
 * Finds a pixel font among the loaded fonts and draws labels and buttons with it, magnified by a
 * whole-number factor. Label shrinks the font size and draws under a scaled GUI.matrix with point
 * filtering, so glyph pixels grow in whole steps. Button draws an empty button and lays pixel text
 * over it, using a cached copy of the style with no backgrounds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JetCheatMod
{
    // The HUD's pixel font, scaled up in whole steps with the screen height.
    internal static class Pixel
    {
        private static Font font;
        private static bool searched;

        internal static Font Font
        {
            get
            {
                // The searched flag alone does not stop the search: as long as no font has been
                // found, every access scans all loaded fonts again.
                if (!searched || font == null)
                {
                    searched = true;
                    Font fallback = null;
                    foreach (Font f in Resources.FindObjectsOfTypeAll<Font>())
                    {
                        if (f == null)
                        {
                            continue;
                        }
                        // An exact "3270-Regular" match wins and ends the scan. Otherwise the
                        // first font whose name contains "3270" or "DOS VGA" is kept as the
                        // fallback.
                        if (f.name == "3270-Regular")
                        {
                            font = f;
                            break;
                        }
                        if (f.name.Contains("3270") && fallback == null)
                        {
                            fallback = f;
                        }
                        if (f.name.Contains("DOS VGA") && fallback == null)
                        {
                            fallback = f;
                        }
                    }
                    if (font == null)
                    {
                        font = fallback;
                    }
                    if (font != null)
                    {
                        Plugin.Log.LogInfo("HUD font: " + font.name);
                    }
                }
                return font;
            }
        }

        internal static float Size
        {
            // Heights of 1080 give 1, 1440 give 2, 2160 give 3, and anything under 1400 gives 1.
            get { return Mathf.Max(1f, Mathf.Floor(Screen.height / 700f)); }
        }

        /// <summary>
        /// Each call allocates a new style copied from the current skin.
        /// </summary>
        internal static GUIStyle Label()
        {
            GUIStyle style = new GUIStyle(GUI.skin.label);
            if (Font != null)
            {
                style.font = Font;
            }
            return style;
        }

        internal static GUIStyle Button()
        {
            GUIStyle style = new GUIStyle(GUI.skin.button);
            if (Font != null)
            {
                style.font = Font;
            }
            return style;
        }

        internal static void Label(Rect rect, string text, GUIStyle style)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            float px = Size;
            // The style's own font is used first, then the shared pixel font.
            Font font = style.font != null ? style.font : Font;
            if (font != null && font.material != null && font.material.mainTexture != null)
            {
                // Point filtering keeps the magnified glyph pixels square instead of blurred.
                font.material.mainTexture.filterMode = FilterMode.Point;
            }
            if (px <= 1f)
            {
                GUI.Label(rect, text, style);
                return;
            }
            int given = style.fontSize;
            // A font size of 0 means unset and is treated as 14.
            int size = given > 0 ? given : 14;
            Matrix4x4 old = GUI.matrix;
            TextClipping clip = style.clipping;
            bool wrap = style.wordWrap;
            // Size 14 at px 2 becomes 7, raised to the minimum of 8, and the ×2 matrix draws it at
            // 16. The style's size, clipping and wrapping are changed only for this draw and
            // restored below, because the style belongs to the caller.
            style.fontSize = Mathf.Max(8, Mathf.RoundToInt(size / px));
            style.clipping = TextClipping.Overflow;
            style.wordWrap = false;
            GUI.matrix = old * Matrix4x4.Scale(new Vector3(px, px, 1f));
            // The rect is divided by px because the scaled matrix multiplies it back to screen
            // size.
            GUI.Label(new Rect(rect.x / px, rect.y / px,
                rect.width / px, rect.height / px), text, style);
            GUI.matrix = old;
            style.fontSize = given;
            style.clipping = clip;
            style.wordWrap = wrap;
        }

        internal static bool Button(Rect rect, string text, GUIStyle style)
        {
            // the button without text; the pixel text is drawn on top
            bool clicked = GUI.Button(rect, "", style);
            GUIStyle textOnly;
            // The cache is keyed by style instance, and entries are never removed.
            if (!textOnlyCache.TryGetValue(style, out textOnly))
            {
                // no backgrounds: only the letters are drawn over the button.
                textOnly = new GUIStyle(style);
                textOnly.normal.background = null;
                textOnly.hover.background = null;
                textOnly.active.background = null;
                textOnly.focused.background = null;
                textOnly.border = new RectOffset(0, 0, 0, 0);
                textOnlyCache[style] = textOnly;
            }
            // Font size and text colour are copied on every call, because the source style may
            // change after it was cached.
            textOnly.fontSize = style.fontSize;
            bool hover = rect.Contains(Event.current.mousePosition);
            // The hover colour is picked by hand from the mouse position, because the label is
            // drawn in its normal state.
            textOnly.normal.textColor = hover ? style.hover.textColor : style.normal.textColor;
            Label(rect, text, textOnly);
            return clicked;
        }

        private static readonly Dictionary<GUIStyle, GUIStyle> textOnlyCache =
            new Dictionary<GUIStyle, GUIStyle>();
    }
}
