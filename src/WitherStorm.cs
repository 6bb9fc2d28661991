/*
 * Moves and fights a hovering boss that circles the player, picks attacks and turns named
 * animation events into sounds, hits and knockback. DesiredVelocity steers toward goals from
 * PickGoal around a fixed anchor, while TrackAway builds up awayFor, which Think reads when it
 * rolls the next attack. StartAttack fills an AtkState and EndAttack clears it and sets the
 * cooldown in nextAttack. In the beam, Catch sets beamCaught and holding, BeamClock holds the
 * attack clock at BeamWait while PullClimber draws the climber in through Hold and HoldTo, and
 * Throw or StunNow ends the hold. Hurt lowers life and calls Die, after which Dying drives the
 * death each frame until the object is destroyed; the texture and mesh helpers at the end build
 * the beam's visuals.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HerobrineNotRemoved
{
    public partial class WitherStorm : MonoBehaviour
    {
        // --- Where it goes ---

        Vector3 DesiredVelocity(float t)
        {
            // The anchor is taken once, from the player's position on the first call, and stays
            // there, so goals circle that spot and not the moving player.
            if (!anchored) { anchor = player; anchored = true; }
            if (!haveGoal) PickGoal();
            // The goal sits goalR out at goalAng, with sin for x and cos for z, the same
            // convention as Atan2(x, z) in PickGoal.
            Vector3 goal = anchor + new Vector3(Mathf.Sin(goalAng) * goalR, 0f, Mathf.Cos(goalAng) * goalR);
            float lim = EndDimension.ArenaRadius / K;
            Vector3 flatGoal = new Vector3(goal.x, 0f, goal.z);
            // The clamp is on the flat distance from the origin, so y is left alone. For example,
            // with lim 10 a goal at (12, 0, 0) becomes (11, 0, 0).
            if (flatGoal.magnitude > lim + 1f) goal = flatGoal.normalized * (lim + 1f);   // not out past the rim
            // The height is set after the clamp so the clamp cannot pull the goal down.
            goal.y = goalY;

            Vector3 d = goal - pos;
            float dist = d.magnitude;

            Vector3 want;
            if (pausing)
            {
                want = new Vector3(Mathf.Sin(t * 0.37f) * 0.25f, Mathf.Sin(t * 0.51f) * 0.12f, Mathf.Sin(t * 0.29f) * 0.2f)
                       + d * 0.5f;                                   // bob about the goal instead of stopping dead
                // The new goal counts from the next call; this frame's want still aims at the old
                // one.
                if (clock >= holdUntil)
                {
                    pausing = false;
                    PickGoal();
                }
            }
            else
            {
                // Speed is the smaller of 2.8 and 1.1 times the distance: 2.8 at 5 off, 2.2 at 2
                // off, so it slows as it arrives. The 1e-3 check keeps it from dividing by zero.
                want = dist > 1e-3f ? (d / dist) * Mathf.Min(2.8f, dist * 1.1f) : Vector3.zero;
                // Once within 1 block it holds for 0.5 to 1.8 s before picking a new goal.
                if (dist < 1f) { pausing = true; holdUntil = clock + UnityEngine.Random.Range(0.5f, 1.8f); }
            }

            // A floor and a roof.
            Vector3 fromP = pos - player; fromP.y = 0f;
            float dp = fromP.magnitude;
            // face points from the storm to the player across the ground; with the two on top of
            // each other it falls back to transform.forward.
            Vector3 face = dp > 1e-3f ? -fromP / dp : transform.forward;
            // Springs keep the flat gap between 3.2 and 8.5. At 2 off it is pushed back by 1.2 ×
            // 2.5 = 3, and at 10 off it is drawn in by 1.5 × 2.5 = 3.75.
            if (dp < 3.2f) want -= face * ((3.2f - dp) * 2.5f);
            if (dp > 8.5f) want += face * ((dp - 8.5f) * 2.5f);
            // Height is held between 0.5 and 4.5, pushed up harder (4) than it is pushed down (3).
            if (pos.y < 0.5f) want.y += (0.5f - pos.y) * 4f;
            if (pos.y > 4.5f) want.y -= (pos.y - 4.5f) * 3f;
            Vector3 flatPos = new Vector3(pos.x, 0f, pos.z);
            // Goals stop at lim + 1, and this pushes inward only past lim + 3, 2 per unit over, so
            // the rim push only acts after drift or player pushes.
            if (flatPos.magnitude > lim + 3f) want -= flatPos.normalized * ((flatPos.magnitude - lim - 3f) * 2f);
            return want;
        }

        void PickGoal()
        {
            Vector3 cur = pos - anchor; cur.y = 0f;
            // baseAng is the storm's present bearing round the anchor; at the anchor itself the
            // bearing is meaningless and 0 is used.
            float baseAng = cur.sqrMagnitude > 1e-4f ? Mathf.Atan2(cur.x, cur.z) : 0f;

            // Prefer circling in its own direction (so it goes somewhere fresh each time), but the
            // same way sometimes, and now and then the other way.
            if (UnityEngine.Random.value < 0.25f) circleDir = -circleDir;
            // The step is 0.55 to 1.3 radians, about 31° to 74°, along circleDir, which flips with
            // a one-in-four chance each time.
            goalAng = baseAng + circleDir * UnityEngine.Random.Range(0.55f, 1.3f);
            goalR = UnityEngine.Random.Range(4.4f, 6.6f);
            goalY = HoverY + UnityEngine.Random.Range(-0.5f, 1.1f);
            // haveGoal stays set until EndAttack clears it, so after each attack a fresh goal is
            // picked.
            haveGoal = true;
        }

        void TrackAway(float dt)
        {
            Vector3 to = pos - player; to.y = 0f;
            float fractionalDistanceNow = to.magnitude;
            // The player's flat speed comes from their move since the last call; on the first call
            // there is nothing to compare, so it is zero.
            Vector3 vp = hadPlayer ? (player - lastPlayer) / Mathf.Max(1e-4f, dt) : Vector3.zero; vp.y = 0f;
            lastPlayer = player; hadPlayer = true;

            // Away means more than 9 off, or more than 6 off and moving faster than 3 a second.
            bool away = fractionalDistanceNow > 9f || (fractionalDistanceNow > 6f && vp.magnitude > 3f);
            // Time away grows by dt and falls twice as fast when not away: 2 s away then 1 s near
            // brings it back to 0.
            awayFor = away ? awayFor + dt : Mathf.Max(0f, awayFor - dt * 2f);
        }

        void Think()
        {
            // Nothing is chosen while an attack runs, before it is awake, or before the cooldown
            // set in EndAttack runs out.
            if (attack != null || !awake) return;
            if (clock < nextAttack) return;

            // Keeping away from it is an invitation to beam them down, unless the last thing was a
            // beam or one came too recently.
            Vector3 to; to = pos - player; to.y = 0f;
            // Needs 1.5 s of keeping away, no beam last, and 6 s since one, and then only four
            // times in five.
            if (awayFor >= 1.5f && lastAttack != "beam" && clock - lastBeam > 6f && UnityEngine.Random.value < 0.8f)
            {
                Plugin.Log.LogInfo($"[storm] they keep away ({awayFor:0.#} s, {to.magnitude:0.#} blocks): the beam");
                // awayFor is cleared so the same stretch of keeping away cannot call a second
                // beam.
                awayFor = 0f;
                StartAttack("beam");
                return;
            }

            // Too far off for anything else: skulls.
            if (to.magnitude > 12f) { StartAttack("skulls"); return; }

            // Weighted by what the moves are worth, the same one back to back made less likely.
            List<(string, float)> options = new List<(string, float)>
            {
                ("biteA", 3f), ("biteB", 2.5f), ("slam", 2.2f), ("slam3", 1.7f), ("skulls", 5.6f),
            };
            // The beam only joins the roll 8 s after the last beam and never straight after one.
            if (clock - lastBeam > 8f && lastAttack != "beam") options.Add(("beam", 2.2f));
            float total = 0f;
            // A move used last time counts half. With biteA last and no beam the weights are 1.5,
            // 2.5, 2.2, 1.7 and 5.6, for 13.5.
            foreach ((string k, float w) in options) total += w * (k == lastAttack ? 0.5f : 1f);
            float roll = UnityEngine.Random.value * total;
            // Falls back to the first move if rounding leaves roll just above zero after the loop.
            string attackName = options[0].Item1;
            foreach ((string k, float w) in options)
            {
                // Roll 4.5 of that 13.5: 4.5 − 1.5 = 3, 3 − 2.5 = 0.5, 0.5 − 2.2 is below zero, so
                // slam.
                roll -= w * (k == lastAttack ? 0.5f : 1f);
                if (roll <= 0f) { attackName = k; break; }
            }
            StartAttack(attackName);
        }

        internal void StartAttack(string name)
        {
            Atk atk = AttackNamed(name);
            // An unknown name or a dead storm starts nothing and leaves lastAttack as it was.
            if (atk == null || Dead) return;
            Vector3 to = pos - player; to.y = 0f;
            // With the storm right above the player the direction falls back to +Z so Normalize
            // has something to work on.
            if (to.sqrMagnitude < 1e-4f) to = Vector3.forward;
            to.Normalize();
            var st = new AtkState { def = atk, dirP = to, S = pos };
            // S is where the storm is now and E is HoverDist out from the player on the storm's
            // side, at HoverY.
            st.E = player + to * HoverDist;
            st.E.y = HoverY;
            attack = st; attackT = 0f;
            // carryVel takes the current velocity so the attack starts moving from where it
            // already was.
            carryOff = Vector3.zero; carryVel = vel;
            atk.setup(st);
            lastAttack = name;
            // Clearing the beam flags here keeps a new beam from seeing caught or thrown from the
            // last one.
            if (atk == Beam) { lastBeam = clock; beamCaught = beamGo = thrown = false; }
            Plugin.Log.LogInfo("[storm] attack: " + name);
        }

        void EndAttack()
        {
            // The finished move is taken before attack is cleared, since the cooldown and the
            // emerge check below need it.
            Atk did = attack?.def;
            attack = null;
            Release();
            SetSolid(true);
            // Clearing haveGoal and pausing makes DesiredVelocity pick a fresh goal after every
            // attack.
            haveGoal = pausing = false; stroke = 0.4f;
            // After a stun the next attack can come in 1.2 s; otherwise it waits 2.6 to 5.2 s.
            nextAttack = clock + (did == Stun ? 1.2f : UnityEngine.Random.Range(2.6f, 5.2f));
            // If TurnNext takes over, the emerge step below is skipped.
            if (TurnNext(did)) return;
            if (did == Emerge)
            {
                // After the emerge it wakes, and its first move may come 1.6 s later.
                awake = true; nextAttack = clock + 1.6f;
                Plugin.Log.LogInfo("[storm] awake: the fight is its own");
            }
        }

        // --- The climber ---

        Vector3 MouthMain(float z = -16f) { return B("main_all_head").t.TransformPoint(V(0f, -2.5f, z)); }
        /// <summary>
        /// The mouths and the fist are fixed offsets on their bones, so they follow the body as it
        /// turns and animates.
        /// </summary>
        Vector3 MouthSide { get { return B("side_all_head").t.TransformPoint(V(0f, -2f, -13f)); } }
        Vector3 Fist { get { return B("arm_left").t.TransformPoint(V(0f, -19f, 0f)); } }

        /// How far a point is from the climber's capsule, in blocks.
        float FromClimber(Vector3 p)
        {
            // 99 makes every reach check fail when there is no climber or controller.
            if (pl == null || pl.cCon == null) return 99f;
            Bounds bc = pl.cCon.bounds;
            float r = bc.extents.x;                              // the capsule is as wide as it is across
            Vector3 a = new Vector3(bc.center.x, bc.min.y + r, bc.center.z), b = new Vector3(bc.center.x, bc.max.y - r, bc.center.z);
            // The nearest point is p's height clamped to the capsule's inner segment, from the
            // bottom plus r to the top minus r.
            Vector3 near = a + Vector3.Project(p - a, Vector3.up); near.y = Mathf.Clamp(near.y, a.y, b.y);
            // Distance to that segment minus the radius, floored at 0: a point 2 units out at mid
            // height on a radius 0.5 capsule is 1.5, then divided by K.
            return Mathf.Max(0f, Vector3.Distance(p, near) - r) / K;
        }

        bool HurtClimber(float mc, Vector3 from, float intensity = 0.8f, bool once = true)
        {
            // With once set, only the first blow of an attack lands; attack.landed blocks the rest
            // until something clears it.
            if (pl == null || pl.dead || (once && attack != null && attack.landed)) return false;
            if (once && attack != null) attack.landed = true;
            // StrongBlow is on only for the Damage call, and the finally turns it off even when
            // Damage throws.
            MCShield.StrongBlow = true;
            try
            {
                Vector3 dir = ClimberCentre - from;
                // Damage is given in twentieths of max health: 9 against a max of 100 is 45.
                pl.Damage(new Damageable.DamageInfo
                {
                    amount = mc * pl.maxHealth / 20f, type = "witherstorm", tags = new List<string>(),
                    position = from, direction = dir.sqrMagnitude > 1e-6f ? dir.normalized : transform.forward,
                    sourceObject = gameObject, intensity = intensity,
                });
            }
            catch (Exception e) { Plugin.Log.LogWarning("[storm] hurt the climber: " + e.Message); }
            finally { MCShield.StrongBlow = false; }
            // True is returned once the blow was sent, even if Damage threw and was caught.
            return true;
        }

        void SlamBlow(float harm, float reach, float shake, float force, string what)
        {
            // feet is the fist dropped straight down to G's height, so a blow can catch the
            // climber under the fist.
            Vector3 fist = Fist, feet = new Vector3(fist.x, G.y, fist.z);
            // Harder slams play lower: shake 0.06 gives pitch 0.96, 0.085 gives 0.91.
            Play("slam", feet, 1f, 1.08f - shake * 2f);
            CL_CameraControl.Shake(shake);
            SlamFx(feet);

            // Each blow of the three can land.
            if (attack != null && attack.def == Slam3) attack.landed = false;
            // The nearer of fist and feet counts.
            float gap = Mathf.Min(FromClimber(fist), FromClimber(feet));
            if (gap <= reach && HurtClimber(harm, fist, 1f))
            {
                Vector3 away = ClimberCentre - feet; away.y = 0f;
                away = away.sqrMagnitude > 1e-4f ? away.normalized : transform.forward;
                // Knockback is flat away from the feet, tipped up by 0.7 and normalised before
                // scaling by force.
                try { pl.AddForce((away + Vector3.up * 0.7f).normalized * force, "witherstorm"); } catch { }
                Plugin.Log.LogInfo($"[storm] {what} caught them ({gap:0.##} blocks)");
            }
            else Plugin.Log.LogInfo($"[storm] {what} missed ({gap:0.##} blocks)");
        }

        void OnEvent(string kind)
        {
            // profDid collects every event name, space-separated, in the order they come.
            profDid = profDid == null ? kind : profDid + " " + kind;
            // The emerge and turn handlers see each event first, and a true from either stops it
            // here.
            if (EmergeEvent(kind)) return;
            if (TurnEvent(kind)) return;
            switch (kind)
            {
                case "growl":
                    Play("growl", MouthMain(), 1f, UnityEngine.Random.Range(0.95f, 1.05f));
                    return;
                case "biteMain":
                case "biteSide":
                case "nip":
                {
                    bool side = kind == "biteSide";
                    Vector3 mouth = side ? MouthSide : MouthMain();
                    // A nip uses NipReach and does 3, a side bite BiteSideReach and 7, a main bite
                    // BiteReach and 9.
                    float reach = kind == "nip" ? NipReach : (side ? BiteSideReach : BiteReach);
                    Play("bite", mouth, kind == "nip" ? 0.6f : 1f, side ? 1.12f : 0.97f);
                    CL_CameraControl.Shake(kind == "nip" ? 0.008f : 0.02f);
                    float gap = FromClimber(mouth);
                    if (gap <= reach && HurtClimber(kind == "nip" ? 3f : (side ? 7f : 9f), mouth))
                        Plugin.Log.LogInfo($"[storm] {kind} caught them ({gap:0.##} blocks)");
                    else Plugin.Log.LogInfo($"[storm] {kind} did not wound ({gap:0.##} blocks)");
                    return;
                }
                case "slam": SlamBlow(SlamHarm, SlamReach, 0.06f, 0.9f, "the slam"); return;
                // The three blows of the triple slam, each shaking harder than the last.
                case "slam1": SlamBlow(SlamHarm3[0], SlamReach3[0], 0.045f, 0.75f, "the first of three"); return;
                case "slam2": SlamBlow(SlamHarm3[1], SlamReach3[1], 0.06f, 0.9f, "the second of three"); return;
                case "slam3": SlamBlow(SlamHarm3[2], SlamReach3[2], 0.085f, 1.1f, "the third of three"); return;
                // The main head spits from further forward (−20) than its bite point (−16).
                case "skullMain": SpitSkull(MouthMain(-20f)); return;
                case "skullSide": SpitSkull(MouthSide); return;
                case "beamCharge":
                    Play("beam_charge", MouthMain(), 1f, 1f);
                    return;
                case "beamOn":
                    Play("beam_on", EyeWorld(), 1f, 1f);
                    CL_CameraControl.Shake(0.01f);
                    // The beam catches on this event only, and Catch still does nothing if the
                    // climber is dead or gone.
                    Catch();
                    return;
                case "beamBite":
                    Play("consume", MouthMain(), 1f, 1f);
                    CL_CameraControl.Shake(0.03f);
                    // The bite lands only while caught and not yet thrown, for 12, once per
                    // attack.
                    if (beamCaught && !thrown && HurtClimber(12f, MouthMain(), 1f, true))
                        Plugin.Log.LogInfo("[storm] the beam's bite");
                    return;
                case "throw": Throw(); return;
                case "beamOff":
                    Play("beam_off", EyeWorld(), 0.9f, 1f);
                    return;
                case "stunHit":
                    // flash is counted down in Tint, so this is a flash of about 0.35 s.
                    flash = 0.35f;
                    CL_CameraControl.Shake(0.04f);
                    Play("stun", EyeWorld(), 1f, 1f); Play("scream", EyeWorld(), 1f, 1f);
                    return;
                case "roar":
                    Play("roar", MouthMain(), 1f, 1f);
                    CL_CameraControl.Shake(0.02f);
                    return;
            }
        }

        // --- The beam ---

        /// Holds the beam's clock at the wait point while the climber is still being pulled in, until
        /// they are near enough the mouth (or it has taken too long).
        float BeamClock(float t, float dt)
        {
            // Time runs freely when nothing is caught, after beamGo, or from BeamBite on.
            float advance = t + dt;
            if (!beamCaught || beamGo || t >= BeamBite) return advance;
            float speed = PullSpeed() * K;
            // They are near enough when the pull at its present speed would cover the gap in the
            // time from BeamWait to BeamBite, plus 0.6 × K; or after 9 s caught.
            if (Vector3.Distance(ClimberCentre, MouthMain(-22f)) <= speed * (BeamBite - BeamWait) + 0.6f * K
                || Time.time - caughtAt > 9f)
            {
                beamGo = true;
                // goFrom keeps where the climber was when the clock let go, as the start of the
                // eased pull in PullClimber.
                goFrom = ClimberCentre;
                // The clock jumps to at least BeamWait, so the bite timing starts from the wait
                // point.
                return Mathf.Max(advance, BeamWait);
            }
            // Until then the clock runs up to BeamWait and stays there.
            return Mathf.Min(advance, BeamWait);
        }

        float PullSpeed()
        {
            // The pull rises 2.6 a second from 0.8 and reaches its cap of 9 after about 3.15 s.
            return Mathf.Min(9f, 0.8f + 2.6f * (Time.time - caughtAt));
        }

        void Catch()
        {
            if (pl == null || pl.dead) return;
            beamCaught = true;
            holding = true;                                // it takes them towards its mouth from now
            SetSolid(false);
            caughtAt = Time.time;
            // Hanging and grappling are broken off so they cannot hold the climber against the
            // pull.
            try { pl.DropHang(0f, 1f); pl.ClearGrapple(); } catch { }
            BeamDebris(ClimberCentre);
            Plugin.Log.LogInfo("[storm] the beam has them");
        }

        /// Sets the climber's velocity to what the storm gives them, with gravity off for the moment.
        void Hold(Vector3 velocityWorld)
        {
            if (pl == null || pl.dead) return;
            try
            {
                // Hold drops a hang each frame, in case the climber grabbed on again during the
                // pull.
                if (pl.IsHanging()) pl.DropHang(0f, 1f);
                Vel(pl) = velocityWorld / VelScale;
                // Gravity is set to zero each frame the hold runs.
                pl.SetTempGravityMult(0f);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[storm] hold: " + e.Message); }
        }

        void Release()
        {
            // Release only clears the flag; velocity and gravity are left as the last Hold set
            // them.
            holding = false;
        }

        /// Moves them towards a point that moves as this turns: the gap between one frame and the next
        /// becomes their speed, so the climber keeps up with the mouth as it sweeps round.
        void HoldTo(Vector3 goal, Vector3 c, float dt)
        {
            // The goal's own speed is carried forward; with no earlier goal it is zero, which is
            // why heldGoalSet is cleared whenever HoldTo is not in use.
            Vector3 goalV = heldGoalSet ? (goal - heldGoal) / Mathf.Max(1e-4f, dt) : Vector3.zero;
            heldGoal = goal; heldGoalSet = true;
            // The carried speed plus HoldGain times the gap, each part and the total capped at
            // HoldMax.
            Hold(Vector3.ClampMagnitude(Vector3.ClampMagnitude(goalV, HoldMax) + (goal - c) * HoldGain, HoldMax));
        }

        /// Brings the climber towards the mouth.
        void PullClimber(Frame A, float dt)
        {
            // Clearing heldGoalSet keeps a stale heldGoal from turning into a burst of speed on
            // the next hold.
            if (!holding || !beamCaught || thrown || pl == null) { heldGoalSet = false; return; }
            Vector3 c = ClimberCentre, mouth = MouthMain(-22f);
            // Following it as the body turns: the point moves round, and they go where it goes.
            if (A.hold || attackT >= BeamBite) { HoldTo(mouth, c, dt); return; }
            // Being brought to the mouth, eased in over the last part of the wait.
            if (beamGo)
            {
                // u goes from 0 at BeamWait to 1 at BeamBite.
                float u = Mathf.Clamp01((attackT - BeamWait) / (BeamBite - BeamWait));
                HoldTo(Vector3.Lerp(goFrom, mouth, Ease(3, u)), c, dt);
                return;
            }
            heldGoalSet = false;
            float rise = Time.time - caughtAt;
            Vector3 toM = mouth - c; float gap = toM.magnitude;
            // The pull slows as it closes, the lesser of the ramped pull speed and HoldGain times
            // the gap.
            Vector3 goVel = gap > 1e-3f ? (toM / gap) * Mathf.Min(PullSpeed() * K, gap * HoldGain) : Vector3.zero;
            // The lift starts at 1.6 × K and falls off over half a second: 0.8 × K at 0.25 s.
            if (rise < 0.5f) goVel += Vector3.up * (1.6f * K * (1f - rise / 0.5f));   // lifted first, then taken in
            Hold(goVel);
        }

        void Throw()
        {
            if (!beamCaught || thrown || pl == null || pl.dead) return;
            thrown = true;
            holding = false;
            Vector3 c = ClimberCentre;
            // Outward is flat from the storm's transform to the climber; with nothing between them
            // it uses transform.forward.
            Vector3 outward = c - transform.position; outward.y = 0f;
            outward = outward.sqrMagnitude > 1e-4f ? outward.normalized : transform.forward;
            Vector3 targetFlat = new Vector3(G.x - c.x, 0f, G.z - c.z);
            // Within a band of the outward way, that which lands the climber nearest this goal.
            float bestScore = -9f; Vector3 bestH = outward;
            foreach (float a in new[] { 0.55f, -0.55f, 1.1f, -1.1f, 1.6f, -1.6f })
            {
                Vector3 h = Quaternion.AngleAxis(a * Mathf.Rad2Deg, Vector3.up) * outward;
                // Each angle scores its cosine with the flat way to G, and the two nearest outward
                // get 0.35 more.
                float score = targetFlat.sqrMagnitude > 1e-4f ? Vector3.Dot(h, targetFlat.normalized) : 0f;
                if (Mathf.Abs(a) < 0.6f) score += 0.35f;
                if (score > bestScore) { bestScore = score; bestH = h; }
            }
            float skyOut = SkyOut * K;                          // speed straight up
            float outSpd = 8.5f * K;                            // speed sideways
            float g = Mathf.Abs(pl.gravity);
            float dropTo = Mathf.Max(0f, c.y - G.y);
            // Time to fall back to G's height: rising at skyOut and dropping dropTo, t = (v + √(v²
            // + 2gh)) / g. With v 10, g 20, h 0 that is 1 s.
            float arcTime = (skyOut + Mathf.Sqrt(skyOut * skyOut + 2f * g * dropTo)) / Mathf.Max(0.1f, g);
            // land is the flat landing point counted from G.
            Vector3 land = new Vector3(c.x - G.x, 0f, c.z - G.z) + bestH * (outSpd * arcTime);
            float lim = EndDimension.ArenaRadius - 2.5f;
            if (land.magnitude > lim)
            {
                // Cut the outward speed down until they land inside the rim; if none does, the full throw stands.
                for (float k = 0.9f; k > 0.15f; k -= 0.1f)
                {
                    // The tries are 0.9, 0.8 and on down to 0.2 of the outward speed; the first
                    // that lands inside lim is kept.
                    land = new Vector3(c.x - G.x, 0f, c.z - G.z) + bestH * (outSpd * k * arcTime);
                    if (land.magnitude <= lim) { outSpd *= k; break; }
                }
            }
            try
            {
                // Outward and upward speed are set at once, divided by VelScale as in Hold.
                Vel(pl) = (bestH * outSpd + Vector3.up * skyOut) / VelScale;
            }
            catch { }
            Play("fling", c, 1f, 1f); CL_CameraControl.Shake(0.03f);
            Plugin.Log.LogInfo($"[storm] thrown ({outSpd / K:0.#} blocks a second out)");
        }

        /// <summary>
        /// The beam can be broken 0.8 s into it until the bite, while they have not been thrown.
        /// </summary>
        bool CanStun { get { return attack != null && attack.def == Beam && attackT >= 0.8f && attackT < BeamBite && !thrown; } }

        void StunNow()
        {
            if (holding && pl != null && !pl.dead)
            {
                Vector3 away = ClimberCentre - transform.position; away.y = 0f;
                away = away.sqrMagnitude > 1e-4f ? away.normalized : Vector3.forward;
                // While held they get a small push away, 1.2 out and 1.5 up, times K.
                try { Vel(pl) = (away * 1.2f + Vector3.up * 1.5f) * K / VelScale; } catch { }
            }
            Release();
            // thrown blocks the beam's bite and throw from anything that still comes from the
            // ended beam.
            thrown = true;
            attack = null;
            StartAttack("stun");
            Plugin.Log.LogInfo("[storm] stunned out of the beam");
        }

        /// <summary>
        /// The first 2.9 s of the stun count as stunned.
        /// </summary>
        internal bool Stunned { get { return attack != null && attack.def == Stun && attackT < 2.9f; } }

        internal void Hurt(float amount, Vector3 from, bool heavy, string what)
        {
            // Blows before it wakes, after death, or of zero or less do nothing.
            if (Dead || !awake || amount <= 0f) return;
            // While stunned a blow of 10 takes 15.
            if (Stunned) amount *= 1.5f;                                // struck again while it cannot move itself
            life -= amount;
            hurtTint = 0.3f;
            // The hurt sound plays at most once every 0.6 s however often it is hit.
            if (Time.time >= nextHurtSound) { nextHurtSound = Time.time + 0.6f; Play("hurt", EyeWorld(), 1f, UnityEngine.Random.Range(0.95f, 1.08f)); }
            bool stunning = heavy && CanStun;
            Plugin.Log.LogInfo($"[storm] hurt by {what} for {amount:0.##} ({life:0.#} of {MaxLife} left){(stunning ? ", stunned" : (heavy ? " (a heavy blow, the beam not on)" : ""))}");
            // A heavy blow in the beam window only sets stunPending; the stun is not started here.
            if (stunning) stunPending = true;
            if (life <= 0f) Die();
        }

        void Die()
        {
            // Die runs once; a second lethal blow finds Dead set and returns.
            if (Dead) return;
            Dead = true;
            life = 0f;
            attack = null;
            // The game flag is not set while turning or tame.
            if (!turning && !tame) CL_GameManager.SetGameFlag("hnr-storm-killed", true);
            Release();
            thrown = true;
            deathT = 0f;
            Play("death", EyeWorld(), 1f, 1f);
            Play("scream", EyeWorld(), 1f, 0.9f);
            if (beamLoop != null) beamLoop.Stop();
            if (humLoop != null) humLoop.Stop();
            beamRoot.SetActive(false);
            SetSolid(false);
            // OrderBits runs before the first Dissolve in Dying.
            OrderBits();
            Plugin.Log.LogInfo("[storm] it is dead: its body to come apart a texel at a time");
        }

        void Dying(float dt)
        {
            deathT += dt;
            // cur takes the shaking from full to none over 2.5 s.
            float cur = Mathf.Clamp01(1f - deathT / 2.5f);
            // Rising out of it, flashing, breaking up.
            float rise = 0.2f * deathT + 0.05f * deathT * deathT;
            transform.position = W(pos + new Vector3(0f, rise, 0f))
                                 + new Vector3(Mathf.Sin(deathT * 47f), Mathf.Sin(deathT * 39f), Mathf.Sin(deathT * 43f))
                                   * (0.05f * K * cur);
            lean.localRotation = lean.localRotation * Quaternion.AngleAxis(dt * 3f, Vector3.right);
            // It flashes while the sine is over 0.3, for the first 1.4 s only.
            flash = deathT < 1.4f && Mathf.Sin(deathT * 20f) > 0.3f ? 0.2f : 0f;
            Tint(dt);
            Dissolve();
            // Smoke rising as it goes.
            if (UnityEngine.Random.value < dt * 8f && FlintSteel.Smoke != null && FlintSteel.Smoke.Length > 0 && !AllGone)
            {
                Vector3 sp = transform.position + Vector3.up * (1.8f * K) + UnityEngine.Random.insideUnitSphere * (1.4f * K);
                MCParticles.Sprite(FlintSteel.Smoke, sp, (Vector3.up * 0.8f + UnityEngine.Random.insideUnitSphere) * 0.05f,
                    -0.1f, 0.9f, UnityEngine.Random.Range(14, 26), 0.5f, new Color(0.2f, 0.14f, 0.27f, 0.9f));
            }
            // It is destroyed only when every part is gone and at least 7.9 s have passed.
            if (AllGone && deathT >= 7.9f)
            {
                Plugin.Log.LogInfo("[storm] gone");
                UnityEngine.Object.Destroy(gameObject);
            }
        }

        void Tint(float dt)
        {
            hurtTint = Mathf.Max(0f, hurtTint - dt);
            flash = Mathf.Max(0f, flash - dt);
            bool wantTint = hurtTint > 0f, wantEm = flash > 0f;
            // Materials are only touched when the state changes, not every frame.
            if (wantTint != tinted)
            {
                tinted = wantTint;
                foreach (Material m in mats)
                    if (m.HasProperty("_Color")) m.color = wantTint ? SkinTint * new Color(1.6f, 0.75f, 0.75f) : SkinTint;
            }
            if (wantEm != flashed)
            {
                flashed = wantEm;
                foreach (Material m in mats)
                    if (m.HasProperty("_Emission") && !glowMats.Contains(m))
                        m.SetTexture("_Emission", wantEm ? m.mainTexture : (Texture)Texture2D.blackTexture);
            }
        }

        internal static Material Unlit(Texture2D tex, Color c)
        {
            // Sprites/Default draws the texture tinted by c.
            return new Material(Shader.Find("Sprites/Default")) { mainTexture = tex, color = c };
        }

        /// The beam's texture: white, its alpha rising toward the edges and shimmering along its length,
        /// to be coloured by the material.
        internal static Texture2D BeamTexture()
        {
            Texture2D tex = new Texture2D(32, 32, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear,
            };
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    float across = (x + 0.5f) / 32f, along = (y + 0.5f) / 32f;
                    // core is 0 at the middle and 1 at both edges, with the cube keeping the
                    // middle faint.
                    float core = Mathf.Pow(Mathf.Abs(across - 0.5f) * 2f, 3f);   // faint down the middle, brighter at the edge
                    // One whole sine wave per tile, so with Repeat wrap the shimmer tiles without
                    // a seam.
                    float shimmer = 0.5f + 0.5f * Mathf.Sin(along * Mathf.PI * 2f);
                    // The floor of 0.25 keeps the middle from vanishing: alpha runs from about
                    // 0.21 in the middle at the shimmer's low to 1 at an edge at its high.
                    float a = (0.3f + 0.7f * Mathf.Max(core, 0.25f)) * (0.45f + 0.55f * shimmer);
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            tex.Apply(false);
            return tex;
        }

        /// A four-sided frustum along +Z, its half-width running from r0 to r1 through the RingV rings,
        /// open at both ends, each ring faded by RingA.
        internal static Mesh Frustum(float r0, float r1)
        {
            Mesh m = new Mesh();
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var col = new List<Color>(); var tri = new List<int>();
            Vector2[] q = { new Vector2(-1, -1), new Vector2(1, -1), new Vector2(1, 1), new Vector2(-1, 1) };
            // Each of the four sides gets its own vertices, so colours and UVs do not bleed across
            // corners: 32 vertices in all.
            for (int i = 0; i < 4; i++)
            {
                Vector2 a = q[i], b = q[(i + 1) % 4];
                int j0 = v.Count;
                for (int ri = 0; ri < 4; ri++)
                {
                    // RingV gives the z and the blend from r0 to r1, so it and RingA need at least
                    // four entries.
                    float f = RingV[ri], rad = Mathf.Lerp(r0, r1, f);
                    v.Add(new Vector3(a.x * rad, a.y * rad, f)); v.Add(new Vector3(b.x * rad, b.y * rad, f));
                    uv.Add(new Vector2(0f, f)); uv.Add(new Vector2(1f, f));
                    col.Add(new Color(1f, 1f, 1f, RingA[ri])); col.Add(new Color(1f, 1f, 1f, RingA[ri]));
                }
                // Four rings make three quads per side, two triangles each, 24 triangles in all.
                for (int k = 0; k < 3; k++)
                {
                    int j = j0 + k * 2;
                    tri.AddRange(new[] { j, j + 2, j + 1, j + 1, j + 2, j + 3 });
                }
            }
            m.SetVertices(v); m.SetUVs(0, uv); m.SetColors(col); m.SetTriangles(tri, 0);
            // MarkDynamic suits meshes whose vertices are changed often.
            m.RecalculateBounds(); m.MarkDynamic();
            return m;
        }
    }
}
