/*
 * Runs the per-frame body logic of the player in the dungeon world. It spawns sprint dust, moves
 * the collision box one axis at a time with an optional step-up, sets aim yaw and head pitch from
 * the mouse, turns the body, places the follow camera, and poses every model part procedurally.
 * Fields are shared between the steps: `SlideAcross` writes `pos`, `vel`, `grounded` and
 * `stepShown`; `Aim` writes `aimYaw` and `headPitch` and eases `stepShown` back to zero; `Turn`
 * and `Animate` read those angles. `ShowHeld` fills the held-item records whose `kind` and `go`
 * choose the arm poses in `Animate`.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HerobrineNotRemoved
{
    public partial class DungeonWorld : MonoBehaviour
    {
        // Block dust kicked up behind the feet while sprinting on the ground.
        private void SprintDust(float dt, float moved)
        {
            // Dust needs sprinting, ground contact and real movement this frame. Otherwise the
            // clock is reset, so a new sprint starts from zero instead of from a leftover
            // fraction.
            if (!sprinting || !grounded || moved <= 0f)
            {
                sprintClock = 0f;
                return;
            }
            // The clock gains 20 per second, giving one particle per twentieth of a second
            // whatever the frame rate. For example, dt 0.12 adds 2.4, so two particles spawn now
            // and 0.4 carries over.
            sprintClock += dt * 20f;
            while (sprintClock >= 1f)
            {
                sprintClock--;
                // A tick with no block or no face texture is still used up, because the decrement
                // comes before the `continue`, so no backlog of dust builds up.
                string block = Under();
                Texture2D face = block != null ? FaceTex(block) : null;
                if (face == null)
                {
                    continue;
                }
                // Each particle starts at a random point inside the footprint, within ±Half on x
                // and z, 0.1 above the feet.
                Vector3 from = new Vector3(pos.x + (Random.value - 0.5f) * Half * 2f, pos.y + 0.1f, pos.z + (Random.value - 0.5f) * Half * 2f);
                // The direction points against the horizontal velocity, scaled by 4/20, with a
                // strong upward part; each axis gets ±0.4 of uniform jitter from `Rnd`.
                Vector3 fly = new Vector3(-vel.x / 20f * 4f + Rnd(0.4f), 1.5f + Rnd(0.4f), -vel.z / 20f * 4f + Rnd(0.4f));
                // The sum of two uniform values gives a speed between 0.15 and 0.45 that clusters
                // around 0.3.
                float speed = (Random.value + Random.value + 1f) * 0.15f;
                // Only the direction of `fly` is kept. The final velocity is 0.06 to 0.18 along
                // it, plus a fixed 0.1 upward.
                fly = fly.normalized * speed * 0.4f + Vector3.up * 0.1f;
                // The size argument ranges from 0.05 to 0.1.
                Fling(face, from, fly, 0.1f * (Random.value * 0.5f + 0.5f), 0.6f);
            }
        }

        /// <summary>
        /// Returns a uniform value in [-r, r], for example between -0.4 and 0.4 for r = 0.4.
        /// </summary>
        private static float Rnd(float r)
        {
            return (Random.value * 2f - 1f) * r;
        }

        // Moves along one axis in steps small enough not to pass through a block.
        private void Slide(int axis, float d)
        {
            // No substep is longer than 0.4, and there is at least one substep even when d is
            // zero. For example, d = 1.0 gives ceil(2.5) = 3 substeps of about 0.333.
            int steps = Mathf.Max(1, Mathf.CeilToInt(Mathf.Abs(d) / 0.4f));
            for (int i = 0; i < steps; i++)
            {
                // Stops at the first blocked substep. `SlideOnce` has already placed `pos` against
                // the wall, so the rest of the move is dropped.
                if (!SlideOnce(axis, d / steps))
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Tries to move `pos` by d along axis 0 (x), 1 (y) or 2 (z). The box is centred on the
        /// feet, Half wide on each side and Height tall. Returns true when the move was free and
        /// false when `pos` was clamped to a face.
        /// </summary>
        private bool SlideOnce(int axis, float d)
        {
            Vector3 next = pos;
            next[axis] += d;
            Vector3 nextMin = next - new Vector3(Half, 0f, Half);
            Vector3 nextMax = next + new Vector3(Half, Height, Half);
            // Only boxes overlapping the destination box are tested.
            List<Aabb> boxes = CollidersIn(nextMin, nextMax);
            Vector3 min = pos - new Vector3(Half, 0f, Half);
            Vector3 max = pos + new Vector3(Half, Height, Half);
            // The wall starts at the far extreme so that Min or Max picks the nearest face in the
            // direction of travel.
            float wall = d > 0f ? float.MaxValue : float.MinValue;
            bool hit = false;
            foreach (Aabb box in boxes)
            {
                // A box whose leading face is already behind the player's current face overlaps at
                // the start and is ignored, so a player stuck inside a block can still move out.
                // Within the 0.0001 tolerance, touching faces still count as a hit.
                bool alreadyInside = d > 0f ? box.min[axis] < max[axis] - 0.0001f : box.max[axis] > min[axis] + 0.0001f;
                if (alreadyInside)
                {
                    continue;
                }
                hit = true;
                wall = d > 0f ? Mathf.Min(wall, box.min[axis]) : Mathf.Max(wall, box.max[axis]);
            }
            if (!hit)
            {
                pos = next;
                return true;
            }
            // On x and z the centre stops Half plus 0.0001 short of the face, which leaves the box
            // just outside the block.
            if (axis == 0)
            {
                next.x = d > 0f ? wall - Half - 0.0001f : wall + Half + 0.0001f;
            }
            else if (axis == 2)
            {
                next.z = d > 0f ? wall - Half - 0.0001f : wall + Half + 0.0001f;
            }
            else
            {
                // Moving down, the feet rest on the top face and `grounded` is set. Moving up, the
                // head stops just under the ceiling. `grounded` is never cleared here.
                if (d < 0f)
                {
                    next.y = wall;
                    grounded = true;
                }
                else
                {
                    next.y = wall - Height - 0.0001f;
                }
                // Only vertical hits zero the velocity; a horizontal hit leaves `vel` unchanged.
                vel.y = 0f;
            }
            pos = next;
            return false;
        }

        // Horizontal move; if blocked, tries again lifted by a step and keeps
        // that only when it gets further and lands higher.
        private void SlideAcross(float dx, float dz, bool canStep)
        {
            // Both results are kept: the flat slide, and a retry lifted by a step.
            Vector3 start = pos;
            Vector3 startVel = vel;
            // Moving x and z separately lets the player keep sliding along a wall on one axis
            // while the other axis is blocked.
            Slide(0, dx);
            Slide(2, dz);
            Vector3 flat = pos;
            float flatGain = new Vector2(flat.x - start.x, flat.z - start.z).sqrMagnitude;
            float wanted = dx * dx + dz * dz;
            // The flat result stands when stepping is not allowed or when the full squared
            // distance was covered, within 1e-6.
            if (!canStep || flatGain >= wanted - 1e-06f)
            {
                return;
            }
            // The flat outcome is saved so it can be restored if the step attempt is worse.
            bool flatGrounded = grounded;
            Vector3 flatVel = vel;
            pos = start;
            vel = startVel;
            // The lift can stop short of 0.6 under a ceiling, so `rise` records how far it
            // actually went.
            Slide(1, 0.6f);
            float rise = pos.y - start.y;
            Slide(0, dx);
            Slide(2, dz);
            // Cleared so that only the settling pass below can report that the player landed on
            // something.
            grounded = false;
            // Dropping `rise` plus 0.001 lets the player settle anywhere from just below the start
            // up to the lifted height. For example, a 0.5 ledge: lift 0.6, move across, drop up to
            // 0.601, land on top at +0.5.
            Slide(1, -rise - 0.001f);
            // The step is kept only if it went further than the flat slide, ended on ground and
            // ended more than 0.001 higher.
            if (new Vector2(pos.x - start.x, pos.z - start.z).sqrMagnitude > flatGain + 1e-06f && grounded && pos.y > start.y + 0.001f)
            {
                // The visible rig is pushed back down by the height gained, so a step of 0.5 sets
                // `stepShown` to -0.5, and `Aim` then eases it up to zero.
                stepShown -= pos.y - start.y;
                // Keeps the horizontal velocity from before the attempt and clears any vertical
                // velocity.
                vel = new Vector3(startVel.x, 0f, startVel.z);
                return;
            }
            pos = flat;
            vel = flatVel;
            grounded = flatGrounded;
        }

        private void Aim(float dt, bool input)
        {
            // Closes 55% of the remaining gap per twentieth of a second, independent of frame
            // rate. For example, dt 0.05 gives ease 0.55.
            float ease = 1f - Mathf.Pow(0.45f, dt * 20f);
            bool hasMouse = false;
            float mouseYaw = 0f;
            Ray ray = cam.ScreenPointToRay(Input.mousePosition);
            float hitAt;
            // The mouse ray is cast against a horizontal plane 0.9 above the feet, built in world
            // space with `TransformPoint`. The hit point is brought back into local space.
            if (input && new Plane(Vector3.up, transform.TransformPoint(pos + Vector3.up * 0.9f)).Raycast(ray, out hitAt))
            {
                Vector3 toMouse = transform.InverseTransformPoint(ray.GetPoint(hitAt)) - pos;
                toMouse.y = 0f;
                // A mouse point within 0.1 of the player horizontally does not count, because the
                // angle would jump around there.
                hasMouse = toMouse.sqrMagnitude > 0.01f;
                mouseYaw = Mathf.Atan2(toMouse.x, toMouse.z) * Mathf.Rad2Deg;
            }
            // Stored every frame, whichever branch below runs.
            hasMouseNow = hasMouse;
            mouseYawNow = mouseYaw;
            // Priority order: a throw in progress, then holding the left button on a valid aimed
            // block, then either mouse button, and otherwise `Wander`.
            if (throws.Count > 0)
            {
                // `MouseShare` acts as the fraction of the angle gap kept per twentieth of a
                // second.
                aimYaw += Mathf.DeltaAngle(aimYaw, throwYaw) * (1f - Mathf.Pow(MouseShare, dt * 20f));
            }
            else if (input && Input.GetMouseButton(0) && aimBlock && aimOk && mainSpear == null && !Charging && eating is null)
            {
                // The vector runs from the eye to the centre of the aimed cell.
                Vector3 toCell = aimCell + Vector3.one * 0.5f - Eye;
                float across = new Vector2(toCell.x, toCell.z).magnitude;
                aimYaw += Mathf.DeltaAngle(aimYaw, Mathf.Atan2(toCell.x, toCell.z) * Mathf.Rad2Deg) * ease;
                // The vertical offset is negated, so a cell below the eye gives a positive pitch.
                // The pitch is clamped to -60..70 degrees, and the horizontal distance is floored
                // at 0.01.
                headPitch += (Mathf.Clamp(Mathf.Atan2(-toCell.y, Mathf.Max(across, 0.01f)) * Mathf.Rad2Deg, -60f, 70f) - headPitch) * ease;
            }
            else if (input && (Input.GetMouseButton(0) || Input.GetMouseButton(1)))
            {
                if (hasMouse)
                {
                    aimYaw += Mathf.DeltaAngle(aimYaw, mouseYaw) * ease;
                }
                // A second plane at foot height measures the ground distance to the mouse.
                if (new Plane(Vector3.up, transform.TransformPoint(pos)).Raycast(ray, out hitAt))
                {
                    Vector3 toFloor = transform.InverseTransformPoint(ray.GetPoint(hitAt)) - pos;
                    toFloor.y = 0f;
                    // The pitch is the angle down from eye height (1.62 × stature) to that
                    // distance, scaled by 0.15 and capped at `LowestPitch`. For example, a
                    // distance equal to the eye height gives 45° × 0.15 = 6.75°.
                    headPitch += (Mathf.Min(Mathf.Atan2(1.62f * stature, Mathf.Max(toFloor.magnitude, 0.01f)) * Mathf.Rad2Deg * 0.15f, LowestPitch) - headPitch) * ease;
                }
            }
            else
            {
                Wander(dt, hasMouse, mouseYaw);
            }
            // The step offset shrinks to 0.0001 of itself per second and snaps to zero below
            // 0.001. For example, -0.5 becomes -0.05 after 0.25 s.
            stepShown = Mathf.Abs(stepShown) < 0.001f ? 0f : stepShown * Mathf.Pow(0.0001f, dt);
            rig.localPosition = pos + Vector3.up * stepShown;
            float floor = FloorBelow(pos.x, pos.z, pos.y);
            // A result of `float.MinValue` means no floor was found. It becomes -10, which the
            // next lines treat as "no shadow".
            if (floor == float.MinValue)
            {
                floor = -10f;
            }
            float drop = pos.y - floor;
            // The shadow shows only over a real floor within 4 units. Its alpha fades from 0.6 at
            // contact to 0 at a drop of 4; a drop of 2 gives 0.3.
            shadow.gameObject.SetActive(floor > -10f && drop < 4f);
            // Lifted 0.015 so it sits just above the block face.
            shadow.localPosition = new Vector3(pos.x, floor + 0.015f, pos.z);
            shadowMat.color = new Color(1f, 1f, 1f, Mathf.Clamp01(0.6f * (1f - drop / 4f)));
        }

        private void Turn(float dt, Vector3 step, float moved)
        {
            float target = bodyYaw;
            // The walk direction is used only when the distance moved exceeds dt, that is, an
            // average speed above 1 unit per second.
            if (moved > dt)
            {
                float walkYaw = Mathf.Atan2(step.x, step.z) * Mathf.Rad2Deg;
                // Walking more than 95° away from the aim turns the body to face backwards, so the
                // player backs up instead of turning round.
                target = Mathf.Abs(Mathf.DeltaAngle(walkYaw, aimYaw)) > 95f ? walkYaw + 180f : walkYaw;
            }
            // Later checks override earlier ones, so a seated win beats a throw, a throw beats an
            // attack, and an attack beats walking.
            if (attackTime >= 0f)
            {
                target = aimYaw;
            }
            if (throws.Count > 0)
            {
                target = throwYaw;
            }
            bool seated = Winning && winBody != null;
            if (seated)
            {
                target = aimYaw;
            }
            // The body closes 30% of the gap per twentieth of a second, or 12% when seated.
            bodyYaw += Mathf.DeltaAngle(bodyYaw, target) * (1f - Mathf.Pow(seated ? 0.88f : 0.7f, dt * 20f));
            float twist = Mathf.DeltaAngle(bodyYaw, aimYaw);
            // Keeps the body within 50° of the aim. For example, a twist of 70° moves `bodyYaw` by
            // 20°, leaving 50°.
            if (Mathf.Abs(twist) > 50f)
            {
                bodyYaw += twist - Mathf.Sign(twist) * 50f;
            }
            // Wraps the angle into [-180, 180).
            bodyYaw = Mathf.Repeat(bodyYaw + 180f, 360f) - 180f;
            rig.localRotation = Quaternion.Euler(0f, bodyYaw, 0f);
        }

        private void Follow(float dt)
        {
            // The follow factor moves 95% of the way to its run or walk value per second.
            follow = Mathf.Lerp(follow, sprinting ? FollowRun : FollowWalk, 1f - Mathf.Pow(0.05f, dt));
            // `follow` is the fraction of the gap kept per second as the focus chases a point
            // `stature` above the feet.
            camAt = Vector3.Lerp(camAt, pos + Vector3.up * stature, 1f - Mathf.Pow(follow, dt));
            float pitch = ViewPitch;
            float distance = ViewDistance;
            if (winCam > 0f)
            {
                // This is a smoothstep of `winCam`; at full it tilts the view to 89.5° and pulls
                // back 11 units. For example, winCam 0.5 gives smooth 0.5, which adds 5.5 units.
                float smooth = winCam * winCam * (3f - 2f * winCam);
                pitch = Mathf.Lerp(pitch, 89.5f, smooth);
                distance += smooth * 11f;
            }
            Quaternion view = Quaternion.Euler(pitch, viewShown, 0f);
            // The camera sits `distance` behind the focus along the view direction, converted to
            // world space.
            cam.transform.SetPositionAndRotation(transform.TransformPoint(camAt) + view * new Vector3(0f, 0f, -distance), view);
            if (quake > 0f)
            {
                // The shake is a random offset inside a circle of radius `quake` in the view
                // plane, and it decays by 0.5 per second.
                Vector3 shake = Random.insideUnitCircle * quake;
                cam.transform.position += view * shake;
                quake = Mathf.Max(0f, quake - dt * 0.5f);
            }
        }

        private void Animate()
        {
            // Uses unscaled time at 20 ticks per second, so idle motion keeps running when the
            // time scale changes.
            float ticks = Time.unscaledTime * 20f;
            // Walk cycle: the two arms move in opposite phase, each leg is opposite its arm, and
            // the legs swing 1.4 times as far.
            float phase = limbSwing * 0.6662f;
            float amount = limbAmount;
            float rArmX = Mathf.Cos(phase + Mathf.PI) * amount;
            float rArmY = 0f;
            float rArmZ = 0f;
            float lArmX = Mathf.Cos(phase) * amount;
            float lArmY = 0f;
            float lArmZ = 0f;
            float urArmX = rArmX;
            float ulArmX = lArmX;
            // An upper arm holding something swings half as much and is lowered by 0.314 rad,
            // about 18°.
            if (heldUR.go != null)
            {
                urArmX = urArmX * 0.5f - 0.31415927f;
            }
            if (heldUL.go != null)
            {
                ulArmX = ulArmX * 0.5f - 0.31415927f;
            }
            float rLegX = Mathf.Cos(phase) * 1.4f * amount;
            float lLegX = Mathf.Cos(phase + Mathf.PI) * 1.4f * amount;
            PlayedPose pose = default(PlayedPose);
            // Played bodies take their pose from `StormPlayed` or `PillarPlayed`, which replaces
            // the walk values below.
            if (played)
            {
                // The frame time is capped at 0.1 so a long hitch does not make the crouch jump.
                float frame = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
                float crouchTo = sneaking ? 1f : 0f;
                // The crouch eases exponentially at rate 14 per second, and `MoveTowards` adds at
                // least 0.5 per second so it actually reaches 0 or 1.
                crouchK = Mathf.MoveTowards(Mathf.Lerp(crouchK, crouchTo, 1f - Mathf.Exp(-14f * frame)), crouchTo, frame * 0.5f);
                pose = storm ? StormPlayed(ticks, limbSwing, limbAmount, attackTime, crouchK) : PillarPlayed(ticks, limbSwing, limbAmount, attackTime, crouchK);
                if (storm && stormBody != null && stormBody.HasProperty("_EmissionColor"))
                {
                    // The beat advances at 3.2 per second when still, rising to 5.2 once
                    // `limbAmount` reaches about 0.77.
                    stormBeat += frame * 20f * (0.16f + 0.1f * Mathf.Clamp01(limbAmount * 1.3f));
                    stormBody.SetColor("_EmissionColor", Color.white * StormWounds(stormBeat));
                }
                rArmX = pose.rArmX;
                lArmX = pose.lArmX;
                rArmZ = pose.rArmZ;
                lArmZ = pose.lArmZ;
                rLegX = pose.rLegX;
                lLegX = pose.lLegX;
            }
            // The look angles are relative to the body and in radians, ready for the head pose.
            float lookYaw = Mathf.DeltaAngle(bodyYaw, aimYaw) * Mathf.Deg2Rad;
            float lookPitch = headPitch * Mathf.Deg2Rad;
            // For each hand, in priority order: kind 1 uses the spear pose, kind 2 while aiming
            // raises the arm forward, kind 3 with the shield raised blocks, and any other held
            // item lowers the arm slightly.
            if (heldR.kind == 1)
            {
                SpearArm(false, lookPitch, lookYaw, ref rArmX, ref rArmY, ref rArmZ);
            }
            else if (heldR.kind == 2 && AimsWith(false))
            {
                rArmX = rArmX * 0.5f - Mathf.PI;
                rArmY = 0f;
            }
            else if (heldR.kind == 3 && ShieldRaisedIn(false))
            {
                // `BlockArm` takes true for the right arm, the opposite flag from the one
                // `SpearArm` gets for the same arm.
                BlockArm(true, lookPitch, lookYaw, ref rArmX, ref rArmY);
            }
            else if (heldR.go != null)
            {
                rArmX = rArmX * 0.5f - 0.31415927f;
            }
            if (heldL.kind == 1)
            {
                SpearArm(true, lookPitch, lookYaw, ref lArmX, ref lArmY, ref lArmZ);
            }
            else if (heldL.kind == 2 && AimsWith(true))
            {
                lArmX = lArmX * 0.5f - Mathf.PI;
                lArmY = 0f;
            }
            else if (heldL.kind == 3 && ShieldRaisedIn(true))
            {
                BlockArm(false, lookPitch, lookYaw, ref lArmX, ref lArmY);
            }
            else if (heldL.go != null)
            {
                lArmX = lArmX * 0.5f - 0.31415927f;
            }

            // Attack swing: the body twists and the shoulders follow it round.
            float swing = 0f;
            float rShoulderX = 0f;
            float rShoulderZ = 0f;
            float lShoulderX = 0f;
            float lShoulderZ = 0f;
            // The attack swing runs while `attackTime` is non-negative, but on a storm body only
            // with a spear.
            if (attackTime >= 0f && (!storm || mainSpear != null))
            {
                bool leftHanded = HNRSettings.LeftHanded;
                // The square root makes the twist come early, and the left hand mirrors its sign.
                // For example, attackTime 0.0625 gives sqrt 0.25 and sin(π/2) = 1, so a swing of
                // 0.2 rad.
                swing = Mathf.Sin(Mathf.Sqrt(attackTime) * Mathf.PI * 2f) * 0.2f * (leftHanded ? -1f : 1f);
                // The shoulders move round a circle of radius 5 model pixels as the body twists;
                // with no swing both offsets are zero.
                rShoulderX = 5f - Mathf.Cos(swing) * 5f;
                rShoulderZ = Mathf.Sin(swing) * 5f;
                lShoulderX = Mathf.Cos(swing) * 5f - 5f;
                lShoulderZ = -Mathf.Sin(swing) * 5f;
                if (mainSpear != null)
                {
                    // The jab adds a lift, a thrust and a recovery over their time windows. The
                    // weights 90, -120 and 30 degrees sum to zero, so once all three eased values
                    // reach full, the jab adds nothing.
                    float lift = MCSpears.InOutSine(MCSpears.P(attackTime, 0f, 0.05f));
                    float thrust = MCSpears.InQuad(MCSpears.P(attackTime, 0.05f, 0.2f));
                    float recover = MCSpears.InOutExpo(MCSpears.P(attackTime, 0.4f, 1f));
                    float jab = (90f * lift - 120f * thrust + 30f * recover) * Mathf.Deg2Rad;
                    if (leftHanded)
                    {
                        lArmX += jab;
                    }
                    else
                    {
                        rArmX += jab;
                    }
                }
                else
                {
                    rArmY += swing;
                    lArmY += swing;
                    lArmX += swing;
                    // `eased` is 1 - (1 - t)^4, so the arc peaks early. For example, t = 0.2 gives
                    // about 0.59, and sin(0.59π) is about 0.96.
                    float eased = 1f - attackTime;
                    eased *= eased;
                    eased *= eased;
                    eased = 1f - eased;
                    float arc = Mathf.Sin(eased * Mathf.PI);
                    // A look pitch of 0.7 rad gives no extra chop; looking higher than that chops
                    // further down.
                    float chop = Mathf.Sin(attackTime * Mathf.PI) * -(lookPitch - 0.7f) * 0.75f;
                    float roll = Mathf.Sin(attackTime * Mathf.PI) * -0.4f;
                    if (leftHanded)
                    {
                        lArmX -= arc * 1.2f + chop;
                        lArmY += swing * 2f;
                        lArmZ += roll;
                    }
                    else
                    {
                        rArmX -= arc * 1.2f + chop;
                        rArmY += swing * 2f;
                        rArmZ += roll;
                    }
                }
            }

            // Sneaking pose for the built-in bodies.
            float lean = 0f;
            float headDrop = 0f;
            float bodyDrop = 0f;
            float armDrop = 0f;
            float legDrop = 0f;
            float legBack = 0f;
            // These sneak offsets are in model pixels scaled by `bodySize`, and apply only to
            // bodies that are not played.
            if (sneaking && !played)
            {
                lean = 0.5f;
                rArmX += 0.4f;
                lArmX += 0.4f;
                headDrop = 4.2f * bodySize;
                bodyDrop = 3.2f * bodySize;
                armDrop = 3.2f * bodySize;
                legDrop = 0.2f * bodySize;
                legBack = 4f * bodySize;
            }
            if (model != null)
            {
                // The whole model drops 0.125 × `bodySize` while sneaking, and sits at zero
                // otherwise.
                model.localPosition = new Vector3(0f, sneaking && !played ? -0.125f * bodySize : 0f, 0f);
            }

            // Idle breathing of the arms.
            rArmZ += Mathf.Cos(ticks * 0.09f) * 0.05f + 0.05f;
            lArmZ -= Mathf.Cos(ticks * 0.09f) * 0.05f + 0.05f;
            rArmX += Mathf.Sin(ticks * 0.067f) * 0.05f;
            lArmX -= Mathf.Sin(ticks * 0.067f) * 0.05f;

            if (played)
            {
                // Torso rotation is roll, then twist with the attack swing, then lean, all applied
                // about the hip pivot.
                Quaternion body = Quaternion.AngleAxis(pose.roll * Mathf.Rad2Deg, Vector3.forward)
                    * Quaternion.AngleAxis((pose.twist + swing) * Mathf.Rad2Deg, Vector3.up)
                    * Quaternion.AngleAxis(pose.lean * Mathf.Rad2Deg, Vector3.right);
                Vector3 pivot = new Vector3(0f, hipY, 0f);
                Vector3 sink = new Vector3(0f, pose.drop, 0f);
                // `parts` and `partLooks` are read at the same index, so both lists must keep the
                // same order and length.
                for (int i = 0; i < parts.Count; i++)
                {
                    var (part, role, at) = parts[i];
                    var (sideHead, still, swayName) = partLooks[i];
                    Vector3 placed;
                    switch (role)
                    {
                        // Side heads follow the look less strongly, at 0.8 of the pitch and 0.7 of
                        // the yaw, and add their own pose offsets.
                        case 0:
                            placed = pivot + body * (at - pivot) + sink;
                            if (sideHead)
                            {
                                Pose(part, placed.x, placed.y, placed.z, lookPitch * 0.8f + pose.headX + pose.sideX, lookYaw * 0.7f + pose.headY + pose.sideY, pose.headZ + pose.sideZ);
                            }
                            else
                            {
                                Pose(part, placed.x, placed.y, placed.z, lookPitch + pose.headX, lookYaw + pose.headY, pose.headZ);
                            }
                            // Pupils are nudged in the head's rotated frame by the sideways and
                            // upward amounts from `StormPupil`.
                            if (pupils.TryGetValue(part, out var eye))
                            {
                                StormPupil(ticks, eye.Item3, out float pupilSide, out float pupilRise);
                                part.localPosition += part.localRotation * -(eye.Item1 * pupilSide + eye.Item2 * pupilRise) * Px;
                            }
                            break;
                        case 2:
                            placed = pivot + body * (at + new Vector3(rShoulderX, 0f, rShoulderZ) - pivot) + sink;
                            Pose(part, placed.x, placed.y, placed.z, rArmX, rArmY, rArmZ);
                            break;
                        case 3:
                            placed = pivot + body * (at + new Vector3(lShoulderX, 0f, lShoulderZ) - pivot) + sink;
                            Pose(part, placed.x, placed.y, placed.z, lArmX, lArmY, lArmZ);
                            break;
                        // Legs are neither rotated with the torso nor lowered by `pose.drop`; they
                        // swing at their rest points.
                        case 4:
                            Pose(part, at.x, at.y, at.z, rLegX, 0f, pose.rLegZ);
                            break;
                        case 5:
                            Pose(part, at.x, at.y, at.z, lLegX, 0f, pose.lLegZ);
                            break;
                        case 6:
                            // A still part of role 6 is not posed at all and keeps its previous
                            // transform.
                            if (still)
                            {
                                break;
                            }
                            placed = pivot + body * (at - pivot) + sink;
                            TentacleSway(swayName, ticks, limbSwing, limbAmount, out float swayX, out float swayZ);
                            Pose(part, placed.x, placed.y, placed.z, pose.lean + swayX, pose.twist + swing, pose.roll + swayZ);
                            break;
                        default:
                            placed = pivot + body * (at - pivot) + sink;
                            Pose(part, placed.x, placed.y, placed.z, pose.lean, pose.twist + swing, pose.roll);
                            break;
                    }
                }
                // Each tentacle is posed joint by joint. The previous segment's rest offset is
                // rotated by the accumulated turn, and each segment then adds its own writhe about
                // its two axes.
                foreach (var (limb, group, chain) in tentacles)
                {
                    TentacleSway(limb, ticks, limbSwing, limbAmount, out float bendX, out float bendZ);
                    Quaternion turn = body * Quaternion.AngleAxis(bendZ * Mathf.Rad2Deg, Vector3.forward) * Quaternion.AngleAxis(bendX * Mathf.Rad2Deg, Vector3.right);
                    Vector3 joint = pivot + body * (chain[0].Item2 - pivot) + sink;
                    for (int k = 0; k < chain.Count; k++)
                    {
                        var (segment, segmentAt, axisA, axisB) = chain[k];
                        if (k > 0)
                        {
                            joint += turn * (segmentAt - chain[k - 1].Item2);
                        }
                        Writhe(ticks, limbSwing, limbAmount, group, k, out float writheA, out float writheB);
                        turn = turn * Quaternion.AngleAxis(writheA * Mathf.Rad2Deg, axisA) * Quaternion.AngleAxis(writheB * Mathf.Rad2Deg, axisB);
                        // Uses the same pixel-to-local conversion as `Pose`.
                        segment.localPosition = new Vector3(-joint.x, 24f - joint.y, -joint.z) * Px;
                        segment.localRotation = turn;
                    }
                }
                return;
            }

            // `shift` hinges the torso at `bodyTop`, so leaning or twisting keeps its top edge in
            // place; with no lean and no swing it is zero.
            Vector3 top = new Vector3(0f, bodyTop, 0f);
            Vector3 shift = top - Quaternion.AngleAxis(swing * Mathf.Rad2Deg, Vector3.up) * (Quaternion.AngleAxis(lean * Mathf.Rad2Deg, Vector3.right) * top);
            // These bodies bend their arms, including the extra upper arms of roles 7 and 8,
            // together with the torso.
            if (thing)
            {
                Quaternion bend = Quaternion.AngleAxis(swing * Mathf.Rad2Deg, Vector3.up) * Quaternion.AngleAxis(lean * Mathf.Rad2Deg, Vector3.right);
                Vector3 bodySink = new Vector3(0f, bodyDrop, 0f);
                float hipBelow = hipY - bodyTop;
                float legForward = 0f;
                float legRise = 0f;
                // When leaning, the legs move forward and up to stay under the tilted hip.
                if (lean != 0f)
                {
                    Vector3 hip = top + Quaternion.AngleAxis(lean * Mathf.Rad2Deg, Vector3.right) * new Vector3(0f, hipBelow, 0f) + bodySink;
                    legForward = hip.z * 0.695f;
                    legRise = hip.y - hipY - 1.53f * bodySize;
                }
                foreach (var (thingPart, thingRole, thingAt) in parts)
                {
                    Vector3 swung;
                    switch (thingRole)
                    {
                        case 0:
                            Pose(thingPart, thingAt.x, thingAt.y + headDrop, thingAt.z, lookPitch, lookYaw, 0f);
                            break;
                        case 2:
                            swung = top + bend * (thingAt - top) + bodySink;
                            Pose(thingPart, swung.x, swung.y, swung.z, rArmX, rArmY, rArmZ);
                            break;
                        case 3:
                            swung = top + bend * (thingAt - top) + bodySink;
                            Pose(thingPart, swung.x, swung.y, swung.z, lArmX, lArmY, lArmZ);
                            break;
                        case 7:
                            swung = top + bend * (thingAt - top) + bodySink;
                            Pose(thingPart, swung.x, swung.y, swung.z, urArmX, swing, 0f);
                            break;
                        case 8:
                            swung = top + bend * (thingAt - top) + bodySink;
                            Pose(thingPart, swung.x, swung.y, swung.z, ulArmX, swing, 0f);
                            break;
                        case 4:
                            Pose(thingPart, thingAt.x, thingAt.y + legRise, thingAt.z + legForward, rLegX, 0f, 0f);
                            break;
                        case 5:
                            Pose(thingPart, thingAt.x, thingAt.y + legRise, thingAt.z + legForward, lLegX, 0f, 0f);
                            break;
                        default:
                            Pose(thingPart, thingAt.x + shift.x, thingAt.y + bodyDrop + shift.y, thingAt.z + shift.z, lean, swing, 0f);
                            break;
                    }
                }
                return;
            }
            // Plain bodies offset the arms by the shoulder movement and the sneak drops, without
            // rotating them about `bodyTop`.
            foreach (var (bodyPart, bodyRole, bodyAt) in parts)
            {
                switch (bodyRole)
                {
                    case 0:
                        Pose(bodyPart, bodyAt.x, bodyAt.y + headDrop, bodyAt.z, lookPitch, lookYaw, 0f);
                        break;
                    case 2:
                        Pose(bodyPart, bodyAt.x + rShoulderX, bodyAt.y + armDrop, bodyAt.z + rShoulderZ, rArmX, rArmY, rArmZ);
                        break;
                    case 3:
                        Pose(bodyPart, bodyAt.x + lShoulderX, bodyAt.y + armDrop, bodyAt.z + lShoulderZ, lArmX, lArmY, lArmZ);
                        break;
                    case 4:
                        Pose(bodyPart, bodyAt.x, bodyAt.y + legDrop, bodyAt.z + legBack, rLegX, 0f, 0f);
                        break;
                    case 5:
                        Pose(bodyPart, bodyAt.x, bodyAt.y + legDrop, bodyAt.z + legBack, lLegX, 0f, 0f);
                        break;
                    default:
                        Pose(bodyPart, bodyAt.x + shift.x, bodyAt.y + bodyDrop + shift.y, bodyAt.z + shift.z, lean, swing, 0f);
                        break;
                }
            }
        }

        // Places a part given in model pixels (y measured down from the top).
        private static void Pose(Transform part, float x, float y, float z, float xRot, float yRot, float zRot)
        {
            // x and z are mirrored, and y = 0 lands at 24 pixels up while y = 24 lands at the
            // origin. Rotation is applied in Z, Y, X order.
            part.localPosition = new Vector3(-x, 24f - y, -z) * Px;
            part.localRotation = Quaternion.AngleAxis(zRot * Mathf.Rad2Deg, Vector3.forward)
                * Quaternion.AngleAxis(yRot * Mathf.Rad2Deg, Vector3.up)
                * Quaternion.AngleAxis(xRot * Mathf.Rad2Deg, Vector3.right);
        }

        /// <summary>
        /// Returns the first item in the slot, or null if the slot is empty.
        /// </summary>
        private static Item Top(int slot)
        {
            if (MinerInv.Slots[slot].Count <= 0)
            {
                return null;
            }
            return MinerInv.Slots[slot][0];
        }

        /// <summary>
        /// The main hand shows the selected slot and the off hand shows slot 40; left-handed play
        /// swaps which arm gets which.
        /// </summary>
        private void ShowHeld()
        {
            bool leftHanded = HNRSettings.LeftHanded;
            Item main = Top(MinerInv.Selected);
            Item off = Top(40);
            Hold(ref heldR, armR, leftHanded ? off : main, false, false);
            Hold(ref heldL, armL, leftHanded ? main : off, true, false);
            // The outer slots 51 and 50 are read only when an upper arm exists and
            // `ThingArms.OuterSlots` is on; otherwise the upper arms are given null.
            if (armUR != null || armUL != null)
            {
                Item outerRight = ThingArms.OuterSlots ? Top(51) : null;
                Item outerLeft = ThingArms.OuterSlots ? Top(50) : null;
                Hold(ref heldUR, armUR, leftHanded ? outerLeft : outerRight, false, true);
                Hold(ref heldUL, armUL, leftHanded ? outerRight : outerLeft, true, true);
            }
        }
    }
}
