// Stand-in for Unity's Collider (the engine cannot be had here): the base of every collider; each kind gives its
// world-space shape to the physics queries, and bounds is that shape's world axis-aligned box.
namespace UnityEngine;

public class Collider : Component
{
    public bool isTrigger;
    public bool enabled = true;

    public Bounds bounds => GetShape(out Shape s) ? s.Bounds() : new Bounds(transform.position, Vector3.zero);

    // False when the collider has nothing to collide with (e.g. a MeshCollider without a mesh).
    internal virtual bool GetShape(out Shape shape)
    {
        shape = default;
        return false;
    }
}
