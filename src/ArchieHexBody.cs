/*
 * Parses a text model of bones and textured cubes once, along with a normal and a strain skin,
 * into static meshes and a ramp of pale textures shared by every instance. Spawn gives each
 * instance a kinematic body, colliders, its own handhold, a lamp and a voice. FixedUpdate drains
 * its life and moves it toward a seat beside the camera, or, while held, along a lifting stroke
 * that follows move input and is swept against solid colliders. LateUpdate poses the bones
 * procedurally and swaps pale textures. When life reaches zero, Die releases the hands and
 * Dissolve collapses per-texel copies of the meshes until the object is destroyed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;
using Newtonsoft.Json;

namespace HerobrineNotRemoved
{
    // The summoned hex: a bone model read from model.txt and its skins, floating beside the player,
    // held through a handhold of its own, and dissolved texel by texel when its life runs out.
    public class ArchieHexBody : MonoBehaviour
    {
        /// <summary>
        /// Seconds of life. FixedUpdate takes off dt per step, or 2·dt while held, so a hex that is
        /// held the whole time lasts 15 s.
        /// </summary>
        internal const float Life = 30f;
        /// <summary>
        /// Radius in metres of the body sphere collider and of the sweep and overlap queries in
        /// held movement. It also offsets some particles.
        /// </summary>
        internal const float Radius = 0.2f;
        /// <summary>
        /// Set as the model's localScale in LateUpdate and Dissolve, so every pivot and cube size
        /// read from model.txt is scaled by it into world units.
        /// </summary>
        const float Px = 0.09765625f;     // pixel to metre
        /// <summary>
        /// Used for several things: the pop-in time in seconds, the hold's strainRate, the lamp's
        /// red channel, the gain on camera velocity for the seat lead, and the rise speed in m/s
        /// during the dissolve.
        /// </summary>
        const float Pop = 0.35f;
        /// <summary>
        /// Seconds over which every texel collapses. Die schedules destruction no sooner than 1.5
        /// s, so the object always outlives the dissolve.
        /// </summary>
        const float DissolveFor = 1.3f;

        // --- the model: bones, skin, centre ---
        static List<Bone> bones;
        /// <summary>
        /// Shared by all instances. It is the default mainTexture and index 0 of paleSkin.
        /// </summary>
        static Texture2D skin;
        /// <summary>
        /// Falls back to skin when skin_strain.png does not load. Shown while the hex is strained,
        /// that is, held.
        /// </summary>
        static Texture2D strainSkin;
        // Paleness is a texture per step, swapped on the material
        const int PaleSteps = 12;
        /// <summary>
        /// PaleSteps + 1 entries. Entry 0 is skin itself, and entry PaleSteps has rgb moved 85% of
        /// the way to white.
        /// </summary>
        static Texture2D[] paleSkin;
        /// <summary>
        /// The very same array as paleSkin when there is no separate strain skin.
        /// </summary>
        static Texture2D[] paleStrain;
        static Vector3 centre;       // middle of the model's box
        /// <summary>
        /// Read through the HandsAt property, which turns it into a world point with
        /// model.TransformPoint.
        /// </summary>
        static Vector3 handsAt;      // his hands, relative to centre
        /// <summary>
        /// Set before the first attempt, so a failed load is never retried and Model keeps
        /// returning false.
        /// </summary>
        static bool modelTried;

        /// <summary>
        /// Geometry collected by Box. In texel mode each quad adds four vertices and one entry to
        /// c, so texel j owns vertices 4j to 4j+3. Die and Dissolve depend on that pairing.
        /// </summary>
        class Part
        {
            public readonly List<Vector3> v = new List<Vector3>(), c = new List<Vector3>();
            public readonly List<Vector2> uv = new List<Vector2>();
            public readonly List<int> t = new List<int>();
            /// <summary>
            /// Builds a new Mesh on each call, so Die gets a per-instance copy separate from the
            /// shared bone mesh. Returns null for a part with no quads.
            /// </summary>
            public Mesh Mesh(string name)
            {
                if (v.Count == 0)
                {
                    return null;
                }
                Mesh m = new Mesh { name = name };
                m.SetVertices(v);
                m.SetUVs(0, uv);
                m.SetTriangles(t, 0);
                m.RecalculateBounds();
                return m;
            }
        }
        /// <summary>
        /// parent is the index of an earlier bone, or -1 when the parent name was unknown at the
        /// time the bone was read, so parents must come first in model.txt. rest holds Euler
        /// degrees for Rot.
        /// </summary>
        class Bone
        {
            public string name;
            public int parent;
            public Vector3 pivot;
            public Vector3 rest;
            public Mesh mesh;
            public Part texels; // the same cubes, kept for the dissolve
        }
        /// <summary>
        /// One collapsible quad: its bone, the index of its first vertex in that bone's texel mesh,
        /// its centre in bone space, and a sort key for the dissolve order.
        /// </summary>
        class Texel
        {
            public int bone;
            public int v0;
            public Vector3 c;
            public float order;
        }

        /// <summary>
        /// Step p lerps rgb toward white by p/12·0.85 and keeps alpha. For example at p = 6, k =
        /// 0.425, so a red of 0.2 becomes 0.2 + 0.8·0.425 = 0.54.
        /// </summary>
        static Texture2D[] Pales(Texture2D src)
        {
            Texture2D[] a = new Texture2D[PaleSteps + 1];
            a[0] = src;
            Color[] px = src.GetPixels();
            for (int p = 1; p <= PaleSteps; p++)
            {
                float k = p / (float)PaleSteps * 0.85f;
                Color[] q = new Color[px.Length];
                for (int i = 0; i < px.Length; i++)
                {
                    q[i] = new Color(Mathf.Lerp(px[i].r, 1f, k), Mathf.Lerp(px[i].g, 1f, k),
                        Mathf.Lerp(px[i].b, 1f, k), px[i].a);
                }
                // Point filtering and clamp wrapping keep the pixel-art texels sharp and stop them
                // bleeding at atlas edges.
                Texture2D t = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false)
                    { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp,
                      name = src.name + "_pale" + p };
                t.SetPixels(q);
                // No mipmaps, and the CPU copy is released, so these pale textures cannot be read
                // back with GetPixels afterwards.
                t.Apply(false, true);
                a[p] = t;
            }
            return a;
        }

        /// <summary>
        /// In the product the rightmost rotation acts first on vectors, so X is applied, then Y,
        /// then Z. This order differs from Unity's Quaternion.Euler, and every pose in this file
        /// goes through it.
        /// </summary>
        static Quaternion Rot(Vector3 e)
        {
            return Quaternion.AngleAxis(e.z, Vector3.forward) * Quaternion.AngleAxis(e.y, Vector3.up)
                * Quaternion.AngleAxis(e.x, Vector3.right);
        }

        // Read once; a failure leaves the model unavailable.
        static bool Model()
        {
            // Invariant culture makes "1.5" parse the same in every locale. A malformed number
            // throws and lands in the catch below.
            float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
            // Later calls only report the cached outcome of the first attempt.
            if (modelTried)
            {
                return bones != null;
            }
            modelTried = true;
            try
            {
                string dir = ArchieHex.Dir;
                string[] txt = File.ReadAllLines(Path.Combine(dir, "model.txt"));
                skin = MinerPickaxe.Load(Path.Combine(dir, "skin.png"));
                // The ?? fallback lets a missing strain skin reuse the normal one.
                strainSkin = MinerPickaxe.Load(Path.Combine(dir, "skin_strain.png")) ?? skin;
                paleSkin = Pales(skin);
                // When the strain skin is the normal skin, both ramps share one array instead of
                // building twelve more textures.
                paleStrain = strainSkin == skin ? paleSkin : Pales(strainSkin);
                if (skin == null)
                {
                    throw new Exception("no skin");
                }
                List<Bone> bl = new List<Bone>();
                // Linear search by name that returns -1 when absent. If names repeat, the first
                // match wins.
                int BoneOf(string n) => bl.FindIndex(b => b.name == n);
                // Each cube is built twice into identical but separate Parts. whole becomes the
                // bone's shared mesh, and parts is kept so each dying instance can make its own
                // collapsible copy.
                Dictionary<int, Part> whole = new Dictionary<int, Part>(), parts = new Dictionary<int, Part>();
                Part Of(Dictionary<int, Part> d, int i)
                {
                    if (!d.TryGetValue(i, out Part p))
                    {
                        d[i] = p = new Part();
                    }
                    return p;
                }
                // Texture size in model units, 32×32 unless a tex line changes it. Lines after a
                // tex line use the new size.
                float texW = 32, texH = 32;
                // Start as an inverted box, so the first solid cube sets both corners. With no
                // solid cube at all, centre works out to the zero vector.
                Vector3 lo = Vector3.one * 1e9f, hi = -Vector3.one * 1e9f;
                foreach (string ln in txt)
                {
                    // Null separators split on any whitespace. Lines with an unknown keyword or
                    // too few fields fall through every branch and are ignored.
                    string[] f = ln.Trim().Split(default(char[]), StringSplitOptions.RemoveEmptyEntries);
                    if (f.Length == 0)
                    {
                        continue;
                    }
                    // Format: tex width height.
                    if (f[0] == "tex" && f.Length >= 3)
                    {
                        texW = F(f[1]); texH = F(f[2]);
                    }
                    else if (f[0] == "bone" && f.Length >= 9)
                    {
                        // Format: bone name parent px py pz rx ry rz. The parent must already have
                        // been read, or it becomes -1 and the bone hangs from the model root.
                        bl.Add(new Bone { name = f[1], parent = BoneOf(f[2]),
                            pivot = new Vector3(F(f[3]), F(f[4]), F(f[5])),
                            rest = new Vector3(F(f[6]), F(f[7]), F(f[8])) });
                    }
                    else if (f[0] == "cube" && f.Length >= 12)
                    {
                        // Format: cube bone x y z sx sy sz u v inflate mirror. A cube naming an
                        // unknown bone is dropped.
                        int b = BoneOf(f[1]);
                        if (b < 0)
                        {
                            continue;
                        }
                        // The cube's minimum corner, moved into the bone's space by subtracting
                        // its pivot.
                        Vector3 o3 = new Vector3(F(f[2]), F(f[3]), F(f[4])) - bl[b].pivot;
                        Vector3 s3 = new Vector3(F(f[5]), F(f[6]), F(f[7]));
                        float grow = F(f[10]);
                        // UV origins are truncated to whole texels.
                        int u = (int)F(f[8]), v = (int)F(f[9]);
                        // Inset 0 and texel mode, with SkinThere as the filter, so only painted
                        // texels become quads.
                        Box(Of(whole, b), o3, s3, grow, 0f, u, v, f[11] == "1", texW, texH, true, SkinThere);
                        Box(Of(parts, b), o3, s3, grow, 0f, u, v, f[11] == "1", texW, texH, true, SkinThere);
                        // A flat cube does not count toward the box.
                        bool flat = s3.x <= 0f || s3.y <= 0f || s3.z <= 0f;
                        // The box uses the uninflated cube size. Its middle becomes the model's
                        // origin.
                        if (!flat)
                        {
                            lo = Vector3.Min(lo, o3 + bl[b].pivot);
                            hi = Vector3.Max(hi, o3 + bl[b].pivot + s3);
                        }
                    }
                }
                // A bone with no kept cubes keeps a null mesh and null texels. It still gets a
                // transform in Build, but no renderer.
                for (int i = 0; i < bl.Count; i++)
                {
                    if (whole.TryGetValue(i, out Part m))
                    {
                        bl[i].mesh = m.Mesh("HNR_Hex_" + bl[i].name);
                    }
                    if (parts.TryGetValue(i, out Part q))
                    {
                        bl[i].texels = q;
                    }
                }
                // Checked after parsing, so a file with cubes but no bone lines also fails.
                if (bl.Count == 0)
                {
                    throw new Exception("no bones");
                }
                centre = (lo + hi) / 2f;
                Bone arm = bl.Find(b => b.name == "right_arm"), la = bl.Find(b => b.name == "left_arm");
                // The midpoint of the two arm pivots, or centre if either arm is missing, pushed
                // 3.6 down and 2.4 forward, then made relative to centre. Example: arm pivots
                // (±5,22,0) and centre (0,16,0) give (0,18.4,2.4) − (0,16,0) = (0,2.4,2.4).
                handsAt = (arm != null && la != null ? (arm.pivot + la.pivot) / 2f : centre)
                    + new Vector3(0f, -3.6f, 2.4f) - centre;
                // Published only after everything above succeeded, so other methods never see a
                // partial bone list.
                bones = bl;
                Plugin.Log.LogInfo($"[hex] model: {bl.Count} bones, centre {centre}, hands {handsAt}");
            }
            catch (Exception e)
            {
                // Any exception, including a missing file or a bad number, is logged and leaves
                // the model unavailable for good.
                Plugin.Log.LogWarning("[hex] model: " + e.Message);
                bones = null;
            }
            return bones != null;
        }

        // The bones as the dungeon builds them: name, parent, pivot, rest pose and mesh.
        internal static bool DungeonModel(out List<(string name, int parent, Vector3 pivot, Vector3 rest, Mesh mesh)> list,
            out Vector3 mid)
        {
            list = null;
            mid = Vector3.zero;
            // Loads the model on demand if no hex has been spawned yet.
            if (!Model())
            {
                return false;
            }
            // Copies the bone data into tuples, but the meshes are the shared static ones.
            list = new List<(string name, int parent, Vector3 pivot, Vector3 rest, Mesh mesh)>();
            foreach (Bone b in bones)
            {
                list.Add((b.name, b.parent, b.pivot, b.rest, b.mesh));
            }
            mid = centre;
            return true;
        }

        // Solid-shader material when the scene has one, else Sprites/Default.
        internal static Material DungeonMat()
        {
            // Each call makes a new material that the caller owns.
            Material m = SolidMat();
            if (m == null)
            {
                m = new Material(Shader.Find("Sprites/Default")) { name = "HNR_Hex" };
                m.mainTexture = skin;
            }
            return m;
        }

        // 0 plain, 1 palest.
        internal static Texture2D DungeonSkin(float w)
        {
            if (paleSkin == null)
            {
                return skin;
            }
            // Maps w to a step: w = 0.5 gives round(6) = 6, and values outside 0..1 are clamped.
            // Returns the plain skin when no pale ramp exists.
            return paleSkin[Mathf.Clamp(Mathf.RoundToInt(w * PaleSteps), 0, PaleSteps)];
        }

        /// <summary>
        /// Exposes Rot so callers elsewhere pose bones with the same axis order.
        /// </summary>
        internal static Quaternion BoneRot(Vector3 e)
        {
            return Rot(e);
        }

        // Whether either skin has paint at a texel of the model's texture (0,0 at the top-left).
        static bool SkinThere(float px, float py, float texW, float texH)
        {
            // Scales texel coordinates in model units to the real image size, so a 64-pixel-wide
            // skin with texW 32 samples pixel floor(px·2). Rows are flipped because row 0 of a
            // Texture2D is the bottom.
            bool At(Texture2D t)
            {
                if (t == null)
                {
                    return false;
                }
                // Clamping keeps texels on the texture's last row or column from indexing past the
                // image.
                int tx = Mathf.Clamp(Mathf.FloorToInt(px * t.width / texW), 0, t.width - 1);
                int ty = Mathf.Clamp(Mathf.FloorToInt(py * t.height / texH), 0, t.height - 1);
                // Alpha above 0.02 counts as paint.
                return t.GetPixel(tx, t.height - 1 - ty).a > 0.02f;
            }
            // A texel kept by either skin is built, so one geometry serves both skins.
            return At(skin) || At(strainSkin);
        }

        // A cube as six faces: one quad a face, or with texels a quad per texel that keep accepts.
        static void Box(Part m, Vector3 min, Vector3 size, float inflate, float inset, int u, int vv,
            bool mirror, float texW, float texH, bool texels, Func<float, float, float, float, bool> keep = null)
        {
            // Appends to the Part's lists in place, so several cubes on one bone build up in a
            // single Part.
            List<Vector3> v = m.v;
            List<Vector2> uv = m.uv;
            List<int> t = m.t;
            // Turns texel coordinates, with 0 at the top, into UVs with 0 at the bottom.
            Vector2 UV(float px, float py) => new Vector2(px / texW, 1f - py / texH);
            // inflate grows every axis. inset shrinks only the axes of positive size, so a flat
            // axis is never turned inside out.
            Vector3 rim = Vector3.one * inflate - new Vector3(size.x > 0 ? inset : 0, size.y > 0 ? inset : 0, size.z > 0 ? inset : 0);
            Vector3 min2 = min - rim, max2 = min + size + rim;
            // Two triangles, (0,1,2) and (0,2,3), in the corner order given.
            void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector2 t0, Vector2 t1, Vector2 t2, Vector2 t3)
            {
                int i = v.Count;
                v.Add(a); v.Add(b); v.Add(c); v.Add(d);
                uv.Add(t0); uv.Add(t1); uv.Add(t2); uv.Add(t3);
                t.Add(i); t.Add(i + 1); t.Add(i + 2);
                t.Add(i); t.Add(i + 2); t.Add(i + 3);
            }
            // p0..p3 run (u0,v0),(u1,v0),(u1,v1),(u0,v1).
            void Face(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float u0, float v0, float u1, float v1)
            {
                // P interpolates across the face: its first argument runs from p0 to p1 (the u
                // direction) and its second from p0 to p3 (the v direction). T does the same in
                // texture space.
                Vector3 P(float a, float b) => Vector3.Lerp(Vector3.Lerp(p0, p1, a), Vector3.Lerp(p3, p2, a), b);
                Vector2 T(float a, float b) => UV(Mathf.Lerp(u0, u1, a), Mathf.Lerp(v0, v1, b));
                if (!texels)
                {
                    Quad(p0, p1, p2, p3, UV(u0, v0), UV(u1, v0), UV(u1, v1), UV(u0, v1));
                    return;
                }
                // One quad per texel of the face's texture span. A face spanning zero texels on
                // either axis, such as the edge of a flat cube, produces nothing.
                int tw = Mathf.RoundToInt(Mathf.Abs(u1 - u0)), th = Mathf.RoundToInt(Mathf.Abs(v1 - v0));
                if (tw == 0 || th == 0)
                {
                    return;
                }
                for (int y = 0; y < th; y++)
                {
                    // a0..a1 is this row's fraction along v, and b0..b1 below is the column's
                    // fraction along u.
                    float a0 = (float)y / th, a1 = (float)(y + 1) / th;
                    for (int x = 0; x < tw; x++)
                    {
                        float b0 = (float)x / tw, b1 = (float)(x + 1) / tw;
                        // A texel with no paint gets no quad.
                        if (keep != null && !keep(Mathf.Lerp(u0, u1, (b0 + b1) / 2), Mathf.Lerp(v0, v1, (a0 + a1) / 2),
                            texW, texH))
                        {
                            // A skipped texel adds neither vertices nor a centre, so the 4j
                            // pairing holds.
                            continue;
                        }
                        // Each texel has its own four vertices, even where they meet a
                        // neighbour's, so it can collapse on its own.
                        Quad(P(b0, a0), P(b1, a0), P(b1, a1), P(b0, a1),
                            T(b0, a0), T(b1, a0), T(b1, a1), T(b0, a1));
                        // The centre is added right after its quad, keeping c index j paired with
                        // vertices 4j to 4j+3.
                        m.c.Add(P((b0 + b1) / 2, (a0 + a1) / 2));
                    }
                }
            }
            // Marks where this cube starts, so mirroring touches only its own vertices, centres
            // and triangles.
            int mk = v.Count, tk = t.Count, ck = m.c.Count;
            // Box UV layout. Example for an 8×8×8 cube at u = v = 0: top at u 8–16 and bottom at u
            // 16–24 in rows v 0–8. Then in rows 8–16 come +X (u 0–8), +Z (8–16), −X (16–24) and −Z
            // (24–32).
            float w = size.z, dp = size.y, hh = size.x;
            Face(new Vector3(max2.x, max2.y, max2.z), new Vector3(min2.x, max2.y, max2.z),
                 new Vector3(min2.x, min2.y, max2.z), new Vector3(max2.x, min2.y, max2.z),
                 u + w, vv + w, u + w + hh, vv + w + dp);
            Face(new Vector3(min2.x, max2.y, min2.z), new Vector3(max2.x, max2.y, min2.z),
                 new Vector3(max2.x, min2.y, min2.z), new Vector3(min2.x, min2.y, min2.z),
                 u + w + hh + w, vv + w, u + w + hh + w + hh, vv + w + dp);
            Face(new Vector3(max2.x, max2.y, min2.z), new Vector3(max2.x, max2.y, max2.z),
                 new Vector3(max2.x, min2.y, max2.z), new Vector3(max2.x, min2.y, min2.z),
                 u, vv + w, u + w, vv + w + dp);
            Face(new Vector3(min2.x, max2.y, max2.z), new Vector3(min2.x, max2.y, min2.z),
                 new Vector3(min2.x, min2.y, min2.z), new Vector3(min2.x, min2.y, max2.z),
                 u + w + hh, vv + w, u + w + hh + w, vv + w + dp);
            Face(new Vector3(max2.x, max2.y, min2.z), new Vector3(min2.x, max2.y, min2.z),
                 new Vector3(min2.x, max2.y, max2.z), new Vector3(max2.x, max2.y, max2.z),
                 u + w, vv, u + w + hh, vv + w);
            Face(new Vector3(max2.x, min2.y, max2.z), new Vector3(min2.x, min2.y, max2.z),
                 new Vector3(min2.x, min2.y, min2.z), new Vector3(max2.x, min2.y, min2.z),
                 u + w + hh, vv, u + w + hh + hh, vv + w);
            // Mirror: X flipped about the box's own middle; winding reversed to match.
            if (!mirror)
            {
                return;
            }
            // x' = min2.x + max2.x − x reflects about the cube's own middle. Reflection flips
            // handedness, so two indices of each triangle are swapped to keep faces pointing out.
            float axis = min2.x + max2.x;
            for (int i = mk; i < v.Count; i++)
            {
                v[i] = new Vector3(axis - v[i].x, v[i].y, v[i].z);
            }
            // Texel centres are reflected too, so collapsed quads land on their own texels.
            for (int i = ck; i < m.c.Count; i++)
            {
                m.c[i] = new Vector3(axis - m.c[i].x, m.c[i].y, m.c[i].z);
            }
            for (int i = tk; i < t.Count; i += 3)
            {
                (t[i + 1], t[i + 2]) = (t[i + 2], t[i + 1]);
            }
        }

        /// <summary>
        /// Cached across calls and instances once found.
        /// </summary>
        static Shader depthShader;
        const string SolidShaderName = "Dark Machine/Sprite/Sprite With Brightness Controll";
        /// <summary>
        /// Ensures the missing-shader warning is logged only once, although the lookup is retried
        /// on every call.
        /// </summary>
        static bool depthWarned;
        /// <summary>
        /// Looks the shader up by name, then scans every loaded Shader object if that fails.
        /// Returns null while it cannot be found. Every successful call returns a fresh material
        /// with the skin and brightness 1.
        /// </summary>
        static Material SolidMat()
        {
            if (depthShader == null)
            {
                depthShader = Shader.Find(SolidShaderName);
                if (depthShader == null)
                {
                    foreach (Shader s in Resources.FindObjectsOfTypeAll<Shader>())
                    {
                        if (s != null && s.name == SolidShaderName)
                        {
                            depthShader = s;
                            break;
                        }
                    }
                }
                if (depthShader == null)
                {
                    if (!depthWarned)
                    {
                        Plugin.Log.LogWarning("[hex] no solid shader (" + SolidShaderName + "): Sprites/Default, its inside will show");
                    }
                    depthWarned = true;
                    return null;
                }
                // Logged only on the call that first finds the shader, because later calls skip
                // this block.
                Plugin.Log.LogInfo("[hex] drawn with: " + depthShader.name);
            }
            Material m = new Material(depthShader) { name = "HNR_Hex", mainTexture = skin };
            if (m.HasProperty("_Brightness"))
            {
                m.SetFloat("_Brightness", 1f);
            }
            return m;
        }

        /// <summary>
        /// True while any hand holds the hex. It switches movement, pose, sound and the doubled
        /// life drain.
        /// </summary>
        internal bool Held => hands.Count > 0;
        /// <summary>
        /// Falls back to the root position if the model transform does not exist yet.
        /// </summary>
        Vector3 HandsAt => model != null ? model.TransformPoint(handsAt) : transform.position;

        /// <summary>
        /// Every live instance in the scene, added in Build and removed in OnDestroy. Used to hand
        /// out seats and to rank render order.
        /// </summary>
        static readonly List<ArchieHexBody> alive = new List<ArchieHexBody>();

        // Where he appears, and whose he is.
        internal static void Spawn(Vector3 at, ENT_Player pl)
        {
            if (!Model())
            {
                return;
            }
            // The root carries the rigidbody and colliders. The visuals hang from a child.
            GameObject g = new GameObject("HNR_Hex") { transform = { position = at } };
            ArchieHexBody b = g.AddComponent<ArchieHexBody>();
            b.owner = pl;
            b.Build();
        }

        ENT_Player owner;
        /// <summary>
        /// Hands currently gripping this hex, without duplicates.
        /// </summary>
        readonly List<ENT_Player.Hand> hands = new List<ENT_Player.Hand>();
        Rigidbody rb;
        SphereCollider bodyCol;
        BoxCollider grabCol;
        ArchieHexHold hold;
        Transform model;
        Transform[] parts;
        MeshFilter[] filters;
        Material mat;
        AudioSource voice;
        CL_Lamp lamp;
        /// <summary>
        /// Indices of the named bones, or -1 when the model lacks one. Every posing step skips a
        /// -1.
        /// </summary>
        int head = -1, body = -1, rightArm = -1, leftArm = -1, leftWing = -1, rightWing = -1;

        /// <summary>
        /// heldAt starts at -9 so no grab counts as recent. phase counts stroke cycles, flap is the
        /// wing angle in degrees, reach blends 0 to 1 toward the gripping pose, and dieAt stays -1
        /// until Die.
        /// </summary>
        float life = Life, bornAt, heldAt = -9f, seed, phase, flap, reach, strokePeak, dieAt = -1f;
        /// <summary>
        /// queueRank starts at -1 so the first Order call always writes the render queue.
        /// </summary>
        int slot = 0, queueRank = -1;
        /// <summary>
        /// push is the horizontal steering while held. eyeWas and eyeVel track the camera position
        /// and its smoothed velocity.
        /// </summary>
        Vector3 vel, push, eyeWas, eyeVel;
        Quaternion facing = Quaternion.identity;

        float idleAt, strainAt, moteAt;
        float lookYaw, lookPitch; // degrees, eased
        /// <summary>
        /// paleClock is the phase of the end-of-life flicker. lastPeak is the previous frame's
        /// strokePeak, used to detect the start of a down-stroke.
        /// </summary>
        float paleClock, lastPeak;

        const float StayAfterLetGo = 2f;
        /// <summary>
        /// Static, so letting go of any one hex makes every hex hover in place for two seconds.
        /// </summary>
        static float stayUntil;

        /// <summary>
        /// HeldVelocity treats it as cycles per second. The sines in FreeVelocity use it directly
        /// as radians per second.
        /// </summary>
        const float StrokeHz = 1.7f;   // frequency of his strokes
        /// <summary>
        /// True from the first grab until release. It selects the strain skin and its pale ramp.
        /// </summary>
        bool strained;

        void Build()
        {
            bornAt = Time.time;
            seed = UnityEngine.Random.value * 100f;
            // A fixed seat beside the player: the lowest number that is free.
            slot = 0;
            // The lowest free seat: with seats 0 and 2 taken, a new hex gets 1.
            while (alive.Exists(h => h.slot == slot))
            {
                slot++;
            }
            alive.Add(this);

            // Kinematic and gravity-free, so it moves only through MovePosition. Interpolation
            // smooths rendering between fixed steps.
            rb = gameObject.AddComponent<Rigidbody>();
            rb.isKinematic = true;
            rb.useGravity = false;
            rb.interpolation = RigidbodyInterpolation.Interpolate;

            bodyCol = gameObject.AddComponent<SphereCollider>();
            bodyCol.radius = Radius;

            // The grab box sits on a child, so the handhold components live on their own object.
            // Its size is in metres.
            GameObject holder = new GameObject("HNR_HexHold");
            holder.transform.SetParent(transform, false);
            grabCol = holder.AddComponent<BoxCollider>();
            grabCol.size = new Vector3(0.62f, 0.95f, 0.62f);
            MakeHold(holder);

            // All of the owner's colliders, inactive ones included, ignore both hex colliders, so
            // the player's own body never blocks or pushes it.
            if (owner != null)
            {
                foreach (Collider c in owner.GetComponentsInChildren<Collider>(true))
                {
                    Physics.IgnoreCollision(c, bodyCol, true);
                    Physics.IgnoreCollision(c, grabCol, true);
                }
            }

            // Visual scale and rotation go on this child, leaving the rigidbody's transform
            // untouched.
            GameObject g = new GameObject("HNR_HexModel");
            g.transform.SetParent(transform, false);
            model = g.transform;
            // One material per instance, shared by all its bone renderers, so tint and texture
            // swaps never affect another hex.
            mat = SolidMat() ?? new Material(Shader.Find("Sprites/Default")) { name = "HNR_Hex", mainTexture = skin };
            parts = new Transform[bones.Count];
            filters = new MeshFilter[bones.Count];
            for (int i = 0; i < bones.Count; i++)
            {
                Bone b = bones[i];
                GameObject p = new GameObject("HNR_Hex_" + b.name);
                // The parent's transform already exists because its index is lower. Root bones sit
                // relative to centre, so the model's origin is the middle of its box.
                p.transform.SetParent(b.parent >= 0 ? parts[b.parent] : model, false);
                p.transform.localPosition = b.pivot - (b.parent >= 0 ? bones[b.parent].pivot : centre);
                p.transform.localRotation = Rot(b.rest);
                // Only bones with a mesh get a filter and renderer. filters[i] stays null
                // otherwise, and Die skips that bone.
                if (b.mesh != null)
                {
                    filters[i] = p.AddComponent<MeshFilter>();
                    filters[i].sharedMesh = b.mesh;
                    Plain(p.AddComponent<MeshRenderer>(), mat);
                }
                parts[i] = p.transform;
                switch (b.name)
                {
                    case "head": head = i; break;
                    case "body": body = i; break;
                    case "right_arm": rightArm = i; break;
                    case "left_arm": leftArm = i; break;
                    case "left_wing": leftWing = i; break;
                    case "right_wing": rightWing = i; break;
                }
            }
            // LateUpdate grows the scale from here through the pop-in.
            model.localScale = Vector3.zero; // grows in: a birth, not a teleport

            // Fully 3D sound with linear fall-off between 1.5 and 20 m, and no pitch shift from
            // motion.
            voice = gameObject.AddComponent<AudioSource>();
            voice.playOnAwake = false;
            voice.spatialBlend = 1f;
            voice.rolloffMode = AudioRolloffMode.Linear;
            voice.minDistance = 1.5f;
            voice.maxDistance = 20f;
            voice.dopplerLevel = 0f;
            if (AudioManager.instance != null)
            {
                voice.outputAudioMixerGroup = AudioManager.instance.gameMixer;
            }

            // The game's own lamp, gone out with him.
            GameObject lPart = new GameObject("HNR_HexLight");
            lPart.transform.SetParent(transform, false);
            lamp = lPart.AddComponent<CL_Lamp>();
            lamp.bypassLightmap = 1f;
            lamp.emissiveMult = 1f;
            lamp.intensity = 0.45f;
            lamp.anim = CL_Lamp.Animations.Glow;
            lamp.animSpeed = 2.6f;
            lamp.animAmplitude = 1.1f;
            // Pale cyan light that pulses through the Glow animation.
            lamp.startColor = lamp.color = new Color(Pop, 0.9f, 1f);
            lamp.range = lamp.curRange = 3.2f;
            lamp.lampActive = true;
            lamp.MoveToFrontOfQueue();

            // Born facing the camera.
            if (owner != null && owner.cam != null)
            {
                // Also seeds eyeWas, so the first eyeVel sample in FixedUpdate is not a jump from
                // the zero vector.
                eyeWas = owner.cam.transform.position;
                Vector3 fwd = Vector3.ProjectOnPlane(eyeWas - transform.position, Vector3.up);
                // Uses the horizontal direction toward the camera and is skipped when the camera
                // is almost straight above or below.
                if (fwd.sqrMagnitude > 0.01f)
                {
                    facing = Quaternion.LookRotation(fwd.normalized);
                }
            }
            model.rotation = facing;
            Say(ArchieHex.SndSummon, 0.75f, 0.95f, 1.05f);
            // The first idle sound comes 2.5 to 5 s after birth.
            idleAt = Time.time + UnityEngine.Random.Range(2.5f, 5f);
            Burst(18, 0.12f);
        }

        // No shadows, no probes.
        static void Plain(MeshRenderer r, Material m)
        {
            // The shared material and no shadow or probe work for the small bone meshes.
            r.sharedMaterial = m;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.lightProbeUsage = LightProbeUsage.Off;
            r.reflectionProbeUsage = ReflectionProbeUsage.Off;
        }

        // A handhold of his own, with layer, tags and fields copied from the game's prototype
        // where there is one.
        void MakeHold(GameObject g)
        {
            // Layer and tags come from the prototype when there is one.
            GameObject proto = MCEdges.Proto();
            ObjectTagger tagger = g.AddComponent<ObjectTagger>();
            if (proto != null)
            {
                g.layer = proto.layer;
                ObjectTagger pt = proto.GetComponent<ObjectTagger>();
                if (pt != null)
                {
                    foreach (string t in pt.tags)
                    {
                        tagger.AddTag(t);
                    }
                }
            }
            else if (owner != null)
            {
                // Otherwise it takes the lowest layer set in the player's interact mask. For
                // example, a mask with only bit 3 set gives layer 3.
                int im = (int)owner.interactMask;
                for (int l = 0; l < 32; l++)
                {
                    if ((im & (1 << l)) != 0)
                    {
                        g.layer = l;
                        break;
                    }
                }
            }
            // Added in every case, whether or not a prototype supplied tags.
            tagger.AddTag("Handhold");
            hold = g.AddComponent<ArchieHexHold>();
            if (proto != null)
            {
                CL_Handhold src = proto.GetComponent<CL_Handhold>();
                if (src != null)
                {
                    // The prototype's fields are copied first and then overridden below, so these
                    // settings always win.
                    MCEdges.CopyFields(src, hold);
                }
            }
            // The back-reference the hold uses to report grabs and releases.
            hold.body = this;
            hold.handholdRenderer = null;
            hold.useSharedHandholdMaterial = false;
            hold.modules = new List<HandholdModule>();
            hold.activeEvent = new UnityEngine.Events.UnityEvent();
            hold.stopEvent = new UnityEngine.Events.UnityEvent();
            hold.hammerEvent = new UnityEngine.Events.UnityEvent();
            hold.canHammer = false;
            hold.secure = true;
            hold.strainRate = Pop;
            // Die clears active, so with dropOnInactive set the hold lets go when the hex starts
            // dying.
            hold.dropOnInactive = true;
            hold.active = true;
            hold.enabled = true;
        }

        /// <summary>
        /// Ignored once dying. A second hand only joins the list and repositions, while the first
        /// hand starts a hold.
        /// </summary>
        internal void Grabbed(ENT_Player.Hand h)
        {
            if (h == null || dieAt >= 0f)
            {
                return;
            }
            bool fresh = hands.Count == 0;
            if (!hands.Contains(h))
            {
                hands.Add(h);
            }
            // Points every gripping hand, old and new, at the hex's hands.
            ToHands();
            if (!fresh)
            {
                return;
            }
            // heldAt drives the 0.3 s lift ramp and the 0.2 s grace in FixedUpdate.
            heldAt = Time.time;
            push = Vector3.zero;
            strained = true;
            strainAt = Time.time + UnityEngine.Random.Range(1.8f, 3f);
            Say(ArchieHex.SndStrain, 0.7f, 0.95f, 1.05f);
            // A downward kick so the hex sags as it is caught before the lift takes over.
            vel += Vector3.down;
        }

        internal void Released(ENT_Player.Hand h)
        {
            // The hex only counts as let go when the last hand leaves.
            hands.Remove(h);
            if (hands.Count == 0)
            {
                LetGoLook();
            }
        }

        void LetGoLook()
        {
            // Starts the shared hover window, ends the strain and drops any steering.
            stayUntil = Time.time + StayAfterLetGo;
            strained = false;
            push = Vector3.zero;
            // Up and away, not just away.
            vel += Vector3.up * 0.8f;
        }

        /// <summary>
        /// Converts the hex's hands point into the hold's local space and writes it to each hand,
        /// so the grip lines up with his hands.
        /// </summary>
        void ToHands()
        {
            if (hold == null)
            {
                return;
            }
            Vector3 at = hold.transform.InverseTransformPoint(HandsAt);
            foreach (ENT_Player.Hand h in hands)
            {
                if (h != null)
                {
                    h.holdPosition = at;
                }
            }
        }

        // Ends every hand's interaction with him the way the player ends theirs.
        void LetGoAll()
        {
            // The hover window starts only if someone was actually holding.
            if (hands.Count > 0)
            {
                stayUntil = Time.time + StayAfterLetGo;
            }
            if (owner == null || owner.hands == null)
            {
                hands.Clear();
                return;
            }
            // Works on a copy so the list can change during the loop. Hands not found in the
            // owner's array are skipped.
            foreach (ENT_Player.Hand h in hands.ToArray())
            {
                int i = System.Array.IndexOf(owner.hands, h);
                if (i >= 0)
                {
                    try
                    {
                        owner.StopInteraction(i, "", true);
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning("[hex] let go: " + e.Message);
                    }
                }
            }
            // Cleared in every case, even if a StopInteraction call threw.
            hands.Clear();
        }

        void FixedUpdate()
        {
            // While dying, physics is idle. Dissolve moves the transform directly.
            if (dieAt >= 0f)
            {
                return;
            }
            // A hex outlives neither its owner nor the owner's role as the current player.
            if (owner == null || owner != ENT_Player.playerObject)
            {
                Destroy(gameObject);
                return;
            }
            float dt = Time.fixedDeltaTime;
            // After a 0.2 s grace from the grab, hands whose current interaction is no longer this
            // hold are removed. Emptying the list this way counts as a let-go.
            if (hands.Count > 0 && Time.time - heldAt > 0.2f
                && hands.RemoveAll(h => h == null || h.currentInteract != hold) > 0
                && hands.Count == 0)
            {
                LetGoLook();
            }
            // Example: with 10 s left, three seconds of holding leave 4 s.
            life -= dt * (Held ? 2f : 1f);
            if (life <= 0f)
            {
                Die();
                return;
            }
            Vector3 eye = owner.cam != null ? owner.cam.transform.position : owner.transform.position;
            // Smooths the camera's velocity at a rate of 6 per second. With dt = 0.02 each step
            // moves about 11% of the way.
            eyeVel = Vector3.Lerp(eyeVel, (eye - eyeWas) / dt, 1f - Mathf.Exp(-6f * dt));
            eyeWas = eye;
            Vector3 want = Held ? HeldVelocity(rb.position, dt) : FreeVelocity(rb.position, eye);
            Vector3 pos = rb.position;
            // Acceleration is capped at 26 m/s² while held and 12 m/s² when free.
            vel = Vector3.MoveTowards(vel, want, (Held ? 26f : 12f) * dt);
            Vector3 move;
            // Only a held hex collides. It is pushed out of overlaps first, then swept. A free hex
            // moves straight through geometry.
            if (Held)
            {
                pos = Depenetrate(pos);
                Vector3 swept = Sweep(pos, vel * dt);
                move = swept;
            }
            else
            {
                move = vel * dt;
            }
            rb.MovePosition(pos + move);
            if (Held)
            {
                // Keeps the hands' hold positions in step with the moved hex.
                ToHands();
            }
        }

        // Not held, he floats at his seat beside the camera.
        Vector3 FreeVelocity(Vector3 pos, Vector3 eye)
        {
            // During the shared hover window it only bobs vertically, up to 0.25 m/s.
            if (Time.time < stayUntil)
            {
                return Vector3.up * (Mathf.Sin((Time.time + seed) * StrokeHz) * 0.25f);
            }
            Vector3 fwd = Vector3.ProjectOnPlane((owner.cam != null ? owner.cam.transform : owner.transform).forward,
                Vector3.up);
            fwd = fwd.sqrMagnitude > 0.01f ? fwd.normalized : owner.transform.forward;
            float t = Time.time + seed;
            // Seats alternate sides, each pair farther round.
            Vector3 dir = Quaternion.AngleAxis(
                (slot % 2 == 0 ? 1f : -1f) * (48f + 16f * Mathf.Min(slot / 2, 4))
                    + Mathf.Sin(t * 0.31f) * 8f, Vector3.up) * fwd;
            // 2.1 m out along the seat direction and 0.6 m up, plus 0.15 m per pair, a ±0.09 bob
            // and ±0.15 m Perlin wander. It also leads by camera velocity × 0.35, capped at 8 m/s
            // (2.8 m).
            Vector3 stand = eye + dir * 2.1f
                + Vector3.up * (0.6f + 0.15f * (slot / 2) + Mathf.Sin(t * StrokeHz) * 0.09f)
                + new Vector3(Mathf.PerlinNoise(t * 0.5f, 3.1f) - 0.5f, 0f, Mathf.PerlinNoise(7.7f, t * 0.5f) - 0.5f) * 0.3f
                + Vector3.ClampMagnitude(eyeVel, 8f) * Pop;
            Vector3 gap = stand - pos;
            // Too far behind: put him there at once.
            if (gap.magnitude > 28f)
            {
                // Sets both rigidbody and transform and zeroes velocity, so the jump is not
                // smoothed or carried on.
                rb.position = stand;
                transform.position = stand;
                vel = Vector3.zero;
                return Vector3.zero;
            }
            // Speed is proportional to distance and capped: a 2 m gap asks for 6 m/s, and 4 m or
            // more asks for the 10 m/s cap.
            return Vector3.ClampMagnitude(gap * 3f, 10f);
        }

        Vector3 HeldVelocity(Vector3 pos, float dt)
        {
            // His strike: he raises, breathes in, and brings it down.
            phase += dt * StrokeHz;
            // The positive half of the sine is the down-stroke and the negative half the upstroke.
            // strokePeak sharpens the down half by raising it to the power 1.5.
            float breathe = Mathf.Sin(phase * Mathf.PI * 2f);
            float down = Mathf.Max(0f, breathe);
            float upstroke = Mathf.Max(0f, -breathe);
            strokePeak = Mathf.Pow(down, 1.5f);
            // Lift runs from 1.4 m/s at the bottom of the upstroke to 5.7 m/s at the peak, 2.1
            // between strokes. It ramps in over 0.3 s after the grab.
            float lift = 2.1f + 3.6f * strokePeak - 0.7f * upstroke;
            lift *= Mathf.SmoothStep(0f, 1f, (Time.time - heldAt) / 0.3f);

            // Move input in the player's frame, flattened and capped at length 1, becomes up to
            // 3.4 m/s of push. push eases in at 9 m/s² and back to zero at 14.
            Vector2 mv = InputManager.GetVector("Move").vector;
            Vector3 toward = Vector3.ProjectOnPlane(
                owner.transform.forward * mv.y + owner.transform.right * mv.x, Vector3.up);
            toward = Vector3.ClampMagnitude(toward, 1f) * 3.4f;
            push = Vector3.MoveTowards(push, toward, (toward.sqrMagnitude > 0.01f ? 9f : 14f) * dt);

            Vector3 want = new Vector3(push.x, lift, push.z);
            // Reeled in once the grip strays past the player's reach.
            Vector3 grip = HoldPoint();
            Vector3 holder = owner.transform.position;
            float d = Vector3.Distance(grip, holder);
            // The tether is 1.2 times the player's interact distance, measured from the averaged
            // grip to the player's root.
            float limit = owner.GetInteractDistance(-1) * 1.2f;
            if (d > limit)
            {
                Vector3 inward = (holder - grip).normalized;
                float over = d - limit;
                // Past the limit, the part of the velocity along the grip–player line is removed,
                // fully at 0.5 m over, and a pull of 4 m/s per metre over is added. Example: 0.25
                // m over removes half of it and adds 1 m/s inward.
                want -= Vector3.Project(want, -inward) * Mathf.Clamp01(over * 2f);
                want += inward * (over * 4f);
            }
            return want;
        }

        /// <summary>
        /// Averages the world hold points of the hands that have a target, or falls back to the
        /// hex's own hands point.
        /// </summary>
        Vector3 HoldPoint()
        {
            Vector3 sum = Vector3.zero;
            int n = 0;
            foreach (ENT_Player.Hand h in hands)
            {
                if (h != null && h.holdTarget != null)
                {
                    sum += h.holdTarget.TransformPoint(h.holdPosition);
                    n++;
                }
            }
            return n > 0 ? sum / n : HandsAt;
        }

        /// <summary>
        /// Shared query buffers: hits beyond 32 are ignored, and the shared use needs all callers
        /// on the main thread.
        /// </summary>
        static readonly RaycastHit[] castHits = new RaycastHit[32];
        static readonly Collider[] overlaps = new Collider[32];
        /// <summary>
        /// Per-collider verdicts, cleared wholesale once past 4096 entries.
        /// </summary>
        static readonly Dictionary<Collider, bool> solid = new Dictionary<Collider, bool>();

        /// <summary>
        /// Solid means enabled, not a trigger, static or kinematic, not part of any hex, player or
        /// item, and on a layer the player collides with. Trigger and enabled state are checked on
        /// every call, while the rest is cached.
        /// </summary>
        static bool Solid(Collider c)
        {
            if (c == null || c.isTrigger || !c.enabled)
            {
                return false;
            }
            if (solid.TryGetValue(c, out bool v))
            {
                return v;
            }
            Rigidbody b = c.attachedRigidbody;
            ENT_Player pl = ENT_Player.playerObject;
            v = (b == null || b.isKinematic)
                && c.GetComponentInParent<ArchieHexBody>() == null
                && c.GetComponentInParent<ENT_Player>() == null
                && c.GetComponentInParent<Item_Object>() == null
                // Layers the player does not collide with do not count either.
                && !(pl != null && Physics.GetIgnoreLayerCollision(pl.gameObject.layer, c.gameObject.layer));
            if (solid.Count > 4096)
            {
                solid.Clear();
            }
            solid[c] = v;
            return v;
        }

        // The nearest solid surface on the way, if any.
        internal static float? Cast(Vector3 from, float radius, Vector3 dir, float dist,
                                    ArchieHexBody self, out RaycastHit hit)
        {
            hit = default;
            // Casts against every layer and ignores triggers. Hits at distance 0, where the sphere
            // already overlaps at the start, are skipped.
            int n = Physics.SphereCastNonAlloc(from, radius, dir, castHits, dist, ~0, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                RaycastHit h = castHits[i];
                if (h.distance <= 0f || h.distance >= best || !Solid(h.collider))
                {
                    continue;
                }
                best = h.distance;
                hit = h;
            }
            // Null when no solid surface lies along the path.
            return best < float.MaxValue ? best : (float?)null;
        }

        Vector3 Sweep(Vector3 pos, Vector3 move)
        {
            Vector3 done = Vector3.zero;
            // Up to three slides. Each stops 0.02 m short of the surface, projects the rest of the
            // move onto the surface plane and strips the velocity's component into the normal, so
            // the hex glides along walls.
            for (int it = 0; it < 3 && move.sqrMagnitude > 1e-10f; it++)
            {
                float len = move.magnitude;
                Vector3 dir = move / len;
                // Casting 0.02 m past the move catches surfaces already within the gap kept before
                // contact.
                if (Cast(pos + done, Radius, dir, len + 0.02f, this, out RaycastHit h) is float along)
                {
                    // Example: a 1 m move hitting at 0.5 advances 0.48 m and slides the remaining
                    // 0.52 m along the surface.
                    float stop = Mathf.Max(0f, along - 0.02f);
                    done += dir * stop;
                    move = Vector3.ProjectOnPlane(dir * (len - stop), h.normal);
                    vel = Vector3.ProjectOnPlane(vel, h.normal);
                }
                else
                {
                    done += move;
                    break;
                }
            }
            return done;
        }

        Vector3 Depenetrate(Vector3 pos)
        {
            // Each solid overlap pushes the sphere out along the separation direction by its depth
            // plus 5 mm, one collider after another.
            int n = Physics.OverlapSphereNonAlloc(pos, Radius, overlaps, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Collider o = overlaps[i];
                if (Solid(o) && Physics.ComputePenetration(bodyCol, pos, Quaternion.identity, o,
                        o.transform.position, o.transform.rotation, out Vector3 sep, out float depth))
                {
                    pos += sep * (depth + 0.005f);
                }
            }
            return pos;
        }

        void LateUpdate()
        {
            if (model == null || parts == null)
            {
                return;
            }
            float now = Time.time;
            float dt = Mathf.Max(Time.deltaTime, 1e-4f);
            float age = now - bornAt;

            // Runs before the dying check, so render order keeps updating during the dissolve.
            Order();

            if (dieAt >= 0f)
            {
                // The dissolve takes over all posing until the object is destroyed.
                Dissolve(now - dieAt, dt);
                return;
            }

            bool held = Held;
            // Scale grows with an overshoot over Pop seconds after birth.
            float pop = age < Pop ? MinerPickaxe.EaseOutBack(Mathf.Clamp01(age / Pop)) : 1f;
            float peak = held ? strokePeak : 0f;
            // Squash and stretch on the stroke: at the peak the height grows 8% and the width
            // shrinks 4%.
            model.localScale = new Vector3(pop * (1f - 0.04f * peak),
                                           pop * (1f + 0.08f * peak),
                                           pop * (1f - 0.04f * peak)) * Px;

            Vector3 hvel = new Vector3(vel.x, 0f, vel.z);
            Vector3 look;
            Transform cam = owner != null && owner.cam != null ? owner.cam.transform : null;
            // While held he turns to face the camera. When free and moving faster than 1.6 m/s he
            // faces his flight, and otherwise the way the camera looks.
            if (held && cam != null)
            {
                look = -Vector3.ProjectOnPlane(cam.forward, Vector3.up);
            }
            else if (hvel.magnitude > 1.6f)
            {
                look = hvel;
            }
            else
            {
                look = cam != null ? Vector3.ProjectOnPlane(cam.forward, Vector3.up) : model.forward;
            }
            if (look.sqrMagnitude > 0.001f)
            {
                // Turns toward the target at an exponential rate of 5 per second, independent of
                // frame rate.
                facing = Quaternion.Slerp(facing, Quaternion.LookRotation(look.normalized), 1f - Mathf.Exp(-5f * dt));
            }
            // He leans into his flight rather than floating level.
            float lean = held ? 0f : Mathf.Clamp(hvel.magnitude * 5f, 0f, 22f);
            model.rotation = facing * Quaternion.AngleAxis(lean, Vector3.right);

            // Arm sway of ±0.1 rad, expressed in degrees.
            float bob = Mathf.Cos(age * 20f * 5.5f * Mathf.Deg2Rad) * 0.1f * Mathf.Rad2Deg;

            // reach rises to 1 in 1/6 s while held and falls back in 1/3 s.
            reach = Mathf.MoveTowards(reach, held ? 1f : 0f, dt * (held ? 6f : 3f));
            if (body >= 0)
            {
                // His back straightens as he reaches.
                parts[body].localRotation = Rot(bones[body].rest + new Vector3(-bones[body].rest.x * reach, 0f, 0f));
            }
            // His wings beat faster and wider while he is held.
            float stance = Mathf.Lerp(45.836624f, 80f, reach);
            flap += dt * 20f * stance;
            // 16.2° at rest, up to 16.2 × 2.6 ≈ 42° at full reach on the stroke peak.
            float amplitude = 16.2f * (1f + reach * (0.7f + 0.9f * peak));
            float wing = Mathf.Cos(flap * Mathf.Deg2Rad) * amplitude;
            if (leftWing >= 0)
            {
                // The wings swing in opposite Y directions, so they beat as a pair.
                parts[leftWing].localRotation = Rot(bones[leftWing].rest + new Vector3(0f, wing, 0f));
            }
            if (rightWing >= 0)
            {
                parts[rightWing].localRotation = Rot(bones[rightWing].rest - new Vector3(0f, wing, 0f));
            }

            // Only used while reach is above zero. HoldPoint is skipped when not held.
            Vector3 handAt = held ? HoldPoint() : Vector3.zero;
            Arm(rightArm, bob, handAt, /*spread*/ -0.06f);
            Arm(leftArm, -bob, handAt, /*spread*/ 0.06f);

            if (head >= 0)
            {
                // Held, he watches the grip; otherwise he glances about near the camera.
                Vector3 at = held ? handAt : (cam != null ? cam.position : transform.position + model.forward);
                if (!held)
                {
                    // Off the camera's position by up to ±0.75 m, so the head looks around instead
                    // of staring.
                    at += new Vector3(Mathf.PerlinNoise(now * 0.4f + seed, 0f) - 0.5f, 0f,
                                      Mathf.PerlinNoise(0f, now * 0.4f + seed) - 0.5f) * 1.5f;
                }
                // The direction is taken in the head's parent space, so the angles add to the rest
                // pose.
                Vector3 local = parts[head].parent.InverseTransformDirection(at - parts[head].position);
                if (local.sqrMagnitude > 1e-6f)
                {
                    local.Normalize();
                    // Yaw is clamped to ±70° and pitch to −40..50°, both eased at a rate of 8 per
                    // second.
                    float ry = Mathf.Clamp(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg, -70f, 70f);
                    float pitch = Mathf.Clamp(-Mathf.Asin(Mathf.Clamp(local.y, -1f, 1f)) * Mathf.Rad2Deg, -40f, 50f);
                    lookYaw = Mathf.LerpAngle(lookYaw, ry, 1f - Mathf.Exp(-8f * dt));
                    lookPitch = Mathf.LerpAngle(lookPitch, pitch, 1f - Mathf.Exp(-8f * dt));
                }
                parts[head].localRotation = Rot(bones[head].rest + new Vector3(lookPitch, lookYaw, 0f));
            }

            float alpha = 1f;
            if (age < Pop)
            {
                // Fades in over the same Pop seconds as the scale.
                alpha *= Mathf.Clamp01(age / Pop);
            }
            // In his last three seconds he flickers pale, faster toward the end.
            float cloud = 0f;
            if (life < 3f)
            {
                // k runs 0 to 3 over the last 3 s. The flicker phase speeds up from 9 to 20 rad/s,
                // and its strength ramps in over the first 0.2 s.
                float k = 3f - life;
                paleClock += dt * Mathf.Lerp(9f, 20f, k / 3f);
                cloud = (0.5f - 0.5f * Mathf.Cos(paleClock)) * Mathf.Min(1f, k * 5f);
            }

            // --- the glow and the paleness ---
            Paled(strained, cloud);
            // Glow swings 0.76 to 1.0 and rises on the stroke peak. Tint clamps it at 1.
            Tint(alpha, 0.88f + 0.12f * Mathf.Sin(now * 3.1f + seed) + 0.15f * peak);
            Motes(held);
            Voice(held);
        }

        /// <summary>
        /// w picks a pale step: 0.3 gives round(3.6) = 4. The texture is assigned only when it
        /// changes.
        /// </summary>
        void Paled(bool strain, float w)
        {
            Texture2D[] set = strain ? paleStrain : paleSkin;
            Texture2D want = set != null
                ? set[Mathf.Clamp(Mathf.RoundToInt(w * PaleSteps), 0, PaleSteps)]
                : (strain ? strainSkin : skin);
            if (mat.mainTexture != want)
            {
                mat.mainTexture = want;
            }
        }

        /// <summary>
        /// The colour multiplies the texture, dimming it and carrying the fade-in alpha.
        /// </summary>
        void Tint(float alpha, float glow)
        {
            glow = Mathf.Min(1f, glow);
            mat.color = new Color(glow, glow, glow, alpha);
        }

        // Render queue by distance: the farther hexes are drawn first.
        void Order()
        {
            Camera main = Camera.main;
            if (main == null)
            {
                return;
            }
            Vector3 eye = main.transform.position;
            // rank counts the other hexes farther from the camera. Example: hexes at 2, 5 and 9 m
            // get queues 3002, 3001 and 3000, so the farthest draws first. Equal distances share a
            // rank.
            float mine = (transform.position - eye).sqrMagnitude;
            int rank = 0;
            foreach (ArchieHexBody o in alive)
            {
                if (o != this && o != null && (o.transform.position - eye).sqrMagnitude > mine)
                {
                    rank++;
                }
            }
            // The material is touched only when the rank changes.
            if (rank == queueRank)
            {
                return;
            }
            queueRank = rank;
            mat.renderQueue = 3000 + rank;
        }

        // Between the swinging rest and the pose that puts the hand on the grip.
        void Arm(int i, float sway, Vector3 grip, float spread)
        {
            if (i < 0)
            {
                return;
            }
            // The rest pose plus sway about Z. With no reach it is used as is.
            Quaternion rest = Rot(bones[i].rest + new Vector3(0f, 0f, sway));
            if (reach <= 0f)
            {
                parts[i].localRotation = rest;
                return;
            }
            Transform up = parts[i].parent;
            Vector3 toHand = grip - parts[i].position;
            Quaternion raised = rest;
            if (toHand.sqrMagnitude > 1e-6f)
            {
                // The grip direction in the parent's space, nudged sideways by spread so the two
                // arms part. The arm's local down axis is turned onto it.
                Vector3 d = up.InverseTransformDirection(toHand).normalized;
                d = (d + new Vector3(spread, 0f, 0f)).normalized;
                raised = Quaternion.FromToRotation(Vector3.down, d);
                // A gripping hand trembles.
                raised = Quaternion.AngleAxis(Mathf.Sin(Time.time * 70f + spread * 40f) * 3f, Vector3.right) * raised;
            }
            // EaseOutBack overshoots, so the unclamped slerp swings past the raised pose before
            // settling as reach grows.
            parts[i].localRotation = Quaternion.SlerpUnclamped(rest, raised, MinerPickaxe.EaseOutBack(reach));
        }

        void Motes(bool held)
        {
            float now = Time.time;
            const float exertion = 1.25f;
            if (now >= moteAt)
            {
                // One mote every 0.05 s while held and every 0.11 s otherwise, within 0.25 m of
                // the hex.
                moteAt = now + (held ? 0.05f : 0.11f);
                Vector3 at = transform.position + UnityEngine.Random.insideUnitSphere * 0.25f;
                MCParticles.Sprite(ArchieSpells.Spell, at, Vector3.down * (0.008f * exertion), -0.002f, 0.9f,
                    UnityEngine.Random.Range(9, 15), 0.04f, ArchieSpells.Curse(UnityEngine.Random.value));
            }
            // A puff on each down-stroke.
            if (held && strokePeak > 0.9f && lastPeak <= 0.9f)
            {
                for (int i = 0; i < 5; i++)
                {
                    Vector3 v = (UnityEngine.Random.insideUnitSphere * 0.5f + Vector3.down) * (0.03f * exertion);
                    MCParticles.Sprite(ArchieSpells.Spell,
                        transform.position - model.forward * Radius + UnityEngine.Random.insideUnitSphere * 0.15f,
                        v, 0f, 0.86f, UnityEngine.Random.Range(8, 13), 0.05f,
                        ArchieSpells.Curse(0.6f + 0.4f * UnityEngine.Random.value));
                }
            }
            // Reset to 0 when not held, so the first stroke after a grab can fire.
            lastPeak = held ? strokePeak : 0f;
        }

        void Voice(bool held)
        {
            float now = Time.time;
            if (held)
            {
                // While held, idle chatter is pushed at least 2 s ahead.
                idleAt = Mathf.Max(idleAt, now + 2f);
                // Strain sounds play only near a stroke peak. If the voice is busy, it retries
                // after 0.5 s.
                if (now >= strainAt && strokePeak > 0.8f)
                {
                    if (Say(ArchieHex.SndStrain, 0.55f, 0.9f, 1.1f))
                    {
                        strainAt = now + UnityEngine.Random.Range(2.6f, 4.2f);
                        return;
                    }
                    strainAt = now + 0.5f;
                }
                return;
            }
            // The idle sound retries after 1 s when the voice is busy, or waits 4 to 9 s after
            // playing.
            if (now >= idleAt)
            {
                if (Say(ArchieHex.SndIdle, 0.4f, 0.9f, 1.1f))
                {
                    idleAt = now + UnityEngine.Random.Range(4f, 9f);
                    return;
                }
                idleAt = now + 1f;
            }
        }

        // A random clip of the set; does not cut off what is playing unless asked.
        bool Say(AudioClip[] set, float volume, float pmin, float pmax, bool cut = false)
        {
            // Returns false when nothing was started. Returns true once Play has been tried, even
            // if it threw.
            if (voice == null || set == null || set.Length == 0)
            {
                return false;
            }
            // Unless cut is set, a clip still playing blocks the new one.
            if (voice.isPlaying && !cut)
            {
                return false;
            }
            voice.Stop();
            voice.clip = set[UnityEngine.Random.Range(0, set.Length)];
            voice.volume = volume;
            voice.pitch = UnityEngine.Random.Range(pmin, pmax);
            try
            {
                voice.Play();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[hex] sound: " + e.Message);
            }
            return true;
        }

        void Burst(int n, float spread)
        {
            // Particles start on a shell of radius spread and fly outward with a slight rise,
            // followed by four star sparks.
            ArchieSpells.Art();
            const float exertion = 1.25f;
            for (int i = 0; i < n; i++)
            {
                Vector3 dir = UnityEngine.Random.onUnitSphere;
                MCParticles.Sprite(ArchieSpells.Spell, transform.position + dir * spread,
                    dir * (0.06f * exertion) + Vector3.up * (0.01f * exertion), 0f, 0.86f,
                    UnityEngine.Random.Range(10, 17), 0.06f, ArchieSpells.Curse(UnityEngine.Random.value));
            }
            for (int i = 0; i < 4; i++)
            {
                MCParticles.Sprite(ArchieSpells.Star, transform.position + UnityEngine.Random.insideUnitSphere * Radius,
                    (UnityEngine.Random.insideUnitSphere * 0.05f + Vector3.up * 0.06f) * exertion, 0.02f, 0.9f,
                    UnityEngine.Random.Range(10, 16), 0.06f, ArchieSpells.Curse(0.7f + 0.3f * UnityEngine.Random.value));
            }
        }

        // The dissolve: each bone's mesh is swapped for its texel mesh, and texels collapse one by one.
        readonly List<Texel> texels = new List<Texel>();
        /// <summary>
        /// Per-bone working copy of the texel mesh vertices, edited as texels collapse.
        /// </summary>
        List<Vector3>[] bitVerts;
        /// <summary>
        /// Per-instance dynamic meshes, destroyed in OnDestroy.
        /// </summary>
        Mesh[] bitMeshes;
        bool[] bitDirty;
        /// <summary>
        /// Count of texels already collapsed, in sorted order.
        /// </summary>
        int dissolved;
        void Die()
        {
            // Runs once. dieAt also tells every other method to stand down.
            if (dieAt >= 0f)
            {
                return;
            }
            dieAt = Time.time;
            // Hands are released before the hold is deactivated and the colliders turned off.
            LetGoAll();
            if (hold != null)
            {
                hold.active = false;
            }
            if (grabCol != null)
            {
                grabCol.enabled = false;
            }
            if (bodyCol != null)
            {
                bodyCol.enabled = false;
            }
            if (lamp != null)
            {
                lamp.lampActive = false;
            }
            // Dissolve moves the transform directly, so rigidbody interpolation would fight it.
            rb.interpolation = RigidbodyInterpolation.None;
            // Shows the strain skin at full colour during the dissolve.
            Paled(true, 0f);

            bitVerts = new List<Vector3>[bones.Count];
            bitMeshes = new Mesh[bones.Count];
            bitDirty = new bool[bones.Count];
            Vector3 c = transform.position;
            float wall = 0.6f;
            for (int i = 0; i < bones.Count; i++)
            {
                Part m = bones[i].texels;
                // Bones without a renderer or texels have nothing to dissolve.
                if (m == null || i >= filters.Length || filters[i] == null)
                {
                    continue;
                }
                if (m.v.Count == 0)
                {
                    continue;
                }
                bitVerts[i] = new List<Vector3>(m.v);
                Mesh bm = m.Mesh("HNR_HexBits_" + bones[i].name);
                bm.MarkDynamic();
                bitMeshes[i] = bm;
                // The renderer now draws the collapsible copy, whose geometry matches the shared
                // mesh.
                filters[i].sharedMesh = bm;
                for (int j = 0; j < m.c.Count; j++)
                {
                    // Mostly random order, with the outside a little earlier.
                    Vector3 at = parts[i].TransformPoint(m.c[j]);
                    // Distance from the hex's origin over 0.6 m, clamped to 0..1. order =
                    // 0.7·random + 0.3·distance, so a texel 0.3 m out gets 0.15 extra.
                    float inside = Mathf.Clamp01((at - c).magnitude / wall);
                    texels.Add(new Texel { bone = i, v0 = j * 4, c = m.c[j], order = UnityEngine.Random.value * 0.7f + inside * 0.3f });
                }
            }
            // Sorted highest first, which tends to take outer texels earliest.
            texels.Sort((x, y) => y.order.CompareTo(x.order));

            // cut = true, so the vanish sound interrupts anything playing.
            Say(ArchieHex.SndVanish, 0.75f, 0.95f, 1.05f, true);
            float spoken = voice != null && voice.clip != null
                ? voice.clip.length / Mathf.Max(0.1f, voice.pitch) : 0f;
            // Example: a 2 s clip at pitch 1 keeps the object for 2.1 s. The minimum is 1.5 s.
            Destroy(gameObject, Mathf.Max(1.5f, spoken + 0.1f));
        }

        void Dissolve(float t, float dt)
        {
            // Rises at Pop m/s while dissolving.
            transform.position += Vector3.up * (Pop * dt);
            // Trembling, not turning.
            model.localRotation = facing * Quaternion.Euler(
                UnityEngine.Random.Range(-2f, 2f), UnityEngine.Random.Range(-2f, 2f), UnityEngine.Random.Range(-2f, 2f));
            model.localScale = Vector3.one * Px;
            float k = Mathf.Clamp01(t / DissolveFor);
            // The collapse accelerates slightly. With 1000 texels at t = 0.65 s, k = 0.5 and
            // 0.5^1.15 ≈ 0.45, so 451 are collapsed.
            int upTo = Mathf.CeilToInt(texels.Count * Mathf.Pow(k, 1.15f));
            int n = upTo - dissolved;
            int puffs = 0;
            const float exertion = 1.25f;
            while (dissolved < upTo && dissolved < texels.Count)
            {
                Texel t0 = texels[dissolved++];
                List<Vector3> bone = bitVerts[t0.bone];
                if (bone != null)
                {
                    for (int i = t0.v0; i < t0.v0 + 4 && i < bone.Count; i++)
                    {
                        // All four corners on the centre leave a zero-area quad, so the texel
                        // vanishes.
                        bone[i] = t0.c; // collapsed to its own centre
                    }
                    bitDirty[t0.bone] = true;
                    // At most five puffs a frame.
                    if (puffs < 5 && UnityEngine.Random.value < 5f / Mathf.Max(5, n))
                    {
                        puffs++;
                        Vector3 at = parts[t0.bone].TransformPoint(t0.c);
                        MCParticles.Sprite(ArchieSpells.Spell, at,
                            (Vector3.up * 0.4f + UnityEngine.Random.insideUnitSphere * 0.5f) * (0.04f * exertion),
                            -0.003f, 0.9f, UnityEngine.Random.Range(10, 20), UnityEngine.Random.Range(0.035f, 0.06f),
                            ArchieSpells.Curse(UnityEngine.Random.value));
                    }
                }
            }
            // Changed vertex lists are uploaded once per bone per frame.
            for (int i = 0; i < bones.Count; i++)
            {
                if (bitDirty[i] && bitMeshes[i] != null)
                {
                    bitDirty[i] = false;
                    bitMeshes[i].SetVertices(bitVerts[i]);
                }
            }
            // Full brightness and opacity for the rest of the dissolve.
            Tint(1f, 1f);
        }

        void OnDestroy()
        {
            alive.Remove(this);
            // A hex destroyed without dying, for example after losing its owner, still releases
            // every hand.
            if (dieAt < 0f)
            {
                LetGoAll();
            }
            // Only per-instance resources are destroyed. The shared bone meshes and skins stay for
            // later hexes.
            if (mat != null)
            {
                Destroy(mat);
            }
            if (bitMeshes != null)
            {
                foreach (Mesh m in bitMeshes)
                {
                    if (m != null)
                    {
                        Destroy(m);
                    }
                }
            }
        }
    }
}
