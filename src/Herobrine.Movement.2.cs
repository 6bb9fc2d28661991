/*
 * Moves and animates the hostile figure. Steer picks an obstacle-avoiding heading, and Move or
 * WalkMove sweep the capsule along it, sliding along whatever they hit. WatchGround, WantsToWalk,
 * UpdateLanding and CanLand decide when the player has stood on one floor long enough for him to
 * land beside them and walk. WalkChecks and TakeOff send him back into the air, and TrackProgress
 * notices when he is stuck and forces a repath, a takeoff or a teleport back near the player.
 * TakeOff only schedules the switch through takeoffAt, and FinishTakeOff, called first in
 * WalkChecks, completes it once that time passes. Animate runs each frame and blends the previous
 * and current tick state into limb angles, which it hands to Pose.
 */
using UnityEngine;

namespace HerobrineNotRemoved;

public partial class Herobrine : MonoBehaviour
{
    /// <summary>
    /// Returns a unit heading from `from` toward aim, bent around nearby geometry, or zero when aim
    /// is within 0.01 units (squared length under 1e-4). With ground set, the aim is flattened
    /// first and the ground branch at the end keeps the result level.
    /// </summary>
    Vector3 Steer(Vector3 aim, Vector3 from, bool ground = false)
    {
        Vector3 want = aim - from;
        if (ground)
            want.y = 0f;
        if (want.sqrMagnitude < 1e-4f)
            return Vector3.zero;

        want.Normalize();
        Vector3 at = base.transform.position;
        float r = height;
        // For walking, the probe starts 0.75 higher with a shorter capsule, so ledges up to the
        // 0.75 step-up that WalkMove attempts are not treated as walls; the height never drops
        // below 0.85.
        if (ground)
        {
            at += Vector3.up * .75f;
            r = Mathf.Max(height - .75f, .85f);
        }

        // Look-ahead grows with speed: at speed 4 it is 2.4, at speed 1 it is 0.6 clamped up to
        // 1.2, and at speed 10 it is 6 clamped down to 3.
        float range = Mathf.Clamp(velocity.magnitude * .6f, 1.2f, 3f);
        float firstMove = Sweep(at, r, want, range, out RaycastHit hit);
        // Sweep returns the free distance, so a value under range means something lies within the
        // look-ahead and hit describes it.
        if (firstMove < range)
        {
            Vector3 face = hit.normal;
            if (ground)
            {
                face.y = 0f;
                // A floor or ceiling normal has nothing left once flattened, so the heading just
                // pushes straight back against the aim.
                face = face.sqrMagnitude > 1e-4f ? face.normalized : -want;
            }

            Vector3 along = Vector3.ProjectOnPlane(want, face);
            // When the aim points almost straight into the surface, sliding along it gives next to
            // nothing, so a sideways direction is scored instead.
            if (along.sqrMagnitude < Tick)
            {
                Vector3 sideways = Vector3.zero;
                float spaceAt = -1f;
                Vector3 tryLeft = Vector3.Cross(Vector3.up, face).normalized;
                candidates[0] = tryLeft;
                candidates[1] = -tryLeft;
                // Walking only scores the two entries filled just above; in the air, four entries
                // of candidates are scored and the last two keep whatever they already hold.
                int ticks = ground ? 2 : 4;
                for (int i = 0; i < ticks; i++)
                {
                    Vector3 dir = (candidates[i] + face * .2f).normalized;
                    // The score is free distance over 2 units plus a bonus for agreeing with the
                    // current velocity, which biases the choice toward the side he is already
                    // moving. A zero velocity normalises to zero and adds no bias.
                    float space = Sweep(at, r, dir, 2f, out _) + Vector3.Dot(dir, velocity.normalized) * SneakScale;
                    if (space > spaceAt)
                    {
                        spaceAt = space;
                        sideways = dir;
                    }
                }

                along = sideways;
            }

            // t measures how close the hit is. A hit at 0.3 of a 1.5 range gives t = 0.8 and a
            // blend clamped to 1, so the heading turns fully along the surface; a hit at 1.2 gives
            // t = 0.2 and a 0.6 blend.
            float t = 1f - firstMove / range;
            want = Vector3.Slerp(want, (along.normalized + face * Faint * t).normalized, Mathf.Clamp01(.4f + t));
        }

        // Short-range repulsion: six rays spaced 60 degrees apart, rotated by seed, are cast at
        // each height fraction in the list, and each hit pushes the heading away.
        Vector3 p = Vector3.zero;
        at = base.transform.position;
        foreach (float h in ground ? GroundHeights : AirHeights)
        {
            Vector3 d = at + Vector3.up * (height * h);
            for (int i = 0; i < 6; i++)
            {
                float yaw = i * 60f + seed;
                Vector3 we = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
                if (Physics.Raycast(d, we, out RaycastHit blocked, FbStrike1, blockMask, QueryTriggerInteraction.Ignore))
                {
                    // The push weight falls with distance: a hit at 0.4 weighs 1, one at 0.55
                    // weighs 0.8, and closer than 0.4 weighs more than 1.
                    p -= we * (1f - (blocked.distance - .4f) / .75f);
                }
            }
        }

        if (ground)
        {
            p.y = 0f;
            // Walking ignores vertical push and mixes the push in at 0.35. If the two cancel, it
            // keeps the plain heading.
            Vector3 open = want + p * .35f;
            open.y = 0f;
            return open.sqrMagnitude > 1e-4f ? open.normalized : want;
        }

        // In the air, floor and ceiling rays add up and down push using the same falloff, keeping
        // him off both.
        if (Physics.Raycast(at + Vector3.up * .4f, Vector3.down, out hit, FbStrike1, blockMask, QueryTriggerInteraction.Ignore))
            p += Vector3.up * (1f - (hit.distance - .4f) / .75f);
        if (Physics.Raycast(at + Vector3.up * (height - .4f), Vector3.up, out RaycastHit next, FbStrike1, blockMask, QueryTriggerInteraction.Ignore))
            p += Vector3.down * (1f - (next.distance - .4f) / .75f);

        return (want + p * .35f).normalized;
    }

    /// <summary>
    /// Sweeps the capsule along step in up to three pieces. After each hit, the leftover travel and
    /// vel are both projected onto the hit surface, so he slides rather than stops. Returns true if
    /// any hit was floor-like (normal y above 0.55) while moving down. UpdateCrouch runs first so
    /// the sweeps use the new height.
    /// </summary>
    bool Move(Vector3 step)
    {
        UpdateCrouch(step);
        bool landed = false;
        for (int bounce = 0; bounce < 3 && step.sqrMagnitude > 1e-8f; bounce++)
        {
            float dist = step.magnitude;
            Vector3 go = step / dist;
            float open = Sweep(base.transform.position, height, go, dist, out RaycastHit hit);
            base.transform.position += go * open;
            // The small tolerance treats a sweep that fell short only by rounding as complete.
            if (open >= dist - .0001f) break;

            if (hit.normal.y > .55f && go.y < -.05f)
                landed = true;
            step = Vector3.ProjectOnPlane(go * (dist - open), hit.normal);
            vel = Vector3.ProjectOnPlane(vel, hit.normal);
        }

        return landed;
    }

    /// <summary>
    /// The local standUp becomes the new crouching value, so true selects CrouchHeight. Each check
    /// runs only while no earlier one has set it.
    /// </summary>
    void UpdateCrouch(Vector3 step)
    {
        bool standUp = crouchTapped && walking;

        if (!standUp && !walking && mode != Mode.Stare && pathCrouch && path.Count > 0)
        {
            standUp = true;
        }

        // Crouching is kept while the full Height would not fit at the current position.
        if (!standUp && crouching && !Fits(base.transform.position, Height))
            standUp = true;

        if (!standUp && step.sqrMagnitude > 1e-6f)
        {
            Vector3 dir = step.normalized;
            float v = step.magnitude + SneakScale;
            float left = Sweep(base.transform.position, Height, dir, v, out _);
            // Crouches when the full-height sweep along the step (extended by SneakScale) is
            // blocked but the crouched capsule gets more than 0.2 further.
            if (left < v && Sweep(base.transform.position, CrouchHeight, dir, v, out _) > left + .2f)
                standUp = true;
        }

        crouching = standUp;
        SetHeight(crouching ? CrouchHeight : Height);
    }

    /// <summary>
    /// Only tracks progress in the default or Lunge mode; &amp;&amp; binds tighter than ||, so
    /// holding the bow while seeing the target also resets the timers.
    /// </summary>
    void TrackProgress(Vector3 goal, Vector3 want, float dt)
    {
        if (mode != default && mode != Mode.Lunge || holding == HeldItem.Bow && seesNow)
        {
            stuckFor = 0f;
            progressAt = Time.time;
            progressFrom = base.transform.position;
            return;
        }

        // Every half second, movement since the last sample is compared with a fraction of speed.
        // Failing samples add their elapsed time to stuckFor; any good sample clears it. One
        // second stuck forces a repath.
        if (Time.time - progressAt >= .5f)
        {
            float advanced = Vector3.Distance(base.transform.position, progressFrom);
            if (want.sqrMagnitude > Faint && advanced < speed * .5f * Faint)
                stuckFor += Time.time - progressAt;
            else
                stuckFor = 0f;

            progressAt = Time.time;
            progressFrom = base.transform.position;
            if (stuckFor >= 1f)
                repathAt = 0f;
        }

        if (walking)
        {
            if (stuckFor >= 1.2f)
                TakeOff("stuck on foot");
            return;
        }

        // In the air, 2.5 s stuck, or 2.5 s without a path, teleports him back near the player and
        // clears both timers.
        if (stuckFor >= 2.5f || noPathFor >= 2.5f)
        {
            stuckFor = noPathFor = 0f;
            Plugin.Log.LogInfo("[herobrine] walled off: teleporting");
            ENT_Player player = ENT_Player.playerObject;
            if (player != null) Return(player, false);
        }
    }

    /// <summary>
    /// True when the collider belongs to a player object.
    /// </summary>
    static bool Mine(Collider c) => c != null && c.GetComponentInParent<ENT_Player>() != null;

    /// <summary>
    /// Returns the nearest hit that is neither a player nor any Herobrine. It shares the castHits
    /// buffer with FloorSphere, so each call overwrites the last and finds at most as many hits as
    /// the buffer holds. Hits arrive unordered, hence the nearest-distance search.
    /// </summary>
    bool FloorRay(Vector3 o, Vector3 d, float dist, out RaycastHit hit)
    {
        hit = default;
        bool found = false;
        int n = Physics.RaycastNonAlloc(o, d, castHits, dist, blockMask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < n; i++)
        {
            RaycastHit c = castHits[i];
            if (found && c.distance >= hit.distance) continue;
            if (Mine(c.collider)) continue;
            if (c.collider.GetComponentInParent<Herobrine>() != null) continue;
            hit = c;
            found = true;
        }
        return found;
    }

    bool FloorSphere(Vector3 o, float r, Vector3 d, float dist, out RaycastHit hit)
    {
        hit = default;
        bool found = false;
        int n = Physics.SphereCastNonAlloc(o, r, d, castHits, dist, blockMask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < n; i++)
        {
            RaycastHit c = castHits[i];
            // Unity reports distance 0 for colliders already overlapping the sphere at its start,
            // and these are skipped.
            if (c.distance <= 0f) continue;
            if (found && c.distance >= hit.distance) continue;
            if (Mine(c.collider)) continue;
            if (c.collider.GetComponentInParent<Herobrine>() != null) continue;
            hit = c;
            found = true;
        }
        return found;
    }

    /// <summary>
    /// Updates how long the player has been grounded or airborne, then locates the floor point
    /// under them. An exception from the player queries counts as not grounded.
    /// </summary>
    void WatchGround(ENT_Player pl, float dt)
    {
        if (!layersLogged)
        {
            layersLogged = true;
            Plugin.Log.LogInfo($"[herobrine] layers: his mask {blockMask.value:X}, " +
                               $"climber {LayerMask.LayerToName(pl.gameObject.layer)} ({pl.gameObject.layer})");
        }

        bool feetDown = false;
        try
        {
            feetDown = pl.IsGrounded(true) && !pl.IsHanging();
        }
        catch { }
        if (feetDown)
        {
            airFor = 0f;
            groundFor += dt;
        }
        else
        {
            airFor += dt;
            // Air time up to 2 s (4 s in rage) still counts toward groundFor, so short jumps don't
            // restart the wait to walk.
            if (airFor > (rage ? 4f : 2f))
                groundFor = 0f;
            else
                groundFor += dt;
        }

        playerOnFloor = false;

        if (pl.cCon != null)
        {
            Bounds shape = pl.cCon.bounds;
            // Casts from the controller centre down past the bottom of its bounds by HitCooldown.
            // Without a hit, playerFloor falls back to the bounds' bottom centre with
            // playerOnFloor left false.
            if (FloorRay(
                    shape.center,
                    Vector3.down,
                    shape.extents.y + HitCooldown,
                    out RaycastHit down))
            {
                playerFloor = down.point;
                playerOnFloor = true;
                return;
            }
            playerFloor = new Vector3(shape.center.x, shape.min.y, shape.center.z);
        }
    }

    bool WantsToWalk
    {
        get
        {
            // Calm needs 5 s on the ground with at most 2 s of air; rage needs only 0.2 s and
            // tolerates 4 s.
            if (!rage)
                return groundFor >= 5f && airFor <= 2f;
            return groundFor >= .2f && airFor <= 4f;
        }
    }

    void NoteWanting()
    {
        bool now = WantsToWalk;
        // Logs only when the answer changes.
        if (now != wantedToWalk)
            Plugin.Log.LogInfo(now
                ? "[herobrine] the climber has been on solid ground 5 s: walking when he can"
                : "[herobrine] the climber is off the ground");
        wantedToWalk = now;
    }

    /// <summary>
    /// A sphere of radius 0.36 dropped from 0.45 above the feet; only a surface with normal y above
    /// 0.55 counts as floor.
    /// </summary>
    bool FloorBelow(Vector3 feet, float reach, out RaycastHit hit)
    {
        Vector3 from = feet + Vector3.up * .45f;
        return FloorSphere(from, .36f, Vector3.down, reach + .4f + Tick, out hit)
               && hit.normal.y > .55f;
    }

    /// <summary>
    /// Two points share a floor when the line between them at 0.95 up is clear and every sample
    /// between them has ground within GroundSame of the straight line joining a and b.
    /// </summary>
    bool SameFloor(Vector3 a, Vector3 b)
    {
        Vector3 from = a + Vector3.up * .95f;
        Vector3 to = b + Vector3.up * .95f;
        if (FloorRay(from, (to - from).normalized, Vector3.Distance(from, to), out _))
            return false;

        // Samples scale with distance: points 7.3 apart give 8 steps and 7 samples; the count
        // stays within 2 to 16.
        int steps = Mathf.Clamp(Mathf.CeilToInt(Vector3.Distance(a, b)), 2, 16);
        for (int s = 1; s < steps; s++)
        {
            Vector3 pos = Vector3.Lerp(a, b, (float)s / steps);
            if (!FloorRay(pos + Vector3.up * 1.5f, Vector3.down, 3f, out RaycastHit floor)
                || Mathf.Abs(floor.point.y - pos.y) > GroundSame)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Runs the landing tests in order and returns true only when none yields a reason. first is
    /// true at most once per 3 s, and only then is the reason detailed and logged.
    /// </summary>
    bool CanLand(ENT_Player pl, Vector3 goal)
    {
        if (!WantsToWalk || Time.time < landAgain) return false;

        string reason = null;
        bool first = Time.time >= whyNotAt;
        Vector3 at = base.transform.position;
        // Only the horizontal distance to the player's floor point is measured.
        float gap = new Vector2(playerFloor.x - at.x, playerFloor.z - at.z).magnitude;
        if (!playerOnFloor)
        {
            reason = "no floor found under the climber";
            if (first && pl.cCon != null)
            {
                // The detailed log lists every hit on every layer, triggers included, to show what
                // FloorRay skipped or missed.
                foreach (RaycastHit h in Physics.RaycastAll(
                             pl.cCon.bounds.center, Vector3.down,
                             pl.cCon.bounds.extents.y + 1.5f, -1, QueryTriggerInteraction.Collide))
                    reason += $" | {h.collider.name} layer {LayerMask.LayerToName(h.collider.gameObject.layer)} " +
                              $"({h.collider.gameObject.layer}) trigger {h.collider.isTrigger} at {h.distance:0.##}";
            }
        }
        else if (gap > MinionGapMax)
            reason = first ? $"too far across ({gap:0.#})" : "too far across";
        else if (!FloorBelow(at, 4f, out RaycastHit floor))
            reason = "no floor under him";
        else
        {
            Vector3 underHim = new Vector3(at.x, floor.point.y, at.z);
            if (Mathf.Abs(underHim.y - playerFloor.y) > GroundSame)
                reason = first
                    ? $"floor heights {underHim.y:0.##} / {playerFloor.y:0.##}"
                    : "floor heights";
            else if (!SameFloor(underHim, playerFloor))
                reason = "not one floor with the climber";
        }

        if (reason != null && first)
        {
            whyNotAt = Time.time + 3f;
            Plugin.Log.LogInfo($"[herobrine] not landing: {reason}");
        }

        return reason == null;
    }

    /// <summary>
    /// A landing attempt gets 4 s (2 s in rage), then is dropped and retries are blocked until
    /// landAgain. New checks run at most once per Faint seconds.
    /// </summary>
    void UpdateLanding(ENT_Player pl, Vector3 goal)
    {
        if (!WantsToWalk)
        {
            wantLand = false;
            rageLandSince = -1f;
            return;
        }

        // In rage, wanting to walk for over 5 s without landing triggers RageToFloor. Landed
        // resets rageLandSince, so reaching the floor stops this timer.
        if (rage)
        {
            if (rageLandSince < 0f)
                rageLandSince = Time.time;
            else if (Time.time - rageLandSince > 5f)
            {
                rageLandSince = -1f;
                RageToFloor(pl);
                return;
            }
        }

        if (wantLand)
        {
            if (Time.time - landingSince > (rage ? 2f : 4f))
            {
                wantLand = false;
                landAgain = Time.time + (rage ? SneakScale : 2f);
            }

            return;
        }

        if (Time.time < nextLandCheck) return;
        nextLandCheck = Time.time + Faint;
        if (!CanLand(pl, goal)) return;

        wantLand = true;
        landingSince = Time.time;
        Plugin.Log.LogInfo("[herobrine] coming down to walk");
    }

    void RageToFloor(ENT_Player pl)
    {
        Vector3 at = base.transform.position;

        // His own collider is disabled so CheckCapsule does not find him at the spot he is
        // checking; it is re-enabled on both outcomes.
        Collider self = col;
        if (self != null) self.enabled = false;

        bool landed = false;
        // Drops straight down up to 60 units, but only onto a floor within GroundSame of the
        // player's floor and only if a 0.4-radius capsule fits there.
        if (playerOnFloor
            && FloorBelow(at, 60f, out RaycastHit floor)
            && Mathf.Abs(floor.point.y - playerFloor.y) <= GroundSame)
        {
            Vector3 down = new Vector3(at.x, floor.point.y + .02f, at.z);
            Ends(down, Height, out Vector3 p0, out Vector3 p1);
            if (!Physics.CheckCapsule(p0, p1, .4f, blockMask, QueryTriggerInteraction.Ignore))
            {
                HerobrineFX.Portal(at, down, .4f, Height);
                HerobrineFX.PlayNear(HerobrineFX.EndermanPortal, at + Vector3.up, 1f, 4f);
                // prevTickPos and lastTickPos are set too, so Animate's interpolation does not
                // slide the model down from the old height.
                base.transform.position = prevTickPos = lastTickPos = down;
                velocity = intent = vel = Vector3.zero;
                path.Clear();
                Landed();
                HerobrineFX.PlayNear(HerobrineFX.EndermanPortal, down + Vector3.up, 1f, 4f);
                landed = true;
            }
        }

        if (self != null) self.enabled = true;

        // The format {5f:0} prints the literal 5.
        Plugin.Log.LogInfo($"[herobrine] rage: {5f:0} s without getting down - " +
                           (landed ? "down to the floor below" : "back near the climber"));
        if (!landed)
            Return(pl, true);
    }

    /// <summary>
    /// Switches into walking on the ground and clears the path and the air and bad-route timers.
    /// </summary>
    void Landed()
    {
        rageLandSince = -1f;
        walking = grounded = true;
        wantLand = false;
        airborneFor = routeBadFor = 0f;
        vel.y = 0f;

        path.Clear();
        HerobrineFX.PlayNear(HerobrineFX.Step, base.transform.position, .75f);
        Plugin.Log.LogInfo("[herobrine] on his feet");
    }

    /// <summary>
    /// Schedules a takeoff rather than doing it: it is ignored unless walking with none pending. It
    /// taps jump, sets a random delay before FinishTakeOff completes the switch, and blocks landing
    /// for 3 s, or HitCooldown in rage. A takeoffAt of -1 means none is pending.
    /// </summary>
    internal void TakeOff(string why)
    {
        if (!walking || takeoffAt >= 0f) return;
        keyJumpTap = true;
        takeoffAt = Time.time + Random.Range(.12f, SneakScale);
        landAgain = Time.time + (rage ? HitCooldown : 3f);
        stuckFor = 0f;
        Plugin.Log.LogInfo($"[herobrine] flying again ({why})");
    }

    void FinishTakeOff()
    {
        if (takeoffAt < 0f || Time.time < takeoffAt) return;
        takeoffAt = -1f;
        walking = grounded = false;
        // Holds him rising for a random time between Faint and 0.5 s.
        holdUpUntil = Time.time + Random.Range(Faint, .5f);
    }

    /// <summary>
    /// FinishTakeOff runs first so a due takeoff completes; while one is pending, no further checks
    /// run.
    /// </summary>
    void WalkChecks(ENT_Player pl, Vector3 goal, float dt)
    {
        FinishTakeOff();
        if (!walking || takeoffAt >= 0f) return;

        if (!WantsToWalk)
        {
            TakeOff("the climber left the floor");
            return;
        }

        // In rage, he keeps walking even while falling.
        if (!rage && !grounded)
        {
            if (airborneFor > 1.5f || base.transform.position.y < playerFloor.y - 2.5f)
            {
                TakeOff("falling");
                return;
            }
        }

        // The shared-floor test runs every 0.2 s. Each failure adds 0.2 to routeBadFor, so just
        // over a second of consecutive failures sends him airborne, while one success clears it.
        if (grounded && playerOnFloor && Time.time >= nextFloorCheck)
        {
            const float TV_C_VERIFY = .2f;
            nextFloorCheck = Time.time + TV_C_VERIFY;
            if (SameFloor(base.transform.position, playerFloor))
                routeBadFor = 0f;
            else if ((routeBadFor += TV_C_VERIFY) > 1f)
                TakeOff("no way across on foot");
        }
    }

    /// <summary>
    /// Moves a walking step, horizontal first, then vertical. When blocked while grounded, it first
    /// tries stepping up onto the obstacle; otherwise it slides along walls.
    /// </summary>
    void WalkMove(Vector3 step, bool jumped)
    {
        bool wasGrounded = grounded;

        Vector3 side = new Vector3(step.x, 0f, step.z);
        if (side.sqrMagnitude > 1e-8f)
        {
            float dist = side.magnitude;
            Vector3 go = side / dist;
            float open = Sweep(base.transform.position, height, go, dist, out _);
            if (open < dist - .0001f && wasGrounded)
            {
                // Rises up to 0.75 (less under a low ceiling) and sweeps ahead at that height. If
                // that gets further than at floor level, he moves across and settles back down by
                // at most rise + Tick, and the horizontal move is done.
                float rise = Sweep(base.transform.position, height, Vector3.up, .75f, out _);
                Vector3 raised = base.transform.position + Vector3.up * rise;
                float ahead = Sweep(raised, height, go, dist, out _);
                if (rise > Tick && ahead > open + .01f)
                {
                    Vector3 over = raised + go * ahead;
                    float drop = Sweep(over, height, Vector3.down, rise + Tick, out _);
                    base.transform.position = over + Vector3.down * drop;
                    side = Vector3.zero;
                }
            }

            if (side != Vector3.zero)
            {
                for (int bounce = 0; bounce < 3 && side.sqrMagnitude > 1e-8f; bounce++)
                {
                    dist = side.magnitude;
                    go = side / dist;
                    open = Sweep(base.transform.position, height, go, dist, out RaycastHit hit);
                    base.transform.position += go * open;
                    if (open >= dist - .0001f) break;

                    Vector3 exit = hit.normal;
                    exit.y = 0f;
                    // A purely vertical normal gives no horizontal slide direction, so sliding
                    // stops.
                    if (exit.sqrMagnitude < 1e-4f) break;
                    exit.Normalize();
                    side = Vector3.ProjectOnPlane(go * (dist - open), exit);

                    Vector3 keep = Vector3.ProjectOnPlane(new Vector3(vel.x, 0f, vel.z), exit);
                    vel.x = keep.x;
                    vel.z = keep.z;
                    // Hitting a wall cancels sprint and trims horizontal vel to the slide
                    // direction.
                    keySprint = false;
                }
            }
        }

        float up = step.y;
        // When grounded and not jumping, the downward probe is at least 0.2, so he stays on slopes
        // and steps down stairs.
        if (wasGrounded && !jumped && up <= 0f)
            up = Mathf.Min(up, -.2f);

        if (Mathf.Abs(up) > 1e-6f)
        {
            Vector3 go = up > 0f ? Vector3.up : Vector3.down;
            float open = Sweep(base.transform.position, height, go, Mathf.Abs(up), out RaycastHit hit);
            // Floor found within the probe: he snaps onto it, becomes grounded, and plays a step
            // sound if he had been airborne more than Faint.
            if (up < 0f && open < Mathf.Abs(up) - .0001f && hit.normal.y > .55f)
            {
                base.transform.position += go * open;
                if (!grounded && airborneFor > Faint)
                    HerobrineFX.PlayNear(HerobrineFX.Step, base.transform.position, .75f);
                grounded = true;
                airborneFor = 0f;
                vel.y = 0f;
                return;
            }

            // The extended probe found no floor, meaning he walked off an edge, so only the real
            // step.y is applied instead of an extra 0.2 drop.
            if (wasGrounded && !jumped && up < 0f
                && open >= Mathf.Abs(up) - .0001f)
            {
                up = step.y;
                open = Sweep(base.transform.position, height, go, Mathf.Abs(up), out hit);
            }

            base.transform.position += go * open;
            // Rising into a ceiling zeroes upward velocity.
            if (up > 0f && open < Mathf.Abs(up) - .0001f) vel.y = 0f;
        }

        grounded = false;
        // Adds one Tick per call, so airborneFor assumes one call per tick.
        airborneFor += Tick;
    }

    void Ambient(ENT_Player pl, bool sees, float dist)
    {
        // The next time is rolled whether or not a sound plays, and the sound only plays when he
        // is unseen and within 30 units.
        if (Time.time < nextAmbient) return;
        nextAmbient = Time.time + Random.Range(FarAway, 90f);
        if (!sees && dist < 30f)
            HerobrineFX.Play(HerobrineFX.CaveAmbient, Centre, ThrowAfter);
    }

    /// <summary>
    /// Dash cycle: once due, and not in Stare, speed eases to 6 over 1 s, holds until 5 s, and
    /// eases back over the sixth second. At t = 0.5, SmoothStep gives 0.5, halfway between speed
    /// and 6. Stare only delays the start; a running dash finishes.
    /// </summary>
    float CurrentSpeed()
    {
        if (nextDash < 0f)
            nextDash = Time.time + Random.Range(DashGapMin, DashGapMax);

        if (dashStart < 0f)
        {
            if (Time.time < nextDash || mode == Mode.Stare)
                return speed;
            dashStart = Time.time;
        }

        float t = Time.time - dashStart;
        if (t < 1f)
            return Mathf.Lerp(speed, 6f, Mathf.SmoothStep(0f, 1f, t));
        if (t < 5f)
            return 6f;
        if (t < 6f)
            return Mathf.Lerp(6f, speed, Mathf.SmoothStep(0f, 1f, t - 5f));

        dashStart = -1f;
        nextDash = Time.time + Random.Range(DashGapMin, DashGapMax);
        return speed;
    }

    /// <summary>
    /// Restarts the swing only when none is running or it is past halfway, so repeated calls early
    /// in a swing don't reset it.
    /// </summary>
    void Swing()
    {
        if (attackTime < 0f || attackTime > .5f)
            attackTime = 0f;
    }

    /// <summary>
    /// Positions are in model units with x and z negated and y measured down from 24, then
    /// multiplied by scale. Angles are radians (57.29578 is 180/pi), and the product applies X,
    /// then Y, then Z.
    /// </summary>
    void Pose(Transform part, float x, float y, float z, float xRot, float yRot, float zRot)
    {
        part.localPosition = new Vector3(-x, 24f - y, -z) * scale;
        part.localRotation = Quaternion.AngleAxis(zRot * 57.295782f, Vector3.forward)
            * Quaternion.AngleAxis(yRot * 57.295782f, Vector3.up)
            * Quaternion.AngleAxis(xRot * 57.295782f, Vector3.right);
    }

    void Animate(float dt)
    {
        // attackTime runs from 0 to 1 over SneakScale seconds, then -1 marks no swing.
        if (attackTime >= 0f)
        {
            attackTime += dt / SneakScale;
            if (attackTime >= 1f)
                attackTime = -1f;
        }

        crouchAmount = crouching ? 1f : 0f;

        // blend is the fraction of the current tick elapsed. Only the model is interpolated
        // between the previous and current tick; the root takes bodyYaw directly.
        float blend = Mathf.Clamp01(tickClock / Tick);

        float yaw = Mathf.LerpAngle(prevBodyYaw, bodyYaw, blend);
        base.transform.rotation = Quaternion.Euler(0f, bodyYaw, 0f);
        model.rotation = Quaternion.Euler(0f, yaw, 0f);

        float limbBlend = Mathf.Lerp(prevLimbAmount, limbAmount, blend);
        // Steps the limb phase back by the part of this tick's limbAmount not yet reached.
        float limbPhase = limbSwing - limbAmount * (1f - blend);
        float swingRate = Time.time * 20f;
        float swing = limbPhase * .6662f;
        float pitch = camPitch * Mathf.Deg2Rad;
        float look = Mathf.Clamp(Mathf.DeltaAngle(yaw, camYaw), -50f, 50f) * Mathf.Deg2Rad;

        // Opposite arms and legs use a pi offset so they swing out of phase.
        float horizontal = Mathf.Cos(swing + Mathf.PI) * 2f * limbBlend * .5f;
        float horizontal1 = 0f;
        float depth1 = 0f;
        float horizontal2 = Mathf.Cos(swing) * 2f * limbBlend * .5f;
        float height1 = 0f;
        float depth2 = 0f;
        float depth = Mathf.Cos(swing) * 1.4f * limbBlend;
        float height2 = Mathf.Cos(swing + Mathf.PI) * 1.4f * limbBlend;

        // While drawing, both arms point forward along the camera pitch and look angle.
        if (drawStart >= 0f)
        {
            horizontal1 = -.1f + look;
            height1 = Last + look + .4f;
            horizontal = -Mathf.PI / 2f + pitch;
            horizontal2 = -Mathf.PI / 2f + pitch;
        }
        else if (!scripted)
        {
            horizontal *= .5f;
            horizontal -= Mathf.PI / 10f;
        }

        ShowPull();

        float armPitch = 0f;
        float armZ = -5f;
        float weaponPitch = 0f;
        float armZ2 = 5f;
        float left = 0f;
        if (attackTime >= 0f)
        {
            float count = attackTime;
            armPitch = Mathf.Sin(Mathf.Sqrt(count) * Mathf.PI * 2f) * .2f;
            weaponPitch = Mathf.Sin(armPitch) * 5f;
            armZ = -Mathf.Cos(armPitch) * 5f;
            left = -Mathf.Sin(armPitch) * 5f;
            armZ2 = Mathf.Cos(armPitch) * 5f;

            horizontal1 += armPitch;
            height1 += armPitch;
            horizontal2 += armPitch;

            // count = 1 - (1 - a)^4 eases out fast, so side peaks early: at a = 0.16, count is
            // about 0.5 and side is 1, dropping the arm by 1.2 radians plus the axis term.
            count = 1f - attackTime;
            count *= count;
            count *= count;
            count = 1f - count;
            float side = Mathf.Sin(count * Mathf.PI);
            float axisVolume = Mathf.Sin(attackTime * Mathf.PI) * -(pitch - ShieldUp) * .75f;

            horizontal -= side * 1.2f + axisVolume;
            horizontal1 += armPitch * 2f;
            depth1 += Mathf.Sin(attackTime * Mathf.PI) * -.4f;
        }

        // crouchAmount is 0 or 1 here, so each crouch offset is either fully on or off.
        float crouchDepthScale = crouchAmount;
        float stanceDepthOffset = .5f * crouchDepthScale;
        horizontal += .4f * crouchDepthScale;
        horizontal2 += .4f * crouchDepthScale;
        float stanceHeight = 4f * crouchDepthScale;
        float runHeight = MinionGapMax + .2f * crouchDepthScale;
        float stanceHeight1 = 4.2f * crouchDepthScale;
        float runHeight1 = Reach * crouchDepthScale;
        float backGuard = 2f + Reach * crouchDepthScale;

        // Small time-based sway keeps the arms moving at rest.
        depth1 += Mathf.Cos(swingRate * .09f) * Tick + Tick;
        depth2 -= Mathf.Cos(swingRate * .09f) * Tick + Tick;
        horizontal += Mathf.Sin(swingRate * .067f) * Tick;
        horizontal2 -= Mathf.Sin(swingRate * .067f) * Tick;

        if (shieldGo != null)
        {
            bool up = Time.time < shieldUntil;
            if (up)
            {
                horizontal2 *= .5f;
                horizontal2 -= Mathf.PI * 0.3f;
                height1 = Mathf.PI / 6f;
            }

            if (shieldGo.activeSelf != up) shieldGo.SetActive(up);
        }

        // The pose layers take and modify the angles by ref in sequence, so each one sees the
        // previous layers' results and their order matters.
        if (FireballBusy)
            FireballPose(ref horizontal, ref horizontal1, ref depth1, ref horizontal2, ref height1, ref depth2,
                ref stanceDepthOffset,
                ref depth, ref height2);

        if (orbiting)
        {
            OrbitPose(ref horizontal, ref horizontal1, ref depth1, ref horizontal2, ref height1, ref depth2,
                ref depth, ref height2,
                pitch, look);
            WaryPose(ref horizontal, ref horizontal1, ref depth1, ref horizontal2, ref height1, ref depth2,
                ref depth, ref height2, ref stanceDepthOffset);
            StartlePose(ref horizontal, ref depth1, ref horizontal2, ref depth2, ref depth, ref height2, ref pitch,
                ref stanceDepthOffset);
            if (seized != default)
                SeizedPose(ref horizontal, ref horizontal1, ref depth1, ref horizontal2, ref height1, ref depth2,
                    ref depth, ref height2, ref stanceDepthOffset, pitch);
        }

        LifeLayer(dt, ref horizontal, ref horizontal1, ref depth1, ref horizontal2, ref height1, ref depth2,
            ref depth, ref height2, ref stanceDepthOffset);

        // Shake noise only applies in rage. Subtracting 0.5 centres the Perlin value on zero, and
        // per-part and per-axis offsets keep the limbs from shaking in unison. AURA_CUT shifts
        // positions and ROAD_CUT shifts angles.
        float shake = TurnedCalm ? 0f : Shaking;
        float shakeRate = 1f + (shake - 1f) * .5f;
        float AURA_CUT(int part, int axis)
        {
            if (!rage)
                return 0f;

            return (Mathf.PerlinNoise(
                    Time.time * 22f * shakeRate + part * 7.3f,
                    axis * 3.1f + seed)
                    - .5f)
                * ShieldUp
                * shake;
        }

        float ROAD_CUT(int part, int axis)
        {
            if (!rage)
                return 0f;

            return (Mathf.PerlinNoise(
                    Time.time * 18f * shakeRate + part * 5.1f,
                    axis * 2.3f + seed + 50f)
                    - .5f)
                * TSwap
                * shake;
        }

        Pose(head, AURA_CUT(0, 0), stanceHeight1 + AURA_CUT(0, 1), AURA_CUT(0, 2),
            pitch + ROAD_CUT(0, 0), look + ROAD_CUT(0, 1), ROAD_CUT(0, 2) + LifeTilt);
        Pose(body, AURA_CUT(1, 0), runHeight1 + AURA_CUT(1, 1), AURA_CUT(1, 2),
            stanceDepthOffset + ROAD_CUT(1, 0), armPitch + ROAD_CUT(1, 1), ROAD_CUT(1, 2));
        Pose(armR, armZ + AURA_CUT(2, 0), backGuard + AURA_CUT(2, 1), weaponPitch + AURA_CUT(2, 2),
            horizontal + ROAD_CUT(2, 0), horizontal1 + ROAD_CUT(2, 1), depth1 + ROAD_CUT(2, 2));
        Pose(armL, armZ2 + AURA_CUT(3, 0), backGuard + AURA_CUT(3, 1), left + AURA_CUT(3, 2),
            horizontal2 + ROAD_CUT(3, 0), height1 + ROAD_CUT(3, 1), depth2 + ROAD_CUT(3, 2));
        Pose(legR, -1.9f + AURA_CUT(4, 0), runHeight + AURA_CUT(4, 1), stanceHeight + AURA_CUT(4, 2),
            depth + ROAD_CUT(4, 0), ROAD_CUT(4, 1), ROAD_CUT(4, 2));
        Pose(legL, 1.9f + AURA_CUT(5, 0), runHeight + AURA_CUT(5, 1), stanceHeight + AURA_CUT(5, 2),
            height2 + ROAD_CUT(5, 0), ROAD_CUT(5, 1), ROAD_CUT(5, 2));

        // The model is lowered by 2 scaled units while crouched.
        model.position = Vector3.Lerp(prevTickPos, base.transform.position, blend) + Vector3.down * (2f * scale * crouchAmount);
    }

    /// <summary>
    /// True only while the flag is set, less than Faint seconds after showingSteveAt, and while
    /// some raging instance is at a fading stage.
    /// </summary>
    internal static bool ShowingSteve
        => showingSteve && Time.time - showingSteveAt < Faint
           && HerobrineManager.All.Exists(h => h != null && h.rage && h.FadingStage > 0);

    /// <summary>
    /// 0 unless raging and vulnerable; below Last of health gives 2, below Faint gives 1.
    /// </summary>
    internal int FadingStage
    {
        get
        {
            if (!rage || !vulnerable) return 0;
            float health = HealthFraction;
            return health < Last ? 2 : health < Faint ? 1 : 0;
        }
    }
}
