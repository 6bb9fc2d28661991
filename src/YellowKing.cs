/*
 * Builds a floating box-model figure from a JSON layout and a texture, keeps it turned toward the
 * camera, and, when it is the hunting kind, presses on the player while it is seen. The static
 * Load caches the art once for every instance. Appear, Figure and Stage make three kinds of
 * instance: the hunter stored in Current, a harmless court figure, and a lit, writhing copy for
 * the end scene. Start builds the meshes. Each Update then poses the body, runs the fade in or
 * out, turns body and head, and calls Threat and Lashing. Threat pulls the view and body, deals
 * damage and drains grip. Lashing runs the borrowed tongue's state machine. The shared statics
 * Grip, OnScreen and Pressure are written by Threat and cleared by Depart or by OnDestroy of the
 * current instance. A Harmony postfix registers a console command that spawns or removes him.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using HarmonyLib;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace HerobrineNotRemoved {
    /// <summary>
    /// The King in Yellow, a denizen built as a box model from king_game.json and
    /// king_game.png (made by tools/gen_king.py).
    ///
    /// He turns to face the viewer. While he is seen he pulls the camera and the
    /// climber toward himself, hurts them, drains the grip of holding hands and now
    /// and then tears a hand off its hold. Up close he lashes out with a tongue
    /// borrowed from the barnacle, tinted black, that grapples the climber and drags
    /// them in until it tires, is cut, or is pulled back.
    /// </summary>
    public class YellowKing : MonoBehaviour, AIGameEntity.Grappler {
        /// <summary>
        /// World units per model pixel. The model transform is scaled by this, so box coordinates
        /// stay in pixels, and every pixel figure used outside the model (lift, height, offsets) is
        /// multiplied by it.
        /// </summary>
        internal const float Px = 0.0703125f;

        /// <summary>How high his model floats above his position, in pixels.</summary>
        private const float Lift = 11f;

        /// <summary>
        /// Size of the black bar over his eyes: its width is CensorW pixels, and its height is
        /// CensorH times the head box's height, both scaled again by the per-jitter factor in
        /// Censor.
        /// </summary>
        private const float CensorW = 13.5f, CensorH = 0.56f;

        /// <summary>
        /// The hunting instance made by Appear. Figure and Stage never set it, and Vanish destroys
        /// it.
        /// </summary>
        internal static YellowKing Current;
        /// <summary>
        /// While true, no instance runs Threat or Lashing, whatever kind it is.
        /// </summary>
        internal static bool Court;

        /// <summary>A figure for his court: no danger, only the stare.</summary>
        internal bool npc;

        /// <summary>
        /// Angular speed of the sine behind the pull pulse in Threat, which gives a period of about
        /// 2π/2.6 ≈ 2.4 seconds between peaks.
        /// </summary>
        private const float PulseFreq = 2.6f;

        /// <summary>
        /// Ranges from 0 to 1. It rises by dt/6 each frame he is on screen and falls by dt/4
        /// otherwise. It scales the pull boost, tear chance, gaze damage and grip drain.
        /// </summary>
        internal static float Pressure;
        private const float PressureUp = 6f, PressureDown = 4f; // ~6s to bite hard, ~4s to forgive

        /// <summary>
        /// Pulse value from the previous seen frame, used to catch the rising crossing of 0.85. It
        /// is reset to 1 while unseen, so the first seen frame can never count as a peak.
        /// </summary>
        private float lastPulse;

        /// <summary>
        /// Current phase of the tongue. lashT counts seconds in that phase and is zeroed at every
        /// change.
        /// </summary>
        private Lash lash;
        /// <summary>
        /// Distance from mouth to tip while the tongue flies out, compared against TongueRange.
        /// </summary>
        private float lashT;
        private float lashLen;
        /// <summary>
        /// Smoothed value sent to the tongue shader's _Slack property.
        /// </summary>
        private float slack;
        /// <summary>
        /// World position of the tongue's end, moved by Lashing and used by DrawTongue.
        /// </summary>
        private Vector3 tip;
        /// <summary>
        /// Unit direction fixed at launch. The tongue does not steer after that.
        /// </summary>
        private Vector3 aim;
        /// <summary>
        /// Where the tip was when retraction began. Back eases from here to the mouth.
        /// </summary>
        private Vector3 backFrom;
        /// <summary>
        /// Clone of the barnacle tongue, parented to him. tongueVis is its first child (or the root
        /// itself) and is stretched along its z axis to reach the tip.
        /// </summary>
        private Transform tongueRoot;
        private Transform tongueVis;
        /// <summary>
        /// Per-renderer material instance taken from Renderer.material, destroyed in OnDestroy.
        /// </summary>
        private Material tongueMat;
        private UT_Damage tongueHurt;
        /// <summary>
        /// Set on the first MakeTongue call, so a failed borrow is not retried by this instance
        /// every frame.
        /// </summary>
        private bool tongueBuilt;

        /// <summary>
        /// Barnacle data shared by every instance and filled once by Barnacle(). The clip arrays
        /// are empty when a set is missing.
        /// </summary>
        private static Barnacle_Tongue_Interface_Module_Basic barnacle;
        private static AIGameEntity.Grappler.GrappleInfo grappleInfo;
        private static AudioClip[] lashReach;
        private static AudioClip[] lashLatch;
        private static AudioClip[] lashRetract;
        private static AudioClip[] lashGrab;
        private static AudioClip[] lashPull;
        private static AudioClip[] lashHurt;
        private static AudioClip[] lashGurgle;

        /// <summary>
        /// Spring-driven pose offsets, in degrees, that Update adds to the idle pose. The matching
        /// V fields are their velocities.
        /// </summary>
        private float lashPitch;
        private float lashArm;
        private float lashHead;
        private float lashRoll;
        private float nextPullSound;
        private float lashPitchV;
        private float lashArmV;
        private float lashHeadV;
        private float lashRollV;
        /// <summary>
        /// Marks that Barnacle() has already run. A failed borrow stays failed for the session.
        /// </summary>
        private static bool barnacleTried;

        /// <summary>
        /// 1 on frames when Threat has line of sight to him, else 0. Lashing also needs it above 0
        /// before it starts a lash.
        /// </summary>
        internal static float Grip;
        /// <summary>
        /// Last pulse value computed while he was seen, exposed for use outside this class.
        /// </summary>
        internal static float GripPulse;
        internal static bool OnScreen;

        /// <summary>
        /// Seconds of unbroken sight. It drops to 0 whenever sight breaks and is compared with
        /// nextLine to time spoken lines.
        /// </summary>
        private float seenFor;

        /// <summary>
        /// Makes sure the voice clips are requested only once, by the first Appear.
        /// </summary>
        private static bool voiceLoading;
        private static Data data;
        private static Texture2D tex;
        /// <summary>
        /// Emission texture that Glow fills with a darkened copy of the current pixels.
        /// </summary>
        private static Texture2D glow;
        /// <summary>
        /// basePx keeps the loaded pixels. nowPx is the working copy that Static blackens. glowPx
        /// is the reused buffer for the emission texture.
        /// </summary>
        private static Color32[] basePx;
        private static Color32[] nowPx;
        private static Color32[] glowPx;
        private static Material inner;
        private static Material outer;
        private static Material black;
        /// <summary>
        /// Marks that Load has been attempted. A failed load is not retried.
        /// </summary>
        private static bool tried;

        /// <summary>
        /// Child scaled by Px that holds the group transforms. It stays null until Build succeeds,
        /// and Update does nothing until then.
        /// </summary>
        private Transform model;
        /// <summary>
        /// Set by Stage. It switches timing to SceneClock, the material to the lit stage material
        /// with shadows, and the idle sway to Writhe. It also turns off Threat and Lashing.
        /// </summary>
        internal bool dying;
        /// <summary>
        /// Camera given by Stage. When it is null, Cam falls back to Camera.main.
        /// </summary>
        private Camera viewer;
        private static Material stageMat;
        /// <summary>
        /// Next time Writhe may move the parts again.
        /// </summary>
        private float nextJerk;
        /// <summary>
        /// Set by Depart. The fade-out in Update runs from leftAt and destroys the object after 0.5
        /// seconds.
        /// </summary>
        private bool leaving;
        private float leftAt;
        /// <summary>
        /// Seconds the arrival fade lasts.
        /// </summary>
        private const float Arrive = 0.9f;
        /// <summary>
        /// Grace seconds after he is born before coming close to him can start KingDeath.
        /// </summary>
        private const float SpareFor = 2f;
        private float nextDust;
        private Transform censor;
        /// <summary>
        /// Height of the box named "head", in pixels. It places the mouth, the eyes and the bar,
        /// and it sets the height his head pitches from.
        /// </summary>
        private float headH;
        /// <summary>
        /// Body yaw, eased slowly toward the viewer. headYaw and headPitch are relative to it and
        /// follow faster.
        /// </summary>
        private float bodyYaw;
        private float headYaw;
        private float headPitch;
        /// <summary>
        /// Value of Now when Build ran. Arrival, bobbing and SpareFor are measured from it.
        /// </summary>
        private float born;
        private float nextStatic;
        /// <summary>
        /// Next time Censor rolls a new jitter. jitter is that offset in world units, in the
        /// camera's right and up directions.
        /// </summary>
        private float jitterAt;
        private Vector2 jitter;
        private static bool blackened;

        /// <summary>
        /// A negative value means no lash is scheduled yet. The first Lashing call sets it 3 to 5
        /// seconds ahead.
        /// </summary>
        private float nextLash = -1f;
        /// <summary>
        /// Meshes this instance created, destroyed in OnDestroy.
        /// </summary>
        private readonly List<Mesh> made = new List<Mesh>();
        private float cutAt = -10f;
        /// <summary>
        /// Countdown to the next gaze damage. The first hit comes after 1 second on screen, then
        /// one every 0.5 seconds.
        /// </summary>
        private float hurtTimer = 1f;
        /// <summary>
        /// Threshold on seenFor for the next spoken line. The first comes after 1.5 seconds of
        /// sight, later ones 6 to 12 seconds apart.
        /// </summary>
        private float nextLine = 1.5f;
        private int lastLine = -1;
        /// <summary>
        /// Group name to the pivot transform created for it in Build. Every animation looks parts
        /// up here by name.
        /// </summary>
        private readonly Dictionary<string, Transform> groups = new Dictionary<string, Transform>();
        /// <summary>
        /// Layer forced on every child by Build. The value -1 leaves the default layers.
        /// </summary>
        private int stageLayer = -1;
        /// <summary>
        /// Rest local position of each group, read by Writhe as the point it jitters around.
        /// </summary>
        private readonly Dictionary<string, Vector3> basePos = new Dictionary<string, Vector3>();
        private float jitterScale = 1f;
        /// <summary>
        /// Name of the Build step in progress, written into the error log if Build throws.
        /// </summary>
        private string stage = "";
        /// <summary>
        /// Reused list that Show fills with renderers, so no new list is allocated per frame.
        /// </summary>
        private readonly List<Renderer> parts = new List<Renderer>();

        /// <summary>Turn toward him: how hard the view is pulled toward him.</summary>
        internal static float LookForce = 280f;

        /// <summary>How hard the climber is pulled toward him.</summary>
        internal static float PullForce = 0.9f;

        /// <summary>
        /// Damage per gaze tick, multiplied by 1 + 2 × Pressure. At full pressure that is 1.5 every
        /// half second.
        /// </summary>
        internal static float GazeDamage = 0.5f;

        /// <summary>How close the climber may come to his body before the end begins.</summary>
        internal static float Reach = 1.4f;

        /// <summary>Grip drained per second from each holding hand while he is on screen.</summary>
        internal static float StaminaDrain = 0.7f;

        /// <summary>Chance, at each pulse peak, that he tears a hand off its hold, plus what pressure adds.</summary>
        internal static float TearChance = 0.25f, TearMore = 0.4f;

        /// <summary>Grip a torn hand loses, and how long it must wait before it can grab again.</summary>
        internal static float TearStamina = 3.5f, TearWait = 0.5f;

        /// <summary>How far his tongue reaches, in units.</summary>
        internal static float TongueRange = 14f;
        /// <summary>
        /// Tip speed in units per second. At 22 the tip crosses the full 14-unit range in about
        /// 0.64 seconds.
        /// </summary>
        internal static float TongueSpeed = 22f;
        /// <summary>
        /// Seconds the retraction takes. The tip follows a smoothstep from backFrom to the mouth.
        /// </summary>
        internal static float TongueBack = 2.5f;
        /// <summary>
        /// The climber is caught when the tip's swept segment passes this close to the point 1.1
        /// above their feet.
        /// </summary>
        internal static float CatchRadius = 0.9f;

        /// <summary>Scales the barnacle's own pull strength while his tongue holds the climber.</summary>
        internal static float PullMore = 0.4f;

        /// <summary>How long he holds the climber he took, at most.</summary>
        internal static float HoldFor = 2.5f;

        /// <summary>
        /// Colour written to the tongue material's _Color property.
        /// </summary>
        internal static Color TongueTint = new Color(0.16f, 0.14f, 0.14f);

        /// <summary>
        /// Lines for Say. One is shown at random, never the same one twice in a row.
        /// </summary>
        private static readonly string[] Lines = new string[] {
            "You still pretend any of this means something.",
            "Keep climbing, Derek. It ends the same.",
            "You looked once. You never looked away.",
            "You still dream of the Sign. I put it there.",
            "There is no going back to before.",
            "I was done with you. Watching is more fun.",
            "Every block you break, I placed for you.",
            "Avery looked too. You were more fun.",
            "You know how this ends. You read it.",
            "Smile, Derek. You're still recording.",
            "You let them take you. I let you think it was your idea.",
            "Stop him? You can't even stop looking.",
            "Pretend harder, Derek.",
        };
        /// <summary>
        /// Empty until the voice coroutine started by Appear hands over its clips. Until then Say
        /// shows text with no sound.
        /// </summary>
        private static AudioClip[] voice = new AudioClip[0];
        private static readonly Color DustGold = new Color(1f, 0.76f, 0.18f);
        /// <summary>
        /// Candidate offsets for PlaceAhead, in units: height above the eye, distance ahead, and
        /// distance to the side. They are tried in order with height outermost, 150 spots in all,
        /// and the first spot that fits wins.
        /// </summary>
        private static readonly float[] TryUp = new float[] { 7f, 6f, 8f, 9f, 5f, 10f };
        private static readonly float[] TryAhead = new float[] { 3f, 2f, 4f, 1f, 5f };
        private static readonly float[] TryAcross = new float[] { 0f, -2f, 2f, -3.5f, 3.5f };
        /// <summary>
        /// LashVolume scales every tongue sound. LashNear is the distance where rolloff begins.
        /// LashMax caps how long a sound is kept, in seconds.
        /// </summary>
        internal static float LashVolume = 0.7f;
        internal static float LashNear = 3f;
        internal static float LashMax = 1.2f;
        /// <summary>
        /// Jitter amplitude per group, in model pixels, used by Writhe. Groups not listed stay at
        /// rest.
        /// </summary>
        private static readonly Dictionary<string, float> Shake = new Dictionary<string, float> {
            { "armR", 0.7f }, { "armL", 0.7f }, { "legR", 0.45f }, { "legL", 0.45f }, { "head", 0.35f }, { "body", 0.3f },
        };

        private Camera Cam => viewer != null ? viewer : Camera.main;

        /// <summary>
        /// The end scene runs on SceneClock, everything else on Time.time. Timers compared with Now
        /// must also be set from Now.
        /// </summary>
        private float Now => dying ? SceneClock.Now : Time.time;

        /// <summary>
        /// Falls back to 44 pixels tall before the art is loaded.
        /// </summary>
        internal static float Height => data == null ? 44 * Px : data.heightPx * Px;

        private static string Dir => Path.Combine(Plugin.AssetDir, "miner", "king");

        /// <summary>
        /// Loads the art once and caches it for every instance, returning true at once after a
        /// success. On the first call it reads and unflattens the JSON, loads the PNG, builds the
        /// emission texture and materials, and makes the black bar material. Any failure leaves
        /// data null and, since tried stays set, false for the rest of the session.
        /// </summary>
        private static bool Load() {
            if (data != null) {
                return true;
            }
            if (tried) {
                return false;
            }
            tried = true;
            try {
                data = JsonUtility.FromJson<Data>(File.ReadAllText(Path.Combine(Dir, "king_game.json")));
                data?.Unflatten();
                Plugin.Log.LogInfo(string.Format("[king] art: {0} boxes, {1} static pixels",
                    data?.boxes != null ? data.boxes.Length : -1,
                    data?.staticXY != null ? data.staticXY.Length / 2 : -1));
                tex = MinerPickaxe.Load(Path.Combine(Dir, "king_game.png"));
                // Either half missing means no art. Clearing data keeps later calls from treating
                // a half-loaded state as loaded.
                if (data == null || tex == null) {
                    data = null;
                    return false;
                }
                // Point filtering and clamping keep the pixel-art look and stop neighbouring UV
                // rects from bleeding into each other.
                tex.filterMode = FilterMode.Point;
                tex.wrapMode = TextureWrapMode.Clamp;
                basePx = tex.GetPixels32();
                // Static blackens pixels in this copy, so basePx stays as loaded.
                nowPx = (Color32[])basePx.Clone();
                Texture2D glowTex = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, false);
                glowTex.filterMode = FilterMode.Point;
                glowTex.wrapMode = TextureWrapMode.Clamp;
                glow = glowTex;
                glowPx = new Color32[basePx.Length];
                // Fills the emission texture before any material uses it.
                Glow();
                // Build gives inflated boxes the outer material and all others the inner one.
                inner = MCItems.TexturedMat(tex, false);
                outer = MCItems.TexturedMat(tex, true);
                // Where the shader has an _Emission slot, the darkened copy lights him with his
                // own colours.
                foreach (Material mat in new Material[] { inner, outer }) {
                    if (mat.HasProperty("_Emission")) {
                        mat.SetTexture("_Emission", glow);
                    }
                }
                // A 1×1 black texture for the eye bar. Its emission is set to black so it does not
                // light up.
                Texture2D pixel = new Texture2D(1, 1);
                pixel.SetPixel(0, 0, Color.black);
                pixel.Apply();
                black = MCItems.TexturedMat(pixel, false);
                if (black.HasProperty("_Emission")) {
                    black.SetTexture("_Emission", Texture2D.blackTexture);
                }
                return true;
            } catch (Exception e) {
                Plugin.Log.LogWarning("[king] art: " + e.Message);
                data = null;
                return false;
            }
        }

        /// <summary>
        /// Rebuilds the emission texture at 45% of each colour channel and keeps alpha. For example
        /// (200, 160, 40, 255) becomes (90, 72, 18, 255). The texture must be re-uploaded after
        /// every change to nowPx.
        /// </summary>
        private static void Glow() {
            for (int i = 0; i < nowPx.Length; i++) {
                Color32 px = nowPx[i];
                glowPx[i] = new Color32((byte)(px.r * 0.45f), (byte)(px.g * 0.45f), (byte)(px.b * 0.45f), px.a);
            }
            glow.SetPixels32(glowPx);
            glow.Apply(false);
        }

        /// <summary>
        /// Blackens the pixels listed in staticXY, once per session. The list holds flat x,y pairs
        /// counted from the top row, while texture rows count from the bottom, hence height − 1 −
        /// y. On a 64×64 texture, the pair (3, 0) writes index 63 × 64 + 3 = 4035. An odd trailing
        /// value is skipped by the loop bound.
        /// </summary>
        private static void Static() {
            if (blackened) {
                return;
            }
            blackened = true;
            int[] xy = data.staticXY;
            if (xy == null) {
                return;
            }
            int width = data.width;
            int height = data.height;
            for (int i = 0; i + 1 < xy.Length; i += 2) {
                nowPx[(height - 1 - xy[i + 1]) * width + xy[i]] = new Color32(0, 0, 0, 255);
            }
            tex.SetPixels32(nowPx);
            tex.Apply(false);
            Glow();
        }

        /// <summary>
        /// Makes the hunting instance at the given feet position, replacing any current one. It
        /// starts loading the voice clips on its first call and returns null when the art cannot
        /// load.
        /// </summary>
        internal static YellowKing Appear(Vector3 at) {
            if (!Load()) {
                Plugin.Log.LogWarning("[king] his art is missing (gen_king.py, deploy)");
                return null;
            }
            Vanish();
            if (!voiceLoading && Plugin.Instance != null) {
                voiceLoading = true;
                // The clips arrive whenever the coroutine finishes. Until then voice stays empty.
                Plugin.Instance.StartCoroutine(Drowned.Clips(Dir, "voice", 4, clips => voice = clips));
            }
            GameObject go = new GameObject("The King in Yellow");
            go.transform.position = at;
            Current = go.AddComponent<YellowKing>();
            Plugin.Log.LogInfo(string.Format("[king] he is here, at {0}", at));
            return Current;
        }

        /// <summary>
        /// Makes a harmless court figure. It does not touch Current, so any number of figures can
        /// stand beside the hunter.
        /// </summary>
        internal static YellowKing Figure(Vector3 at) {
            if (!Load()) {
                return null;
            }
            GameObject go = new GameObject("The King in Yellow (his court)");
            go.transform.position = at;
            YellowKing king = go.AddComponent<YellowKing>();
            king.npc = true;
            Plugin.Log.LogInfo(string.Format("[king] the figure at his court, at {0}", at));
            return king;
        }

        internal static void Vanish() {
            // At once, so his OnDestroy still finds him Current and clears the shared statics.
            if (Current != null) {
                DestroyImmediate(Current.gameObject);
            }
            // Also clears the field when the object was already destroyed elsewhere.
            Current = null;
        }

        /// <summary>
        /// Searches for a spot ahead of the camera where his body capsule hits nothing and both his
        /// chest and head can be seen from the eye. On success it returns true with the feet
        /// position. Otherwise it returns false with a spot 4 units straight ahead.
        /// </summary>
        internal static bool PlaceAhead(ENT_Player pl, out Vector3 feet) {
            Camera cam = Camera.main;
            // Without a main camera, the eye is taken as 1.6 units above the player.
            Vector3 eye = cam != null ? cam.transform.position : pl.transform.position + Vector3.up * 1.6f;
            Vector3 ahead = Vector3.ProjectOnPlane(cam != null ? cam.transform.forward : pl.transform.forward, Vector3.up);
            // When the view points almost straight up or down the flat forward vanishes, so the
            // player's forward is used instead.
            ahead = ahead.sqrMagnitude > 0.0001f ? ahead.normalized : pl.transform.forward;
            Vector3 across = Vector3.Cross(Vector3.up, ahead);
            // Skips layer 2, which Unity reserves for Ignore Raycast, and the player's own layer,
            // so the player never blocks a test.
            int mask = ~(1 << 2) & ~(1 << pl.gameObject.layer);
            float height = Height;
            float radius = 6 * Px;
            foreach (float up in TryUp) {
                foreach (float forward in TryAhead) {
                    foreach (float side in TryAcross) {
                        // Feet are set half a body height plus the lift below the probe point,
                        // which centres the body on that point.
                        Vector3 spot = eye + Vector3.up * up + ahead * forward + across * side - Vector3.up * (height / 2f + Lift * Px);
                        Vector3 body = spot + Vector3.up * (Lift * Px);
                        // A slightly fattened capsule (1.4 × 6 pixels in radius) over the body's
                        // height. Any overlap rejects the spot.
                        if (Physics.CheckCapsule(body + Vector3.up * radius, body + Vector3.up * (height - radius), radius * 1.4f, mask, QueryTriggerInteraction.Ignore)) {
                            continue;
                        }
                        Vector3 chest = body + Vector3.up * (height * 0.55f);
                        Vector3 head = body + Vector3.up * (height * 0.9f);
                        // Both rays must be clear, so a ledge that hides his head does not count
                        // as a fit.
                        if (!Physics.Linecast(eye, chest, mask, QueryTriggerInteraction.Ignore) && !Physics.Linecast(eye, head, mask, QueryTriggerInteraction.Ignore)) {
                            feet = spot;
                            return true;
                        }
                    }
                }
            }
            feet = eye + ahead * 4f - Vector3.up * (height / 2f);
            return false;
        }

        /// <summary>
        /// Building waits for Start, so fields set right after AddComponent (dying, viewer,
        /// stageLayer) are already in place. A failed build logs the step and removes the object.
        /// </summary>
        private void Start() {
            try {
                Build();
            } catch (Exception e) {
                Plugin.Log.LogError(string.Format("[king] not built ({0}): {1}", stage, e));
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Builds the model from the loaded boxes. Each group gets one transform at its pivot, made
        /// when its first box appears. Each box becomes a child mesh mirrored on x. The group is
        /// placed at (−px, py, pz) and the part at (px, −py, −pz) inside it, so at rest the offsets
        /// cancel and the mesh sits at the model origin. Rotating the group then turns its boxes
        /// around the pivot. The eye bar is added last, layers are applied, and he starts facing
        /// the camera.
        /// </summary>
        private void Build() {
            born = Now;
            stage = "boxes";
            // Start catches this and destroys the object.
            if (data.boxes == null || data.boxes.Length == 0) {
                throw new Exception("his boxes did not load (king_game.json)");
            }
            model = new GameObject("Model").transform;
            model.SetParent(transform, false);
            model.localScale = Vector3.one * Px;
            foreach (Box box in data.boxes) {
                Transform group;
                if (!groups.TryGetValue(box.group, out group)) {
                    group = new GameObject(box.group).transform;
                    group.SetParent(model, false);
                    if (box.hasPivot) {
                        group.localPosition = new Vector3(-box.pivot[0], box.pivot[1], box.pivot[2]);
                    }
                    groups[box.group] = group;
                }
                GameObject part = new GameObject(box.name);
                part.transform.SetParent(group, false);
                part.transform.localScale = new Vector3(-1f, 1f, 1f);
                if (box.hasPivot) {
                    part.transform.localPosition = new Vector3(box.pivot[0], -box.pivot[1], -box.pivot[2]);
                }
                Mesh mesh = Mesh(box);
                made.Add(mesh);
                part.AddComponent<MeshFilter>().sharedMesh = mesh;
                Renderer rend = part.AddComponent<MeshRenderer>();
                // The end scene gets the lit material with shadows. Otherwise inflated shell boxes
                // use the outer material and solid boxes the inner one.
                rend.sharedMaterial = dying ? StageMat() : box.inflate > 0f ? outer : inner;
                rend.shadowCastingMode = dying ? ShadowCastingMode.On : ShadowCastingMode.Off;
                if (box.name == "head") {
                    headH = box.size[1];
                }
            }
            // Rest positions are taken only after every group exists, for Writhe to shake around.
            foreach (KeyValuePair<string, Transform> pair in groups) {
                basePos[pair.Key] = pair.Value.localPosition;
            }

            stage = "censor";
            GameObject bar = new GameObject("Censor");
            // A unit quad centred on the origin. Censor scales it to the bar's size every frame.
            Mesh quad = new Mesh { name = "king_censor" };
            quad.SetVertices(new List<Vector3> { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f) });
            quad.SetUVs(0, new List<Vector2> { Vector2.zero, Vector2.right, Vector2.one, Vector2.up });
            quad.SetTriangles(new int[] { 0, 2, 1, 0, 3, 2 }, 0);
            quad.RecalculateNormals();
            quad.RecalculateBounds();
            made.Add(quad);
            bar.AddComponent<MeshFilter>().sharedMesh = quad;
            Renderer barRend = bar.AddComponent<MeshRenderer>();
            barRend.sharedMaterial = black;
            barRend.shadowCastingMode = ShadowCastingMode.Off;
            censor = bar.transform;
            // World position is kept on parenting. Censor places the bar again each frame anyway.
            censor.SetParent(transform, true);

            stage = "facing";
            // Covers every child, including the eye bar, so a camera for the end scene can pick
            // him out by layer.
            if (stageLayer >= 0) {
                foreach (Transform child in GetComponentsInChildren<Transform>(true)) {
                    child.gameObject.layer = stageLayer;
                }
            }
            // Starting already turned to the camera keeps him from swinging round during his first
            // frames.
            Camera cam = Cam;
            if (cam != null) {
                Vector3 toCam = cam.transform.position - transform.position;
                bodyYaw = Mathf.Atan2(toCam.x, toCam.z) * Mathf.Rad2Deg;
            }
            Plugin.Log.LogInfo(string.Format("[king] built: {0} boxes, {1} parts, {2:0.00} units tall", data.boxes.Length, groups.Count, Height));
        }

        /// <summary>
        /// Builds one box as six quads, each with its own four vertices so each can take its own UV
        /// rect. inflate grows the box by that many pixels on every side. A face rect is x, y,
        /// width, height in texture pixels from the top-left, so v is flipped. On a 64×64 texture
        /// the rect (8, 0, 8, 8) maps to u 0.125–0.25 and v 0.875–1.
        /// </summary>
        private Mesh Mesh(Box box) {
            float grow = box.inflate;
            float x0 = box.min[0] - grow;
            float y0 = box.min[1] - grow;
            float z0 = box.min[2] - grow;
            float x1 = box.min[0] + box.size[0] + grow;
            float y1 = box.min[1] + box.size[1] + grow;
            float z1 = box.min[2] + box.size[2] + grow;
            List<Vector3> pos = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> tris = new List<int>();
            float W = data.width;
            float H = data.height;

            // Takes the corners in the order bottom-left, bottom-right, top-right, top-left,
            // matched one to one by the UVs below, and adds two triangles.
            void Face(Vector3 v0, Vector3 v1, Vector3 v2, Vector3 v3, int[] rect) {
                int start = pos.Count;
                pos.Add(v0);
                pos.Add(v1);
                pos.Add(v2);
                pos.Add(v3);
                uv.Add(new Vector2(rect[0] / W, 1f - (rect[1] + rect[3]) / H));
                uv.Add(new Vector2((rect[0] + rect[2]) / W, 1f - (rect[1] + rect[3]) / H));
                uv.Add(new Vector2((rect[0] + rect[2]) / W, 1f - rect[1] / H));
                uv.Add(new Vector2(rect[0] / W, 1f - rect[1] / H));
                tris.Add(start);
                tris.Add(start + 1);
                tris.Add(start + 2);
                tris.Add(start);
                tris.Add(start + 2);
                tris.Add(start + 3);
            }

            Face(new Vector3(x0, y0, z1), new Vector3(x1, y0, z1), new Vector3(x1, y1, z1), new Vector3(x0, y1, z1), box.front);
            Face(new Vector3(x1, y0, z0), new Vector3(x0, y0, z0), new Vector3(x0, y1, z0), new Vector3(x1, y1, z0), box.back);
            Face(new Vector3(x1, y0, z1), new Vector3(x1, y0, z0), new Vector3(x1, y1, z0), new Vector3(x1, y1, z1), box.nx);
            Face(new Vector3(x0, y0, z0), new Vector3(x0, y0, z1), new Vector3(x0, y1, z1), new Vector3(x0, y1, z0), box.px);
            Face(new Vector3(x0, y1, z1), new Vector3(x1, y1, z1), new Vector3(x1, y1, z0), new Vector3(x0, y1, z0), box.top);
            Face(new Vector3(x0, y0, z0), new Vector3(x1, y0, z0), new Vector3(x1, y0, z1), new Vector3(x0, y0, z1), box.bottom);
            Mesh mesh = new Mesh { name = "king_" + box.name };
            mesh.SetVertices(pos);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Only renderers on active children are found, so an inactive tongue is left alone. The
        /// eye bar is switched together with the body.
        /// </summary>
        private void Show(bool on) {
            GetComponentsInChildren(false, parts);
            foreach (Renderer rend in parts) {
                rend.enabled = on;
            }
        }

        /// <summary>
        /// Runs each frame in a fixed order: pose, fade in or out, turning, then Threat and
        /// Lashing, then the static pass. LashPose must run before the model rotation because that
        /// rotation reads lashPitch.
        /// </summary>
        private void Update() {
            if (model == null) {
                return;
            }
            float now = Now;
            float age = now - born;
            float dt = dying ? SceneClock.Delta : Time.deltaTime;
            Camera cam = Cam;
            if (dying) {
                Writhe(now, dt);
            } else {
                // Bobs by 1.6 pixels around the lift height.
                model.localPosition = Vector3.up * ((Lift + 1.6f * Mathf.Sin(age * 0.9f)) * Px);
                LashPose(dt);
                model.localRotation = Quaternion.Euler(lashPitch, 0f, 2f * Mathf.Sin(age * 0.6f));
                // Idle limb sway, written in radians and converted to degrees. The arms also take
                // the tongue's arm offset.
                Turn("legR", (0.22f + 0.07f * Mathf.Sin(age * 0.9f - 0.9f)) * Mathf.Rad2Deg, 0f, 0.04f * Mathf.Rad2Deg);
                Turn("legL", (0.16f + 0.07f * Mathf.Sin(age * 0.9f - 1.3f)) * Mathf.Rad2Deg, 0f, -0.05f * Mathf.Rad2Deg);
                Turn("armR", (0.12f + 0.06f * Mathf.Sin(age * 0.9f - 1.1f)) * Mathf.Rad2Deg + lashArm, 0f, 0.09f * Mathf.Rad2Deg);
                Turn("armL", (0.12f + 0.06f * Mathf.Sin(age * 0.9f - 1.4f)) * Mathf.Rad2Deg + lashArm * 0.8f, 0f, -0.09f * Mathf.Rad2Deg);
            }

            // During arrival, t goes from 0 to 1 over 0.9 seconds. Each frame he is shown with
            // probability t², and he widens from 0.4 to full. At age 0.45, t is 0.5, so he shows
            // on about a quarter of frames at 0.7 width, while six gathering motes fly in.
            if (!dying && !leaving && !npc && age < Arrive) {
                float t = age / Arrive;
                Show(Random.value < t * t);
                transform.localScale = new Vector3(0.4f + 0.6f * t, 1f, 0.4f + 0.6f * t);
                for (int i = 0; i < 6; i++) {
                    Dust(true);
                }
            } else if (!dying && !leaving && transform.localScale.x < 1f) {
                transform.localScale = Vector3.one;
                Show(true);
            } else if (!dying && !leaving && !npc && now >= nextDust) {
                nextDust = now + Random.Range(0.15f, 0.4f);
                Dust(false);
            }

            // Over half a second he flickers out, narrows to 0.4 and stretches to 1.15 tall, then
            // is destroyed. The early return keeps the destroyed object from running the rest of
            // the frame.
            if (leaving) {
                float t = (now - leftAt) / 0.5f;
                Show(Random.value > t);
                transform.localScale = new Vector3(1f - 0.6f * t, 1f + 0.15f * t, 1f - 0.6f * t);
                if (t >= 1f) {
                    Destroy(gameObject);
                    return;
                }
            }

            if (cam != null) {
                Vector3 eye = cam.transform.position;
                Vector3 toEye = eye - transform.position;
                float yaw = Mathf.Atan2(toEye.x, toEye.z) * Mathf.Rad2Deg;
                // The body turns at about 0.8 of the gap per second. The head follows at six times
                // that speed and may lead the body by up to 70 degrees either way.
                bodyYaw = Mathf.LerpAngle(bodyYaw, yaw, Mathf.Min(1f, dt * 0.8f));
                transform.rotation = Quaternion.Euler(0f, bodyYaw, 0f);
                Transform head;
                if (groups.TryGetValue("head", out head)) {
                    float wantYaw = Mathf.Clamp(Mathf.DeltaAngle(bodyYaw, yaw), -70f, 70f);
                    if (dying) {
                        wantYaw += Random.Range(-3f, 3f);
                    }
                    Vector3 headPos = head.position;
                    float flat = new Vector2(eye.x - headPos.x, eye.z - headPos.z).magnitude;
                    // Pitch toward the eye from the middle of the head box, limited to ±45
                    // degrees. It is negated because a positive x rotation tilts the head down.
                    float wantPitch = Mathf.Clamp(-Mathf.Atan2(eye.y - (headPos.y + headH * Px / 2f), flat) * Mathf.Rad2Deg, -45f, 45f);
                    headYaw = Mathf.LerpAngle(headYaw, wantYaw, Mathf.Min(1f, dt * 6f));
                    headPitch = Mathf.LerpAngle(headPitch, wantPitch, Mathf.Min(1f, dt * 6f));
                    head.localRotation = Quaternion.Euler(headPitch + lashHead, headYaw, lashRoll);
                    Censor(head, eye);
                }
            }
            // Only a hunter that is alive, staying and not in court threatens.
            if (cam != null && !dying && !leaving && !Court && !npc) {
                Threat(cam, dt);
            }
            // This also runs while he is leaving, so Lashing can release the player and hide the
            // tongue.
            if (!dying && !Court && !npc) {
                Lashing(cam, dt);
            }
            // Static returns at once once it has run, so after the first pass this call costs
            // nothing.
            if (now >= nextStatic) {
                nextStatic = now + 1f / 14f;
                Static();
            }
        }

        /// <summary>
        /// Chooses a target pose offset for the current tongue phase, then moves the four springs
        /// toward it. The springs are stepped in slices no longer than 1/120 s to stay stable on
        /// slow frames. A 0.05 s frame becomes 6 steps of about 0.0083 s.
        /// </summary>
        private void LashPose(float dt) {
            float pitch = 0f;
            float arm = 0f;
            float head = 0f;
            float roll = 0f;
            float time = Time.time;
            switch (lash) {
            case Lash.Wind:
                // Winds up over the same 0.6 seconds that Lashing spends in Wind.
                float wind = Mathf.Clamp01(lashT / 0.6f);
                pitch = -4f * wind;
                arm = 7f * wind;
                head = -7f * wind;
                roll = 3f * wind;
                break;
            case Lash.Out:
                // A strong forward snap for the first 0.3 seconds of the throw, then a smaller
                // lean.
                bool early = lashT < 0.3f;
                pitch = early ? 6f : 2f;
                arm = early ? 4f : 2f;
                head = early ? 5f : 1f;
                break;
            case Lash.Lie:
                pitch = 1f;
                head = 2f;
                break;
            // Leans back and sways while hauling the climber in.
            case Lash.Caught:
                float sway = Mathf.Sin(time * 3.2f);
                pitch = -5f + 1.5f * sway;
                arm = -6f + 2f * sway;
                head = -2f;
                roll = 9f;
                break;
            }
            int steps = Mathf.Max(1, Mathf.CeilToInt(dt * 120f));
            float step = dt / steps;
            for (int i = 0; i < steps; i++) {
                Spring(ref lashPitch, ref lashPitchV, pitch, 55f, 0.75f, step);
                Spring(ref lashArm, ref lashArmV, arm, 40f, 0.6f, step);
                Spring(ref lashHead, ref lashHeadV, head, 70f, 0.7f, step);
                Spring(ref lashRoll, ref lashRollV, roll, 30f, 0.8f, step);
            }
        }

        /// <summary>
        /// One step of a damped spring. With stiffness k the natural frequency is √k rad/s, and
        /// zeta below 1 lets it overshoot a little. With k = 55 that is about 7.4 rad/s.
        /// </summary>
        private static void Spring(ref float v, ref float vel, float want, float k, float zeta, float h) {
            vel += (k * (want - v) - 2f * Mathf.Sqrt(k) * zeta * vel) * h;
            v += vel * h;
        }

        /// <summary>
        /// Kicks the spring velocities, not the values, so the head snaps back and the arm and roll
        /// jerk, then settle on their own.
        /// </summary>
        private void Jolt() {
            lashHeadV -= 160f;
            lashPitchV -= 70f;
            lashArmV += Random.Range(-90f, 90f);
            lashRollV += Random.Range(-60f, 60f);
        }

        /// <summary>
        /// Uses RaycastAll so hits on his own colliders, such as the tongue, are skipped. Any other
        /// hit counts as blocking.
        /// </summary>
        private bool Blocked(Vector3 from, Vector3 dir, float dist, int mask) {
            foreach (RaycastHit hit in Physics.RaycastAll(from, dir, dist, mask, QueryTriggerInteraction.Ignore)) {
                if (!hit.transform.IsChildOf(transform)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A point 55% up his body, above the lift. This is what is tested for sight and what the
        /// pull aims at.
        /// </summary>
        private Vector3 Middle => transform.position + Vector3.up * ((Lift + data.heightPx * 0.55f) * Px);

        /// <summary>
        /// Runs the hunter's effect on the player each frame. It checks the reach that ends the
        /// run, decides whether he is seen and on screen, updates Pressure, and, while seen, pulses
        /// the view turn and body pull, tears hands at pulse peaks, deals gaze damage, drains grip
        /// and schedules lines.
        /// </summary>
        private void Threat(Camera cam, float dt) {
            ENT_Player pl = ENT_Player.playerObject;
            CL_GameManager game = CL_GameManager.gMan;
            // A pause freezes everything. A missing or dead player also clears Grip and Pressure.
            if (pl == null || pl.dead || game == null || game.isPaused) {
                if (pl == null || pl.dead) {
                    Grip = Pressure = 0f;
                }
                return;
            }
            Vector3 feet = transform.position + Vector3.up * (Lift * Px);
            // The point on his vertical axis nearest the player's chest (0.9 above the feet),
            // limited to his body. If his feet are at y 10 and he is 3.09 tall, a chest at y 12
            // gives y 12 and a chest at y 20 gives y 13.09.
            Vector3 nearest = feet + Vector3.up * Mathf.Clamp(pl.transform.position.y + 0.9f - feet.y, 0f, data.heightPx * Px);
            if (Time.time - born >= SpareFor && Vector3.Distance(pl.transform.position + Vector3.up * 0.9f, nearest) < Reach) {
                KingDeath.Begin();
                return;
            }
            Vector3 eye = cam.transform.position;
            Vector3 middle = Middle;
            Vector3 toHim = middle - eye;
            float dist = toHim.magnitude;
            int mask = ~(1 << 2) & ~(1 << pl.gameObject.layer);
            // The ray stops 0.5 short of his middle, so geometry inside his body does not hide
            // him.
            bool seen = dist > 0.1f && !Blocked(eye, toHim / dist, dist - 0.5f, mask);
            seenFor = seen ? seenFor + dt : 0f;
            Grip = seen ? 1f : 0f;
            Vector3 view = cam.WorldToViewportPoint(middle);
            // He must be in front of the camera and inside the viewport with a 5% margin.
            OnScreen = seen && view.z > 0f && view.x > -0.05f && view.x < 1.05f && view.y > -0.05f && view.y < 1.05f;
            Pressure = Mathf.Clamp01(Pressure + (OnScreen ? dt / PressureUp : -dt / PressureDown));
            // Resetting the timers means damage and the pulse edge start fresh when sight returns.
            if (!seen) {
                hurtTimer = 1f;
                lastPulse = 1f;
                return;
            }
            // Cubing the raised sine keeps the pulse low most of the time with short peaks. A sine
            // of 0 gives 0.125 and a sine of 1 gives 1.
            float pulse = Mathf.Pow(0.5f + 0.5f * Mathf.Sin(Time.time * PulseFreq), 3f);
            GripPulse = pulse;
            // From 1 with no pressure up to 2.5 at full pressure.
            float boost = 1f + 1.5f * Pressure;
            // True only on the frame the pulse first crosses 0.85, so there is at most one tear
            // chance per cycle.
            bool peak = lastPulse < 0.85f && pulse >= 0.85f;
            lastPulse = pulse;
            // The chance grows from 0.25 at no pressure to 0.65 at full.
            if (peak && pl.IsHanging() && Random.value < TearChance + TearMore * Pressure) {
                Tear(pl);
            }
            // His direction in camera space, turned into the degrees of pitch and yaw away from
            // the centre of view.
            Vector3 local = cam.transform.InverseTransformDirection(toHim / dist);
            float yaw = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
            float pitch = -Mathf.Atan2(local.y, new Vector2(local.x, local.z).magnitude) * Mathf.Rad2Deg;
            Vector2 off = new Vector2(pitch, yaw);
            float angle = off.magnitude;
            if (angle > 0.5f) {
                // The turn strength grows with the angle until 20 degrees and is halved on a
                // gamepad. At 10 degrees off, full pulse, no pressure and a 0.016 s frame, the
                // turn is 280 × 0.5 × 0.016 ≈ 2.24.
                Vector2 turn = off / angle * (LookForce * boost * pulse * Mathf.Min(1f, angle / 20f) * dt * (InputManager.IsGamepad() ? 0.5f : 1f));
                pl.AddRotationVelocity(new Vector3(turn.x, turn.y, 0f));
            }
            pl.AddForce(toHim / dist * (PullForce * boost * pulse * dt), "denizen");
            if (OnScreen) {
                hurtTimer -= dt;
                if (hurtTimer <= 0f) {
                    hurtTimer = 0.5f;
                    // Damage grows with Pressure: 0.5 at none, 1.5 at full.
                    pl.Damage(Damageable.DamageInfo.CreateDamageInfo(GazeDamage * (1f + 2f * Pressure), "yellowking"));
                }
                // Only hands that are climbing lose grip: 0.7 per second, doubled at full
                // pressure.
                foreach (ENT_Player.Hand hand in pl.hands) {
                    if (hand != null && hand.interactState == ENT_Player.InteractType.climbing) {
                        hand.DamageGripStrength(StaminaDrain * (1f + Pressure) * dt);
                    }
                }
            } else {
                hurtTimer = 1f;
            }
            if (seenFor >= nextLine) {
                nextLine = seenFor + Random.Range(6f, 12f);
                Say();
            }
        }

        /// <summary>
        /// Borrows a small barnacle's tongue, its grapple settings and its sound sets from the
        /// game's prefab. A success is cached and a failure is not retried. Everything after the
        /// sound lookup only writes details of the prefab to the log.
        /// </summary>
        internal static bool Barnacle() {
            if (barnacle != null) {
                return true;
            }
            if (barnacleTried) {
                return false;
            }
            barnacleTried = true;
            try {
                GameObject prefab = CL_AssetManager.GetAssetGameObject("Denizen_Barnacle_Small", "");
                DEN_Barnacle den = prefab != null ? prefab.GetComponentInChildren<DEN_Barnacle>(true) : null;
                barnacle = den != null ? den.tongueInterface as Barnacle_Tongue_Interface_Module_Basic : null;
                if (barnacle == null || barnacle.tongues == null || barnacle.tongues.Count == 0 || barnacle.tongues[0].tongue == null) {
                    barnacle = null;
                    Plugin.Log.LogWarning("[king] no barnacle tongue to borrow");
                    return false;
                }
                // Falls back to default grapple settings when the prefab has none.
                grappleInfo = den.grappleInfo ?? new AIGameEntity.Grappler.GrappleInfo();
                UT_AudioClipHandler handler = den.clipHandler != null ? den.clipHandler : prefab.GetComponentInChildren<UT_AudioClipHandler>(true);

                // Returns the non-null clips of the named set in the "barnacle" group. A missing
                // group, set or clip list, or any exception, gives an empty array, so LashSound
                // stays silent for it.
                AudioClip[] Clips(string setName) {
                    try {
                        if (handler?.groups != null) {
                            foreach (UT_AudioClipHandler.AudioGroup group in handler.groups) {
                                if (group != null && group.name == "barnacle" && group.audioSets != null) {
                                    foreach (UT_AudioClipHandler.AudioSet set in group.audioSets) {
                                        if (set != null && set.name == setName && set.clips != null) {
                                            return set.clips.FindAll(clip => clip != null).ToArray();
                                        }
                                    }
                                }
                            }
                        }
                    } catch {
                    }
                    return new AudioClip[0];
                }

                lashReach = Clips("reach");
                lashLatch = Clips("latch");
                lashRetract = Clips("retract");
                lashGrab = Clips("grabbed-object");
                lashPull = Clips("pull-target");
                lashHurt = Clips("hurt");
                lashGurgle = Clips("burp");
                Plugin.Log.LogInfo(string.Format("[king] a barnacle's tongue borrowed (pull {0}, sounds {1}/{2}/{3}/{4})",
                    barnacle.pullStrength, lashReach.Length, lashLatch.Length, lashRetract.Length, lashGrab.Length));
                try {
                    if (handler != null && handler.groups != null) {
                        foreach (UT_AudioClipHandler.AudioGroup group in handler.groups) {
                            Plugin.Log.LogInfo("[king] barnacle sounds: group '" + group.name + "': " + string.Join(", ", group.audioSets.ConvertAll(set => set.name)));
                        }
                    }
                    foreach (Transform part in barnacle.tongues[0].tongue.GetComponentsInChildren<Transform>(true)) {
                        string line = string.Format("[king] tongue part '{0}' active {1} scale {2} layer {3}",
                            part.name, part.gameObject.activeSelf, part.localScale, part.gameObject.layer);
                        foreach (Component comp in part.GetComponents<Component>()) {
                            line = line + " | " + comp.GetType().Name;
                        }
                        Renderer rend = part.GetComponent<Renderer>();
                        if (rend != null && rend.sharedMaterial != null) {
                            Shader shader = rend.sharedMaterial.shader;
                            line += string.Format(" | enabled {0} shader '{1}':", rend.enabled, shader.name);
                            for (int i = 0; i < shader.GetPropertyCount(); i++) {
                                line = line + " " + shader.GetPropertyName(i);
                            }
                        }
                        MeshFilter filter = part.GetComponent<MeshFilter>();
                        if (filter != null && filter.sharedMesh != null) {
                            line += string.Format(" | mesh bounds {0}", filter.sharedMesh.bounds);
                        }
                        Plugin.Log.LogInfo(line);
                    }
                } catch (Exception e) {
                    Plugin.Log.LogInfo("[king] (reading the barnacle: " + e.Message + ")");
                }
                return true;
            } catch (Exception e) {
                Plugin.Log.LogWarning("[king] the barnacle: " + e.Message);
                barnacle = null;
                return false;
            }
        }

        /// <summary>
        /// Clones the borrowed tongue under him. It strips the handholds so the climber cannot hold
        /// on to it, darkens its particles and material, and hooks its damage and kill events. The
        /// clone starts inactive until DrawTongue shows it. If the borrow failed, tongueRoot stays
        /// null and Lashing does nothing.
        /// </summary>
        private void MakeTongue() {
            tongueBuilt = true;
            if (!Barnacle()) {
                return;
            }
            GameObject copy = Instantiate(barnacle.tongues[0].tongue.gameObject, transform);
            copy.name = "Tongue";
            tongueRoot = copy.transform;
            tongueRoot.localScale = Vector3.one;
            // Destroy takes effect at the end of the frame, before the clone is ever shown.
            foreach (CL_Handhold hold in copy.GetComponentsInChildren<CL_Handhold>(true)) {
                Destroy(hold);
            }
            tongueVis = tongueRoot.childCount > 0 ? tongueRoot.GetChild(0) : tongueRoot;
            foreach (ParticleSystem ps in copy.GetComponentsInChildren<ParticleSystem>(true)) {
                ParticleSystem.MainModule main = ps.main;
                main.startColor = new Color(0.06f, 0.05f, 0.05f, 1f);
            }
            Renderer rend = tongueVis.GetComponent<Renderer>();
            if (rend != null) {
                // Reading Renderer.material makes a per-renderer copy, so tinting it leaves the
                // barnacle's own material unchanged.
                tongueMat = rend.material;
                if (tongueMat.HasProperty("_Color")) {
                    tongueMat.SetColor("_Color", TongueTint);
                }
                if (tongueMat.HasProperty("_Emission")) {
                    tongueMat.SetTexture("_Emission", Texture2D.blackTexture);
                }
            }
            tongueHurt = tongueVis.GetComponent<UT_Damage>() ?? copy.GetComponentInChildren<UT_Damage>(true);
            if (tongueHurt != null) {
                tongueHurt.hitParticle = "";
                // Each hit puffs dark motes somewhere between 40% and 90% of the way from the
                // mouth to the tip.
                tongueHurt.DamageAction += amount => {
                    Sprite[] frames = HerobrineFX.GenericFrames;
                    if (frames == null || frames.Length == 0) {
                        return;
                    }
                    Vector3 at = Vector3.Lerp(Mouth, tip, Random.Range(0.4f, 0.9f));
                    for (int i = 0; i < 10; i++) {
                        MCParticles.Sprite(frames, at + Random.insideUnitSphere * 0.15f, Random.insideUnitSphere * 0.075f, 0.4f, 0.96f, Random.Range(10, 22), Random.Range(0.07f, 0.12f), new Color(0.05f, 0.04f, 0.04f, 1f));
                    }
                };
            }
            if (tongueHurt != null) {
                // A kill counts as a cut only while the tongue is out, lying or holding. It jolts
                // him, plays the hurt sound and starts the retraction.
                tongueHurt.KillAction += () => {
                    if (lash == Lash.Out || lash == Lash.Caught || lash == Lash.Lie) {
                        Plugin.Log.LogInfo("[king] his tongue is cut loose");
                        cutAt = Time.time;
                        Jolt();
                        LashSound(lashHurt, Mouth, 0.85f);
                        Retract();
                    }
                };
            }
            copy.SetActive(false);
        }

        /// <summary>
        /// A point in the head's space, in model pixels: 4.5 forward and 28% of the head's height
        /// up. Without a head group it falls back to Middle.
        /// </summary>
        private Vector3 Mouth {
            get {
                Transform head;
                if (!groups.TryGetValue("head", out head)) {
                    return Middle;
                }
                return head.TransformPoint(new Vector3(0f, headH * 0.28f, 4.5f));
            }
        }

        /// <summary>
        /// Uses the barnacle's grapple settings once borrowed, or defaults before that.
        /// </summary>
        public AIGameEntity.Grappler.GrappleInfo GetGrappleInfo() {
            return grappleInfo ?? new AIGameEntity.Grappler.GrappleInfo();
        }

        /// <summary>
        /// Lets the game's grapple code end the hold, which starts the retraction.
        /// </summary>
        public void ReleaseGrapple() {
            Retract();
        }

        /// <summary>
        /// Always releases the player's grapple by him, but starts Back only from an extended
        /// phase, so a second call during Back or Idle does not restart it. It then resets the
        /// tongue's health so each lash can be cut afresh.
        /// </summary>
        private void Retract() {
            ENT_Player pl = ENT_Player.playerObject;
            if (pl != null) {
                pl.SetGrappled(false, this);
            }
            if (lash == Lash.Out || lash == Lash.Lie || lash == Lash.Caught) {
                lash = Lash.Back;
                lashT = 0f;
                backFrom = tip;
                LashSound(lashRetract, tip, 1f);
            }
            tongueHurt?.ResetHealth();
        }

        /// <summary>
        /// Runs the tongue each frame: Idle waits for its schedule and sight; Wind lasts 0.6 s; Out
        /// flies straight until it catches the climber, hits something or runs out of range; Lie
        /// rests 0.35 s; Back returns over TongueBack seconds; Caught holds for up to HoldFor
        /// seconds while pulling. Retract moves any extended phase to Back. DrawTongue runs at the
        /// end of every unpaused frame.
        /// </summary>
        private void Lashing(Camera cam, float dt) {
            if (!tongueBuilt) {
                MakeTongue();
            }
            if (tongueRoot == null) {
                return;
            }
            ENT_Player pl = ENT_Player.playerObject;
            float time = Time.time;
            if (nextLash < 0f) {
                nextLash = time + Random.Range(3f, 5f);
            }
            Vector3 mouth = Mouth;
            // When he is leaving or the player is gone, any hold is released and the tongue is
            // hidden and reset to Idle at once.
            if (leaving || pl == null || pl.dead) {
                if (lash == Lash.Caught && pl != null) {
                    pl.SetGrappled(false, this);
                }
                lash = Lash.Idle;
                tongueRoot.gameObject.SetActive(false);
                return;
            }
            // A pause stops both the clock and the drawing, so the tongue stays frozen as it was.
            if (CL_GameManager.gMan == null || CL_GameManager.gMan.isPaused) {
                return;
            }
            Vector3 target = pl.transform.position + Vector3.up * 1.1f;
            lashT += dt;
            int mask = ~(1 << 2) & ~(1 << pl.gameObject.layer);
            switch (lash) {
            case Lash.Idle:
                // Needs a due schedule, current sight and the mouth within range of the target.
                if (time >= nextLash && Grip > 0f && Vector3.Distance(mouth, target) < TongueRange) {
                    lash = Lash.Wind;
                    lashT = 0f;
                    LashSound(lashGurgle, mouth, 1f);
                }
                break;
            case Lash.Wind:
                jitterAt = 0f;
                if (lashT >= 0.6f) {
                    lash = Lash.Out;
                    lashT = 0f;
                    tip = mouth;
                    // Stops the tongue's colliders from pushing the player's body while it reaches
                    // through them.
                    Collider body = pl.GetComponent<Collider>();
                    if (body != null) {
                        foreach (Collider part in tongueRoot.GetComponentsInChildren<Collider>(true)) {
                            Physics.IgnoreCollision(body, part, true);
                        }
                    }
                    // Leads the target by a quarter second of the player's velocity.
                    Vector3 lead = pl.cCon != null ? pl.cCon.velocity * 0.25f : Vector3.zero;
                    aim = (target + lead - mouth).normalized;
                    LashSound(lashReach, mouth, 1f);
                }
                break;
            case Lash.Out: {
                    Vector3 from = tip;
                    tip += aim * (TongueSpeed * dt);
                    lashLen = Vector3.Distance(mouth, tip);
                    // Tests the whole step from the last tip to the new one, so a fast tip cannot
                    // jump past the climber. At 22 units per second and 60 fps a step is about
                    // 0.37 units.
                    if (SegmentDistance(target, from, tip) < CatchRadius) {
                        lash = Lash.Caught;
                        lashT = 0f;
                        pl.SetGrappled(true, this);
                        try {
                            // Lets go of any hold the climber has. An exception here leaves the
                            // catch in place.
                            pl.DropHang(0.4f, 1f, false, "drop", true);
                        } catch {
                        }
                        LashSound(lashGrab, target, 1f);
                        Plugin.Log.LogInfo("[king] his tongue has the climber");
                    } else {
                        RaycastHit hit;
                        // A wall stops the tip where it hit, and the tongue lies there with the
                        // latch sound.
                        if (Physics.Linecast(from, tip, out hit, mask, QueryTriggerInteraction.Ignore)) {
                            tip = hit.point;
                            lash = Lash.Lie;
                            lashT = 0f;
                            LashSound(lashLatch, tip, 1f);
                        } else if (lashLen >= TongueRange) {
                            lash = Lash.Lie;
                            lashT = 0f;
                        }
                    }
                    break;
                }
            case Lash.Lie:
                if (lashT >= 0.35f) {
                    Retract();
                }
                break;
            case Lash.Back: {
                    float t = Mathf.Clamp01(lashT / TongueBack);
                    // Smoothstep: slow at both ends, so the tongue eases off the spot and settles
                    // into the mouth.
                    tip = Vector3.Lerp(backFrom, mouth, t * t * (3f - 2f * t));
                    if (t >= 1f) {
                        lash = Lash.Idle;
                        // The next lash comes 4 to 7 seconds after the tongue is back.
                        nextLash = time + Random.Range(4f, 7f);
                    }
                    break;
                }
            case Lash.Caught:
                // The tip stays on the player's controller surface nearest the tongue's base.
                tip = pl.cCon != null ? pl.cCon.ClosestPoint(tongueVis.position) : target;
                // The grapple is set again every frame while held.
                pl.SetGrappled(true, this);
                if (lashT >= HoldFor) {
                    Plugin.Log.LogInfo("[king] his tongue tires and lets go");
                    Retract();
                } else {
                    // The pull grows with distance: up to 5 units it is 1, and at 6 units it is
                    // 1.2, capped at 1.5 from 7.5 units.
                    float stretch = Mathf.Clamp(Vector3.Distance(mouth, pl.transform.position) / 5f, 1f, 1.5f);
                    if (time >= nextPullSound) {
                        nextPullSound = time + Random.Range(1.6f, 2.2f);
                        LashSound(lashPull, mouth, 0.55f);
                    }
                    // Uses the barnacle's own pull strength, scaled by PullMore and the stretch,
                    // toward his middle.
                    pl.TonguePull((Middle - pl.transform.position).normalized * (dt * barnacle.pullStrength * PullMore * stretch));
                }
                break;
            }
            DrawTongue(mouth);
        }

        /// <summary>
        /// Plays a random clip from the set as a 3D sound at a point, on the game mixer when there
        /// is one. ShortSound is given the source and a time of the clip's length capped at
        /// LashMax. An empty or null set plays nothing.
        /// </summary>
        private static void LashSound(AudioClip[] clips, Vector3 at, float vol = 1f) {
            if (clips == null || clips.Length == 0) {
                return;
            }
            AudioClip clip = clips[Random.Range(0, clips.Length)];
            GameObject go = new GameObject("KingLashSound");
            go.transform.position = at;
            AudioSource source = go.AddComponent<AudioSource>();
            source.clip = clip;
            source.volume = LashVolume * vol;
            source.spatialBlend = 1f;
            source.minDistance = LashNear;
            source.maxDistance = 40f;
            source.rolloffMode = AudioRolloffMode.Logarithmic;
            if (AudioManager.instance != null) {
                source.outputAudioMixerGroup = AudioManager.instance.gameMixer;
            }
            source.Play();
            go.AddComponent<ShortSound>().Set(source, Mathf.Min(clip.length, LashMax));
        }

        /// <summary>
        /// Distance from p to the segment a–b, found by projecting p onto the segment and clamping
        /// to its ends. For p = (1, 1, 0), a = origin and b = (2, 0, 0), t is 0.5, the nearest
        /// point is (1, 0, 0) and the distance is 1. A segment of near-zero length falls back to a.
        /// </summary>
        private static float SegmentDistance(Vector3 p, Vector3 a, Vector3 b) {
            Vector3 ab = b - a;
            float t = ab.sqrMagnitude > 1e-06f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
            return Vector3.Distance(p, a + ab * t);
        }

        /// <summary>
        /// Shows the tongue in every phase but Idle and Wind. It sets the root at the mouth, aims
        /// the visual at the tip and stretches it along z to the tip's distance. It hides the
        /// tongue while that distance is under 0.05, and feeds wiggle, length and slack to the
        /// material.
        /// </summary>
        private void DrawTongue(Vector3 mouth) {
            bool shown = lash == Lash.Out || lash == Lash.Lie || lash == Lash.Back || lash == Lash.Caught;
            tongueRoot.gameObject.SetActive(shown);
            if (!shown) {
                return;
            }
            tongueRoot.position = mouth;
            float length = Vector3.Distance(tongueVis.position, tip);
            if (length < 0.05f) {
                tongueRoot.gameObject.SetActive(false);
                return;
            }
            tongueVis.rotation = Quaternion.LookRotation(tip - tongueVis.position);
            tongueVis.localScale = new Vector3(1f, 1f, length);
            if (tongueMat != null) {
                // Half wiggle while holding. Otherwise the wiggle grows with length, a quarter per
                // unit.
                float wiggle = barnacle.tongueWiggle * (lash == Lash.Caught ? 0.5f : length * 0.25f);
                // Slack eases toward a target for each phase: none while flying, a little while
                // holding, full while lying or returning, scaled by the barnacle's gravity. The
                // rate is per second of real frame time.
                slack = Mathf.Lerp(slack, (lash == Lash.Caught ? 0.2f : lash == Lash.Out ? 0f : 1f) * barnacle.tongueGravity, Time.deltaTime);
                tongueMat.SetFloat("_Wiggle", wiggle);
                tongueMat.SetFloat("_Length", length);
                tongueMat.SetFloat("_Slack", slack);
            }
        }

        /// <summary>
        /// Picks one climbing hand at random, shakes it, takes TearStamina of its grip, drops it if
        /// it still holds after that, and keeps it from grabbing again for at least TearWait
        /// seconds. A fatigue sound plays if the player's clip handler has one. With no climbing
        /// hand it does nothing.
        /// </summary>
        private static void Tear(ENT_Player pl) {
            List<ENT_Player.Hand> holding = new List<ENT_Player.Hand>();
            foreach (ENT_Player.Hand hand in pl.hands) {
                if (hand != null && hand.interactState == ENT_Player.InteractType.climbing) {
                    holding.Add(hand);
                }
            }
            if (holding.Count == 0) {
                return;
            }
            ENT_Player.Hand torn = holding[Random.Range(0, holding.Count)];
            torn.ShakeHand(1f);
            torn.DamageGripStrength(TearStamina);
            if (torn.interactState == ENT_Player.InteractType.climbing) {
                torn.DropHand(false);
            }
            torn.grabWait = Mathf.Max(torn.grabWait, TearWait);
            try {
                pl.clipHandler?.GetGroup("fatigue".AsSpan())?.GetSet("drop".AsSpan())?.Play(1f, null);
            } catch {
            }
            Plugin.Log.LogInfo(string.Format("[king] he tears a hand off its hold (pressure {0:0.00})", Pressure));
        }

        private void Say() {
            if (CL_UIManager.instance == null || CL_UIManager.instance.tipHeader == null) {
                return;
            }
            int line = Random.Range(0, Lines.Length);
            if (line == lastLine) {
                line = (line + 1) % Lines.Length;
            }
            lastLine = line;
            CL_UIManager.instance.tipHeader.ShowText("<color=#FFAA00>" + Lines[line] + "</color>");
            // Plays nothing until the voice clips have loaded.
            HerobrineFX.Play2D(voice, 0.85f);
        }

        /// <summary>
        /// Groups the art does not have are skipped without error.
        /// </summary>
        private void Turn(string group, float x, float y, float z) {
            Transform part;
            if (groups.TryGetValue(group, out part)) {
                part.localRotation = Quaternion.Euler(x, y, z);
            }
        }

        /// <summary>
        /// Keeps the black bar over his eyes. It sits 2.5 pixels in front of them toward the
        /// viewer, is turned along the line from the viewer, and jitters in the camera's plane. A
        /// new jitter is rolled every 0.04 to 0.075 seconds, larger in the end scene, along with a
        /// size wobble of up to 5% (10% when dying).
        /// </summary>
        private void Censor(Transform head, Vector3 eye) {
            if (censor == null) {
                return;
            }
            // The eyes sit 4.8 pixels forward and 43% of the way up the head box.
            Vector3 eyes = head.TransformPoint(new Vector3(0f, headH * 0.43f, 4.8f));
            Vector3 toViewer = (eye - eyes).normalized;
            if (Now >= jitterAt) {
                float amount = dying ? 0.8f : 0.35f;
                jitterAt = Now + Random.Range(0.04f, 0.075f);
                jitter = new Vector2(Random.Range(-amount, amount), Random.Range(-amount, amount)) * Px;
                jitterScale = 1f + Random.Range(-0.05f, 0.05f) * (dying ? 2f : 1f);
            }
            Camera cam = Cam;
            censor.position = eyes + toViewer * (2.5f * Px) + cam.transform.right * jitter.x + cam.transform.up * jitter.y;
            censor.rotation = Quaternion.LookRotation(censor.position - eye, Vector3.up);
            censor.localScale = new Vector3(CensorW * Px * jitterScale, headH * CensorH * Px * jitterScale, 1f);
        }

        /// <summary>
        /// Releases a grapple still held. It clears the shared Grip, OnScreen and Pressure only
        /// when this was the current hunter, so destroying a court figure or the end-scene copy
        /// leaves the hunter's state alone. It then frees the meshes and the tongue material this
        /// instance made.
        /// </summary>
        private void OnDestroy() {
            try {
                if (lash == Lash.Caught && ENT_Player.playerObject != null) {
                    ENT_Player.playerObject.SetGrappled(false, this);
                }
            } catch {
            }
            if (Current == this) {
                Current = null;
                Grip = 0f;
                OnScreen = false;
                Pressure = 0f;
            }
            foreach (Mesh mesh in made) {
                if (mesh != null) {
                    Destroy(mesh);
                }
            }
            made.Clear();
            if (tongueMat != null) {
                Destroy(tongueMat);
            }
        }

        /// <summary>
        /// Spawns one gold mote on his body. A gathering mote starts 0.8 to 1.8 units away and
        /// flies toward a random point on the body. A plain mote starts on the body and drifts
        /// slowly upward.
        /// </summary>
        private void Dust(bool gather) {
            Sprite[] frames = HerobrineFX.GenericFrames;
            if (frames == null || frames.Length == 0) {
                return;
            }
            float height = data.heightPx * Px;
            Vector3 end = transform.position + Vector3.up * (Lift * Px + Random.Range(0f, height)) + Vector3.ProjectOnPlane(Random.insideUnitSphere, Vector3.up) * (5 * Px);
            Vector3 start = end;
            Vector3 vel;
            if (gather) {
                Vector3 off = Random.onUnitSphere * Random.Range(0.8f, 1.8f);
                start = end + off;
                vel = -off * 0.06f;
            } else {
                vel = Random.insideUnitSphere * 0.01f + Vector3.up * 0.006f;
            }
            Color color = DustGold * Random.Range(0.6f, 1f);
            color.a = 1f;
            MCParticles.Sprite(frames, start, vel * 1.25f, 0f, 0.96f, Random.Range(12, 30), Random.Range(0.06f, 0.11f), color);
        }

        /// <summary>
        /// Starts the half-second fade out. It clears the shared state at once, so the player is
        /// freed the moment he starts to go. A second call, or one during the end scene, does
        /// nothing.
        /// </summary>
        internal void Depart() {
            if (leaving || dying) {
                return;
            }
            leaving = true;
            leftAt = Now;
            for (int i = 0; i < 40; i++) {
                Dust(false);
            }
            if (Current == this) {
                Current = null;
                Grip = 0f;
                OnScreen = false;
                Pressure = 0f;
            }
            Plugin.Log.LogInfo("[king] he goes");
        }

        /// <summary>
        /// Makes the copy used in the end scene. The fields set here are read when Start builds
        /// him: a lit material, his own camera and layer, the scene clock and the writhing pose.
        /// </summary>
        internal static YellowKing Stage(Vector3 feet, Camera viewer, int layer) {
            if (!Load()) {
                return null;
            }
            GameObject go = new GameObject("The King in Yellow (the end)");
            go.transform.position = feet;
            YellowKing king = go.AddComponent<YellowKing>();
            king.dying = true;
            king.viewer = viewer;
            king.stageLayer = layer;
            return king;
        }

        /// <summary>
        /// One lit material shared by all end-scene copies, from the Standard shader when it can be
        /// found, otherwise the usual textured material. It is almost matte and not metallic.
        /// </summary>
        private static Material StageMat() {
            if (stageMat == null) {
                Shader shader = Shader.Find("Standard");
                Material mat;
                if (shader == null) {
                    mat = MCItems.TexturedMat(tex, false);
                } else {
                    mat = new Material(shader);
                    mat.mainTexture = tex;
                }
                stageMat = mat;
                if (stageMat.HasProperty("_Glossiness")) {
                    stageMat.SetFloat("_Glossiness", 0.05f);
                }
                if (stageMat.HasProperty("_Metallic")) {
                    stageMat.SetFloat("_Metallic", 0f);
                }
            }
            return stageMat;
        }

        /// <summary>
        /// Between about 30 and 60 times a second, it moves each listed group off its rest position
        /// by up to its Shake amplitude (only 60% of that vertically) and slides the whole model a
        /// little, keeping it upright.
        /// </summary>
        private void Writhe(float now, float dt) {
            if (now < nextJerk) {
                return;
            }
            nextJerk = now + Random.Range(0.016f, 0.035f);
            foreach (KeyValuePair<string, Transform> pair in groups) {
                Vector3 rest;
                float shake;
                if (basePos.TryGetValue(pair.Key, out rest) && Shake.TryGetValue(pair.Key, out shake)) {
                    pair.Value.localPosition = rest + new Vector3(Random.Range(-shake, shake), Random.Range(-shake, shake) * 0.6f, Random.Range(-shake, shake));
                }
            }
            model.localPosition = new Vector3(Random.Range(-0.12f, 0.12f), 0f, Random.Range(-0.12f, 0.12f)) * Px;
            model.localRotation = Quaternion.identity;
        }

        /// <summary>
        /// One cuboid of the model as rebuilt by Unflatten. min and size are in pixels, pivot is
        /// the group's turning point, and each face array is x, y, width, height in texture pixels.
        /// </summary>
        [Serializable]
        private class Box {
            public string name;
            public string group;
            public float[] min;
            public float[] size;
            public float[] pivot;
            public bool hasPivot;
            public float inflate;
            public int[] front;
            public int[] back;
            public int[] px;
            public int[] nx;
            public int[] top;
            public int[] bottom;
        }

        /// <summary>
        /// The JSON as stored: parallel flat arrays with three floats per box for mins, sizes and
        /// pivots, one value per box for inflates and hasPivots, and 24 ints per box in faces.
        /// boxes is not serialized and is built by Unflatten.
        /// </summary>
        [Serializable]
        private class Data {
            public int width;
            public int height;
            public int heightPx;
            public string[] names;
            public string[] groups;
            public float[] mins;
            public float[] sizes;
            public float[] inflates;
            public float[] pivots;
            public int[] hasPivots;
            public int[] faces;
            public int[] staticXY;
            public int[] palette;
            [NonSerialized]
            public Box[] boxes;

            /// <summary>
            /// Regroups the flat arrays into one Box per name. A missing names array gives no
            /// boxes, which Build then rejects.
            /// </summary>
            internal void Unflatten() {
                int count = names != null ? names.Length : 0;
                boxes = new Box[count];
                for (int i = 0; i < count; i++) {
                    // Face f of box i starts at (i × 6 + f) × 4, so face 3 of box 2 reads
                    // faces[60] to faces[63].
                    int[] F(int face) {
                        int at = (i * 6 + face) * 4;
                        return new int[] { faces[at], faces[at + 1], faces[at + 2], faces[at + 3] };
                    }
                    Box box = new Box();
                    box.name = names[i];
                    box.group = groups[i];
                    box.min = new float[] { mins[i * 3], mins[i * 3 + 1], mins[i * 3 + 2] };
                    box.size = new float[] { sizes[i * 3], sizes[i * 3 + 1], sizes[i * 3 + 2] };
                    box.pivot = new float[] { pivots[i * 3], pivots[i * 3 + 1], pivots[i * 3 + 2] };
                    box.hasPivot = hasPivots[i] != 0;
                    box.inflate = inflates[i];
                    box.front = F(0);
                    box.back = F(1);
                    box.px = F(2);
                    box.nx = F(3);
                    box.top = F(4);
                    box.bottom = F(5);
                    boxes[i] = box;
                }
            }
        }

        /// <summary>
        /// Runs after the game builds its console commands. It borrows the barnacle early and
        /// registers hnr-king.
        /// </summary>
        [HarmonyPatch(typeof(CL_GameManager), "InitializeCommands")]
        private static class Command {
            private static void Postfix() {
                try {
                    Barnacle();
                } catch {
                }
                try {
                    // "now" removes him and sets KingWatch's attention to full so he comes again
                    // later. "status" prints KingWatch's report. With no argument the command
                    // removes him if present, otherwise places him ahead of the player.
                    CommandConsole.AddCommand("hnr-king", args => {
                        if (args.Length != 0 && args[0] == "now") {
                            Vanish();
                            KingWatch.Attention = 1f;
                            Plugin.Log.LogInfo("[king] his attention, full (console)");
                            CommandConsole.Log("His attention is on you. He comes when you next hold on to something.");
                            return;
                        }
                        if (args.Length != 0 && args[0] == "status") {
                            CommandConsole.Log(KingWatch.Status());
                            return;
                        }
                        if (Current != null) {
                            Vanish();
                            CommandConsole.Log("He is gone. For now.");
                            return;
                        }
                        ENT_Player pl = ENT_Player.playerObject;
                        if (pl == null) {
                            return;
                        }
                        Vector3 feet;
                        bool fit = PlaceAhead(pl, out feet);
                        CommandConsole.Log(Appear(feet) != null
                            ? fit ? "He is waiting up ahead." : "He is waiting (nowhere he fit: in front of you)."
                            : "His art is missing.");
                    }, true);
                } catch (Exception e) {
                    Plugin.Log.LogWarning("[king] console: " + e.Message);
                }
            }
        }

        private enum Lash {
            Idle,
            Wind,
            Out,
            Lie,
            Back,
            Caught,
        }
    }
}
