/*
 * Lets the player fly by holding Jump in the air, through a small state machine in Tick that runs
 * Off, Out, Up, In and back to Off, draining health while aloft and refusing or ending flight when
 * health runs low. Steer blends the player's private vel field toward a target each frame, shaped
 * by a stroke phase whose thrust crossings trigger sounds, smoke puffs and a fresh strength for
 * each tentacle. Draw poses sprite-segment tentacles parented to the view camera, using damped
 * springs per segment driven by the same phase, the view's turn rate and the velocity. A Harmony
 * postfix on IsFlying reports the local player as flying while the state is Out or Up. All state
 * is static, and Tick is expected to run each frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace HerobrineNotRemoved
{
    // Flight: holding Jump in the air sprouts tentacles in the view and swims him through the air,
    // stroke by stroke, at a cost in health. While flying the player counts as flying (no fall).
    internal static class WitheromeoFlight
    {
        /// <summary>
        /// Out is entered only from Begin and In only from End; Tick moves Out to Up after OutTime
        /// and In to Off after InTime.
        /// </summary>
        private enum State { Off, Out, Up, In } // Out: the tentacles sprouting, Up: flying, In: gathering back in

        private const float Buildup = 0.25f;    // how long Jump is held in the air before the go
        private const float OutTime = 0.42f;    // sprouting time
        private const float InTime = 0.35f;     // gathering time
        /// <summary>
        /// A share of maxHealth, so 0.1 with maxHealth 100 drains 10 health per second.
        /// </summary>
        private const float Cost = 0.1f;        // health share per second at full pace
        private const float Hover = 0.0475f;    // health share per second while hovering
        private const float Flat = 12.599999f;  // pace counted as full speed
        private const float PaceTime = 0.4f;    // smoothing time of the pace
        /// <summary>
        /// Measured in m/s after VelScale, reset to 0 by Begin.
        /// </summary>
        private static float pace;              // the speed, filtered
        private const float Rest = 3f;
        private const float Cruise = 9.5f;      // m/s - normal flight speed
        private const float Dash = 14f;         // m/s - while sprinting
        private const float Burst = 6.5f;       // upward push at the go
        /// <summary>
        /// Dividing by this turns m/s into the vel field's units, so Cruise 9.5 m/s becomes about
        /// 0.054.
        /// </summary>
        private const float VelScale = 175f;    // m/s -> velocity units
        private const float Ease = 4.5f;        // how fast the velocity follows the target
        private const float Beat = 0.62f;       // one stroke while moving
        private const float BeatStill = 0.95f;  // one stroke while still
        private const float PowerAt = 0.6f;     // share of the stroke before the thrust
        private static State state = State.Off;
        /// <summary>
        /// Time.time when the current state began; Out, Up and In timings all measure from it.
        /// </summary>
        private static float since;
        private static float held;              // how long the key has been held
        /// <summary>
        /// The whole part counts strokes and the fraction is the position within one; Begin starts
        /// it at Buildup, and pair 1 reads it half a stroke later.
        /// </summary>
        private static float phase;             // the strokes since the go
        /// <summary>
        /// Fractional trail puffs carried from frame to frame.
        /// </summary>
        private static float smokeDebt;
        /// <summary>
        /// Eased toward the steering input's magnitude at 3 per second, so 0 means still and 1
        /// means full input.
        /// </summary>
        private static float moving;            // 0 - nothing pressed
        private static bool tired;              // worn out - no flight until health is back
        private static bool refused;            // a refused hold runs till let go
        /// <summary>
        /// lastStart alternates between 1 and 2; lastStroke indexes the four stroke takes, 0 to 3.
        /// </summary>
        private static int lastStart, lastStroke;
        private static AudioSource loop;        // the whirr while flying

        /// <summary>
        /// Relative to the viewport's height at ViewDepth; Draw turns it into a sprite scale.
        /// </summary>
        private const float SegLen = 0.068f;   // one segment length in viewport heights
        private const float Overlap = 0.88f;   // segments overlapping by this much
        private const float CurlDeg = 13f;     // the curl
        private const float WaveDeg = 5f;      // the wobble
        private const float Ppu = 100f;        // px of the sprites per unit

        /// <summary>
        /// One sprite per segment index, root first; loaded is set on the first attempt, so a
        /// failed load is not retried.
        /// </summary>
        private static Sprite[] segSprites;
        private static bool loaded;
        private static GameObject artRoot;
        private static Vector3 lastFwd;
        /// <summary>
        /// A spring in viewport units driven by how fast the view turns; lastFwd keeps last frame's
        /// forward vector to measure that turn.
        /// </summary>
        private static Vector2 lag, lagVel; // the tentacles' lag behind his view

        /// <summary>
        /// True while sprouting as well as flying, so NoFall and the trail cover Out too, but not
        /// the gathering In.
        /// </summary>
        internal static bool Flying => state == State.Out || state == State.Up;

        /// <summary>
        /// Reads and writes the player's private vel field by reference; Steer and Crossed go
        /// through it.
        /// </summary>
        private static readonly AccessTools.FieldRef<ENT_Player, Vector3> Vel =
            AccessTools.FieldRefAccess<ENT_Player, Vector3>("vel");

        /// <summary>
        /// Starts far in the past so the mouth is not opened before the first go.
        /// </summary>
        private static float roarAt = -9f;       // the latest go - opening the mouth after it

        /// <summary>
        /// Per-tentacle settings and live state: pull blends the angle from aOut to aIn in degrees,
        /// angs and vels hold each segment's spring, tip is the end of the last segment placed,
        /// seen marks whether any segment end landed on screen, and pair picks the half-stroke it
        /// follows.
        /// </summary>
        private sealed class Arm { public int side; public Vector2 root; public float aIn, aOut, curl, offset; public float lagPh; public bool flip; public float nextTwitch; public float[] angs, vels; public bool primed, seen; public Vector2 tip; public SpriteRenderer[] segs; public float size = 1f; public int pair; public float amp = 1f, curlK = 1f; }

        // The tentacles (roots in viewport space)
        private static readonly Arm[] arms = new[]
        {
            new Arm { side = -1, root = new Vector2( 0.05f, 1.08f), aIn = 128f, aOut =  38f, curl =  1f, offset = 0f,    pair = 0, size = 1.06f },
            new Arm { side =  1, root = new Vector2( 0.05f, 1.08f), aIn = -128f, aOut = -38f, curl = -1f, offset = 0.37f, pair = 0, size = 0.95f, lagPh = 0.06f },
            new Arm { side = -1, root = new Vector2( 0.12f, 0.44f), aIn =  82f, aOut =  12f, curl =  1f, offset = 0.71f, pair = 1, size = 0.88f, lagPh = 0.04f },
            new Arm { side = -1, root = new Vector2( 0.03f, -0.10f), aIn =  52f, aOut = -22f, curl =  1f, offset = 0.19f, pair = 1, size = 1f },
        };

        internal static void Tick(ENT_Player pl, bool on)
        {
            // A hitch counts as at most 0.1 s, so a half-second stall cannot drain a large chunk
            // of health or jolt the phase in one frame.
            var dt = Mathf.Min(Time.deltaTime, 0.1f);
            // A missing or dead player, or an active Dungeon, forces the off path.
            on = on && pl && !pl.dead && !Dungeon.Active;
            if (!on)
            {
                // Turning off mid-flight skips the gathering state, and clearing held means Jump
                // has to be held afresh later.
                if (state != State.Off) { state = State.Off; Loop(false); }
                held = 0f;
                Hide();
                return;
            }
            var gm = CL_GameManager.gMan;
            // While ui is set both keys read as released, so pausing or locking mid-flight ends
            // the flight on the next tick.
            var ui = (gm != null && (gm.isPaused || gm.lockPlayer || gm.lockPlayerInput)) || pl.IsLocked();
            var up = !ui && Pressed("Jump");
            var down = !ui && Pressed("Crouch");

            var hanging = false; var grounded = false;
            // If either query throws, both stay false.
            try { hanging = pl.IsHanging(); grounded = pl.IsGrounded(false); } catch { }
            // One health point is a twentieth of maxHealth, so with 100 it is 5: rested again at
            // 15, refused at 7.5 or less, forced down at 5.
            var maxHp = pl.maxHealth / 20f;
            // rested again once there's enough health
            if (tired && pl.health >= maxHp * 3f) tired = false;

            // Seconds spent in the current state.
            var t = Time.time - since;
            switch (state)
            {
                case State.Off:
                    // Builds only while Jump is held in the air and not hanging; any other frame
                    // resets it, so at 60 fps about 15 frames of hold are needed.
                    held = up && !grounded && !hanging ? held + dt : 0f;
                    if (!up) refused = false; // one refusal a held press - let go, ask again
                    if (held >= Buildup && !refused)
                    {
                        // The refusal plays the tired sound once; refused then blocks further
                        // tries until Jump is let go.
                        if (tired || pl.health <= maxHp * 1.5f) { refused = true; WitheromeoBeam.Sound("fly_tired", 0.5f, 1.1f); }
                        else Begin(pl);
                    }
                    break;
                case State.Out:
                case State.Up:
                    // since resets so Up timing starts fresh, and the case falls through to drain
                    // and steer on the same frame.
                    if (state == State.Out && t >= OutTime) { state = State.Up; since = Time.time; }
                    // The 0.001 allows for float error; tired then blocks new flights until health
                    // climbs back to 3 points.
                    if (pl.health <= maxHp + 0.001f) { tired = true; End(true); break; } // worn out - falling
                    // && binds tighter than ||, so crouch ends flight only when grounded; crouch
                    // in the air steers down instead.
                    if (!up || hanging || grounded && down) { End(false); break; }       // let go, hanging, or crouched on the ground
                    var spd = 0f;
                    try { spd = Vel(pl).magnitude * VelScale; } catch { }
                    // Frame-rate independent smoothing with time constant PaceTime: after 0.4 s it
                    // has covered about 63% of the gap to the current speed.
                    pace = Mathf.Lerp(pace, spd, 1f - Mathf.Exp(-dt / PaceTime));
                    // For example, pace 6.3 m/s gives a blend of 0.5 and a rate of 0.07375, which
                    // is 7.375 health per second at maxHealth 100.
                    var fill = Mathf.Lerp(Hover, Cost, Mathf.Clamp01(pace / Flat)); // 0.0475-0.1 per second, by the pace
                    var drain = fill * pl.maxHealth * dt;
                    // Health is floored at one point, so this drain cannot take it lower, and only
                    // the amount actually removed is reported to the bar.
                    if (drain > 0f) { var h0 = pl.health; pl.health = Mathf.Max(maxHp, pl.health - drain); WitheromeoBar.Quietly(h0 - pl.health); }
                    Steer(pl, dt, ui, down, grounded); break;
                case State.In:
                    // held is cleared so a new flight needs another full Buildup of holding.
                    if (t >= InTime) { state = State.Off; held = 0f; }
                    break;
            }
            // the go - his mouth open for a moment
            if (Time.time - roarAt < 0.55f && WitheromeoShoulder.MouthWant < 0f)
            { WitheromeoShoulder.MouthWant = 0.9f; WitheromeoShoulder.MouthRate = 9f; }
            // Draw runs in every state on this path and hides the art itself when Off; the trail
            // is only drawn while Out or Up.
            Draw(pl, dt);
            if (Flying) Trail(pl, dt); // only while up
        }

        private static bool Pressed(string button)
        {
            // A button the input manager does not return counts as not pressed.
            var b = InputManager.GetButton(button);
            return b != null && b.Pressed;
        }

        private static void Begin(ENT_Player pl)
        {
            // Begin resets the pace, the hold and the stroke phase; primed is cleared so Draw
            // snaps each segment straight to its pose, and a zero nextTwitch makes the first
            // twitch pass only schedule.
            state = State.Out; pace = 0f;
            since = Time.time; held = 0f;
            phase = Buildup;
            foreach (var a in arms) { a.primed = false; a.nextTwitch = 0; a.amp = a.curlK = 1f; }
            roarAt = Time.time;
            // Cycles 0 to 1, 1 to 2 and 2 to 1, alternating the two start takes.
            lastStart = lastStart % 2 + 1;
            WitheromeoBeam.Sound("fly_start" + lastStart, PowerAt, Random.Range(BeatStill, 1.05f));
            Loop(true);
            CL_CameraControl.Shake(0.025f);
            try { pl.FOVShock(4f, true); } catch { }
            var pos = pl.transform.position;
            for (int i = 0; i < 18; i++) // a burst of smoke around him, downwards
            {
                // The vertical part is folded to zero or below and halved, so the burst spreads
                // sideways and down, starting 0.75 units out.
                var d = Random.onUnitSphere; d.y = Mathf.Abs(d.y) * -0.5f;
                Smoke(pos + d * 0.75f, d * 0.07f * 1.25f, InTime);
            }
            // Health is logged in points, a twentieth of maxHealth each.
            Plugin.Log.LogInfo($"[witheromeo] flight: up ({pl.health / (pl.maxHealth / 20f):0.#} points)");
        }

        private static void End(bool worn)
        {
            // The whirr stops at once while the tentacles gather over InTime.
            state = State.In; since = Time.time;
            Loop(false);
            if (worn) WitheromeoBeam.Sound("fly_tired", PowerAt, 1f);
            else WitheromeoBeam.Sound("fly_end" + Random.Range(1, 3), PaceTime, Random.Range(BeatStill, 1.08f));
            Plugin.Log.LogInfo(worn ? "[witheromeo] flight: worn out, falling" : "[witheromeo] flight: down");
        }

        private static void Steer(ENT_Player pl, float dt, bool ui, bool crouch, bool grounded)
        {
            // Falls back to the player's own transform when there is no camera.
            var cam = pl.cam ? pl.cam.transform : pl.transform;
            var move = Vector2.zero;
            if (!ui) { try { move = InputManager.GetVector("Move").vector; } catch { } }
            var dir = cam.forward * move.y + cam.right * move.x;
            if (crouch) dir += Vector3.down;
            // Clamping keeps diagonal or diagonal-plus-crouch input from exceeding a length of 1.
            dir = Vector3.ClampMagnitude(dir, 1f);

            // the stroke rate - faster while moving
            moving = Mathf.MoveTowards(moving, dir.magnitude, dt * 3f);
            var before = phase;
            // One stroke lasts 0.95 s when still and 0.62 s when moving; at moving 0.5 it lasts
            // 0.785 s.
            phase += dt / Mathf.Lerp(BeatStill, Beat, moving);
            // Pair 1 is tested on the phase shifted by half a stroke, so the two pairs' thrusts
            // alternate.
            Crossed(pl, before, phase, 0); Crossed(pl, before + 0.5f, phase + 0.5f, 1); // the sounds and the puffs, each pair half a stroke apart

            // 0 to 1: the stronger of pair 0's thrust and pair 1's thrust scaled by 0.6.
            var power = Mathf.Max(Push(phase), PowerAt * Push(phase + 0.5f));
            var target = (Pressed("Sprint") ? Dash : Cruise) / VelScale;
            // With full input the speed runs from 0.62 to 1.32 times the target, so about 5.9 to
            // 12.5 m/s at Cruise.
            var v = dir * (target * (Beat + 0.7f * power));
            // lift from the thrust - he sinks between strokes
            v += Vector3.up * ((power - 0.3f) * 1.4f / VelScale * (1f - PowerAt * moving));
            // While sprouting, an upward push that falls linearly from 6.5 m/s to zero over
            // OutTime.
            if (state == State.Out) v += Vector3.up * (Burst * (1f - Mathf.Clamp01((Time.time - since) / OutTime)) / VelScale);
            // On the ground without crouch, at least 2.5 m/s upward so he lifts off instead of
            // dragging.
            if (grounded && !crouch) v.y = Mathf.Max(v.y, 2.5f / VelScale);

            // An exponential blend toward the target at rate Ease: at 60 fps each frame covers
            // about 7.2% of the gap.
            try { Vel(pl) = Vector3.Lerp(Vel(pl), v, 1f - Mathf.Exp(-dt * Ease)); } catch (Exception e) { Plugin.Log.LogWarning("[witheromeo] flight: " + e.Message); }
        }

        // a pair's stroke crossing its thrust point: a sound and puffs from the tips
        private static void Crossed(ENT_Player pl, float from, float to, int pair)
        {
            // A thrust point is crossed when floor(phase - PowerAt) changes, as from 1.55 to 1.62
            // (0 to 1); at most one event fires per call.
            if (Mathf.Floor(from - PowerAt) == Mathf.Floor(to - PowerAt)) return;
            // Adding 1 to 3 modulo 4 means the new take differs from the previous one.
            lastStroke = (lastStroke + 1 + Random.Range(0, 3)) % 4; // the next stroke's take (not the latest)
            WitheromeoBeam.Sound("fly_stroke" + (lastStroke + 1), pair == 0 ? OutTime : 0.3f, Random.Range(0.92f, 1.08f));
            var cam = pl.cam;
            if (!cam) return;
            // Puffs drift against his motion; a zero velocity normalizes to zero, leaving only the
            // random spread.
            var dart = -Vel(pl).normalized;
            var size = 1.25f;
            foreach (var a in arms)
            {
                // seen comes from the last Draw, which runs after Steer in Tick, so this is the
                // previous frame's tip.
                if (a.pair != pair || !a.seen) continue;
                // The tip is clamped to just outside the viewport and placed 1.2 units ahead of
                // the camera.
                var at = cam.ViewportToWorldPoint(new Vector3(Mathf.Clamp(a.tip.x, -0.1f, 1.1f), Mathf.Clamp(a.tip.y, -0.1f, 1.1f), 1.2f));
                for (int i = 0; i < 4; i++) Smoke(at + Random.insideUnitSphere * (0.12f * size), (dart * 0.05f + Random.insideUnitSphere * 0.03f) * size, Random.Range(0.2f, 0.32f));
            }
            // each tentacle of the pair takes a new strength (0.82-1.12) and curl (0.65-1.35) each stroke
            foreach (var a in arms)
                if (a.pair == pair)
                { a.amp = Random.Range(0.82f, 1.12f); a.curlK = Random.Range(0.65f, 1.35f); }
        }

        /// <summary>
        /// At ph 0.8 the hump is halfway, (0.8 - 0.6) / 0.4 = 0.5, giving its peak of 1.
        /// </summary>
        private static float Push(float ph) // the thrust of a stroke - zero until PowerAt, then a sine hump
            => Mathf.Repeat(ph, 1f) < PowerAt ? 0f : Mathf.Sin(Mathf.PI * (Mathf.Repeat(ph, 1f) - PowerAt) / (1f - PowerAt));
        private static void Smoke(Vector3 at, Vector3 v, float size)
        {
            // Does nothing until the shared smoke sprites exist.
            if (FlintSteel.Smoke == null || FlintSteel.Smoke.Length == 0) return;
            var warm = Random.Range(0.75f, 1.1f);
            MCParticles.Sprite(FlintSteel.Smoke, at, v, -0.05f, 0.9f, Random.Range(14, 26), size,
                new Color(0.20f * warm, 0.14f * warm, 0.27f * warm, 0.9f));
        }

        // a smoke trail below him while flying
        private static void Trail(ENT_Player pl, float dt)
        {
            // Nine puffs per second with the fraction carried over, so at 60 fps about one puff
            // every 6.7 frames.
            smokeDebt += dt * 9f;
            var size = 1.25f;
            while (smokeDebt >= 1f)
            {
                smokeDebt -= 1f;
                var at = pl.transform.position - Vector3.up * (0.45f * size) + Random.insideUnitSphere * (0.4f * size);
                Smoke(at, (Vector3.down * 0.02f + Random.insideUnitSphere * 0.015f) * size, Random.Range(0.18f, 0.28f));
            }
        }

        // the whirr - from the go till the end
        private static void Loop(bool on)
        {
            // The AudioSource is made once and kept across scene loads; without the clip nothing
            // plays, and the volume is refreshed at each start.
            if (on)
            {
                var clip = WitheromeoVoice.Clip("fly_loop");
                if (!clip) return;
                if (!loop)
                {
                    var go = new GameObject("HNR_WitheromeoFlightLoop");
                    Object.DontDestroyOnLoad(go);
                    loop = go.AddComponent<AudioSource>();
                    loop.loop = true;
                    loop.spatialBlend = 0f;
                    loop.playOnAwake = false;
                    if (AudioManager.instance) loop.outputAudioMixerGroup = AudioManager.instance.gameMixer;
                }
                loop.clip = clip;
                loop.volume = 0.35f * HNRSettings.VoiceVolume;
                if (!loop.isPlaying) loop.Play();
            }
            else if (loop && loop.isPlaying) loop.Stop();
        }

        private static void Load()
        {
            // Set first, so a missing folder is tried only once.
            loaded = true;
            var list = new List<Sprite>();
            // Reads tentacle_0 upward and stops at the first gap or failed load; the index order
            // is the segment order from root to tip.
            for (int i = 0; i < 32; i++)
            {
                var path = Path.Combine(HNRMenu.Dir, "characters", "witheromeo", $"tentacle_{i}.png");
                if (!File.Exists(path)) break;
                var tex = MinerPickaxe.Load(path);
                if (!tex) break;
                tex.filterMode = FilterMode.Point; tex.wrapMode = TextureWrapMode.Clamp;
                // The pivot is bottom-centre, so each segment extends from its position along its
                // rotation.
                var s = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0f), Ppu);
                s.name = "witheromeo_tentacle_" + i;
                list.Add(s);
            }
            // segSprites stays null, and Draw keeps the art hidden.
            if (list.Count == 0) { Plugin.Log.LogWarning("[witheromeo] flight: tentacle_<n>.png missing - no tentacles in the view"); return; }
            segSprites = list.ToArray();
        }

        private static void Hide()
        {
            if (artRoot && artRoot.activeSelf) artRoot.SetActive(false);
        }

        private static void Draw(ENT_Player pl, float dt)
        {
            if (state == State.Off) { Hide(); return; }
            if (!loaded) Load();
            var cam = WitheromeoShoulder.ViewCam;
            var mat = WitheromeoShoulder.ViewMat;
            var head = WitheromeoShoulder.HeadSprite;
            if (segSprites == null || !cam || !mat || !head) { Hide(); return; }
            // Rebuilt whenever the art is missing or the view camera changed.
            if (!artRoot || artRoot.transform.parent != cam.transform) Build(cam, head); // a new camera - re-home
            // On re-showing, the last forward and the spring reset so the first frame shows no
            // false turn.
            if (!artRoot.activeSelf) { artRoot.SetActive(true); lastFwd = cam.transform.forward; lag = lagVel = Vector2.zero; }

            var depth = WitheromeoShoulder.ViewDepth;
            var aspect = cam.pixelHeight > 0 ? cam.pixelWidth / (float)cam.pixelHeight : 16f / 9f;
            // The sprite scale that makes one segment SegLen of the viewport height at depth: with
            // a 2-unit tall view and 0.32-unit sprite it is 2 × 0.068 / 0.32 = 0.425.
            var segVH = (cam.ViewportToWorldPoint(new Vector3(0, 1, depth)) - cam.ViewportToWorldPoint(new Vector3(0, 0, depth))).magnitude * SegLen
                      / (segSprites[0].rect.height / Ppu);

            var fwd = cam.transform.forward;
            var lagTarget = Vector2.zero;
            if (dt > 0f)
            {
                // the view's turn rate drives a spring, so the tentacles trail behind his look
                var rate = cam.transform.InverseTransformDirection(fwd - lastFwd) / dt;
                // Turn rate in camera space per second, negated so the tentacles trail, scaled by
                // 0.03 and clamped.
                lagTarget = new Vector2(Mathf.Clamp(-rate.x * 0.03f, -0.06f, 0.06f), Mathf.Clamp(-rate.y * 0.03f, -0.05f, 0.05f));
                // A spring of stiffness 70 and damping 11 per second pulls the lag toward that
                // target.
                lagVel += ((lagTarget - lag) * 70f - lagVel * 11f) * dt;
                lag += lagVel * dt;
            }
            lastFwd = fwd;

            var now = Time.time;
            var age = now - since;
            var gathered = 1f; var lift = 0f; var throat = 0f;
            // Sprouting: gathered ramps 0 to 1, lift falls from 0.25 to 0 quadratically, and
            // throat rises and falls to 0.35, opening the arms mid-sprout. Gathering: gathered
            // falls to 0 and lift grows to 0.35.
            if (state == State.Out) { var k = Mathf.Clamp01(age / OutTime); gathered = k; lift = (1f - k) * (1f - k) * Buildup; throat = Mathf.Sin(Mathf.PI * k) * InTime; }
            else if (state == State.In) { var k = Mathf.Clamp01(age / InTime); gathered = 1f - k; lift = k * k * InTime; }

            var n = segSprites.Length;
            var vel = Vector3.zero;
            // Camera-space velocity in units of Cruise, clamped to 1.6, so lean bends the tips
            // against the motion by up to 0.72.
            try { vel = cam.transform.InverseTransformDirection(Vel(pl) * VelScale) / Cruise; } catch { }
            vel = Vector3.ClampMagnitude(vel, 1.6f);
            var lean = new Vector2(-vel.x, -vel.y) * 0.45f;

            // Substeps of at most 8 ms and at most eight of them: a 0.02 s frame runs three of
            // about 6.7 ms.
            var substeps = Mathf.Clamp(Mathf.CeilToInt(dt / 0.008f), 1, 8);
            var st = dt / substeps;
            foreach (var a in arms)
            {
                // Spring arrays are rebuilt, and the arm re-primed, when the segment count
                // changes.
                if (a.angs == null || a.angs.Length != n) { a.angs = new float[n]; a.vels = new float[n]; a.primed = false; }
                // Pair 1 runs half a stroke behind pair 0, and each arm lags a little more by
                // lagPh.
                var ph = Mathf.Repeat(phase + (a.pair == 1 ? 0.5f : 0f) - a.lagPh, 1f);
                float pull, cross;
                // Before the thrust point the pull eases up to 1 and the curl grows; after it the
                // pull falls quadratically back and the curl swings the other way.
                if (ph < PowerAt) { var e = ph / PowerAt; pull = e * e * (3f - 2f * e); cross = Mathf.Lerp(0.5f, 1f, pull) * a.curlK; }
                else { var e = (ph - PowerAt) / (1f - PowerAt); pull = (1f - e) * (1f - e); cross = -0.6f * Mathf.Sin(Mathf.PI * e) * a.curlK; }
                // Maps the pull into 0.3 to 0.95, scales it by the stroke's strength, down to 80%
                // when still, adds the sprouting throat and subtracts 0.2 per unit of forward
                // speed.
                pull = Mathf.Lerp(0.3f, BeatStill, pull) * a.amp * Mathf.Lerp(0.8f, 1f, moving) + throat - Mathf.Max(0f, vel.z) * 0.2f;
                var baseA = Mathf.Lerp(a.aOut, a.aIn, pull) + a.side * lag.x * 60f; // his look swinging carries them along
                // Left roots sit off the left edge and right roots off the right, in units where
                // the height is 1 and the width is aspect.
                var rootX = a.side < 0 ? -a.root.x : (aspect + a.root.x);
                var seed = a.offset * 37f;
                var sway = new Vector2(Mathf.PerlinNoise(now * 0.45f + seed, 0.3f) - 0.5f, Mathf.PerlinNoise(1.7f, now * 0.45f + seed) - 0.5f) * 0.05f;
                var start = new Vector2(rootX, a.root.y) + lag * 0.5f + sway;
                // sprouting and gathering: the roots pulled back along the in-direction
                var back = Dir(a.aIn);
                start -= back * lift;
                // a random twitch now and then while flying
                if (state == State.Up && now >= a.nextTwitch) {
                    // After Begin the first pass only schedules; later passes kick the spring
                    // velocities harder toward the tip (u to the power 1.5).
                    if (a.nextTwitch > 0f) { var along = (Random.value < 0.5f ? -1f : 1f) * Random.Range(150f, 320f); for (int i = 0; i < n; i++) a.vels[i] += along * Mathf.Pow(i / (float)(n - 1), 1.5f); }
                    a.nextTwitch = now + Random.Range(1.6f, 4.2f); }
		// seg is the step in viewport heights and segPx the sprite scale, both sized per arm.
		var seg = SegLen * a.size;
                var segPx = segVH * a.size;
                a.seen = false;

                for (int i = 0; i < n; i++)
                {
                    var u = i / (float)(n - 1);
                    var stir = (Mathf.PerlinNoise(now * 0.8f + seed, i * 0.22f) - 0.5f) * 16f;
                    var wave = WaveDeg * Mathf.Sin((now * 1.45f + a.offset) * Mathf.PI * 2f - i * 0.7f) * PowerAt;
                    // The angle accumulates down the chain, so each segment's curl and noise bend
                    // everything after it; the noise weighs 0.25 at the root and 1 at the tip.
                    baseA += a.curl * (cross * CurlDeg * Mathf.Pow(u, 1.2f) + (stir + wave) * (Buildup + (1f - Buildup) * u));
                    var dir = Dir(baseA) + lean * (u * u);
                    // Atan2(x, y) inverts Dir, so with no lean this gives back baseA, within a
                    // turn of 360 degrees.
                    var segA = Mathf.Atan2(dir.x, dir.y) * Mathf.Rad2Deg;
                    // An unprimed arm snaps to its pose with no motion.
                    if (!a.primed) { a.angs[i] = segA; a.vels[i] = 0; }
                    else // a damped spring per segment, stiffer at the root
                    {
                        var pw = Mathf.Lerp(420f, 75f, u);
                        // Stiffness falls from 420 at the root to 75 at the tip; the damping is
                        // 0.42 of the critical value, so the segments overshoot and settle.
                        var pz = 2f * Mathf.Sqrt(pw) * OutTime;
                        for (int sub = 0; sub < substeps; sub++)
                        { a.vels[i] += (Mathf.DeltaAngle(a.angs[i], segA) * pw - a.vels[i] * pz) * st; a.angs[i] += a.vels[i] * st; }
                    }
                    var ang = a.angs[i];
                    // sprouting root first, gathering tip first
                    var life = Mathf.Clamp01((gathered * 1.35f - u * 0.6f) / 0.4f);
                    var sr = a.segs[i];
                    // A hidden segment does not advance start, so the next one begins at the same
                    // point.
                    if (life <= 0.01f) { if (sr.enabled) sr.enabled = false; continue; }
                    var pulse = 1f + 0.08f * Mathf.Sin(now * 4.2f + seed - i * 0.65f);
                    var t = sr.transform;
                    t.position = cam.ViewportToWorldPoint(new Vector3(start.x / aspect, start.y, depth));
                    // The angle is negated because Dir turns clockwise while an Euler z turn is
                    // counter-clockwise.
                    t.rotation = cam.transform.rotation * Quaternion.Euler(0f, 0f, -ang);
                    // The width shrinks to 70% and the length to zero as life fades, with an 8%
                    // width pulse running down the chain.
                    t.localScale = new Vector3(segPx * (0.7f + 0.3f * life) * pulse, segPx * life, 1f);
                    if (!sr.enabled) sr.enabled = true;
                    // Each segment advances 88% of its length times life, so neighbours overlap.
                    start += Dir(ang) * (seg * Overlap * life); // a length each, none leaving gaps
                    var tipAt = new Vector2(start.x / aspect, start.y);
                    a.tip = tipAt;
                    // The arm counts as seen if any segment end lies inside the viewport.
                    if (tipAt.x > 0f && tipAt.x < 1f && tipAt.y > 0f && tipAt.y < 1f) a.seen = true;
                }
                a.primed = true;
            }
        }

        /// <summary>
        /// 0 degrees points up and 90 points right.
        /// </summary>
        private static Vector2 Dir(float deg)
        {
            var a = Mathf.Deg2Rad * deg;
            return new Vector2(Mathf.Sin(a), Mathf.Cos(a));
        }

        // the tentacle sprites, parented to the view camera
        private static void Build(Camera cam, SpriteRenderer head)
        {
            // Build rebuilds the whole hierarchy under the new camera, giving each arm one
            // renderer per segment sprite, all disabled until Draw places them.
            if (artRoot) Object.Destroy(artRoot);
            artRoot = new GameObject("HNR_WitheromeoTentacles");
            artRoot.transform.SetParent(cam.transform, false);
            artRoot.layer = head.gameObject.layer;
            var n = segSprites.Length;
            for (int k = 0; k < arms.Length; k++)
            {
                var a = arms[k];
                // True when sin(aIn) is above zero, so the arms curling in from the left (aIn 128,
                // 82, 52) are mirrored and the one at -128 is not.
                a.flip = Mathf.Cos((a.aIn + 90f) * Mathf.Deg2Rad) < Mathf.Cos((a.aIn - 90f) * Mathf.Deg2Rad);
                a.segs = new SpriteRenderer[n];
                for (int i = 0; i < n; i++)
                {
                    var o = new GameObject($"tentacle{k}_{i}");
                    o.transform.SetParent(artRoot.transform, false);
                    o.layer = head.gameObject.layer;
                    var sr = o.AddComponent<SpriteRenderer>();
                    sr.sprite = segSprites[i];
                    sr.sharedMaterial = WitheromeoShoulder.ViewMat;
                    sr.sortingLayerID = head.sortingLayerID;
                    // Each segment sorts one step lower than the one before, so the root draws
                    // over the tip and all sit behind the head.
                    sr.sortingOrder = head.sortingOrder - 2 - i; // behind his head, nearest bit first
                    sr.flipX = a.flip;
                    // From 0.62 at the root up to 1 at the tip.
                    var bright = Mathf.Lerp(Beat, 1f, Mathf.Pow(i / (float)Mathf.Max(1, n - 1), 0.7f)); // darker at the root
                    sr.color = new Color(bright, bright, bright, 1f);
                    sr.enabled = false;
                    a.segs[i] = sr;
                }
            }
            Plugin.Log.LogInfo($"[witheromeo] flight: {arms.Length} tentacles of {n} segments in the view");
        }

        [HarmonyPatch(typeof(ENT_Player), "IsFlying")]
        private static class NoFall
        {
            // while flying the player counts as flying
            private static void Postfix(ENT_Player __instance, ref bool __result)
            {
                // Only turns a false result true, and only for the local player object, so other
                // entities are unaffected.
                if (!__result && Flying && __instance == ENT_Player.playerObject) __result = true;
            }
        }
    }
}
