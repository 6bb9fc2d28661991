/*
 * Mostly declares state for a partial Unity MonoBehaviour: per-instance fields, static
 * dictionaries keyed by Texture, string or tuples, and numeric and string tuning constants. Static
 * fields belong to the type, not to an instance, so a cache filled or a flag set through one
 * DungeonWorld is seen by every other one and outlives it. Apart from field initializers, only
 * AltHeld and OnApplicationFocus run code here. AltHeld latches Alt into a static flag only on a
 * fresh key-down while the window has focus. OnApplicationFocus clears that flag on focus loss, so
 * a press made while away is never counted.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace HerobrineNotRemoved
{
    public partial class DungeonWorld : MonoBehaviour
    {
        internal bool inside;

		private static readonly Vector3 Origin = new Vector3(0f, 256f, 0f);
		/// <summary>
		/// Tall is the standing height before stature scaling; Height multiplies it by stature, so
		/// stature 1.5 gives 2.7.
		/// </summary>
		private const float Px = 0.05859375f, Tall = 1.8f, Speed = 4.317f;

		private const float Gravity = 28f, JumpSpeed = 8.4f;
		/// <summary>
		/// Getter only, with no setter, so any change has to write the half field directly.
		/// </summary>
		private float Half { get { return half; } }
		/// <summary>
		/// Height uses this only while sneaking and only when it is above zero, so the initial 0
		/// falls back to the scaled standing height.
		/// </summary>
		private float crouchTall = 0f;
		/// <summary>
		/// crouchTall is returned as it stands, not multiplied by stature. With stature 2, standing
		/// gives 1.8 × 2 = 3.6, but sneaking with crouchTall 1.5 gives 1.5. Sneaking with
		/// crouchTall still 0 also gives 3.6.
		/// </summary>
		private float Height { get { return sneaking && crouchTall > 0f ? crouchTall : Tall * stature; } }
		/// <summary>
		/// Unlike Height, this always scales by stature. With stature 1 it is 1.62 standing and
		/// 1.27 sneaking, a drop of 0.35. With stature 2 the values are 3.24 and 2.54.
		/// </summary>
		private float EyeHeight { get { return (sneaking ? 1.27f : 1.62f) * stature; } }
		private const float Fov = 32.000001f;

		private Transform stage, rig, model, shadow;
		private Camera cam;
		private Material shadowMat;
		private Transform armR, armL;
		private Held heldR, heldL;
		private Transform armUR, armUL;
		private Held heldUR, heldUL;

		private Vector3 pos, vel, camAt;
		private bool grounded, leaving;
		private float bodyYaw, aimYaw, headPitch, limbSwing, limbAmount, stepDist;
		private float fade;
		private AudioSource sfx;
		private AudioClip through, drink;
		private bool sneaking, sprinting, lookingUp;
		/// <summary>
		/// Static, so it is one flag for all instances. AltHeld writes it and OnApplicationFocus
		/// clears it.
		/// </summary>
		private static bool altHeld;

		private KeyCode lastTap = KeyCode.None;
		private float sprintClock;

		private const float FollowWalk = 0.002f;   
		private const float FollowRun  = 0.020f;
		private float looseClock;
		private AudioClip pop;

		private Item eating;
		private int eatSlot = -1, eatTick;
		private float eatClock, crumbClock;
		private bool drinking, eatingCopper;
		private Texture2D eatTex;

		private bool wasFog, wasListenerPause, wasShowCursor, hudWasOn;
		private Color wasAmbient;
		private AmbientMode wasAmbientMode;
		private int wasPixelLights;
		private GameObject hud;
		/// <summary>
		/// This is resolved once by reflection on a private field name. If ENT_Player has no field
		/// called "paused", the lookup yields null.
		/// </summary>
		private static readonly FieldInfo PausedField = AccessTools.Field(typeof(ENT_Player), "paused");

		/// <summary>
		/// Static cache keyed by Texture, so one material per texture is shared across instances
		/// and kept after any single instance is destroyed.
		/// </summary>
		private static readonly Dictionary<Texture, Material> mats = new Dictionary<Texture, Material>();

		/// <summary>
		/// RenderQueue.AlphaTest is 2450, so these resolve to 2460, 2470 and 2480. Unity draws
		/// lower queues first, so climber, then hidden, then outline passes come after alpha-tested
		/// geometry. All three stay below the Transparent queue at 3000.
		/// </summary>
		private const int ClimberQueue = (int)RenderQueue.AlphaTest + 10, HiddenQueue = (int)RenderQueue.AlphaTest + 20, OutlineQueue = (int)RenderQueue.AlphaTest + 30;
		private const float Outline = 0.45f;

		private static readonly Dictionary<Texture, Material> climberMats = new Dictionary<Texture, Material>();
		private static Material hiddenMat, outlineMat;
		private static bool outlineTried;

		private bool outlineOn;
		private const int ShareCols = 5, ShareRows = 7;

		/// <summary>
		/// The on threshold sits 0.1 above the off threshold, so the two must not be swapped if
		/// they are retuned.
		/// </summary>
		private const float OutlineOnAt = 0.25f, OutlineOffAt = 0.15f;
		private float outlineFade;

		private static readonly Dictionary<string, Texture2D> texs = new Dictionary<string, Texture2D>();

		/// <summary>
		/// Ordered as −X, +X, −Y, +Y, −Z, +Z. Entry i and entry i ^ 1 are always opposite
		/// directions, for example 2 (down) and 3 (up).
		/// </summary>
		private static readonly Vector3[] Dirs =
		{
			Vector3.left, Vector3.right, Vector3.down, Vector3.up, Vector3.back, Vector3.forward
		};

		private static readonly Rect Whole = new Rect(0, 0, 1, 1);
		private bool played, storm, thing;
		private float crouchK, stormBeat;

		private const float PlayedGrow = 1.2800001f, PlayedTall = 2.6f, PlayedWide = 0.72f;
		
		private static Material stormBody, stormEyes;
		private static Texture2D stormGlow;
		private float bodyTop;

		private Hand handR, handL, handUR, handUL;

		private static Color32[] skinPx;
		private static int skinW, skinH;

		/// <summary>
		/// Eight frame names in order. RestNames below takes the even-numbered four, and RingNames
		/// reuses walking00 to walking06 but not walking07.
		/// </summary>
		private static readonly string[] FrameNames =
		{
			"walking00", "walking01", "walking02", "walking03", "walking04", "walking05", "walking06", "walking07"
		};

		private static readonly string[] RestNames = { "walking00", "walking02", "walking04", "walking06" };

		private static readonly string[] RingNames =
		{
			"thinking00", "thinking01", "scared00", "scared01", "scared02", "walking00", "walking01", "walking02",
			"walking03", "walking04", "walking05", "walking06", "extra01"
		};

		/// <summary>
		/// WASD plus the four arrow keys, eight entries in all.
		/// </summary>
		private static readonly KeyCode[] MoveKeys =
		{
			KeyCode.W, KeyCode.A, KeyCode.S, KeyCode.D, KeyCode.UpArrow, KeyCode.DownArrow, KeyCode.LeftArrow, KeyCode.RightArrow
		};

		private const float StepHeight = 0.6f;
		private float stepShown;

		/// <summary>
		/// Offsets are written in sixteenths. ToolPos is y 5/16 = 0.3125 and z 1.5/16 = 0.09375;
		/// ItemPos is y 0.1875 and z 0.0625; BlockPos has no forward offset.
		/// </summary>
		private static readonly Vector3 ToolPos = new Vector3(0, 5f/16f, 1.5f/16f);
		private static readonly Vector3 ItemPos = new Vector3(0, 3f/16f, 1f/16f);
		private static readonly Vector3 BlockPos = new Vector3(0, 3f/16f, 0);
		private static readonly Quaternion ToolRot = Quaternion.Euler(0, -90f, 25f);
		private static readonly Quaternion ItemRot = Quaternion.Euler(0, -90f, 0);
		private static readonly Quaternion BlockRot = Quaternion.Euler(15f, -30f, 0);
		private const float ToolScale = 13.6f, ItemScale = 8.8f, BlockScale = 6f;

		private static readonly Dictionary<Texture2D, Mesh> itemMeshes = new Dictionary<Texture2D, Mesh>();
		/// <summary>
		/// The tuple value returns the mesh and its texture from one lookup, so the two stay paired
		/// under a single string key.
		/// </summary>
		private static readonly Dictionary<string, (Mesh mesh, Texture2D tex)> blockMeshes = new Dictionary<string, (Mesh, Texture2D)>();

		private const int EatTicks = 32;

		/// <summary>
		/// The key mixes a texture with a float. Float keys compare exactly, so two values that
		/// differ only by rounding create separate materials.
		/// </summary>
		private static readonly Dictionary<(Texture2D, float), Material> crumbMats =
			new Dictionary<(Texture2D, float), Material>();
		/// <summary>
		/// Fixed at four slots; each stays null until something assigns it.
		/// </summary>
		private static readonly Mesh[] crumbQuads = new Mesh[4];

		private float throwYaw, throwWait;
		private float mouseYawNow;
		private bool hasMouseNow;
		
		internal const string AnvilDeath = "hnr_anvil";
		/// <summary>
		/// Static and nullable: one value shared by every instance, with HasValue false until a
		/// cell is stored.
		/// </summary>
		private static Vector3Int? openAnvil;
		private AudioClip anvilUse, anvilBreak, anvilLand;
		private const float AnvilVol = 0.5f, LandVol = 0.15f;

		private const float StaffTall = 26.4f, StaffOfHim = 1.12f, StaffGrip = 9.5f;
		private const float StaffOrbY = 23.625f, StaffPlateTop = 19f, OrbHalf = 2.375f;

		private static readonly Vector3 OrbTilt = new Vector3(6f, 0, -6f);
		private static Texture2D staffTex, staffGrey;
		private static Mesh staffMesh, orbMesh, glowMesh;
		private static Material orbLitMat, orbGreyMat, staffGlowMat;
		private static int staffK;
		private static bool staffTried;
		private Transform staffT, orbT;
		private MeshRenderer orbR, glowR;
		private Light orbLight;
		private MaterialPropertyBlock orbBlock, glowBlock;
		private bool staffLeft;
		private float orbTurn, orbFlare;

		private const float HoldArm = -1.4f, HoldYaw = 0.55f, HoldOut = 0.1f, RestLead = 0.6f;

		private const float StaffStick = 18f, PlantFrac = 0.22f, ArcHigh = 2.2f;

		private const float CarryArm = -1.7f, CarrySwing = 0.18f, CarryTilt = 0.38f, CarryInertia = 1.2f;

		private const float SpringK = 80f, SpringD = 10f;

		private const float CastAnt = 0.1f;

		private const float CastRaise = -2.55f, CastDownArm = -1.1f;
		private const float WriteHigh = -2.55f;

		private const float RecoverRate = 9f;

		private bool arcOn, arcRest;
		private Vector3 buttAt, buttNow, arcFrom, arcTo, staffWas, handWas;
		private Vector3 handVel, handAcc;

		private Vector3 staffPivot;
		private float arcT, arcFor, arcUp, arcTap;
		private float chLift, chTiltX, chTiltZ;

		private float tiltVX, tiltVZ, tiltToX, tiltToZ;
		private bool tiltOver;

		private float offX, offY, offZ, offW;
		private float offBaseX, offBaseY, offBaseZ;
		private float staffSpin;
		private float dipY, dipV;
		private float writePump, writePumpV;
		private float walkPhase, gestureT;
		private int castPh, gestureFired;
		private float fArm, fYaw, fRoll, fOffX, fOffY, fOffZ, fLift, fTiltX, fTiltZ;
		private StaffGesture gesture;

		private Matrix4x4 ikTo;
		private Quaternion ikRot;
		private Vector3 ikAt, ikHand, ikAim;
		private float ikScale, ikX0, ikG, ikDirY, ikFloor;

		private StaffCast casting;
		private float castClock, castReleaseAt;
		private bool castReleased, castStruck;
		private bool writeFull;
		private int writeStage;
		private Loose pullTarget, pullLocked;

		private const float PullRange = 16f;

		private const float WriteWindUp = 0.32f, WriteHang = 0.5f, WriteHit = 0.6f, WriteDone = 1.3f;
		private Vector3 castPoint;
		private bool castPointOk;
		private float slamSpinFrom, slamSpinTo;
		private float markClock, coreClock, fxClock;

		private const float PullGone = 0.5f, PullPop = 0.3f, PullHover = 0.45f;

		private const float BookBuild = 2.6f, BookLead = 0.3f, BookPop = 0.35f;

		private const float HexLife = 30f, HexHp = 14f, HexDamage = 4f;
		private const float HexW = 0.4f, HexH = 0.8f;
		private float hexClock;
		/// <summary>
		/// Static and null until assigned; each entry stores its parent as an int next to the local
		/// position, rotation and mesh.
		/// </summary>
		private static List<(string name, int parent, Vector3 lp, Vector3 rot, Mesh mesh)> hexBones;
		private static Vector3 hexCentre;
		private static bool hexTried;

		private int soulRun;
		private const int DungeonSouls = 5, MostWisps = 350;

		private AudioSource aStaff, aGround, aThing, aBoom, aPen, aHum, aSoul;

		internal static DungeonChest[] OpenChests;
		private float lidClock;

		private Material signTextMat;
		private static Mesh signQuad;
		private int shaping;

		internal const int SoundBreak = 0, SoundHit = 1, SoundStep = 2, SoundPlace = 3, SoundFall = 4;

		private const string HeartId = "creaking_heart";
		
		private const float CreakTear = 45f;
		private static Dictionary<string, KAnim> creakAnims;

		private const float CutRadius = 4f;

		private const float CutAlpha = 0.22f, CutFade = 0.15f, CutTurn = 8f, CutLight = 0.85f;
		private bool cutSlice;
		private Vector3 cutToCam;

		/// <summary>
		/// Evaluates to 2.6. The 2.5 is a literal, not TubeFrom, so changing TubeFrom leaves
		/// CutTube where it is.
		/// </summary>
		private const float CutTube = 2.5f + 0.1f;
		private const float TubeFrom = 2.5f;

		private static readonly Dictionary<Texture, Material> cutMats = new Dictionary<Texture, Material>();
		private static Shader cutShader;
		private static bool cutShaderTried;
		/// <summary>
		/// These Unity flags skip index validation, bone-bound reset, notifying mesh users and
		/// bounds recalculation. Any mesh write using them must supply valid indices and set bounds
		/// itself.
		/// </summary>
		private const MeshUpdateFlags FoldFlags =
			MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontResetBoneBounds |
			MeshUpdateFlags.DontNotifyMeshUsers | MeshUpdateFlags.DontRecalculateBounds;
		private GameObject rimGo;
		private Mesh rimMesh;
		private float cutMsRecut, cutMsFold, cutMsCut, cutMsRim;

		/// <summary>
		/// EyeOuter equals EyeArt plus EyeMargin on both sides: 16 + 4 + 4 = 24.
		/// </summary>
		private const int EyeArt = 16, EyeOuter = 24, EyeMargin = 4;
		private const float EyeBlink = 0.16f, EyePop = 0.35f;

		/// <summary>
		/// Color32 converts to Color by dividing each channel by 255, so 40 becomes about 0.157 and
		/// alpha 255 becomes 1.
		/// </summary>
		private static readonly Color TipBack = new Color32(40, 131, 164, 255);
		private static readonly Color TipTop = new Color32(135, 214, 241, 255);
		private static readonly Color TipLow = new Color32(87, 153, 183, 255);
		private static readonly Dictionary<int, Texture2D> eyeOpen = new Dictionary<int, Texture2D>();
		private static Texture2D eyeShut;
		private float eyeNextIdle;
		private static readonly string[] EyeOpenArt, EyeShutArt;

		private bool dying;
		private string deathType;
		private Damageable.DamageInfo deathInfo;
		private bool deathReleasing, deathPuffed;
		
		/// <summary>
		/// DeathScreenAt is 5 past DeathTicks, so the two values leave a gap of five ticks between
		/// them.
		/// </summary>
		private const float DeathTicks = 20f, DeathScreenAt = 25f;

		private AudioClip toolBreak;
		private static readonly MCItemDef BedrockDef; // set in the static constructor (StaticInit.cs); an older form: new MCItemDef("bedrock", "bedrock", "HnR.DungeonExit", -1);
		private static readonly MCItemDef EmeraldDef; // set in the static constructor (StaticInit.cs); an older form: new MCItemDef(EmeraldBlock, EmeraldBlock, "HnR.DungeonEmeraldPickup", -1);

		private const float SafeRadius = 3.1f, SafeWorn = 1.1f, SafeLeast = 2.1f;
		
		/// <summary>
		/// Four values, each smaller than the one before, from 0.96 down to 0.2.
		/// </summary>
		private static readonly float[] SafeTaper = { 0.96f, 0.9f, 0.55f, 0.2f };
		/// <summary>
		/// Returns 1 below 0.3, 0 from 0.3 up to but not including 0.9, and −1 at 0.9 and above. So
		/// 0.2 gives 1, 0.5 gives 0 and 0.95 gives −1. Negative inputs give 1, and NaN fails both
		/// comparisons and gives −1.
		/// </summary>
		private static readonly Func<float, float> SafeEdge = normal => normal < 0.3f ? 1 : normal < 0.9f ? 0 : -1;

		/// <summary>
		/// Ordered +X, −X, +Y, −Y, +Z, −Z, which is the reverse pairing of Dirs. Faces[0] is +X
		/// while Dirs[0] is −X, so an index from one array cannot be used in the other.
		/// </summary>
		private static readonly Vector3Int[] Faces =
		{
			new Vector3Int(1, 0, 0), new Vector3Int(-1, 0, 0), new Vector3Int(0, 1, 0),
			new Vector3Int(0, -1, 0), new Vector3Int(0, 0, 1), new Vector3Int(0, 0, -1)
		};

		private Item attackHeld;

		internal const string LavaDeath = "hnr_lava", InFireDeath = "hnr_infire", OnFireDeath = "hnr_onfire", DrownDeath = "hnr_drown";

		private const int MaxAir = 300;
		private int invulnerable;
		private int hurtTime;
		private float lastHurt;
		private bool flushed;
		private bool wasInWater;
		private AudioClip fizz;
		private static Texture2D airTex, airBurstTex;
		private float glanceLeft, glanceYaw, glancePitch;
		private Vector3 placedAt;
		private float placedClock;
		private const float LookItems = 5f;
		private const float LookCrack = 2.5f;
		private const float MouseShare = 0.30f;
		private const float MouseMost = 40f;

		internal const string MineFlag = "hnr_mines";
		private string hubShown = "", runShown = "", mineShown = "";
		private MineSave mineSave;
		private MineRecord mine;
		private double clockIn;
		private bool islandDirty, mineDirty;

		private const string WaterLine = "~water";
		private const string LavaLine = "~lava";
		private const float SaveGather = 0.5f;

		internal static string AskedTheme = "";

		private static readonly Theme[] Themes; // set in the static constructor (StaticInit.cs); an older table, never read:
		/*{
			new Theme("limestone_flows", "cave/limestone",                  "limestone",      null,                 1.5f,  -143, -34),
			new Theme("basalt_deltas",   "cave/cave_deltas_blackstone",     "cobbled_basalt", "amethyst_cluster",  -0.6f, -104, -20),
			new Theme("lush_caves",      "cave/lush_caves_dirt",            "cave_dirt",      "rooted_dirt",        1.2f,  -20,   92),
			new Theme("dripstone_caves", "cave/dripstone_birchleaves_oak",  "stone",          "dripstone_block",    1.4f,  -124, -53),
		};*/

		private List<(Vector2 pos, float sinkAt, int seed)> oldPits;

		private const int Chunk = 16;
		private static readonly Dictionary<MCState, RockQuads> rockQuads =
			new Dictionary<MCState, RockQuads>();
		/// <summary>
		/// Three attributes with no stream set all go to stream 0. That gives an interleaved vertex
		/// of 12 + 12 + 8 = 32 bytes, and any vertex struct written against it must match this
		/// order and size.
		/// </summary>
		private static readonly VertexAttributeDescriptor[] RockLayout =
		{
			new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3),
			new VertexAttributeDescriptor(VertexAttribute.Normal, VertexAttributeFormat.Float32, 3),
			new VertexAttributeDescriptor(VertexAttribute.TexCoord0, VertexAttributeFormat.Float32, 2),
		};

		internal const string WitherDeath = "hnr_wither";

		private static readonly Dictionary<string, AudioClip> mobClips = new Dictionary<string, AudioClip>();
		private static bool mobClipsLoading;
		private static readonly HashSet<string> UnusedDrops;

		private int witherLeft;
		private float effectClock;
		internal static bool Withered;
		internal static int WitherNow;
		private Mob aimMob;
		private int chargeTick;
		private static Mesh arrowMesh;
		private static readonly Dictionary<string, Material> puffMats = new Dictionary<string, Material>();
		private MaterialPropertyBlock puffBlock;
		private static readonly string[] ExplosionFrames = { "death02", "extra02", "extra01", "death01", "death00" };
		private static readonly string[] GenericFrames = { "death00", "death01", "death02", "extra00", "extra01", "extra02" };
		private int glitterTicks;
		/// <summary>
		/// Eight leg names, alternating right and left. SpiderBaseZ, SpiderBaseY and SpiderPhase
		/// are read by the same index, so all four arrays must keep this order and length.
		/// </summary>
		private static readonly string[] SpiderLegs =
		{
			"right_back_leg", "left_back_leg", "right_mid_back_leg", "left_mid_back_leg",
			"right_mid_front_leg", "left_mid_front_leg", "right_front_leg", "left_front_leg"
		};
		private static readonly Dictionary<string, Texture2D> mobTexs = new Dictionary<string, Texture2D>();
		private static (Mesh, Vector3)[] miteSegs;
		private static Mesh miteEye;
		private static Material miteEyeMat;
		internal static readonly Color MiteEyeColor = new Color32(0x2e, 0xb7, 0x4f, 0xff);

		private static readonly Dictionary<int, (Vector3 q, Quaternion rot, Vector3 scale)> heldPoses =
			new Dictionary<int, (Vector3, Quaternion, Vector3)>();
		private static readonly string[] MiteSegments = { "head", "body", "tailFront", "tailMiddle", "tailEnd" };

		/// <summary>
		/// SpQ is π/4 (45°) and SpE is π/8 (22.5°).
		/// </summary>
		private const float SpQ = Mathf.PI * 0.25f, SpE = Mathf.PI * 0.125f;
		
		/// <summary>
		/// Back and front pairs use ±45°, the two middle pairs ±27° (0.6 × 45°). The sign flips
		/// between each right/left pair, and the front pair mirrors the back pair.
		/// </summary>
		private static readonly float[] SpiderBaseZ = { SpQ, -SpQ, SpQ * 0.6f, -SpQ * 0.6f, -SpQ * 0.6f, SpQ * 0.6f, -SpQ, SpQ };
		
		/// <summary>
		/// Only the back and front pairs get ±22.5°; the four middle legs are 0.
		/// </summary>
		private static readonly float[] SpiderBaseY = { SpE, -SpE, 0, 0, 0, 0, -SpE, SpE };
		
		/// <summary>
		/// Phase 0 goes to right back, left mid-back, right mid-front and left front. The other
		/// four get π, so each leg is half a cycle from its side partner and from its neighbour
		/// along the body.
		/// </summary>
		private static readonly float[] SpiderPhase = { 0, Mathf.PI, Mathf.PI, 0, 0, Mathf.PI, Mathf.PI, 0 };
		private static readonly MobType[] MobTypes; // set in the static constructor (StaticInit.cs); an older table, never read:
		/*{
			new MobType("zombie",     20, 35,    2,   "hurt", new[] { "hostile" }, 1.15f),
			new MobType("skeleton",   20, 80,    2.5f, "hurt", new[] { "hostile" }, 1.15f),
			new MobType("creeper",    20, float.MaxValue, 0, "breathe", new[] { "hostile", "creeper" }, 1.4f),
			new MobType("spider",     16, float.MaxValue, 0, "hurt", new[] { "hostile", "spider" }, 1.4f),
			new MobType("allay",       8,  1024,  2,   "idle", new[] { "passive" }, 0.6f),
			new MobType("pig",         8,  1024,  2,   "idle", new[] { "passive" }, 0.8f),
			new MobType("cow",         8,  1024,  2,   "idle", new[] { "passive" }, 0.8f),
			new MobType("iron_golem",  4,  1024,  2,   "idle", new[] { "passive", "irongolem" }, 0.75f),
		};*/
		private float mobClock;

		private const bool PiglinBarter = false;
		/// <summary>
		/// The weight column sums to 74. fire_charge appears in two rows, with weights 5 and 1 for
		/// a combined 6, so a lookup by id finds the first row only.
		/// </summary>
		private static readonly (string id, int weight, int min, int max)[] BarterTable =
		{
			("ender_pearl",    20, 2, 4), ("fire_charge",    5, 1, 1),  ("string",      20, 3, 9),
			("water_bucket",    3, 1, 1), ("glowstone_dust",20, 2, 4), ("fire_charge", 1, 1, 1),
			("obsidian",        1, 1, 1), ("crying_obsidian",1, 1, 1), ("soul_sand",   1, 1, 1),
			("blaze_rod",       1, 1, 1), ("nether_brick",  1, 1, 1),
		};

		/// <summary>
		/// A single shared array; writing into FullBox[0] would change the box for every user of
		/// it.
		/// </summary>
		private static readonly Aabb[] FullBox = { new Aabb(0, 0, 0, 1, 1, 1) };
		
		/// <summary>
		/// Shared zero-length array, so callers get an empty result without a new allocation each
		/// time.
		/// </summary>
		private static readonly Aabb[] NoBox = Array.Empty<Aabb>();
		private static readonly Dictionary<(string, string), Aabb[]> outlineShapes = new Dictionary<(string, string), Aabb[]>();
		private static readonly Dictionary<(string, string), Aabb[]> collisionShapes = new Dictionary<(string, string), Aabb[]>();
		/// <summary>
		/// Six face names: bottom, the four horizontal sides, then top.
		/// </summary>
		internal static readonly string[] Sides = { "bottom", "north", "east", "south", "west", "top" };

		private static readonly Dictionary<(string, string), Mesh> outlineMeshes = new Dictionary<(string, string), Mesh>();
		private Mesh fullOutline;

		private Item shieldItem;
		private bool shieldMain;
		private float shieldTicks;
		private static Mesh dungeonShield;
		const float ShieldDelay = 5f;

		private MCSpears.Stats mainSpear;
		private Item chargeItem;
		private bool chargeMain;
		private float chargeTicks;
		private AudioClip spearUse, spearWoodUse;
		/// <summary>
		/// Translates to (0.5, 23/32 = 0.71875, 0.5) and turns −90° about X. The −1 Z scale gives
		/// the matrix a negative determinant, so it mirrors and reverses triangle winding.
		/// </summary>
		private static readonly Matrix4x4 TridentModel = Matrix4x4.TRS(
			new Vector3(8 / 16f, 11 / 16f + 1 / 32f, 8 / 16f), Quaternion.Euler(-90f, 0, 0), new Vector3(1, 1, -1));

		const int TomeSettle = 7;
		const float TomeNear = 6f;
		const float TomeWalkAway = 8f;
		const float TomeOpenFor = 30f;
		const float TomeLift = 1f;
		const float TomeRing = 1.25f;
		/// <summary>
		/// Three ascending times, all below TomeOpenFor (30).
		/// </summary>
		static readonly float[] TomePulses = { 3.5f, 13, 25.5f };
		Tome tome;
		int tomeTicks;
		private static readonly Dictionary<string, Mesh> tomeMeshes = new Dictionary<string, Mesh>();

		const float TomeSealAt = 3f;

		const float DiscRange = 8f, DiscSpeed = 1.3f;
		const int DiscLoyalty = 4;
		const float DiscPull = 0.2f, DiscMax = 1.5f, DiscDrift = 0.125f, DiscBounce = 0.7f;
		/// <summary>
		/// DiscGiveUp (240) is three times DiscNoClip (80).
		/// </summary>
		const int DiscNoClip = 80, DiscGiveUp = 240;
		static readonly float[] GhostSize = { 0.25f, 0.5f, 0.75f };
		const float DiscSwingTime = 0.34f, DiscCatchTime = 0.26f;
		bool discSwingLeft, discCatchLeft;

		Item throwItem;
		bool throwMain;
		float throwTicks;
		Vector3 cursorAt;

		const float StormFigHead = 33.6f, StormTall = 3.5f, StormWide = 0.9f, StormCrouch = 2.9f;

		/// <summary>
		/// Splitting on single spaces yields nine ids; dark_oak and pale_oak keep their underscores
		/// as part of one id.
		/// </summary>
		internal static readonly string[] Woods = "oak birch spruce acacia jungle dark_oak mangrove cherry pale_oak".Split(' ');
		const string Propagule = "mangrove_propagule";

		/// <summary>
		/// Uses the default string comparer, so membership is exact and case-sensitive.
		/// </summary>
		private static readonly HashSet<string> GroundPlants = new HashSet<string>
		{
			"dead_bush", "short_grass", "fern", "sweet_berry_bush", "brown_mushroom", "red_mushroom", "spore_blossom",
			"pitcher_plant", "torchflower", "sunflower"
		};
		private static readonly Dictionary<string, string> shapeKinds = new Dictionary<string, string>();
		const string PaleCarpet = "bottom=true,east=none,north=none,south=none,west=none";
		const int DecayDistance = 7;
		private List<AudioClip> boneClips = new List<AudioClip>();
		static readonly string[] SmallFlowers =
		{
			"allium", "cornflower", "dandelion", "lily_of_the_valley", "poppy", "rose_bush"
		};
		int minePalette = -1;

		const byte Air = 0, Filled = 1;
		/// <summary>
		/// The string values must match block ids character for character; Safety differs from
		/// Bedrock by its suffix and uppercase letters.
		/// </summary>
		const string Bedrock = "bedrock", Safety = "bedrock_SAFETY", EmeraldBlock = "emerald_block";
		static BakedModel endPillarModel;
		internal const string EndPillarId = "endpillar";
		/// <summary>
		/// MaxY − MinY = 64; HubR is 9.
		/// </summary>
		const int HubR = 9, MinY = -16, MaxY = 48;
		/// <summary>
		/// VoidY sits 16 below MinY.
		/// </summary>
		const float VoidY = -32f, Reach = 4.5f, CrackY = 1.004f;
		static readonly Vector3 Spawn = new Vector3(-2.5f, 0.25f, 5.5f);
		/// <summary>
		/// Starts at (10, 16) and is 236 × 88, so it spans x 10–246 and y 16–104.
		/// </summary>
		static readonly Rect CrackArea = new Rect(10, 16, 236, 88);
		SpaceFracture crack;
		Texture2D bedrockTex, safetyTex, emeraldTex;
		static Mesh cube;
		static readonly Dictionary<string, Texture2D> faceTex = new Dictionary<string, Texture2D>();
		Vector3Int aimCell, aimFace;
		Vector3 aimPoint;
		bool aimBlock, aimCrack, aimOk, clickTaken, aimTome;
		Transform outline, outlineFace, crumble;
		Material crumbleMat;
		Vector3Int digCell;
		bool digging;
		float digProgress, digClock, useClock;
		int digTicks, digDelay;

		const float RingShore = 200f, RingWide = 420f, RingLoad = 56f;
		
		/// <summary>
		/// LayerOneAt is 20 above LayerOff.
		/// </summary>
		const float LayerOneAt = 90f, LayerOff = 70f;
		
		const float LayerTwoBefore = 40f;
		
		const float PillarPast = 80f;
		const int MostMites = 5;
		const float CancelPast = 5f;
		bool ringOn, ringWon;
		int ringSeed;
		Mob ringPillar;
		float ringAgain;
		float ringClock;
		const float MiteWarp = 1.1f;

		const float MiteHaste = 1.55f;
		AudioClip ringLayer1, ringLayer2, ringFight;
		AudioSource[] ringMus;
		int ringFront, ringTrack;
		float ringDelay;
		AudioClip ringPending;
		const float RingVolume = 0.85f;

		float viewYaw, viewShown, viewSpin, tilt, tiltShown;
		bool dragging;
		float dragX, dragY;
		const float TiltDown = -38f;
		const float TiltUp = 40f;
		const float LowestPitch = 10f;
		const float HighestPitch = 89f;
		const float NearDistance = 9f, FarDistance = 25f;

		const float NearPitch = 47f, FarPitch = 63f;
		
		float barFrom, barTo;
		float barSetAt;

		const float WinFall = 0.55f, WinHush = 0.25f, WinSit = 1.2f;
		
		const float WinSitFor = 1.1f;
		
		const float WinChorus = 2f;
		
		const float WinCrumble = 2.7f, WinCrumbleEach = 0.1f, WinShrink = 2.8f;
		
		const float WinShrinkFor = 2.1f;
		
		/// <summary>
		/// WinShrink plus WinShrinkFor is 4.9, before WinPortal at 5.4. WinPortal plus WinPortalFor
		/// is 6.0, before WinDrop at 6.15.
		/// </summary>
		const float WinPortal = 5.4f, WinPortalFor = 0.6f, WinDrop = 6.15f;
		const float WinCut = 7.3f, WinFar = 26f;
		const float WinIsland = 3.5f;
		float winCam, winHoldY, winPortalR;
		Mob winBody;
		Vector3 winMid;
		int winStage, winCrumbled, winCellAt, winFeetY;
		bool winHeld, winClosing, winOpened, winFlat;
		AudioSource winDrone;
		EndPortalSurface winPortal;
		List<(Vector3Int cell, float acquired)> winCells;
		/// <summary>
		/// The first and last ids equal the EmeraldBlock and Bedrock constants but are written as
		/// literals, so editing those constants does not change this array.
		/// </summary>
		static readonly string[] CrumbleOrder = { "emerald_block", "stone", "bedrock" };
		Vector3[] winSquareAt, winSquareNow;
		bool[] winSquareOn;
		Vector3 winPortalMid;
		float winProfWorst;
		float winProfAt;
		static readonly string[] ProfNames = { "fall", "hush", "sit", "pull", "skin", "creak", "nape", "splits", "chorus", "crumble", "portal", "drop", "faces", "cut", "walk", "fade", "act3" };
		Mesh rubbleMesh;
		bool fireDirty;
		/// <summary>
		/// Static readonly, so BurningMob.Tilt is copied once when DungeonWorld's static fields
		/// initialize.
		/// </summary>
		static readonly float Tilt = BurningMob.Tilt;
		GameObject burnGo;

		int soulClock, soulTicks;

		const int PillarWarn = 8, PillarLife = 120, PillarStep = 2;
		const int PillarFallStep = 3;
		const int PillarCells = 3;
		const float PillarRange = 24f;
		const float PillarHurt = 3f;
		const float DungeonCooldown = 5f;
		const int SoulBurnTicks = 240, SoulBurnEvery = 30;
		const int MostPillars = 24;
		const int MostFlecks = 400;
		const float SoulBurnHurt = 2f;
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
		static readonly Dictionary<Texture2D, Material> glyphMats = new Dictionary<Texture2D, Material>();
		private AudioClip soulIgnite;

		const byte WaterKind = 1, LavaKind = 2;
		long worldTick;
		long tickSeq;
		float worldClock;
		bool fluidDirty, settling;
		/// <summary>
		/// North and South lie on Z (−1 and +1), West and East on X (−1 and +1).
		/// </summary>
		static readonly Vector3Int North = new Vector3Int(0, 0, -1), South = new Vector3Int(0, 0, 1),
		                            West = new Vector3Int(-1, 0, 0), East = new Vector3Int(1, 0, 0);

		/// <summary>
		/// The same four horizontal directions in different orders. Loops stop or break ties by
		/// array order, so reordering changes which neighbour comes first.
		/// </summary>
		static readonly Vector3Int[] Horizontal = { East, West, North, South };
		static readonly Vector3Int[] SpreadOrder = { West, North, South, East };
		static readonly Vector3Int[] NeighbourOrder = { West, East, North, South, Vector3Int.up, Vector3Int.down };
		/// <summary>
		/// Same as NeighbourOrder but without down: five directions.
		/// </summary>
		static readonly Vector3Int[] LavaMeets = { West, East, North, South, Vector3Int.up };
		float waterDepth, lavaDepth;
		bool eyeWater, eyeLava;
		Vector3 waterPush, lavaPush;
		AudioClip lavaPop, lavaAmbient, waterAmbient, fireAmbient, heavySplash;

		/// <summary>
		/// Indices 0 to 8 are spread over these constants, nine slots in all.
		/// </summary>
		const int WaterStill = 0, WaterFlow = 1, LavaStill = 2, LavaFlow = 3;
		
		const int Fire0 = 4;
		const int Fire1 = 5;
		
		const int SoulFire0 = 6, SoulFire1 = 7, SoulCore = 8;
		private Anim[] anims;

		/// <summary>
		/// Dividing the whole Color by 255 also scales alpha, giving about (0.243, 0.463, 0.898,
		/// 1).
		/// </summary>
		static readonly Color WaterTint = new Color(62f, 118f, 229f, 255f) / 255f;
		const float WaterLight = 0.85f;
		bool looksTried, looksOk;

		const int MostGlows = 10;
		internal static string AskedBiome;
		private static readonly string[] ForestBiomes;
		const int ForestDig = 6;

		private Color[] biomeWater;
		float furnaceClock;
		internal static DungeonFurnace OpenFurnace;

		internal const string Gravel = "gravel";
		internal const string VoidDeath = "hnr_void";

		/// <summary>
		/// Counts Alt as held only after a key-down seen while focused; holding Alt while the
		/// window regains focus reads false until Alt is pressed again.
		/// </summary>
		private static bool AltHeld()
		{
			// Releasing both Alt keys or losing focus resets the flag, whatever its earlier state.
			if (!(Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) || !Application.isFocused)
				altHeld = false;
			else if (Input.GetKeyDown(KeyCode.LeftAlt) || Input.GetKeyDown(KeyCode.RightAlt))
				altHeld = true;
			// Otherwise the flag keeps its earlier value, so a held key stays true across frames
			// with no new key-down.
			return altHeld;
		}

		/// <summary>
		/// Unity calls this when focus changes. Clearing here covers the case where Alt is released
		/// while the window is away, so the key-up is never seen.
		/// </summary>
		void OnApplicationFocus(bool focused)
		{
			if (!focused)
				altHeld = false;
		}
	}
}
