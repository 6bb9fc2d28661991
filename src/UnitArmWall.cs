using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

namespace HerobrineNotRemoved
{
    // The arm the Unit pulls out of the wall: a static mesh loaded from arm_model.json, placed
    // at the hit point and aimed from the player's shoulder. It follows the hit collider through
    // UT_SoftParent, so the wall moving takes the arm with it.
    //
    // Blockbench's uv.v runs from the top and Unity's from the bottom, so uv.y maps flipped.
    public class UnitArmWall : MonoBehaviour
    {
        /// <summary>
        /// World units per model unit: the mesh is authored in texels, and 0.0375 of them make one
        /// world unit of scale.
        /// </summary>
        internal const float Texel = 0.0375f;

        private static Mesh mesh;
        private static Texture2D tex;
        /// <summary>
        /// Set before loading is attempted, so a missing or broken model file is tried once per
        /// session and never re-read.
        /// </summary>
        private static bool tried;
        private Transform body;
        private Material mat;
        private ENT_Player.Hand hand;
        private float born;

        // The model's wrist in world space; falls back to the holder's position without a body.
        internal Vector3 WristWorld
        {
            get
            {
                if (body == null) return transform.position;
                return body.TransformPoint(wrist);
            }
        }

        /// <summary>
        /// Shared by every arm and left at zero when the model gives no three-number wrist, which
        /// puts the wrist at the body's origin.
        /// </summary>
        private static Vector3 wrist;

        // --- the render assets ---------------------------------------------------------------

        [System.Serializable]
        private class Model
        {
            public string texture;
            public int[] size;
            public float[] wrist;
            public Tri[] tris;
        }
        [System.Serializable]
        private class Tri
        {
            public float[][] p, uv;
            public float[] n;
        }

        internal static void Preload()
        {
            if (tried) return;
            tried = true;
            try
            {
                string dir = Path.Combine(Plugin.AssetDir, "miner", "unit");
                string modelPath = Path.Combine(dir, "arm_model.json");
                if (!File.Exists(modelPath)) return;
                Model m = JsonConvert.DeserializeObject<Model>(File.ReadAllText(modelPath));
                tex = MinerPickaxe.Load(Path.Combine(dir, m.texture));
                if (m.wrist != null && m.wrist.Length == 3)
                    wrist = new Vector3(m.wrist[0], m.wrist[1], m.wrist[2]);
                // Texture size in pixels; the model's UVs are in pixels and are divided by these
                // to get 0..1, e.g. u 16 of width 64 is 0.25.
                float W = m.size[0], H = m.size[1];
                var v = new List<Vector3>();
                var uv = new List<Vector2>();
                var n = new List<Vector3>();
                var idx = new List<int>();
                // Every corner gets its own vertex and the face normal, so faces stay flat-shaded
                // and the vertex count is three times the triangle count.
                foreach (Tri t in m.tris)
                    for (int k = 0; k < 3; k++)
                    {
                        idx.Add(v.Count);
                        v.Add(new Vector3(t.p[k][0], t.p[k][1], t.p[k][2]));
                        // Flipped because the model's v counts from the top: v 0 of height 32
                        // becomes 1.
                        uv.Add(new Vector2(t.uv[k][0] / W, 1f - t.uv[k][1] / H));
                        n.Add(new Vector3(t.n[0], t.n[1], t.n[2]));
                    }
                mesh = new Mesh { name = "unit_arm" };
                mesh.SetVertices(v);
                mesh.SetUVs(0, uv);
                mesh.SetNormals(n);
                mesh.SetTriangles(idx, 0);
                mesh.RecalculateBounds();
                Plugin.Log.LogInfo("[unit] the arm's model: " + m.tris.Length + " triangles");
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("[unit] arm model: " + ex.Message);
            }
        }

        // Builds the arm at the hit point, aimed from the player's shoulder, and anchors it to
        // the hit collider.
        internal static UnitArmWall Create(ENT_Player pl, ENT_Player.Hand hand, RaycastHit hit)
        {
            Preload();
            // Null means no arm is placed; callers get nothing to pull.
            if (mesh == null || pl == null || pl.cam == null) return null;
            Transform cam = pl.cam.transform;
            Vector3 nrm = hit.normal.normalized;
            // Sunk 0.035 units into the surface so the arm reads as lodged rather than floating on
            // it.
            Vector3 tip = hit.point - nrm * 0.035f;     // tucked in, a hair behind the plane
            // A point below and left of the camera, used only as the direction the arm comes from.
            Vector3 shoulder = cam.position - cam.up * 0.32f - cam.right * 0.22f;
            var holder = new GameObject("Unit_ArmInWall");
            // Keeps later raycasts from hitting the arm itself and lodging further arms or marks
            // on it.
            holder.layer = LayerMask.NameToLayer("Ignore Raycast");
            holder.transform.SetPositionAndRotation(tip, Aim(shoulder, tip, cam));
            var visual = new GameObject("arm");
            visual.layer = holder.layer;
            visual.transform.SetParent(holder.transform, false);
            visual.transform.localScale = Vector3.one * Texel;
            visual.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer r = visual.AddComponent<MeshRenderer>();
            var a = holder.AddComponent<UnitArmWall>();
            a.mat = MCItems.TexturedMat(tex, false);
            r.sharedMaterial = a.mat;
            a.body = visual.transform;
            a.hand = hand;
            a.born = Time.time;
            var anchor = holder.AddComponent<UT_SoftParent>();
            // Anchoring failures are ignored; the arm then stays where it was placed and simply
            // does not follow the wall.
            try { anchor.Initialize(hit.collider.transform); } catch { }
            // Called once at t 0 so the first rendered frame already shows the full 18% oversize.
            a.Place(0f);
            return a;
        }

        // Removes the arm.
        internal void Pull()
        {
            Object.Destroy(gameObject);
        }

        private void LateUpdate() => Place(Time.time - born);

        private void Place(float t)
        {
            if (body == null) return;
            // the anchoring jolt: starts 18% oversized and eases back over the first 0.14s
            const float ThunkTime = 0.14f;
            // At t 0 the scale is 1.18, at 0.07s about 1.02, and from 0.14s on exactly 1.
            float thunk = t < ThunkTime ? 1f + 0.18f * (1f - MinerPickaxe.EaseOutCubic(t / ThunkTime)) : 1f;
            body.localScale = Vector3.one * Texel * thunk;
            Tint();
        }

        private void Tint()
        {
            var p = ENT_Player.playerObject;
            if (mat != null && hand != null && p != null && p.gripStrengthTimer > 0f)
            {
                // Fraction of grip spent: gripStrength 3 of a timer 4 gives 0.25; clamped so
                // overshoot in either direction stays in 0..1.
                float grip = Mathf.Clamp01(1f - hand.gripStrength / p.gripStrengthTimer);
                // Capped at 85% of the way to red, so a fully spent grip is still slightly lighter
                // than the target colour.
                var c = Color.Lerp(Color.white, new Color(1f, 0.35f, 0.3f), grip * 0.85f);
                // Shaders name the tint either _Color or _BaseColor; set both.
                if (mat.HasProperty("_Color")) mat.SetColor("_Color", c);
                if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", c);
            }
        }

        // Rotation pointing from the shoulder to the tip.
        private static Quaternion Aim(Vector3 shoulder, Vector3 tip, Transform cam)
        {
            Vector3 fwd = (tip - shoulder).normalized;
            Vector3 up = Vector3.ProjectOnPlane(Vector3.down, fwd);
            // Near-vertical arms give an almost zero projection of world down, so the camera's
            // down is used instead.
            if (up.sqrMagnitude < 0.01f)        // seen straight down the arm's own length
                up = Vector3.ProjectOnPlane(-cam.up, fwd);
            up.Normalize();
            // LookRotation is given fwd as its up, so the model's length runs along its local Y
            // from shoulder to tip.
            return Quaternion.LookRotation(Vector3.Cross(up, fwd), fwd);
        }

        private void OnDestroy()
        {
            // Each arm owns a material made for it in Create; destroying it here stops one leaking
            // per arm.
            if (mat != null) Object.Destroy(mat);
        }
    }
}
