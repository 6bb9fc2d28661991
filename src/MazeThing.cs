/*
 * Runs a single maze creature as a MonoBehaviour: static loaders read a bone-and-cube model, a
 * skin and its sounds from one directory, and a 101-by-101 walk grid is built from the maze's open
 * cells. Update runs a fixed 20-per-second tick, StepTick, which reads the player, moves through
 * the states Wander, Stalk, Observe, Chase, Hunt and Verify, and turns a target into a steering
 * direction through bucketed distance fields and corridor checks, then sweeps a box against the
 * blocks. Between ticks, Animate interpolates and layers walk swing, idle sway, spring-driven
 * spasms and a damped view onto the bones. When it reaches the player, Take hands over to a
 * MazeScare, after which Update only calls ScarePose, posing the bones from that scare's timeline.
 * The grid, loaded assets and Instance are static and shared, while per-creature state lives in
 * fields.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;
using static HerobrineNotRemoved.MazeScare;

namespace HerobrineNotRemoved
{
    // A creature that walks the maze: it wanders, watches a lit player, chases
    // one that moves in the dark, hunts them when they vanish, and ends in a
    // scripted jumpscare that plays out differently when a lantern is carried.
    public class MazeThing : MonoBehaviour
    {
        /// <summary>
        /// The name it is spawned under from the console; the jumpscare command's hint repeats it.
        /// </summary>
        internal const string EntityName = "Denizen_Thing";
        /// <summary>
        /// The one live creature: Awake sets it, OnDestroy clears it only if it still points here,
        /// and both spawn paths refuse while it is set.
        /// </summary>
        internal static MazeThing Instance;

        /// <summary>
        /// Also reused as a small margin in grid units: on the player box, as the lamp brightness
        /// threshold and as offsets in the scare pose.
        /// </summary>
        private const float Tick = 0.05f; // 20 steps a second
        /// <summary>
        /// The model root is scaled by this. At 16 pixels a block and 1.25 world units a block
        /// there are 12.8 pixels to a world unit, which matches BoxTop's heightPx / 16.
        /// </summary>
        private const float Px = 1f / 12.8f; // one pixel of the model

        private const float LowerLag = 0.55f, LowerAmp = 0.85f; // the lower arms' lag and swing behind the upper
        private const float HeadRoll = 4f, StareTilt = 6f;      // the head's resting tilt, and what a long stare adds
        /// <summary>
        /// EyeWorld offsets from the head's pivot along the head's local up by this many model
        /// pixels.
        /// </summary>
        private const float EyePx = 4.5f;                       // eye height above the head's pivot

        /// <summary>
        /// Sizes the skin texture when cube corners are turned into UVs; a 'tex' line in model.txt
        /// replaces the 64 defaults before any cube is built.
        /// </summary>
        private static float texW = 64, texH = 64;

        // ------------------------------------------------------------------
        //  The model: bones with pivots, cubes and eye quads, read from model.txt
        // ------------------------------------------------------------------
        private sealed class BoneDef
        {
            /// <summary>
            /// A Parent of "-", or a name not yet defined, puts the bone under the model root,
            /// because Build resolves parents in file order.
            /// </summary>
            public string Name, Parent;
            public Vector3 Pivot; // in model space
            // offsets from the origin, size, and the texture corner this part draws
            public readonly List<(Vector3 O, Vector3 S, int U0, int V0)> Cubes =
                new List<(Vector3, Vector3, int, int)>();
            public readonly List<Vector4> Eyes = new List<Vector4>(); // xMin,yMin,xMax,yMax
            /// <summary>
            /// Set from each 'eye' line, so when a bone has several eyes the last line's depth is
            /// used for all of them.
            /// </summary>
            public float EyeZ; // the front of the face, in model space
        }
        /// <summary>
        /// Bone transforms by name, filled by Build in file order, so a bone can only hang from one
        /// listed earlier.
        /// </summary>
        private readonly Dictionary<string, Transform> bones = new Dictionary<string, Transform>();
        /// <summary>
        /// Each bone's rotation offset in degrees for the current frame, reset and summed by
        /// Animate. The one-element array lets Add change it in place through the dictionary.
        /// </summary>
        private readonly Dictionary<string, Vector3[]> pose = new Dictionary<string, Vector3[]>();
        /// <summary>
        /// Parsed once and shared by every spawn; LoadModel returns early while both defs and skin
        /// are set.
        /// </summary>
        private static List<BoneDef> defs;
        private static Material skin, eyeMat;
        /// <summary>
        /// The largest cube top seen while parsing. It sizes the capsule, BoxTop and the fallback
        /// eye height.
        /// </summary>
        private static float heightPx; // the top of the model, model space

        /// <summary>
        /// head may stay null if no bone is named "head"; the look, sight and scare code check for
        /// that.
        /// </summary>
        private Transform model, head;

        // ------------------------------------------------------------------
        //  The maze grid it walks, and its distance fields
        // ------------------------------------------------------------------
        private float nextStep = 1f; private static AudioClip[] steps = new AudioClip[0];
        /// <summary>
        /// The cost of entering a cell that has any closed cell in its 3x3 neighbourhood. Flat
        /// cells cost 1, so paths keep off walls wherever a flat route is not three times longer.
        /// </summary>
        private const int EdgeCost = 3; // a cell that backs onto a wall

        /// <summary>
        /// col is open when all four cells from y 1 to 4 are open; walk copies col for every cell
        /// except the outer ring, which stays unwalkable.
        /// </summary>
        private static bool[,] walk, col; // walkable / open
        /// <summary>
        /// The cost of stepping into each cell, indexed x * N + z like every flat grid array here.
        /// </summary>
        private static byte[] cost;

        /// <summary>
        /// The maze root the grid was built for; a different root makes BuildWalk rebuild
        /// everything.
        /// </summary>
        private static Transform walkFor;
        /// <summary>
        /// The grid's side, set to 101 by BuildWalk; cell (x, z) is index x * N + z.
        /// </summary>
        private static int N;
        /// <summary>
        /// The four axis neighbours used by Bfs and GoalOf: +x, -x, +z, -z.
        /// </summary>
        private static readonly int[] DX = { 1, -1, 0, 0 }, DZ = { 0, 0, 1, -1 };
        private static bool playerBlocks; // the player's cells, minus the thing's own box
        /// <summary>
        /// The player's box in grid units, which Clip uses to stop a move at its faces.
        /// </summary>
        private static Vector3 pLo, pHi;
        /// <summary>
        /// Inclusive cell ranges of the player's box (p) and of the thing's own footprint (s).
        /// </summary>
        private static int pX0, pX1, pZ0, pZ1, sX0, sX1, sZ0, sZ1;
        /// <summary>
        /// A packed key of those ranges. When it changes, the field is marked stale and the cached
        /// goal is forgotten, so paths are rebuilt around the player's new cells.
        /// </summary>
        private static int playerKey = -1;
        /// <summary>
        /// Reusable queues for Bfs, reallocated only when N * N changes.
        /// </summary>
        private static int[][] buckets;
        private static readonly int[] bucketLen = new int[4];

        // the field the thing is walking on, and whether the player's cells
        // have changed under it since it was made
        private int[] field;                  // distance from a cell to the goal; -1 not walkable
        private bool fieldStale;
        /// <summary>
        /// Wander's buffer for the search from its own cell, kept apart from field so the path it
        /// walks on is not overwritten.
        /// </summary>
        private int[] scratch;

        /// <summary>
        /// fieldGoal is the cell field was last built for. goalFrom is the player cell goalCell was
        /// resolved from; int.MinValue forces a fresh lookup.
        /// </summary>
        private Vector2Int goalCell, fieldGoal = new Vector2Int(-1, -1), goalFrom = new Vector2Int(int.MinValue, 0);
        /// <summary>
        /// Whether GoalOf found a walkable cell for the current target.
        /// </summary>
        private bool goalOk;
        /// <summary>
        /// The cells down the field from the first step, rebuilt by AimFor each time it runs.
        /// </summary>
        private readonly List<Vector2Int> chain = new List<Vector2Int>();
        /// <summary>
        /// The world point steered at this tick; null means it stands still.
        /// </summary>
        private Vector3? aimAt;
        /// <summary>
        /// True while Wander has picked a goal and is walking to it.
        /// </summary>
        private bool wandering;

        /// <summary>
        /// Half the body's footprint in grid units. It is also reused as a plain fraction in
        /// BodyTick, the scare's timings and the halo offsets.
        /// </summary>
        private const float HalfWidth = 0.3f;
        private const float RoomHalf = 0.36f; // the half-width a corridor must leave it
        /// <summary>
        /// A fraction reused by AimFor's distance test, the scare's partial upper-arm reach and the
        /// lantern glow's start.
        /// </summary>
        private const float UpperReady = 0.35f;
        private bool bumped;                  // the player's body stopped a sideways step
        /// <summary>
        /// Until this time it looks at the player's body instead of its way.
        /// </summary>
        private float bumpLookUntil;
        private float lastMoved;              // the last tick's move, in blocks
        private float stuckFor;               // time a wander goal has not been getting closer
        /// <summary>
        /// Scales a spasm's peak in degrees into a velocity kick on a spring.
        /// </summary>
        private const float Kick = 53f;

        // ------------------------------------------------------------------
        //  The walk
        // ------------------------------------------------------------------
        private State state = State.Wander;
        /// <summary>
        /// clock holds frame time left over below one tick and is the interpolation fraction; seed
        /// offsets its noise and sway so two spawns differ.
        /// </summary>
        private float clock, seed;
        /// <summary>
        /// Positions at the last two ticks; the model is drawn between them.
        /// </summary>
        private Vector3 pos, prevPos;
        private float bodyYaw, prevBodyYaw;
        /// <summary>
        /// Eased each tick toward the speed the state asked for, in blocks a second.
        /// </summary>
        private float speedNow;
        /// <summary>
        /// limbPos is the walk cycle's phase, limbAmt its strength from 0 to 1, and stepDist the
        /// distance counted for footstep sounds.
        /// </summary>
        private float limbPos, limbAmt, prevLimbAmt, stepDist;
        /// <summary>
        /// glanceAt is when the next glance starts or ends; glanceBase is the yaw it glances around
        /// while standing.
        /// </summary>
        private float pauseUntil, glanceAt, glanceYaw, glancePitch, glanceBase;
        private bool wasGoing;
        /// <summary>
        /// observe is the time left in Observe, timer the time left in Verify, and lost how long it
        /// has lacked sight or progress.
        /// </summary>
        private float observe, timer, lost;
        /// <summary>
        /// staring marks the watching states; sees is this tick's sight test; chaseLook keeps the
        /// head on a player it sees while chasing or hunting.
        /// </summary>
        private bool staring, sees, chaseLook;
        /// <summary>
        /// stareT counts how long it has been in a watching state; lookW blends the head between
        /// body space and model space.
        /// </summary>
        private float stareT, lookW;
        private Vector3 lookAt;
        /// <summary>
        /// With 11 slots, the slot about to be overwritten holds the position from ten ticks (half
        /// a second) before the newest.
        /// </summary>
        private readonly Vector3[] trail = new Vector3[11]; // the player's last ten ticks
        private int trailAt, trailCount;
        private float velY;
        /// <summary>
        /// Set by Move when a downward step was cut short by a block.
        /// </summary>
        private bool onGround;
        private const float Eps = 0.001f;

        /// <summary>
        /// Its own view angles, sprung toward tYaw and tPitch by MouseLook.
        /// </summary>
        private float viewYaw, viewPitch, viewYawVel, viewPitchVel;
        private float tYaw, tPitch;
        /// <summary>
        /// The keys it holds: forward and strafe, each -1, 0 or 1. keysAt holds back the next
        /// change, like a player's reaction time.
        /// </summary>
        private int keyF, keyS;
        private float keysAt;
        /// <summary>
        /// Three springs per bone, one for each of the x, y and z angles, driven by the spasms.
        /// </summary>
        private readonly Dictionary<string, Spring[]> twitch = new Dictionary<string, Spring[]>();
        /// <summary>
        /// Delayed kicks (echoes and head-to-body carries) waiting for their time.
        /// </summary>
        private readonly List<(float At, string P, int A, float Amp)> pending = new List<(float, string, int, float)>();
        private readonly List<(string P, int A, float From, float Till, float Hz, float Amp, float Phase)> tremors
            = new List<(string, int, float, float, float, float, float)>();
        /// <summary>
        /// Next is when the next spasm fires, Depth scales every kick, and Tail divides the mean
        /// gap between spasms.
        /// </summary>
        private (float Next, float Depth, float Tail) sp = (0f, 1f, 1f);
        /// <summary>
        /// 1 while it moves about, eased to 0 in the watching states; it fades the idle arm sway
        /// and the wobble of its view.
        /// </summary>
        private float live = 1f;
        /// <summary>
        /// The side the head tilts to, picked at random each time a watching spell starts.
        /// </summary>
        private float tiltSign = 1f;
        private readonly List<Transform> halos = new List<Transform>();
        private readonly List<Renderer> eyeRs = new List<Renderer>();
        /// <summary>
        /// Index of the lightmap FaceGlow adds, or -1 until then.
        /// </summary>
        private int glowIndex = -1;

        /// <summary>
        /// While this is set, Update stops ticking and calls ScarePose instead.
        /// </summary>
        internal MazeScare scare;

        /// <summary>
        /// The laugh played last, so Laugh can avoid playing it twice in a row.
        /// </summary>
        private int lastLaugh = -1;

        // ---- tuning ----
        internal static float WanderSpeed = 4.317f;
        internal static float StalkSpeed = 0.8f;
        internal static float ChaseSpeed = 5.612f;
        internal static float HuntSpeed = 4.317f;
        internal static float FovHalf = 70f;        // to each side of where it is looking
        /// <summary>
        /// Seconds of Observe, counted down a tick at a time. What is left carries over if Observe
        /// is entered again before it runs out.
        /// </summary>
        internal static float ObservePoints = 5f;
        /// <summary>
        /// Seconds it stands in Verify before going back to wandering.
        /// </summary>
        internal static float VerifyTime = 3f;
        internal static float StalkLostFor = 4f;    // out of sight before it gives up the stalk
        internal static float HuntGiveUp = 4f;      // no progress for this long, and it goes back to wandering
        /// <summary>
        /// Also the reach within which CanTake lets it seize the player.
        /// </summary>
        internal static float ChaseStop = 1.6f;
        internal static float StalkStop = 3f;       // held this far off while it watches
        internal static float HuntStop = 2.5f;
        internal static float MoveForgiven = 0.375f; // how far the player may drift and still count as still
        internal static float StepVolume = 0.75f;
        /// <summary>
        /// Hearing ranges are passed to HerobrineFX.PlayNear together with the volumes.
        /// </summary>
        internal static float StepHearing = 4f;
        internal static float LaughVolume = 1f;
        internal static float LaughHearing = 8f;

        /// <summary>
        /// Wander roams; Stalk creeps toward a lit player; Observe stares for a while; Chase runs
        /// at a seen player; Hunt walks to where the player is without sight; Verify stares at a
        /// still player it found while hunting.
        /// </summary>
        internal enum State { Wander, Stalk, Observe, Chase, Hunt, Verify }

        /// <summary>
        /// Filled by LoadScareNow, which clears it first.
        /// </summary>
        internal static readonly List<AudioClip> PantClips = new List<AudioClip>();

        // ------------------------------------------------------------------
        // loading - everything it needs is in one directory
        // ------------------------------------------------------------------
        private static string Dir { get { return System.IO.Path.Combine(Maze.Dir, "thing"); } }

        /// <summary>
        /// Parses model.txt a line at a time: 'tex w h', 'bone name parent px py pz', 'cube bone ox
        /// oy oz sx sy sz u v' and 'eye bone x0 y0 x1 y1 z'. Cube and eye lines look their bone up
        /// by name, so they must come after it.
        /// </summary>
        private static bool LoadModel()
        {
            // Already loaded: later spawns reuse the parsed bones and the material.
            if (defs != null && skin != null) return true;
            string file = System.IO.Path.Combine(Dir, "model.txt");
            Texture2D sk = MinerPickaxe.Load(System.IO.Path.Combine(Dir, "skin.png"));
            if (!System.IO.File.Exists(file) || sk == null) { Plugin.Log.LogWarning("[thing] model or skin missing in " + Dir); return false; }

            List<BoneDef> ds = new List<BoneDef>();
            Dictionary<string, BoneDef> byName = new Dictionary<string, BoneDef>();
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            // Numbers are read with the invariant culture, so '.' decimals parse the same on any
            // system locale.
            System.Func<string, float> f = (s) => float.Parse(s, ci);
            foreach (string raw in System.IO.File.ReadAllLines(file))
            {
                // Fields are split on single spaces; lines with fewer than two fields, such as
                // blank ones, are skipped.
                string[] t = raw.Trim().Split(' ');
                if (t.Length < 2) continue;
                if (t[0] == "tex") { texW = f(t[1]); texH = f(t[2]); continue; }
                if (t[0] == "bone")
                {
                    BoneDef d = new BoneDef { Name = t[1], Parent = t[2], Pivot = new Vector3(f(t[3]), f(t[4]), f(t[5])) };
                    ds.Add(d); byName[d.Name] = d; continue;
                }
                if (t[0] == "cube")
                {
                    Vector3 o = new Vector3(f(t[2]), f(t[3]), f(t[4])), s = new Vector3(f(t[5]), f(t[6]), f(t[7]));
                    byName[t[1]].Cubes.Add((o, s, int.Parse(t[8]), int.Parse(t[9])));
                    // The top of the model is the highest cube top, o.y + s.y.
                    heightPx = Mathf.Max(heightPx, o.y + s.y);
                    continue;
                }
                if (t[0] == "eye") { byName[t[1]].Eyes.Add(new Vector4(f(t[2]), f(t[3]), f(t[4]), f(t[5]))); byName[t[1]].EyeZ = f(t[6]); }
            }
            // Point filtering keeps the skin's pixels sharp.
            sk.filterMode = FilterMode.Point;
            // Based on MCItems.WorldMat when it exists, otherwise on a new Standard material;
            // either way the skin texture replaces its main texture.
            skin = new Material(MCItems.WorldMat != null ? MCItems.WorldMat : new Material(Shader.Find("Standard")))
            { name = "MazeThing", mainTexture = sk };
            skin.mainTextureScale = Vector2.one; skin.mainTextureOffset = Vector2.zero;
            // A white tint so the skin shows in its own colours.
            if (skin.HasProperty("_Color")) skin.color = Color.white;
            eyeMat = Herobrine.EyeMat();
            defs = ds; return true;
        }

        /// <summary>
        /// Set once the loads start, so they are requested only once per session.
        /// </summary>
        private static bool laughsLoading;
        private static AudioClip[] laughs = new AudioClip[0];

        /// <summary>
        /// Starts both loads on the plugin's object; they finish over later frames, and until then
        /// the laugh and step arrays stay empty.
        /// </summary>
        private static void LoadLaughs()
        {
            if (laughsLoading || Plugin.Instance == null) return;
            laughsLoading = true;
            Plugin.Instance.StartCoroutine(LoadSet("laugh", 3, c => laughs = c));
            Plugin.Instance.StartCoroutine(LoadSet("step", 6, c => steps = c));
        }

        /// <summary>
        /// Loads name1.wav to name{n}.wav one after another, skipping missing files and failed
        /// requests. It hands every clip that loaded to done at the end, so a set can be shorter
        /// than n.
        /// </summary>
        private static System.Collections.IEnumerator LoadSet(string name, int n, System.Action<AudioClip[]> done)
        {
            List<AudioClip> l = new List<AudioClip>();
            for (int i = 1; i <= n; i++)
            {
                string path = System.IO.Path.Combine(Dir, name + i + ".wav");
                if (!System.IO.File.Exists(path)) continue;
                using (var req = UnityWebRequestMultimedia.GetAudioClip("file://" + path, AudioType.WAV))
                {
                    yield return req.SendWebRequest();
                    if (req.result == UnityWebRequest.Result.Success) l.Add(HnrClip.Named(req));
                }
            }
            done(l.ToArray());
        }

        // model space onto the game's: the z axis flipped
        private static Vector3 Map(Vector3 v) { return new Vector3(v.x, v.y, -v.z); }

        // Each bone sits at its pivot, relative to its parent's; its cubes are
        // built into one mesh around that pivot.
        private void Build()
        {
            // The model root under this object holds every bone. Each bone's local position is its
            // pivot minus its parent's pivot, so the parent chain adds up to the model-space
            // pivot.
            model = new GameObject("Model").transform;
            model.SetParent(transform, false);
            // Model units become world units here: a pivot 24 units up at the root sits 24 / 12.8
            // = 1.875 world units up.
            model.localScale = Vector3.one * Px;
            Dictionary<string, Vector3> parentPivot = new Dictionary<string, Vector3>();
            foreach (BoneDef d in defs)
            {
                GameObject bone = new GameObject(d.Name) { layer = gameObject.layer };
                // Root bones and bones with an unknown or later parent hang from the model root.
                Transform parent = d.Parent == "-" || !bones.ContainsKey(d.Parent) ? model : bones[d.Parent];
                bone.transform.SetParent(parent, false);
                Vector3 pp = parent == model ? Vector3.zero : parentPivot[d.Parent];
                // For example, with a parent pivot of (0,24,0) and a child pivot of (5,22,0), the
                // child sits at (5,-2,0) from its parent before scaling.
                bone.transform.localPosition = Map(d.Pivot - pp);
                parentPivot[d.Name] = d.Pivot; bones[d.Name] = bone.transform;
                // Every bone gets a pose slot, including bones with no cubes.
                pose[d.Name] = new[] { Vector3.zero };
                if (d.Cubes.Count > 0)
                {
                    var verts = new List<Vector3>(); var uvs = new List<Vector2>(); var ix = new List<int>();
                    foreach (var c in d.Cubes)
                    {
                        // Cube corners relative to the pivot, with z mirrored: the model's span
                        // from O.z to O.z + S.z becomes pivot.z - O.z - S.z onward.
                        Vector3 o = new Vector3(c.O.x - d.Pivot.x, c.O.y - d.Pivot.y, d.Pivot.z - c.O.z - c.S.z);
                        // Appends each cube's vertices, UVs and indices into the shared lists, so
                        // a bone draws as one mesh.
                        Herobrine.Box(verts, uvs, ix, o, c.S, c.U0, c.V0, texW, texH);
                    }
                    Mesh mesh = new Mesh { name = "MazeThing_" + d.Name };
                    mesh.SetVertices(verts); mesh.SetUVs(0, uvs); mesh.SetTriangles(ix, 0);
                    mesh.RecalculateNormals(); mesh.RecalculateBounds();
                    bone.AddComponent<MeshFilter>().sharedMesh = mesh;
                    bone.AddComponent<MeshRenderer>().sharedMaterial = skin;
                }
                foreach (Vector4 e in d.Eyes)
                {
                    // Each eye is a quad the size of its rect, without a collider, so it neither
                    // blocks nor catches rays.
                    var eye = GameObject.CreatePrimitive(PrimitiveType.Quad);
                    Object.Destroy(eye.GetComponent<Collider>()); eye.name = "Eye";
                    eye.layer = gameObject.layer;
                    eye.transform.SetParent(bone.transform, false);
                    // Centred on the eye rect and pushed 0.02 model units out past the face so it
                    // does not flicker against the skin.
                    eye.transform.localPosition = new Vector3((e.x + e.z) / 2f - d.Pivot.x, (e.y + e.w) / 2f - d.Pivot.y,
                        d.Pivot.z - d.EyeZ + 0.02f);
                    // Turned half round to face out from the mirrored front.
                    eye.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
                    eye.transform.localScale = new Vector3(e.z - e.x, e.w - e.y, 1f);
                    eye.GetComponent<Renderer>().sharedMaterial = eyeMat;
                }
            }
            // The head drives the look, sight and scare; null leaves those parts working from the
            // body.
            bones.TryGetValue("head", out head);
            // The radius 0.375 equals HalfWidth (0.3 blocks) times 1.25 world units a block, and
            // the capsule rises from the feet to the model's top.
            var cc = gameObject.AddComponent<CapsuleCollider>();
            cc.radius = 0.375f; cc.height = heightPx * Px; cc.center = Vector3.up * (heightPx * Px / 2f);
            // Kinematic with no gravity: the code moves it by setting its position, and physics
            // never pushes it.
            var rb = gameObject.AddComponent<Rigidbody>(); rb.isKinematic = true; rb.useGravity = false;
        }

        // ------------------------------------------------------------------
        internal static MazeThing SpawnAtCursor()
        {
            // Refuses outside the maze and while one already exists, logging the reason to the
            // console.
            if (!Maze.Inside) { CommandConsole.Log("It only walks the MAZE."); return null; }
            if (Instance != null) { CommandConsole.Log("It is already here."); return null; }
            Camera cam = Camera.main;
            // Needs a camera to aim from and a loaded model; otherwise it returns null without a
            // message.
            if (cam == null || !LoadModel()) return null;
            // These loads run in the background, so sounds may be missing for its first moments.
            LoadLaughs(); LoadScare();
            BuildWalk();
            // The default spot is 4 units ahead of the camera when the ray hits nothing.
            Vector3 aim = cam.transform.position + cam.transform.forward * 4f;
            ENT_Player pl = ENT_Player.playerObject;
            // The mask leaves out the player's own layer and layer 2, Unity's Ignore Raycast
            // layer.
            int lay = ~((pl != null ? 1 << pl.gameObject.layer : 0) | (1 << 2));
            RaycastHit hit;
            // A hit point is pulled back toward the camera by HalfWidth so the spot is not inside
            // the surface it hit.
            if (Physics.Raycast(cam.transform.position, cam.transform.forward, out hit, 200f, lay,
                QueryTriggerInteraction.Ignore)) aim = hit.point - cam.transform.forward * HalfWidth;
            Vector2Int c;
            // Only a walkable cell within 3 rings that can be seen from the spot will do.
            if (!NearestWalk(aim, out c)) { CommandConsole.Log("No room for it there."); return null; }
            float yaw = 0f;
            // It starts turned toward the player, using yaw measured from +z toward +x.
            if (pl != null) { Vector3 d = pl.transform.position - Feet(c); yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg; }
            return Create(c, yaw);
        }

        private static MazeThing Create(Vector2Int c, float yaw)
        {
            // Stands on the floor at the centre of the cell.
            Vector3 wpos = Feet(c);
            GameObject go = new GameObject("HNR_" + nameof(MazeThing));
            // Parented to the maze root while keeping its world position.
            go.transform.SetParent(Maze.Root, true);
            go.transform.position = wpos;
            // AddComponent runs Awake at once, so the model is built and Instance is set before
            // the lines below.
            MazeThing t = go.AddComponent<MazeThing>();
            // Setting the previous values equal keeps the first frame from interpolating from the
            // origin.
            t.pos = t.prevPos = wpos; t.bodyYaw = t.prevBodyYaw = yaw;
            // Its view and glance base start along its body.
            t.viewYaw = t.tYaw = t.glanceBase = yaw;
            Maze.Light(go);
            Plugin.Log.LogInfo("[thing] here, at " + c);
            return t;
        }

        // Somewhere about half the maze's longest walk away from the given point.
        internal static MazeThing SpawnFar(Vector3 from)
        {
            // Any failure here is logged and gives no spawn, so the caller is not interrupted.
            try
            {
                if (!Maze.Inside || Instance != null || !LoadModel()) return null;
                LoadLaughs(); LoadScare(); BuildWalk();
                Vector3 g = Maze.ToGrid(from);
                var here = new Vector2Int(Mathf.FloorToInt(g.x), Mathf.FloorToInt(g.z));
                // When the player's cell is not walkable, the nearest visible walkable cell within
                // 3 rings is used instead; with none, there is no spawn.
                if (!Walk(here.x, here.y) && !NearestWalk(from, out here)) return null;
                // A fresh array, so this search does not disturb any creature's field.
                int[] dist = Bfs(here, new int[N * N]);
                int far = 0;
                foreach (int d in dist) far = Mathf.Max(far, d);
                // For a longest walk of 80, mid is 40 and slack is max(3, 4) = 4, so cells costing
                // 36 to 44 qualify.
                int mid = far / 2, slack = Mathf.Max(3, far / 20);
                var ring = new List<int>();
                for (int i = 0; i < dist.Length; i++)
                    if (dist[i] >= 0 && Mathf.Abs(dist[i] - mid) <= slack) ring.Add(i);
                if (ring.Count == 0) return null;
                // Picked uniformly from the ring; a cell index splits back into x = i / N and z =
                // i % N.
                int pick = ring[Random.Range(0, ring.Count)];
                var c = new Vector2Int(pick / N, pick % N);
                Plugin.Log.LogInfo("[thing] waiting " + dist[pick] + " of " + far + " blocks' walk from the way in");
                // Faces a random way.
                return Create(c, Random.Range(0f, 360f));
            }
            catch (System.Exception ex) { Plugin.Log.LogError("[thing] spawn far: " + ex); return null; }
        }

        /// <summary>
        /// Ignored during a scare; Enter does nothing if it is already hunting.
        /// </summary>
        internal void Summon() { if (scare == null) Enter(State.Hunt); }

        /// <summary>
        /// The first spasm is held back 1.5 seconds after spawning.
        /// </summary>
        private void Awake() { Instance = this; seed = Random.Range(0f, 1000f); Build(); foreach (string nm in bones.Keys) twitch[nm] = new[] { new Spring(), new Spring(), new Spring() }; sp.Next = Time.time + 1.5f; }
        /// <summary>
        /// Clears Instance only if it still points here, so a newer spawn's pointer stays intact.
        /// </summary>
        private void OnDestroy() { if (Instance == this) Instance = null; }

        // ------------------------------------------------------------------
        //  The grid
        // ------------------------------------------------------------------
        private static void BuildWalk()
        {
            // The grid is rebuilt only for a new maze root.
            if (walk != null && walkFor == Maze.Root) return;
            walkFor = Maze.Root; N = 101;
            col = new bool[N, N];
            for (int x = 0; x < N; x++) for (int z = 0; z < N; z++)
            {
                bool o = true;
                // A column is open only when all four heights are open; the && in the loop
                // condition stops at the first closed one.
                for (int y = 1; y <= 4 && o; y++) o = Maze.OpenCell(x, y, z);
                col[x, z] = o;
            }
            walk = new bool[N, N]; cost = new byte[N * N];
            // The outer ring is skipped, so its walk stays false and its cost 0.
            for (int x = 1; x < N - 1; x++) for (int z = 1; z < N - 1; z++)
            {
                walk[x, z] = col[x, z];
                bool flat = true;
                // Any closed cell among the nine around it, itself included, makes the cell an
                // edge cell.
                for (int dx = -1; dx <= 1 && flat; dx++) for (int dz = -1; dz <= 1 && flat; dz++)
                    flat = col[x + dx, z + dz];
                cost[x * N + z] = (byte)(flat ? 1 : EdgeCost);
            }
        }

        /// <summary>
        /// Walkable means inside the grid, open and flat enough by BuildWalk, and not under the
        /// player.
        /// </summary>
        private static bool Walk(int x, int z) { return x >= 0 && z >= 0 && x < N && z < N && walk[x, z] && !OnPlayer(x, z); }

        // The player's cell, unless the thing is standing in it.
        private static bool OnPlayer(int x, int z) { return playerBlocks && x >= pX0 && x <= pX1 && z >= pZ0 && z <= pZ1 && (x < sX0 || x > sX1 || z < sZ0 || z > sZ1); }

        /// <summary>
        /// Recomputes the player's blocking box each tick. Only a change in its cells (the packed
        /// key) makes the distance field stale.
        /// </summary>
        private void PlayerBox(ENT_Player pl, bool on)
        {
            int k = -1;
            // When off (chasing, dead or no collider), the player's cells count as free and Clip
            // does not stop at their box.
            playerBlocks = on && pl != null && pl.cCon != null;
            if (playerBlocks)
            {
                // the player's collider in grid units, with a small margin
                Bounds b = pl.cCon.bounds;
                Vector3 c = Maze.ToGrid(b.center);
                // Extents are in world units and are divided by 1.25 to get blocks, plus a 0.05
                // margin: a horizontal extent of 0.5 gives a half-width of 0.45 blocks.
                float h = Mathf.Max(b.extents.x, b.extents.z) / 1.25f + Tick;
                float v = b.extents.y / 1.25f + Tick;
                pLo = new Vector3(c.x - h, c.y - v, c.z - h); pHi = new Vector3(c.x + h, c.y + v, c.z + h);
                pX0 = Mathf.FloorToInt(pLo.x); pX1 = Mathf.FloorToInt(pHi.x);
                pZ0 = Mathf.FloorToInt(pLo.z); pZ1 = Mathf.FloorToInt(pHi.z);
                // Packs the lower corner and the two spans into one int.
                k = ((pX0 * N + pZ0) * 4 + (pX1 - pX0)) * 4 + (pZ1 - pZ0);
                // the thing's own cells, which stay walkable even where they overlap the player's
                Vector3 g = Maze.ToGrid(pos);
                sX0 = Mathf.FloorToInt(g.x - HalfWidth); sX1 = Mathf.FloorToInt(g.x + HalfWidth);
                sZ0 = Mathf.FloorToInt(g.z - HalfWidth); sZ1 = Mathf.FloorToInt(g.z + HalfWidth);
                // Only when its own footprint overlaps the player's is it folded into the key,
                // because OnPlayer frees those cells.
                if (sX1 >= pX0 && sX0 <= pX1 && sZ1 >= pZ0 && sZ0 <= pZ1)
                    k = k * 31 + ((sX0 * N + sZ0) * 4 + (sX1 - sX0)) * 4 + (sZ1 - sZ0);
            }
            // Forcing goalFrom to a value no cell has makes Toward look its goal up again.
            if (k != playerKey) { playerKey = k; fieldStale = true; goalFrom = new Vector2Int(int.MinValue, 0); }
        }


        /// <summary>
        /// Feet are at grid height 1, the maze's floor, at the cell's centre.
        /// </summary>
        private static Vector3 Feet(Vector2Int c) { return Maze.FromGrid(new Vector3(c.x + 0.5f, 1f, c.y + 0.5f)); }

        /// <summary>
        /// Searches square rings of radius 0 to 3 around the point. In the first ring that has any
        /// walkable cell visible from the point, it takes the one whose centre is nearest, and
        /// returns false when none turns up.
        /// </summary>
        private static bool NearestWalk(Vector3 world, out Vector2Int best)
        {
            best = default(Vector2Int);
            Vector3 g = Maze.ToGrid(world); int cx = Mathf.FloorToInt(g.x), cz = Mathf.FloorToInt(g.z);
            float bd = float.MaxValue;
            // The search stops after the first ring that found a cell.
            for (int r = 0; r <= 3 && bd == float.MaxValue; r++)
                for (int x = cx - r; x <= cx + r; x++) for (int z = cz - r; z <= cz + r; z++)
                    if (Mathf.Max(Mathf.Abs(x - cx), Mathf.Abs(z - cz)) == r && Walk(x, z))
                    {
                        float d = new Vector2(x + 0.5f - g.x, z + 0.5f - g.z).sqrMagnitude;
                        // Sight is tested to a point in the cell at the point's height clamped
                        // from 1.5 to 4.5, so a point on the floor or the ceiling still sees into
                        // the cell.
                        Vector3 eye = Maze.FromGrid(new Vector3(x + 0.5f, Mathf.Clamp(g.y, 1.5f, 4.5f), z + 0.5f));
                        if (d < bd && Maze.Clear(world, eye)) { bd = d; best = new Vector2Int(x, z); }
                    }
            return bd < float.MaxValue;
        }

        // What it costs to walk from one cell to every other walkable cell.
        private static int[] Bfs(Vector2Int from, int[] dist)
        {
            // step costs are 1 or EdgeCost, so four rotating buckets keep the
            // cells in order of distance without a heap
            if (buckets == null || buckets[0].Length != N * N)
            {
                // Four buckets because one step costs at most EdgeCost (3), so every queued cell
                // lies within distance di to di + 3.
                buckets = new int[4][];
                for (int i = 0; i < 4; i++) buckets[i] = new int[N * N];
            }
            // -1 marks an unreached or unwalkable cell.
            for (int i = 0; i < dist.Length; i++) dist[i] = -1;
            for (int i = 0; i < 4; i++) bucketLen[i] = 0;
            int start = from.x * N + from.y;
            // A start outside the grid leaves every cell at -1.
            if (start < 0 || start >= dist.Length) return dist;
            dist[start] = 0; buckets[0][bucketLen[0]++] = start;
            // pending counts queued entries still unread; di is the distance being expanded, and
            // bucket di % 4 holds the cells at that distance.
            for (int pending = 1, di = 0; pending > 0; di++)
            {
                int bi = di % 4; int[] b = buckets[bi];
                for (int i = 0; i < bucketLen[bi]; i++)
                {
                    pending--;
                    int at = b[i];
                    // An entry whose cell was later reached more cheaply is stale and is skipped.
                    if (dist[at] != di) continue;
                    int ax = at / N, az = at % N;
                    for (int k = 0; k < 4; k++)
                    {
                        int nx = ax + DX[k], nz = az + DZ[k];
                        int at2 = nx * N + nz;
                        // Walk keeps the search off walls, off the border and off the player's
                        // cells.
                        if (!Walk(nx, nz)) continue;
                        // Cost is charged for the cell entered: from a cell at 5, a flat neighbour
                        // gets 6 and an edge neighbour 8.
                        int nd = di + cost[at2];
                        if (dist[at2] >= 0 && dist[at2] <= nd) continue;
                        dist[at2] = nd; int nb = nd % 4; buckets[nb][bucketLen[nb]++] = at2; pending++;
                    }
                }
                // Emptied before this bucket is reused for distance di + 4.
                bucketLen[bi] = 0;
            }
            return dist;
        }

        // ------------------------------------------------------------------
        // the states
        // ------------------------------------------------------------------
        private void Enter(State s)
        {
            // Entering the current state does nothing: timers and counters keep running.
            if (s == state) return; Plugin.Log.LogInfo("[thing] " + state + " -> " + s);
            // coming into one of the watching states picks the side the head tilts to
            if ((s == State.Stalk || s == State.Observe || s == State.Verify)
                && state != State.Stalk && state != State.Observe && state != State.Verify)
                tiltSign = Random.value < 0.5f ? -1f : 1f;
            // Every change resets lost and drops the wander goal and the current aim.
            state = s; lost = 0f; wandering = false;
            aimAt = null;
            // A new Observe spell gets the full time; one cut short resumes with what it had left.
            if (s == State.Observe && observe <= 0f) observe = ObservePoints;
            if (s == State.Verify) timer = VerifyTime;
            // A fresh wander starts with a short pause before a goal is picked.
            if (s == State.Wander) pauseUntil = Time.time + Random.Range(0.4f, 1.2f);
        }

        // ------------------------------------------------------------------
        //  Tick loop - 20 TPS, interpolated between ticks when drawn.
        // ------------------------------------------------------------------
        private void Update()
        {
            // During a scare the scare's timeline drives everything, and no tick runs.
            if (scare != null) { ScarePose(); return; }
            // While frozen it neither ticks nor animates, and no time builds up.
            if (RhoScene.Frozen) return;
            clock += Time.deltaTime;
            // At most four ticks catch up in one frame.
            for (int guard = 0; clock >= Tick && guard < 4; guard++) { clock -= Tick; StepTick(); }
            // A backlog left after that is dropped: a 0.3 second frame runs four ticks, leaves
            // 0.1, and resets to 0.
            if (clock > Tick) clock = 0f;
            Animate(Time.deltaTime);
        }

        private void StepTick()
        {
            if (scare != null) return;
            // Saved before any early return, so interpolation has current end points.
            prevPos = pos; prevBodyYaw = bodyYaw; prevLimbAmt = limbAmt;
            if (Maze.Root == null) return;
            BuildWalk();
            ENT_Player pl = ENT_Player.playerObject;
            // A missing, dead or god-mode player counts as not there.
            bool dead = pl == null || pl.dead || pl.GetGodMode();
            // the player's cells are kept off its path, except while it chases them
            PlayerBox(pl, pl != null && !pl.dead && state != State.Chase);
            Vector3 at = pl != null ? pl.transform.position : Vector3.zero;
            // Sight and light are tested at the collider's centre and the camera, falling back to
            // a unit above the feet.
            Vector3 centre = pl != null && pl.cCon != null ? pl.cCon.bounds.center : at + Vector3.up;
            Vector3 eyes = pl != null && pl.cam != null ? pl.cam.transform.position : centre;
            if (pl != null)
            {
                trail[trailAt] = at; trailAt = (trailAt + 1) % trail.Length;
                trailCount = Mathf.Min(trailCount + 1, trail.Length);
            }
            // Moved means the player is more than MoveForgiven blocks from where they were ten
            // ticks ago; it stays false until the trail is full.
            bool moved = trailCount == trail.Length && (at - trail[trailAt]).sqrMagnitude > MoveForgiven * MoveForgiven;
            float go = 0f; staring = false;
            // The watching states stand still unless a state below sets an aim.
            if (state == State.Observe || state == State.Verify) aimAt = null;
            if (dead)
            {
                sees = false;
                if (state != State.Wander) Enter(State.Wander);
                go = Wander();
            }
            else
            {
                sees = Sees(centre, eyes);
                bool? litV = null, lookV = null;
                // The light and on-screen tests run at most once a tick, and only when a branch
                // asks for them.
                bool IsLit() { return litV ?? (litV = Lit(centre, eyes)).Value; }
                bool Looked() { return lookV ?? (lookV = LookedAt(pl)).Value; }
                // once the lantern is taken it no longer watches: it chases or hunts
                if (MazeSoul.LanternTaken && (state == State.Wander || state == State.Stalk
                    || state == State.Observe || state == State.Verify))
                    Enter(sees ? State.Chase : State.Hunt);
                switch (state)
                {
                    case State.Wander:
                        // A player seen moving in the dark is chased; one seen in light is
                        // stalked. Either way it laughs first.
                        if (sees && moved && !IsLit()) { Laugh(); Enter(State.Chase); }
                        else if (sees && IsLit()) { Laugh(); Enter(State.Stalk); }
                        else go = Wander();
                        break;
                    case State.Stalk:
                        staring = true;
                        // Being looked at while stalking makes it chase or stand and observe, half
                        // the time each.
                        if (Looked()) Enter(Random.value < 0.5f ? State.Chase : State.Observe);
                        else if (sees && moved && !IsLit()) Enter(State.Chase);
                        else
                        {
                            // lost counts time out of sight and resets whenever it sees the player
                            // again.
                            lost = sees ? 0f : lost + Tick;
                            if (lost > StalkLostFor) Enter(State.Wander);
                            else go = Toward(at, StalkStop, StalkSpeed);
                        }
                        break;
                    case State.Observe:
                        staring = true;
                        observe -= Tick;
                        // When the stare runs out, it charges.
                        if (observe <= 0f) { observe = 0f; Enter(State.Chase); }
                        break;
                    case State.Chase:
                        // It keeps chasing while it can see the player or the player is lit.
                        if (!sees && !IsLit()) Enter(State.Hunt);
                        else if (!dead && CanTake(at)) { Take(pl); return; }
                        else go = Toward(at, ChaseStop, ChaseSpeed);
                        break;
                    case State.Hunt:
                        // A moving or lit player found while hunting is chased; a still one in the
                        // dark is watched in Verify.
                        if (sees) Enter(moved || IsLit() ? State.Chase : State.Verify);
                        else { go = Toward(at, HuntStop, HuntSpeed); lost = go <= 0f ? lost + Tick : 0f;
                            // While the lantern is taken, it never gives the hunt up.
                            if (lost > HuntGiveUp && !MazeSoul.LanternTaken) Enter(State.Wander); }
                        break;
                    case State.Verify:
                        staring = true;
                        timer -= Tick;
                        // Verify ends in a chase if the player moves or is lit, otherwise back to
                        // wandering when the timer runs out.
                        if (sees && (moved || IsLit())) Enter(State.Chase);
                        else if (timer <= 0f) Enter(State.Wander);
                        break;
                }
            }

            // ---- what it is looking at ----
            chaseLook = !dead && sees && (state == State.Chase || state == State.Hunt);
            if (staring || chaseLook) lookAt = eyes;

            // Eases 45% of the way to the wanted speed each tick: from 0 toward 5.612 it reaches
            // about 2.5, then 3.9.
            speedNow += (go - speedNow) * 0.45f;
            if (speedNow < 0.01f) speedNow = 0f;
            Vector3 want = Keys(Steer());
            // With no key held it stops at once.
            if (want.sqrMagnitude < 1e-6f) speedNow = Mathf.Min(speedNow, 0f);
            else if (keyF != 1) speedNow = Mathf.Min(speedNow, WanderSpeed);
            Vector3 before = pos;
            // Speed is in blocks a second and a block is 1.25 world units.
            Move(want * (speedNow * Tick * 1.25f));
            Vector3 step = pos - before; step.y = 0f;
            // Back to blocks for the walk cycle, the sounds and the wander stuck check.
            float moved_ = step.magnitude / 1.25f;
            lastMoved = moved_;
            if (bumped)
            {
                bumped = false;
                // A new bump look starts only if the last one ended over 2 seconds ago, and it
                // lasts 1 to 1.6 seconds.
                if (Time.time > bumpLookUntil + 2f) bumpLookUntil = Time.time + Random.Range(1.0f, 1.6f);
            }
            LookWhere(centre);
            BodyTick(step, moved_);

            // The limb swing eases toward moved * 4, capped at 1: at chase speed a tick covers
            // 0.28 blocks, giving the full 1.
            limbAmt += (Mathf.Min(moved_ * 4f, 1f) - limbAmt) * 0.4f;
            limbPos += limbAmt;
            // Step distance grows by 0.6 per block, so a footstep plays about every 1.67 blocks.
            stepDist += moved_ * 0.6f;
            if (stepDist > nextStep)
            {
                nextStep = stepDist + 1f;
                HerobrineFX.PlayNear(steps, pos, StepVolume, StepHearing, 1f);
            }
        }

        // ---- box movement against the maze's blocks ----
        private static bool Solid(int x, int y, int z) { return !Maze.OpenCell(x, y, z); }
        /// <summary>
        /// A block is also 16 model pixels high.
        /// </summary>
        private float BoxTop { get { return heightPx / 16f; } } // a block is 16 pixels

        /// <summary>
        /// Sweeps the body's box along one grid axis and returns how far it can go, stopping at the
        /// first solid cell the box would enter and at the player's box.
        /// </summary>
        private float Clip(Vector3 g, int axis, float d)
        {
            if (d == 0f) return 0f;
            // The box is HalfWidth to each side and BoxTop tall, standing on g.y.
            Vector3 lo = new Vector3(g.x - HalfWidth, g.y, g.z - HalfWidth);
            Vector3 hi = new Vector3(g.x + HalfWidth, g.y + BoxTop, g.z + HalfWidth);
            int u = (axis + 1) % 3, v = (axis + 2) % 3;
            // Eps keeps a box resting exactly on a cell boundary from counting the cell beyond it.
            int uMin = Mathf.FloorToInt(lo[u] + Eps), uMax = Mathf.FloorToInt(hi[u] - Eps);
            int vMin = Mathf.FloorToInt(lo[v] + Eps), vMax = Mathf.FloorToInt(hi[v] - Eps);
            int first, last;
            // The cells beyond the leading face that the move reaches: with hi.x = 5.3 and d =
            // 0.9, only cell 6 is checked, and if it is solid the move is cut to 0.7.
            if (d > 0f) { first = Mathf.FloorToInt(hi[axis] - Eps) + 1; last = Mathf.FloorToInt(hi[axis] + d - Eps); }
            else { first = Mathf.FloorToInt(lo[axis] + Eps) - 1; last = Mathf.FloorToInt(lo[axis] + d + Eps); }
            // the player's box stops the move at its face, like a wall
            if (playerBlocks && hi[u] > pLo[u] && lo[u] < pHi[u] && hi[v] > pLo[v] && lo[v] < pHi[v])
            {
                float was = d;
                // Only a box that starts wholly on the near side of a player's face is stopped;
                // boxes already overlapping pass, so it cannot get stuck inside the player.
                if (d > 0f && hi[axis] <= pLo[axis] + Eps) d = Mathf.Min(d, Mathf.Max(0f, pLo[axis] - hi[axis]));
                else if (d < 0f && lo[axis] >= pHi[axis] - Eps) d = Mathf.Max(d, Mathf.Min(0f, pHi[axis] - lo[axis]));
                // Only sideways stops count as bumps.
                if (d != was && axis != 1) bumped = true;
                if (d == 0f) return 0f;
                // The cell range is narrowed to the shortened move.
                last = d > 0f ? Mathf.FloorToInt(hi[axis] + d - Eps) : Mathf.FloorToInt(lo[axis] + d + Eps);
            }
            int sign = d > 0f ? 1 : -1;
            Vector3Int cell = new Vector3Int();
            for (int p = first; d > 0f ? p <= last : p >= last; p += sign)
            {
                for (int q = uMin; q <= uMax; q++) for (int r = vMin; r <= vMax; r++)
                {
                    cell[axis] = p; cell[u] = q; cell[v] = r;
                    if (!Solid(cell.x, cell.y, cell.z)) continue;
                    // Stops flush against the first solid cell; cells nearer along the axis are
                    // checked first.
                    return d > 0f ? Mathf.Max(0f, p - hi[axis]) : Mathf.Min(0f, (p + 1) - lo[axis]);
                }
            }
            return d;
        }

        /// <summary>
        /// Moves in grid space: the vertical first, then the larger horizontal axis, then the
        /// smaller, each clipped on its own so it slides along walls.
        /// </summary>
        private void Move(Vector3 worldStep)
        {
            Vector3 g = Maze.ToGrid(pos);
            Vector3 m = Maze.ToGrid(pos + worldStep) - g;
            // Gravity adds -0.08 blocks a tick; on the ground the fall restarts from zero each
            // tick, so it stays pressed to the floor.
            velY = (onGround ? 0f : velY) - 0.08f;
            float down = Clip(g, 1, velY);
            // On the ground when a downward move was cut short.
            onGround = velY < 0f && down > velY;
            // A blocked fall zeroes the velocity; then 0.98 drag applies either way.
            if (down != velY) velY = 0f; velY *= 0.98f;
            g.y += down;
            bool xFirst = Mathf.Abs(m.x) >= Mathf.Abs(m.z);
            for (int k = 0; k < 2; k++)
            {
                int axis = (k == 0) == xFirst ? 0 : 2;
                float b = Clip(g, axis, m[axis]);
                g[axis] += b;
            }
            // The transform follows the tick position; the drawn model is interpolated separately.
            pos = Maze.FromGrid(g);
            transform.position = pos;
        }

        /// <summary>
        /// Without a head it falls back to 92% of the model's height above its feet.
        /// </summary>
        private Vector3 EyeWorld { get { return head != null ? head.TransformPoint(new Vector3(0f, EyePx, 0f)) : pos + Vector3.up * (heightPx * Px * 0.92f); } }

        private bool Sees(Vector3 centre, Vector3 eyes)
        {
            Vector3 from = EyeWorld;
            Vector3 fwd = head != null ? head.forward : transform.forward;
            // A point counts as seen within FovHalf degrees of where the head faces and with a
            // clear line from its eyes.
            System.Func<Vector3, bool> In = (p) => Vector3.Angle(fwd, p - from) <= FovHalf && Maze.Clear(from, p);
            // Either the player's eyes or their body centre will do.
            return In(eyes) || In(centre);
        }

        // Whether the player's camera has it on screen with a clear line of sight.
        private bool LookedAt(ENT_Player pl)
        {
            // Falls back to the main camera; with none at all it counts as not looked at.
            Camera cam = pl.cam != null ? pl.cam : Camera.main; if (cam == null) return false;
            Vector3 from = cam.transform.position;
            System.Func<Vector3, bool> On = (p) =>
            {
                Vector3 v = cam.WorldToViewportPoint(p);
                // In front of the camera, inside the screen plus a 5% margin, and with nothing in
                // between.
                return v.z > 0f && v.x > -0.05f && v.x < 1.05f && v.y > -0.05f && v.y < 1.05f && Maze.Clear(from, p);
            };
            // Its middle or its eyes being on screen both count.
            return On(pos + Vector3.up * (heightPx * Px / 2f)) || On(EyeWorld);
        }

        private static bool Lit(Vector3 centre, Vector3 eyes)
        {
            // Lit by the maze's light level in the body's or the eyes' cell, or by a held torch.
            if (Maze.LightAt(Maze.CellAt(centre)) > 0f || Maze.LightAt(Maze.CellAt(eyes)) > 0f || TorchHand.Held > 0) return true;
            FXManager fx = FXManager.fxMan;
            // The manager's lamp list is private and is read through Harmony; without a manager
            // only the checks above apply.
            List<CL_Lamp> ls = fx != null ? Lights(fx) : null;
            if (ls == null) return false;
            foreach (CL_Lamp l in ls)
            {
                // Inactive, switched-off and "Redstone Light Probe" lamps never light the player.
                if (l == null || !l.isActiveAndEnabled || !l.lampActive || l.gameObject.name == "Redstone Light Probe") continue;
                Color c = l.color;
                // Too dim when intensity times the brightest colour channel is under 0.05.
                if (l.intensity * Mathf.Max(c.r, Mathf.Max(c.g, c.b)) < Tick) continue;
                Vector3 lp = l.transform.position; float r = Mathf.Max(l.range, 0.5f);
                if ((lp - centre).sqrMagnitude > r * r) continue;
                // A lamp within 1.5 units of the eyes lights them without a sight check; any other
                // in range needs a clear line to the body.
                if ((lp - eyes).sqrMagnitude < 2.25f || Maze.Clear(lp, centre)) return true;
            }
            return false;
        }

        /// <summary>
        /// Harmony's field ref reads FXManager's private "lights" field.
        /// </summary>
        private static readonly AccessTools.FieldRef<FXManager, List<CL_Lamp>> Lights = AccessTools.FieldRefAccess<FXManager, List<CL_Lamp>>("lights");

        private float laughUntil;

        /// <summary>
        /// Plays a random laugh at its eyes, never over one still playing.
        /// </summary>
        private void Laugh()
        {
            if (laughs.Length == 0 || Time.time < laughUntil) return;
            int pick = Random.Range(0, laughs.Length);
            // With three clips and a repeat pick, adding 1 or 2 lands on one of the other two.
            if (laughs.Length > 1 && pick == lastLaugh) pick = (pick + 1 + Random.Range(0, laughs.Length - 1)) % laughs.Length;
            lastLaugh = pick;
            // Pitch is 1 plus the difference of two random values times 0.2, so it leans toward 1
            // and stays within 0.8 to 1.2.
            float pitch = (Random.value - Random.value) * 0.2f + 1f;
            HerobrineFX.PlayNear(new[] { laughs[pick] }, EyeWorld, LaughVolume, LaughHearing, pitch);
            // A higher pitch plays the clip faster, so its length is divided by the pitch.
            laughUntil = Time.time + laughs[pick].length / pitch;
        }

        // ---- grid helpers ----
        private static Vector2 G2(Vector3 world) { Vector3 g = Maze.ToGrid(world); return new Vector2(g.x, g.z); }
        /// <summary>
        /// Grid height 1 is the maze's floor.
        /// </summary>
        private static Vector3 W(Vector2 g) { return Maze.FromGrid(new Vector3(g.x, 1f, g.y)); }
        /// <summary>
        /// The centre of a grid cell.
        /// </summary>
        private static Vector2 Mid(Vector2Int c) { return new Vector2(c.x + 0.5f, c.y + 0.5f); }

        /// <summary>
        /// Like Walk, but without walk's flatness and border rules: any open column not under the
        /// player.
        /// </summary>
        private static bool Free(int x, int z)
        {
            return x >= 0 && z >= 0 && x < N && z < N && col[x, z] && !OnPlayer(x, z);
        }

        /// <summary>
        /// The field's cost at a cell, or -1 when there is no field or the cell is not walkable
        /// now.
        /// </summary>
        private int F(int x, int z)
        {
            return field != null && Walk(x, z) ? field[x * N + z] : -1;
        }

        /// <summary>
        /// Rebuilds the field only for a new goal or after the player's cells changed.
        /// </summary>
        private void FieldTo(Vector2Int goal)
        {
            if (goal == fieldGoal && field != null && !fieldStale) return;
            fieldStale = false; fieldGoal = goal;
            if (field == null || field.Length != N * N) field = new int[N * N];
            Bfs(goal, field);
        }

        // Walks the cells a line crosses; false if any of them is not open.
        private static bool Line(Vector2 a, Vector2 b)
        {
            // Steps cell by cell along the segment; tx and tz are how far along it (0 to 1) the
            // next x and z boundaries are crossed.
            Vector2 d = b - a;
            int x = Mathf.FloorToInt(a.x), z = Mathf.FloorToInt(a.y);
            int gx = Mathf.FloorToInt(b.x), gz = Mathf.FloorToInt(b.y);
            int stepX = d.x > 0f ? 1 : -1, stepZ = d.y > 0f ? 1 : -1;
            float tx = d.x == 0f ? float.PositiveInfinity : ((stepX > 0 ? x + 1 - a.x : a.x - x) / Mathf.Abs(d.x));
            float tz = d.y == 0f ? float.PositiveInfinity : ((stepZ > 0 ? z + 1 - a.y : a.y - z) / Mathf.Abs(d.y));
            float dx = d.x == 0f ? float.PositiveInfinity : 1f / Mathf.Abs(d.x);
            float dz = d.y == 0f ? float.PositiveInfinity : 1f / Mathf.Abs(d.y);
            // Capped at 256 cells; a longer line counts as clear.
            for (int guard = 0; guard < 256; guard++)
            {
                if (!Free(x, z)) return false;
                if (x == gx && z == gz) return true;
                // The next crossing lies past the segment's end, so every cell it touches was
                // open.
                if (tx < tz) { if (tx > 1f) return true; x += stepX; tx += dx; }
                else { if (tz > 1f) return true; z += stepZ; tz += dz; }
            }
            return true;
        }

        // A corridor wide enough for the body: the centre line, and the two
        // that run parallel to it at the given half-width.
        private static bool Room(Vector2 a, Vector2 b, float half = RoomHalf)
        {
            // For a segment of zero length, only the start cell has to be open.
            Vector2 d = b - a; if (d.sqrMagnitude < 1e-6f) return Free(Mathf.FloorToInt(a.x), Mathf.FloorToInt(a.y));
            // The side lines are offset along the segment's normal by half on each side.
            Vector2 n = new Vector2(-d.y, d.x).normalized * half;
            return Line(a, b) && Line(a + n, b + n) && Line(a - n, b - n);
        }

        // The walkable cell nearest this point, searched outwards through open cells.
        private static bool GoalOf(Vector3 world, out Vector2Int goal)
        {
            // Returns the player's own cell when it is walkable; otherwise it searches outward
            // through open cells for the nearest walkable one.
            Vector2 g = G2(world);
            goal = new Vector2Int(Mathf.FloorToInt(g.x), Mathf.FloorToInt(g.y));
            if (Walk(goal.x, goal.y)) return true;
            var seen = new HashSet<int>(); var q = new Queue<Vector2Int>();
            // From an open cell only the cell itself is queued; from a closed cell all eight open
            // neighbours are, so the search leaves a wall from any side.
            for (int dx = -1; dx <= 1; dx++) for (int dz = -1; dz <= 1; dz++)
                if ((dx == 0 && dz == 0 || !Free(goal.x, goal.y)) && Free(goal.x + dx, goal.y + dz)
                    && seen.Add((goal.x + dx) * N + goal.y + dz)) q.Enqueue(new Vector2Int(goal.x + dx, goal.y + dz));
            // Stops after 400 cells have been seen, giving no goal.
            while (q.Count > 0 && seen.Count < 400)
            {
                Vector2Int c = q.Dequeue();
                if (Walk(c.x, c.y)) { goal = c; return true; }
                for (int k = 0; k < 4; k++)
                {
                    int nx = c.x + DX[k], nz = c.y + DZ[k];
                    if (Free(nx, nz) && seen.Add(nx * N + nz)) q.Enqueue(new Vector2Int(nx, nz));
                }
            }
            return false;
        }

        private Vector2Int Here()
        {
            // When its own cell is not walkable, as when pressed into an edge cell, the nearest
            // walkable cell is used.
            Vector2 g = G2(pos); var c = new Vector2Int(Mathf.FloorToInt(g.x), Mathf.FloorToInt(g.y));
            Vector2Int near; if (!Walk(c.x, c.y) && GoalOf(pos, out near)) c = near;
            return c;
        }

        // The point to steer at: the target itself when there is room straight
        // to it, else the furthest cell down the field's chain it can reach directly.
        private Vector3? AimFor(Vector3 target, bool straight)
        {
            // Returns the target itself when a corridor RoomHalf wide runs straight to it; else it
            // follows the field downhill and aims at the furthest chain cell it has room to reach.
            Vector2 me = G2(pos);
            if (straight && Room(me, G2(target), RoomHalf)) return target;
            if (field == null) return null;
            int x = Mathf.FloorToInt(me.x), z = Mathf.FloorToInt(me.y);
            // the cheapest walkable cell within a step that it has room to reach
            Vector2Int step = new Vector2Int(-1, -1); int best = int.MaxValue;
            for (int dx = -1; dx <= 1; dx++) for (int dz = -1; dz <= 1; dz++)
            {
                int d = F(x + dx, z + dz);
                if (d >= 0 && d < best && (dx == 0 && dz == 0 || Room(me, Mid(new Vector2Int(x + dx, z + dz)), 0.25f))) { best = d; step = new Vector2Int(x + dx, z + dz); }
            }
            if (step.x < 0) return null;
            chain.Clear(); chain.Add(step);
            // Follows the steepest descent for up to 14 hops, stopping at the goal (cost 0).
            for (int hops = 0; hops < 14 && F(step.x, step.y) > 0; hops++)
            {
                Vector2Int next = step; int at = F(step.x, step.y);
                for (int dx = -1; dx <= 1; dx++) for (int dz = -1; dz <= 1; dz++)
                {
                    if (dx == 0 && dz == 0) continue;
                    // diagonals only where both side cells are walkable
                    if (dx != 0 && dz != 0 && !(F(step.x + dx, step.y) >= 0 && F(step.x, step.y + dz) >= 0)) continue;
                    int d = F(step.x + dx, step.y + dz);
                    if (d >= 0 && d < at) { at = d; next = new Vector2Int(step.x + dx, step.y + dz); }
                }
                // No cheaper neighbour: the chain ends.
                if (next == step) break;
                chain.Add(next);
                step = next;
            }
            // Tries the furthest cells first; the first with a straight corridor wins.
            for (int i = chain.Count - 1; i > 0; i--)
                if (Room(me, Mid(chain[i]))) return W(Mid(chain[i]));
            Vector2 first = Mid(chain[0]);
            // With no shortcut, it aims at the first cell while it is more than 0.35 away, then at
            // the second.
            return W(Vector2.Distance(me, first) > UpperReady || chain.Count < 2 ? first : Mid(chain[1]));
        }

        // Walks towards the target at the given speed, stopping within stopBlocks
        // when it has a clear line of sight.
        private float Toward(Vector3 target, float stopBlocks, float speed)
        {
            // Stores goal, field and aim for this tick and returns the speed to walk at, or 0 when
            // it should stand.
            Vector2 g = G2(target);
            var tgt = new Vector2Int(Mathf.FloorToInt(g.x), Mathf.FloorToInt(g.y));
            // The goal is looked up only when the target's cell changes.
            if (tgt != goalFrom) { goalFrom = tgt; goalOk = GoalOf(target, out goalCell); }
            if (goalOk) FieldTo(goalCell);
            Vector3 dif = target - pos; dif.y = 0f;
            // Stops within stopBlocks on the flat when it can see a point one block above the
            // target.
            if (dif.magnitude / 1.25f <= stopBlocks && Maze.Clear(EyeWorld, target + Vector3.up * 1.25f)) { aimAt = null; return 0f; }
            // With no walkable goal it walks straight at the target if the corridor allows, and
            // otherwise stands.
            aimAt = goalOk ? AimFor(target, true) : (Room(G2(pos), g, RoomHalf) ? (Vector3?)target : null);
            return aimAt.HasValue ? speed : 0f;
        }

        private float Wander()
        {
            // Walking to a goal: gives up when the player stands on it or it is stuck, and pauses
            // on arrival.
            if (wandering)
            {
                if (OnPlayer(fieldGoal.x, fieldGoal.y)) { wandering = false; aimAt = null; return 0f; }
                // Counts time spent moving under 0.02 blocks a tick; after 2 seconds it drops the
                // goal and pauses.
                stuckFor = lastMoved < 0.02f ? stuckFor + Tick : 0f;
                if (stuckFor > 2f)
                { stuckFor = 0f; wandering = false; aimAt = null; pauseUntil = Time.time + Random.Range(0.5f, 1.5f); return 0f; }
                FieldTo(fieldGoal);
                // Arrived within 0.5 units of the goal's centre.
                if (Flat(pos, W(Mid(fieldGoal))) < 0.5f) { wandering = false; aimAt = null; pauseUntil = Time.time + Random.Range(0.5f, 2.5f); return 0f; }
                // Always by the field, never straight, so it follows corridors.
                aimAt = AimFor(W(Mid(fieldGoal)), false);
                return aimAt.HasValue ? WanderSpeed : 0f;
            }
            aimAt = null;
            if (Time.time < pauseUntil) return 0f;
            // Picking a goal: a search from its own cell gives every walkable cell's cost.
            if (scratch == null || scratch.Length != N * N) scratch = new int[N * N];
            int[] dist = Bfs(Here(), scratch);
            var good = new List<int>();
            // Goals cost at least GlowK (12) from here; with none, at least 3.
            for (int i = 0; i < dist.Length; i++) if (dist[i] >= GlowK) good.Add(i);
            if (good.Count == 0) for (int i = 0; i < dist.Length; i++) if (dist[i] >= 3) good.Add(i);
            if (good.Count == 0) return 0f;
            int c = good[Random.Range(0, good.Count)];
            // The new field holds distances to the goal; walking starts on the next tick.
            FieldTo(new Vector2Int(c / N, c % N));
            wandering = true;
            return 0f;
        }

        /// <summary>
        /// Horizontal distance, ignoring height.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b) { return new Vector2(a.x - b.x, a.z - b.z).magnitude; }

        private Vector3 Steer()
        {
            if (!aimAt.HasValue) return Vector3.zero;
            Vector3 w = aimAt.Value - pos; w.y = 0f; float f = w.magnitude;
            // A unit direction toward the aim, or nothing within 0.0625 units, so it does not
            // jitter on the spot.
            return f < 0.0625f ? Vector3.zero : w / f;
        }

        // ------------------------------------------------------------------
        // the look: spring-held spasms and tremors on the bones, a mouse-look
        // of its own underneath, and the body following it
        // ------------------------------------------------------------------
        private static readonly (string N, float R, float Peak, Vector3 Mix, bool Grip)[] Spasms =
        {
            ("right_arm_lower", 18f, 6f, new Vector3(0.6f, 0.1f, 0.3f), true),
            ("left_arm_lower", 18f, 6f, new Vector3(0.6f, 0.1f, 0.3f), true),
            ("right_arm_upper", 14f, 5f, new Vector3(0.6f, 0.1f, 0.3f), true),
            ("left_arm_upper", 14f, 5f, new Vector3(0.6f, 0.1f, 0.3f), true),
            ("head", 12f, 4f, new Vector3(0.35f, 0.35f, 0.3f), true),
            ("right_leg", 7f, 3.5f, new Vector3(0.7f, 0f, 0.3f), false),
            ("left_leg", 7f, 3.5f, new Vector3(0.7f, 0f, 0.3f), false),
            ("body", 3f, 2f, new Vector3(0.5f, 0.2f, 0.3f), false),
        };

        /// <summary>
        /// A damped spring toward 0 with stiffness 1100 and damping 33. That is about half critical
        /// damping (2 * sqrt(1100) = 66), so a kick overshoots and rings at about 5.3 Hz before
        /// settling.
        /// </summary>
        private sealed class Spring
        {
            public float X, V;
            public float Step(float dt)
            {
                // Snaps to rest once both position and velocity are tiny.
                if (V == 0f && X == 0f) return 0f; if (Mathf.Abs(X) < Eps && Mathf.Abs(V) < 0.01f) { X = V = 0f; return 0f; }
                // Sub-steps at up to 240 Hz: a 1/60 second frame takes 4 steps.
                int n = Mathf.Max(1, Mathf.CeilToInt(dt * 240f)); float h = dt / n;
                for (int i = 0; i < n; i++) { V += (1100f * -X - 33f * V) * h; X += V * h; }
                return X;
            }
        }

        private void KickBone(string n, int axis, float peak)
        {
            // Adds to the chosen axis's velocity, so kicks during a swing add up.
            if (twitch.TryGetValue(n, out Spring[] s)) s[axis].V += peak * Kick;
        }

        private void Spasm()
        {
            // Chasing and hunting count as running, which makes leg spasms rarer and rules out
            // tremors.
            bool running = state == State.Chase || state == State.Hunt;
            float depth = sp.Depth;
            // 3% of spasms are a whole-body flinch: torso and head pitch back, all four arm bones
            // forward.
            if (Random.value < 0.03f)
            {
                KickBone("body", 0, -2.4f * depth); KickBone("head", 0, -3f * depth);
                foreach (string nm in new[] { "right_arm_upper", "left_arm_upper", "right_arm_lower", "left_arm_lower" })
                    KickBone(nm, 0, 3.5f * depth);
                return;
            }
            float sum = 0f;
            // Bones are drawn by weight R: idle weights sum to 93, so the head is picked 12 times
            // in 93; running, each leg weighs 2.1.
            foreach (var s in Spasms) sum += s.R * (s.N.EndsWith("_leg") && running ? 0.3f : 1f);
            float roll = Random.value * sum; var pick = Spasms[Spasms.Length - 1];
            foreach (var s in Spasms) { roll -= s.R * (s.N.EndsWith("_leg") && running ? 0.3f : 1f); if (roll <= 0f) { pick = s; break; } }
            // The axis is drawn by the Mix weights: for the arms, x 60%, y 10%, z 30%.
            float wf = Random.value * (pick.Mix.x + pick.Mix.y + pick.Mix.z);
            int axis = wf < pick.Mix.x ? 0 : (wf < pick.Mix.x + pick.Mix.y ? 1 : 2);
            float now = Time.time;
            // Arm and head picks sometimes become a tremor of 0.5 to 1.1 seconds at 8 to 11 Hz
            // instead of a kick.
            if (pick.Grip && !running && Random.value < 0.15f)
            {
                float span = 0.5f + Random.value * 0.6f;
                tremors.Add((pick.N, axis, now, now + span, 8f + Random.value * 3f,
                    (0.7f + Random.value * 0.7f) * depth, Random.value * 6.28f));
                return;
            }
            // The peak is 50% to 130% of the bone's Peak, with a random sign.
            float peak = pick.Peak * (0.5f + Random.value * 0.8f) * depth * (Random.value < 0.5f ? -1f : 1f);
            KickBone(pick.N, axis, peak);
            if (Random.value < 0.3f)
            {
                // A third of kicks echo once or twice, each 0.06 to 0.16 s later at 55% to 80% of
                // the one before.
                float t = 0f, p = peak; int echoes = Random.value < 0.4f ? 2 : 1;
                for (int i = 0; i < echoes; i++)
                {
                    t += 0.06f + Random.value * 0.10f; p *= 0.55f + Random.value * 0.25f;
                    pending.Add((now + t, pick.N, axis, p));
                }
            }
            // Sometimes a head kick carries to the body at a quarter strength, 0.02 s later.
            if (pick.N == "head" && Random.value < 0.15f)
                pending.Add((now + 0.02f, "body", axis, peak * 0.25f));
        }

        private void Add(string bone, float x, float y = 0f, float z = 0f, float w = 1f)
        {
            // Adds weighted degrees to the bone's pose; unknown bones are ignored.
            if (pose.TryGetValue(bone, out Vector3[] o)) o[0] += new Vector3(x, y, z) * w;
        }

        private void Animate(float dt)
        {
            if (model == null) return;
            // How far the frame lies between the last two ticks, 0 to 1.
            float a = Mathf.Clamp01(clock / Tick);
            model.position = Vector3.Lerp(prevPos, pos, a);
            model.rotation = Quaternion.Euler(0f, Mathf.LerpAngle(prevBodyYaw, bodyYaw, a), 0f);

            // All offsets are rebuilt from zero every frame.
            foreach (Vector3[] o in pose.Values) o[0] = Vector3.zero;
            bool live_ = state == State.Stalk || state == State.Observe || state == State.Verify;
            // Fades the idle motion in or out over 0.28 seconds.
            live = Mathf.MoveTowards(live, live_ ? 0f : 1f, dt / 0.28f);
            stareT = live_ ? stareT + dt : 0f;
            bool look = staring || chaseLook;
            lookW = Mathf.MoveTowards(lookW, look ? 1f : 0f, dt / 0.28f);

            MouseLook(dt);

            // legs and arms swing with the walk; the lower arms lag the upper
            float dA = Mathf.Lerp(prevLimbAmt, limbAmt, a);
            // The walk phase is interpolated by taking back the part of the last tick's advance
            // not yet reached.
            float ag = (limbPos - limbAmt * (1f - a)) * 0.6662f;
            // 57.29578 turns radians into degrees; legs swing up to 1.4 rad either way at full
            // stride, opposite each other.
            float swing = Mathf.Cos(ag) * 1.4f * dA * 57.29578f;
            Add("right_leg", +swing); Add("left_leg", -swing);
            float uA = Mathf.Cos(ag + Mathf.PI) * dA * 57.29578f;
            // The lower arms trail the upper by LowerLag radians and swing at LowerAmp of their
            // size.
            float lA = Mathf.Cos(ag + Mathf.PI - LowerLag) * dA * 57.29578f * LowerAmp;
            Add("right_arm_upper", +uA); Add("left_arm_upper", -uA);
            Add("right_arm_lower", +lA); Add("left_arm_lower", -lA);
            // an idle sway of the arms, faded out while it watches
            float t = Time.time * 20f + seed;
            void Bob(string b, float z, float kz, float kx)
            {
                // A small sway, in degrees, on x and z, scaled by live so it stills while
                // watching.
                Add(b, z * Mathf.Sin(t * kx) * Tick * 57.29578f, 0f, z * (Mathf.Cos(t * kz) * Tick + Tick) * 57.29578f, live);
            }
            Bob("right_arm_upper", 1f, 0.09f, 0.067f); Bob("left_arm_upper", -1f, 0.09f, 0.067f);
            Bob("right_arm_lower", 1f, 0.083f, 0.061f); Bob("left_arm_lower", -1f, 0.083f, 0.061f);

            // The tilt grows by up to StareTilt between 1.5 and 4 seconds of watching: at 2.75
            // seconds it is 4 + 3 = 7 degrees.
            float at = HeadRoll + StareTilt * Mathf.SmoothStep(0f, 1f, (stareT - 1.5f) / 2.5f) * (live_ ? 1f : 0f);
            Add("head", 0f, 0f, +at * tiltSign, 1f);

            // the spasms: a Poisson clock over the bones
            if (Time.time >= sp.Next)
            {
                Spasm();
                // The mean gap is 4 seconds when running, 3.4 while watching, 3 otherwise, divided
                // by Tail.
                float mean = (state == State.Chase || state == State.Hunt ? 4f : live_ ? 3.4f : 3f) / sp.Tail;
                // Exponential gaps make the spasms a Poisson process; each gap is held between 0.6
                // and 9 seconds.
                sp.Next = Time.time + Mathf.Clamp(-Mathf.Log(1f - Random.value * 0.999f) * mean, 0.6f, 9f);
            }
            // Runs backwards so removing an entry does not skip the next.
            for (int i = pending.Count - 1; i >= 0; i--)
                if (Time.time >= pending[i].At)
                {
                    var e = pending[i]; pending.RemoveAt(i);
                    KickBone(e.P, e.A, e.Amp);
                }
            foreach (var kv in twitch)
                Add(kv.Key, kv.Value[0].Step(dt), kv.Value[1].Step(dt), kv.Value[2].Step(dt));
            for (int i = tremors.Count - 1; i >= 0; i--)
            {
                var m = tremors[i]; float now = Time.time;
                if (now >= m.Till) { tremors.RemoveAt(i); continue; }
                // A tremor fades in over 0.12 s and out over its last 0.2 s.
                float amp = m.Amp * Mathf.Min(1f, (now - m.From) / 0.12f, (m.Till - now) / 0.2f)
                    * Mathf.Sin(2f * Mathf.PI * m.Hz * (now - m.From) + m.Phase);
                Add(m.P, m.A == 0 ? amp : 0f, m.A == 1 ? amp : 0f, m.A == 2 ? amp : 0f);
            }

            foreach (KeyValuePair<string, Transform> kv in bones)
            {
                Vector3 o = pose[kv.Key][0];
                // x and y are negated to suit the mirrored z axis.
                kv.Value.localRotation = Quaternion.Euler(-o.x, -o.y, o.z);
            }

            // the head follows the view, blended between the body's and the model's space
            if (head != null)
            {
                // The head turns toward its view. With lookW at 1 the view is taken in the head's
                // parent space, so the head turns on its own; at 0 it is taken in the model's
                // space.
                Vector3 fwd = Quaternion.Euler(viewPitch, viewYaw, 0f) * Vector3.forward;
                Vector3 l = head.parent.InverseTransformDirection(fwd);
                Vector3 c = model.InverseTransformDirection(fwd);
                float yaw = Mathf.Lerp(YawOf(c), YawOf(l), lookW), pitch = Mathf.Lerp(PitchOf(c), PitchOf(l), lookW);
                Vector3 o = pose["head"][0];
                // The head's own spasm offsets ride on top of the look.
                head.localRotation = Quaternion.Euler(pitch - o.x, yaw - o.y, o.z);
            }
        }

        /// <summary>
        /// Yaw is held within 75 degrees to either side.
        /// </summary>
        private static float YawOf(Vector3 l) { return Mathf.Clamp(Mathf.Atan2(l.x, l.z) * Mathf.Rad2Deg, -75f, 75f); }
        /// <summary>
        /// Pitch is positive when looking down, held within 80 degrees.
        /// </summary>
        private static float PitchOf(Vector3 l) { return Mathf.Clamp(-Mathf.Atan2(l.y, new Vector2(l.x, l.z).magnitude) * Mathf.Rad2Deg, -80f, 80f); }

        private void MouseLook(float dt)
        {
            // A slow Perlin wobble of up to 1 degree, scaled by live.
            float wantYaw = tYaw + (Mathf.PerlinNoise(seed + Time.time * 0.7f, 3.1f) - 0.5f) * 2f * live;
            float wantPitch = Mathf.Clamp(tPitch + (Mathf.PerlinNoise(7.7f, seed + Time.time * 0.7f) - 0.5f) * 2f * live, -90f, 90f);
            const float h = 0.02f;
            // Fixed 0.02 second sub-steps, with frames over 0.1 second capped.
            for (float left = Mathf.Min(dt, 0.1f); left > 1e-5f; left -= h)
            {
                float s = Mathf.Min(left, h);
                // A stiff spring (230) with damping 25 turns the view, its turn speed held to 600
                // degrees a second.
                viewYawVel += (230f * Mathf.DeltaAngle(viewYaw, wantYaw) - 25f * viewYawVel) * s;
                viewPitchVel += (230f * (wantPitch - viewPitch) - 25f * viewPitchVel) * s;
                viewYawVel = Mathf.Clamp(viewYawVel, -600f, 600f); viewPitchVel = Mathf.Clamp(viewPitchVel, -600f, 600f);
                // Yaw is wrapped to -180..180.
                viewYaw = Mathf.Repeat(viewYaw + viewYawVel * s + 180f, 360f) - 180f;
                viewPitch = Mathf.Clamp(viewPitch + viewPitchVel * s, -90f, 90f);
            }
        }

        /// <summary>
        /// Turns a wanted direction into the keys a player would hold relative to its view and
        /// returns the resulting move direction.
        /// </summary>
        private Vector3 Keys(Vector3 want)
        {
            int f = 0, s = 0;
            if (want.sqrMagnitude > 0.01f)
            {
                float rel = Mathf.DeltaAngle(viewYaw, Mathf.Atan2(want.x, want.z) * Mathf.Rad2Deg);
                float held = Mathf.Atan2(keyS, keyF) * Mathf.Rad2Deg;
                // Keeps the held keys while their direction is within 32 degrees of the wanted
                // one.
                if ((keyF != 0 || keyS != 0) && Mathf.Abs(Mathf.DeltaAngle(rel, held)) < 32f) { f = keyF; s = keyS; }
                else { float snap = Mathf.Round(rel / 45f) * 45f * Mathf.Deg2Rad; f = Mathf.RoundToInt(Mathf.Cos(snap)); s = Mathf.RoundToInt(Mathf.Sin(snap)); }
            }
            // A key change waits until 0.05 to 0.12 seconds after the last one.
            if ((f != keyF || s != keyS) && Time.time >= keysAt) { keyF = f; keyS = s; keysAt = Time.time + Random.Range(Tick, 0.12f); }
            float r = viewYaw * Mathf.Deg2Rad;
            Vector3 ahead = new Vector3(Mathf.Sin(r), 0f, Mathf.Cos(r)), right = new Vector3(ahead.z, 0f, -ahead.x);
            Vector3 m = ahead * keyF + right * keyS;
            // Diagonals are normalised, so they are not faster.
            return m.sqrMagnitude > 1f ? m.normalized : m;
        }

        private void BodyTick(Vector3 step, float moved)
        {
            float want = bodyYaw;
            // It turns only for moves of over 0.05 blocks a tick.
            if (moved > Tick)
            {
                float go = Mathf.Atan2(step.x, step.z) * Mathf.Rad2Deg;
                // When the move points more than 95 degrees off its view, the body faces the other
                // way and walks backwards.
                want = Mathf.Abs(Mathf.DeltaAngle(viewYaw, go)) > 95f ? go + 180f : go;
            }
            // Turns 30% of the remaining angle each tick.
            bodyYaw += Mathf.DeltaAngle(bodyYaw, want) * HalfWidth;
            float lag = Mathf.DeltaAngle(bodyYaw, viewYaw);
            // The body never lags the view by more than 50 degrees.
            if (Mathf.Abs(lag) > 50f) bodyYaw += lag - Mathf.Sign(lag) * 50f;
        }

        // Where it is looking: at the player while it stares or chases, at the
        // player's body after a bump, along its way with side glances while it
        // walks, and at random glances while it stands.
        private void LookWhere(Vector3 climber)
        {
            // A bump look lasts until bumpLookUntil.
            bool stuck = Time.time < bumpLookUntil;
            if ((staring || chaseLook) || stuck)
            {
                // Stares and chases look at the player's eyes, set in StepTick; a bump looks at
                // their body centre.
                Vector3 to = (staring || chaseLook ? lookAt : climber) - EyeWorld;
                tYaw = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
                tPitch = -Mathf.Atan2(to.y, new Vector2(to.x, to.z).magnitude) * Mathf.Rad2Deg;
                glanceYaw = 0f; glanceAt = Time.time + Random.Range(1f, 3f);
                wasGoing = true;
                return;
            }
            bool going = aimAt.HasValue && speedNow > 0f;
            // Starting or stopping a walk resets the glances and records the current yaw as the
            // base.
            if (going != wasGoing)
            {
                wasGoing = going;
                glanceYaw = 0f; glancePitch = 0f; glanceBase = viewYaw;
                glanceAt = Time.time + Random.Range(0.4f, 1.2f);
            }
            if (going)
            {
                Vector3 way = aimAt.Value - pos; way.y = 0f;
                float to = way.sqrMagnitude > 1e-6f ? Mathf.Atan2(way.x, way.z) * Mathf.Rad2Deg : viewYaw;
                if (Time.time >= glanceAt)
                {
                    // Glances alternate: a glance ends and a straight look follows, 0.8 to 2
                    // seconds while hunting, 2.5 to 6 otherwise.
                    if (glanceYaw != 0f)
                    { glanceYaw = 0f; glanceAt = Time.time + (state == State.Hunt ? Random.Range(0.8f, 2.0f) : Random.Range(2.5f, 6f)); }
                    else
                    {
                        // A glance of 30 to 60 degrees toward the open side, lasting 0.5 to 1.2
                        // seconds.
                        glanceYaw = Side(to) * Random.Range(30f, 60f);
                        glancePitch = Random.Range(-8f, 12f);
                        glanceAt = Time.time + Random.Range(0.5f, 1.2f);
                    }
                }
                tYaw = to + glanceYaw;
                // Noise from about -4 to +10 degrees keeps it looking a little down most of the
                // time.
                tPitch = (glanceYaw != 0f ? glancePitch : 0f) + (Mathf.PerlinNoise(seed, Time.time * 0.3f) - 0.3f) * 14f;
            }
            else
            {
                // Standing still, it glances up to 110 degrees either way around where it stopped.
                if (Time.time >= glanceAt)
                {
                    glanceAt = Time.time + Random.Range(0.8f, 2.2f);
                    glanceYaw = Random.Range(-110f, 110f);
                    glancePitch = Random.Range(-15f, 25f);
                }
                tYaw = glanceBase + glanceYaw;
                tPitch = glancePitch;
            }
        }

        // The side to glance to while walking: towards the open side if only
        // one is open, otherwise a coin flip.
        private int Side(float way)
        {
            // Tests the cells 2 units to each side of its way and returns +1 when only the side at
            // pos + perp is open; a positive result turns the glance that way.
            float a = way * Mathf.Deg2Rad;
            Vector3 perp = new Vector3(Mathf.Cos(a), 0f, -Mathf.Sin(a)) * 2f;
            Vector3Int l = Maze.CellAt(pos + perp), r = Maze.CellAt(pos - perp);
            bool lf = Free(l.x, l.z), rf = Free(r.x, r.z);
            if (lf != rf) return lf ? 1 : -1;
            return Random.value < 0.5f ? -1 : 1;
        }

        internal static AudioClip ScareClip { get { return scareClip; } }
        internal static AudioClip ScareLoop { get { return scareLoop; } } // the last tick of the scare sound
        internal static AudioClip FallClip { get { return fallClip; } }

        private static AudioClip scareClip, scareLoop, fallClip; // "jumpscare.wav"; "fallbig1.wav"
        private static float[] scareEnv; // the scare sound's loudness, EnvRate values a second, peak 1
        /// <summary>
        /// Envelope values per second: one window per 20 ms.
        /// </summary>
        private const int EnvRate = 50;
        /// <summary>
        /// Set once the load starts, so it runs once per session.
        /// </summary>
        private static bool scareLoading;
        /// <summary>
        /// Adds the console command after the game registers its own.
        /// </summary>
        [HarmonyPatch(typeof(CL_GameManager), "InitializeCommands")]
        private static class ScareCommand
        {
            private static void Postfix()
            {
                try
                {
                    // The command puts it 1.75 units ahead of the player, level with the maze's
                    // floor, and seizes them; the argument "saved" forces the lantern version.
                    CommandConsole.AddCommand("hnr-jumpscare", (args) =>
                    {
                        ENT_Player pl = ENT_Player.playerObject;
                        MazeThing t = Instance;
                        if (t == null || pl == null || pl.cam == null)
                        { CommandConsole.Log("It is not here (spawnentity Denizen_Thing)."); return; }
                        Vector3 fw = pl.cam.transform.forward; fw.y = 0f;
                        // Looking straight up or down leaves no flat forward, so +z is used.
                        fw = fw.sqrMagnitude > 1e-4f ? fw.normalized : Vector3.forward;
                        Vector3 w = pl.transform.position + fw * 1.75f;
                        w.y = Maze.FromGrid(new Vector3(0f, 1f, 0f)).y; // the maze's floor
                        t.pos = t.prevPos = w; t.transform.position = w; t.Take(pl, args != null && args.Length > 0 && args[0] == "saved");
                    }, true);
                }
                catch (System.Exception e) { Plugin.Log.LogWarning("[thing] command: " + e.Message); }

            }
        }

        /// <summary>
        /// Also loads HerobrineFX's sounds, then starts the scare's sounds in the background.
        /// </summary>
        private static void LoadScare()
        {
            if (scareLoading || Plugin.Instance == null) return;
            scareLoading = true;
            HerobrineFX.Load();
            Plugin.Instance.StartCoroutine(LoadScareNow());
        }

        /// <summary>
        /// Loads the fall sound, the pants and the jumpscare one after another. Each missing or
        /// failed file is skipped, and a missing jumpscare leaves no envelope, so Loudness returns
        /// a steady level.
        /// </summary>
        private static System.Collections.IEnumerator LoadScareNow()
        {
            string fall = System.IO.Path.Combine(Plugin.AssetDir, "cosmetics", "Voices",
                "steve-voice", "clips", "fallbig1.wav");
            if (System.IO.File.Exists(fall))
            {
                using (var rq = UnityWebRequestMultimedia.GetAudioClip("file://" + fall, AudioType.WAV))
                {
                    yield return rq.SendWebRequest();
                    if (rq.result == UnityWebRequest.Result.Success) fallClip = HnrClip.Named(rq);
                }
            }
            // the panting breaths
            PantClips.Clear();
            foreach (int n in new[] { 1, 2, 3, 4 })
            {
                string br = System.IO.Path.Combine(EndPortalFX.Dir, "blaze_breathe" + n + ".ogg");
                if (!System.IO.File.Exists(br)) continue;
                using (var brq = UnityWebRequestMultimedia.GetAudioClip("file://" + br, AudioType.OGGVORBIS))
                {
                    yield return brq.SendWebRequest();
                    if (brq.result == UnityWebRequest.Result.Success) PantClips.Add(HnrClip.Named(brq));
                }
            }
            string p = System.IO.Path.Combine(Dir, "jumpscare.wav");
            if (!System.IO.File.Exists(p)) yield break;
            using (var req = UnityWebRequestMultimedia.GetAudioClip("file://" + p, AudioType.WAV))
            {
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success) yield break;
                AudioClip c = HnrClip.Named(req);
                try // the sound's loudness envelope, and its last tick as a loop
                {
                    // Reads every sample, interleaved by channel.
                    int ch = c.channels, n = c.samples; float[] data = new float[n * ch]; c.GetData(data, 0);
                    // Window size: at 44100 Hz, 882 samples.
                    int w = Mathf.Max(1, c.frequency / EnvRate);
                    float[] env = new float[n / w + 1]; float top = 1e-4f;
                    for (int k = 0; k < env.Length; k++)
                    {
                        double sum = 0; int from = k * w, to = Mathf.Min(n, from + w);
                        for (int i = from; i < to; i++) for (int j = 0; j < ch; j++) sum += data[i * ch + j] * data[i * ch + j];
                        // Each value is the RMS over its window and all channels.
                        env[k] = to > from ? Mathf.Sqrt((float)(sum / ((to - from) * ch))) : 0f; top = Mathf.Max(top, env[k]);
                    }
                    // Scaled so the peak is 1; top starts at 1e-4 so silence does not divide by
                    // zero.
                    for (int k = 0; k < env.Length; k++) env[k] /= top; scareEnv = env;
                    // The last 0.05 seconds of the sound: 2205 samples at 44100 Hz.
                    int holdN = Mathf.Min(n, Mathf.RoundToInt(Tick * c.frequency));
                    float[] held = new float[holdN * ch]; System.Array.Copy(data, (n - holdN) * ch, held, 0, holdN * ch);
                    scareLoop = AudioClip.Create("hnr_thing_jumpscare_loop", holdN, ch, c.frequency, false);
                    scareLoop.SetData(held, 0);
                }
                catch (System.Exception e) { Plugin.Log.LogWarning("[thing] jumpscare sound: " + e.Message); }
                // The clip is kept even if the envelope or loop failed.
                scareClip = c;
            }
        }


        /// <summary>
        /// The jumpscare's loudness t seconds in, from 0 to 1, linearly between envelope values: at
        /// t = 0.5 it reads value 25.
        /// </summary>
        internal static float Loudness(float t)
        {
            if (t < 0f) return 0f;
            if (scareEnv == null || scareEnv.Length == 0) return 0.6f; // no sound: a steady level
            // The upper clamp keeps i + 1 inside the array.
            float at = Mathf.Clamp(t * EnvRate, 0f, scareEnv.Length - 1.001f);
            int i = (int)at; return Mathf.Lerp(scareEnv[i], scareEnv[i + 1], at - i);
        }

        /// <summary>
        /// It can seize when within ChaseStop blocks on the flat, less than 2 blocks apart in
        /// height, and with a clear line to a point one block above the feet.
        /// </summary>
        private bool CanTake(Vector3 feet)
        {
            Vector3 d = feet - pos; float dy = Mathf.Abs(d.y) / 1.25f; d.y = 0f;
            return d.magnitude / 1.25f <= ChaseStop && dy < 2f && Maze.Clear(EyeWorld, feet + Vector3.up * 1.25f);
        }

        // whether a body has room to walk straight between the two points
        internal static bool BodyPath(Vector3 a, Vector3 b) { return Room(G2(a), G2(b), RoomHalf); }

        private void Take(ENT_Player pl, bool forceSaved = false)
        {
            // only one scare at a time
            if (MazeScare.Live != null || pl == null || pl.cam == null) return;
            // Saved when the player carries a lantern, or when the command forces it.
            bool saved = forceSaved || MazeSoul.CarriedLantern(out _) != null;
            Plugin.Log.LogInfo(saved ? "[thing] it has them - and they have the lantern" : "[thing] it has them");
            // Closes the inventory screen and stops moving.
            MinerInvUI.ForceClose(); aimAt = null; speedNow = 0f;
            // ScarePose puts the head back here every frame.
            headRest = head != null ? head.localPosition : Vector3.zero;
            // The collider is turned off so it does not shove the player during the scare.
            Collider col = GetComponent<Collider>(); if (col != null) col.enabled = false;
            EyesAblaze();
            // Built after EyesAblaze because SteveFace needs headR, which EyesAblaze sets.
            if (saved) SteveFace();
            MazeScare.Begin(this, pl, saved);
        }

        private Vector3 headRest;
        private Material haloMat;

        /// <summary>
        /// Makes a soft halo behind each eye quad and the face's glow lightmap for the scare.
        /// </summary>
        private void EyesAblaze()
        {
            if (head == null) return;
            var sp = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = "hnr_thing_halo", wrapMode = TextureWrapMode.Clamp };
            var px = new Color32[1024];
            for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++)
            {
                // A radial falloff: alpha is 255 * (1 - r)^2.6, so 255 at the centre, about 42
                // halfway out and 0 at the edge.
                float r = Mathf.Clamp01(new Vector2(x - 15.5f, y - 15.5f).magnitude / 15.5f);
                px[y * 32 + x] = new Color32(255, 255, 255, (byte)(255 * Mathf.Pow(1f - r, 2.6f)));
            }
            sp.SetPixels32(px); sp.Apply(false);
            // The halo starts invisible; ScarePose sets its alpha from the glow.
            haloMat = new Material(Shader.Find("Sprites/Default")) { name = "MazeThing_Halo", mainTexture = sp,
                color = new Color(1f, 1f, 1f, 0f) };
            var cells = new List<Rect>(); // the eyes' rects in the head's space
            // Collects each eye's renderer and its rect in the head's space.
            foreach (Transform tf in head.GetComponentsInChildren<Transform>(true))
            {
                if (tf.name != "Eye") continue;
                Renderer r = tf.GetComponent<Renderer>();
                if (r != null) eyeRs.Add(r);
                cells.Add(new Rect(tf.localPosition.x - tf.localScale.x / 2f, tf.localPosition.y - tf.localScale.y / 2f, tf.localScale.x, tf.localScale.y));
                GameObject h = GameObject.CreatePrimitive(PrimitiveType.Quad);
                Object.Destroy(h.GetComponent<Collider>()); h.name = "EyeHalo";
                h.layer = gameObject.layer;
                h.transform.SetParent(head, false);
                // Each halo sits 0.3 along the head's z from its eye, with the eye's rotation.
                h.transform.localPosition = tf.localPosition + new Vector3(0f, 0f, 0.3f);
                h.transform.localRotation = tf.localRotation;
                // Both sides are scaled from the eye's width: 2.2 times wide, 1.8 times tall.
                h.transform.localScale = new Vector3(tf.localScale.x * 2.2f, tf.localScale.x * 1.8f, 1f);
                h.GetComponent<Renderer>().sharedMaterial = haloMat;
                halos.Add(h.transform);
            }
            headR = head.GetComponent<MeshRenderer>();
            MazeLit nowLit = GetComponent<MazeLit>();
            if (nowLit != null) nowLit.enabled = false; // the scare drives the head's light from now on
            // A failure here only loses the glow; the scare still runs.
            try { FaceGlow(cells); }
            catch (System.Exception e) { Plugin.Log.LogWarning("[thing] face glow: " + e.Message); }
        }

        // The face's glow, through the lightmap: the head's front faces get a
        // uv2 layout, and a lightmap of 24 rows is added - rows 0-11 the face
        // lit around the eyes at rising strength, rows 12-23 the saved face's
        // glow from below. The scare picks a row through lightmapScaleOffset.
        private MeshRenderer headR;
        private Material steveMat;
        /// <summary>
        /// GlowK glow levels per half of the atlas; each row is GlowW by GlowH texels.
        /// </summary>
        private const int GlowK = 12, GlowW = 36, GlowH = 44;

        private void FaceGlow(List<Rect> eyes)
        {
            // Needs the head's mesh, at least one eye and a maze.
            MeshFilter f = head.GetComponent<MeshFilter>(); Mesh mesh = f != null ? f.sharedMesh : null;
            if (mesh == null || eyes.Count == 0 || Maze.Root == null) return;
            // the front-facing triangles, and their bounds
            Vector3[] pts = mesh.vertices; int[] tri = mesh.triangles;
            var shell = new bool[pts.Length];
            float x0 = float.MaxValue, x1 = float.MinValue, y0 = float.MaxValue, y1 = float.MinValue;
            for (int i = 0; i < tri.Length; i += 3)
            {
                Vector3 a = pts[tri[i]], b = pts[tri[i + 1]], c = pts[tri[i + 2]];
                Vector3 n = Vector3.Cross(b - a, c - a);
                // Keeps triangles whose normal is within about 26 degrees of the z axis and that
                // reach z >= 0: the front face.
                if (Mathf.Abs(n.z) < 0.9f * n.magnitude || Mathf.Max(a.z, b.z, c.z) < 0f) continue;
                foreach (int j in new[] { tri[i], tri[i + 1], tri[i + 2] })
                {
                    shell[j] = true;
                    x0 = Mathf.Min(x0, pts[j].x); x1 = Mathf.Max(x1, pts[j].x);
                    y0 = Mathf.Min(y0, pts[j].y); y1 = Mathf.Max(y1, pts[j].y);
                }
            }
            // No front face found: no glow.
            if (x1 <= x0 || y1 <= y0) return;
            var uvs = new Vector2[pts.Length];
            // Front vertices map their face bounds onto texels 2 to 34 across and 2 to 42 up
            // within one row; all other vertices sample the border, which holds the plain skin
            // colour.
            for (int i = 0; i < pts.Length; i++) uvs[i] = shell[i] ? new Vector2((2 + 32 * (pts[i].x - x0) / (x1 - x0)) / GlowW,
                (2 + (GlowH - 4) * (pts[i].y - y0) / (y1 - y0)) / GlowH)
                : new Vector2(1f / GlowW, 1f / GlowH);
            mesh.uv2 = uvs;
            // The base colour is the maze's level colour one unit above its feet.
            Color skin = Maze.LevelColour(Maze.CellAt(pos + Vector3.up * 1.25f));
            skin.a = 1f;
            // A linear half-float texture, so values above 1 can brighten past the base; 36 wide
            // and 24 rows of 44 texels tall.
            var lm = new Texture2D(GlowW, GlowK * 2 * GlowH, TextureFormat.RGBAHalf, false, true) { name = "hnr_thing_face_glow", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            var px = new Color[GlowW * GlowH * GlowK * 2];
            Color eye = new Color(0.6f, 0.85f, 1f);
            for (int row = 0; row < GlowK * 2; row++)
            {
                // The level rises from 0 to 1 across each half's 12 rows.
                bool isSteve = row >= GlowK; float level = (row % GlowK) / 11f;
                for (int y = 0; y < GlowH; y++) for (int x = 0; x < GlowW; x++)
                {
                    Color px_ = skin;
                    if (x >= 2 && x < 34 && y >= 2 && y < GlowH - 2)
                    {
                        // The face-space point at this texel's centre.
                        float cx = x0 + (x - 2 + 0.5f) / 32f * (x1 - x0), cy = y0 + (y - 2 + 0.5f) / (GlowH - 4f) * (y1 - y0);
                        float dist = float.MaxValue;
                        foreach (Rect eye2 in eyes) // distance to the nearest eye rect
                            { float ex = Mathf.Max(0f, Mathf.Max(eye2.xMin - cx, cx - eye2.xMax)), ey = Mathf.Max(0f, Mathf.Max(eye2.yMin - cy, cy - eye2.yMax)); dist = Mathf.Min(dist, Mathf.Sqrt(ex * ex + ey * ey)); }
                        // Brightness falls off with the distance d to the nearest eye: a = 1 / (1
                        // + d^2 / 2.89), so at level 1 it adds 1.7 at the eye and 0.425 at d =
                        // 1.7.
                        float a = 1f / (1f + dist * dist / 2.89f), add = level * 1.7f * a * a;
                        px_ = new Color(skin.r + add, skin.g + add, skin.b + add * 0.97f);
                        // The saved rows tint with a pale blue that is strongest at the bottom of
                        // the face: g = level * 1.3 * (0.4 + 0.6 * up^2).
                        if (isSteve) { float up = 1f - (cy - y0) / (y1 - y0), g = level * 1.3f * (0.4f + 0.6f * up * up); px_ = new Color(skin.r + eye.r * g, skin.g + eye.g * g, skin.b + eye.b * g); }
                    }
                    px[(row * GlowH + y) * GlowW + x] = px_;
                }
            }
            lm.SetPixels(px); lm.Apply(false);
            // Appended to the scene's lightmaps; its index is kept for the head renderer.
            var lms = new List<LightmapData>(LightmapSettings.lightmaps ?? new LightmapData[0]);
            lms.Add(new LightmapData { lightmapColor = lm });
            LightmapSettings.lightmaps = lms.ToArray(); glowIndex = lms.Count - 1;
        }

        // The jumpscare's pose, driven each frame by the scare's timeline.
        private void ScarePose()
        {
            // Without a model, a head or a scare there is nothing to pose.
            MazeScare s = scare; if (model == null || head == null || s == null) return;
            float T = s.T;
            float unit = 1.25f; // the pose's distances are in blocks
            // The scare decides where it stands; the model is placed at once with no
            // interpolation.
            pos = s.StandAt(T); transform.position = pos; model.position = pos;

            Vector3 fwd = s.FaceAt(T), sideV = Vector3.Cross(Vector3.up, fwd);
            model.rotation = Quaternion.LookRotation(fwd, Vector3.up);

            // Every bone is reset each frame, and the code below sets rotations fresh from the
            // timeline.
            foreach (Transform t in bones.Values) t.localRotation = Quaternion.identity;
            head.localPosition = headRest; head.localScale = Vector3.one;

            // The camera's pose at T: position cp and rotation cq.
            s.Cam(T, out Vector3 cp, out Quaternion cq, out float pull);
            float since = T - s.GrabAt;
            bool caught = T >= s.LungeAt, saved = s.Saved;
            float held = saved ? Ease((T - s.LetGoAt) / 0.6f) : 0f;   // the let-go of the upper arms
            float grip = saved ? Ease((T - s.BreakTo) / 0.5f) : 0f;   // the let-go of the lower arms

            // The torso takes lean, twist and roll straight from the scare.
            if (bones.TryGetValue("body", out Transform torso))
                torso.localRotation = Quaternion.Euler(s.Lean(T), s.Twist(T), s.Roll(T));

            Vector3 sh = cp - Vector3.up * (HalfWidth * unit); // just below the camera
            // Before the grab: the wind-up and strike, the walk in and the reach.
            if (T < s.GrabAt)
            {
                float w = s.Wind(T);
                if (w > 0f) // winding up, then the strike
                {
                    // The raised fist: 3.2 blocks up, 0.9 back and 0.6 to the side of where it
                    // began.
                    Vector3 raised = s.Stand0 + Vector3.up * (3.2f * unit) - s.Fwd0 * (0.9f * unit) + Vector3.Cross(Vector3.up, s.Fwd0) * (0.6f * unit);
                    Vector3 strike = s.P0 - Vector3.up * (Tick * unit) + s.Fwd0 * (0.5f * unit);
                    float p = s.Strike(T);
                    Quaternion arm = Quaternion.Slerp(AimRot("right_arm_upper", raised), AimRot("right_arm_upper", strike), p);
                    // The wind-up weight blends the right arm from rest into the raise-to-strike
                    // swing.
                    bones["right_arm_upper"].localRotation = Quaternion.Slerp(Quaternion.identity, arm, w);
                    bones["left_arm_upper"].localRotation = Quaternion.Euler(-w * 35f * (0.4f + 0.6f * s.Strike(T)), 0f, 0f);
                }
                float wk = s.Walking(T);
                if (wk > 0f) // the legs scissor while it walks in
                {
                    // The legs scissor up to 40 degrees with the distance walked.
                    float swing = Mathf.Sin(s.WalkedAt(T) * 0.6662f / unit * 1.5f) * 40f * wk;
                    bones["right_leg"].localRotation = Quaternion.Euler(swing, 0f, 0f);
                    bones["left_leg"].localRotation = Quaternion.Euler(-swing, 0f, 0f);
                }
                // The upper arms reach only 35% of the way toward the shoulders.
                float up_ = s.Reach(T) * UpperReady;
                if (up_ > 0f)
                {
                    bones["right_arm_upper"].localRotation = Quaternion.Slerp(bones["right_arm_upper"].localRotation, AimRot("right_arm_upper", sh + sideV * (0.06f * unit)), up_);
                    bones["left_arm_upper"].localRotation = Quaternion.Slerp(bones["left_arm_upper"].localRotation, AimRot("left_arm_upper", sh - sideV * (0.06f * unit)), up_);
                }
                float low_ = s.LowerReach(T);
                for (int k = 0; k < 2; k++)
                {
                    string low = k == 0 ? "right_arm_lower" : "left_arm_lower";
                    // The lower arms keep a noisy rest pose until the reach turns them toward
                    // their grip points.
                    Quaternion pose = Quaternion.Euler(8f + Noise(T, 1.1f, 14 + k * 3) * 14f, 0f, Noise(T, 1.1f, 15 + k * 3) * 9f);
                    bones[low].localRotation = Quaternion.Slerp(pose,
                        AimRot(low, LowerGrip(s, cp, sideV, fwd, k, T)), low_);
                }
            }
            else
            {
                // the hands at the player's throat
                float breath = Mathf.Sin(T * 2f * Mathf.PI * 11f) * 0.012f * unit * s.Choke(T);
                // Upper arms: from 35% of the way to the shoulders toward the throat as Choke
                // rises.
                Quaternion upR = Quaternion.Slerp(Quaternion.identity, AimRot("right_arm_upper", sh + sideV * (0.06f * unit)), UpperReady);
                Quaternion upL = Quaternion.Slerp(Quaternion.identity, AimRot("left_arm_upper", sh - sideV * (0.06f * unit)), UpperReady);
                Quaternion thR = AimRot("right_arm_upper", sh + sideV * (Tick * unit) + Vector3.up * breath);
                Quaternion thL = AimRot("left_arm_upper", sh - sideV * (Tick * unit) - Vector3.up * breath);
                float chk = s.Choke(T);
                bones["right_arm_upper"].localRotation = Quaternion.Slerp(upR, thR, chk);
                bones["left_arm_upper"].localRotation = Quaternion.Slerp(upL, thL, chk);
                if (held > 0f) { bones["right_arm_upper"].localRotation = Quaternion.Slerp(bones["right_arm_upper"].localRotation, Quaternion.identity, held); bones["left_arm_upper"].localRotation = Quaternion.Slerp(bones["left_arm_upper"].localRotation, Quaternion.identity, held); }
                for (int k = 0; k < 2; k++)
                {
                    string low = k == 0 ? "right_arm_lower" : "left_arm_lower";
                    Quaternion at = AimRot(low, LowerGrip(s, cp, sideV, fwd, k, T));
                    // Saved: the squeeze builds over 0.2 s from BreakAt and lets go over 0.3 s
                    // after BreakTo. Otherwise it builds over 0.2 s from the lunge.
                    float ch2 = saved ? Ease((T - s.BreakAt) / 0.2f) * (1f - Ease((T - s.BreakTo) / HalfWidth))
                                  : Ease((T - s.LungeAt) / 0.2f);
                    if (ch2 > 0f)
                    {
                        int ks = 21 + k * 7;
                        // Each hand squeezes a point beside and below the camera, moved by held
                        // noise.
                        Vector3 squeeze = cp + sideV * ((k == 0 ? 1f : -1f) * (0.2f + 0.6f * Hold(T, 9f, ks)) * unit)
                            + Vector3.up * (Hold(T, 9f, ks + 1) * 0.9f * unit) + fwd * (Hold(T, 9f, ks + 2) * 0.4f * unit) - Vector3.up * (0.7f * unit);
                        at = Quaternion.Slerp(at, AimRot(low, squeeze), ch2);
                    }
                    bones[low].localRotation = at;
                    if (grip > 0f) bones[low].localRotation = Quaternion.Slerp(bones[low].localRotation, Quaternion.identity, grip);
                }
                // saved: hands on its head through the turn, then the writhing and panting
                if (saved && T >= s.TurnFrom - 0.2f)
                {
                    Vector3 outV = bones["right_arm_upper"].position - bones["left_arm_upper"].position;
                    outV = outV.sqrMagnitude > 1e-6f ? outV.normalized : sideV;
                    Transform chest = head.parent;
                    float lift = s.HandsOnHead(T);
                    if (lift > 0f)
                    {
                        // Hands go above its head, spread along the line between the shoulders.
                        Vector3 guard = head.position + chest.up * (HalfWidth * unit + Noise(T, 1.4f, 120) * 0.06f * unit);
                        for (int k = 0; k < 2; k++) { string arm = k == 0 ? "right_arm_upper" : "left_arm_upper";
                            Vector3 at3 = guard + outV * ((k == 0 ? 0.34f : -0.34f) * unit) + chest.forward * (Noise(T, 2f, 121 + k) * 0.08f * unit);
                            bones[arm].localRotation = Quaternion.Slerp(bones[arm].localRotation, AimRot(arm, at3), lift); }}
                    float wr = s.Writhe(T);
                    if (wr > 0f)
                    {
                        for (int k = 0; k < 2; k++) { string arm = k == 0 ? "right_arm_lower" : "left_arm_lower";
                            // The writhing lower arms reach for points in front of its chest.
                            Vector3 at3 = model.position + Vector3.up * (1.45f * unit) + fwd * ((0.45f + 0.15f * Noise(T, 0.8f, 123 + k)) * unit)
                                + outV * ((k == 0 ? 1f : -1f) * (0.25f + 0.2f * Noise(T, 0.7f, 125 + k)) * unit);
                            bones[arm].localRotation = Quaternion.Slerp(bones[arm].localRotation, AimRot(arm, at3), wr); }}
                    float gasp = s.Pant(T);
                    if (gasp > 0f)
                    {
                        for (int k = 0; k < 2; k++) { string arm = k == 0 ? "right_arm_lower" : "left_arm_lower";
                            // Panting, the lower arms drop to its belly.
                            Vector3 at3 = model.position + Vector3.up * (0.75f * unit) + fwd * (HalfWidth * unit) + outV * ((k == 0 ? 0.22f : -0.22f) * unit);
                            bones[arm].localRotation = Quaternion.Slerp(bones[arm].localRotation, AimRot(arm, at3), gasp); }}
                    float haul = s.HandOut(T);
                    // The right arm reaches out to the grip point the scare gives.
                    if (haul > 0f) bones["right_arm_upper"].localRotation = Quaternion.Slerp(bones["right_arm_upper"].localRotation, AimRot("right_arm_upper", s.GripAt(T)), haul);
                }
            }

            // the head looks at the camera, shaking with the scare's loudness
            Vector3 to = head.parent.InverseTransformPoint(cp) - head.localPosition;
            float yaw = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
            float pit = -Mathf.Atan2(to.y, new Vector2(to.x, to.z).magnitude) * Mathf.Rad2Deg;

            // The scream's loudness, ignored in the saved scare once the hands let go.
            float catchSeen = saved && T >= s.BreakTo ? 0f : Loudness(since);
            // No shake before the grab and full shake after the lunge. In between it ramps over
            // 0.5 s toward 0.2 + 0.3 times the loudness.
            float shake = T < s.GrabAt ? 0f : (caught ? 1f : Mathf.Clamp01((T - s.GrabAt) / 0.5f) * (0.2f + HalfWidth * catchSeen));
            // Saved: the break shakes at 1.5, fading over 0.3 s after BreakTo.
            if (saved && T >= s.BreakAt) shake = 1.5f * (1f - Ease((T - s.BreakTo) / HalfWidth));
            // The scream rolls the head at 17 Hz by up to 24 degrees, plus 7 degrees of noise.
            float scream = shake * (Mathf.Sin(T * 2f * Mathf.PI * 17f) * 24f + Hold(T, 45f, 44) * 7f);
            // Saved: the head drops as the break starts and rises again after BreakTo.
            float drop = saved ? Ease((T - s.BreakAt) / 0.18f) * (1f - Ease((T - s.BreakTo) / 0.5f)) : 0f;
            // (1 - cos(turn)) / 2: 0 facing, 0.5 at 90 degrees, 1 turned fully away.
            float darkFace = saved ? (1f - Mathf.Cos(s.Turn(T) * Mathf.Deg2Rad)) / 2f : 0f;
            float writhe = saved ? s.Writhe(T) : 0f;
            // Turning away, the look at the camera fades out.
            if (saved && T >= s.DropAt) { yaw = Mathf.Clamp(yaw, -75f, 75f) * (1f - darkFace); pit *= 1f - darkFace; }
            float wPitch = writhe * (Noise(T, 1.7f, 130) * 34f + Hold(T, 11f, 131) * 6f);
            float wYaw = writhe * Noise(T, 1.3f, 132) * 40f;
            float wRoll = writhe * (Noise(T, 1.5f, 133) * 28f + Hold(T, 30f, 134) * 4f);
            if (saved) wPitch += s.Pant(T) * (8f + s.Breath(T - 0.12f) * 6f);
            // Pitch sums the look, a 9 degree bow that fades as it turns, the loudness, the drop
            // and the writhe.
            head.localRotation = Quaternion.Euler(pit + 9f * (1f - darkFace) - catchSeen * 4 - drop * 16 + wPitch, yaw + wYaw, scream + wRoll);

            float glow = s.Glow(T);
            bool steve = saved && steveMat != null && s.SteveEyes(T);
            // the lantern's glow takes over from the raise on
            bool hal = saved && T >= s.RaiseAt + UpperReady;
            hal = hal && (steve || T < s.BreakTo);
            float kx = hal ? s.LanternLight(T) : glow;
            // The halo follows the glow and is hidden on the saved face.
            if (haloMat != null) haloMat.color = new Color(1f, 1f, 1f, steve ? 0f : glow * 0.55f);
            // The eye quads are hidden while the saved face shows.
            foreach (Renderer rr in eyeRs) if (rr != null && rr.enabled == steve) rr.enabled = !steve;
            if (headR != null)
            {
                Material mat = steve ? steveMat : skin;
                if (headR.sharedMaterial != mat) headR.sharedMaterial = mat;
                if (glowIndex >= 0) // the glow: one row of the lightmap atlas
                {
                    // Picks a row: kx of 0.5 gives row 6, and the lantern's rows add 12, giving
                    // 18.
                    int col = Mathf.Clamp(Mathf.RoundToInt(kx * (GlowK - 1)), 0, GlowK - 1) + (hal ? GlowK : 0);
                    headR.lightmapIndex = glowIndex;
                    // Scales the head's uv2 to one row of the 24 and offsets it to the chosen row.
                    headR.lightmapScaleOffset = new Vector4(1f, 1f / (GlowK * 2), 0f, col / (float)(GlowK * 2));
                }
            }
        }

        /// <summary>
        /// Makes a second head material from a fresh copy of the skin with a few texels repainted,
        /// for the saved scare.
        /// </summary>
        private void SteveFace()
        {
            try
            {
                Texture2D t = MinerPickaxe.Load(System.IO.Path.Combine(Dir, "skin.png"));
                if (t == null || headR == null) return;
                t.filterMode = FilterMode.Point; t.name = "hnr_thing_saved";
                Color32 hi = new Color32(255, 255, 255, 255), lo = new Color32(82, 61, 137, 255);
                // Row coordinates count from the top, while SetPixel counts from the bottom.
                void P(int x, int y, Color32 c) { t.SetPixel(x, t.height - 1 - y, c); }
                P(9, GlowK, hi); P(10, GlowK, lo); P(9, 14, hi); P(10, 14, lo); P(13, 14, lo); P(14, 14, hi);
                t.Apply(false);
                // Cloned from the skin material so everything but the texture matches.
                steveMat = new Material(skin) { name = "MazeThing_Saved", mainTexture = t };
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("[thing] saved face: " + e.Message); }
        }

        // Where a lower arm reaches for: below the camera, to its side.
        private static Vector3 LowerGrip(MazeScare s, Vector3 cp, Vector3 right, Vector3 fw, int k, float T)
        {
            // Below the camera by 0.25 blocks, lowering toward 0.85 as the scare's Lifted rises;
            // 0.34 blocks to the side, with a little noise forward.
            float unit = 1.25f;
            float drop = Mathf.Lerp(0.25f, LowerAmp, s.Lifted(T));
            float sd = k == 0 ? 1f : -1f;
            return cp - Vector3.up * (drop * unit)
                + right * (sd * (0.34f + Noise(T, 0.9f, 5 + k) * 0.03f) * unit)
                + fw * (Noise(T, 0.7f, 7 + k) * Tick * unit);
        }

        /// <summary>
        /// The local rotation that points the bone's down axis from its pivot at a world point; the
        /// bones hang along -y at rest.
        /// </summary>
        private Quaternion AimRot(string bone, Vector3 world)
        {
            if (!bones.TryGetValue(bone, out Transform t) || t.parent == null) return Quaternion.identity;
            Vector3 local = t.parent.InverseTransformPoint(world) - t.localPosition;
            // A target at the pivot gives no direction, so the bone stays at rest.
            return local.sqrMagnitude > 1e-6f ? Quaternion.FromToRotation(Vector3.down, local.normalized) : Quaternion.identity;
        }

        private void Aim(string bone, Vector3 world)
        {
            if (!bones.TryGetValue(bone, out Transform t)) return;
            t.localRotation = AimRot(bone, world);
        }
    }
}
