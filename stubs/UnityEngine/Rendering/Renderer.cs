// Stand-in for Unity's MeshFilter, Renderer, MeshRenderer, SkinnedMeshRenderer and ParticleSystemRenderer (the engine
// cannot be had here; no rendering is done): they keep their meshes and materials, and bounds are computed from them.
using UnityEngine.Rendering;

namespace UnityEngine;

public sealed class MeshFilter : Component
{
    public Mesh sharedMesh { get; set; }
}

public class Renderer : Component
{
    private Material[] shared = new Material[0];

    public bool enabled { get; set; } = true;
    public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

    // The world box around the mesh's local bounds, through the transform; a unit box when there is no mesh
    // (a MeshRenderer without a mesh has an empty box at its position).
    public Bounds bounds
    {
        get
        {
            MeshFilter filter = this is MeshRenderer ? GetComponent<MeshFilter>() : null;
            Mesh mesh = filter != null ? filter.sharedMesh : null;
            Bounds local = mesh != null ? mesh.bounds : new Bounds(Vector3.zero, this is MeshRenderer ? Vector3.zero : Vector3.one);
            Matrix4x4 m = transform.localToWorldMatrix;
            Vector3 e = local.extents, size = Vector3.zero;
            for (int row = 0; row < 3; row++)
                size[row] = 2f * (Mathf.Abs(m[row, 0]) * e.x + Mathf.Abs(m[row, 1]) * e.y + Mathf.Abs(m[row, 2]) * e.z);
            return new Bounds(m.MultiplyPoint3x4(local.center), size);
        }
    }

    public Material sharedMaterial
    {
        get => shared.Length > 0 ? shared[0] : null;
        set
        {
            Material[] next = shared.Length > 0 ? (Material[])shared.Clone() : new Material[1];
            next[0] = value;
            shared = next;
        }
    }

    public Material[] sharedMaterials
    {
        get => (Material[])shared.Clone();
        set => shared = value == null ? new Material[0] : (Material[])value.Clone();
    }

    // As in Unity: the first read swaps each shared material for a copy owned by this renderer; later reads give the same copies.
    public Material[] materials
    {
        get
        {
            Material[] next = (Material[])shared.Clone();
            for (int i = 0; i < next.Length; i++)
                if (next[i] != null && !ReferenceEquals(next[i].owner, this))
                    next[i] = new Material(next[i]) { name = next[i].name + " (Instance)", owner = this };
            shared = next;
            return (Material[])next.Clone();
        }
    }
}

public class MeshRenderer : Renderer { }

public class SkinnedMeshRenderer : Renderer { }

public class ParticleSystemRenderer : Renderer
{
    public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
    public float velocityScale { get; set; }
    public float lengthScale { get; set; } = 2f;
    public float cameraVelocityScale { get; set; }
    public float minParticleSize { get; set; }
    public float maxParticleSize { get; set; } = 0.5f;
}

public enum ParticleSystemRenderMode
{
    Billboard = 0,
    VerticalBillboard = 3
}
