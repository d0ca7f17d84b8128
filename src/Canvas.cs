/*
 * Draws shapes and text in software into a Color32 array, then copies that array into a Unity
 * texture when Upload is called. Callers use top-down y coordinates, and every write goes through
 * Set or Blend, which flip rows into the bottom-up order the texture expects. Fill, Frame and Text
 * work through Blend, and so do Disc, Ring and Line, which give their edges a partial coverage
 * worked out from distances. Glyph text uses a fixed 6-pixel advance, so TextWidth and the
 * placement helpers can size a string before it is drawn.
 */
using System.Collections.Generic;
using UnityEngine;

namespace JetCheatMod
{
    //Software drawing onto a pixel grid: a texture you draw with code, with a pixel font for text.
    //Nothing here uses the operating system, and the finished picture can be shown on a 3D screen
    internal sealed class Canvas
    {
        /// <summary>
        /// Width and height in pixels, fixed at construction; the pixel array and the texture both
        /// have exactly W*H entries.
        /// </summary>
        internal readonly int W, H;
        internal readonly Texture2D Texture;
        /// <summary>
        /// Row-major, with row 0 at the bottom as Texture2D stores it, so index = (H - 1 - y) * W +
        /// x for a top-down y.
        /// </summary>
        private readonly Color32[] pixels;

        internal Canvas(int width, int height)
        {
            W = width; H = height;
            pixels = new Color32[W * H];
            // RGBA32 without mipmaps; HideAndDontSave keeps the texture out of scene saving and
            // unloading, so Destroy must be called to free it.
            Texture = new Texture2D(W, H, TextureFormat.RGBA32, false);
            Texture.filterMode = FilterMode.Bilinear;
            Texture.wrapMode = TextureWrapMode.Clamp;
            Texture.hideFlags = HideFlags.HideAndDontSave;
        }

        //The picture itself, so the same drawing can be copied in bulk
        internal Color32[] Pixels { get { return pixels; } }

        /// <summary>
        /// Array.Copy moves exactly pixels.Length entries, so source and target must each hold at
        /// least W*H colours or it throws.
        /// </summary>
        internal void CopyFrom(Color32[] source) { System.Array.Copy(source, pixels, pixels.Length); }
        internal void CopyTo(Color32[] target) { System.Array.Copy(pixels, target, pixels.Length); }

        /// <summary>
        /// Drawing only changes the managed array; the texture shows none of it until this runs,
        /// and Apply(false) uploads without rebuilding mipmaps.
        /// </summary>
        internal void Upload()
        {
            Texture.SetPixels32(pixels);
            Texture.Apply(false);
        }

        internal void Destroy() { Object.Destroy(Texture); }

        internal void Clear(Color32 color)
        {
            for (int i = 0; i < pixels.Length; i++) pixels[i] = color;
        }

        internal void Set(int x, int y, Color32 color)
        {
            // Casting to uint turns negative coordinates into huge values, so one comparison per
            // axis rejects both sides of the canvas.
            if ((uint) x >= W || (uint) y >= H) return;
            //Y is counted from the top so drawing as you think of it works
            pixels[(H - 1 - y) * W + x] = color;
        }

        //Mostly transparent colours mix in at their share, «amount» lets you fade a whole thing in or out
        internal void Blend(int x, int y, Color32 color, float amount)
        {
            // Same bounds test as Set; a zero or negative amount leaves the pixel untouched.
            if ((uint) x >= W || (uint) y >= H || amount <= 0) return;
            int i = (H - 1 - y) * W + x;
            // A fully opaque colour at full amount replaces the pixel outright and skips the float
            // math.
            if (amount >= 1f && color.a == 255) { pixels[i] = color; return; }
            // Effective opacity, e.g. amount 1 and alpha 128 gives a ≈ 0.502, so red 200 over red
            // 0 becomes 100.
            float a = amount * color.a / 255f;
            Color32 under = pixels[i];
            // The result is always stored with alpha 255, so the canvas stays opaque however
            // translucent the drawn colours are.
            pixels[i] = new Color32(
                (byte) (under.r + (color.r - under.r) * a),
                (byte) (under.g + (color.g - under.g) * a),
                (byte) (under.b + (color.b - under.b) * a), 255);
        }

        internal void Fill(int x, int y, int w, int h, Color32 color)
        {
            // Clips the rectangle to the canvas first; a zero or negative w or h runs no
            // iterations, and each pixel goes through Blend so translucent colours mix.
            for (int yy = Mathf.Max(0, y); yy < Mathf.Min(H, y + h); yy++)
                for (int xx = Mathf.Max(0, x); xx < Mathf.Min(W, x + w); xx++)
                    Blend(xx, yy, color, 1f);
        }

        internal void Frame(int x, int y, int w, int h, int thickness, Color32 color)
        {
            // Four strips lie inside the given rectangle, so the frame grows inward by thickness;
            // the corners are covered by two strips.
            Fill(x, y, w, thickness, color);
            Fill(x, y + h - thickness, w, thickness, color);
            Fill(x, y, thickness, h, color);
            Fill(x + w - thickness, y, thickness, h, color);
        }

        //Rings and discs with their edges shaded from real distances, so they are not jagged
        internal void Disc(float cx, float cy, float r, Color32 color)
        {
            // The loop box reaches one pixel past the radius and is not clipped, because Blend
            // drops outside pixels; coverage r + 0.5 - d gives 1 for d ≤ r - 0.5, 0.5 on the
            // radius and 0 beyond r + 0.5.
            for (int y = (int) (cy - r - 1); y <= (int) (cy + r + 1); y++)
                for (int x = (int) (cx - r - 1); x <= (int) (cx + r + 1); x++)
                {
                    float d = Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
                    Blend(x, y, color, Mathf.Clamp01(r + 0.5f - d));
                }
        }

        internal void Ring(float cx, float cy, float r, float width, Color32 color)
        {
            float outer = r + width;
            for (int y = (int) (cy - outer - 1); y <= (int) (cy + outer + 1); y++)
                for (int x = (int) (cx - outer - 1); x <= (int) (cx + outer + 1); x++)
                {
                    float d = Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
                    // A band centred on radius r; with r 10 and width 2 a pixel at d 10 is full, d
                    // 11 is half and d 12 is empty.
                    Blend(x, y, color, Mathf.Clamp01(width / 2 + 0.5f - Mathf.Abs(d - r)));
                }
        }

        //A line with its width. Pixels are shaded by their distance from the segment, so the edge is smooth,
        //not a staircase
        internal void Line(float x0, float y0, float x1, float y1, float width, Color32 color)
        {
            // Bounding box padded by half the width plus one pixel, then clamped to the canvas, so
            // only pixels the antialiased edge can reach are visited.
            float half = width / 2 + 1f;
            int minX = (int) (Mathf.Min(x0, x1) - half), maxX = (int) (Mathf.Max(x0, x1) + half);
            int minY = (int) (Mathf.Min(y0, y1) - half), maxY = (int) (Mathf.Max(y0, y1) + half);
            minX = Mathf.Max(minX, 0); minY = Mathf.Max(minY, 0);
            maxX = Mathf.Min(maxX, W - 1); maxY = Mathf.Min(maxY, H - 1);
            float dx = x1 - x0, dy = y1 - y0;
            // The floor keeps the division finite when both ends coincide; t is then 0 and the
            // line draws as a round dot.
            float lengthSquared = Mathf.Max(dx * dx + dy * dy, 0.0001f);
            for (int y = minY; y <= maxY; y++)
                for (int x = minX; x <= maxX; x++)
                {
                    // Projection of the pixel onto the segment, clamped to 0..1, so pixels past
                    // either end measure to the endpoint and the ends come out rounded.
                    float t = Mathf.Clamp01(((x - x0) * dx + (y - y0) * dy) / lengthSquared);
                    float ex = x0 + dx * t - x;
                    float ey = y0 + dy * t - y;
                    float d = Mathf.Sqrt(ex * ex + ey * ey);
                    Blend(x, y, color, Mathf.Clamp01(width / 2 + 0.5f - d));
                }
        }

        //Letters in pixel art: 5 by 7, one glyph per character. Characters without a glyph leave a gap
        private static readonly Dictionary<char, string> Glyphs = new Dictionary<char, string>
        {
            {'0', "01110100011001110101110011000101110"},
            {'1', "00100011000010000100001000010001110"},
            {'2', "01110100010000100010001000100011111"},
            {'3', "11110000010000101110000010000111110"},
            {'4', "00010001100101010010111110001000010"},
            {'5', "11111100001111000001000011000101110"},
            {'6', "00110010001000011110100011000101110"},
            {'7', "11111000010001000100010000100001000"},
            {'8', "01110100011000101110100011000101110"},
            {'9', "01110100011000101111000010001001100"},
            {'A', "01110100011000111111100011000110001"},
            {'B', "11110100011000111110100011000111110"},
            {'C', "01110100011000010000100001000101110"},
            {'D', "11100100101000110001100011001011100"},
            {'E', "11111100001000011110100001000011111"},
            {'F', "11111100001000011110100001000010000"},
            {'G', "01110100011000010111100011000101111"},
            {'H', "10001100011000111111100011000110001"},
            {'I', "01110001000010000100001000010001110"},
            {'K', "10001100101010011000101001001010001"},
            {'L', "10000100001000010000100001000011111"},
            {'M', "10001110111010110101100011000110001"},
            {'N', "10001100011100110101100111000110001"},
            {'O', "01110100011000110001100011000101110"},
            {'P', "11110100011000111110100001000010000"},
            {'R', "11110100011000111110101001001010001"},
            {'S', "01111100001000001110000010000111110"},
            {'T', "11111001000010000100001000010000100"},
            {'U', "10001100011000110001100011000101110"},
            {'V', "10001100011000110001100010101000100"},
            {'W', "10001100011000110101101011010101010"},
            {'Y', "10001100010101000100001000010000100"},
            {'-', "00000000000000011111000000000000000"},
            {'.', "00000000000000000000000000110001100"},
            {'/', "00001000010001000100010001000010000"},
            {':', "00000011000110000000011000110000000"},
        };

        //One font pixel is a square «scale» canvas pixels across
        internal static int TextWidth(string text, int scale)
        {
            // Six font pixels per character, including a one-pixel gap, minus the trailing gap;
            // "AB" at scale 2 is 2*12 - 2 = 22.
            return text.Length == 0 ? 0 : text.Length * 6 * scale - scale;
        }

        internal void Text(int x, int y, string text, Color32 color, int scale)
        {
            // The table only has upper-case keys, so lower-case input is mapped onto them.
            string shown = text.ToUpperInvariant();
            for (int i = 0; i < shown.Length; i++)
            {
                string glyph;
                if (!Glyphs.TryGetValue(shown[i], out glyph)) glyph = null;
                // Each glyph string is 35 characters read row by row: bit % 5 is the column and
                // bit / 5 the row counted from the top, and every '1' becomes a scale-by-scale
                // square.
                if (glyph != null)
                    for (int bit = 0; bit < 35; bit++)
                        if (glyph[bit] == '1')
                            Fill(x + (bit % 5) * scale, y + (bit / 5) * scale, scale, scale, color);
                // The advance happens even without a glyph, which is what leaves the gap for
                // unknown characters and spaces.
                x += 6 * scale;
            }
        }

        internal void CenteredText(int cx, int y, string text, Color32 color, int scale)
        {
            // Integer halving, so an odd width puts the extra pixel on the right; width 22 at cx
            // 100 starts at x 89.
            Text(cx - TextWidth(text, scale) / 2, y, text, color, scale);
        }

        internal void RightText(int right, int y, string text, Color32 color, int scale)
        {
            // The last glyph's right edge lands exactly on «right», since TextWidth leaves out the
            // trailing gap.
            Text(right - TextWidth(text, scale), y, text, color, scale);
        }
    }
}
