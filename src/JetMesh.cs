/*
 * Builds a jet's meshes and paint textures in code, with no asset files. Body sweeps a
 * superellipse cross-section through a list of stations. Wing sweeps a symmetric airfoil from root
 * to tip. Both hand their rings to Loft, which stitches neighbouring rings into quads, caps the
 * open ends, fixes winding from a signed volume estimate and smooths the UV seam. BodyPaint and
 * WingPaint fill 512-pixel textures whose u and v match the coordinates Loft assigns, so panel
 * lines follow the geometry.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace JetCheatMod
{
    internal static class JetMesh
    {
        /// <summary>
        /// One cross-section: Z is its position along the body, W and H are its half-width and
        /// half-height, and Y lifts its centre.
        /// </summary>
        internal struct Station
        {
            public float Z, W, H, Y;
            public Station(float z, float w, float h, float y) { Z = z; W = w; H = h; Y = y; }
        }

        /// <summary>
        /// Stations should run from the highest Z to the lowest; length is first Z minus last Z, so
        /// equal end Z values make every position non-finite. With Z of 4, 0 and -4, the positions
        /// are 0, 0.5 and 1. Each ring has around+1 points, and the last repeats angle 2π at the
        /// first point's position, so Loft can give the seam its own UVs.
        /// </summary>
        internal static Mesh Body(Station[] stations, int around, float squareness)
        {
            List<Vector3[]> rings = new List<Vector3[]>();
            float[] positions = new float[stations.Length];
            float length = stations[0].Z - stations[stations.Length - 1].Z;
            for (int s = 0; s < stations.Length; s++)
            {
                Station station = stations[s];
                Vector3[] ring = new Vector3[around + 1];
                for (int a = 0; a <= around; a++)
                {
                    // Angle 0 gives cos 1 and places point 0 on top of the section, so texture v
                    // near 0 or 1 is the top and v 0.5 is the belly.
                    float angle = a * Mathf.PI * 2f / around;
                    ring[a] = new Vector3(
                        station.W * Super(Mathf.Sin(angle), squareness),
                        station.Y + station.H * Super(Mathf.Cos(angle), squareness),
                        station.Z);
                }
                rings.Add(ring);
                positions[s] = (stations[0].Z - station.Z) / length;
            }
            return Loft(rings, positions, true, true);
        }

        /// <summary>
        /// Raises the magnitude to 2/n and keeps the sign. An n of 2 gives a plain ellipse; larger
        /// n flattens the sides toward a rounded rectangle, and n below 2 pinches it toward a
        /// diamond.
        /// </summary>
        private static float Super(float value, float n)
        {
            return Mathf.Sign(value) * Mathf.Pow(Mathf.Abs(value), 2f / n);
        }

        internal static Mesh Wing(float rootChord, float tipChord, float span, float sweepDegrees,
            float thickness, bool mirror, int sections)
        {
            // For example, 30 degrees gives tan ≈ 0.577, so a section halfway along a 6-unit span
            // sits 3 units out and about 1.73 units back.
            float sweep = Mathf.Tan(sweepDegrees * Mathf.Deg2Rad);
            List<Vector3[]> rings = new List<Vector3[]>();
            float[] span01 = new float[sections + 1];
            for (int i = 0; i <= sections; i++)
            {
                float t = (float)i / sections;
                float chord = Mathf.Lerp(rootChord, tipChord, t);
                float z = -t * span * sweep;
                float x = (mirror ? -1f : 1f) * t * span;
                // The 29 points run from the trailing edge over the top to the leading edge at k
                // 14, then under the bottom back to the trailing edge. Points 0 to 14 fall at v ≤
                // 0.5, which WingPaint treats as the upper surface.
                int n = 28;
                Vector3[] ring = new Vector3[n + 1];
                for (int k = 0; k <= n; k++)
                {
                    bool upper = k <= n / 2;
                    float u = upper ? 1f - k / (n / 2f) : (k - n / 2f) / (n / 2f);
                    // Cosine spacing maps u in 0..1 to a chord fraction that crowds points near
                    // both edges, where the profile curves most.
                    float cosine = 0.5f - 0.5f * Mathf.Cos(u * Mathf.PI);
                    float halfThickness = Airfoil(cosine, thickness) * chord;
                    ring[k] = new Vector3(x, upper ? halfThickness : -halfThickness, z - cosine * chord);
                }
                rings.Add(ring);
                span01[i] = t;
            }
            // Only the tip is capped; the root ring stays open.
            return Loft(rings, span01, false, true);
        }

        /// <summary>
        /// The four-digit NACA symmetric thickness polynomial gives the half-thickness as a
        /// fraction of chord at chord fraction x, with t as the maximum thickness ratio.
        /// </summary>
        private static float Airfoil(float x, float t)
        {
            return 5f * t * (0.2969f * Mathf.Sqrt(x) - 0.126f * x - 0.3516f * x * x
                + 0.2843f * x * x * x - 0.1036f * x * x * x * x);
        }

        private static Mesh Loft(List<Vector3[]> rings, float[] u, bool capStart, bool capEnd)
        {
            List<Vector3> vertices = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> triangles = new List<int>();
            // Vertices are laid out ring by ring, so ring r, point i has index r*around+i, and the
            // quad arithmetic below depends on this.
            int around = rings[0].Length;
            for (int r = 0; r < rings.Count; r++)
            {
                for (int i = 0; i < around; i++)
                {
                    vertices.Add(rings[r][i]);
                    uvs.Add(new Vector2(u[r], (float)i / (around - 1)));
                }
            }
            for (int r = 0; r < rings.Count - 1; r++)
            {
                for (int i = 0; i < around - 1; i++)
                {
                    int a = r * around + i;
                    int b = a + 1;
                    int c = a + around;
                    int d = c + 1;
                    triangles.Add(a); triangles.Add(c); triangles.Add(b);
                    triangles.Add(b); triangles.Add(c); triangles.Add(d);
                }
            }
            // Side triangles end here. Caps add their own vertices and set their own winding, so
            // any flip below leaves them alone.
            int sideEnd = triangles.Count;
            if (capStart) Cap(rings[0], u[0], vertices, uvs, triangles, true);
            if (capEnd) Cap(rings[rings.Count - 1], u[u.Length - 1], vertices, uvs, triangles, false);
            float volume = 0f;
            for (int r = 0; r < rings.Count - 1; r++)
            {
                Vector3 center = Center(rings[r]);
                for (int i = 0; i < around - 1; i++)
                {
                    int a = r * around + i;
                    int b = a + 1;
                    int c = a + around;
                    // This is the first triangle's face normal in Unity's winding. A positive dot
                    // with the offset from the ring centre means the face points outward. The sum
                    // over all quads votes on the winding for the whole side surface.
                    Vector3 cross = Vector3.Cross(vertices[c] - vertices[a], vertices[b] - vertices[a]);
                    volume += Vector3.Dot(cross, vertices[a] - center);
                }
            }
            if (volume < 0f) Flip(triangles, 0, sideEnd);
            Mesh mesh = new Mesh();
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            // Each ring's first and last vertices share a position but are separate vertices, so
            // RecalculateNormals shades them differently. Averaging the two hides the crease. Only
            // side-ring indices are touched, so the cap normals stay flat.
            Vector3[] normals = mesh.normals;
            for (int r = 0; r < rings.Count; r++)
            {
                int start = r * around;
                int end = start + around - 1;
                Vector3 blend = (normals[start] + normals[end]).normalized;
                normals[start] = blend;
                normals[end] = blend;
            }
            mesh.normals = normals;
            mesh.RecalculateBounds();
            // Tangents come last because they are built from the finished normals and UVs.
            mesh.RecalculateTangents();
            return mesh;
        }

        private static void Cap(Vector3[] ring, float u, List<Vector3> vertices, List<Vector2> uvs,
            List<int> triangles, bool start)
        {
            // The cap copies the ring into new vertices instead of sharing the side vertices, so
            // the rim has a hard edge. Triangles fan out from the centroid.
            Vector3 center = Center(ring);
            int baseIndex = vertices.Count;
            vertices.Add(center);
            uvs.Add(new Vector2(u, 0.5f));
            for (int i = 0; i < ring.Length; i++)
            {
                vertices.Add(ring[i]);
                uvs.Add(new Vector2(u, (float)i / (ring.Length - 1)));
            }
            int capStart = triangles.Count;
            for (int i = 0; i < ring.Length - 1; i++)
            {
                triangles.Add(baseIndex);
                triangles.Add(baseIndex + 1 + i);
                triangles.Add(baseIndex + 2 + i);
            }
            Vector3 a = vertices[baseIndex];
            Vector3 b = vertices[baseIndex + 1];
            Vector3 c = vertices[baseIndex + 2];
            // Winding is judged from the first fan triangle only. Start caps face +Z, because
            // stations[0] has the largest Z. End caps face -Z, unless the centre lies mostly and
            // more than 0.5 units off to the side, as at a wing tip; then the cap faces ±X.
            Vector3 geometric = Vector3.Cross(b - a, c - a);
            Vector3 outward = start ? Vector3.forward : Vector3.back;
            if (Mathf.Abs(center.x) > Mathf.Abs(center.z) && Mathf.Abs(center.x) > 0.5f)
                outward = new Vector3(Mathf.Sign(center.x), 0f, 0f);
            if (Vector3.Dot(geometric, outward) < 0f) Flip(triangles, capStart, triangles.Count);
        }

        /// <summary>
        /// Leaves out the last point, which repeats the first. Max(1, …) stops a one-point ring
        /// from dividing by zero.
        /// </summary>
        private static Vector3 Center(Vector3[] ring)
        {
            Vector3 total = Vector3.zero;
            for (int i = 0; i < ring.Length - 1; i++) total += ring[i];
            return total / Mathf.Max(1, ring.Length - 1);
        }

        /// <summary>
        /// Swaps the second and third index of each whole triangle in the range, which reverses its
        /// facing.
        /// </summary>
        private static void Flip(List<int> triangles, int from, int to)
        {
            for (int i = from; i + 2 < to; i += 3)
            {
                int swap = triangles[i + 1];
                triangles[i + 1] = triangles[i + 2];
                triangles[i + 2] = swap;
            }
        }

        internal static Texture2D BodyPaint()
        {
            const int size = 512;
            Color32[] pixels = new Color32[size * size];
            float[] seams = { 0.05f, 0.13f, 0.22f, 0.31f, 0.38f, 0.47f, 0.56f, 0.64f, 0.73f, 0.82f, 0.90f };
            float[] hoops = { 0.14f, 0.25f, 0.36f, 0.64f, 0.75f, 0.86f };
            for (int y = 0; y < size; y++)
            {
                float v = y / (float)size;
                // Min(v, 1-v) runs from 0 on top to 0.5 at the belly, and the colour blends
                // between 0.20 and 0.32. For example, v = 0.26 gives InverseLerp 0.5 and a 50%
                // mix.
                float belly = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.20f, 0.32f, Mathf.Min(v, 1f - v)));
                for (int x = 0; x < size; x++)
                {
                    float u = x / (float)size;
                    Color color = Color.Lerp(Top, Belly, belly);
                    // Noise scales the brightness between 0.97 and 1.03.
                    color *= 0.97f + 0.06f * Mathf.PerlinNoise(u * 40f, v * 40f);
                    if (u > 0.06f && u < 0.20f && Mathf.Min(v, 1f - v) < 0.09f)
                        color = new Color(0.14f, 0.15f, 0.17f);
                    if (u > 0.36f && u < 0.375f && Mathf.Min(v, 1f - v) < 0.20f)
                        color = new Color(0.72f, 0.08f, 0.06f);
                    color = PanelLines(color, u, v, seams, hoops, size);
                    pixels[y * size + x] = color;
                }
            }
            return Finish(pixels, size, "JetBodyPaint");
        }

        internal static Texture2D WingPaint()
        {
            const int size = 512;
            Color32[] pixels = new Color32[size * size];
            float[] panelsU = { 0.18f, 0.36f, 0.55f, 0.72f };
            float[] panelsV = { 0.12f, 0.30f, 0.70f, 0.88f };
            for (int y = 0; y < size; y++)
            {
                float v = y / (float)size;
                for (int x = 0; x < size; x++)
                {
                    float u = x / (float)size;
                    // In the upper half of v the colour is Top, in the lower half Belly; the band
                    // near 0.5 darkens the leading edge. In this texture u is the span fraction,
                    // so the u > 0.84 rules colour only the outer span.
                    Color color = v < 0.5f ? Top : Belly;
                    color *= 0.97f + 0.06f * Mathf.PerlinNoise(u * 30f + 7f, v * 30f);
                    if (Mathf.Abs(v - 0.5f) < 0.025f) color = new Color(0.20f, 0.21f, 0.23f);
                    if (u > 0.86f) color = Color.Lerp(color, new Color(0.75f, 0.08f, 0.06f), 0.92f);
                    if (u > 0.84f && u < 0.86f) color = Color.white * 0.85f;
                    if (v < 0.06f || v > 0.94f) if (u < 0.60f) color *= 0.8f;
                    color = PanelLines(color, u, v, panelsU, panelsV, size);
                    pixels[y * size + x] = color;
                }
            }
            return Finish(pixels, size, "JetWingPaint");
        }

        private static Color PanelLines(Color color, float u, float v, float[] panelsU, float[] panelsV, int size)
        {
            // Width is one texel. A pixel within 0.9 texel of any line drops to 62%, and the first
            // match wins. Rows whose index is a multiple of 8, and that lie between 2.5 and 3.5
            // texels beside each u line, drop to 80%, giving a dotted row.
            float width = 1f / size;
            foreach (float seam in panelsU)
                if (Mathf.Abs(u - seam) < width * 0.9f) return color * 0.62f;
            foreach (float hoop in panelsV)
                if (Mathf.Abs(v - hoop) < width * 0.9f) return color * 0.62f;
            foreach (float seam in panelsU)
                if (Mathf.Abs(u - seam) < width * 3.5f && Mathf.Abs(u - seam) > width * 2.5f && (int)(v * size) % 8 == 0)
                    return color * 0.80f;
            return color;
        }

        private static Texture2D Finish(Color32[] pixels, int size, string name)
        {
            // Mipmaps are created and rebuilt by Apply(true). Trilinear filtering with anisotropy
            // 8 keeps the one-texel lines from shimmering at a distance.
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, true);
            texture.name = name;
            texture.SetPixels32(pixels);
            texture.Apply(true);
            texture.filterMode = FilterMode.Trilinear;
            texture.anisoLevel = 8;
            texture.wrapMode = TextureWrapMode.Clamp;
            return texture;
        }

        /// <summary>
        /// These static readonly fields are set before any static method runs, so declaring them
        /// after the paint methods does not matter.
        /// </summary>
        private static readonly Color Top = new Color(0.40f, 0.45f, 0.51f);
        private static readonly Color Belly = new Color(0.66f, 0.69f, 0.72f);
    }
}
