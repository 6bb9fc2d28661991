/*
 * Defines the data and helper types that the WitherStorm boss is built from. A clickable
 * StormTouch forwards player clicks to a tame storm, and serializable records describe a model as
 * groups, cubes and textured faces. Nested classes hold per-bone, chain, attack-frame and
 * expression state, and Spr is a damped spring. Brain picks a weighted random expression for one
 * head, smooths it with springs and writes the result through the storm's Rot, Pos and Scl. Skull
 * moves a projectile each frame and hands any impact back to its owner, and Arrival is a coroutine
 * that enters the end dimension, raises the arena and spawns the storm.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Logging;
using DG.Tweening;
using HarmonyLib;
using HerobrineNotRemoved;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Events;

namespace HerobrineNotRemoved
{
    /// <summary>
    /// A click is accepted only while the linked storm exists and is tame. If storm is never
    /// assigned, CanInteract is false and Interact does nothing because of the null-conditional
    /// call.
    /// </summary>
    public class StormTouch : MonoBehaviour, Clickable
    {
        internal WitherStorm storm;
        public bool CanInteract(Interaction info) => storm != null && storm.tame;
        public void Interact(Clickable.InteractionInfo info) { storm?.Acknowledge(); }
        public GameObject GetGameObject() => gameObject;
        public ObjectTagger GetTagger() => GetComponent<ObjectTagger>();
    }

    /// <summary>
    /// A component that carries nothing but a reference to a WitherStorm and has no behaviour of
    /// its own.
    /// </summary>
    public class WitherStormPassed : MonoBehaviour { internal WitherStorm who; }

    /// <summary>
    /// Cubes point at their group by the integer index in group, and groups point at their parent
    /// group by index in parent.
    /// </summary>
    [Serializable] public class WSModelData
    {
        public int textures;
        public WSGroupData[] groups;
        public WSCubeData[] cubes;
    }
    [Serializable] public class WSGroupData
    {
        public string name;
        public int parent;
        public float[] origin;
        public float[] rotation;
        public bool visible;
    }
    [Serializable] public class WSCubeData
    {
        public int group;
        public float[] from, to, origin, rotation;
        public bool glow;
        public WSFaceData[] faces;
    }
    [Serializable] public class WSFaceData
    {
        public int tex;
        public float[] uv;
        public int rot;
        public float inset;
    }

    public partial class WitherStorm : MonoBehaviour
    {
        private sealed class Debris
        {
            internal Transform t;
            internal Vector3 from, spin, fall;
            internal float age, a;
            internal bool falling;
        }

        /// <summary>
        /// Nullable members such as flare, curl and the HeadOv values let a frame leave a value
        /// unset rather than forcing zero.
        /// </summary>
        private sealed class Frame
        {
            internal Vector3 root;
            internal float pitch, roll, twist;
            internal bool legs, arm;
            internal float legsW, legsX, armW, armX, armZ;
            internal HeadOv main, side;
            internal float? flare, curl;
            internal float impulseY, faceOff;
            internal bool beam;
            internal float beamReach, beamK;
            internal bool pull, hold;
        }

        /// <summary>
        /// lookH starts at -1 unless an attack sets it. run takes two floats and the attack's state
        /// and returns a Frame, and events pairs a float with a name.
        /// </summary>
        private sealed class Atk
        {
            internal string name;
            internal float dur, lookH = -1f;
            internal Action<AtkState> setup;
            internal Func<float, float, AtkState, Frame> run;
            internal (float, string)[] events;
        }
        private sealed class AtkState
        {
            internal Atk def;
            internal int fired;
            internal bool landed;
            internal int seg;
            internal Vector3 dirP, S, E, W, T, T1, T2, A, A2, L, D;
        }
        /// <summary>
        /// A damped spring with acceleration k*(target-x) - c*v. The defaults are k=60 and c=11,
        /// starting at x.
        /// </summary>
        private sealed class Spr
        {
            internal float x, v;
            private readonly float k, c;
            internal Spr(float k = 60f, float c = 11f, float x = 0f) { this.k = k; this.c = c; this.x = x; }
            internal float Step(float target, float dt)
            {
                // Large frame times are split into substeps of at most 1/120 s to keep stiff
                // springs stable. For example, dt=0.02 gives n=ceil(2.4)=3 steps of about 0.0067 s
                // each. With dt=0, n is 1 and h is 0, so nothing changes.
                int n = Mathf.Max(1, Mathf.CeilToInt(dt / 0.008333334f));
                float h = dt / n;
                // Velocity is updated before position, and the position step uses the new
                // velocity.
                for (int i = 0; i < n; i++) { v += (k * (target - x) - c * v) * h; x += v * h; }
                return x;
            }
        }

        private sealed class Bone
        {
            internal string name;
            internal Transform t;
            internal Quaternion q0;
            /// <summary>
            /// Both scale fields start at one, so a bone that is never assigned a scale keeps unit
            /// scale.
            /// </summary>
            internal Vector3 p0, s0 = Vector3.one, s = Vector3.one;
            internal Bone parent;
            internal readonly List<Bone> kids = new List<Bone>();
            internal bool chainSeg;
            internal Vector3 r;
            internal Vector3 p;
            internal Renderer mesh;
            internal BoxCollider col;
            internal Vector3 boxCentre;
            internal float boxRadius;
            internal Vector3 firstCubeOrigin;
            internal bool hasCube;
            internal readonly List<CubeBox> boxes = new List<CubeBox>();
            internal readonly List<FaceRec> faces = new List<FaceRec>();
            internal List<Vector3> verts;
            internal Mesh meshObj;
            internal MeshFilter filter;
            internal bool dirty, underSeg;
            internal bool frameOn;
            internal Vector3 frameC;
            internal float frameReach2;
            internal int subCount;
        }

        private sealed class Sway
        {
            internal string name;
            internal float k, c, max, lurch;
            internal Bone b;
            internal Quaternion f;
            internal Vector3 w, lastP, vP, aP;
            internal bool started;
        }

        private sealed class Chain
        {
            internal Bone root;
            internal readonly List<Bone> segs = new List<Bone>();
            internal Vector3[] tip;
            internal Vector3 d0, outAxis;
            internal bool stub;
            internal float ph, ph2, f, f2, amp;
            internal Bone skip;
        }

        private sealed class Expr
        {
            internal float jaw, upj, pitch, roll, eye;
            internal float tremble, chatter, scan, d0, d1;
            /// <summary>
            /// squint starts at 1 because Brain multiplies the eye's vertical scale by it, so 1
            /// leaves the eye unsqueezed.
            /// </summary>
            internal float squint = 1f;
        }

        /// <summary>
        /// Each value that is set replaces the brain's own value, blended by w, where 0 keeps the
        /// brain's value and 1 replaces it. pitchAdd and yawAdd are added scaled by w. calm drops
        /// expression pitch, roll and scanning. thrust moves the head along local z, and tremble
        /// adds to the jaw shake.
        /// </summary>
        private sealed class HeadOv
        {
            internal float? jaw, upj, pitch, yaw, roll, eye, squint, tremble, thrust;
            internal float pitchAdd, yawAdd;
            internal bool calm;
            internal float w = 1f;
        }

        private sealed class Brain
        {
            /// <summary>
            /// Each bone name is built from the prefix p, so one Brain drives exactly one head's
            /// bones.
            /// </summary>
            private readonly string p, allHead, lowJaw, upJaw, neck, eyeName;
            private readonly System.Random rnd;
            private readonly bool twitchy;
            private float blinkIn, blink, jerkHold, left = 1f, jerkIn = 2f, flip = 1f;
            private Vector3 jerk;
            private string expr = "stare";

            /// <summary>
            /// This pool is used when speed is above 2.5. Its weights sum to 9.5, against 10.2 for
            /// Settled.
            /// </summary>
            private static readonly (string, float)[] Restless =
                {("hiss",3f),("snarl",3f),("stare",2f),("tilt",.5f),("chatter",.5f),("scan",.5f)};
            private static readonly (string, float)[] Settled =
                {("stare",3f),("scan",2f),("tilt",2f),("chatter",1.2f),("snarl",1.4f),("hiss",.6f)};
            /// <summary>
            /// The jerk springs are soft, so twitches ease in and out. The jaw springs are the
            /// stiffest, so jaw moves look snappy.
            /// </summary>
            private readonly Spr jy = new Spr(22f, 9f), jp = new Spr(22f, 9f), jr = new Spr(22f, 9f);
            private readonly Spr sJaw = new Spr(160f, 18f), sUpj = new Spr(120f, 16f);
            private readonly Spr sPitch = new Spr(70f, 12f), sRoll = new Spr(70f, 11f), sYaw = new Spr(60f, 12f);
            /// <summary>
            /// sSquint starts at 1 so the eyes are not squeezed on the first frame.
            /// </summary>
            private readonly Spr sEye = new Spr(90f, 12f), sSquint = new Spr(120f, 16f, 1f);
            private readonly Spr sEyeX = new Spr(80f, 13f);

            internal Brain(string p, int seed, bool twitchy)
            {
                this.p = p;
                allHead = p + "_all_head";
                lowJaw = p + "_low_jaw";
                upJaw = p + "_up_jav";
                neck = p + "_neck";
                eyeName = p + "_eye";
                // A fixed seed gives each head a repeatable sequence of expressions, blinks and
                // jerks. The first blink comes after 1 to 3 seconds.
                rnd = new System.Random(seed);
                this.twitchy = twitchy;
                blinkIn = 1f + R() * 2f;
            }

            private float R() => (float)rnd.NextDouble();

            /// <summary>
            /// These kicks change spring velocities only. The jaw kicks show only while the jaw
            /// springs are being stepped, that is, without an override of weight above 0.5. The
            /// pitch kick always applies.
            /// </summary>
            internal void Spit()
            {
                sJaw.v -= 1400f;
                sUpj.v += 500f;
                sPitch.v += 260f;
            }

            /// <summary>
            /// Weighted pick. For example, with Restless (total 9.5) and R()=0.5, pick is 4.75.
            /// Subtracting hiss's 3 leaves 1.75, and subtracting snarl's 3 reaches -1.25, so snarl
            /// is chosen.
            /// </summary>
            private void Choose(float speed)
            {
                var pool = speed > 2.5f ? Restless : Settled;
                float total = 0f;
                foreach (var w in pool) total += w.Item2;
                float pick = R() * total;
                foreach (var w in pool)
                {
                    pick -= w.Item2;
                    if (pick <= 0f) { expr = w.Item1; break; }
                }
                Expr e = Exprs[expr];
                // The expression is held for a random time between the expression's d0 and d1, 20%
                // shorter for twitchy heads. flip randomly mirrors the expression's roll.
                left = Mathf.Lerp(e.d0, e.d1, R()) * (twitchy ? 0.8f : 1f);
                flip = R() < 0.5f ? -1f : 1f;
            }

            internal void Update(WitherStorm ws, float dt, float t, float speed, float lookYaw, float lookPitch, HeadOv ov)
            {
                // cur is read before Choose can run, so a newly chosen expression takes effect on
                // the next update.
                Expr cur = Exprs[expr];
                if ((left -= dt) <= 0f) Choose(speed);
                if ((blinkIn -= dt) <= 0f)
                {
                    // A blink lasts 0.14 s, and during it the eye's vertical scale drops to 0.06.
                    blink = 0.14f;
                    // The gap until the next blink is drawn from 2.2 plus up to 3.4
                    // seconds.
                    blinkIn = 2.2f + R() * 3.4f;
                }
                blink = Mathf.Max(0f, blink - dt);
                // jerkIn counts down only after a hold has ended, so each gap of 2.5 to 5.9 s is
                // measured from the end of the previous 0.9 to 2.1 s hold.
                if (twitchy)
                {
                    if (jerkHold > 0f)
                    {
                        if ((jerkHold -= dt) <= 0f) jerk = Vector3.zero;
                    }
                    else if ((jerkIn -= dt) <= 0f)
                    {
                        // x feeds yaw (up to ±8), y feeds pitch (±3) and z feeds roll (±15),
                        // through the jy, jp and jr springs.
                        jerk = new Vector3((R() - 0.5f) * 16f, (R() - 0.5f) * 6f, (R() - 0.5f) * 30f);
                        jerkHold = 0.9f + R() * 1.2f;
                        jerkIn = 2.5f + R() * 3.4f;
                    }
                }
                bool calm = ov != null && ov.calm;
                float scanYaw = cur.scan > 0f && !calm ? 20f * Mathf.Sin(t * 1.6f) : 0f;
                // Chatter pulls the jaw by up to 9 with a fast rectified sine. A slow 1.5 sway is
                // phased by p.Length, so heads whose prefixes differ in length drift out of step.
                float jaw = cur.jaw + (cur.chatter > 0f ? -9f * Mathf.Abs(Mathf.Sin(t * 22f)) : 0f)
                    + Mathf.Sin(t * 2.2f + p.Length) * 1.5f;
                float upj = cur.upj;
                float pitch = (calm ? 0f : cur.pitch) + lookPitch;
                float roll = calm ? 0f : cur.roll * flip;
                // The clamp applies before yawAdd is added. For example, lookYaw 30 clamps to 25,
                // and a weighted yawAdd can still push past that limit.
                float yaw = Mathf.Clamp(lookYaw + scanYaw, -25f, 25f) + (ov != null ? ov.yawAdd * ov.w : 0f);
                float eye = cur.eye * (1f + 0.04f * Mathf.Sin(t * 3f));
                float squint = cur.squint;
                float eyeX = cur.scan > 0f ? Mathf.Sin(t * 1.6f + 0.4f) : 0f;
                float w = ov != null ? ov.w : 1f;
                if (ov != null)
                {
                    if (ov.jaw.HasValue) jaw = Mathf.Lerp(jaw, ov.jaw.Value, w);
                    if (ov.upj.HasValue) upj = Mathf.Lerp(upj, ov.upj.Value, w);
                    if (ov.pitch.HasValue) pitch = Mathf.Lerp(pitch, ov.pitch.Value, w);
                    if (ov.yaw.HasValue) yaw = Mathf.Lerp(yaw, ov.yaw.Value, w);
                    if (ov.roll.HasValue) roll = Mathf.Lerp(roll, ov.roll.Value, w);
                    if (ov.eye.HasValue) eye = Mathf.Lerp(eye, ov.eye.Value, w);
                    if (ov.squint.HasValue) squint = Mathf.Lerp(squint, ov.squint.Value, w);
                }
                float jawNow;
                // With a strong override, the jaw is pinned to its target and its velocity
                // cleared, so releasing the override resumes from that pose without a stored jump.
                // The upper jaw's position is pinned but its velocity is kept.
                if (ov != null && w > 0.5f)
                {
                    sJaw.x = jaw;
                    sJaw.v = 0f;
                    jawNow = jaw;
                    sUpj.x = upj;
                }
                else
                {
                    jawNow = sJaw.Step(jaw, dt);
                    upj = sUpj.Step(upj, dt);
                }
                float pitchNow = sPitch.Step(pitch, dt);
                float rollNow = sRoll.Step(roll, dt);
                float yawNow = sYaw.Step(yaw, dt);
                float eyeNow = sEye.Step(eye, dt);
                float squintNow = sSquint.Step(squint, dt);
                float eyeXNow = sEyeX.Step(eyeX, dt);
                // Expression and override tremble add together. For example, a tremble of 1 gives
                // an amplitude of 2.2, and the two sines at 47 and 31 can peak near 3.5.
                float shakeAmp = (cur.tremble + (ov?.tremble ?? 0f)) * 2.2f;
                float shake = shakeAmp != 0f
                    ? Mathf.Sin(t * 47f) * shakeAmp + Mathf.Sin(t * 31f + 1f) * shakeAmp * 0.6f
                    : 0f;
                float jerkYaw = jy.Step(jerk.x, dt);
                float jerkPitch = jp.Step(jerk.y, dt);
                float jerkRoll = jr.Step(jerk.z, dt);
                // pitchAdd and the jerks are added after the pose springs, so pitchAdd itself is
                // not smoothed.
                ws.Rot(allHead, pitchNow + jerkPitch + (ov != null ? ov.pitchAdd * w : 0f), yawNow + jerkYaw, rollNow + jerkRoll);
                // Without an override or thrust, the head's position is reset to zero each update.
                ws.Pos(allHead, 0f, 0f, ov?.thrust ?? 0f);
                ws.Rot(lowJaw, jawNow + shake, 0f, 0f);
                // The upper jaw moves against the lower jaw's shake, scaled by 0.3.
                ws.Rot(upJaw, upj - shake * 0.3f, 0f, 0f);
                // The neck follows a quarter of the smoothed head pitch plus its own slow sway.
                ws.Rot(neck, pitchNow * 0.25f + Mathf.Sin(t * 1.25f + p.Length) * 1.5f, 0f, 0f);
                float lid = blink > 0f ? 0.06f : 1f;
                ws.Pos(eyeName, eyeXNow, 0f, 0f);
                // The eye's x scale follows eye, and its y scale also takes squint and the blink
                // lid. z stays at 1.
                ws.Scl(eyeName, eyeNow, eyeNow * squintNow * lid, 1f);
            }
        }

        private sealed class SkullPart
        {
            public float[][] verts;
            public int[] tris;
        }
        private sealed class SkullFile
        {
            public SkullPart skull, flames;
            public float flamesAt;
            public int frames;
        }

        /// <summary>
        /// A short orange point light whose range scales with K. Its intensity falls linearly from
        /// 3 to 0 over 0.25 s, after which it destroys its own object.
        /// </summary>
        private sealed class BurstFlash : MonoBehaviour
        {
            private Light l;
            private float age;
            private void Start()
            {
                l = gameObject.AddComponent<Light>();
                l.type = LightType.Point;
                l.color = new Color(1f, 0.62f, 0.3f);
                l.range = 6f * K;
                l.intensity = 3f;
                l.shadows = LightShadows.None;
            }
            private void Update()
            {
                age += Time.deltaTime;
                if (l != null) l.intensity = 3f * Mathf.Clamp01(1f - age / 0.25f);
                if (age >= 0.25f) Destroy(gameObject);
            }
        }

        private sealed class Skull : MonoBehaviour
        {
            internal WitherStorm owner;
            internal Vector3 vel;
            internal Transform flames;
            internal float seed;
            private float age, nextSmoke;
            /// <summary>
            /// One buffer is shared by every skull, since Update calls run one at a time. Hits
            /// beyond eight in a single cast are not reported.
            /// </summary>
            private static readonly RaycastHit[] hits = new RaycastHit[8];

            private void Update()
            {
                float dt = Time.deltaTime;
                // Paused frames leave the skull where it is and do not age it.
                if (dt <= 0f) return;
                if (owner == null || owner.Dead || owner.pl == null)
                {
                    Destroy(gameObject);
                    return;
                }
                age += dt;
                Vector3 from = transform.position;
                Vector3 step = vel * dt;
                Vector3 to = from + step;
                // Three points along this frame's step, at one third, two thirds and the end, are
                // checked against SkullHitReach. The start point was already the end point checked
                // on the previous frame.
                for (int i = 1; i <= 3; i++)
                {
                    Vector3 at = Vector3.Lerp(from, to, i / 3f);
                    if (owner.FromClimber(at) <= SkullHitReach) { Burst(at, true); return; }
                }
                float lava = EndDimension.LavaY;
                // Only a downward crossing of the lava height counts, and the burst is placed on
                // the plane. For example, from.y=10, to.y=4 and lava=6 give t=4/6, which puts y at
                // 6.
                if (to.y <= lava && from.y > lava)
                {
                    Burst(Vector3.Lerp(from, to, (from.y - lava) / Mathf.Max(1e-05f, from.y - to.y)), false);
                    return;
                }
                float len = step.magnitude;
                float best = float.MaxValue;
                Vector3 hitAt = Vector3.zero;
                // The sphere's radius is 0.4 of SkullSize*K. It is cast along the normalized step
                // over the step's length against all layers, ignoring triggers.
                int n = Physics.SphereCastNonAlloc(from, SkullSize * K * 0.4f, step / Mathf.Max(1e-05f, len),
                    hits, len, -1, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < n; i++)
                {
                    Collider c = hits[i].collider;
                    // The player's cCon collider and any collider for which Of returns non-null
                    // are skipped, and only the nearest remaining hit is kept.
                    if (c == null || c == owner.pl.cCon || Of(c) != null || hits[i].distance >= best) continue;
                    best = hits[i].distance;
                    // A hit at distance 0 means the sphere already overlapped at its start, where
                    // Unity reports no useful point, so the start position is used instead.
                    hitAt = hits[i].distance > 0f ? hits[i].point : from;
                }
                if (best < float.MaxValue) { Burst(hitAt, false); return; }
                // A skull that hits nothing expires after 6 seconds without bursting.
                if (age > 6f) { Destroy(gameObject); return; }
                transform.position = to;
                transform.rotation = Quaternion.LookRotation(vel);
                FireFrame();
                if (flames != null)
                {
                    // Perlin noise, offset by seed so skulls differ, flickers the flames. Width
                    // varies between about 0.9 and 1.1, and length between about 0.75 and 1.3.
                    float len2 = Mathf.PerlinNoise(seed, age * 9f);
                    float wide = Mathf.PerlinNoise(seed + 31f, age * 7f);
                    flames.localScale = new Vector3(0.9f + 0.2f * wide, 0.9f + 0.2f * wide, 0.75f + 0.55f * len2);
                }
                // A smoke puff is emitted at most every 0.06 s, at the previous position, with a
                // random count of 8 to 12.
                if (age >= nextSmoke && FlintSteel.Smoke != null && FlintSteel.Smoke.Length != 0)
                {
                    nextSmoke = age + 0.06f;
                    MCParticles.Sprite(FlintSteel.Smoke, from, Vector3.zero, 0f, 0.9f, UnityEngine.Random.Range(8, 13),
                        0.28f, new Color(0.12f, 0.12f, 0.14f, 0.85f));
                }
            }

            private void Burst(Vector3 at, bool direct)
            {
                // direct is true only for the proximity check against the climber. Lava and
                // collider hits pass false.
                owner.SkullBurst(at, direct);
                Destroy(gameObject);
            }
        }

        private sealed class Eye
        {
            internal Bone bone;
            internal GameObject root;
            internal Transform pupil;
            internal float size, texel, cx, cy, front;
            internal Vector2 at, vel;
        }

        private sealed class Arrival
        {
            public ENT_Player pl;

            internal IEnumerator Play()
            {
                // Preloading runs as a separate coroutine on the plugin, alongside this sequence.
                Plugin.Instance.StartCoroutine(Preload());
                Datamosh.Trigger(1.4f, null);
                yield return SceneClock.Wait(0.4f);
                // The sequence stops quietly if the player is gone or dead after the opening wait.
                if (pl == null || pl.dead) yield break;
                if (!EndDimension.Inside)
                {
                    EndDimension.Enter(pl);
                    yield return null;
                    // After entering the dimension, two frames pass before the arena is raised.
                    yield return null;
                }
                // C# does not allow a yield inside a try with a catch, so only the call is
                // wrapped. A failure is logged, and the ArenaUp check below then ends the
                // sequence.
                try
                {
                    EndDimension.RaiseArena();
                }
                catch (Exception x) { Plugin.Log.LogError("[storm] the arena: " + x); }
                if (!EndDimension.ArenaUp) yield break;
                yield return SceneClock.Wait(2.2f);
                Vector3 top = EndDimension.TopCentre;
                Vector3 away = pl.transform.position - top;
                away.y = 0f;
                // The storm appears on the far side of the centre from the player. For example, a
                // player at top+(10,0,0) gives dir (-1,0,0) and a spawn point 6K units the other
                // way, raised by HoverY*K. Within 1 unit of the centre, the fallback direction is
                // forward.
                Vector3 dir = away.sqrMagnitude > 1f ? -away.normalized : Vector3.forward;
                Spawn(pl, top, top + dir * (6f * K) + Vector3.up * (HoverY * K));
            }
        }

        private struct CubeBox { internal Vector3 c, h; internal Quaternion q, qi; internal float r2; }
        internal struct FaceRec { internal Vector3 p0, p1, p2, p3; internal Vector2 t0, t1, t2, t3; internal int sub, nS, nT; internal bool front; }

        private struct Key
        {
            internal float t, v;
            internal int e;
        }

        private struct Texel { internal Bone b; internal int v0; internal Vector3 c; internal float order; }
    }
}
