/*
 * Builds the class's shared static tables in a static constructor: direction vectors, name lists,
 * pixel grids, hand poses, themes, mob stats, barter rows, box shapes and empty caches that later
 * code fills on demand. Small helpers follow. One groups cells into 4×4×4 patches. Three store
 * grid checks inside a search state. One adds a node to parallel lists. Others give a distance, a
 * bounds-checked lookup and block tuples. The nested classes hold per-object state, block-sound
 * JSON shapes and mesh-building buffers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rewired;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace HerobrineNotRemoved
{
    public partial class DungeonWorld : MonoBehaviour
    {
        /// <summary>
        /// Runs once, before any static member of the class is first used, so every table and cache
        /// below exists before instance code reads it; the dictionaries start empty and are filled
        /// lazily elsewhere.
        /// </summary>
        static DungeonWorld()
        {
            Origin = new Vector3(-24000f, 12000f, 0f);
            // Resolves the player's "paused" field by reflection a single time so later reads skip
            // the lookup; HarmonyLib's AccessTools.Field yields null when no such field exists.
            PausedField = AccessTools.Field(typeof(ENT_Player), "paused");
            mats = new Dictionary<Texture, Material>();
            climberMats = new Dictionary<Texture, Material>();
            texs = new Dictionary<string, Texture2D>();
            // The order is +x, −x, +y, −y, +z, −z, which differs from Faces further down, so an
            // index into one array does not name the same direction in the other.
            Dirs = new Vector3[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            Whole = new Rect(0f, 0f, 1f, 1f);
            FrameNames = new string[] { "move", "cutaway", "aim", "world", "mobs", "rest", "outline", "drops" };
            RestNames = new string[] { "ring", "eat", "limbs", "swing", "held", "animate", "pose", "follow", "burning" };
            RingNames = new string[] { "win", "stream", "mites", "music" };
            MoveKeys = new KeyCode[] { KeyCode.W, KeyCode.A, KeyCode.S, KeyCode.D };
            ToolPos = new Vector3(1f, -9.5f, 6f);
            ItemPos = new Vector3(1f, -9f, 5f);
            BlockPos = new Vector3(1f, -10f, Reach);
            // Quaternions are given as raw x, y, z, w components; ItemRot's (0.70711, 0, 0,
            // 0.70711) has w = cos(θ/2) with θ = 90°, so it is a quarter turn about x.
            ToolRot = new Quaternion(0.67438f, 0.21263f, 0.67438f, 0.21263f);
            ItemRot = new Quaternion(0.70711f, 0f, 0f, 0.70711f);
            BlockRot = new Quaternion(0.12059f, -0.37941f, -0.04995f, 0.91598f);
            itemMeshes = new Dictionary<Texture2D, Mesh>();
            blockMeshes = new Dictionary<string, ValueTuple<Mesh, Texture2D>>();
            crumbMats = new Dictionary<ValueTuple<Texture2D, float>, Material>();
            // Fixed at 17 slots that start null and are filled later.
            crumbQuads = new Mesh[17];
            cutMats = new Dictionary<Texture, Material>();
            // The byte cast does not clamp, so SoulBurnTicks must stay within 0–255 to give the
            // intended alpha.
            TipBack = new Color32(16, 0, 16, (byte)SoulBurnTicks);
            TipTop = new Color32(80, 0, 255, 80);
            TipLow = new Color32(40, 0, 127, 80);
            eyeOpen = new Dictionary<int, Texture2D>();
            // A 16-row grid of 16-character strings, one character per cell; any edit must keep
            // every row exactly 16 long.
            EyeOpenArt = new string[]
            {
                "................",
                "................",
                "................",
                ".....kkkkkk.....",
                "...kkwwwwwwkk...",
                "..kwwwddddwwwk..",
                ".kwwwdccccdwwwk.",
                "kwwwdccccccdwwwk",
                "kwwwdccccccdwwwk",
                ".kwwwdccccdwwwk.",
                "..kwwwddddwwwk..",
                "...kkwwwwwwkk...",
                ".....kkkkkk.....",
                "................",
                "................",
                "................"
            };
            // Keeps the same 16 by 16 shape as EyeOpenArt, so both grids cover the same area cell
            // for cell.
            EyeShutArt = new string[]
            {
                "................",
                "................",
                "................",
                "................",
                "................",
                "................",
                "................",
                "ll............ll",
                "..ll........ll..",
                "....llllllll....",
                "....l..ll..l....",
                "................",
                "................",
                "................",
                "................",
                "................"
            };
            CrumbleOrder = new string[] { "chorus", "shulker", "head", "right_arm", "left_arm", "torso", "right_leg", "left_leg" };
            ProfNames = new string[] { "mobs", "body", "ring", "remesh", "portal" };
            Tilt = SpE;
            fleckMats = new Dictionary<string, Material>();
            glyphMats = new Dictionary<Texture2D, Material>();
            // North is −z and South +z, so compass moves run along the z axis while West and East
            // run along x.
            North = new Vector3Int(0, 0, -1);
            South = new Vector3Int(0, 0, 1);
            West = Vector3Int.left;
            East = Vector3Int.right;
            // Horizontal goes round the compass as North, East, South, West, in the same order as
            // Sides, so Horizontal[i] and Sides[i] name the same side.
            Horizontal = new Vector3Int[] { North, East, South, West };
            SpreadOrder = new Vector3Int[] { North, South, West, East };
            // NeighbourOrder lists all six faces as −x, +x, −y, +y, −z, +z; LavaMeets leaves out
            // down, so only above and the four sides are listed.
            NeighbourOrder = new Vector3Int[] { West, East, Vector3Int.down, Vector3Int.up, North, South };
            LavaMeets = new Vector3Int[] { Vector3Int.up, South, North, West, East };
            WaterTint = new Color32(63, 118, 228, 255);
            ForestBiomes = new string[] { "forest", "flower_forest", "birch_forest", "old_growth_birch_forest", "taiga", "snowy_taiga", "windswept_forest", "sparse_jungle", "savanna", "cherry_grove", "swamp", "mangrove_swamp", "pale_garden" };
            Spawn = new Vector3(0.5f, 1f, 0.5f);
            CrackArea = new Rect(-0.3f, -0.1f, 1.6f, WinSit);
            faceTex = new Dictionary<string, Texture2D>();
            BedrockDef = new MCItemDef { id = Bedrock, hardness = -1f, mineable = new string[0], harvest = "any" };
            EmeraldDef = new MCItemDef { id = EmeraldBlock, hardness = 5f, needsTool = true, mineable = new string[] { "pickaxe" }, harvest = "iron" };
            // Seven factors falling from 1 to 0.25.
            SafeTaper = new float[] { 1f, 0.92f, 0.8f, 0.66f, 0.52f, 0.38f, 0.25f };
            SafeEdge = Worn(20261104, 9);
            // Up and down come first here, unlike Dirs, which starts with the x axis.
            Faces = new Vector3Int[] { Vector3Int.up, Vector3Int.down, Vector3Int.left, Vector3Int.right, new Vector3Int(0, 0, 1), new Vector3Int(0, 0, -1) };
            // Seven themes whose dig values run 0 to 6 and match their array positions; fields an
            // entry leaves unset, such as the ore values for nether or ground for all but forest,
            // keep Theme's defaults.
            Themes = new Theme[]
            {
                new Theme { name = "quarry", dig = 0, bridge = new string[] { "stone_bricks", "cracked_stone_bricks", "cobblestone" }, coal = 3f, iron = 1.5f, copper = 1f, gold = 0.4f },
                new Theme { name = "rift", dig = 1, bridge = new string[] { "deepslate_bricks", "cracked_deepslate_bricks", "cobbled_deepslate" }, coal = 1.5f, iron = 3f, copper = 1f, gold = 0.8f },
                new Theme { name = "gorge", dig = 2, bridge = new string[] { "tuff_bricks", "polished_tuff", "tuff" }, coal = 1f, iron = 1f, copper = 3f, gold = 0.4f },
                new Theme { name = "old dig", dig = 3, bridge = new string[] { "cobblestone", "mossy_cobblestone", "oak_planks" }, coal = 2f, iron = 2f, copper = 2f, gold = 0.6f },
                new Theme { name = "craters", dig = 4, bridge = new string[] { "stone_bricks", "mossy_cobblestone", "cracked_stone_bricks" }, coal = 1.5f, iron = 2f, copper = 2.5f, gold = 0.5f },
                new Theme { name = "nether", dig = 5, bridge = new string[] { "nether_bricks", "cracked_nether_bricks", "netherrack" }, gold = 1f },
                new Theme { name = "forest", dig = 6, bridge = new string[] { "oak_planks", "oak_planks", "oak_log" }, coal = 2f, iron = WinSit, copper = 0.6f, gold = 0.2f, ground = "dirt" }
            };
            rockQuads = new Dictionary<MCState, RockQuads>();
            // Position sits alone in stream 0, while normal, colour and UV are interleaved in
            // stream 1, giving 12-byte vertices in stream 0 and (3 + 4 + 2) × 4 = 36-byte vertices
            // in stream 1; vertex data must be written in that split.
            RockLayout = new VertexAttributeDescriptor[]
            {
                new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3, 0),
                new VertexAttributeDescriptor(VertexAttribute.Normal, VertexAttributeFormat.Float32, 3, 1),
                new VertexAttributeDescriptor(VertexAttribute.Color, VertexAttributeFormat.Float32, 4, 1),
                new VertexAttributeDescriptor(VertexAttribute.TexCoord0, VertexAttributeFormat.Float32, 2, 1)
            };
            mobClips = new Dictionary<string, AudioClip>();
            // A HashSet so membership tests do not scan a list.
            UnusedDrops = new HashSet<string> { "rotten_flesh", "arrow", "gunpowder", "string", "spider_eye", "bow", "crossbow" };
            puffMats = new Dictionary<string, Material>();
            ExplosionFrames = Frames("explosion_", 16);
            GenericFrames = Frames("generic_", 8);
            SpiderLegs = new string[] { "right_hind_leg", "left_hind_leg", "right_middle_hind_leg", "left_middle_hind_leg", "right_middle_front_leg", "left_middle_front_leg", "right_front_leg", "left_front_leg" };
            mobTexs = new Dictionary<string, Texture2D>();
            MiteEyeColor = new Color(1f, 0.43f, 0.34f);
            heldPoses = new Dictionary<int, ValueTuple<Vector3, Quaternion, Vector3>>();
            MiteSegments = new string[] { "segment0", "segment1", "segment2", "segment3" };
            // Both arrays have eight entries, one per SpiderLegs name at the same index;
            // SpiderPhase holds four quarter-turn steps, 0, π, π/2 and 3π/2.
            SpiderBaseZ = new float[] { -0.7853982f, SpQ, -0.58119464f, 0.58119464f, -0.58119464f, 0.58119464f, -0.7853982f, SpQ };
            SpiderBaseY = new float[] { SpQ, -0.7853982f, SpE, -0.3926991f, -0.3926991f, SpE, -0.7853982f, SpQ };
            SpiderPhase = new float[] { 0f, 3.1415927f, 1.5707964f, 4.712389f };
            // Ten mob kinds; any field an entry omits keeps MobType's default. Creeper's say is an
            // empty array, and both Creeper and End Pillar have a null step, so code that plays
            // these sounds must handle both empty and null.
            MobTypes = new MobType[]
            {
                new MobType
                {
                    // Most kinds give death as a one-name array, while Piglin and Wither Skeleton
                    // build theirs with Snd like their other sounds.
                    kind = MobKind.Zombie, id = "zombie", name = "Zombie", tex = "zombie",
                    width = 0.6f, height = 1.95f, eye = 1.74f, hp = DeathTicks, speed = 0.23f, attack = 3f, armor = 2f, follow = 35f,
                    say = Snd("zombie_say", 3), hurt = Snd("zombie_hurt", 2), death = new string[] { "zombie_death" }, step = Snd("zombie_step", 5)
                },
                new MobType
                {
                    kind = MobKind.Skeleton, id = "skeleton", name = "Skeleton", tex = "skeleton",
                    width = 0.6f, height = 1.99f, eye = 1.74f, hp = DeathTicks, speed = 0.25f, attack = 2f,
                    say = Snd("skeleton_say", 3), hurt = Snd("skeleton_hurt", 4), death = new string[] { "skeleton_death" }, step = Snd("skeleton_step", 4)
                },
                new MobType
                {
                    kind = MobKind.Creeper, id = "creeper", name = "Creeper", tex = "creeper",
                    width = 0.6f, height = 1.7f, eye = 1.445f, hp = DeathTicks, speed = 0.25f, attack = 0f, stroll = 0.8f,
                    say = new string[0], hurt = Snd("creeper_say", 4), death = new string[] { "creeper_death" }, step = null
                },
                new MobType
                {
                    kind = MobKind.Spider, id = "spider", name = "Spider", tex = "spider",
                    width = 1.4f, height = StormWide, eye = 0.65f, hp = 16f, speed = MouseShare, attack = 2f, shadow = 0.8f, flip = 180f, stroll = 0.8f,
                    say = Snd("spider_say", 4), hurt = Snd("spider_say", 4), death = new string[] { "spider_death" }, step = Snd("spider_step", 4)
                },
                new MobType
                {
                    kind = MobKind.Piglin, id = "piglin", name = "Piglin", tex = "piglin",
                    width = 0.6f, height = 1.95f, eye = 1.79f, hp = 16f, speed = EyePop, attack = 5f, stroll = 0.6f,
                    say = Snd("piglin_idle", 5), angry = Snd("piglin_angry", 4), hurt = Snd("piglin_hurt", 3), death = Snd("piglin_death", 4), step = Snd("piglin_step", 5)
                },
                new MobType
                {
                    kind = MobKind.ZombifiedPiglin, id = "zombified_piglin", name = "Zombified Piglin", tex = "zombified_piglin",
                    width = 0.6f, height = 1.95f, eye = 1.79f, hp = DeathTicks, speed = 0.23f, attack = 5f, armor = 2f, follow = 35f, fireImmune = true,
                    say = Snd("zombified_piglin_zpig", 4), angry = Snd("zombified_piglin_zpigangry", 4), hurt = Snd("zombified_piglin_zpighurt", 2),
                    death = new string[] { "zombified_piglin_zpigdeath" }, step = Snd("zombie_step", 5)
                },
                new MobType
                {
                    kind = MobKind.WitherSkeleton, id = "wither_skeleton", name = "Wither Skeleton", tex = "wither_skeleton",
                    width = 0.7f, height = 2.4f, eye = 2.1f, hp = DeathTicks, speed = 0.25f, attack = 4f, scale = WinSit, fireImmune = true, shadow = 0.6f,
                    say = Snd("wither_skeleton_idle", 3), hurt = Snd("wither_skeleton_hurt", 4), death = Snd("wither_skeleton_death", 2), step = Snd("wither_skeleton_step", 4)
                },
                new MobType
                {
                    kind = MobKind.EndPillar, id = "end_pillar", name = "End Pillar", tex = "end_pillar",
                    width = StormWide, height = 2.6f, eye = 2.25f, hp = 150f, speed = 0.4f, attack = 7f, armor = 4f, follow = RingShore,
                    scale = WinSit, shadow = 0.75f, fireImmune = true, voice = 0.5f, knockResist = 0.75f, stepVol = 0.6f, stroll = 0.6f,
                    say = Snd("endermen_idle", 5), hurt = Snd("endermen_hit", 4), death = new string[] { "endermen_death" }, step = null
                },
                new MobType
                {
                    kind = MobKind.Endermite, id = "endermite", name = "Endermite", tex = "endermite",
                    width = 0.4f, height = MouseShare, eye = 0.13f, hp = 8f, speed = 0.25f, attack = 2f, follow = 40f, shadow = MouseShare, flip = 180f,
                    say = Snd("silverfish_say", 4), hurt = Snd("silverfish_hit", 3), death = new string[] { "silverfish_kill" }, step = Snd("silverfish_step", 4)
                },
                new MobType
                {
                    kind = MobKind.Creaking, id = "creaking", name = "Creaking", tex = "creaking",
                    width = StormWide, height = WinCrumble, eye = 2.3f, hp = 1f, speed = 0.4f, attack = 3f, follow = Fov, stroll = MouseShare,
                    stepUp = 1.0625f, shadow = 0.6f,
                    say = Snd("creaking_creaking_idle", 6), hurt = Snd("creaking_creaking_sway", 4), death = new string[] { "creaking_creaking_death" }, step = Snd("creaking_creaking_step", 5)
                }
            };
            // Each row is a name and three integers; in every row the third value is no larger
            // than the fourth, for example 10 and 36 for iron_nugget and 1 and 1 for obsidian.
            BarterTable = new ValueTuple<string, int, int, int>[]
            {
                new ValueTuple<string, int, int, int>("iron_nugget", 10, 10, 36),
                new ValueTuple<string, int, int, int>("ender_pearl", 10, 2, 4),
                new ValueTuple<string, int, int, int>("string", 20, 3, 9),
                new ValueTuple<string, int, int, int>("quartz", 20, 5, 12),
                new ValueTuple<string, int, int, int>("obsidian", 40, 1, 1),
                new ValueTuple<string, int, int, int>("crying_obsidian", 40, 1, 3),
                new ValueTuple<string, int, int, int>("fire_charge", 40, 1, 1),
                new ValueTuple<string, int, int, int>("leather", 40, 2, 4),
                new ValueTuple<string, int, int, int>("soul_sand", 40, 2, 8),
                new ValueTuple<string, int, int, int>("nether_brick", 40, 2, 8),
                new ValueTuple<string, int, int, int>("spectral_arrow", 40, 6, 12),
                new ValueTuple<string, int, int, int>(Gravel, 40, 8, 16),
                new ValueTuple<string, int, int, int>("blackstone", 40, 8, 16),
                new ValueTuple<string, int, int, int>("iron_boots", 8, 1, 1)
            };
            // FullBox and NoBox are single shared arrays, so writing into them would change every
            // shape that returns them.
            FullBox = new Aabb[] { new Aabb(Vector3.zero, Vector3.one) };
            NoBox = new Aabb[0];
            outlineShapes = new Dictionary<ValueTuple<string, string>, Aabb[]>();
            collisionShapes = new Dictionary<ValueTuple<string, string>, Aabb[]>();
            Sides = new string[] { "north", "east", "south", "west" };
            outlineMeshes = new Dictionary<ValueTuple<string, string>, Mesh>();
            // Matrix4x4 takes columns: y maps to +z and z to −y, a 90° turn about x, then a lift
            // of 11.5 on y; the point (0, 1, 0) ends at (0, 11.5, 1).
            TridentModel = new Matrix4x4(new Vector4(1f, 0f, 0f, 0f), new Vector4(0f, 0f, 1f, 0f), new Vector4(0f, -1f, 0f, 0f), new Vector4(0f, 11.5f, 0f, 1f));
            TomePulses = new float[] { 0.7f, MiteHaste, 2.4f };
            tomeMeshes = new Dictionary<string, Mesh>();
            Woods = new string[] { "oak", "birch", "spruce", "jungle", "acacia", "cherry", "mangrove", "pale_oak" };
            // Every entry of SmallFlowers is also in GroundPlants, while blue_orchid is in
            // GroundPlants only.
            GroundPlants = new HashSet<string> { "short_grass", "fern", "tall_grass", "large_fern", "bush", "firefly_bush", "dandelion", "poppy", "blue_orchid", "allium", "azure_bluet", "red_tulip", "orange_tulip", "white_tulip", "pink_tulip", "oxeye_daisy", "cornflower", "lily_of_the_valley", "open_eyeblossom", "closed_eyeblossom", "sunflower", "lilac", "rose_bush", "peony", "pink_petals", "wildflowers" };
            shapeKinds = new Dictionary<string, string>();
            SmallFlowers = new string[] { "dandelion", "poppy", "allium", "azure_bluet", "red_tulip", "orange_tulip", "white_tulip", "pink_tulip", "oxeye_daisy", "cornflower", "lily_of_the_valley" };
        }

        /// <summary>
        /// Floors each coordinate divided by 4, so negative cells group correctly: x = −1 gives
        /// ⌊−0.25⌋ = −1, so cells −4…−1 share a patch, where integer division would merge them with
        /// 0…3. An absent patch comes back from TryGetValue as zero, 0 and false. Each call adds
        /// the cell's centre, increments the count and ORs in fire. The sum divided by the count
        /// gives the mean centre; cell (5, 2, −1) lands in patch (1, 0, −1) and adds (5.5, 2.5,
        /// −0.5).
        /// </summary>
        private static void adl(Vector3Int c, bool fire, ref fg a)
        {
            Vector3Int b = new Vector3Int(Mathf.FloorToInt((float)c.x / 4f), Mathf.FloorToInt((float)c.y / 4f), Mathf.FloorToInt((float)c.z / 4f));
            a.patches.TryGetValue(b, out ValueTuple<Vector3, int, bool> d);
            a.patches[b] = new ValueTuple<Vector3, int, bool>(d.Item1 + (Vector3)c + Vector3.one * 0.5f, d.Item2 + 1, d.Item3 | fire);
        }

        private sealed class Loose
        {
            internal Item item;
            internal Transform t;
            internal Vector3 p, last, v, from;
            /// <summary>
            /// fly starts at −1 rather than 0, and hp at 5.
            /// </summary>
            internal int age, delay, shown, fly = -1;
            internal float bob, hp = 5f;
            internal bool ground;

            internal Transform[] mite;
            internal MiteIdle idle;
            internal bool held;
            internal int still;
        }

        private class Crumb
        {
            internal Transform t;
            internal Vector3 p, last, v;
            internal int age, life;
            internal bool ground;
            /// <summary>
            /// Per-instance defaults that each crumb may overwrite.
            /// </summary>
            internal float fall = 0.04f, drag = 0.98f;
        }

        /// <summary>
        /// Picks one element at the index a.rng.Next(l.Length) returns; an empty array has no valid
        /// index, so l must hold at least one entry.
        /// </summary>
        private static string adm(string[] l, ref fk a)
        {
            return l[a.rng.Next(l.Length)];
        }

        /// <summary>
        /// Runs RowBlocked once per cell and reuses the stored answer for the life of a.rowC; if
        /// a.m changes while that cache is alive, the stored values go stale.
        /// </summary>
        private bool aev(Vector3Int q, ref eh a)
        {
            if (!a.rowC.TryGetValue(q, out bool flag))
            {
                a.rowC[q] = flag = RowBlocked(a.m, q);
            }
            return flag;
        }

        /// <summary>
        /// Same caching as aev, using Standable and a.standC.
        /// </summary>
        private bool aew(Vector3Int q, ref eh a)
        {
            if (!a.standC.TryGetValue(q, out bool flag))
            {
                a.standC[q] = flag = Standable(a.m, q);
            }
            return flag;
        }

        /// <summary>
        /// Same caching as aev, using Open and a.openC.
        /// </summary>
        private bool aex(Vector3Int q, ref eh a)
        {
            if (!a.openC.TryGetValue(q, out bool flag))
            {
                a.openC[q] = flag = Open(a.m, q);
            }
            return flag;
        }

        /// <summary>
        /// Adds one entry to each of the four parallel lists, so the returned id addresses the same
        /// node in nodes, g, from and walked; all four must grow together. a.index maps the cell to
        /// its newest id; adding a cell twice repoints the index while the older entries remain.
        /// The first call on empty lists returns 0.
        /// </summary>
        private int aey(Vector3Int c, float cost, int parent, float walk, ref eh a)
        {
            int num = a.nodes.Count;
            a.nodes.Add(c);
            a.g.Add(cost);
            a.from.Add(parent);
            a.walked.Add(walk);
            a.index[c] = num;
            return num;
        }

        /// <summary>
        /// Straight-line distance after Vector3Int converts to Vector3; cell (0, 0, 0) with goal
        /// (3, 4, 0) gives 5.
        /// </summary>
        private float aez(Vector3Int c, ref eh a)
        {
            return Vector3.Distance(c, a.goal);
        }

        private static bool afa(int[] p, ref ei a)
        {
            // Every bound is checked before indexing, and && stops early, so an outside point
            // returns false instead of throwing; p needs at least three elements.
            bool inRange = p[0] >= 0 && p[1] >= 0 && p[2] >= 0 && p[0] < a.nx && p[1] < a.ny && p[2] < a.nz;
            return inRange && a.inside[p[0], p[1], p[2]];
        }

        internal static ValueTuple<string, string, bool> ado(string id)
        {
            // Gives an id with an empty second string and true; adp below gives a filled state
            // string and false.
            return new ValueTuple<string, string, bool>(id, "", true);
        }

        private static ValueTuple<string, string, bool> adp(string id, ref fk a)
        {
            var r = a.rng;
            // Sides has four entries to match Next(4); one result is
            // "facing=east,flower_amount=3".
            return new ValueTuple<string, string, bool>(id, string.Format("facing={0},flower_amount={1}", Sides[r.Next(4)], 1 + r.Next(4)), false);
        }

        /// <summary>
        /// Bilinear blend of the quad a, b, c, d: u = v = 0 gives a, (1, 0) gives b, (1, 1) gives c
        /// and (0, 1) gives d, so the corners must be supplied in that order around the quad.
        /// </summary>
        private static Vector3 aeq(float u, float v, ref ed a)
        {
            Vector3 near = Vector3.Lerp(a.a, a.b, u);
            Vector3 far = Vector3.Lerp(a.d, a.c, u);
            return Vector3.Lerp(near, far, v);
        }

        [Serializable]
        private class BlockSoundsFile
        {
            public SoundTypeJson[] types;
            public BlockSoundJson[] blocks;
        }

        [Serializable]
        private class SoundTypeJson
        {
            public string name;
            /// <summary>
            /// The @ prefix allows the keyword break as a field name; the field name itself is
            /// break.
            /// </summary>
            public string[] @break;
            public string[] hit;
            public string[] step;
            public string[] place;
            public string[] fall;
            /// <summary>
            /// Volume and pitch start at 1, so a deserialized object keeps 1 when the data does not
            /// set them.
            /// </summary>
            public float volume = 1f;
            public float pitch = 1f;
        }

        [Serializable]
        private class BlockSoundJson
        {
            public string id;
            public string type;
        }

        private sealed class MCSoundType
        {
            internal float volume;
            internal float pitch;

            // One list per action, in the same order.
            internal readonly List<OneSound>[] by = new List<OneSound>[5] { new List<OneSound>(), new List<OneSound>(), new List<OneSound>(), new List<OneSound>(), new List<OneSound>() };
        }

        private sealed class KAnim
        {
            internal float length;

            internal bool loop;

            internal readonly List<ValueTuple<string, int, float[], Vector3[]>> ch = new List<ValueTuple<string, int, float[], Vector3[]>>();
        }

        private sealed class Sheet
        {
            internal readonly List<Vector3> v = new List<Vector3>();
            internal readonly List<Vector3> n = new List<Vector3>();
            internal readonly List<Vector2> uv = new List<Vector2>();

            internal readonly List<int> t = new List<int>();
        }

        private sealed class Heart
        {
            internal Mob creaking;
            internal int ticker;
            internal int emitter;
            internal Vector3 target;
        }

        private sealed class CutSheet
        {
            internal GameObject go;
            internal Mesh mesh;
            internal readonly List<Vector3> v = new List<Vector3>();
            internal readonly List<Vector2> uv = new List<Vector2>();
            internal readonly List<Color> col = new List<Color>();
            internal readonly List<int> t = new List<int>();
            internal readonly List<Vector3Int> who = new List<Vector3Int>();
        }

        private sealed class ChunkDraw
        {
            internal Mesh mesh;
            /// <summary>
            /// pos starts as an empty array rather than null, and count is kept apart from
            /// pos.Length.
            /// </summary>
            internal Vector3[] pos = new Vector3[0];

            internal int count;
            internal readonly Dictionary<Vector3Int, Vector2Int> ranges = new Dictionary<Vector3Int, Vector2Int>();
        }

        private sealed partial class CutPiece
        {
            internal Texture tex;
        }
    }
}
