using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace JetCheatMod;

// A cloud layer drawn as one large disc at a fixed height. The disc follows the camera and bends down with distance, and its texture is
// tileable noise shaded into lit crests and bluish folds on the CPU.
internal sealed class CloudSea
{
    private const float Radius = 16000f;
    private const float PlanetRadius = 60000f;        // how strongly the disc bends down towards its edge
    private const float Tile = 1800f;                 // metres covered by one repeat of the texture
    private const int Rings = 48, Segments = 72;
    private readonly GameObject disc;
    private readonly Mesh mesh;
    private readonly Material material;
    private readonly Texture2D texture;
    private readonly float height;

    internal float FarClip => Radius;

    internal CloudSea(float height)
    {
        this.height = height;
        texture = Paint();
        material = Gfx.Painted(texture, 0f, 0.1f);
        // The texture also drives a little emission, so the layer stays bright without relying on scene lighting.
        if (material.HasProperty("_EmissiveColorMap")) material.SetTexture("_EmissiveColorMap", texture);
        if (material.HasProperty("_EmissiveColor")) material.SetColor("_EmissiveColor", Color.white * 0.18f);
        if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", new Color(0.82f, 0.84f, 0.88f));
        if (material.HasProperty("_EmissiveExposureWeight")) material.SetFloat("_EmissiveExposureWeight", 0f);
        material.EnableKeyword("_EMISSIVE_COLOR_MAP");
        mesh = BuildMesh();
        disc = new GameObject("JetCloudSea");
        // The disc survives scene loads, so nothing frees it or the mesh, material and texture
        // except Destroy.
        UnityEngine.Object.DontDestroyOnLoad(disc);
        disc.AddComponent<MeshFilter>().sharedMesh = mesh;
        var r = disc.AddComponent<MeshRenderer>();
        r.sharedMaterial = material;
        r.shadowCastingMode = ShadowCastingMode.Off;
        // Starts hidden; Update shows it once the camera is above the layer.
        disc.SetActive(false);
    }

    internal bool Visible => disc.activeSelf;

    // Follows the camera; the texture offset keeps the pattern fixed to the world while the disc moves.
    internal void Update(Vector3 eye, bool show)
    {
        // The 3 m margin hides the layer while the camera is within 3 m above it or anywhere below
        // it, so it is only ever seen from above.
        show = show && eye.y > height + 3f;   // only shown from above the layer
        if (disc.activeSelf != show) disc.SetActive(show);
        if (!show) return;
        disc.transform.position = new Vector3(eye.x, height, eye.z);
        // Disc UVs are vertex offset / Tile, so adding eye / Tile gives world / Tile and the
        // pattern stays fixed to the ground. Mathf.Repeat keeps the offset in [0, 1), so precision
        // holds far from the origin: eye.x = 2700 gives 0.5.
        var offset = new Vector2(Mathf.Repeat(eye.x / Tile, 1f), Mathf.Repeat(eye.z / Tile, 1f));
        material.SetTextureOffset("_BaseColorMap", offset);
        material.SetTextureOffset("_EmissiveColorMap", offset);
    }

    /// <summary>
    /// This releases everything the constructor created, and the instance must not be used
    /// afterwards.
    /// </summary>
    internal void Destroy()
    {
        UnityEngine.Object.Destroy(disc);
        UnityEngine.Object.Destroy(mesh);
        UnityEngine.Object.Destroy(material);
        UnityEngine.Object.Destroy(texture);
    }

    private static Mesh BuildMesh()
    {
        var vertices = new Vector3[1 + Rings * Segments];
        var uvs = new Vector2[vertices.Length];
        // One fan triangle per segment around the centre, plus two triangles per quad between
        // neighbouring rings: (72 + 47 * 72 * 2) * 3 = 20520 indices.
        var triangles = new int[(Segments + (Rings - 1) * Segments * 2) * 3];
        vertices[0] = Vector3.zero;
        uvs[0] = Vector2.zero;
        for (int ring = 0; ring < Rings; ring++)
        {
            float f = (ring + 1) / (float)Rings;
            // Squaring f puts the first ring 16000 / 48², about 6.9 m, from the centre and the
            // last at the full 16000 m.
            float distance = Radius * f * f;                              // rings sit closer together near the centre
            // This is the small-angle sag of a sphere, d² / 2R. At the rim it is 16000² / 120000,
            // about 2133 m below the layer height.
            float drop = distance * distance / (2f * PlanetRadius);
            for (int seg = 0; seg < Segments; seg++)
            {
                float a = seg * Mathf.PI * 2f / Segments;
                var p = new Vector3(Mathf.Cos(a) * distance, -drop, Mathf.Sin(a) * distance);
                int index = 1 + ring * Segments + seg;
                vertices[index] = p;
                uvs[index] = new Vector2(p.x / Tile, p.z / Tile);         // the texture wraps, so it repeats every tile
            }
        }
        int t = 0;
        for (int seg = 0; seg < Segments; seg++)
        {
            triangles[t++] = 0;
            // The order centre, next, current winds clockwise when seen from above, which Unity
            // treats as the front face.
            triangles[t++] = 1 + (seg + 1) % Segments;
            triangles[t++] = 1 + seg;
        }
        for (int ring = 0; ring < Rings - 1; ring++)
        {
            for (int seg = 0; seg < Segments; seg++)
            {
                int a = 1 + ring * Segments + seg, b = 1 + ring * Segments + (seg + 1) % Segments;
                int c = a + Segments, d = b + Segments;
                triangles[t++] = a; triangles[t++] = b; triangles[t++] = c;
                triangles[t++] = b; triangles[t++] = d; triangles[t++] = c;
            }
        }
        var built = new Mesh { name = "JetCloudSea", indexFormat = IndexFormat.UInt32 };
        built.vertices = vertices;
        built.uv = uvs;
        built.triangles = triangles;
        built.RecalculateNormals();
        // Bounds are set by hand: 40000 m per side around the centre, wider than the 32000 m disc
        // and far deeper than the sag.
        built.bounds = new Bounds(Vector3.zero, Vector3.one * Radius * 2.5f);
        return built;
    }

    private static Texture2D Paint()
    {
        const int size = 512;
        var density = new float[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float u = x / (float)size, v = y / (float)size;
                // Octave weights are 0.55, 0.275 and so on, summing to about 1.07. Frequencies 4
                // to 64 are whole numbers, so every octave repeats exactly across the tile.
                float n = 0f, weight = 0.55f;
                int frequency = 4;
                for (int octave = 0; octave < 5; octave++)
                {
                    // The per-octave seed shifts each octave to a different part of the noise
                    // field.
                    n += TiledNoise(u, v, frequency, octave * 17.3f) * weight;
                    weight *= 0.5f;
                    frequency *= 2;
                }
                density[y * size + x] = n;
            }
        }
        var pixels = new Color32[size * size];
        var white = new Color(0.96f, 0.96f, 0.98f);
        var shade = new Color(0.42f, 0.48f, 0.62f);         // bluish underside
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // Compared with a point three texels back diagonally: a rising slope reads as a lit edge, a falling one as a fold in shadow.
                float h = density[y * size + x];
                // Adding size before the modulo keeps the index non-negative near the edge and
                // wraps to the opposite side, so the shading tiles like the noise.
                float slope = h - density[((y + size - 3) % size) * size + (x + size - 3) % size];
                // The slope is centred on 0.5 and scaled by 9, so a difference of about ±0.056
                // already saturates to 0 or 1.
                float fold = Mathf.Clamp01(0.5f + slope * 9f);
                float crest = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.30f, 0.80f, h));
                // Example: h = 0.55 on flat ground gives crest 0.5 and fold 0.5, so 0.375 + 0.225
                // - 0.10 = 0.5, halfway from shade to white.
                var color = Color.Lerp(shade, white, Mathf.Clamp01(crest * 0.75f + fold * 0.45f - 0.10f));
                pixels[y * size + x] = color;
            }
        }
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, true);
        texture.name = "JetCloudSea";
        texture.SetPixels32(pixels);
        texture.Apply(updateMipmaps: true);
        texture.wrapMode = TextureWrapMode.Repeat;
        texture.filterMode = FilterMode.Trilinear;
        texture.anisoLevel = 8;
        return texture;
    }

    // Perlin noise blended with copies shifted by one period, so the result wraps seamlessly across the tile.
    private static float TiledNoise(float u, float v, int frequency, float seed)
    {
        float x = u * frequency, y = v * frequency;
        float a = Mathf.PerlinNoise(x + seed, y + seed);
        float b = Mathf.PerlinNoise(x - frequency + seed, y + seed);
        float c = Mathf.PerlinNoise(x + seed, y - frequency + seed);
        float d = Mathf.PerlinNoise(x - frequency + seed, y - frequency + seed);
        // At u = 1, b samples x - frequency, the same point a samples at u = 0. The same holds in
        // v, so the edges meet seamlessly.
        return Mathf.Lerp(Mathf.Lerp(a, b, u), Mathf.Lerp(c, d, u), v);
    }
}
