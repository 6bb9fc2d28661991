using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace HerobrineNotRemoved
{
    /// <summary>
    /// The core of Herobrine: his state, his body of six skin boxes built the way the other box
    /// creatures are (MCMob, John, MazeThing), and the calls the scenes, the rage fight and the
    /// console make on him. Everything else he does lives in the other Herobrine parts.
    /// </summary>
    public partial class Herobrine : MonoBehaviour
    {
        // --- Fixed numbers. One block is 1.25 world units; a tick is a twentieth of a second. ---

        const float Tick = 0.05f;                 // one game tick
        const float SneakScale = 0.3f;            // crouched speed
        const float Faint = 0.25f;                // life fraction where the fading starts
        const float Last = 0.1f;                  // life fraction of the last stage; a tenth
        const float ThrowAfter = 0.9f;            // seconds from the storm's grab to his seized throw
        const float HitCooldown = 0.8f;           // least time between his damaging blows
        const float GroundSame = 0.6f;            // most height difference on one floor
        const float FarAway = 45f;                // beyond this he comes back near the climber
        const float FbStrike1 = 1.15f;            // the fireball's dry strike
        const float TSwap = 0.06f;                // the seized throw: the flint comes out
        const float TStrike1 = 0.26f;             // the seized throw: the dry strike
        const float TCatch = 0.44f;               // the seized throw: the flame catches
        const float TBack = 0.56f;                // the seized throw: the flint goes away
        const float TLoose = 0.76f;               // the seized throw: the ball leaves his hand
        const float WaryDraw = 3.7f;              // seconds after the turned storm's zap: his weapon out
        const float SkinWidth = 0.04f;            // gap kept from walls by his sweeps
        const float BlowPush = 0.45f;             // push of his plain blow
        const float MinionGapMax = 12f;           // longest gap between minions
        const int MinionMax = 10;                 // most mobs alive at once
        const float DashGapMin = 15f, DashGapMax = 25f;
        const float EatTicks = 32f;               // a golden apple takes 32 ticks
        const float Reach = 3.2f;                 // his pickaxe reaches this far
        internal const float WaryBack = 2.2f;     // seconds of looking at the zap before looking away
        const float AirFriction = 0.91f;
        const float GroundFriction = 0.546f;      // 0.6 slipperiness times 0.91
        const float InputScale = 0.98f;
        const float GravityTick = 0.1f;           // 0.08 blocks per tick per tick
        const float JumpSpeed = 0.525f;           // 0.42 blocks per tick
        const float SprintJumpBoost = 0.7f;       // 0.2 blocks per tick over the sprint's tick speed
        const float WalkSpeed = 5.4f;             // 4.317 blocks a second
        const float SprintSpeed = 7f;             // 5.612 blocks a second
        const float VerticalRatio = 0.75f;        // flying up and down against across
        const float Height = 2.25f;               // 1.8 blocks
        const float CrouchHeight = 1.875f;        // 1.5 blocks
        const float AttackCooldown = 0.83f;       // a pickaxe's 1.2 swings a second
        const float AppleScale = 8.8f;            // an item held in the hand, in skin pixels
        const float BowScale = 14.4f;
        const float PickScale = 13.6f;
        const float TiredAt = 10f;                // damage that wears him out once
        const int BanishesToEnd = 3;
        const float OrbitSpeed = 0.25f;           // radians a second round the arena
        const float FireballReturnDirect = 20f;
        const float FireballReturnBlast = 30f;
        const string LorladorLine = "Impressive.";
        const string StormEndLine = "Then I will see to it myself.";

        // --- What he is ---

        internal bool rage, vulnerable, scripted, fromCommand;
        internal LayerMask blockMask = (LayerMask)(-5);
        internal bool orbiting, stormCalled;
        /// <summary>The whole of his rage life, as he starts with it.</summary>
        internal float RageLife { get; private set; } = 307.5f;
        ENT_Player owner;

        /// <summary>While the storm is being called his music is held.</summary>
        internal static bool StormQuiet;
        /// <summary>While the storm fights, his bar makes room for its own.</summary>
        internal static bool BarHidden;
        /// <summary>Run when the rage Herobrine falls; the scenes set what his fall looks like.</summary>
        internal static Action<Herobrine> OnRageFallen;
        /// <summary>Run before a storm is raised from the console: the admin's Wither command block is looked at, as after Rho's trade.</summary>
        internal static Action AdminCheck = () => LorladorOp.Decide(ENT_Player.playerObject);

        // --- His body ---

        float scale = 1.25f / 16f * 0.9375f;     // a skin pixel in world units, at the player model's 15/16
        Transform model, head, body, armR, armL, legR, legL;
        Renderer[] bodyParts, renderers, eyeQuads;
        CapsuleCollider col;
        GameObject pickGo, bowGo, appleGo, flintGo, shieldGo;
        MeshFilter bowMf;
        MeshRenderer bowMr;
        bool weaponOut;
        static Texture2D skin, steveSkin, halfSkin;
        static Material skinMat, eyeMat, hurtMat, steveMat, halfMat, steveHurt, halfHurt;
        static bool skinTried;
        static bool showingSteve;

        // --- Moving ---

        Vector3 vel, velocity, intent, wantMove;
        bool walking, grounded;
        float tickClock, seed;
        Vector3 prevTickPos, lastTickPos;
        float bodyYaw, prevBodyYaw, camYaw, camPitch, camYawVel, camPitchVel;
        float limbAmount, prevLimbAmount, limbSwing, stepDist;
        int keyF, keyS, keyV, wantVert;
        bool keySprint, keyJump, keyJumpTap, wantSprint, wantJump;
        float keysAt, vertAt;
        int noJumpDelay;
        bool crouching, crouchTapped;
        int crouchTaps;
        float crouchAmount;
        Vector3 lookAt;
        bool seesNow;
        float lookYawV, lookPitchV;

        // --- Finding his way ---

        HerobrinePath.Search search;
        bool searchCrouch, pathCrouch;
        float repathAt, noPathFor, nextSkip;
        Vector3 lastGoal;
        SpotSearch spot;
        float stuckFor, progressAt;
        Vector3 progressFrom;
        Vector3 playerFloor;
        bool playerOnFloor, layersLogged, wantedToWalk, wantLand;
        float airFor, groundFor, landingSince, landAgain, nextLandCheck, whyNotAt;
        float airborneFor, routeBadFor, nextFloorCheck, holdUpUntil;
        bool teleportNear;
        float farCooldown, solidCheckAt, slowLogAt, nextAmbient;
        float nextHoverTap, hoverTapUntil, strafeFlipAt, stareAltitude;
        int hoverTap;

        // --- Fighting ---

        Mode mode = Mode.Chase;
        float modeUntil;
        HeldItem holding = HeldItem.Pickaxe;
        bool eating;
        float eatTicks;
        int eatEffectsDone;
        bool critJump;
        float critJumpAt, nextCritTry, nextSwing, nextCircle, nextStare;
        int burst;
        float nextShotAt, seenFor, lostFor, lastHitAt, hitAgain, sprintBlockedUntil;
        Vector3 bowAim;
        int banishes;
        float tiredness, lastHurt, resistClock;
        float nextShieldAt;
        bool fallen;

        // --- The fading, and the rage fight ---

        bool eyesTouched;
        float flickUntil, nextFlick;
        HerobrineFireball fbBall, heldBall;
        bool fbBroken, thrownBall;
        float fbBreakAt;
        int fbEvents, throwEvents;
        Vector3 fbFrom, fbTo, fbFwd, fbHold;
        SpaceFracture rift;
        static AudioClip portalOpen;
        static bool portalOpenLoading;
        Coroutine stormCall;
        float orbitAng, castW, castTarget, castMotes, lowered;
        Vector3 castAt;
        Seized seized = Seized.None;
        WitherStorm seizer;
        float seizedAt, seizeW;
        Vector3 seizedVel;
        bool saidImpressive;
        bool lifeOn;
        float lifeFwd, lifeTilt, lifeTiltV;
        Vector3 lifeLast;

        /// <summary>His life as a share of the whole: the rage pool in the arena, else how far he is from being worn out for good.</summary>
        internal float HealthFraction
        {
            get
            {
                if (rage) return RageLife > 0f ? Mathf.Clamp01(rageLife / RageLife) : 0f;
                float spent = banishes + Mathf.Clamp01(tiredness / TiredAt);
                return Mathf.Clamp01(1f - spent / BanishesToEnd);
            }
        }

        /// <summary>The golden apple's resistance is on him.</summary>
        internal bool Resisting => Time.time < resistUntil;

        /// <summary>Called away for a while: out of the world until backAt.</summary>
        internal bool Banished => backAt >= 0f;

        /// <summary>Held by a Rho stone.</summary>
        internal bool InStasis => SceneClock.Now < stasisUntil;

        /// <summary>Held in Rho's stopped time, until PinnedUntil.</summary>
        static bool Pinned => SceneClock.Now < PinnedUntil;

        /// <summary>The two ways the pieces name the unseized state.</summary>
        static class Seize
        {
            public const Seized No = Seized.None;
            public const Seized None = Seized.None;
        }

        /// <summary>Shrinks a rift shut and removes it.</summary>
        sealed class RiftCloser
        {
            public SpaceFracture rift;
            internal IEnumerator Close() => new RiftClose { fracture = rift }.Run();
        }

        /// <summary>Loads the End portal's opening sound once and plays it where it was asked for.</summary>
        sealed class PortalOpenLoader
        {
            public Vector3 at;
            internal IEnumerator Load() => new PortalSoundLoad { at = at }.Run();
        }

        // --- The life cycle ---

        void Awake()
        {
            owner = ENT_Player.playerObject;
            seed = UnityEngine.Random.Range(0f, 1000f);
            HerobrineFX.Load();
            BuildBody();
            col = gameObject.AddComponent<CapsuleCollider>();
            col.radius = 0.4f;
            SetHeight(Height);
            prevTickPos = lastTickPos = transform.position;
            progressFrom = transform.position;
            progressAt = Time.time;
            lastHitAt = Time.time;
            nextAmbient = Time.time + UnityEngine.Random.Range(10f, 30f);
            FaceClimber();
        }

        void Start()
        {
            // The pool is whatever he was given before his first frame.
            RageLife = Mathf.Max(rageLife, 1f);
            prevTickPos = lastTickPos = transform.position;
            MakeBow();
            MakeApple();
            MakeFlint();
            ShowHeld();
            Plugin.Log.LogInfo($"[herobrine] {(rage ? "in a rage" : "hunting")}: {bodyParts.Length} parts, " +
                $"{(pickGo != null ? "pickaxe" : "no pickaxe")}, {(bowGo != null ? "bow" : "no bow")}, {(shieldGo != null ? "shield" : "no shield")}");
        }

        void FaceClimber()
        {
            var pl = ENT_Player.playerObject;
            if (pl == null) return;
            Vector3 to = pl.transform.position - transform.position;
            if (new Vector2(to.x, to.z).sqrMagnitude < 1e-4f) return;
            camYaw = bodyYaw = prevBodyYaw = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
            transform.rotation = Quaternion.Euler(0f, bodyYaw, 0f);
        }

        // --- The body ---

        void BuildBody()
        {
            model = new GameObject("Model").transform;
            model.SetParent(transform, false);
            var mat = SkinMat();
            // The player's boxes on a 64x64 skin, in skin pixels with y up; the arms and legs
            // hang from their pivots.
            head = Part("Head", new Vector3(-4, 0, -4), new Vector3(8, 8, 8), 0, 0, mat);
            body = Part("Body", new Vector3(-4, -12, -2), new Vector3(8, 12, 4), 16, 16, mat);
            armR = Part("ArmR", new Vector3(-1, -10, -2), new Vector3(4, 12, 4), 40, 16, mat);
            armL = Part("ArmL", new Vector3(-3, -10, -2), new Vector3(4, 12, 4), 32, 48, mat);
            legR = Part("LegR", new Vector3(-2, -12, -2), new Vector3(4, 12, 4), 0, 16, mat);
            legL = Part("LegL", new Vector3(-2, -12, -2), new Vector3(4, 12, 4), 16, 48, mat);
            bodyParts = new[]
            {
                head.GetComponent<Renderer>(), body.GetComponent<Renderer>(),
                armR.GetComponent<Renderer>(), armL.GetComponent<Renderer>(),
                legR.GetComponent<Renderer>(), legL.GetComponent<Renderer>(),
            };
            // The white eyes: one pixel high, two wide, on the face's fourth row.
            eyeQuads = new[] { EyeQuad("EyeR", 2f), EyeQuad("EyeL", -2f) };
            MakePick();
            MakeShield();
            Pose(head, 0f, 0f, 0f, 0f, 0f, 0f);
            Pose(body, 0f, 0f, 0f, 0f, 0f, 0f);
            Pose(armR, -5f, 2f, 0f, 0f, 0f, 0f);
            Pose(armL, 5f, 2f, 0f, 0f, 0f, 0f);
            Pose(legR, -1.9f, 12f, 0f, 0f, 0f, 0f);
            Pose(legL, 1.9f, 12f, 0f, 0f, 0f, 0f);
            renderers = GetComponentsInChildren<Renderer>(true);
        }

        Transform Part(string name, Vector3 min, Vector3 size, int u, int v, Material mat)
        {
            var go = new GameObject(name);
            go.transform.SetParent(model, false);
            go.transform.localScale = Vector3.one * scale;
            string key = name + min + size;
            // One mesh per part, shared by every Herobrine; a destroyed mesh is built again.
            if (!partMeshes.TryGetValue(key, out var mesh) || mesh == null)
            {
                var verts = new List<Vector3>();
                var uvs = new List<Vector2>();
                var tris = new List<int>();
                Box(verts, uvs, tris, min, size, u, v, 64f, 64f);
                mesh = new Mesh { name = "Herobrine_" + name };
                mesh.SetVertices(verts);
                mesh.SetUVs(0, uvs);
                mesh.SetTriangles(tris, 0);
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                partMeshes[key] = mesh;
            }
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            return go.transform;
        }

        Renderer EyeQuad(string name, float x)
        {
            var eye = GameObject.CreatePrimitive(PrimitiveType.Quad);
            var c = eye.GetComponent<Collider>();
            if (c != null) Destroy(c);
            eye.name = name;
            eye.transform.SetParent(head, false);
            // Just in front of the face, turned to face out along +z as the face does.
            eye.transform.localPosition = new Vector3(x, 3.5f, 4.02f);
            eye.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            eye.transform.localScale = new Vector3(2f, 1f, 1f);
            var r = eye.GetComponent<Renderer>();
            r.sharedMaterial = EyeMat();
            return r;
        }

        /// <summary>His pickaxe, from the diamodn tier when the tools are registered.</summary>
        void MakePick()
        {
            var tier = MinerPickaxe.TierByMcId("diamodn_pickaxe") ?? MinerPickaxe.TierByMcId("diamond_pickaxe");
            if (tier == null || tier.mesh == null || tier.mat == null) return;
            pickGo = new GameObject("Pickaxe");
            pickGo.transform.SetParent(armR, false);
            pickGo.transform.localPosition = PickPos;
            pickGo.transform.localRotation = PickRot;
            pickGo.transform.localScale = Vector3.one * PickScale;
            pickGo.AddComponent<MeshFilter>().sharedMesh = tier.mesh;
            pickGo.AddComponent<MeshRenderer>().sharedMaterial = tier.heldMat != null ? tier.heldMat : tier.mat;
            pickGo.SetActive(false);
        }

        /// <summary>The shield on his left arm, the same one the climber carries, shown while it is up.</summary>
        void MakeShield()
        {
            if (MCShield.Mesh == null || MCShield.Tex == null) return;
            shieldGo = new GameObject("Shield");
            shieldGo.transform.SetParent(armL, false);
            shieldGo.transform.localPosition = ShieldPos;
            shieldGo.transform.localRotation = ShieldRot;
            shieldGo.AddComponent<MeshFilter>().sharedMesh = MCShield.Mesh;
            var m = new Material(SkinMat()) { name = "Herobrine_Shield", mainTexture = MCShield.Tex };
            shieldGo.AddComponent<MeshRenderer>().sharedMaterial = m;
            shieldGo.SetActive(false);
        }

        /// <summary>Hides everything in his hands.</summary>
        void HideHeld()
        {
            if (pickGo != null) pickGo.SetActive(false);
            if (bowGo != null) bowGo.SetActive(false);
            if (appleGo != null) appleGo.SetActive(false);
            if (flintGo != null) flintGo.SetActive(false);
        }

        /// <summary>
        /// One box of a skin model, in the skin's own layout: the top and bottom above the
        /// sides, then right side, front, left side and back in a row. Positions are in skin
        /// pixels with y up and the front facing +z; each face is four vertices of its own, in
        /// the order bottom-left, top-left, top-right, bottom-right as seen from outside.
        /// </summary>
        internal static void Box(List<Vector3> verts, List<Vector2> uvs, List<int> tris,
            Vector3 min, Vector3 size, float u, float v, float texW, float texH)
        {
            float w = size.x, h = size.y, d = size.z;
            Vector3 max = min + size;
            // The front, seen from ahead: the figure's right side (+x) is on the left.
            Face(verts, uvs, tris, new Vector3(max.x, min.y, max.z), new Vector3(-w, 0f, 0f), new Vector3(0f, h, 0f), u + d, v + d, w, h, texW, texH);
            // The back, seen from behind.
            Face(verts, uvs, tris, new Vector3(min.x, min.y, min.z), new Vector3(w, 0f, 0f), new Vector3(0f, h, 0f), u + d + w + d, v + d, w, h, texW, texH);
            // The right side (+x), its back edge on the left.
            Face(verts, uvs, tris, new Vector3(max.x, min.y, min.z), new Vector3(0f, 0f, d), new Vector3(0f, h, 0f), u, v + d, d, h, texW, texH);
            // The left side (-x), its front edge on the left.
            Face(verts, uvs, tris, new Vector3(min.x, min.y, max.z), new Vector3(0f, 0f, -d), new Vector3(0f, h, 0f), u + d + w, v + d, d, h, texW, texH);
            // The top, seen from above with the front at the bottom of the picture.
            Face(verts, uvs, tris, new Vector3(max.x, max.y, max.z), new Vector3(-w, 0f, 0f), new Vector3(0f, 0f, -d), u + d, v, w, d, texW, texH);
            // The bottom, seen from below with the front at the top of the picture.
            Face(verts, uvs, tris, new Vector3(max.x, min.y, min.z), new Vector3(-w, 0f, 0f), new Vector3(0f, 0f, d), u + d + w, v, w, d, texW, texH);
        }

        static void Face(List<Vector3> verts, List<Vector2> uvs, List<int> tris, Vector3 corner, Vector3 right, Vector3 up,
            float pu, float pv, float pw, float ph, float texW, float texH)
        {
            int o = verts.Count;
            verts.Add(corner);
            verts.Add(corner + up);
            verts.Add(corner + up + right);
            verts.Add(corner + right);
            // Picture rows count down from the top; texture v counts up from the bottom.
            uvs.Add(new Vector2(pu / texW, 1f - (pv + ph) / texH));
            uvs.Add(new Vector2(pu / texW, 1f - pv / texH));
            uvs.Add(new Vector2((pu + pw) / texW, 1f - pv / texH));
            uvs.Add(new Vector2((pu + pw) / texW, 1f - (pv + ph) / texH));
            // Clockwise as seen from outside, which is the side that is drawn.
            tris.Add(o); tris.Add(o + 1); tris.Add(o + 2);
            tris.Add(o); tris.Add(o + 2); tris.Add(o + 3);
        }

        // --- His skin ---

        static string SkinDir => Path.Combine(Plugin.AssetDir, "miner", "herobrine");

        /// <summary>
        /// His skin, miner/herobrine/skin.png. Steve's own skin is what he fades toward, and the
        /// half look lies halfway between the two. Without the file he is drawn in a plain grey
        /// so that he can still be fought.
        /// </summary>
        internal static Texture2D Skin()
        {
            if (skinTried) return skin;
            skinTried = true;
            skin = MinerPickaxe.Load(Path.Combine(SkinDir, "skin.png"));
            if (skin == null)
            {
                Plugin.Log.LogWarning("[herobrine] skin missing: " + Path.Combine(SkinDir, "skin.png") + " - drawn plain");
                skin = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "herobrine_plain" };
                var px = new Color32[64 * 64];
                for (int i = 0; i < px.Length; i++) px[i] = new Color32(96, 96, 104, 255);
                skin.SetPixels32(px);
                skin.Apply(false);
            }
            skin.filterMode = FilterMode.Point;
            skin.wrapMode = TextureWrapMode.Clamp;
            steveSkin = MinerPickaxe.Load(Path.Combine(HNRMenu.Dir, "characters", "steve", "skin.png"));
            if (steveSkin == null || steveSkin.width != skin.width || steveSkin.height != skin.height) steveSkin = skin;
            steveSkin.filterMode = FilterMode.Point;
            halfSkin = Halfway(skin, steveSkin);
            return skin;
        }

        /// <summary>Every pixel halfway between his skin and Steve's; transparency from his.</summary>
        static Texture2D Halfway(Texture2D a, Texture2D b)
        {
            if (a == b) return a;
            var pa = a.GetPixels32();
            var pb = b.GetPixels32();
            var px = new Color32[pa.Length];
            for (int i = 0; i < pa.Length; i++)
                px[i] = new Color32((byte)((pa[i].r + pb[i].r) / 2), (byte)((pa[i].g + pb[i].g) / 2), (byte)((pa[i].b + pb[i].b) / 2), pa[i].a);
            var t = new Texture2D(a.width, a.height, TextureFormat.RGBA32, false)
            {
                name = "herobrine_half", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp
            };
            t.SetPixels32(px);
            t.Apply(false);
            return t;
        }

        /// <summary>The material every part of him wears, on the world's own shader.</summary>
        internal static Material SkinMat()
        {
            if (skinMat != null) return skinMat;
            var basis = MCItems.WorldMat != null ? MCItems.WorldMat : new Material(Shader.Find("Standard"));
            skinMat = new Material(basis) { name = "Herobrine", mainTexture = Skin() };
            skinMat.mainTextureScale = Vector2.one;
            skinMat.mainTextureOffset = Vector2.zero;
            if (skinMat.HasProperty("_Color")) skinMat.color = Color.white;
            return skinMat;
        }

        /// <summary>The white of glowing eyes: unlit, so they show in the dark.</summary>
        internal static Material EyeMat()
        {
            if (eyeMat != null) return eyeMat;
            var shader = Shader.Find("Unlit/Color") ?? Shader.Find("Sprites/Default");
            eyeMat = new Material(shader) { name = "Herobrine_Eyes", color = Color.white };
            return eyeMat;
        }

        // --- Calls from the scenes ---

        /// <summary>Placed for a scene: standing at feet, watching the climber, nothing in hand, nothing landing on him.</summary>
        internal void PlaceScripted(Vector3 feet)
        {
            FireballAbort();
            StormCallGone();
            spot = null;
            search = null;
            path.Clear();
            backAt = teleportAt = -1f;
            teleportNear = critJump = eating = false;
            drawStart = attackTime = -1f;
            burst = 0;
            scripted = true;
            crouching = false;
            SetHeight(Height);
            walking = grounded = true;
            wantLand = false;
            takeoffAt = -1f;
            HideHeld();
            transform.position = lastTickPos = prevTickPos = feet;
            velocity = intent = vel = wantMove = Vector3.zero;
            limbAmount = prevLimbAmount = 0f;
            FaceClimber();
            Show(true);
            renderers = GetComponentsInChildren<Renderer>(true);
            Plugin.Log.LogInfo($"[herobrine] placed for a scene at {feet}");
        }

        /// <summary>A scene's hold on him ends: he is his own again and the fight begins.</summary>
        internal void Release()
        {
            bool was = scripted;
            scripted = false;
            SetMode(Mode.Chase, 0f);
            walking = grounded = false;
            takeoffAt = -1f;
            lastHitAt = Time.time;
            nextSwing = Time.time + 0.6f;
            ShowHeld();
            Plugin.Log.LogInfo(was ? "[herobrine] let go: his own again" : "[herobrine] let go (he was not held)");
        }

        /// <summary>Struck while he stands for a scene: nothing lands, and he is gone.</summary>
        internal void Touch()
        {
            if (!scripted) return;
            Plugin.Log.LogInfo("[herobrine] touched where he stood: gone");
            HerobrineManager.Vanish(this);
        }

        /// <summary>Whether blows and shots stop on him.</summary>
        internal void SetSolid(bool on)
        {
            if (col != null) col.enabled = on;
            Plugin.Log.LogInfo("[herobrine] " + (on ? "solid again" : "not solid"));
        }

        /// <summary>From now on his rage life can be taken.</summary>
        internal void MakeVulnerable()
        {
            if (vulnerable) return;
            vulnerable = true;
            rageLife = Mathf.Min(rageLife, RageLife);
            fbNextAt = -1f;
            Plugin.Log.LogInfo($"[herobrine] vulnerable: {rageLife:0.#}/{RageLife:0.#}");
        }

        /// <summary>Thrown back from a point, as a fireball's blast throws him.</summary>
        internal void Blast(Vector3 from, float force)
        {
            if (Banished || orbiting || scripted || force <= 0f) return;
            FireballBreak();
            Vector3 away = Centre - from;
            away.y = 0f;
            away = away.sqrMagnitude > 1e-4f ? away.normalized : -transform.forward;
            vel = away * force + Vector3.up * (force * 0.3f);
            walking = true;
            grounded = false;
            takeoffAt = -1f;
            critJump = false;
            HerobrineFX.PlayNear(HerobrineFX.Knockback, Centre, 1f, 6f, 0.8f);
            Plugin.Log.LogInfo($"[herobrine] blasted away ({force:0.##})");
        }

        /// <summary>Sent out of the world for a while, without it counting as a banishment.</summary>
        internal void Away(float seconds)
        {
            if (Banished || orbiting) return;
            FireballAbort();
            backAt = Time.time + Mathf.Max(0.1f, seconds);
            teleportAt = -1f;
            teleportNear = critJump = false;
            hurtUntil = -1f;
            drawStart = -1f;
            HerobrineFX.Souls(Centre, height, 20);
            HerobrineFX.Play(HerobrineFX.EndermanPortal, Centre, 1f);
            Show(false);
            velocity = intent = vel = Vector3.zero;
            path.Clear();
            SetMode(Mode.Chase, 0f);
            Plugin.Log.LogInfo($"[herobrine] sent away for {seconds:0.#} s");
        }

        /// <summary>A scripted stand: still where he was put, turning his head and body to the climber.</summary>
        void Stand(ENT_Player pl, float dt)
        {
            if (renderers != null && renderers.Length > 0 && renderers[0] != null && !renderers[0].enabled) Show(true);
            ShowHurt();
            lookAt = pl.cam != null ? pl.cam.transform.position : pl.transform.position + Vector3.up * 1.6f;
            MouseLook(dt);
            // The body follows the head slowly, never more than 50 degrees behind it.
            bodyYaw += Mathf.DeltaAngle(bodyYaw, camYaw) * (1f - Mathf.Exp(-dt * 1.5f));
            float gap = Mathf.DeltaAngle(bodyYaw, camYaw);
            if (Mathf.Abs(gap) > 50f) bodyYaw += gap - Mathf.Sign(gap) * 50f;
            prevBodyYaw = bodyYaw;
            lastTickPos = prevTickPos = transform.position;
            vel = velocity = intent = wantMove = Vector3.zero;
            limbAmount = prevLimbAmount = 0f;
            tickClock = 0f;
            Animate(dt);
        }

        /// <summary>His blow met the climber's shield: he is pushed back off it and his swing is thrown out.</summary>
        void KnockedOffShield(Vector3 shieldAt)
        {
            Vector3 away = Centre - shieldAt;
            away.y = 0f;
            away = away.sqrMagnitude > 1e-4f ? away.normalized : -transform.forward;
            vel += away * 0.3f;
            nextSwing = Mathf.Max(nextSwing, Time.time + AttackCooldown);
            sprintBlockedUntil = Time.time + 0.5f;
        }

        // --- The rage fight ---

        /// <summary>
        /// A hit on him in his rage. Up round the arena a blow only sends him to the other side.
        /// His shield stops what comes at him from the front while it is up. A fresh blow knocks
        /// him back and puts out a fireball he is lighting; its damage only counts once he is
        /// vulnerable. Returns whether the hit brought him down.
        /// </summary>
        bool RageHurt(float amount, Vector3 from, bool knock)
        {
            if (Banished || amount <= 0f || fallen) return false;
            if (orbiting)
            {
                if (seized == Seized.None && teleportAt < 0f) teleportAt = Time.time + 0.1f;
                return false;
            }
            Vector3 toHit = from - Centre;
            toHit.y = 0f;
            bool front = toHit.sqrMagnitude > 1e-4f && Vector3.Dot(toHit.normalized, Quaternion.Euler(0f, bodyYaw, 0f) * Vector3.forward) > 0.5f;
            if (shieldGo != null && Time.time < shieldUntil && front && !eating && !FireballBusy)
            {
                blockedFrame = Time.frameCount;
                if (MCShield.Block.Length > 0)
                    HerobrineFX.PlayNear(MCShield.Block, Centre, 1f, 6f, UnityEngine.Random.Range(0.9f, 1.1f));
                Plugin.Log.LogInfo("[herobrine] rage: his shield took it");
                return false;
            }
            bool fresh = Time.time >= hurtUntil;
            if (fresh)
            {
                lastHurt = amount;
                hurtUntil = Time.time + 0.5f;
                FireballBreak();
                Vector3 away = -toHit;
                away = away.sqrMagnitude > 1e-4f ? away.normalized : -transform.forward;
                if (knock) vel = new Vector3(vel.x * 0.5f + away.x * 0.3f, vel.y, vel.z * 0.5f + away.z * 0.3f);
                if (knock && walking && grounded)
                {
                    vel.y = Mathf.Min(0.3f, vel.y * 0.5f + 0.3f);
                    grounded = false;
                }
                HerobrineFX.PlayNear(HerobrineFX.Hurt, Centre, 1f, 4f, 1f + (UnityEngine.Random.value - UnityEngine.Random.value) * 0.2f);
                // Now and then the shield comes up after a blow, for the ones that follow.
                if (shieldGo != null && vulnerable && Time.time >= nextShieldAt && UnityEngine.Random.value < 0.3f)
                {
                    shieldUntil = Time.time + UnityEngine.Random.Range(1f, 1.6f);
                    nextShieldAt = shieldUntil + 4f;
                }
            }
            else if (amount <= lastHurt) return false;
            else
            {
                amount -= lastHurt;
                lastHurt += amount;
            }
            if (!vulnerable) return false;
            if (Time.time < resistUntil) amount *= 0.5f;
            if (RunMode.Hard) amount *= 0.5f;
            if (StormAt(rageLife - amount))
            {
                rageLife = Mathf.Max(rageLife - amount, RageLife * Last * 0.995f);
                Plugin.Log.LogInfo($"[herobrine] rage: hurt {amount:0.##}, down to a tenth");
                CallStorm();
                return false;
            }
            rageLife -= amount;
            Plugin.Log.LogInfo($"[herobrine] rage: hurt {amount:0.##} ({rageLife:0.#}/{RageLife:0.#})");
            if (rageLife <= 0f)
            {
                RageFall(false);
                return true;
            }
            if (eating)
            {
                teleportNear = true;
                if (teleportAt < 0f) teleportAt = Time.time + 0.1f;
            }
            return false;
        }

        /// <summary>
        /// The end of his rage: his life run out, or taken by the turned storm (cut). The arena
        /// is his no more, the scenes show his fall, and Rho's farewell follows.
        /// </summary>
        void RageFall(bool cut)
        {
            if (fallen) return;
            fallen = true;
            Vector3 at = Centre;
            Plugin.Log.LogInfo(cut ? "[herobrine] rage: taken by the storm - he falls" : "[herobrine] rage: his life spent - he falls");
            FireballAbort();
            if (heldBall != null) { heldBall.Fizzle(); heldBall = null; }
            StormCallGone();
            if (stormCall != null) { StopCoroutine(stormCall); stormCall = null; }
            orbiting = false;
            StormQuiet = BarHidden = false;
            HerobrineTheme.Cut();
            HerobrineManager.MarkGone(false, true);
            MCMob.VanishAll();
            HerobrineFX.Souls(at, height, 40);
            HerobrineFX.Play(HerobrineFX.WitherHurt, at, 1f);
            try { OnRageFallen?.Invoke(this); }
            catch (Exception e) { Plugin.Log.LogWarning("[herobrine] his fall: " + e.Message); }
            RhoFarewell.Begin(true, cut);
            HerobrineManager.All.Remove(this);
            Destroy(gameObject);
        }

        // --- The console's storm ---

        /// <summary>
        /// A storm raised from the console comes instead of him: any Herobrine in play steps out
        /// of the world, and what he held of the music and the bar is let go.
        /// </summary>
        internal static void BringAdminInstead()
        {
            foreach (var h in HerobrineManager.All.ToArray())
            {
                if (h == null) continue;
                Plugin.Log.LogInfo("[herobrine] the storm comes instead of him: he steps out");
                HerobrineManager.Vanish(h);
            }
            StormQuiet = BarHidden = false;
        }
    }
}
