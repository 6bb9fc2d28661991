/*
 * Drives the dungeon view once per frame while the player is inside. Update clamps the frame time,
 * runs the death sequence when dying, and otherwise calls input, movement, aiming, interaction,
 * world, mob and ring steps in a fixed order, timing each stretch with Stopwatch marks that
 * FrameSlow reports. Move turns keys into a velocity and hands it to SlideAcross and Slide, which
 * sweep the player's box against tile colliders and can step up small ledges. Turn, Aim and Follow
 * then pose the body, head, shadow and camera from the new pos, so they must run after Move. Out
 * puts back the cameras, render settings and cursor the dungeon took over, and OnDestroy saves.
 */
using System;
using System.Text;
using UnityEngine;

namespace HerobrineNotRemoved
{
    public partial class DungeonWorld : MonoBehaviour
    {
        void Update()
        {
            // Called before the inside check, so it runs every frame whether or not the player is
            // in the dungeon.
            SaveDue();
            if (!inside) return;
            var player = ENT_Player.playerObject;
            var game = CL_GameManager.gMan;
            // If the player or the game manager has vanished, Out(true) takes the shorter teardown
            // path.
            if (player == null || game == null) { Out(true); return; }
            if (game.isPaused) return;
            if (!CL_GameManager.showCursor) CL_GameManager.showCursor = true;
            if (Cursor.lockState != CursorLockMode.None) Cursor.lockState = CursorLockMode.None;
            // Unscaled time ignores Time.timeScale, and the 0.05 s cap (one 20 Hz tick) means a
            // 0.3 s hitch advances everything by only 0.05 s.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            // While dying, only the ring music and the death playback advance; once PlayDeath
            // returns false the player leaves unless they are dead.
            if (dying)
            {
                RingMusic(dt, 0);
                if (PlayDeath(dt, player)) return;
                if (!player.dead) Out(false);
                return;
            }
            ItemCooldowns.Pass(dt);
            // One gate for all keyboard and mouse steps: closed while leaving, winning, with the
            // inventory UI open or with the console visible.
            bool input = !leaving && !Winning && !MinerInvUI.AnyOpen && !CommandConsole.IsConsoleVisible();
            bool overEye = input && OverEye();
            // A click over the eye toggles the cutaway, and aiming is false on that frame, so the
            // same click is not used for aiming or attacks.
            if (overEye && Input.GetMouseButtonDown(0)) ToggleCut();
            bool aiming = input && !overEye;
            lookingUp = AltHeld() & aiming;
            mainSpear = MCSpears.Of(Top(MinerInv.Selected));
            // Snapshot taken before any movement; the difference afterwards drives turning, limb
            // swing and footsteps.
            var before = pos;
            // t is moved forward by each FrameMark, while f0 keeps the frame's start for the total
            // in FrameSlow.
            long t = ProfStart(), f0 = t;
            TurnView(dt, input);
            Move(dt, input);
            FrameMark(0, ref t);
            Cutaway(dt);
            FrameMark(1, ref t);
            Aim(dt, aiming);
            Interact(dt, aiming);
            ArchieTick(dt, aiming);
            FrameMark(2, ref t);
            TickFurnaces(dt);
            TickChests(dt);
            WorldTick(dt, player);
            FrameMark(3, ref t);
            // The mob tick gets its own timing slot, but only while Winning.
            long w = Winning ? ProfStart() : 0L;
            TickMobs(dt, player);
            if (Winning) Prof(0, w);
            FrameMark(4, ref t);
            // The RestMark chain starts where FrameMark 4 ended, so restParts splits the stretch
            // that frameParts[5] measures as a whole.
            long r = t;
            RingTick(dt);
            RestMark(0, ref r);
            Eat(dt, aiming, player);
            CountAttack(dt, aiming);
            RestMark(1, ref r);
            if (aiming && eating is null && !Charging && !Using && casting == default(StaffCast) && Input.GetMouseButtonDown(0))
            {
                if (mainSpear != null) Jab();
                else attackTime = 0f;
            }
            // Only horizontal movement counts, so falling or jumping in place does not turn the
            // body or swing the limbs.
            var d = pos - before; d.y = 0f;
            float moved = d.magnitude;
            Turn(dt, d, moved);
            Release(dt, false);
            SprintDust(dt, moved);
            RestMark(2, ref r);
            // The speed in blocks per second over 20 is the distance per tick, times 4 and capped
            // at 1: moving 0.2 in 0.05 s is 4 blocks/s, giving 0.8. The blend 1 - 0.6^(dt*20) is
            // 0.4 per tick at any frame rate.
            limbAmount = Mathf.Lerp(limbAmount, Mathf.Min(moved / Mathf.Max(dt, 0.0001f) / 20f * 4f, 1f), 1f - Mathf.Pow(0.6f, dt * 20f));
            limbSwing += limbAmount * dt * 20f;
            if (InWater)
            {
                // In water the full 3D distance counts, so swimming straight up also makes sounds;
                // one sound plays about every 1.67 blocks (1 / 0.6).
                stepDist += (pos - before).magnitude * 0.6f;
                if (stepDist >= 1f && swimClips.Count > 0)
                {
                    stepDist -= 1f;
                    // Volume comes from the speed per tick with the horizontal parts weighted by
                    // 0.2, times 0.35 and capped at 1. The difference of two random values gives a
                    // pitch between 0.6 and 1.4, most often near 1.
                    var v = vel / 20f;
                    PlayLoose(swimClips[UnityEngine.Random.Range(0, swimClips.Count)],
                        Mathf.Min(1f, Mathf.Sqrt(v.x * v.x * 0.2f + v.y * v.y + v.z * v.z * 0.2f) * 0.35f),
                        1f + (UnityEngine.Random.value - UnityEngine.Random.value) * 0.4f);
                }
            }
            else if (grounded)
            {
                stepDist += moved * 0.6f;
                if (stepDist >= 1f && steps.Count > 0)
                {
                    stepDist -= 1f;
                    // With nothing underfoot, Bedrock's step sound is used.
                    BlockSound(Under() ?? Bedrock, SoundStep);
                }
            }
            // attackTime is -1 while idle; a swing counts from 0 to 1 over SwingSeconds and then
            // goes back to -1.
            if (attackTime >= 0f && (attackTime += dt / SwingSeconds) >= 1f) attackTime = -1f;
            DiscArmTimers(dt);
            RestMark(3, ref r);
            ShowHeld();
            RestMark(4, ref r);
            Animate();
            RestMark(5, ref r);
            PoseHeld(ref heldR, false);
            PoseHeld(ref heldL, true);
            PoseHeld(ref heldUR, false);
            PoseHeld(ref heldUL, true);
            PoseStaff(dt);
            RestMark(6, ref r);
            Follow(dt);
            RestMark(7, ref r);
            ShowBurning();
            RestMark(8, ref r);
            FrameMark(5, ref t);
            ShowOutline(dt);
            FrameMark(6, ref t);
            Crumbs(dt);
            Floor(dt);
            FrameMark(7, ref t);
            FrameSlow(f0);
            // Below VoidY FallOut may start the death sequence, and then the rest of this frame is
            // skipped.
            if (pos.y < VoidY && !leaving && !Winning)
            {
                FallOut(player);
                if (dying) return;
            }
            // fade climbs to 1 in 0.3 s while leaving and falls back to 0 in 0.45 s otherwise; the
            // player is taken out only when it is full.
            fade = Mathf.MoveTowards(fade, leaving ? 1f : 0f, dt / (leaving ? 0.3f : 0.45f));
            if (leaving && fade >= 1f) Out(false);
        }

        /// <summary>
        /// Stores the milliseconds since t in restParts[i] and moves t forward, so consecutive
        /// calls time consecutive stretches; 20,000 ticks at a frequency of 10,000,000 give 2 ms.
        /// </summary>
        void RestMark(int i, ref long t)
        {
            long now = System.Diagnostics.Stopwatch.GetTimestamp();
            restParts[i] = (now - t) * 1000f / System.Diagnostics.Stopwatch.Frequency;
            t = now;
        }

        /// <summary>
        /// Works like RestMark but fills the coarser frameParts; each index must stay within that
        /// array and line up with FrameNames.
        /// </summary>
        void FrameMark(int i, ref long t)
        {
            long now = System.Diagnostics.Stopwatch.GetTimestamp();
            frameParts[i] = (now - t) * 1000f / System.Diagnostics.Stopwatch.Frequency;
            t = now;
        }

        /// <summary>Logs where a slow frame's time went, at most every two seconds.</summary>
        void FrameSlow(long f0)
        {
            // g is Unity's whole frame and f is the part since f0. A log line is written when the
            // frame took 30 ms or more, or our part took 8 ms or more, and at least 2 s have
            // passed since the last one.
            float f = MsSince(f0), g = Time.unscaledDeltaTime * 1000f;
            if (g < 30f && f < 8f || Time.unscaledTime - frameLogged < 2f) return;
            frameLogged = Time.unscaledTime;
            var b = new StringBuilder(string.Format("[dungeon] slow frame: {0:0} ms, ours {1:0.0} ms (", g, f));
            for (int k = 0; k < frameParts.Length; k++)
                b.Append(k == 0 ? "" : ", ").Append(FrameNames[k]).Append(' ').Append(frameParts[k].ToString("0.0"));
            // The collection sizes give context for the timings, since work grows with them.
            b.Append(string.Format("); cells {0}, faint {1}, mobs {2}, flecks {3}", cells.Count, cutShown.Count, mobs.Count, flecks.Count));
            // the finer breakdown only when that stretch of the frame is the spike
            if (frameParts[5] > 8f)
            {
                b.Append("; rest:");
                for (int k = 0; k < restParts.Length; k++) b.Append(' ').Append(RestNames[k]).Append(' ').Append(restParts[k].ToString("0.0"));
                b.Append("; ring:");
                for (int k = 0; k < ringParts.Length; k++) b.Append(' ').Append(RingNames[k]).Append(' ').Append(ringParts[k].ToString("0.0"));
                b.Append(string.Format("; ring cols {0}, pillar {1}", RingColCount, RingPillarAway >= 0 ? RingPillarAway.ToString("0") + " away" : "none"));
            }
            Plugin.Log.LogInfo(b.ToString());
        }

        /// <param name="gone">the player or the game is gone: only the camera masks and pixel lights are put back</param>
        internal void Out(bool gone = false)
        {
            // A second call does nothing once inside is false.
            if (!inside) return;
            DeathCut();
            TomeOut();
            ArchieOut();
            // inside is cleared before the restoring starts, so Update skips the dungeon body from
            // the next frame even if a later step throws.
            inside = false;
            StopRingMusic();
            WinClear(true);
            ClearPlayerEffects();
            // A failure here is only logged, so the rest of the teardown still runs.
            try { TridentsHome(); }
            catch (Exception e) { Plugin.Log.LogWarning("[dungeon] tridents home: " + e.Message); }
            Release(0, true);
            StopEating();
            ClearCrumbs();
            // Only the camera masks, pixel lights, hud reference and hotbar choice are reset on
            // this path; the other settings are left as they are and no fade or sound is played.
            if (gone)
            {
                try
                {
                    foreach (var p in camMasks) if (p.Key != null) p.Key.cullingMask = p.Value;
                    camMasks.Clear(); lightMasks.Clear();
                    QualitySettings.pixelLightCount = wasPixelLights; hud = null;
                    MinerInv.Unchoose();
                }
                catch (Exception e) { Plugin.Log.LogWarning("[dungeon] out (gone): " + e); }
                // Outside the try, so the clock thaws and the stage hides even if restoring
                // settings threw.
                SceneClock.Thaw();
                cam.enabled = false; stage.gameObject.SetActive(false);
                OpenFurnace = null;
                LeaveFurnished();
                Plugin.Log.LogInfo("[dungeon] out (the run left)");
                return;
            }
            try
            {
                foreach (var p in camMasks) if (p.Key != null) p.Key.cullingMask = p.Value;
                camMasks.Clear();
                foreach (var p in lightMasks) if (p.Key != null) p.Key.cullingMask = p.Value;
                lightMasks.Clear();
                RenderSettings.fog = wasFog; RenderSettings.ambientMode = wasAmbientMode; RenderSettings.ambientLight = wasAmbient;
                QualitySettings.pixelLightCount = wasPixelLights;
                if (hud != null) hud.SetActive(hudWasOn);
                hud = null;
                CL_GameManager.showCursor = wasShowCursor;
                // The cursor is locked again whatever its state was on entry, since Update forced
                // it to None.
                Cursor.lockState = CursorLockMode.Locked;
                AudioListener.pause = wasListenerPause;
                var g = ENT_Player.playerObject;
                // Skipped when PausedField is null.
                if (g != null) PausedField?.SetValue(g, false);
                MinerInv.Unchoose();     // the hotbar slot comes back
                MinerInvUI.Hide();
                CL_GameManager.RefreshTimescale();
            }
            catch (Exception e) { Plugin.Log.LogWarning("[dungeon] out: " + e); }
            SceneClock.Thaw();
            cam.enabled = false; stage.gameObject.SetActive(false);
            OpenFurnace = null;
            LeaveFurnished();
            // Any exception from the vignette is ignored, so the sound and log still follow.
            try { CL_UIManager.instance?.FlashVignette("fade"); } catch { }
            Play(through, 0.3f, 1.25f);
            Plugin.Log.LogInfo("[dungeon] out");
        }

        void OnDestroy()
        {
            // what's built is kept when the component goes
            try { SaveNow(); }
            catch (Exception e) { Plugin.Log.LogWarning("[dungeon] keeping, going: " + e.Message); }
        }

        void Move(float dt, bool input)
        {
            // Runs before FluidMove so that it can use the result of this frame's scan.
            ScanFluids();
            var wish = Vector3.zero;
            if (input)
            {
                if (Input.GetKey(KeyCode.W)) wish.z++;
                if (Input.GetKey(KeyCode.S)) wish.z--;
                if (Input.GetKey(KeyCode.D)) wish.x++;
                if (Input.GetKey(KeyCode.A)) wish.x--;
            }
            // The wish is turned by the camera yaw viewShown, so W always points away from the
            // camera.
            wish = Quaternion.Euler(0f, viewShown, 0f) * wish;
            bool moving = wish.sqrMagnitude > 0f;
            // Taken before sneaking is read again, so the ceiling check applies only to someone
            // who was crouched.
            bool wasCrouched = sneaking && crouchTall > 0f;
            sneaking = input && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift));
            // no standing up under a ceiling
            if (!sneaking && wasCrouched && Blocked(pos - new Vector3(Half, 0f, Half), pos + new Vector3(Half, Tall * stature, Half)))
                sneaking = true;
            bool doubleTap = false;
            if (input)
                foreach (var k in MoveKeys)
                    if (Input.GetKeyDown(k))
                    {
                        // A double tap is the same movement key pressed again within 0.35 s.
                        doubleTap |= k == lastTap && Time.unscaledTime - lastTapAt < 0.35f;
                        lastTap = k;
                        lastTapAt = Time.unscaledTime;
                    }
            bool ctrl = input && (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl));
            if (!sprinting && moving && (ctrl || doubleTap) && !sneaking && eating is null && !Using && CanSprint())
                sprinting = true;
            // Sprinting stops as soon as any condition for starting it fails, apart from the key
            // itself.
            if (sprinting && (!moving || sneaking || !(eating is null) || Using || !CanSprint()))
                sprinting = false;
            bool jump = input && Input.GetKey(KeyCode.Space);
            // When FluidMove returns true it has handled this frame's movement, and the land
            // physics below is skipped.
            if (FluidMove(dt, wish, jump, input, moving)) return;
            // The factors multiply: sneaking while eating gives Speed * 0.3 * 0.2 = 0.06 * Speed.
            // Sprinting cannot be combined with either, because of the checks above.
            float speed = Speed * (sprinting ? 1.3f : 1f) * (sneaking ? 0.3f : 1f) * (eating is null && !Using ? 1f : 0.2f) * ArchieSlow;
            if (moving) wish = wish.normalized * speed;
            // Friction that does not depend on frame rate: at dt 0.05 the grip is about 0.5 on the
            // ground (1 - 1e-6^0.05) and about 0.21 in the air (1 - 0.01^0.05).
            float grip = 1f - Mathf.Pow(grounded ? 1e-6f : 0.01f, dt);
            vel.x = Mathf.Lerp(vel.x, wish.x, grip);
            vel.z = Mathf.Lerp(vel.z, wish.z, grip);
            if (grounded && jump)
            {
                vel.y = JumpSpeed;
                if (sprinting && moving)
                {
                    // A sprint jump adds 4 blocks per second along the move direction.
                    var boost = wish.normalized * 4f;
                    vel.x += boost.x;
                    vel.z += boost.z;
                }
                Tire(sprinting ? 0.2f : 0.05f);
            }
            // Falling speed is capped at 60 blocks per second.
            vel.y = Mathf.Max(vel.y - Gravity * dt, -60f);
            bool wasGrounded = grounded;
            // Cleared here and set again only by SlideOnce when a downward move lands on a box.
            grounded = false;
            float dx = vel.x * dt, dz = vel.z * dt;
            // The edge hold applies only when standing and not rising, so a sneak jump can still
            // leave a ledge.
            if (sneaking && wasGrounded && vel.y <= 0f) BackOffEdge(ref dx, ref dz);
            var from = pos;
            SlideAcross(dx, dz, wasGrounded && vel.y <= 0f);
            Slide(1, vel.y * dt);
            // Exhaustion is 0.1 per block sprinted, measured from the distance actually covered
            // after collisions.
            if (sprinting && grounded) Tire(0.1f * new Vector2(pos.x - from.x, pos.z - from.z).magnitude);
        }

        /// <summary>Whether hunger doesn't apply to the current body.</summary>
        static bool Hungerless() => CuprumBody.Is(ENT_Player.playerObject) || WBonesKit.Is(ENT_Player.playerObject) || EndPillarBody.Is(ENT_Player.playerObject) || Witheromeo.Is(ENT_Player.playerObject);
        /// <summary>Sprinting needs more than six food, unless hunger doesn't apply.</summary>
        static bool CanSprint() => Hungerless() || MCSurvival.Food > 6;
        /// <summary>
        /// Exhaustion is added only for bodies that feel hunger.
        /// </summary>
        static void Tire(float f) { if (!Hungerless()) MCSurvival.AddExhaustion(f); }

        /// <summary>A ledge while you sneak: holds the player at the edge instead of letting them off. Pulls back a little on each axis until the feet rest on tile.</summary>
        void BackOffEdge(ref float dx, ref float dz)
        {
            while (dx != 0f && !Footing(pos + new Vector3(dx, 0f, 0f))) dx = Mathf.Abs(dx) < 0.05f ? 0f : dx - 0.05f * Mathf.Sign(dx);
            while (dz != 0f && !Footing(pos + new Vector3(0f, 0f, dz))) dz = Mathf.Abs(dz) < 0.05f ? 0f : dz - 0.05f * Mathf.Sign(dz);
            // each axis alone might still step off when both together cross a corner
            while (dx != 0f && dz != 0f && !Footing(pos + new Vector3(dx, 0f, dz)))
            { dx = Mathf.Abs(dx) < 0.05f ? 0f : dx - 0.05f * Mathf.Sign(dx); dz = Mathf.Abs(dz) < 0.05f ? 0f : dz - 0.05f * Mathf.Sign(dz); }
            // The loops above shrink a step by 0.05 toward zero, e.g. 0.12 → 0.07 → 0.02 → 0. An
            // axis that ends at zero has its velocity cleared so speed does not build up against
            // the edge.
            if (dx == 0f) vel.x = 0f;
            if (dz == 0f) vel.z = 0f;
        }

        /// <summary>Ground under the feet for sneaking: anything solid within 0.6 below the player's whole footprint.</summary>
        bool Footing(Vector3 p) => Blocked(p - new Vector3(Half, 0.6f, Half), p + new Vector3(Half, 0f, Half));

        /// <summary>
        /// True when at least one collider box overlaps the given box.
        /// </summary>
        bool Blocked(Vector3 min, Vector3 max) => CollidersIn(min, max).Count > 0;

        // Sprinting on the ground kicks up flakes of the tile underfoot, one per tick.
        void SprintDust(float dt, float moved)
        {
            // The clock resets when not sprinting, so the first flake comes a full tick after a
            // sprint starts.
            if (!sprinting || !grounded || moved <= 0f) { sprintClock = 0f; return; }
            // The clock runs at 20 ticks per second: one flake per frame at dt 0.05, and about one
            // every three frames at 60 fps.
            sprintClock += dt * 20f;
            while (sprintClock >= 1f)
            {
                sprintClock -= 1f;
                string block = Under();
                var tex = block != null ? FaceTex(block) : null;
                if (tex == null) continue; // nothing underfoot to show
                // A random spot within the footprint, just above the feet.
                var at = new Vector3(pos.x + (UnityEngine.Random.value - 0.5f) * Half * 2f, pos.y + 0.1f, pos.z + (UnityEngine.Random.value - 0.5f) * Half * 2f);
                // Flakes are thrown back against the horizontal velocity per tick and mostly
                // upward, with a little random spread.
                var push = new Vector3(-vel.x / 20f * 4f + Rnd(0.4f), 1.5f + Rnd(0.4f), -vel.z / 20f * 4f + Rnd(0.4f));
                float mag = (UnityEngine.Random.value + UnityEngine.Random.value + 1f) * 0.15f;
                push = push.normalized * mag * 0.4f + Vector3.up * 0.1f;
                Fling(tex, at, push, 0.1f * (UnityEngine.Random.value * 0.5f + 0.5f), 0.6f);
            }
        }
        /// <summary>
        /// Gives a uniform random value between -r and r.
        /// </summary>
        static float Rnd(float r) => (UnityEngine.Random.value * 2f - 1f) * r;

        /// <summary>Sweeps at most 0.4 blocks per pass, so a fast move can't tunnel through a tile.</summary>
        void Slide(int axis, float d)
        {
            // Splits the move into equal passes no longer than 0.4, so a move of three times 0.4
            // takes three passes.
            int passes = Mathf.Max(1, Mathf.CeilToInt(Mathf.Abs(d) / 0.4f));
            // Once a pass is stopped the remaining ones are skipped, since SlideOnce has already
            // placed the player against the box.
            for (int i = 0; i < passes; i++) if (!SlideOnce(axis, d / passes)) return;
        }

        /// <summary>One step along an axis: moves freely, or stops against the nearest box ahead and returns false. Boxes the player already overlapped don't stop it.</summary>
        bool SlideOnce(int axis, float d)
        {
            var p = pos;
            p[axis] += d;
            var min = p - new Vector3(Half, 0f, Half);
            var max = p + new Vector3(Half, Height, Half);
            var hits = CollidersIn(min, max);
            var befMin = pos - new Vector3(Half, 0f, Half);
            var befMax = pos + new Vector3(Half, Height, Half);
            // Starts at the far extreme, so Min or Max picks the nearest face ahead.
            float edge = d > 0 ? float.MaxValue : float.MinValue;
            bool any = false;
            foreach (var c in hits)
            {
                var a = c;
                // A box is ignored when its near face is already behind the player's leading face
                // before the move: moving +x with the box's max x at 5.3, a box whose min x is 5.2
                // is skipped.
                if (d > 0 ? a.min[axis] < befMax[axis] - 0.0001f : a.max[axis] > befMin[axis] + 0.0001f) continue;
                any = true;
                edge = d > 0 ? Mathf.Min(edge, a.min[axis]) : Mathf.Max(edge, a.max[axis]);
            }
            if (!any) { pos = p; return true; }
            // The player is stopped 0.0001 short of the face, so the next overlap test does not
            // count touching as a hit. On y, moving down puts the feet on top and sets grounded,
            // moving up puts the head under the box, and vel.y is zeroed either way.
            if (axis == 0) p.x = d > 0 ? edge - Half - 0.0001f : edge + Half + 0.0001f;
            else if (axis == 2) p.z = d > 0 ? edge - Half - 0.0001f : edge + Half + 0.0001f;
            else { p.y = d < 0 ? edge : edge - Height - 0.0001f; vel.y = 0; if (d < 0) grounded = true; }
            pos = p;
            return false;
        }

        /// <summary>Moves across the floor; when a wall cut the move short and stepping is allowed, tries again from up to 0.6 higher and keeps that if it got further and came down on something.</summary>
        void SlideAcross(float dx, float dz, bool canStep)
        {
            var start = pos;
            var startVel = vel;
            Slide(0, dx);
            Slide(2, dz);
            var flat = pos;
            float got = new Vector2(flat.x - start.x, flat.z - start.z).sqrMagnitude;
            // The step-up is tried only when allowed and when the flat move fell short of the full
            // squared distance.
            if (!canStep || got >= dx * dx + dz * dz - 1e-6f) return;
            bool flatGrounded = grounded;
            var flatVel = vel;
            // Retries from the start position, raised by up to 0.6 with the move done at that
            // height.
            pos = start;
            vel = startVel;
            Slide(1, 0.6f);
            // The rise can be less than 0.6 when a ceiling is close.
            float up = pos.y - start.y;
            Slide(0, dx);
            Slide(2, dz);
            grounded = false;
            // Drops back by the rise plus a little; grounded becomes true again only if something
            // is landed on.
            Slide(1, -up - 0.001f);
            // The stepped path is kept only if it went further, landed and ended higher than the
            // start.
            if (new Vector2(pos.x - start.x, pos.z - start.z).sqrMagnitude > got + 1e-6f && grounded && pos.y > start.y + 0.001f)
            {
                // The rise is subtracted from stepShown so the rig is drawn at the old height and
                // eases up as Aim decays the offset.
                stepShown -= pos.y - start.y;
                vel = new Vector3(startVel.x, 0f, startVel.z);
                return;
            }
            // Otherwise the flat result is put back in full, including grounded and velocity.
            pos = flat;
            vel = flatVel;
            grounded = flatGrounded;
        }

        void Aim(float dt, bool input)
        {
            // A smoothing factor of about 0.55 per 20 Hz tick at any frame rate.
            float tk = 1f - Mathf.Pow(0.45f, dt * 20f);
            bool aimedMouse = false;
            float mouseYaw = 0f;
            var aimRay = cam.ScreenPointToRay(Input.mousePosition);
            if (input)
            {
                // A level plane 0.9 above the feet, in world space; the hit point is taken
                // back into local space.
                var facing = new Plane(Vector3.up, transform.TransformPoint(pos + Vector3.up * 0.9f));
                if (facing.Raycast(aimRay, out float at))
                {
                    Vector3 ap = transform.InverseTransformPoint(aimRay.GetPoint(at));
                    var d = ap - pos; d.y = 0;
                    // A hit within 0.1 of the player is ignored, since its direction would be
                    // unstable.
                    aimedMouse = d.sqrMagnitude > 0.01f;
                    mouseYaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
                }
            }
            hasMouseNow = aimedMouse;
            mouseYawNow = mouseYaw;
            if (throws.Count > 0) aimYaw += Mathf.DeltaAngle(aimYaw, throwYaw) * (1f - Mathf.Pow(0.3f, dt * 20f)); // watches the throw
            else if (input && Input.GetMouseButton(0) && aimBlock && aimOk && mainSpear == null
                     && !Charging && eating is null)
            {
                // Turns the yaw and head toward the centre of the aimed cell as seen from the eye,
                // with the pitch clamped to between -60 and 70.
                var toC = (Vector3)aimCell + Vector3.one * 0.5f - Eye;
                float dh = new Vector2(toC.x, toC.z).magnitude;
                aimYaw += Mathf.DeltaAngle(aimYaw, Mathf.Atan2(toC.x, toC.z) * Mathf.Rad2Deg) * tk;
                headPitch += (Mathf.Clamp(Mathf.Atan2(-toC.y, Mathf.Max(dh, 0.01f)) * Mathf.Rad2Deg, -60, 70) - headPitch) * tk;
            }
            else if (input && (Input.GetMouseButton(0) || Input.GetMouseButton(1)))
            {
                if (aimedMouse) aimYaw += Mathf.DeltaAngle(aimYaw, mouseYaw) * tk;
                if (new Plane(Vector3.up, transform.TransformPoint(pos)).Raycast(aimRay, out float at2))
                {
                    Vector3 ap = transform.InverseTransformPoint(aimRay.GetPoint(at2));
                    var d = ap - pos; d.y = 0;
                    // A small downward tilt from the feet-level hit: a hit 1.62 * stature away
                    // gives 45° * 0.15 = 6.75°, and the result never exceeds 10°.
                    headPitch += (Mathf.Min(Mathf.Atan2(1.62f * stature, Mathf.Max(d.magnitude, 0.01f)) * Mathf.Rad2Deg * 0.15f, 10) - headPitch) * tk;
                }
            }
            else Wander(dt, aimedMouse, mouseYaw);
            const float relax = 0.0001f;
            // At dt 0.05 the offset keeps 0.0001^0.05 ≈ 0.63 of itself, so a 0.5 step-up shows
            // -0.5, then about -0.32, and it snaps to 0 below 0.001.
            stepShown = Mathf.Abs(stepShown) < 0.001f ? 0 : stepShown * Mathf.Pow(relax, dt);
            rig.localPosition = pos + Vector3.up * stepShown;
            // round shadow on the floor, fading with height
            float floorY = FloorBelow(pos.x, pos.z, pos.y);
            // With no floor found, -10 is used, which keeps the shadow hidden.
            if (floorY == float.MinValue) floorY = -10;
            float above = pos.y - floorY;
            shadow.gameObject.SetActive(floorY > -10 && above < 4);
            shadow.localPosition = new Vector3(pos.x, floorY + 0.015f, pos.z);
            // Alpha is 0.6 on the floor and reaches 0 at 4 above, e.g. 0.3 at 2 above.
            shadowMat.color = new Color(1, 1, 1, Mathf.Clamp01(0.6f * (1f - above / 4f)));
        }

        void Turn(float dt, Vector3 d, float moved)
        {
            float wanted = bodyYaw;
            // Follows the move direction only above 1 block per second.
            if (moved > 1f * dt)
            {
                var face = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
                // Moving more than 95° away from the aim makes the body face the opposite way, so
                // the player walks backwards.
                wanted = Mathf.Abs(Mathf.DeltaAngle(face, aimYaw)) > 95f ? face + 180f : face;
            }
            // Later overrides win: winning over throwing, and throwing over an attack swing.
            if (attackTime >= 0f) wanted = aimYaw;
            if (throws.Count > 0) wanted = throwYaw;
            bool win = Winning && winBody != null;
            if (win) wanted = aimYaw;
            bodyYaw += Mathf.DeltaAngle(bodyYaw, wanted) * (1f - Mathf.Pow(win ? 0.88f : 0.7f, dt * 20f));
            float off = Mathf.DeltaAngle(bodyYaw, aimYaw);
            // The body is kept within 50° of the aim, whatever the blend above did.
            if (Mathf.Abs(off) > 50f) bodyYaw += off - Mathf.Sign(off) * 50f;
            // Wraps the yaw into [-180, 180) so DeltaAngle and the rotation stay consistent.
            bodyYaw = Mathf.Repeat(bodyYaw + 180f, 360f) - 180f;
            rig.localRotation = Quaternion.Euler(0f, bodyYaw, 0f);
        }

        void Follow(float dt)
        {
            // follow is the fraction of the gap left after one second, so a smaller value makes
            // the camera catch up faster.
            follow = Mathf.Lerp(follow, sprinting ? FollowRun : FollowWalk, 1f - Mathf.Pow(0.05f, dt));
            camAt = Vector3.Lerp(camAt, pos + Vector3.up * stature, 1f - Mathf.Pow(follow, dt));
            var pitch = ViewPitch;
            var dist = ViewDistance;
            if (winCam > 0f) // swings up to look straight down
            {
                // A smoothstep of winCam, so the camera starts and ends its swing gently while
                // pulling back up to 11 more.
                var w = winCam * winCam * (3 - 2 * winCam);
                pitch = Mathf.Lerp(pitch, 89.5f, w);
                dist += w * 11f;
            }
            var rot = Quaternion.Euler(pitch, viewShown, 0);
            // camAt is in this object's local space and is turned into world space before the
            // camera is set back dist along its view.
            cam.transform.SetPositionAndRotation(transform.TransformPoint(camAt) + rot * new Vector3(0, 0, -dist), rot);
            if (quake > 0f)                       // camera shake, dying away
            {
                cam.transform.position += rot * (Vector3)(UnityEngine.Random.insideUnitCircle * quake);
                // The shake amplitude falls by 0.5 per second until it reaches zero.
                quake = Mathf.Max(0f, quake - dt * 0.5f);
            }
        }
    }
}
