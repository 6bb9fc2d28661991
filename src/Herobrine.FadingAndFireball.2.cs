using System;
using UnityEngine;

namespace HerobrineNotRemoved
{
    public partial class Herobrine : MonoBehaviour
    {
        // How hard the body shakes in each fading stage.
        private float Shaking
        {
            get
            {
                switch (FadingStage)
                {
                    case 2: return 2.6f;
                    case 1: return 1.8f;
                    default: return 1f;
                }
            }
        }

        // Which look he wears while fading, and which eyes are lit.
        private Look Fading()
        {
            int stage = FadingStage;
            // Stage 0 restores both eyes once after fading and then leaves them alone.
            if (stage == 0)
            {
                if (eyesTouched)
                {
                    Eyes(true, true);
                    eyesTouched = false;
                }
                return Look.Herobrine;
            }
            eyesTouched = true;

            float t = Time.time;
            if (t >= nextFlick)
            {
                if (stage == 1)
                {
                    // Stage 1: brief flicks back to Steve, sometimes in quick pairs; the gaps between them
                    // follow his health between Faint and Last.
                    float faint = Mathf.InverseLerp(Faint, Last, HealthFraction);
                    flickUntil = t + UnityEngine.Random.Range(0.04f, 0.14f);
                    nextFlick = UnityEngine.Random.value < 0.35f
                        ? flickUntil + UnityEngine.Random.Range(0.04f, Last)
                        : flickUntil + UnityEngine.Random.Range(Mathf.Lerp(ThrowAfter, Faint, faint), Mathf.Lerp(1.8f, 0.6f, faint));
                }
                else
                {
                    // Stage 2: rapid flicker.
                    flickUntil = t + UnityEngine.Random.Range(Tick, SneakScale);
                    nextFlick = flickUntil + UnityEngine.Random.Range(Tick, 0.35f);
                }
            }

            bool flicker = t < flickUntil;
            if (stage == 1)
            {
                Eyes(!flicker, !flicker);
                return flicker ? Look.Steve : Look.Herobrine;
            }
            Eyes(!flicker, false);
            return flicker ? Look.Steve : Look.Half;
        }

        // Lights each eye quad only while the body is shown, writing only when the state changes.
        private void Eyes(bool right, bool left)
        {
            // Eye state follows the first body part, so hidden bodies never show eyes.
            if (eyeQuads == null || bodyParts == null || bodyParts.Length == 0 || bodyParts[0] == null) return;
            bool on = bodyParts[0].enabled;
            if (eyeQuads[0] != null && eyeQuads[0].enabled != (on && right)) eyeQuads[0].enabled = on && right;
            if (eyeQuads[1] != null && eyeQuads[1].enabled != (on && left)) eyeQuads[1].enabled = on && left;
        }

        // Material for a look, made once per skin.
        private static Material LookMat(Look look)
        {
            Material baseMat = SkinMat();
            if (look == Look.Steve)
            {
                // These materials are made once and kept in statics, so they are shared by every
                // instance.
                if (steveMat == null) steveMat = new Material(baseMat) { name = "Herobrine_Steve", mainTexture = steveSkin };
                return steveMat;
            }
            if (look == Look.Half)
            {
                if (halfMat == null) halfMat = new Material(baseMat) { name = "Herobrine_Half", mainTexture = halfSkin };
                return halfMat;
            }
            return baseMat;
        }

        // Same looks, reddened for the hurt flash.
        private static Material FadingHurt(Look look)
        {
            if (look == Look.Steve)
            {
                if (steveHurt == null) steveHurt = new Material(SkinMat()) { name = "Herobrine_Steve_Hurt", mainTexture = Red(steveSkin) };
                return steveHurt;
            }
            if (halfHurt == null) halfHurt = new Material(SkinMat()) { name = "Herobrine_Half_Hurt", mainTexture = Red(halfSkin) };
            return halfHurt;
        }

        private static Texture2D Red(Texture2D src)
        {
            // A reddened copy of a skin, point-filtered and without mipmaps.
            Texture2D c = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false);
            c.filterMode = FilterMode.Point;
            c.wrapMode = TextureWrapMode.Clamp;
            Color32[] px = src.GetPixels32();
            for (int i = 0; i < px.Length; i++)
                px[i] = new Color32((byte)(px[i].r * ShieldUp + 76.5f), (byte)(px[i].g * ShieldUp), (byte)(px[i].b * ShieldUp), px[i].a);
            c.SetPixels32(px);
            c.Apply(false);
            return c;
        }

        // Whether the fireball leap is running.
        internal bool FireballBusy { get { return fbStart >= 0f; } }

        internal Vector3 BodyCentre { get { return Centre; } }

        private float FbT { get { return Time.time - fbStart; } }

        // Builds the flint and steel on his right arm, hidden until the leap shows it.
        private void MakeFlint()
        {
            if (!HerobrineFireballArt.Load() || HerobrineFireballArt.FlintMesh == null) return;
            flintGo = new GameObject("FlintAndSteel");
            flintGo.transform.SetParent(armR, false);
            flintGo.transform.localPosition = ApplePos;
            flintGo.transform.localRotation = AppleRot;
            flintGo.transform.localScale = Vector3.one * AppleScale;
            flintGo.AddComponent<MeshFilter>().sharedMesh = HerobrineFireballArt.FlintMesh;
            flintGo.AddComponent<MeshRenderer>().sharedMaterial = HerobrineFireballArt.FlintMat;
            flintGo.SetActive(false);
        }

        // Ease curves for the keys: 1 eases in, 2 eases out, anything else smoothsteps.
        private static float Ease(float u, float kind)
        {
            // Curves take u in 0..1 and give 0 at 0 and 1 at 1; for example, at u = 0.5 ease in
            // gives 0.25, ease out 0.75 and smoothstep 0.5.
            return kind == 1f ? u * u : kind == 2f ? 1f - (1f - u) * (1f - u) : u * u * (3f - 2f * u);
        }

        // Samples a key table at a time into 'into', reading the values from column 'from' on. Column 0 is the
        // time; with from == 2, column 1 picks the ease curve.
        private static void Sample(float[][] keys, float dot, float[] into, int from)
        {
            int n = into.Length;
            if (dot <= keys[0][0])
            {
                // At or before the first key the values hold at the first key.
                Array.Copy(keys[0], from, into, 0, n);
                return;
            }
            for (int i = 0; i < keys.Length - 1; i++)
            {
                float[] a = keys[i];
                float[] b = keys[i + 1];
                // Skips each span that ends at or before this time; the first span ending after it
                // is the one to blend.
                if (dot >= b[0]) continue;
                float x = (dot - a[0]) / (b[0] - a[0]);
                // Table keys give their ease in column 1 of the later key of the span; tables read
                // from column 1 have no ease column and always smoothstep.
                x = from == 2 ? Ease(x, b[1]) : x * x * (3f - 2f * x);
                for (int k = 0; k < n; k++) into[k] = Mathf.Lerp(a[from + k], b[from + k], x);
                return;
            }
            // Past the last key time the values hold at the last key.
            Array.Copy(keys[keys.Length - 1], from, into, 0, n);
        }

        // Whether to start a fireball leap: in the second half of his rage life, after a first delay, when
        // nothing else is going on and the player is at mid range and in sight.
        private bool FireballWanted(Vector3 goal, Vector3 eyes)
        {
            // Leaps start only in the lower half of his rage life.
            if (!rage || !vulnerable || eating || scripted || rageLife >= RageLife * 0.5f) return false;
            if (fbNextAt < 0f)
            {
                fbNextAt = Time.time + 1.5f;
                return false;
            }
            if (Time.time < fbNextAt || drawStart >= 0f || critJump || burst > 0 || attackTime >= 0f
                || Time.time < shieldUntil || Time.time < hurtUntil) return false;
            float d = Vector3.Distance(Centre, goal);
            return d > 3.75f && d < 32.5f && Sees(Centre + Vector3.up * (height * 0.35f), eyes);
        }

        // Starts the leap: straight up and a little back from the player, cut short under a low roof.
        private void FireballBegin(Vector3 goal)
        {
            fbStart = Time.time;
            fbEvents = 0;
            fbBroken = false;
            fbFrom = transform.position;
            fbFwd = goal - fbFrom;
            fbFwd.y = 0f;
            // When the player stands right above or below him the flat direction has no length, so
            // his own facing is used in its place.
            fbFwd = fbFwd.sqrMagnitude > 0.0001f ? fbFwd.normalized : transform.forward;
            float up = 6.25f;
            // The collider is off for the cast only, so the upward probe cannot hit his own body;
            // it is re-enabled before anything else runs.
            if (col != null) col.enabled = false;
            RaycastHit hit;
            if (Physics.SphereCast(Centre, 0.35999998f, Vector3.up, out hit, up + height * 0.5f, blockMask, QueryTriggerInteraction.Ignore))
                up = Mathf.Max(CrouchHeight, hit.distance - height * 0.5f - Last);
            if (col != null) col.enabled = true;
            fbTo = fbFrom + Vector3.up * up - fbFwd * CrouchHeight;

            critJump = false;
            drawStart = -1f;
            attackTime = -1f;
            burst = 0;
            takeoffAt = -1f;
            path.Clear();
            if (holding != HeldItem.Pickaxe) Hold(HeldItem.Pickaxe);
            ShowHeld();
            Plugin.Log.LogInfo($"[herobrine] rage: into the air for a fireball ({rageLife:0.#}/{RageLife:0.#})");
        }

        // Runs the leap if one is going, or starts one when wanted. Returns whether the leap has the body this frame.
        private bool FireballUpdate(ENT_Player pl, Vector3 goal, Vector3 eyes, float dt)
        {
            if (!FireballBusy)
            {
                if (!FireballWanted(goal, eyes)) return false;
                FireballBegin(goal);
            }
            float t = FbT;
            if (!fbBroken) FireballEvents(pl, goal, t);
            lookAt = eyes;
            MouseLook(dt);
            // His collider is off while the ticks move him and is turned back on straight after,
            // so his own collider cannot get in the way of his movement during the leap.
            if (col != null) col.enabled = false;
            tickClock += dt;
            // Runs at most four fixed ticks per frame, so a long frame cannot run the leap ahead
            // by many steps at once.
            for (int i = 0; tickClock >= Tick && i < 4; i++)
            {
                tickClock -= Tick;
                FireballTick(t);
            }
            // Time left over after the four-tick cap is dropped, not carried forward, so a stall
            // never turns into a burst of ticks on the next frames.
            if (tickClock > Tick) tickClock = 0f;
            if (col != null) col.enabled = true;
            // A broken leap ends 0.6 seconds after the hit; an unbroken one ends at 4.5 seconds.
            if (fbBroken ? Time.time - fbBreakAt > 0.6f : t >= 4.5f) FireballEnd();
            return true;
        }

        private bool Due(int bit, float at, float t)
        {
            // Each event is one bit in fbEvents, so it fires at most once per leap even when
            // several frames pass its time; bits reset only when FireballBegin zeroes the mask.
            if ((fbEvents & (1 << bit)) != 0 || t < at) return false;
            fbEvents |= 1 << bit;
            return true;
        }

        // The tip of the flint, where the spark goes from; a point ahead of his chest while the flint is hidden.
        private Vector3 FlintTip
        {
            get { return flintGo != null && flintGo.activeInHierarchy ? flintGo.transform.position : Centre + Vector3.up * (height * SneakScale) + fbFwd * 0.5f; }
        }

        // Everything the animation drops in along the way.
        private void FireballEvents(ENT_Player pl, Vector3 goal, float t)
        {
            const float k = 1.25f;

            if (Due(0, 0f, t))
            {
                // A ring of dust as he leaves the ground.
                for (int i = 0; i < 14; i++)
                {
                    float a = i / 14f * Mathf.PI * 2f;
                    Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                    MCParticles.Sprite(HerobrineFX.GenericFrames, transform.position + dir * SneakScale + Vector3.up * Last, (dir * 0.18f + Vector3.up * 0.02f) * k, 0f, 0.86f, UnityEngine.Random.Range(MinionMax, 16), 0.15f, new Color(0.62f, 0.62f, 0.62f));
                }
                HerobrineFX.PlayNear(HerobrineFX.Swing, transform.position, 1f, 6f, 0.55f);
            }
            if (Due(1, FbStrike1, t)) Strike(false);
            if (Due(2, FbCatch, t))
            {
                Strike(true);
                fbBall = HerobrineFireball.Make(FlintTip);
            }
            if (Due(3, 1.6f, t)) HerobrineFX.PlayNear(HerobrineFireballArt.GhastCharge, Centre, 1f, OrbitR, (UnityEngine.Random.value - UnityEngine.Random.value) * 0.2f + 1f);
            if (Due(4, 3.3f, t)) HerobrineFX.PlayNear(HerobrineFX.Swing, Centre, HitCooldown, 6f, ShieldUp);
            if (Due(5, FbRelease, t) && fbBall != null)
            {
                Vector3 tip = fbBall.transform.position;
                Vector3 vel = pl.cCon != null ? pl.cCon.velocity : Vector3.zero;
                // Aims where the player is and will be, using the shot's own speed.
                float speed = 0.55f * k / Tick;
                // Travel time in seconds; for example, a 12-unit shot at 10 units per second gives
                // 1.2, and then 0.6 seconds of the player's motion is added as lead.
                float travel = Vector3.Distance(tip, goal) / speed;
                // Leads the target by half the travel time, not all of it.
                Vector3 dir = (goal + vel * (travel * 0.5f) - tip).normalized;
                fbBall.Launch(dir, this, blockMask);
                fbBall = null;
                HerobrineFX.PlayNear(HerobrineFireballArt.GhastFireball, tip, 1f, MinionGapMax, (UnityEngine.Random.value - UnityEngine.Random.value) * 0.2f + 1f);
                for (int i = 0; i < 8; i++)
                    MCParticles.Sprite(HerobrineFX.GenericFrames, tip + UnityEngine.Random.insideUnitSphere * SneakScale,
                        (dir * Last + UnityEngine.Random.insideUnitSphere * TSwap) * k, 0f, ThrowAfter, UnityEngine.Random.Range(8, 14), 0.14f, new Color(0.5f, 0.5f, 0.5f));
                CL_CameraControl.Shake?.Invoke(TSwap);
                Plugin.Log.LogInfo("[herobrine] rage: the fireball thrown");
            }
        }

        // The flint striking; the strike that catches also throws flame.
        private void Strike(bool catches)
        {
            const float k = 1.25f;
            Vector3 tip = FlintTip;
            HerobrineFX.PlayNear(HerobrineFireballArt.Ignite, tip, 1f, 6f, UnityEngine.Random.value * 0.4f + HitCooldown);
            int sparks = catches ? MinionMax : 6;
            for (int i = 0; i < sparks; i++)
                MCParticles.Sprite(HerobrineFireballArt.Spark, tip + UnityEngine.Random.insideUnitSphere * Last,
                    (fbFwd * 0.08f + UnityEngine.Random.insideUnitSphere * 0.12f + Vector3.up * Tick) * k,
                    0.75f, InputScale, UnityEngine.Random.Range(MinionMax, 18), TSwap, Color.white);
            if (!catches) return;
            for (int i = 0; i < 8; i++)
                MCParticles.Sprite(HerobrineFireballArt.Flame, tip + UnityEngine.Random.insideUnitSphere * 0.2f,
                    UnityEngine.Random.insideUnitSphere * Tick * k, 0f, 0.96f, UnityEngine.Random.Range(8, 14), 0.08f, Color.white);
        }

        // One tick of the leap: rise with an overshoot, hover with a bob, and draw flame into the held ball.
        private void FireballTick(float t)
        {
            prevTickPos = transform.position;
            prevBodyYaw = bodyYaw;
            prevLimbAmount = limbAmount;

            Vector3 goal;
            if (fbBroken)
                goal = fbHold;
            else
            {
                float u = Mathf.Clamp01(t / ThrowAfter);
                // At u = 0 this is 1 - WaryBack + 1.2, and at u = 1 it is exactly 1, so he reaches
                // fbTo when t reaches ThrowAfter; the cubic and square terms make him rise past
                // the target and settle back.
                float blended = 1f + WaryBack * Mathf.Pow(u - 1f, 3f) + 1.2f * Mathf.Pow(u - 1f, 2f);
                goal = Vector3.LerpUnclamped(fbFrom, fbTo, blended);
                float near = Mathf.Clamp01((t - 0.6f) / 0.6f);
                // The bob fades in between 0.6 and 1.2 seconds, so it adds nothing at takeoff.
                goal += Vector3.up * (Mathf.Sin((t - ThrowAfter) * 2.4f) * 0.12f * 1.25f * near);
                // fbPose[8] is written by FireballPose from the key table and leans him back along
                // the line to the player.
                goal -= fbFwd * (fbPose[8] * 1.25f);
            }

            Move(goal - transform.position);
            // Both velocities are cleared each tick, so the leap alone moves him and nothing is
            // left over when the leap ends.
            vel = Vector3.zero;
            velocity = Vector3.zero;
            bodyYaw += Mathf.DeltaAngle(bodyYaw, camYaw) * 0.5f;
            limbAmount *= 0.6f;

            if (fbBall != null && !fbBroken && t < 3.45f)
            {
                Vector3 at = fbBall.transform.position;
                for (int i = 0; i < 2; i++)
                {
                    Vector3 dir = UnityEngine.Random.onUnitSphere * 2f;
                    int life = UnityEngine.Random.Range(8, 13);
                    Vector3 wind = Vector3.Cross(dir, Vector3.up).normalized * 0.04f * 1.25f;
                    // Each flame starts two units out and moves back by dir/life each tick, so it
                    // reaches the ball at about the end of its life.
                    MCParticles.Sprite(HerobrineFireballArt.Flame, at + dir, -dir / life + wind, 0f, 1f, life, 0.09f, Color.white);
                }
            }
        }

        // The leap's pose, sampled from the keys; a struck leap eases from where it broke to the last key.
        private void FireballPose(ref float rArmX, ref float rArmY, ref float rArmZ, ref float lArmX, ref float lArmY, ref float lArmZ, ref float bodyX, ref float rLegX, ref float lLegX)
        {
            float t = FbT;
            float a;
            if (fbBroken)
            {
                float easeBack = Mathf.SmoothStep(0f, 1f, (Time.time - fbBreakAt) / 0.6f);
                // Eases from the pose frozen at the break to the final key over 0.6 seconds, which
                // matches the time FireballUpdate waits before it ends a broken leap.
                for (int i = 0; i < 8; i++) fbPose[i] = Mathf.Lerp(fbBreakPose[i], FbKeys[FbKeys.Length - 1][2 + i], easeBack);
            }
            else Sample(FbKeys, t, fbPose, 2);
            // The tremble grows for 1.68 seconds after the catch and stops at 3.45 seconds, which
            // is also when he stops drawing flame in.
            a = fbBroken ? 0f : Mathf.Clamp01((t - FbCatch) / 1.68f) * (t < 3.45f ? 1f : 0f);

            // A quick tremble of the arms while the ball is held.
            float skew = Mathf.Sin(Time.time * 47f) * 0.035f * a;
            rArmX = fbPose[0] + skew;
            rArmY = fbPose[1];
            rArmZ = fbPose[2] + Mathf.Cos(Time.time * 4.5f) * Tick + Tick;
            lArmX = fbPose[3] - skew;
            lArmY = fbPose[4];
            lArmZ = fbPose[5] - Mathf.Cos(Time.time * 4.5f) * Tick - Tick;
            bodyX = fbPose[6];
            float step = Mathf.Sin(Time.time * 3f) * 0.08f;
            rLegX = fbPose[7] + step;
            lLegX = fbPose[7] - step;

            // Keeps saving the last unbroken pose, so a break can ease from exactly where the leap
            // was.
            if (!fbBroken) Array.Copy(fbPose, fbBreakPose, 8);
        }

        // Holds the ball where the keys put it beside him, pulsing once it has grown.
        private void FireballPlaceBall()
        {
            if (fbBall == null || model == null) return;
            float[] p = new float[4];
            Sample(FbBallKeys, FbT, p, 1);
            Vector3 pos = model.position + model.rotation * (new Vector3(p[0], p[1], p[2]) * scale);
            // Pulses only once the held size passes HitCooldown.
            float size = p[3] > HitCooldown ? 1f + Mathf.Sin(Time.time * 30f) * TSwap : 1f;
            fbBall.Hold(pos, p[3] * size);
        }

        // Ends the leap: a ball still held fizzles and he drops back into the chase.
        private void FireballEnd()
        {
            if (fbBall != null) fbBall.Fizzle();
            fbBall = null;
            fbStart = -1f;
            fbBroken = false;
            // After a full leap the next one waits 13 to 19 seconds; after an abort it waits 8.
            fbNextAt = Time.time + UnityEngine.Random.Range(13f, 19f);
            walking = grounded = false;
            rageLandSince = -1f;
            vel = Vector3.zero;
            path.Clear();
            SetMode(Mode.Chase, 0f);
            nextSwing = Time.time + 0.4f;
            ShowHeld();
        }

        // A hit before the throw puts the ball out and lets him drop.
        private void FireballBreak()
        {
            // Once 3.45 seconds have passed a hit no longer breaks the leap.
            if (!FireballBusy || fbBroken || FbT >= 3.45f) return;
            fbBroken = true;
            fbBreakAt = Time.time;
            fbHold = transform.position;
            if (fbBall != null) fbBall.Fizzle();
            fbBall = null;
            Plugin.Log.LogInfo("[herobrine] rage: struck - the fireball gutters out");
        }

        // Removes the fireball at once and puts the next leap off.
        private void FireballAbort()
        {
            // Here the ball is destroyed at once and does not fizzle, unlike FireballEnd and
            // FireballBreak.
            if (fbBall != null) UnityEngine.Object.Destroy(fbBall.gameObject);
            fbBall = null;
            if (!FireballBusy) return;
            fbStart = -1f;
            fbBroken = false;
            fbNextAt = Time.time + 8f;
            ShowHeld();
        }

        // Below half health in the End arena, now and then spawns a skeleton or a creeper on open ground at
        // the top, away from the player and from him.
        private void MinionsUpdate(ENT_Player pl)
        {
            if (!rage || !vulnerable || !EndDimension.ArenaUp || HealthFraction >= 0.5f || Time.time < nextMinionAt) return;
            nextMinionAt = Time.time + UnityEngine.Random.Range(8f, MinionGapMax);
            // The timer is pushed on before the cap check, so a full arena waits a whole gap
            // before it tries again.
            if (MCMob.Alive >= MinionMax) return;
            const float k = 1.25f;
            Vector3 c = EndDimension.TopCentre;
            // Up to 12 random tries; if all of them fail, no minion spawns this round.
            for (int t = 0; t < 12; t++)
            {
                Vector2 ring = UnityEngine.Random.insideUnitCircle * (EndDimension.ArenaRadius - 2f * k);
                Vector3 o = c + new Vector3(ring.x, 0f, ring.y);
                if (Vector3.Distance(new Vector3(o.x, 0f, o.z), new Vector3(pl.transform.position.x, 0f, pl.transform.position.z)) < 6f * k
                    || Vector3.Distance(o, transform.position) < 3f * k) continue;
                RaycastHit hit;
                if (!Physics.Raycast(o + Vector3.up * (4f * k), Vector3.down, out hit, DashGapMin * k, blockMask, QueryTriggerInteraction.Ignore)
                    || hit.normal.y < 0.5f || Mathf.Abs(hit.point.y - c.y) > 1.5f * k) continue;
                Vector3 at = hit.point + Vector3.up * 0.02f;
                // Skips spots where a capsule of roughly mob size would overlap blocks above the
                // ground.
                if (Physics.CheckCapsule(at + Vector3.up * (0.4f * k), at + Vector3.up * (1.6f * k), SneakScale * k, blockMask, QueryTriggerInteraction.Ignore)) continue;
                MCMob.Spawn(UnityEngine.Random.value < 0.5f ? MCMob.Kind.Skeleton : MCMob.Kind.Creeper, at, blockMask);
                return;
            }
        }

        // Drops his rage life to just under half at once, clearing apples and eating, with a hurt sound.
        internal void EndPhase()
        {
            if (!rage || !vulnerable) return;
            rageApples = 0;
            if (eating)
            {
                eating = false;
                ShowHeld();
            }
            // Sets him just below half, so the half-life rule in FireballWanted lets a leap start
            // at once.
            rageLife = RageLife * 0.5f - 0.01f;
            // A negative value makes FireballWanted set a fresh 1.5-second delay instead of firing
            // at once, and makes minions due at once.
            fbNextAt = -1f;
            nextMinionAt = -1f;
            hurtUntil = Time.time + 0.5f;
            HerobrineFX.PlayNear(HerobrineFX.Hurt, Centre, 1f, 4f, 1f);
            Plugin.Log.LogInfo($"[herobrine] phase_ender: no apples, life {rageLife:0.#}/{RageLife:0.#}");
        }

        // His own fireball turned back on him: a direct hit and the blast hurt him, knock him back and call off
        // his leap; while orbiting he dodges instead.
        internal void FireballStruck(Vector3 at, float f, bool direct)
        {
            if (!rage || Banished || scripted) return;
            if (orbiting)
            {
                OrbitDodge("struck by his own fireball");
                return;
            }
            // The blast grows with f as (f² + f)/2, so it gives 0 at f = 0 and the full
            // FireballReturnBlast at f = 1.
            float dmg = (direct ? FireballReturnDirect : 0f) + FireballReturnBlast * (f * f + f) / 2f;
            if (dmg <= 0f) return;
            FireballAbort();
            hurtUntil = Time.time + 0.5f;
            lastHurt = Mathf.Max(lastHurt, dmg);
            HerobrineFX.PlayNear(HerobrineFX.Hurt, Centre, 1f, 4f, (UnityEngine.Random.value - UnityEngine.Random.value) * 0.2f + 1f);
            Vector3 away = Centre - at;
            away.y = 0f;
            away = away.sqrMagnitude > 0.0001f ? away.normalized : -transform.forward;
            float spd = (direct ? GroundSame : HitCooldown * f) * 1.25f;
            vel = away * spd + Vector3.up * (spd * SneakScale);
            walking = true;
            grounded = false;
            takeoffAt = -1f;
            critJump = false;
            // While he is not vulnerable he still gets knocked back, but takes no damage.
            if (!vulnerable) return;
            if (Time.time < resistUntil) dmg *= 0.5f;
            if (StormAt(rageLife - dmg))
            {
                // A blow that would reach the storm threshold leaves him just under the Last
                // fraction of his rage life and never takes him below it; the storm is called
                // instead of a fall.
                rageLife = Mathf.Max(rageLife - dmg, RageLife * Last * 0.995f);
                Plugin.Log.LogInfo($"[herobrine] rage: his own fireball back into him for {dmg:0.#}: down to a tenth");
                CallStorm();
            }
            else
            {
                rageLife -= dmg;
                Plugin.Log.LogInfo($"[herobrine] rage: his own fireball back into him for {dmg:0.#}{(direct ? " (direct)" : "")} ({rageLife:0.#}/{RageLife:0.#})");
                if (rageLife <= 0f) RageFall(false);
            }
        }

        // Whether he can be seized: orbiting and not held.
        internal bool Seizable { get { return orbiting && seized == Seized.None; } }

        // Whether the storm he orbits has turned.
        private bool TurnedCalm { get { return orbiting && WitherStorm.Current != null && WitherStorm.Current.turning; } }

        // Seconds since he first watched the storm, or -1.
        private float WaryS { get { return zapSeenAt < 0f ? -1f : Time.time - zapSeenAt; } }

        // Where he looks at the storm, or null: not at first, and not between WaryBack and 3.1 seconds.
        private Vector3? WaryLook(ENT_Player pl)
        {
            Vector3? at = StormWatch;
            if (!at.HasValue) return null;
            if (zapSeenAt < 0f) zapSeenAt = Time.time;
            float s = WaryS;
            // He looks for the first time at 0.4 seconds, looks away between WaryBack and 3.1
            // seconds, and then looks again.
            return s >= 0.4f && (s < WaryBack || s >= 3.1f) ? at : null;
        }

        // How fast he orbits while watching the storm: slowing to half as he braces, then down to a stop.
        private float OrbitPace()
        {
            float k = WaryS;
            if (k < 0f) return 1f;
            float brace = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((k - 0.4f) / 1.2f));
            float back = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((k - 3.1f) / WaryBack));
            // He slows from 1 to 0.5 speed between 0.4 and 1.6 seconds, then down to 0 over
            // WaryBack seconds after 3.1 seconds.
            return Mathf.Lerp(Mathf.Lerp(1f, 0.5f, brace), 0f, back);
        }

        // Draws the weapon once he has watched long enough, and lowers his guard once he has been left alone.
        private void WaryTick(float dt)
        {
            bool drawn = WaryS >= 3.7f;
            if (drawn != weaponOut && pickGo != null)
            {
                weaponOut = drawn;
                HideHeld();
                pickGo.SetActive(drawn);
                // The renderer list is fetched again including inactive children, because the
                // pickaxe has just been turned on or off.
                renderers = GetComponentsInChildren<Renderer>(true);
                if (drawn) Plugin.Log.LogInfo("[herobrine] his weapon out against the turned storm");
            }

            // The guard lowers slowly once he is loose and unnoticed, and snaps back up otherwise.
            float target = seized == Seized.Loose && noticeAt < 0f && Time.time - looseAt > 0.35f ? 1f : 0f;
            // The guard lowers slowly and rises fast; the exponential blend gives the same result
            // whatever the frame rate.
            float speed = target > lowered ? 2.6f : 22f;
            // With speed 22 at 60 frames per second, each frame closes about 31% of the gap to the
            // target.
            lowered = Mathf.Lerp(lowered, target, 1f - Mathf.Exp(-speed * dt));
        }

        // An overshoot that settles back to the guard, so the draw reads as cocked rather than snapped.
        private static float EaseBack(float u)
        {
            u = Mathf.Clamp01(u) - 1f;
            // At u = 0 this gives 1 - 2.4 + 1.4 = 0, and at u = 1 it gives 1.
            return 1f + 2.4f * u * u * u + 1.4f * u * u;
        }

        // His guard against the storm once WaryDraw has passed: the arms swing up, then settle into a guard
        // that eases down as he lowers it, with the legs planted.
        private void WaryPose(ref float rArmX, ref float rArmY, ref float rArmZ, ref float lArmX, ref float lArmY, ref float lArmZ,
                              ref float rLegX, ref float lLegX, ref float bodyX)
        {
            float t = WaryS;
            if (t < WaryDraw) return;
            float since = t - WaryDraw;

            // a hair of breath, so they do not read as frozen
            float breathe = Mathf.Sin(Time.time * 1.4f) * 0.035f;
            float gripX = Mathf.Lerp(-0.95f + breathe, -0.22f, lowered);
            float hitchX = Mathf.Lerp(-0.18f, 0f, lowered);
            float hitchRear = Mathf.Lerp(-0.32f - breathe * 0.6f, Tick, lowered);
            float hitchAcross = Mathf.Lerp(TSwap, Last, lowered);
            float hitchSplay = Mathf.Lerp(0.12f, 0f, lowered);
            float hitchHeight = Mathf.Lerp(-0.32f, -0.08f, lowered);

            // The swing up, then it settles into the guard.
            float rx, ry, rz, lx, ly, lz;
            if (since < SneakScale)
            {
                float s = Mathf.SmoothStep(0f, 1f, since / SneakScale);
                rx = Mathf.Lerp(rArmX, 0.42f, s);
                ry = Mathf.Lerp(rArmY, 0f, s);
                rz = Mathf.Lerp(rArmZ, 0.32f, s);
                lx = Mathf.Lerp(lArmX, 0.15f, s);
                ly = Mathf.Lerp(lArmY, 0f, s);
                lz = Mathf.Lerp(lArmZ, -0.22f, s);
            }
            else
            {
                float b = EaseBack((since - SneakScale) / 0.45f);
                float e = Mathf.SmoothStep(0f, 1f, (since - SneakScale) / ShieldUp);
                rx = Mathf.LerpUnclamped(0.42f, gripX, b);
                ry = Mathf.LerpUnclamped(0f, hitchX, b);
                rz = Mathf.LerpUnclamped(0.32f, hitchAcross, b);
                lx = Mathf.Lerp(0.15f, hitchRear, e);
                ly = Mathf.Lerp(0f, hitchSplay, e);
                lz = Mathf.Lerp(-0.22f, hitchHeight, e);
            }
            rArmX = rx; rArmY = ry; rArmZ = rz;
            lArmX = lx; lArmY = ly; lArmZ = lz;

            // A firm stance, easing off as the guard lowers.
            float plant = Mathf.SmoothStep(0f, 1f, since / HitCooldown) * (1f - lowered * ShieldUp);
            rLegX = Mathf.Lerp(rLegX, -0.22f, plant);
            lLegX = Mathf.Lerp(lLegX, TStrike1, plant);
            bodyX = bodyX + Last * plant;
        }

        // The turned storm's roar makes him start after the given delay.
        internal void StormStartle(float delay)
        {
            startleAt = Time.time + delay;
            Plugin.Log.LogInfo("[herobrine] the turned storm roars at him: he starts");
        }

        private float Startled
        {
            // Rises over 0.07 seconds, then dies away over BlowPush seconds; zero before the start.
            get
            {
                if (startleAt < 0f || Time.time < startleAt) return 0f;
                float t = Time.time - startleAt;
                // Zero before the first startle, since startleAt is negative until StormStartle is
                // called.
                return t < 0.07f ? t / 0.07f : Mathf.Exp(-(t - 0.07f) / BlowPush);
            }
        }
    }
}
