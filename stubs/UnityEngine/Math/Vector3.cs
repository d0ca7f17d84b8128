// Stand-in for Unity's Vector3 (the engine cannot be had here): left-handed, +Y up, +Z forward, Unity's formulas.
using System;
using System.Globalization;

namespace UnityEngine;

public struct Vector3 : IEquatable<Vector3>
{
    public const float kEpsilon = 1e-5f;
    public const float kEpsilonNormalSqrt = 1e-15f;

    public float x;
    public float y;
    public float z;

    public Vector3(float x, float y, float z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public float this[int index]
    {
        get => index switch
        {
            0 => x,
            1 => y,
            2 => z,
            _ => throw new IndexOutOfRangeException("Invalid Vector3 index!"),
        };
        set
        {
            switch (index)
            {
                case 0: x = value; break;
                case 1: y = value; break;
                case 2: z = value; break;
                default: throw new IndexOutOfRangeException("Invalid Vector3 index!");
            }
        }
    }

    public static Vector3 zero => new Vector3(0f, 0f, 0f);
    public static Vector3 one => new Vector3(1f, 1f, 1f);
    public static Vector3 up => new Vector3(0f, 1f, 0f);
    public static Vector3 down => new Vector3(0f, -1f, 0f);
    public static Vector3 right => new Vector3(1f, 0f, 0f);
    public static Vector3 forward => new Vector3(0f, 0f, 1f);
    public static Vector3 back => new Vector3(0f, 0f, -1f);

    public float sqrMagnitude => x * x + y * y + z * z;
    public float magnitude => MathF.Sqrt(x * x + y * y + z * z);

    public Vector3 normalized
    {
        get
        {
            float mag = magnitude;
            return mag > kEpsilon ? this / mag : zero;
        }
    }

    public void Normalize() => this = normalized;

    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

    public static Vector3 Cross(Vector3 a, Vector3 b) =>
        new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

    public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

    public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);

    public static Vector3 Min(Vector3 a, Vector3 b) =>
        new Vector3(MathF.Min(a.x, b.x), MathF.Min(a.y, b.y), MathF.Min(a.z, b.z));

    public static Vector3 Max(Vector3 a, Vector3 b) =>
        new Vector3(MathF.Max(a.x, b.x), MathF.Max(a.y, b.y), MathF.Max(a.z, b.z));

    public static Vector3 Lerp(Vector3 a, Vector3 b, float t)
    {
        t = Mathf.Clamp01(t);
        return new Vector3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
    }

    public static Vector3 ClampMagnitude(Vector3 vector, float maxLength)
    {
        float sqr = vector.sqrMagnitude;
        if (sqr > maxLength * maxLength)
        {
            return vector / MathF.Sqrt(sqr) * maxLength;
        }
        return vector;
    }

    public static float Angle(Vector3 from, Vector3 to)
    {
        float denominator = MathF.Sqrt(from.sqrMagnitude * to.sqrMagnitude);
        if (denominator < kEpsilonNormalSqrt)
        {
            return 0f;
        }
        float dot = Mathf.Clamp(Dot(from, to) / denominator, -1f, 1f);
        return MathF.Acos(dot) * Mathf.Rad2Deg;
    }

    public static float SignedAngle(Vector3 from, Vector3 to, Vector3 axis) =>
        Angle(from, to) * Mathf.Sign(Dot(axis, Cross(from, to)));

    public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal)
    {
        float sqr = Dot(planeNormal, planeNormal);
        if (sqr < Mathf.Epsilon)
        {
            return vector;
        }
        return vector - planeNormal * (Dot(vector, planeNormal) / sqr);
    }

    // Turns the direction of current toward target by at most maxRadiansDelta and moves its length toward target's
    // by at most maxMagnitudeDelta.
    public static Vector3 RotateTowards(Vector3 current, Vector3 target, float maxRadiansDelta, float maxMagnitudeDelta)
    {
        float currentMag = current.magnitude;
        float targetMag = target.magnitude;
        if (currentMag > kEpsilon && targetMag > kEpsilon)
        {
            Vector3 from = current / currentMag;
            Vector3 to = target / targetMag;
            float dot = Dot(from, to);
            if (dot > 1f - kEpsilon)
            {
                return MoveTowards(current, target, maxMagnitudeDelta);
            }
            float angle = MathF.Acos(Mathf.Clamp(dot, -1f, 1f));
            Vector3 axis = dot < -1f + kEpsilon ? AnyPerpendicular(from) : Cross(from, to).normalized;
            float turn = MathF.Min(maxRadiansDelta, angle);
            Vector3 direction = Quaternion.AngleAxis(turn * Mathf.Rad2Deg, axis) * from;
            return direction * ClampedMove(currentMag, targetMag, maxMagnitudeDelta);
        }
        return MoveTowards(current, target, maxMagnitudeDelta);
    }

    // Spherical interpolation of the directions, linear interpolation of the lengths; t clamped to 0..1.
    public static Vector3 Slerp(Vector3 a, Vector3 b, float t)
    {
        t = Mathf.Clamp01(t);
        float aMag = a.magnitude;
        float bMag = b.magnitude;
        if (aMag < kEpsilon || bMag < kEpsilon)
        {
            return Lerp(a, b, t);
        }
        float length = aMag + (bMag - aMag) * t;
        Vector3 from = a / aMag;
        Vector3 to = b / bMag;
        float dot = Dot(from, to);
        if (dot > 1f - kEpsilon)
        {
            return Lerp(a, b, t);
        }
        float angle = MathF.Acos(Mathf.Clamp(dot, -1f, 1f));
        Vector3 axis = dot < -1f + kEpsilon ? AnyPerpendicular(from) : Cross(from, to).normalized;
        return Quaternion.AngleAxis(angle * t * Mathf.Rad2Deg, axis) * from * length;
    }

    /// <summary>
    /// MoveTowards is private here, though Unity's Vector3.MoveTowards is public. It can only serve
    /// RotateTowards, and a call from outside the struct does not compile against this stub.
    /// </summary>
    private static Vector3 MoveTowards(Vector3 current, Vector3 target, float maxDistanceDelta)
    {
        Vector3 delta = target - current;
        float sqr = delta.sqrMagnitude;
        if (sqr == 0f || (maxDistanceDelta >= 0f && sqr <= maxDistanceDelta * maxDistanceDelta))
        {
            return target;
        }
        return current + delta / MathF.Sqrt(sqr) * maxDistanceDelta;
    }

    private static float ClampedMove(float from, float to, float maxDelta)
    {
        float delta = to - from;
        return delta > 0f ? from + MathF.Min(delta, maxDelta) : from - MathF.Min(-delta, maxDelta);
    }

    private static Vector3 AnyPerpendicular(Vector3 v)
    {
        Vector3 axis = Cross(v, right);
        if (axis.sqrMagnitude < kEpsilon)
        {
            axis = Cross(v, up);
        }
        return axis.normalized;
    }

    public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
    /// <summary>
    /// Only vector * float is defined. Unity also has float * vector, so a product such as 2f * v
    /// compiles in Unity but not against this stub.
    /// </summary>
    public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

    public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < kEpsilon * kEpsilon;
    public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

    public bool Equals(Vector3 other) => x == other.x && y == other.y && z == other.z;
    public override bool Equals(object other) => other is Vector3 v && Equals(v);
    public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2);

    public override string ToString() => ToString(null);

    public string ToString(string format)
    {
        if (string.IsNullOrEmpty(format))
        {
            format = "F2";
        }
        CultureInfo c = CultureInfo.InvariantCulture;
        return "(" + x.ToString(format, c) + ", " + y.ToString(format, c) + ", " + z.ToString(format, c) + ")";
    }
}
