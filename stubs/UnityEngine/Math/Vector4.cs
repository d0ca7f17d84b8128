// Stand-in for Unity's Vector4 (the engine cannot be had here): 4D vector, as Matrix4x4 columns and rows.
using System;
using System.Globalization;

namespace UnityEngine;

public struct Vector4 : IEquatable<Vector4>
{
    public float x;
    public float y;
    public float z;
    public float w;

    public Vector4(float x, float y, float z, float w)
    {
        this.x = x;
        this.y = y;
        this.z = z;
        this.w = w;
    }

    public float sqrMagnitude => x * x + y * y + z * z + w * w;
    public float magnitude => MathF.Sqrt(sqrMagnitude);

    /// <summary>
    /// Unity also converts Vector3 to Vector4 implicitly, with w set to 0. This stub has only the
    /// Vector4-to-Vector3 direction.
    /// </summary>
    public static implicit operator Vector3(Vector4 v) => new Vector3(v.x, v.y, v.z);

    public bool Equals(Vector4 other) => x == other.x && y == other.y && z == other.z && w == other.w;
    public override bool Equals(object other) => other is Vector4 v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(x, y, z, w);

    public override string ToString()
    {
        CultureInfo c = CultureInfo.InvariantCulture;
        return "(" + x.ToString("F2", c) + ", " + y.ToString("F2", c) + ", " + z.ToString("F2", c) + ", "
            + w.ToString("F2", c) + ")";
    }
}
