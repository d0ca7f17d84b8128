// Stand-in for Unity's Mesh (the engine cannot be had here; no rendering is done): it keeps vertices, normals,
// UVs and per-submesh triangles, computes bounds and area-weighted normals, and builds the primitive shapes.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine;

public sealed class Mesh : Object
{
    private Vector3[] vertexArray = new Vector3[0];
    private Vector3[] normalArray = new Vector3[0];
    private readonly Vector2[][] uvChannels = new Vector2[8][];
    private int[][] submeshes = new int[0][];

    public Bounds bounds { get; set; }
    public IndexFormat indexFormat { get; set; }
    public int vertexCount => vertexArray.Length;

    public Vector3[] vertices
    {
        get => (Vector3[])vertexArray.Clone();
        set
        {
            // As in Unity, a new vertex count resizes the other channels; the first vertices set the bounds.
            Vector3[] next = value == null ? new Vector3[0] : (Vector3[])value.Clone();
            bool first = vertexArray.Length == 0;
            if (normalArray.Length > 0 && normalArray.Length != next.Length) System.Array.Resize(ref normalArray, next.Length);
            for (int i = 0; i < uvChannels.Length; i++)
                if (uvChannels[i] != null && uvChannels[i].Length != next.Length) System.Array.Resize(ref uvChannels[i], next.Length);
            vertexArray = next;
            if (first) RecalculateBounds();
        }
    }

    public Vector3[] normals
    {
        get => (Vector3[])normalArray.Clone();
        set
        {
            // Unity refuses an array whose length is not the vertex count.
            if (value == null || value.Length == 0) normalArray = new Vector3[0];
            else if (value.Length == vertexArray.Length) normalArray = (Vector3[])value.Clone();
        }
    }

    public Vector2[] uv
    {
        get => uvChannels[0] == null ? new Vector2[0] : (Vector2[])uvChannels[0].Clone();
        set => SetUVs(0, value == null ? null : new List<Vector2>(value));
    }

    public int[] triangles
    {
        get
        {
            List<int> all = new List<int>();
            foreach (int[] sub in submeshes) all.AddRange(sub);
            return all.ToArray();
        }
        set
        {
            submeshes = new int[1][] { new int[0] };
            SetTriangles(value, 0);
        }
    }

    public int subMeshCount
    {
        get => submeshes.Length;
        set
        {
            int[][] next = new int[System.Math.Max(0, value)][];
            for (int i = 0; i < next.Length; i++) next[i] = i < submeshes.Length ? submeshes[i] : new int[0];
            submeshes = next;
        }
    }

    public void SetVertices(List<Vector3> inVertices) => vertices = inVertices == null ? null : inVertices.ToArray();

    public void SetNormals(List<Vector3> inNormals) => normals = inNormals == null ? null : inNormals.ToArray();

    public void SetUVs(int channel, List<Vector2> uvs)
    {
        if (channel < 0 || channel >= uvChannels.Length) return;
        if (uvs == null || uvs.Count == 0) uvChannels[channel] = null;
        else if (uvs.Count == vertexArray.Length) uvChannels[channel] = uvs.ToArray();
    }

    public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles == null ? null : triangles.ToArray(), submesh);

    public void SetTriangles(int[] triangles, int submesh)
    {
        // Unity logs an error and changes nothing for a bad submesh, a partial triangle or an index past the vertices.
        int[] list = triangles ?? new int[0];
        if (submesh < 0 || submesh >= submeshes.Length || list.Length % 3 != 0) return;
        foreach (int index in list)
            if (index < 0 || index >= vertexArray.Length) return;
        submeshes[submesh] = (int[])list.Clone();
        RecalculateBounds();
    }

    public void RecalculateBounds()
    {
        if (vertexArray.Length == 0)
        {
            bounds = new Bounds(Vector3.zero, Vector3.zero);
            return;
        }
        Vector3 min = vertexArray[0], max = vertexArray[0];
        foreach (Vector3 v in vertexArray)
        {
            min = new Vector3(System.Math.Min(min.x, v.x), System.Math.Min(min.y, v.y), System.Math.Min(min.z, v.z));
            max = new Vector3(System.Math.Max(max.x, v.x), System.Math.Max(max.y, v.y), System.Math.Max(max.z, v.z));
        }
        bounds = new Bounds((min + max) * 0.5f, max - min);
    }

    // Each vertex gets the sum of its faces' cross products (so larger faces weigh more), normalised.
    // Vertices are not merged by position, so split vertices stay shaded apart, as in Unity.
    public void RecalculateNormals()
    {
        Vector3[] sum = new Vector3[vertexArray.Length];
        foreach (int[] sub in submeshes)
        {
            for (int t = 0; t + 2 < sub.Length; t += 3)
            {
                Vector3 a = vertexArray[sub[t]], b = vertexArray[sub[t + 1]], c = vertexArray[sub[t + 2]];
                Vector3 face = Vector3.Cross(b - a, c - a);
                sum[sub[t]] += face;
                sum[sub[t + 1]] += face;
                sum[sub[t + 2]] += face;
            }
        }
        for (int i = 0; i < sum.Length; i++) sum[i] = sum[i].sqrMagnitude > 0f ? sum[i].normalized : Vector3.zero;
        normalArray = sum;
    }

    // Tangents only feed normal-mapped shading, which is not done here, so nothing is computed or kept.
    public void RecalculateTangents() { }

    // The engine's built-in shapes: cube 1x1x1, sphere r .5, capsule and cylinder h 2 r .5 (along y), quad 1x1 facing -z.
    internal static Mesh Primitive(PrimitiveType type)
    {
        List<Vector3> v = new List<Vector3>(), n = new List<Vector3>();
        List<Vector2> uv = new List<Vector2>();
        List<int> t = new List<int>();
        List<Vector4> rings = new List<Vector4>();   // radius, height, normal radial part, normal height part
        switch (type)
        {
            case PrimitiveType.Cube:
                Vector3[] faces = { Vector3.right, -Vector3.right, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
                foreach (Vector3 f in faces)
                {
                    Vector3 u = System.Math.Abs(f.y) > 0.5f ? Vector3.right : Vector3.up, w = Vector3.Cross(f, u);
                    Flat(v, n, uv, t, f * 0.5f, u * 0.5f, w * 0.5f, f);
                }
                break;
            case PrimitiveType.Quad:
                Flat(v, n, uv, t, Vector3.zero, Vector3.right * 0.5f, Vector3.up * 0.5f, Vector3.back);
                break;
            case PrimitiveType.Sphere:
                Arc(rings, 0f, -90f, 90f, 16);
                break;
            case PrimitiveType.Capsule:
                Arc(rings, -0.5f, -90f, 0f, 8);
                Arc(rings, 0.5f, 0f, 90f, 8);
                break;
            default:   // Cylinder: bottom disc, side, top disc; each edge ring twice for its two normals
                rings.Add(new Vector4(0f, -1f, 0f, -1f));
                rings.Add(new Vector4(0.5f, -1f, 0f, -1f));
                rings.Add(new Vector4(0.5f, -1f, 1f, 0f));
                rings.Add(new Vector4(0.5f, 1f, 1f, 0f));
                rings.Add(new Vector4(0.5f, 1f, 0f, 1f));
                rings.Add(new Vector4(0f, 1f, 0f, 1f));
                break;
        }
        if (rings.Count > 0) Lathe(v, n, uv, t, rings);
        Mesh mesh = new Mesh { name = type.ToString() };
        mesh.vertices = v.ToArray();
        mesh.normals = n.ToArray();
        mesh.uv = uv.ToArray();
        mesh.triangles = t.ToArray();
        return mesh;
    }

    // A square around centre spanned by ±u and ±w, wound so that it faces out.
    private static void Flat(List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> t, Vector3 centre, Vector3 u, Vector3 w, Vector3 outward)
    {
        int s = v.Count;
        v.Add(centre - u - w); v.Add(centre + u - w); v.Add(centre - u + w); v.Add(centre + u + w);
        uv.Add(new Vector2(0f, 0f)); uv.Add(new Vector2(1f, 0f)); uv.Add(new Vector2(0f, 1f)); uv.Add(new Vector2(1f, 1f));
        for (int i = 0; i < 4; i++) n.Add(outward);
        // Unity's front faces wind clockwise seen from the front: Cross(b - a, c - a) points out.
        bool clockwise = Vector3.Dot(Vector3.Cross(v[s + 2] - v[s], v[s + 1] - v[s]), outward) > 0f;
        t.AddRange(clockwise ? new[] { s, s + 2, s + 1, s + 1, s + 2, s + 3 } : new[] { s, s + 1, s + 2, s + 1, s + 3, s + 2 });
    }

    // Rings of a sphere of radius .5 centred at height y, from latitude 'from' to 'to' in degrees.
    private static void Arc(List<Vector4> rings, float y, float from, float to, int steps)
    {
        for (int i = 0; i <= steps; i++)
        {
            float a = (from + (to - from) * i / steps) * Mathf.Deg2Rad, c = Mathf.Cos(a), s = Mathf.Sin(a);
            rings.Add(new Vector4(System.Math.Abs(c) < 1e-6f ? 0f : 0.5f * c, y + 0.5f * s, c, s));
        }
    }

    // Spins the ring profile around y; a seam column is doubled for the UVs, and pole triangles are left out.
    private static void Lathe(List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> t, List<Vector4> rings)
    {
        const int around = 24;
        for (int j = 0; j < rings.Count; j++)
        {
            for (int i = 0; i <= around; i++)
            {
                float a = i * 2f * Mathf.PI / around, c = Mathf.Cos(a), s = Mathf.Sin(a);
                Vector4 r = rings[j];
                v.Add(new Vector3(r.x * c, r.y, r.x * s));
                n.Add(new Vector3(r.z * c, r.w, r.z * s).normalized);
                uv.Add(new Vector2(i / (float)around, j / (rings.Count - 1f)));
            }
        }
        for (int j = 0; j + 1 < rings.Count; j++)
        {
            Vector4 low = rings[j], high = rings[j + 1];
            if (low.x == high.x && low.y == high.y) continue;   // the same ring twice: a crease, no surface
            for (int i = 0; i < around; i++)
            {
                int a = j * (around + 1) + i, b = a + 1, c = a + around + 1, d = c + 1;
                if (low.x > 0f) t.AddRange(new[] { a, c, b });
                if (high.x > 0f) t.AddRange(new[] { b, c, d });
            }
        }
    }
}
