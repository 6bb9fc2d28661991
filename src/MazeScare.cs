/*
 * Plays a scripted jump scare on a single timeline measured by T, the seconds since Run began.
 * Begin makes a persistent object and starts Run, which fires sounds, particles and inventory
 * changes at fixed times. Each frame, PreCull overrides the player's cameras with the pose from
 * Cam(T), and Cam is built from the curve methods. Those cameras render into one coarse texture
 * that OnGUI stretches over the screen. Near End, frames are captured and looped with growing
 * blocks and falling pitch. The last frame is then frozen, the main menu loads, the frame
 * dissolves and the object destroys itself; when Saved, a longer lantern-and-recovery timeline
 * replaces the lunge.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace HerobrineNotRemoved
{
    // The jump scare. The thing's knock, the fall, the lift and the hold are played through
    // the player's own cameras; the last moment is recorded and hung as a decaying loop
    // before the game goes back to the title. When Saved, the lantern breaks the hold instead.
    public class MazeScare : MonoBehaviour
    {
        /// <summary>
        /// The running scare, set in Begin and cleared in OnDestroy only if it still points at this
        /// instance; NoPause reads it to block pausing.
        /// </summary>
        internal static MazeScare Live;

        /// <summary>
        /// With RecordFps at 120 this stretch spans about six captured frames; Run allows two
        /// spare, and Update wraps playback time modulo this length.
        /// </summary>
        internal const float LoopSeconds = 0.05f;     // the recorded stretch that the hang loops
        /// <summary>
        /// How long the unsaved lunge takes to carry the view from held to close, overshooting on
        /// the way.
        /// </summary>
        const float LungeFor = 0.14f;
        const float LoopFor = 2f;                     // how long the hang lasts
        const float ComeApart = 2.5f;                 // the frozen frame's dissolve
        /// <summary>
        /// Frames of the final stretch are captured no more often than once per 1/RecordFps
        /// seconds.
        /// </summary>
        const float RecordFps = 120f;
        /// <summary>
        /// The unsaved lunge starts this many seconds before End, but never earlier than 0.3 s
        /// after the lift ends.
        /// </summary>
        const float LungeLead = 2.16f;
        /// <summary>
        /// The wind-up runs from 0 to WindTo; Wind, Twist, Lean and Strike all switch phase here.
        /// </summary>
        const float WindTo = 0.25f;
        /// <summary>
        /// At PunchHit the hit sounds play and Cam leaves its brace pose for the fall.
        /// </summary>
        const float PunchHit = 0.3f;
        /// <summary>
        /// A short freeze after the hit: the fall and the knock decay only begin after PunchHit +
        /// HitStop.
        /// </summary>
        const float HitStop = 0.07f;
        /// <summary>
        /// The fall lasts FallFor seconds, so the landing sound plays at 0.3 + 0.07 + 0.34 = 0.71
        /// s.
        /// </summary>
        const float FallFor = 0.34f;
        /// <summary>
        /// The body starts walking toward the fallen view at ApproachFrom and arrives at GrabAt
        /// (1.6 s).
        /// </summary>
        const float ApproachFrom = 0.95f;
        const float LiftFor = 0.65f;
        /// <summary>
        /// Eye height above the floor once fallen, times the 1.25 scale: 0.9 * 1.25 = 1.125 units.
        /// </summary>
        const float SitEye = 0.9f;
        /// <summary>
        /// Places will not drop the view farther than FallFrom * 1.25 = 2.625 units from the body
        /// horizontally, unless the player already stood farther away.
        /// </summary>
        const float FallFrom = 2.1f;
        /// <summary>
        /// Duration of the saved drop from held down to fallen, using the same ease-out/ease-in
        /// split as the first fall.
        /// </summary>
        const float DropFor = 0.38f;
        /// <summary>
        /// Block size, in coarse-texture pixels, that the hang reaches at its end; Update scales it
        /// by the captured frame's width.
        /// </summary>
        const float PixMost = 28f;
        /// <summary>
        /// The hang's audio pitch falls linearly from 1 toward this value over LoopFor.
        /// </summary>
        const float PitchLeast = 0.5f;

        /// <summary>
        /// Times of the two chat lines and the end of the saved timeline, set only when Saved.
        /// </summary>
        float say1;
        float say2;
        float endAt;
        /// <summary>
        /// Placed at the player's original eye height; the saved pull eases the view toward it
        /// between PullFrom and PullTo.
        /// </summary>
        Vector3 down;               // where you are pulled to at the end
        /// <summary>
        /// Added to the audio listener at the break in the saved run; its Clip becomes the hang's
        /// sound.
        /// </summary>
        ListenerTap tap;

        MazeThing thing;
        ENT_Player pl;
        Camera cam;
        /// <summary>
        /// Cameras under this transform are driven too, besides the player's own camera.
        /// </summary>
        Transform camRoot;
        float t0;

        // The scare clip's length, read at run time.
        float length;
        float fov0;
        float floorY;
        Vector3 stand0;             // where the thing stands, and which way it faces
        Vector3 fwd0;
        Vector3 p0;                 // your eyes
        /// <summary>
        /// Chosen by Places so the fall path from p0 stays in open maze cells.
        /// </summary>
        Vector3 fallen;             // where it drops you.
        // Where the body stands when it has walked up to you.
        Vector3 stand1;
        Vector3 fwd1;               // the way the body stands: facing your fall
        Vector3 held;               // where it holds you up
        /// <summary>
        /// The lunge's target, slightly nearer the body and lower than held.
        /// </summary>
        Vector3 close;
        Quaternion q0;
        RenderTexture rt;           // the coarse picture every camera draws into
        bool looping;               // the hang: the recorded frames, played in a loop
        /// <summary>
        /// SceneClock time when the hang began; Update measures loop position and progress from it.
        /// </summary>
        float loopFrom;
        /// <summary>
        /// Index into frames of the frame Update picked last; Run freezes this one if pix does not
        /// exist.
        /// </summary>
        int shown = 0;              // the frame drawn now, for the takeover to grab
        AudioSource src;
        /// <summary>
        /// Rebuilt in Update whenever the block size changes the wanted width or height.
        /// </summary>
        RenderTexture pix;          // the hang's blocks, as the frames draw live
        AudioClip savedClip;        // what the listener heard, kept for the hang

        HangCrush crush;
        ViewSway liftSway;
        /// <summary>
        /// The lantern's resting sway offset, captured once per ViewSway so the raise is applied
        /// relative to it and not compounded.
        /// </summary>
        Vector3? liftFrom;
        ViewSway gripSway;
        Vector3? gripRest;

        readonly List<Camera> cams = new List<Camera>();
        readonly List<RenderTexture> frames = new List<RenderTexture>();   // the last frames, for the hang
        readonly List<float> frameAt = new List<float>();   // each one's time

        bool showing = true;
        /// <summary>
        /// Left at -1 until GripHand finds the torch hand; GripAt uses it to pick the side.
        /// </summary>
        float gripSide = -1f;
        /// <summary>
        /// Stays -1 until RaiseLantern finds a carried lantern; LiftHand does nothing while it is
        /// negative.
        /// </summary>
        int liftHand = -1;

        /// <summary>
        /// Writes the player's private hideHandsValue directly; LateUpdate sets it each frame in
        /// the unsaved run.
        /// </summary>
        static readonly AccessTools.FieldRef<ENT_Player, float> HandsDown = AccessTools.FieldRefAccess<ENT_Player, float>("hideHandsValue");

        /// <summary>
        /// The grab moment at 1.6 s; the approach, reach, lift and saved timeline are all anchored
        /// to it.
        /// </summary>
        internal float GrabAt { get { return 1.6f; } }

        /// <summary>
        /// Timeline marks below are filled in by Run; outside Saved only LungeAt is set and the
        /// rest stay 0.
        /// </summary>
        internal bool Saved { get; private set; }
        internal float RaiseAt { get; private set; }
        internal float BreakAt { get; private set; }
        internal float BreakTo { get; private set; }
        internal float LetGoAt { get; private set; }
        internal float DropAt { get; private set; }
        internal float TurnFrom { get; private set; }
        internal float TurnTo { get; private set; }
        internal float RecoverAt { get; private set; }
        internal float BackFrom { get; private set; }
        internal float BackTo { get; private set; }
        internal float ReachFrom { get; private set; }
        internal float PullFrom { get; private set; }
        internal float PullTo { get; private set; }
        internal float LungeAt { get; private set; }

        internal Vector3 Stand0 { get { return stand0; } }
        internal Vector3 Fwd0 { get { return fwd0; } }
        internal Vector3 P0 { get { return p0; } }

        /// <summary>
        /// Every curve method takes this value; 0 is the first frame of Run.
        /// </summary>
        internal float T { get { return SceneClock.Now - t0; } }

        /// <summary>
        /// Unsaved, the scare ends when the scare clip ends: with the 3.68 s fallback, 1.6 + 3.68 =
        /// 5.28 s.
        /// </summary>
        float End { get { return Saved ? endAt : GrabAt + length; } }

        /// <summary>
        /// Horizontal distance only; height differences are ignored, so fallen and stand0 compare
        /// on the floor plane.
        /// </summary>
        static float Flat(Vector3 a, Vector3 b)
        {
            return new Vector2(a.x - b.x, a.z - b.z).magnitude;
        }

        /// <summary>
        /// The object survives scene loads so the frozen frame can keep showing across the move to
        /// the menu; Live and thing.scare are set before the coroutine starts so both are readable
        /// from its first frame.
        /// </summary>
        internal static void Begin(MazeThing thing, ENT_Player pl, bool saved)
        {
            GameObject go = new GameObject("MazeScare");
            DontDestroyOnLoad(go);
            MazeScare scare = go.AddComponent<MazeScare>();
            Live = scare;
            scare.Saved = saved;
            scare.thing = thing;
            scare.pl = pl;
            thing.scare = scare;
            scare.StartCoroutine(scare.Run());
        }

        /// <summary>
        /// Hashes an index and seed to a repeatable value in [-1, 1) by taking the fractional part
        /// of a scaled sine and stretching it.
        /// </summary>
        internal static float H(int i, int seed)
        {
            float v = Mathf.Sin(i * 12.9898f + seed * 78.233f) * 43758.547f;
            return (v - Mathf.Floor(v)) * 2f - 1f;
        }

        /// <summary>
        /// Stepped randomness: the value holds for 1/rate seconds, so a rate of 12 gives a new
        /// value every 1/12 s.
        /// </summary>
        internal static float Hold(float t, float rate, int seed)
        {
            return H(Mathf.FloorToInt(t * rate), seed);
        }

        /// <summary>
        /// Smooth randomness along time; the seed shifts the Perlin sample's x coordinate, and the
        /// [0, 1] result is remapped around zero to roughly [-1, 1].
        /// </summary>
        internal static float Noise(float t, float rate, int seed)
        {
            return (Mathf.PerlinNoise(seed * 3.17f, t * rate) - 0.5f) * 2f;
        }

        internal static float Ease(float k)
        {
            return Smooth(k);
        }

        /// <summary>
        /// During the break the eyes flicker on more often as k rises, since a stepped random
        /// threshold in [0, 1) is compared to k * 1.15, which is certain once k passes about 0.87.
        /// After BreakTo they stay off until BackFrom - 1, flicker again for 0.7 s, and stay on
        /// from BackFrom - 0.3.
        /// </summary>
        internal bool SteveEyes(float t)
        {
            if (t < BreakAt)
                return false;
            if (t >= BreakTo)
            {
                if (t >= BackFrom - 0.3f)
                    return true;
                return t >= BackFrom - 1f && Hold(t, 12f, 79) * 0.5f + 0.5f < Smooth((t - (BackFrom - 1f)) / 0.7f) * 1.1f;
            }
            float k = Smooth((t - BreakAt) / (BreakTo - BreakAt));
            return Hold(t, 14f, 77) * 0.5f + 0.5f < k * 1.15f;
        }

        /// <summary>
        /// The lantern brightens 0.2 s after RaiseAt over 0.5 s to about 0.6 with noise, gets a
        /// decaying flare of up to 0.4 plus jitter during the break, and the whole sum fades out
        /// within 0.35 s after BreakTo, clamped to 0..1.
        /// </summary>
        internal float LanternLight(float t)
        {
            return Mathf.Clamp01((Smooth((t - RaiseAt - 0.2f) / 0.5f) * (0.6f + 0.1f * Noise(t, 3f, 5))
                + (t >= BreakAt && t < BreakTo + 0.4f ? 0.4f * (1f - Smooth((t - BreakTo) / 0.4f)) + 0.08f * Hold(t, 18f, 9) : 0f))
                * (1f - Smooth((t - BreakTo) / 0.35f)));
        }

        /// <summary>
        /// Smoothstep on a clamped input, so callers can pass raw ratios outside 0..1: k 0.25 gives
        /// 0.15625, k 0.5 gives 0.5.
        /// </summary>
        static float Smooth(float k)
        {
            k = Mathf.Clamp01(k);
            return k * k * (3f - 2f * k);
        }

        float Approach(float t)
        {
            // 0 before 0.95 s and 1 from GrabAt on, easing between.
            return Smooth((t - ApproachFrom) / (GrabAt - ApproachFrom));
        }

        internal Vector3 StandAt(float t)
        {
            return Vector3.Lerp(stand0, stand1, Approach(t));
        }

        /// <summary>
        /// The body turns from fwd0 to face the fall within 0.2 s after ApproachFrom; the result is
        /// kept flat, and if flattening leaves almost nothing it falls back to fwd0.
        /// </summary>
        internal Vector3 FwdAt(float t)
        {
            Vector3 face = Vector3.Slerp(fwd0, fwd1, Smooth((t - ApproachFrom) / 0.2f));
            face.y = 0f;
            return face.sqrMagnitude > 1e-06f ? face.normalized : fwd0;
        }

        /// <summary>
        /// Saved only: a half turn away between TurnFrom and TurnTo and another between BackFrom
        /// and BackTo, 360 degrees in all, plus up to 25 degrees of wobble while writhing.
        /// </summary>
        internal float Turn(float t)
        {
            if (!Saved)
                return 0f;
            return 180f * (Smooth((t - TurnFrom) / (TurnTo - TurnFrom)) + Smooth((t - BackFrom) / (BackTo - BackFrom)))
                + Writhe(t) * Noise(t, 0.9f, 140) * 25f;
        }

        internal Vector3 FaceAt(float t)
        {
            return Quaternion.Euler(0f, Turn(t), 0f) * FwdAt(t);
        }

        /// <summary>
        /// Rises from 0.2 s after TurnFrom over 0.5 s and falls over 0.7 s from RecoverAt; Turn,
        /// Roll, Lean and Cam scale their writhing by it.
        /// </summary>
        internal float Writhe(float t)
        {
            if (!Saved)
                return 0f;
            return Smooth((t - TurnFrom - 0.2f) / 0.5f) * (1f - Smooth((t - RecoverAt) / 0.7f));
        }

        /// <summary>
        /// Ramps up over 0.45 s from TurnFrom and fades out over 0.8 s starting 0.2 s after
        /// RecoverAt.
        /// </summary>
        internal float HandsOnHead(float t)
        {
            if (!Saved)
                return 0f;
            return Smooth((t - TurnFrom) / 0.45f) * (1f - Smooth((t - RecoverAt - 0.2f) / 0.8f));
        }

        /// <summary>
        /// Panting ramps in after RecoverAt and fades over 1.4 s starting 0.4 s after BackFrom; Run
        /// scales the pant sounds' volume by it.
        /// </summary>
        internal float Pant(float t)
        {
            if (!Saved)
                return 0f;
            return Smooth((t - RecoverAt) / 0.6f) * (1f - Smooth((t - BackFrom - 0.4f) / 1.4f));
        }

        /// <summary>
        /// A 1.4 Hz sine for breathing motion, in -1..1.
        /// </summary>
        internal float Breath(float t)
        {
            return Mathf.Sin(t * 2f * Mathf.PI * 1.4f);
        }

        /// <summary>
        /// A point in front of the current camera pose, on the torch hand's side, where the
        /// reaching hand closes.
        /// </summary>
        internal Vector3 GripAt(float t)
        {
            Vector3 p;
            Quaternion q;
            float fov;
            Cam(t, out p, out q, out fov);
            return p + q * (new Vector3(gripSide * 0.16f, -0.1f, 0.5f) * 1.25f);
        }

        /// <summary>
        /// Saved only: the hand goes out over 0.7 s from ReachFrom and withdraws starting 0.15 s
        /// after the pull ends.
        /// </summary>
        internal float HandOut(float t)
        {
            if (!Saved)
                return 0f;
            return Smooth((t - ReachFrom) / 0.7f) * (1f - Smooth((t - PullTo - 0.15f) / 0.5f));
        }

        internal float Roll(float t)
        {
            return Writhe(t) * Noise(t, 1.1f, 141) * 16f;
        }

        internal float WalkedAt(float t)
        {
            return Vector3.Distance(stand0, StandAt(t));
        }

        /// <summary>
        /// 0 when Places left the body where it stood. Otherwise it ramps up over 0.1 s after
        /// ApproachFrom and down over the last 0.12 s before GrabAt - 0.05: at t = 1.0, min(0.5,
        /// 4.58) gives 0.5.
        /// </summary>
        internal float Walking(float t)
        {
            if (stand1 == stand0)
                return 0f;
            return Mathf.Clamp01(Mathf.Min((t - ApproachFrom) / 0.1f, (GrabAt - 0.05f - t) / 0.12f));
        }

        /// <summary>
        /// Up over the wind-up, held, then released starting at 0.3 + 0.07 + 0.12 = 0.49 s over
        /// 0.35 s, which is why the hold ends at 0.49.
        /// </summary>
        internal float Wind(float t)
        {
            if (t < WindTo)
                return Smooth(t / WindTo);
            if (t < 0.49f)
                return 1f;
            return 1f - Smooth((t - PunchHit - HitStop - 0.12f) / 0.35f);
        }

        /// <summary>
        /// A quadratic swing from WindTo to PunchHit: halfway, at 0.275 s, it is 0.25.
        /// </summary>
        internal float Strike(float t)
        {
            float k = t < WindTo ? 0f : Mathf.Clamp01((t - WindTo) / (PunchHit - WindTo));
            return k * k;
        }

        /// <summary>
        /// The arm comes in over the last 0.35 s before the grab; LowerReach below does the same
        /// over the last 0.5 s.
        /// </summary>
        internal float Reach(float t)
        {
            return Smooth((t - (GrabAt - 0.35f)) / 0.35f);
        }

        internal float LowerReach(float t)
        {
            return Smooth((t - (GrabAt - 0.5f)) / 0.5f);
        }

        internal float Lifted(float t)
        {
            return Smooth((t - GrabAt) / LiftFor);
        }

        /// <summary>
        /// The squeeze begins 0.2925 s after the grab and completes over 0.4 s.
        /// </summary>
        internal float Choke(float t)
        {
            return Smooth((t - (GrabAt + 0.2925f)) / 0.4f);
        }

        /// <summary>
        /// Degrees of twist: wound back to -32, swung through to 26 by the strike, relaxed over
        /// 0.45 s after the hit stop, plus writhing noise.
        /// </summary>
        internal float Twist(float t)
        {
            if (t < WindTo)
                return -32f * Smooth(t / WindTo);
            if (t < PunchHit)
                return Mathf.Lerp(-32f, 26f, Strike(t));
            return 26f * (1f - Smooth((t - PunchHit - HitStop) / 0.45f)) + Writhe(t) * Noise(t, 1.3f, 142) * 26f;
        }

        /// <summary>
        /// Body lean in degrees, by phase: wind back, strike forward, settle, bend 50 degrees to
        /// reach the fallen view, straighten while lifting. When Saved, it then sums a backward
        /// jerk and jitter during the break, a 22-degree dip around DropAt, writhing, panting and a
        /// 38-degree lean for the reach that eases off through the pull. Unsaved, it follows the
        /// scare clip's loudness until the lunge.
        /// </summary>
        internal float Lean(float t)
        {
            if (t < WindTo)
                return -10f * Smooth(t / WindTo);
            if (t < PunchHit)
                return Mathf.Lerp(-10f, 20f, Strike(t));
            if (t < ApproachFrom)
                return Mathf.Lerp(20f, 4f, Smooth((t - PunchHit - HitStop) / 0.4f));
            if (t < GrabAt)
                return Mathf.Lerp(4f, 50f, Smooth((t - ApproachFrom - 0.2f) / (GrabAt - ApproachFrom - 0.2f)));
            if (t < GrabAt + LiftFor)
                return Mathf.Lerp(50f, 4f, Smooth((t - GrabAt) / LiftFor));
            if (Saved && t >= BreakAt)
            {
                return Mathf.Lerp(Mathf.Lerp(4f, -9f, Smooth((t - BreakAt) / 0.2f)) + (t < BreakTo ? Hold(t, 20f, 62) * 2.5f : 0f), 4f, Smooth((t - BreakTo) / 0.3f))
                    + 22f * Smooth((t - (DropAt - 0.12f)) / 0.12f) * (1f - Smooth((t - DropAt - 0.1f) / 0.45f))
                    + Writhe(t) * (22f + Noise(t, 1.6f, 63) * 14f + Noise(t, 3f, 64) * 4f)
                    + Pant(t) * (16f + Breath(t) * 4f)
                    + 38f * Smooth((t - ReachFrom) / 0.8f) * (1f - Smooth((t - PullFrom) / (PullTo - PullFrom)));
            }
            if (t < LungeAt)
                return 4f + MazeThing.Loudness(t - GrabAt) * 2f;
            if (t < LungeAt + LungeFor)
                return Mathf.Lerp(4f, 6f, Smooth((t - LungeAt) / LungeFor));
            return 6f + Hold(t, 22f, 61) * 1.5f;
        }

        /// <summary>
        /// Zero before 0.75 s, then a ramp that reaches 1 at GrabAt + 0.5 = 2.1 s. Until the ramp
        /// passes 0.9 it sometimes drops to k * 0.35 when the stepped value exceeds 0.75, which
        /// makes it flicker; from LungeAt it flickers between 0.65 and 1.
        /// </summary>
        internal float Glow(float t)
        {
            if (t < 0.75f)
                return 0f;
            if (t < LungeAt)
            {
                float k = Mathf.Clamp01((t - 0.75f) / (GrabAt + 0.5f - 0.75f));
                if (Hold(t, 12f, 71) > 0.75f && k < 0.9f)
                    return k * 0.35f;
                return Smooth(k);
            }
            return 0.65f + 0.35f * Mathf.Abs(Hold(t, 30f, 72));
        }

        /// <summary>
        /// Aims from p at a point, with the horizontal aim shifted by 0.4375 units against FwdAt.
        /// If that leaves no direction, it looks along -FwdAt instead. The pitch uses the
        /// horizontal distance along the aim, floored at 0.0625 so a target straight above cannot
        /// send it past vertical, and is clamped to ±82 degrees.
        /// </summary>
        Quaternion Look(Vector3 p, Vector3 at, float t)
        {
            Vector3 to = at - p;
            Vector3 flat = new Vector3(to.x, 0f, to.z);
            Vector3 dir = flat - FwdAt(t) * 0.4375f;
            dir.y = 0f;
            if (dir.sqrMagnitude < 1e-06f)
                dir = -FwdAt(t);
            dir.Normalize();
            float across = Mathf.Max(0.0625f, Vector3.Dot(flat, dir));
            return Quaternion.Euler(Mathf.Clamp(-Mathf.Atan2(to.y, across) * Mathf.Rad2Deg, -82f, 82f), Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg, 0f);
        }

        /// <summary>
        /// The head position from a scaled body model: the hip is 1.3125 * 1.25 = 1.640625 up, and
        /// the neck (2.15) and forward offset (0.3125) rotate together by the lean. At lean 0 the
        /// eyes sit 3.790625 above the stand point and 0.3125 ahead along the facing.
        /// </summary>
        Vector3 EyesAt(float t)
        {
            float s = 1.25f;
            float lean = Lean(t) * Mathf.Deg2Rad;
            float neck = 1.72f * s;
            float ahead = 0.25f * s;
            Vector3 face = FaceAt(t);
            return StandAt(t) + Vector3.up * (1.3125f * s)
                + Vector3.up * (neck * Mathf.Cos(lean) - ahead * Mathf.Sin(lean))
                + face * (neck * Mathf.Sin(lean) + ahead * Mathf.Cos(lean));
        }

        /// <summary>
        /// Free only if the centre, four points 0.35 out on x and z, and one 0.25 up all fall in
        /// open maze cells.
        /// </summary>
        static bool Room(Vector3 p)
        {
            float r = 0.35f;
            foreach (Vector3 d in new Vector3[] { Vector3.zero, Vector3.right * r, Vector3.left * r, Vector3.forward * r, Vector3.back * r, Vector3.up * 0.25f })
            {
                Vector3Int cell = Maze.CellAt(p + d);
                if (!Maze.OpenCell(cell.x, cell.y, cell.z))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Checks 11 evenly spaced points from a to b inclusive, so a short wall between samples
        /// can be missed.
        /// </summary>
        static bool RoomAlong(Vector3 a, Vector3 b)
        {
            for (int i = 0; i <= 10; i++)
            {
                if (!Room(Vector3.Lerp(a, b, i / 10f)))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Run calls this once, after p0, stand0 and fwd0 are set, to fix the positions the camera
        /// moves between. It picks fallen, then stand1, then held and close, then down.
        /// </summary>
        void Places()
        {
            float s = 1.25f;
            floorY = stand0.y;
            Vector3 best = new Vector3(p0.x, floorY + SitEye * s, p0.z);
            float bestReach = -1f;
            float flat = Flat(p0, stand0);
            // For a player 1 unit away this is max(2.625, 1.3125) = 2.625.
            float most = Mathf.Max(FallFrom * s, flat + 0.25f * s);
            // Headings are tried nearest-first around the knock-back direction, in 0.1 * s steps
            // up to one scaled block, each stopping at the first blocked or too-distant step.
            foreach (float turn in new float[] { 0f, 35f, -35f, 70f, -70f, 110f, -110f })
            {
                Vector3 dir = Quaternion.Euler(0f, turn, 0f) * fwd0;
                float reach = 0f;
                for (float k = 0.1f; k <= 1.0001f; k += 0.1f)
                {
                    Vector3 at = new Vector3(p0.x, floorY + SitEye * s, p0.z) + dir * (k * s);
                    if (!RoomAlong(p0, at) || Flat(at, stand0) > most)
                        break;
                    reach = k;
                }
                // The first heading always wins because bestReach starts at -1. A later one
                // replaces it only by beating it by more than 0.25, or by being the first to reach
                // 0.7: 0 degrees at 0.5, then 35 degrees at 0.7, takes 35.
                if (reach > bestReach + 0.25f || reach >= 0.7f && bestReach < 0.7f)
                {
                    bestReach = reach;
                    best = new Vector3(p0.x, floorY + SitEye * s, p0.z) + dir * (reach * s);
                }
                // A reach of 0.9 or more is good enough to stop searching.
                if (reach >= 0.9f)
                    break;
            }
            // If even the chosen spot is not free, the view falls in place at the start eyes.
            if (!Room(best))
                best = p0;
            fallen = best;

            Vector3 toFall = new Vector3(fallen.x, floorY, fallen.z) - new Vector3(stand0.x, floorY, stand0.z);
            fwd1 = toFall.sqrMagnitude > 0.0001f ? toFall.normalized : fwd0;
            // The body aims to stop 1.15 * s = 1.4375 units short of the fallen spot, facing it; a
            // goal behind its start means it stays.
            Vector3 goal = new Vector3(fallen.x, floorY, fallen.z) - fwd1 * (1.15f * s);
            if (Vector3.Dot(goal - stand0, fwd1) < 0f)
                goal = stand0;
            stand1 = stand0;
            // Tries the full walk first, then shorter fractions down to none, keeping the first
            // that BodyPath allows.
            for (int i = 10; i >= 0; i--)
            {
                Vector3 step = Vector3.Lerp(stand0, goal, i / 10f);
                if (MazeThing.BodyPath(stand0, step))
                {
                    stand1 = step;
                    break;
                }
            }

            held = stand1 + fwd1 * (0.78f * s) + Vector3.up * (2.98f * s);
            close = stand1 + fwd1 * (0.72f * s) + Vector3.up * (2.94f * s);
            // Pulls the held point in by 0.06 at a time until it is free and reachable from
            // fallen, giving up once the radius is 0.45 or less; close always stays 0.06 nearer.
            for (float r = 0.78f; r > 0.45f && (!Room(held) || !RoomAlong(fallen, held)); r -= 0.06f)
            {
                held = stand1 + fwd1 * (r * s) + Vector3.up * (2.98f * s);
                close = stand1 + fwd1 * ((r - 0.06f) * s) + Vector3.up * (2.94f * s);
            }

            // The pull lands at the player's original eye height above the floor, but never lower
            // than 1.2 * s = 1.5.
            float height = Mathf.Max(1.2f * s, p0.y - floorY);
            down = new Vector3(fallen.x, floorY + height, fallen.z);
            // Starts from above held and moves toward above fallen, taking the first free point
            // that can be reached from held; if none qualifies, down stays directly above fallen.
            for (int i = 0; i <= 10; i++)
            {
                Vector3 at = Vector3.Lerp(new Vector3(held.x, floorY + height, held.z), new Vector3(fallen.x, floorY + height, fallen.z), i / 10f);
                if (Room(at) && RoomAlong(held, at))
                {
                    down = at;
                    break;
                }
            }
            Plugin.Log.LogInfo(string.Format("[thing] the blow: down {0:0.0} blocks, it steps {1:0.0}", bestReach, Vector3.Distance(stand0, stand1) / s));
        }

        /// <summary>
        /// The camera pose at time t. Before PunchHit it braces; until GrabAt it falls and is
        /// knocked aside; during the lift it rises from fallen to held. After that the saved run
        /// hangs, drops and is pulled up, while the unsaved run hangs and then lunges. Most phases
        /// look at EyesAt(t) through Look.
        /// </summary>
        internal void Cam(float t, out Vector3 p, out Quaternion q, out float fov)
        {
            float s = 1.25f;
            Vector3 eyes = EyesAt(t);
            Vector3 fwd = FwdAt(t);
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            fov = fov0;
            float roll;
            float loud;

            if (t < PunchHit)
            {
                // brace rises only in the last 0.06 s before the hit, pushing the view forward and
                // tilting it 4 degrees.
                float brace = Smooth((t - (PunchHit - 0.06f)) / 0.06f);
                p = p0 + fwd0 * (0.04f * s * brace);
                q = Quaternion.Slerp(q0, Look(p, eyes, t), Smooth(t / 0.2f) * 0.6f) * Quaternion.Euler(-4f * brace, 0f, 0f);
                return;
            }

            if (t < GrabAt)
            {
                float since = t - PunchHit;
                float fall = Mathf.Clamp01((since - HitStop) / FallFor);
                // Sideways motion eases out and height eases in, so at fall 0.5 the view has gone
                // 75% across but only 25% down.
                float across = 1f - (1f - fall) * (1f - fall);
                float drop = fall * fall;
                p = new Vector3(Mathf.Lerp(p0.x, fallen.x, across), Mathf.Lerp(p0.y, fallen.y, drop), Mathf.Lerp(p0.z, fallen.z, across));
                // The knock stays 1 through the hit stop and then decays with a 0.18 s constant,
                // to about 0.37 after 0.18 s; it drives the pitch and yaw kick, 34 degrees of roll
                // and 16 degrees of extra fov.
                float knock = Mathf.Exp(-Mathf.Max(0f, since - HitStop) / 0.18f);
                float hit = Mathf.Exp(-since / 0.12f);
                p += (right * Hold(t, 45f, 91) + Vector3.up * Hold(t, 45f, 92)) * (0.07f * s * hit);
                float land = 0f;
                if (fall >= 1f)
                {
                    // The landing bump: a 0.11 * s dip over 0.12 s, a decaying shake and a slow
                    // drift that continues until the grab.
                    float after = since - HitStop - FallFor;
                    land = Mathf.Exp(-after / 0.1f);
                    p += Vector3.down * (0.11f * s * Mathf.Sin(Mathf.Clamp01(after / 0.12f) * Mathf.PI))
                        + (right * Hold(t, 40f, 93) + Vector3.up * Hold(t, 40f, 94)) * (0.03f * s * land)
                        + (right * Noise(t, 0.8f, 7) + Vector3.up * Noise(t, 0.7f, 8)) * (0.025f * s);
                }
                // Roll tips up to 22 degrees with the fall and loses up to 60% of that as the body
                // approaches.
                roll = Mathf.Lerp(0f, 22f, Smooth(fall)) * (1f - Smooth((t - ApproachFrom) / (GrabAt - ApproachFrom)) * 0.6f) + knock * 34f;
                q = Look(p, eyes, t) * Quaternion.Euler(
                    -52f * knock + Hold(t, 45f, 95) * 9f * hit + Hold(t, 40f, 96) * 4f * land + Noise(t, 0.9f, 9) * 3f,
                    38f * knock + Hold(t, 45f, 97) * 9f * hit + Noise(t, 0.8f, 10) * 3f,
                    roll);
                fov = fov0 + 16f * knock;
                return;
            }

            if (t < GrabAt + LiftFor)
            {
                float lift = Smooth((t - GrabAt) / LiftFor);
                // A small upward jolt at the grab decays with a 0.06 s constant while the view is
                // lifted.
                p = Vector3.Lerp(fallen, held, lift) + Vector3.up * (0.05f * s * Mathf.Exp(-(t - GrabAt) / 0.06f));
                q = Look(p, eyes, t) * Quaternion.Euler(0f, 0f, Mathf.Lerp(8f, 0f, lift));
                return;
            }

            loud = MazeThing.Loudness(t - GrabAt);
            if (Saved)
            {
                // still fades all hang motion out over 0.4 s after BreakTo; breaking adds shake
                // only during the break.
                float still = Smooth((t - BreakTo) / 0.4f);
                float breaking = t >= BreakAt && t < BreakTo ? 1f : 0f;
                Vector3 hang = held
                    + Vector3.up * ((Noise(t, 2.3f, 1) * 0.03f * s + loud * 0.055f * s * Mathf.Sin(t * 2f * Mathf.PI * 6.5f)) * (1f - still))
                    + right * (Noise(t, 1.7f, 2) * 0.035f * s * (1f - still))
                    + (right * Hold(t, 30f, 86) + Vector3.up * Hold(t, 30f, 87)) * (0.025f * s * breaking);
                roll = Noise(t, 3f, 3) * 2.5f * (1f - still) + breaking * Hold(t, 30f, 88) * 4f;
                if (t < DropAt)
                {
                    p = hang;
                    q = Look(p, eyes, t) * Quaternion.Euler(0f, 0f, roll);
                    return;
                }

                // The saved drop reuses the first fall's shape: across eases out and height eases
                // in over DropFor.
                float since = t - DropAt;
                float fall = Mathf.Clamp01(since / DropFor);
                float across = 1f - (1f - fall) * (1f - fall);
                float drop = fall * fall;
                p = new Vector3(Mathf.Lerp(held.x, fallen.x, across), Mathf.Lerp(held.y, fallen.y, drop), Mathf.Lerp(held.z, fallen.z, across));
                float hit = Mathf.Exp(-since / 0.12f);
                float after = since - DropFor;
                float land = after >= 0f ? Mathf.Exp(-after / 0.1f) : 0f;
                p += (right * Hold(t, 45f, 151) + Vector3.up * Hold(t, 45f, 152)) * (0.05f * s * hit);
                if (after >= 0f)
                {
                    p += Vector3.down * (0.1f * s * Mathf.Sin(Mathf.Clamp01(after / 0.12f) * Mathf.PI))
                        + (right * Hold(t, 40f, 153) + Vector3.up * Hold(t, 40f, 154)) * (0.03f * s * land);
                }
                // From PullFrom to PullTo the whole pose is drawn toward down, and the daze motion
                // dies away as pull reaches 1.
                float pull = Smooth((t - PullFrom) / (PullTo - PullFrom));
                float dazed = Smooth(fall) * (1f - Smooth((t - BackTo) / 1.2f) * 0.6f) * (1f - pull);
                p += (right * Noise(t, 0.8f, 155) + Vector3.up * Noise(t, 0.7f, 156)) * (0.022f * s * dazed);
                p = Vector3.Lerp(p, down, pull) + Vector3.down * (0.06f * s * Mathf.Sin(Mathf.Clamp01((t - PullTo) / 0.2f) * Mathf.PI));
                roll = roll * (1f - fall) + 16f * dazed + hit * 20f;
                // Combines writhing and panting as "either": 0.5 and 0.5 give 0.75. The more it
                // rises, the more the gaze moves from the head to a point 2.4 * s above the body's
                // feet.
                float watch = 1f - (1f - Writhe(t)) * (1f - Pant(t));
                Vector3 lookAt = Vector3.Lerp(eyes, StandAt(t) + Vector3.up * (2.4f * s) + right * (Noise(t, 0.35f, 159) * 0.1f * s), watch);
                q = Look(p, lookAt, t) * Quaternion.Euler(
                    -30f * hit + Hold(t, 40f, 157) * 4f * land + Noise(t, 0.9f, 158) * 3f * dazed,
                    24f * hit,
                    roll);
                fov = fov0 + 10f * hit;
                return;
            }

            if (t < LungeAt)
            {
                p = held
                    + Vector3.up * (Noise(t, 2.3f, 1) * 0.03f * s + loud * 0.055f * s * Mathf.Sin(t * 2f * Mathf.PI * 6.5f))
                    + right * (Noise(t, 1.7f, 2) * 0.035f * s);
                // Extra roll kicks in only while the stepped value exceeds 0.6, scaled by the
                // clip's loudness.
                roll = Noise(t, 3f, 3) * 2.5f + (Hold(t, 5f, 4) > 0.6f ? Hold(t, 5f, 6) * loud * 5f : 0f);
            }
            else
            {
                float k = Mathf.Clamp01((t - LungeAt) / LungeFor);
                // A back-out curve from 0 at k = 0 to 1 at k = 1 that passes 1 on the way: at k =
                // 0.8 it is about 1.046, so the view slightly overshoots close.
                float overshoot = 1f + 2.7f * Mathf.Pow(k - 1f, 3f) + 1.7f * Mathf.Pow(k - 1f, 2f);
                p = Vector3.LerpUnclamped(held, close, overshoot)
                    + right * (Mathf.Sin(t * 2f * Mathf.PI * 7.5f) * 0.05f * s * k)
                    + (right * Hold(t, 22f, 81) + Vector3.up * Hold(t, 22f, 82)) * (0.016f * s * k);
                roll = Mathf.Sin(t * 2f * Mathf.PI * 7.5f + 0.6f) * 7f * k + Hold(t, 22f, 83) * 4f * k;
                // The view narrows by up to 13 degrees as the lunge completes.
                fov = fov0 - 13f * Smooth(k);
            }
            q = Look(p, eyes, t) * Quaternion.Euler(
                t >= LungeAt ? Hold(t, 22f, 84) * 2.5f : 0f,
                t >= LungeAt ? Hold(t, 22f, 85) * 2.5f : 0f,
                roll);
        }

        /// <summary>
        /// The timeline driver. It records the starting view and body, sets the timeline marks,
        /// places everything and takes over the cameras. It then waits on T for each moment,
        /// captures the last LoopSeconds, runs the hang, freezes a frame, loads the menu and tears
        /// down.
        /// </summary>
        IEnumerator Run()
        {
            bool arrived = false;
            t0 = SceneClock.Now;
            cam = pl.cam;
            camRoot = pl.camRoot != null ? pl.camRoot.transform : cam.transform.parent;
            p0 = cam.transform.position;
            q0 = cam.transform.rotation;
            fov0 = cam.fieldOfView;
            stand0 = thing.transform.position;
            Vector3 away = p0 - stand0;
            away.y = 0f;
            // The knock-back direction is from the body toward the player on the floor plane; if
            // they overlap, the body's own forward is used.
            fwd0 = away.sqrMagnitude > 1e-06f ? away.normalized : thing.transform.forward;
            // 3.68 s stands in for the clip length when no scare clip is loaded, and End depends
            // on it.
            length = MazeThing.ScareClip != null ? MazeThing.ScareClip.length : 3.68f;

            // Each saved mark follows from the previous one. With GrabAt 1.6 they are: RaiseAt
            // 2.55, BreakAt 3.3, BreakTo 4.9, DropAt 5.1, TurnFrom 5.7, TurnTo 6.3, RecoverAt 9.5,
            // BackFrom 11.3, BackTo 13.1, ReachFrom 13.45, PullFrom 14.45, PullTo 15.45, say1
            // 16.25, say2 18.65 and End 21.25. LungeAt at float.MaxValue keeps every lunge branch
            // off.
            if (Saved)
            {
                RaiseAt = GrabAt + LiftFor + 0.3f;
                BreakAt = RaiseAt + 0.75f;
                BreakTo = BreakAt + 1.6f;
                DropAt = BreakTo + 0.2f;
                LetGoAt = DropAt + 0.12f;
                TurnFrom = DropAt + 0.6f;
                TurnTo = TurnFrom + 0.6f;
                RecoverAt = TurnTo + 3.2f;
                BackFrom = RecoverAt + 1.8f;
                BackTo = BackFrom + 1.8f;
                ReachFrom = BackTo + 0.35f;
                PullFrom = ReachFrom + 1f;
                PullTo = PullFrom + 1f;
                say1 = PullTo + 0.8f;
                say2 = say1 + 2.4f;
                endAt = say2 + 2.6f;
                LungeAt = float.MaxValue;
            }
            else
            {
                // With the fallback length, End is 5.28, so LungeAt is max(2.55, 3.12) = 3.12.
                LungeAt = Mathf.Max(GrabAt + LiftFor + 0.3f, End - LungeLead);
            }

            Places();
            pl.Lock();
            if (!Saved)
            {
                try
                {
                    // Set by name through reflection; any failure is swallowed so the scare still
                    // runs.
                    Traverse.Create(pl).Field("hideHands").SetValue(true);
                }
                catch
                {
                }
            }
            src = gameObject.AddComponent<AudioSource>();
            // This source ignores the listener pause, so it keeps playing after the rest of the
            // game's audio is paused at the grab.
            src.ignoreListenerPause = true;
            src.spatialBlend = 0f;
            src.volume = 1f;
            // The cameras must already target the coarse texture before PreCull starts overriding
            // them.
            Coarse();
            Camera.onPreCull += PreCull;

            while (T < PunchHit)
                yield return null;
            HerobrineFX.PlayNear(HerobrineFX.Strong, p0, 1f, 6f, UnityEngine.Random.Range(0.8f, 0.9f));
            HerobrineFX.PlayNear(HerobrineFX.Crit, p0, 1f, 6f, UnityEngine.Random.Range(0.85f, 0.95f));
            HerobrineFX.PlayNear(HerobrineFX.Knockback, p0, 1f, 6f, UnityEngine.Random.Range(0.8f, 0.9f));
            HerobrineFX.PlayNear(HerobrineFX.Hurt, p0, 1f, 6f, UnityEngine.Random.Range(0.95f, 1.05f));

            while (T < PunchHit + HitStop + FallFor)
                yield return null;
            if (MazeThing.FallClip != null)
                src.PlayOneShot(MazeThing.FallClip, 0.9f);

            while (T < GrabAt)
                yield return null;
            // All other audio is paused from the grab on; the scare clip plays on src, which
            // ignores the pause.
            AudioListener.pause = true;
            if (MazeThing.ScareClip != null)
            {
                src.clip = MazeThing.ScareClip;
                src.Play();
            }

            if (Saved)
            {
                while (T < RaiseAt)
                    yield return null;
                RaiseLantern();
                Fx(MazeSoul.LanternSound, 1f, 1f);

                while (T < BreakAt)
                    yield return null;
                float scale = 1.25f;
                Fx(MazeSoul.Charge, 1f, 0.8f);
                Fx(MazeSoul.SoulSound, 1f, 1f);
                if (MazeSoul.Flame != null)
                {
                    for (int i = 0; i < 18; i++)
                        MCParticles.Sprite(MazeSoul.Flame, LanternAt(T), UnityEngine.Random.onUnitSphere * (0.03f * scale), 0f, 0.9f, UnityEngine.Random.Range(8, 16), 0.035f, Color.white);
                }

                // During the break the clip's pitch slides to 0.4 quadratically and its volume
                // fades over the last 30%. Playback is thrown back 0.04–0.13 s every 0.05–0.12 s,
                // souls swirl from lantern to eyes every 0.03 s, and three power sounds play at k
                // 0.15, about 0.48 and about 0.82, each pitched 0.12 higher.
                float skipAt = 0f;
                float soulAt = 0f;
                int surges = 0;
                while (T < BreakTo)
                {
                    float t = T;
                    float k = (t - BreakAt) / (BreakTo - BreakAt);
                    src.pitch = Mathf.Lerp(1f, 0.4f, k * k);
                    src.volume = 1f - Smooth((k - 0.7f) / 0.3f);
                    if (t >= skipAt && src.isPlaying)
                    {
                        src.time = Mathf.Max(0f, src.time - UnityEngine.Random.Range(0.04f, 0.13f));
                        skipAt = t + UnityEngine.Random.Range(0.05f, 0.12f);
                    }
                    if (t >= soulAt && MazeSoul.Souls != null)
                    {
                        soulAt = t + 0.03f;
                        Vector3 to = EyesAt(t) + UnityEngine.Random.insideUnitSphere * (0.12f * scale);
                        MCParticles.Swirl(MazeSoul.Souls, LanternAt(t) + UnityEngine.Random.insideUnitSphere * (0.03f * scale), to,
                            UnityEngine.Random.Range(0.6f, 1.4f), 0.02f * scale, UnityEngine.Random.Range(0.25f, 0.4f), 0.05f, Color.white);
                    }
                    if (surges < 3 && k >= surges / 3f + 0.15f)
                    {
                        Fx(MazeSoul.Power, 0.9f, 0.85f + surges * 0.12f);
                        surges++;
                    }
                    yield return null;
                }

                // src is reset so the later fall sound and hang play at normal pitch and volume.
                src.Stop();
                src.pitch = 1f;
                src.volume = 1f;
                MazeSoul.LanternOut = true;
                DrawTorch();
                if (HerobrineFX.GenericFrames != null)
                {
                    for (int i = 0; i < 8; i++)
                        MCParticles.Sprite(HerobrineFX.GenericFrames, LanternAt(T) + UnityEngine.Random.insideUnitSphere * (0.04f * scale), Vector3.up * (0.012f * scale), 0f, 0.95f,
                            UnityEngine.Random.Range(14, 24), 0.05f, new Color(0.3f, 0.32f, 0.36f, 0.8f));
                }
                Fx(MazeSoul.Activate, 1f, 0.9f);
                // Game audio resumes here, so the sounds after the break go through the listener
                // and the tap added just below.
                AudioListener.pause = false;
                Vector3 eyes = EyesAt(T);
                if (MazeSoul.Souls != null)
                {
                    for (int i = 0; i < 26; i++)
                        MCParticles.Soul(MazeSoul.Souls, eyes + UnityEngine.Random.insideUnitSphere * (0.4f * scale));
                }
                if (HerobrineFX.GenericFrames != null)
                {
                    for (int i = 0; i < 30; i++)
                        MCParticles.Sprite(HerobrineFX.GenericFrames, eyes + UnityEngine.Random.insideUnitSphere * (0.35f * scale),
                            (UnityEngine.Random.onUnitSphere * 0.02f + Vector3.up * 0.025f) * scale, 0f, 0.92f,
                            UnityEngine.Random.Range(20, 40), UnityEngine.Random.Range(0.12f, 0.2f), new Color(0.08f, 0.04f, 0.1f, 0.9f));
                }
                MazeSoul.Play(MazeSoul.SoulSound, eyes, 1f, 5f, 0.75f);
                AudioListener listener = FindObjectOfType<AudioListener>();
                if (listener != null)
                    tap = listener.gameObject.AddComponent<ListenerTap>();

                while (T < DropAt)
                    yield return null;
                HerobrineFX.PlayNear(HerobrineFX.Knockback, fallen, 1f, 6f, UnityEngine.Random.Range(0.8f, 0.9f));
                HerobrineFX.PlayNear(HerobrineFX.Strong, fallen, 0.8f, 6f, UnityEngine.Random.Range(0.75f, 0.85f));

                while (T < DropAt + DropFor)
                    yield return null;
                if (MazeThing.FallClip != null)
                    src.PlayOneShot(MazeThing.FallClip, 0.9f);

                float smokeAt = TurnFrom;
                while (T < RecoverAt)
                {
                    float t = T;
                    Vector3 eyesNow = EyesAt(t);
                    if (t >= smokeAt && t >= TurnFrom)
                    {
                        smokeAt = t + 0.06f;
                        if (HerobrineFX.GenericFrames != null)
                            MCParticles.Sprite(HerobrineFX.GenericFrames, eyesNow + UnityEngine.Random.insideUnitSphere * (0.25f * scale),
                                (UnityEngine.Random.onUnitSphere * 0.008f + Vector3.up * 0.02f) * scale, 0f, 0.93f,
                                UnityEngine.Random.Range(18, 32), UnityEngine.Random.Range(0.1f, 0.17f), new Color(0.08f, 0.04f, 0.1f, 0.85f));
                        if (MazeSoul.Souls != null && UnityEngine.Random.value < 0.1f)
                            MCParticles.Soul(MazeSoul.Souls, eyesNow + UnityEngine.Random.insideUnitSphere * (0.2f * scale));
                    }
                    yield return null;
                }

                // Pant sounds are spaced by their own playing length: a 1 s clip at pitch 0.7
                // lasts about 1.43 s, plus a 0.05–0.25 s gap. A clip is not repeated twice running
                // when more than one exists, and with no clips the loop is skipped.
                float pantAt = RecoverAt + 0.15f;
                int lastPant = -1;
                while (T < BackFrom + 0.6f && MazeThing.PantClips.Count > 0)
                {
                    float t = T;
                    if (t >= pantAt)
                    {
                        int pick = UnityEngine.Random.Range(0, MazeThing.PantClips.Count);
                        if (pick == lastPant && MazeThing.PantClips.Count > 1)
                            pick = (pick + 1) % MazeThing.PantClips.Count;
                        lastPant = pick;
                        AudioClip clip = MazeThing.PantClips[pick];
                        float pitch = UnityEngine.Random.Range(0.62f, 0.74f);
                        pantAt = t + 0.5f;
                        if (clip != null)
                        {
                            HerobrineFX.PlayNear(new AudioClip[] { clip }, EyesAt(t), Mathf.Lerp(0.5f, 1f, Pant(t)), 6f, pitch);
                            pantAt = t + clip.length / pitch + UnityEngine.Random.Range(0.05f, 0.25f);
                        }
                    }
                    yield return null;
                }

                while (T < say1)
                    yield return null;
                MCChat.Add("<Steve> Thank you.", Color.white);

                while (T < say2)
                    yield return null;
                MCChat.Add("<Steve> We have to leave this place.", Color.white);
            }

            // Record the last stretch for the hang.
            float nextFrame = End - LoopSeconds;
            // Captures run at end of frame, once the frame is fully drawn. Saved captures read the
            // whole screen at screen size, which includes the chat drawn in OnGUI, while unsaved
            // ones copy the coarse texture. Each frame's time is stored relative to the loop
            // start.
            int most = Mathf.CeilToInt(LoopSeconds * RecordFps) + 2;
            while (T < End)
            {
                yield return new WaitForEndOfFrame();
                float t = T;
                if (t >= nextFrame && frames.Count < most && rt != null)
                {
                    RenderTexture frame;
                    if (Saved)
                    {
                        Texture2D screen = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
                        screen.ReadPixels(new Rect(0f, 0f, Screen.width, Screen.height), 0, 0, false);
                        screen.Apply(false);
                        frame = new RenderTexture(Screen.width, Screen.height, 0);
                        frame.filterMode = FilterMode.Point;
                        frame.name = "hnr_thing_loop";
                        Graphics.Blit(screen, frame);
                        Destroy(screen);
                    }
                    else
                    {
                        frame = new RenderTexture(rt.width, rt.height, 0);
                        frame.filterMode = FilterMode.Point;
                        frame.name = "hnr_thing_loop";
                        Graphics.Blit(rt, frame);
                    }
                    frames.Add(frame);
                    frameAt.Add(t - (End - LoopSeconds));
                    nextFrame = t + 1f / RecordFps;
                }
            }

            Plugin.Log.LogInfo(string.Format("[thing] hung ({0} frames)", frames.Count));
            // looping stops PreCull and LateUpdate, and disabling the cameras keeps them from
            // drawing behind the hang.
            looping = true;
            loopFrom = SceneClock.Now;
            foreach (Camera c in cams)
            {
                if (c != null)
                    c.enabled = false;
            }
            CL_GameManager.SetTimescale(0f);
            AudioClip hang = MazeThing.ScareLoop;
            // The saved hang loops the sound the tap captured instead of the fixed loop clip, and
            // the game's audio is paused again.
            if (Saved)
            {
                hang = savedClip = tap != null ? tap.Clip() : null;
                if (tap != null)
                    Destroy(tap);
                AudioListener.pause = true;
            }
            if (hang != null)
            {
                src.clip = hang;
                src.loop = true;
                crush = gameObject.AddComponent<HangCrush>();
                src.Play();
            }

            // The hang lasts LoopFor seconds on SceneClock while Update animates it.
            while (SceneClock.Now - loopFrom < LoopFor)
                yield return null;

            // Freezes the current pixelated frame if one exists, else the frame on show, else the
            // coarse texture.
            Texture2D still = StillOf(pix != null ? pix : frames.Count > 0 ? frames[shown] : rt);
            FrozenFrame frozen = gameObject.AddComponent<FrozenFrame>();
            if (still != null)
            {
                frozen.Set(still, 1);
                Destroy(still);
            }
            // OnGUI stops drawing once the FrozenFrame component has the still, so the frozen
            // picture covers the scene change.
            showing = false;
            Leave();

            arrived = false;
            // Waits, in real time and for at most 6 s, until the active scene changes, then one
            // more frame before dissolving.
            UnityAction<Scene, Scene> onArrived = (from, to) => arrived = true;
            SceneManager.activeSceneChanged += onArrived;
            float giveUp = Time.realtimeSinceStartup + 6f;
            while (!arrived && Time.realtimeSinceStartup < giveUp)
                yield return null;
            SceneManager.activeSceneChanged -= onArrived;
            yield return null;

            frozen.Dissolve(ComeApart);
            float doneAt = Time.realtimeSinceStartup + ComeApart;
            while (Time.realtimeSinceStartup < doneAt)
                yield return null;

            // The hang sound fades out over 0.35 s of unscaled time before the object is destroyed
            // and OnDestroy frees everything.
            for (float volume = 1f; volume > 0f; volume -= Time.unscaledDeltaTime / 0.35f)
            {
                src.volume = volume;
                yield return null;
            }
            Destroy(gameObject);
        }

        /// <summary>
        /// Copies a render texture to a CPU texture by making it active for ReadPixels, then
        /// restores whichever texture was active before.
        /// </summary>
        static Texture2D StillOf(RenderTexture r)
        {
            if (r == null)
                return null;
            Texture2D still = new Texture2D(r.width, r.height, TextureFormat.RGB24, false);
            RenderTexture was = RenderTexture.active;
            RenderTexture.active = r;
            still.ReadPixels(new Rect(0f, 0f, r.width, r.height), 0, 0, false);
            still.Apply(false);
            RenderTexture.active = was;
            return still;
        }

        /// <summary>
        /// Renders at no more than half resolution, and at about 540 rows for tall screens.
        /// 1920x1080 gives 960x540, 3840x2160 gives 960x540 and 1280x720 gives 640x360. Only
        /// cameras not already rendering to a texture are redirected and remembered for Restore.
        /// </summary>
        void Coarse()
        {
            float scale = Mathf.Max(2f, Screen.height / 540f);
            rt = new RenderTexture(Mathf.Max(1, Mathf.RoundToInt(Screen.width / scale)), Mathf.Max(1, Mathf.RoundToInt(Screen.height / scale)), 24);
            rt.filterMode = FilterMode.Point;
            rt.name = "hnr_thing_scare";
            foreach (Camera c in Camera.allCameras)
            {
                if (c != null && c.targetTexture == null)
                {
                    c.targetTexture = rt;
                    cams.Add(c);
                }
            }
        }

        /// <summary>
        /// Overrides only the player camera and cameras under its root, skips the inventory camera,
        /// and stops once the hang starts. The z scale flips the pose's +z forward into view space,
        /// which looks down -z in Unity, and the projection is rebuilt with Cam's field of view.
        /// </summary>
        void PreCull(Camera c)
        {
            if (looping || c == null || cam == null || c == pl.inventoryCam
                || c != cam && (camRoot == null || !c.transform.IsChildOf(camRoot)))
                return;
            Vector3 p;
            Quaternion q;
            float fov;
            Cam(T, out p, out q, out fov);
            c.worldToCameraMatrix = Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(p, q, Vector3.one).inverse;
            c.projectionMatrix = Matrix4x4.Perspective(fov, c.aspect, c.nearClipPlane, c.farClipPlane);
        }

        /// <summary>
        /// Puts back only cameras still pointed at the coarse texture, and resets their matrices
        /// and enabled state.
        /// </summary>
        void Restore()
        {
            Camera.onPreCull -= PreCull;
            foreach (Camera c in cams)
            {
                if (c == null)
                    continue;
                if (c.targetTexture == rt)
                    c.targetTexture = null;
                c.ResetWorldToCameraMatrix();
                c.ResetProjectionMatrix();
                c.enabled = true;
            }
            cams.Clear();
        }

        /// <summary>
        /// Grants the achievement only when Saved, hands the cameras, audio and time scale back,
        /// and loads the main menu.
        /// </summary>
        void Leave()
        {
            if (Saved)
                Achievements.Grant("maze_thing", true, 0f, true);
            Restore();
            if (thing != null)
                thing.scare = null;
            AudioListener.pause = false;
            CL_GameManager.SetTimescale(1f);
            HNRStart.ForgetRun();
            HNRMenu.OpenOnTitle = true;
            CL_GameManager.gamemode = null;
            CL_GameManager.gMan.LoadScene("Main-Menu", false);
        }

        /// <summary>
        /// Unsaved, the hands value is pushed to -0.5 over the first 0.4 s and rewritten every
        /// frame; Saved, the lantern and torch hands are animated instead.
        /// </summary>
        void LateUpdate()
        {
            if (pl == null || looping)
                return;
            if (Saved)
            {
                LiftHand();
                GripHand();
                return;
            }
            try
            {
                HandsDown(pl) = -0.5f * Smooth(T / 0.4f);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Picks the last captured frame whose time is at or before the position in the loop, then
        /// copies it into a smaller texture whose blocks grow quadratically with progress. At 1 s
        /// into a 2 s hang, k² is 0.25, the block is about 8, and a 960-wide frame becomes 120
        /// wide. Saved frames at screen size get a proportionally larger block so the blocks look
        /// the same size on screen.
        /// </summary>
        void Update()
        {
            if (!looping || frames.Count == 0)
                return;
            float since = SceneClock.Now - loopFrom;
            float inLoop = since % LoopSeconds;
            int i = 0;
            while (i + 1 < frames.Count && frameAt[i + 1] <= inLoop)
                i++;
            shown = i;
            float k = Mathf.Clamp01(since / LoopFor);
            RenderTexture frame = frames[i];
            float most = PixMost * frame.width / Mathf.Max(1, rt != null ? rt.width : frame.width);
            int block = Mathf.Max(1, Mathf.RoundToInt(Mathf.Lerp(1f, most, k * k)));
            int w = Mathf.Max(1, frame.width / block);
            int h = Mathf.Max(1, frame.height / block);
            if (pix == null || pix.width != w || pix.height != h)
            {
                if (pix != null)
                {
                    pix.Release();
                    Destroy(pix);
                }
                pix = new RenderTexture(w, h, 0);
                pix.filterMode = FilterMode.Point;
                pix.name = "hnr_thing_hang";
            }
            Graphics.Blit(frame, pix);
            if (src != null)
                src.pitch = Mathf.Lerp(1f, PitchLeast, k);
            if (crush != null)
                crush.k = k;
        }

        /// <summary>
        /// Drawn on top of other IMGUI (a lower depth draws later), and only on Repaint, so the
        /// picture is stretched to the screen once per frame. The chat is drawn at the HUD scale
        /// through a temporary GUI matrix.
        /// </summary>
        void OnGUI()
        {
            GUI.depth = -3200;
            if (!showing || Event.current.type != EventType.Repaint)
                return;
            Texture picture = looping && pix != null ? pix : rt;
            if (picture != null)
                GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), picture, ScaleMode.StretchToFill, false);
            if (Saved && !looping && T >= say1)
            {
                int scale = Mathf.Max(1, MinerInvUI.HudScaleNow);
                Matrix4x4 was = GUI.matrix;
                GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
                MCChat.Draw(Mathf.Floor((float)Screen.width / scale), Mathf.Floor((float)Screen.height / scale));
                GUI.matrix = was;
            }
        }

        /// <summary>
        /// From RaiseAt, this finds the hand holding the lantern and raises it toward the view. It
        /// kicks forward at the break, decaying with a 0.22 s constant, and shakes through the
        /// break. It lowers again from 0.3 s after BreakTo. Any exception logs once and sets
        /// liftHand to -1, which turns this off for the rest of the scare.
        /// </summary>
        void LiftHand()
        {
            if (liftHand < 0 || T < RaiseAt)
                return;
            try
            {
                Inventory inv = Inventory.instance;
                if (inv == null)
                    return;
                int hand = -1;
                for (int i = 0; i < inv.itemHands.Length; i++)
                {
                    if (MazeSoul.IsLantern(inv.itemHands[i].currentItem))
                        hand = i;
                }
                if (hand < 0)
                    return;
                liftHand = hand;
                HandItem handItem = inv.itemHands[hand].currentItem.GetHandItem();
                ViewSway sway = handItem != null ? handItem.GetComponent<ViewSway>() : null;
                if (sway == null)
                    return;
                if (!liftFrom.HasValue || liftSway != sway)
                {
                    liftSway = sway;
                    liftFrom = sway.targetOffset;
                }
                Vector3 rest = liftFrom.Value;
                float side = liftHand == 0 ? -1f : 1f;
                float up = Smooth((T - RaiseAt - 0.1f) / 0.5f) * (1f - Smooth((T - BreakTo - 0.3f) / 0.7f));
                float kick = T >= BreakAt ? Mathf.Exp(-(T - BreakAt) / 0.22f) : 0f;
                float shaking = T >= BreakAt && T < BreakTo ? 1f : 0f;
                sway.targetOffset = Vector3.Lerp(rest, rest + new Vector3(-0.2f * side, 0.3f, 0.12f), up)
                    + Vector3.forward * (0.22f * kick + 0.06f * shaking * up)
                    + new Vector3(Hold(T, 24f, 101), Hold(T, 24f, 102), 0f) * (0.012f * shaking);
                // Eases the held item back toward its rest position each frame, faster while the
                // break kick is strong.
                sway.transform.localPosition = Vector3.Lerp(sway.transform.localPosition, sway.GetAdjustedInitialPosition(),
                    1f - Mathf.Exp(-Time.deltaTime * (kick > 0.3f ? 30f : 12f)));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[thing] lift the lantern: " + e.Message);
                liftHand = -1;
            }
        }

        /// <summary>
        /// From ReachFrom, this lifts the torch hand toward the body and tugs it in a half-sine
        /// during the pull. It records gripSide so GripAt reaches on the same side. An exception
        /// clears the stored rest so the next frame captures it again.
        /// </summary>
        void GripHand()
        {
            if (T < ReachFrom)
                return;
            try
            {
                Inventory inv = Inventory.instance;
                if (inv == null)
                    return;
                int hand = -1;
                for (int i = 0; i < inv.itemHands.Length; i++)
                {
                    Item item = inv.itemHands[i].currentItem;
                    if (item != null && item.prefabName == "Item_HNR_Torch")
                        hand = i;
                }
                if (hand < 0)
                    return;
                HandItem handItem = inv.itemHands[hand].currentItem.GetHandItem();
                ViewSway sway = handItem != null ? handItem.GetComponent<ViewSway>() : null;
                if (sway == null)
                    return;
                if (!gripRest.HasValue || gripSway != sway)
                {
                    gripSway = sway;
                    gripRest = sway.targetOffset;
                }
                float side = hand == 0 ? -1f : 1f;
                gripSide = side;
                float up = Smooth((T - ReachFrom - 0.35f) / 0.6f) * (1f - Smooth((T - PullTo - 0.1f) / 0.6f));
                float tug = T >= PullFrom && T < PullTo ? Mathf.Sin((T - PullFrom) / (PullTo - PullFrom) * Mathf.PI) : 0f;
                sway.targetOffset = Vector3.Lerp(gripRest.Value, gripRest.Value + new Vector3(-0.1f * side, 0.26f, 0.2f), up)
                    + new Vector3(0f, 0.05f, 0.06f) * tug;
                sway.transform.localPosition = Vector3.Lerp(sway.transform.localPosition, sway.GetAdjustedInitialPosition(),
                    1f - Mathf.Exp(-Time.deltaTime * 12f));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[thing] the hand up to it: " + e.Message);
                gripRest = null;
                gripSway = null;
            }
        }

        /// <summary>
        /// The lantern's point in front of the current camera pose, on the lifting hand's side; the
        /// break particles start here.
        /// </summary>
        Vector3 LanternAt(float t)
        {
            Vector3 p;
            Quaternion q;
            float fov;
            Cam(t, out p, out q, out fov);
            float side = liftHand == 0 ? -1f : 1f;
            return p + q * (new Vector3(0.07f * side, -0.1f, 0.42f) * 1.25f);
        }

        /// <summary>
        /// Plays one clip from the set on its own 2D source that ignores the listener pause. The
        /// source is removed after the clip's length divided by pitch, with pitch floored at 0.1
        /// for that sum, plus 0.1 s.
        /// </summary>
        void Fx(AudioClip[] set, float vol, float pitch)
        {
            if (set == null || set.Length == 0)
                return;
            AudioClip clip = set[UnityEngine.Random.Range(0, set.Length)];
            if (clip == null)
                return;
            AudioSource one = gameObject.AddComponent<AudioSource>();
            one.ignoreListenerPause = true;
            one.spatialBlend = 0f;
            one.volume = vol;
            one.pitch = pitch;
            one.clip = clip;
            one.Play();
            Destroy(one, clip.length / Mathf.Max(0.1f, pitch) + 0.1f);
        }

        void DrawTorch()
        {
            try
            {
                if (Torch.Obj == null)
                    return;
                int lanternSlot;
                MazeSoul.CarriedLantern(out lanternSlot);
                // Slot 40 is treated as the lantern's other place. If the lantern is there, the
                // torch goes to the selected slot; otherwise it goes to slot 40, and the matching
                // hand is chosen.
                int slot = lanternSlot == 40 ? MinerInv.Selected : 40;
                int hand = slot == 40 ? MinerInv.OffId : MinerInv.MainId;
                int found = -1;
                // Searches slots 0–51 for an existing torch before making a new one.
                for (int i = 0; i < 52 && found < 0; i++)
                {
                    foreach (Item item in MinerInv.Slots[i])
                    {
                        if (item != null && item.prefabName == "Item_HNR_Torch")
                        {
                            found = i;
                            break;
                        }
                    }
                }
                // A new torch goes into the target slot if it is empty. Otherwise it is inserted
                // anywhere, and if that Insert returns 0 its slot is read back with GetTag.
                // Failing that, the target slot's items are dropped into the world and the torch
                // takes their place.
                if (found < 0)
                {
                    Item torch = Torch.Obj.itemData.GetClone(null, false);
                    if (MinerInv.Slots[slot].Count == 0)
                    {
                        MinerInv.Insert(torch, slot, false);
                        found = slot;
                    }
                    else if (MinerInv.Insert(torch, -1, false) == 0)
                    {
                        found = MinerInv.GetTag(torch);
                    }
                    else
                    {
                        foreach (Item item in new List<Item>(MinerInv.Slots[slot]))
                            MinerInv.DropToWorld(item);
                        MinerInv.Insert(torch, slot, false);
                        found = slot;
                    }
                }
                // Swaps whole slot contents so the torch ends up in the target slot; the tags are
                // rebuilt afterward.
                if (found != slot && found >= 0)
                {
                    List<Item> here = MinerInv.Slots[slot];
                    List<Item> there = MinerInv.Slots[found];
                    List<Item> was = new List<Item>(here);
                    here.Clear();
                    here.AddRange(there);
                    there.Clear();
                    there.AddRange(was);
                }
                MinerInv.RetagAll();
                MinerInv.Chose(hand);
                MinerInv.Sync();
                Plugin.Log.LogInfo(string.Format("[thing] a torch drawn (slot {0})", slot));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[thing] draw a torch: " + e.Message);
            }
        }

        /// <summary>
        /// Selects the carried lantern in the main hand. From the other-hand slot it only records
        /// which hand lifts. From a hotbar slot (below 9) it selects that slot. From any other slot
        /// it swaps that slot's contents with the selected slot.
        /// </summary>
        void RaiseLantern()
        {
            try
            {
                int slot;
                if (MazeSoul.CarriedLantern(out slot) == null)
                    return;
                liftHand = slot == 40 ? MinerInv.OffId : MinerInv.MainId;
                if (slot == 40)
                    return;
                if (slot < 9)
                {
                    MinerInv.Selected = slot;
                }
                else
                {
                    List<Item> here = MinerInv.Slots[MinerInv.Selected];
                    List<Item> there = MinerInv.Slots[slot];
                    List<Item> was = new List<Item>(here);
                    here.Clear();
                    here.AddRange(there);
                    there.Clear();
                    there.AddRange(was);
                }
                MinerInv.RetagAll();
                MinerInv.Chose(MinerInv.MainId);
                MinerInv.Sync();
                Plugin.Log.LogInfo(string.Format("[thing] the lantern raised (from slot {0})", slot));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[thing] raise the lantern: " + e.Message);
            }
        }

        /// <summary>
        /// Runs after Run's final Destroy, or on any other destroy. It unhooks PreCull and clears
        /// Live if it is still this instance, then releases every texture, the tap and the captured
        /// clip.
        /// </summary>
        void OnDestroy()
        {
            Camera.onPreCull -= PreCull;
            if (Live == this)
                Live = null;
            foreach (RenderTexture frame in frames)
            {
                if (frame != null)
                {
                    frame.Release();
                    Destroy(frame);
                }
            }
            if (rt != null)
            {
                rt.Release();
                Destroy(rt);
            }
            if (pix != null)
            {
                pix.Release();
                Destroy(pix);
            }
            if (tap != null)
                Destroy(tap);
            if (savedClip != null)
                Destroy(savedClip);
        }

        // No pausing while the scare runs.
        [HarmonyPatch(typeof(CL_GameManager), "Pause")]
        static class NoPause
        {
            /// <summary>
            /// Returning false from a Harmony prefix skips the original Pause, so pausing is
            /// refused while a scare is live.
            /// </summary>
            static bool Prefix()
            {
                return MazeScare.Live == null;
            }
        }
    }
}
