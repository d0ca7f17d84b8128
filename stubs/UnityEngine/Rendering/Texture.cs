// Stand-in for Unity's Texture, Texture2D, RenderTexture and ScreenCapture (the engine cannot be had here; no rendering
// is done): a Texture2D keeps its pixels (row 0 at the bottom, as in Unity), decodes PNG and JPEG with StbImageSharp
// and encodes PNG with StbImageWriteSharp; a screenshot is a blank black picture of the screen's size.
using System;
using System.Collections.Generic;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine;

public class Texture : Object
{
    protected Texture() { }

    public int width { get; protected set; }
    public int height { get; protected set; }
    public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    public int anisoLevel { get; set; } = 1;
}

public sealed class Texture2D : Texture
{
    private Color32[] pixels;

    public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

    // Format, mip chain and colour space change nothing here: pixels are kept as Color32 and never uploaded.
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
    {
        this.width = width;
        this.height = height;
        pixels = new Color32[width * height];
    }

    public void SetPixel(int x, int y, Color color) => pixels[Index(x, y)] = color;

    public void SetPixels32(Color32[] colors)
    {
        if (colors == null || colors.Length < pixels.Length)
            throw new ArgumentException("SetPixels32 called with invalid number of pixels in the array");
        Array.Copy(colors, pixels, pixels.Length);
    }

    public Color32[] GetPixels32() => (Color32[])pixels.Clone();

    // Nothing to upload: the pixels set are already what the texture holds.
    public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

    // PNG or JPEG only, as in Unity; on success the texture takes the image's size.
    public bool LoadImage(byte[] data, bool markNonReadable = false)
    {
        bool png = data != null && data.Length > 8 && data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47;
        bool jpeg = data != null && data.Length > 3 && data[0] == 0xFF && data[1] == 0xD8;
        if (!png && !jpeg) return false;
        ImageResult image;
        try
        {
            image = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
        }
        catch (Exception)
        {
            return false;
        }
        if (image == null || image.Data == null || image.Width <= 0 || image.Height <= 0) return false;
        width = image.Width;
        height = image.Height;
        pixels = new Color32[width * height];
        for (int y = 0; y < height; y++)
        {
            int from = (height - 1 - y) * width * 4;   // the file's rows run top down
            for (int x = 0; x < width; x++, from += 4)
                pixels[y * width + x] = new Color32(image.Data[from], image.Data[from + 1], image.Data[from + 2], image.Data[from + 3]);
        }
        return true;
    }

    public byte[] EncodeToPNG() => Png(pixels, width, height);

    internal static byte[] Png(Color32[] bottomUp, int width, int height)
    {
        byte[] data = new byte[width * height * 4];
        for (int y = 0; y < height; y++)
        {
            int to = (height - 1 - y) * width * 4;
            for (int x = 0; x < width; x++, to += 4)
            {
                Color32 c = bottomUp[y * width + x];
                data[to] = c.r;
                data[to + 1] = c.g;
                data[to + 2] = c.b;
                data[to + 3] = c.a;
            }
        }
        using MemoryStream stream = new MemoryStream();
        new ImageWriter().WritePng(data, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
        return stream.ToArray();
    }

    // Coordinates outside the texture repeat or clamp by the wrap mode, as in Unity.
    private int Index(int x, int y)
    {
        if (wrapMode == TextureWrapMode.Repeat)
        {
            x = ((x % width) + width) % width;
            y = ((y % height) + height) % height;
        }
        else
        {
            x = Math.Clamp(x, 0, width - 1);
            y = Math.Clamp(y, 0, height - 1);
        }
        return y * width + x;
    }
}

public class RenderTexture : Texture { }

public enum TextureFormat
{
    RGBA32 = 4
}

public enum FilterMode
{
    Point = 0,
    Bilinear = 1,
    Trilinear = 2
}

public enum TextureWrapMode
{
    Repeat = 0,
    Clamp = 1
}

public static class ScreenCapture
{
    private static readonly Dictionary<long, byte[]> blanks = new Dictionary<long, byte[]>();

    // Nothing is drawn, so the picture is opaque black at the screen's size. Written at once; a missing folder is
    // not created, and a failed write is dropped quietly, as Unity's is.
    public static void CaptureScreenshot(string filename)
    {
        long key = ((long)Screen.width << 32) | (uint)Screen.height;
        if (!blanks.TryGetValue(key, out byte[] png))
        {
            Color32[] black = new Color32[Screen.width * Screen.height];
            Array.Fill(black, new Color32(0, 0, 0, 255));
            blanks[key] = png = Texture2D.Png(black, Screen.width, Screen.height);
        }
        try
        {
            File.WriteAllBytes(filename, png);
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException)
        {
        }
    }
}
