// Stand-in for Unity's CharacterController and CollisionFlags (the engine cannot be had here): an upright capsule
// that Move walks in small steps, pushing it out of every solid collider it overlaps. Pushes off walkable ground
// (up to a 45 degree slope, Unity's default limit) go straight up so it neither sinks nor slides; others slide it
// along the surface. No step climbing, no skin gap beyond a small contact tolerance.
using System.Collections.Generic;

namespace UnityEngine;

[System.Flags]
public enum CollisionFlags
{
    None = 0,
    Sides = 1,
    Above = 2,
    Below = 4,
}

public class CharacterController : Collider
{
    const float Contact = 0.01f;                // touching within this counts as a contact
    static readonly float WalkableY = Mathf.Cos(45f * Mathf.Deg2Rad);

    public float radius { get; set; } = 0.5f;
    public float height { get; set; } = 2f;
    public Vector3 center { get; set; }
    public bool isGrounded { get; private set; }

    internal override bool GetShape(out Shape shape)
    {
        shape = Shape.Capsule(transform, center, radius, height, 1, true);
        return true;
    }

    public CollisionFlags Move(Vector3 motion)
    {
        GetShape(out Shape me);
        float r = me.radius;
        Vector3 pos = transform.position, toA = me.a - pos, toB = me.b - pos;

        // Only colliders whose boxes meet the box of the swept capsule can be touched.
        me.Extent(out Vector3 lo, out Vector3 hi);
        Vector3 pad = Vector3.one * (Contact + 0.1f), low = lo + motion, high = hi + motion;
        lo = new Vector3(Mathf.Min(lo.x, low.x), Mathf.Min(lo.y, low.y), Mathf.Min(lo.z, low.z)) - pad;
        hi = new Vector3(Mathf.Max(hi.x, high.x), Mathf.Max(hi.y, high.y), Mathf.Max(hi.z, high.z)) + pad;
        var near = new List<Shape>();
        foreach (Collider c in Physics.Live())
        {
            if (c == this || c.gameObject == gameObject || c.isTrigger || !c.GetShape(out Shape s)) continue;
            s.Extent(out Vector3 bl, out Vector3 bh);
            if (bl.x <= hi.x && bh.x >= lo.x && bl.y <= hi.y && bh.y >= lo.y && bl.z <= hi.z && bh.z >= lo.z) near.Add(s);
        }

        CollisionFlags flags = CollisionFlags.None;
        int steps = Mathf.Max(1, Mathf.CeilToInt(motion.magnitude / Mathf.Max(r * 0.5f, 0.01f)));
        for (int step = 0; step < steps; step++)
        {
            pos += motion / steps;
            for (int pass = 0; pass < 4; pass++)
            {
                bool pushed = false;
                foreach (Shape s in near)
                {
                    float d = s.Distance(pos + toA, pos + toB, out _, out Vector3 n);
                    if (d >= r + Contact) continue;
                    flags |= n.y > 0.05f ? CollisionFlags.Below : n.y < -0.05f ? CollisionFlags.Above : CollisionFlags.Sides;
                    float depth = r - d;
                    if (depth <= 1e-5f) continue;
                    pos += n.y >= WalkableY ? Vector3.up * (depth / n.y) : n * depth;
                    pushed = true;
                }
                if (!pushed) break;
            }
        }
        transform.position = pos;
        isGrounded = (flags & CollisionFlags.Below) != 0;
        return flags;
    }
}
