/*
 * Holds the per-instance state of the DungeonWorld MonoBehaviour and declares no methods. Most
 * fields are readonly collections created when the component is constructed, so their references
 * stay fixed while their contents can change. The rest are scalars that start at set values, plus
 * a few fixed-length arrays. Because the class is partial, every DungeonWorld declaration in the
 * assembly can reach these private fields, and all of them share one component instance's state.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

namespace HerobrineNotRemoved 
{
    public partial class DungeonWorld : MonoBehaviour
    {
        float stature = 1f;
        float half = 0.3f;
        int layer = -1;
        /// <summary>
        /// Each entry is a value tuple, and the list indexer returns a copy. To change the
        /// Transform, johnny or home of an entry, read the tuple at its index, edit the copy and
        /// assign it back to the same index.
        /// </summary>
        readonly List<(Transform t, int johnny, Vector3 home)> parts = new List<(Transform, int, Vector3)>();
        /// <summary>
        /// This list stands apart from parts. If code relies on matching indices between the two
        /// lists, it must add and remove entries in both in the same order.
        /// </summary>
        readonly List<(bool under, bool bright, string bedIn)> partLooks = new List<(bool under, bool bright, string bedIn)>();
        float attackTime = -1f;
        readonly List<AudioClip> steps = new List<AudioClip>();
        float lastTapAt = -9f;
        float follow = 0.002f;
        readonly List<Loose> loose = new List<Loose>();
        readonly List<Crumb> crumbs = new List<Crumb>();
        /// <summary>
        /// Both maps are keyed by Unity component references. An int stays stored until its key is
        /// removed, because a Dictionary never drops entries on its own, even after the keyed
        /// Camera or Light is destroyed.
        /// </summary>
        readonly Dictionary<Camera, int> camMasks = new Dictionary<Camera, int>();
        readonly Dictionary<Light, int> lightMasks = new Dictionary<Light, int>();
        /// <summary>
        /// Each AudioSource is paired with a float named life. Like the other tuple lists, updating
        /// life means writing a whole new tuple back at the entry's index.
        /// </summary>
        readonly List<(AudioSource src, float life)> looseSources = new List<(AudioSource, float)>();
        readonly Dictionary<Material, Sheet> sheets = new Dictionary<Material, Sheet>();
        readonly List<Renderer> outlines = new List<Renderer>();
        readonly List<Mesh> bodyMeshes = new List<Mesh>();
        float hipY = 12f;
        /// <summary>
        /// Dictionary values are value tuples copied out on read. Updating root, gaze or look
        /// therefore needs a fresh tuple assigned under the same Transform key.
        /// </summary>
        readonly Dictionary<Transform, (Vector3 root, Vector3 gaze, int look)> pupils = new Dictionary<Transform, (Vector3, Vector3, int)>();
        /// <summary>
        /// Each tentacle entry carries a limb name, a twist value and its own segment list. The
        /// outer tuple is a copy, but segs is a List reference, so segments can be edited through
        /// it without rewriting the tentacle entry.
        /// </summary>
        readonly List<(string limb, float twist, List<(Transform part, Vector3 small, Vector3 home, Vector3 gate)> segs)> tentacles
            = new List<(string, float, List<(Transform, Vector3, Vector3, Vector3)>)>();
        float bodySize = 1f;
        /// <summary>
        /// Readonly fixes only the array reference. The 8 elements here, and the 9 in restParts,
        /// can still be overwritten at any time.
        /// </summary>
        readonly float[] frameParts = new float[8];
        float frameLogged = -10f;
        readonly float[] restParts = new float[9];
        /// <summary>
        /// Marked internal, so any type in the same assembly can read and write these 4 elements
        /// directly, not just DungeonWorld.
        /// </summary>
        internal readonly float[] ringParts = new float[4];
        /// <summary>
        /// Keyed by integer grid positions. Vector3Int compares by value, so a position built
        /// separately with the same x, y and z finds the same entry.
        /// </summary>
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
        /// <summary>
        /// String keys use the default comparer, which is ordinal and case-sensitive. Two names
        /// that differ only in letter case are stored as separate entries.
        /// </summary>
        readonly Dictionary<string, MCSoundType> soundTypes = new Dictionary<string, MCSoundType>();
        readonly Dictionary<string, MCSoundType> blockSoundType = new Dictionary<string, MCSoundType>();
        readonly Dictionary<string, Vector3> creakRot = new Dictionary<string, Vector3>();
        readonly Dictionary<string, Vector3> creakOff = new Dictionary<string, Vector3>();
        readonly Dictionary<string, Vector3> creakGrow = new Dictionary<string, Vector3>();
        readonly Dictionary<Vector3Int, Heart> hearts = new Dictionary<Vector3Int, Heart>();
        /// <summary>
        /// The set only records which positions are present. Per-position floats live separately in
        /// cutShown, so removing a position from cut leaves any cutShown entry in place until it is
        /// removed too.
        /// </summary>
        readonly HashSet<Vector3Int> cut = new HashSet<Vector3Int>();
        readonly Dictionary<Vector3Int, float> cutShown = new Dictionary<Vector3Int, float>();
        readonly List<Vector3Int> cutKeys = new List<Vector3Int>();
        readonly List<Vector3Int> cutBack = new List<Vector3Int>();
        /// <summary>
        /// Both flags start true, so whatever reads them sees the dirty and enabled state before
        /// any code clears them.
        /// </summary>
        bool cutDirty = true;
        bool cutOn = true;
        /// <summary>
        /// The x component starts at int.MinValue. This differs from any Vector3Int whose x is
        /// above that value, so an equality check against such a position fails until cutAt is
        /// assigned.
        /// </summary>
        Vector3Int cutAt = new Vector3Int(int.MinValue, 0, 0);
        readonly Dictionary<Texture, CutSheet> cutSheets = new Dictionary<Texture, CutSheet>();
        readonly Dictionary<Vector3Int, ChunkDraw> chunkDraw = new Dictionary<Vector3Int, ChunkDraw>();
        readonly List<Vector3> foldVerts = new List<Vector3>();
        /// <summary>
        /// Unlike the other arrays, this field is not readonly. Code can replace it with an array
        /// of another length; it starts with 64 elements.
        /// </summary>
        Vector3[] foldBuf = new Vector3[64];
        readonly List<Vector3> rimV = new List<Vector3>();
        readonly List<Vector3> rimN = new List<Vector3>();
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
        float ringIn = 1f;
        /// <summary>
        /// One third is not exact in float, so ringOut holds about 0.33333334, not an exact third.
        /// </summary>
        float ringOut = 1f / 3f;
        float barShown = -1f;
        float winT = -1f;
        readonly HashSet<Vector3Int> winDirty = new HashSet<Vector3Int>();
        readonly List<Vector2Int> ringDrops = new List<Vector2Int>();
        readonly HashSet<Vector3Int> winPending = new HashSet<Vector3Int>();
        /// <summary>
        /// The tuple fields are unnamed, so code reaches them as Item1 for the float and Item2 for
        /// the int.
        /// </summary>
        readonly List<(float, int)> winSquares = new List<(float, int)>();
        readonly float[] winProf = new float[5];
        readonly List<Rubble> rubble = new List<Rubble>();
        readonly Dictionary<Vector3Int, int> fires = new Dictionary<Vector3Int, int>();
        /// <summary>
        /// Each position maps to an unnamed pair of longs. The lists below hold the same two longs
        /// together with the position as a third element.
        /// </summary>
        readonly Dictionary<Vector3Int, (long, long)> fireDue = new Dictionary<Vector3Int, (long, long)>();
        readonly List<(long, long, Vector3Int)> fireNow = new List<(long, long, Vector3Int)>();
        readonly List<(long, long, Vector3Int)> fireRun = new List<(long, long, Vector3Int)>();
        /// <summary>
        /// This generator has no fixed seed, so its draws are not reproducible between runs. Being
        /// separate from fluidRng, growRng and mobRng, its sequence does not shift when those are
        /// drawn from.
        /// </summary>
        readonly System.Random fireRng = new System.Random();
        readonly GameObject[] burnParts = new GameObject[2];
        float burnBuiltFor = -1f;
        readonly List<Pillar> pillars = new List<Pillar>();
        readonly Dictionary<Vector3Int, SoulCell> soulFires = new Dictionary<Vector3Int, SoulCell>();
        int lastRoar = -100;
        readonly Dictionary<Mob, GameObject> mobFlames = new Dictionary<Mob, GameObject>();
        readonly List<Mob> flamesGone = new List<Mob>();
        readonly List<Fleck> flecks = new List<Fleck>();
        readonly List<(Mob, int)> critBursts = new List<(Mob, int)>();
        readonly List<AudioClip> blazeBreathe = new List<AudioClip>();
        readonly Dictionary<Vector3Int, Fluid> fluids = new Dictionary<Vector3Int, Fluid>();
        readonly Dictionary<Vector3Int, (long, long, byte)> fluidDue = new Dictionary<Vector3Int, (long, long, byte)>();
        readonly List<(long, long, Vector3Int)> dueNow = new List<(long, long, Vector3Int)>();
        readonly List<(long, long, Vector3Int)> dueRun = new List<(long, long, Vector3Int)>();
        readonly System.Random fluidRng = new System.Random();
        readonly Dictionary<Vector3Int, Fluid> spreadMap = new Dictionary<Vector3Int, Fluid>();
        readonly Dictionary<Vector2Int, bool> holeCache = new Dictionary<Vector2Int, bool>();
        readonly List<Vector3Int> lavaNow = new List<Vector3Int>();
        /// <summary>
        /// These three counters start at -1, below any count of misses, and stay there until
        /// assigned.
        /// </summary>
        int lavaMiss = -1;
        int fluidNoiseMiss = -1;
        int fireNoiseMiss = -1;
        readonly List<AudioClip> fillClips = new List<AudioClip>();
        readonly List<AudioClip> fillLavaClips = new List<AudioClip>();
        readonly List<AudioClip> emptyClips = new List<AudioClip>();
        readonly List<AudioClip> emptyLavaClips = new List<AudioClip>();
        readonly List<Texture2D[]> lavaFrames = new List<Texture2D[]>();
        readonly GameObject[] fluidGos = new GameObject[9];
        readonly Mesh[] fluidMeshes = new Mesh[9];
        /// <summary>
        /// Nine separately constructed FluidSheet values, matching the length of fluidGos and
        /// fluidMeshes. The indices 0 to 8 are therefore valid in all three arrays.
        /// </summary>
        readonly FluidSheet[] fluidSheets = new FluidSheet[]
        {
            new FluidSheet(), new FluidSheet(), new FluidSheet(),
            new FluidSheet(), new FluidSheet(), new FluidSheet(),
            new FluidSheet(), new FluidSheet(), new FluidSheet()
        };
        readonly List<Light> glows = new List<Light>();
        readonly List<(Light, float, float, bool)> glowing = new List<(Light, float, float, bool)>();
        readonly Dictionary<Vector3Int, DungeonFurnace> furnaces = new Dictionary<Vector3Int, DungeonFurnace>();
        readonly List<AudioClip> crackles = new List<AudioClip>();
        readonly List<AudioClip> blastCrackles = new List<AudioClip>();
        readonly Dictionary<Vector3Int, long> fallDue = new Dictionary<Vector3Int, long>();
        readonly List<Vector3Int> fallNow = new List<Vector3Int>();
        readonly List<AudioClip> digGravel = new List<AudioClip>();
        readonly List<AudioClip> stepGravel = new List<AudioClip>();
        readonly List<FallingBlock> falling = new List<FallingBlock>();
        readonly Dictionary<Vector3Int, Cell> cells = new Dictionary<Vector3Int, Cell>();
        int topY = 1;
        readonly Texture2D[] stages = new Texture2D[10];
        /// <summary>
        /// Two floats declared in one statement. Both start at 0.5, so zoom and zoomShown agree
        /// until one of them is changed.
        /// </summary>
        float zoom = 0.5f, zoomShown = 0.5f;
        readonly List<AudioClip> digWood      = new List<AudioClip>();
        readonly List<AudioClip> digStone     = new List<AudioClip>();
        readonly List<AudioClip> stepWood     = new List<AudioClip>();
        float attackSince = 99f;
        int fireTicks = -20;
        /// <summary>
        /// air starts at 300 and fireTicks at -20. Both are plain ints that hold these values until
        /// code changes them.
        /// </summary>
        int air = 300;
        readonly List<AudioClip> hitClips = new List<AudioClip>();
        readonly List<AudioClip> fireHurtClips = new List<AudioClip>();
        readonly List<AudioClip> drownClips = new List<AudioClip>();
        readonly List<AudioClip> swimClips = new List<AudioClip>();
        readonly List<AudioClip> splashClips = new List<AudioClip>();
        float glanceClock = 4f;
        readonly HashSet<Vector2Int> islandCols = new HashSet<Vector2Int>();
        readonly Dictionary<Vector3Int, string> mineChanges = new Dictionary<Vector3Int, string>();
        float saveDue = -1f;
        readonly HashSet<Vector3Int> islandBuilt = new HashSet<Vector3Int>();
        readonly Dictionary<Vector3Int, GameObject> chunkGos = new Dictionary<Vector3Int, GameObject>();
        readonly Dictionary<Vector3Int, HashSet<Vector3Int>> chunkCells = new Dictionary<Vector3Int, HashSet<Vector3Int>>();
        /// <summary>
        /// One statement declares two distinct lists. rmVerts and rmNorms are separate objects,
        /// each starting empty.
        /// </summary>
        readonly List<Vector3> rmVerts = new List<Vector3>(), rmNorms = new List<Vector3>();
        readonly List<RockVert> rmRest = new List<RockVert>();
        readonly List<Vector2> rmUvs = new List<Vector2>();
        readonly List<Color> rmCols = new List<Color>();
        readonly List<int> rmTris = new List<int>();
        readonly Dictionary<Mob, int> chargeHits = new Dictionary<Mob, int>();
        int chargeSeen = -1;
        readonly List<Arrow> arrows = new List<Arrow>();
        readonly List<PuffFx> puffs = new List<PuffFx>();
        readonly List<(Vector3 centre, int sign)> emitters = new List<(Vector3, int)>();
        readonly List<Item> throws = new List<Item>();
        readonly Dictionary<string, Vector3> poseRot = new Dictionary<string, Vector3>();
        readonly Dictionary<string, Vector3> poseOff = new Dictionary<string, Vector3>();
        readonly List<Mob> mobs = new List<Mob>();
        readonly System.Random mobRng = new System.Random();
        readonly Dictionary<Vector3Int, bool> pathRow = new Dictionary<Vector3Int, bool>();
        readonly Dictionary<Vector3Int, bool> pathStand = new Dictionary<Vector3Int, bool>();
        readonly Dictionary<Vector3Int, bool> pathOpen = new Dictionary<Vector3Int, bool>();
        /// <summary>
        /// Tuples in a SortedSet are ordered by f and then by idx. Entries with equal f can coexist
        /// as long as their idx differs, and removing one needs its exact pair.
        /// </summary>
        readonly SortedSet<(float f, int idx)> pathOpenSet = new SortedSet<(float, int)>();
        readonly List<Vector3Int> pathNodes = new List<Vector3Int>();
        /// <summary>
        /// pathIndex maps a grid position to an int. pathG, pathWalked and pathFrom are plain
        /// lists, so that int is a valid index into each only while it stays below that list's
        /// Count.
        /// </summary>
        readonly Dictionary<Vector3Int, int> pathIndex = new Dictionary<Vector3Int, int>();
        readonly List<float> pathG = new List<float>();
        readonly List<float> pathWalked = new List<float>();
        readonly List<int> pathFrom = new List<int>();
        readonly HashSet<int> pathClosed = new HashSet<int>();
        readonly List<Aabb> boxesHere = new List<Aabb>();
        readonly List<AudioClip> spearAttack   = new List<AudioClip>();
        readonly List<AudioClip> spearWoodAttack = new List<AudioClip>();
        readonly HashSet<Item> spentBooks = new HashSet<Item>();
        /// <summary>
        /// Keyed by Loose references, so each Loose object has at most one int stored here,
        /// whatever its contents.
        /// </summary>
        readonly Dictionary<Loose, int> tomePushed = new Dictionary<Loose, int>();
        readonly List<ThrownTrident> thrown = new List<ThrownTrident>();
        readonly List<AudioClip> digGrass    = new List<AudioClip>();
        readonly List<AudioClip> stepGrass   = new List<AudioClip>();
        readonly HashSet<Vector3Int> leafDue = new HashSet<Vector3Int>();
        readonly List<Vector3Int> leafNow = new List<Vector3Int>();
        readonly IndexedSet growing = new IndexedSet();
        readonly List<Vector3Int> growNow = new List<Vector3Int>();
        readonly System.Random growRng = new System.Random();
    }
}
