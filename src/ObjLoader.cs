/*
 * Reads a Wavefront OBJ into a Unity Mesh with one submesh per material name. It can also read the
 * .mtl library the file names. Positions, UVs and normals are collected into lists, and each face
 * corner becomes an output vertex, deduplicated by its text. Polygons are fanned into triangles
 * under the material last chosen by usemtl. Empty submeshes are dropped, and normals come from the
 * file only when every corner has one. The library is scanned once for the first diffuse texture
 * name and once for per-material colours and textures.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace JetCheatMod
{
    // Minimal Wavefront OBJ reader: turns an .obj file and its .mtl library
    // into a Mesh at runtime. x is negated throughout to turn the file's
    // coordinates into Unity's left-handed ones.
    internal static class ObjLoader
    {
        /// <summary>
        /// Same parse, discarding the per-submesh material names and the material table.
        /// </summary>
        internal static Mesh Load(string path, out string textureName)
        {
            List<string> partMaterials;
            Dictionary<string, Material> library;
            return Load(path, out textureName, out partMaterials, out library);
        }

        /// <summary>
        /// Entry i of partMaterials names the material of submesh i. A file with no faces throws
        /// InvalidDataException, and malformed numbers or out-of-range indices throw from parsing
        /// or list indexing.
        /// </summary>
        internal static Mesh Load(string path, out string textureName,
            out List<string> partMaterials, out Dictionary<string, Material> materials)
        {
            textureName = null;
            partMaterials = new List<string>();
            materials = new Dictionary<string, Material>();
            List<Vector3> positions = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<Vector3> normals = new List<Vector3>();
            List<Vector3> outPositions = new List<Vector3>();
            List<Vector2> outUvs = new List<Vector2>();
            List<Vector3> outNormals = new List<Vector3>();
            List<List<int>> submeshes = new List<List<int>>();
            List<string> materialNames = new List<string>();
            Dictionary<string, List<int>> groups = new Dictionary<string, List<int>>();
            // Keyed by the exact "v/vt/vn" text, so a repeated corner reuses one vertex, and a
            // shared position with a different UV gets its own vertex. Text with negative indices
            // also carries the counts read so far, since those resolve against them.
            Dictionary<string, int> corners = new Dictionary<string, int>();
            // Triangle list that faces are appended to. It stays null until the first usemtl or
            // face.
            List<int> current = null;
            string library = null;

            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#')
                {
                    continue;
                }
                string[] p = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                switch (p[0])
                {
                    case "v":
                        positions.Add(new Vector3(-F(p[1]), F(p[2]), F(p[3])));
                        break;
                    case "vt":
                        uvs.Add(new Vector2(F(p[1]), p.Length > 2 ? F(p[2]) : 0f));
                        break;
                    case "vn":
                        normals.Add(new Vector3(-F(p[1]), F(p[2]), F(p[3])));
                        break;
                    case "mtllib":
                        // Takes the rest of the line rather than p[1], so a library name
                        // containing spaces stays whole.
                        library = line.Substring(6).Trim();
                        break;
                    case "usemtl":
                    {
                        string name = p.Length > 1 ? p[1] : "";
                        // Returning to an earlier material appends to its existing submesh, so
                        // each name gets one submesh, in order of first use.
                        if (!groups.TryGetValue(name, out current))
                        {
                            current = new List<int>();
                            groups[name] = current;
                            submeshes.Add(current);
                            materialNames.Add(name);
                        }
                        break;
                    }
                    case "f":
                        // Faces before any usemtl go to a submesh with the empty name.
                        if (current == null)
                        {
                            current = new List<int>();
                            groups[""] = current;
                            submeshes.Add(current);
                            materialNames.Add("");
                        }
                        List<int> polygon = new List<int>();
                        for (int i = 1; i < p.Length; i++)
                        {
                            int index;
                            // For example "3/1/2" is looked up as is. With 10 positions, 4 UVs and
                            // 6 normals read so far, "-1/-1/-1" becomes "-1/-1/-1@10/4/6".
                            string key = p[i].IndexOf('-') < 0 ? p[i] : p[i] + "@" + positions.Count + "/" + uvs.Count + "/" + normals.Count;
                            if (!corners.TryGetValue(key, out index))
                            {
                                string[] fields = p[i].Split('/');
                                outPositions.Add(positions[Index(fields[0], positions.Count)]);
                                // A corner without a UV gets zero. One without a normal gets the
                                // zero vector, which later switches to recalculated normals.
                                outUvs.Add(fields.Length > 1 && fields[1].Length > 0 ? uvs[Index(fields[1], uvs.Count)] : Vector2.zero);
                                outNormals.Add(fields.Length > 2 && fields[2].Length > 0 ? normals[Index(fields[2], normals.Count)] : Vector3.zero);
                                index = outPositions.Count - 1;
                                corners[key] = index;
                            }
                            polygon.Add(index);
                        }
                        // A polygon is fanned into triangles.
                        for (int i = 1; i + 1 < polygon.Count; i++)
                        {
                            current.Add(polygon[0]);
                            current.Add(polygon[i + 1]);
                            current.Add(polygon[i]);
                        }
                        break;
                }
            }

            // Walks backward so RemoveAt does not shift unvisited entries, and removes the
            // matching name in step. A submesh is empty after a usemtl with no faces, or when its
            // faces had fewer than three corners.
            for (int i = submeshes.Count - 1; i >= 0; i--)
            {
                if (submeshes[i].Count <= 0)
                {
                    submeshes.RemoveAt(i);
                    materialNames.RemoveAt(i);
                }
            }
            if (outPositions.Count == 0 || submeshes.Count == 0)
            {
                throw new InvalidDataException("no faces in the file");
            }
            partMaterials = materialNames;

            Mesh mesh = new Mesh();
            mesh.name = Path.GetFileNameWithoutExtension(path);
            // 16-bit indices stop at 65535, so larger meshes switch to 32-bit.
            if (outPositions.Count > 65000)
            {
                mesh.indexFormat = IndexFormat.UInt32;
            }
            mesh.SetVertices(outPositions);
            mesh.SetUVs(0, outUvs);
            mesh.subMeshCount = submeshes.Count;
            for (int i = 0; i < submeshes.Count; i++)
            {
                mesh.SetTriangles(submeshes[i], i);
            }
            // Normals are recomputed when any are missing.
            bool complete = normals.Count > 0;
            foreach (Vector3 normal in outNormals)
            {
                if (normal == Vector3.zero)
                {
                    complete = false;
                    break;
                }
            }
            if (complete)
            {
                mesh.SetNormals(outNormals);
            }
            else
            {
                mesh.RecalculateNormals();
            }
            mesh.RecalculateBounds();
            // Runs last because tangents are derived from the final normals and UVs.
            mesh.RecalculateTangents();
            if (library != null)
            {
                // The library path is resolved against the OBJ file's own folder.
                string mtl = Path.Combine(Path.GetDirectoryName(path), library);
                textureName = TextureFromLibrary(mtl);
                // Without an mtllib line, materials stays the empty dictionary made at the start.
                materials = ReadLibrary(mtl);
            }
            return mesh;
        }

        private static Dictionary<string, Material> ReadLibrary(string mtl)
        {
            Dictionary<string, Material> materials = new Dictionary<string, Material>();
            if (!File.Exists(mtl))
            {
                return materials;
            }
            Material current = null;
            foreach (string raw in File.ReadAllLines(mtl))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#')
                {
                    continue;
                }
                string[] p = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                // Each newmtl starts a fresh material, and a repeated name replaces the earlier
                // entry.
                if (p[0] == "newmtl")
                {
                    current = new Material();
                    current.Name = p.Length > 1 ? p[1] : "";
                    materials[current.Name] = current;
                }
                else if (current == null)
                {
                    // Lines before the first newmtl have no material to apply to and are skipped.
                    continue;
                }
                else if (p[0] == "Kd" && p.Length >= 4)
                {
                    // Needs three values, and any extra ones are ignored.
                    current.Color = new Color(F(p[1]), F(p[2]), F(p[3]));
                }
                else if (p[0].Equals("map_Kd", StringComparison.OrdinalIgnoreCase))
                {
                    // Takes the last token, so options written before the file name are skipped,
                    // and keeps only the file name without folders.
                    current.Texture = Path.GetFileName(p[p.Length - 1]);
                }
            }
            return materials;
        }

        private static float F(string text)
        {
            return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        // OBJ indices count from 1, and negative ones from the end.
        private static int Index(string text, int count)
        {
            int value = int.Parse(text, CultureInfo.InvariantCulture);
            // For example "1" gives 0, and "-1" with 10 entries gives 9.
            return value >= 0 ? value - 1 : count + value;
        }

        private static string TextureFromLibrary(string mtl)
        {
            if (!File.Exists(mtl))
            {
                return null;
            }
            foreach (string line in File.ReadAllLines(mtl))
            {
                string t = line.Trim();
                // Returns the first map_Kd in the whole library, whichever material it belongs to.
                if (t.StartsWith("map_Kd", StringComparison.OrdinalIgnoreCase))
                {
                    string[] p = t.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    return Path.GetFileName(p[p.Length - 1]);
                }
            }
            return null;
        }

        internal sealed class Material
        {
            public string Name;
            public string Texture;
            /// <summary>
            /// Stays white when the library has no Kd line for this material.
            /// </summary>
            public Color Color = Color.white;
        }
    }
}
