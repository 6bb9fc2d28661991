using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace HerobrineNotRemoved
{
    /// <summary>
    /// The core of the Wither Storm: its state, its life cycle (spawn, Awake, Update, OnDestroy),
    /// the attacks it knows, the turned storm's steps, its skulls and the wither they leave, its
    /// sky and its sparks. Its positions are in blocks from G, the arena's middle; W turns them
    /// into the world.
    /// </summary>
    public partial class WitherStorm : MonoBehaviour
    {
        // --- Fixed numbers ---

        /// <summary>World units in a block.</summary>
        internal const float K = 1.25f;
        /// <summary>World units in a pixel of its model.</summary>
        internal const float U = K / 16f;
        /// <summary>The point of the model it leans and turns about, in model pixels.</summary>
        static readonly Vector3 Pivot = new Vector3(0f, 28f, 0f);
        internal const float MaxLife = 220f;
        const float HoverY = 2.2f;          // its hovering height over the arena, in blocks
        const float HoverDist = 5.5f;       // how far from the climber its attacks end
        const float SkullSize = 1f;         // a skull's size
        const float SkullSpeed = 12f;       // a skull's speed in blocks a second
        const float SkullHitReach = 0.5f;   // a skull bursts this near the climber
        const float BiteReach = 1.6f, BiteSideReach = 1.3f, NipReach = 0.9f;
        const float SlamHarm = 8f, SlamReach = 2.2f;
        static readonly float[] SlamHarm3 = { 4f, 5f, 7f };
        static readonly float[] SlamReach3 = { 1.8f, 2f, 2.6f };
        const float BeamWait = 2.6f;        // the beam's clock waits here while the climber is pulled in
        const float BeamBite = 4.2f;        // and bites here
        const float HoldMax = 48f;          // fastest it moves a held climber, world units a second
        const float HoldGain = 6f;          // how hard a held climber is drawn to the point
        const float SkyOut = 10f;           // a thrown climber's upward speed, blocks a second
        const float VelScale = 175f;        // the climber's velocity is world speed over this
        const string BarName = "Wither Storm";
        const string ShoutLine = "lorlador_storm_shout";
        internal static readonly float[] SearchT = { 0f, 0.35f, 0.7f, 1.1f, 1.45f, 1.95f, 2.3f, 2.65f, 3f };
        static readonly float[] RingV = { 0f, 0.08f, 0.8f, 1f };
        static readonly float[] RingA = { 0.35f, 1f, 1f, 0.15f };
        static readonly Color SkinTint = new Color(0.92f, 0.88f, 1f, 1f);
        static readonly Color IrisRed = new Color(0.86f, 0.08f, 0.08f, 1f);
        static readonly Color PupilYellow = new Color(1f, 0.85f, 0.2f, 1f);
        static readonly Color Ember = new Color(0.95f, 0.45f, 0.15f, 0.9f);
        static readonly Color Ash = new Color(0.25f, 0.22f, 0.28f, 0.9f);
        /// <summary>Face normals of the model's cubes: east, west, up, down, south, north.</summary>
        static readonly Vector3[] FaceNormal =
        {
            new Vector3(1, 0, 0), new Vector3(-1, 0, 0), new Vector3(0, 1, 0),
            new Vector3(0, -1, 0), new Vector3(0, 0, 1), new Vector3(0, 0, -1),
        };
        /// <summary>Which corner's uv each corner takes, for face rotations of 0, 90, 180 and 270.</summary>
        static readonly int[][] UvOrder =
        {
            new[] { 0, 1, 2, 3 }, new[] { 2, 0, 3, 1 }, new[] { 3, 2, 1, 0 }, new[] { 1, 3, 0, 2 },
        };
        static readonly string[] Slots =
        {
            "hum", "idle", "tentacle", "wings", "growl", "roar", "scream", "bite", "slam", "consume", "fling",
            "beam_charge", "beam_on", "beam_loop", "beam_off", "stun", "hurt", "death", "spawn", "shoot",
            "explode", "zap", "unableToAffect",
        };
        /// <summary>Sounds that stay where they were made instead of following it.</summary>
        static readonly HashSet<string> Placed = new HashSet<string> { "slam", "fling", "explode", "unableToAffect" };
        static readonly Dictionary<string, Expr> Exprs = new Dictionary<string, Expr>
        {
            ["stare"] = new Expr { jaw = -4f, upj = 2f, eye = 1f, squint = 0.9f, d0 = 2f, d1 = 4f },
            ["hiss"] = new Expr { jaw = -28f, upj = 10f, pitch = 6f, eye = 1.1f, tremble = 0.6f, squint = 0.7f, d0 = 0.8f, d1 = 1.6f },
            ["snarl"] = new Expr { jaw = -14f, upj = 6f, pitch = -4f, roll = 6f, eye = 1.05f, tremble = 0.3f, squint = 0.6f, d0 = 1f, d1 = 2f },
            ["tilt"] = new Expr { jaw = -3f, upj = 1f, pitch = 2f, roll = 18f, eye = 1f, d0 = 1.2f, d1 = 2.4f },
            ["chatter"] = new Expr { jaw = -6f, upj = 3f, chatter = 1f, eye = 1f, d0 = 0.8f, d1 = 1.5f },
            ["scan"] = new Expr { jaw = -5f, upj = 2f, scan = 1f, eye = 1f, d0 = 2f, d1 = 3.5f },
        };
        static readonly AccessTools.FieldRef<ENT_Player, Vector3> Vel = AccessTools.FieldRefAccess<ENT_Player, Vector3>("vel");

        internal static string Dir => Path.Combine(Plugin.AssetDir, "miner", "wither_storm");

        /// <summary>The storm in play, if any.</summary>
        internal static WitherStorm Current;
        /// <summary>Ticks of wither left on the climber from its skulls.</summary>
        internal static int WitherNow;
        static float witherClock;

        /// <summary>The storm built from the husk with Lorlador's command block in it turns.</summary>
        static bool LorladorTurns => LorladorOp.Swapped;

        // --- What is loaded once ---

        static readonly Dictionary<string, AudioClip[]> sounds = new Dictionary<string, AudioClip[]>();
        static AudioClip musicClip;
        static bool soundsLoaded, clipsLoading;
        static WSModelData modelData;
        static Texture2D[] modelTex;
        static Texture2D skyTex, barBack, barFill, beamTex, whiteTex;
        static Material skullMat, fireMat, debrisMat;
        static Texture2D[] fireFrames;
        static int fireFrame;
        static Mesh skullMesh, flamesMesh, cubeMesh;
        static float flamesAt;
        static bool loggedEmission, skullsMissingLogged;
        static readonly List<Vector2> scrollUv = new List<Vector2>();
        static readonly Dictionary<string, Key[]> kfCache = new Dictionary<string, Key[]>();
        static readonly Dictionary<Texture, Texture2D> redOf = new Dictionary<Texture, Texture2D>();

        // --- Where it is ---

        internal ENT_Player pl;
        Vector3 G;                          // the arena's middle, in the world
        Vector3 pos, vel, acc;              // blocks, blocks a second, from G
        Vector3 player, lastPlayer;         // the climber's feet, in blocks from G
        bool hadPlayer;
        float yaw, clock;
        Vector3 anchor;
        bool anchored, haveGoal, pausing;
        float goalAng, goalR, goalY, holdUntil, awayFor, stroke;
        Transform lean, model;
        Bone[] bones;
        Sway[] sways;
        Brain mainBrain, sideBrain;

        // --- What it is doing ---

        AtkState attack;
        float attackT, nextAttack;
        string lastAttack;
        Vector3 carryOff, carryVel;
        internal bool Dead;
        internal bool turning, tame;
        bool lorladorHere;
        bool holding, beamCaught, beamGo, thrown;
        float caughtAt;
        Vector3 goFrom, heldGoal;
        bool heldGoalSet;
        float flash, hurtTint;
        bool tinted, flashed;
        float nextHurtSound, deathT;
        bool stunPending, stunSoon;
        int dissolved, texelised;
        bool texelsReady;
        string profDid;

        // --- Its looks and its sounds ---

        GameObject beamRoot, skyGo;
        Mesh outerMesh, innerMesh;
        Material outerMat, innerMat, moteMat;
        Light endLight, eyeLight;
        AudioSource beamLoop, humLoop, musicSrc;
        float musicLevel, motesT;
        float barFrom, barTo, barSetAt;
        bool redBeam, beamRed, lorladorEyes, woundsRed;
        float nextArcs, nextFlick, nextIdle, nextWings;
        Func<Vector3> beamAt, faceAt, headAt, pupilAt, preyFn;

        // --- The turned storm ---

        Herobrine prey;
        bool devoured;
        float searchYaw0, searchTwist;
        Vector3 tameSpot, tameOut;

        internal float LifeFraction => Mathf.Clamp01(life / MaxLife);
        /// <summary>The eye its beam comes from and fireballs are thrown at.</summary>
        internal Vector3 EyePoint => EyeWorld();
        /// <summary>Where a seized Herobrine is drawn: into its main mouth.</summary>
        internal Vector3 MouthAt => MouthMain(-22f);
        /// <summary>Lorlador's block has begun to spark in it.</summary>
        internal bool ZapStarted => zapAt >= 0f;

        Vector3 W(Vector3 p) => G + p * K;
        Vector3 ClimberCentre => pl != null && pl.cCon != null ? pl.cCon.bounds.center
            : pl != null ? pl.transform.position + Vector3.up : W(player) + Vector3.up;
        Vector3 ClimberHead => pl != null && pl.cam != null ? pl.cam.transform.position : ClimberCentre + Vector3.up * 0.6f;
        /// <summary>The turned storm's prey: the Herobrine it means to take, or the climber while there is none.</summary>
        Vector3 PreyPoint => prey != null ? prey.BodyCentre : ClimberHead;
        Func<Vector3> PreyFn => preyFn ?? (preyFn = () => PreyPoint);

        // --- Coming into the world ---

        /// <summary>
        /// A storm facing the climber, its middle the arena's, at a point in the world. Needs
        /// its model (model.json and the tex pictures in Dir); without it there is no storm.
        /// </summary>
        static WitherStorm Spawn(ENT_Player pl, Vector3 ground, Vector3 at)
        {
            if (Current != null) { Plugin.Log.LogInfo("[storm] one is here already"); return null; }
            WSModelData d;
            try { d = ModelData(); }
            catch (Exception e) { Plugin.Log.LogWarning("[storm] no model (" + e.Message + "): no storm"); return null; }
            if (d == null || d.groups == null || d.cubes == null) { Plugin.Log.LogWarning("[storm] the model is empty: no storm"); return null; }
            var tex = ModelTextures(d);
            var go = new GameObject("WitherStorm");
            if (EndDimension.Root != null) go.transform.SetParent(EndDimension.Root, true);
            go.transform.position = at;
            var ws = go.AddComponent<WitherStorm>();
            ws.pl = pl;
            ws.G = ground;
            ws.pos = (at - ground) / K;
            ws.player = pl != null ? (pl.transform.position - ground) / K : Vector3.zero;
            Vector3 to = ws.player - ws.pos;
            ws.yaw = new Vector2(to.x, to.z).sqrMagnitude > 1e-4f ? Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg : 0f;
            go.transform.rotation = Quaternion.Euler(0f, ws.yaw, 0f);
            try
            {
                ws.BuildModel(d, tex);
                ws.BuildSways();
                ws.BuildChains();
                ws.BuildBeam();
                ws.LoadBar();
                ws.RaiseSky();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[storm] building it: " + e);
                Destroy(go);
                return null;
            }
            ws.StartCoroutine(ws.LoadSounds());
            Plugin.Log.LogInfo($"[storm] here at {at}: {ws.bones.Length} parts, {ws.colliders.Count} boxes, {ws.chains.Count} tentacles");
            return ws;
        }

        void Awake()
        {
            Current = this;
            mainBrain = new Brain("main", 7, false);
            sideBrain = new Brain("side", 13, true);
            nextIdle = 3f;
            nextWings = 2f;
        }

        void OnDestroy()
        {
            if (Current == this) Current = null;
            WitherNow = 0;
            DropSky();
            foreach (var d in debris) if (d.t != null) Destroy(d.t.gameObject);
            debris.Clear();
            if (prey != null && !devoured) prey.StormLoose();
        }

        /// <summary>The turned storm's own things: its sounds, Lorlador's eyes, and his line if he is here.</summary>
        IEnumerator LoadTurned()
        {
            yield return LoadClips();
            BuildEyes();
            if (lorladorHere) yield return VoiceLines.Preload(ShoutLine);
            Plugin.Log.LogInfo($"[storm] turned: ready ({eyes.Count} eyes)");
        }

        // --- Every frame ---

        void Update()
        {
            float dt = Mathf.Min(Time.deltaTime, 0.1f);
            if (dt <= 0f || bones == null || RhoScene.Frozen) return;
            var sw = Stopwatch.StartNew();
            clock += dt;
            if (pl == null || pl != ENT_Player.playerObject) pl = ENT_Player.playerObject;
            if (pl != null) player = (pl.transform.position - G) / K;
            TickWither(dt);
            if (Dead)
            {
                Dying(dt);
                PoseFrame(null, dt, 0f);
                return;
            }
            if (stunPending)
            {
                stunPending = false;
                if (CanStun) StunNow();
            }
            if (!tame) TrackAway(dt);
            Think();
            Frame A = attack != null ? StepAttack(dt) : null;
            float speed = Move(A, dt);
            Face(A, dt);
            PoseFrame(A, dt, speed);
            BeamUpdate(A, dt, clock);
            TurnTick(dt);
            Tint(dt);
            if (awake && attack == null && !turning && !tame) WingSpit();
            Sounds(speed);
            TickMusic(dt);
            SkullFire();
            double ms = sw.Elapsed.TotalMilliseconds;
            if (ms > 8.0 && profAt[0] <= clock)
            {
                profAt[0] = clock + 2f;
                Plugin.Log.LogInfo($"[storm] slow frame: {ms:0.0} ms ({attack?.def.name ?? "flying"}{(profDid != null ? ", " + profDid : "")})");
            }
            profDid = null;
        }

        /// <summary>Runs the attack's clock, fires its events, and returns its pose; ends it when its time is up.</summary>
        Frame StepAttack(float dt)
        {
            var a = attack;
            float t = a.def == Beam ? BeamClock(attackT, dt) : attackT + dt;
            attackT = t;
            var ev = a.def.events;
            while (ev != null && a.fired < ev.Length && ev[a.fired].Item1 <= t)
            {
                string kind = ev[a.fired].Item2;
                a.fired++;
                OnEvent(kind);
                // An event may have started another attack (a stun), or ended this one.
                if (attack != a) return attack != null ? attack.def.run(attackT, dt, attack) : null;
            }
            Frame f = a.def.run(t, dt, a);
            if (t >= a.def.dur) EndAttack();
            return f;
        }

        /// <summary>Where it goes: the attack places it; otherwise it flies its own way. Returns its speed.</summary>
        float Move(Frame A, float dt)
        {
            Vector3 before = vel;
            if (tame)
            {
                vel = Vector3.Lerp(vel, TameVelocity(clock), 1f - Mathf.Exp(-dt * 3f));
                pos += vel * dt;
            }
            else if (A != null)
            {
                // The motion it had when the attack began runs on and dies away, so an attack
                // does not start with a jolt.
                carryOff += carryVel * dt;
                carryVel *= Mathf.Exp(-dt / 0.25f);
                Vector3 goal = A.root + carryOff * Mathf.Clamp01(1f - attackT / 0.6f);
                vel = (goal - pos) / dt;
                pos = goal;
            }
            else
            {
                // After an attack it eases back into its flight for a moment.
                stroke = Mathf.Max(0f, stroke - dt);
                Vector3 want = DesiredVelocity(clock);
                vel = Vector3.Lerp(vel, want, 1f - Mathf.Exp(-dt * (stroke > 0f ? 1.5f : 3f)));
                pos += vel * dt;
            }
            acc = (vel - before) / dt;
            transform.position = W(pos);
            velHist.Add((clock, vel));
            while (velHist.Count > 0 && velHist[0].t < clock - 1f) velHist.RemoveAt(0);
            return vel.magnitude;
        }

        /// <summary>Turns its body toward what it faces: a set point, else the climber, plus the attack's offset.</summary>
        void Face(Frame A, float dt)
        {
            Vector3 at = faceAt != null ? faceAt() : W(player);
            Vector3 d = at - transform.position;
            float want = new Vector2(d.x, d.z).sqrMagnitude > 1e-4f ? Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg : yaw;
            if (A != null) want += A.faceOff;
            float rate = A != null ? 140f : 70f;
            yaw = Mathf.MoveTowardsAngle(yaw, Mathf.LerpAngle(yaw, want, 1f - Mathf.Exp(-dt * 4f)), rate * dt);
            transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        }

        /// <summary>The pose for this frame: the lean, the legs and arm, both heads, the tentacles and the sways.</summary>
        void PoseFrame(Frame A, float dt, float speed)
        {
            if (bones == null || lean == null) return;
            PoseReset();
            float t = clock;
            // In flight it leans into its motion and rocks a little; an attack sets its own lean.
            Vector3 local = Quaternion.Euler(0f, -yaw, 0f) * vel;
            float pitch = A != null ? A.pitch : Mathf.Clamp(local.z * 4f, -12f, 12f) + Mathf.Sin(t * 0.9f) * 2f;
            float roll = A != null ? A.roll : Mathf.Clamp(-local.x * 5f, -12f, 12f) + Mathf.Sin(t * 0.7f) * 1.5f;
            float twist = (A != null ? A.twist : 0f) + searchTwist;
            if (Dead) { pitch = 0f; roll = 0f; twist = 0f; }
            lean.localRotation = RotZYX(lPitch.Step(pitch, dt), lTwist.Step(twist, dt), lRoll.Step(roll, dt));

            // The legs hang and swing with the flight unless the attack holds them.
            float legsX = A != null && A.legs ? A.legsX * A.legsW : -local.z * 6f + Mathf.Sin(t * 1.3f) * 4f;
            Rot("leg_right", legR.Step(legsX + Mathf.Sin(t * 1.7f) * 2f, dt), 0f, legRz.Step(Mathf.Clamp(local.x * 3f, -10f, 10f), dt));
            Rot("leg_left", legL.Step(legsX - Mathf.Sin(t * 1.5f) * 2f, dt), 0f, legLz.Step(Mathf.Clamp(local.x * 3f, -10f, 10f), dt));
            float armX = A != null && A.arm ? A.armX * A.armW : Mathf.Sin(t * 1.1f) * 6f;
            float armZ = A != null && A.arm ? A.armZ * A.armW : 0f;
            Rot("arm_left", armS.Step(armX, dt), 0f, armZS.Step(armZ, dt));

            // Each head looks where it is told, or at the climber.
            Vector3 look = headAt != null ? headAt()
                : A != null && attack != null && attack.def.lookH >= 0f ? W(player) + Vector3.up * (attack.def.lookH * K)
                : ClimberHead;
            float lookYaw = Mathf.Clamp(-Mathf.DeltaAngle(yaw, YawTo(look)), -60f, 60f);
            float lookPitch = Mathf.Clamp(ElevationTo(look), -50f, 50f);
            HeadOv calmOv = tame || Dead ? new HeadOv { calm = true, w = 0.3f } : null;
            mainBrain.Update(this, dt, t, speed, lookYaw, lookPitch, A?.main ?? calmOv);
            sideBrain.Update(this, dt, t, speed, lookYaw * 0.7f, lookPitch, A?.side ?? calmOv);

            float flare = A != null && A.flare.HasValue ? A.flare.Value : 0.3f + 0.2f * Mathf.Sin(t * 0.6f);
            float curl = A != null && A.curl.HasValue ? A.curl.Value : 0f;
            Tentacles(t, flare, curl, new Vector3(0f, A != null ? A.impulseY : 0f, 0f));
            Sways(dt);
            PoseApply();
        }

        // --- Now and then while it flies ---

        /// <summary>A skull from the side head now and then while it circles.</summary>
        void WingSpit()
        {
            if (clock < nextWingSpit) return;
            nextWingSpit = clock + UnityEngine.Random.Range(6f, 11f);
            if (pl == null || pl.dead || UnityEngine.Random.value > 0.45f) return;
            SpitSkull(MouthSide);
        }

        // --- Its skulls ---

        /// <summary>A burning skull from a mouth toward where the climber will be.</summary>
        void SpitSkull(Vector3 at)
        {
            if (pl == null || pl.dead) return;
            var go = new GameObject("storm_skull");
            go.transform.position = at;
            if (EndDimension.Root != null) go.transform.SetParent(EndDimension.Root, true);
            var flames = DressSkull(go.transform);
            if (flames == null)
            {
                if (!skullsMissingLogged) { skullsMissingLogged = true; Plugin.Log.LogWarning("[storm] no skull art: it spits nothing"); }
                Destroy(go);
                return;
            }
            Vector3 aim = ClimberCentre;
            float flight = Vector3.Distance(at, aim) / (SkullSpeed * K);
            // It leads the climber by half of where they are going.
            if (pl.cCon != null) aim += pl.cCon.velocity * (flight * 0.5f);
            Vector3 dir = aim - at;
            dir = dir.sqrMagnitude > 1e-6f ? dir.normalized : transform.forward;
            var s = go.AddComponent<Skull>();
            s.owner = this;
            s.flames = flames;
            s.seed = UnityEngine.Random.value * 100f;
            s.vel = dir * (SkullSpeed * K);
            go.transform.rotation = Quaternion.LookRotation(dir);
            // The head it came from recoils.
            bool side = Vector3.Distance(at, MouthSide) < Vector3.Distance(at, MouthMain());
            (side ? sideBrain : mainBrain).Spit();
            Play("shoot", at, 1f, UnityEngine.Random.Range(0.9f, 1.1f));
        }

        /// <summary>A skull bursts: light, smoke and a blast; on the climber it withers them.</summary>
        internal void SkullBurst(Vector3 at, bool direct)
        {
            var fl = new GameObject("storm_skull_flash");
            fl.transform.position = at;
            fl.AddComponent<BurstFlash>();
            SlamFx(at);
            Play("explode", at, 1f, UnityEngine.Random.Range(0.9f, 1.1f));
            float gap = FromClimber(at);
            if (!direct && gap > 1.5f) return;
            float harm = direct ? 5f : 5f * (1f - gap / 1.5f);
            if (harm <= 0.25f || !HurtClimber(harm, at, 0.6f, false)) return;
            // The wither: ten seconds of it, more for a direct hit; a point of harm every 40 ticks.
            int wither = direct ? 200 : 100;
            if (wither > WitherNow) WitherNow = wither;
            Plugin.Log.LogInfo($"[storm] a skull {(direct ? "struck" : "burst by")} them: wither for {WitherNow / 20} s");
        }

        /// <summary>The wither the skulls leave: one point of harm every 40 ticks while it lasts.</summary>
        void TickWither(float dt)
        {
            if (WitherNow <= 0) { witherClock = 0f; return; }
            if (pl == null || pl.dead) { WitherNow = 0; return; }
            witherClock += dt * 20f;
            while (witherClock >= 1f && WitherNow > 0)
            {
                witherClock -= 1f;
                if (WitherNow % 40 == 0)
                {
                    try
                    {
                        pl.Damage(new Damageable.DamageInfo
                        {
                            amount = pl.maxHealth / 20f, type = "wither", tags = new List<string>(),
                            position = ClimberCentre, direction = Vector3.down, sourceObject = gameObject, intensity = 0.1f,
                        });
                    }
                    catch (Exception e) { Plugin.Log.LogWarning("[storm] wither: " + e.Message); }
                }
                WitherNow--;
            }
        }

        /// <summary>The wither effect's square, drawn at the right while it lasts.</summary>
        void DrawEffectsHud()
        {
            if (WitherNow <= 0 || MinerInvUI.AnyOpen) return;
            int gs = 1;
            while (Screen.width / (gs + 1) >= 320 && Screen.height / (gs + 1) >= 240) gs++;
            float bs = Mathf.Max(1, gs - 1) * 0.8f;
            var was = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(bs, bs, 1f));
            try { MCEffects.DrawHud(Mathf.Floor(Screen.width / bs) - 4f, 30f); }
            finally { GUI.matrix = was; }
        }

        // --- Its colliders, its eyes, its sky ---

        /// <summary>Whether its body pushes the climber; its tentacles stay to be struck.</summary>
        void SetSolid(bool on)
        {
            bodySolid = on;
            foreach (var c in bodyColliders)
                if (c != null) c.enabled = on && !Dead;
        }

        /// <summary>A glowing material for Lorlador's eyes in it: its picture lit by itself.</summary>
        static Material GlowEyeMat(Texture2D tex, string name, float glow)
        {
            var basis = MCItems.WorldMat != null ? MCItems.WorldMat : new Material(Shader.Find("Standard"));
            var m = new Material(basis) { name = name, mainTexture = tex };
            m.mainTextureScale = Vector2.one;
            m.mainTextureOffset = Vector2.zero;
            if (m.HasProperty("_Color")) m.color = new Color(glow, glow, glow, 1f);
            if (m.HasProperty("_Emission")) m.SetTexture("_Emission", tex);
            return m;
        }

        /// <summary>The storm's own sky over the arena, while it lasts.</summary>
        void RaiseSky()
        {
            if (skyTex == null || skyGo != null) return;
            skyGo = GameObject.CreatePrimitive(PrimitiveType.Quad);
            var c = skyGo.GetComponent<Collider>();
            if (c != null) Destroy(c);
            skyGo.name = "storm_sky";
            if (EndDimension.Root != null) skyGo.transform.SetParent(EndDimension.Root, true);
            skyGo.transform.position = G + Vector3.up * (40f * K);
            // A quad shows toward -z; turned so it shows to those below.
            skyGo.transform.rotation = Quaternion.Euler(-90f, 0f, 0f);
            skyGo.transform.localScale = new Vector3(120f * K, 120f * K, 1f);
            skyGo.GetComponent<Renderer>().sharedMaterial = Unlit(skyTex, new Color(1f, 1f, 1f, 0.85f));
        }

        /// <summary>Takes its sky away.</summary>
        void DropSky()
        {
            if (skyGo != null) Destroy(skyGo);
            skyGo = null;
        }

        // --- Sparks and smoke about its body ---

        /// <summary>A point somewhere in its body.</summary>
        Vector3 BodyPoint()
        {
            for (int tries = 0; tries < 4 && colliders.Count > 0; tries++)
            {
                var c = colliders[UnityEngine.Random.Range(0, colliders.Count)];
                if (c == null || !c.gameObject.activeInHierarchy) continue;
                Vector3 p = c.center + Vector3.Scale(c.size, new Vector3(UnityEngine.Random.value - 0.5f, UnityEngine.Random.value - 0.5f, UnityEngine.Random.value - 0.5f));
                return c.transform.TransformPoint(p);
            }
            return transform.position + Vector3.up * (1.8f * K) + UnityEngine.Random.insideUnitSphere * K;
        }

        /// <summary>A few jagged arcs between points of its body, each gone after life seconds.</summary>
        void Arcs(int n, float life, bool hot)
        {
            for (int i = 0; i < n; i++)
            {
                int k = arcs.FindIndex(a => a != null && !a.enabled);
                if (k < 0)
                {
                    var go = new GameObject("storm_arc");
                    go.transform.SetParent(transform, false);
                    var lr = go.AddComponent<LineRenderer>();
                    lr.useWorldSpace = true;
                    lr.positionCount = 6;
                    if (whiteTex == null) { whiteTex = new Texture2D(1, 1); whiteTex.SetPixel(0, 0, Color.white); whiteTex.Apply(false); }
                    lr.sharedMaterial = Unlit(whiteTex, Color.white);
                    arcs.Add(lr);
                    arcUntil.Add(0f);
                    k = arcs.Count - 1;
                }
                var arc = arcs[k];
                Color col = hot ? (UnityEngine.Random.value < 0.5f ? new Color(1f, 0.95f, 0.5f) : new Color(1f, 0.3f, 0.15f)) : new Color(0.75f, 0.5f, 1f);
                arc.startColor = arc.endColor = col;
                arc.startWidth = 0.06f * K;
                arc.endWidth = 0.02f * K;
                arc.enabled = true;
                arcUntil[k] = Time.time + life;
                JitterArc(arc, BodyPoint(), BodyPoint());
            }
        }

        static void JitterArc(LineRenderer arc, Vector3 a, Vector3 b)
        {
            int n = arc.positionCount;
            float len = Vector3.Distance(a, b);
            for (int i = 0; i < n; i++)
            {
                float u = n > 1 ? (float)i / (n - 1) : 0f;
                // The ends stay put; the middle points wander by up to a fifth of the length.
                float j = i == 0 || i == n - 1 ? 0f : len * 0.2f;
                arc.SetPosition(i, Vector3.Lerp(a, b, u) + UnityEngine.Random.insideUnitSphere * j);
            }
        }

        /// <summary>Arcs past their time go out; the rest crackle into new shapes.</summary>
        void TickArcs()
        {
            for (int i = 0; i < arcs.Count; i++)
            {
                var arc = arcs[i];
                if (arc == null || !arc.enabled) continue;
                if (Time.time >= arcUntil[i] || Dead) { arc.enabled = false; continue; }
                JitterArc(arc, arc.GetPosition(0), arc.GetPosition(arc.positionCount - 1));
            }
        }

        /// <summary>Puffs of smoke off its body.</summary>
        void Smoke(int n, float size)
        {
            if (FlintSteel.Smoke == null || FlintSteel.Smoke.Length == 0) return;
            for (int i = 0; i < n; i++)
                MCParticles.Sprite(FlintSteel.Smoke, BodyPoint(), Vector3.up * 0.04f + UnityEngine.Random.insideUnitSphere * 0.02f,
                    -0.05f, 0.9f, UnityEngine.Random.Range(14, 24), size, Ash);
        }

        /// <summary>A burst of sprites at a point, for the console's storm as it comes.</summary>
        static void Puff(Sprite[] frames, Vector3 at, Color tint)
        {
            if (frames == null || frames.Length == 0) return;
            for (int i = 0; i < 24; i++)
                MCParticles.Sprite(frames, at + UnityEngine.Random.insideUnitSphere * (1.2f * K),
                    UnityEngine.Random.insideUnitSphere * 0.08f + Vector3.up * 0.03f, -0.02f, 0.9f,
                    UnityEngine.Random.Range(12, 26), 0.5f, tint);
        }

        /// <summary>A sound played at a point with no storm to carry it.</summary>
        static void PlayLoose(string slot, Vector3 at, float vol, float pitch)
        {
            if (!sounds.TryGetValue(slot, out var a) || a.Length == 0) return;
            var c = a[UnityEngine.Random.Range(0, a.Length)];
            if (c == null) return;
            var go = new GameObject("storm_sound_" + slot);
            go.transform.position = at;
            var s = go.AddComponent<AudioSource>();
            s.clip = c;
            s.volume = vol * 0.5f;
            s.spatialBlend = 1f;
            s.minDistance = 8f;
            s.maxDistance = 48f;
            s.pitch = pitch;
            if (AudioManager.instance != null) s.outputAudioMixerGroup = AudioManager.instance.gameMixer;
            s.Play();
            Destroy(go, c.length / Mathf.Max(0.1f, pitch) + 0.1f);
        }

        // --- The turned storm ---

        /// <summary>The Herobrine the turned storm takes: the one up round the arena, else any in a rage.</summary>
        static Herobrine FindPrey()
        {
            var h = HerobrineManager.All.Find(x => x != null && x.Seizable);
            return h != null ? h : HerobrineManager.All.Find(x => x != null && x.rage);
        }

        /// <summary>
        /// What comes after an attack when the storm is Lorlador's: it rises, is zapped, looks for
        /// him, beams him, is stunned by his fireball, and takes him. Returns whether it chose.
        /// </summary>
        bool TurnNext(Atk did)
        {
            if (tame) { nextAttack = 1e6f; return true; }
            if (!turning)
            {
                // Lorlador, there himself, shouts at it as it wakes.
                if (did == Emerge && lorladorHere && pl != null)
                    VoiceLines.Say("lorlador", new VoiceLines.Line { clip = ShoutLine, subtitles = new List<VoiceLines.Subtitle>() }, pl.transform);
                return false;
            }
            nextAttack = 1e6f;
            if (did == Emerge) { StartAttack("zap"); return true; }
            if (did == Zap) { StartAttack("regard"); return true; }
            if (did == Regard)
            {
                if (prey == null) prey = FindPrey();
                if (prey != null) StartAttack("beamH");
                else Plugin.Log.LogInfo("[storm] turned: no Herobrine to take - it waits");
                return true;
            }
            if (did == BeamH)
            {
                // His fireball never came: it is struck still all the same.
                stunSoon = true;
                return true;
            }
            if (did == Stun && prey != null && !devoured) { StartAttack("lunge"); return true; }
            // Taken, or nothing left to take: it hovers, Lorlador's now.
            return true;
        }

        /// <summary>The turned storm's own events. Returns whether the event was one of them.</summary>
        bool TurnEvent(string kind)
        {
            switch (kind)
            {
                case "zap":
                    zapAt = clock;
                    flash = 0.2f;
                    Play("zap", EyeWorld(), 1f, 1f);
                    CL_CameraControl.Shake(0.02f);
                    Plugin.Log.LogInfo("[storm] turned: Lorlador's block sparks in it");
                    return true;
                case "turnRoar":
                    Play("roar", MouthMain(), 1f, 0.9f);
                    CL_CameraControl.Shake(0.04f);
                    foreach (var h in HerobrineManager.All.ToArray()) if (h != null) h.StormStartle(0.12f);
                    return true;
                case "regardStart":
                    if (prey == null) prey = FindPrey();
                    searchYaw0 = yaw;
                    searchSide = UnityEngine.Random.value < 0.5f ? -1f : 1f;
                    Plugin.Log.LogInfo("[storm] turned: it looks for him" + (prey != null ? "" : " (he is not here)"));
                    return true;
                case "beamOnH":
                    Play("beam_on", EyeWorld(), 1f, 1f);
                    CL_CameraControl.Shake(0.01f);
                    if (prey != null && prey.Seizable) prey.StormGrab(this);
                    return true;
                case "loose":
                    if (prey != null) prey.StormLoose();
                    return true;
                case "notice":
                    if (prey != null) prey.StormNotice();
                    return true;
            }
            return false;
        }

        /// <summary>A fireball into its eye: whatever it was doing, it is struck still.</summary>
        internal void StunByFireball()
        {
            if (Dead || (attack != null && attack.def == Stun)) return;
            Plugin.Log.LogInfo("[storm] a fireball in its eye: stunned");
            if (holding && !thrown) thrown = true;
            Release();
            flash = 0.3f;
            attack = null;
            StartAttack("stun");
        }

        // --- The attacks. Positions are in blocks from G; angles in degrees. ---

        /// <summary>From where it began to where its attack ends, over the first part of the attack.</summary>
        static Vector3 Home(AtkState st, float t, float over) => Lerp(st.S, st.E, Ease(3, Mathf.Clamp01(t / over)));

        static HeadOv Jaw(float jaw, float pitch, float w) => new HeadOv { jaw = jaw, pitch = pitch, w = w };

        static readonly Atk Emerge = new Atk
        {
            name = "emerge", dur = 4.2f,
            setup = st => { st.E = new Vector3(st.S.x, HoverY + 0.6f, st.S.z); },
            run = (t, dt, st) => new Frame
            {
                root = Lerp(st.S, st.E, Ease(2, Mathf.Clamp01(t / 3.2f))),
                pitch = KF(t, "0,-20;2.5,-8;3.4,10,b;4.2,0"),
                roll = Mathf.Sin(t * 2.3f) * 3f * (1f - Mathf.Clamp01(t / 3.4f)),
                flare = KF(t, "0,0.1;3.3,1.5,o;4.2,0.3"),
                curl = KF(t, "0,1;3.2,0.6;3.5,-0.6,o;4.2,0"),
                impulseY = KF(t, "0,2;3.2,0.5;3.4,-2,l;4.2,0"),
                main = Jaw(KF(t, "0,-4;3.2,-8;3.4,-42,o;4.0,-30;4.2,-6"), KF(t, "0,-10;3.3,18,o;4.2,0"), Env(t, 0.2f, 4.1f, 0.3f)),
                side = Jaw(KF(t, "0,-4;3.3,-36,o;4.2,-6"), KF(t, "0,-8;3.4,14,o;4.2,0"), Env(t, 0.2f, 4.1f, 0.3f)),
            },
            events = new[] { (0f, "emergeRise"), (1.4f, "emergeGrowl"), (2.4f, "emergeNotice"), (3.3f, "emergeRoar") },
        };

        static readonly Atk BiteA = new Atk
        {
            name = "biteA", dur = 2.2f, lookH = 1.2f,
            setup = st => { st.T = Me.Strike(st.dirP, 1.7f, 0f, Me.player.y - 1.9f); },
            run = (t, dt, st) =>
            {
                // It follows the climber until it commits.
                if (st.seg == 0 && t >= 0.6f) { st.seg = 1; Me.Reaim(st, Me.player); st.T = Me.Strike(st.dirP, 1.7f, 0f, Me.player.y - 1.9f); }
                Vector3 home = Home(st, t, 2.2f);
                float in_ = KF(t, "0,0;0.6,0.15,i;1.0,1,s;1.3,1;2.2,0");
                return new Frame
                {
                    root = Lerp(home, st.T, in_),
                    pitch = KF(t, "0,0;0.8,-8;1.05,14,s;1.5,4;2.2,0"),
                    flare = 0.4f + in_ * 0.8f,
                    main = Jaw(KF(t, "0,-4;0.75,-38;1.0,-42;1.08,0,l;1.5,-6;2.2,-4"), KF(t, "0,0;0.8,12;1.05,-10,s;2.2,0"), Env(t, 0.3f, 1.9f, 0.2f)),
                };
            },
            events = new[] { (0.3f, "growl"), (1.05f, "biteMain") },
        };

        static readonly Atk BiteB = new Atk
        {
            name = "biteB", dur = 2.4f, lookH = 1f,
            setup = st => { st.T = Me.Strike(st.dirP, 1.5f, 0.8f, Me.player.y - 1.7f); },
            run = (t, dt, st) =>
            {
                if (st.seg == 0 && t >= 0.5f) { st.seg = 1; Me.Reaim(st, Me.player); st.T = Me.Strike(st.dirP, 1.5f, 0.8f, Me.player.y - 1.7f); }
                Vector3 home = Home(st, t, 2.4f);
                float in_ = KF(t, "0,0;0.7,0.6,o;0.85,0.45;1.2,1,s;1.5,1;2.4,0");
                return new Frame
                {
                    root = Lerp(home, st.T, in_),
                    faceOff = -25f,
                    twist = KF(t, "0,0;0.8,-10;1.25,14,s;2.4,0"),
                    flare = 0.5f,
                    side = Jaw(KF(t, "0,-4;0.7,-26;0.82,0,l;1.05,-40;1.27,0,l;1.6,-5;2.4,-4"), KF(t, "0,0;1.0,10;1.25,-8,s;2.4,0"), Env(t, 0.25f, 2.1f, 0.2f)),
                };
            },
            events = new[] { (0.25f, "growl"), (0.8f, "nip"), (1.25f, "biteSide") },
        };

        static readonly Atk Slam = new Atk
        {
            name = "slam", dur = 2.6f, lookH = 0f,
            setup = st => { st.T = Me.Strike(st.dirP, 2.6f, 0.8f, Me.player.y + 0.3f); },
            run = (t, dt, st) =>
            {
                if (st.seg == 0 && t >= 0.9f) { st.seg = 1; Me.Reaim(st, Me.player); st.T = Me.Strike(st.dirP, 2.6f, 0.8f, Me.player.y + 0.3f); }
                float in_ = KF(t, "0,0;1.0,1,o;1.8,1;2.6,0");
                return new Frame
                {
                    root = Lerp(Home(st, t, 2.6f), st.T, in_),
                    faceOff = 20f,
                    pitch = KF(t, "0,0;1.0,-10;1.4,16,s;2.0,8;2.6,0"),
                    arm = true, armW = 1f,
                    armX = KF(t, "0,0;0.9,-120,o;1.25,-125;1.4,40,i;2.0,40;2.6,0"),
                    armZ = KF(t, "0,0;0.9,-20;1.4,10;2.6,0"),
                    impulseY = KF(t, "0,0;1.35,0;1.42,4,l;1.8,0"),
                    flare = KF(t, "0,0.3;1.4,1.4,s;2.6,0.3"),
                    main = Jaw(KF(t, "0,-4;1.3,-30;1.5,-10;2.6,-4"), -8f, Env(t, 0.6f, 2.2f, 0.2f)),
                };
            },
            events = new[] { (0.5f, "growl"), (1.4f, "slam") },
        };

        static readonly Atk Slam3 = new Atk
        {
            name = "slam3", dur = 4.2f, lookH = 0f,
            setup = st => { st.T = Me.Strike(st.dirP, 2.6f, 0.8f, Me.player.y + 0.3f); },
            run = (t, dt, st) =>
            {
                // It re-aims before each of the three blows.
                int seg = t < 0.7f ? 0 : t < 1.6f ? 1 : t < 2.6f ? 2 : 3;
                if (seg > st.seg && seg < 3) { st.seg = seg; Me.Reaim(st, Me.player); st.T = Me.Strike(st.dirP, 2.6f, 0.8f, Me.player.y + 0.3f); }
                float in_ = KF(t, "0,0;0.8,1,o;3.4,1;4.2,0");
                return new Frame
                {
                    root = Lerp(Home(st, t, 4.2f), st.T, in_),
                    faceOff = 20f,
                    pitch = KF(t, "0,0;0.9,-8;1.1,12,s;1.6,-8;2.0,14,s;2.5,-10;3.0,18,s;3.6,6;4.2,0"),
                    arm = true, armW = 1f,
                    armX = KF(t, "0,0;0.8,-110,o;1.1,40,i;1.6,-110,o;2.0,40,i;2.6,-125,o;3.0,45,i;3.6,40;4.2,0"),
                    armZ = KF(t, "0,0;1.1,8;2.0,-8;3.0,12;4.2,0"),
                    impulseY = KF(t, "0,0;1.1,3,l;1.4,0;2.0,3,l;2.3,0;3.0,5,l;3.4,0"),
                    flare = KF(t, "0,0.4;3.0,1.6,s;4.2,0.3"),
                    main = Jaw(KF(t, "0,-4;2.9,-34;3.1,-10;4.2,-4"), -6f, Env(t, 0.5f, 3.8f, 0.2f)),
                };
            },
            events = new[] { (1.1f, "slam1"), (2.0f, "slam2"), (3.0f, "slam3") },
        };

        static readonly Atk Skulls = new Atk
        {
            name = "skulls", dur = 3.6f,
            setup = st => { st.E = Me.player + st.dirP * (HoverDist * 1.4f); st.E.y = HoverY + 1f; },
            run = (t, dt, st) => new Frame
            {
                root = Home(st, t, 1.2f) + Vector3.up * (Mathf.Sin(t * 2f) * 0.15f),
                pitch = KF(t, "0,0;0.5,-6;0.6,4,s;1.1,4;1.7,6;2.3,4;2.9,6;3.6,0"),
                flare = 0.6f,
                main = Jaw(KF(t, "0,-6;0.55,-30;0.7,-8;1.6,-30;1.8,-8;2.8,-30;3.0,-8;3.6,-4"), 6f, Env(t, 0.3f, 3.3f, 0.2f)),
                side = Jaw(KF(t, "0,-6;1.05,-28;1.2,-8;2.2,-28;2.4,-8;3.6,-4"), 4f, Env(t, 0.6f, 3.3f, 0.2f)),
            },
            events = new[] { (0.6f, "skullMain"), (1.1f, "skullSide"), (1.7f, "skullMain"), (2.3f, "skullSide"), (2.9f, "skullMain") },
        };

        static readonly Atk Beam = new Atk
        {
            name = "beam", dur = 6.4f,
            setup = st => { st.E = Me.player + st.dirP * (HoverDist + 1.5f); st.E.y = HoverY + 0.8f; },
            run = (t, dt, st) => new Frame
            {
                root = Home(st, t, 1f),
                pitch = KF(t, "0,0;0.7,-8;1.0,6,o;4.2,4;4.4,12,s;5.2,2;5.4,-10,s;6.4,0"),
                flare = KF(t, "0,0.3;0.8,1.2,o;4.2,1;5.3,1.6,s;6.4,0.3"),
                beam = t >= 0.75f && t < 6f,
                beamReach = KF(t, "0.75,0;1.05,1,o"),
                beamK = Env(t, 0.75f, 6f, 0.25f),
                pull = t < BeamBite,
                hold = t >= BeamBite && t < 5.2f,
                main = Jaw(KF(t, "0,-4;0.6,-34;4.1,-38;4.25,0,l;4.6,-20;5.2,-30;6.4,-4"), KF(t, "0,0;0.7,-6;6.4,0"), Env(t, 0.1f, 6.2f, 0.3f)),
            },
            events = new[] { (0.1f, "beamCharge"), (0.8f, "beamOn"), (BeamBite, "beamBite"), (5.2f, "throw"), (5.8f, "beamOff") },
        };

        static readonly Atk Stun = new Atk
        {
            name = "stun", dur = 3.4f,
            setup = st => { st.E = st.S + Vector3.down * 0.8f; },
            run = (t, dt, st) => new Frame
            {
                root = Lerp(st.S, st.E, Ease(2, Mathf.Clamp01(t / 1.2f))) + new Vector3(Mathf.Sin(t * 31f), 0f, Mathf.Sin(t * 27f)) * (0.06f * (1f - Mathf.Clamp01(t / 2.9f))),
                pitch = KF(t, "0,0;0.3,-18,s;2.6,-14;3.4,0"),
                roll = Mathf.Sin(t * 3.1f) * 8f * (1f - Mathf.Clamp01(t / 3.4f)),
                legs = true, legsW = 1f, legsX = KF(t, "0,0;0.3,25,s;2.9,18;3.4,0"),
                flare = KF(t, "0,1.6,s;0.3,0.1;2.9,0;3.4,0.3"),
                curl = KF(t, "0,0;0.4,1;2.9,1;3.4,0"),
                main = new HeadOv { jaw = -30f, pitch = -25f, tremble = 1f, squint = 0.3f, calm = true, w = Env(t, 0f, 3.2f, 0.15f) },
                side = new HeadOv { jaw = -24f, pitch = -20f, tremble = 0.8f, squint = 0.3f, calm = true, w = Env(t, 0f, 3.2f, 0.15f) },
            },
            events = new[] { (0f, "stunHit"), (0.05f, "loose"), (2.2f, "notice") },
        };

        static readonly Atk Zap = new Atk
        {
            name = "zap", dur = 2.6f,
            setup = st => { st.E = st.S; },
            run = (t, dt, st) =>
            {
                float shake = t >= 0.3f && t < 2.08f ? 1f : 0f;
                return new Frame
                {
                    root = st.S + new Vector3(Mathf.Sin(t * 37f), Mathf.Sin(t * 29f) * 0.5f, Mathf.Sin(t * 41f)) * (0.05f * shake),
                    pitch = KF(t, "0,0;0.3,-10,s;2.1,-6;2.4,8,s;2.6,0"),
                    roll = Mathf.Sin(t * 13f) * 6f * shake,
                    twist = Mathf.Sin(t * 9f) * 5f * shake,
                    flare = KF(t, "0,0.3;0.35,1.8,s;2.0,1.2;2.6,0.4"),
                    main = new HeadOv { jaw = KF(t, "0,-4;0.35,-40,s;2.1,-20;2.3,-44,o;2.6,-8"), tremble = 1.2f * shake, squint = 0.4f, w = Env(t, 0.2f, 2.5f, 0.1f) },
                    side = new HeadOv { jaw = KF(t, "0,-4;0.35,-34,s;2.6,-8"), tremble = 1f * shake, squint = 0.4f, w = Env(t, 0.2f, 2.5f, 0.1f) },
                };
            },
            events = new[] { (0.3f, "zap"), (2.2f, "turnRoar") },
        };

        static readonly Atk Regard = new Atk
        {
            name = "regard", dur = 4.8f,
            setup = st => { st.E = st.S + Vector3.up * 0.3f; },
            run = (t, dt, st) => new Frame
            {
                root = Lerp(st.S, st.E, Ease(3, Mathf.Clamp01(t / 2f))),
                pitch = KF(t, "0,0;1.5,-4;4.6,2"),
                flare = 0.35f,
            },
            events = new[] { (0.2f, "regardStart"), (1.5f, "growl") },
        };

        static readonly Atk BeamH = new Atk
        {
            name = "beamH", dur = 5f,
            setup = st => { st.E = st.S; },
            run = (t, dt, st) => new Frame
            {
                root = st.S + Vector3.up * (Mathf.Sin(t * 1.7f) * 0.1f),
                pitch = KF(t, "0,0;0.7,-6;1.0,6,o;5,4"),
                flare = KF(t, "0,0.3;0.8,1.2,o;5,1"),
                beam = t >= 0.75f,
                beamReach = KF(t, "0.75,0;1.05,1,o"),
                beamK = Env(t, 0.75f, 4.9f, 0.25f),
                main = Jaw(KF(t, "0,-4;0.6,-34;5,-38"), 0f, Env(t, 0.1f, 4.9f, 0.3f)),
            },
            events = new[] { (0.1f, "beamCharge"), (0.8f, "beamOnH") },
        };

        static readonly Atk Lunge = new Atk
        {
            name = "lunge", dur = 2.4f,
            setup = st =>
            {
                var ws = Me;
                st.T = ws.prey != null ? (ws.prey.BodyCentre - ws.G) / K + Vector3.down * 2.4f : st.S;
            },
            run = (t, dt, st) =>
            {
                var ws = Me;
                // It follows him as it comes.
                if (ws.prey != null && !ws.devoured) st.T = (ws.prey.BodyCentre - ws.G) / K + Vector3.down * 2.4f;
                float in_ = KF(t, "0,0;0.5,0.2,i;1.0,1,s;1.7,1;2.4,0.4");
                return new Frame
                {
                    root = Lerp(st.S, st.T, in_),
                    pitch = KF(t, "0,0;0.6,-10;1.0,16,s;1.8,6;2.4,0"),
                    flare = 0.3f + in_,
                    main = Jaw(KF(t, "0,-4;0.8,-46;1.2,-46;1.3,0,l;2.4,-6"), KF(t, "0,0;0.9,10;1.3,-8,s;2.4,0"), Env(t, 0.2f, 2.3f, 0.2f)),
                };
            },
            events = new[] { (0.1f, "roar") },
        };

        static readonly Atk Nod = new Atk
        {
            name = "nod", dur = 3.3f,
            setup = st => { st.E = st.S; },
            run = (t, dt, st) => new Frame
            {
                root = st.S,
                pitch = KF(t, "0,0;0.4,-3;1.4,2;3.3,0"),
                flare = 0.25f,
                main = new HeadOv { pitchAdd = KF(t, "0,0;0.5,-14;0.9,4;1.3,-10;1.8,0;3.3,0"), calm = true, w = 1f },
                side = new HeadOv { pitchAdd = KF(t, "0,0;0.6,-10;1.0,3;1.4,-8;1.9,0;3.3,0"), calm = true, w = 1f },
            },
            events = new (float, string)[0],
        };
    }
}
