using System.Collections.Generic;
using UnityEngine;

namespace HerobrineNotRemoved
{
    // The mobs' bodies: built from their part lists (BlastsAndPuffs.cs PartsOf) and textures (MobTex), the End
    // Pillar from its baked model (Ring.cs) and the endermite from its segments; posed every frame
    // between two ticks, with what they hold in hand and the shadow under them.
    public partial class DungeonWorld : MonoBehaviour
    {
        /// <summary>How a hurt or dying mob is tinted, the way the climber's own hurt shows red.</summary>
        private static readonly Color MobHurtTint = new Color(1f, 0.55f, 0.55f, 1f);
        private static Mesh mobShadowMesh;

        /// <summary>
        /// A box of a mob model into the sheet: the six faces of the box (u, v the sheet corner
        /// in texels, x, y, z the corner from the pivot, w, h, d the size, g grown on every side,
        /// mirror flipping it across x), laid out on the texture the usual way: top and bottom
        /// over the front, right, front, left and back in a row. Part space counts y downward and
        /// Pose negates a part's place, so the corners are negated here too. A face whose texels
        /// are all clear adds nothing.
        /// </summary>
        private static void MobBoxFaces(Sheet sh, MBox b, Color32[] px, int texW, int texH)
        {
            if (texW <= 0 || texH <= 0) return;
            float x0 = b.x - b.g, y0 = b.y - b.g, z0 = b.z - b.g;
            float x1 = b.x + b.w + b.g, y1 = b.y + b.h + b.g, z1 = b.z + b.d + b.g;
            // Mirrored, the box's two x sides trade places, so every face shows its texels the
            // other way round.
            if (b.mirror) { float sw = x0; x0 = x1; x1 = sw; }
            float u = b.u, v = b.v, w = b.w, h = b.h, d = b.d;
            Vector3 mid = new Vector3((x0 + x1) * 0.5f, (y0 + y1) * 0.5f, (z0 + z1) * 0.5f);
            void F(Vector3 a, Vector3 bb, Vector3 c, Vector3 e, float ua, float va, float ub, float vb, int axis, float side)
            {
                // The texel rectangle of the face, v counted from the texture's top.
                if (px != null && !AnyOpaque(px, texW, texH, ua, ub, texH - vb, texH - va)) return;
                Vector3 n = Vector3.zero;
                float off = a[axis] - mid[axis];
                n[axis] = Mathf.Abs(off) > 1e-5f ? Mathf.Sign(off) : side;
                Vector3[] q = { a, bb, c, e };
                Vector2[] uv = { new Vector2(ua, va), new Vector2(ub, va), new Vector2(ub, vb), new Vector2(ua, vb) };
                int i = sh.v.Count;
                for (int k = 0; k < 4; k++)
                {
                    sh.v.Add(-q[k]);
                    sh.n.Add(-n);
                    sh.uv.Add(new Vector2(uv[k].x / texW, 1f - uv[k].y / texH));
                }
                bool front = Vector3.Dot(Vector3.Cross(sh.v[i + 1] - sh.v[i], sh.v[i + 2] - sh.v[i]), -n) >= 0f;
                sh.t.AddRange(front ? new[] { i, i + 1, i + 2, i, i + 2, i + 3 } : new[] { i, i + 2, i + 1, i, i + 3, i + 2 });
            }
            F(new Vector3(x0, y0, z1), new Vector3(x1, y0, z1), new Vector3(x1, y0, z0), new Vector3(x0, y0, z0), u + d, v, u + d + w, v + d, 1, -1f);
            F(new Vector3(x0, y1, z0), new Vector3(x1, y1, z0), new Vector3(x1, y1, z1), new Vector3(x0, y1, z1), u + d + w, v, u + d + 2 * w, v + d, 1, 1f);
            F(new Vector3(x0, y0, z0), new Vector3(x1, y0, z0), new Vector3(x1, y1, z0), new Vector3(x0, y1, z0), u + d, v + d, u + d + w, v + d + h, 2, -1f);
            F(new Vector3(x0, y0, z1), new Vector3(x0, y0, z0), new Vector3(x0, y1, z0), new Vector3(x0, y1, z1), u, v + d, u + d, v + d + h, 0, -1f);
            F(new Vector3(x1, y0, z0), new Vector3(x1, y0, z1), new Vector3(x1, y1, z1), new Vector3(x1, y1, z0), u + d + w, v + d, u + 2 * d + w, v + d + h, 0, 1f);
            F(new Vector3(x1, y0, z1), new Vector3(x0, y0, z1), new Vector3(x0, y1, z1), new Vector3(x1, y1, z1), u + 2 * d + w, v + d, u + 2 * d + 2 * w, v + d + h, 2, 1f);
        }

        /// <summary>The endermite's material: its sheet, as every dungeon texture is drawn.</summary>
        internal static Material MiteMat() => Mat(MiteTex);

        /// <summary>
        /// Poses the endermite's segments for a wag phase (ticks: the idle clock, or the walk): a
        /// wave runs from the head down the body, each segment a little behind the one before and
        /// swinging wider the farther it is from the middle.
        /// </summary>
        internal static void PoseMite(Transform[] segs, float wag)
        {
            if (segs == null || miteSegs == null) return;
            int n = Mathf.Min(segs.Length, miteSegs.Length);
            float middle = (n - 1) * 0.5f;
            for (int i = 0; i < n; i++)
            {
                if (segs[i] == null) continue;
                Vector3 pivot = miteSegs[i].Item2;
                float phase = wag * 0.9f + i * 0.47f;
                float far = Mathf.Abs(i - middle);
                float side = Mathf.Sin(phase) * 0.3f * far;
                float yaw = Mathf.Cos(phase) * 0.03f * (1f + far);
                // Placed as Pose places a part: x and z negated, y up from the ground line.
                segs[i].localPosition = new Vector3(-(pivot.x + side), 24f - pivot.y, -pivot.z) * Px;
                segs[i].localRotation = Quaternion.AngleAxis(yaw * Mathf.Rad2Deg, Vector3.up);
            }
        }

        /// <summary>
        /// Where a mob's held item sits in its arm: 1 a sword, held as the climber holds a tool; 2
        /// a bow or crossbow, the same grip turned upright; anything else (3: an ingot being
        /// admired) as the climber holds an item. Worked out once per pose.
        /// </summary>
        private static (Vector3 pos, Quaternion rot, Vector3 scale) HeldPose(int pose)
        {
            if (heldPoses.TryGetValue(pose, out var p)) return p;
            switch (pose)
            {
                case 1: p = (ToolPos, ToolRot, Vector3.one * ToolScale); break;
                case 2: p = (ToolPos, ToolRot * Quaternion.AngleAxis(-45f, Vector3.forward), Vector3.one * ToolScale); break;
                default: p = (ItemPos, ItemRot, Vector3.one * ItemScale); break;
            }
            heldPoses[pose] = p;
            return p;
        }

        // The pose a held texture takes, by its name.
        private static int HeldPoseOf(string held)
        {
            if (string.IsNullOrEmpty(held)) return 0;
            if (held.Contains("sword")) return 1;
            if (held.StartsWith("bow") || held.StartsWith("crossbow")) return 2;
            return 3;
        }

        /// <summary>
        /// Puts what the mob holds (Mob.HeldTex, a texture of the mobs folder) in its right hand,
        /// throwing away what it held before. heldTex is kept even when nothing can be shown, so
        /// callers that compare it do not build the same nothing again every tick.
        /// </summary>
        private void HoldMob(Mob m, MobBody b)
        {
            if (m == null || b == null) return;
            if (b.held != null)
            {
                var old = b.held.GetComponent<Renderer>();
                if (old != null) b.renderers.Remove(old);
                Destroy(b.held.gameObject);
                b.held = null;
            }
            string id = m.HeldTex();
            Texture2D tex = id != null ? MobTex(id) : null;
            b.heldTex = tex;
            b.heldPose = 0;
            if (tex == null || !b.parts.TryGetValue("right_arm", out var arm) || arm.t == null) return;
            Mesh mesh = ItemMesh(tex);
            if (mesh == null) return;
            int kind = HeldPoseOf(id);
            var pose = HeldPose(kind);
            var go = new GameObject("Held") { layer = layer };
            go.transform.SetParent(arm.t, false);
            go.transform.localPosition = pose.pos;
            go.transform.localRotation = pose.rot;
            go.transform.localScale = pose.scale;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = Mat(tex);
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            b.renderers.Add(r);
            b.held = go.transform;
            b.heldPose = kind;
        }

        /// <summary>
        /// A mob's body on the stage: a root at its feet turned by its yaw, a model under it at the
        /// type's scale holding one child per part, a material of its own (tinted when hurt), the
        /// shadow, and what it holds.
        /// </summary>
        private MobBody BuildMob(Mob m)
        {
            MobType ty = m.type;
            var b = new MobBody();
            var root = new GameObject("Mob_" + ty.id) { layer = layer };
            root.transform.SetParent(stage, false);
            b.root = root.transform;
            var model = new GameObject("Model") { layer = layer };
            model.transform.SetParent(b.root, false);
            model.transform.localScale = Vector3.one * ty.scale;
            b.model = model.transform;
            Texture2D tex = MobTex(ty.tex);
            Material shared = Mat(tex);
            b.mat = shared != null ? new Material(shared) { name = "hnr_mob_" + ty.id } : null;
            if (ty.kind == MobKind.EndPillar) BuildBaked(b, ty);
            else if (ty.kind == MobKind.Endermite)
            {
                var segs = BuildMite(b.model, layer, b.mat, MiteEyeMat());
                if (segs != null)
                    for (int i = 0; i < segs.Length && i < MiteSegments.Length; i++)
                    {
                        var mr = segs[i].GetComponent<Renderer>();
                        if (mr != null) b.renderers.Add(mr);
                        b.parts[MiteSegments[i]] = (segs[i], miteSegs[i].Item2, Vector3.zero);
                    }
            }
            else BuildBoxBody(b, ty, tex);
            BuildMobShadow(b, ty);
            HoldMob(m, b);
            return b;
        }

        // A box-model body: each part a child of its parent part (placed from the parent's
        // pivot) or of the model (scaled to pixels), with one mesh of its boxes.
        private void BuildBoxBody(MobBody b, MobType ty, Texture2D tex)
        {
            List<MPart> parts = PartsOf(ty.kind);
            Color32[] px = tex != null ? Readable(tex).GetPixels32() : null;
            int tw = tex != null ? tex.width : 64, th = tex != null ? tex.height : 64;
            var made = new Dictionary<string, (Transform t, Vector3 pivot)>();
            foreach (MPart part in parts)
            {
                var go = new GameObject(part.name) { layer = layer };
                Vector3 at;
                if (part.parent != null && made.TryGetValue(part.parent, out var up))
                {
                    go.transform.SetParent(up.t, false);
                    at = part.pivot - up.pivot;
                }
                else
                {
                    go.transform.SetParent(b.model, false);
                    go.transform.localScale = Vector3.one * Px;
                    at = part.pivot;
                }
                var sh = new Sheet();
                foreach (MBox box in part.boxes) MobBoxFaces(sh, box, px, tw, th);
                if (sh.v.Count > 0)
                {
                    var mesh = new Mesh { name = "hnr_mob_" + ty.id + "_" + part.name };
                    mesh.SetVertices(sh.v);
                    mesh.SetNormals(sh.n);
                    mesh.SetUVs(0, sh.uv);
                    mesh.SetTriangles(sh.t, 0);
                    mesh.RecalculateBounds();
                    go.AddComponent<MeshFilter>().sharedMesh = mesh;
                    var r = go.AddComponent<MeshRenderer>();
                    r.sharedMaterial = b.mat;
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    b.renderers.Add(r);
                }
                made[part.name] = (go.transform, part.pivot);
                b.parts[part.name] = (go.transform, at, part.rot);
            }
            if (ty.kind == MobKind.Creaking) BuildCreakingEyes(b, parts);
        }

        // The round shadow under a mob, its own material so each fades by its own height.
        private void BuildMobShadow(MobBody b, MobType ty)
        {
            if (mobShadowMesh == null)
            {
                mobShadowMesh = new Mesh { name = "hnr_dungeon_mob_shadow" };
                mobShadowMesh.vertices = new[] { new Vector3(-0.5f, 0, -0.5f), new Vector3(0.5f, 0, -0.5f), new Vector3(0.5f, 0, 0.5f), new Vector3(-0.5f, 0, 0.5f) };
                mobShadowMesh.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
                mobShadowMesh.triangles = new[] { 0, 2, 1, 0, 3, 2 };
                mobShadowMesh.RecalculateBounds();
            }
            Shader s = Shader.Find("Sprites/Default");
            if (s == null) return;
            var go = new GameObject("MobShadow") { layer = layer };
            go.transform.SetParent(stage, false);
            // The type's shadow is a radius; the quad is one block across.
            go.transform.localScale = Vector3.one * (ty.shadow * 2f * ty.scale);
            go.AddComponent<MeshFilter>().sharedMesh = mobShadowMesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = new Material(s) { name = "hnr_mob_shadow", mainTexture = Tex("shadow"), renderQueue = 2990 };
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            b.shadow = go.transform;
            b.shadowR = r;
        }

        /// <summary>
        /// Poses a mob's body a fraction a of the way from its last tick to this one: place and
        /// yaws blended, the limb swing and walk amount, the attack swing, the death roll over
        /// by the type's flip, the hurt tint, then the pose of its kind, and its shadow.
        /// </summary>
        private void PoseMob(Mob m, float a)
        {
            MobBody b = m.body;
            if (b == null || b.root == null) return;
            Vector3 at = Vector3.Lerp(m.last, m.p, a);
            float yaw = Mathf.LerpAngle(m.lastBodyYaw, m.bodyYaw, a);
            float headYaw = Mathf.LerpAngle(m.lastHeadYaw, m.headYaw, a);
            float pitch = Mathf.LerpAngle(m.lastPitch, m.pitch, a);
            Quaternion turn = Quaternion.Euler(0f, yaw, 0f);
            if (m.deathTime > 0)
            {
                // Topples over in the first second of dying, fast at first.
                float f = Mathf.Min(1f, Mathf.Sqrt(Mathf.Max(0f, m.deathTime + a - 1f) / DeathTicks * 1.6f));
                turn *= Quaternion.AngleAxis(f * m.type.flip, Vector3.forward);
            }
            b.root.localPosition = at;
            b.root.localRotation = turn;
            if (b.mat != null) b.mat.color = m.hurtTime > 0 || m.deathTime > 0 ? MobHurtTint : b.tint;

            float age = m.age + a;
            float la = Mathf.Min(1f, Mathf.Lerp(m.oldWalkSpeed, m.walkSpeed, a));
            float ls = m.walkPos - m.walkSpeed * (1f - a);
            float headX = pitch * Mathf.Deg2Rad;
            float headY = Mathf.DeltaAngle(yaw, headYaw) * Mathf.Deg2Rad;
            float attack = m.Swing(a);
            switch (m.type.kind)
            {
                case MobKind.EndPillar:
                    EndPillarPose(m, b, age, ls, la, attack, headX, headY);
                    break;
                case MobKind.Creaking:
                    CreakingPose(m, b, a, ls, la, headX, headY);
                    break;
                case MobKind.Endermite:
                    var segs = new Transform[MiteSegments.Length];
                    for (int i = 0; i < segs.Length; i++)
                        segs[i] = b.parts.TryGetValue(MiteSegments[i], out var sp) ? sp.t : null;
                    // Walking wags it harder than standing.
                    PoseMite(segs, age + ls * 2f);
                    break;
                default:
                    poseRot.Clear(); poseOff.Clear();
                    if (m.type.kind == MobKind.Spider) SpiderPose(poseRot, headX, headY, ls, la);
                    else if (m.type.kind == MobKind.Creeper) CreeperPose(poseRot, headX, headY, ls, la);
                    else HumanoidPose(m, poseRot, poseOff, headX, headY, ls, la, age, attack);
                    foreach (var kv in b.parts)
                    {
                        Transform t = kv.Value.t;
                        if (t == null) continue;
                        Vector3 e = kv.Value.rot + (poseRot.TryGetValue(kv.Key, out var rv) ? rv : Vector3.zero);
                        Vector3 o = kv.Value.pivot + (poseOff.TryGetValue(kv.Key, out var ov) ? ov : Vector3.zero);
                        // A part on the model is placed as the climber's are; one on another part
                        // sits off its parent's pivot.
                        if (t.parent == b.model) Pose(t, o.x, o.y, o.z, e.x, e.y, e.z);
                        else
                        {
                            t.localPosition = -o;
                            t.localRotation = Quaternion.AngleAxis(e.z * Mathf.Rad2Deg, Vector3.forward)
                                              * Quaternion.AngleAxis(e.y * Mathf.Rad2Deg, Vector3.up)
                                              * Quaternion.AngleAxis(e.x * Mathf.Rad2Deg, Vector3.right);
                        }
                    }
                    break;
            }
            PoseMobShadow(m, b, at);
        }

        // The creeper: its head follows the look, and its four legs step in diagonal pairs.
        private static void CreeperPose(Dictionary<string, Vector3> rot, float headX, float headY, float ls, float la)
        {
            float step = Mathf.Cos(ls * 0.6662f) * 1.4f * la;
            rot["head"] = new Vector3(headX, headY, 0f);
            rot["right_hind_leg"] = new Vector3(step, 0f, 0f);
            rot["left_front_leg"] = new Vector3(step, 0f, 0f);
            rot["left_hind_leg"] = new Vector3(-step, 0f, 0f);
            rot["right_front_leg"] = new Vector3(-step, 0f, 0f);
        }

        // The shadow on the floor under the mob, fading out with the height above it; none over
        // nothing, and none once its torso has crumbled away.
        private void PoseMobShadow(Mob m, MobBody b, Vector3 at)
        {
            if (b.shadow == null) return;
            if (b.parts.TryGetValue("torso", out var torso) && torso.t != null && !torso.t.gameObject.activeSelf)
            {
                if (b.shadow.gameObject.activeSelf) b.shadow.gameObject.SetActive(false);
                return;
            }
            float floorY = FloorBelow(at.x, at.z, at.y + 0.1f);
            float above = at.y - floorY;
            bool on = floorY != float.MinValue && above < 4f;
            if (b.shadow.gameObject.activeSelf != on) b.shadow.gameObject.SetActive(on);
            if (!on) return;
            b.shadow.localPosition = new Vector3(at.x, floorY + 0.015f, at.z);
            if (b.shadowR != null && b.shadowR.sharedMaterial != null)
                b.shadowR.sharedMaterial.color = new Color(1f, 1f, 1f, Mathf.Clamp01(0.6f * (1f - above / 4f)));
        }
    }
}
