/*
 * Draws a character preview on the CPU. A skin texture is copied into a pixel array, and either a
 * built-in box model of twelve parts or a JSON triangle model becomes a list of parts made of
 * four-corner faces. UseSkin and Init choose the skin and the model. A JSON model is parsed on a
 * thread-pool task kept per path in read, and Ready swaps in its parts once that task ends, or
 * rebuilds the box model if the result is unusable. Render builds projection, world and per-part
 * pose matrices from the mouse position and age. DrawPart culls and shades each face, and Tri
 * fills its triangles into shared colour and depth buffers, which are then uploaded to one reused
 * texture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine;

namespace HerobrineNotRemoved
{
    /// <summary>
    /// Software rasterizer for the render-screen model preview.
    ///
    /// Draws the vanilla player box model from the skin, or a model given as a
    /// `model` path to a JSON triangle list. That list is read and parsed off
    /// the main thread (Preload warms it ahead of time). The model is
    /// rasterised into a small RGBA texture on the CPU, with a z-buffer, an
    /// alpha test and head-follow rotation.
    /// </summary>
    internal static class SteveRenderer
    {
        /// <summary>
        /// A named group of faces drawn with one transform about pivot. The name setter also
        /// derives the tentacle and leg flags that Render reads, so a name must be assigned through
        /// the property to keep those flags in step.
        /// </summary>
        private sealed class Part
        {
            private string nm;
            internal string name
            {
                get { return nm; }
                set
                {
                    nm = value;
                    // For example, "tentacle3" sets tentacle and "tentacle#2" does not, while
                    // "right_leg" and "left_leg" set leg.
                    tentacle = value != null && value.StartsWith("tentacle", StringComparison.Ordinal) && value.IndexOf('#') < 0;
                    leg = value != null && value.EndsWith("_leg", StringComparison.Ordinal);
                }
            }
            internal bool tentacle;
            internal bool leg;
            internal Vector3 pivot;
            internal readonly List<Face> faces = new List<Face>();
        }
        /// <summary>
        /// Corners are in model pixels and UVs are in units of the model's texture layout, scaled
        /// by texel at lookup. JSON triangles repeat their first corner as the fourth, so the
        /// second triangle DrawPart draws for them has zero area.
        /// </summary>
        private struct Face { internal Vector3[] p; internal Vector2[] uv; internal Vector3 n; }

        /// <summary>
        /// texture is the layout width the UVs are written against, and it stays 64 when the JSON
        /// omits it.
        /// </summary>
        [Serializable] private class ModelFile { public int texture = 64; public List<ModelPart> parts; }
        [Serializable] private class ModelPart { public string name; public float[] pivot; public List<ModelTri> tris; }
        /// <summary>
        /// Each triangle needs at least three points and three UVs, and each point and the normal
        /// need three floats. Shorter arrays, or a missing pivot or tris, throw inside the parse
        /// task; Ready catches and logs that, then falls back to the box model.
        /// </summary>
        [Serializable] private class ModelTri { public float[][] p; public float[][] uv; public float[] n; }
        private sealed class Parsed { internal int texture; internal List<Part> parts; }

        /// <summary>
        /// Rows are stored bottom row first, as GetPixels32 returns them, which is why every skin
        /// lookup flips v.
        /// </summary>
        private static Color32[] skin;
        private static int skinW;
        private static int skinH;
        /// <summary>
        /// current and currentModel record what Init last loaded, so UseSkin can skip a reload when
        /// neither has changed.
        /// </summary>
        private static Texture2D current;
        private static string currentModel;
        private static bool modelPillar;
        private static bool modelStorm;
        /// <summary>
        /// The parse task for the current JSON model. Null means parts is final.
        /// </summary>
        private static Task<Parsed> pending;
        private static Texture2D target;
        /// <summary>
        /// buf and zbuf hold one entry per output pixel and are reallocated whenever target is.
        /// </summary>
        private static Color32[] buf;
        private static float[] zbuf;
        /// <summary>
        /// Skin pixels per layout unit, for example 2 for a 128-wide skin drawn with a 64-wide
        /// layout.
        /// </summary>
        private static float texel = 1f;
        /// <summary>
        /// Entries are never removed here, so each distinct path string is parsed once and later
        /// Init calls reuse the finished task.
        /// </summary>
        private static readonly Dictionary<string, Task<Parsed>> read = new Dictionary<string, Task<Parsed>>();
        private static readonly List<Part> parts = new List<Part>();
        /// <summary>
        /// Inputs of the last render. lastPx = -1 marks the cached texture stale and forces the
        /// next Render to draw.
        /// </summary>
        private static int lastPx = -1;
        private static int lastTick = -1;
        private static float lastMx = float.NaN;
        private static float lastMy = float.NaN;
        private static float lastAt = -1f;

        internal static void UseSkin(Texture2D skinTex, string model = null)
        {
            // A null skin is ignored. Otherwise Init runs only when the texture object or the
            // model path differs from what is loaded.
            if (skinTex != null && (skinTex != current || model != currentModel)) Init(skinTex, model);
        }

        internal static void Repaint(Texture2D skinTex)
        {
            if (skinTex == null || skinTex != current) return;
            // the same texture with new pixels: reread them and drop the
            // cached render so the next frame draws it again
            Init(skinTex, currentModel);
            lastPx = -1;
        }

        internal static void Preload(string path)
        {
            // A path that is already cached is a no-op. The key is the exact string, so two
            // spellings of one file parse twice.
            if (path == null || read.ContainsKey(path)) return;
            read[path] = Task.Run(() => Parse(path));
        }

        /// <summary>
        /// Queues a parse for every characters subfolder that has a model.json. A failure while
        /// listing folders is logged rather than thrown.
        /// </summary>
        internal static void PreloadAll()
        {
            try
            {
                string root = Path.Combine(HNRMenu.Dir, "characters");
                if (!Directory.Exists(root)) return;
                foreach (string d in Directory.GetDirectories(root))
                {
                    string json = Path.Combine(d, "model.json");
                    if (File.Exists(json)) Preload(json);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[steve] preload: " + e.Message); }
        }

        /// <summary>
        /// Runs on a thread-pool thread and builds its own part list; this local parts hides the
        /// static field. Returns null when the file cannot be read or parsed, or when it has no
        /// parts list.
        /// </summary>
        private static Parsed Parse(string path)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            ModelFile m;
            try
            {
                m = JsonConvert.DeserializeObject<ModelFile>(File.ReadAllText(path));
            }
            catch (Exception e) { Plugin.Log.LogWarning("[steve] model " + path + ": " + e.Message); return null; }
            if (m?.parts == null) return null;
            var parts = new List<Part>();
            int count = 0;
            foreach (ModelPart mp in m.parts)
            {
                // pivot must hold three floats, in the same model pixels as the corners.
                var p = new Part { name = mp.name, pivot = new Vector3(mp.pivot[0], mp.pivot[1], mp.pivot[2]) };
                foreach (ModelTri t in mp.tris)
                {
                    Vector3 a = V3(t.p[0]), b = V3(t.p[1]), c = V3(t.p[2]);
                    Vector2 ua = new Vector2(t.uv[0][0], t.uv[0][1]);
                    Vector2 ub = new Vector2(t.uv[1][0], t.uv[1][1]);
                    Vector2 uc = new Vector2(t.uv[2][0], t.uv[2][1]);
                    // The first corner is repeated so the face fits the four-corner Face shape
                    // that DrawPart expects.
                    p.faces.Add(new Face { p = new[] { a, b, c, a }, uv = new[] { ua, ub, uc, ua }, n = V3(t.n) });
                    count++;
                }
                parts.Add(p);
            }
            // The logged name is the model's folder, so ".../characters/x/model.json" is reported
            // as "x".
            Plugin.Log.LogInfo(string.Format("[steve] model read in the background: {0} ({1} faces, {2} ms)", Path.GetFileName(Path.GetDirectoryName(path)), count, sw.ElapsedMilliseconds));
            return new Parsed { texture = m.texture, parts = parts };
        }

        /// <summary>
        /// Returns false for a null result so that Ready can fall back. texel compares the skin
        /// width with the declared layout width: a 64-wide skin with texture 32 gives 2, and Max
        /// keeps a zero width from dividing by zero.
        /// </summary>
        private static bool Use(Parsed m)
        {
            if (m?.parts == null) return false;
            texel = skinW / (float)Mathf.Max(1, m.texture);
            parts.Clear();
            parts.AddRange(m.parts);
            return true;
        }

        /// <summary>
        /// Returns true once parts can be drawn. With wait false it only polls; with wait true,
        /// reading Result blocks until the parse finishes. Clearing pending before Use means a
        /// finished task is applied only once.
        /// </summary>
        private static bool Ready(bool wait)
        {
            if (pending == null) return true;
            if (!pending.IsCompleted && !wait) return false;
            Parsed m = null;
            try { m = pending.Result; }
            catch (Exception e) { Plugin.Log.LogWarning("[steve] model: " + e.Message); }
            pending = null;
            // The new parts invalidate any cached render.
            lastPx = -1;
            if (!Use(m)) AddSteve();
            return true;
        }

        private static Vector3 V3(float[] f) { return new Vector3(f[0], f[1], f[2]); }

        // ------------------------------------------------------------------
        // geometry
        // ------------------------------------------------------------------
        internal static void Init(Texture2D skinTex, string model = null)
        {
            // The pixels must be readable on the CPU, because every later lookup goes through the
            // copied array.
            if (skinTex == null) return;
            skin = skinTex.GetPixels32();
            skinW = skinTex.width; skinH = skinTex.height;
            // Reset for the 64-wide box layout; a JSON model overrides this in Use.
            texel = skinW / 64f;
            current = skinTex;
            currentModel = model;
            // the pillar and storm models get their own pose instead of the
            // vanilla one
            string full = model?.Replace(Path.DirectorySeparatorChar, '/');
            modelPillar = full != null && full.Contains("/endpillar/");
            modelStorm = full != null && full.Contains("/witheromeo/");
            lastPx = -1;
            // Old parts and any earlier pending task are dropped, so a slow parse of a previous
            // model can no longer be applied.
            parts.Clear();
            pending = null;
            if (model != null)
            {
                // parsed off the main thread; Render picks the parts up once
                // the task is done
                Preload(model);
                pending = read[model];
                // A model that was preloaded and has finished loads its parts right here.
                // Otherwise Render keeps returning null until the task completes.
                Ready(false);
                return;
            }
            AddSteve();
        }

        private static void AddSteve()
        {
            // Rebuilds the box model from scratch. It is also the fallback when a JSON model
            // fails, so texel is reset to the 64-wide layout.
            parts.Clear();
            texel = skinW / 64f;
            // The arguments are the layout origin u and v, the box origin and size, the inflation
            // g and the pivot. The overlay layers reuse the base box inflated by 0.5 or 0.25 so
            // that they sit just outside it.
            Add("head", 0, 0, -4, -8, -4, 8, 8, 8, 0, 0, 0, 0);
            Add("hat", 32, 0, -4, -8, -4, 8, 8, 8, 0.5f, 0, 0, 0);
            Add("body", 16, 16, -4, 0, -2, 8, 12, 4, 0, 0, 0, 0);
            Add("jacket", 16, 32, -4, 0, -2, 8, 12, 4, 0.25f, 0, 0, 0);
            // Slim reads the loaded skin pixels, so it needs skin and texel already set by Init.
            bool slim = Slim();
            // A slim arm is 3 wide instead of 4. The right arm's box starts one pixel further in
            // and both arm pivots sit half a pixel lower, at y 2.5.
            float aw = slim ? 3 : 4, ax = slim ? -2 : -3, ppx = slim ? 2.5f : 2f;
            Add("right_arm", 40, 16, ax, -2, -2, aw, 12, 4, 0, -5, ppx, 0);
            Add("right_sleeve", 40, 32, ax, -2, -2, aw, 12, 4, 0.25f, -5, ppx, 0);
            Add("left_arm", 32, 48, -1, -2, -2, aw, 12, 4, 0, 5, ppx, 0);
            Add("left_sleeve", 48, 48, -1, -2, -2, aw, 12, 4, 0.25f, 5, ppx, 0);
            Add("right_leg", 0, 16, -2, 0, -2, 4, 12, 4, 0, -1.9f, 12, 0);
            Add("right_pants", 0, 32, -2, 0, -2, 4, 12, 4, 0.25f, -1.9f, 12, 0);
            Add("left_leg", 16, 48, -2, 0, -2, 4, 12, 4, 0, 1.9f, 12, 0);
            Add("left_pants", 0, 48, -2, 0, -2, 4, 12, 4, 0.25f, 1.9f, 12, 0);
        }

        /// <summary>
        /// Exports every face with its part name, pivot, corners and normal. Ready(true) blocks
        /// until any pending parse ends. UVs are normalised to 0..1 with v flipped, so on a
        /// 64-pixel skin the UV (8, 8) becomes (0.125, 0.875).
        /// </summary>
        internal static IEnumerable<(string, Vector3, Vector3[], Vector2[], Vector3)> Faces()
        {
            Ready(true);
            foreach (Part p in parts)
                foreach (Face f in p.faces)
                {
                    var uv = new Vector2[4];
                    for (int i = 0; i < 4; i++)
                        uv[i] = new Vector2(f.uv[i].x * texel / skinW, 1f - f.uv[i].y * texel / skinH);
                    yield return (p.name, p.pivot, f.p, uv, f.n);
                }
        }

        /// <summary>
        /// A 4px arm fills u54-55 of the right arm's rows (v20-31) on the
        /// skin; a slim 3px arm leaves those texels transparent. Read off the
        /// skin so custom presets get the right arm.
        /// </summary>
        private static bool Slim()
        {
            // Layout coordinates are scaled by texel and clamped to the skin, and the row index is
            // flipped because skin is stored bottom first. Any opaque texel in this block means a
            // wide arm.
            for (int v = 20; v < 32; v++)
                for (int u = 54; u < 56; u++)
                {
                    int x = Mathf.Min(skinW - 1, (int)(u * texel));
                    int y = skinH - 1 - Mathf.Min(skinH - 1, (int)(v * texel));
                    if (skin[y * skinW + x].a != 0) return false;
                }
            return true;
        }

        /// <summary>x left, y up, z forward (units = pixels/16).</summary>
        private static void Add(string name, float u, float v, float x, float y, float z, float w, float h, float d, float g, float px, float py, float pz)
        {
            // Builds one box part. Each face reads its panel of the standard unfolded box layout,
            // starting at u, v.
            var part = new Part { name = name, pivot = new Vector3(px, py, pz) };
            void F(Vector3 a, Vector3 b, Vector3 c, Vector3 e, Vector2 ua, Vector2 ub, Vector2 uc, Vector2 ue, Vector3 n)
            { part.faces.Add(new Face { p = new[] { a, b, c, e }, uv = new[] { ua, ub, uc, ue }, n = n }); }
            // g pushes each side of the box out by g; the UV panels keep their size.
            float x0 = x - g, y0 = y - g, z0 = z - g;
            float x1 = x + w + g, y1 = y + h + g, z1 = z + d + g;
            // faces in -y,+y,-z,-x,+x,+z order, each reading its panel of the
            // skin layout
            F(new Vector3(x0, y0, z1), new Vector3(x1, y0, z1), new Vector3(x1, y0, z0), new Vector3(x0, y0, z0), new Vector2(u + d, v), new Vector2(u + d + w, v), new Vector2(u + d + w, v + d), new Vector2(u + d, v + d), Vector3.down);
            F(new Vector3(x0, y1, z0), new Vector3(x1, y1, z0), new Vector3(x1, y1, z1), new Vector3(x0, y1, z1), new Vector2(u + d + w, v), new Vector2(u + d + 2 * w, v), new Vector2(u + d + 2 * w, v + d), new Vector2(u + d + w, v + d), Vector3.up);
            // For the head, with u = v = 0 and w = h = d = 8, this -z face samples layout u 8..16
            // and v 8..16.
            F(new Vector3(x0, y0, z0), new Vector3(x1, y0, z0), new Vector3(x1, y1, z0), new Vector3(x0, y1, z0), new Vector2(u + d, v + d), new Vector2(u + d + w, v + d), new Vector2(u + d + w, v + d + h), new Vector2(u + d, v + d + h), Vector3.back);
            F(new Vector3(x0, y0, z1), new Vector3(x0, y0, z0), new Vector3(x0, y1, z0), new Vector3(x0, y1, z1), new Vector2(u, v + d), new Vector2(u + d, v + d), new Vector2(u + d, v + d + h), new Vector2(u, v + d + h), Vector3.left);
            F(new Vector3(x1, y0, z0), new Vector3(x1, y0, z1), new Vector3(x1, y1, z1), new Vector3(x1, y1, z0), new Vector2(u + d + w, v + d), new Vector2(u + 2 * d + w, v + d), new Vector2(u + 2 * d + w, v + d + h), new Vector2(u + d + w, v + d + h), Vector3.right);
            F(new Vector3(x1, y0, z1), new Vector3(x0, y0, z1), new Vector3(x0, y1, z1), new Vector3(x1, y1, z1), new Vector2(u + 2 * d + w, v + d), new Vector2(u + 2 * d + 2 * w, v + d), new Vector2(u + 2 * d + 2 * w, v + d + h), new Vector2(u + 2 * d + w, v + d + h), Vector3.forward);
            parts.Add(part);
        }

        // ------------------------------------------------------------------
        // rasterizer
        // ------------------------------------------------------------------
        private static Matrix4x4 T(float x, float y, float z) { return Matrix4x4.Translate(new Vector3(x, y, z)); }
        private static Matrix4x4 S(float x, float y, float z) { return Matrix4x4.Scale(new Vector3(x, y, z)); }
        /// <summary>
        /// Angles are in radians. Products apply right to left, so in a chain ending RZ * RY * RX
        /// the X rotation acts first.
        /// </summary>
        private static Matrix4x4 RX(float a) { float c = Mathf.Cos(a), s = Mathf.Sin(a); var m = Matrix4x4.identity; m.m11 = c; m.m12 = -s; m.m21 = s; m.m22 = c; return m; }
        private static Matrix4x4 RY(float a) { float c = Mathf.Cos(a), s = Mathf.Sin(a); var m = Matrix4x4.identity; m.m00 = c; m.m02 = s; m.m20 = -s; m.m22 = c; return m; }
        private static Matrix4x4 RZ(float a) { float c = Mathf.Cos(a), s = Mathf.Sin(a); var m = Matrix4x4.identity; m.m00 = c; m.m01 = -s; m.m10 = s; m.m11 = c; return m; }

        /// <summary>Render into a px*49 x px*70 texture. Returns null until the skin and model are ready.</summary>
        internal static Texture2D Render(int px, float mouseX, float mouseY, float ageTicks)
        {
            // Returns null while there is no skin, and also while a model parse is still running.
            if (skin == null || !Ready(false)) return null;
            int W = 49 * px, H = 70 * px;
            // The animation advances in whole ticks, so a fractional age between ticks can reuse
            // the cached frame.
            int tick = Mathf.FloorToInt(ageTicks);
            // every paint site polls every frame: same inputs as last frame,
            // same texture
            if (target != null && px == lastPx && tick == lastTick && Mathf.Abs(mouseX - lastMx) < 0.25f && Mathf.Abs(mouseY - lastMy) < 0.25f)
                return target;
            // otherwise re-render at most 30 times a second
            if (target != null && px == lastPx && Time.unscaledTime - lastAt < (1f / 30f)) return target;
            // The inputs are recorded before drawing, and these are the values the two early
            // returns above compare against.
            lastAt = Time.unscaledTime; lastPx = px; lastTick = tick;
            lastMx = mouseX; lastMy = mouseY;
            // The poses are computed from the floored tick, so they match the frame that was
            // cached.
            ageTicks = tick;
            // A new size replaces the texture and both buffers, and the old texture is destroyed.
            if (target == null || target.width != W || target.height != H)
            {
                if (target != null) UnityEngine.Object.Destroy(target);
                target = new Texture2D(W, H, TextureFormat.RGBA32, false);
                target.filterMode = FilterMode.Point;
                target.wrapMode = TextureWrapMode.Clamp;
                buf = new Color32[W * H];
                zbuf = new float[W * H];
            }
            // The image starts transparent. Depth starts at negative infinity because Tri keeps
            // the larger z as nearer.
            for (int i = 0; i < buf.Length; i++) { buf[i] = new Color32(0, 0, 0, 0); zbuf[i] = float.NegativeInfinity; }

            // camera: the mouse offset from the model's centre turns body and head
            float renderX = 24.5f, renderY = -125 + 160;
            // For example, with mouseX 64.5, (24.5 - 64.5) / 40 = -1 and atan gives about -0.785.
            // bodyRot is then about 164.3, headRotY about 148.6, and the head turns about -15.7
            // degrees relative to the body.
            float yR = Mathf.Atan((renderX - mouseX) / 40f);
            float xR = Mathf.Atan((renderY - mouseY) / 40f);
            float bodyRot = 180 + yR * 20f;
            float headRotY = 180 + yR * (180 / 4.5f);
            float headRotX = -xR * 20f;
            // The head's yaw is relative to the body, because the body yaw is already part of the
            // world transform.
            float yawRad = (headRotY - bodyRot) * Mathf.Deg2Rad;
            float pitchRad = headRotX * Mathf.Deg2Rad;

            // turned to face the viewer, tilted with the mouse
            Matrix4x4 createHead = RZ(Mathf.PI) * RX((xR * 20f) * Mathf.Deg2Rad);

            // projection: placement and scale on the texture
            Matrix4x4 projection = T(renderX * px, renderY * px, 50) * S(30 * px, 30 * px, -30 * px) * T(0, 0.9625f, 0) * createHead;

            // character world transform: body yaw, flip, scale, moved down
            Matrix4x4 model = RY((180 - bodyRot) * Mathf.Deg2Rad) * S(-1, -1, 1) * S(0.9375f, 0.9375f, 0.9375f) * T(0, -1.501f, 0);

            // idle arm swing
            float armIdle = Mathf.Sin(ageTicks * 0.067f) * 0.05f;
            // armIdle swings about ±0.05 radians. armSwing adds 0.05 to the cosine term, so it
            // stays within 0..0.1 and the arms only ever tilt outward.
            float armSwing = Mathf.Cos(ageTicks * 0.09f) * 0.05f + 0.05f;

            // pose layers override the vanilla pose wholesale and sway the
            // tentacles on their own
            bool pillarPose = modelPillar, stormPose = modelStorm;
            // Storm takes precedence over pillar. When neither is set, st stays default and is not
            // used in the switch.
            DungeonWorld.PlayedPose st = stormPose ? DungeonWorld.StormPlayed(ageTicks, 0, 0, -1, 0)
                : (pillarPose ? DungeonWorld.PillarPlayed(ageTicks, 0, 0, -1, 0) : default);
            // The storm model is drawn through the same pose branch as the pillar.
            pillarPose |= stormPose;
            Matrix4x4 pose = pillarPose ? RZ(st.roll) * RY(st.twist) * RX(st.lean) : Matrix4x4.identity;
            Vector3 pivot = Vector3.zero;
            // The pose turns about the height of the part named right_leg, centred in x and z. If
            // there is no such part, the pivot stays at the origin.
            if (pillarPose) foreach (var r in parts) if (r.name == "right_leg") pivot = new Vector3(0, r.pivot.y, 0);

            foreach (var p in parts)
            {
                float rx = 0, ry = 0, rz = 0;
                Vector3 lp = p.pivot;
                if (pillarPose)
                {
                    switch (p.name)
                    {
                        // Head parts take the mouse pitch and yaw plus the pose's own head
                        // rotation.
                        case "head": case "eye_main": case "pupil_main":
                            rx = pitchRad + st.headX; ry = yawRad + st.headY; rz = st.headZ; break;
                        // the side head follows the mouse more weakly
                        case "eye_side": case "pupil_side": case "side_head":
                            rx = pitchRad * 0.8f + st.headX + st.sideX;
                            ry = yawRad * 0.7f + st.headY + st.sideY;
                            rz = st.headZ + st.sideZ; break;
                        case "right_arm":
                            rx = st.rArmX + armIdle; rz = st.rArmZ + armSwing; break;
                        case "left_arm":
                            rx = st.lArmX - armIdle; rz = st.lArmZ - armSwing; break;
                        case "right_leg": rz = st.rLegZ; break;
                        case "left_leg": rz = st.lLegZ; break;
                        default:
                            rx = st.lean; ry = st.twist; rz = st.roll;
                            // Tentacles add their own sway on top of the whole-body lean, twist
                            // and roll.
                            if (p.tentacle) { DungeonWorld.TentacleSway(p.name, ageTicks, 0, 0, out float xs, out float zs); rx += xs; rz += zs; }
                            break;
                    }
                    // everything but the legs turns with the pose around the
                    // right leg's height and takes the pose's drop
                    if (!p.leg) lp = pivot + pose.MultiplyVector(lp - pivot) + new Vector3(0, st.drop, 0);
                    // Pivots are in model pixels and the matrices in blocks, hence the division by
                    // 16.
                    Matrix4x4 Mp = projection * model * T(lp.x / 16f, lp.y / 16f, lp.z / 16f) * RZ(rz) * RY(ry) * RX(rx);
                    DrawPart(p, Mp, W, H);
                    continue;
                }
                // Without a pose layer, only the head and hat follow the mouse and only the arms
                // and sleeves swing; every other part keeps the base transform.
                if (p.name == "head" || p.name == "hat") { rx = pitchRad; ry = yawRad; }
                else if (p.name == "right_arm" || p.name == "right_sleeve") { rx = armIdle; rz = armSwing; }
                else if (p.name == "left_arm" || p.name == "left_sleeve") { rx = -armIdle; rz = -armSwing; }
                Matrix4x4 M = projection * model * T(p.pivot.x / 16f, p.pivot.y / 16f, p.pivot.z / 16f) * RZ(rz) * RY(ry) * RX(rx);
                DrawPart(p, M, W, H);
            }
            // The whole buffer is uploaded each time, and Apply(false) skips building mipmaps.
            target.SetPixels32(buf);
            target.Apply(false);
            return target;
        }

        /// <summary>
        /// A scratch array shared by each face that DrawPart transforms, overwritten per face to
        /// avoid allocating.
        /// </summary>
        private static readonly Vector3[] P = new Vector3[4];
        private static void DrawPart(Part part, Matrix4x4 M, int W, int H)
        {
            foreach (Face f in part.faces)
            {
                // Corners are divided by 16 to go from model pixels to the blocks the matrices
                // work in.
                for (int i = 0; i < 4; i++) P[i] = M.MultiplyPoint3x4(f.p[i] / 16f);
                Vector3 n = M.MultiplyVector(f.n).normalized;
                // A face whose transformed normal has no positive z faces away from the viewer.
                // The small margin also drops faces seen edge-on.
                if (n.z <= 1e-4f) continue;
                // The light is a 0.4 ambient term plus two clamped lights, capped at 1. A normal
                // of (0, 0, 1) gets about 0.70 from L0 and 0 from L1, so lit is about 0.82.
                float lit = Mathf.Min(1f, 0.4f + 0.6f * (Mathf.Max(0f, Vector3.Dot(n, L0)) + Mathf.Max(0f, Vector3.Dot(n, L1))));
                // A quad is split along its 0-2 diagonal into two triangles that share its shade.
                Tri(P[0], P[1], P[2], f.uv[0], f.uv[1], f.uv[2], lit, W, H);
                Tri(P[0], P[2], P[3], f.uv[0], f.uv[2], f.uv[3], lit, W, H);
            }
        }

        private static readonly Vector3 L0 = new Vector3(0.2f, -1f, 1f).normalized;
        private static readonly Vector3 L1 = new Vector3(-0.2f, -1f, 0f).normalized;

        /// <summary>
        /// Fills one screen-space triangle using barycentric weights. The weights are stepped along
        /// each row, and depth and UV are interpolated with them.
        /// </summary>
        private static void Tri(Vector3 a, Vector3 b, Vector3 c, Vector2 ua, Vector2 ub, Vector2 uc, float lit, int W, int H)
        {
            // den is twice the signed area. At zero area, as with the repeated corner of a JSON
            // triangle, the triangle is skipped.
            float den = (b.y - c.y) * (a.x - c.x) + (c.x - b.x) * (a.y - c.y);
            if (Mathf.Abs(den) < 1e-9f) return;
            float inv = 1f / den;
            // The bounding box is clamped to the image, so a triangle fully off-screen ends in the
            // check below.
            int minX = Mathf.Max(Mathf.FloorToInt(Mathf.Min(a.x, Mathf.Min(b.x, c.x))), 0);
            int maxX = Mathf.Min(Mathf.CeilToInt(Mathf.Max(a.x, Mathf.Max(b.x, c.x))), W - 1);
            int minY = Mathf.Max(Mathf.FloorToInt(Mathf.Min(a.y, Mathf.Min(b.y, c.y))), 0);
            int maxY = Mathf.Min(Mathf.CeilToInt(Mathf.Max(a.y, Mathf.Max(b.y, c.y))), H - 1);
            if (minX > maxX || minY > maxY) return;
            // With these coefficients, wa = nA*x + nB*y + nC is a's weight and wb the matching sum
            // is b's. c's weight is what remains of 1.
            float nA = (b.y - c.y) * inv, nB = (c.x - b.x) * inv;
            float mA = (c.y - a.y) * inv, mB = (a.x - c.x) * inv;
            float nC = -(nA * c.x + nB * c.y), mC = -(mA * c.x + mB * c.y);
            float zA = a.z - c.z, zB = b.z - c.z;
            float duX = ua.x - uc.x, dvX = ub.x - uc.x, duY = ua.y - uc.y, dvY = ub.y - uc.y;
            // texel lookup truncates, sampling at pixel centres
            byte r = 0, g = 0, b8 = 0;
            for (int yy = minY; yy <= maxY; yy++)
            {
                float cy = yy + 0.5f;
                // The weights are taken at pixel centres; the inner loop adds nA and mA for each
                // step in x.
                float wa = nA * (minX + 0.5f) + nB * cy + nC;
                float wb = mA * (minX + 0.5f) + mB * cy + mC;
                // yy counts from the top of the image, while SetPixels32 rows start at the bottom,
                // so the row is flipped.
                int row = (H - 1 - yy) * W;
                for (int xx = minX; xx <= maxX; xx++, wa += nA, wb += mA)
                {
                    float wc = 1f - wa - wb;
                    // A negative weight means the pixel centre is outside the triangle. Since the
                    // weights are signed by den, either winding passes.
                    if (wa < 0 || wb < 0 || wc < 0) continue;
                    int i = row + xx;
                    float z = c.z + wa * zA + wb * zB;
                    // Only strictly nearer fragments win, so on equal depth whatever was drawn
                    // first stays.
                    if (z <= zbuf[i]) continue;
                    // The interpolated UV is scaled to skin pixels and truncated, then clamped to
                    // the skin's edges.
                    int u = (int)((uc.x + wa * duX + wb * dvX) * texel);
                    int v = (int)((uc.y + wa * duY + wb * dvY) * texel);
                    if (u < 0) u = 0; else if (u >= skinW) u = skinW - 1;
                    if (v < 0) v = 0; else if (v >= skinH) v = skinH - 1;
                    Color32 tx = skin[(skinH - 1 - v) * skinW + u];
                    // Pixels below the alpha cut neither colour the image nor write depth, so
                    // parts behind them stay visible.
                    if (tx.a < 25) continue;     // alphaTest 0.1
                    zbuf[i] = z;
                    // The colour is darkened by lit and written fully opaque, so the skin's
                    // partial alpha is not kept.
                    r = (byte)(tx.r * lit); g = (byte)(tx.g * lit); b8 = (byte)(tx.b * lit);
                    buf[i] = new Color32(r, g, b8, 255);
                }
            }
        }
    }
}
