// Stand-in for Unity's primitive colliders (the engine cannot be had here): BoxCollider, SphereCollider and
// CapsuleCollider follow their transform (position, rotation, scale); MeshCollider is its mesh's bounds as an
// oriented box; TerrainCollider is a solid box from its transform's origin (the terrain's corner) to its size.
namespace UnityEngine;

public sealed class BoxCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;

    internal override bool GetShape(out Shape shape)
    {
        shape = Shape.Box(transform, center, size);
        return true;
    }
}

public sealed class SphereCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;

    internal override bool GetShape(out Shape shape)
    {
        shape = Shape.Sphere(transform, center, radius);
        return true;
    }
}

public sealed class CapsuleCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
    public float height { get; set; } = 2f;
    public int direction { get; set; } = 1;

    internal override bool GetShape(out Shape shape)
    {
        shape = Shape.Capsule(transform, center, radius, height, direction, false);
        return true;
    }
}

public sealed class MeshCollider : Collider
{
    public Mesh sharedMesh { get; set; }

    // As in Unity, a new MeshCollider takes the mesh of the MeshFilter beside it.
    internal override void OnAdded()
    {
        if (sharedMesh == null)
        {
            MeshFilter filter = GetComponent<MeshFilter>();
            if (filter != null) sharedMesh = filter.sharedMesh;
        }
    }

    internal override bool GetShape(out Shape shape)
    {
        shape = default;
        if (sharedMesh == null) return false;
        Bounds b = sharedMesh.bounds;
        shape = Shape.Box(transform, b.center, b.size);
        return true;
    }
}

public class TerrainCollider : Collider
{
    // Set by the game's stand-in; the flat ground's height is size.y above the transform.
    internal Vector3 size = new Vector3(1000f, 0f, 1000f);

    internal override bool GetShape(out Shape shape)
    {
        shape = Shape.Box(transform, size * 0.5f, size);
        return true;
    }
}
