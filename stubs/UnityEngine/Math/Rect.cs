// Stand-in for Unity's Rect (the engine cannot be had here): x, y, width, height; GUI rects have y down.
using System;
using System.Globalization;

namespace UnityEngine;

public struct Rect : IEquatable<Rect>
{
    private float m_XMin;
    private float m_YMin;
    private float m_Width;
    private float m_Height;

    public Rect(float x, float y, float width, float height)
    {
        m_XMin = x;
        m_YMin = y;
        m_Width = width;
        m_Height = height;
    }

    public float x
    {
        get => m_XMin;
        set => m_XMin = value;
    }

    public float y
    {
        get => m_YMin;
        set => m_YMin = value;
    }

    public float width
    {
        get => m_Width;
        set => m_Width = value;
    }

    public float height
    {
        get => m_Height;
        set => m_Height = value;
    }

    public Vector2 center
    {
        get => new Vector2(m_XMin + m_Width * 0.5f, m_YMin + m_Height * 0.5f);
        set
        {
            m_XMin = value.x - m_Width * 0.5f;
            m_YMin = value.y - m_Height * 0.5f;
        }
    }

    // Setting a min or max edge moves that edge only; the opposite edge stays.
    public float xMin
    {
        // Here the getter returns the lesser of the two edges, so a negative width gives x +
        // width. Unity's xMin returns x itself. This also changes xMax, the setters that read the
        // old edge, and Contains whenever the width or height is negative.
        get => Math.Min(m_XMin, m_XMin + m_Width);
        set
        {
            float old = xMax;
            m_XMin = value;
            m_Width = old - m_XMin;
        }
    }

    public float yMin
    {
        get => Math.Min(m_YMin, m_YMin + m_Height);
        set
        {
            float old = yMax;
            m_YMin = value;
            m_Height = old - m_YMin;
        }
    }

    public float xMax
    {
        get => Math.Max(m_XMin, m_XMin + m_Width);
        set => m_Width = value - m_XMin;
    }

    public float yMax
    {
        get => Math.Max(m_YMin, m_YMin + m_Height);
        set => m_Height = value - m_YMin;
    }

    public bool Contains(Vector2 point) =>
        point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;

    public bool Equals(Rect other) => m_XMin.Equals(other.m_XMin) && m_YMin.Equals(other.m_YMin)
        && m_Width.Equals(other.m_Width) && m_Height.Equals(other.m_Height);

    public override bool Equals(object other) => other is Rect r && Equals(r);
    public override int GetHashCode() => HashCode.Combine(m_XMin, m_YMin, m_Width, m_Height);

    public override string ToString()
    {
        CultureInfo c = CultureInfo.InvariantCulture;
        return "(x:" + x.ToString("F2", c) + ", y:" + y.ToString("F2", c) + ", width:" + width.ToString("F2", c)
            + ", height:" + height.ToString("F2", c) + ")";
    }
}
