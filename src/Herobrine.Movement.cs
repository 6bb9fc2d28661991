using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace HerobrineNotRemoved
{
    public partial class Herobrine : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Where his body should point, given where he is and where he is drawn to go. The aim is
        /// slid along whatever he is about to meet ahead of him, and kept flat on the ground. Rays
        /// round his body push him off walls, and in the air off the floor and ceiling too.
        /// </summary>
        Vector3 Steer(Vector3 aim, Vector3 from, bool ground = false)
        {
            var dir = aim - from;
            if (ground) dir.y = 0f;
            // With no real distance to cover there is no heading, and zero is returned.
            if (dir.sqrMagnitude < 1e-4f) return Vector3.zero;
            dir.Normalize();

            var o = transform.position;
            var ch = height;
            if (ground)
            {
                // On foot the cast starts 0.75 up and is shortened to match, never below 0.85.
                // This way low steps are not taken for walls.
                o += Vector3.up * 0.75f; ch = Mathf.Max(height - 0.75f, 0.85f);
            }
            // Looks ahead about 0.6 s of travel, kept between 1.2 and 3. At a speed of 4 that is
            // 2.4.
            var look = Mathf.Clamp(velocity.magnitude * 0.6f, 1.2f, 3f);

            var d = Sweep(o, ch, dir, look, out var h);
            if (d < look)
            {
                // Along the surface ahead
                var normal = h.normal;
                // A flattened normal from a near-flat surface is almost zero. It is then replaced
                // by the way back along his heading.
                if (ground) { normal.y = 0f; normal = normal.sqrMagnitude > 1e-4f ? normal.normalized : -dir; }
                var glide = Vector3.ProjectOnPlane(dir, normal);
                // Heading almost straight into the surface leaves nothing to slide along, so a way
                // round is picked by score. In the air, the third and fourth entries of candidates
                // are tried as they stand.
                if (glide.sqrMagnitude < 0.05f)
                {
                    var best = Vector3.zero; var bestScore = -1f;
                    var side = Vector3.Cross(Vector3.up, normal).normalized;
                    var cand = candidates;
                    cand[0] = side; cand[1] = -side;
                    int n = ground ? 2 : 4;
                    for (int k = 0; k < n; k++)
                    {
                        var c = (cand[k] + normal * 0.2f).normalized;
                        // Score is the free distance up to 2, plus a bias toward the way he is
                        // already moving.
                        var s = Sweep(o, ch, c, 2f, out _) + Vector3.Dot(c, velocity.normalized) * 0.3f;
                        if (s > bestScore) { bestScore = s; best = c; }
                    }
                    glide = best;
                }
                // q is 0 at the edge of the look-ahead and 1 when touching the surface. With d at
                // three quarters of look, q = 0.25 and the turn weight is 0.65.
                float q = 1f - d / look;
                dir = Vector3.Slerp(dir, (glide.normalized + normal * 0.25f * q).normalized, Mathf.Clamp01(0.4f + q));
            }

            // Repeller: six rays out at each height, each hit pushing him the other way
            var push = Vector3.zero;
            var mid = transform.position;
            foreach (var frac in ground ? GroundHeights : AirHeights)
            {
                var point = mid + Vector3.up * (height * frac);
                for (int k = 0; k < 6; k++)
                {
                    // The fan of six rays is turned by seed.
                    var a = k * 60f + seed;
                    var dirK = Quaternion.Euler(0f, a, 0f) * Vector3.forward;
                    if (!Physics.Raycast(point, dirK, out var hit, 1.15f, blockMask, QueryTriggerInteraction.Ignore)) continue;
                    // A hit 0.4 away pushes with weight 1, and one 0.775 away with weight 0.5.
                    push -= dirK * (1f - (hit.distance - 0.4f) / 0.75f);
                }
            }

            if (ground)
            {
                // On the ground only the flat part of the push counts
                push.y = 0f;
                var aim2 = dir + push * 0.35f; aim2.y = 0f;
                return aim2.sqrMagnitude > 1e-4f ? aim2.normalized : dir;
            }

            // In the air, off the floor below and the ceiling above
            if (Physics.Raycast(mid + Vector3.up * 0.4f, Vector3.down, out var down, 1.15f, blockMask, QueryTriggerInteraction.Ignore))
                push += Vector3.up * (1f - (down.distance - 0.4f) / 0.75f);
            if (Physics.Raycast(mid + Vector3.up * (height - 0.4f), Vector3.up, out var up, 1.15f, blockMask, QueryTriggerInteraction.Ignore))
                push += Vector3.down * (1f - (up.distance - 0.4f) / 0.75f);
            return (dir + push * 0.35f).normalized;
        }

        /// <summary>
        /// Moves him by a step, sliding along whatever it runs into, up to three times.
        /// Returns whether he ran into a floor on the way down.
        /// </summary>
        bool Move(Vector3 step)
        {
            UpdateCrouch(step);

            var falling = false;
            // At most three slides, so a corner cannot loop forever.
            for (int i = 0; i < 3 && step.sqrMagnitude > 1e-8f; i++)
            {
                var len = step.magnitude;
                var dir = step / len;
                var d = Sweep(transform.position, height, dir, len, out var h);
                transform.position += dir * d;
                if (d >= len - 1e-4f) break;

                // Counts as meeting a floor only when the surface faces up and he was moving down.
                if (h.normal.y > 0.55f && dir.y < -0.05f) falling = true;
                // What is left of the step slides along the surface. vel is projected too, so the
                // next tick does not drive back into it.
                step = Vector3.ProjectOnPlane(dir * (len - d), h.normal);
                vel = Vector3.ProjectOnPlane(vel, h.normal);
            }
            return falling;
        }

        void UpdateCrouch(Vector3 step)
        {
            // && binds tighter than ||. He crouches either on a tapped crouch while walking, or in
            // the air when the path asks for it and has points left, outside Stare.
            bool want = crouchTapped && walking || (!walking && mode != Mode.Stare && pathCrouch && path.Count > 0);

            // Stays down while there is no room to stand up
            if (!want && crouching && !Fits(transform.position, Height)) want = true;

            // Goes down where crouched he gets further than standing
            if (!want && step.sqrMagnitude > 1e-6f)
            {
                // The test reaches 0.3 past the step, so he crouches a little before
                // reaching a low gap.
                var dir = step.normalized; var len = step.magnitude + 0.3f;
                var tall = Sweep(transform.position, Height, dir, len, out _);
                // Crouches only if standing is blocked and crouched gets more than 0.2 further.
                if (tall < len && Sweep(transform.position, CrouchHeight, dir, len, out _) > tall + 0.2f) want = true;
            }

            crouching = want;
            SetHeight(crouching ? CrouchHeight : Height);
        }

        void TrackProgress(Vector3 goal, Vector3 want, float dt)
        {
            bool tracking = mode == Mode.Chase || mode == Mode.Lunge;
            bool aiming = holding == HeldItem.Bow && seesNow;
            if (!tracking || aiming)
            {
                stuckFor = 0f; progressAt = Time.time; progressFrom = transform.position;
                return;
            }

            // Progress is sampled every 0.5 s. Each sample that finds too little movement while
            // wanting to move adds the elapsed time to stuckFor.
            if (Time.time - progressAt >= 0.5f)
            {
                var moved = Vector3.Distance(transform.position, progressFrom);
                if (want.sqrMagnitude > 0.25f && moved < speed * 0.5f * 0.25f) stuckFor += Time.time - progressAt; else stuckFor = 0f;
                progressAt = Time.time; progressFrom = transform.position;
                // After 1 s stuck the path is rebuilt on the next check.
                if (stuckFor >= 1f) repathAt = 0f;
            }

            if (walking)
            {
                // On foot he takes off after 1.2 s stuck. In the air he waits 2.5 s and then is
                // put back near the climber.
                if (stuckFor >= 1.2f) TakeOff("stuck on foot");
                return;
            }
            if (stuckFor >= 2.5f || noPathFor >= 2.5f)
            {
                // Both timers are cleared so the return does not fire again next frame.
                stuckFor = noPathFor = 0f;
                Plugin.Log.LogInfo("[herobrine] walled off: teleporting");
                var pl = ENT_Player.playerObject;
                if (pl != null) Return(pl, false);
            }
        }

        /// <summary>Whether a collider is part of the climber, so rays pass through him.</summary>
        static bool Mine(Collider c)
        {
            return c != null && c.GetComponentInParent<ENT_Player>() != null;
        }

        /// <summary>The floor a ray hits first, ignoring the climber and any Herobrine collider.</summary>
        bool FloorRay(Vector3 o, Vector3 d, float dist, out RaycastHit hit)
        {
            hit = default;
            bool have = false;
            int n = Physics.RaycastNonAlloc(o, d, castHits, dist, blockMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                var h = castHits[i];
                // The hits come back in no set order, so the nearest one is kept by hand. Only as
                // many hits as castHits holds are seen.
                if (have && h.distance >= hit.distance) continue;
                if (Mine(h.collider)) continue;
                if (h.collider.GetComponentInParent<Herobrine>() != null) continue;
                hit = h; have = true;
            }
            return have;
        }

        /// <summary>The floor a sphere cast hits first, skipping hits it starts inside, the climber and any Herobrine collider.</summary>
        bool FloorSphere(Vector3 o, float r, Vector3 d, float dist, out RaycastHit hit)
        {
            hit = default;
            bool have = false;
            int n = Physics.SphereCastNonAlloc(o, r, d, castHits, dist, blockMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                var h = castHits[i];
                // A hit at distance zero is one the sphere already overlaps at its start. Skipping
                // it means a floor he is standing in does not count as the floor below.
                if (h.distance <= 0f) continue;
                if (have && h.distance >= hit.distance) continue;
                if (Mine(h.collider)) continue;
                if (h.collider.GetComponentInParent<Herobrine>() != null) continue;
                hit = h; have = true;
            }
            return have;
        }

        /// <summary>Reads the floor under the climber and how long he has been on it.</summary>
        void WatchGround(ENT_Player pl, float dt)
        {
            if (!layersLogged)
            {
                layersLogged = true;
                Plugin.Log.LogInfo(string.Format("[herobrine] layers: his mask {0:X}, climber {1} ({2})",
                    blockMask.value, LayerMask.LayerToName(pl.gameObject.layer), pl.gameObject.layer));
            }
            bool gnd = false;
            // If either call throws, the climber counts as off the ground.
            try { gnd = pl.IsGrounded(true) && !pl.IsHanging(); } catch { }
            // Time on the floor, and time off it
            if (gnd) { airFor = 0f; groundFor += dt; }
            else { airFor += dt; if (airFor > (rage ? 4f : 2f)) groundFor = 0f; else groundFor += dt; }

            playerOnFloor = false;
            var c = pl.cCon;
            if (c != null)
            {
                var b = c.bounds;
                // The ray reaches from the controller's centre to 0.8 past its bottom.
                if (FloorRay(b.center, Vector3.down, b.extents.y + 0.8f, out var h))
                {
                    playerFloor = h.point; playerOnFloor = true;
                }
                else playerFloor = new Vector3(b.center.x, b.min.y, b.center.z);
            }
        }

        // ---- Back onto the floor, and walking using it ---------------------

        bool WantsToWalk => rage ? groundFor >= 0.2f && airFor <= 4f : groundFor >= 5f && airFor <= 2f;

        /// <summary>Logs when his wish to walk changes: whether the climber has been on solid ground.</summary>
        void NoteWanting()
        {
            bool now = WantsToWalk;
            if (now != wantedToWalk)
                Plugin.Log.LogInfo(now ? "[herobrine] the climber has been on solid ground 5 s: walking when he can" : "[herobrine] the climber is off the ground");
            wantedToWalk = now;
        }

        /// <summary>A walkable floor under his feet, within reach below them.</summary>
        bool FloorBelow(Vector3 feet, float reach, out RaycastHit hit)
        {
            var o = feet + Vector3.up * 0.45f;
            return FloorSphere(o, 0.36f, Vector3.down, reach + 0.4f + 0.05f, out hit) && hit.normal.y > 0.55f;
        }

        /// <summary>Whether two floor points are on one floor: nothing between them a little above it, and floor at the same height all along.</summary>
        bool SameFloor(Vector3 a, Vector3 b)
        {
            var up = Vector3.up * 0.95f;
            var ta = a + up;
            var tb = b + up;
            // The line between the two points, 0.95 above them, must be clear.
            if (FloorRay(ta, (tb - ta).normalized, Vector3.Distance(ta, tb), out _)) return false;

            // The floor is sampled about once a metre, with 2 to 16 segments. At 3.4 m apart there
            // are 4 segments, checked at a quarter, half and three quarters.
            int n = Mathf.Clamp(Mathf.CeilToInt(Vector3.Distance(a, b) / 1f), 2, 16);
            for (int i = 1; i < n; i++)
            {
                var foot = Vector3.Lerp(a, b, (float)i / n);
                if (!FloorRay(foot + Vector3.up * 1.5f, Vector3.down, 3f, out var hit)
                    || Mathf.Abs(hit.point.y - foot.y) > GroundSame) return false;
            }
            return true;
        }

        /// <summary>
        /// Whether he can come down here to walk: the climber on a floor near enough across, and he
        /// over a floor at its height that joins it.
        /// </summary>
        bool CanLand(ENT_Player pl, Vector3 goal)
        {
            if (!WantsToWalk || Time.time < landAgain) return false;

            string why = null;
            // Full reasons are logged at most once every 3 s. Otherwise a short reason is kept.
            bool loud = Time.time >= whyNotAt;
            var at = transform.position;
            float across = new Vector2(playerFloor.x - at.x, playerFloor.z - at.z).magnitude;

            if (!playerOnFloor)
            {
                why = "no floor found under the climber";
                // Everything a ray under the climber hits, triggers too, for the log
                if (loud && pl.cCon != null)
                {
                    var b = pl.cCon.bounds;
                    // Mask -1 with triggers included: every collider under the climber is listed,
                    // for the log only.
                    foreach (var hit in Physics.RaycastAll(b.center, Vector3.down, b.extents.y + 1.5f, -1, QueryTriggerInteraction.Collide))
                        why += string.Format(" | {0} layer {1} ({2}) trigger {3} at {4:0.##}",
                            hit.collider.name, LayerMask.LayerToName(hit.collider.gameObject.layer), hit.collider.gameObject.layer, hit.collider.isTrigger, hit.distance);
                }
            }
            else if (across > 12f) why = loud ? "too far across (" + across.ToString("0.#") + ")" : "too far across";
            else if (!FloorBelow(at, 4f, out var here)) why = "no floor under him";
            else
            {
                var feet = new Vector3(at.x, here.point.y, at.z);
                if (Mathf.Abs(feet.y - playerFloor.y) > GroundSame)
                    why = loud ? "floor heights " + feet.y.ToString("0.##") + " / " + playerFloor.y.ToString("0.##") : "floor heights";
                else if (!SameFloor(feet, playerFloor)) why = "not one floor with the climber";
            }

            if (why != null && loud)
            {
                whyNotAt = Time.time + 3f;
                Plugin.Log.LogInfo("[herobrine] not landing: " + why);
            }
            return why == null;
        }

        /// <summary>Decides, every so often, whether to come down and walk.</summary>
        void UpdateLanding(ENT_Player pl, Vector3 goal)
        {
            if (!WantsToWalk) { wantLand = false; rageLandSince = -1f; return; }

            // In a rage, after 5 s without getting down he drops to the floor under him instead
            if (rage)
            {
                if (rageLandSince < 0f) rageLandSince = Time.time;
                else if (Time.time - rageLandSince > 5f) { rageLandSince = -1f; RageToFloor(pl); return; }
            }

            if (wantLand)
            {
                // A landing not finished in 4 s (2 s in a rage) is dropped. Landing is then held
                // off until landAgain.
                if (Time.time - landingSince > (rage ? 2f : 4f)) { wantLand = false; landAgain = Time.time + (rage ? 0.3f : 2f); }
                return;
            }
            if (Time.time < nextLandCheck) return;
            // The landing test runs at most once every 0.25 seconds.
            nextLandCheck = Time.time + 0.25f;
            if (!CanLand(pl, goal)) return;
            wantLand = true; landingSince = Time.time;
            Plugin.Log.LogInfo("[herobrine] coming down to walk");
        }

        /// <summary>
        /// Rage, when he has not got down in time: down to the floor directly under him instead,
        /// if there is one at the climber's floor height and the whole body fits in it; otherwise
        /// back near the climber.
        /// </summary>
        void RageToFloor(ENT_Player pl)
        {
            var p = transform.position;
            // His own collider is off during the capsule check, so the check does not find him
            // standing in the space. It is switched back on below on both paths, before Return.
            if (col != null) col.enabled = false;

            bool done = false;
            if (playerOnFloor && FloorBelow(p, 60f, out var under)
                && Mathf.Abs(under.point.y - playerFloor.y) <= GroundSame)
            {
                // Set 0.02 above the floor so the capsule does not touch it.
                var feet = new Vector3(p.x, under.point.y + 0.02f, p.z);
                Ends(feet, Height, out var b, out var t);
                if (!Physics.CheckCapsule(b, t, 0.4f, blockMask, QueryTriggerInteraction.Ignore))
                {
                    HerobrineFX.Portal(p, feet, 0.4f, Height);
                    HerobrineFX.PlayNear(HerobrineFX.EndermanPortal, p + Vector3.up, 1f, 4f, 1f);
                    // prevTickPos and lastTickPos are moved with him, so the model, which is drawn
                    // between prevTickPos and his position, does not glide across the jump.
                    transform.position = prevTickPos = lastTickPos = feet;
                    velocity = intent = vel = Vector3.zero;
                    path.Clear();
                    Landed();
                    HerobrineFX.PlayNear(HerobrineFX.EndermanPortal, feet + Vector3.up, 1f, 4f, 1f);
                    done = true;
                }
            }

            if (col != null) col.enabled = true;
            Plugin.Log.LogInfo("[herobrine] rage: 5 s without getting down - " + (done ? "down to the floor below" : "back near the climber"));
            if (!done) Return(pl, true);
        }

        void Landed()
        {
            rageLandSince = -1f;
            walking = grounded = true;
            wantLand = false;
            airborneFor = routeBadFor = 0f;
            vel.y = 0f;
            path.Clear();
            HerobrineFX.PlayNear(HerobrineFX.Step, transform.position, 0.75f, 4f, 1f);
            Plugin.Log.LogInfo("[herobrine] on his feet");
        }

        internal void TakeOff(string why)
        {
            // Only from walking, and only once: takeoffAt of 0 or more means a takeoff is already
            // pending.
            if (!walking || takeoffAt >= 0f) return;
            // Jump now, and fly once the short delay has run
            keyJumpTap = true;
            takeoffAt = Time.time + UnityEngine.Random.Range(0.12f, 0.3f);
            landAgain = Time.time + (rage ? 0.8f : 3f);
            stuckFor = 0f;
            Plugin.Log.LogInfo("[herobrine] flying again (" + why + ")");
        }

        void FinishTakeOff()
        {
            // -1 means no takeoff pending.
            if (takeoffAt < 0f || Time.time < takeoffAt) return;
            takeoffAt = -1f;
            walking = grounded = false;
            holdUpUntil = Time.time + UnityEngine.Random.Range(0.25f, 0.5f);
        }

        void WalkChecks(ENT_Player pl, Vector3 goal, float dt)
        {
            FinishTakeOff();
            if (!walking || takeoffAt >= 0f) return;

            if (!WantsToWalk) { TakeOff("the climber left the floor"); return; }
            // In a rage he keeps walking through falls.
            if (!rage && !grounded && (airborneFor > 1.5f || transform.position.y < playerFloor.y - 2.5f)) { TakeOff("falling"); return; }

            // Whether he can still walk across to the climber's floor
            if (grounded && playerOnFloor && Time.time >= nextFloorCheck)
            {
                float ev1 = 0.2f;
                nextFloorCheck = Time.time + ev1;
                if (SameFloor(transform.position, playerFloor)) routeBadFor = 0f;
                else if ((routeBadFor += ev1) > 1f) TakeOff("no way across on foot");
            }
        }

        void WalkMove(Vector3 step, bool jumped)
        {
            bool was = grounded;

            // Across: sliding along walls, and stepping up onto a ledge low enough
            var flat = new Vector3(step.x, 0f, step.z);
            if (flat.sqrMagnitude > 1e-8f)
            {
                var len = flat.magnitude;
                var dir = flat / len;
                var d = Sweep(transform.position, height, dir, len, out var h);
                // Stepping up is tried only if he was on the ground at the start.
                if (d < len - 1e-4f && was)
                {
                    // A ledge: the same step from higher up, then settled back down onto it
                    var up = Sweep(transform.position, height, Vector3.up, 0.75f, out var upHit);
                    var raisedAt = transform.position + Vector3.up * up;
                    var d2 = Sweep(raisedAt, height, dir, len, out _);
                    // He steps up only if he rose at all and the raised sweep gets further than
                    // the blocked one.
                    if (up > 0.05f && d2 > d + 0.01f)
                    {
                        var cleared = raisedAt + dir * d2;
                        // He settles back down by the rise plus 0.05, so he lands on the ledge
                        // rather than hanging above it.
                        var back = Sweep(cleared, height, Vector3.down, up + 0.05f, out _);
                        transform.position = cleared + Vector3.down * back;
                        flat = Vector3.zero;
                    }
                }

                if (flat != Vector3.zero)
                {
                    for (int i = 0; i < 3 && flat.sqrMagnitude > 1e-8f; i++)
                    {
                        len = flat.magnitude;
                        dir = flat / len;
                        d = Sweep(transform.position, height, dir, len, out h);
                        transform.position += dir * d;
                        if (d >= len - 1e-4f) break;

                        var wall = h.normal;
                        wall.y = 0f;
                        // A normal with no flat part (floor or ceiling) gives nothing to slide
                        // along.
                        if (wall.sqrMagnitude < 1e-4f) break;
                        wall.Normalize();
                        flat = Vector3.ProjectOnPlane(dir * (len - d), wall);
                        var slid = Vector3.ProjectOnPlane(new Vector3(vel.x, 0f, vel.z), wall);
                        vel.x = slid.x;
                        vel.z = slid.z;
                        // Touching a wall drops the sprint.
                        keySprint = false;
                    }
                }
            }

            // Up and down. While walking he is pressed down a little so he keeps to slopes and steps
            float dy = step.y;
            // While walking he is pressed down at least 0.2, so he keeps to slopes and steps going
            // down.
            if (was && !jumped && dy <= 0f) dy = Mathf.Min(dy, -0.2f);

            if (Mathf.Abs(dy) > 1e-6f)
            {
                var to = dy > 0f ? Vector3.up : Vector3.down;
                var d = Sweep(transform.position, height, to, Mathf.Abs(dy), out var h);
                if (dy < 0f && d < Mathf.Abs(dy) - 1e-4f && h.normal.y > 0.55f)
                {
                    transform.position += to * d;
                    if (!grounded && airborneFor > 0.25f) HerobrineFX.PlayNear(HerobrineFX.Step, transform.position, 0.75f, 4f, 1f);
                    grounded = true; airborneFor = 0f; vel.y = 0f;
                    return;
                }
                // Pressed down but nothing under him: he falls by the plain step instead
                if (was && !jumped && dy < 0f && d >= Mathf.Abs(dy) - 1e-4f)
                {
                    dy = step.y;
                    d = Sweep(transform.position, height, to, Mathf.Abs(dy), out h);
                }
                transform.position += to * d;
                // A head bump stops the upward speed.
                if (dy > 0f && d < Mathf.Abs(dy) - 1e-4f) vel.y = 0f;
            }

            // Reached only when the downward step met no floor, so he is airborne. The time counts
            // in ticks.
            grounded = false;
            airborneFor += Tick;
        }

        // ---- The world he keeps up -----------------------------------------

        /// <summary>Now and then a cave sound, while he is not seen and is within 30 m.</summary>
        void Ambient(ENT_Player pl, bool sees, float dist)
        {
            if (Time.time < nextAmbient) return;
            nextAmbient = Time.time + UnityEngine.Random.Range(45f, 90f);
            if (!sees && dist < 30f) HerobrineFX.Play(HerobrineFX.CaveAmbient, Centre, 0.9f);
        }

        /// <summary>
        /// His speed now: at intervals he speeds up to a dash for a few seconds and slows down again.
        /// </summary>
        float CurrentSpeed()
        {
            if (nextDash < 0f) nextDash = Time.time + UnityEngine.Random.Range(DashGapMin, DashGapMax);
            if (dashStart < 0f)
            {
                // A dash when it is due, unless he is staring
                bool take = Time.time >= nextDash && mode != Mode.Stare;
                if (!take) return speed;
                dashStart = Time.time;
            }

            float e = Time.time - dashStart;
            // Ramps from speed to 6 over the first second, holds 6 until 5 s, and eases back
            // between 5 and 6 s. The next dash is then scheduled.
            if (e < 1f) return Mathf.Lerp(speed, 6f, Mathf.SmoothStep(0f, 1f, e / 1f));
            if (e < 5f) return 6f;
            if (e < 6f) return Mathf.Lerp(6f, speed, Mathf.SmoothStep(0f, 1f, (e - 1f - 4f) / 1f));
            dashStart = -1f;
            nextDash = Time.time + UnityEngine.Random.Range(DashGapMin, DashGapMax);
            return speed;
        }

        /// <summary>
        /// Starts a swing, unless one is under way and not yet half done.
        /// </summary>
        void Swing()
        {
            // attackTime below 0 means idle. A swing past halfway is restarted.
            if (attackTime < 0f || attackTime > 0.5f) attackTime = 0f;
        }

        /// <summary>Puts one skin part where it goes, on his prefab's own scale.</summary>
        void Pose(Transform part, float x, float y, float z, float xRot, float yRot, float zRot)
        {
            // Positions are in the skin's units, with x and z mirrored and y measured down from
            // 24, then scaled. Angles are radians, applied X, then Y, then Z.
            part.localPosition = new Vector3(-x, 24f - y, -z) * scale;
            part.localRotation = Quaternion.AngleAxis(zRot * Mathf.Rad2Deg, Vector3.forward)
                               * Quaternion.AngleAxis(yRot * Mathf.Rad2Deg, Vector3.up)
                               * Quaternion.AngleAxis(xRot * Mathf.Rad2Deg, Vector3.right);
        }

        /// <summary>
        /// Every part for every frame: the walk, the swing, crouching, breathing and the other poses,
        /// then a jitter in a rage.
        /// </summary>
        void Animate(float dt)
        {
            if (attackTime >= 0f)
            {
                // A swing runs attackTime from 0 to 1 over 0.3 seconds, then goes back to
                // -1.
                attackTime += dt / 0.3f;
                if (attackTime >= 1f) attackTime = -1f;
            }

            crouchAmount = crouching ? 1f : 0f;
            // How far through the current tick this frame is, used to draw between tick states.
            float fraction = Mathf.Clamp01(tickClock / Tick);
            float bodyYawNow = Mathf.LerpAngle(prevBodyYaw, bodyYaw, fraction);
            // The body's yaw is kept between ticks; the model is drawn along it each frame
            transform.rotation = Quaternion.Euler(0f, bodyYaw, 0f);
            model.rotation = Quaternion.Euler(0f, bodyYawNow, 0f);
            // The head turns toward the camera by at most 50 degrees either way.
            float turnToCam = Mathf.Clamp(Mathf.DeltaAngle(bodyYawNow, camYaw), -50f, 50f);
            float lookY = camPitch;

            float limbsI = Mathf.Lerp(prevLimbAmount, limbAmount, fraction);
            float limbsX = limbSwing - limbAmount * (1f - fraction);
            float flap = Time.time * 20f;
            float stride = limbsX * 0.6662f;
            float headPitch = lookY * Mathf.Deg2Rad;
            float headYaw = turnToCam * Mathf.Deg2Rad;

            // Each arm swings in step with the opposite leg: the right arm and left leg take the
            // phase offset by π.
            float armRX = Mathf.Cos(stride + Mathf.PI) * 2f * limbsI * 0.5f;
            float armRY = 0f, armRZ = 0f;
            float armLX = Mathf.Cos(stride) * 2f * limbsI * 0.5f;
            float armLY = 0f, armLZ = 0f;
            float legRX = Mathf.Cos(stride) * 1.4f * limbsI;
            float legLX = Mathf.Cos(stride + Mathf.PI) * 1.4f * limbsI;

            if (drawStart >= 0f)
            {
                // Drawing the bow: both arms raised along his gaze
                armRY = -0.1f + headYaw;
                armLY = 0.1f + headYaw + 0.4f;
                armRX = -Mathf.PI / 2f + headPitch;
                armLX = -Mathf.PI / 2f + headPitch;
            }
            else if (!scripted)
            {
                // The right arm held a little forward
                armRX = armRX * 0.5f - 0.31415927f;
            }

            ShowPull();

            // The swing: the body turns and the shoulders come round with it
            float swingY = 0f;
            float armRPosX = -5f, armRPosZ = 0f, armLPosX = 5f, armLPosZ = 0f;
            if (attackTime >= 0f)
            {
                float ay = attackTime;
                // The square root makes the body turn quickly early in the swing.
                swingY = Mathf.Sin(Mathf.Sqrt(ay) * Mathf.PI * 2f) * 0.2f;
                armRPosZ = Mathf.Sin(swingY) * 5f;
                armRPosX = -Mathf.Cos(swingY) * 5f;
                armLPosZ = -Mathf.Sin(swingY) * 5f;
                armLPosX = Mathf.Cos(swingY) * 5f;
                armRY += swingY;
                armLY += swingY;
                armLX += swingY;
                // 1 - (1 - t)^4: the arm comes down fast and eases out at the end.
                ay = 1f - attackTime;
                ay *= ay;
                ay *= ay;
                ay = 1f - ay;
                float pitch = Mathf.Sin(ay * Mathf.PI);
                float loose = Mathf.Sin(attackTime * Mathf.PI) * -(headPitch - 0.7f) * 0.75f;
                armRX -= pitch * 1.2f + loose;
                armRY += swingY * 2f;
                armRZ += Mathf.Sin(attackTime * Mathf.PI) * -0.4f;
            }

            // Crouching: the body bowed forward, the arms brought forward, everything lowered
            float ag = crouchAmount;
            float bodyBow = 0.5f * ag;
            armRX += 0.4f * ag;
            armLX += 0.4f * ag;
            float legZ = 4f * ag;
            float legY = 12f + 0.2f * ag;
            float headY = 4.2f * ag;
            float bodyY = 3.2f * ag;
            float armY = 2f + 3.2f * ag;
            // Breathing: the arms sway slowly
            armRZ += Mathf.Cos(flap * 0.09f) * 0.05f + 0.05f;
            armLZ -= Mathf.Cos(flap * 0.09f) * 0.05f + 0.05f;
            armRX += Mathf.Sin(flap * 0.067f) * 0.05f;
            armLX -= Mathf.Sin(flap * 0.067f) * 0.05f;
            if (shieldGo != null)
            {
                // The shield held up in front of him while it lasts
                bool up = Time.time < shieldUntil;
                if (up) { armLX = armLX * 0.5f - 0.9424779f; armLY = 0.5235988f; }
                // Only when it changes
                if (shieldGo.activeSelf != up) shieldGo.SetActive(up);
            }
            if (FireballBusy)
                FireballPose(ref armRX, ref armRY, ref armRZ, ref armLX, ref armLY, ref armLZ, ref bodyBow, ref legRX, ref legLX);
            if (orbiting)
            {
                OrbitPose(ref armRX, ref armRY, ref armRZ, ref armLX, ref armLY, ref armLZ, ref legRX, ref legLX, headPitch, headYaw);
                WaryPose(ref armRX, ref armRY, ref armRZ, ref armLX, ref armLY, ref armLZ, ref legRX, ref legLX, ref bodyBow);
                StartlePose(ref armRX, ref armRZ, ref armLX, ref armLZ, ref legRX, ref legLX, ref headPitch, ref bodyBow);
                if (seized != Seize.No) SeizedPose(ref armRX, ref armRY, ref armRZ, ref armLX, ref armLY, ref armLZ, ref legRX, ref legLX, ref bodyBow, headPitch);
            }

            // Life: a breath in the idle, so standing still reads as standing watching rather than as a mannequin
            LifeLayer(dt, ref armRX, ref armRY, ref armRZ, ref armLX, ref armLY, ref armLZ, ref legRX, ref legLX, ref bodyBow);

            // In a rage every part jitters, unless he has turned calm
            float k = TurnedCalm ? 0f : Shaking;
            // The jitter speed moves only halfway toward k. At k = 3 the noise runs twice as fast.
            float ks = 1f + (k - 1f) * 0.5f;
            // Noise is shifted by -0.5 so the jitter centres on zero.
            float JA(int part, int axis) { if (!rage) return 0f; return (Mathf.PerlinNoise(Time.time * 22f * ks + part * 7.3f, axis * 3.1f + seed) - 0.5f) * 0.7f * k; }
            float JR(int part, int axis) { if (!rage) return 0f; return (Mathf.PerlinNoise(Time.time * 18f * ks + part * 5.1f, axis * 2.3f + seed + 50f) - 0.5f) * 0.06f * k; }

            Pose(head, JA(0, 0), headY + JA(0, 1), JA(0, 2), headPitch + JR(0, 0), headYaw + JR(0, 1), JR(0, 2) + LifeTilt);
            Pose(body, JA(1, 0), bodyY + JA(1, 1), JA(1, 2), bodyBow + JR(1, 0), swingY + JR(1, 1), JR(1, 2));
            Pose(armR, armRPosX + JA(2, 0), armY + JA(2, 1), armRPosZ + JA(2, 2), armRX + JR(2, 0), armRY + JR(2, 1), armRZ + JR(2, 2));
            Pose(armL, armLPosX + JA(3, 0), armY + JA(3, 1), armLPosZ + JA(3, 2), armLX + JR(3, 0), armLY + JR(3, 1), armLZ + JR(3, 2));
            Pose(legR, -1.9f + JA(4, 0), legY + JA(4, 1), legZ + JA(4, 2), legRX + JR(4, 0), JR(4, 1), JR(4, 2));
            Pose(legL, 1.9f + JA(5, 0), legY + JA(5, 1), legZ + JA(5, 2), legLX + JR(5, 0), JR(5, 1), JR(5, 2));

            // Crouched, the model drops 2 skin units times scale.
            model.position = Vector3.Lerp(prevTickPos, transform.position, fraction) + Vector3.down * (2f * scale * ag);
            // The collider centre follows the drawn position, turned into local space and raised
            // to mid-height.
            if (col != null)
                col.center = transform.InverseTransformVector(Vector3.Lerp(prevTickPos, transform.position, fraction) - transform.position) + Vector3.up * (height * 0.5f);
        }
    }
}
