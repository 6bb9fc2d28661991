/*
 * Builds an end-portal look from two textures in a "dungeon" folder: one opaque sky material and
 * 15 layer materials, made once and shared by every surface. EndPortalSurface.Make gives each
 * material its own child mesh, and all of them share the surface's vertices and triangles. Before
 * every camera renders, PreCull projects the vertices to the screen and rewrites each mesh's UVs.
 * The sky gets the plain screen position, and each layer gets it rotated, scaled and scrolled by
 * the per-layer tables filled in the static constructor. Grid supplies vertices and triangles for
 * a flat quad, and Shape later moves the vertices without changing their count.
 */
using System;
using System.IO;
using UnityEngine;

namespace HerobrineNotRemoved
{
    /// End-portal look on our own surfaces: an opaque sky layer under 15 tinted,
    /// rotated and scrolling portal layers. Meshes and materials are built here;
    /// no game meshes or materials are reused.
    internal static class EndPortalFX
    {
        internal const int Layers = 15;

        static readonly Color[] Tints =
        {
            new Color(0.022087f, 0.098399f, 0.110818f),
            new Color(0.011892f, 0.095924f, 0.089485f),
            new Color(0.027636f, 0.101689f, 0.100326f),
            new Color(0.046564f, 0.109883f, 0.114838f),
            new Color(0.064901f, 0.117696f, 0.097189f),
            new Color(0.063761f, 0.086895f, 0.123646f),
            new Color(0.084817f, 0.111994f, 0.16638f),
            new Color(0.097489f, 0.15412f, 0.091064f),
            new Color(0.106152f, 0.131144f, 0.195191f),
            new Color(0.097721f, 0.110188f, 0.187229f),
            new Color(0.133516f, 0.138278f, 0.148582f),
            new Color(0.070006f, 0.243332f, 0.235792f),
            new Color(0.196766f, 0.142899f, 0.214696f),
            new Color(0.047281f, 0.315338f, 0.32197f),
            new Color(0.204675f, 0.39001f, 0.302066f),
            new Color(0.080955f, 0.314821f, 0.661491f)
        };

        // Per-layer rotation and scale, fixed for every layer index.
        internal static readonly float[] Cos = new float[Layers + 1];
        /// <summary>
        /// Sized Layers + 1 so a layer number can index these arrays directly, like the meshes
        /// array in EndPortalSurface; index 0 stays zero and is never read.
        /// </summary>
        internal static readonly float[] Sin = new float[Layers + 1];
        internal static readonly float[] Scale = new float[Layers + 1];
        static Material[] mats;
        static bool tried;

        internal static string Dir => Path.Combine(HNRMenu.Dir, "dungeon");

        static EndPortalFX()
        {
            for (int layer = 1; layer <= Layers; layer++)
            {
                // The angle is layer² × 4321 + layer × 9, doubled, in degrees, then turned into
                // radians; for layer 1 that is 8660 degrees before conversion.
                double a = (((double)layer * layer * 4321) + layer * 9) * 2.0 * Math.PI / 180.0;
                Cos[layer] = (float)Math.Cos(a);
                Sin[layer] = (float)Math.Sin(a);
                // Later layers tile less often: layer 1 gets (4.5 − 0.25) × 2 = 8.5, and layer 15
                // gets (4.5 − 3.75) × 2 = 1.5.
                Scale[layer] = (4.5f - layer / 4f) * 2f;
            }
        }

        /// Sky material, then 15 portal layers in draw order. Built once; null
        /// if the textures or the shader are missing.
        internal static Material[] Materials()
        {
            // Once an attempt has been made, `tried` keeps a failed build failed, so later calls
            // return null without reading the files again.
            if (mats != null || tried) return mats;
            tried = true;
            Texture2D sky = Load("end_sky.png", false);
            Texture2D portal = Load("end_portal_layer.png", true);
            Shader shader = Shader.Find("Sprites/Default");
            if (sky == null || portal == null || shader == null)
            {
                Plugin.Log.LogWarning("[endportal] textures missing in " + Dir);
                return null;
            }

            var list = new Material[Layers + 1];
            // The sky is fully opaque in queue 3000, and layer i+1 takes queue 3001 + i, so the
            // layers draw over the sky in order.
            list[0] = new Material(shader)
            {
                name = "hnr_endportal_sky", mainTexture = sky,
                color = new Color(Tints[0].r, Tints[0].g, Tints[0].b, 1f),
                renderQueue = 3000
            };
            for (int i = 0; i < Layers; i++)
            {
                Color t = Tints[i];
                // Dividing by the largest channel brings that channel up to 1 and moves its
                // strength into alpha. For the first tint, m = 0.110818 and the colour is about
                // (0.199, 0.888, 1) with alpha 0.11, so colour × alpha gives back the tint when
                // alpha-blended.
                float m = Mathf.Max(t.r, Mathf.Max(t.g, t.b));
                list[i + 1] = new Material(shader)
                {
                    name = "hnr_endportal_" + (i + 1), mainTexture = portal,
                    color = new Color(t.r / m, t.g / m, t.b / m, m),
                    renderQueue = 3001 + i
                };
            }
            mats = list;
            return mats;
        }

        static Texture2D Load(string file, bool mips)
        {
            string p = Path.Combine(Dir, file);
            if (!File.Exists(p)) return null;
            // The 2×2 size is a placeholder, because LoadImage resizes the texture to the decoded
            // image. The method returns null if the file is missing or does not decode.
            var t = new Texture2D(2, 2, TextureFormat.RGBA32, mips);
            if (!ImageConversion.LoadImage(t, File.ReadAllBytes(p))) return null;
            t.filterMode = FilterMode.Point;
            // Repeat wrap is needed because the layer UVs range far beyond 0..1.
            t.wrapMode = TextureWrapMode.Repeat;
            t.name = Path.GetFileNameWithoutExtension(p);
            return t;
        }
    }

    /// A planar mesh drawn end-portal style: an opaque sky under 15 tinted
    /// copies, all with UVs projected from the screen position of each vertex.
    public class EndPortalSurface : MonoBehaviour
    {
        Mesh[] meshes;          // [0] sky, [1..15] portal
        Vector3[] local;        // model vertices
        Vector2[] uv;           // scratch
        float[] sx, sy;         // scratch: screen-space coordinates
        Vector3 centre;
        float reach;

        /// Builds the surface under parent: one child mesh per material, sharing
        /// the given vertices and triangles. Null if the materials are missing.
        internal static EndPortalSurface Make(Transform parent, string name,
            Vector3[] verts, int[] tris, int layer)
        {
            Material[] mats = EndPortalFX.Materials();
            if (mats == null) return null;
            var go = new GameObject(name) { layer = layer };
            go.transform.SetParent(parent, false);
            var s = go.AddComponent<EndPortalSurface>();
            // The vertices are copied so that later edits to the caller's array do not reach the
            // surface. Shape copies new positions into this array.
            s.local = (Vector3[])verts.Clone();
            s.uv = new Vector2[verts.Length];
            s.sx = new float[verts.Length];
            s.sy = new float[verts.Length];
            // This needs at least one vertex, since verts[0] seeds the bounds. The centre and
            // reach are used by PreCull's distance test.
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (Vector3 v in verts) b.Encapsulate(v);
            s.centre = b.center;
            s.reach = b.extents.magnitude;

            s.meshes = new Mesh[mats.Length];
            for (int i = 0; i < mats.Length; i++)
            {
                var m = new Mesh { name = name + "_" + i };
                // MarkDynamic is set because the UVs are rewritten for every camera that draws the
                // surface.
                m.MarkDynamic();
                m.vertices = verts;
                // Every mesh starts from the same zeroed scratch UVs until the first PreCull fills
                // them in.
                m.uv = s.uv;
                m.triangles = tris;
                m.RecalculateBounds();
                s.meshes[i] = m;
                var d = new GameObject(name + "_" + i) { layer = layer };
                d.transform.SetParent(go.transform, false);
                d.AddComponent<MeshFilter>().sharedMesh = m;
                Renderer r = d.AddComponent<MeshRenderer>();
                r.sharedMaterial = mats[i];
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
            }
            return s;
        }

        /// A (n+1)^2 grid over the quad: corner plus s*side1 + t*side2, two
        /// triangles per cell.
        internal static void Grid(Vector3 corner, Vector3 side1, Vector3 side2, int n,
            out Vector3[] verts, out int[] tris)
        {
            // The vertices run row by row, with `a` along side2 and `i` along side1. For n = 2
            // that gives 9 vertices and 8 triangles, or 24 indices.
            verts = new Vector3[(n + 1) * (n + 1)];
            for (int a = 0; a <= n; a++)
                for (int i = 0; i <= n; i++)
                    verts[a * (n + 1) + i] = corner + side1 * (i / (float)n) + side2 * (a / (float)n);
            tris = new int[n * n * 6];
            int k = 0;
            for (int a = 0; a < n; a++)
                for (int i = 0; i < n; i++)
                {
                    int o = a * (n + 1) + i;
                    tris[k++] = o;
                    // The index o + n + 1 is the vertex one row up, so each cell is split into two
                    // triangles with the same winding.
                    tris[k++] = o + n + 1;
                    tris[k++] = o + 1;
                    tris[k++] = o + 1;
                    tris[k++] = o + n + 1;
                    tris[k++] = o + n + 2;
                }
        }

        /// Moves the surface's vertices; the vertex count must stay the same.
        internal void Shape(Vector3[] verts)
        {
            // A count mismatch, or a surface not built by Make, is ignored without any change.
            if (meshes == null || verts.Length != local.Length) return;
            Array.Copy(verts, local, verts.Length);
            foreach (Mesh m in meshes)
                if (m != null) { m.vertices = local; m.RecalculateBounds(); }
        }

        /// <summary>
        /// The surface hooks into the global pre-cull only while it is enabled, so a disabled
        /// surface costs nothing.
        /// </summary>
        void OnEnable() { Camera.onPreCull += PreCull; }
        void OnDisable() { Camera.onPreCull -= PreCull; }

        void OnDestroy()
        {
            if (meshes == null) return;
            foreach (Mesh m in meshes)
                if (m != null) Destroy(m);
        }

        /// Before each camera renders, projects the vertices to the screen and
        /// writes the sky's and each portal layer's UVs from that position.
        void PreCull(Camera cam)
        {
            if (cam == null || meshes == null) return;
            // Cameras whose culling mask excludes this object's layer are skipped.
            if ((cam.cullingMask & (1 << gameObject.layer)) == 0) return;
            Matrix4x4 l2w = transform.localToWorldMatrix;
            Vector3 centre = l2w.MultiplyPoint3x4(this.centre);
            // The far plane is widened by the surface's scaled reach, so a surface whose centre
            // lies just past it can still be updated.
            float far = cam.farClipPlane + reach * transform.lossyScale.magnitude;
            if ((centre - cam.transform.position).sqrMagnitude > far * far) return;

            Matrix4x4 vp = cam.projectionMatrix * cam.worldToCameraMatrix * l2w;
            int n = local.Length;
            for (int i = 0; i < n; i++)
            {
                Vector4 c = vp * new Vector4(local[i].x, local[i].y, local[i].z, 1f);
                // Clamping w avoids a divide by zero and a sign flip for vertices at or behind the
                // camera.
                float w = Mathf.Max(c.w, 0.001f);
                // Normalised device coordinates in −1..1 are mapped to 0..1 across the screen.
                sx[i] = (c.x / w + 1f) * 0.5f;
                sy[i] = (c.y / w + 1f) * 0.5f;
            }
            for (int i = 0; i < n; i++) uv[i] = new Vector2(sx[i], sy[i]);
            meshes[0].uv = uv;

            // The shift climbs from 0 to 1 every 1200 seconds (24000 ÷ 20) of unscaled time, so
            // the scroll ignores pause and time scaling.
            float textureShift = Time.unscaledTime * 20f % 24000f / 24000f;
            for (int layer = 1; layer < meshes.Length; layer++)
            {
                float cos = EndPortalFX.Cos[layer];
                float sin = EndPortalFX.Sin[layer];
                float scale = EndPortalFX.Scale[layer];
                // Each layer gets a fixed horizontal offset: 17 for layer 1 and about 1.13 for
                // layer 15.
                float u0 = 17f / layer;
                // Later layers scroll faster, and the `% 2` keeps the offset within 0..2.
                float v0 = (2f + layer / 1.5f) * (textureShift * 1.5f) % 2f;
                for (int i = 0; i < n; i++)
                {
                    // The screen position is rotated by the layer's angle and then scaled, so each
                    // layer tiles and tilts differently.
                    float pu = scale * (sx[i] * cos - sy[i] * sin) + u0;
                    float pv = scale * (sx[i] * sin + sy[i] * cos) + v0;
                    uv[i] = new Vector2(0.5f * pu + 0.25f, 0.5f * pv + 0.25f);
                }
                // Assigning the UVs copies them into the mesh, which is why one scratch array can
                // be reused for every layer.
                meshes[layer].uv = uv;
            }
        }
    }
}
