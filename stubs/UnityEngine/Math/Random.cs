// Stand-in for Unity's Random (the engine cannot be had here): a seedable xorshift128 generator shared by all callers.
using System;

namespace UnityEngine;

public static class Random
{
    private static uint s0, s1, s2, s3;

    static Random()
    {
        InitState(Environment.TickCount ^ Guid.NewGuid().GetHashCode());
    }

    public static void InitState(int seed)
    {
        // Spread the seed over the four words (a linear congruential step each); xorshift needs a non-zero state.
        uint s = (uint)seed;
        s0 = s = s * 1812433253u + 1u;
        s1 = s = s * 1812433253u + 1u;
        s2 = s = s * 1812433253u + 1u;
        s3 = s * 1812433253u + 1u;
        if ((s0 | s1 | s2 | s3) == 0)
        {
            s0 = 1u;
        }
    }

    private static uint Next()
    {
        uint t = s0 ^ (s0 << 11);
        s0 = s1;
        s1 = s2;
        s2 = s3;
        s3 = s3 ^ (s3 >> 19) ^ t ^ (t >> 8);
        return s3;
    }

    // 0..1, both ends included.
    public static float value => (Next() & 0x7FFFFFu) / 8388607f;

    // min..max, both ends included.
    public static float Range(float minInclusive, float maxInclusive) =>
        minInclusive + (maxInclusive - minInclusive) * value;

    // min..max-1; with max < min, max+1..min; with max == min, min.
    public static int Range(int minInclusive, int maxExclusive)
    {
        if (maxExclusive == minInclusive)
        {
            return minInclusive;
        }
        if (maxExclusive > minInclusive)
        {
            return (int)(minInclusive + (long)(Next() % (uint)((long)maxExclusive - minInclusive)));
        }
        return (int)(minInclusive - (long)(Next() % (uint)((long)minInclusive - maxExclusive)));
    }

    // Uniform over the ball: a uniform direction times the cube root of a uniform 0..1.
    public static Vector3 insideUnitSphere => OnUnitSphere() * MathF.Cbrt(value);

    // Uniform over the disc: a uniform angle times the square root of a uniform 0..1.
    public static Vector2 insideUnitCircle
    {
        get
        {
            float angle = value * 2f * Mathf.PI;
            float radius = MathF.Sqrt(value);
            return new Vector2(MathF.Cos(angle) * radius, MathF.Sin(angle) * radius);
        }
    }

    private static Vector3 OnUnitSphere()
    {
        float z = value * 2f - 1f;
        float angle = value * 2f * Mathf.PI;
        float ring = MathF.Sqrt(1f - z * z);
        return new Vector3(MathF.Cos(angle) * ring, MathF.Sin(angle) * ring, z);
    }
}
