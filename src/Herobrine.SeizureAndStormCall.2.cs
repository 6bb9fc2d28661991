using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace HerobrineNotRemoved
{
    /// <summary>He stands up: the hold-your-ground, the gathered wince, the
    /// little step-and-turn before a swing, the body that stops running
    /// after you - straight off the recording.</summary>
    public partial class Herobrine : MonoBehaviour
    {
        private Vector3 StartleOffset()
        {
            float v = Startled;
            WitherStorm star = WitherStorm.Current;
            // Below 0.001 the offset is dropped entirely, so the orbit slot is not nudged by a
            // value too small to see.
            if (v <= 1e-3f || star == null)
                return Vector3.zero;
            Vector3 toUs = Centre - star.EyePoint;
            // If he sits almost on the storm's eye point the direction is undefined, so he backs
            // off along his own rear instead of normalising a near-zero vector.
            toUs = toUs.sqrMagnitude > 1e-4f ? toUs.normalized : -transform.forward;
            // The sneak bias tilts the push upward so the flinch lifts him off the orbit line as
            // well as backing him away; the length is 0.625 times Startled, so at Startled 1 he
            // moves 0.625 units.
            return (toUs + Vector3.up * SneakScale).normalized * (0.625f * v);
        }

        private void StartlePose(
            ref float rArmX, ref float rArmZ,
            ref float lArmX, ref float lArmZ,
            ref float rLegX, ref float lLegX, ref float headX, ref float bodyX)
        {
            float v = Startled;
            // Below 0.001 the pose is left untouched, so a faded startle adds nothing to the
            // limbs.
            if (v <= 1e-3f)
                return;
            // Every term is added on top of the pose passed in, scaled by Startled, so the flinch
            // fades out along with it; the arms go in opposite Z directions to pull both elbows in
            // toward the body.
            rArmZ += 0.6f * v;
            lArmZ -= 0.6f * v;
            rArmX -= 0.55f * v;
            lArmX -= 0.45f * v;
            rLegX -= SneakScale * v;
            lLegX += 0.15f * v;
            headX -= SneakScale * v;
            bodyX -= 0.28f * v;
        }

        /// <summary>Where the storm is looking, while it is awake on him.</summary>
        private static Vector3? StormWatch
        {
            get
            {
                WitherStorm star = WitherStorm.Current;
                // This returns a point only while the storm is turning and its zap has started; at
                // any other time callers get null and fall back to their own look target.
                if (star == null || !star.turning || !star.ZapStarted)
                    return null;
                return star.EyePoint;
            }
        }

        /// <summary>The turned storm's beam has him: he lets go of the
        /// fireball and hangs in it.</summary>
        internal void StormGrab(WitherStorm ws)
        {
            // Only one seize can be active, and only while orbiting; a second grab during Pulled
            // or Loose is ignored, so seizedAt and the throw clock keep their first values.
            if (!orbiting || seized != Seized.No)
                return;
            seized = Seized.Pulled;
            seizer = ws;
            seizedAt = Time.time;
            seizedVel = Vector3.zero;
            // Dropping the cast and any queued dodge stops orbit behaviour from firing while the
            // beam is carrying him.
            castTarget = 0f;
            teleportAt = -1f;
            // The throw is timed from the grab: ThrowTick starts the fireball sequence only once
            // Time.time reaches this point.
            throwAt = seizedAt + ThrowAfter;
            HerobrineFX.PlayNear(HerobrineFX.Hurt, Centre, HitCooldown, 6f, FbStrike1);
            Plugin.Log.LogInfo("[herobrine] the turned storm's beam has him");
        }

        /// <summary>It shuts off: he hits the floor the way the thrown one
        /// does, straightens, and looks for his speaker.</summary>
        internal void StormLoose()
        {
            // This runs only from Pulled, so a release that arrives twice, or before any grab,
            // changes nothing.
            if (seized != Seized.Pulled)
                return;
            seized = Seized.Loose;
            looseAt = Time.time;
            // A ball still being charged at release is put out and dropped, so ThrowTick can never
            // launch it afterwards.
            if (heldBall != null)
            {
                heldBall.Fizzle();
                heldBall = null;
            }
            Plugin.Log.LogInfo("[herobrine] let go: he looks to Lorlador");
        }

        internal void StormNotice()
        {
            // Only the first notice counts; later calls keep the first timestamp, so the
            // recognition bob in SeizedPose plays just once.
            if (noticeAt < 0f)
                noticeAt = Time.time;
        }

        internal void StormDevours()
        {
            // The held ball is put out before RageFall, so it does not outlive him in the scene.
            if (heldBall != null)
            {
                heldBall.Fizzle();
                heldBall = null;
            }
            Plugin.Log.LogInfo("[herobrine] taken by the turned storm");
            RageFall(cut: true);
        }

        private void LorladorTick(ENT_Player pl, float dt)
        {
            // A dodge queued before the grab must never fire while he is held.
            teleportAt = -1f;
            if (renderers != null && renderers.Length > 0 && renderers[0] != null
                && !renderers[0].enabled)
                Show(true);
            ShowHurt();
            castW = Mathf.MoveTowards(castW, 0f, dt / 0.35f);
            WaryTick(dt);
            float now = Time.time;
            Vector3 centre = Centre;
            Vector3 eyePoint = seizer != null ? seizer.EyePoint : centre + transform.forward;
            Vector3 look;
            float snap;
            if (seized == Seized.Pulled)
            {
                // Hanging in it: the beam carries him, unhurried, and his
                // face stays where the beam is.
                float held = now - seizedAt;
                Vector3 along = (seizer != null ? seizer.MouthAt : centre) - centre;
                // The pull speeds up the longer he is held: 0.75 units/s at the start and 2.75
                // units/s after one second.
                float speed = (0.6f + 1.6f * held) * 1.25f;
                Vector3 tugVel = along.sqrMagnitude > 1e-4f
                    ? along.normalized * speed : Vector3.zero;
                // This is an exponential ease toward the pull velocity, about 4 per second, so the
                // start of the tug is smooth and not a jump.
                seizedVel = Vector3.Lerp(seizedVel, tugVel, 1f - Mathf.Exp(-dt * 4f));
                transform.position += seizedVel * dt;
                look = eyePoint;
                snap = 220f;
                ThrowTick(now);
            }
            else
            {
                // Loose: set down where the beam dropped him, up, and he
                // looks for his speaker - then says it was impressive and
                // goes back on his shoulders.
                float since = now - looseAt;
                // Once loose the leftover drift dies away with a 0.22 s time constant, leaving
                // only the small sine bob.
                seizedVel *= Mathf.Exp(-dt / 0.22f);
                transform.position += seizedVel * dt
                    + Vector3.up * (Mathf.Sin(now * HitCooldown) * 0.12f * dt);
                Vector3 side = pl.cam != null ? pl.cam.transform.position
                    : ((Component)pl).transform.position + Vector3.up;
                // For the first 0.4 s he still watches the storm's eye, then turns more slowly
                // toward the player's camera.
                look = since < 0.4f ? eyePoint : side;
                snap = since < 0.4f ? 200f : 45f;
                if (!saidImpressive && since >= 0.95f)
                {
                    saidImpressive = true;
                    saidAt = now;
                    Say(LorladorLine);
                }
                // Noticing wins over both looks: a stiff spring of 700 snaps his face back to the
                // eye.
                if (noticeAt >= 0f)
                {
                    look = eyePoint;
                    snap = 700f;
                }
            }
            // Setting both previous positions and clearing velocity and limb amount keeps the walk
            // cycle and interpolation from reading the beam's motion as steps.
            lastTickPos = prevTickPos = transform.position;
            vel = velocity = intent = Vector3.zero;
            limbAmount = prevLimbAmount = 0f;
            LookSpring(look, snap, dt);
            float bodyDiff = Mathf.DeltaAngle(bodyYaw, camYaw);
            bodyYaw += bodyDiff * (1f - Mathf.Exp(
                -dt * (seized == Seized.Pulled ? 5f : 2.5f)));
            // The body is never allowed to trail the head by more than FarAway degrees; beyond
            // that it is clamped to that edge.
            if (Mathf.Abs(Mathf.DeltaAngle(bodyYaw, camYaw)) > FarAway)
                bodyYaw = camYaw - Mathf.Sign(Mathf.DeltaAngle(bodyYaw, camYaw)) * FarAway;
            prevBodyYaw = bodyYaw;
            tickClock = 0f;
            float wantSeize = seized == Seized.Pulled ? 1f : 0f;
            // He blends into the held pose over 0.18 s and out over ShieldUp seconds.
            seizeW = Mathf.MoveTowards(seizeW, wantSeize,
                dt / (seized == Seized.Pulled ? 0.18f : ShieldUp));
            Animate(dt);
        }

        /// <summary>
        /// The extra spring and tilt layers run only while he orbits, and then only when turned
        /// calm or seized.
        /// </summary>
        private bool Lively => orbiting && (TurnedCalm || seized != Seized.No);

        /// <summary>The look its body comes after: a second-order lag that
        /// overshoots a beat and settles, plus the small searching sway, in
        /// the target's yaw/pitch plane.</summary>
        private void LookSpring(Vector3 look, float k, float dt)
        {
            Vector3 eye = transform.position + Vector3.up * (height * ThrowAfter);
            Vector3 d = look - eye;
            float wYaw = Mathf.Atan2(d.x, d.z) * 57.29578f;
            float wPitch = Mathf.Clamp(
                -Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * 57.29578f, -80f, 80f);
            // Damping is 1.44 times sqrt(k), which is a ratio of 0.72, below critical, so the look
            // overshoots slightly and then settles; at k=100 the damping is 14.4.
            float damp = 1.44f * Mathf.Sqrt(k);
            // DeltaAngle takes the short way round, so a target across the 180 wrap does not spin
            // him the long way.
            lookYawV += (k * Mathf.DeltaAngle(camYaw, wYaw) - damp * lookYawV) * dt;
            lookPitchV += (k * (wPitch - camPitch) - damp * lookPitchV) * dt;
            camYaw += lookYawV * dt;
            camPitch = Mathf.Clamp(camPitch + lookPitchV * dt, -85f, 85f);
        }

        private float TiltWant()
        {
            float s = WaryS;
            // During the wary window between 2.35 and 3.1 he tilts by TStrike1, but only when not
            // seized.
            if (seized == Seized.No && s >= 2.35f && s < 3.1f)
                return TStrike1;
            // After a spoken line he tilts slightly until WaryBack seconds have passed, unless a
            // notice has taken over.
            if (saidAt >= 0f && Time.time - saidAt < WaryBack && noticeAt < 0f)
                return 0.14f;
            return 0f;
        }

        /// <summary>The body under the targeter: inertial lean from his own
        /// velocity (spring), first-order leg lag, the wide-base step cycle,
        /// and the tilt channel driven by behaviour. Additive over the
        /// targeter's pose; the targeter keeps honesty (turn rate, bounds,
        /// blackout, the strike's goal).</summary>
        private void LifeLayer(float dt,
            ref float rArmX, ref float rArmY, ref float rArmZ,
            ref float lArmX, ref float lArmY, ref float lArmZ,
            ref float rLegX, ref float lLegX, ref float bodyX)
        {
            // When the layer is off, or dt is zero, the springs are marked cold, so the next start
            // re-seeds them at the current pose and there is no snap.
            if (!Lively || dt <= 0f)
            {
                lifeOn = false;
                lifeTilt = lifeTiltV = 0f;
                return;
            }
            Vector3 pos = transform.position;
            // On the first live tick his velocity is measured as zero, so a teleport does not show
            // up as a huge lean.
            if (!lifeOn) lifeLast = pos;
            // Velocity is divided by his 1.25 scale and, once projected onto his facing, clamped
            // to plus or minus 6, so a sudden jump cannot fling the legs.
            Vector3 moved = (pos - lifeLast) / Mathf.Max(1e-4f, dt) / 1.25f;
            lifeLast = pos;
            Vector3 fwd = Quaternion.Euler(0f, bodyYaw, 0f) * Vector3.forward;
            lifeFwd = Mathf.Lerp(lifeFwd, Mathf.Clamp(Vector3.Dot(moved, fwd), -6f, 6f),
                1f - Mathf.Exp(-dt * 6f));
            rLegX += lifeFwd * 0.09f;
            lLegX += lifeFwd * 0.07f;
            bodyX -= lifeFwd * 0.035f;
            float[] want = {
                rArmX, rArmY, rArmZ, lArmX, lArmY, lArmZ, rLegX, lLegX, bodyX, 0f
            };
            // During the throw window the arm springs stiffen so the fast cast poses are followed
            // closely.
            bool casting = throwAt >= 0f && Time.time >= throwAt - Tick
                && Time.time < throwAt + GroundSame;
            if (!lifeOn)
            {
                lifeOn = true;
                for (int i = 0; i < 9; i++) { lifeX[i] = want[i]; lifeV[i] = 0f; }
            }
            for (int i = 0; i < 9; i++)
            {
                float k;
                float z;
                // Indices 0 to 2 are the right arm, 3 to 5 the left arm, 6 and 7 the legs, 8 the
                // body; the tenth entry of want is never read.
                if (i < 3) { k = casting ? 700f : 150f; z = casting ? 0.75f : 0.55f; }
                else if (i < 6) { k = casting ? 1100f : 190f; z = casting ? HitCooldown : 0.5f; }
                else if (i < 8) { k = 48f; z = 0.42f; }
                else { k = 85f; z = 0.55f; }
                float damp = 2f * z * Mathf.Sqrt(k);
                // Two half-steps per frame keep the stiff 1100 spring from going unstable at low
                // frame rates.
                for (int s = 0; s < 2; s++)
                {
                    float h = dt * 0.5f;
                    lifeV[i] += (k * (want[i] - lifeX[i]) - damp * lifeV[i]) * h;
                    lifeX[i] += lifeV[i] * h;
                }
            }
            rArmX = lifeX[0]; rArmY = lifeX[1]; rArmZ = lifeX[2];
            lArmX = lifeX[3]; lArmY = lifeX[4]; lArmZ = lifeX[5];
            rLegX = lifeX[6]; lLegX = lifeX[7]; bodyX = lifeX[8];
            float want2 = TiltWant();
            float k2 = FarAway;
            float damp2 = 1.2f * Mathf.Sqrt(k2);
            lifeTiltV += (k2 * (want2 - lifeTilt) - damp2 * lifeTiltV) * dt;
            lifeTilt += lifeTiltV * dt;
        }

        private float LifeTilt => Lively ? lifeTilt : 0f;

        // --------------
        // the fireball
        // --------------

        /// <summary>Where his hand is: the right arm at rest, the ball's
        /// resting point.</summary>
        private Vector3 Hand => armL != null
            ? armL.TransformPoint(new Vector3(0f, -10f * scale, 0f)) : Centre;

        /// <summary>Each week's cast step, once, on the week's clock: a
        /// stepping clock would cast the same time again over. Returns
        /// whether this tick crossed <paramref name="at"/>.</summary>
        private bool ThrowDue(int bit, float at, float u)
        {
            // Each bit fires once per throw: it is skipped if already set, or if the throw clock u
            // has not yet reached at.
            if ((throwEvents & (1 << bit)) != 0 || u < at)
                return false;
            throwEvents |= 1 << bit;
            return true;
        }

        /// <summary>Flint on the hand a call or two, then the pick again
        /// between - the rendering's own rhythm - and the cached renderers
        /// refreshed for the new set.</summary>
        private void HoldFlint(bool flint)
        {
            if (flint && flintGo == null)
                MakeFlint();
            if (flintGo != null)
                flintGo.SetActive(flint);
            if (pickGo != null)
                pickGo.SetActive(!flint && weaponOut);
            // Toggling held items changes which renderers are active, so the cached list is
            // rebuilt.
            renderers = GetComponentsInChildren<Renderer>(true);
        }

        /// <summary>The cast as a loaded action, once per call, fed by the
        /// pose clock: flint casts up (so he stops and looks up), the gap
        /// call is the swing (and the cone's why), flint lowers, the cast
        /// catch, the pick swung again, the throw call as the ball leaves.
        /// Struck or not, it leaves - the fireball is its own chase.</summary>
        private void ThrowTick(float now)
        {
            // Once thrownBall is set, or while no throw is scheduled, nothing in the sequence runs
            // again.
            if (thrownBall || throwAt < 0f || now < throwAt)
                return;
            float u = now - throwAt;
            fbFwd = transform.forward;
            if (ThrowDue(0, TSwap, u))
            {
                HoldFlint(true);
                HerobrineFX.PlayNear(HerobrineFX.Swing, Centre, 0.5f, 6f, 1.3f);
            }
            if (ThrowDue(1, TStrike1, u))
                Strike(cast: false);                  // the gap call
            if (ThrowDue(2, TCatch, u))
            {
                Strike(cast: true);
                heldBall = HerobrineFireball.Make(Hand);
            }
            if (ThrowDue(3, TBack, u))
                HoldFlint(false);
            if (ThrowDue(4, 0.66f, u))
                HerobrineFX.PlayNear(HerobrineFX.Swing, Centre, HitCooldown, 6f, 0.85f);
            if (heldBall != null && u < TLoose)
            {
                // Charging: the hand, the ball growing, the sound already in.
                heldBall.Hold(Hand + Vector3.up * 0.15f,
                    Mathf.Lerp(0.2f, 0.75f, Mathf.SmoothStep(0f, 1f,
                        (u - TCatch) / 0.34f)));
                return;
            }
            // If no ball was made by TLoose, no launch happens.
            if (heldBall == null || u < TLoose)
                return;
            thrownBall = true;
            HerobrineFireball ball = heldBall;
            heldBall = null;
            // The storm is copied into a local so the seek callbacks keep using that storm; if it
            // is destroyed, the ball heads for the last known eye point.
            WitherStorm star = seizer;
            Vector3 from = ball.transform.position;
            Vector3 eye = star != null ? star.EyePoint : from + transform.forward;
            ball.Launch(eye - from, this, (int)blockMask);
            ball.Seek(() => star != null ? star.EyePoint : eye,
                at => star?.StunByFireball(), strikeWithin: 1.05f);
            HerobrineFX.PlayNear(HerobrineFireballArt.GhastFireball, from,
                1f, MinionGapMax, 1.05f);
            CL_CameraControl.Shake?.Invoke(SkinWidth);
            Plugin.Log.LogInfo("[herobrine] seized: a fireball into its face");
        }

        /// <summary>His body while the storm holds him: the arms he was
        /// throwing with stop halfway (the calls are that far along) and
        /// his head hangs, legs slack, the step stopped. Only where the
        /// pull has hold of him; the 0.18 s ease is exactly the throw
        /// call's length, and a writhe goes over the hold afterwards.</summary>
        private void SeizedPose(
            ref float rArmX, ref float rArmY, ref float rArmZ,
            ref float lArmX, ref float lArmY, ref float lArmZ,
            ref float rLegX, ref float lLegX, ref float bodyX, float headX)
        {
            float now = Time.time;
            // This is a smoothstep of seizeW, so the blend into the hanging pose starts and ends
            // gently.
            float e = seizeW * seizeW * (3f - 2f * seizeW);
            float w1 = Mathf.Sin(now * 5.1f) * 0.12f + Mathf.Sin(now * 8.3f) * Tick;
            float w2 = Mathf.Sin(now * 4.3f + 1.0f) * 0.12f
                + Mathf.Sin(now * 7.7f + 2.0f) * Tick;
            // Already limp where the throw call had left them: a clean
            // blend, not a reach.
            float h_rArmX = 0.35f + w1, h_rArmY = 0f, h_rArmZ = FbStrike1 + w2;
            float h_lArmX = SneakScale - w2, h_lArmY = 0f, h_lArmZ = -1.1f - w1;
            float h_rLegX = 0.45f + Mathf.Sin(now * 3.6f) * 0.20f;
            float h_lLegX = SneakScale - Mathf.Sin(now * 3.6f + 1.3f) * 0.20f;
            float h_bodyX = -0.12f + w1 * SneakScale;
            // While the throw keys run, the sampled throw pose replaces the limp targets; the head
            // offset is only added during the window where riding is above zero.
            if (throwAt >= 0f && now >= throwAt && now < throwAt + RageSpeed)
            {
                float t = now - throwAt;
                Sample(ThrowKeys, t, throwPose, 2);
                // The head rides the shoulders at the end of the throw; the
                // loose ones get to the same face first.
                float riding = Mathf.Clamp01(Mathf.Min((t - 0.62f) / Last,
                    (FbStrike1 - t) / 0.2f));
                h_rArmX = throwPose[0]; h_rArmY = throwPose[1]; h_rArmZ = throwPose[2];
                h_lArmX = throwPose[3] + headX * riding;
                h_lArmY = throwPose[4]; h_lArmZ = throwPose[5]; h_bodyX = throwPose[6];
            }
            rArmX = Mathf.Lerp(rArmX, h_rArmX, e);
            rArmY = Mathf.Lerp(rArmY, h_rArmY, e);
            rArmZ = Mathf.Lerp(rArmZ, h_rArmZ, e);
            lArmX = Mathf.Lerp(lArmX, h_lArmX, e);
            lArmY = Mathf.Lerp(lArmY, h_lArmY, e);
            lArmZ = Mathf.Lerp(lArmZ, h_lArmZ, e);
            rLegX = Mathf.Lerp(rLegX, h_rLegX, e);
            lLegX = Mathf.Lerp(lLegX, h_lLegX, e);
            bodyX = Mathf.Lerp(bodyX, h_bodyX, e);
            // Set down and now speechless: a bob of the arms, recognition
            // in them.
            if (noticeAt >= 0f)
            {
                float u = now - noticeAt;
                // A 0.07 s linear rise, then an exponential decay with a 0.35 s time constant.
                float t = u < 0.07f ? u / 0.07f : Mathf.Exp(-(u - 0.07f) / 0.35f);
                rArmZ += 0.45f * t;
                lArmZ -= 0.6f * t;
                rArmX -= 0.5f * t;
                lArmX -= 0.4f * t;
                rLegX -= 0.35f * t;
                lLegX += 0.2f * t;
                bodyX -= SneakScale * t;
            }
        }

        /// <summary>The fight is won when he is dead, and he sends for the
        /// storm that did it.</summary>
        private bool WantsStorm =>
            rage && vulnerable && !stormCalled && EndDimension.YourWay
            && EndDimension.ArenaUp && WitherHusk.Has(0) && WitherHusk.Has(1);

        /// <summary>Whether the storm should come up on this tick of rage-out:
        /// as the bar passes its beat, and no later (a respawn or a late
        /// arrival is still the beat it skipped, not a wrench up the arena at
        /// him later).</summary>
        private bool StormAt(float lifeAfter) =>
            lifeAfter <= RageLife * Last && WantsStorm;

        /// <summary>A point riding the storm's orbit: the right height for his
        /// 1.25 scale, where the blue's own eyes keep their speech.</summary>
        private static Vector3 Orbit(float ang, float bob)
            => EndDimension.TopCentre
               + new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang)) * 20f
               + Vector3.up * ((9f + bob) * 1.25f);

        /// <summary>The spoken keep-away: he leaves the ground and rides the
        /// storm's orbit, the way any ranged boss keeps his distance - the
        /// entrance gives the Wither its two phases, and the fight ends only
        /// with the storm gone. (Vanilla's dying words end with the end
        /// portal; the rage meter's gradient is the countdown.)</summary>
        internal void CallStorm()
        {
            // This runs only once per fight: a repeat call while already orbiting does nothing.
            if (stormCalled && orbiting)
                return;
            ENT_Player pl = ENT_Player.playerObject;
            if (pl == null || !EndDimension.ArenaUp)
                return;
            stormCalled = orbiting = true;
            StormQuiet = true;

            // 0.995, not 0.96: the one-tick overshoot past the storm's beat is
            // the spring's breath, nothing to push vanishing again for.
            rageLife = Mathf.Min(rageLife, RageLife * Last * 0.995f);

            FireballAbort();
            spot = null;
            search = null;
            eating = false;
            backAt = teleportAt = -1f;
            teleportNear = false;
            critJump = false;
            drawStart = attackTime = -1f;
            burst = 0;
            velocity = intent = vel = Vector3.zero;
            path.Clear();
            walking = false;
            grounded = false;
            wantLand = false;
            crouching = false;
            SetHeight(Height);
            limbAmount = prevLimbAmount = 0f;
            HideHeld();
            renderers = GetComponentsInChildren<Renderer>(true);
            MCMob.VanishAll(); // the field stands alone for this
            Vector3 centre = EndDimension.TopCentre;
            Vector3 foot = transform.position;
            // Start the ride where he is: the storm comes up on the side he
            // is standing on, and he spirals up into it from there.
            Vector3 rel = ((Component)pl).transform.position - centre;
            // The angle points away from the player relative to the centre, so he starts on the
            // far side facing them.
            orbitAng = Mathf.Atan2(-rel.x, -rel.z);
            orbitDir = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            Vector3 slot = Orbit(orbitAng, 0f);
            HerobrineFX.Play(HerobrineFX.EndermanPortal, foot + Vector3.up, 1f);
            HerobrineFX.Portal(foot, slot, HitCooldown, Height);
            // Previous positions are set too, so interpolation does not draw a streak across the
            // arena.
            transform.position = lastTickPos = prevTickPos = slot;
            HerobrineFX.Play(HerobrineFX.EndermanPortal, slot + Vector3.up, 1f);
            Show(true);
            if (Plugin.Instance != null)
                Plugin.Instance.StartCoroutine(WitherStorm.Preload());
            stormCall = StartCoroutine(StormCall(pl));
            Plugin.Log.LogInfo(string.Format(
                "[herobrine] the storm called: up round the arena at a tenth ({0:0.#}/{1:0.#})",
                rageLife, RageLife));
        }

        private static void Say(string line)
        {
            MCChat.Add("<Herobrine> " + line, Color.white);
        }

        /// <summary>The end of the attempt, if it is one: no one to be angry
        /// at, he left, or the arena went down - and the storm's quiet and
        /// the bar's hide ended with them.</summary>
        private bool Gone(ENT_Player pl)
        {
            if (pl == null || pl.dead || !EndDimension.Inside || !EndDimension.ArenaUp)
            {
                StormQuiet = false;
                BarHidden = false;
                if (rift != null) UnityEngine.Object.Destroy(rift.gameObject);
                return true;
            }
            return false;
        }

        /// <summary>The rise, twelve o'clock: he speaks, the storm comes
        /// watching, kneels at the island with a rift over it and comes up
        /// its plume.</summary>
        private IEnumerator StormCall(ENT_Player pl)
        {
            // There is one gap per spoken line; StormLines must not be longer than this array.
            float[] gaps = { 1.4f, 2.4f, 2.8f, Reach, 4.6f };
            for (int i = 0; i < StormLines.Length; i++)
            {
                yield return SceneClock.Wait(gaps[i]);
                // The player can leave after any wait, so every resume checks Gone before doing
                // anything.
                if (Gone(pl))
                    yield break;
                Say(StormLines[i]);
            }
            yield return SceneClock.Wait(WaryDraw);
            if (Gone(pl))
                yield break;

            Vector3 centre = EndDimension.TopCentre;
            castAt = centre;
            castTarget = 1f;
            float castEnd = SceneClock.Now + 1.7f;
            while (SceneClock.Now < castEnd)
            {
                if (Gone(pl))
                    yield break;
                if (castW > 0.6f)
                    CastMotes(centre);
                yield return null;
            }

            rift = SpaceFracture.Rift(EndDimension.Root,
                centre + Vector3.up * 0.004f, 3.3f, 2.9f, 20261108);
            if (rift != null)
                rift.transform.localScale = new Vector3(0.02f, 0.02f, 1f);
            PlayPortalOpen(centre);
            CL_CameraControl.Shake(0.02f);
            Plugin.Log.LogInfo("[herobrine] the End opened in the arena");

            float t0 = SceneClock.Now;
            while (SceneClock.Now < t0 + 1.4f)
            {
                float u = Mathf.Clamp01((SceneClock.Now - t0) / 1.4f);
                float mc = 1f - (1f - u) * (1f - u);
                // The rift grows in eighths following an ease-out curve, and is kept at least 0.02
                // wide.
                float q = Mathf.Floor(mc * 8f) / 8f;
                if (rift != null)
                    rift.transform.localScale = new Vector3(
                        Mathf.Max(0.02f, q), Mathf.Max(0.02f, q), 1f);
                CastMotes(centre);
                yield return null;
            }
            castTarget = 0f;
            yield return SceneClock.Wait(0.6f);
            if (Gone(pl))
                yield break;

            WitherStorm ws = WitherStorm.Rise(pl, centre);
            // If the rise fails he closes the rift and returns to the fight after 2 s.
            if (ws == null)
            {
                Plugin.Log.LogWarning("[herobrine] the storm did not come: back to the fight");
                CloseRift();
                yield return SceneClock.Wait(2f);
                ComeBack(pl);
                yield break;
            }

            while (ws != null && !ws.awake && !ws.ZapStarted)
            {
                if (Gone(pl))
                    yield break;
                yield return null;
            }
            // A turning storm gets the extra wait; the coroutine stops if it never wakes.
            if (ws != null && ws.turning)
            {
                yield return SceneClock.Wait(1.2f);
                CloseRift();
                while (ws != null && ws.turning && !ws.awake)
                {
                    if (Gone(pl))
                        yield break;
                    yield return null;
                }
                if (ws == null || !ws.awake)
                    yield break;
            }

            BarHidden = true;
            yield return SceneClock.Wait(1.2f);
            CloseRift();
            // He waits until the storm object is destroyed before the closing line and his return.
            while (ws != null)
            {
                if (Gone(pl))
                    yield break;
                yield return null;
            }
            Plugin.Log.LogInfo("[herobrine] the storm is gone");
            yield return SceneClock.Wait(1.6f);
            if (Gone(pl))
                yield break;
            Say(StormEndLine);
            yield return SceneClock.Wait(2.4f);
            if (Gone(pl))
                yield break;
            ComeBack(pl);
        }

        private void ComeBack(ENT_Player pl)
        {
            orbiting = false;
            castTarget = castW = 0f;
            stormCall = null;
            StormQuiet = false;
            BarHidden = false;
            HerobrineFX.Play(HerobrineFX.EndermanPortal, Centre, 1f);
            HerobrineFX.Portal(
                transform.position, transform.position, HitCooldown, Height);
            Show(false);
            Return(pl, true);
            ShowHeld();
            lastHitAt = Time.time;
            nextSwing = Time.time + 0.6f;
            Plugin.Log.LogInfo("[herobrine] back to the fight");
        }

        private void CloseRift()
        {
            if (rift == null)
                return;
            MCParticles rf = rift;
            rift = null;
            // The field is cleared first, so a second call cannot shrink the same rift twice.
            Plugin.Instance.StartCoroutine(Shrink(rf));
        }

        private static void PlayPortalOpen(Vector3 at)
        {
            if (portalOpen != null)
            {
                HerobrineFX.Play(new AudioClip[] { portalOpen }, at, 1f);
                return;
            }
            // The clip is loaded once; a call made while it is still loading plays nothing.
            if (portalOpenLoading || Plugin.Instance == null)
                return;
            portalOpenLoading = true;
            Plugin.Instance.StartCoroutine(LoadPortalOpen(at));
        }

        private void CastMotes(Vector3 centre)
        {
            Vector3 glove = armR != null
                ? armR.TransformPoint(new Vector3(0f, -10f * scale, 0f)) : Centre;
            if (FlintSteel.Smoke == null || FlintSteel.Smoke.Length == 0)
                return;
            castMotes += Time.deltaTime * 110f;
            // Motes build up at 110 per second, at most 8 per frame, and the fraction is carried
            // to the next frame.
            int n = Mathf.Min(8, (int)castMotes);
            castMotes -= n;
            for (int i = 0; i < n; i++)
            {
                Vector3 from = glove + UnityEngine.Random.insideUnitSphere * 0.08f;
                Color tint = UnityEngine.Random.value < SneakScale
                    ? new Color(0.95f, 0.75f, 1f, 1f)
                    : new Color(0.75f, SneakScale, 1f, 1f);
                MCParticles.Swirl(FlintSteel.Smoke, from, centre + Vector3.up * Tick,
                    orbitDir * UnityEngine.Random.Range(1.6f, 2.6f),
                    UnityEngine.Random.Range(0f, 1.6f),
                    UnityEngine.Random.Range(FbStrike1, 1.5f),
                    UnityEngine.Random.Range(Last, 0.18f), tint);
            }
        }

        private void OrbitTick(ENT_Player pl, float dt)
        {
            // A scheduled dodge lands on queue: the point is it goes while a
            // hit is still being swung.
            if (teleportAt >= 0f && Time.time >= teleportAt)
            {
                teleportAt = -1f;
                OrbitDodge("struck through");
            }

            if (renderers != null && renderers.Length > 0 && renderers[0] != null
                && !renderers[0].enabled)
                Show(true);
            ShowHurt();
            orbitAng += orbitDir * OrbitSpeed * OrbitPace() * dt;
            WaryTick(dt);
            Vector3 slot = Orbit(orbitAng, Mathf.Sin(Time.time * HitCooldown) * 0.35f)
                + StartleOffset();
            transform.position = lastTickPos = prevTickPos = slot;
            vel = velocity = intent = Vector3.zero;
            limbAmount = prevLimbAmount = 0f;
            castW = Mathf.MoveTowards(castW, castTarget, dt / 0.35f);
            Vector3 look;
            if (castW > 0.5f)
                look = castAt;
            else
                look = WaryLook(pl) ?? (pl.cam != null
                    ? pl.cam.transform.position : ((Component)pl).transform.position + Vector3.up);
            Vector3 eye = transform.position + Vector3.up * (height * ThrowAfter);
            Vector3 d = look - eye;
            float wantYaw = Mathf.Atan2(d.x, d.z) * 57.29578f;
            float wantPitch = -Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * 57.29578f;
            if (Lively)
            {
                float w = WaryS;
                // How fast he turns depends on the wary stage: slow at first, quick, then slower
                // through the strike, then quick again.
                float rate = w < 0f ? 70f
                    : w < GroundSame ? 170f
                    : w < WaryBack ? 90f
                    : w < 3.1f ? 50f : 120f;
                LookSpring(look, rate, dt);
            }
            else
            {
                camYaw = Mathf.MoveTowardsAngle(camYaw, wantYaw, 240f * dt);
                camPitch = Mathf.MoveTowards(camPitch, Mathf.Clamp(wantPitch, -80f, 80f),
                    160f * dt);
            }
            float bodyDiff = Mathf.DeltaAngle(bodyYaw, camYaw);
            bodyYaw += bodyDiff * (1f - Mathf.Exp(-dt * (WaryS >= 3.1f ? 4f : 2.5f)));
            if (Mathf.Abs(Mathf.DeltaAngle(bodyYaw, camYaw)) > FarAway)
                bodyYaw = camYaw - Mathf.Sign(Mathf.DeltaAngle(bodyYaw, camYaw)) * FarAway;
            prevBodyYaw = bodyYaw;
            tickClock = 0f;
            Animate(dt);
        }

        private void OrbitDodge(string why)
        {
            // A held or loose Herobrine never teleports.
            if (seized != Seized.No)
                return;
            Vector3 from = transform.position;
            // The dodge jumps to roughly the opposite side, half a turn with some random spread.
            orbitAng += Mathf.PI + UnityEngine.Random.Range(-0.7f, ShieldUp);
            if (UnityEngine.Random.value < 0.4f)
                orbitDir = -orbitDir;
            Vector3 to = Orbit(orbitAng, 0f);
            HerobrineFX.Play(HerobrineFX.EndermanPortal, from + Vector3.up, 1f);
            HerobrineFX.Portal(from, to, HitCooldown, Height);
            transform.position = lastTickPos = prevTickPos = to;
            HerobrineFX.Play(HerobrineFX.EndermanPortal, to + Vector3.up, 1f);
            Plugin.Log.LogInfo("[herobrine] up round the arena, " + why + ": away to the other side");
        }
    }
}
