/*
 * Builds the endermite's segmented body and the climber's posed body from shared skin data.
 * BuildMite turns the endermite's texture into one mesh per segment, made once and kept in a
 * static cache, then gives each call fresh segment objects posed by PoseMite. BuildBody tears down
 * the previous climber, groups SteveRenderer's faces into one mesh per part and records each
 * part's pose group, arm transforms, pupil planes and tentacle chains. It also sets hand grips and
 * body measures for Animate. ReadSkin must run before the face loop so that Face can leave out
 * fully clear quads.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HerobrineNotRemoved
{
    // Members that only the left-out edition held and that the built pieces call, copied here
    // as they were: the endermite's body from DungeonWorld.BlastsAndPuffs.2.cs, and the
    // climber's body and hand lookup from DungeonWorld.Stage.2.cs.
    public partial class DungeonWorld : MonoBehaviour
    {
        internal static Material MiteEyeMat()
        {
            // Made once. If the shader is missing it returns null and leaves the cache empty, so a
            // later call tries again.
            if (miteEyeMat == null)
            {
                var s = Shader.Find("Sprites/Default");
                if (s == null) return null;
                miteEyeMat = new Material(s) { name = "hnr_mite_eye", color = MiteEyeColor };
            }

            return miteEyeMat;
        }

        static Mesh MiteEye()
        {
            if (miteEye != null) return miteEye;
            // A 2×1 quad at z 1.12 in the head segment's pixel space, with x from -1 to 1 and y
            // from 0 down to -1.
            var v = new List<Vector3>
                { new(-1, 0, 1.12f), new(1, 0, 1.12f), new(1, -1, 1.12f), new(-1, -1, 1.12f) };
            miteEye = new Mesh { name = "hnr_mite_eye" };
            miteEye.SetVertices(v);
            miteEye.SetColors(new List<Color> { Color.white, Color.white, Color.white, Color.white });
            miteEye.SetUVs(0, new List<Vector2>
                { new(0, 0), new(1, 0), new(1, 1), new(0, 1) });
            // Both windings are listed, so the eye shows from either side without a two-sided
            // shader.
            miteEye.SetTriangles(new[] { 0, 1, 2, 0, 2, 3, 0, 2, 1, 0, 3, 2 }, 0);
            miteEye.RecalculateBounds();
            return miteEye;
        }

        internal static Texture2D MiteTex => MobTex("endermite");

        internal static Transform[] BuildMite(Transform parent, int layer, Material mat,
            Material eye = null)
        {
            var tex = MobTex("endermite");
            // With no texture or material it builds nothing and returns null, so callers must
            // check.
            if (tex == null || mat == null) return null;
            // The segment meshes and pivots are built once and shared by every endermite. Each
            // call only makes new GameObjects that point at these cached meshes.
            if (miteSegs == null)
            {
                var s = Readable(tex).GetPixels32();
                var parts = EndermiteParts();
                miteSegs = new (Mesh, Vector3)[parts.Count];
                for (var i = 0; i < parts.Count; i++)
                {
                    var sh = new Sheet();
                    foreach (var b in parts[i].boxes) MobBoxFaces(sh, b, s, tex.width, tex.height);

                    var mesh = new Mesh { name = "hnr_mite_" + parts[i].name };
                    mesh.SetVertices(sh.v);
                    mesh.SetNormals(sh.n);
                    mesh.SetUVs(0, sh.uv);
                    mesh.SetTriangles(sh.t, 0);
                    mesh.RecalculateBounds();
                    miteSegs[i] = (mesh, parts[i].pivot);
                }
            }

            var go = new GameObject("Endermite") { layer = layer };
            go.transform.SetParent(parent, false);
            // The root is scaled by 1/0.9375 (about 1.067), and each segment adds Px on top.
            go.transform.localScale = Vector3.one / 0.9375f;
            var segs = new Transform[miteSegs.Length];
            for (var i = 0; i < segs.Length; i++)
            {
                var so = new GameObject("segment" + i) { layer = layer };
                so.transform.SetParent(go.transform, false);
                so.transform.localScale = Vector3.one * Px;
                so.AddComponent<MeshFilter>().sharedMesh = miteSegs[i].Item1;
                var r = so.AddComponent<MeshRenderer>();
                r.sharedMaterial = mat;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                segs[i] = so.transform;
            }

            // Eye quad on the head segment
            if (eye != null)
            {
                var e = new GameObject("Eye") { layer = layer };
                // Parented to segs[0], so the eye moves with that segment and takes its Px scale.
                e.transform.SetParent(segs[0], false);
                e.AddComponent<MeshFilter>().sharedMesh = MiteEye();
                var r = e.AddComponent<MeshRenderer>();
                r.sharedMaterial = eye;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }

            // The segments are all placed at the origin. PoseMite with 0 puts them in their first
            // pose before the caller gets the array.
            PoseMite(segs, 0);
            return segs;
        }

        // The chosen character's body as one mesh per steve part, with its
        // hands, sizes and tentacles.
        void BuildBody(ENT_Player pl)
        {
            // Destroying the old model and meshes here means a second In does not leak the
            // previous body's meshes.
            if (model != null) Destroy(model.gameObject);
            foreach (var m in bodyMeshes) if (m != null) Destroy(m);
            bodyMeshes.Clear();
            parts.Clear(); partLooks.Clear(); pupils.Clear(); tentacles.Clear();
            armR = armL = armUR = armUL = null;
            Drop(ref heldR); Drop(ref heldL); Drop(ref heldUR); Drop(ref heldUL);
            model = new GameObject("Model").transform;
            model.SetParent(rig, false);
            storm = Witheromeo.Is(pl);
            // storm also makes played true, and thing is only tested when played is false, so at
            // most one of the thing and played branches below applies.
            played = EndPillarBody.Is(pl) || storm;
            thing = !played && ThingChar.Is(pl);
            float grow = storm ? StormGrow : played ? PlayedGrow : thing ? 1.7142859f : 1;
            model.localScale = Vector3.one * grow;
            var skin = HNRCharacters.SkinOf(pl);
            var mdl = HNRCharacters.ModelOf(pl);
            SteveRenderer.UseSkin(skin, mdl);
            var climber = ClimberMat(skin);
            // Must run before the Faces loop: Face reads these pixels to leave out quads that are
            // fully clear.
            ReadSkin(skin);
            // Each arm's bounds, for its hand.
            var span = new Dictionary<string, Bounds>();
            float lo = float.MaxValue, hi = float.MinValue, floor = float.MaxValue;
            var entries = new Dictionary<string, (Transform, Sheet)>();
            // Several faces share a part name. The first face of a part creates its object and
            // records its group and place in parts; later faces only add quads to the same Sheet.
            foreach (var (part, pos, q, uvs, n) in SteveRenderer.Faces())
            {
                if (!entries.TryGetValue(part, out var e))
                {
                    var go = new GameObject(part) { layer = layer };
                    go.transform.SetParent(model, false);
                    go.transform.localScale = Vector3.one * Px;
                    e = (go.transform, new Sheet());
                    entries[part] = e;
                    int g = GroupOf(part);
                    parts.Add((go.transform, g, pos));
                    bool face = part == "side_head" || part.EndsWith("_side");
                    bool indexed = part.IndexOf('#') >= 0;
                    partLooks.Add((face, indexed, part));
                    // An arm group's first part becomes the arm, but a part named exactly
                    // right_arm or left_arm always takes over. The upper arms keep only the first
                    // one.
                    if (g == SlotHoldR && (armR == null || part == "right_arm")) armR = go.transform;
                    if (g == SlotHoldL && (armL == null || part == "left_arm")) armL = go.transform;
                    if (g == SlotHoldUR && armUR == null) armUR = go.transform;
                    if (g == SlotHoldUL && armUL == null) armUL = go.transform;
                    // A pupil's plane, from its corners.
                    if (part.StartsWith("pupil_") && q.Length >= 3) pupils[go.transform] = ((q[2] - q[0]).normalized, (q[1] - q[2]).normalized, part.EndsWith("_side") ? 1 : 0);
                }
                var sh = e.Item2;
                // Face negates the corners, so the outward normal is negated to match.
                var outN = -n;
                // floor is the lowest y over every face except the hat, in model pixels (part
                // place plus corner).
                if (part != "hat") foreach (var v in q) floor = Mathf.Min(floor, pos.y + v.y);
                if (part == "body") foreach (var v in q) { lo = Mathf.Min(lo, v.y); hi = Mathf.Max(hi, v.y); }
                // Each arm's box starts as a zero-size box at its first corner and grows to hold
                // the rest. HandOf then reads the grip and thickness from it.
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
                // Eyes and pupils get stormEyes and the rest stormBody, but only when StormMats
                // succeeds; otherwise every part uses the climber material.
                rend.sharedMaterial = storm && StormMats(climber) ? (eye ? stormEyes : stormBody) : climber;
                rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                int gh = GroupOf(tr.name);
                // The outline width is divided by grow so that the model's scale does not thicken
                // it. Pupils get no hull.
                if (!tr.name.StartsWith("pupil_")) Hull(tr, me, Outline / grow, gh == SlotLegR || gh == SlotLegL);
            }
            // Without a custom model, mdl is null and every hand falls back to steve's own grip
            // and a scale of 1.
            handR = HandOf(mdl != null && span.TryGetValue("right_arm", out var sr) ? sr : (Bounds?)null, -1);
            handL = HandOf(mdl != null && span.TryGetValue("left_arm", out var sl) ? sl : (Bounds?)null, 1);
            handUR = HandOf(mdl != null && span.TryGetValue("right_arm_upper", out var shr) ? shr : (Bounds?)null, -1);
            handUL = HandOf(mdl != null && span.TryGetValue("left_arm_upper", out var shl) ? shl : (Bounds?)null, 1);
            // The torso's height in steve's 12px, and the stature from the lowest face.
            bodyTop = mdl != null && hi > lo ? lo : 0;
            // A 12 px torso gives 1 and an 18 px one gives 1.5. Without a model, or with a flat
            // torso, the value is 1.
            bodySize = mdl != null && hi > lo ? Mathf.Clamp((hi - lo) / 12f, 0.25f, 1.5f) : 1;
            // Worked: a floor of -8 gives (24+8)/32 = 1, and a floor of 8 gives 0.5. The result is
            // clamped to 0.4..1.5.
            stature = mdl != null && floor < 24f ? Mathf.Clamp((24f - floor) / 32f, 0.4f, 1.5f) : 1;
            half = 0.3f;
            crouchTall = 0;
            hipY = 12f;
            // The tentacles, grouped by the name before '#' and ordered by the
            // number after it, each bone with its own frame.
            var welds = new Dictionary<string, SortedDictionary<int, (Transform, Vector3)>>();
            foreach (var (tr, g, pos) in parts)
            {
                int b = tr.name.IndexOf('#');
                // Only tentacle parts named like "arm#3" join a chain. The SortedDictionary orders
                // bones by their number, and a repeated number keeps the last part.
                if (g == SlotTentacle && b >= 0 && int.TryParse(tr.name.Substring(b + 1), out int l))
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
                var dir = Vector3.down;
                for (int i = 0; i < list.Count; i++)
                {
                    // Each bone points toward the next bone's place. The last bone, or one that
                    // sits on its neighbour, keeps the previous direction, starting from down.
                    if (i + 1 < list.Count && (list[i + 1].Item2 - list[i].Item2).sqrMagnitude > 1e-6f) dir = (list[i + 1].Item2 - list[i].Item2).normalized;
                    // The helper axis switches to right when dir is near vertical, so the cross
                    // product never collapses to zero.
                    var side = Vector3.Cross(dir, Mathf.Abs(dir.y) > 0.9f ? Vector3.right : Vector3.up).normalized;
                    path.Add((list[i].Item1, list[i].Item2, side, Vector3.Cross(dir, side).normalized));
                }
                // The hash from the name may overflow and wrap. The & 1023 mask still gives
                // 0..1023, which maps to a phase in 0..2π. For example, "a" gives 7·31+97 = 314,
                // so about 1.93 rad.
                int salt = 7; foreach (char c in w.Key) salt = salt * 31 + c;
                tentacles.Add((w.Key, (salt & 1023) / 1023f * 2f * Mathf.PI, path));
            }
            if (thing)
            {
                stature = 1.875f;
                half = 0.45f;
                crouchTall = 2.9f;
                // The hand scales are divided by grow to take out the model's enlargement. hipY
                // becomes the place of the last right-leg part in parts.
                handR.scale /= grow; handL.scale /= grow; handUR.scale /= grow; handUL.scale /= grow;
                foreach (var (tr, g, pos) in parts) if (g == SlotLegR) hipY = pos.y;
            }
            if (played)
            {
                stature = (storm ? StormTall : PlayedTall) / Tall;
                half = (storm ? StormWide : PlayedWide) / 2f;
                crouchTall = storm ? StormCrouch : 1.95f;
                // Only the lower pair of hands is rescaled here, unlike in the thing branch.
                handR.scale /= grow; handL.scale /= grow;
                foreach (var (tr, g, pos) in parts) if (g == SlotLegR) hipY = pos.y;
            }
        }

        /// <summary>
        /// Held.upper picks the upper pair of hands, and left picks that pair's left hand.
        /// </summary>
        Hand HandFor(in Held h, bool left) => h.upper ? left ? handUL : handUR : left ? handL : handR;
    }
}
