/*
 * Declares the per-instance state of the DungeonWorld component, with no methods of its own. The
 * fields fall into a few kinds: cell-keyed dictionaries and sets (keyed by Vector3Int or
 * Vector2Int), lists of audio clips, caches keyed by Unity objects such as materials, textures,
 * cameras and lights, and reusable scratch lists. Fire and fluid each keep a dictionary of pending
 * cells with due and gen values beside two lists holding the same tuple plus a position. Every
 * collection is created once at construction and marked readonly, so it can be cleared or refilled
 * but never swapped for another instance.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace HerobrineNotRemoved
{
    public partial class DungeonWorld : MonoBehaviour
    {
        /// <summary>
        /// -1 lies outside Unity's 0 to 31 layer range, so this start value cannot be mistaken for
        /// a real layer.
        /// </summary>
        int layer = -1;

        float stature = 1.0f;
        float half = 0.3f;
        /// <summary>
        /// Each entry pairs a transform with an int mode and a home position; partLooks is a
        /// separate list, and nothing in these declarations ties its length to this one.
        /// </summary>
        readonly List<(Transform t, int mode, Vector3 home)> parts = new List<(Transform, int, Vector3)>();
        readonly List<(bool r, bool g, string col)> partLooks = new List<(bool, bool, string)>();
        float attackTime = -1f;
        readonly List<AudioClip> steps = new List<AudioClip>();
        float lastTapAt = -9f;
        float follow = 0.002f;
        readonly List<Loose> loose = new List<Loose>();
        readonly List<Crumb> crumbs = new List<Crumb>();
        /// <summary>
        /// Keyed by the component reference itself; the dictionary holds that reference until the
        /// entry is removed, even after the Unity object is destroyed.
        /// </summary>
        readonly Dictionary<Camera, int> camMasks = new Dictionary<Camera, int>();
        readonly Dictionary<Light, int> lightMasks = new Dictionary<Light, int>();
        readonly List<(AudioSource s, float baseVol)> looseSources = new List<(AudioSource, float)>();

        readonly Dictionary<Material, Sheet> sheets = new Dictionary<Material, Sheet>();
        readonly List<Renderer> outlines = new List<Renderer>();
        readonly List<Mesh> bodyMeshes = new List<Mesh>();
        float hipY = 12;
        /// <summary>
        /// Each pupil transform maps to two direction vectors and an int, so a lookup returns all
        /// three at once.
        /// </summary>
        readonly Dictionary<Transform, (Vector3 side, Vector3 up, int cage)> pupils = new Dictionary<Transform, (Vector3, Vector3, int)>();

        /// <summary>
        /// A nested structure: each outer entry has a material name, a float, and its own list of
        /// transforms, each with three stored vectors.
        /// </summary>
        readonly List<(string mat, float rep, List<(Transform t, Vector3 rest, Vector3 xz, Vector3 at)> plates)> tentacles
            = new List<(string, float, List<(Transform, Vector3, Vector3, Vector3)>)>();
        float bodySize = 1;

        /// <summary>
        /// These arrays have fixed lengths of 8, 9 and 4 and are never reallocated; ringParts is
        /// internal, so other types in the assembly can read and write its slots.
        /// </summary>
        readonly float[] frameParts = new float[8];
        float frameLogged = -10;
        readonly float[] restParts = new float[9];
        internal readonly float[] ringParts = new float[4];
        readonly List<Item> throws = new List<Item>();
        float orbPower = -1;
        /// <summary>
        /// staffPlanted and buttDown are declared together and both start true.
        /// </summary>
        bool staffPlanted = true, buttDown = true;
        bool staffFresh = true;
        Vector3 dirNow = Vector3.up;
        float chArm = -1.4f, chYaw = 0.55f, chRoll = 0.10f;
        float armShown = -1.4f;
        /// <summary>
        /// 15f / 256f evaluates to 0.05859375.
        /// </summary>
        float pxS = 15f / 256f;
        float gestureIn = 6f;
        readonly List<Pulled> pulled = new List<Pulled>();
        readonly List<Writing> writings = new List<Writing>();
        readonly List<Hexling> hexes = new List<Hexling>();
        readonly List<SoulW> souls = new List<SoulW>();
        readonly List<Wisp> wisps = new List<Wisp>();
        readonly Dictionary<Vector3Int, DungeonChest> chests = new Dictionary<Vector3Int, DungeonChest>();
        readonly Dictionary<Vector3Int, SignText> signs = new Dictionary<Vector3Int, SignText>();
        readonly List<AudioClip> doorOpen = new List<AudioClip>();
        readonly List<AudioClip> doorClose = new List<AudioClip>();
        readonly List<AudioClip> trapOpen = new List<AudioClip>();
        readonly List<AudioClip> trapClose = new List<AudioClip>();
        readonly List<AudioClip> gateOpen = new List<AudioClip>();
        readonly List<AudioClip> gateClose = new List<AudioClip>();
        readonly List<AudioClip> chestOpen = new List<AudioClip>();
        readonly List<AudioClip> chestClose = new List<AudioClip>();
        readonly Dictionary<string, MCSoundType> soundTypes = new Dictionary<string, MCSoundType>();
        readonly Dictionary<string, MCSoundType> blockSoundType = new Dictionary<string, MCSoundType>();
        readonly Dictionary<string, Vector3> creakRot = new Dictionary<string, Vector3>();
        readonly Dictionary<string, Vector3> creakOff = new Dictionary<string, Vector3>();
        readonly Dictionary<string, Vector3> creakGrow = new Dictionary<string, Vector3>();
        readonly Dictionary<Vector3Int, Heart> hearts = new Dictionary<Vector3Int, Heart>();
        readonly HashSet<Vector3Int> cut = new HashSet<Vector3Int>();
        readonly Dictionary<Vector3Int, float> cutShown = new Dictionary<Vector3Int, float>();
        /// <summary>
        /// cutKeys and cutBack are two separate readonly lists declared on one line.
        /// </summary>
        readonly List<Vector3Int> cutKeys = new List<Vector3Int>(), cutBack = new List<Vector3Int>();
        bool cutDirty = true;
        bool cutOn = true;
        /// <summary>
        /// x is int.MinValue rather than zero, so the start value does not equal the origin cell.
        /// </summary>
        Vector3Int cutAt = new Vector3Int(int.MinValue, 0, 0);
        readonly Dictionary<Texture, CutSheet> cutSheets = new Dictionary<Texture, CutSheet>();
        readonly Dictionary<Vector3Int, ChunkDraw> chunkDraw = new Dictionary<Vector3Int, ChunkDraw>();
        readonly List<Vector3> foldVerts = new List<Vector3>();
        /// <summary>
        /// Unlike the lists around it, this array is not readonly, so it can be replaced with a
        /// larger one; it starts with 64 slots.
        /// </summary>
        Vector3[] foldBuf = new Vector3[64];
        /// <summary>
        /// The rim lists have the element types that Unity's Mesh takes for vertices, normals, UVs,
        /// colors and triangle indices; as readonly fields they keep their allocated capacity
        /// between clears.
        /// </summary>
        readonly List<Vector3> rimV = new List<Vector3>(), rimN = new List<Vector3>();
        readonly List<Vector2> rimUv = new List<Vector2>();
        readonly List<Color> rimCol = new List<Color>();
        readonly List<int> rimT = new List<int>();
        readonly Dictionary<Vector3Int, CutPiece> cutPieces = new Dictionary<Vector3Int, CutPiece>();
        float cutSlowLogged = -10f;
        float eyeClicked = -10f;
        float eyeIdle = -10f;
        float deathTime = -1f;

        readonly HashSet<Vector2Int> ringCols = new HashSet<Vector2Int>();
        readonly List<Vector3> ringAnchors = new List<Vector3>();
        readonly List<Mob> pillars2 = new List<Mob>();
        readonly List<MiteComing> comingMites = new List<MiteComing>();
        readonly float[] ringVol = new float[2];
        /// <summary>
        /// ringOut is 1f / 3f, about 0.3333, while ringIn starts at a full 1.
        /// </summary>
        float ringIn = 1, ringOut = 1f / 3f;
        float barShown = -1;
        float winT = -1f;
        readonly HashSet<Vector3Int> winDirty = new HashSet<Vector3Int>();
        readonly List<Vector2Int> ringDrops = new List<Vector2Int>();
        readonly HashSet<Vector3Int> winPending = new HashSet<Vector3Int>();
        /// <summary>
        /// Holds (float, int) pairs; List.Sort on value tuples orders by d first and then by i.
        /// </summary>
        readonly List<(float d, int i)> winSquares = new List<(float, int)>();
        readonly float[] winProf = new float[5];
        readonly List<Rubble> rubble = new List<Rubble>();

        /// <summary>
        /// A position appears at most once here because dictionary keys are unique; the same
        /// position can still sit in fireNow or fireRun with its own due and gen.
        /// </summary>
        readonly Dictionary<Vector3Int, (long due, long gen)> fireDue = new Dictionary<Vector3Int, (long, long)>();
        readonly List<(long due, long gen, Vector3Int at)> fireNow = new List<(long, long, Vector3Int)>();
        readonly List<(long due, long gen, Vector3Int at)> fireRun = new List<(long, long, Vector3Int)>();
        /// <summary>
        /// fireRng, fluidRng, mobRng and growRng are separate System.Random instances, each with
        /// its own state, so drawing from one does not shift the sequence of another.
        /// </summary>
        readonly System.Random fireRng = new System.Random();
        /// <summary>
        /// Two slots, both null until assigned.
        /// </summary>
        readonly GameObject[] burnParts = new GameObject[2];
        float burnBuiltFor = -1f;

        readonly List<Pillar> pillars = new List<Pillar>();
        readonly Dictionary<Vector3Int, SoulCell> soulFires = new Dictionary<Vector3Int, SoulCell>();
        int lastRoar = -100;
        readonly Dictionary<Mob, GameObject> mobFlames = new Dictionary<Mob, GameObject>();
        readonly List<Mob> flamesGone = new List<Mob>();
        readonly List<Fleck> flecks = new List<Fleck>();
        readonly List<(Mob m, int hits)> critBursts = new List<(Mob, int)>();
        readonly List<AudioClip> blazeBreathe = new List<AudioClip>();

        /// <summary>
        /// The fully qualified UnityEngine.Vector3Int is the same type as the Vector3Int used
        /// elsewhere in this class through the UnityEngine using directive.
        /// </summary>
        readonly Dictionary<UnityEngine.Vector3Int, DungeonWorld.Fluid> fluids
            = new Dictionary<UnityEngine.Vector3Int, DungeonWorld.Fluid>();

        /// <summary>
        /// Mirrors fireDue with an extra byte, which limits strength to 0 through 255.
        /// </summary>
        readonly Dictionary<UnityEngine.Vector3Int, (long due, long gen, byte strength)> fluidDue
            = new Dictionary<UnityEngine.Vector3Int, (long, long, byte)>();

        /// <summary>
        /// dueNow and dueRun hold the same tuple shape as fireNow and fireRun.
        /// </summary>
        readonly List<(long due, long gen, UnityEngine.Vector3Int at)> dueNow
            = new List<(long, long, UnityEngine.Vector3Int)>();
        readonly List<(long due, long gen, UnityEngine.Vector3Int at)> dueRun
            = new List<(long, long, UnityEngine.Vector3Int)>();

        readonly System.Random fluidRng = new System.Random();

        /// <summary>
        /// Shares the Fluid value type and key type with fluids but is a separate dictionary, so
        /// changes to one do not show in the other.
        /// </summary>
        readonly Dictionary<UnityEngine.Vector3Int, DungeonWorld.Fluid> spreadMap
            = new Dictionary<UnityEngine.Vector3Int, DungeonWorld.Fluid>();

        /// <summary>
        /// Keyed by a two-dimensional column coordinate rather than a full cell position.
        /// </summary>
        readonly Dictionary<Vector2Int, bool> holeCache = new Dictionary<Vector2Int, bool>();

        readonly List<UnityEngine.Vector3Int> lavaNow = new List<UnityEngine.Vector3Int>();
        int lavaMiss = -1;
        int fluidNoiseMiss = -1;
        int fireNoiseMiss = -1;

        readonly List<AudioClip> fillClips = new List<AudioClip>();
        readonly List<AudioClip> fillLavaClips = new List<AudioClip>();
        readonly List<AudioClip> emptyClips = new List<AudioClip>();
        readonly List<AudioClip> emptyLavaClips = new List<AudioClip>();
        /// <summary>
        /// Each entry is a whole array of textures, so the list holds several frame sequences.
        /// </summary>
        readonly List<Texture2D[]> lavaFrames = new List<Texture2D[]>();
        /// <summary>
        /// All three arrays have nine slots; fluidSheets is filled with nine distinct FluidSheet
        /// objects at construction, while fluidGos and fluidMeshes start with every slot null.
        /// </summary>
        readonly GameObject[] fluidGos = new GameObject[9];
        readonly Mesh[] fluidMeshes = new Mesh[9];
        readonly FluidSheet[] fluidSheets = new FluidSheet[] {
            new FluidSheet(), new FluidSheet(), new FluidSheet(), new FluidSheet(), new FluidSheet(),
            new FluidSheet(), new FluidSheet(), new FluidSheet(), new FluidSheet() };

        readonly List<Light> glows = new List<Light>();
        /// <summary>
        /// Each light is stored with two floats and a bool, so several values travel together in
        /// one entry.
        /// </summary>
        readonly List<(Light light, float mean, float phase, bool carried)> glowing
            = new List<(Light, float, float, bool)>();

        readonly Dictionary<Vector3Int, DungeonFurnace> furnaces
            = new Dictionary<Vector3Int, DungeonFurnace>();
        readonly List<AudioClip> crackles = new List<AudioClip>();
        readonly List<AudioClip> blastCrackles = new List<AudioClip>();

        /// <summary>
        /// Unlike fireDue and fluidDue, this schedule stores only a long due value per cell, with
        /// no gen.
        /// </summary>
        readonly Dictionary<Vector3Int, long> fallDue = new Dictionary<Vector3Int, long>();
        readonly List<Vector3Int> fallNow = new List<Vector3Int>();
        readonly List<AudioClip> digGravel = new List<AudioClip>();
        readonly List<AudioClip> stepGravel = new List<AudioClip>();

        readonly List<FallingBlock> falling = new List<FallingBlock>();

        readonly Dictionary<Vector3Int, Cell> cells = new Dictionary<Vector3Int, Cell>();
        int topY = 1;

        /// <summary>
        /// Ten texture slots, all null until assigned.
        /// </summary>
        readonly Texture2D[] stages = new Texture2D[10];

        /// <summary>
        /// zoom and zoomShown both start at 0.5, so they begin equal.
        /// </summary>
        float zoom = 0.5f, zoomShown = 0.5f;
        readonly List<AudioClip> digWood = new List<AudioClip>();
        readonly List<AudioClip> digStone = new List<AudioClip>();
        readonly List<AudioClip> stepWood = new List<AudioClip>();
        /// <summary>
        /// A HashSet keeps each string once; Add returns false for a string already present.
        /// </summary>
        readonly HashSet<string> soundMissLogged = new HashSet<string>();
        float attackSince = 99;
        int fireTicks = -20;
        /// <summary>
        /// Starts at the MaxAir constant rather than zero.
        /// </summary>
        int air = MaxAir;
        readonly List<AudioClip> hitClips = new List<AudioClip>();
        readonly List<AudioClip> fireHurtClips = new List<AudioClip>();
        readonly List<AudioClip> drownClips = new List<AudioClip>();
        readonly List<AudioClip> swimClips = new List<AudioClip>();
        readonly List<AudioClip> splashClips = new List<AudioClip>();
        float glanceClock = 4;

        readonly HashSet<Vector2Int> islandCols = new HashSet<Vector2Int>();
        readonly Dictionary<Vector3Int, string> mineChanges = new Dictionary<Vector3Int, string>();
        float saveDue = -1;
        readonly HashSet<Vector3Int> islandBuilt = new HashSet<Vector3Int>();
        readonly Dictionary<Vector3Int, GameObject> chunkGos = new Dictionary<Vector3Int, GameObject>();
        /// <summary>
        /// Maps a chunk coordinate to its own HashSet of cell positions, so one position appears at
        /// most once per chunk.
        /// </summary>
        readonly Dictionary<Vector3Int, HashSet<Vector3Int>> chunkCells = new Dictionary<Vector3Int, HashSet<Vector3Int>>();
        /// <summary>
        /// The rm lists pair Vector3, Vector2, Color and int element lists with a RockVert list;
        /// being readonly, they keep their capacity when cleared and refilled.
        /// </summary>
        readonly List<Vector3> rmVerts = new List<Vector3>();
        readonly List<Vector3> rmNorms = new List<Vector3>();
        readonly List<RockVert> rmRest = new List<RockVert>();
        readonly List<Vector2> rmUvs = new List<Vector2>();
        readonly List<Color> rmCols = new List<Color>();
        readonly List<int> rmTris = new List<int>();
        /// <summary>
        /// Maps each mob to an int count; a mob not yet in the dictionary has no entry rather than
        /// a zero.
        /// </summary>
        readonly Dictionary<Mob, int> chargeHits = new Dictionary<Mob, int>();
        int chargeSeen = -1;
        readonly List<Arrow> arrows = new List<Arrow>();
        readonly List<PuffFx> puffs = new List<PuffFx>();
        readonly List<(Vector3 at, int dir)> emitters = new List<(Vector3, int)>();
        readonly Dictionary<string, Vector3> poseRot = new Dictionary<string, Vector3>();
        readonly Dictionary<string, Vector3> poseOff = new Dictionary<string, Vector3>();
        readonly List<Mob> mobs = new List<Mob>();
        readonly System.Random mobRng = new System.Random();

        readonly Dictionary<Vector3Int, bool> pathRow = new Dictionary<Vector3Int, bool>();
        readonly Dictionary<Vector3Int, bool> pathStand = new Dictionary<Vector3Int, bool>();
        readonly Dictionary<Vector3Int, bool> pathOpen = new Dictionary<Vector3Int, bool>();
        /// <summary>
        /// SortedSet orders value tuples by f and then by i, and it drops an exact duplicate pair,
        /// so two entries with equal f stay distinct only if their i differs.
        /// </summary>
        readonly SortedSet<(float f, int i)> pathOpenSet = new SortedSet<(float, int)>();
        readonly List<Vector3Int> pathNodes = new List<Vector3Int>();
        /// <summary>
        /// Maps a cell position to an int; pathG, pathWalked and pathFrom are lists that take int
        /// indexes, and pathClosed is a set of ints.
        /// </summary>
        readonly Dictionary<Vector3Int, int> pathIndex = new Dictionary<Vector3Int, int>();
        readonly List<float> pathG = new List<float>();
        readonly List<float> pathWalked = new List<float>();
        readonly List<int> pathFrom = new List<int>();
        readonly HashSet<int> pathClosed = new HashSet<int>();
        readonly List<Aabb> boxesHere = new List<Aabb>();
        readonly List<AudioClip> spearAttack = new List<AudioClip>();
        readonly List<AudioClip> spearWoodAttack = new List<AudioClip>();
        readonly HashSet<Item> spentBooks = new HashSet<Item>();
        /// <summary>
        /// Maps each Loose object to an int; a missing key means no entry, not zero.
        /// </summary>
        readonly Dictionary<Loose,int> tomePushed=new Dictionary<Loose,int>();
        float discSwing = -1f;
        float discCatch = -1f;
        readonly List<ThrownTrident> thrown = new List<ThrownTrident>();
        readonly List<AudioClip> digGrass = new List<AudioClip>();
        readonly List<AudioClip> stepGrass = new List<AudioClip>();

        /// <summary>
        /// leafDue is a set and cannot hold a position twice, while leafNow is a list, which can.
        /// </summary>
        readonly HashSet<Vector3Int> leafDue = new HashSet<Vector3Int>();
        readonly List<Vector3Int> leafNow = new List<Vector3Int>();
        readonly IndexedSet growing = new IndexedSet();
        readonly List<Vector3Int> growNow = new List<Vector3Int>();
        readonly System.Random growRng = new System.Random();
        /// <summary>
        /// Maps each cell position to an int; it is a separate dictionary from fireDue, which holds
        /// that subsystem's schedule.
        /// </summary>
        readonly Dictionary<Vector3Int, int> fires = new Dictionary<Vector3Int, int>();
    }
}
