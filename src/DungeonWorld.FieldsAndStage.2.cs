/*
 * Holds the shared state of the partial `DungeonWorld` component and builds the separate block
 * world it drives. That world sits under a "Stage" object placed at a fixed point far above the
 * normal scene, and a camera of its own draws it on a single free layer. `Build` creates the
 * stage, hub, player rig, shadow, camera and audio source, starts the sound-loading coroutines,
 * and then hides the stage. `Build` is the only code here that assigns `stage`, `rig`, `cam` and
 * `sfx`. Sound effects go either through that one source (`Play`) or through a small pool of
 * reusable sources (`PlayLoose`), both routed to the game's mixer. `Mat` caches one lit, non-shiny
 * material per texture.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace HerobrineNotRemoved
{
    public partial class DungeonWorld : MonoBehaviour
    {
        /// <summary>
        /// When `Build`'s scene-change handler runs, it calls `Out(true)` only while this flag is
        /// set.
        /// </summary>
        internal bool inside;

        // ---- first person little man --------------------------------------

        static readonly Vector3 Origin = new Vector3(0f, 900f, 0f);
        const float Px = 0.05859375f;
        const float Tall = 1.8f, Speed = 4.317f, Gravity = 28f, JumpSpeed = 8.4f;

        float crouchTall;

        /// <summary>
        /// Vertical field of view in degrees, applied to the dungeon camera in `Build`.
        /// </summary>
        const float Fov = 32f;

        /// <summary>
        /// `stage` is the root of everything the dungeon camera renders; `rig` and the camera are
        /// created as its children in `Build`.
        /// </summary>
        Transform stage, rig, model, shadow;
        Camera cam;
        Material shadowMat;
        Transform armR, armL, armUR, armUL;
        Held heldR, heldL, heldUR, heldUL;

        Vector3 pos, vel, camAt;
        bool grounded, leaving;
        float bodyYaw, aimYaw, headPitch, limbSwing, limbAmount, stepDist, fade;
        AudioSource sfx;
        AudioClip through, drink;
        bool sneaking, sprinting, lookingUp;
        /// <summary>
        /// Static, so every instance reads the same latch; `AltHeld` sets it and both `AltHeld` and
        /// `OnApplicationFocus` clear it.
        /// </summary>
        static bool altHeld;                 // hub blocks read the raw key
        KeyCode lastTap;
        float sprintClock;
        const float FollowWalk = 1f / 500f, FollowRun = 1f / 50f;
        float looseClock;
        AudioClip pop;
        Item eating;
        int eatSlot, eatTick;
        float eatClock, crumbClock;
        bool drinking, eatingCopper;
        Texture2D eatTex;

        bool wasFog, wasListenerPause, wasShowCursor, hudWasOn;
        Color wasAmbient;
        AmbientMode wasAmbientMode;
        int wasPixelLights;
        GameObject hud;

        /// <summary>
        /// Looked up once through Harmony's `AccessTools`, which also finds non-public fields; it
        /// is null if `Inventorymanager` has no field with that name.
        /// </summary>
        static readonly FieldInfo PausedField = AccessTools.Field(typeof(Inventorymanager), "Paused");

        // ---- textures: the atlas, or a dedicated block/item texture --------

        static readonly Dictionary<Texture, Material> mats = new Dictionary<Texture, Material>();

        /// <summary>
        /// Unity draws render queues in ascending order, so these materials come after the default
        /// geometry queue of 2000, in the order climber, then hidden, then outline. All three stay
        /// below 3000, the transparent queue.
        /// </summary>
        const int ClimberQueue = 2460, HiddenQueue = 2470;
        const int OutlineQueue = 2480;
        const float Outline = 0.45f;
        static readonly Dictionary<Texture, Material> climberMats = new Dictionary<Texture, Material>();
        static Material hiddenMat;
        static Material outlineMat;

        static bool outlineTried;
        bool outlineOn;
        const int ShareCols = 5, ShareRows = 7;

        const float OutlineOnAt = 0.25f, OutlineOffAt = 0.15f;
        float outlineFade;        // 0 nothing yet, 1 full shell

        static readonly Dictionary<string, Texture2D> texs = new Dictionary<string, Texture2D>();

        /// <summary>
        /// Same six unit directions as `Faces` further down, but in a different order, so an index
        /// into one array does not pick the same direction in the other.
        /// </summary>
        static readonly Vector3[] Dirs =
        {
            Vector3.forward, Vector3.back, Vector3.right, Vector3.left, Vector3.up, Vector3.down
        };
        /// <summary>
        /// A full 16 by 16 texel square, the size of one block face.
        /// </summary>
        static readonly Rect Whole = new Rect(0f, 0f, 16f, 16f);

        // ---- the stormcrow --------------------------------------------------

        bool played, storm, thing;
        float crouchK;
        float stormBeat;
        static Material stormBody, stormEyes;
        static Texture2D stormGlow;

        const float PlayedGrow = 1.2800001f;
        const float PlayedTall = 2.6f, PlayedWide = 0.72f;
        float bodyTop;

        Hand handR, handL, handUR, handUL;

        static Color32[] skinPx;
        static int skinW, skinH;

        /// <summary>
        /// Eighteen frame names; `RestNames` below repeats three of them.
        /// </summary>
        static readonly string[] FrameNames =
        {
            "walk0", "stand", "run0", "touch0", "touch1", "softtouch0", "softtouch1",
            "jump0", "run1", "crouch0", "touchcrouch0", "touchcrouch1",
            "softcrouch0", "softcrouch1", "swim0", "climb0", "climb1", "cutscene0",
        };
        static readonly string[] RestNames = { "stand", "run0", "swim0" };
        /// <summary>
        /// Ten entries that go from 0 up to 5 and back down to 1, so stepping through them in a
        /// loop rises and falls without playing either end frame twice in a row.
        /// </summary>
        static readonly string[] RingNames =
        {
            "softerbreathe0", "softerbreathe1", "softerbreathe2", "softerbreathe3", "softerbreathe4", "softerbreathe5",
            "softerbreathe4", "softerbreathe3", "softerbreathe2", "softerbreathe1",
        };
        /// <summary>
        /// Seven keys: the four movement letters, jump, sneak and sprint.
        /// </summary>
        static readonly KeyCode[] MoveKeys =
        {
            KeyCode.W, KeyCode.A, KeyCode.S, KeyCode.D,
            KeyCode.Space, KeyCode.LeftShift, KeyCode.LeftControl,
        };

        const float StepHeight = 0.6f;
        float stepShown;

        // ---- held items -----------------------------------------------------

        static readonly Vector3 ToolPos, ItemPos, BlockPos;
        static readonly Quaternion ToolRot, ItemRot, BlockRot;
        const float ToolScale = 13.6f, ItemScale = 8.8f, BlockScale = 6f;
        static readonly Dictionary<Texture2D, Mesh> itemMeshes = new Dictionary<Texture2D, Mesh>();
        static readonly Dictionary<string, ValueTuple<Mesh, Texture2D>> blockMeshes =
            new Dictionary<string, ValueTuple<Mesh, Texture2D>>();
        /// <summary>
        /// Number of ticks one eating or drinking action lasts.
        /// </summary>
        const int EatTicks = 32;
        static readonly Dictionary<ValueTuple<Texture2D, float>, Material> crumbMats =
            new Dictionary<ValueTuple<Texture2D, float>, Material>();
        static readonly Mesh[] crumbQuads;

        float throwYaw, throwWait, mouseYawNow;
        bool hasMouseNow;

        // ---- furniture ------------------------------------------------------

        internal static DungeonChest[] OpenChests;
        float lidClock;

        Material signTextMat;
        static Mesh signQuad;
        int shaping;

        /// <summary>
        /// Small integer codes for the five block-sound kinds, visible to other classes in the
        /// assembly.
        /// </summary>
        internal const int SoundBreak = 0, SoundHit = 1, SoundStep = 2, SoundPlace = 3, SoundFall = 4;

        // ---- the creaking heart ---------------------------------------------

        const string HeartId = "creaking_heart";
        const float CreakTear = 45f;

        static Dictionary<string, KAnim> creakAnims;

        // ---- cut model -------------------------------------------------------

        const float CutRadius = 4f;
        const float CutAlpha = 0.22f;
        const float CutFade = 0.15f;
        const float CutTurn = 8f;
        const float CutLight = 0.85f;

        const float CutTube = 2.6f;
        const float TubeFrom = 2.5f;

        bool cutSlice;
        Vector3 cutToCam;
        static readonly Dictionary<Texture, Material> cutMats = new Dictionary<Texture, Material>();
        static Shader cutShader;
        static bool cutShaderTried;

        /// <summary>
        /// Unity skips index validation, bounds recalculation and user notification on mesh uploads
        /// made with these flags. Code that uses them has to supply valid indices and set the mesh
        /// bounds itself.
        /// </summary>
        const MeshUpdateFlags FoldFlags = MeshUpdateFlags.DontValidateIndices |
            MeshUpdateFlags.DontResetBoneBounds | MeshUpdateFlags.DontNotifyMeshUsers |
            MeshUpdateFlags.DontRecalculateBounds;

        GameObject rimGo;
        Mesh rimMesh;
        float cutMsRecut, cutMsFold, cutMsCut, cutMsRim;

        // ---- eyes ------------------------------------------------------------

        const int EyeArt = 16;
        const int EyeOuter = 24;                // the 16-long art plus a 4-texel apron
        const int EyeMargin = (EyeOuter - EyeArt) / 2;   // 4

        const float EyeBlink = 0.16f;
        const float EyePop = 0.35f;
        static readonly Color TipBack = new Color(0.0509f, 0.5843f, 0.0f);  // #0D9500
        static readonly Color TipTop  = new Color(0.4970f, 0.8157f, 0.3326f);// #7FD055
        static readonly Color TipLow  = new Color(0.0039f, 0.4000f, 0.0118f);// #016603
        static readonly Dictionary<int, Texture2D> eyeOpen = new Dictionary<int, Texture2D>();
        static Texture2D eyeShut;
        float eyeNextIdle;
        static readonly string[] EyeOpenArt =
        {
            "eyeopen0", "eyeopen1", "eyeopen2", "eyeopen3", "eyeopen4",
            "eyeopen5", "eyeopen6", "eyeopen7", "eyeopen8",
        };
        static readonly string[] EyeShutArt =
        {
            "eyeshut0", "eyeshut1", "eyeshut2",
        };

        // ------------------------------------------------------------------ death

        const float DeathTicks = 20f;
        const float DeathScreenAt = 25f;
        string deathType;
        Damageable.DamageInfo deathInfo;
        bool deathReleasing, deathPuffed;

        // ---- the end rings ---------------------------------------------------

        static BakedModel endPillarModel;
        internal const string EndPillarId = "endpillar";

        const float RingShore = 200f, RingWide = 420f;
        const float RingLoad = 56f;

        const float LayerOneAt = 90f, LayerOff = 70f, LayerTwoBefore = 40f;

        const float PillarPast = 80f;

        const int MostMites = 5;
        const float CancelPast = 5f;

        bool ringOn, ringWon;
        int ringSeed;
        Mob ringPillar;
        float ringAgain, ringClock;

        const float MiteWarp = 1.1f;
        const float MiteHaste = 1.55f;

        AudioClip ringLayer1, ringLayer2, ringFight;
        AudioSource[] ringMus;
        int ringFront, ringTrack;
        float ringDelay;
        AudioClip ringPending;
        const float RingVolume = 0.85f;

        float barFrom, barTo, barSetAt;

        const float WinFall = 0.55f;
        const float WinHush = 0.25f;
        const float WinSit = 1.2f;
        const float WinSitFor = 1.1f;
        const float WinChorus = 2f;
        const float WinCrumble = 2.7f;
        const float WinCrumbleEach = 0.1f;
        const float WinShrink = 2.8f;
        const float WinShrinkFor = 2.1f;
        const float WinPortal = 5.4f;
        const float WinPortalFor = 0.6f;
        const float WinDrop = 6.15f;
        const float WinCut = 7.3f;
        const float WinFar = 26f;

        const float WinIsland = 3.5f;

        float winCam;
        float winHoldY;
        float winPortalR;
        Mob winBody;

        Vector3 winMid;

        int winStage, winCrumbled;
        int winCellAt;
        int winFeetY;

        bool winHeld, winClosing;
        bool winOpened;
        bool winFlat;
        AudioSource winDrone;
        EndPortalSurface winPortal;

        List<ValueTuple<Vector3Int, float>> winCells;
        static readonly string[] CrumbleOrder;

        Vector3[] winSquareAt, winSquareNow;
        bool[] winSquareOn;
        Vector3 winPortalMid;

        float winProfWorst, winProfAt;
        static readonly string[] ProfNames;

        // ---- new things in the blocky world --------------------------------

        Mesh rubbleMesh;
        bool fireDirty;

        static readonly float Tilt = Mathf.Rad2Deg * Mathf.Asin(24f / 25f);   // 73.74 degrees
        GameObject burnGo;

        const int PillarWarn = 8;
        const int PillarLife = 120;
        const int PillarStep = 2;
        const int PillarFallStep = 3;
        const int PillarCells = 3;

        const float PillarRange = 24f, PillarHurt = 3f;

        const float DungeonCooldown = 5f;

        const int SoulBurnTicks = 240, SoulBurnEvery = 30;   // 2 hp every 1.5 s, 12 s
        const int MostPillars = 24, MostFlecks = 400;
        const float SoulBurnHurt = 2f;

        int soulClock, soulTicks;
        float quake;

        Mob farMob;
        bool farHit;
        Vector3Int farCell, farFace;
        int nextCrackle;
        bool fireSaveIsland, fireSaveMine;
        float fireSaveAt;
        const string FireLine = "~fire", SoulLine = "~soul";

        static Mesh fleckQuad;

        static readonly Dictionary<string, Material> fleckMats = new Dictionary<string, Material>();
        MaterialPropertyBlock fleckBlock;

        static readonly Dictionary<Texture2D, Material> glyphMats =
            new Dictionary<Texture2D, Material>();
        AudioClip soulIgnite;

        // ---- fluids ----------------------------------------------------------

        const byte WaterKind = 1, LavaKind = 2;
        long worldTick, tickSeq;
        float worldClock;
        bool fluidDirty, settling;

        /// <summary>
        /// North points toward negative z and South toward positive z; East and West are the x
        /// axis.
        /// </summary>
        static readonly Vector3Int North = new Vector3Int(0, 0, -1), South = new Vector3Int(0, 0, 1);
        static readonly Vector3Int West = new Vector3Int(-1, 0, 0), East = new Vector3Int(1, 0, 0);
        static readonly Vector3Int[] Horizontal = { East, West, South, North };
        /// <summary>
        /// Tries straight down first and then the four horizontal directions in the same order as
        /// `Horizontal`.
        /// </summary>
        static readonly Vector3Int[] SpreadOrder = { Vector3Int.down, East, West, South, North };
        static readonly Vector3Int[] NeighbourOrder =
        {
            East, West, South, North, Vector3Int.up, Vector3Int.down
        };
        static readonly Vector3Int[] LavaMeets = { South, North, East, West, Vector3Int.up };

        float waterDepth, lavaDepth;
        bool eyeWater, eyeLava;
        Vector3 waterPush, lavaPush;
        AudioClip lavaPop, lavaAmbient, waterAmbient, fireAmbient, heavySplash;

        const int WaterStill = 0, WaterFlow = 1, LavaStill = 2, LavaFlow = 3;
        const int Fire0 = 4, Fire1 = 5, SoulFire0 = 6, SoulFire1 = 7, SoulCore = 8;
        Anim[] anims;

        static readonly Color WaterTint = new Color(0.63f, 0.72f, 0.75f);
        const float WaterLight = 0.85f;
        bool looksTried, looksOk;

        const int MostGlows = 10;
        internal static string AskedBiome, AskedTheme;
        static readonly string[] ForestBiomes =
        {
            "birch", "cherry", "jungle", "mangrove",
        };
        const int ForestDig = 6;
        Color[] biomeWater;
        float furnaceClock;
        internal static DungeonFurnace OpenFurnace;
        internal const string Gravel = "gravel";

        internal const string VoidDeath = "hnr_void";
        /// <summary>
        /// Per-cell occupancy bytes: 0 for an empty cell, 1 for a solid one.
        /// </summary>
        const byte Air = 0, Filled = 1;

        const string Bedrock = "bedrock";

        const string Safety = "bedrock_SAFETY";

        const string EmeraldBlock = "emerald_block";

        const int HubR = 9;
        const int MinY = -16, MaxY = 48;
        const float VoidY = -32f, Reach = 4.5f;
        const float CrackY = 1.004f;
        static readonly Vector3 Spawn = new Vector3(0f, CrackY, 0f);
        static readonly Rect CrackArea = new Rect(0f, 0f, 16f, 16f);
        SpaceFracture crack;
        Texture2D bedrockTex, safetyTex, emeraldTex;
        static Mesh cube;
        static readonly Dictionary<string, Texture2D> faceTex = new Dictionary<string, Texture2D>();

        Vector3Int aimCell, aimFace;
        Vector3 aimPoint;
        bool aimBlock, aimCrack, aimOk;
        bool clickTaken;
        bool aimTome;
        Transform outline, outlineFace;
        Transform crumble;
        Material crumbleMat;
        Vector3Int digCell;
        bool digging;
        float digProgress, digClock, useClock;
        int digTicks, digDelay;

        // ---- free look -------------------------------------------------------

        float viewYaw, viewShown, viewSpin;
        float tilt, tiltShown;
        bool dragging;
        float dragX, dragY;
        const float TiltDown = -38f, TiltUp = 40f;
        const float LowestPitch = 10f, HighestPitch = 89f;

        const float NearDistance = 9f, FarDistance = 25f;
        const float NearPitch = 47f, FarPitch = 63f;

        bool dying;

        AudioClip toolBreak;

        // ---- the safety block ------------------------------------------------

        static readonly MCItemDef BedrockDef = new MCItemDef(
            Bedrock, "bedrock", MCData.TilesTexture, 18, 333, 3f);

        static readonly MCItemDef EmeraldDef = new MCItemDef(
            EmeraldBlock, "bedrock_emerald_block", MCData.TilesTexture, 13, 528, 5f);

        const float SafeRadius = 3.1f, SafeWorn = 1.1f, SafeLeast = 2.1f;
        /// <summary>
        /// Eight samples falling from 1 to 0, giving seven equal intervals across the 0..1 input of
        /// `SafeEdge`.
        /// </summary>
        static readonly float[] SafeTaper = { 1f, 0.82f, 0.62f, 0.44f, 0.28f, 0.14f, 0.04f, 0f };

        /// <summary>
        /// Piecewise-linear lookup into `SafeTaper`. For t = 0.5, r = 3.5 and i = 3, which gives
        /// `Lerp(0.44, 0.28, 0.5)` = 0.36. Any t of 1 or more reaches the last index and returns 0.
        /// A small negative t truncates to i = 0, and `Mathf.Lerp` clamps its negative fraction, so
        /// the result is 1.
        /// </summary>
        static readonly System.Func<float, float> SafeEdge = t =>
        {
            float r = t * (SafeTaper.Length - 1);
            int i = (int)r;
            return i >= SafeTaper.Length - 1 ? 0f
                : Mathf.Lerp(SafeTaper[i], SafeTaper[i + 1], r - i);
        };
        float Half { get { return half; } }
        float Height {
            // Crouching uses `crouchTall` as it is, not multiplied by `stature`, and only once
            // `crouchTall` is positive; otherwise the height is 1.8 times `stature`.
            get { return sneaking && crouchTall > 0f ? crouchTall : Tall * stature; } }
        /// <summary>
        /// With a `stature` of 1 the eye sits 1.62 above the feet when standing and 1.27 when
        /// sneaking.
        /// </summary>
        float EyeHeight { get { return (sneaking ? 1.27f : 1.62f) * stature; } }
        static readonly Vector3Int[] Faces =
        {
            Vector3Int.right, Vector3Int.left, Vector3Int.up,
            Vector3Int.down, Vector3Int.forward, Vector3Int.back,
        };
        Item attackHeld;

        // ---- death -----------------------------------------------------------

        internal const string LavaDeath = "hnr_lava", InFireDeath = "hnr_infire";
        internal const string OnFireDeath = "hnr_onfire", DrownDeath = "hnr_drown";
        const int MaxAir = 300;

        int invulnerable, hurtTime;

        float lastHurt;
        bool flushed, wasInWater;
        AudioClip fizz;
        static Texture2D airTex, airBurstTex;
        float glanceLeft, glanceYaw, glancePitch;
        Vector3 placedAt;
        float placedClock;
        const float LookItems = 5f;
        const float LookCrack = 2.5f;
        const float MouseShare = 0.3f;
        const float MouseMost = 40f;
        internal const string MineFlag = "hnr_mines";
        string hubShown, runShown, mineShown;
        MineSave mineSave;
        MineRecord mine;
        double clockIn;
        bool islandDirty, mineDirty;
        const string WaterLine = "~water", LavaLine = "~lava";
        const float SaveGather = 0.5f;

        // ---- the forest: its biome is its looks, nothing more -------------

        static readonly DungeonWorld.Theme[] Themes;
        List<ValueTuple<Vector2, float, int>> oldPits;
        const int Chunk = 16;

        // ---- new living things -------------------------------------------------

        static readonly Dictionary<MCState, RockQuads> rockQuads =
            new Dictionary<MCState, RockQuads>();
        /// <summary>
        /// One interleaved vertex stream of 3 + 3 + 4 + 2 = 12 floats, which is 48 bytes per
        /// vertex: position, normal, a float RGBA colour and one UV pair.
        /// </summary>
        static readonly VertexAttributeDescriptor[] RockLayout = new[]
        {
            new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3),
            new VertexAttributeDescriptor(VertexAttribute.Normal, VertexAttributeFormat.Float32, 3),
            new VertexAttributeDescriptor(VertexAttribute.Color, VertexAttributeFormat.Float32, 4),
            new VertexAttributeDescriptor(VertexAttribute.TexCoord0, VertexAttributeFormat.Float32, 2),
        };

        internal const string WitherDeath = "hnr_wither";
        static readonly Dictionary<string, AudioClip> mobClips = new Dictionary<string, AudioClip>();
        static bool mobClipsLoading;
        static readonly HashSet<string> UnusedDrops = new HashSet<string>();

        int witherLeft;
        float effectClock;

        internal static bool Withered;
        internal static int WitherNow;

        Mob aimMob;
        int chargeTick;

        static Mesh arrowMesh;
        static readonly Dictionary<string, Material> puffMats = new Dictionary<string, Material>();
        MaterialPropertyBlock puffBlock;
        static readonly string[] ExplosionFrames =
        {
            "misc/explosion_0", "misc/explosion_1", "misc/explosion_2", "misc/explosion_3",
            "misc/explosion_4",
        };

        static readonly string[] GenericFrames =
        {
            "misc/explosion_0", "misc/explosion_1", "misc/explosion_2", "misc/explosion_3", "misc/explosion_4",
        };
        static readonly string[] SpiderLegs = { "BL1", "BR1", "FL1", "FR1", "BL2", "BR2", "FL2", "FR2" };
        static readonly Dictionary<string, Texture2D> mobTexs = new Dictionary<string, Texture2D>();
        static ValueTuple<Mesh, Vector3>[] miteSegs;
        static Mesh miteEye;
        static Material miteEyeMat;
        internal static readonly Color MiteEyeColor = new Color32(0xCA, 0xF7, 0x18, 0xFF);
        static readonly Dictionary<int, ValueTuple<Vector3, Quaternion, Vector3>> heldPoses;
        static readonly string[] MiteSegments = { "head", "chest", "abdomen" };

        /// <summary>
        /// `SpQ` is 45 degrees in radians (about 0.785) and `SpE` is half of that (22.5 degrees,
        /// about 0.393).
        /// </summary>
        const float SpQ = 45f * Mathf.Deg2Rad, SpE = 45f * Mathf.Deg2Rad * 0.5f;
        /// <summary>
        /// Read index by index against `SpiderLegs`: left legs get a negative angle and right legs
        /// a positive one, the "1" legs at 45 degrees and the "2" legs at 22.5 degrees.
        /// </summary>
        static readonly float[] SpiderBaseZ = { -SpQ, SpQ, -SpQ, SpQ, -SpE, SpE, -SpE, SpE };

        static readonly float[] SpiderBaseY = { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f };
        /// <summary>
        /// Within each row of legs, back left and back right are half a cycle (π) apart, and the
        /// front pair is shifted a quarter cycle from the back pair. The second row repeats the
        /// same phases.
        /// </summary>
        static readonly float[] SpiderPhase = { 0f, Mathf.PI, Mathf.PI * 0.5f, Mathf.PI * 1.5f, 0f, Mathf.PI, Mathf.PI * 0.5f, Mathf.PI * 1.5f };

        static readonly MobType[] MobTypes;
        float mobClock;

        const bool PiglinBarter = false;
        static readonly ValueTuple<string, int, int, int>[] BarterTable;

        /// <summary>
        /// `FullBox` is a single unit cube from (0,0,0) to (1,1,1); `NoBox` is an empty shape with
        /// no boxes at all.
        /// </summary>
        static readonly Aabb[] FullBox = { new Aabb(Vector3.zero, Vector3.one) };
        static readonly Aabb[] NoBox = { };
        static readonly Dictionary<ValueTuple<string, string>, Aabb[]> outlineShapes =
            new Dictionary<ValueTuple<string, string>, Aabb[]>();
        static readonly Dictionary<ValueTuple<string, string>, Aabb[]> collisionShapes =
            new Dictionary<ValueTuple<string, string>, Aabb[]>();
        /// <summary>
        /// Six side names in the order north, east, south, west, up, down.
        /// </summary>
        internal static readonly string[] Sides = { "n", "e", "s", "w", "up", "down" };

        static readonly Dictionary<ValueTuple<string, string>, Mesh> outlineMeshes =
            new Dictionary<ValueTuple<string, string>, Mesh>();
        Mesh fullOutline;
        Item shieldItem;
        bool shieldMain;
        float shieldTicks;
        static Mesh dungeonShield;

        const float ShieldDelay = 5f;

        MCSpears.Stats mainSpear;
        Item chargeItem;
        bool chargeMain;
        float chargeTicks;
        AudioClip spearUse, spearWoodUse;

        static readonly Matrix4x4 TridentModel = MCView.Matrix(
            new Vector3(1.125f, 1.03125f, -0.46875f),
            new Quaternion(0.58061117f, -0.40420282f, 0.5815643f, -0.40828905f),
            Vector3.one);

        // ---- the tome ----------------------------------------------------------

        const int TomeSettle = 7;
        const float TomeNear = 6f;
        const float TomeWalkAway = 8f;
        const float TomeOpenFor = 30f;                                // seconds
        const float TomeLift = 1f;
        const float TomeRing = 1.25f;
        static readonly float[] TomePulses = { 5f, 11f, 15f };
        const float TomeSealAt = 3f;

        DungeonWorld.Tome tome;
        int tomeTicks;
        static readonly Dictionary<string, Mesh> tomeMeshes =
            new Dictionary<string, Mesh>();

        // ---- throwing ----------------------------------------------------------

        Item throwItem;
        bool throwMain;
        float throwTicks;
        Vector3 cursorAt;

        const float StormFigHead = 33.6f;
        const float StormTall = 3.5f, StormWide = 0.9f;
        const float StormCrouch = 2.9f;

        /// <summary>
        /// Twelve wood names.
        /// </summary>
        internal static readonly string[] Woods =
        {
            "oak", "bamboo", "spruce", "birch", "jungle", "acacia",
            "dark_oak", "pale_oak", "cherry", "crimson_hyphae",
            "warped_hyphae", "mangrove",
        };
        const string Propagule = "mangrove_propagule";

        static readonly HashSet<string> GroundPlants;
        static readonly Dictionary<string, string> shapeKinds;
        const string PaleCarpet = "bottom=true,east=none,north=none,south=none,west=none";
        const int DecayDistance = 7;
        List<AudioClip> boneClips;
        static readonly string[] SmallFlowers;
        int minePalette;

        /// <summary>
        /// Latches true only on a frame where Alt goes down while the application has focus. It
        /// stays true while Alt is held and focus lasts. Releasing both Alt keys, or losing focus,
        /// clears it. An Alt that is still held when focus returns therefore counts only after it
        /// is pressed again.
        /// </summary>
        static bool AltHeld()
        {
            if (!(Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) || !Application.isFocused)
                altHeld = false;
            else if (Input.GetKeyDown(KeyCode.LeftAlt) || Input.GetKeyDown(KeyCode.RightAlt))
                altHeld = true;
            return altHeld;
        }

        void OnApplicationFocus(bool focused)
        {
            // Clears the latch at the moment focus is lost, even if `AltHeld` is not called again
            // until after focus returns.
            if (!focused) altHeld = false;
        }

        /// <summary>
        /// Returns false and creates nothing if no free layer is found or the end-portal materials
        /// are unavailable. On success, the stage is left inactive.
        /// </summary>
        internal bool Build()
        {
            // The chosen layer is kept in `layer`; the camera's culling mask and every object
            // under the stage rely on it.
            layer = FreeLayer();
            if (layer < 0 || EndPortalFX.Materials() == null)
            {
                Plugin.Log.LogWarning("[dungeon] nothing to build it with (layer " + layer + ")");
                return false;
            }
            // The stage is parented with `worldPositionStays` false and only then is this object
            // moved to `Origin` (0, 900, 0). The whole dungeon therefore sits 900 units above the
            // scene's origin.
            stage = new GameObject("Stage").transform;
            stage.SetParent(transform, false);
            transform.position = Origin;
            // The hub is built before the rig and camera, so the layer loop below also reaches its
            // objects.
            BuildHub();
            rig = new GameObject("Climber").transform;
            rig.SetParent(stage, false);
            BuildShadow();

            var camGo = new GameObject("DungeonCamera");
            camGo.transform.SetParent(stage, false);
            cam = camGo.AddComponent<Camera>();
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0.03f, 0.02f, 0.05f);
            // The culling mask holds only the dungeon layer, so this camera renders nothing from
            // the normal scene.
            cam.cullingMask = 1 << layer;
            cam.fieldOfView = Fov;
            cam.nearClipPlane = 0.3f;
            cam.farClipPlane = 80f;
            // Cameras draw in ascending depth order, so a depth of 100 draws after cameras with
            // lower depth values.
            cam.depth = 100f;
            camGo.AddComponent<DungeonPixels>();
            // Includes inactive children; objects added under the stage after this loop are not
            // covered by it.
            foreach (Transform t in stage.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = layer;

            sfx = gameObject.AddComponent<AudioSource>();
            sfx.playOnAwake = false;
            sfx.spatialBlend = 0f;
            // Lets this source keep playing while `AudioListener.pause` is set.
            sfx.ignoreListenerPause = true;
            // The loaders run side by side as coroutines, so clips stay null until their files
            // arrive. `Play` and `PlayLoose` return early on a null clip, so early calls are
            // silent.
            StartCoroutine(LoadSounds());
            StartCoroutine(LoadHubSounds());
            StartCoroutine(LoadSpearSounds());
            StartCoroutine(LoadFurnaceSounds());
            StartCoroutine(LoadBlockSounds());
            StartCoroutine(LoadMCBlockSounds());
            StartCoroutine(LoadHurtSounds());
            StartCoroutine(LoadFluidSounds());
            StartCoroutine(LoadMobSounds());
            StartCoroutine(LoadFlintSounds());
            StartCoroutine(LoadGravelSounds());
            StartCoroutine(LoadRingSounds());

            // On every scene change this leaves the dungeon if the player is inside, then clears
            // the loose-sound state.
            SceneManager.activeSceneChanged += (from, to) =>
            {
                if (inside) Out(true);
                ClearLoose();
            };
            // Everything under the stage is built and layered before it is hidden, so entering the
            // dungeon only needs to reactivate it.
            stage.gameObject.SetActive(false);
            Plugin.Log.LogInfo("[dungeon] built on layer " + layer);
            return true;
        }

        /// <summary>
        /// Scans layers from 30 down to 8 and returns the first one with no name; layers below 8
        /// are never chosen. Returns -1 when every one of them is named.
        /// </summary>
        static int FreeLayer()
        {
            for (int i = 30; i >= 8; i--)
                if (i != 31 && string.IsNullOrEmpty(LayerMask.LayerToName(i)))
                    return i;
            return -1;
        }

        IEnumerator LoadSounds()
        {
            // Each load finishes before the next starts, so the six stone step clips are added to
            // `steps` in order 1 to 6.
            for (int i = 1; i <= 6; i++)
                yield return Clip("step_stone" + i + ".ogg", c => steps.Add(c));
            yield return Clip("endportal.ogg", c => through = c);
            yield return Clip("drink.ogg", c => drink = c);
            yield return ClipAt(MCData.SoundPath("random_pop"), c => pop = c, false);
        }

        /// <summary>
        /// Resolves the file name against `EndPortalFX.Dir`, then loads it through `ClipAt` like
        /// the others.
        /// </summary>
        static IEnumerator Clip(string file, Action<AudioClip> done)
        {
            return ClipAt(Path.Combine(EndPortalFX.Dir, file), done, false);
        }

        /// <summary>
        /// Every call shares the single `sfx` source and sets its pitch before playing.
        /// </summary>
        void Play(AudioClip clip, float vol, float pitch = 1f)
        {
            if (clip == null) return;
            // The game's mixer group is attached on the first call made while
            // `AudioManager.instance` exists, and after that only if the group has been cleared.
            if (sfx.outputAudioMixerGroup == null && AudioManager.instance != null)
                sfx.outputAudioMixerGroup = AudioManager.instance.gameMixer;
            sfx.pitch = pitch;
            SafeAudio.OneShot(sfx, clip, vol);
        }

        /// <summary>
        /// Plays through a pool of extra sources held in `looseSources`, each paired with the
        /// unscaled time at which it becomes free again.
        /// </summary>
        void PlayLoose(AudioClip clip, float vol, float pitch)
        {
            if (clip == null) return;
            float now = Time.unscaledTime;
            // Entries whose source has been destroyed compare equal to null under Unity's rules
            // and are dropped first.
            for (int i = looseSources.Count - 1; i >= 0; i--)
                if (looseSources[i].Item1 == null) looseSources.RemoveAt(i);

            // Takes the first source whose busy-until time has passed; if every source is still
            // busy, a new child source is made and added to the pool.
            int free = -1;
            for (int i = 0; i < looseSources.Count; i++)
                if (looseSources[i].Item2 <= now) { free = i; break; }

            AudioSource src;
            if (free >= 0)
                src = looseSources[free].Item1;
            else
            {
                var go = new GameObject("DungeonSound");
                go.transform.SetParent(transform, false);
                src = go.AddComponent<AudioSource>();
                src.playOnAwake = false;
                src.spatialBlend = 0f;
                src.ignoreListenerPause = true;
                looseSources.Add(new ValueTuple<AudioSource, float>(src, 0f));
                free = looseSources.Count - 1;
            }
            src.pitch = pitch;
            if (AudioManager.instance != null)
                src.outputAudioMixerGroup = AudioManager.instance.gameMixer;
            SafeAudio.OneShot(src, clip, vol);
            // The busy time is scaled by pitch, with pitch floored at 0.1, plus 0.2 s of slack. A
            // 1 s clip at pitch 2 holds its source for 0.7 s, while at pitch 0 it holds it for
            // 10.2 s.
            looseSources[free] = new ValueTuple<AudioSource, float>(
                src, now + clip.length / Mathf.Max(0.1f, pitch) + 0.2f);
        }

        /// <summary>
        /// Returns null for a null texture, otherwise one material per texture. A cached material
        /// that has since been destroyed fails the `m != null` check and is rebuilt.
        /// </summary>
        static Material Mat(Texture2D tex)
        {
            if (tex == null) return null;
            Material m;
            if (mats.TryGetValue(tex, out m) && m != null) return m;
            // Starts as a copy of the stage material `MCItems.StageMat` returns for this texture
            // and is named after the texture.
            m = new Material(MCItems.StageMat(tex)) { name = "hnr_dungeon_" + tex.name };
            // Zero gloss and metallic, with the specular-highlight and glossy-reflection keywords
            // switched on, so the surface lights flat and without shine.
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0f);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            m.SetFloat("_SpecularHighlights", 0f);
            m.EnableKeyword("_SPECULARHIGHLIGHTS_OFF");
            m.SetFloat("_GlossyReflections", 0f);
            m.EnableKeyword("_GLOSSYREFLECTIONS_OFF");
            // Only the block atlas gets an emission map, and only when `MCData.Glow` is loaded and
            // the shader has an emission colour; the glow texture then lights the matching parts
            // of the atlas.
            if (tex == MCData.Atlas && MCData.Glow != null && m.HasProperty("_EmissionColor"))
            {
                m.EnableKeyword("_EMISSION");
                m.SetTexture("_EmissionMap", MCData.Glow);
                m.SetColor("_EmissionColor", Color.white);
                m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            }
            // Stored under the texture key, so later calls with the same texture return this same
            // material.
            mats[tex] = m;
            return m;
        }
    }
}
