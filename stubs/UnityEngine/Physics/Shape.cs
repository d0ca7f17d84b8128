// Stand-in for the shape geometry inside Unity's physics engine (the engine cannot be had here): every collider
// is reduced to one convex world-space shape, an oriented box or a capsule (a sphere is a capsule of zero length),
// with a signed distance, an exact swept-sphere cast and a world bounding box.
using System;

namespace UnityEngine;

internal struct Shape
{
    public bool isBox;
    public Vector3 center, u0, u1, u2, half; // box: centre, unit axes, half extents (world units)
    public Vector3 a, b;                       // capsule: segment ends
    public float radius;

    public static Shape Box(Transform t, Vector3 localCenter, Vector3 size)
    {
        Matrix4x4 m = t.localToWorldMatrix;
        Vector3 c0 = m.GetColumn(0), c1 = m.GetColumn(1), c2 = m.GetColumn(2), c3 = m.GetColumn(3);
        float l0 = c0.magnitude, l1 = c1.magnitude, l2 = c2.magnitude;
        // A skewed parent scale makes the columns non-orthogonal; the box then is only approximately right.
        return new Shape
        {
            isBox = true,
            center = c3 + c0 * localCenter.x + c1 * localCenter.y + c2 * localCenter.z,
            u0 = l0 > 1e-9f ? c0 / l0 : Vector3.right,
            u1 = l1 > 1e-9f ? c1 / l1 : Vector3.up,
            u2 = l2 > 1e-9f ? c2 / l2 : Vector3.forward,
            half = new Vector3(l0 * Mathf.Abs(size.x), l1 * Mathf.Abs(size.y), l2 * Mathf.Abs(size.z)) * 0.5f,
        };
    }

    // direction 0/1/2 = local x/y/z axis; upright keeps the capsule upright in world space (CharacterController).
    public static Shape Capsule(Transform t, Vector3 localCenter, float radius, float height, int direction, bool upright)
    {
        Matrix4x4 m = t.localToWorldMatrix;
        Vector3[] col = { m.GetColumn(0), m.GetColumn(1), m.GetColumn(2) };
        Vector3 c = (Vector3)m.GetColumn(3) + col[0] * localCenter.x + col[1] * localCenter.y + col[2] * localCenter.z;
        int k = Mathf.Clamp(direction, 0, 2);
        float along = col[k].magnitude, across = Mathf.Max(col[(k + 1) % 3].magnitude, col[(k + 2) % 3].magnitude);
        Vector3 axis = upright ? Vector3.up : along > 1e-9f ? col[k] / along : Vector3.up;
        float r = Mathf.Abs(radius) * across;
        float reach = Mathf.Max(Mathf.Abs(height) * along * 0.5f - r, 0f);
        return new Shape { center = c, a = c - axis * reach, b = c + axis * reach, radius = r };
    }

    public static Shape Sphere(Transform t, Vector3 localCenter, float radius)
    {
        Matrix4x4 m = t.localToWorldMatrix;
        Vector3 c = t.TransformPoint(localCenter);
        float s = Mathf.Max(((Vector3)m.GetColumn(0)).magnitude, Mathf.Max(((Vector3)m.GetColumn(1)).magnitude, ((Vector3)m.GetColumn(2)).magnitude));
        return new Shape { center = c, a = c, b = c, radius = Mathf.Abs(radius) * s };
    }

    public Bounds Bounds()
    {
        Extent(out Vector3 lo, out Vector3 hi);
        return new Bounds((lo + hi) * 0.5f, hi - lo);
    }

    // The world axis-aligned box around the shape, as its low and high corners.
    public void Extent(out Vector3 lo, out Vector3 hi)
    {
        if (!isBox)
        {
            lo = new Vector3(Mathf.Min(a.x, b.x) - radius, Mathf.Min(a.y, b.y) - radius, Mathf.Min(a.z, b.z) - radius);
            hi = new Vector3(Mathf.Max(a.x, b.x) + radius, Mathf.Max(a.y, b.y) + radius, Mathf.Max(a.z, b.z) + radius);
            return;
        }
        Vector3 e = new Vector3(
            Mathf.Abs(u0.x) * half.x + Mathf.Abs(u1.x) * half.y + Mathf.Abs(u2.x) * half.z,
            Mathf.Abs(u0.y) * half.x + Mathf.Abs(u1.y) * half.y + Mathf.Abs(u2.y) * half.z,
            Mathf.Abs(u0.z) * half.x + Mathf.Abs(u1.z) * half.y + Mathf.Abs(u2.z) * half.z);
        lo = center - e;
        hi = center + e;
    }

    Vector3 ToLocal(Vector3 v) => new Vector3(Vector3.Dot(v, u0), Vector3.Dot(v, u1), Vector3.Dot(v, u2));
    Vector3 ToWorld(Vector3 v) => u0 * v.x + u1 * v.y + u2 * v.z;

    // Signed distance from p to the surface (negative inside) and the outward normal there.
    public float Distance(Vector3 p, out Vector3 normal)
    {
        if (!isBox)
        {
            Vector3 v = p - ClosestOnSegment(p, a, b);
            float len = v.magnitude;
            normal = len > 1e-6f ? v / len : Vector3.right; // coincident axes: push sideways
            return len - radius;
        }
        Vector3 l = ToLocal(p - center);
        Vector3 q = new Vector3(Mathf.Abs(l.x) - half.x, Mathf.Abs(l.y) - half.y, Mathf.Abs(l.z) - half.z);
        if (q.x > 0f || q.y > 0f || q.z > 0f)
        {
            Vector3 d = new Vector3(Mathf.Max(q.x, 0f) * Sgn(l.x), Mathf.Max(q.y, 0f) * Sgn(l.y), Mathf.Max(q.z, 0f) * Sgn(l.z));
            float len = d.magnitude;
            normal = ToWorld(d / len);
            return len;
        }
        int i = q.x >= q.y && q.x >= q.z ? 0 : q.y >= q.z ? 1 : 2;
        Vector3 n = Vector3.zero;
        n[i] = Sgn(l[i]);
        normal = ToWorld(n);
        return q[i];
    }

    // Smallest distance from the segment p0-p1 to the shape, and where on the segment. The signed distance of a
    // convex shape is convex along a line, so a ternary search finds the minimum.
    public float Distance(Vector3 p0, Vector3 p1, out Vector3 at, out Vector3 normal)
    {
        float lo = 0f, hi = 1f;
        if ((p1 - p0).sqrMagnitude > 1e-10f)
        {
            for (int i = 0; i < 40; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (Distance(Vector3.Lerp(p0, p1, m1), out _) <= Distance(Vector3.Lerp(p0, p1, m2), out _)) hi = m2; else lo = m1;
            }
        }
        at = Vector3.Lerp(p0, p1, (lo + hi) * 0.5f);
        return Distance(at, out normal);
    }

    // Sweeps a sphere of radius r from o along the unit direction d: the ray is tested against the shape grown by r
    // (its Minkowski sum). For a capsule that is a fatter capsule; for a box it is the union of three boxes each grown
    // along one axis and twelve edge capsules, which is the exact rounded box. A start already overlapping is no hit.
    public bool Cast(Vector3 o, Vector3 d, float r, out float t, out Vector3 normal)
    {
        t = float.PositiveInfinity;
        normal = Vector3.zero;
        if (Distance(o, out _) < r) return false;
        if (!isBox) return RayCapsule(o, d, a, b, radius + r, out t, out normal);
        Vector3 lo = ToLocal(o - center), ld = ToLocal(d), n = Vector3.zero;
        for (int k = 0; k < 3; k++)
        {
            Vector3 h = half;
            h[k] += r;
            if (RayBox(lo, ld, h, out float tk, out Vector3 nk) && tk < t) { t = tk; n = nk; }
        }
        if (r > 0f)
        {
            for (int k = 0; k < 3; k++)
            {
                for (int s = 0; s < 4; s++)
                {
                    Vector3 e0 = Vector3.zero;
                    e0[(k + 1) % 3] = (s & 1) == 0 ? -half[(k + 1) % 3] : half[(k + 1) % 3];
                    e0[(k + 2) % 3] = (s & 2) == 0 ? -half[(k + 2) % 3] : half[(k + 2) % 3];
                    Vector3 e1 = e0;
                    e0[k] = -half[k];
                    e1[k] = half[k];
                    if (RayCapsule(lo, ld, e0, e1, r, out float tk, out Vector3 nk) && tk < t) { t = tk; n = nk; }
                }
            }
        }
        if (float.IsPositiveInfinity(t)) return false;
        normal = ToWorld(n);
        return true;
    }

    static float Sgn(float v) => v < 0f ? -1f : 1f;

    static Vector3 ClosestOnSegment(Vector3 p, Vector3 a, Vector3 b)
    {
        Vector3 ab = b - a;
        float len2 = ab.sqrMagnitude;
        return len2 < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len2);
    }

    // Slab test of a ray against the axis-aligned box of half extents h at the origin; entry only (t >= 0).
    static bool RayBox(Vector3 o, Vector3 d, Vector3 h, out float t, out Vector3 normal)
    {
        float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
        normal = Vector3.zero;
        t = 0f;
        for (int i = 0; i < 3; i++)
        {
            if (Mathf.Abs(d[i]) < 1e-9f)
            {
                if (Mathf.Abs(o[i]) > h[i]) return false;
                continue;
            }
            float t1 = (-h[i] - o[i]) / d[i], t2 = (h[i] - o[i]) / d[i];
            if (t1 > t2) (t1, t2) = (t2, t1);
            if (t1 > tmin)
            {
                tmin = t1;
                normal = Vector3.zero;
                normal[i] = d[i] > 0f ? -1f : 1f;
            }
            tmax = Mathf.Min(tmax, t2);
        }
        if (tmin > tmax || tmin < 0f) return false;
        t = tmin;
        return true;
    }

    // Ray against the capsule a-b of radius r: the cylinder body, then the two end spheres (doubles: long edges).
    static bool RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out float t, out Vector3 normal)
    {
        double best = double.PositiveInfinity;
        double bax = b.x - a.x, bay = b.y - a.y, baz = b.z - a.z, oax = o.x - a.x, oay = o.y - a.y, oaz = o.z - a.z;
        double baba = bax * bax + bay * bay + baz * baz, bard = bax * d.x + bay * d.y + baz * d.z;
        double baoa = bax * oax + bay * oay + baz * oaz, rdoa = d.x * oax + d.y * oay + d.z * oaz;
        double oaoa = oax * oax + oay * oay + oaz * oaz, rr = (double)r * r;
        double A = baba - bard * bard;
        if (baba > 1e-12 && A > 1e-12 * baba)
        {
            double B = baba * rdoa - baoa * bard, C = baba * oaoa - baoa * baoa - rr * baba, h = B * B - A * C;
            if (h >= 0)
            {
                double tt = (-B - Math.Sqrt(h)) / A, y = baoa + tt * bard;
                if (tt >= 0 && y >= 0 && y <= baba) best = tt;
            }
        }
        for (int e = 0; e < 2; e++)
        {
            Vector3 c = e == 0 ? a : b;
            double ox = o.x - c.x, oy = o.y - c.y, oz = o.z - c.z;
            double bb = ox * d.x + oy * d.y + oz * d.z, cc = ox * ox + oy * oy + oz * oz - rr, disc = bb * bb - cc;
            if (disc < 0) continue;
            double tt = -bb - Math.Sqrt(disc);
            if (tt >= 0 && tt < best) best = tt;
        }
        t = (float)best;
        normal = Vector3.zero;
        if (double.IsPositiveInfinity(best)) return false;
        Vector3 p = o + d * t;
        normal = (p - ClosestOnSegment(p, a, b)).normalized;
        return true;
    }
}
