/*
 * Runs one crawling creature: LoadModel reads a bone-and-cube model and its textures, Spawn makes
 * the single Instance, and Update calls Frame, which dispatches on Mode. Hidden runs HiddenTick,
 * which tests random out-of-sight floor and wall spots with a CrawlSearch and emerges from one.
 * Floor and Wall run CrawlTick along a route of CNode surface points that PlanTick extends with a
 * time-sliced A* toward the player; Air flies a ballistic arc; Act runs a timed closure between
 * StartAct and EndAct. Every mode fills a target Pose that ApplyPose eases toward. Harmony
 * postfixes start his arrival, answer safe rooms and add console commands.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace HerobrineNotRemoved
{
    // A crawling thing for runs carrying the curse 'john'. He waits in a hole,
    // comes out of a floor or a wall out of the player's sight once there is a
    // way to them, crawls over floors, walls and ceilings along a searched route,
    // leaps at them and grabs whoever he touches. Shots hurt him; with no life
    // left he sinks away for the rest of the run. Safe rooms, voids and scenes
    // send him back into a hole.
    public class John : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this object; Spawn
        /// makes nothing while it is set, and the static helpers ActPlace, ActTurn, Carrier and
        /// Revived read it.
        /// </summary>
        internal static John Instance;
        internal const string EntityName = "John";
        internal const string CurseId = "john";

        // The model is laid out in pixels; one pixel in world units.
        internal const float Px = 0.078125f;
        /// <summary>
        /// Height and CM come from these pixel counts: 50 × 0.078125 = 3.90625 world units tall,
        /// with the centre of mass 26 × 0.078125 = 2.03125 above the feet.
        /// </summary>
        internal const float HeightPx = 50f;
        /// <summary>
        /// The CM transform is raised by this much, so air tumbling in cmG turns about this height
        /// rather than about the feet.
        /// </summary>
        internal const float CMpx = 26f;
        /// <summary>
        /// The collider capsule's radius; Candidate also uses it for its room check, and
        /// GroundBelow casts a sphere of 0.8 times it.
        /// </summary>
        internal const float Radius = 0.55f;
        /// <summary>
        /// In model pixels this is 5.5 (0.4296875 / 0.078125).
        /// </summary>
        internal const float WallGap = 0.4296875f;     // his centre off a wall face
        internal static float Height => HeightPx * Px;
        internal static float CM => CMpx * Px;
        /// <summary>
        /// The folder holding model.txt, the skin, glow, heart and icon textures and the s_ sound
        /// clips: the HNRMenu folder plus the curse id.
        /// </summary>
        internal static string Dir => Path.Combine( HNRMenu.Dir, CurseId );

        /// <summary>
        /// Bone definitions in file order; Build depends on that order, since a bone whose parent
        /// has not been made yet hangs from the model root instead.
        /// </summary>
        private static List<BoneDef> defs;
        private static Texture2D skinTex, glowTex, heartTex;
        internal static Texture2D IconTex;

        /// <summary>
        /// Makes LoadModel read the disk once; later calls only report whether that first read left
        /// both the bones and the skin in place.
        /// </summary>
        private static bool loaded;
        /// <summary>
        /// The skin layout size from the file's tex line, 128 by 128 when there is none; BoneMesh
        /// passes it to Herobrine.Box with every cube.
        /// </summary>
        private static float texW = 128f, texH = 128f;
        /// <summary>
        /// Looked up by name in Build; the index order matches RA, LA, RL, LL and the Pose fields
        /// l0 to l3.
        /// </summary>
        private static readonly string[] LimbNames = { "right_arm", "left_arm", "right_leg", "left_leg" };

        /// <summary>
        /// Parses model.txt as space-separated words: "tex w h", "bone name parent x y z" and "cube
        /// bone fx fy fz sx sy sz u v", all in model pixels; returns false when the file or the
        /// skin texture is missing.
        /// </summary>
        internal static bool LoadModel()
        {
            // A failed first attempt is final: loaded stays true with defs null, so each later
            // call returns false without touching the disk.
            if ( loaded ) return defs != null && skinTex != null;
            loaded = true;
            string path = Path.Combine( Dir, "model.txt" );
            skinTex = MinerPickaxe.Load( Path.Combine( Dir, "skin.png" ) );
            glowTex = MinerPickaxe.Load( Path.Combine( Dir, "glow.png" ) );
            heartTex = MinerPickaxe.Load( Path.Combine( Dir, "heart.png" ) );
            // The glow and heart textures are optional; only the model file and the skin are
            // required to go on.
            if ( !File.Exists( path ) || skinTex == null )
            {
                Plugin.Log.LogWarning( "[john] model or skin missing in " + Dir );
                return false;
            }
            List<BoneDef> read = new List<BoneDef>();
            Dictionary<string, BoneDef> byName = new Dictionary<string, BoneDef>();
            CultureInfo ci = CultureInfo.InvariantCulture;
            // Invariant culture, so a decimal point parses the same whatever the machine's locale.
            float F( string s ) { return float.Parse( s, ci ); }
            foreach ( string line in File.ReadAllLines( path ) )
            {
                // Lines of fewer than two words, blank ones included, are skipped, and unknown
                // first words fall through the switch untouched.
                string[] w = line.Trim().Split( ' ' );
                if ( w.Length < 2 ) continue;
                switch ( w[0] )
                {
                    case "tex":
                        texW = F( w[1] );
                        texH = F( w[2] );
                        break;
                    case "bone":
                        // Example: "bone head body 0 24 0" makes a bone named head under body with
                        // its pivot at (0, 24, 0) pixels; it is indexed by name so later cube
                        // lines can find it.
                        BoneDef bone = new BoneDef { Name = w[1], Parent = w[2], Pivot = new Vector3( F( w[3] ), F( w[4] ), F( w[5] ) ) };
                        read.Add( bone );
                        byName[bone.Name] = bone;
                        break;
                    case "cube":
                        // A cube line must come after its bone's line, since it looks the bone up
                        // by name; the last two words are the cube's texture offset u and v in
                        // skin pixels.
                        byName[w[1]].Cubes.Add( ( new Vector3( F( w[2] ), F( w[3] ), F( w[4] ) ),
                            new Vector3( F( w[5] ), F( w[6] ), F( w[7] ) ), int.Parse( w[8] ), int.Parse( w[9] ) ) );
                        break;
                }
            }
            foreach ( Texture2D t in new[] { skinTex, glowTex, heartTex } )
            {
                if ( t == null ) continue;
                // Point filtering keeps each texel a hard square at any distance, and clamping
                // stops the far edge of the texture bleeding onto border texels.
                t.filterMode = FilterMode.Point;
                t.wrapMode = TextureWrapMode.Clamp;
            }
            // defs is only set once the whole file has been read, so a throw during parsing leaves
            // it null.
            defs = read;
            return true;
        }

        /// <summary>
        /// Loads the icon once and caches it; when the file is missing it stays null, and the next
        /// call tries again.
        /// </summary>
        internal static Texture2D Icon()
        {
            if ( IconTex == null )
            {
                IconTex = MinerPickaxe.Load( Path.Combine( Dir, "icon.png" ) );
                if ( IconTex != null ) IconTex.filterMode = FilterMode.Point;
            }
            return IconTex;
        }

        /// <summary>
        /// Negates z to turn a position from the model file's axes into the bone transforms' local
        /// axes; BoneMesh flips cube corners in the same way.
        /// </summary>
        private static Vector3 Map( Vector3 v ) { return new Vector3( v.x, v.y, -v.z ); }
        /// <summary>
        /// Angles are radians per axis; x and y are negated while z is not, which is how rotations
        /// change under the z mirror that Map applies to positions.
        /// </summary>
        private static Quaternion BB( Vector3 r )
        {
            // Bedrock bone rotation handling: XYZ intrinsic, yaw flipped with X
            return Quaternion.AngleAxis( r.z * Mathf.Rad2Deg, Vector3.forward ) * Quaternion.AngleAxis( -r.y * Mathf.Rad2Deg, Vector3.up ) * Quaternion.AngleAxis( -r.x * Mathf.Rad2Deg, Vector3.right );
        }

        /// <summary>
        /// The chain is transform → cmG (raised by CM) → offG (lowered back by CM) → sqG (squash
        /// scale) → model (scaled by Px), so rotating cmG pivots at his centre of mass while sqG
        /// squashes about his feet.
        /// </summary>
        private Transform cmG, offG, sqG, model, boneRoot, bodyB, headB;
        /// <summary>
        /// Limb indices: right arm, left arm, right leg, left leg, shared by limbs, grips,
        /// GripLocal, Group and the Pose fields l0 to l3.
        /// </summary>
        internal const int RA = 0, LA = 1, RL = 2, LL = 3;
        private readonly Transform[] limbs = new Transform[4];
        private Material skinMat, glowMat, heartMat;
        private CapsuleCollider col;
        private Renderer[] renderers;
        /// <summary>
        /// T is the target pose that the active mode rebuilds each tick, usually after ResetTarget;
        /// S is the shown pose, eased toward T in ApplyPose.
        /// </summary>
        private Pose T, S;
        /// <summary>
        /// Per limb: the world point it reaches for (aimP), the wanted weight of that reach (aimW)
        /// and the eased weight actually applied (aimS).
        /// </summary>
        private readonly Vector3[] aimP = new Vector3[4];
        private readonly float[] aimW = new float[4], aimS = new float[4];
        /// <summary>
        /// Each frame S moves k = 1 − e^(−22·dt) of the way to T; at 60 frames a second k ≈ 0.31.
        /// </summary>
        private const float Blend = 22f;           // pose smoothing per second
        private MeshRenderer bodyRend;
        /// <summary>
        /// Limb capsule sizes in the limb bone's local units (model pixels), measured once by
        /// MeasureLimbs and used by LimbSegment for touch checks.
        /// </summary>
        private readonly float[] limbLen = new float[4], limbRad = new float[4];
        private readonly Vector3[] limbAxis = new Vector3[4];
        private bool limbsMeasured;
        private float nextTwitch = 3f;         // seconds to the next sharp head turn
        /// <summary>
        /// A damped spring: twitch is the head's extra roll, twitchV its speed; TwitchTick kicks
        /// the speed and lets the spring bring it back.
        /// </summary>
        private float twitch, twitchV;

        private const float TwitchEvery = 4.5f;          // seconds between attentive jerks
        /// <summary>
        /// Brightness of the heart layer, set to 1 on each beat and fading in GlowTick; it also
        /// brightens the glow layer.
        /// </summary>
        private float heartGlow;
        /// <summary>
        /// Three positional sources made in Awake, each a child object raised to his centre of
        /// mass.
        /// </summary>
        private AudioSource voice, feet, heart;
        private float nextBeat;

        // Crawling: a route of surface nodes, searched ahead of him.
        private const float CrawlH = 0.35f;          // his centre line off the surface
        /// <summary>
        /// The length of each move the crawl search tries from a node.
        /// </summary>
        private const float CrawlStepLen = 0.6f;
        /// <summary>
        /// Room checks a sphere of radius 0.3 whose centre sits 0.45 off the surface along its
        /// normal.
        /// </summary>
        private const float RoomR = 0.3f;
        private const float RoomOff = 0.45f;
        /// <summary>
        /// For this many seconds after CrawlTick finds a step blocked, a failed plan counts as the
        /// way being shut.
        /// </summary>
        private const float BlockedFresh = 2f;
        /// <summary>
        /// A route segment longer than this fails StepStillClear, and RefreshRoute treats it as
        /// pulled apart by something moving.
        /// </summary>
        private const float TornAt = 3f;
        /// <summary>
        /// hunt plans his route toward the player while he is out; spotFinder runs the same search
        /// from a candidate hiding spot while he is in a hole.
        /// </summary>
        private CrawlSearch hunt, spotFinder;
        /// <summary>
        /// The crawl path; route[ri] is the node he last left, ru how far he is along segment ri,
        /// and rv his speed along the route.
        /// </summary>
        private readonly List<CNode> route = new List<CNode>();
        /// <summary>
        /// Scratch list that hunt.Result fills before its nodes are spliced onto the route.
        /// </summary>
        private readonly List<CNode> found = new List<CNode>();
        private int ri;
        private float ru, rv;
        /// <summary>
        /// planning: a search is running; planFound: the last finished search reached the goal;
        /// everPlanned: a search has finished since the last ResetHunt.
        /// </summary>
        private bool planning, planFound, everPlanned;
        /// <summary>
        /// A new search starts no earlier than this, unless the goal has moved more than 1.5
        /// (squared, 2.25) from planTarget.
        /// </summary>
        private float nextPlan;
        private Vector3 planTarget;
        /// <summary>
        /// Frame number of the last CrawlTick; anything but the previous frame makes CrawlTick call
        /// Attach first, so setting it to -10 forces a fresh hold.
        /// </summary>
        private int crawlFrame = -10;
        /// <summary>
        /// Route index of the node the running search started from; the search's result is spliced
        /// in after it, and -1 means no search is pending.
        /// </summary>
        private int handoff = -1;
        /// <summary>
        /// The route point his body follows this frame (aC), the normal blended along the segment
        /// (aN) and the direction of travel (aDir).
        /// </summary>
        private Vector3 aC;
        private Vector3 aN = Vector3.up;
        private Vector3 aDir = Vector3.forward;
        /// <summary>
        /// The route step already checked clear, so each step is tested only once when he reaches
        /// it.
        /// </summary>
        private int checkedStep = -1;
        /// <summary>
        /// Set when a way that was found is lost to something blocking it; Think then sinks him and
        /// lets him come out again at once.
        /// </summary>
        private bool shutOut;
        private float blockedAt = -99f;
        /// <summary>
        /// visC is the eased wall centre; blendOff, blendRot and blendT carry a 0.22 s blend from
        /// the old body placement to the new one when he changes between floor and wall.
        /// </summary>
        private Vector3 visC, blendOff;
        private float visFor;
        private Quaternion blendRot = Quaternion.identity;
        private float blendT = 1f;
        /// <summary>
        /// Asks WallBody to reseat the hand and foot grips after the first wall placement, once pos
        /// and rot are on the wall.
        /// </summary>
        private bool seatGripsNext;
        /// <summary>
        /// His flat heading on the floor, always kept horizontal and of unit length.
        /// </summary>
        private Vector3 fwdF = Vector3.forward;
        /// <summary>
        /// speed is his floor speed, turnVel his eased turning rate, and phase the gait angle,
        /// where each half turn (π) is one footfall.
        /// </summary>
        private float speed, turnVel, phase;
        private float nextLook;
        /// <summary>
        /// Seconds he has had a finished plan that does not bring him within reach; it is reset
        /// while reachable or before the first plan.
        /// </summary>
        private float unreachableFor;
        /// <summary>
        /// Refreshed every 0.1 s in Think: whether a ray from his head reaches the player's middle.
        /// </summary>
        private bool sees;
        /// <summary>
        /// Whether the route's last node has a clear line to the player; kept true while a plan
        /// reaches them.
        /// </summary>
        private bool endClear = true;
        private Vector3 lastSeenAt;
        /// <summary>
        /// An eased estimate of the player's velocity, from the frame-to-frame change of their
        /// middle, used to lead leaps.
        /// </summary>
        private Vector3 theirVel, theirLast;
        /// <summary>
        /// Toggled by the hnr-john-debug command; turns on the half-second trace line in Think.
        /// </summary>
        internal static bool Debug;
        private float nextTrace;
        /// <summary>
        /// When and where the player last stood, for WayGoal's grace after a jump.
        /// </summary>
        private float lastGround = -99f;
        private Vector3 lastGroundAt;
        /// <summary>
        /// Set while a JohnGrab runs; Frame does nothing then, and Hurt, BeginSink and HideNow
        /// return without effect.
        /// </summary>
        internal JohnGrab grab;

        // In the hole: where and when he may come out.
        private float hiddenUntil;
        /// <summary>
        /// reachableFor counts seconds with a usable spot; waitingFor counts seconds since he
        /// became free to come out.
        /// </summary>
        private float reachableFor, waitingFor;
        /// <summary>
        /// netSaid: waited NetAfter seconds, so a spot no longer needs a found way to the player;
        /// quickOut: the next emergence needs only half a second.
        /// </summary>
        private bool netSaid, quickOut;
        /// <summary>
        /// How many warning sounds he has played while getting ready to come out, from 0 to 3.
        /// </summary>
        private int warned;
        /// <summary>
        /// When a spot last passed; reachableFor keeps counting for 3 s after it so a fresh spot
        /// search does not reset it.
        /// </summary>
        private float lastWayAt = -99f;
        /// <summary>
        /// The first emergence of this object waits only half a second for a spot and plays no
        /// warnings.
        /// </summary>
        private bool firstOut = true;
        /// <summary>
        /// spot is an accepted place to come out; cand is one being tested by spotFinder, which
        /// becomes the spot through TakeCand.
        /// </summary>
        private bool spotOk, spotSearching, spotWall;
        private Vector3 spotAt, spotN, spotC;
        private Vector3 candAt, candN, candC;
        private bool candWall;
        private float nextSpot;
        /// <summary>
        /// The hole effect opened by an emerge, sink or death; it is closed and cleared when that
        /// act ends.
        /// </summary>
        private Hole openHole;
        /// <summary>
        /// A sink asked for while he was neither on a floor nor on a wall; Frame starts it with
        /// sinkHide and sinkQuick once he is.
        /// </summary>
        private bool sinkPending;
        private float sinkHide;
        private bool sinkQuick;
        /// <summary>
        /// Set when he sinks because the player is in a safe room; Touchable is false while it is
        /// set.
        /// </summary>
        private bool safeSink;
        internal bool dying;
        private float hurtFlash;
        private float lastHurtSound = -9f;
        /// <summary>
        /// Whether his last crawling mode was on a wall; Ending uses it to choose the wall death
        /// when he dies during an act.
        /// </summary>
        private bool onWall;
        internal Mode mode;
        /// <summary>
        /// pos is his feet point and rot his whole rotation; ApplyPose writes both to the transform
        /// each frame.
        /// </summary>
        internal Vector3 pos;
        internal Quaternion rot = Quaternion.identity;
        /// <summary>
        /// His own clock, advanced only by Frame when it runs (not while grabbed); every timer in
        /// this class compares against it.
        /// </summary>
        private float life;
        /// <summary>
        /// True while out and after the player; it speeds the heartbeat, and StartLandFloor's
        /// landing ends early while it is set.
        /// </summary>
        private bool hunting;

        /// <summary>
        /// The top of the standing overlap capsule in StandOut, measured from the feet.
        /// </summary>
        private const float HColl = 3f;
        /// <summary>
        /// The gap kept between his flying capsule and anything it strikes.
        /// </summary>
        private const float SkinW = 0.03f;
        /// <summary>
        /// The physics back-face setting saved by BackOn and put back by BackOff; the two must pair
        /// one to one.
        /// </summary>
        private static bool backWas;
        /// <summary>
        /// Hit-stop seconds left; while above zero Frame only checks where he is and lets platforms
        /// carry him.
        /// </summary>
        private float freeze;
        /// <summary>
        /// Frame timing totals for the debug trace; TakeCpu reports and resets them.
        /// </summary>
        private double cpuSum, cpuMax;
        private int cpuFrames;
        /// <summary>
        /// His centre last frame, for WatchThrough; lastMiddleSet is false when last frame was not
        /// a moving mode.
        /// </summary>
        private Vector3 lastMiddle;
        private bool lastMiddleSet;
        private float nextThroughLog;
        /// <summary>
        /// The running act: a closure called each Act frame with dt, while actT counts seconds
        /// since StartAct.
        /// </summary>
        private Action<float> act;
        private float actT;
        /// <summary>
        /// The running act's name; WatchedAct, OffFrom and LeaveForSafety read it, so the names are
        /// part of the logic.
        /// </summary>
        internal string actName = "";
        /// <summary>
        /// Makes Touchable false; acts set it while he is still coming out of or going into the
        /// ground.
        /// </summary>
        private bool noTouch;

        // On a wall.
        private Vector3 wn = Vector3.forward;
        /// <summary>
        /// wallP is any point on the wall plane (OnWall projects onto it) and wvel his velocity
        /// along the wall.
        /// </summary>
        private Vector3 wallP, wvel;
        /// <summary>
        /// The direction his head points along the surface, set through wAng, PlaceOnWall or
        /// WallBody.
        /// </summary>
        private Vector3 headT = Vector3.up;
        private float wAngF = Mathf.PI * 0.5f;
        /// <summary>
        /// +1 when he climbs head up, −1 head down; WallBody keeps it with hysteresis.
        /// </summary>
        private int wflip = 1;
        /// <summary>
        /// The climbing gait clock: each whole number is one cycle, in which each diagonal pair of
        /// limbs steps once.
        /// </summary>
        private float wphase;
        /// <summary>
        /// A surge after a hand lands, set to 1 and fading at 3.2 a second; it speeds his climb and
        /// pushes the body in.
        /// </summary>
        private float pulse;
        private readonly Grip[] grips = new Grip[4];
        /// <summary>
        /// Twenty directions built once by SenseDirs; Attach casts along them when no floor or wall
        /// is known.
        /// </summary>
        private static Vector3[] senseDirs;
        /// <summary>
        /// The radius of the wall body capsule in BodyOut.
        /// </summary>
        private const float BodyR = 0.28f;

        // In the air.
        private Vector3 airC, vel;
        /// <summary>
        /// Rotations for a flight: as he left (airFrom), facing along it (airMid) and as he will
        /// land (airTo).
        /// </summary>
        private Quaternion airFrom, airTo, airMid;
        /// <summary>
        /// airT is seconds in the air, airFor the expected flight time, and airSplit the share of
        /// the turn given to airFrom → airMid.
        /// </summary>
        private float airT, airFor, airSplit;
        /// <summary>
        /// The next flight time at which AirTick looks for ground far below.
        /// </summary>
        private float nextAbyss;
        /// <summary>
        /// The current flight is a leap at the player: the floor landing then faces them and the
        /// arms reach forward.
        /// </summary>
        private bool leapAtThem;
        /// <summary>
        /// The earliest life time for another leap.
        /// </summary>
        private float leapReady;
        /// <summary>
        /// Set by StartLeap for the take-off at the end of its crouch.
        /// </summary>
        private Vector3 leapVel;
        private float leapFor;
        /// <summary>
        /// The life time of the next mood sound in Voice.
        /// </summary>
        private float nextVoice;

        // Riding on moving things.
        private Transform rideOn;
        /// <summary>
        /// rideOn is what the current route node is pinned to; rideLast is its local-to-world
        /// matrix at the last check, so the change between frames can be applied to him.
        /// </summary>
        private Matrix4x4 rideLast;
        private Transform actOn;
        /// <summary>
        /// actOn is what he rode when the act began, actStart its inverse matrix then, and actMap =
        /// current matrix × actStart, the movement since.
        /// </summary>
        private Matrix4x4 actStart, actMap;
        private bool actMapped;
        /// <summary>
        /// pos, rot and the aim points as the act closure left them, before AfterAct mapped them;
        /// BeforeAct puts them back so the closure keeps working in the act's starting frame.
        /// </summary>
        private bool frozenSaved;
        private Vector3 frozPos;
        private Quaternion frozRot;
        private readonly Vector3[] frozAim = new Vector3[4];
        /// <summary>
        /// The transforms the accepted spot and the candidate lie on, with the point, centre and
        /// normal held in those transforms' local frames.
        /// </summary>
        private Transform spotOn, candOn;
        private Vector3 spotLAt, spotLC, spotLN;
        private Vector3 candLAt, candLC, candLN;
        /// <summary>
        /// The last carrier logged, and when another may be logged.
        /// </summary>
        private Transform saidRide;
        private float nextRideSay;
        /// <summary>
        /// A per-frame cache of one transform's world-to-local matrix and inverse rotation, so
        /// repeated Pin calls on the same thing in one frame reuse them.
        /// </summary>
        private static Transform pinT;
        private static int pinFrame = -1;
        private static Matrix4x4 pinW2L;
        private static Quaternion pinInv;

        // Tuning.
        internal static int SearchBudget = 2000;
        /// <summary>
        /// Expansions per frame, further capped by SearchMs milliseconds.
        /// </summary>
        internal static int ExpandPerFrame = 30;
        internal static double SearchMs = 1d;
        private static readonly Stopwatch searchClock = new Stopwatch();
        /// <summary>
        /// A search node counts as reaching the goal when its centre is closer than this.
        /// </summary>
        internal static float GoalReach = 1f;
        /// <summary>
        /// Cost multipliers per unit of step length on walls and ceilings, against 1 on floors, so
        /// routes prefer the ground.
        /// </summary>
        internal static float WallCost = 2f;
        internal static float CeilingCost = 2.6f;
        /// <summary>
        /// Within this distance, and further than 1.2, Think may leap at a player it sees.
        /// </summary>
        internal static float CloseLeap = 5f;
        /// <summary>
        /// Seconds after the player leaves the ground during which WayGoal still routes to the
        /// ground below them.
        /// </summary>
        internal static float JumpGrace = 1.5f;
        /// <summary>
        /// Seconds waiting to come out after which a spot no longer needs a found way to the
        /// player.
        /// </summary>
        internal static float NetAfter = 75f;
        /// <summary>
        /// Hiding times: at a run's start (less the time Arrive waited), after a revive, and after
        /// letting go of a grab.
        /// </summary>
        internal static float FirstHide = 30f;
        internal static float ReviveHide = 30f;
        internal static float TotemHide = 25f;
        /// <summary>
        /// Seconds a spot must keep being usable before he comes out of it, except on the first or
        /// a quick emergence.
        /// </summary>
        internal static float ReachNeeded = 10f;
        /// <summary>
        /// The six axis directions InsideSolid casts along.
        /// </summary>
        private static readonly Vector3[] Outward = { Vector3.up, Vector3.down, Vector3.left, Vector3.right, Vector3.forward, Vector3.back };
        /// <summary>
        /// The emerge acts run this many times faster, divided by √Weight.
        /// </summary>
        internal static float EmergeSpeed = 1.25f;
        internal static float WalkSpeed = 2.4f;
        internal static float RunSpeed = 8.2f;
        internal static float Accel = 26f;
        internal static float TurnRate = 6.5f;
        /// <summary>
        /// Floor distance per gait cycle; phase advances 2π for each.
        /// </summary>
        internal static float Stride = 2.34375f;
        internal static float RunAmp = 1.9f;
        internal static float RunLean = 0.34f;
        internal static float StepBob = 2.4f;
        internal static float Bank = 0.1f;
        internal static float FootShake = 0.25f;
        internal static float ClimbSpeed = 3.2f;
        /// <summary>
        /// Wall distance per grip cycle at speed; StepTrigger is how far a planted limb may lag its
        /// ideal before a step is forced; GripLift how far a limb lifts off the wall.
        /// </summary>
        internal static float WallStride = 1.71875f;
        internal static float StepTime = 0.16f;
        internal static float StepTrigger = 0.46875f;
        internal static float GripLift = 0.390625f;
        /// <summary>
        /// How much of his climb speed comes from the hand-plant pulse rather than a steady rate.
        /// </summary>
        internal static float Surge = 0.85f;
        internal static float WallTurn = 5.5f;
        internal static float WallTilt = 0.3f;
        /// <summary>
        /// Fall acceleration, scaled by √Weight wherever it is used.
        /// </summary>
        internal static float Gravity = 40f;
        internal static float LeapRange = 15f;
        internal static float LeapCooldown = 0.45f;
        internal static float Weight = 0.8f;
        internal static float JumpArc = 1.4f;
        /// <summary>
        /// Crouch time before a leap, scaled by Weight and shortened to 70% for a leap at the
        /// player.
        /// </summary>
        internal static float AntTime = 0.22f;
        internal static float HitStopTime = 0.06f;
        internal static float Squash = 0.3f;
        internal static float LandDip = 8f;
        internal static float LandTime = 0.7f;
        internal static float WallSlide = 0.46875f;
        /// <summary>
        /// Seconds out of reach before Think sends him into a hole.
        /// </summary>
        internal static float UnreachableLimit = 10f;
        /// <summary>
        /// Touch reach added beyond the body radius plus the player's radius; LimbReach is the same
        /// for a limb.
        /// </summary>
        internal static float KillReach = 0.75f;
        internal static float LimbReach = 0.25f;

        /// <summary>
        /// -1 means not fetched yet; the Mask getter fills it on first use.
        /// </summary>
        private static int mask = -1;
        /// <summary>
        /// A shared result buffer for every cast; a cast reports at most 32 hits.
        /// </summary>
        private static readonly RaycastHit[] hits = new RaycastHit[32];
        /// <summary>
        /// A shared overlap buffer of 16, used by Room, Overlaps, StandOut and BodyOut.
        /// </summary>
        private static readonly Collider[] overlaps = new Collider[16];
        /// <summary>
        /// Instance id to ignored, filled by Ignored; cleared whole when it passes 8192 entries.
        /// </summary>
        private static readonly Dictionary<int, bool> ignoredOf = new Dictionary<int, bool>();
        private static readonly Stopwatch frameClock = new Stopwatch();
        /// <summary>
        /// Where hands and feet rest on a wall, in model pixels from his feet: hands 17 to each
        /// side and 55 up, feet 8.5 to each side at 0.
        /// </summary>
        private static readonly Vector3[] GripLocal = { new Vector3( 17f, 55f, 0f ), new Vector3( -17f, 55f, 0f ), new Vector3( 8.5f, 0f, 0f ), new Vector3( -8.5f, 0f, 0f ) };
        /// <summary>
        /// Diagonal pairs: right arm with left leg in group 0, left arm with right leg in group 1;
        /// group 1 runs half a grip cycle behind group 0.
        /// </summary>
        private static readonly int[] Group = { 0, 1, 1, 0 };

        /// <summary>
        /// Builds his objects, so it needs defs and skinTex loaded; Spawn calls LoadModel first.
        /// </summary>
        private void Build()
        {
            cmG = new GameObject( "CM" ).transform; cmG.SetParent( transform, false );
            cmG.localPosition = Vector3.up * CM;
            offG = new GameObject( "Off" ).transform; offG.SetParent( cmG, false );
            offG.localPosition = Vector3.down * CM;
            sqG = new GameObject( "Squash" ).transform; sqG.SetParent( offG, false );
            model = new GameObject( "Model" ).transform; model.SetParent( sqG, false );
            model.localScale = Vector3.one * Px;

            // The world material when there is one, otherwise a Standard-shader material, copied
            // so its colour can change without touching the source.
            Material src = MCItems.WorldMat != null ? MCItems.WorldMat : new Material( Shader.Find( "Standard" ) );
            skinMat = new Material( src ) { name = EntityName, mainTexture = skinTex, mainTextureScale = Vector2.one, mainTextureOffset = Vector2.zero };
            if ( skinMat.HasProperty( "_Color" ) ) skinMat.color = Color.white;
            // The glow and heart layers use the sprite shader; the heart starts fully transparent
            // and GlowTick raises its alpha from heartGlow.
            Shader sprites = Shader.Find( "Sprites/Default" );
            if ( glowTex != null && sprites != null )
                glowMat = new Material( sprites ) { name = EntityName + "_Glow", mainTexture = glowTex,
                    color = new Color( 1f, 1f, 1f, 0.6f ) };
            if ( heartTex != null && sprites != null )
                heartMat = new Material( sprites ) { name = EntityName + "_Heart", mainTexture = heartTex,
                    color = new Color( 1f, 1f, 1f, 0f ) };

            Dictionary<string, Vector3> pivots = new Dictionary<string, Vector3>();
            Dictionary<string, Transform> made = new Dictionary<string, Transform>();
            foreach ( BoneDef d in defs )
            {
                GameObject go = new GameObject( d.Name ) { layer = gameObject.layer };
                // A parent of "-" or one not made yet puts the bone straight under the model root.
                Transform parent = d.Parent == "-" || !made.ContainsKey( d.Parent ) ? model : made[d.Parent];
                go.transform.SetParent( parent, false );
                // Pivots in the file are absolute, so a child's local position is its pivot minus
                // its parent's: pivot (0, 24, 0) under a body at (0, 12, 0) gives (0, 12, 0)
                // pixels, then Map flips z.
                Vector3 rel = parent == model ? Vector3.zero : pivots[d.Parent];
                go.transform.localPosition = Map( d.Pivot - rel );
                pivots[d.Name] = d.Pivot;
                made[d.Name] = go.transform;
                if ( d.Cubes.Count == 0 ) continue;
                // Two meshes per bone: the skin, and a copy with its faces pushed 0.12 pixels
                // outward for the paint layers.
                Mesh mesh = BoneMesh( d, 0f );
                Mesh over = BoneMesh( d, 0.12f );
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                go.AddComponent<MeshRenderer>().sharedMaterial = skinMat;
                // paint layers over this bone (glow.png, heart.png): the mesh pushed
                // a little out, only where the layer has something on the bone
                foreach ( var (lt, lm, ln) in new[] { ( glowTex, glowMat, "Glow" ), ( heartTex, heartMat, "Heart" ) } )
                {
                    // A layer is added only when its texture and material exist and the texture
                    // has some visible pixel in this bone's part of the layout.
                    if ( lt == null || lm == null || !Paints( lt, d ) ) continue;
                    GameObject lay = new GameObject( ln ) { layer = gameObject.layer };
                    lay.transform.SetParent( go.transform, false );
                    lay.AddComponent<MeshFilter>().sharedMesh = over;
                    lay.AddComponent<MeshRenderer>().sharedMaterial = lm;
                }
            }

            // Bones found by name; a missing name leaves the field null, and the code that uses
            // these fields checks for that.
            made.TryGetValue( "bone", out boneRoot );
            made.TryGetValue( "body", out bodyB );
            made.TryGetValue( "head", out headB );
            for ( int i = 0; i < 4; i++ ) made.TryGetValue( LimbNames[i], out limbs[i] );

            // A capsule standing along local y, radius 0.55 and height 3.90625 with its centre at
            // half height; FitBody later moves and turns it with the body bone.
            col = gameObject.AddComponent<CapsuleCollider>();
            col.radius = Radius; col.height = Height;
            col.center = Vector3.up * ( Height * 0.5f ); col.direction = 1;
            // Kinematic with no gravity: he moves only by having his transform set.
            Rigidbody rb = gameObject.AddComponent<Rigidbody>();
            rb.isKinematic = true; rb.useGravity = false;
            gameObject.layer = LayerMask.NameToLayer( "Default" );
            // Cached for Show; the true argument includes renderers that are disabled now.
            renderers = GetComponentsInChildren<Renderer>( true );
        }

        // A bone's cubes as one mesh; out_ > 0 pushes every face that far out
        // (the paint layers over the skin).
        private static Mesh BoneMesh( BoneDef d, float out_ )
        {
            // Builds one mesh from all of a bone's cubes, and when out_ > 0 pushes every face that
            // far out.
            List<Vector3> verts = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> tris = new List<int>();
            foreach ( var (from, size, u, v) in d.Cubes )
            {
                // x and y are taken relative to the pivot, while z is mirrored: from.z = 2 and
                // size.z = 4 with pivot z 0 give a corner at z = −6, a box from −6 to −2.
                Vector3 corner = new Vector3( from.x - d.Pivot.x, from.y - d.Pivot.y, d.Pivot.z - from.z - size.z );
                int first = verts.Count;
                Herobrine.Box( verts, uvs, tris, corner, size, u, v, texW, texH );
                if ( out_ <= 0f ) continue;
                Vector3 far = corner + size;
                // Walks the new vertices four at a time, treating each run of four as one face,
                // and finds the axis on which all four share one coordinate.
                for ( int q = first; q < verts.Count; q += 4 )
                {
                    for ( int axis = 0; axis < 3; axis++ )
                    {
                        float at = verts[q][axis];
                        if ( Mathf.Abs( verts[q + 1][axis] - at ) > 0.0001f || Mathf.Abs( verts[q + 2][axis] - at ) > 0.0001f
                            || Mathf.Abs( verts[q + 3][axis] - at ) > 0.0001f ) continue;
                        // A face at the cube's far side on that axis moves +out_ and a face at the
                        // near side −out_, so with out_ 0.12 the layer mesh sits 0.12 pixels
                        // outside the skin.
                        float push = Mathf.Abs( at - far[axis] ) < 0.0001f ? out_ : -out_;
                        for ( int r = 0; r < 4; r++ )
                        {
                            Vector3 p = verts[q + r];
                            p[axis] += push;
                            verts[q + r] = p;
                        }
                        // Only the first axis shared by all four vertices is pushed.
                        break;
                    }
                }
            }
            Mesh mesh = new Mesh { name = "John_" + d.Name + ( out_ > 0f ? "_over" : "" ) };
            mesh.SetVertices( verts );
            mesh.SetUVs( 0, uvs );
            mesh.SetTriangles( tris, 0 );
            // Normals are recomputed from the final triangles, after any pushing.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        // Whether a texture has anything in a bone's part of the skin layout.
        private static bool Paints( Texture2D t, BoneDef d )
        {
            // Each cube's region is 2·sx + 2·sz wide and sy + sz tall from (u, v); a cube 8×12×4
            // at (16, 16) looks at a 24×16 pixel rectangle.
            foreach ( var (_, size, u, v) in d.Cubes )
            {
                int w = (int)( 2f * size.x + 2f * size.z );
                int h = (int)( size.y + size.z );
                for ( int y = v; y < v + h; y++ )
                    for ( int x = u; x < u + w; x++ )
                        if ( x >= 0 && y >= 0 && x < t.width && y < t.height && t.GetPixel( x, t.height - 1 - y ).a > 0.02f )
                            return true;
            }
            return false;
        }

        /// <summary>
        /// Turns every renderer and the collider on or off; a hidden creature has no collider to be
        /// hit.
        /// </summary>
        internal void Show( bool on )
        {
            if ( renderers != null )
                foreach ( Renderer r in renderers )
                    if ( r != null ) r.enabled = on;
            if ( col != null ) col.enabled = on;
        }

        /// <summary>
        /// Any index other than 0, 1 or 2 gives l3.
        /// </summary>
        private static Vector3 Get( in Pose p, int i )
        {
            switch ( i ) { case 2: return p.l2; case 1: return p.l1; case 0: return p.l0; }
            return p.l3;
        }

        /// <summary>
        /// The neutral pose each pose builder starts from: no rotations or offset, no squash, no
        /// air turn and no limb reach.
        /// </summary>
        private void ResetTarget()
        {
            T.off = T.body = T.head = T.l0 = T.l1 = T.l2 = T.l3 = Vector3.zero;
            T.sq = T.sqF = 1f; T.air = Quaternion.identity;
            for ( int i = 0; i < 4; i++ ) aimW[i] = 0f;
        }
        /// <summary>
        /// Makes the shown pose equal the target at once, aim weights included, with no easing.
        /// </summary>
        private void SnapPose()
        {
            S = T;
            for ( int i = 0; i < 4; i++ ) aimS[i] = aimW[i];
        }
        /// <summary>
        /// Eases S toward T (aim weights at their own rate of 17.6), writes the transform, squash
        /// and bone rotations, bends aimed limbs, then fits the collider; with dt of 0, k is 0 and
        /// nothing is eased.
        /// </summary>
        private void ApplyPose( float dt )
        {
            float k = 1f - Mathf.Exp( -Blend * dt );
            S.off = Vector3.Lerp( S.off, T.off, k );
            S.body = Vector3.Lerp( S.body, T.body, k );
            S.head = Vector3.Lerp( S.head, T.head, k );
            S.l0 = Vector3.Lerp( S.l0, T.l0, k ); S.l1 = Vector3.Lerp( S.l1, T.l1, k );
            S.l2 = Vector3.Lerp( S.l2, T.l2, k ); S.l3 = Vector3.Lerp( S.l3, T.l3, k );
            S.sq = Mathf.Lerp( S.sq, T.sq, k ); S.sqF = Mathf.Lerp( S.sqF, T.sqF, k );
            S.air = Quaternion.Slerp( S.air, T.air, k );
            float kAim = 1f - Mathf.Exp( -17.6f * dt );
            for ( int i = 0; i < 4; i++ ) aimS[i] = Mathf.Lerp( aimS[i], aimW[i], kAim );

            transform.SetPositionAndRotation( pos, rot );
            cmG.localRotation = S.air;
            // sx = 1/√(sq·sqF) keeps the volume near the same: sq 0.7 with sqF 1 gives sx ≈ 1.195;
            // the 0.05 floor keeps the root away from zero.
            float sx = 1f / Mathf.Sqrt( Mathf.Max( 0.05f, S.sq * S.sqF ) );
            sqG.localScale = new Vector3( sx, S.sq, S.sqF );

            // The root bone's offset is in model pixels, with z flipped like the pivots.
            if ( boneRoot != null ) boneRoot.localPosition = Map( S.off );
            if ( bodyB != null ) bodyB.localRotation = BB( S.body );
            if ( headB != null ) headB.localRotation = BB( S.head );
            for ( int i = 0; i < 4; i++ )
                if ( limbs[i] != null ) limbs[i].localRotation = BB( Get( S, i ) );

            // limbs reaching for a point (a grip, a hand on the ground): the bone
            // turned toward it by its weight
            for ( int i = 0; i < 4; i++ )
            {
                float w = aimS[i];
                Transform bone = limbs[i];
                if ( w < 0.002f || bone == null ) continue;
                // want runs from the limb's pivot to the aim point, in the parent's space, where
                // the bone's local position is its pivot.
                Vector3 want = bone.parent.InverseTransformPoint( aimP[i] ) - bone.localPosition;
                if ( want.sqrMagnitude < 1e-6f ) continue;
                // Limbs hang along their local down, so fk turns that axis onto want; w then
                // blends from the animated rotation (0) to fully aimed (1).
                Quaternion fk = Quaternion.FromToRotation( bone.localRotation * Vector3.down, want.normalized ) * bone.localRotation;
                bone.localRotation = Quaternion.Slerp( bone.localRotation, fk, Mathf.Clamp01( w ) );
            }
            FitBody();
        }

        // the collider follows the body bone's mesh and leaning
        private void FitBody()
        {
            // Does nothing while the collider is disabled, as it is when he is hidden.
            if ( col == null || bodyB == null || !col.enabled ) return;
            if ( bodyRend == null )
            {
                bodyRend = bodyB.GetComponent<MeshRenderer>();
                if ( bodyRend == null ) return;
            }
            // The capsule's centre follows the body mesh's bounds, so it moves with offsets and
            // leaning.
            col.center = transform.InverseTransformPoint( bodyRend.bounds.center );
            Vector3 a = transform.InverseTransformDirection( bodyB.up );   // body bone local up
            float ax = Mathf.Abs( a.x ), ay = Mathf.Abs( a.y ), az = Mathf.Abs( a.z );
            // The capsule lies along whichever local axis the body bone's up is most aligned with:
            // when the body leans so its up lies mostly along local z, the capsule lies along z.
            col.direction = ay >= ax && ay >= az ? 1 : ax >= az ? 0 : 2;
        }

        internal Vector3 LimbPivot( int i )
        {
            // His feet point when the limb bone is missing.
            return limbs[i] != null ? limbs[i].position : pos;
        }

        // A limb's capsule this frame: the pivot down the measured length, radius
        // likewise; false if the limb has no parts.
        internal bool LimbSegment( int i, out Vector3 a, out Vector3 b, out float rad )
        {
            // Measures the limbs on the first call; false when the limb has no bone or no measured
            // length.
            Transform lm = limbs[i];
            a = b = Vector3.zero; rad = 0f;
            if ( lm == null ) return false;
            if ( !limbsMeasured ) MeasureLimbs();
            if ( limbLen[i] <= 0f ) return false;
            a = lm.TransformPoint( limbAxis[i] );
            b = lm.TransformPoint( limbAxis[i] + Vector3.down * limbLen[i] );
            // The radius uses the x scale only.
            rad = limbRad[i] * lm.lossyScale.x;
            return true;
        }

        /// <summary>
        /// Runs once: takes the eight corners of every mesh's bounds under each limb, the paint
        /// layers included, in the limb's local space.
        /// </summary>
        private void MeasureLimbs()
        {
            limbsMeasured = true;
            for ( int i = 0; i < 4; i++ )
            {
                Transform lm = limbs[i];
                if ( lm == null ) continue;
                float minY = 0f; Vector3 minP = Vector3.one * float.MaxValue, maxP = Vector3.one * float.MinValue;
                foreach ( MeshFilter mf in lm.GetComponentsInChildren<MeshFilter>( true ) )
                {
                    if ( mf.sharedMesh == null ) continue;
                    Bounds b = mf.sharedMesh.bounds;
                    for ( int k = 0; k < 8; k++ )
                    {
                        Vector3 lp = b.center + Vector3.Scale( b.extents,
                            new Vector3( ( k & 1 ) == 0 ? -1f : 1f, ( k & 2 ) == 0 ? -1f : 1f,
                                ( k & 4 ) == 0 ? -1f : 1f ) );
                        Vector3 q = lm.InverseTransformPoint( mf.transform.TransformPoint( lp ) );
                        minY = Mathf.Min( minY, q.y );
                        minP = Vector3.Min( minP, q ); maxP = Vector3.Max( maxP, q );
                    }
                }
                // True only if at least one mesh corner was seen; otherwise the limb keeps zero
                // length.
                if ( minP.x <= maxP.x )
                {
                    // minY starts at 0, so the length is never negative: a limb reaching down to y
                    // = −12 with x and z from −2 to 2 gets length 12, axis (0, 0, 0) and radius 2
                    // pixels.
                    limbLen[i] = -minY;
                    limbAxis[i] = new Vector3( (minP.x + maxP.x) * 0.5f, 0f, (minP.z + maxP.z) * 0.5f );
                    limbRad[i] = Mathf.Max( maxP.x - minP.x, maxP.z - minP.z ) * 0.5f;
                    Plugin.Log.LogInfo( string.Format( "[john] limb {0}: {1:F2} long, {2:F2} thick (world)", i,
                        limbLen[i] * lm.lossyScale.x, limbRad[i] * lm.lossyScale.x ) );
                }
            }
        }

        // where the head is, and where he sees from (the face); world points
        // from the head bone this frame
        internal Vector3 HeadPos => headB != null ? headB.TransformPoint( new Vector3( 0f, 8f, -1f ) ) : pos + Up * (Height * 0.85f);
        internal Vector3 FacePos => headB != null ? headB.TransformPoint( new Vector3( 0f, 7f, 5f ) ) : pos + Up * (Height * 0.85f) + Fwd * 0.4f;
        /// <summary>
        /// The body centre CM along his current Up, so it tilts with him on walls and in the air.
        /// </summary>
        internal Vector3 Centre => pos + Up * CM;

        // the head turns toward the player's camera; w is strength, yaw capped
        private void HeadLook( float maxYaw, float w )
        {
            // d is the camera in his own pixels and axes; dropping 40 pixels measures from his
            // eyes.
            ENT_Player p = ENT_Player.playerObject;
            if ( w <= 0f || p == null || p.cam == null ) return;
            Vector3 d = transform.InverseTransformPoint( p.cam.transform.position ) / Px;   // his pixels, his axes
            d.y -= 40f;                                  // from the eyes, not the feet
            // Straight ahead gives yaw 0; a camera 45° to his right gives yaw −π/4, which the bone
            // rotation's negated y turns to the right, before the maxYaw cap.
            float yaw = Mathf.Atan2( -d.x, d.z );
            float pitch = Mathf.Atan2( d.y, Mathf.Sqrt( d.x * d.x + d.z * d.z ) );
            T.head.y += Mathf.Clamp( yaw, -maxYaw, maxYaw ) * w;
            // Pitch is softened to 40% and kept between −0.3 and 0.4 radians.
            T.head.x += Mathf.Clamp( pitch * 0.4f, -0.3f, 0.4f ) * w;
        }

        // Rare sharp head turns: a springy kick every TwitchEvery or so; scale
        // damps them as he moves.
        private void TwitchTick( float dt, float scale = 1f )
        {
            // Kicks come every 2.7 to 6.3 s (4.5 × 0.6 to 1.4) at 9 to 14 radians a second in a
            // random direction.
            nextTwitch -= dt;
            if ( nextTwitch <= 0f )
            {
                twitchV += Random.Range( 9f, 14f ) * (Random.value < 0.5f ? -1f : 1f);
                nextTwitch = TwitchEvery * Random.Range( 0.6f, 1.4f );
            }
            // A spring of stiffness 60 and damping 7 pulls the twitch back to zero over a fraction
            // of a second.
            twitchV += (-twitch * 60f - twitchV * 7f) * dt;
            twitch += twitchV * dt;
            // The roll goes in full and a little nod follows its size; scale 0 removes both.
            T.head.z += twitch * 0.5f * scale;
            T.head.x += Mathf.Abs( twitch ) * 0.12f * scale;
        }

        // Standing still is breathed, not frozen: a slow head and body sway plus
        // the chest rising; amt is how much of it.
        private void IdleBreath( float amt = 1f )
        {
            // The sway runs at 2 radians a second, a cycle about every 3.14 s, with the body a
            // quarter turn out of step with the head; the chest squash is ±1.2% at another rate so
            // the two do not line up.
            float t = life * 2f;
            float s = Mathf.Cos( t ), co = Mathf.Sin( t );
            T.head.z += 0.06f * s * amt; T.head.x -= 0.06f * co * amt;
            T.body.z += 0.025f * co * amt; T.body.x -= 0.025f * s * amt;
            T.sq *= 1f + 0.012f * Mathf.Sin( life * 1.7f ) * amt;
        }

        // The heart layer fades after each beat; the glow layer breathes and
        // brightens with it.
        private void GlowTick( float dt )
        {
            // heartGlow falls from 1 to 0 in about 0.31 s (1/3.2).
            heartGlow = Mathf.Max( 0f, heartGlow - dt * 3.2f );
            if ( heartMat != null ) heartMat.color = new Color( 1f, 1f, 1f, Mathf.Clamp01( heartGlow ) );
            if ( glowMat != null )
                glowMat.color = new Color( 1f, 1f, 1f, 0.45f + 0.25f * Mathf.Sin( life * 1.3f ) + 0.3f * heartGlow );
            HurtTick( dt );
        }

        private AudioSource Source( string n, float near, float vol )
        {
            GameObject go = new GameObject( n );
            go.transform.SetParent( transform, false );
            go.transform.localPosition = Vector3.up * CM;
            AudioSource a = go.AddComponent<AudioSource>();
            a.playOnAwake = false; a.spatialBlend = 1f;
            a.minDistance = near; a.maxDistance = 70f; a.rolloffMode = AudioRolloffMode.Logarithmic;
            a.volume = vol;
            if ( AudioManager.instance != null ) a.outputAudioMixerGroup = AudioManager.instance.gameMixer;
            return a;
        }

        // A voice line; cut lets it interrupt one already playing.
        internal bool Say( AudioClip[] set, float vol = 1f, bool cut = false )
        {
            // Fails when there is no voice source, when a line is playing and cut is false, or
            // when the set has no clips yet.
            if ( voice == null || voice.isPlaying && !cut ) return false;
            AudioClip c = Sounds.Take( set );
            if ( c == null ) return false;
            voice.Stop();
            // Each line plays at a random pitch around 1, from Sounds.Pitch.
            voice.clip = c; voice.volume = vol; voice.pitch = Sounds.Pitch();
            voice.Play();
            return true;
        }

        internal void Footstep( float vol )
        {
            // PlayOneShot lets steps overlap rather than cut each other.
            AudioClip c = Sounds.Take( Sounds.Step );
            if ( c == null || feet == null ) return;
            feet.pitch = Sounds.Pitch();
            feet.PlayOneShot( c, vol );
        }

        // A heartbeat, faster while he hunts.
        private void HeartTick()
        {
            // Beats every 0.62 s while hunting, else every 1.25 s; each beat sets heartGlow to 1
            // so the heart layer flashes.
            if ( life < nextBeat || heart == null ) return;
            bool fast = mode != Mode.Hidden && hunting;
            nextBeat = life + (fast ? 0.62f : 1.25f);
            heartGlow = 1f;
            AudioClip c = Sounds.Take( Sounds.Heartbeat );
            if ( c != null )
            {
                heart.pitch = 1f;
                heart.PlayOneShot( c, fast ? 0.9f : 0.6f );
            }
        }

        // Bits of stone off a surface.
        internal static void Crumbs( Vector3 at, Vector3 n, int count, float power = 1f )
        {
            // During a mapped act the point is carried into the world by ActPlace; nothing happens
            // without the stone texture.
            at = ActPlace( at );
            Texture2D stone = CommandBlock.Stone;
            if ( stone == null ) return;
            for ( int i = 0; i < count; i++ )
            {
                // Each piece flies off along the normal at 0.08 to 0.2 with a random scatter, all
                // scaled by power.
                Vector3 v = (n * Random.Range( 0.08f, 0.2f ) + Random.insideUnitSphere * 0.12f) * power;
                MCParticles.Sprite( MCParticles.One( MCParticles.Piece( stone ) ), at + Random.insideUnitSphere * 0.25f, v,
                    1f, 0.98f, Random.Range( 14, 34 ), 0.07f * Random.Range( 0.6f, 1.2f ), new Color( 0.55f, 0.55f, 0.58f ) );
            }
        }

        // A ring of dust spreading along a surface.
        internal static void Dust( Vector3 at, Vector3 n, int count, float power = 1f )
        {
            // a and b span the surface's plane, built from up or, for surfaces that face mostly up
            // or down, from right.
            at = ActPlace( at );
            Texture2D stone = CommandBlock.Stone;
            if ( stone == null ) return;
            Vector3 a = Vector3.Cross( n, Mathf.Abs( n.y ) < 0.9f ? Vector3.up : Vector3.right ).normalized;
            Vector3 b = Vector3.Cross( n, a );
            for ( int i = 0; i < count; i++ )
            {
                float ang = Random.value * Mathf.PI * 2f;
                // Each piece starts 0.4 out along a random direction in that plane and moves
                // further out with a slight lift off the surface.
                Vector3 outward = a * Mathf.Cos( ang ) + b * Mathf.Sin( ang );
                Vector3 v = (outward * Random.Range( 0.12f, 0.3f ) + n * 0.05f) * power;
                MCParticles.Sprite( MCParticles.One( MCParticles.Piece( stone ) ), at + outward * 0.4f + n * 0.05f, v,
                    0.2f, 0.85f, Random.Range( 10, 22 ), 0.09f * Random.Range( 0.6f, 1.3f ), new Color( 0.42f, 0.41f, 0.42f, 0.9f ) );
            }
        }

        // The camera shakes by how near the player is.
        internal static void Shake( Vector3 at, float amount )
        {
            // Strength falls with the square of nearness: 11 away gives near 0.5, so a shake of
            // 0.02 × amount × 0.25.
            at = ActPlace( at );
            ENT_Player p = ENT_Player.playerObject;
            if ( p == null || amount <= 0f ) return;
            float dist = Vector3.Distance( p.transform.position, at );
            float near = Mathf.Clamp01( 1f - dist / 22f );
            if ( near > 0f ) CL_CameraControl.Shake.Invoke( 0.02f * amount * near * near );
        }

        // One crawl step from a surface point: straight on into a wall ahead,
        // along the surface, or round an outer edge.
        private bool StepCrawl( Vector3 p, Vector3 n, Vector3 t, float s, out CNode to )
        {
            // Tries three moves in order: a sphere cast along t meets a wall within the step; else
            // a ray down from the step's end finds the surface going on; else a ray back from
            // below that end finds the face round an outer edge. Each new node is pinned to what
            // it lies on and must pass Room.
            to = default( CNode );
            Vector3 lifted = p + n * CrawlH;
            if ( Sphere( lifted, 0.2f, t, s, out RaycastHit wall ) )
            {
                // The wall face must point against the move by more than about 107° (dot below
                // −0.3); anything flatter to the move is refused.
                if ( Vector3.Dot( wall.normal, t ) > -0.3f ) return false;
                to.p = wall.point; to.n = wall.normal;
                // The pivot is where his centre line meets the wall, the corner turned at on the
                // way in.
                to.pivot = lifted + t * wall.distance;
                Pin( ref to, wall.collider.transform );
                return Room( to.p, to.n );
            }
            Vector3 ahead = lifted + t * s;
            if ( Ray( ahead, -n, 0.85f, out RaycastHit below ) )
            {
                // The surface below must stay within about 72° of the current one (dot at least
                // 0.3).
                if ( Vector3.Dot( below.normal, n ) < 0.3f ) return false;
                to.p = below.point; to.n = below.normal;
                to.pivot = ahead;
                Pin( ref to, below.collider.transform );
                return Room( to.p, to.n );
            }
            // From 0.85 under the step's end, the ray casts back toward the start, far enough to
            // find the face just round the edge.
            Vector3 under = ahead - n * 0.85f;
            if ( Ray( under, -t, s + CrawlH, out RaycastHit edge ) && Vector3.Dot( edge.normal, t ) > 0.3f )
            {
                to.p = edge.point; to.n = edge.normal;
                to.pivot = ahead;
                Pin( ref to, edge.collider.transform );
                return Room( to.p, to.n );
            }
            return false;
        }

        private bool Room( Vector3 p, Vector3 n )
        {
            // Any collider other than the player's or his own within the sphere means no room.
            int count = Physics.OverlapSphereNonAlloc( p + n * RoomOff, RoomR, overlaps, Mask, QueryTriggerInteraction.Ignore );
            for ( int i = 0; i < count; i++ )
                if ( !Ignored( overlaps[i] ) ) return false;
            return true;
        }

        // eight directions along a surface
        private static void Ways( Vector3 n, Vector3[] into )
        {
            // a is world up laid into the surface, or world forward when the normal is within
            // about 41° of vertical; b is square to it in the same plane.
            Vector3 a = Vector3.ProjectOnPlane( Mathf.Abs( n.y ) < 0.75f ? Vector3.up : Vector3.forward, n ).normalized;
            Vector3 b = Vector3.Cross( n, a );
            into[0] = a; into[1] = -a; into[2] = b; into[3] = -b;
            into[4] = (a + b).normalized; into[5] = (a - b).normalized;
            into[6] = (-a + b).normalized; into[7] = (-a - b).normalized;
        }

        private float SegLen( int i )
        {
            // A segment goes from node i's centre to the next node's pivot, then on to that node's
            // centre, so corners are walked round rather than cut.
            CNode a = route[i], b = route[i + 1];
            return Vector3.Distance( a.C, b.pivot ) + Vector3.Distance( b.pivot, b.C );
        }

        private Vector3 SegPoint( int i, float u, out Vector3 dir )
        {
            CNode a = route[i], b = route[i + 1];
            Vector3 from = a.C;
            // Example: a first leg of 0.4 and a second of 0.2 with u = 0.5 puts him half way along
            // the second leg.
            float first = Vector3.Distance( from, b.pivot );
            if ( u < first )
            {
                // A leg shorter than 0.0001 falls back to the direction from the start to the next
                // node's centre.
                dir = first > 0.0001f ? (b.pivot - from) / first : b.C - from;
                return first > 0.0001f ? Vector3.Lerp( from, b.pivot, u / first ) : from;
            }
            float second = Vector3.Distance( b.pivot, b.C );
            dir = second > 0.0001f ? (b.C - b.pivot) / second : b.C - from;
            return second > 0.0001f ? Vector3.Lerp( b.pivot, b.C, Sat( (u - first) / second ) ) : b.C;
        }

        private int FirstBlocked()
        {
            // The first step from his current one on that is no longer clear, or −1 when none is
            // blocked.
            for ( int i = Mathf.Max( 0, ri ); i < route.Count - 1; i++ )
                if ( !StepStillClear( i ) ) return i;
            return -1;
        }

        private string BlockerOf( int i )
        {
            // The name of the first collider across either leg of step i, with its parent's name,
            // for the log only.
            if ( i < 0 || i + 1 >= route.Count ) return "?";
            CNode a = route[i], b = route[i + 1];
            foreach ( var (from, to) in new[] { ( a.C, b.pivot ), ( b.pivot, b.C ) } )
            {
                Vector3 d = to - from;
                float len = d.magnitude;
                if ( len > 0.001f && Ray( from, d / len, len, out RaycastHit hit ) && hit.collider != null )
                    return (hit.collider.transform.parent != null ? hit.collider.transform.parent.name + "/" : "") + hit.collider.name;
            }
            return "?";
        }

        private bool StepStillClear( int i )
        {
            CNode a = route[i], b = route[i + 1];
            // A step is clear while it has not stretched past TornAt and both legs are open.
            return SegLen( i ) <= TornAt && Open( a.C, b.pivot ) && Open( b.pivot, b.C );
        }

        private bool Open( Vector3 x, Vector3 y )
        {
            Vector3 d = y - x;
            float len = d.magnitude;
            // A leg shorter than 0.001 counts as open.
            return len < 0.001f || !Ray( x, d / len, len, out RaycastHit _ );
        }

        private float RouteLeft()
        {
            // The distance left to the route's last node; 0 when he is at it or the route has one
            // node.
            if ( route.Count < 2 || ri >= route.Count - 1 ) return 0f;
            float left = SegLen( ri ) - ru;
            for ( int i = ri + 1; i < route.Count - 1; i++ ) left += SegLen( i );
            return left;
        }

        internal void ResetHunt()
        {
            // Drops the route and every planning state, and forces CrawlTick to hold on anew on
            // its next call.
            route.Clear();
            ri = 0;
            ru = rv = 0f;
            planning = false;
            planFound = false;
            everPlanned = false;
            shutOut = false;
            blockedAt = -99f;
            handoff = -1;
            nextPlan = 0f;
            unreachableFor = 0f;
            crawlFrame = -10;
        }

        // Takes hold of the nearest surface as the start of a new route; falls
        // when there is none.
        private bool Attach()
        {
            // On a floor he takes the ground within 1 below his feet; on a wall, a ray from his
            // centre 1.5 into the wall; otherwise the nearest of the twenty sense rays within 2.5.
            CNode at = default( CNode );
            bool got = false;
            Transform on = null;
            if ( mode == Mode.Floor && GroundBelow( pos, 1f, out RaycastHit ground ) )
            {
                at.p = ground.point; at.n = ground.normal;
                on = ground.collider != null ? ground.collider.transform : null;
                got = true;
            }
            else if ( mode == Mode.Wall && Ray( Centre, -wn, 1.5f, out RaycastHit wall ) )
            {
                at.p = wall.point; at.n = wall.normal;
                on = wall.collider.transform;
                got = true;
            }
            else
            {
                SenseDirs();
                float nearest = float.MaxValue;
                foreach ( Vector3 dir in senseDirs )
                {
                    if ( Ray( Centre, dir, 2.5f, out RaycastHit hit ) && hit.distance < nearest )
                    {
                        nearest = hit.distance;
                        at.p = hit.point; at.n = hit.normal;
                        on = hit.collider.transform;
                        got = true;
                    }
                }
            }
            if ( !got )
            {
                Plugin.Log.LogInfo( "[john] nothing to hold on to: falling" );
                EnterAir( Centre, Vector3.zero, Quaternion.LookRotation( Flat( Fwd ), Vector3.up ), 0.6f );
                return false;
            }
            // The new route is this one node, with its pivot at its own centre; nextPlan 0 lets a
            // search start at once.
            at.pivot = at.C;
            Pin( ref at, on );
            RideFrom( on );
            route.Clear();
            route.Add( at );
            ri = 0;
            ru = rv = 0f;
            planning = false;
            handoff = -1;
            nextPlan = 0f;
            checkedStep = -1;
            aC = at.C;
            aN = at.n;
            // On a floor he goes on facing his heading; on a wall, toward his head.
            aDir = mode == Mode.Floor ? fwdF : WUp;
            visC = Centre;
            visFor = 0f;
            blendT = 1f;
            return true;
        }

        /// <summary>
        /// Walks him along the route by rv this frame, checks each new step once, sets aC, aN and
        /// aDir, then lets the body follow.
        /// </summary>
        private void CrawlTick( float dt )
        {
            // When he did not crawl last frame, for example after an act, he first takes hold of
            // the nearest surface, and stops here if there is none.
            if ( crawlFrame != Time.frameCount - 1 && !Attach() ) return;
            crawlFrame = Time.frameCount;
            pulse = Mathf.Max( 0f, pulse - dt * 3.2f );
            // On a wall the climb speed swings with the pulse: 0.405 of ClimbSpeed between hand
            // plants and up to 1.595 just after one.
            float surge = mode == Mode.Wall ? 1f - Surge + Surge * (0.3f + 1.4f * pulse) : 1f;
            float left = RouteLeft();
            // want = min(top speed / √Weight, √(2·Accel·left)), which brakes him to a stop at the
            // route's end: with 0.5 left, √26 ≈ 5.1 wins over the floor top of 8.2 / 0.894 ≈ 9.17.
            float want = Mathf.Min( (mode == Mode.Floor ? RunSpeed : ClimbSpeed * surge) / Mathf.Sqrt( Wt ),
                Mathf.Sqrt( 2f * Accel * Mathf.Max( 0f, left ) ) );
            if ( mode == Mode.Floor && left > 0f )
            {
                // slow down into sharp turns
                Vector3 flat = aDir;
                flat.y = 0f;
                if ( flat.sqrMagnitude > 0.04f )
                    want *= Mathf.Lerp( 1f, 0.35f, Seg( Vector3.Angle( fwdF, flat ) * Mathf.Deg2Rad, 0.7f, 1.8f ) );
            }
            // He speeds up at Accel and slows at 1.5 times that, both divided by √Weight.
            rv = Mathf.MoveTowards( rv, want, (want > rv ? Accel : Accel * 1.5f) / Mathf.Sqrt( Wt ) * dt );
            float go = rv * dt;
            while ( ri < route.Count - 1 )
            {
                if ( checkedStep != ri )
                {
                    if ( !StepStillClear( ri ) )
                    {
                        Plugin.Log.LogInfo( "[john] something new in the way (" + BlockerOf( ri ) + "): finding it again" );
                        blockedAt = life;
                        // Everything after his current node is dropped; with the search state
                        // cleared, the next PlanTick replans from here.
                        route.RemoveRange( ri + 1, route.Count - ri - 1 );
                        ru = rv = 0f;
                        planning = false;
                        handoff = -1;
                        nextPlan = 0f;
                        break;
                    }
                    checkedStep = ri;
                }
                // The check runs even with no distance to move, so a step is tested as soon as he
                // reaches it.
                if ( go <= 1e-5f ) break;
                float len = SegLen( ri );
                float step = Mathf.Min( go, len - ru );
                ru += step;
                go -= step;
                // A step counts as done within 0.0001 of its length, so rounding cannot leave him
                // stuck at its end.
                if ( ru >= len - 0.0001f )
                {
                    ri++;
                    ru = 0f;
                }
            }
            if ( ri < route.Count - 1 )
            {
                aC = SegPoint( ri, ru, out Vector3 dir );
                if ( dir.sqrMagnitude > 1e-6f ) aDir = dir.normalized;
            }
            else aC = route[route.Count - 1].C;
            if ( ri < route.Count - 1 )
            {
                float segLen = SegLen( ri );
                // The normal turns across the segment with an ease, so he rolls over edges rather
                // than snapping.
                aN = Vector3.Slerp( route[ri].n, route[ri + 1].n, segLen > 0.0001f ? EInOut( Sat( ru / segLen ) ) : 1f ).normalized;
            }
            else aN = Vector3.Slerp( aN, route[route.Count - 1].n, 1f - Mathf.Exp( -12f * dt ) ).normalized;
            // Past 40 steps behind him the route is trimmed to two behind: ri 41 drops 39 nodes
            // and becomes 2, with handoff moved down by the same amount.
            if ( ri > 40 )
            {
                int drop = ri - 2;
                route.RemoveRange( 0, drop );
                ri -= drop;
                checkedStep = -1;
                if ( handoff >= 0 ) handoff -= drop;
            }
            BodyFollow( dt );
        }

        internal void SetFloor( Vector3 feet, Vector3 facing )
        {
            // pos is the feet point; a facing with no flat part falls back to world forward.
            pos = feet;
            facing.y = 0f;
            fwdF = facing.sqrMagnitude > 0.0001f ? facing.normalized : Vector3.forward;
            rot = Quaternion.LookRotation( fwdF, Vector3.up );
            speed = 0f;
            onWall = false;
            // Forces CrawlTick to take hold anew on its next call.
            crawlFrame = -10;
            mode = Mode.Floor;
        }

        private bool CanStand( Vector3 feet, Vector3 n )
        {
            // Standable when the normal's y is above 0.62 (a slope under about 52°) and nothing
            // lies between 0.8 and 2.8 above the feet.
            return n.y > 0.62f && !Overlaps( feet + Vector3.up * 0.8f, feet + Vector3.up * 2.8f, 0.2f );
        }

        // A point kept on his side of whatever lies between it and the route.
        internal Vector3 KeepSide( Vector3 c )
        {
            Vector3 d = c - aC;
            float len = d.magnitude;
            // A point under 0.02 from the route point, or with nothing between, is returned
            // unchanged.
            if ( len < 0.02f || !Ray( aC, d / len, len, out RaycastHit hit ) ) return c;
            // Otherwise it is pulled back to 0.15 short of what lies between.
            return aC + d / len * Mathf.Max( 0f, hit.distance - 0.15f );
        }

        // The body over the route point: standing where he can, else on the wall.
        private void BodyFollow( float dt )
        {
            // The wish to be on a wall differs by side: from a wall he needs the normal's y above
            // 0.7 and room to stand to go to the floor, while from the floor he goes to a wall
            // when he cannot stand or y falls below 0.5.
            Vector3 foot = aC - aN * CrawlH;
            bool isWall = mode == Mode.Wall;
            bool wantWall = isWall ? aN.y <= 0.7f || !CanStand( foot, aN ) : !CanStand( foot, aN ) || aN.y < 0.5f;
            visFor = wantWall != isWall ? visFor + dt : 0f;
            // The switch happens only after 0.08 s of steady wish, so a single odd normal does not
            // flip him.
            if ( visFor > 0.08f )
            {
                visFor = 0f;
                // The old centre offset and rotation are kept so the body blends from them over
                // 0.22 s.
                blendOff = Centre - aC;
                blendRot = rot;
                blendT = 0f;
                if ( wantWall )
                {
                    wn = aN;
                    Vector3 head = Vector3.ProjectOnPlane( aDir, wn );
                    if ( head.sqrMagnitude < 0.001f ) head = Vector3.ProjectOnPlane( Vector3.up, wn );
                    if ( head.sqrMagnitude > 0.0001f ) headT = head.normalized;
                    // He climbs head down only when his heading points down by more than 0.3.
                    wflip = Vector3.Dot( headT, Vector3.up ) >= -0.3f ? 1 : -1;
                    wvel = Vector3.zero;
                    visC = aC;
                    mode = Mode.Wall;
                    onWall = true;
                    seatGripsNext = true;
                }
                else
                {
                    Vector3 flat = aDir;
                    flat.y = 0f;
                    if ( flat.sqrMagnitude > 0.001f ) fwdF = flat.normalized;
                    mode = Mode.Floor;
                    onWall = false;
                }
            }
            if ( mode == Mode.Wall ) WallBody( dt );
            else FloorBody( dt, foot );
            if ( blendT < 1f )
            {
                blendT = Mathf.Min( 1f, blendT + dt / 0.22f );
                float e = EInOut( blendT );
                // The blended centre is kept on his side of anything between it and the route
                // point.
                Vector3 centre = KeepSide( Vector3.Lerp( aC + blendOff, pos + rot * Vector3.up * CM, e ) );
                rot = Quaternion.Slerp( blendRot, rot, e );
                pos = centre - rot * Vector3.up * CM;
            }
        }

        private void FloorBody( float dt, Vector3 stand )
        {
            // Only the flat part of the route velocity turns and moves him on a floor.
            Vector3 v = aDir * rv;
            v.y = 0f;
            float turn = 0f;
            if ( v.sqrMagnitude > 0.04f )
            {
                float want = Vector3.SignedAngle( fwdF, v, Vector3.up ) * Mathf.Deg2Rad;
                // Turning is capped at TurnRate, less up to 45% at full run: 6.5 × 0.55 ≈ 3.6
                // radians a second.
                float max = TurnRate * (1f - 0.45f * Sat( speed / RunSpeed )) * dt;
                turn = Mathf.Clamp( want, -max, max );
                fwdF = Quaternion.AngleAxis( turn * Mathf.Rad2Deg, Vector3.up ) * fwdF;
            }
            else if ( sees && ENT_Player.playerObject != null )
            {
                Vector3 toThem = ENT_Player.playerObject.transform.position - pos;
                toThem.y = 0f;
                if ( toThem.sqrMagnitude > 0.04f )
                {
                    turn = Mathf.Clamp( Vector3.SignedAngle( fwdF, toThem, Vector3.up ) * Mathf.Deg2Rad, -TurnRate * 0.5f * dt, TurnRate * 0.5f * dt );
                    fwdF = Quaternion.AngleAxis( turn * Mathf.Rad2Deg, Vector3.up ) * fwdF;
                }
            }
            turnVel = Damp( turnVel, turn / dt, 12f, dt );
            speed = v.magnitude;
            // He follows the route point across the floor at once, while his height eases at a
            // rate of 25.
            pos = new Vector3( stand.x, Damp( pos.y, stand.y, 25f, dt ), stand.z );
            // Pushed sideways out of anything his standing body overlaps, then kept on the route's
            // side.
            pos += StandOut( pos );
            Vector3 middle = pos + Vector3.up * CM;
            pos += KeepSide( middle ) - middle;
            rot = Quaternion.LookRotation( fwdF, Vector3.up );
            float half = Mathf.Floor( phase / Mathf.PI );
            // Phase grows 2π per Stride of travel, with turning on the spot adding steps too; at
            // 2.4 a second and 60 frames it grows about 0.107 a frame.
            phase += (speed * dt + Mathf.Abs( turnVel ) * dt * 7f * Px) * Mathf.PI * 2f / Stride;
            // A footfall plays each time phase crosses a multiple of π, twice per stride.
            if ( Mathf.Floor( phase / Mathf.PI ) != half ) Footfall();
            FloorPose( dt );
        }

        /// <summary>
        /// Places him on the wall from the route point: an eased centre off the wall, a heading
        /// from his motion, a lift off a floor below, pushes out of geometry, then the grips and
        /// the pose.
        /// </summary>
        private void WallBody( float dt )
        {
            wn = aN;
            wallP = aC - aN * CrawlH;
            wvel = Vector3.ProjectOnPlane( aDir * rv, wn );
            visC = Damp( visC, wallP + wn * WallGap, 20f, dt );
            Vector3 c = visC;
            float sp = wvel.magnitude;
            Vector3 across = Vector3.Cross( Vector3.up, wn );
            // The cross product is under 0.35 when the surface normal is within about 20° of
            // straight up or down.
            if ( across.magnitude < 0.35f )
            {
                // on a ceiling or a floor-like face: head where he goes
                if ( sp > 0.3f ) headT = Vector3.RotateTowards( WUp, wvel / sp, WallTurn * dt, 0f );
                wflip = 1;
            }
            else
            {
                // Sets the backing field directly, to read his current angle on the wall without
                // moving headT.
                wAngF = Mathf.Atan2( Vector3.Dot( WUp, UpW ), Vector3.Dot( WUp, Side ) );
                if ( sp > 0.3f )
                {
                    float climb = Vector3.Dot( wvel, UpW ) / sp;
                    // Hysteresis: he turns head down only when moving down faster than 0.6 of his
                    // speed, and back up above 0.3.
                    if ( climb < -0.6f ) wflip = -1;
                    else if ( climb > 0.3f ) wflip = 1;
                }
                float sideways = Mathf.Clamp( Vector3.Dot( wvel, Side ) / Mathf.Max( 0.1f, ClimbSpeed ), -1f, 1f );
                // The aimed angle is straight up (π/2) or straight down (−π/2), tilted by up to
                // 0.3 radians toward sideways motion.
                float aim = wflip > 0 ? Mathf.PI * 0.5f - WallTilt * sideways : -Mathf.PI * 0.5f + WallTilt * sideways;
                float delta = Mathf.DeltaAngle( wAng * Mathf.Rad2Deg, aim * Mathf.Rad2Deg ) * Mathf.Deg2Rad;
                // Turns at most WallTurn radians a second; the setter then recomputes headT.
                wAng += Mathf.Clamp( delta, -WallTurn * dt, WallTurn * dt );
            }
            float upness = Vector3.Dot( WUp, Vector3.up );
            // How far his lower end lies below his centre: CM + 0.1 when head up and Height − CM +
            // 0.1 = 1.975 when head down, at least 0.55.
            float reach = Mathf.Max( 0.55f, (upness >= 0f ? upness * CM : -upness * (Height - CM)) + 0.1f );
            // On a steep wall with a floor within that reach, the centre rises so his lower end
            // rests on the floor.
            if ( wn.y < 0.5f && Ray( c, Vector3.down, reach, out RaycastHit floor ) && floor.normal.y > 0.6f )
                c.y += reach - floor.distance;
            c += BodyOut( c );
            Vector3 kept = KeepSide( c );
            if ( kept != c )
            {
                // Whatever KeepSide takes off is also taken off the eased centre, so it does not
                // pull him back through next frame.
                visC += kept - c;
                c = kept;
            }
            PlaceOnWall( c );
            if ( seatGripsNext )
            {
                seatGripsNext = false;
                SeatGrips();
            }
            ResetTarget();
            GripTick( dt );
            WallPose( dt );
        }

        internal static Vector3 TheirMiddle( ENT_Player pl )
        {
            // The middle of the player's character controller, or one unit above their feet
            // without one.
            return pl.cCon != null ? pl.cCon.bounds.center : pl.transform.position + Vector3.up;
        }

        private float ArcFor( float d )
        {
            // The arc height grows from 0.56 (0.4 × 1.4) for a leap close by to the full 1.4 at 10
            // or more.
            return JumpArc * (0.4f + 0.6f * Sat( d / 10f ));
        }

        // Sight, route planning and the choice to leap.
        private void Think( float dt, ENT_Player pl )
        {
            // Tracks the player, plans routes, tells when he is shut out or out of reach and sends
            // him into a hole, and chooses one of three leaps.
            hunting = true;
            Vector3 them = TheirMiddle( pl );
            Vector3 me = Centre;
            // Eased toward the raw velocity at a rate of 6.
            if ( dt > 0f ) theirVel = Vector3.Lerp( theirVel, (them - theirLast) / dt, 1f - Mathf.Exp( -6f * dt ) );
            theirLast = them;
            bool safe = false;
            // An exception from the safety check is swallowed and counts as not safe.
            try { safe = PlayerSafe(); } catch { }
            if ( life >= nextLook )
            {
                nextLook = life + 0.1f;
                bool saw = sees;
                Vector3 eye = HeadPos;
                // While crawling the eye is kept on the route's side, so a head poking through a
                // wall does not see past it.
                if ( mode == Mode.Floor || mode == Mode.Wall ) eye = KeepSide( eye );
                sees = !safe && Clear( eye, them );
                if ( sees ) lastSeenAt = them;
                if ( sees && !saw ) Say( Sounds.Agitated );
                Vector3 end = route.Count > 0 ? route[route.Count - 1].C : me;
                // While a plan reaches the player the end is taken as clear without a ray.
                endClear = planFound || Clear( end, them );
            }
            float d = Vector3.Distance( me, them );
            bool crawling = mode == Mode.Floor || mode == Mode.Wall;
            // Plans only when he crawled this or the last frame, so not during acts or flights.
            if ( crawling && crawlFrame >= Time.frameCount - 1 ) PlanTick( WayGoal( pl, them ) );
            Vector3 wayEnd = route.Count > 0 ? route[route.Count - 1].C : me;
            // Reachable needs a finished plan that either reaches them or ends within LeapRange in
            // sight of them, with the player not safe and him not anywhere barred.
            bool reachable = everPlanned && (planFound || Vector3.Distance( wayEnd, them ) < LeapRange && endClear) && !safe && !Elsewhere();
            // The count starts only after the first plan finishes.
            unreachableFor = reachable || !everPlanned ? 0f : unreachableFor + dt;
            if ( reachable ) shutOut = false;
            else if ( shutOut && crawling && !safe && !Elsewhere() )
            {
                shutOut = false;
                Plugin.Log.LogInfo( "[john] shut out of his way: into a hole, out of a new one at once" );
                // A quick sink: no extra time in the hole, and he needs only half a second of a
                // new spot to come out.
                BeginSink( 0f, true );
                return;
            }
            if ( unreachableFor >= UnreachableLimit && crawling )
            {
                Plugin.Log.LogInfo( "[john] out of his reach for ten seconds: into a hole" );
                BeginSink( 5f );
                return;
            }
            if ( Debug && life >= nextTrace )
            {
                nextTrace = life + 0.5f;
                Plugin.Log.LogInfo( string.Format( "[john-dbg] {0}{1} at {2:F1} on {3:F2} v {4:F1} | step {5}/{6} left {7:F1} | {8} way {9} looked {10} | sees {11} d {12:F1} unreach {13:F1} | {14}",
                    mode, actName != "" ? "/" + actName : "", me, aN, rv, ri, route.Count, RouteLeft(), planning ? "searching" : "idle",
                    everPlanned ? planFound ? "TO THEM" : "as near as it goes" : "-", hunt?.Expanded ?? 0, sees, d, unreachableFor, TakeCpu() ) );
            }
            if ( !crawling || life < leapReady || safe || Elsewhere() ) return;
            // The first leap: seen, between 1.2 and 5 away, and no route or one much longer than
            // the straight line (over 2.5·d + 2, so over 12 at d = 4).
            if ( sees && d < CloseLeap && d > 1.2f && (!planFound || RouteLeft() > d * 2.5f + 2f) && LeapAtThem( them, d ) ) return;
            // The second: at the end of a route that reaches them and from 0.9 to 2.6 away in
            // sight.
            if ( planFound && !planning && ri >= route.Count - 1 && d > 0.9f && d < 2.6f && sees && LeapAtThem( them, d ) ) return;
            // The third: a finished best-effort route has run out within LeapRange, so he leaps
            // even unseen.
            if ( everPlanned && !planFound && !planning && ri >= route.Count - 1 && d < LeapRange ) LeapAtThem( them, d );
        }

        // Where to route to: their feet when on the ground, the ground under a
        // short jump, their middle when hanging.
        private Vector3 WayGoal( ENT_Player pl, Vector3 middle )
        {
            // Exceptions from the player's state checks leave both false.
            bool grounded = false, hanging = false;
            try
            {
                hanging = pl.IsHanging();
                grounded = pl.IsGrounded( false ) && !hanging;
            }
            catch { }
            if ( pl.cCon == null ) return middle;
            Bounds b = pl.cCon.bounds;
            // The goal is CrawlH above the bottom of their controller, where his centre line would
            // be on their floor.
            Vector3 foot = new Vector3( b.center.x, b.min.y + CrawlH, b.center.z );
            if ( grounded )
            {
                lastGround = life;
                lastGroundAt = foot;
                return foot;
            }
            // Hanging, or more than JumpGrace seconds in the air, routes to their middle.
            if ( hanging || life - lastGround > JumpGrace ) return middle;
            // Within the grace he routes to the ground up to 4 below their controller, or to where
            // they last stood.
            if ( Ray( b.center, Vector3.down, b.extents.y + 4f, out RaycastHit hit ) && hit.normal.y > 0.6f )
                return hit.point + Vector3.up * CrawlH;
            return lastGroundAt;
        }

        // The route search, a slice per frame, spliced in a few steps ahead.
        private void PlanTick( Vector3 P )
        {
            // While a search runs it gets a slice per frame; when it ends the flags are updated
            // and the result spliced in. Otherwise a new search starts from a node a few steps
            // ahead.
            if ( hunt == null ) hunt = new CrawlSearch( this );
            if ( planning )
            {
                if ( !hunt.Step( ExpandPerFrame ) ) return;
                planning = false;
                everPlanned = true;
                bool hadWay = planFound;
                planFound = hunt.Found;
                if ( hadWay && !planFound && !shutOut )
                {
                    // −2 stands for a step found blocked within BlockedFresh seconds; −1 means no
                    // step is blocked, so the failure is taken as the player moving out of reach
                    // and no shutOut is set.
                    int at = life - blockedAt < BlockedFresh ? -2 : FirstBlocked();
                    if ( at != -1 )
                    {
                        shutOut = true;
                        Plugin.Log.LogInfo( "[john] the way to them shut" + (at >= 0 ? " (" + BlockerOf( at ) + ")" : "") + ": another way out, at once" );
                    }
                }
                else if ( planFound ) shutOut = false;
                hunt.Result( found );
                // The splice is valid only while he has not passed the node the search started
                // from, or sits exactly on it.
                bool stillAhead = handoff >= 0 && handoff < route.Count && (ri < handoff || ri == handoff && ru <= 0.0001f);
                if ( found.Count > 0 && stillAhead )
                {
                    if ( handoff + 1 < route.Count ) route.RemoveRange( handoff + 1, route.Count - handoff - 1 );
                    // found[0] is that node itself, so the splice starts after it.
                    for ( int i = 1; i < found.Count; i++ ) route.Add( found[i] );
                    checkedStep = -1;
                    return;
                }
                // A result he has already passed is thrown away and the next frame starts a new
                // search.
                nextPlan = 0f;
                return;
            }
            bool atEnd = ri >= route.Count - 1;
            // Waits for nextPlan, unless the goal has moved more than 1.5 from the last one.
            if ( life < nextPlan && (P - planTarget).sqrMagnitude <= 2.25f ) return;
            // Nodes ahead by speed: at 8.2, ceil(8.2 × 0.8 / 0.6) + 1 = 12, capped at 8; at 2, it
            // is 4.
            int ahead = Mathf.Clamp( Mathf.CeilToInt( rv * 0.8f / CrawlStepLen ) + 1, 1, 8 );
            handoff = atEnd ? route.Count - 1 : Mathf.Min( ri + ahead, route.Count - 1 );
            hunt.Begin( route[handoff], P, GoalReach, SearchBudget );
            planning = true;
            planTarget = P;
            // Replans sooner (0.4 s) when the last plan did not reach them or he is at the route's
            // end; else after 1.2 s.
            nextPlan = life + (planFound && !atEnd ? 1.2f : 0.4f);
        }

        private bool LeapAtThem( Vector3 P, float d )
        {
            // Leads the aim by their velocity, capped at 9, for min(0.6, d/18) seconds: at d = 9,
            // half a second ahead.
            Vector3 aim = P + Vector3.ClampMagnitude( theirVel, 9f ) * Mathf.Min( 0.6f, d / 18f );
            if ( !TryLeapTo( aim, ArcFor( d ), true, out float _ ) ) return false;
            Plugin.Log.LogInfo( "[john] a leap at them" );
            return true;
        }

        private void SpotBegin( Vector3 at, Vector3 n, Vector3 P )
        {
            // Searches from the candidate spot toward the player with a goal 0.5 wider and a
            // budget of 1200 expansions.
            if ( spotFinder == null ) spotFinder = new CrawlSearch( this );
            CNode start = new CNode { p = at, n = n.normalized };
            start.pivot = start.C;
            // Pinned to what the candidate lies on, like the route nodes.
            Pin( ref start, candOn );
            spotFinder.Begin( start, P, GoalReach + 0.5f, 1200 );
        }

        private bool SpotStepSearch( out bool reached )
        {
            reached = false;
            // True only once the search has ended; reached then means it found the player or got
            // within LeapRange with a clear line to them.
            if ( spotFinder == null || !spotFinder.Step( ExpandPerFrame ) ) return false;
            reached = spotFinder.Found || spotFinder.BestD < LeapRange && Clear( spotFinder.BestC, spotFinder.Target );
            return true;
        }

        internal Material SkinMaterial => skinMat;
        internal Texture SkinTexture => skinMat != null ? skinMat.mainTexture : null;

        private void Grab( ENT_Player pl )
        {
            // Refused during a grab, while MazeScare.Live is set or while KingDeath.Active; the
            // grab is kept only when JohnGrab.Live is the same object.
            if ( grab != null || MazeScare.Live != null || KingDeath.Active ) return;
            grab = JohnGrab.Begin( this, pl );
            if ( grab != null && JohnGrab.Live != grab ) grab = null;
        }

        internal void ScareStart()
        {
            // Hands him over to outside code: an act with no closure, shown and untouchable.
            act = null;
            noTouch = true;
            mode = Mode.Act;
            hunting = true;
            Show( true );
        }

        // A still pose with the face at a given point.
        internal void ScareStill( Vector3 face, Vector3 ahead, float tilt, float nod, float arms )
        {
            // He faces back along ahead; the arms spread by arms and the head tilts and nods.
            rot = Quaternion.LookRotation( -ahead, Vector3.up );
            ResetTarget();
            T.l0 = new Vector3( 0.6f + arms, 0f, 1.35f );
            T.l1 = new Vector3( 0.6f - arms, 0f, -1.35f );
            T.head.z = tilt;
            T.head.x = -0.2f + nod;
            T.body.x = -0.15f;
            heartGlow = 1f;
            // The pose is snapped and applied, he is moved so FacePos lands on face, and it is
            // applied again so the bones follow that move.
            SnapPose();
            ApplyPose( 0f );
            pos += face - FacePos;
            ApplyPose( 0f );
        }

        internal void LetGo( bool standing )
        {
            // Standing, he sinks at once for TotemHide; otherwise he drops with a downward speed
            // of 2 and sinks when he lands.
            grab = null;
            noTouch = false;
            if ( standing )
            {
                mode = Mode.Floor;
                BeginSink( TotemHide );
                return;
            }
            EnterAir( Centre, Vector3.down * 2f, Quaternion.LookRotation( Flat( Fwd ), Vector3.up ), 1f );
            sinkPending = true;
            sinkHide = TotemHide;
            sinkQuick = false;
        }

        internal void GrabOver()
        {
            grab = null;
            noTouch = false;
        }

        private static Vector3 Flat( Vector3 v )
        {
            v.y = 0f;
            // A vector with no flat part gives world forward.
            return v.sqrMagnitude > 0.0001f ? v.normalized : Vector3.forward;
        }

        // Places he may not be.
        internal static bool Elsewhere()
        {
            return Maze.Inside || Dungeon.Active || EndDimension.Inside || BazaarVoid.Inside || InScene();
        }

        internal static bool InScene()
        {
            // Also true while the player's inventory is locked.
            if ( SceneGuard.Active || KingAudience.Running || UnitWake.Running || RhoFarewell.Running ) return true;
            ENT_Player p = ENT_Player.playerObject;
            return p != null && p.IsInventoryLocked();
        }

        internal static void Spawn( float hideFor )
        {
            // Does nothing while one exists or when the model cannot be loaded.
            if ( Instance != null || !LoadModel() ) return;
            GameObject go = new GameObject( EntityName );
            // A new object's life starts at 0, so hideFor counts as seconds from now.
            go.AddComponent<John>().hiddenUntil = hideFor;
            Plugin.Log.LogInfo( string.Format( "[john] in a hole (out in {0:0} s at the soonest)", hideFor ) );
        }

        private void Awake()
        {
            // The order matters: Build needs the loaded model, and the pose is reset and snapped
            // before anything is shown.
            Instance = this;
            Sounds.Load();
            Build();
            voice = Source( "Voice", 6f, 1f );
            feet = Source( "Feet", 4f, 0.8f );
            heart = Source( "Heart", 3f, 0.7f );
            ResetTarget();
            SnapPose();
            Show( false );
            mode = Mode.Hidden;
            JohnShow.Ensure();
        }

        private void OnDestroy()
        {
            // The materials were made by Build, so they are destroyed with him.
            if ( Instance == this ) Instance = null;
            foreach ( Material m in new[] { skinMat, glowMat, heartMat } )
                if ( m != null ) Object.Destroy( m );
            if ( openHole != null ) openHole.Close( 0.3f );
        }

        internal bool Out => mode != Mode.Hidden && !dying;

        internal void HideNow( float atLeast, bool quick = false )
        {
            // Has no effect during a grab.
            if ( grab != null ) return;
            quickOut = quick;
            safeSink = false;
            Show( false );
            act = null;
            mode = Mode.Hidden;
            hunting = false;
            // The time in the hole counts from now on his own clock; every waiting and spot state
            // starts over.
            hiddenUntil = life + atLeast;
            reachableFor = 0f;
            waitingFor = 0f;
            netSaid = false;
            warned = 0;
            spotOk = false;
            spotSearching = false;
            planning = false;
            sinkPending = false;
            unreachableFor = 0f;
            actOn = null;
            actMapped = frozenSaved = false;
            rideOn = null;
            Plugin.Log.LogInfo( string.Format( "[john] in a hole (out in {0:0} s at the soonest)", atLeast ) );
            if ( openHole != null )
            {
                openHole.Close( 0.6f );
                openHole = null;
            }
        }

        // In the hole: looks for a way out near them, warns as it gets close,
        // and comes out once it has had one long enough.
        private void HiddenTick( float dt, ENT_Player pl )
        {
            // Nothing happens while the player is missing or dead, or he is dead this run.
            if ( pl == null || pl.dead || JohnLife.Dead ) return;
            bool safe = false;
            try { safe = PlayerSafe(); } catch { }
            // While waiting, in safety or somewhere barred, the spot count and warnings reset.
            if ( life < hiddenUntil || safe || Elsewhere() )
            {
                reachableFor = 0f;
                warned = 0;
                return;
            }
            waitingFor += dt;
            if ( waitingFor >= NetAfter && !netSaid )
            {
                netSaid = true;
                Plugin.Log.LogInfo( string.Format( "[john] {0:0} s able to come out and still in: out of anywhere out of their sight", NetAfter ) );
            }
            SpotStep( pl );
            // The count runs while a spot holds, or within 3 s of the last one.
            reachableFor = spotOk || life - lastWayAt < 3f ? reachableFor + dt : 0f;
            // The first and quick emergences need half a second; others need ReachNeeded.
            float needed = firstOut || quickOut ? 0.5f : ReachNeeded;
            if ( !firstOut && !quickOut && spotOk )
            {
                // Three warnings at 45%, 72% and 92% of the time needed: with 10 s, at 4.5, 7.2
                // and 9.2 s, each played once at the spot.
                AudioClip[] warn = warned == 0 && reachableFor > needed * 0.45f ? Sounds.Close
                    : warned == 1 && reachableFor > needed * 0.72f ? Sounds.Closer
                    : warned == 2 && reachableFor > needed * 0.92f ? Sounds.Closest : null;
                if ( warn != null )
                {
                    warned++;
                    AudioClip clip = Sounds.Take( warn );
                    if ( clip != null ) AudioSource.PlayClipAtPoint( clip, spotC, 1f );
                }
            }
            if ( reachableFor >= needed && spotOk ) Emerge( pl );
        }

        private void SpotStep( ENT_Player pl )
        {
            // Either advances a running spot search, or every second (every 0.2 s while no spot
            // holds) picks a new candidate and starts one.
            Vector3 them = TheirMiddle( pl );
            if ( spotSearching )
            {
                if ( !SpotStepSearch( out bool reached ) ) return;
                spotSearching = false;
                // A spot is accepted when the search reached the player or NetAfter has passed,
                // and it is still out of their sight.
                if ( (reached || netSaid) && Unseen( pl, candC ) )
                {
                    lastWayAt = life;
                    spotOk = true;
                    spotAt = candAt;
                    spotN = candN;
                    spotC = candC;
                    spotWall = candWall;
                    TakeCand();
                    return;
                }
                spotOk = false;
                return;
            }
            if ( life < nextSpot ) return;
            nextSpot = life + (spotOk ? 1f : 0.2f);
            if ( !Candidate( pl, them ) ) return;
            SpotBegin( candAt, candN, them );
            spotSearching = true;
        }

        // A floor or wall spot 5 to 18 away from them with room for him and out
        // of their sight.
        private bool Candidate( ENT_Player pl, Vector3 P )
        {
            // Casts from the player's middle in ten random directions, flattened by 0.55 so more
            // land on walls, keeping hits 5 to 18 away.
            for ( int tries = 0; tries < 10; tries++ )
            {
                Vector3 dir = Random.onUnitSphere;
                dir.y *= 0.55f;
                dir.Normalize();
                if ( !Ray( P, dir, 18f, out RaycastHit hit ) || hit.distance < 5f ) continue;
                Vector3 n = hit.normal;
                Vector3 centre;
                bool wall;
                if ( n.y > 0.75f )
                {
                    Vector3 at = hit.point;
                    // On a floor, his capsule above the point must be free.
                    if ( Overlaps( at + Vector3.up * 0.67f, at + Vector3.up * (Height - Radius), Radius ) ) continue;
                    centre = at + Vector3.up * CM;
                    wall = false;
                }
                else
                {
                    // Faces between floor and wall, with a normal's y of 0.35 or more, are
                    // skipped.
                    if ( Mathf.Abs( n.y ) >= 0.35f ) continue;
                    Vector3 side = Vector3.Cross( Vector3.up, n ).normalized;
                    Vector3 upW = Vector3.Cross( n, side );
                    // His feet sit 1.71875 (22 pixels) below the hit; his capsule must be free
                    // there, with the wall behind his feet and behind 80% of his height.
                    Vector3 foot = hit.point - upW * 1.71875f;
                    Vector3 low = foot + n * (Radius + 0.1f) + upW * Radius;
                    Vector3 high = foot + n * (Radius + 0.1f) + upW * (Height - Radius);
                    if ( Overlaps( low, high, 0.5f ) || !Ray( foot + n * 0.3f, -n, 0.9f, out RaycastHit back )
                        || !Ray( foot + upW * (Height * 0.8f) + n * 0.3f, -n, 0.9f, out back ) ) continue;
                    centre = foot + n * WallGap + upW * CM;
                    wall = true;
                }
                // Rejects centres inside a mesh or in the player's sight.
                if ( InsideSolid( centre ) || !Unseen( pl, centre ) ) continue;
                candAt = hit.point;
                candN = n;
                candC = centre;
                candWall = wall;
                PinCand( hit.collider );
                return true;
            }
            return false;
        }

        private bool Unseen( ENT_Player pl, Vector3 c )
        {
            Camera cam = pl.cam;
            if ( cam == null ) return true;
            // Outside the camera's view with a 12% margin counts as unseen.
            Vector3 v = cam.WorldToViewportPoint( c );
            bool inView = v.z > 0f && v.x > -0.12f && v.x < 1.12f && v.y > -0.12f && v.y < 1.12f;
            if ( !inView ) return true;
            // In view, it counts as unseen only when both the centre and 1.4 above it are blocked
            // from the camera.
            return !Clear( cam.transform.position, c ) && !Clear( cam.transform.position, c + Vector3.up * 1.4f );
        }

        // Inside a mesh when most directions out meet a back face.
        private bool InsideSolid( Vector3 centre )
        {
            // With back faces on, a ray that starts inside a mesh first hits its inside, where the
            // normal points along the ray; four of the six axes doing so counts as inside.
            bool was = Physics.queriesHitBackfaces;
            Physics.queriesHitBackfaces = true;
            int inside = 0;
            try
            {
                foreach ( Vector3 dir in Outward )
                    if ( Ray( centre, dir, 60f, out RaycastHit hit ) && hit.collider is MeshCollider && Vector3.Dot( hit.normal, dir ) > 0.01f )
                        inside++;
            }
            finally
            {
                // The setting is put back even if a cast throws.
                Physics.queriesHitBackfaces = was;
            }
            return inside >= 4;
        }

        private void Emerge( ENT_Player pl )
        {
            Vector3 them = TheirMiddle( pl );
            // Sight is checked again at the moment of coming out; if seen, the spot is dropped.
            if ( !Unseen( pl, spotC ) )
            {
                spotOk = false;
                return;
            }
            Show( true );
            firstOut = false;
            quickOut = false;
            reachableFor = 0f;
            waitingFor = 0f;
            warned = 0;
            unreachableFor = 0f;
            ResetHunt();
            hunting = true;
            Say( Sounds.Emerge, 1f, true );
            RideFrom( spotOn );
            // The wall or floor spot chooses the emerge act; the route starts over with hunting
            // on.
            if ( spotWall ) EmergeWallClimb( spotAt, spotN, them );
            else EmergeFloor( spotAt, them );
            spotOk = false;
            Plugin.Log.LogInfo( string.Format( "[john] out of a {0} {1:0.0} from the climber", spotWall ? "wall" : "floor", Vector3.Distance( spotC, them ) ) );
        }

        // Out of the floor: one arm, the other, the body hauled up, a step out.
        private void EmergeFloor( Vector3 c, Vector3 them )
        {
            // He faces the player across the floor and starts 62 pixels (4.84375) below it.
            Vector3 fw = them - c;
            fw.y = 0f;
            if ( fw.sqrMagnitude < 0.01f ) fw = Vector3.forward;
            fw.Normalize();
            SetFloor( c, fw );
            Vector3 right = Right;
            openHole = Hole.Open( c, Vector3.up );
            Vector3 handR = c + right * 1.484375f + fw * 0.3125f;
            Vector3 handL = c - right * 1.484375f + fw * 0.15625f;
            Vector3 legR = c + right * 0.46875f + fw * 0.46875f;
            Vector3 legL = c - right * 0.46875f + fw * 0.46875f;
            // Names of one-time events in this act, so each burst, slam and step fires once.
            HashSet<string> ev = new HashSet<string>();
            pos = c + Vector3.down * 4.84375f;
            StartAct( "emerge_floor", dt =>
            {
                // Act time scaled by EmergeSpeed / √Weight ≈ 1.4, so the act's end at t 3.9 comes
                // after about 2.8 s.
                float t = actT * EmergeSpeed / Mathf.Sqrt( Wt );
                // He cannot grab until t 1.4, while still mostly in the ground.
                noTouch = t < 1.4f;
                if ( t < 0.5f )
                {
                    if ( Random.value < dt * 30f )
                        Crumbs( c + new Vector3( Random.Range( -0.8f, 0.8f ), 0f, Random.Range( -0.8f, 0.8f ) ), Vector3.up, 1, 0.6f );
                    Shake( c, 0.6f );
                }
                // The hole grows from t 0.2 to 0.75 and closes from t 3 to 3.8.
                float hole = 2.65625f * EOut( Seg( t, 0.2f, 0.75f ) ) * (1f - EInOut( Seg( t, 3f, 3.8f ) ));
                openHole?.Size( hole * 2.5f );
                float depth = -62f;
                // Each stage moves the depth part way on its own curve: −62, −38, −33, −20, −7 and
                // then 0 pixels.
                depth = Mathf.Lerp( depth, -38f, EOutBack( Seg( t, 0.5f, 0.72f ) ) );
                depth = Mathf.Lerp( depth, -33f, EOut( Seg( t, 0.9f, 1.1f ) ) );
                depth = Mathf.Lerp( depth, -20f, EOut( Seg( t, 1.4f, 1.75f ) ) );
                depth = Mathf.Lerp( depth, -7f, EOut( Seg( t, 1.95f, 2.35f ) ) );
                depth = Mathf.Lerp( depth, 0f, EInOut( Seg( t, 2.45f, 2.9f ) ) );
                // He steps forward 0.39 (5 pixels) as he leaves the hole.
                pos = c + fw * (0.390625f * EInOut( Seg( t, 2.4f, 2.9f ) )) + Vector3.up * (depth * Px);
                float reachR = EOutBack( Seg( t, 0.5f, 0.72f ) );
                float slamR = EIn( Seg( t, 0.75f, 0.95f ) );
                T.l0 = new Vector3( Mathf.Lerp( 0f, Mathf.PI - 0.1f, reachR ), 0f, 0.1f );
                float reachL = EOutBack( Seg( t, 0.92f, 1.12f ) );
                float slamL = EIn( Seg( t, 1.15f, 1.35f ) );
                T.l1 = new Vector3( Mathf.Lerp( 0f, Mathf.PI - 0.1f, reachL ), 0f, -0.1f );
                float hold = 1f - EInOut( Seg( t, 2.9f, 3.4f ) );
                aimP[0] = handR;
                // The hands press on their ground points through the slam and let go from t 2.9 to
                // 3.4.
                aimW[0] = slamR * hold;
                aimP[1] = handL;
                aimW[1] = slamL * hold;
                if ( t >= 0.5f && ev.Add( "burstR" ) )
                {
                    Dust( c, Vector3.up, 16, 1f );
                    Crumbs( c, Vector3.up, 10, 1.2f );
                    Shake( c, 2.4f * Wt );
                    Say( Sounds.Roar, 1f, true );
                }
                if ( t >= 0.95f && ev.Add( "slamR" ) )
                {
                    Dust( handR, Vector3.up, 8, 0.8f );
                    Crumbs( handR, Vector3.up, 6, 1f );
                    Shake( handR, 2f * Wt );
                    HitStop( 0.6f );
                    Hole.Scar( handR, Vector3.up, 1.6f, 7f );
                    Footstep( 1f );
                }
                if ( t >= 0.92f && ev.Add( "burstL" ) )
                {
                    Crumbs( c, Vector3.up, 10, 1.2f );
                    Shake( c, 1.5f );
                }
                if ( t >= 1.35f && ev.Add( "slamL" ) )
                {
                    Dust( handL, Vector3.up, 8, 0.8f );
                    Crumbs( handL, Vector3.up, 6, 1f );
                    Shake( handL, 2f * Wt );
                    HitStop( 0.6f );
                    Hole.Scar( handL, Vector3.up, 1.6f, 7f );
                    Footstep( 1f );
                }
                if ( t >= 1.75f && ev.Add( "pull1" ) )
                {
                    Shake( c, 1.3f );
                    Crumbs( c, Vector3.up, 8, 1f );
                }
                if ( t >= 2.35f && ev.Add( "pull2" ) )
                {
                    Shake( c, 1.3f );
                    Crumbs( c, Vector3.up, 8, 1f );
                }
                float heave = Seg( t, 1.1f, 1.5f ) * (1f - EInOut( Seg( t, 2.9f, 3.5f ) ));
                T.body.x = -0.55f * heave;
                T.head.x = 0.4f * heave + 0.2f * Mathf.Sin( t * 9f ) * Seg( t, 1.5f, 2.4f ) * (1f - Seg( t, 2.4f, 2.6f ));
                T.head.z = 0.3f * Mathf.Sin( t * 2.3f ) * heave;
                float stepR = Seg( t, 2.4f, 2.65f );
                float stepL = Seg( t, 2.6f, 2.85f );
                T.l2.x = 1.1f * Mathf.Sin( Mathf.PI * stepR );
                T.l3.x = 1.1f * Mathf.Sin( Mathf.PI * stepL );
                if ( t >= 2.65f && ev.Add( "stepR" ) )
                {
                    Dust( legR, Vector3.up, 5, 0.6f );
                    Shake( legR, 1.2f * Wt );
                    Footstep( 0.9f );
                }
                if ( t >= 2.85f && ev.Add( "stepL" ) )
                {
                    Dust( legL, Vector3.up, 5, 0.6f );
                    Shake( legL, 1.2f * Wt );
                    Footstep( 0.9f );
                }
                T.head.z += 0.35f * Mathf.Sin( t * 22f ) * Seg( t, 3.1f, 3.3f ) * (1f - Seg( t, 3.3f, 3.7f ));
                IdleBreath( Seg( t, 3f, 3.8f ) );
                HeadLook( 1.1f, Seg( t, 1.6f, 3.4f ) );
                // At the end he stands at his final point and may leap 0.3 s later.
                if ( t >= 3.9f )
                {
                    pos = c + fw * 0.390625f;
                    SetFloor( pos, fw );
                    openHole?.Close( 1.5f );
                    openHole = null;
                    Hole.Scar( c, Vector3.up, 3.2f, 7f );
                    leapReady = life + 0.3f;
                    EndAct( Mode.Floor );
                }
            }, false );
        }

        // Out of a wall: a punch through, both hands gripping, the body pulled
        // out and turned onto the wall, the feet last.
        private void EmergeWallClimb( Vector3 hc, Vector3 n, Vector3 them )
        {
            // q0 lies along the wall, head up it and back out of it; q1 is his wall pose facing
            // in. He starts 3.125 (40 pixels) inside.
            n = n.normalized;
            Vector3 side = Vector3.Cross( Vector3.up, n ).normalized;
            Vector3 upW = Vector3.Cross( n, side );
            wn = n;
            wallP = hc;
            wAng = Mathf.PI * 0.5f;
            wflip = 1;
            Quaternion q0 = Quaternion.LookRotation( upW, n );
            Quaternion q1 = Quaternion.LookRotation( -n, upW );
            Vector3 foot = hc - upW * 1.71875f + n * WallGap;
            Vector3 C1 = foot + upW * CM;
            Vector3[] grip = new Vector3[4];
            // Each limb's grip point is its GripLocal place in the final wall pose, laid on the
            // wall.
            for ( int i = 0; i < 4; i++ ) grip[i] = OnWall( foot + q1 * (GripLocal[i] * Px) );
            rot = q0;
            openHole = Hole.Open( hc, n );
            HashSet<string> ev = new HashSet<string>();
            pos = hc - n * 3.125f;
            StartAct( "emerge_wall", dt =>
            {
                // The same scaled time as the floor emerge.
                float t = actT * EmergeSpeed / Mathf.Sqrt( Wt );
                noTouch = t < 1.3f;
                if ( t < 0.5f )
                {
                    Shake( hc, 0.6f );
                    if ( Random.value < dt * 25f )
                        Crumbs( hc + side * Random.Range( -0.8f, 0.8f ) + upW * Random.Range( -0.6f, 0.6f ), n, 1, 0.7f );
                }
                float hole = 2.8125f * EOut( Seg( t, 0.2f, 0.7f ) ) * (1f - EInOut( Seg( t, 3.3f, 4f ) ));
                openHole?.Size( hole * 2.6f );
                float depth = 66f;
                depth = Mathf.Lerp( depth, 44f, EOutBack( Seg( t, 0.5f, 0.75f ) ) );
                depth = Mathf.Lerp( depth, 30f, EOut( Seg( t, 1.35f, 1.7f ) ) );
                // The turn from q0 to q1 comes in two parts: 42% quickly from t 1.9, the rest
                // eased from t 2.45.
                float turn = 0.42f * EOut( Seg( t, 1.9f, 2.25f ) ) + 0.58f * EInOut( Seg( t, 2.45f, 2.95f ) );
                Vector3 inHole = hc + n * ((CMpx - depth) * Px);
                rot = Quaternion.Slerp( q0, q1, turn );
                // His centre moves from inside the hole to the wall centre as he turns.
                pos = Vector3.Lerp( inHole, C1, turn ) - Up * CM;
                if ( t >= 0.5f && ev.Add( "punch" ) )
                {
                    Crumbs( hc, n, 16, 1.4f );
                    Shake( hc, 2.7f * Wt );
                    Say( Sounds.Roar, 1f, true );
                }
                float reach = EOutBack( Seg( t, 0.5f, 0.75f ) );
                T.l0 = new Vector3( Mathf.Lerp( 0.3f, Mathf.PI - 0.15f, reach ), 0f, 0.2f );
                T.l1 = new Vector3( Mathf.Lerp( 0.3f, Mathf.PI - 0.15f, reach ), 0f, -0.2f );
                aimP[0] = grip[0];
                aimW[0] = EIn( Seg( t, 0.8f, 1.05f ) );
                aimP[1] = grip[1];
                aimW[1] = EIn( Seg( t, 0.95f, 1.2f ) );
                if ( t >= 1.05f && ev.Add( "gR" ) )
                {
                    Crumbs( grip[0], n, 6, 1f );
                    Shake( hc, 1.6f );
                    HitStop( 0.4f );
                    Hole.Scar( grip[0], n, 1.3f, 7f );
                    Footstep( 0.8f );
                }
                if ( t >= 1.2f && ev.Add( "gL" ) )
                {
                    Crumbs( grip[1], n, 6, 1f );
                    Shake( hc, 1.6f );
                    Hole.Scar( grip[1], n, 1.3f, 7f );
                    Footstep( 0.8f );
                }
                if ( t >= 1.7f && ev.Add( "p1" ) )
                {
                    Shake( hc, 1.2f );
                    Crumbs( hc, n, 6, 1f );
                }
                if ( t >= 2.25f && ev.Add( "h1" ) )
                {
                    Shake( hc, 1.5f * Wt );
                    Crumbs( hc, n, 8, 1.1f );
                }
                if ( t >= 2.95f && ev.Add( "h2" ) )
                {
                    Shake( hc, 2.4f * Wt );
                    HitStop( 0.5f );
                    Crumbs( hc - upW * 1.40625f, n, 10, 1.2f );
                    pulse = 1f;
                    Footstep( 1f );
                }
                T.head.x = 0.35f * Seg( t, 1f, 1.5f ) * (1f - turn);
                T.head.y = 0.55f * Mathf.Sin( t * 3f ) * Seg( t, 1.3f, 1.9f ) * (1f - Seg( t, 1.9f, 2.2f ));
                T.head.z = 0.3f * Mathf.Sin( t * 20f ) * Seg( t, 3.15f, 3.25f ) * (1f - Seg( t, 3.25f, 3.5f ));
                T.body.x = 0.2f * Mathf.Sin( t * 7f ) * Seg( t, 1.3f, 1.9f ) * (1f - Seg( t, 1.9f, 2f )) - 0.35f * Mathf.Sin( Mathf.PI * turn );
                float legsIn = 1f - Seg( t, 2.95f, 3.1f );
                T.l2.x = (Mathf.Sin( Mathf.PI * turn ) + 0.25f * Mathf.Sin( t * 13f ) * Seg( t, 2.3f, 2.9f )) * legsIn;
                T.l3.x = (0.8f * Mathf.Sin( Mathf.PI * turn ) - 0.25f * Mathf.Sin( t * 13f ) * Seg( t, 2.3f, 2.9f )) * legsIn;
                aimP[2] = grip[2];
                aimW[2] = EIn( Seg( t, 2.95f, 3.1f ) );
                aimP[3] = grip[3];
                aimW[3] = EIn( Seg( t, 3.05f, 3.2f ) );
                if ( t >= 3.1f && ev.Add( "lR" ) )
                {
                    Crumbs( grip[2], n, 4, 1f );
                    Shake( hc, 1f );
                }
                if ( t >= 3.2f && ev.Add( "lL" ) )
                {
                    Crumbs( grip[3], n, 4, 1f );
                    Shake( hc, 1f );
                }
                // A push away from the wall as his feet grip, dying away after t 2.95.
                T.off.z = -1.8f * Mathf.Exp( -6f * Mathf.Max( 0f, t - 2.95f ) ) * Seg( t, 2.9f, 2.95f );
                IdleBreath( Seg( t, 3.2f, 3.8f ) * 0.5f );
                if ( t >= 3.4f && ev.Add( "hole" ) )
                {
                    openHole?.Close( 1.5f );
                    openHole = null;
                    Hole.Scar( hc, n, 3f, 7f );
                }
                // At the end he is placed on the wall with grips seated and may leap 0.25 s later.
                if ( t >= 3.8f )
                {
                    wn = n;
                    wallP = hc;
                    wAng = Mathf.PI * 0.5f;
                    wflip = 1;
                    wvel = Vector3.zero;
                    PlaceOnWall( C1 );
                    SeatGrips();
                    leapReady = life + 0.25f;
                    EndAct( Mode.Wall );
                }
            }, false );
        }

        // Back into a hole where he is; when not on a floor or wall, as soon as
        // he is.
        internal void BeginSink( float hideFor, bool quick = false )
        {
            // Refused during a grab or while dying; out of a floor or wall the request waits in
            // sinkPending.
            if ( grab != null || dying ) return;
            if ( mode != Mode.Floor && mode != Mode.Wall )
            {
                sinkPending = true;
                sinkHide = hideFor;
                sinkQuick = quick;
                return;
            }
            sinkPending = false;
            hunting = false;
            Say( Sounds.Dig, 1f, true );
            HashSet<string> ev = new HashSet<string>();
            if ( mode == Mode.Floor )
            {
                Vector3 c = pos;
                Vector3 fwd = Fwd;
                Vector3 right = Right;
                openHole = Hole.Open( c, Vector3.up );
                Vector3 handR = c + right * 1.171875f + fwd * 0.78125f;
                Vector3 handL = c - right * 1.171875f + fwd * 0.78125f;
                StartAct( "sink_floor", dt =>
                {
                    // The floor sink runs 1.3 times act time and ends at t 2.4, after about 1.85
                    // s, 66 pixels down.
                    float t = actT * 1.3f;
                    // Untouchable from t 0.9, when mostly in the ground.
                    noTouch = t > 0.9f;
                    openHole?.Size( 2.65625f * 2.5f * EOut( Seg( t, 0f, 0.5f ) ) );
                    if ( Random.value < dt * 20f )
                        Crumbs( c + new Vector3( Random.Range( -0.7f, 0.7f ), 0f, Random.Range( -0.7f, 0.7f ) ), Vector3.up, 1, 0.7f );
                    Shake( c, 0.5f );
                    float depth = 0f;
                    depth = Mathf.Lerp( depth, -14f, EOut( Seg( t, 0.5f, 0.75f ) ) );
                    depth = Mathf.Lerp( depth, -30f, EOut( Seg( t, 1f, 1.25f ) ) );
                    depth = Mathf.Lerp( depth, -46f, EOut( Seg( t, 1.5f, 1.75f ) ) );
                    depth = Mathf.Lerp( depth, -66f, EIn( Seg( t, 1.9f, 2.4f ) ) );
                    pos = c + Vector3.up * (depth * Px);
                    float dig = Mathf.Sin( t * 14f );
                    T.body.x = -0.6f * Seg( t, 0f, 0.4f );
                    T.head.x = 0.3f;
                    T.l0 = new Vector3( 0.9f + 0.5f * dig, 0f, 0.3f );
                    T.l1 = new Vector3( 0.9f - 0.5f * dig, 0f, -0.3f );
                    float reach = Seg( t, 1.6f, 1.9f );
                    aimP[0] = handR;
                    aimW[0] = reach;
                    aimP[1] = handL;
                    aimW[1] = reach;
                    if ( t >= 0.75f && ev.Add( "a" ) ) Crumbs( c, Vector3.up, 10, 1.2f );
                    if ( t >= 1.25f && ev.Add( "b" ) ) Crumbs( c, Vector3.up, 10, 1.2f );
                    if ( t >= 2.4f )
                    {
                        Hole.Scar( c, Vector3.up, 3f, 7f );
                        // Hiding ends the act; quick carries through to the next emergence.
                        HideNow( hideFor, quick );
                    }
                }, true );
                return;
            }
            Vector3 n = wn;
            Vector3 c0 = Centre;
            Vector3 hc = OnWall( c0 );
            openHole = Hole.Open( hc, n );
            Quaternion r0 = rot;
            StartAct( "sink_wall", dt =>
            {
                // The wall sink ends at t 2.2, after about 1.69 s, 70 pixels into the wall.
                float t = actT * 1.3f;
                noTouch = t > 0.9f;
                openHole?.Size( 2.8125f * 2.6f * EOut( Seg( t, 0f, 0.5f ) ) );
                if ( Random.value < dt * 20f ) Crumbs( hc, n, 1, 0.7f );
                Shake( hc, 0.5f );
                float depth = 0f;
                depth = Mathf.Lerp( depth, 16f, EOut( Seg( t, 0.5f, 0.8f ) ) );
                depth = Mathf.Lerp( depth, 38f, EOut( Seg( t, 1.05f, 1.35f ) ) );
                depth = Mathf.Lerp( depth, 70f, EIn( Seg( t, 1.6f, 2.2f ) ) );
                rot = r0;
                pos = c0 - n * (depth * Px) - Up * CM;
                T.l0 = T.l1 = new Vector3( Mathf.PI - 0.2f + 0.3f * Mathf.Sin( t * 12f ), 0f, 0f );
                T.head.x = -0.2f;
                if ( t >= 2.2f )
                {
                    Hole.Scar( hc, n, 2.6f, 7f );
                    HideNow( hideFor, quick );
                }
            }, true );
        }

        internal static void Revived()
        {
            // Sends him into a hole for ReviveHide unless he is dying.
            if ( Instance != null && !Instance.dying ) Instance.HideNow( ReviveHide );
        }

        internal static bool PlayerSafe()
        {
            // The game's own safe flag comes first; otherwise the current level's safeArea, or
            // false before the world loader is ready.
            if ( CL_GameManager.IsSafe() ) return true;
            if ( !WorldLoader.initialized || WorldLoader.instance == null ) return false;
            M_Level level = WorldLoader.instance.currentBranch?.currentLevel?.GetLevel();
            return level != null && level.safeArea;
        }

        private void LeaveForSafety()
        {
            if ( dying || grab != null || mode == Mode.Hidden ) return;
            Plugin.Log.LogInfo( "[john] they are in a safe room: gone" );
            // On a floor or wall and not sinking already, he sinks for 5 s and stops here once the
            // act has begun.
            if ( (mode == Mode.Floor || mode == Mode.Wall) && !actName.StartsWith( "sink" ) )
            {
                safeSink = true;
                BeginSink( 5f );
                if ( mode == Mode.Act ) return;
            }
            else if ( mode == Mode.Act && actName.StartsWith( "sink" ) )
            {
                safeSink = true;
                return;
            }
            // In the air or in another act he is hidden at once.
            HideNow( 5f );
        }

        // At the start of a run: a few tries for the curse to be set, then into
        // a hole unless he died this run.
        private static IEnumerator Arrive()
        {
            // Tries three times, after 1.5 s and then 2 s each, and stops when the player is gone,
            // no run, or one already exists.
            float since = Time.realtimeSinceStartup;
            for ( int tries = 0; tries < 3; tries++ )
            {
                yield return new WaitForSecondsRealtime( tries == 0 ? 1.5f : 2f );
                if ( ENT_Player.playerObject == null || !HnrMachines.Run ) yield break;
                if ( Instance != null ) yield break;
                if ( !Curses.Has( CurseId ) ) continue;
                Curses.Remember();
                JohnLife.Sync();
                if ( JohnLife.Dead )
                {
                    Plugin.Log.LogInfo( "[john] dead this run: never again" );
                    yield break;
                }
                // The first hiding time is cut by the time already waited: 30 − 1.5 = 28.5 s on
                // the first try, never below 1.
                Spawn( Mathf.Max( 1f, FirstHide - (Time.realtimeSinceStartup - since) ) );
                yield break;
            }
        }

        internal static John Of( Collider c )
        {
            // Finds him from any of his colliders, or null.
            return c != null ? c.GetComponentInParent<John>() : null;
        }

        internal void Hurt( float amount, Vector3 from )
        {
            // Ignored while dying, hidden, grabbed, already dead, or for no damage.
            if ( dying || mode == Mode.Hidden || grab != null || JohnLife.Dead || amount <= 0f ) return;
            JohnLife.Lose( amount );
            hurtFlash = 1f;
            // A hurt sound at most every 0.3 s; it cuts a playing line when none plays or 0.9 s
            // have passed.
            if ( life - lastHurtSound > 0.3f && Say( Sounds.Hurt, 1f, !voice.isPlaying || life - lastHurtSound > 0.9f ) )
                lastHurtSound = life;
            if ( JohnLife.Hp <= 0f ) Die();
        }

        private void HurtTick( float dt )
        {
            // The flash lasts 0.5 s; the skin is fully tinted while any of it remains, not faded.
            hurtFlash = Mathf.Max( 0f, hurtFlash - dt * 2f );
            if ( skinMat != null && skinMat.HasProperty( "_Color" ) )
                skinMat.color = Color.Lerp( Color.white, new Color( 1f, 0.42f, 0.42f ), hurtFlash > 0f ? 1f : 0f );
        }

        // A projectile hitting him; true when it should go on as if he were not there.
        internal static bool Shot( Projectile p, RaycastHit hit, John j )
        {
            // While hidden or dying the shot passes through.
            if ( j.dying || j.mode == Mode.Hidden ) return true;
            if ( p.GetComponentInChildren<FlintSteelFireball>( true ) != null )
            {
                // A shot carrying FlintSteelFireball hurts him and goes on.
                j.Hurt( p.damage, hit.point );
                return true;
            }
            HerobrineBane bane = p.GetComponent<HerobrineBane>();
            bool pierce = bane != null && bane.pierce;
            Trident.Pierced( p, hit.point );
            // A piercing shot does a fixed 2.5 and skips HerobrineManager.EndShot; others do their
            // own damage and go through it; both report a hit.
            j.Hurt( pierce ? 2.5f : p.damage, hit.point - p.transform.forward * 2f );
            if ( pierce ) return false;
            HerobrineManager.EndShot( p, hit );
            return false;
        }

        private void Die()
        {
            if ( dying ) return;
            dying = true;
            hunting = false;
            JohnLife.Died();
            // Marks, achievement and death sound come first; in the air the death waits for the
            // landing, which calls Ending.
            HNRMarks.Grant( "john_slain" );
            Achievements.Grant( "john_slain", false, 0f, false );
            Say( Sounds.Death, 1f, true );
            Plugin.Log.LogInfo( "[john] dead: never again this run" );
            if ( mode == Mode.Air ) return;
            Ending();
        }

        private void Ending()
        {
            // A wall, or an act begun on a wall, dies into the wall.
            if ( mode == Mode.Wall || mode == Mode.Act && onWall )
            {
                EndInWall();
                return;
            }
            EndInFloor();
        }

        // Dying on the floor: down on his knees, thrashing, sinking away.
        private void EndInFloor()
        {
            // He kneels in 0.35 s, thrashes from 0.4 s, sinks 70 pixels by 4 s, is hidden at 4.2 s
            // and removed at 5 s.
            Vector3 c = pos;
            Vector3 fwd = Fwd;
            SetFloor( c, fwd );
            openHole = Hole.Open( c, Vector3.up );
            HashSet<string> ev = new HashSet<string>();
            // A random seed offsets the noise, so no two deaths thrash alike.
            float seed = Random.value * 50f;
            StartAct( "death", dt =>
            {
                float t = actT;
                float kneel = EOutBack( Seg( t, 0f, 0.35f ) );
                if ( t >= 0.32f && ev.Add( "knees" ) )
                {
                    Shake( c, 2.5f );
                    Dust( c, Vector3.up, 12, 0.9f );
                    Footstep( 1f );
                }
                openHole?.Size( Mathf.Lerp( 0f, 3.4f, EOut( Seg( t, 0.6f, 1.4f ) ) ) * (1f - EInOut( Seg( t, 4.2f, 5f ) )) );
                float depth = -10f * kneel;
                depth = Mathf.Lerp( depth, -24f, EOut( Seg( t, 1.2f, 1.6f ) ) );
                depth = Mathf.Lerp( depth, -40f, EOut( Seg( t, 2f, 2.5f ) ) );
                depth = Mathf.Lerp( depth, -70f, EIn( Seg( t, 2.8f, 4f ) ) );
                pos = c + Vector3.up * (depth * Px);
                float thrash = Seg( t, 0.4f, 0.8f );
                float n1 = Mathf.PerlinNoise( seed, t * 3.1f ) - 0.5f;
                float n2 = Mathf.PerlinNoise( seed + 9f, t * 3.4f ) - 0.5f;
                float n3 = Mathf.PerlinNoise( seed + 19f, t * 4f ) - 0.5f;
                T.l2 = new Vector3( -1.45f * kneel, 0f, 0.15f );
                T.l3 = new Vector3( -1.45f * kneel, 0f, -0.15f );
                T.body.x = (-0.25f + 0.7f * n1) * thrash;
                T.body.z = 0.5f * n2 * thrash;
                T.head = new Vector3( 0.5f * n3 * thrash + 0.25f, 0.9f * n1 * thrash, 0.5f * Mathf.Sin( t * 19f ) * thrash );
                T.l0 = new Vector3( 1.8f + 2.4f * n2 * thrash, 0f, 0.6f + 1.2f * n3 * thrash );
                T.l1 = new Vector3( 1.8f - 2.4f * n3 * thrash, 0f, -0.6f - 1.2f * n1 * thrash );
                if ( Random.value < dt * 18f )
                    Crumbs( c + new Vector3( Random.Range( -1f, 1f ), 0f, Random.Range( -1f, 1f ) ), Vector3.up, 1, 1f );
                if ( t > 0.6f && t < 4f ) Shake( c, 0.7f );
                // Hidden once, at 4.2 s.
                if ( t >= 4.2f && ev.Add( "gone" ) ) Show( false );
                if ( t >= 5f ) Gone();
            }, false );
        }

        // Dying on a wall: thrashing while the wall takes him in.
        private void EndInWall()
        {
            // The wall death keeps his rotation and sinks 74 pixels into the wall over the same
            // times.
            Vector3 n = wn;
            Vector3 c0 = Centre;
            Vector3 hc = OnWall( c0 );
            Quaternion r0 = rot;
            openHole = Hole.Open( hc, n );
            HashSet<string> ev = new HashSet<string>();
            float seed = Random.value * 50f;
            StartAct( "death", dt =>
            {
                float t = actT;
                openHole?.Size( Mathf.Lerp( 0f, 3.6f, EOut( Seg( t, 0.3f, 1.1f ) ) ) * (1f - EInOut( Seg( t, 4.2f, 5f ) )) );
                float depth = 0f;
                depth = Mathf.Lerp( depth, 14f, EOut( Seg( t, 0.9f, 1.3f ) ) );
                depth = Mathf.Lerp( depth, 34f, EOut( Seg( t, 1.8f, 2.3f ) ) );
                depth = Mathf.Lerp( depth, 74f, EIn( Seg( t, 2.7f, 4f ) ) );
                rot = r0;
                pos = c0 - n * (depth * Px) - Up * CM;
                float thrash = Seg( t, 0.2f, 0.6f );
                float n1 = Mathf.PerlinNoise( seed, t * 3.1f ) - 0.5f;
                float n2 = Mathf.PerlinNoise( seed + 9f, t * 3.4f ) - 0.5f;
                float n3 = Mathf.PerlinNoise( seed + 19f, t * 4f ) - 0.5f;
                T.body.x = 0.6f * n1 * thrash;
                T.body.z = 0.5f * n2 * thrash;
                T.head = new Vector3( 0.6f * n3 * thrash, n1 * thrash, 0.5f * Mathf.Sin( t * 19f ) * thrash );
                T.l0 = new Vector3( Mathf.PI - 0.4f + 1.6f * n2 * thrash, 0f, 0.5f + n3 * thrash );
                T.l1 = new Vector3( Mathf.PI - 0.4f - 1.6f * n3 * thrash, 0f, -0.5f - n1 * thrash );
                T.l2.x = 1.2f * n1 * thrash;
                T.l3.x = -1.2f * n2 * thrash;
                if ( Random.value < dt * 18f ) Crumbs( hc, n, 1, 1f );
                if ( t > 0.3f && t < 4f ) Shake( hc, 0.7f );
                if ( t >= 4.2f && ev.Add( "gone" ) ) Show( false );
                if ( t >= 5f ) Gone();
            }, false );
        }

        private void Gone()
        {
            if ( openHole != null )
            {
                openHole.Close( 1f );
                openHole = null;
            }
            act = null;
            mode = Mode.Hidden;
            // OnDestroy then clears Instance and frees the materials.
            Object.Destroy( gameObject );
        }

        internal Vector3 Fwd => rot * Vector3.forward;
        internal Vector3 Up => rot * Vector3.up;
        internal Vector3 Right => rot * Vector3.right;

        internal static int Mask
        {
            get
            {
                // Fetched once from HerobrineManager.SolidForClimber on first use.
                if ( mask == -1 ) mask = HerobrineManager.SolidForClimber();
                return mask;
            }
        }

        private static bool Theirs( Collider c )
        {
            return c != null && c.GetComponentInParent<ENT_Player>() != null;
        }

        // The player's and his own colliders are no surfaces for him.
        private bool Ignored( Collider c )
        {
            // His own collider and null count as ignored; others are cached by instance id.
            if ( c == null || c == col ) return true;
            int id = c.GetInstanceID();
            if ( ignoredOf.TryGetValue( id, out bool ignored ) ) return ignored;
            // The cache is cleared whole past 8192 entries.
            if ( ignoredOf.Count > 8192 ) ignoredOf.Clear();
            ignored = Theirs( c ) || c.GetComponentInParent<John>() != null;
            ignoredOf[id] = ignored;
            return ignored;
        }

        private static void BackOn()
        {
            // Casts see back faces, so a ray starting inside a mesh still hits it; BackOff
            // restores the old setting after each cast.
            backWas = Physics.queriesHitBackfaces;
            Physics.queriesHitBackfaces = true;
        }

        private static void BackOff()
        {
            Physics.queriesHitBackfaces = backWas;
        }

        private bool Ray( Vector3 o, Vector3 d, float dist, out RaycastHit hit )
        {
            hit = default( RaycastHit );
            bool got = false;
            BackOn();
            // The results are unordered, so every hit is scanned for the nearest one not ignored.
            int count = Physics.RaycastNonAlloc( o, d, hits, dist, Mask, QueryTriggerInteraction.Ignore );
            BackOff();
            for ( int i = 0; i < count; i++ )
            {
                RaycastHit h = hits[i];
                if ( (!got || h.distance < hit.distance) && !Ignored( h.collider ) )
                {
                    hit = h;
                    got = true;
                }
            }
            return got;
        }

        private bool Sphere( Vector3 o, float r, Vector3 d, float dist, out RaycastHit hit )
        {
            hit = default( RaycastHit );
            bool got = false;
            BackOn();
            int count = Physics.SphereCastNonAlloc( o, r, d, hits, dist, Mask, QueryTriggerInteraction.Ignore );
            BackOff();
            for ( int i = 0; i < count; i++ )
            {
                RaycastHit h = hits[i];
                // Zero-distance hits, which shapes already overlapping at the start report, are
                // skipped.
                if ( h.distance > 0f && (!got || h.distance < hit.distance) && !Ignored( h.collider ) )
                {
                    hit = h;
                    got = true;
                }
            }
            return got;
        }

        private bool Capsule( Vector3 a, Vector3 b, float r, Vector3 d, float dist, out RaycastHit hit )
        {
            hit = default( RaycastHit );
            bool got = false;
            BackOn();
            int count = Physics.CapsuleCastNonAlloc( a, b, r, d, hits, dist, Mask, QueryTriggerInteraction.Ignore );
            BackOff();
            for ( int i = 0; i < count; i++ )
            {
                RaycastHit h = hits[i];
                if ( h.distance > 0f && (!got || h.distance < hit.distance) && !Ignored( h.collider ) )
                {
                    hit = h;
                    got = true;
                }
            }
            return got;
        }

        internal bool Overlaps( Vector3 a, Vector3 b, float r )
        {
            // True when any non-ignored collider overlaps the capsule.
            int count = Physics.OverlapCapsuleNonAlloc( a, b, r, overlaps, Mask, QueryTriggerInteraction.Ignore );
            for ( int i = 0; i < count; i++ )
                if ( !Ignored( overlaps[i] ) ) return true;
            return false;
        }

        private bool Clear( Vector3 a, Vector3 b )
        {
            Vector3 d = b - a;
            float len = d.magnitude;
            // The ray stops 0.05 short, so a surface at the end point itself does not block.
            return len < 0.01f || !Ray( a, d / len, len - 0.05f, out RaycastHit _ );
        }

        private bool GroundBelow( Vector3 feet, float reach, out RaycastHit g )
        {
            // A sphere cast from just above his feet first, then a ray from 0.4 above; either
            // needs a normal's y above 0.55 (a slope under about 57°).
            float r = Radius * 0.8f;
            if ( Sphere( feet + Vector3.up * (r + CrawlH), r, Vector3.down, CrawlH + reach, out g ) && g.normal.y > 0.55f ) return true;
            return Ray( feet + Vector3.up * 0.4f, Vector3.down, 0.4f + reach, out g ) && g.normal.y > 0.55f;
        }

        private static float Damp( float a, float b, float rate, float dt )
        {
            // Moves 1 − e^(−rate·dt) of the way, the same over time whatever the frame rate.
            return a + (b - a) * (1f - Mathf.Exp( -rate * dt ));
        }

        private static Vector3 Damp( Vector3 a, Vector3 b, float rate, float dt )
        {
            return a + (b - a) * (1f - Mathf.Exp( -rate * dt ));
        }

        private static float Sat( float x ) { return Mathf.Clamp01( x ); }
        /// <summary>
        /// Maps t from [a, b] onto 0 to 1 with clamping: Seg(0.6, 0.5, 0.7) = 0.5.
        /// </summary>
        private static float Seg( float t, float a, float b ) { return Sat( (t - a) / (b - a) ); }
        private static float EIn( float t ) { return t * t * t; }
        private static float EOut( float t ) { return 1f - Mathf.Pow( 1f - t, 3f ); }
        /// <summary>
        /// Cubic ease in and out, 0 at 0, 0.5 at 0.5 and 1 at 1.
        /// </summary>
        private static float EInOut( float t )
        {
            return t < 0.5f ? 4f * t * t * t : 1f - Mathf.Pow( -2f * t + 2f, 3f ) / 2f;
        }
        /// <summary>
        /// 0 at t 0 and 1 at t 1, overshooting between: at t 0.7 it gives about 1.11.
        /// </summary>
        private static float EOutBack( float t )
        {
            return 1f + 3.2f * Mathf.Pow( t - 1f, 3f ) + 2.2f * Mathf.Pow( t - 1f, 2f );
        }

        private static float Wt => Weight;

        private void HitStop( float k = 1f )
        {
            // Keeps the longer of the current freeze and 0.06 × k.
            freeze = Mathf.Max( freeze, HitStopTime * k );
        }

        private void Update()
        {
            // Times Frame for the debug trace's average and worst milliseconds.
            frameClock.Restart();
            Frame();
            double ms = frameClock.Elapsed.TotalMilliseconds;
            cpuSum += ms;
            cpuFrames++;
            if ( ms > cpuMax ) cpuMax = ms;
        }

        private string TakeCpu()
        {
            // Average and worst since the last call, then the totals start over.
            string s = cpuFrames > 0 ? string.Format( "cpu {0:F2} ms (worst {1:F2})", cpuSum / cpuFrames, cpuMax ) : "cpu -";
            cpuSum = cpuMax = 0d;
            cpuFrames = 0;
            return s;
        }

        private void Frame()
        {
            // dt is capped at 0.05, so a long hitch moves him at most that much; nothing runs
            // during a grab.
            float dt = Mathf.Min( Time.deltaTime, 0.05f );
            if ( dt <= 0f || grab != null ) return;
            ENT_Player pl = ENT_Player.playerObject;
            life += dt;
            // Somewhere barred he goes into a hole at once with no wait.
            if ( mode != Mode.Hidden && !dying && Elsewhere() )
            {
                Plugin.Log.LogInfo( "[john] somewhere he may not be (a void, a scene): gone at once" );
                HideNow( 0f );
                return;
            }
            // Platforms carry him before the freeze check, so they still move him during a
            // hit-stop.
            Ride();
            if ( freeze > 0f )
            {
                freeze -= dt;
                return;
            }
            if ( mode == Mode.Hidden )
            {
                HiddenTick( dt, pl );
                return;
            }
            GlowTick( dt );
            HeartTick();
            // Thinking comes before the mode tick, so a leap or sink it starts runs this same
            // frame.
            if ( pl != null && !dying ) Think( dt, pl );
            // A sink asked for in the air starts as soon as he is back on a floor or wall.
            if ( sinkPending && !dying && (mode == Mode.Floor || mode == Mode.Wall) ) BeginSink( sinkHide, sinkQuick );
            // A step above may have hidden him.
            if ( mode == Mode.Hidden ) return;
            switch ( mode )
            {
                case Mode.Floor:
                case Mode.Wall:
                    CrawlTick( dt );
                    break;
                case Mode.Air:
                    AirTick( dt );
                    break;
                case Mode.Act:
                    actT += dt;
                    // Each act frame starts from the neutral pose; BeforeAct and AfterAct map the
                    // act onto whatever he rode when it began.
                    ResetTarget();
                    BeforeAct();
                    act?.Invoke( dt );
                    AfterAct();
                    // Landing and leap acts still running after 5 s are let go.
                    if ( mode == Mode.Act && actT > 5f && WatchedAct( actName ) ) ActOverrun();
                    break;
            }
            if ( mode == Mode.Hidden ) return;
            WatchThrough();
            ApplyPose( dt );
            Voice( dt, pl );
            // He grabs only while touchable and touching the player.
            if ( pl != null && Touchable && Touching( pl ) ) Grab( pl );
        }

        // Logs when his middle passed through something since the last frame.
        private void WatchThrough()
        {
            // For the log only: at most once a second, a ray from last frame's centre to this one
            // names anything he passed through.
            Vector3 middle = Centre;
            bool moving = mode == Mode.Floor || mode == Mode.Wall || mode == Mode.Air;
            if ( moving && lastMiddleSet && !dying && life >= nextThroughLog )
            {
                Vector3 d = middle - lastMiddle;
                float len = d.magnitude;
                if ( len > 0.02f && len < 4f && Ray( lastMiddle, d / len, len, out RaycastHit hit ) )
                {
                    nextThroughLog = life + 1f;
                    Transform t = hit.collider.transform;
                    Plugin.Log.LogInfo( string.Format( "[john] THROUGH {0}{1} at {2} n {3} - {4}{5} from {6} to {7}",
                        t.parent != null ? t.parent.name + "/" : "", t.name, hit.point, hit.normal, mode,
                        mode == Mode.Act ? "/" + actName : "", lastMiddle, middle ) );
                }
            }
            lastMiddle = middle;
            lastMiddleSet = moving;
        }

        private void StartAct( string name, Action<float> a, bool touchable = true )
        {
            // A new act takes the frame of what he rides, unless it follows straight on from an
            // act already framed.
            if ( mode != Mode.Act || actOn == null ) FrameAct();
            act = a;
            actT = 0f;
            actName = name;
            noTouch = !touchable;
            mode = Mode.Act;
            // Crawling takes hold anew when the act ends.
            crawlFrame = -10;
        }

        private void EndAct( Mode next )
        {
            // The frame is left first, so his state is carried into world space before the mode
            // changes.
            LeaveActFrame();
            act = null;
            actName = "";
            noTouch = false;
            mode = next;
        }

        /// <summary>
        /// No grab while hidden, coming out, dying, sinking for safety, or with the player safe.
        /// </summary>
        private bool Touchable => mode != Mode.Hidden && !noTouch && !dying && !safeSink && !PlayerSafe();

        private static bool WatchedAct( string n )
        {
            // The act names ActOverrun watches.
            return n == "land" || n == "land_wall" || n == "leap";
        }

        private void ActOverrun()
        {
            Plugin.Log.LogInfo( "[john] the act '" + actName + "' never ended: let go of it" );
            Vector3 c = Centre;
            act = null;
            actName = "";
            noTouch = false;
            // A ground within CM + 1 below his centre puts him on the floor; otherwise he falls.
            if ( GroundBelow( c, CM + 1f, out RaycastHit ground ) )
            {
                SetFloor( ground.point, Flat( Fwd ) );
                mode = Mode.Floor;
                return;
            }
            EnterAir( c, Vector3.zero, Quaternion.LookRotation( Flat( Fwd ), Vector3.up ), 0.6f );
        }

        private void Footfall()
        {
            // Quiet below 0.3; louder the nearer he is to a run.
            if ( speed < 0.3f ) return;
            float run = Sat( (speed - WalkSpeed) / (RunSpeed - WalkSpeed) );
            Footstep( 0.35f + 0.45f * run );
            // Above 30% of a run each step shakes the camera and raises dust.
            if ( run > 0.3f )
            {
                Shake( pos, FootShake * 3f * run * Wt );
                Dust( pos, Vector3.up, 3, 0.5f * run );
            }
        }

        // Walking and running on two legs.
        private void FloorPose( float dt )
        {
            // swing grows with gait up to 0.5 radians, times up to 1.9 when running.
            ResetTarget();
            float gait = (speed + Mathf.Abs( turnVel ) * 7f * Px) / WalkSpeed;
            float run = Sat( (speed - WalkSpeed) / (RunSpeed - WalkSpeed) );
            float amp = 1f + run * (RunAmp - 1f);
            float swing = Mathf.Min( 0.5f, 0.5f * gait ) * amp;
            float sway = Mathf.Min( 0.35f, swing );
            float ph = phase;
            float c = Mathf.Cos( ph );
            float s = Mathf.Sin( ph );
            // Arms swing against the legs, and head and body sway with the same phase.
            T.head = new Vector3( -1.2f * Mathf.Cos( ph + Mathf.PI * 0.5f ) * sway, 0f, 0.3f * s * swing );
            T.body = new Vector3( -c * sway, 0f, 0.1f * s * swing );
            T.l3 = new Vector3( -c * swing, 0f, 0f );
            T.l2 = new Vector3( -Mathf.Cos( ph + Mathf.PI ) * swing, 0f, 0f );
            T.l1 = new Vector3( 0.8f * c * swing, 0f, 0f );
            T.l0 = new Vector3( 0.8f * s * swing, 0f, 0f );
            T.body.x -= RunLean * run;
            T.head.x += RunLean * run * 0.55f;
            T.l0.x += 0.35f * run;
            T.l1.x += 0.35f * run;
            T.l0.z += 0.12f * run;
            T.l1.z -= 0.12f * run;
            // The body bobs down on each step, more when running.
            T.off.y = -StepBob * Sat( swing / 0.5f ) * Mathf.Abs( c ) * (0.4f + 0.6f * run);
            T.body.z += -turnVel * Bank;
            // still is 1 when stopped; breathing, twitching and looking at the player all grow as
            // he slows.
            float still = 1f - Sat( speed / 1f );
            IdleBreath( 0.6f + 0.4f * still );
            TwitchTick( dt, still );
            HeadLook( 1.1f, still * 0.85f + 0.3f );
        }

        // His heading on a wall as an angle in the wall's plane.
        private float wAng
        {
            // Setting it recomputes headT: side × cos + wall up × sin, so π/2 points straight up
            // the wall; on a surface facing up or down headT is left as it is.
            get { return wAngF; }
            set
            {
                wAngF = value;
                Vector3 side = Vector3.Cross( Vector3.up, wn );
                if ( side.sqrMagnitude > 0.01f )
                {
                    side.Normalize();
                    headT = (side * Mathf.Cos( value ) + Vector3.Cross( wn, side ) * Mathf.Sin( value )).normalized;
                }
            }
        }

        private Vector3 Side
        {
            get
            {
                // Horizontal along the wall; on a surface facing up or down it comes from headT,
                // or world right.
                Vector3 s = Vector3.Cross( Vector3.up, wn );
                if ( s.sqrMagnitude > 0.01f ) return s.normalized;
                s = Vector3.Cross( headT, wn );
                return s.sqrMagnitude > 0.0001f ? s.normalized : Vector3.right;
            }
        }

        /// <summary>
        /// Straight up along the wall.
        /// </summary>
        private Vector3 UpW => Vector3.Cross( wn, Side );

        private Vector3 WUp
        {
            get
            {
                // headT laid into the wall plane, or UpW when headT points along the normal.
                Vector3 u = headT - wn * Vector3.Dot( headT, wn );
                return u.sqrMagnitude > 0.0001f ? u.normalized : UpW;
            }
        }

        private Vector3 OnWall( Vector3 p )
        {
            // Projects a point onto the wall plane through wallP.
            return p - wn * Vector3.Dot( p - wallP, wn );
        }

        internal void SetWall( Vector3 point, Vector3 n, float ang = Mathf.PI * 0.5f )
        {
            // A point on a wall and its normal; on a surface facing up or down, he keeps his flat
            // heading.
            wn = n.normalized;
            wallP = point;
            wAng = ang;
            if ( Vector3.Cross( Vector3.up, wn ).sqrMagnitude <= 0.01f ) headT = Flat( Fwd );
            // Head up when the angle's sine is not negative.
            wflip = Mathf.Sin( ang ) >= 0f ? 1 : -1;
            wvel = Vector3.zero;
            onWall = true;
            crawlFrame = -10;
            PlaceOnWall( point + wn * WallGap );
            mode = Mode.Wall;
        }

        private void PlaceOnWall( Vector3 centre )
        {
            // He faces into the wall with his head along WUp, and his feet lie CM back along it
            // from the centre.
            Vector3 up = WUp;
            headT = up;
            rot = Quaternion.LookRotation( -wn, up );
            pos = centre - up * CM;
        }

        private Vector3 IdealGrip( int l )
        {
            // A limb's GripLocal place on his current body, laid on the wall.
            return OnWall( pos + rot * (GripLocal[l] * Px) );
        }

        private void SeatGrips()
        {
            // Every grip is planted at its ideal, not stepping, and will read its velocity fresh.
            for ( int i = 0; i < 4; i++ )
            {
                grips[i].p = IdealGrip( i );
                grips[i].t = -1f;
                grips[i].cyc = int.MinValue;
                grips[i].has = false;
            }
            // wphase 0.999 makes the first increment wrap into a new cycle, and cyc at MinValue
            // makes that cycle count as new.
            wphase = 0.999f;
        }

        // Twenty directions spread evenly over a sphere.
        private static void SenseDirs()
        {
            // Built once: y runs from 1 to −1 in 19 steps and each point turns by the golden angle
            // π(3 − √5) ≈ 2.4 radians.
            if ( senseDirs != null ) return;
            senseDirs = new Vector3[20];
            float golden = Mathf.PI * (3f - Mathf.Sqrt( 5f ));
            for ( int i = 0; i < 20; i++ )
            {
                float y = 1f - i / 19f * 2f;
                float r = Mathf.Sqrt( 1f - y * y );
                float a = golden * i;
                senseDirs[i] = new Vector3( Mathf.Cos( a ) * r, y, Mathf.Sin( a ) * r );
            }
        }

        // The sideways push out of anything his standing body overlaps.
        private Vector3 StandOut( Vector3 feet )
        {
            // His own collider is reshaped for a moment to a 2.4-tall capsule of radius 0.4675
            // from 0.6 above the feet, to measure penetration, then restored.
            if ( col == null ) return Vector3.zero;
            float r = col.radius, h = col.height;
            Vector3 c = col.center;
            int dir = col.direction;
            col.direction = 1;
            float rad = Radius * 0.85f;
            float len = 2.4f;
            col.radius = rad;
            col.height = len;
            col.center = Vector3.up * (0.6f + len * 0.5f);
            Vector3 push = Vector3.zero;
            for ( int pass = 0; pass < 2; pass++ )
            {
                Vector3 at = feet + push;
                int count = Physics.OverlapCapsuleNonAlloc( at + Vector3.up * (0.6f + rad), at + Vector3.up * (HColl - rad), rad, overlaps, Mask, QueryTriggerInteraction.Ignore );
                bool moved = false;
                for ( int i = 0; i < count; i++ )
                {
                    Collider other = overlaps[i];
                    if ( !Ignored( other ) && Physics.ComputePenetration( col, at, Quaternion.identity, other, other.transform.position, other.transform.rotation, out Vector3 outDir, out float depth ) && depth > 0.005f )
                    {
                        // Only the flat part of each push is kept, so he is never lifted or sunk
                        // by it.
                        outDir.y = 0f;
                        push += outDir * depth;
                        moved = true;
                    }
                }
                // A second pass checks again from the pushed place; the push is capped at 0.6.
                if ( !moved ) break;
            }
            col.radius = r;
            col.height = h;
            col.center = c;
            col.direction = dir;
            return Vector3.ClampMagnitude( push, 0.6f );
        }

        // The push out of anything his body on a wall overlaps.
        private Vector3 BodyOut( Vector3 C )
        {
            // The same on a wall: a capsule of radius 0.28 in his wall pose, full pushes, capped
            // at 0.6.
            if ( col == null ) return Vector3.zero;
            Vector3 up = WUp;
            Quaternion r0 = Quaternion.LookRotation( -wn, up );
            Vector3 foot = C - up * CM;
            float r = col.radius, h = col.height;
            Vector3 c = col.center;
            int dir = col.direction;
            col.direction = 1;
            col.radius = BodyR;
            col.height = Height - 0.2f;
            col.center = Vector3.up * (Height * 0.5f);
            Vector3 push = Vector3.zero;
            for ( int pass = 0; pass < 2; pass++ )
            {
                Vector3 at = foot + push;
                int count = Physics.OverlapCapsuleNonAlloc( at + up * 0.38f, at + up * (Height - 0.1f - BodyR), BodyR, overlaps, Mask, QueryTriggerInteraction.Ignore );
                bool moved = false;
                for ( int i = 0; i < count; i++ )
                {
                    Collider other = overlaps[i];
                    if ( !Ignored( other ) && Physics.ComputePenetration( col, at, r0, other, other.transform.position, other.transform.rotation, out Vector3 outDir, out float depth ) && depth > 0.005f )
                    {
                        push += outDir * depth;
                        at = foot + push;
                        moved = true;
                    }
                }
                if ( !moved ) break;
            }
            col.radius = r;
            col.height = h;
            col.center = c;
            col.direction = dir;
            return Vector3.ClampMagnitude( push, 0.6f );
        }

        // Climbing gait: hands and feet in diagonal pairs, each lifted off the
        // wall and set down ahead of where it should be.
        private void GripTick( float dt )
        {
            // First each limb's ideal point and its eased velocity; then the gait clock advances
            // by the fastest one.
            float fastest = 0f;
            float farthest = 0f;
            bool stepping = false;
            for ( int i = 0; i < 4; i++ )
            {
                Vector3 ideal = IdealGrip( i );
                ref Grip g = ref grips[i];
                if ( !g.has )
                {
                    g.last = ideal;
                    g.vel = Vector3.zero;
                    g.has = true;
                }
                g.vel = Vector3.Lerp( g.vel, (ideal - g.last) / Mathf.Max( dt, 0.0001f ), 1f - Mathf.Exp( -14f * dt ) );
                g.last = ideal;
                g.ideal = ideal;
                fastest = Mathf.Max( fastest, g.vel.magnitude );
                if ( g.t >= 0f ) stepping = true;
                else farthest = Mathf.Max( farthest, Vector3.Distance( g.p, ideal ) );
            }
            // One cycle per WallStride of the fastest limb's travel, and none below a limb speed
            // of 0.15625 (2 pixels).
            float rate = fastest > 0.15625f ? fastest / WallStride : 0f;
            // A limb mid-step or lagging past StepTrigger keeps the clock at least
            // 1/(2·StepTime·√Weight) ≈ 3.5 cycles a second.
            if ( stepping || farthest > StepTrigger ) rate = Mathf.Max( rate, 1f / (2f * StepTime * Mathf.Sqrt( Wt )) );
            wphase += rate * dt;
            for ( int l = 0; l < 4; l++ )
            {
                ref Grip g = ref grips[l];
                bool hand = l < 2;
                float offset = Group[l] * 0.5f;
                // cyc is this limb's place in its cycle, group 1 half a cycle behind; n is the
                // cycle's number.
                float cyc = wphase - offset - Mathf.Floor( wphase - offset );
                int n = Mathf.FloorToInt( wphase - offset );
                // A step starts only in the first 30% of a cycle, once per cycle, when the limb
                // moves or lags by 2 pixels.
                if ( g.t < 0f && cyc < 0.3f && g.cyc != n && rate > 0f
                    && (g.vel.magnitude > 0.15625f || Vector3.Distance( g.p, g.ideal ) > 0.15625f) )
                {
                    g.t = 0f;
                    g.cyc = n;
                    g.from = g.p;
                }
                if ( g.t >= 0f )
                {
                    // A step lasts half a cycle, or ends when the cycle has rolled over.
                    bool done = cyc >= 0.5f || g.cyc != n;
                    g.t = done ? 1f : cyc / 0.5f;
                    g.to = g.ideal;
                    // The target leads the ideal by its velocity, capped at WallStride, then is
                    // laid back on the wall.
                    if ( rate > 0f ) g.to += Vector3.ClampMagnitude( g.vel * ((0.25f + Mathf.Max( 0f, 0.5f - cyc )) / rate), WallStride );
                    g.to = OnWall( g.to );
                    // The limb arcs off the wall by GripLift at mid-step, feet to 60%.
                    g.p = Vector3.Lerp( g.from, g.to, EInOut( g.t ) ) + wn * (GripLift * Mathf.Sin( Mathf.PI * g.t ) * (hand ? 1f : 0.6f));
                    if ( done )
                    {
                        g.t = -1f;
                        g.p = g.to;
                        // A hand landing gives a pulse, crumbs, a shake and a step sound.
                        if ( hand )
                        {
                            pulse = 1f;
                            Crumbs( g.p, wn, 2, 0.6f );
                            Shake( g.p, 0.4f * Wt );
                            Footstep( 0.25f );
                        }
                    }
                }
                aimP[l] = g.p;
                aimW[l] = 1f;
            }
        }

        private void WallPose( float dt )
        {
            // The pulse pushes his body in toward the wall.
            T.off.z = -1.4f * pulse;
            Vector3 right = Right;
            float sideways = Vector3.Dot( wvel, right ) / Mathf.Max( 0.1f, ClimbSpeed );
            float reach = 0f;
            // reach adds each stepping limb's swing, opposite signs per diagonal group, to sway
            // body and hips.
            for ( int i = 0; i < 4; i++ )
                if ( grips[i].t >= 0f )
                    reach += (Group[i] != 0 ? 1f : -1f) * Mathf.Sin( Mathf.PI * Sat( grips[i].t ) ) * 0.5f;
            T.body.z = -0.14f * Mathf.Clamp( sideways, -1f, 1f ) + 0.07f * reach;
            T.off.x = 1.2f * reach;
            T.body.x = 0.06f * pulse;
            T.head.x = -0.15f;
            T.l0 = new Vector3( Mathf.PI - 0.2f, 0f, 0f );
            T.l1 = new Vector3( Mathf.PI - 0.2f, 0f, 0f );
            IdleBreath( 0.5f );
            TwitchTick( dt, 1f );
            HeadLook( 1.5f, 0.9f );
        }

        // Into the air: turns from how he was, along the flight, to how he will land.
        internal void EnterAir( Vector3 centre, Vector3 v, Quaternion landRot, float expect )
        {
            // Leaving a moving act first carries him into world space, and the flight's start,
            // velocity and landing turn are carried the same way.
            if ( actOn != null )
            {
                Matrix4x4 m = LeaveActFrame();
                centre = m.MultiplyPoint3x4( centre );
                v = m.MultiplyVector( v );
                landRot = m.rotation * landRot;
            }
            rideOn = null;
            airC = centre;
            vel = v;
            airFrom = rot;
            airTo = landRot;
            airT = 0f;
            nextAbyss = 0f;
            // At least 0.2 s.
            airFor = Mathf.Max( 0.2f, expect );
            Vector3 flat = v;
            flat.y = 0f;
            if ( flat.sqrMagnitude < 0.01f )
            {
                flat = rot * Vector3.forward;
                flat.y = 0f;
            }
            if ( flat.sqrMagnitude < 0.01f ) flat = Vector3.forward;
            airMid = Quaternion.LookRotation( flat.normalized, Vector3.up );
            float first = Quaternion.Angle( airFrom, airMid );
            float second = Quaternion.Angle( airMid, airTo );
            // The first turn's share of the flight, kept between 0.25 and 0.75: 90° to face the
            // flight and 30° more to land gives 0.75.
            airSplit = first + second < 0.1f ? 0.5f : Mathf.Clamp( first / (first + second), 0.25f, 0.75f );
            mode = Mode.Air;
        }

        private Quaternion AirTurn( float e )
        {
            // Slerps airFrom to airMid over the first share and airMid to airTo over the rest,
            // each eased.
            e = Sat( e );
            if ( e < airSplit ) return Quaternion.Slerp( airFrom, airMid, EInOut( e / airSplit ) );
            return Quaternion.Slerp( airMid, airTo, EInOut( (e - airSplit) / (1f - airSplit) ) );
        }

        private void AirTick( float dt )
        {
            // Gravity is scaled by √Weight.
            vel += Vector3.down * (Gravity * Mathf.Sqrt( Wt ) * dt);
            Vector3 move = vel * dt;
            float dist = move.magnitude;
            airT += dt;
            // Turning runs 1.12 times faster, so he reaches his landing rotation about 89% of the
            // way through the expected flight.
            rot = AirTurn( airT / airFor * 1.12f );
            Vector3 bodyUp = rot * Vector3.up;
            if ( dist > 1e-5f )
            {
                Vector3 dir = move / dist;
                Vector3 low = airC - bodyUp * (CM - Radius - 0.05f);
                Vector3 high = airC + bodyUp * (Height - CM - Radius - 0.4f);
                // Both a capsule and a centre ray are cast along the move; the nearer hit wins.
                bool struck = Capsule( low, high, 0.495f, dir, dist + SkinW, out RaycastHit hit );
                if ( Ray( airC, dir, dist + SkinW, out RaycastHit centreHit ) && (!struck || centreHit.distance < hit.distance) )
                {
                    hit = centreHit;
                    struck = true;
                }
                if ( struck )
                {
                    // He stops SkinW short of the hit.
                    airC += dir * Mathf.Max( 0f, hit.distance - SkinW );
                    Vector3 n = hit.normal;
                    // A face with a normal's y above 0.6 is a floor landing, at the ground under
                    // his centre when there is one.
                    if ( n.y > 0.6f )
                    {
                        Vector3 land = new Vector3( airC.x, hit.point.y, airC.z );
                        Transform on = hit.collider != null ? hit.collider.transform : null;
                        if ( Ray( airC, Vector3.down, CM + 2f, out RaycastHit ground ) && ground.normal.y > 0.55f )
                        {
                            land = ground.point;
                            on = ground.collider.transform;
                        }
                        RideFrom( on );
                        Vector3 facing = vel;
                        facing.y = 0f;
                        if ( leapAtThem && ENT_Player.playerObject != null )
                            facing = ENT_Player.playerObject.transform.position - land;
                        // Soft when falling slower than 9.
                        StartLandFloor( land, facing, vel.y > -9f );
                        return;
                    }
                    RideFrom( hit.collider != null ? hit.collider.transform : null );
                    StartLandWall( hit.point, n );
                    return;
                }
                airC += move;
            }
            pos = airC - bodyUp * CM;
            AirPose( dt );
            ENT_Player pl = ENT_Player.playerObject;
            // 120 below the player he goes into a hole.
            if ( pl != null && airC.y < pl.transform.position.y - 120f )
            {
                HideNow( 5f );
                return;
            }
            // After 1.5 s falling faster than 6, every 0.5 s he looks 60 down; nothing below, or 8
            // s in the air, sends him into a hole.
            if ( airT > 8f || airT > 1.5f && vel.y < -6f && airT >= nextAbyss )
            {
                nextAbyss = airT + 0.5f;
                if ( airT > 8f || !Ray( airC, Vector3.down, 60f, out RaycastHit _ ) )
                {
                    Plugin.Log.LogInfo( "[john] falling into nothing: into a hole" );
                    HideNow( 3f );
                }
            }
        }

        private void AirPose( float dt )
        {
            ResetTarget();
            // a runs 0 to 1 over the expected flight; he stretches taller at the start.
            float a = Sat( airT / airFor );
            float stretch = 1f - Seg( a, 0f, 0.25f );
            T.sq = 1f + 0.14f * stretch;
            float flail = Mathf.Sin( life * 18f ) * 0.25f * Sat( 1f - a * 1.3f );
            T.l0 = new Vector3( Mathf.Lerp( 2.5f, 1.6f, a ) + flail, 0f, 0.55f + 0.2f * Mathf.Sin( a * Mathf.PI ) );
            T.l1 = new Vector3( Mathf.Lerp( 2.5f, 1.6f, a ) - flail, 0f, -0.55f - 0.2f * Mathf.Sin( a * Mathf.PI ) );
            T.l2.x = 0.9f * Mathf.Sin( Mathf.PI * a );
            T.l3.x = 0.7f * Mathf.Sin( Mathf.PI * a );
            T.body.x = Mathf.Lerp( -0.35f, 0.15f, a );
            T.head.x = 0.2f;
            // A leap at the player reaches forward steadily.
            if ( leapAtThem )
            {
                T.l0 = new Vector3( 1.55f + flail * 0.4f, 0f, 0.25f );
                T.l1 = new Vector3( 1.55f - flail * 0.4f, 0f, -0.25f );
                T.head.x = -0.1f;
            }
        }

        // The launch velocity and time for a jump peaking arc above the higher end.
        private static void Ballistic( Vector3 from, Vector3 to, float arc, out Vector3 v, out float t )
        {
            // g = 40 × √0.8 ≈ 35.78; a flat 5-unit leap with arc 1.4 rises 0.28 s and falls 0.28
            // s, t ≈ 0.56, at 8.94 across and 10.0 up. Each side rises at least 0.15.
            float g = Gravity * Mathf.Sqrt( Wt );
            float top = Mathf.Max( from.y, to.y ) + arc;
            float up = Mathf.Sqrt( 2f * Mathf.Max( 0.15f, top - from.y ) / g );
            float down = Mathf.Sqrt( 2f * Mathf.Max( 0.15f, top - to.y ) / g );
            t = up + down;
            Vector3 flat = to - from;
            flat.y = 0f;
            v = flat / t + Vector3.up * (g * up);
        }

        /// <summary>
        /// Samples ten points over the first upTo of the flight, leaving the end unchecked so the
        /// landing surface does not count.
        /// </summary>
        private bool ArcClear( Vector3 from, Vector3 v, float t, float upTo = 0.85f )
        {
            float g = Gravity * Mathf.Sqrt( Wt );
            Vector3 prev = from;
            for ( int i = 1; i <= 10; i++ )
            {
                float s = t * upTo * i / 10f;
                Vector3 p = from + new Vector3( v.x, 0f, v.z ) * s + Vector3.up * (v.y * s - 0.5f * g * s * s);
                Vector3 d = p - prev;
                float len = d.magnitude;
                // Both a sphere and a ray per stretch must pass.
                if ( len > 0.0001f && (Sphere( prev, Radius * 0.85f, d / len, len, out RaycastHit _ ) || Ray( prev, d / len, len, out RaycastHit _ )) )
                    return false;
                prev = p;
            }
            return true;
        }

        internal bool TryLeapTo( Vector3 target, float arc, bool atThem, out float time )
        {
            // Tries the given arc, then one 2.5 higher; false when both are blocked.
            Vector3 from = OffFrom();
            Ballistic( from, target, arc, out Vector3 v, out time );
            if ( !ArcClear( from, v, time, atThem ? 0.95f : 0.85f ) )
            {
                Ballistic( from, target, arc + 2.5f, out v, out time );
                if ( !ArcClear( from, v, time, atThem ? 0.95f : 0.85f ) ) return false;
            }
            StartLeap( v, time, atThem );
            return true;
        }

        private Vector3 OffFrom()
        {
            // On a floor, wall or leap, the start is kept on the route's side.
            if ( mode == Mode.Floor || mode == Mode.Wall || mode == Mode.Act && actName == "leap" ) return KeepSide( Centre );
            return Centre;
        }

        // A crouch, then off into the air.
        private void StartLeap( Vector3 v, float t, bool atThem )
        {
            // The crouch lasts 0.22 × 0.8 = 0.176 s, or about 0.123 s for a leap at the player.
            Mode from = mode;
            leapVel = v;
            leapFor = t;
            leapAtThem = atThem;
            Vector3 flat = v;
            flat.y = 0f;
            float ant = AntTime * Wt * (atThem ? 0.7f : 1f);
            Vector3[] wallGrips = null;
            // From a wall the hands and feet hold where they are through the crouch.
            if ( from == Mode.Wall )
            {
                wallGrips = new Vector3[4];
                for ( int i = 0; i < 4; i++ ) wallGrips[i] = grips[i].p;
            }
            if ( atThem ) Say( Sounds.Angry, 1f, true );
            StartAct( "leap", dt =>
            {
                float crouch = EOut( Seg( actT, 0f, ant ) );
                float squat = EInOut( Seg( actT, 0f, ant ) );
                if ( from == Mode.Wall )
                {
                    T.off.z = -2.2f * crouch;
                    T.body.x = 0.22f * crouch;
                    T.head.x = -0.3f * crouch;
                    T.l0 = T.l1 = new Vector3( Mathf.PI - 0.2f, 0f, 0f );
                    for ( int e = 0; e < 4; e++ )
                    {
                        aimP[e] = wallGrips[e];
                        aimW[e] = 1f;
                    }
                    T.sq = 1f - 0.1f * squat;
                }
                else
                {
                    if ( flat.sqrMagnitude > 0.0001f )
                    {
                        float turn = Vector3.SignedAngle( fwdF, flat, Vector3.up ) * Mathf.Deg2Rad;
                        // From the floor he turns toward the flight at up to 9 radians a second.
                        fwdF = Quaternion.AngleAxis( Mathf.Clamp( turn, -9f * dt, 9f * dt ) * Mathf.Rad2Deg, Vector3.up ) * fwdF;
                        rot = Quaternion.LookRotation( fwdF, Vector3.up );
                    }
                    speed = Mathf.MoveTowards( speed, 0f, 25f * dt );
                    T.off.y = -6f * crouch;
                    T.body.x = -0.5f * crouch;
                    T.head.x = 0.35f * crouch;
                    T.l0 = new Vector3( -0.9f * crouch, 0f, 0.25f * crouch );
                    T.l1 = new Vector3( -0.9f * crouch, 0f, -0.25f * crouch );
                    T.l2.x = 0.25f * crouch;
                    T.l3.x = 0.25f * crouch;
                    T.sq = 1f - 0.08f * squat;
                }
                // At the crouch's end he pushes off from his current start with the stored
                // velocity.
                if ( actT >= ant )
                {
                    Vector3 off = OffFrom();
                    if ( from == Mode.Wall )
                    {
                        Crumbs( OnWall( off ), wn, 6, 1f );
                        Hole.Scar( OnWall( off ), wn, 1.6f, 7f );
                    }
                    else Dust( pos, Vector3.up, 8, 0.7f );
                    Shake( off, 1.2f * Wt );
                    Footstep( 0.8f );
                    Vector3 flight = leapVel;
                    flight.y = 0f;
                    Quaternion landRot = Quaternion.LookRotation( flight.sqrMagnitude > 0.0001f ? flight.normalized : Fwd, Vector3.up );
                    act = null;
                    EnterAir( off, leapVel, landRot, leapFor );
                }
            }, true );
        }

        // A heavy landing on the floor: a squash, hands down, back up.
        private void StartLandFloor( Vector3 feet, Vector3 facing, bool soft )
        {
            // Dying, the death begins at once.
            SetFloor( feet, facing );
            leapAtThem = false;
            if ( dying )
            {
                mode = Mode.Floor;
                Ending();
                return;
            }
            // A soft landing is 0.6 of a hard one in stop, shake, dust and scar.
            float k = soft ? 0.6f : 1f;
            HitStop( k );
            Shake( feet, 3.5f * Wt * k );
            Dust( feet, Vector3.up, 14, 1.1f * k );
            Hole.Scar( feet + Fwd * 0.4f, Vector3.up, 3.4f * Mathf.Sqrt( k ), 7f );
            Footstep( 1f );
            Say( Sounds.Impact, 0.5f * k );
            Vector3 fwd = Fwd;
            Vector3 right = Right;
            Vector3 handR = feet + fwd * 0.703125f + right * 1.171875f;
            Vector3 handL = feet + fwd * 0.703125f - right * 1.171875f;
            // It lasts 0.7 × 0.8 = 0.56 s; another leap comes 0.45 + 0.28 = 0.73 s after it
            // starts.
            float dur = LandTime * Wt;
            leapReady = life + LeapCooldown + dur * 0.5f;
            StartAct( "land", dt =>
            {
                float t = actT;
                float hold = 0.16f * Wt;
                float dip = t < 0.05f ? EOut( t / 0.05f ) : 1f - EInOut( Seg( t, 0.05f + hold, dur ) );
                // The squash dies away as a wobble over about a quarter second.
                T.sq = 1f - Squash * k * Mathf.Exp( -7f * t / Wt ) * Mathf.Cos( 13f * t / Mathf.Sqrt( Wt ) );
                T.off.y = -LandDip * k * dip;
                T.l2 = new Vector3( 0.3f * dip, 0f, 0.38f * dip );
                T.l3 = new Vector3( 0.3f * dip, 0f, -0.38f * dip );
                T.body.x = -0.6f * dip;
                T.head.x = 0.45f * dip;
                float brace = 1f - Seg( t, hold + 0.1f, dur * 0.75f );
                aimP[0] = handR;
                aimW[0] = brace;
                aimP[1] = handL;
                aimW[1] = brace;
                T.l0 = new Vector3( 0.4f, 0f, 0.3f );
                T.l1 = new Vector3( 0.4f, 0f, -0.3f );
                IdleBreath( 1f - dip );
                if ( t > dur * 0.6f ) HeadLook( 1.1f, Seg( t, dur * 0.6f, dur ) * 0.8f );
                // While hunting, he gets up at 45% of the landing.
                if ( t >= dur || t >= dur * 0.45f && hunting ) EndAct( Mode.Floor );
            }, true );
        }

        // A landing on a wall: a short slide down with the grips dragging.
        private void StartLandWall( Vector3 at, Vector3 n )
        {
            leapAtThem = false;
            // Dying, the wall death begins at once, with grips seated.
            SetWall( at, n, Mathf.PI * 0.5f );
            SeatGrips();
            if ( dying )
            {
                mode = Mode.Wall;
                Ending();
                return;
            }
            HitStop( 1f );
            Shake( at, 3f * Wt );
            for ( int l = 0; l < 4; l++ ) Crumbs( grips[l].p, wn, 3, 1f );
            Hole.Scar( OnWall( Centre ), wn, 3f, 7f );
            Footstep( 1f );
            Say( Sounds.Impact, 0.4f );
            float dur = 0.5f * Wt;
            // He slides 0.46875 × √0.8 ≈ 0.42 down the wall, grips and all, over 0.38 × Weight s.
            float slide = WallSlide * Mathf.Sqrt( Wt );
            Vector3 c0 = Centre;
            Vector3[] start = new Vector3[4];
            for ( int l = 0; l < 4; l++ ) start[l] = grips[l].p;
            leapReady = life + LeapCooldown + dur * 0.5f;
            StartAct( "land_wall", dt =>
            {
                float t = actT;
                float down = EOut( Seg( t, 0f, 0.38f * Wt ) ) * slide;
                Vector3 drop = Vector3.ProjectOnPlane( Vector3.down, wn ) * down;
                PlaceOnWall( c0 + drop );
                for ( int g = 0; g < 4; g++ )
                {
                    grips[g].p = start[g] + drop;
                    aimP[g] = grips[g].p;
                    aimW[g] = 1f;
                }
                if ( t < 0.38f * Wt && Random.value < dt * 30f )
                    Crumbs( grips[Random.Range( 0, 4 )].p, wn, 1, 0.4f );
                T.sqF = 1f - Squash * 0.8f * Mathf.Exp( -8f * t / Wt ) * Mathf.Cos( 14f * t );
                float settle = 1f - EInOut( Seg( t, 0.1f, dur ) );
                T.off.z = -1.8f * settle;
                T.body.x = 0.1f * settle;
                T.head.x = -0.15f - 0.2f * settle;
                T.l0 = T.l1 = new Vector3( Mathf.PI - 0.2f, 0f, 0f );
                if ( t >= dur )
                {
                    EndAct( Mode.Wall );
                    // Grips read their velocity fresh, since the slide moved them by hand.
                    for ( int i = 0; i < 4; i++ ) grips[i].has = false;
                }
            }, true );
        }

        // His body or a limb within reach of them, with nothing between.
        private bool Touching( ENT_Player pl )
        {
            // Never while the player is dead, without a controller or in god mode.
            if ( pl.dead || pl.cCon == null ) return false;
            try
            {
                if ( pl.GetGodMode() ) return false;
            }
            catch { }
            Bounds b = pl.cCon.bounds;
            float r = pl.cCon.radius;
            // The player's segment runs between their capsule's sphere centres.
            Vector3 bottom = b.center - Vector3.up * Mathf.Max( 0f, b.extents.y - r );
            Vector3 top = b.center + Vector3.up * Mathf.Max( 0f, b.extents.y - r );
            Vector3 bodyUp = Up;
            Vector3 low = pos + bodyUp * Radius;
            Vector3 high = pos + bodyUp * (Height - Radius);
            // The body touches within Radius + r + KillReach, with a clear line between the
            // closest points or between the two middles.
            if ( SegClosest( low, high, bottom, top, out Vector3 mine, out Vector3 theirs ) < Radius + r + KillReach
                && (Clear( mine, theirs ) || Clear( Centre, TheirMiddle( pl ) )) )
                return true;
            for ( int l = 0; l < 4; l++ )
            {
                // A limb touches within its radius + r + LimbReach, with clear lines from his
                // centre to it and from it to them.
                if ( LimbSegment( l, out Vector3 la, out Vector3 lb, out float lr )
                    && SegClosest( la, lb, bottom, top, out Vector3 onLimb, out Vector3 onThem ) < lr + r + LimbReach
                    && Clear( Centre, onLimb ) && Clear( onLimb, onThem ) )
                    return true;
            }
            return false;
        }

        internal static float SegDist( Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2 )
        {
            // Distance alone, closest points dropped.
            return SegClosest( p1, q1, p2, q2, out Vector3 _, out Vector3 _ );
        }

        // Closest points between two segments and their distance.
        internal static float SegClosest( Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2 )
        {
            // Clamped closest points between two segments; either collapsing to a point is
            // handled. Parallel segments (0,0,0)–(1,0,0) and (0,1,0)–(1,1,0) give s = t = 0 and
            // distance 1.
            Vector3 d1 = q1 - p1;
            Vector3 d2 = q2 - p2;
            Vector3 r = p1 - p2;
            c1 = p1;
            c2 = p2;
            float a = Vector3.Dot( d1, d1 );
            float e = Vector3.Dot( d2, d2 );
            float f = Vector3.Dot( d2, r );
            if ( a <= 1e-6f && e <= 1e-6f ) return r.magnitude;
            float s, t;
            if ( a <= 1e-6f )
            {
                s = 0f;
                t = Sat( f / e );
            }
            else
            {
                float c = Vector3.Dot( d1, r );
                if ( e <= 1e-6f )
                {
                    t = 0f;
                    s = Sat( -c / a );
                }
                else
                {
                    float b = Vector3.Dot( d1, d2 );
                    float denom = a * e - b * b;
                    // Parallel segments (denominator 0) start from s = 0.
                    s = denom != 0f ? Sat( (b * f - c * e) / denom ) : 0f;
                    t = (b * s + f) / e;
                    if ( t < 0f )
                    {
                        t = 0f;
                        s = Sat( -c / a );
                    }
                    else if ( t > 1f )
                    {
                        t = 1f;
                        s = Sat( (b - c) / a );
                    }
                }
            }
            c1 = p1 + d1 * s;
            c2 = p2 + d2 * t;
            return Vector3.Distance( c1, c2 );
        }

        // Now and then a sound by his mood.
        private void Voice( float dt, ENT_Player pl )
        {
            // Every 2.6 to 5.5 s: out of reach over 2 s, angry listening or a sniff; seeing them,
            // anger or a roar; else a sniff or ambience at 0.9.
            if ( life < nextVoice || dying || pl == null ) return;
            nextVoice = life + Random.Range( 2.6f, 5.5f );
            if ( unreachableFor > 2f )
            {
                Say( Random.value < 0.5f ? Sounds.ListeningAngry : Sounds.Sniff );
                return;
            }
            if ( sees )
            {
                Say( Random.value < 0.75f ? Sounds.Angry : Sounds.Roar );
                return;
            }
            Say( Random.value < 0.5f ? Sounds.Sniff : Sounds.Ambient, 0.9f );
        }

        // A node held in the local frame of what it is on, so it moves with it.
        private static void Pin( ref CNode c, Transform t )
        {
            // Stores the point, normal and pivot in the local frame of what it lies on, so
            // RefreshRoute can move them with it.
            c.on = t;
            if ( t == null ) return;
            if ( t != pinT || Time.frameCount != pinFrame )
            {
                pinT = t;
                pinFrame = Time.frameCount;
                pinW2L = t.worldToLocalMatrix;
                pinInv = Quaternion.Inverse( t.rotation );
            }
            c.lp = pinW2L.MultiplyPoint3x4( c.p );
            c.ln = pinInv * c.n;
            c.lv = pinW2L.MultiplyPoint3x4( c.pivot );
        }

        /// <summary>
        /// Moves each pinned node with its transform; a destroyed transform unpins the node, which
        /// keeps its last world values.
        /// </summary>
        private void RefreshRoute()
        {
            Transform last = null;
            Matrix4x4 m = default( Matrix4x4 );
            Quaternion r = Quaternion.identity;
            for ( int i = 0; i < route.Count; i++ )
            {
                CNode node = route[i];
                if ( node.on == null ) continue;
                if ( node.on != last )
                {
                    if ( !node.on )
                    {
                        node.on = null;
                        route[i] = node;
                        continue;
                    }
                    last = node.on;
                    m = last.localToWorldMatrix;
                    r = last.rotation;
                }
                node.p = m.MultiplyPoint3x4( node.lp );
                node.n = (r * node.ln).normalized;
                node.pivot = m.MultiplyPoint3x4( node.lv );
                route[i] = node;
            }
            // The step he is on stretched past TornAt makes him take hold anew next frame.
            if ( ri < route.Count - 1 && SegLen( ri ) > TornAt )
            {
                Plugin.Log.LogInfo( "[john] the step he was on came apart (a thing moving): holding on anew" );
                crawlFrame = -10;
            }
        }

        // Carried along by whatever his route node is on.
        private void Ride()
        {
            // Drops the act frame when no act runs; hidden, only the spot is moved.
            if ( mode != Mode.Act && actOn != null )
            {
                actOn = null;
                actMapped = frozenSaved = false;
            }
            if ( mode == Mode.Hidden )
            {
                RefreshSpot();
                return;
            }
            if ( mode != Mode.Floor && mode != Mode.Wall ) return;
            RefreshRoute();
            // What his current node lies on; a change just starts tracking, while the same thing
            // moved applies the change now × last⁻¹ to him.
            Transform on = route.Count > 0 ? route[Mathf.Clamp( ri, 0, route.Count - 1 )].on : null;
            if ( on != rideOn )
            {
                rideOn = on;
                if ( rideOn != null ) rideLast = rideOn.localToWorldMatrix;
            }
            else if ( rideOn != null )
            {
                Matrix4x4 now = rideOn.localToWorldMatrix;
                if ( now != rideLast )
                {
                    Carry( now * rideLast.inverse );
                    rideLast = now;
                    SayRide( rideOn );
                }
            }
        }

        private void SayRide( Transform t )
        {
            // Logs each carrier once, at most every 2 s.
            if ( t == saidRide || life < nextRideSay ) return;
            saidRide = t;
            nextRideSay = life + 2f;
            Plugin.Log.LogInfo( "[john] riding " + (t.parent != null ? t.parent.name + "/" : "") + t.name );
        }

        // Moves everything he holds by a world transform.
        private void Carry( Matrix4x4 D )
        {
            // Applies one world move to all his world-space state, so the layout among position,
            // wall, grips and aims stays the same; fwdF is kept flat.
            Quaternion r = D.rotation;
            pos = D.MultiplyPoint3x4( pos );
            rot = r * rot;
            visC = D.MultiplyPoint3x4( visC );
            wallP = D.MultiplyPoint3x4( wallP );
            wn = (r * wn).normalized;
            headT = (r * headT).normalized;
            aN = (r * aN).normalized;
            aDir = (r * aDir).normalized;
            Vector3 f = r * fwdF;
            f.y = 0f;
            if ( f.sqrMagnitude > 0.0001f ) fwdF = f.normalized;
            blendOff = r * blendOff;
            blendRot = r * blendRot;
            lastMiddle = D.MultiplyPoint3x4( lastMiddle );
            for ( int i = 0; i < 4; i++ )
            {
                ref Grip g = ref grips[i];
                g.p = D.MultiplyPoint3x4( g.p );
                g.from = D.MultiplyPoint3x4( g.from );
                g.to = D.MultiplyPoint3x4( g.to );
                g.last = D.MultiplyPoint3x4( g.last );
                g.ideal = D.MultiplyPoint3x4( g.ideal );
                aimP[i] = D.MultiplyPoint3x4( aimP[i] );
            }
        }

        // Acts play in the frame of what he stood on when they began.
        private void FrameAct()
        {
            // The second check catches a destroyed transform, which still holds a reference.
            actOn = rideOn != null && rideOn ? rideOn : null;
            if ( actOn != null ) actStart = actOn.localToWorldMatrix.inverse;
            actMapped = false;
            frozenSaved = false;
        }

        /// <summary>
        /// Puts back last frame's unmapped values, so the act closure works in the frame it started
        /// in.
        /// </summary>
        private void BeforeAct()
        {
            if ( frozenSaved )
            {
                pos = frozPos;
                rot = frozRot;
                for ( int i = 0; i < 4; i++ ) aimP[i] = frozAim[i];
                frozenSaved = false;
            }
            actMapped = false;
            if ( actOn == null ) return;
            if ( !actOn )
            {
                actOn = null;
                return;
            }
            actMap = actOn.localToWorldMatrix * actStart;
            // Identity means nothing moved, and no mapping is done.
            actMapped = actMap != Matrix4x4.identity;
            if ( actMapped ) SayRide( actOn );
        }

        /// <summary>
        /// Maps the act's position, rotation and aims into the world for showing, keeping the
        /// unmapped values.
        /// </summary>
        private void AfterAct()
        {
            if ( mode != Mode.Act || !actMapped ) return;
            frozPos = pos;
            frozRot = rot;
            for ( int i = 0; i < 4; i++ ) frozAim[i] = aimP[i];
            frozenSaved = true;
            pos = actMap.MultiplyPoint3x4( pos );
            rot = actMap.rotation * rot;
            for ( int i = 0; i < 4; i++ ) aimP[i] = actMap.MultiplyPoint3x4( aimP[i] );
        }

        /// <summary>
        /// Puts back the act-space values, carries them by the act's move, and makes the act's
        /// carrier the ride; returns the move for EnterAir.
        /// </summary>
        private Matrix4x4 LeaveActFrame()
        {
            Matrix4x4 moved = Matrix4x4.identity;
            if ( frozenSaved )
            {
                pos = frozPos;
                rot = frozRot;
                for ( int i = 0; i < 4; i++ ) aimP[i] = frozAim[i];
            }
            if ( actOn != null && actOn )
            {
                moved = actOn.localToWorldMatrix * actStart;
                if ( moved != Matrix4x4.identity ) Carry( moved );
                rideOn = actOn;
                rideLast = actOn.localToWorldMatrix;
            }
            actOn = null;
            actMapped = false;
            frozenSaved = false;
            return moved;
        }

        /// <summary>
        /// During a mapped act, a point given in the act's frame is carried into the world.
        /// </summary>
        internal static Vector3 ActPlace( Vector3 p )
        {
            John j = Instance;
            if ( j == null || j.mode != Mode.Act || !j.actMapped ) return p;
            return j.actMap.MultiplyPoint3x4( p );
        }

        internal static Vector3 ActTurn( Vector3 n )
        {
            John j = Instance;
            if ( j == null || j.mode != Mode.Act || !j.actMapped ) return n;
            return (j.actMap.rotation * n).normalized;
        }

        internal static Transform Carrier()
        {
            John j = Instance;
            if ( j == null ) return null;
            // During an act, what the act started on; on a floor or wall, what he rides; a
            // destroyed transform gives null.
            Transform t = j.mode == Mode.Act ? j.actOn : j.mode == Mode.Floor || j.mode == Mode.Wall ? j.rideOn : null;
            return t != null && t ? t : null;
        }

        private void RideFrom( Transform t )
        {
            // A destroyed transform counts as none.
            rideOn = t != null && t ? t : null;
            if ( rideOn != null ) rideLast = rideOn.localToWorldMatrix;
        }

        private void PinCand( Collider on )
        {
            // Keeps the candidate's point, centre and normal in the local frame of what it lies
            // on.
            candOn = on != null ? on.transform : null;
            if ( candOn == null ) return;
            Matrix4x4 m = candOn.worldToLocalMatrix;
            candLAt = m.MultiplyPoint3x4( candAt );
            candLC = m.MultiplyPoint3x4( candC );
            candLN = Quaternion.Inverse( candOn.rotation ) * candN;
        }

        private void TakeCand()
        {
            // An accepted spot takes the candidate's local values and its world values are rebuilt
            // from them.
            spotOn = candOn != null && candOn ? candOn : null;
            spotLAt = candLAt;
            spotLC = candLC;
            spotLN = candLN;
            if ( spotOn == null ) return;
            Matrix4x4 m = spotOn.localToWorldMatrix;
            spotAt = m.MultiplyPoint3x4( spotLAt );
            spotC = m.MultiplyPoint3x4( spotLC );
            spotN = (spotOn.rotation * spotLN).normalized;
        }

        private void RefreshSpot()
        {
            // Each hidden frame moves the spot with its carrier; a destroyed carrier drops the
            // spot.
            if ( !spotOk || spotOn == null ) return;
            if ( !spotOn )
            {
                spotOn = null;
                spotOk = false;
                return;
            }
            Matrix4x4 m = spotOn.localToWorldMatrix;
            spotAt = m.MultiplyPoint3x4( spotLAt );
            spotC = m.MultiplyPoint3x4( spotLC );
            spotN = (spotOn.rotation * spotLN).normalized;
        }

        private sealed class BoneDef
        {
            public string Name;
            public string Parent;
            public Vector3 Pivot;
            /// <summary>
            /// Cube origin and size in model pixels, with the texture offset u, v.
            /// </summary>
            public readonly List<(Vector3 from, Vector3 size, int u, int v)> Cubes = new List<(Vector3 from, Vector3 size, int u, int v)>();
        }

        internal static class Sounds
        {
            /// <summary>
            /// Clips are loaded once, while Plugin.Instance exists.
            /// </summary>
            private static bool loading;

            internal static void Load()
            {
                // Starts a coroutine on the plugin that loads count clips named s_n and hands them
                // to set.
                void L( string n, int count, Action<AudioClip[]> set )
                {
                    Plugin.Instance.StartCoroutine( Drowned.Clips( John.Dir, "s_" + n, count, set ) );
                }
                if ( loading || Plugin.Instance == null ) return;
                loading = true;
                L( "ambient", 12, c => Ambient = c );
                L( "agitated", 6, c => Agitated = c );
                L( "angry", 6, c => Angry = c );
                L( "attack_impact", 2, c => Impact = c );
                L( "death", 2, c => Death = c );
                L( "dig", 1, c => Dig = c );
                L( "emerge", 1, c => Emerge = c );
                L( "heartbeat", 4, c => Heartbeat = c );
                L( "hurt", 4, c => Hurt = c );
                L( "listening", 5, c => Listening = c );
                L( "listening_angry", 5, c => ListeningAngry = c );
                L( "nearby_close", 4, c => Close = c );
                L( "nearby_closer", 3, c => Closer = c );
                L( "nearby_closest", 3, c => Closest = c );
                L( "roar", 5, c => Roar = c );
                L( "sniff", 4, c => Sniff = c );
                L( "step", 4, c => Step = c );
            }

            // A random clip of a set, not the one it gave last.
            internal static AudioClip Take( AudioClip[] set )
            {
                // A set with no clips gives null.
                if ( set == null || set.Length == 0 ) return null;
                lastOf.TryGetValue( set, out int last );
                int i = Random.Range( 0, set.Length );
                // A repeat picks one of the others evenly: with 4 clips, last 2 and a roll of 1,
                // (2 + 1 + 1) mod 4 = 0. A set with no record counts its last as 0.
                if ( set.Length > 1 && i == last ) i = (i + 1 + Random.Range( 0, set.Length - 1 )) % set.Length;
                lastOf[set] = i;
                return set[i];
            }

            internal static float Pitch()
            {
                // A difference of two uniform values gives 0.8 to 1.2, most often near 1.
                return (Random.value - Random.value) * 0.2f + 1f;
            }

            internal static AudioClip[] Ambient = new AudioClip[0];
            internal static AudioClip[] Agitated = new AudioClip[0];
            internal static AudioClip[] Angry = new AudioClip[0];
            internal static AudioClip[] Impact = new AudioClip[0];
            internal static AudioClip[] Death = new AudioClip[0];
            internal static AudioClip[] Dig = new AudioClip[0];
            internal static AudioClip[] Emerge = new AudioClip[0];
            internal static AudioClip[] Heartbeat = new AudioClip[0];
            internal static AudioClip[] Hurt = new AudioClip[0];
            internal static AudioClip[] Listening = new AudioClip[0];
            internal static AudioClip[] ListeningAngry = new AudioClip[0];
            internal static AudioClip[] Close = new AudioClip[0];
            internal static AudioClip[] Closer = new AudioClip[0];
            internal static AudioClip[] Closest = new AudioClip[0];
            internal static AudioClip[] Roar = new AudioClip[0];
            internal static AudioClip[] Sniff = new AudioClip[0];
            internal static AudioClip[] Step = new AudioClip[0];
            /// <summary>
            /// Keyed by array reference, so a reloaded set starts fresh.
            /// </summary>
            private static readonly Dictionary<AudioClip[], int> lastOf = new Dictionary<AudioClip[], int>();
        }

        // Console commands: hnr-john, hnr-john-hp, hnr-john-debug, hnr-john-grab.
        [HarmonyPatch( typeof( CL_GameManager ), "InitializeCommands" )]
        private static class Commands
        {
            /// <summary>
            /// The life the commands restore and report against.
            /// </summary>
            private const float FullLife = 1650f;

            private static void Postfix()
            {
                try
                {
                    CommandConsole.AddCommand( "hnr-john", ( string[] args ) =>
                    {
                        // No argument means bring him out.
                        string word = args != null && args.Length != 0 ? args[0].Trim().ToLowerInvariant() : "";
                        if ( word == "hide" )
                        {
                            if ( John.Instance == null )
                            {
                                CommandConsole.Log( "John is not in this run." );
                                return;
                            }
                            // Back in a hole for 15 s.
                            John.Instance.HideNow( 15f );
                            CommandConsole.Log( "John is back in a hole." );
                            return;
                        }
                        if ( word == "gone" )
                        {
                            // Removes him; another comes only from a new Spawn.
                            if ( John.Instance != null ) Object.Destroy( John.Instance.gameObject );
                            CommandConsole.Log( "John is gone (for now)." );
                            return;
                        }
                        if ( ENT_Player.playerObject == null )
                        {
                            CommandConsole.Log( "Only in a run." );
                            return;
                        }
                        if ( !Curses.Has( CurseId ) )
                        {
                            // Sets the curse for this run when it is missing.
                            Curses.ForRun = new List<string> { CurseId };
                            Curses.Begin();
                        }
                        JohnLife.Sync();
                        if ( JohnLife.Dead ) JohnLife.Set( FullLife );
                        if ( John.Instance == null ) John.Spawn( 0f );
                        John j = John.Instance;
                        if ( j.mode == Mode.Hidden )
                        {
                            // No wait left, and as a first emergence he needs only half a second
                            // of a spot.
                            j.hiddenUntil = j.life;
                            j.firstOut = true;
                        }
                        CommandConsole.Log( string.Format( "John: life {0:0.#} of {1:0}. He comes out as soon as there is room near you.", JohnLife.Hp, FullLife ) );
                    }, true );
                    CommandConsole.AddCommand( "hnr-john-hp", ( string[] args ) =>
                    {
                        if ( args == null || args.Length == 0 )
                        {
                            CommandConsole.Log( string.Format( "John's life: {0:0.#} of {1:0}{2}. hnr-john-hp <amount | max | dead>", JohnLife.Hp, FullLife, JohnLife.Dead ? " (dead)" : "" ) );
                            return;
                        }
                        string word = args[0].Trim().ToLowerInvariant();
                        if ( word == "dead" )
                        {
                            // Out, he dies in place; otherwise only his death is recorded.
                            if ( John.Instance != null && John.Instance.Out ) John.Instance.Die();
                            else JohnLife.Died();
                        }
                        else if ( word == "max" ) JohnLife.Set( FullLife );
                        else if ( float.TryParse( word, NumberStyles.Float, CultureInfo.InvariantCulture, out float amount ) ) JohnLife.Set( amount );
                        else
                        {
                            CommandConsole.Log( "hnr-john-hp <amount | max | dead>" );
                            return;
                        }
                        CommandConsole.Log( string.Format( "John's life: {0:0.#} of {1:0}{2}.", JohnLife.Hp, FullLife, JohnLife.Dead ? " (dead)" : "" ) );
                    }, true );
                    CommandConsole.AddCommand( "hnr-john-debug", ( string[] args ) =>
                    {
                        John.Debug = !John.Debug;
                        CommandConsole.Log( "John's thoughts in the log: " + (John.Debug ? "on" : "off") );
                    }, true );
                    CommandConsole.AddCommand( "hnr-john-grab", ( string[] args ) =>
                    {
                        ENT_Player pl = ENT_Player.playerObject;
                        if ( John.Instance == null || pl == null )
                        {
                            CommandConsole.Log( "John is not here (hnr-john first)." );
                            return;
                        }
                        John j = John.Instance;
                        if ( j.dying ) return;
                        if ( j.mode == Mode.Hidden )
                        {
                            // Hidden, he is put on the floor 1.2 ahead of the player, facing them,
                            // before the grab.
                            Vector3 ahead = pl.cam != null ? pl.cam.transform.forward : pl.transform.forward;
                            ahead.y = 0f;
                            ahead = ahead.sqrMagnitude > 0.0001f ? ahead.normalized : Vector3.forward;
                            j.Show( true );
                            j.SetFloor( pl.transform.position + ahead * 1.2f, -ahead );
                            j.mode = Mode.Floor;
                            j.hunting = true;
                            j.SnapPose();
                        }
                        j.Grab( pl );
                        CommandConsole.Log( "John has you." );
                    }, true );
                }
                catch ( Exception e )
                {
                    Plugin.Log.LogWarning( "[john] commands: " + e.Message );
                }
            }
        }

        // A point on a surface: where, its normal, the turn point on the way in,
        // and the same in the local frame of what it is on.
        private struct CNode
        {
            public Vector3 p;
            public Vector3 n;
            public Vector3 pivot;
            public Transform on;
            public Vector3 lp;
            public Vector3 ln;
            public Vector3 lv;
            /// <summary>
            /// His centre line, CrawlH off the surface.
            /// </summary>
            public Vector3 C => p + n * CrawlH;
        }

        // A* over crawl steps, a budget of expansions spread over frames.
        private sealed class CrawlSearch
        {
            private readonly John j;
            private Vector3 target;
            private float reach;
            private int budget;
            /// <summary>
            /// Index of the node nearest the target, or of the goal node once found.
            /// </summary>
            private int best;
            private float bestD;

            internal bool Found { get; private set; }
            internal int Expanded { get; private set; }
            internal Vector3 Target { get; private set; }
            internal Vector3 BestC => nodes.Count > 0 ? nodes[best].C : target;
            internal float BestD => bestD;
            internal bool Done { get; private set; } = true;

            private readonly List<CNode> nodes = new List<CNode>();
            private readonly List<float> g = new List<float>();
            private readonly List<int> parent = new List<int>();
            private readonly List<bool> closed = new List<bool>();
            /// <summary>
            /// Cells of 0.3 with the facing, so nodes at one spot on one face merge.
            /// </summary>
            private readonly Dictionary<(int, int, int, int), int> index = new Dictionary<(int, int, int, int), int>();
            /// <summary>
            /// A binary min-heap on f; stale entries stay and are skipped by the closed check.
            /// </summary>
            private readonly List<(float f, int i)> heap = new List<(float f, int i)>();
            private readonly Vector3[] ways = new Vector3[8];

            internal CrawlSearch( John j )
            {
                this.j = j;
            }

            // A grid cell and the face the normal mostly points to.
            private static (int, int, int, int) Key( CNode c )
            {
                // Example: p (1.0, 0.1, −0.5) with n up gives (3, 0, −2, 0).
                Vector3 n = c.n;
                float ax = Mathf.Abs( n.x ), ay = Mathf.Abs( n.y ), az = Mathf.Abs( n.z );
                int face = ay >= ax && ay >= az ? (n.y > 0f ? 0 : 1) : ax >= az ? (n.x > 0f ? 2 : 3) : (n.z > 0f ? 4 : 5);
                return ( Mathf.RoundToInt( c.p.x / 0.3f ), Mathf.RoundToInt( c.p.y / 0.3f ), Mathf.RoundToInt( c.p.z / 0.3f ), face );
            }

            internal void Begin( CNode start, Vector3 to, float goalReach, int maxExpand )
            {
                nodes.Clear();
                g.Clear();
                parent.Clear();
                closed.Clear();
                index.Clear();
                heap.Clear();
                target = to;
                Target = to;
                reach = goalReach;
                budget = maxExpand;
                Expanded = 0;
                Found = false;
                Done = false;
                // The start's pivot is its own centre, so no corner lies before it.
                start.pivot = start.C;
                Add( start, 0f, -1 );
                best = 0;
                bestD = Vector3.Distance( start.C, to );
            }

            private int Add( CNode c, float cost, int from )
            {
                int i = nodes.Count;
                nodes.Add( c );
                g.Add( cost );
                parent.Add( from );
                closed.Add( false );
                index[Key( c )] = i;
                // Straight distance weighted by 1.4 makes the search greedier than plain A*,
                // trading shortest routes for fewer expansions.
                Push( cost + 1.4f * Vector3.Distance( c.C, target ), i );
                return i;
            }

            // Runs up to maxExpand expansions within SearchMs; true when done.
            internal bool Step( int maxExpand )
            {
                // At least one expansion per call even past the time limit; an empty heap or spent
                // budget ends without Found.
                if ( Done ) return true;
                searchClock.Restart();
                for ( int k = 0; k < maxExpand; k++ )
                {
                    if ( k > 0 && searchClock.Elapsed.TotalMilliseconds > SearchMs ) return false;
                    if ( heap.Count == 0 || Expanded >= budget )
                    {
                        Done = true;
                        return true;
                    }
                    int at = Pop();
                    if ( closed[at] ) continue;
                    closed[at] = true;
                    Expanded++;
                    CNode node = nodes[at];
                    float d = Vector3.Distance( node.C, target );
                    if ( d < bestD )
                    {
                        bestD = d;
                        best = at;
                    }
                    if ( d < reach )
                    {
                        best = at;
                        Found = true;
                        Done = true;
                        return true;
                    }
                    Ways( node.n, ways );
                    for ( int w = 0; w < 8; w++ )
                    {
                        if ( !j.StepCrawl( node.p, node.n, ways[w], CrawlStepLen, out CNode next ) ) continue;
                        var key = Key( next );
                        float len = Vector3.Distance( node.C, next.pivot ) + Vector3.Distance( next.pivot, next.C );
                        // Cost per length by surface: floor (y above 0.6) 1, wall 2, ceiling 2.6,
                        // so a 0.6 step on a wall costs 1.2.
                        float cost = g[at] + len * (next.n.y > 0.6f ? 1f : next.n.y > -0.6f ? WallCost : CeilingCost);
                        if ( index.TryGetValue( key, out int seen ) )
                        {
                            // Only an open node reached more cheaply is updated, and pushed again.
                            if ( !closed[seen] && g[seen] > cost )
                            {
                                nodes[seen] = next;
                                g[seen] = cost;
                                parent[seen] = at;
                                Push( cost + 1.4f * Vector3.Distance( next.C, target ), seen );
                            }
                        }
                        else Add( next, cost, at );
                    }
                }
                return false;
            }

            // The way to the best node found, start first.
            internal void Result( List<CNode> into )
            {
                // Walks parents back from the best node, found or not, then reverses.
                into.Clear();
                if ( nodes.Count == 0 ) return;
                for ( int i = best; i >= 0; i = parent[i] ) into.Add( nodes[i] );
                into.Reverse();
            }

            private void Push( float f, int i )
            {
                // Sifts the new entry up while its parent's f is larger.
                heap.Add( ( f, i ) );
                int at = heap.Count - 1;
                while ( at > 0 )
                {
                    int up = (at - 1) / 2;
                    if ( heap[up].f <= heap[at].f ) break;
                    (heap[up], heap[at]) = (heap[at], heap[up]);
                    at = up;
                }
            }

            private int Pop()
            {
                // Needs a non-empty heap; Step checks first.
                int top = heap[0].i;
                int last = heap.Count - 1;
                heap[0] = heap[last];
                heap.RemoveAt( last );
                int at = 0;
                while ( true )
                {
                    int l = at * 2 + 1;
                    int r = l + 1;
                    int min = at;
                    if ( l < heap.Count && heap[l].f < heap[min].f ) min = l;
                    if ( r < heap.Count && heap[r].f < heap[min].f ) min = r;
                    if ( min == at ) break;
                    (heap[min], heap[at]) = (heap[at], heap[min]);
                    at = min;
                }
                return top;
            }
        }

        /// <summary>
        /// When the game turns safe on, he leaves.
        /// </summary>
        [HarmonyPatch( typeof( CL_GameManager ), "SetSafe" )]
        private static class SafeRoom
        {
            private static void Postfix( bool b )
            {
                try
                {
                    if ( b && John.Instance != null ) John.Instance.LeaveForSafety();
                }
                catch ( Exception e )
                {
                    Plugin.Log.LogWarning( "[john] safe room: " + e.Message );
                }
            }
        }

        /// <summary>
        /// Entering a level marked safeArea, he leaves too.
        /// </summary>
        [HarmonyPatch( typeof( M_Level ), "OnEnter" )]
        private static class BreakRoom
        {
            private static void Postfix( M_Level __instance )
            {
                try
                {
                    if ( __instance != null && __instance.safeArea && John.Instance != null ) John.Instance.LeaveForSafety();
                }
                catch ( Exception e )
                {
                    Plugin.Log.LogWarning( "[john] break room: " + e.Message );
                }
            }
        }

        /// <summary>
        /// Each player Awake outside the main menu starts an arrival.
        /// </summary>
        [HarmonyPatch( typeof( ENT_Player ), "Awake" )]
        private static class RunStart
        {
            private static void Postfix()
            {
                try
                {
                    if ( SceneManager.GetActiveScene().name != "Main-Menu" && Plugin.Instance != null )
                        Plugin.Instance.StartCoroutine( John.Arrive() );
                }
                catch ( Exception e )
                {
                    Plugin.Log.LogWarning( "[john] run start: " + e.Message );
                }
            }
        }

        private struct Grip
        {
            /// <summary>
            /// p is the limb's place now; from and to the step's ends; last, vel and ideal track
            /// where it should be.
            /// </summary>
            public Vector3 p;
            public Vector3 from;
            public Vector3 to;
            public Vector3 last;
            public Vector3 vel;
            public Vector3 ideal;
            /// <summary>
            /// Step progress 0 to 1, or −1 when planted; cyc is the cycle of its last step; has is
            /// false until velocities are read.
            /// </summary>
            public float t;
            public int cyc;
            public bool has;
        }

        internal enum Mode
        {
            Hidden = 0,
            Floor = 1,
            Wall = 2,
            Air = 3,
            Act = 4,
        }

        private struct Pose
        {
            /// <summary>
            /// Radians per bone for body, head and limbs; off in model pixels; sq is the vertical
            /// and sqF the forward squash; air turns the CM transform.
            /// </summary>
            public Vector3 off;
            public Vector3 body;
            public Vector3 head;
            public Vector3 l0;
            public Vector3 l1;
            public Vector3 l2;
            public Vector3 l3;
            public float sq;
            public float sqF;
            public Quaternion air;
        }
    }
}
