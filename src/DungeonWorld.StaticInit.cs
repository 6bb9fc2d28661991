/*
 * Sets up every static table of DungeonWorld once, when the type is first used. The tables include
 * empty caches keyed by texture, string, state or shape pairs, direction lists in fixed orders,
 * held-item poses, character-grid eye art, dig themes, mob stats and a weighted barter table. The
 * rest of the file declares small mutable classes that hold the runtime state of one object each:
 * loose items, debris, mesh buffers, pull and writing animations, flying creatures and sprite
 * effects. Order matters only where a later entry reads an earlier one, as the direction lists
 * built from North, South, West and East do.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace HerobrineNotRemoved
{
	public partial class DungeonWorld : MonoBehaviour
	{
		/// <summary>
		/// Static field initializers run before this body. Every dictionary here starts empty, so
		/// nothing is cached until other code adds entries.
		/// </summary>
		static DungeonWorld()
		{
			Origin = new Vector3(-24000f, 12000f, 0f);
			// The FieldInfo is found by name through HarmonyLib reflection, just once. If
			// ENT_Player's field is renamed, nothing fails until this lookup runs.
			PausedField = AccessTools.Field(typeof(ENT_Player), "paused");
			mats = new Dictionary<Texture, Material>();
			climberMats = new Dictionary<Texture, Material>();
			texs = new Dictionary<string, Texture2D>();
			// The six unit axes, in the order +X, -X, +Y, -Y, +Z, -Z.
			Dirs = new Vector3[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
			// Covers the full unit square, (0,0) to (1,1).
			Whole = new Rect(0f, 0f, 1f, 1f);
			FrameNames = new string[] { "move", "cutaway", "aim", "world", "mobs", "rest", "outline", "drops" };
			RestNames = new string[] { "ring", "eat", "limbs", "swing", "held", "animate", "pose", "follow", "burning" };
			RingNames = new string[] { "win", "stream", "mites", "music" };
			MoveKeys = new KeyCode[] { KeyCode.W, KeyCode.A, KeyCode.S, KeyCode.D };
			// Tool, item and block each get a held position and a held rotation. The positions
			// differ by only a unit or less on each axis.
			ToolPos = new Vector3(1f, -9.5f, 6f);
			ItemPos = new Vector3(1f, -9f, 5f);
			// The held block's depth is 4.5, half a unit less than the item's.
			BlockPos = new Vector3(1f, -10f, 4.5f);
			// ItemRot is a 90-degree turn about X: 0.70711 is sin 45°, the half-angle. ToolRot and
			// BlockRot are also unit quaternions.
			ToolRot = new Quaternion(0.67438f, 0.21263f, 0.67438f, 0.21263f);
			ItemRot = new Quaternion(0.70711f, 0f, 0f, 0.70711f);
			BlockRot = new Quaternion(0.12059f, -0.37941f, -0.04995f, 0.91598f);
			itemMeshes = new Dictionary<Texture2D, Mesh>();
			blockMeshes = new Dictionary<string, (Mesh, Texture2D)>();
			crumbMats = new Dictionary<(Texture2D, float), Material>();
			// Seventeen slots, all null at first.
			crumbQuads = new Mesh[17];
			OrbTilt = new Vector3(20f, 45f, 20f);
			staffK = 2;
			cutMats = new Dictionary<Texture, Material>();
			// Color32 channels run from 0 to 255. TipBack is almost opaque (240), while TipTop and
			// TipLow are about a third opaque (80). TipLow is TipTop with each channel roughly
			// halved.
			TipBack = new Color32(16, 0, 16, 240);
			TipTop = new Color32(80, 0, 255, 80);
			TipLow = new Color32(40, 0, 127, 80);
			eyeOpen = new Dictionary<int, Texture2D>();
			// Each grid, here and in EyeShutArt, is 16 strings of 16 characters. One character
			// stands for one cell.
			EyeOpenArt = new string[] {
				"................", "................", "................", ".....kkkkkk.....",
				"...kkwwwwwwkk...", "..kwwwddddwwwk..", ".kwwwdccccdwwwk.", "kwwwdccccccdwwwk",
				"kwwwdccccccdwwwk", ".kwwwdccccdwwwk.", "..kwwwddddwwwk..", "...kkwwwwwwkk...",
				".....kkkkkk.....", "................", "................", "................"
			};
			EyeShutArt = new string[] {
				"................", "................", "................", "................",
				"................", "................", "................", "ll............ll",
				"..ll........ll..", "....llllllll....", "....l..ll..l....", "................",
				"................", "................", "................", "................"
			};
			CrumbleOrder = new string[] { "chorus", "shulker", "head", "right_arm", "left_arm", "torso", "right_leg", "left_leg" };
			ProfNames = new string[] { "mobs", "body", "ring", "remesh", "portal" };
			// π/8 radians, which is 22.5 degrees.
			Tilt = 0.3926991f;
			fleckMats = new Dictionary<string, Material>();
			glyphMats = new Dictionary<Texture2D, Material>();
			// Here north is -Z and south is +Z. West is -X and east is +X.
			North = new Vector3Int(0, 0, -1);
			South = new Vector3Int(0, 0, 1);
			West = Vector3Int.left;
			East = Vector3Int.right;
			// Horizontal runs N, E, S, W, the same order as Sides. SpreadOrder runs N, S, W, E.
			// NeighbourOrder covers all six faces, and LavaMeets covers every face except down.
			Horizontal = new Vector3Int[] { North, East, South, West };
			SpreadOrder = new Vector3Int[] { North, South, West, East };
			NeighbourOrder = new Vector3Int[] { West, East, Vector3Int.down, Vector3Int.up, North, South };
			LavaMeets = new Vector3Int[] { Vector3Int.up, South, North, West, East };
			WaterTint = new Color32(63, 118, 228, 255);
			// Thirteen biome ids.
			ForestBiomes = new string[] { "forest", "flower_forest", "birch_forest", "old_growth_birch_forest",
				"taiga", "snowy_taiga", "windswept_forest", "sparse_jungle", "savanna", "cherry_grove", "swamp",
				"mangrove_swamp", "pale_garden" };
			// The centre of a unit cell in X and Z, one unit up.
			Spawn = new Vector3(0.5f, 1f, 0.5f);
			// Rect takes x, y, width and height, so this spans x from -0.3 to 1.3 and y from -0.1
			// to 1.1. That extends past the unit square on every side.
			CrackArea = new Rect(-0.3f, -0.1f, 1.6f, 1.2f);
			faceTex = new Dictionary<string, Texture2D>();
			// Bedrock gets a negative hardness and an empty mineable list. Emerald needs a
			// pickaxe, with harvest set to "iron".
			BedrockDef = new MCItemDef { id = Bedrock, hardness = -1f, mineable = new string[0], harvest = "any" };
			EmeraldDef = new MCItemDef { id = EmeraldBlock, hardness = 5f, needsTool = true,
				mineable = new string[] { "pickaxe" }, harvest = "iron" };
			// Seven factors falling from 1 to 0.25.
			SafeTaper = new float[] { 1f, 0.92f, 0.8f, 0.66f, 0.52f, 0.38f, 0.25f };
			SafeEdge = Worn(20261104, 9);
			// Unlike Dirs, this order starts with up and down, then -X, +X, +Z, -Z. An index into
			// one direction array does not carry over to another.
			Faces = new Vector3Int[]
			{
				Vector3Int.up, Vector3Int.down, Vector3Int.left,
				Vector3Int.right, new Vector3Int(0, 0, 1), new Vector3Int(0, 0, -1)
			};
			// Seven themes. The dig values 0 to 5 are written out, and forest uses ForestDig.
			// Nether sets only gold among the ore weights, so its coal, iron and copper stay at
			// Theme's defaults. Only forest sets ground.
			Themes = new Theme[]
			{
				new Theme()
				{
					name = "quarry",
					dig = 0,
					bridge = new string[] { "stone_bricks", "cracked_stone_bricks", "cobblestone" },
					coal = 3f,
					iron = 1.5f,
					copper = 1f,
					gold = 0.4f
				},
				new Theme()
				{
					name = "rift",
					dig = 1,
					bridge = new string[] { "deepslate_bricks", "cracked_deepslate_bricks", "cobbled_deepslate" },
					coal = 1.5f,
					iron = 3f,
					copper = 1f,
					gold = 0.8f
				},
				new Theme()
				{
					name = "gorge",
					dig = 2,
					bridge = new string[] { "tuff_bricks", "polished_tuff", "tuff" },
					coal = 1f,
					iron = 1f,
					copper = 3f,
					gold = 0.4f
				},
				new Theme()
				{
					name = "old dig",
					dig = 3,
					bridge = new string[] { "cobblestone", "mossy_cobblestone", "oak_planks" },
					coal = 2f,
					iron = 2f,
					copper = 2f,
					gold = 0.6f
				},
				new Theme()
				{
					name = "craters",
					dig = 4,
					bridge = new string[] { "stone_bricks", "mossy_cobblestone", "cracked_stone_bricks" },
					coal = 1.5f,
					iron = 2f,
					copper = 2.5f,
					gold = 0.5f
				},
				new Theme()
				{
					name = "nether",
					dig = 5,
					bridge = new string[] { "nether_bricks", "cracked_nether_bricks", "netherrack" },
					gold = 1f
				},
				new Theme()
				{
					name = "forest",
					dig = ForestDig,
					bridge = new string[] { "oak_planks", "oak_planks", "oak_log" },
					coal = 2f,
					iron = 1.2f,
					copper = 0.6f,
					gold = 0.2f,
					ground = "dirt"
				},
			};
			rockQuads = new Dictionary<MCState, RockQuads>();
			// Position sits alone in stream 0, at 12 bytes per vertex. Normal, colour and
			// TexCoord0 share stream 1, at 3×4 + 4×4 + 2×4 = 36 bytes per vertex. Mesh data must
			// be supplied with that split.
			RockLayout = new VertexAttributeDescriptor[]
			{
				new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3, 0),
				new VertexAttributeDescriptor(VertexAttribute.Normal, VertexAttributeFormat.Float32, 3, 1),
				new VertexAttributeDescriptor(VertexAttribute.Color, VertexAttributeFormat.Float32, 4, 1),
				new VertexAttributeDescriptor(VertexAttribute.TexCoord0, VertexAttributeFormat.Float32, 2, 1),
			};
			mobClips = new Dictionary<string, AudioClip>();
			// Seven item ids, kept in a HashSet for membership checks.
			UnusedDrops = new HashSet<string>() { "rotten_flesh", "arrow", "gunpowder", "string", "spider_eye", "bow",
				"crossbow" };
			puffMats = new Dictionary<string, Material>();
			ExplosionFrames = Frames("explosion_", 16);
			GenericFrames = Frames("generic_", 8);
			SpiderLegs = new string[] {
				"right_hind_leg", "left_hind_leg", "right_middle_hind_leg", "left_middle_hind_leg",
				"right_middle_front_leg", "left_middle_front_leg", "right_front_leg", "left_front_leg"
			};
			mobTexs = new Dictionary<string, Texture2D>();
			MiteEyeColor = new Color(1f, 0.43f, 0.34f);
			heldPoses = new Dictionary<int, (Vector3, Quaternion, Vector3)>();
			MiteSegments = new string[] { "segment0", "segment1", "segment2", "segment3" };
			// SpiderBaseZ and SpiderBaseY have eight entries each, as SpiderLegs does. -0.7853982
			// is -π/4 and -0.3926991 is -π/8.
			SpiderBaseZ = new float[] { -0.7853982f, SpQ, -0.58119464f, 0.58119464f,
				-0.58119464f, 0.58119464f, -0.7853982f, SpQ };
			SpiderBaseY = new float[] { SpQ, -0.7853982f, SpE, -0.3926991f,
				-0.3926991f, SpE, -0.7853982f, SpQ };
			// Four phase offsets a quarter or half turn apart: 0, π, π/2 and 3π/2.
			SpiderPhase = new float[] { 0f, Mathf.PI, Mathf.PI / 2f, Mathf.PI * 1.5f };
			// Ten mob types. Any field an entry leaves out keeps MobType's default. Creeper has an
			// empty say list, and both Creeper and End Pillar set step to null, so code reading
			// these arrays meets both cases. Spider uses spider_say for hurt as well. Creaking's
			// stepUp is 17/16, or 1.0625.
			MobTypes = new MobType[]
			{
				new MobType()
				{
					kind = MobKind.Zombie,
					id = "zombie",
					name = "Zombie",
					tex = "zombie",
					width = 0.6f,
					height = 1.95f,
					eye = 1.74f,
					hp = 20f,
					speed = 0.23f,
					attack = 3f,
					armor = 2f,
					follow = 35f,
					say = Snd("zombie_say", 3),
					hurt = Snd("zombie_hurt", 2),
					death = new string[] { "zombie_death" },
					step = Snd("zombie_step", 5)
				},
				new MobType()
				{
					kind = MobKind.Skeleton,
					id = "skeleton",
					name = "Skeleton",
					tex = "skeleton",
					width = 0.6f,
					height = 1.99f,
					eye = 1.74f,
					hp = 20f,
					speed = 0.25f,
					attack = 2f,
					say = Snd("skeleton_say", 3),
					hurt = Snd("skeleton_hurt", 4),
					death = new string[] { "skeleton_death" },
					step = Snd("skeleton_step", 4)
				},
				new MobType()
				{
					kind = MobKind.Creeper,
					id = "creeper",
					name = "Creeper",
					tex = "creeper",
					width = 0.6f,
					height = 1.7f,
					eye = 1.445f,
					hp = 20f,
					speed = 0.25f,
					attack = 0f,
					stroll = 0.8f,
					say = new string[0],
					hurt = Snd("creeper_say", 4),
					death = new string[] { "creeper_death" },
					step = null
				},
				new MobType()
				{
					kind = MobKind.Spider,
					id = "spider",
					name = "Spider",
					tex = "spider",
					width = 1.4f,
					height = 0.9f,
					eye = 0.65f,
					hp = 16f,
					speed = 0.3f,
					attack = 2f,
					shadow = 0.8f,
					flip = 180f,
					stroll = 0.8f,
					say = Snd("spider_say", 4),
					hurt = Snd("spider_say", 4),
					death = new string[] { "spider_death" },
					step = Snd("spider_step", 4)
				},
				new MobType()
				{
					kind = MobKind.Piglin,
					id = "piglin",
					name = "Piglin",
					tex = "piglin",
					width = 0.6f,
					height = 1.95f,
					eye = 1.79f,
					hp = 16f,
					speed = 0.35f,
					attack = 5f,
					stroll = 0.6f,
					say = Snd("piglin_idle", 5),
					angry = Snd("piglin_angry", 4),
					hurt = Snd("piglin_hurt", 3),
					death = Snd("piglin_death", 4),
					step = Snd("piglin_step", 5)
				},
				new MobType()
				{
					kind = MobKind.ZombifiedPiglin,
					id = "zombified_piglin",
					name = "Zombified Piglin",
					tex = "zombified_piglin",
					width = 0.6f,
					height = 1.95f,
					eye = 1.79f,
					hp = 20f,
					speed = 0.23f,
					attack = 5f,
					armor = 2f,
					follow = 35f,
					fireImmune = true,
					say = Snd("zombified_piglin_zpig", 4),
					angry = Snd("zombified_piglin_zpigangry", 4),
					hurt = Snd("zombified_piglin_zpighurt", 2),
					death = new string[] { "zombified_piglin_zpigdeath" },
					step = Snd("zombie_step", 5)
				},
				new MobType()
				{
					kind = MobKind.WitherSkeleton,
					id = "wither_skeleton",
					name = "Wither Skeleton",
					tex = "wither_skeleton",
					width = 0.7f,
					height = 2.4f,
					eye = 2.1f,
					hp = 20f,
					speed = 0.25f,
					attack = 4f,
					scale = 1.2f,
					fireImmune = true,
					shadow = 0.6f,
					say = Snd("wither_skeleton_idle", 3),
					hurt = Snd("wither_skeleton_hurt", 4),
					death = Snd("wither_skeleton_death", 2),
					step = Snd("wither_skeleton_step", 4)
				},
				new MobType()
				{
					kind = MobKind.EndPillar,
					id = "end_pillar",
					name = "End Pillar",
					tex = "end_pillar",
					width = 0.9f,
					height = 2.6f,
					eye = 2.25f,
					hp = 150f,
					speed = 0.4f,
					attack = 7f,
					armor = 4f,
					follow = 200f,
					scale = 1.2f,
					shadow = 0.75f,
					fireImmune = true,
					voice = 0.5f,
					knockResist = 0.75f,
					stepVol = 0.6f,
					stroll = 0.6f,
					say = Snd("endermen_idle", 5),
					hurt = Snd("endermen_hit", 4),
					death = new string[] { "endermen_death" },
					step = null
				},
				new MobType()
				{
					kind = MobKind.Endermite,
					id = "endermite",
					name = "Endermite",
					tex = "endermite",
					width = 0.4f,
					height = 0.3f,
					eye = 0.13f,
					hp = 8f,
					speed = 0.25f,
					attack = 2f,
					follow = 40f,
					shadow = 0.3f,
					flip = 180f,
					say = Snd("silverfish_say", 4),
					hurt = Snd("silverfish_hit", 3),
					death = new string[] { "silverfish_kill" },
					step = Snd("silverfish_step", 4)
				},
				new MobType()
				{
					kind = MobKind.Creaking,
					id = "creaking",
					name = "Creaking",
					tex = "creaking",
					width = 0.9f,
					height = 2.7f,
					eye = 2.3f,
					hp = 1f,
					speed = 0.4f,
					attack = 3f,
					follow = 32f,
					stroll = 0.3f,
					stepUp = 17f / 16f,
					shadow = 0.6f,
					say = Snd("creaking_creaking_idle", 6),
					hurt = Snd("creaking_creaking_sway", 4),
					death = new string[] { "creaking_creaking_death" },
					step = Snd("creaking_creaking_step", 5)
				}
			};
			// Each tuple is an item id, a weight and a min-to-max count. The weights add up to
			// 428: 10+10+20+20, plus nine entries of 40, plus 8. So an entry of weight 40 holds
			// 40/428, about 9.3% of the total.
			BarterTable = new (string id, int weight, int min, int max)[]
			{
				("iron_nugget",     10, 10, 36),
				("ender_pearl",     10, 2,   4),
				("string",           20, 3,   9),
				("quartz",           20, 5,  12),
				("obsidian",         40, 1,   1),
				("crying_obsidian",  40, 1,   3),
				("fire_charge",      40, 1,   1),
				("leather",          40, 2,   4),
				("soul_sand",        40, 2,   8),
				("nether_brick",     40, 2,   8),
				("spectral_arrow",   40, 6,  12),
				(Gravel,             40, 8,  16),
				("blackstone",       40, 8,  16),
				("iron_boots",        8, 1,   1),
			};
			// FullBox is one unit cube from (0,0,0) to (1,1,1). NoBox is a shared empty array, so
			// empty shapes can skip allocating.
			FullBox = new Aabb[] { new Aabb(Vector3.zero, Vector3.one) };
			NoBox = new Aabb[0];
			outlineShapes = new Dictionary<(string, string), Aabb[]>();
			collisionShapes = new Dictionary<(string, string), Aabb[]>();
			Sides = new string[] { "north", "east", "south", "west" };
			outlineMeshes = new Dictionary<(string, string), Mesh>();
			// Matrix4x4's constructor takes columns. So X stays X, Y goes to +Z, Z goes to -Y (a
			// 90-degree turn about X), and the result is lifted 11.5 on Y. For example, (0,0,1)
			// maps to (0,10.5,0).
			TridentModel = new Matrix4x4(
				new Vector4(1f, 0f, 0f, 0f),
				new Vector4(0f, 0f, 1f, 0f),
				new Vector4(0f, -1f, 0f, 0f),
				new Vector4(0f, 23f / 2f, 0f, 1f));
			// Three rising times, 0.85 apart.
			TomePulses = new float[] { 0.7f, 1.55f, 2.4f };
			tomeMeshes = new Dictionary<string, Mesh>();
			// Three sizes falling by 0.18 each.
			GhostSize = new float[] { 0.82f, 0.64f, 0.46f };
			Woods = new string[] { "oak", "birch", "spruce", "jungle", "acacia", "cherry", "mangrove", "pale_oak" };
			// Every name in SmallFlowers is also in this set. blue_orchid is here but not in
			// SmallFlowers.
			GroundPlants = new HashSet<string>() { "short_grass", "fern", "tall_grass", "large_fern", "bush",
				"firefly_bush", "dandelion", "poppy", "blue_orchid", "allium", "azure_bluet", "red_tulip",
				"orange_tulip", "white_tulip", "pink_tulip", "oxeye_daisy", "cornflower", "lily_of_the_valley",
				"open_eyeblossom", "closed_eyeblossom", "sunflower", "lilac", "rose_bush", "peony", "pink_petals",
				"wildflowers" };
			shapeKinds = new Dictionary<string, string>();
			SmallFlowers = new string[] { "dandelion", "poppy", "allium", "azure_bluet", "red_tulip",
				"orange_tulip", "white_tulip", "pink_tulip", "oxeye_daisy", "cornflower", "lily_of_the_valley" };
		}

		/// <summary>
		/// Holds the state of one loose object. fly starts at -1 and hp at 5; every other field
		/// starts at zero, null or false.
		/// </summary>
		private sealed class Loose
		{
			internal Item item;
			internal Transform t;
			/// <summary>
			/// p and last hold a pair of positions, as Crumb, Hexling and Wisp also do.
			/// </summary>
			internal Vector3 p;
			internal Vector3 last;
			internal Vector3 v;
			internal Vector3 from;
			internal int age;
			internal int delay;
			internal int shown;
			internal float bob;
			internal bool ground;
			internal Transform[] mite;
			internal MiteIdle idle;
			internal bool held;
			internal int still;
			internal int fly = -1;
			internal float hp = 5f;
		}

		/// <summary>
		/// Each crumb carries its own fall and drag, starting at 0.04 and 0.98, so one crumb can be
		/// tuned without touching others.
		/// </summary>
		private class Crumb
		{
			internal Transform t;
			internal Vector3 p;
			internal Vector3 last;
			internal Vector3 v;
			internal int age;
			internal int life;
			internal bool ground;
			internal float fall = 0.04f;
			internal float drag = 0.98f;
		}

		/// <summary>
		/// Vertex, normal and UV lists plus a triangle index list. The fields are readonly, so the
		/// lists can be filled or cleared but never swapped for new ones.
		/// </summary>
		private sealed class Sheet
		{
			internal readonly List<Vector3> v = new List<Vector3>();
			internal readonly List<Vector3> n = new List<Vector3>();
			internal readonly List<Vector2> uv = new List<Vector2>();
			internal readonly List<int> t = new List<int>();
		}

		/// <summary>
		/// Refers to a Loose rather than copying it, so changes made through either reference are
		/// seen by both.
		/// </summary>
		private sealed class Pulled
		{
			internal Loose l;
			internal Vector3 from;
			internal Vector3 to;
			internal float t;
			internal float streamAt;
			internal bool back;
		}

		private sealed class Writing
		{
			internal Loose l;
			internal Vector3 at;
			internal float t;
			internal float ringAt;
			internal Texture2D mask;
			/// <summary>
			/// src and cur are pixel buffers paired with the w and h size fields.
			/// </summary>
			internal Color32[] src;
			internal Color32[] cur;
			internal int w;
			internal int h;
			internal int flown;
			internal int shown;
			/// <summary>
			/// The @ lets the contextual keyword partial serve as a field name.
			/// </summary>
			internal Mesh @partial;
			internal Mesh whole;
			internal MeshFilter[] filters;
			/// <summary>
			/// doneAt starts at -1 and tickAt at -9, so neither begins at zero.
			/// </summary>
			internal float doneAt = -1f;
			internal float tickAt = -9f;
			internal readonly List<int> order = new List<int>();
		}

		/// <summary>
		/// Part indices start at -1 rather than 0, which is a valid index.
		/// </summary>
		private sealed class Hexling
		{
			internal Vector3 p;
			internal Vector3 last;
			internal Vector3 v;
			internal float age;
			internal float seed;
			internal float flap;
			internal float lookYaw;
			internal float lookPitch;
			internal float raise;
			internal float flash;
			internal float paleClock;
			internal float voiceUntil;
			internal float idleAt;
			internal Mob target;
			internal Mob angered;
			internal bool charging;
			internal Vector3? wanted;
			internal float wantedSpeed;
			internal int retarget;
			internal int invul;
			internal int hitBack;
			internal int chargeTicks;
			internal Transform root;
			internal Transform model;
			internal Transform[] parts;
			internal Material mat;
			internal Light light;
			internal float life = 30f;
			internal float dieAt = -1f;
			/// <summary>
			/// Set to identity because default(Quaternion) is all zeros, which is not a usable
			/// rotation.
			/// </summary>
			internal Quaternion facing = Quaternion.identity;
			internal int head = -1;
			internal int body = -1;
			internal int rArm = -1;
			internal int lArm = -1;
			internal int lWing = -1;
			internal int rWing = -1;
		}

		private sealed class SoulW
		{
			internal Transform t;
			internal SpriteRenderer r;
			internal Vector3 origin;
			internal Vector3 flyFrom;
			internal float age;
			internal float delay;
			internal float riseFor;
			internal float flyFor;
			internal float angle;
			internal float radius;
			internal float height;
			internal float size;
			internal bool flying;
		}

		private sealed class Wisp
		{
			internal Transform t;
			internal SpriteRenderer r;
			internal Vector3 p;
			internal Vector3 v;
			internal Vector3 from;
			internal Vector3 home;
			internal float age;
			internal float life;
			internal float size;
			internal Sprite[] frames;
			internal Color col;
			internal bool seek;
			internal bool animate;
			/// <summary>
			/// drag starts at 1 for every wisp.
			/// </summary>
			internal float drag = 1f;
		}

		/// <summary>
		/// Marked Serializable and given public array fields, which is the shape Unity's
		/// serializers, JsonUtility included, can fill.
		/// </summary>
		[Serializable]
		private class BlockSoundsFile
		{
			public SoundTypeJson[] types;
			public BlockSoundJson[] blocks;
		}
	}
}
