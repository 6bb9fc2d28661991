/*
 * Builds the dungeon character's rendered body and the outline that shows it through blocks.
 * BuildBody turns the chosen skin's faces into one mesh per part, using cached climber or glowing
 * storm materials, and adds an outline hull to each part that is not a pupil. The hull pairs a
 * stencil mask with a larger shell that draws only outside the mask and only behind nearer
 * geometry. Each frame ShowOutline samples 35 points on the body, ray-marches from each toward the
 * camera through the block grid, and fades the outline by the share of points that are blocked.
 * Quad, Box and Px16 add textured faces to per-material vertex lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using Rewired;
using TMPro;
using Newtonsoft.Json.Linq;

namespace HerobrineNotRemoved
{
    public partial class DungeonWorld : MonoBehaviour
    {
        // Witheromeo's body and eyes: the climber material with the glow
        // sheet as its emission.
        static bool StormMats(Material climber)
        {
            // The cached pair is reused only while it was built from a material with the same main
            // texture; otherwise both are rebuilt.
            if (stormBody != null && stormEyes != null && climber != null && stormBody.mainTexture == climber.mainTexture) return true;
            // A failed load leaves stormGlow null, so the next call tries the file again.
            if (stormGlow == null) stormGlow = MinerPickaxe.Load(Path.Combine(HNRMenu.Dir, "characters", "witheromeo", "glow.png"));
            // A false result makes BuildBody fall back to the plain climber material.
            if (stormGlow == null || climber == null || !climber.HasProperty("_EmissionColor")) return false;
            // Lit copies the climber material, so its shader and textures carry over, and adds the
            // glow sheet as emission scaled by k: 0.6 for the body and 1.15 for the brighter eyes.
            Material Lit(string name, float k)
            {
                var m = new Material(climber) { name = name };
                m.EnableKeyword("_EMISSION");
                m.SetTexture("_EmissionMap", stormGlow);
                m.SetColor("_EmissionColor", Color.white * k);
                // Setting the flags to None keeps the emission out of global illumination.
                m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
                return m;
            }
            stormBody = Lit("hnr_dungeon_witheromeo_body", 0.6f);
            stormEyes = Lit("hnr_dungeon_witheromeo_eyes", 1.15f);
            return true;
        }

        // One climber material per skin texture.
        static Material ClimberMat(Texture2D tex)
        {
            if (tex == null) return null;
            // A cached material that has since been destroyed compares equal to null, so it is
            // rebuilt.
            if (climberMats.TryGetValue(tex, out Material m) && m != null) return m;
            m = new Material(Mat(tex)) { name = "hnr_dungeon_climber_" + tex.name, renderQueue = ClimberQueue };
            climberMats[tex] = m;
            return m;
        }

        // The stencil mask and the outline drawn outside it. Builds them once;
        // returns false if that failed.
        static bool OutlineMats()
        {
            if (outlineMat != null && hiddenMat != null) return true;
            // Once a build has failed, later calls return false without retrying or logging again.
            if (outlineTried) return false;
            outlineTried = true;
            var shader = Shader.Find("UI/Default");
            if (shader == null) { Plugin.Log.LogWarning("[dungeon] no UI shader: no outline"); return false; }
            // Mask pass: the stencil test always passes and writes 1, colour mask 0 draws nothing
            // visible, and z-test Always marks the body even where blocks cover it.
            hiddenMat = Stencil(shader, "hnr_dungeon_mark", HiddenQueue, CompareFunction.Always, StencilOp.Replace, 0, CompareFunction.Always);
            // Outline pass: it draws only where the stencil is not 1 (outside the mask), writes
            // all four channels (15 = RGBA), and uses z-test Greater, so it shows only where
            // something nearer covers it.
            outlineMat = Stencil(shader, "hnr_dungeon_outline", OutlineQueue, CompareFunction.NotEqual, StencilOp.Keep, 15, CompareFunction.Greater);
            return true;
        }

        /// <summary>
        /// The stencil reference is always 1 with full read and write masks; the enums are passed
        /// as floats because material properties are floats.
        /// </summary>
        static Material Stencil(Shader sh, string name, int queue, CompareFunction comp, StencilOp op, int colorMask, CompareFunction zTest)
        {
            var m = new Material(sh) { name = name, renderQueue = queue, color = Color.white };
            m.SetFloat("_Stencil", 1);
            m.SetFloat("_StencilComp", (float)comp);
            m.SetFloat("_StencilOp", (float)op);
            m.SetFloat("_StencilReadMask", 255);
            m.SetFloat("_StencilWriteMask", 255);
            m.SetFloat("_ColorMask", colorMask);
            m.SetFloat("unity_GUIZTestMode", (float)zTest);
            return m;
        }

        // The same mesh drawn twice: once as the stencil mask and once grown
        // by `thick` on each side, so only the rim outside the mask shows.
        void Hull(Transform of, Mesh mesh, float thick, bool lift)
        {
            if (mesh == null || !OutlineMats()) return;
            // Renderers whose objects were destroyed are pruned before new ones are added.
            outlines.RemoveAll(r => r == null);
            var b = mesh.bounds;
            var grow = Vector3.one;
            // Each axis grows by thick on both sides. A size of 0.5 with thick 0.05 gives 0.6 /
            // 0.5 = 1.2. Flat axes keep a factor of 1 to avoid dividing by zero.
            for (int i = 0; i < 3; i++) if (b.size[i] > 1e-4f) grow[i] = (b.size[i] + 2f * thick) / b.size[i];
            for (int p = 0; p < 2; p++)
            {
                var go = new GameObject(p == 0 ? "Hidden" : "Outline") { layer = layer };
                go.transform.SetParent(of, false);
                // With centre (0,1,0) and grow 1.2 the offset is (0,-0.2,0), and the scaled centre
                // 1.2 - 0.2 lands back at 1.
                if (p == 1)
                {
                    // Scaling about the mesh origin would shift the shell, so
                    // the pivot is put on the mesh centre.
                    go.transform.localPosition = b.center - Vector3.Scale(b.center, grow) + (lift ? Vector3.up * thick : Vector3.zero);
                    go.transform.localScale = grow;
                }
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var rend = go.AddComponent<MeshRenderer>();
                rend.sharedMaterial = p == 0 ? hiddenMat : outlineMat;
                rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                rend.receiveShadows = false;
                // New renderers follow the current visibility, so a body rebuilt mid-fade matches
                // the rest.
                rend.enabled = outlineOn;
                outlines.Add(rend);
            }
        }

        // The share of 35 points on the body whose line to the camera crosses a block.
        float HiddenShare()
        {
            // The camera is moved into this object's local space, the same space as pos and the
            // cell grid.
            var eye = transform.InverseTransformPoint(cam.transform.position);
            var to = eye - pos; to.y = 0;
            // `along` is the horizontal direction across the view. When the camera is directly
            // above or below, it falls back to right.
            var along = to.sqrMagnitude > 1e-4f ? Vector3.Cross(Vector3.up, to.normalized) : Vector3.right;
            float half = Half * 0.85f, top = Height;
            int unseen = 0;
            for (int w = 0; w < 35; w++)
            {
                // w % 5 gives five columns and w / 5 gives seven rows (0–6). For w = 12 that is
                // the middle column at row 2, a third of the way from WinCrumbleEach to top -
                // WinCrumbleEach.
                var o = pos + along * Mathf.Lerp(-half, half, w % 5 / 4f) + Vector3.up * Mathf.Lerp(WinCrumbleEach, top - WinCrumbleEach, w / 5 / 6f);
                // A sample at the camera is skipped but still counts in the 35, so it reads as
                // seen.
                var d = eye - o; float len = d.magnitude; if (len < 1e-3f) continue;
                d /= len;
                if (Hides(o, d, WinCrumbleEach, len)) unseen++;
            }
            return unseen / 35f;
        }

        /// <summary>
        /// Steps through unit grid cells along o + d·t for t from a to b, visiting cells in ray
        /// order; returns true at the first cell whose solid boxes the segment touches.
        /// </summary>
        bool Hides(Vector3 o, Vector3 d, float a, float b)
        {
            var at = o + d * a;
            var c = Vector3Int.FloorToInt(at);
            // A zero component gets step -1, but its MaxValue crossing distance means that axis is
            // never stepped.
            int sx = d.x > 0 ? 1 : -1, sy = d.y > 0 ? 1 : -1, sz = d.z > 0 ? 1 : -1;
            // tx is the ray length needed to cross one cell on x; for d.x = 0.5 it is 2.
            float tx = Mathf.Abs(d.x) > 1e-7f ? Mathf.Abs(1f / d.x) : float.MaxValue;
            float ty = Mathf.Abs(d.y) > 1e-7f ? Mathf.Abs(1f / d.y) : float.MaxValue;
            float tz = Mathf.Abs(d.z) > 1e-7f ? Mathf.Abs(1f / d.z) : float.MaxValue;
            // The first cell crossing on each axis, counted from distance a.
            float nx = tx == float.MaxValue ? float.MaxValue : a + (sx > 0 ? c.x + 1 - at.x : at.x - c.x) * tx;
            float ny = ty == float.MaxValue ? float.MaxValue : a + (sy > 0 ? c.y + 1 - at.y : at.y - c.y) * ty;
            float nz = tz == float.MaxValue ? float.MaxValue : a + (sz > 0 ? c.z + 1 - at.z : at.z - c.z) * tz;
            // Each pass tests the stretch [s, e] inside cell c, then steps across the nearest
            // boundary; ties go to x, then y, then z.
            for (float s = a; s < b; )
            {
                float e = Mathf.Min(new[] { nx, Mathf.Min(ny, nz), b });
                // A rising ray at or above topY cannot come back down into blocks, so the march
                // stops early.
                if (c.y >= topY && sy > 0) return false;
                // Cells that are missing or listed in cut never block.
                if (c.y < topY && cells.TryGetValue(c, out var cell) && !cut.Contains(c) && Crossed(cell, o - c, d, s, e)) return true;
                s = e;
                if (nx <= ny && nx <= nz) { c.x += sx; nx += tx; }
                else if (ny <= nz) { c.y += sy; ny += ty; }
                else { c.z += sz; nz += tz; }
            }
            return false;
        }

        /// <summary>
        /// o is already relative to the cell's corner, so the boxes are in cell-local units, and
        /// the test is limited to the stretch t0–t1.
        /// </summary>
        static bool Crossed(Cell c, Vector3 o, Vector3 d, float t0, float t1)
        {
            // The cached boxes are keyed by the reference identity of id and state and are rebuilt
            // when either object is replaced.
            if (!ReferenceEquals(c.boxesId, c.id) || !ReferenceEquals(c.boxesState, c.state) || c.boxes == null)
            {
                c.boxes = OutlineOf(c); c.boxesId = c.id; c.boxesState = c.state;
            }
            // A full cell stops any ray that reaches it.
            var set = c.boxes;
            if (ReferenceEquals(set, FullBox)) return true;
            // Slab test: each axis narrows [t, u] to where the ray is inside that box's slab. If t
            // passes u, that box is missed.
            for (int k = 0; k < set.Length; k++)
            {
                float t = t0, u = t1;
                bool miss = false;
                for (int i = 0; i < 3 && !miss; i++)
                {
                    float lo = set[k].min[i], hi = set[k].max[i];
                    // On an axis parallel to the ray, the box can be hit only if the origin
                    // already lies inside that slab.
                    if (Mathf.Abs(d[i]) < 1e-7f) { if (o[i] < lo || o[i] > hi) miss = true; continue; }
                    float g = (lo - o[i]) / d[i], h = (hi - o[i]) / d[i];
                    if (g > h) { float s = h; h = g; g = s; }
                    if (g > t) t = g;
                    if (h < u) u = h;
                    miss = t > u;
                }
                if (!miss) return true;
            }
            return false;
        }

        // The outline fades in once a quarter of the body is hidden, and
        // fades out once less than 15% is.
        void ShowOutline(float dt)
        {
            float share = HiddenShare();
            // With hysteresis, a share of 0.2 keeps an outline that is already showing but does
            // not start one.
            bool go = outlineFade > 0 ? share >= 0.15f : share >= 0.25f;
            // Fading from 0 to 1 takes 0.125 s; fading back out takes 0.2 s.
            outlineFade = Mathf.MoveTowards(outlineFade, go ? 1f : 0f, dt * (go ? 8f : 5f));
            if (outlineMat != null) outlineMat.color = new Color(1f, 1f, 1f, outlineFade);
            bool want = outlineFade > 0;
            // Renderers are toggled only when the fade crosses zero; in between, only the alpha
            // changes.
            if (want == outlineOn) return;
            outlineOn = want;
            outlines.RemoveAll(r => r == null);
            foreach (var r in outlines) r.enabled = want;
        }

        static Texture2D Tex(string name)
        {
            // The texture is loaded again if the cached one was destroyed or the earlier load
            // failed.
            if (!texs.TryGetValue(name, out Texture2D t) || t == null)
                texs[name] = t = MinerPickaxe.Load(Path.Combine(EndPortalFX.Dir, name + ".png"));
            return t;
        }

        // One quad centred on c facing n, w and h its half sizes across and along `up`.
        void Quad(Material m, Vector3 c, Vector3 n, Vector3 up, float w, float h, Rect uvr)
        {
            if (m == null) return;
            // Faces that share a material collect in the same Sheet lists.
            if (!sheets.TryGetValue(m, out var sh)) sheets[m] = sh = new Sheet();
            // The corners run bottom-left, bottom-right, top-right, top-left relative to right and
            // side, matching the uv corners below.
            var right = Vector3.Cross(n, up) * w; var side = up * h;
            int b = sh.v.Count;
            sh.v.Add(c - right - side); sh.v.Add(c + right - side);
            sh.v.Add(c + right + side); sh.v.Add(c - right + side);
            sh.uv.Add(new Vector2(uvr.xMin, uvr.yMin)); sh.uv.Add(new Vector2(uvr.xMax, uvr.yMin));
            sh.uv.Add(new Vector2(uvr.xMax, uvr.yMax)); sh.uv.Add(new Vector2(uvr.xMin, uvr.yMax));
            for (int i = 0; i < 4; i++) sh.n.Add(n);
            // The winding comes from where the face points, so a direction can't be wound the wrong way.
            if (Vector3.Dot(Vector3.Cross(sh.v[b + 1] - sh.v[b], sh.v[b + 2] - sh.v[b]), n) < 0)
                sh.t.AddRange(new[] { b, b + 2, b + 1, b, b + 3, b + 2 });
            else
                sh.t.AddRange(new[] { b, b + 1, b + 2, b, b + 2, b + 3 });
        }

        /// <summary>
        /// face(i) returns a material and uv rectangle for side i, or null to leave that side out.
        /// </summary>
        void Box(Vector3 min, Vector3 max, Func<int, (Material, Rect)?> face)
        {
            var ct = (min + max) * 0.5f; var h = (max - min) * 0.5f;
            for (int i = 0; i < 6; i++)
            {
                var f = face(i); if (f == null) continue;
                // Sides 2 and 3 use world forward as their up and take their sizes from x and z;
                // sides 0 and 1 span z, 4 and 5 span x, and both use y as height.
                var n = Dirs[i]; bool x = i == 2 || i == 3;
                var up = x ? Vector3.forward : Vector3.up;
                float w = x ? h.x : i < 2 ? h.z : h.x, hgt = x ? h.z : h.y;
                // Scale(n, h) pushes the quad's centre out from the box centre by the half size
                // along n.
                Quad(f.Value.Item1, ct + Vector3.Scale(n, h), n, up, w, hgt, f.Value.Item2);
            }
        }

        // A uv rectangle in pixels, top-left origin as the sheets are written.
        static Rect Px16(float u, float v, float w, float h) => new Rect(u / 16f, 1 - (v + h) / 16f, w / 16f, h / 16f);

        // A flat shadow quad on the stage.
        void BuildShadow()
        {
            var img = Tex("shadow");
            // Queue 2990 draws it just before Unity's default transparent queue (3000).
            shadowMat = new Material(Shader.Find("Sprites/Default")) { name = "hnr_dungeon_shadow", mainTexture = img, renderQueue = 2990 };
            var sm = new Mesh { name = "hnr_dungeon_shadow" };
            // A unit quad on the XZ plane centred on the origin, later scaled by StormWide.
            sm.vertices = new Vector3[] { new Vector3(-0.5f, 0, -0.5f), new Vector3(0.5f, 0, -0.5f), new Vector3(0.5f, 0, 0.5f), new Vector3(-0.5f, 0, 0.5f) };
            sm.uv = new Vector2[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
            sm.triangles = new int[] { 0, 2, 1, 0, 3, 2 };
            sm.RecalculateBounds();
            var go = new GameObject("Shadow");
            go.transform.SetParent(stage, false);
            go.transform.localScale = Vector3.one * StormWide;
            go.AddComponent<MeshFilter>().sharedMesh = sm;
            go.AddComponent<MeshRenderer>().sharedMaterial = shadowMat;
            shadow = go.transform;
        }

        // The chosen character's body as one mesh per steve part, with its
        // hands, sizes and tentacles.
        void BuildBody(ENT_Player pl)
        {
            // The previous model, its meshes and all per-part lookups are cleared first, so a
            // rebuild starts empty.
            if (model != null) Destroy(model.gameObject);
            foreach (var m in bodyMeshes) if (m != null) Destroy(m);
            bodyMeshes.Clear();
            parts.Clear(); partLooks.Clear(); pupils.Clear(); tentacles.Clear();
            armR = armL = armUR = armUL = null;
            Drop(ref heldR); Drop(ref heldL); Drop(ref heldUR); Drop(ref heldUL);
            model = new GameObject("Model").transform;
            model.SetParent(rig, false);
            storm = Witheromeo.Is(pl);
            // storm implies played, and thing is set only when played is false, so the two later
            // branches never both run.
            played = EndPillarBody.Is(pl) || storm;
            thing = !played && ThingChar.Is(pl);
            // The chosen scale applies to the whole model and is used below to size outlines and
            // hands.
            float grow = storm ? StormGrow : played ? PlayedGrow : thing ? 1.7142859f : 1;
            model.localScale = Vector3.one * grow;
            var skin = HNRCharacters.SkinOf(pl);
            var mdl = HNRCharacters.ModelOf(pl);
            SteveRenderer.UseSkin(skin, mdl);
            var climber = ClimberMat(skin);
            ReadSkin(skin);
            // Each arm's bounds, for its hand.
            var span = new Dictionary<string, Bounds>();
            float lo = float.MaxValue, hi = float.MinValue, floor = float.MaxValue;
            var entries = new Dictionary<string, (Transform, Sheet)>();
            foreach (var (part, pos, q, uvs, n) in SteveRenderer.Faces())
            {
                // The first face of a part creates its object, group entry and look entry; later
                // faces only add geometry.
                if (!entries.TryGetValue(part, out var e))
                {
                    var go = new GameObject(part) { layer = layer };
                    go.transform.SetParent(model, false);
                    // Parts are scaled by Px, so face coordinates stay in skin pixels.
                    go.transform.localScale = Vector3.one * Px;
                    e = (go.transform, new Sheet());
                    entries[part] = e;
                    int g = GroupOf(part);
                    parts.Add((go.transform, g, pos));
                    bool face = part == "side_head" || part.EndsWith("_side");
                    bool indexed = part.IndexOf('#') >= 0;
                    partLooks.Add((face, indexed, part));
                    // The first group-2 part becomes armR, but a part named exactly right_arm
                    // replaces it; the left arm works the same way.
                    if (g == 2 && (armR == null || part == "right_arm")) armR = go.transform;
                    if (g == 3 && (armL == null || part == "left_arm")) armL = go.transform;
                    if (g == 7 && armUR == null) armUR = go.transform;
                    if (g == 8 && armUL == null) armUL = go.transform;
                    // A pupil's plane, from its corners.
                    if (part.StartsWith("pupil_") && q.Length >= 3) pupils[go.transform] = ((q[2] - q[0]).normalized, (q[1] - q[2]).normalized, part.EndsWith("_side") ? 1 : 0);
                }
                var sh = e.Item2;
                // Each face normal is flipped before it is added.
                var outN = -n;
                // floor is the lowest vertex of any part except the hat, offset by its part
                // position; lo and hi below use body vertices without that offset.
                if (part != "hat") foreach (var v in q) floor = Mathf.Min(floor, pos.y + v.y);
                if (part == "body") foreach (var v in q) { lo = Mathf.Min(lo, v.y); hi = Mathf.Max(hi, v.y); }
                if (part == "right_arm" || part == "left_arm" || part == "right_arm_upper" || part == "left_arm_upper") foreach (var v in q)
                    { if (span.TryGetValue(part, out var b)) { b.Encapsulate(v); span[part] = b; } else span[part] = new Bounds(v, Vector3.zero); }
                Face(sh, q, uvs, outN);
            }
            foreach (var (tr, sh) in entries.Values)
            {
                var me = new Mesh { name = "hnr_dungeon_" + tr.name };
                bodyMeshes.Add(me);
                me.SetVertices(sh.v);
                me.SetNormals(sh.n);
                me.SetUVs(0, sh.uv);
                me.SetTriangles(sh.t, 0);
                me.RecalculateBounds();
                tr.gameObject.AddComponent<MeshFilter>().sharedMesh = me;
                var rend = tr.gameObject.AddComponent<MeshRenderer>();
                bool eye = tr.name.StartsWith("eye_") || tr.name.StartsWith("pupil_");
                // When StormMats fails, storm parts also get the plain climber material.
                rend.sharedMaterial = storm && StormMats(climber) ? (eye ? stormEyes : stormBody) : climber;
                rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                int gh = GroupOf(tr.name);
                // Dividing by grow stops the rim from thickening with the model's scale. Groups 4
                // and 5 raise their shell by the thickness, and pupils get no outline.
                if (!tr.name.StartsWith("pupil_")) Hull(tr, me, Outline / grow, gh == 4 || gh == 5);
            }
            // Hand bounds are passed only when a model exists; -1 marks the right side and 1 the
            // left.
            handR = HandOf(mdl != null && span.TryGetValue("right_arm", out var sr) ? sr : (Bounds?)null, -1);
            handL = HandOf(mdl != null && span.TryGetValue("left_arm", out var sl) ? sl : (Bounds?)null, 1);
            handUR = HandOf(mdl != null && span.TryGetValue("right_arm_upper", out var shr) ? shr : (Bounds?)null, -1);
            handUL = HandOf(mdl != null && span.TryGetValue("left_arm_upper", out var shl) ? shl : (Bounds?)null, 1);
            // The torso's height in steve's 12px, and the stature from the lowest face.
            bodyTop = mdl != null && hi > lo ? lo : 0;
            // A body 12 px tall gives 1, and one 24 px tall gives 2, which is clamped to 1.5.
            bodySize = mdl != null && hi > lo ? Mathf.Clamp((hi - lo) / 12f, 0.25f, 1.5f) : 1;
            // stature stays 1 unless a model's lowest face is below PillarRange.
            stature = mdl != null && floor < PillarRange ? Mathf.Clamp((PillarRange - floor) / Fov, 0.4f, 1.5f) : 1;
            half = MouseShare;
            crouchTall = 0;
            hipY = 12f;
            // The tentacles, grouped by the name before '#' and ordered by the
            // number after it, each bone with its own frame.
            var welds = new Dictionary<string, SortedDictionary<int, (Transform, Vector3)>>();
            foreach (var (tr, g, pos) in parts)
            {
                int b = tr.name.IndexOf('#');
                // Parts named like tail#2 and tail#0 join group "tail", and the sorted dictionary
                // orders them 0, then 2. A part with the same name and number replaces the earlier
                // one.
                if (g == 6 && b >= 0 && int.TryParse(tr.name.Substring(b + 1), out int l))
                {
                    string w = tr.name.Substring(0, b);
                    if (!welds.TryGetValue(w, out var m)) welds[w] = m = new SortedDictionary<int, (Transform, Vector3)>();
                    m[l] = (tr, pos);
                }
            }
            foreach (var w in welds)
            {
                var list = new List<(Transform, Vector3)>(w.Value.Values);
                var path = new List<(Transform, Vector3, Vector3, Vector3)>();
                // Each bone points toward the next one; the last bone keeps the previous
                // direction, and a lone bone points down.
                var dir = Vector3.down;
                for (int i = 0; i < list.Count; i++)
                {
                    if (i + 1 < list.Count && (list[i + 1].Item2 - list[i].Item2).sqrMagnitude > 1e-6f) dir = (list[i + 1].Item2 - list[i].Item2).normalized;
                    // When the direction is steep, the reference axis switches to right, so the
                    // cross product does not collapse toward zero.
                    var side = Vector3.Cross(dir, Mathf.Abs(dir.y) > StormWide ? Vector3.right : Vector3.up).normalized;
                    path.Add((list[i].Item1, list[i].Item2, side, Vector3.Cross(dir, side).normalized));
                }
                // The name's hash keeps only its low ten bits, mapped to a phase from 0 to 2π;
                // 1023 gives exactly 2π.
                int salt = 7; foreach (char c in w.Key) salt = salt * 31 + c;
                tentacles.Add((w.Key, (salt & 1023) / 1023f * 2f * Mathf.PI, path));
            }
            if (thing)
            {
                stature = 1.875f;
                half = Outline;
                crouchTall = StormCrouch;
                // Hand scales are divided by grow; here all four hands are adjusted, while the
                // played branch adjusts only the two lower hands.
                handR.scale /= grow; handL.scale /= grow; handUR.scale /= grow; handUL.scale /= grow;
                // hipY takes the position of the last group-4 part in parts.
                foreach (var (tr, g, pos) in parts) if (g == 4) hipY = pos.y;
            }
            if (played)
            {
                stature = (storm ? 3.5f : 2.6f) / Tall;
                half = (storm ? StormWide : PlayedWide) / 2f;
                crouchTall = storm ? StormCrouch : 1.95f;
                handR.scale /= grow; handL.scale /= grow;
                foreach (var (tr, g, pos) in parts) if (g == 4) hipY = pos.y;
            }
        }

        /// <summary>
        /// Picks one of the four hands from the held item's upper flag and its side.
        /// </summary>
        Hand HandFor(in Held h, bool left) => h.upper ? left ? handUL : handUR : left ? handL : handR;
    }
}
