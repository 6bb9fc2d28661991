using System;
using UnityEngine;

namespace HerobrineNotRemoved
{
    public partial class DungeonWorld : MonoBehaviour
    {
        private void TridentsTick()
        {
            // Entries can be removed mid-loop (RemoveThrown is called below), so walking backwards
            // keeps the indices not yet visited pointing at the same tridents.
            for (int i = thrown.Count - 1; i >= 0; i--)
            {
                // If one step removed more than one entry, i can land past the end. Skip rather
                // than index out of range.
                if (i >= thrown.Count) continue;
                ThrownTrident th = thrown[i];
                // Snapshot before moving, so the posing code can draw between last and p by the
                // frame fraction.
                th.last = th.p;
                th.age++;
                if (th.shake > 0) th.shake--;
                // Only counts while stuck. From the fifth stuck tick it is marked dealt, which
                // lets a loyalty trident start home.
                if (th.inGround && ++th.groundTicks > 4) th.dealt = true;
                if (th.p.y < VoidY && !th.returning)
                {
                    // Riptide dies with the flung trident; loyalty brings it home.
                    if (th.loyalty > 0) th.dealt = true;
                    else { RemoveThrown(th); try { MinerInv.Discard(th.item); } catch { } continue; }
                }
                // Discs still get the aging and void steps above. Everything below is for tridents
                // only. What DiscTick returns is ignored here.
                if (th.disc) { DiscTick(th); continue; }
                if (th.loyalty > 0 && th.dealt && !dying)
                {
                    if (!th.returning) { th.returning = true; th.inGround = false; }
                    // Pulled back toward the eye, with the height eased in directly
                    Vector3 toEye = Eye - th.p;
                    // Closes 1.5% of the height gap per loyalty level each tick, apart from the
                    // velocity. At loyalty 3 that is 4.5% of the gap.
                    th.p.y += toEye.y * (0.015f * th.loyalty);
                    // Keeps 95% of the old velocity and adds 0.05 per loyalty level toward the
                    // eye, so 0.15 a tick at loyalty 3.
                    th.v = th.v * 0.95f + toEye.normalized * (0.05f * th.loyalty);
                    // The post-increment is zero only on the first homeward tick, so the return
                    // sound plays once.
                    if (th.returnTicks++ == 0 && Trident.Return.Length > 0) PlayAt(Trident.Return[UnityEngine.Random.Range(0, Trident.Return.Length)], th.p, 10f, 1f);
                    th.p += th.v; th.v *= 0.99f;
                    if (!leaving && Touches(th)) { TakeTrident(th, false); continue; }
                    // Returning tridents skip the sweep below, so they pass through blocks and
                    // mobs.
                    continue;
                }
                if (th.inGround)
                {
                    // inCell is recorded when it sinks. Once that key leaves cells, the block has
                    // been broken.
                    if (!cells.ContainsKey(th.inCell))
                    {
                        // the block it was stuck in is gone - it comes loose
                        th.inGround = false; th.groundTicks = 0;
                        // Each component is between 0 and 0.2, so it never starts off moving
                        // downward.
                        th.v = new Vector3(UnityEngine.Random.value * 0.2f, UnityEngine.Random.value * 0.2f, UnityEngine.Random.value * 0.2f);
                    }
                    else if (!leaving && th.shake <= 0 && Touches(th)) { TakeTrident(th, false); continue; }
                    continue;
                }
                // Sweep the shaft across the leg for the first thing it meets - block or man
                Vector3 seg = th.v;
                float len = seg.magnitude, hitT = float.MaxValue;
                // Samples the leg every 0.05 and records the first solid sample as a fraction of
                // the leg. A leg of 1.2 blocked at t = 0.6 gives hitT 0.5. hitT stays at MaxValue
                // when nothing is solid or the trident is barely moving.
                if (len > 1e-6f) for (float t = 0; t <= len; t += 0.05f) if (Collides(th.p + seg / len * t)) { hitT = t / len; break; }
                // Capping at the block's fraction means only a mob no farther along than the wall
                // can be chosen.
                Mob hit = null; float hitAlong = Mathf.Min(1f, hitT);
                if (!th.dealt) foreach (Mob m in mobs)
                {
                    if (!m.Alive) continue;
                    if (SegmentHits(th.p, seg,
                        m.p - new Vector3(m.Half + 0.3f, 0.3f, m.Half + 0.3f),
                        m.p + new Vector3(m.Half + 0.3f, m.type.height + 0.3f, m.Half + 0.3f),
                        out float along) && along <= hitAlong) { hitAlong = along; hit = m; }
                }
                if (hit != null)
                {
                    th.p += seg * hitAlong;
                    th.dealt = true;
                    HurtMob(hit, 8f * Enchants.DamageFactor(th.item), null, true, th.p, false, -th.v);
                    // Reversed and cut to 1% sideways and 10% vertically, so it drops off the mob.
                    // For example, (1, 0.2, 0) becomes (-0.01, -0.02, 0).
                    th.v = Vector3.Scale(th.v, new Vector3(-0.01f, -0.1f, -0.01f));
                    if (Trident.Pierce.Length > 0) PlayAt(Trident.Pierce[UnityEngine.Random.Range(0, Trident.Pierce.Length)], th.p);
                    continue;
                }
                if (hitT <= 1f)
                {
                    // sunk into the wall - stand only just proud of what it hit
                    th.p += seg * hitT - th.v.normalized * 0.05f;
                    // Probes 0.1 forward, 0.05 past the hit point, so inCell is the block struck
                    // and not the air cell the trident now sits in.
                    th.inCell = Vector3Int.FloorToInt(th.p + th.v.normalized * 0.1f);
                    th.inGround = true; th.groundTicks = 0; th.shake = 7;
                    if (Trident.Impact.Length > 0) PlayAt(Trident.Impact[UnityEngine.Random.Range(0, Trident.Impact.Length)], th.p);
                    continue;
                }
                else th.p += seg;
                // Drag and gravity apply only on free-flight ticks, not on the tick it hits or
                // sticks.
                th.v *= 0.99f; th.v.y -= 0.05f;
            }
        }

        // Spins through the air and comes back to the thrower. Bounces off walls on the way out;
        // takes the first mob, block or distance limit and turns for home.
        private bool DiscTick(ThrownTrident tr)
        {
            float pitch = MinerDisc.PitchOf(MinerPickaxe.TierOf(tr.item)?.key);
            if (tr.clinkCool > 0) tr.clinkCool--;
            // a whoosh every few ticks while it flies
            if (++tr.whoosh >= 4) { tr.whoosh = 0; Swish(tr.p, 0.16f, UnityEngine.Random.Range(1.7f, 1.95f)); }
            if (tr.dealt)
            {
                tr.homeTicks++;
                if (dying) return false; // while dying, it simply stops
                // Taken back once it is near again, or regardless after a long while on the way home
                if (!leaving && ((tr.homeTicks > 2 && Touches(tr)) || tr.homeTicks > DiscGiveUp)) { if (TakeTrident(tr, false)) return false; }
                Vector3 to = (Eye - tr.p).normalized;
                // Decaying and homing at different rates means the pull coils rather than descending to a corner
                tr.v += to * DiscPull;
                // Removes DiscDrift of the velocity's part across the line to the eye each tick.
                // The pull is added separately.
                tr.v -= (tr.v - Vector3.Project(tr.v, to)) * DiscDrift;
                if (tr.v.magnitude > DiscMax) tr.v = tr.v.normalized * DiscMax;
                // Just turned, it still reads the walls for a few ticks; after that it passes through them
                // so it can't get stuck on the way back.
                if (tr.homeTicks < DiscNoClip) DiscOffBlocks(tr, pitch);
                else tr.p += tr.v;
                return false;
            }
            Vector3 seg = tr.v;
            float len = seg.magnitude;
            // Starting at 1 means only mobs within this tick's leg count.
            Mob hit = null; float best = 1f;
            foreach (Mob m in mobs)
            {
                if (!m.Alive) continue;
                if (SegmentHits(tr.p, seg,
                    m.p - new Vector3(m.Half + 0.3f, 0.3f, m.Half + 0.3f),
                    m.p + new Vector3(m.Half + 0.3f, m.type.height + 0.3f, m.Half + 0.3f),
                    out float along) && along <= best) { best = along; hit = m; }
            }
            // A mob behind a wall must not be hit through it.
            if (hit != null && len > 1e-6f)
                for (float t = 0; t <= len * best; t += 0.05f)
                {
                    // Probes ahead by the same leading-edge offset DiscOffBlocks uses, and only up
                    // to the hit point.
                    if (Collides(tr.p + seg / len * t + seg / len * (tr.size * 0.35f))) { hit = null; break; }
                }
            if (hit != null)
            {
                tr.p += seg * best;
                MinerPickaxe.Tier mt = MinerPickaxe.TierOf(tr.item);
                HurtMob(hit, (mt != null ? mt.mcDamage : 4f) * Enchants.DamageFactor(tr.item), null, true, tr.p, false, -tr.v);
                // Knocked back the way it came with a little lift, then it heads home.
                tr.v = -tr.v * 0.35f + Vector3.up * 0.08f;
                tr.pop = 1f;
                Sparks(tr.p, -seg.normalized, 8);
                if (MinerDisc.HitSnd.Length > 0)
                    PlayAt(MinerDisc.HitSnd[UnityEngine.Random.Range(0, MinerDisc.HitSnd.Length)], tr.p, 0.8f, pitch * UnityEngine.Random.Range(0.95f, 1.1f));
                TurnHome(tr);
                return DiscWorn(tr);
            }
            // Bounces off every wall on the way, a clink and a puff of sparks at each
            if (DiscOffBlocks(tr, pitch)) { TurnHome(tr); return DiscWorn(tr); }
            // ...and turns for home once it is eight blocks out from where it was thrown
            if ((tr.p - tr.from).sqrMagnitude >= 64f) TurnHome(tr);
            return false;
        }

        // Out of the air, back toward the thrower - with a swish, once
        private void TurnHome(ThrownTrident tr)
        {
            // Only the first call turns it and swishes. Later calls do nothing.
            if (tr.dealt) return;
            tr.dealt = true;
            Swish(tr.p, 0.25f, UnityEngine.Random.Range(0.85f, 0.95f));
        }

        private void Swish(Vector3 at, float vol, float pitch)
        {
            if (MinerPickaxe.SwordSwing.Length > 0)
                PlayAt(MinerPickaxe.SwordSwing[UnityEngine.Random.Range(0, MinerPickaxe.SwordSwing.Length)], at, vol, pitch);
        }

        // Off every wall on the way to where it is going - a clink and a puff of sparks at each. False when
        // there were no walls at all.
        private bool DiscOffBlocks(ThrownTrident tr, float pitch)
        {
            Vector3 v = tr.v;
            float len = v.magnitude;
            if (len < 1e-6f) return false;
            Vector3 dir = v / len;
            float half = tr.size * 0.35f;
            for (float t = 0; t <= len; t += 0.05f)
            {
                Vector3 q = tr.p + dir * t;
                if (!Collides(q + dir * half)) continue; // leading edge, not the centre
                // Reflect only along the axes the path actually meets something on.
                Vector3 nv = tr.v, norm = Vector3.zero;
                for (int a = 0; a < 3; a++)
                {
                    if (Mathf.Abs(dir[a]) < 0.001f) continue;
                    // Probes just past the leading edge along this one axis. Each axis that meets
                    // something is flipped, so a corner struck on x and z flips both.
                    Vector3 past = q; past[a] += Mathf.Sign(dir[a]) * (half + 0.05f);
                    if (!Collides(past)) continue;
                    nv[a] = -nv[a]; norm[a] = -Mathf.Sign(dir[a]);
                }
                // When no single axis meets a block, as on a diagonal edge, it goes straight back
                // the way it came.
                if (norm == Vector3.zero) { nv = -nv; norm = -dir; }
                // It stops at the contact point this tick, and the rest of the leg is dropped.
                tr.p = q; tr.v = nv * DiscBounce; tr.pop = 1f;
                Sparks(q + dir * half, norm, 5);
                if (tr.clinkCool <= 0 && MinerDisc.ClinkSnd.Length > 0)
                {
                    // Clinks are limited to one every 3 ticks, counted down in DiscTick. Sparks
                    // still come at every bounce.
                    tr.clinkCool = 3;
                    PlayAt(MinerDisc.ClinkSnd[UnityEngine.Random.Range(0, MinerDisc.ClinkSnd.Length)], q, .5f, pitch * UnityEngine.Random.Range(1.1f, 1.3f));
                }
                return true;
            }
            tr.p += v;
            return false;
        }

        private void Sparks(Vector3 at, Vector3 n, int count)
        {
            for (int k = 0; k < count; k++)
            {
                Vector3 dv = (n * 0.18f + new Vector3(Rnd(0.12f), Rnd(0.12f) + 0.05f, Rnd(0.12f))) * UnityEngine.Random.Range(0.6f, 1.2f);
                float warm = UnityEngine.Random.Range(0.85f, 1f);
                AddFleck(FleckKind.Crit, at, dv, UnityEngine.Random.Range(5, 10), 0.11f * UnityEngine.Random.Range(0.6f, 1.1f), new Color(1f, warm, warm * 0.7f, 1), 0.75f);
            }
        }

        private static void DropTrail(ThrownTrident tr)
        {
            if (tr.ghosts == null) return;
            foreach (Transform g in tr.ghosts) if (g != null) Destroy(g.gameObject);
            tr.ghosts = null;
        }

        // Positions a thrown disc. Spin and heading are kept on the trident and advanced by frame time,
        // so more frames don't make the thing spin faster.
        private void PoseDisc(ThrownTrident tr, float a)
        {
            float dt = Time.deltaTime;
            Vector3 pos = Vector3.Lerp(tr.last, tr.p, a);
            tr.t.localPosition = pos;
            float spd = tr.v.magnitude;
            // Degrees per second run from 700 at rest to 1900 at speed 1.3 and above. Speed 0.65
            // gives 1300.
            tr.spin = (tr.spin + dt * Mathf.Lerp(700f, 1900f, Mathf.Clamp01(spd / 1.3f))) % 360f;
            Vector3 fwd = new Vector3(tr.v.x, 0, tr.v.z);
            // Heading only follows horizontal motion. When flying straight up or down it keeps the
            // last heading, since LookRotation of a zero vector has no direction.
            if (fwd.sqrMagnitude > 1e-6f)
                tr.heading = Quaternion.Slerp(tr.heading, Quaternion.LookRotation(fwd.normalized), 1f - Mathf.Exp(-dt * 14f));
            // Pitched as it climbs or dives, with a gentle rock from side to side
            float climb = Mathf.Atan2(tr.v.y, Mathf.Max(.05f, fwd.magnitude)) * Mathf.Rad2Deg * .6f;
            float bank = Mathf.Sin((tr.age + a) * .9f) * 6;
            // A 9 degree base tilt, less 60% of the climb angle.
            Quaternion flight = tr.heading * Quaternion.Euler(9f - climb, 0, bank);
            tr.t.localRotation = flight * Quaternion.Euler(0, tr.spin, 0);
            tr.pop = Mathf.Max(0, tr.pop - dt * 6);
            // Squaring makes the squash fall off fast, then ease out.
            float bump = tr.pop * tr.pop;
            tr.t.localScale = new Vector3(1 + .3f * bump, 1 - .4f * bump, 1 + .3f * bump);
            if (tr.ghosts == null) return;
            // Echoes are invisible at speed 0.25 and below and full size from 0.85.
            float streak = Mathf.Clamp01((spd - .25f) / .6f);
            for (int g = 0; g < tr.ghosts.Length; g++)
            {
                Transform gh = tr.ghosts[g];
                if (gh == null) continue;
                gh.localPosition = pos - tr.v * ((g + 1) * .3f);
                // Each echo lags the spin a little more than the one before
                gh.localRotation = flight * Quaternion.Euler(0, tr.spin - (g + 1) * 40f, 0);
                // GhostSize needs at least as many entries as there are ghosts.
                gh.localScale = Vector3.one * (GhostSize[g] * streak);
            }
        }

        private void DiscArmTimers(float dt)
        {
            // Each runs from 0 to 1 and then rests at -1.
            if (discSwing >= 0 && (discSwing += dt / DiscSwingTime) >= 1) discSwing = -1;
            if (discCatch >= 0 && (discCatch += dt / DiscCatchTime) >= 1) discCatch = -1;
        }

        // Raises the arm into the aiming pose over the first ticks the throw is held.
        private void DiscAimArm(bool left, ref float x, ref float y, ref float z)
        {
            float sign = left ? -1f : 1f;
            float t = Mathf.Clamp01(throwTicks / 5f);
            // Smoothstep, 3t² - 2t³. The pose is complete after 5 held ticks.
            t *= t * (3f - 2f * t);
            // A slight tremble that comes in the longer the throw is held.
            float breath = Mathf.Sin(Time.time * 47f) * .03f * Mathf.Clamp01((throwTicks - 5f) / 20f);
            x = Mathf.Lerp(x, -Mathf.PI * .4f, t) + breath;
            y = Mathf.Lerp(y, -.95f * sign, t);
            z = Mathf.Lerp(z, 0f, t);
        }

        private void DiscArms(ref float rx, ref float ry, ref float lx, ref float ly, ref float bodyY)
        {
            if (discSwing >= 0)
            {
                float s = discSwing;
                float sign = discSwingLeft ? -1f : 1f;
                // Up and over: forward and down through the point where it leaves the hand, and on through for
                // a beat after, then easing back rather than snapping.
                float e = 1 - Mathf.Pow(1 - Mathf.Clamp01(s / .38f), 3);
                float back = Mathf.SmoothStep(0, 1, Mathf.Clamp01((s - .55f) / .45f));
                float left = -Mathf.PI * .4f - .2f * Mathf.Sin(Mathf.Clamp01(s / .38f) * Mathf.PI);
                float fwd = Mathf.Lerp(-.95f, .85f, e) * sign;
                // At back 0 the throw pose replaces the arm entirely. At back 1 the incoming pose
                // is untouched.
                if (discSwingLeft) { lx = Mathf.Lerp(left, lx, back); ly = Mathf.Lerp(fwd, ly, back); }
                else { rx = Mathf.Lerp(left, rx, back); ry = Mathf.Lerp(fwd, ry, back); }
                bodyY += Mathf.Lerp(-.12f, .16f, e) * sign * (1 - back); // the body turns with the throw
            }
            if (discCatch >= 0)
            {
                // Peaks at 0.75 halfway through the catch, taking 0.34 off the arm.
                float c = Mathf.Sin(discCatch * Mathf.PI) * (1f - discCatch * .5f);
                if (discCatchLeft) lx -= .45f * c; else rx -= .45f * c;
            }
        }
        private void PoseTridents(float a)
        {
            foreach (ThrownTrident tr in thrown)
            {
                if (tr.t == null) continue;
                if (tr.disc) { PoseDisc(tr, a); continue; }
                // Stuck tridents are drawn exactly at p, with no interpolation.
                tr.t.localPosition = tr.inGround ? tr.p : Vector3.Lerp(tr.last, tr.p, a);
                if (!tr.inGround && tr.v.sqrMagnitude > 1e-8f)
                {
                    Quaternion want = Quaternion.LookRotation(tr.v.normalized);
                    tr.t.localRotation = tr.age <= 1 ? want : Quaternion.Slerp(tr.t.localRotation, want, .5f);
                }
            }
        }

        // True while any trident of this kind is off somewhere
        internal bool HasOut(Predicate<Item> which)
        {
            foreach (ThrownTrident tr in thrown) if (tr.item != null && which(tr.item)) return true;
            // Loose items count only while their fly is negative.
            foreach (Loose L in loose) if (L.item != null && L.fly < 0 && which(L.item)) return true;
            return false;
        }

        private void TridentsHome()
        {
            throwItem = null;
            // Loops over a copy because failed takes remove from thrown. Whatever is not taken is
            // discarded.
            foreach (ThrownTrident tr in thrown.ToArray()) { if (!TakeTrident(tr, true)) { RemoveThrown(tr); try { MinerInv.Discard(tr.item); } catch { } } }
            thrown.Clear();
        }

        private static float StormGrow => 64f / 36f;

        // The figure's pose while idle or walking, with the slam from StormSlam worked into the lean,
        // the head and the left arm.
        internal static PlayedPose StormPlayed(float age, float ls, float la, float attack, float crouched)
        {
            // idle is full once la reaches about 0.77 (1/1.3), and still is its complement.
            float idle = Mathf.Clamp01(la * 1.3f), still = 1 - idle;
            float ph = ls * .6662f;
            float sway = Mathf.Sin(age * .075f); // the slow weighting as it watches and waits
            StormSlam(attack, out float slam, out float rear, out float into);
            return new PlayedPose
            {
                lean = .3f + .1f * idle + Mathf.Abs(Mathf.Cos(ph)) * .05f * idle + sway * .025f * still
                     + rear * .3f + crouched * .4f,
                drop = Mathf.Abs(Mathf.Cos(ph)) * 1.4f * idle - sway * .25f * still + crouched * 1.6f,
                roll = Mathf.Sin(ph) * .08f * idle + Mathf.Sin(age * .05f) * .025f * still,
                twist = -Mathf.Sin(ph) * .12f * idle + into * .3f,
                headX = -.05f + Mathf.Sin(2 * ph - .9f) * .06f * idle + sway * .03f * still - Mathf.Max(0, rear) * .2f,
                headY = Mathf.Sin(age * .031f) * .06f * still,
                headZ = -(Mathf.Sin(ph) * .08f * idle + Mathf.Sin(age * .05f) * .025f * still) * .6f + Mathf.Sin(ph - .8f) * .04f * idle,
                sideX = Mathf.Sin(2 * ph - 1.5f) * .08f * idle + Mathf.Sin(age * .043f + 1) * .05f,
                sideY = Mathf.Sin(age * .027f + 2) * .12f * still,
                sideZ = -(Mathf.Sin(ph) * .08f * idle + Mathf.Sin(age * .05f) * .025f * still) * .4f + Mathf.Sin(ph - 1.4f) * .06f * idle,
                lArmX = Mathf.Cos(ph - .35f) * .75f * idle * (1 - Mathf.Abs(slam) / 2.6f) + .05f + sway * .02f * still + slam,
                lArmZ = -(.1f + Mathf.Abs(Mathf.Sin(ph)) * .06f * idle) - sway * .015f * still,
                rLegX = Mathf.Cos(ph) * 1.05f * idle,
                lLegX = Mathf.Cos(ph + Mathf.PI) * 1.05f * idle,
                rLegZ = .05f, lLegZ = -.05f,
            };
        }

        // The slam in three beats over the strike: wind up, fall, recover.
        // slam is the arm's swing, rear how far the body draws back, into the twist into the blow.
        internal static void StormSlam(float t, out float slam, out float rear, out float into)
        {
            // A negative t means no strike, and every output stays at zero.
            slam = rear = into = 0f;
            if (t < 0) return;
            float pull = MCSpears.InOutSine(MCSpears.P(t, 0, .3f));
            float fall = MCSpears.InQuad(MCSpears.P(t, .3f, .44f));
            float back = MCSpears.InOutSine(MCSpears.P(t, .52f, 1));
            // With each eased factor at 1, the arm sits at -0.8 after the fall. back then fades
            // everything to zero.
            slam = Mathf.Lerp(Mathf.Lerp(0, -2.6f, pull), -.8f, fall) * (1 - back);
            rear = Mathf.Lerp(-.12f * pull, .35f, fall) * (1 - back);
            into = Mathf.Lerp(-.5f * pull, .7f, fall) * (1 - back);
        }

        // Which window of time the eye is in, and how far it has come into it - the look eases from the
        // previous window's target to this one's
        internal static void StormPupil(float age, int seed, out float x, out float y)
        {
            // Windows last 34 ticks for seed 0 and 21 otherwise. Each turn takes the first 2.5
            // ticks of its window. Seed 0 at age 70 is 2 ticks into window 2, so turn is
            // smoothstep of 0.8.
            float win = seed == 0 ? 34f : 21f;
            float t = age / win;
            int i = Mathf.FloorToInt(t);
            float turn = Mathf.SmoothStep(0, 1, Mathf.Clamp01((t - i) * win / 2.5f));
            // Starting from the previous window's target means each look begins where the last one
            // ended.
            PupilAt(seed, i - 1, out float px, out float py);
            PupilAt(seed, i, out float cx, out float cy);
            x = Mathf.Lerp(px, cx, turn) + Mathf.Sin(age * .9f + seed) * .015f;
            y = Mathf.Lerp(py, cy, turn) + Mathf.Sin(age * .7f + seed * 2) * .012f;
        }

        private static void PupilAt(int seed, int win, out float x, out float y)
        {
            // Below 0.3 the eye looks straight ahead for the whole window.
            if (Rand01(97 + seed, win, 2) < .3f) { x = y = 0f; return; }
            x = (Rand01(97 + seed, win, 0) * 2 - 1) * .34f;
            y = (Rand01(97 + seed, win, 1) * 2 - 1) * .26f;
        }

        // How stretched the mouth is: a pulse on the beat with a smaller one trailing it
        internal static float StormWounds(float beat)
        {
            float gasp = Mathf.Max(0f, Mathf.Sin(beat));
            float grin = Mathf.Max(0f, Mathf.Sin(beat - .85f)); // the grin trails the cry by a little
            // The fourth power narrows each pulse to a sharp peak.
            gasp = gasp * gasp * gasp * gasp;
            grin = grin * grin * grin * grin;
            // The result ranges from 0.4 to 1.25.
            return .4f + .85f * Mathf.Max(gasp, grin * .6f);
        }

        // Different rates per segment so the parts don't move in lockstep; later segments swing wider
        internal static void Writhe(float age, float ls, float la, float phase, int i, out float dx, out float dz)
        {
            float idle = Mathf.Clamp01(la * 1.3f), ph = ls * .6662f;
            // Segment 5 swings 1.6 times as wide as segment 0.
            float falloff = 1 + i * .12f;
            dx = (Mathf.Sin(age * .085f - i * .55f + phase) * .075f + Mathf.Sin(2 * ph - i * .6f + phase) * .06f * idle) * falloff;
            dz = (Mathf.Sin(age * .061f - i * .42f + phase * 1.7f) * .06f + Mathf.Sin(ph - i * .5f + phase * .5f) * .05f * idle) * falloff;
        }

        internal static void TentacleSway(string name, float age, float ls, float la, out float x, out float z)
        {
            // Phase hashed from the name, stable per tentacle so the field isn't in lockstep.
            int h = 7; foreach (char c in name) h = h * 31 + c;
            // The low 10 bits are never negative, so phase falls in 0 to 2π.
            float phase = (h & 1023) / 1023f * Mathf.PI * 2;
            float idle = Mathf.Clamp01(la * 1.3f), ph = ls * .6662f;
            x = Mathf.Sin(age * .06f + phase) * .07f + Mathf.Sin(2 * ph - 1.8f + phase * .3f) * .1f * idle - .12f * idle;
            z = Mathf.Sin(age * .045f + phase * 1.7f) * .09f + Mathf.Sin(ph - 1.2f + phase * .2f) * .08f * idle;
        }

        private static string WoodOf(string id)
        {
            if (id == null) return null;
            // The length test keeps id[w.Length] in range. The underscore must follow directly, so
            // "oak_planks" gives "oak". The first match in Woods wins.
            foreach (string w in Woods) if (id.Length > w.Length && id[w.Length] == '_' && id.StartsWith(w, StringComparison.Ordinal)) return w;
            return null;
        }

        private static bool IsSlab(string id) => id != null && id.EndsWith("_slab", StringComparison.Ordinal);
        private static bool IsStairs(string id) => id != null && id.EndsWith("_stairs", StringComparison.Ordinal);
        private static bool IsGate(string id) => id != null && id.EndsWith("_fence_gate", StringComparison.Ordinal);
        private static bool IsFence(string id) => id != null && id.EndsWith("_fence", StringComparison.Ordinal);
        private static bool IsDoor(string id) => id != null && id.EndsWith("_door", StringComparison.Ordinal);
        private static bool IsTrapdoor(string id) => id != null && id.EndsWith("_trapdoor", StringComparison.Ordinal);
        private static bool IsWallSign(string id) => id != null && id.EndsWith("_wall_sign", StringComparison.Ordinal);
        private static bool IsWall(string id) => id != null && id.EndsWith("_wall", StringComparison.Ordinal);
        private static bool IsLeaves(string id) => id != null && id.EndsWith("_leaves", StringComparison.Ordinal);
        private static bool IsLog(string id) => id != null && id.EndsWith("_log", StringComparison.Ordinal);
        private static bool IsSapling(string id) => id != null && (id.EndsWith("_sapling", StringComparison.Ordinal) || id == Propagule);
        private static bool IsPlant(string id) => id != null && (IsSapling(id) || GroundPlants.Contains(id) || id == "vine" || id == "moss_carpet" || id == "pale_moss_carpet" || id == "pale_hanging_moss" || id == "lily_pad" || id == "snow");
        // Plants that take two cells
        private static bool IsDouble(string id) => id == "tall_grass" || id == "large_fern" || IsTallFlower(id);
        private static bool IsTallFlower(string id) => id == "sunflower" || id == "lilac" || id == "rose_bush" || id == "peony";
        private static bool IsBed(string id) => id == "pink_petals" || id == "wildflowers";
        private static bool ShearsOnly(string id) => id == "short_grass" || id == "fern" || id == "tall_grass" || id == "large_fern" || id == "bush" || id == "pale_hanging_moss" || id == "vine" || id == "snow";
        /// <summary>
        /// Assumes the id ends in "_sign": "oak_sign" becomes "oak_wall_sign".
        /// </summary>
        private static string WallSignOf(string sign) => sign.Substring(0, sign.Length - "_sign".Length) + "_wall_sign";
        /// <summary>
        /// "oak_wall_sign" becomes "oak_sign". Any other id comes back unchanged.
        /// </summary>
        private static string SignItemOf(string id) => IsWallSign(id) ? id.Substring(0, id.Length - "_wall_sign".Length) + "_sign" : id;

        // The shape kind of a block id, worked out once per id and kept.
        private static string ShapeKind(string id) => id == null ? "" : shapeKinds.TryGetValue(id, out string k) ? k : shapeKinds[id] = ShapeKindOf(id);

        private static string ShapeKindOf(string id)
        {
            if (id == null) return "";
            if (id == "chest") return "chest";
            if (IsSlab(id)) return "slab";
            if (IsStairs(id)) return "stairs";
            if (IsGate(id)) return "fence_gate";
            if (IsFence(id)) return "fence";
            if (IsWall(id)) return "wall";
            if (IsTrapdoor(id)) return "trapdoor";
            if (IsDoor(id)) return "door";
            // Checked ahead of IsSign, so wall signs keep their own kind.
            if (IsWallSign(id)) return "wall_sign";
            if (IsSign(id)) return "sign";
            if (IsPlant(id)) return "plant";
            return "";
        }

        /// <summary>
        /// Ids with no shape kind stand for themselves.
        /// </summary>
        private static string KindOr(string id) { string k = ShapeKind(id); return k == "" ? id : k; }

        // Ground that plants can stand on.
        private static bool Vegetation(string id) =>
            id == "dirt" || id == "grass_block" || id == "mud" || id == "muddy_mangrove_roots" || id == "coarse_dirt" ||
            id == "rooted_dirt" || id == "podzol" || id == "mycelium" || id == "moss_block" || id == "pale_moss_block" ||
            id == "farmland";

        // Plants need something to be on rather than holding themselves up, so these change what is
        // legal to put down rather than sitting somewhere
        private bool PlantSurvives(Vector3Int c, string id, string state)
        {
            Cell below = CellAt(c + Vector3Int.down);
            if (id == Propagule && Prop(state, "hanging") == "true")
                return IdAt(c + Vector3Int.up, "mangrove_leaves");
            if (IsDouble(id) && Prop(state, "half") == "upper")
                return below != null && below.id == id && Prop(below.state, "half") != "upper";
            // The cell below must be empty of blocks and hold fluid whose kind is not 2.
            if (id == "lily_pad") return below == null && fluids.TryGetValue(c + Vector3Int.down, out Fluid wet) && wet.kind != LavaKind;
            if (id == "pale_hanging_moss") return cells.TryGetValue(c + Vector3Int.up, out Cell hung) && (Full(hung) || hung.id == id);
            if (id == "snow") return below != null && Full(below);
            if (id == "moss_carpet" || id == "pale_moss_carpet") return below != null;
            // Vines are always allowed here. Their faces are checked by VineHeld.
            if (id == "vine") return true;
            return below != null && Vegetation(below.id);
        }

        // Drops each face of a vine that has nothing left to hang off - a solid block beside it, or the
        // same face of a vine above. Null when no face is left.
        private string VineHeld(Vector3Int c, string state)
        {
            string s = state; bool any = false;
            foreach (string f in new[] { "north", "east", "south", "west", "up" })
            {
                if (Prop(s, f) != "true") continue;
                bool held = FullAt(c + Toward(f));
                // Side faces can also hang from the same face of a vine above. The up face only
                // holds on a full block.
                if (!held && f != "up" && cells.TryGetValue(c + Vector3Int.up, out Cell roof) && roof.id == "vine" && Prop(roof.state, f) == "true") held = true;
                if (held) any = true; else s = With(s, f, "false");
            }
            return any ? s : null;
        }

        // The state a plant is placed with, or null when it can't stand there.
        private string PlantPlaced(Vector3Int c, string id)
        {
            if (!PlantSurvives(c, id, "")) return null;
            if (id == Propagule) return "age=4,hanging=false,stage=0";
            if (IsSapling(id)) return "stage=0";
            if (IsDouble(id)) return "half=lower";
            if (IsBed(id)) return "facing=" + Opposite(LookDir()) + ",flower_amount=1";
            // tip is true when no moss hangs below, so a new piece starts as the bottom end.
            if (id == "pale_hanging_moss") return "tip=" + B(!IdAt(c + Vector3Int.down, id));
            if (id == "pale_moss_carpet") return PaleCarpet;
            if (id == "snow") return "layers=1";
            // Otherwise the block's first listed state, or "" when it has none or is unknown.
            return MCData.Blocks.TryGetValue(id, out MCBlockDef b) && b.states != null && b.states.Length > 0 ? b.states[0].key : "";
        }
    }
}
