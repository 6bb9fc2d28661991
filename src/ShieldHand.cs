/*
 * Draws a held shield over a hand item and drives its raise, drop and jolt animation. Use, StopUse
 * and the fire-button check in Update decide whether it is held, and Update turns that and the
 * item cooldown into eased 0..1 timers. LateUpdate blends those timers into a pose taken from
 * poses.json, which is read once and shared by all instances. It then places the hand root and two
 * quads, and re-renders the shield model on an off-screen stage only when its rotation or the
 * scene changes. Blocked restarts the jolt, applies cooldown and wear, and can destroy the item.
 * Start must build the stage and camera first; if it stops early, LateUpdate skips all posing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace HerobrineNotRemoved
{
    // A held shield: the shield model is rendered off-screen into two textures (board and handle), which are shown
    // on quads under and over the hand sprites. Poses are read from poses.json next to the mod.
    public class ShieldHand : HandItem
    {
        /// <summary>
        /// Start builds nothing if any of these is null; palm also parents the two quads and
        /// supplies their sorting layer and order.
        /// </summary>
        public Transform root;
        public SpriteRenderer palm;
        public SpriteRenderer fingers;

        const int Res = 256;
        /// <summary>
        /// Orthographic half-height, so the camera sees 40 units top to bottom; the 40f factor in
        /// LateUpdate equals this span.
        /// </summary>
        const float Ortho = 20f;

        /// <summary>
        /// Filled once by P and shared by every instance; the Now snapshots are the poses already
        /// flattened, so Current can blend them each frame without reading arrays.
        /// </summary>
        static Poses poses;
        static Now nowRest, nowRising, nowRaised, nowDropped, nowJolt;
        bool holding;
        /// <summary>
        /// raise and drop run from 0 to 1 and are eased before use; raisedFor counts seconds spent
        /// raised; jolt counts down from joltTime to 0.
        /// </summary>
        float raise, raisedFor, jolt, drop;

        GameObject stage, boardQuad, handleQuad;
        Transform pivot;
        MeshRenderer plateR, handleR;
        Camera cam;
        RenderTexture boardRT, handleRT;
        Material boardMat, handleMat, mat;
        AudioSource sfx;

        static Mesh quadMesh;

        /// <summary>
        /// The rotation and scene stamp last rendered into the textures; NaN compares unequal to
        /// everything, so the first LateUpdate always renders.
        /// </summary>
        float drawnEx = float.NaN, drawnEy, drawnEz;
        int drawnScene;

        internal bool Raised => holding && !ItemCooldowns.Cooling(item);
        /// <summary>
        /// A block only counts after 0.25 s raised; raisedFor resets whenever the shield lowers or
        /// a strong blow lands.
        /// </summary>
        internal bool Blocking => Raised && raisedFor >= 0.25f;

        static Poses P
        {
            get
            {
                // Read at most once: a missing file leaves poses null and a bad file logs a
                // warning, so both fall back to the defaults in Poses.
                if (poses != null) return poses;
                var path = Path.Combine(MCShield.Dir, "poses.json");
                try
                {
                    poses = File.Exists(path) ? JsonConvert.DeserializeObject<Poses>(File.ReadAllText(path)) : null;
                    Plugin.Log.LogInfo("[shield] poses read");
                }
                catch (Exception e) { Plugin.Log.LogWarning($"[shield] poses.json: {e.Message}"); }
                poses ??= new Poses();
                // The snapshots are built only here, so changes to poses.json after the first read
                // are not picked up.
                nowRest = Now.Of(poses.rest); nowRising = Now.Of(poses.rising); nowRaised = Now.Of(poses.raised);
                nowDropped = Now.Of(poses.dropped); nowJolt = Now.Of(poses.jolt);
                return poses;
            }
        }

        // back and front hand sprites per hand name
        static readonly Dictionary<string, (Sprite back, Sprite front)> handOf = new();

        /// <summary>
        /// holding is also cleared in Update once the fire button is no longer pressed.
        /// </summary>
        public override void Use() { base.Use(); holding = true; }
        public override void StopUse() { base.StopUse(); holding = false; }
        public override void OnEnable()
        {
            base.OnEnable();
            // Enabling twice must not register the hand twice.
            if (!MCShield.Hands.Contains(this)) MCShield.Hands.Add(this);
        }
        void OnDisable()
        {
            MCShield.Hands.Remove(this);
            // A re-enabled shield starts lowered, and NaN forces a fresh render; drop is left to
            // fall back on its own.
            holding = false; raise = raisedFor = jolt = 0;
            drawnEx = float.NaN;
        }

        public override void Update()
        {
            base.Update();
            if (holding && hand != null && !InputManager.GetButton(hand.fireButton).Pressed) holding = false;
            var dt = Time.deltaTime;
            var p = P;
            var cooling = item != null && ItemCooldowns.Cooling(item);
            raisedFor = Raised ? raisedFor + dt : 0f;
            // Each step is dt / time, so a full sweep takes that many seconds: at 60 fps with
            // raiseTime 0.18 a frame moves about 0.093, roughly 11 frames. The 0.01 floor keeps a
            // zero or negative time from the json from dividing by zero or reversing.
            raise = Mathf.MoveTowards(raise, Raised ? 1f : 0f, dt / Mathf.Max(0.01f, Raised ? p.raiseTime : p.lowerTime));
            // drop follows the cooldown: it climbs over dropTime while cooling and falls back over
            // 1.5 × lowerTime, 0.33 s by default.
            drop = Mathf.MoveTowards(drop, cooling ? 1f : 0f, dt / Mathf.Max(0.01f, cooling ? p.dropTime : p.lowerTime * 1.5f));
            jolt = Mathf.Max(0f, jolt - dt);
        }

        // A blow was caught: the hand jolts, the camera shakes and the block sound plays; a strong blow puts the
        // shield on a five-second cooldown. Every block wears the shield, and a worn-out shield is destroyed.
        internal void Blocked(float mcDamage, bool strong)
        {
            // The break sound plays at the player's position when one is found, otherwise at this
            // object.
            var at = hand != null && hand.GetPlayer() != null ? hand.GetPlayer().transform.position : transform.position;
            if (sfx != null && MCShield.Block.Length > 0)
            {
                // Random pitch from 0.8 to 1.2.
                sfx.pitch = 0.8f + UnityEngine.Random.value * 0.4f;
                SafeAudio.OneShot(sfx, MCShield.Block[UnityEngine.Random.Range(0, MCShield.Block.Length)], 1f);
            }
            jolt = P.joltTime;
            CL_CameraControl.Shake.Invoke(strong ? 0.05f : 0.02f);
            // A strong blow starts a 5 s cooldown keyed by prefab name, so Raised turns false and
            // drop climbs; zeroing raisedFor means Blocking needs another 0.25 s raised once it
            // ends.
            if (strong) { ItemCooldowns.Set(item.prefabName, 5f); MinerPickaxe.PlayBreak(at); raisedFor = 0f; }
            // Below 3 damage a block costs 1 wear; from 3 up it costs 1 plus the whole part, so
            // 4.7 costs 5 and 2.9 costs 1. A true result from Wear leads to the break sound and
            // destruction.
            if (MCItems.Wear(item, mcDamage >= 3f ? 1 + Mathf.FloorToInt(mcDamage) : 1, true))
            {
                MinerPickaxe.PlayBreak(at);
                Plugin.Log.LogInfo("[shield] the shield broke");
                try { if (!item.hasBeenDestroyed) item.Destroy(true); }
                catch (Exception e) { Plugin.Log.LogWarning($"[shield] destroy: {e.Message}"); }
            }
        }

        public override void Start()
        {
            base.Start();
            // Returning here leaves pivot and cam null, so LateUpdate skips posing and rendering.
            if (root == null || palm == null || fingers == null || MCShield.PlateMesh == null) { Plugin.Log.LogWarning("[shield] the hand is missing its parts"); return; }
            // Every stage object goes on layer 31 and the camera culls to that layer alone, so
            // scene geometry stays out of the textures.
            const int lay = 31;
            stage = new GameObject("ShieldStage");
            // Placed at y -10000, with x offset by the low 10 bits of the instance ID (0 to 1023)
            // times 8, so each instance sits somewhere between x 9000 and 17184.
            stage.transform.position = new Vector3(9000 + (GetInstanceID() & 0x3ff) * 8, -10000, 0);
            pivot = new GameObject("pivot").transform;
            pivot.SetParent(stage.transform, false);
            // A per-instance copy, destroyed in OnDestroy.
            mat = new Material(MCItems.StageMat(MCShield.Tex)) { name = "mc_shield_held" };
            plateR = Part("plate", MCShield.PlateMesh);
            handleR = Part("handle", MCShield.HandleMesh);
            foreach (var t in stage.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = lay;

            // an orthographic camera that sees only the stage layer and clears to transparent
            var cg = new GameObject("ShieldCam");
            cg.transform.SetParent(stage.transform, false);
            // The camera sits at z -40 and the parts at z 3, 43 units away, inside the 0.1 to 80
            // clip range.
            cg.transform.localPosition = new Vector3(0f, 0f, -40f);
            cam = cg.AddComponent<Camera>();
            // Disabled so it never draws on its own; only Render triggers it.
            cam.enabled = false; cam.orthographic = true; cam.orthographicSize = Ortho;
            // A transparent clear leaves the quads showing just the shield.
            cam.clearFlags = CameraClearFlags.SolidColor; cam.backgroundColor = new Color(0, 0, 0, 0);
            cam.cullingMask = 1 << lay; cam.nearClipPlane = 0.1f; cam.farClipPlane = 80f;
            // Point filtering keeps texels hard-edged when the 256-pixel texture is scaled onto
            // the quad.
            boardRT = new RenderTexture(Res, Res, 24, RenderTextureFormat.ARGB32) { filterMode = FilterMode.Point, name = "mc_shield_board" };
            handleRT = new RenderTexture(Res, Res, 24, RenderTextureFormat.ARGB32) { filterMode = FilterMode.Point, name = "mc_shield_handle" };

            MCHeldFX.EnsureStageLight();
            // the board under the hand, the handle over it
            boardQuad = Quad("ShieldBoard", boardRT, palm.sortingOrder - 1, out boardMat);
            handleQuad = Quad("ShieldHandle", handleRT, palm.sortingOrder + 1, out handleMat);

            sfx = gameObject.AddComponent<AudioSource>();
            sfx.playOnAwake = false; sfx.spatialBlend = 0f;
            if (AudioManager.instance != null) sfx.outputAudioMixerGroup = AudioManager.instance.gameMixer;
        }

        // a part of the shield model on the stage, under the pivot, with the shared stage material
        MeshRenderer Part(string name, Mesh mesh)
        {
            var g = new GameObject(name);
            g.transform.SetParent(pivot, false);
            // Offset from the pivot, so rotating the pivot swings the part around the stage
            // origin.
            g.transform.localPosition = new Vector3(0f, 0f, 3f);
            g.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = g.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return mr;
        }

        // a quad under the palm showing a render texture, sorted against the hand sprites
        GameObject Quad(string name, RenderTexture rt, int order, out Material m)
        {
            // Parented to the palm with its layer, so the quad follows root and sorts with the
            // hand sprites.
            var g = new GameObject(name) { layer = palm.gameObject.layer };
            g.transform.SetParent(palm.transform, false);
            g.AddComponent<MeshFilter>().sharedMesh = QuadMesh();
            var mr = g.AddComponent<MeshRenderer>();
            m = new Material(Shader.Find("Sprites/Default")) { mainTexture = rt, name = name };
            mr.sharedMaterial = m; mr.sortingLayerID = palm.sortingLayerID; mr.sortingOrder = order;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; mr.receiveShadows = false;
            return g;
        }

        // the unit square the textures are shown on
        static Mesh QuadMesh()
        {
            // Built once and shared by all instances; OnDestroy leaves it alone.
            if (quadMesh != null) return quadMesh;
            quadMesh = new Mesh { name = "mc_shield_quad" };
            // Corners run bottom-left, top-left, top-right, bottom-right with matching UVs, split
            // into triangles 0-1-2 and 0-2-3.
            quadMesh.SetVertices(new List<Vector3> { new(-0.5f, -0.5f, 0), new(-0.5f, 0.5f, 0), new(0.5f, 0.5f, 0), new(0.5f, -0.5f, 0) });
            quadMesh.SetUVs(0, new List<Vector2> { new(0, 0), new(0, 1), new(1, 1), new(1, 0) });
            quadMesh.SetTriangles(new[] { 0, 1, 2, 0, 2, 3 }, 0);
            quadMesh.RecalculateBounds();
            return quadMesh;
        }

        // --- the pose ---

        static float EaseOut(float x) { x = Mathf.Clamp01(x); return 1 - (1 - x) * (1 - x) * (1 - x); }
        /// <summary>
        /// A null or short array yields the fallback d.
        /// </summary>
        static float V(float[] a, int i, float d = 0) => a == null || a.Length <= i ? d : a[i];

        /// <summary>
        /// hand and grip switch over at t = 0.5 instead of blending; the rest blend, euler angles
        /// by the shortest turn, so 350 to 10 at 0.5 gives 0, not 180.
        /// </summary>
        static Now Lerp(in Now a, in Now b, float t)
        {
            var low = t < 0.5f;
            return new Now
            {
                hand = low ? a.hand : b.hand,
                gx = low ? a.gx : b.gx, gy = low ? a.gy : b.gy,
                rx = Mathf.Lerp(a.rx, b.rx, t), ry = Mathf.Lerp(a.ry, b.ry, t),
                rootRot = Mathf.Lerp(a.rootRot, b.rootRot, t), rootScale = Mathf.Lerp(a.rootScale, b.rootScale, t),
                ex = Mathf.LerpAngle(a.ex, b.ex, t), ey = Mathf.LerpAngle(a.ey, b.ey, t), ez = Mathf.LerpAngle(a.ez, b.ez, t),
                scale = Mathf.Lerp(a.scale, b.scale, t),
            };
        }

        Now Current()
        {
            var p = P;
            var r = EaseOut(raise);
            // Example: raise 0.5 eases to 0.875, which takes the second half with t = 0.75 between
            // rising and raised.
            var n = r < 0.5f ? Lerp(nowRest, nowRising, r * 2f) : Lerp(nowRising, nowRaised, (r - 0.5f) * 2f);
            if (jolt > 0 && p.joltTime > 0)
            {
                // A damped wobble of 1.5 sine cycles over joltTime: k is 0 at the start, −0.5
                // halfway (sin 1.5π × 0.5), and 0 at the end, scaling the jolt pose's offsets.
                var k = Mathf.Sin((1 - jolt / p.joltTime) * Mathf.PI * 3) * (jolt / p.joltTime);
                n.rx += nowJolt.rx * k; n.ry += nowJolt.ry * k; n.rootRot += nowJolt.rootRot * k;
                n.ex += nowJolt.ex * k; n.ey += nowJolt.ey * k; n.ez += nowJolt.ez * k;
            }
            var d = EaseOut(drop);
            // The drop blend is applied last, over the raise and jolt result.
            return d > 0 ? Lerp(n, nowDropped, d) : n;
        }

        static (Sprite back, Sprite front) HandOf(string hand)
        {
            // null maps to "" so it can key the dictionary.
            hand ??= "";
            if (handOf.TryGetValue(hand, out var h)) return h;
            MCShield.HandSprites.TryGetValue("HND_B" + hand, out var back);
            MCShield.HandSprites.TryGetValue("HND_F" + hand, out var front);
            // Misses are cached as null sprites; SetHand then keeps the current sprite.
            return handOf[hand] = (back, front);
        }

        static void SetHand(SpriteRenderer r, Sprite sp) { if (r != null && sp != null && r.sprite != sp) r.sprite = sp; }

        static int sceneStamp;
        static ShieldHand()
        {
            // A static constructor runs once, so there is one subscription; each scene load bumps
            // the stamp and makes every instance re-render.
            SceneManager.sceneLoaded += (Scene s, LoadSceneMode m) => { sceneStamp++; };
        }

        public override void LateUpdate()
        {
            if (root != null && pivot != null && cam != null)
            {
                var n = Current();
                var (backS, frontS) = HandOf(n.hand);
                SetHand(palm, backS);
                SetHand(fingers, frontS);
                palm.enabled = fingers.enabled = P.showHand;
                root.localPosition = new Vector3(n.rx, n.ry, root.localPosition.z);
                root.localRotation = Quaternion.Euler(0, 0, n.rootRot);
                root.localScale = Vector3.one * n.rootScale;
                // Grip is in pixels around 64, y flipped, 100 per unit: the default 82, 56 gives
                // (0.18, 0.08). Default scale 7 gives quads 2.8 units wide.
                var ph = new Vector3((n.gx - 64) / 100f, (64 - n.gy) / 100f, 0);
                var sc = 40f * n.scale / 100f;
                var ext = new Vector3(sc, sc, 1f);
                boardQuad.transform.localPosition = handleQuad.transform.localPosition = ph;
                boardQuad.transform.localScale = handleQuad.transform.localScale = ext;
                // re-render when the rotation changes, after a scene load, or if the target textures were lost
                if (n.ex != drawnEx || n.ey != drawnEy || n.ez != drawnEz || drawnScene != sceneStamp || !boardRT.IsCreated() || !handleRT.IsCreated()) { drawnEx = n.ex; drawnEy = n.ey; drawnEz = n.ez; drawnScene = sceneStamp; pivot.localRotation = Quaternion.Euler(n.ex, n.ey, n.ez); Render(); }
            }
            base.LateUpdate();
        }

        // renders the plate and the handle each into its own texture, with flat ambient light and no fog
        void Render()
        {
            // Ambient light and fog are global, so they are saved and restored in finally even if
            // a render throws.
            var saveAmb = RenderSettings.ambientLight; var saveFog = RenderSettings.fog;
            RenderSettings.ambientLight = new Color(0.62f, 0.62f, 0.62f); RenderSettings.fog = false;
            try
            {
                // Each pass enables one part, so the board texture holds only the plate and the
                // handle texture only the handle.
                plateR.enabled = true; handleR.enabled = false; cam.targetTexture = boardRT; cam.Render();
                plateR.enabled = false; handleR.enabled = true; cam.targetTexture = handleRT; cam.Render();
            }
            finally { plateR.enabled = true; RenderSettings.ambientLight = saveAmb; RenderSettings.fog = saveFog; }
        }

        void OnDestroy()
        {
            MCShield.Hands.Remove(this);
            // Destroying the stage also takes the pivot, parts and camera.
            if (stage != null) Destroy(stage);
            foreach (var o in new UnityEngine.Object[] { boardQuad, handleQuad, boardMat, handleMat, mat })
                if (o != null) Destroy(o);
            // Release frees the texture memory before the object is destroyed.
            foreach (var rt in new[] { boardRT, handleRT }) if (rt != null) { rt.Release(); Destroy(rt); }
        }

        [Serializable]
        class Pose
        {
            public float rootRot;
            public string hand = "2B2";
            /// <summary>
            /// A missing grip entry falls back to 64 in Now.Of, not to these defaults.
            /// </summary>
            public float[] grip = { 82, 56 };
            public float[] root = { -0.01f, -0.33f };
            public float rootScale = 1;
            public float[] euler = new float[3];
            public float scale = 7;
        }
        [Serializable]
        class Poses
        {
            /// <summary>
            /// False unless the json sets it, which hides both hand sprites.
            /// </summary>
            public bool showHand;
            public Pose rest = new();
            public Pose rising = new();
            public Pose raised = new();
            public Pose dropped = new();
            public Pose jolt = new();
            public float raiseTime = 0.18f;
            public float lowerTime = 0.22f;
            public float dropTime = 0.16f;
            public float joltTime = 0.32f;
        }
        struct Now
        {
            public string hand;
            public float gx, gy, rx, ry, rootRot, rootScale, ex, ey, ez, scale;
            public static Now Of(Pose p)
            {
                p ??= new Pose();
                // A null pose from the json is replaced by the defaults.
                return new Now { hand = p.hand, gx = V(p.grip, 0, 64), gy = V(p.grip, 1, 64), rx = V(p.root, 0), ry = V(p.root, 1), rootRot = p.rootRot, rootScale = p.rootScale, ex = V(p.euler, 0), ey = V(p.euler, 1), ez = V(p.euler, 2), scale = p.scale };
            }
        }
    }
}
