/*
 * Shows a hand-held rocket by building a small scene far away (a pivot, a voxel body, a point
 * light and an orthographic camera, all on layer 31). The camera renders that scene into a
 * texture, and the texture is drawn on a quad parented to the held sprite, which is kept disabled.
 * LoadModels builds the meshes and materials once into static fields that every instance shares.
 * Lit and Spent set a mode that LateUpdate steps each frame: Lit, Off, then Rise and Idle, or Last
 * when the final rocket is spent, which calls back once. LateUpdate also springs the scale and
 * turn, moves pooled spark and smoke sprites, and calls Render.
 */
using BepInEx;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace HerobrineNotRemoved
{
    /// <summary>
    /// The firework held by the character. The voxel rocket model is rendered
    /// by an off-screen camera into a texture shown on a board attached to the
    /// held sprite. While it's lit it swings, sways, sparks and smokes.
    /// </summary>
    public class FireworkHand : HandItem
    {
        /// <summary>
        /// Slash-separated path below this transform, each segment written as name#index, resolved
        /// by FindPath in Start.
        /// </summary>
        public string itemPath;

        const int Res = 224;
        /// <summary>
        /// The camera sees 2.4 units (twice its orthographic size), so with Big one stage unit
        /// covers side × Big on the board; for side 0.5 the board is 0.5 × 0.95 × 2.4 = 1.14 units
        /// wide.
        /// </summary>
        const float View = 2.4f;
        const float Big = 0.95f;
        static readonly Vector3 Foot = new(0f, -0.42f, 0f);
        static readonly Vector3 FuseTip = new(0.34f, -0.28f, 0f);
        const float Lift = 0.5f;      //in sprite sizes
        /// <summary>
        /// Seconds of the catch just after Lit: squash, extra shake and 1.6× glow.
        /// </summary>
        const float TCatch = 0.10f;
        const float TOff = 0.45f;
        const float TRise = 0.32f;

        /// <summary>
        /// Seconds spent in Last before whenGone is called.
        /// </summary>
        const float TLast = 0.45f;
        Mode mode;
        /// <summary>
        /// t counts seconds since the current mode began and is reset on every mode change; litFor
        /// is the length of the Lit phase.
        /// </summary>
        float t, litFor;
        /// <summary>
        /// scale springs toward 1 and twirl toward 0 degrees (added to the pivot's yaw); phase is a
        /// random per-instance time offset; nextRender is in unscaled time.
        /// </summary>
        float scale = 0.45f, twirl = 180f, scaleVel, twirlVel, phase, nextRender;
        /// <summary>
        /// Kept only by Spent(last: true), cleared before it is called, so it fires at most once
        /// per Spent.
        /// </summary>
        System.Action whenGone;

        //The held sprite the board stands in for.
        SpriteRenderer target;
        GameObject stage, quad;
        Transform pivot, body;
        MeshFilter bodyMesh;
        MeshRenderer bodyRenderer;
        Light glow;
        Camera cam;
        RenderTexture rt;
        Material quadMat, bitMat;
        /// <summary>
        /// Larger side of the sprite's bounds, the unit for the board's size, lift and inward
        /// offset.
        /// </summary>
        float side;

        /// <summary>
        /// Null until LoadModels succeeds, so it also tells whether the models are loaded.
        /// </summary>
        static Mesh baseMesh;            //unlit
        static Mesh[] litMeshes;          //lit_0 .. lit_5
        //Ten steps of the dissolve of the last lit frame, each with a larger
        //share of its opaque pixels removed in one fixed order.
        const int DissolveSteps = 10;
        static Mesh[] dissolveMeshes;
        static Material[] dissolveMats;
        static Material baseMat;
        static Material[,] litMats;       //[frame, alternate]
        static Mesh quadMesh;

        /// <summary>
        /// Chooses Last rather than Rise when the Off phase ends.
        /// </summary>
        bool pendingLast;

        /// <summary>
        /// Live particles; Emit stops adding once more than 140 are alive.
        /// </summary>
        List<Bit> bits = new();
        /// <summary>
        /// Deactivated particle renderers waiting to be reused by Emit.
        /// </summary>
        Stack<SpriteRenderer> spareSr = new();

        /// <summary>
        /// True in Lit, Off and Last, the phases where a rocket is being used up.
        /// </summary>
        internal bool Busy => mode != Mode.Idle && mode != Mode.Rise;

        /// <summary>
        /// Runs its work once per process after rocket.png loads; if that load yields null it
        /// returns with baseMesh still null, so the next call tries again.
        /// </summary>
        static void LoadModels()
        {
            if (baseMesh != null) return;

            string dir = Firework.Dir;
            Texture2D t = MinerPickaxe.Load(Path.Combine(dir, "rocket.png"));
            if (t == null) return;
            baseMesh = MinerPickaxe.BuildVoxelMesh(t, 0);
            baseMat = MCItems.StageMat(t);

            //Six lit frames with two alternates each; the alternates share
            //the first one's mesh.
            litMeshes = new Mesh[6];
            litMats = new Material[6, 2];
            for (int f = 0; f < 6; f++)
                for (int alt = 0; alt < 2; alt++)
                {
                    // A missing frame file is skipped. Only alternate 0 builds a mesh, so without
                    // it litMeshes[f] stays null and LateUpdate keeps the unlit mesh for that
                    // frame.
                    Texture2D tx = MinerPickaxe.Load(Path.Combine(dir, $"lit_{f}_{alt}.png"));
                    if (tx == null) continue;
                    if (alt == 0) litMeshes[f] = MinerPickaxe.BuildVoxelMesh(tx, 0);
                    litMats[f, alt] = MCItems.StageMat(tx);
                }

            //The opaque pixels of the last lit frame, shuffled once with a
            //fixed seed so every step removes a superset of the previous one.
            Texture2D last = MinerPickaxe.Load(Path.Combine(dir, "lit_5_0.png")) ?? t;
            Color32[] px = last.GetPixels32();
            var opaque = new List<int>();
            for (int i = 0; i < px.Length; i++)
                if (px[i].a > 0) opaque.Add(i);
            // Fixed seed and a Fisher–Yates shuffle, so the removal order is the same every run.
            var rng = new System.Random(16);
            for (int i = opaque.Count - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                (opaque[i], opaque[j]) = (opaque[j], opaque[i]);
            }

            dissolveMeshes = new Mesh[DissolveSteps];
            dissolveMats = new Material[DissolveSteps];
            for (int step = 0; step < DissolveSteps; step++)
            {
                // Each step starts from the full frame and clears the first gone entries of the
                // shuffled list, so later steps always remove a superset.
                Color32[] cut = (Color32[])px.Clone();
                // Divides by 11, not 10, so even step 9 keeps some pixels; with 110 opaque pixels
                // step 0 removes 10 and step 9 removes 100.
                int gone = Mathf.RoundToInt(opaque.Count * (step + 1) / 11f);
                for (int i = 0; i < gone; i++) cut[opaque[i]].a = 0;
                var tex = new Texture2D(last.width, last.height, TextureFormat.RGBA32, false)
                { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
                tex.SetPixels32(cut);
                tex.Apply(false);
                dissolveMeshes[step] = MinerPickaxe.BuildVoxelMesh(tex, 0);
                dissolveMats[step] = MCItems.StageMat(tex);
            }
        }

        /// <summary>
        /// If the sprite or the models are missing it returns before building the stage, and
        /// LateUpdate then skips everything past hiding the sprite.
        /// </summary>
        public override void Start()
        {
            base.Start();
            target = FindPath(itemPath)?.GetComponent<SpriteRenderer>();
            LoadModels();
            if (target == null || baseMesh == null)
            {
                Plugin.Log.LogWarning("[firework] no buddy sprite at '" + itemPath + "'");
                return;
            }
            target.enabled = false;
            // Random offset so several instances don't sway in step.
            phase = Random.value * 10f;

            int layer = 31;

            stage = new GameObject("FireworkStage");
            // Places the stage far from the scene, 8 units apart per value of the instance ID's
            // low ten bits; bits 5 give x = 9040.
            stage.transform.position = new Vector3(9000f + (GetInstanceID() & 1023) * 8f, -10000f, 0f);

            pivot = new GameObject("pivot").transform;
            pivot.SetParent(stage.transform, false);

            var body = new GameObject("rocket");
            body.transform.SetParent(pivot, false);
            bodyMesh = body.AddComponent<MeshFilter>();
            bodyMesh.sharedMesh = baseMesh;
            bodyRenderer = body.AddComponent<MeshRenderer>();
            bodyRenderer.sharedMaterial = baseMat;
            bodyRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // The local variable shadows the field, so the transform is stored through this.
            this.body = body.transform;

            var go = new GameObject("glow");
            go.transform.SetParent(pivot, false);
            // The light sits just below and in front of the rocket's foot.
            go.transform.localPosition = Foot + new Vector3(0f, -0.1f, -0.2f);
            glow = go.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.cullingMask = 1 << layer;   //lights only the stage
            glow.color = new Color(1f, 0.62f, 0.25f);
            glow.range = 1.6f;
            glow.intensity = 0f;

            bitMat = new Material(Shader.Find("Sprites/Default")) { name = "fw_bits" };

            // Runs after the body and light exist, so both land on the layer the camera and the
            // light are masked to; bits get the layer in Emit.
            foreach (Transform x in stage.GetComponentsInChildren<Transform>(true))
                x.gameObject.layer = layer;
            var camGo = new GameObject("FireworkCam");
            camGo.transform.SetParent(stage.transform, false);
            camGo.transform.localPosition = new Vector3(0f, 0f, -4f);
            cam = camGo.AddComponent<Camera>();
            // Disabled so it draws only when LateUpdate calls Render.
            cam.enabled = false;
            cam.orthographic = true;
            cam.orthographicSize = 1.2f;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0, 0, 0, 0);
            cam.cullingMask = 1 << layer;
            cam.nearClipPlane = 0.01f;
            cam.farClipPlane = 8f;

            // The 24-bit depth buffer lets the voxel faces hide one another correctly.
            rt = new RenderTexture(Res, Res, 24, RenderTextureFormat.ARGB32)
            { filterMode = FilterMode.Point, name = "fw_hand" };
            cam.targetTexture = rt;
            MCHeldFX.EnsureStageLight();

            quad = new GameObject("FireworkHeld");
            // Same layer, sorting layer and order as the hidden sprite, so the board draws where
            // the sprite would.
            quad.layer = target.gameObject.layer;
            quad.transform.SetParent(target.transform, false);
            var b = SpriteBounds();
            side = Mathf.Max(b.size.x, b.size.y);
            quad.transform.localScale = new Vector3(side * Big * View, side * Big * View, 1f);
            quad.AddComponent<MeshFilter>().sharedMesh = QuadMesh();
            var mr = quad.AddComponent<MeshRenderer>();
            quadMat = new Material(Shader.Find("Sprites/Default"))
            { mainTexture = rt, name = "fw_held" };
            mr.sharedMaterial = quadMat;
            mr.sortingLayerID = target.sortingLayerID;
            mr.sortingOrder = target.sortingOrder;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
        }

        /// <summary>
        /// Walks segments such as Arm#2/Hand#0, taking the child at the index when its name matches
        /// and otherwise searching by name. A segment without '#' makes hash -1, so either
        /// int.Parse or Substring(0, -1) throws.
        /// </summary>
        Transform FindPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            Transform t = transform;
            foreach (var seg in path.Split('/'))
            {
                int hash = seg.LastIndexOf('#');
                int idx = int.Parse(seg.Substring(hash + 1));
                string name = seg.Substring(0, hash);
                Transform c = idx < t.childCount && t.GetChild(idx).name == name ? t.GetChild(idx) : t.Find(name);
                if (c == null) return null;
                t = c;
            }
            return t;
        }

        /// <summary>
        /// Falls back to a 0.5-unit box centred on the origin when there is no sprite.
        /// </summary>
        Bounds SpriteBounds()
        {
            if (target != null && target.sprite != null) return target.sprite.bounds;
            return new Bounds(Vector3.zero, Vector3.one * 0.5f);
        }

        /// <summary>
        /// One unit quad centred on its origin, shared by every instance, with UVs covering the
        /// whole render texture.
        /// </summary>
        static Mesh QuadMesh()
        {
            if (quadMesh != null) return quadMesh;
            quadMesh = new Mesh { name = "fw_quad" };
            quadMesh.SetVertices(new System.Collections.Generic.List<Vector3>
            {
                new(-0.5f, -0.5f, 0), new(-0.5f, 0.5f, 0), new(0.5f, 0.5f, 0), new(0.5f, -0.5f, 0),
            });
            quadMesh.SetUVs(0, new System.Collections.Generic.List<Vector2>
            {
                new(0, 0), new(0, 1), new(1, 1), new(1, 0),
            });
            quadMesh.SetTriangles(new[] { 0, 1, 2, 0, 2, 3 }, 0);
            quadMesh.RecalculateBounds();
            return quadMesh;
        }

        public override bool CanDrop(bool pocket = false) => true;

        /// <summary>
        /// The callback is copied and cleared before it runs, so a re-entrant call can't fire it
        /// twice; live particles go back to the pool.
        /// </summary>
        void OnDisable()
        {
            var gone = whenGone;
            whenGone = null;
            pendingLast = false;
            mode = Mode.Idle;
            for (int i = bits.Count - 1; i >= 0; i--) Drop(i);
            gone?.Invoke();
        }

        /// <summary>
        /// In Lit, Off or Last the spring keeps its state; otherwise the rocket grows from 45% and
        /// turns in from 160°.
        /// </summary>
        void OnEnable()
        {
            //Only the resting phases restart the spring.
            if (mode == Mode.Idle || mode == Mode.Rise)
            {
                scale = 0.45f;
                scaleVel = 0f; twirlVel = 0f;
                twirl = 160f;
            }
        }

        /// <summary>
        /// Restarts the Lit timer and throws 16 sparks from the fuse tip, turned by the pivot's
        /// current rotation when the stage exists.
        /// </summary>
        internal void Lit(float seconds)
        {
            mode = Mode.Lit;
            t = 0f;
            litFor = seconds;
            scaleVel += 2.5f;            //the light-up pop
            Vector3 w = pivot != null ? pivot.localRotation * FuseTip : FuseTip;
            for (int i = 0; i < 16; i++)
            {
                Emit(FlintSteel.Sparks, w,
                    new Vector3(Random.Range(-0.4f, 1.6f), Random.Range(-0.4f, 1.4f), Random.Range(-1.2f, -0.2f)) * Random.Range(1f, 2.2f),
                    Random.Range(0.18f, 0.35f), Random.Range(0.05f, 0.080f), 5f, 2.5f, new Color(1f, 0.95f, 0.8f));
            }
        }

        /// <summary>
        /// Passing last = false drops any callback stored earlier.
        /// </summary>
        internal void Spent(bool last, System.Action gone)
        {
            mode = Mode.Off;
            t = 0f;
            whenGone = last ? gone : null;
            pendingLast = last;
        }

        public override void LateUpdate()
        {
            base.LateUpdate();
            if (target != null) target.enabled = false;   //the board stands in for it here
            if (cam == null || pivot == null || quad == null) return;

            // Capping dt at 0.05 s keeps a frame hitch from overshooting the spring.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            float tm = Time.time + phase;
            t += dt;

            Vector3 off = Vector3.zero, rot = Vector3.zero;
            Vector2 squash = Vector2.one;
            float glowAmt = 0f;
            bool showBody = true;
            Mesh mesh = baseMesh;
            Material mat = baseMat;

            // Damped springs stepped velocity first. At dt 0.016 from scale 0.45: velocity 0.55 ×
            // 300 × 0.016 = 2.64, damped by exp(−0.176) to about 2.21, so scale rises about 0.035.
            scaleVel += (1f - scale) * 300f * dt;
            scaleVel *= Mathf.Exp(-11f * dt);
            scale += scaleVel * dt;
            twirlVel += (0f - twirl) * 120f * dt;
            twirlVel *= Mathf.Exp(-9f * dt);
            twirl += twirlVel * dt;

            switch (mode)
            {
                case Mode.Lit:
                {
                    // Share of the burn used, 0..1; the 0.01 floor avoids dividing by zero.
                    float life = Mathf.Clamp01(t / Mathf.Max(0.01f, litFor));
                    float catching = Mathf.Clamp01(t / TCatch);
                    //A short squash while it catches, then back to normal...
                    squash = t < TCatch
                        ? new Vector2(1f + 0.18f * (1f - catching), 1f - 0.18f * (1f - catching))
                        : Vector2.one;
                    //...while it tips over.
                    float tilt = EaseOut(Mathf.Clamp01((t - 0.05f) / 0.18f));
                    rot = new Vector3(-38f * tilt, 0f, 8f * tilt);
                    //It shakes harder as it burns down, and hardest while catching.
                    float shake = Mathf.Lerp(0.025f, 0.06f, life) * tilt + (t < TCatch ? 0.05f : 0f);
                    off = new Vector3(
                        (Mathf.PerlinNoise(tm * 40f, 0.2f) - 0.5f) * 2f,
                        (Mathf.PerlinNoise(0.8f, tm * 37f) - 0.5f) * 2f, 0f) * shake
                        + new Vector3(0f, 0.06f * tilt, 0f);
                    // Six frames across the burn; life 0.5 gives frame 3, and the clamp holds life
                    // 1 at frame 5.
                    int f = Mathf.Clamp((int)(life * 6f), 0, 5);
                    // Flips every 1/16 s between the two alternates.
                    int alt = (int)(tm * 16f) % 2;
                    if (litMeshes != null && litMeshes[f] != null)
                    {//the two alternates flicker
                        mesh = litMeshes[f];
                        mat = litMats[f, alt] ?? baseMat;
                    }
                    glowAmt = (t < TCatch ? 1.6f : 1f) * (0.75f + 0.25f * Mathf.PerlinNoise(tm * 14f, 3f));

                    var tip = pivot.localRotation * Quaternion.Euler(rot) * Foot;
                    // The chance dt × 90 reaches 1 whenever dt ≥ 0.011 s, so below about 90 fps
                    // two sparks leave every frame.
                    if (Random.value < dt * 60f * 1.5f)
                        for (int i = 0; i < 2; i++)
                        { //The stream of sparks it throws.
                            Emit(FlintSteel.Sparks, tip + Random.insideUnitSphere * 0.04f,
                                new Vector3(Random.Range(-0.5f, 0.5f), Random.Range(-1.6f, -0.7f), Random.Range(-1.4f, -0.4f))
                                * Random.Range(0.9f, 1.6f), Random.Range(0.20f, 0.38f), Random.Range(0.045f, 0.075f), 4f, 2f,
                                Color.Lerp(new Color(1f, 0.95f, 0.75f), new Color(1f, 0.6f, 0.25f), Random.value));
                        }
                    // Roughly fourteen puffs of smoke a second.
                    if (Random.value < dt * 14f)
                        Emit(FlintSteel.Smoke, tip + Random.insideUnitSphere * 0.05f,
                            new Vector3(Random.Range(-0.2f, 0.2f), Random.Range(-0.5f, -0.1f), Random.Range(-0.6f, -0.2f)),
                            Random.Range(0.4f, 0.6f), Random.Range(0.09f, 0.14f), -0.6f, 2f, new Color(0.6f, 0.6f, 0.6f, 0.7f));
                    break;
                }
                case Mode.Off:
                {
                    //It lifts away, shrinks and crumbles.
                    float x = Mathf.Clamp01(t / TOff);
                    float e = x * x;
                    squash = Vector2.one * (1f - 0.3f * e);
                    rot = new Vector3(-38f - 20f * x, 0f, 8f);
                    //The last lit frame first, then one dissolve step after another.
                    off = new Vector3(0.08f * e, 0.55f * e, 0f);
                    // x × 11 − 1: below x = 1/11 this is −1 and the last lit frame shows; x = 0.5
                    // gives step 4, and x = 1 clamps to step 9.
                    int f = Mathf.Clamp((int)(x * (DissolveSteps + 1)) - 1, -1, DissolveSteps - 1);
                    if (f < 0 || dissolveMeshes == null)
                    { mesh = litMeshes != null && litMeshes[5] != null ? litMeshes[5] : baseMesh; mat = litMats != null && litMats[5, 0] != null ? litMats[5, 0] : baseMat; }
                    else { mesh = dissolveMeshes[f]; mat = dissolveMats[f]; }
                    glowAmt = 1f - x;
                    // Follows the body's squash and offset so sparks leave its current foot.
                    var tip = pivot.localRotation * (Quaternion.Euler(rot) * Foot * (1f - 0.3f * e) + off);
                    for (int i = 0; i < 2; i++)
                    {
                        Emit(FlintSteel.Sparks, tip + Random.insideUnitSphere * 0.05f,
                            new Vector3(Random.Range(-0.3f, 0.3f), Random.Range(-1.2f, -0.4f), Random.Range(-0.6f, 0f))
                            * Random.Range(0.9f, 1.5f), Random.Range(0.2f, 0.35f), Random.Range(0.04f, 0.07f), 3f, 2f, new Color(1f, 0.85f, 0.55f));
                    }
                    // True only on the first Off frame, where t equals that frame's dt.
                    if (t < dt * 1.5f)
                        for (int i = 0; i < 7; i++)
                            Emit(FlintSteel.Smoke, Random.insideUnitSphere * 0.18f + Foot * 0.5f,
                                Random.insideUnitSphere * 0.35f + Vector3.up * 0.15f, Random.Range(0.5f, 0.8f),
                                Random.Range(0.12f, 0.20f), -0.4f, 2.5f, new Color(0.65f, 0.65f, 0.65f, 0.8f));
                    // With last set it moves to Last; otherwise the next rocket springs in from
                    // half size and −200°.
                    if (x >= 1f)
                    {
                        t = 0f;
                        if (pendingLast) mode = Mode.Last;
                        else
                        {
                            mode = Mode.Rise;
                            scale = 0.5f; scaleVel = 0f;     //grows in from 50%
                            twirl = -200f; twirlVel = 0f;     //and turns in the other way
                        }
                    }
                    // Hidden on the frame Off ends.
                    showBody = x < 1f;
                    break;
                }
                case Mode.Rise:
                {
                    //The next one comes up from below.
                    float up = Mathf.Clamp01(t / TRise);
                    // Eases up from 1.2 units below; Idle follows once it arrives.
                    off.y = -1.2f * (1f - EaseOut(up));
                    if (up >= 1f) mode = Mode.Idle;
                    break;
                }
                case Mode.Last:
                    //Nothing left to show; hand back once the wait is over.
                    showBody = false;
                    // Stays in Last until Lit or OnDisable changes the mode.
                    if (t >= TLast && whenGone != null)
                    {
                        var g = whenGone;
                        whenGone = null;
                        g();
                    }
                    break;
                case Mode.Idle:
                default:
                    break;
            }

            // Assigned only on change.
            if (bodyMesh.sharedMesh != mesh) bodyMesh.sharedMesh = mesh;
            if (bodyRenderer.sharedMaterial != mat) bodyRenderer.sharedMaterial = mat;
            bodyRenderer.enabled = showBody;
            glow.intensity = 2.8f * glowAmt;

            // The bob pauses while lit, where the shake moves it instead.
            float bob = mode == Mode.Lit ? 0f : Mathf.Sin(tm * 2f) * 0.04f;
            quad.transform.localPosition = SpriteBounds().center
                + new Vector3(0.16f * MCHeldFX.InwardX(target.transform) * side, (Lift + bob) * side, 0f);
            var qs = quad.transform.localScale;
            // Keeps the board's size but takes the sign of ScreenSide to mirror it.
            quad.transform.localScale = new Vector3(Mathf.Abs(qs.x) * MCHeldFX.ScreenSide(target.transform), qs.y, qs.z);

            //The idle sway, plus the spring's turn.
            pivot.localRotation = Quaternion.Euler(
                14f + Mathf.Sin(tm * 0.9f) * 4f,
                -22f + Mathf.Sin(tm * 0.6f) * 16f + twirl,
                -12f + Mathf.Sin(tm * 1.3f) * 3f);

            //The body is offset by the mesh's own centre, so it turns and
            //scales about the pivot.
            body.parent.localPosition = Vector3.zero;
            body.localRotation = Quaternion.Euler(rot);
            body.localScale = new Vector3(squash.x, squash.y, squash.x) * Mathf.Max(0.01f, scale);
            // Subtracting the mesh centre, rotated and scaled like the body, keeps that centre at
            // off, so squash and spin stay about the pivot.
            body.localPosition = off - (body.localRotation * Vector3.Scale(mesh.bounds.center, body.localScale));

            StepBits(dt);

            // Skips drawing only when idle, with no particles, the spring settled and under 1/30 s
            // since the last render.
            if (mode == Mode.Idle && bits.Count == 0 && Mathf.Abs(scaleVel) <= 0.01f && Mathf.Abs(twirl) <= 0.5f
                && Time.unscaledTime < nextRender)
            { return; }
            nextRender = Time.unscaledTime + 1f / 30f;

            // Flat ambient light and no fog for the stage render; the scene's values come back in
            // finally even if Render throws.
            Color amb = RenderSettings.ambientLight;
            bool fog = RenderSettings.fog;
            RenderSettings.ambientLight = new Color(0.6f, 0.6f, 0.6f);
            RenderSettings.fog = false;
            try { cam.Render(); }
            finally { RenderSettings.ambientLight = amb; RenderSettings.fog = fog; }
        }

        /// <summary>
        /// Quadratic ease out; 0.5 maps to 0.75.
        /// </summary>
        static float EaseOut(float x) => 1f - (1f - x) * (1f - x);

        /// <summary>
        /// Reuses a pooled renderer when one is available, making a new one on the stage otherwise.
        /// Negative gravity makes a particle rise, as the smoke does.
        /// </summary>
        void Emit(Sprite[] frames, Vector3 at, Vector3 vel, float life, float size, float gravity, float drag, Color? colour = null)
        {
            if (frames == null || frames.Length == 0 || stage == null || bits.Count > 140) return;
            SpriteRenderer sr = null;
            if (spareSr.Count > 0) sr = spareSr.Pop();
            if (sr == null)
            {
                var go = new GameObject("bit") { layer = 31 };
                go.transform.SetParent(stage.transform, false);
                sr = go.AddComponent<SpriteRenderer>();
                sr.sharedMaterial = bitMat;
            }
            sr.gameObject.SetActive(true);
            sr.sprite = frames[0];
            sr.color = colour ?? Color.white;
            bits.Add(new Bit { sr = sr, pos = at, vel = vel, life = life, size = size, gravity = gravity, drag = drag, frames = frames });
        }

        /// <summary>
        /// Walks backwards so Drop can remove entries. Each particle shrinks to 60%, steps through
        /// its frames and fades over the last third of its life; taking Min only ever lowers its
        /// alpha.
        /// </summary>
        void StepBits(float dt)
        {
            for (int i = bits.Count - 1; i >= 0; i--)
            {
                var b = bits[i];
                b.age += dt;
                if (b.age >= b.life || b.sr == null) { Drop(i); continue; }
                b.vel.y -= b.gravity * dt;
                b.vel *= Mathf.Exp(-b.drag * dt);
                b.pos += b.vel * dt;
                var tr = b.sr.transform;
                tr.localPosition = b.pos;
                tr.rotation = cam.transform.rotation;
                float life = b.age / b.life;
                tr.localScale = Vector3.one * b.size * (1f - life * 0.4f);
                if (b.frames.Length > 1)
                    b.sr.sprite = b.frames[Mathf.Clamp((int)(life * b.frames.Length), 0, b.frames.Length - 1)];
                var c = b.sr.color; c.a = Mathf.Min(c.a, Mathf.Clamp01((1f - life) * 3f));
                b.sr.color = c;
            }
        }

        /// <summary>
        /// Deactivates the renderer and pools it rather than destroying it.
        /// </summary>
        void Drop(int i)
        {
            var b = bits[i];
            bits.RemoveAt(i);
            if (b.sr != null)
            {
                b.sr.gameObject.SetActive(false);
                spareSr.Push(b.sr);
            }
        }

        /// <summary>
        /// Destroying the stage also removes the camera, light and every particle.
        /// </summary>
        void OnDestroy()
        {
            if (stage != null) Destroy(stage);
            if (quad != null) Destroy(quad);
            if (quadMat != null) Destroy(quadMat);
            if (bitMat != null) Destroy(bitMat);
            if (rt != null) { rt.Release(); Destroy(rt); }
        }

        enum Mode { Idle, Lit, Off, Rise, Last }

        /// <summary>
        /// A class, so the changes StepBits makes through a local variable stay in the list.
        /// </summary>
        sealed class Bit
        {
            public SpriteRenderer sr;
            public Vector3 pos, vel;
            public float age, life, size, gravity, drag;
            public Sprite[] frames;
        }
    }
}
