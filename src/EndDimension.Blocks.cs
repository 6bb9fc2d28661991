using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace HerobrineNotRemoved
{
    /// <summary>
    /// The End's blocks: meshes of the faces that show, box colliders over the solid cells, and
    /// lamps. The Bazaar's void builds its islands with the same calls.
    /// </summary>
    internal static partial class EndDimension
    {
        internal const byte Obsidian = 1, EndStone = 2;
        const int Chunk = 16;

        static Material obsidianMat, endStoneMat;

        static readonly Vector3Int[] Sides =
        {
            Vector3Int.up, Vector3Int.down, Vector3Int.right, Vector3Int.left,
            new Vector3Int(0, 0, 1), new Vector3Int(0, 0, -1)
        };

        /// <summary>
        /// Builds the cells x0..x1, y0..y1, z0..z1 that <paramref name="cell"/> calls filled (not 0)
        /// under <paramref name="parent"/>: cell (x,y,z) spans x..x+1 (and so on) blocks of the
        /// parent's space. Only faces against empty cells are drawn, in the material
        /// <paramref name="mat"/> gives for the kind, each corner tinted by
        /// <paramref name="light"/> at its place in the parent's space (white when null). The
        /// kinds <paramref name="solid"/> accepts (every kind when null) get box colliders, grown
        /// as far as they go. Returns how many boxes were made.
        /// </summary>
        internal static int BuildBlocks(Transform parent, Func<int, int, int, byte> cell,
            int x0, int x1, int y0, int y1, int z0, int z1,
            Func<byte, Material> mat, Func<Vector3, float> light, Func<byte, bool> solid)
        {
            if (parent == null || cell == null || x1 < x0 || y1 < y0 || z1 < z0) return 0;
            int sx = x1 - x0 + 1, sy = y1 - y0 + 1, sz = z1 - z0 + 1;
            // Read once: the mesh and the colliders both walk it.
            var kinds = new byte[sx, sy, sz];
            for (int x = 0; x < sx; x++)
                for (int y = 0; y < sy; y++)
                    for (int z = 0; z < sz; z++)
                        kinds[x, y, z] = cell(x + x0, y + y0, z + z0);
            byte K(int x, int y, int z)
            {
                int ix = x - x0, iy = y - y0, iz = z - z0;
                // Beyond the range the caller is asked, so faces at the edge of a split range
                // still meet whatever lies beside them.
                return ix >= 0 && iy >= 0 && iz >= 0 && ix < sx && iy < sy && iz < sz ? kinds[ix, iy, iz] : cell(x, y, z);
            }

            int meshes = 0;
            for (int cx = x0; cx <= x1; cx += Chunk)
                for (int cz = z0; cz <= z1; cz += Chunk)
                {
                    var v = new List<Vector3>();
                    var uv = new List<Vector2>();
                    var nrm = new List<Vector3>();
                    var col = new List<Color>();
                    var subs = new List<Material>();
                    var tris = new List<List<int>>();
                    for (int x = cx; x <= Mathf.Min(x1, cx + Chunk - 1); x++)
                        for (int z = cz; z <= Mathf.Min(z1, cz + Chunk - 1); z++)
                            for (int y = y0; y <= y1; y++)
                            {
                                byte k = kinds[x - x0, y - y0, z - z0];
                                if (k == 0) continue;
                                Material m = mat != null ? mat(k) : null;
                                int sub = subs.IndexOf(m);
                                if (sub < 0) { subs.Add(m); tris.Add(new List<int>()); sub = subs.Count - 1; }
                                foreach (var s in Sides)
                                {
                                    if (K(x + s.x, y + s.y, z + s.z) != 0) continue;
                                    Face(v, uv, nrm, col, tris[sub], new Vector3(x, y, z), s, light);
                                }
                            }
                    if (v.Count == 0) continue;
                    var mesh = new Mesh { name = $"hnr_end_{parent.name}_{cx}_{cz}" };
                    mesh.SetVertices(v);
                    mesh.SetUVs(0, uv);
                    mesh.SetNormals(nrm);
                    mesh.SetColors(col);
                    mesh.subMeshCount = subs.Count;
                    for (int i = 0; i < tris.Count; i++) mesh.SetTriangles(tris[i], i);
                    mesh.RecalculateBounds();
                    var go = new GameObject(mesh.name);
                    go.transform.SetParent(parent, false);
                    go.AddComponent<MeshFilter>().sharedMesh = mesh;
                    go.AddComponent<MeshRenderer>().sharedMaterials = subs.ToArray();
                    meshes++;
                }

            // The colliders: each box grown along z, then x, then y over solid cells not yet taken.
            var solidGo = new GameObject("Solid");
            solidGo.transform.SetParent(parent, false);
            var done = new bool[sx, sy, sz];
            bool Free(int x, int y, int z)
            {
                byte k = kinds[x, y, z];
                return k != 0 && !done[x, y, z] && (solid == null || solid(k));
            }
            int boxes = 0;
            for (int y = 0; y < sy; y++)
                for (int x = 0; x < sx; x++)
                    for (int z = 0; z < sz; z++)
                    {
                        if (!Free(x, y, z)) continue;
                        int zb = z; while (zb + 1 < sz && Free(x, y, zb + 1)) zb++;
                        int xb = x;
                        while (xb + 1 < sx)
                        {
                            bool row = true;
                            for (int k = z; k <= zb && row; k++) row = Free(xb + 1, y, k);
                            if (!row) break;
                            xb++;
                        }
                        int yb = y;
                        while (yb + 1 < sy)
                        {
                            bool layer = true;
                            for (int a = x; a <= xb && layer; a++) for (int k = z; k <= zb && layer; k++) layer = Free(a, yb + 1, k);
                            if (!layer) break;
                            yb++;
                        }
                        for (int a = x; a <= xb; a++) for (int b = y; b <= yb; b++) for (int k = z; k <= zb; k++) done[a, b, k] = true;
                        var box = solidGo.AddComponent<BoxCollider>();
                        box.size = new Vector3(xb - x + 1, yb - y + 1, zb - z + 1) * B;
                        box.center = new Vector3(x + xb + 1 + 2 * x0, y + yb + 1 + 2 * y0, z + zb + 1 + 2 * z0) * (B / 2f);
                        boxes++;
                    }
            return boxes;
        }

        // One face of the cell at c (its low corner, in blocks), on side s.
        static void Face(List<Vector3> v, List<Vector2> uv, List<Vector3> nrm, List<Color> col, List<int> t,
            Vector3 c, Vector3Int s, Func<Vector3, float> light)
        {
            Vector3 n = new Vector3(s.x, s.y, s.z);
            Vector3 a, b, o;
            if (s.y != 0) { a = Vector3.right; b = Vector3.forward; o = c + (s.y > 0 ? Vector3.up : Vector3.zero); }
            else if (s.x != 0) { a = Vector3.forward; b = Vector3.up; o = c + (s.x > 0 ? Vector3.right : Vector3.zero); }
            else { a = Vector3.right; b = Vector3.up; o = c + (s.z > 0 ? Vector3.forward : Vector3.zero); }
            int i = v.Count;
            Vector3[] p = { o * B, (o + a) * B, (o + a + b) * B, (o + b) * B };
            Vector2[] q = { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) };
            for (int k = 0; k < 4; k++)
            {
                v.Add(p[k]);
                uv.Add(q[k]);
                nrm.Add(n);
                // The light is read just off the face, on the open side.
                float l = light != null ? Mathf.Clamp01(light(p[k] + n * (0.5f * B))) : 1f;
                col.Add(new Color(l, l, l, 1f));
            }
            // Front faces wind clockwise seen from outside: the cross of the first two edges
            // points along the face's normal.
            if (Vector3.Dot(Vector3.Cross(p[1] - p[0], p[2] - p[0]), n) > 0f)
                t.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3 });
            else
                t.AddRange(new[] { i, i + 2, i + 1, i, i + 3, i + 2 });
        }

        /// <summary>
        /// A lamp at <paramref name="blocks"/> (in blocks of the parent's space), lit in the
        /// colour given, at intensity 1 over 8 units until the caller sets its own.
        /// </summary>
        internal static CL_Lamp MakeLamp(Transform parent, Vector3 blocks, Color c, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = blocks * B;
            var lamp = go.AddComponent<CL_Lamp>();
            lamp.lampActive = true;
            lamp.startColor = lamp.color = c;
            lamp.bypassLightmap = 1f;
            lamp.emissiveMult = 1f;
            lamp.intensity = 1f;
            lamp.range = lamp.curRange = 8f;
            return lamp;
        }

        // --- Materials ---

        internal static Material Mat(byte kind)
        {
            if (kind == Obsidian) return obsidianMat ??= BlockMat(Texture("obsidian.png", new Color(0.06f, 0.03f, 0.1f), new Color(0.2f, 0.12f, 0.3f), 17), "hnr_end_obsidian");
            return endStoneMat ??= BlockMat(Texture("end_stone.png", new Color(0.82f, 0.82f, 0.6f), new Color(0.93f, 0.94f, 0.72f), 29), "hnr_end_stone");
        }

        /// <summary>The game's world material on a texture, or a plain one before the game's are loaded.</summary>
        internal static Material BlockMat(Texture2D tex, string name)
        {
            Material m = MCItems.WorldMat != null ? MCItems.TexturedMat(tex) : new Material(Shader.Find("Standard")) { mainTexture = tex };
            m.name = name;
            return m;
        }

        /// <summary>
        /// A block's picture from the End's folder, or, without one, a 16-pixel speckle of the two
        /// colours, the same every time for the same seed.
        /// </summary>
        internal static Texture2D Texture(string file, Color dark, Color light, int seed)
        {
            var tex = MinerPickaxe.Load(Path.Combine(Dir, file));
            if (tex == null)
            {
                var rnd = new System.Random(seed);
                tex = new Texture2D(16, 16, TextureFormat.RGBA32, false) { name = Path.GetFileNameWithoutExtension(file) };
                var px = new Color[16 * 16];
                for (int i = 0; i < px.Length; i++)
                {
                    float n = (float)rnd.NextDouble();
                    px[i] = Color.Lerp(dark, light, n * n);
                }
                tex.SetPixels(px);
                tex.Apply(false);
            }
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Repeat;
            return tex;
        }

        // The End's own shade: full on top, darker the further under the island a face is.
        static float Shade(Vector3 p)
            => p.y >= 0f ? 1f : Mathf.Lerp(0.85f, 0.5f, Mathf.Clamp01(-p.y / (IslandDepth * B)));
    }
}
