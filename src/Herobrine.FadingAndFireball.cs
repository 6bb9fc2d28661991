/*
 * Drives a raging foe's late-fight behaviour. It flickers his skin and eyes as health falls, runs
 * a timed fireball attack, spawns arena minions and applies his own fireball's damage back to him.
 * The fireball attack is idle while fbStart is negative. FireballUpdate starts it through
 * FireballWanted and FireballBegin, then each frame fires one-shot timed events through Due and
 * moves him in fixed ticks. FireballPose and FireballPlaceBall sample keyframe tables against the
 * same clock, FbT. The attack ends through FireballEnd, FireballBreak (which ends it 0.6 s later)
 * or FireballAbort, and each of these sets its own cooldown in fbNextAt.
 */
using System;
using UnityEngine;

namespace HerobrineNotRemoved
{
    public partial class Herobrine : MonoBehaviour
    {
        internal static bool ShowingSteve
        {
            get
            {
                // Steve shows only for 0.25 seconds after showingSteveAt, and only while some
                // raging foe is fading.
                if (showingSteve && Time.time - showingSteveAt < 0.25f)
                {
                    // Null entries in the list are skipped; any single qualifying foe is enough.
                    return HerobrineManager.All.Exists(h =>
                        h != null && h.rage && h.FadingStage > 0);
                }
                return false;
            }
        }

        /// <summary>
        /// Stage 0 means no fading: he is not raging, not vulnerable, or not hurt enough. Last is
        /// tested before Faint, so a health fraction under both gives stage 2.
        /// </summary>
        internal int FadingStage
        {
            get
            {
                if (!rage || !vulnerable)
                {
                    return 0;
                }
                float hp = HealthFraction;
                return hp < Last ? 2 : (hp < Faint ? 1 : 0);
            }
        }

        /// <summary>
        /// Shake multiplier per fading stage: 1 normally, 1.8 in stage 1, 2.6 in stage 2.
        /// </summary>
        float Shaking { get { switch (FadingStage) { case 1: return 1.8f; case 2: return 2.6f; default: return 1f; } } }

        /// <summary>
        /// Picks the look for this frame and sets the eyes to match. flickUntil ends the current
        /// Steve flash and nextFlick is when the next flash gets scheduled, so between flashes the
        /// look holds steady.
        /// </summary>
        Look Fading()
        {
            int stage = FadingStage;
            if (stage == 0)
            {
                // eyesTouched makes the eyes get restored once after fading stops, instead of
                // being rewritten every frame.
                if (eyesTouched)
                {
                    Eyes(true, true);
                    eyesTouched = false;
                }
                return Look.Herobrine;
            }
            eyesTouched = true;
            float now = Time.time;
            if (now >= nextFlick)
            {
                if (stage == 1)
                {
                    // critical is 0 at Faint and 1 at Last. At 0.5 the gap between single flashes
                    // is drawn from 0.575 to 1.2 s, down from 0.9 to 1.8 s at Faint. A 35% chance
                    // gives a quick double flash 0.04 to 0.1 s later instead.
                    float critical = Mathf.InverseLerp(Faint, Last, HealthFraction);
                    flickUntil = now + UnityEngine.Random.Range(0.04f, 0.14f);
                    nextFlick = UnityEngine.Random.value < 0.35f
                        ? flickUntil + UnityEngine.Random.Range(0.04f, 0.1f)
                        : flickUntil + UnityEngine.Random.Range(Mathf.Lerp(0.9f, 0.25f, critical),
                            Mathf.Lerp(1.8f, 0.6f, critical));
                }
                else
                {
                    // Stage 2 flashes are longer and the gaps much shorter, so the look changes
                    // almost constantly.
                    flickUntil = now + UnityEngine.Random.Range(0.05f, 0.3f);
                    nextFlick = flickUntil + UnityEngine.Random.Range(0.05f, 0.35f);
                }
            }
            bool steve = now < flickUntil;
            if (stage == 1)
            {
                // Stage 1 turns both eyes off during a flash and back on otherwise.
                Eyes(!steve, !steve);
                return steve ? Look.Steve : Look.Herobrine;
            }
            // Stage 2 keeps the left eye off throughout; the right eye is lit only outside a
            // flash, over the half skin.
            Eyes(!steve, false);
            return steve ? Look.Steve : Look.Half;
        }

        /// <summary>
        /// The eyes follow bodyParts[0].enabled, so they never show while the body is hidden.
        /// eyeQuads[0] takes the right flag and eyeQuads[1] the left. Each quad is written only
        /// when its state changes.
        /// </summary>
        void Eyes(bool right, bool left)
        {
            if (eyeQuads == null || bodyParts == null || bodyParts.Length == 0 || bodyParts[0] == null)
            {
                return;
            }
            bool on = bodyParts[0].enabled;
            if (eyeQuads[0] != null && eyeQuads[0].enabled != (on && right))
            {
                eyeQuads[0].enabled = on && right;
            }
            if (eyeQuads[1] != null && eyeQuads[1].enabled != (on && left))
            {
                eyeQuads[1].enabled = on && left;
            }
        }

        /// <summary>
        /// The Steve and Half materials are built once as copies of the skin material with their
        /// textures swapped in. They sit in static fields, so every instance shares them.
        /// Look.Herobrine returns the skin material itself.
        /// </summary>
        static Material LookMat(Look look)
        {
            Material herobrine = SkinMat();
            if (look == Look.Steve)
            {
                return steveMat != null ? steveMat : (steveMat = new Material(herobrine)
                {
                    name = "Herobrine_Steve",
                    mainTexture = steveSkin
                });
            }
            if (look == Look.Half)
            {
                return halfMat != null ? halfMat : (halfMat = new Material(herobrine)
                {
                    name = "Herobrine_Half",
                    mainTexture = halfSkin
                });
            }
            return herobrine;
        }

        /// <summary>
        /// Every look other than Steve, Look.Herobrine included, gets the half hurt material. Each
        /// hurt material is made once with a red-tinted copy of its skin.
        /// </summary>
        static Material FadingHurt(Look look)
        {
            if (look == Look.Steve)
            {
                return steveHurt != null ? steveHurt : (steveHurt = new Material(SkinMat())
                {
                    name = "Herobrine_Steve_Hurt",
                    mainTexture = Red(steveSkin)
                });
            }
            return halfHurt != null ? halfHurt : (halfHurt = new Material(SkinMat())
            {
                name = "Herobrine_Half_Hurt",
                mainTexture = Red(halfSkin)
            });
        }

        /// <summary>
        /// Scales each colour by 0.7 and adds 76.5 to red; alpha is kept. Point filtering
        /// without mipmaps keeps the pixels sharp.
        /// </summary>
        static Texture2D Red(Texture2D src)
        {
            // Worked example: red 200 gives 200 × 0.7 + 76.5 = 216.5, cast to 216, and green 100
            // gives 70. Red 255 maps to exactly 255, so the byte cast cannot wrap.
            Texture2D tex = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp
            };
            Color32[] pixels = src.GetPixels32();
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = new Color32(
                    (byte)(pixels[i].r * 0.7f + 76.5f),
                    (byte)(pixels[i].g * 0.7f),
                    (byte)(pixels[i].b * 0.7f),
                    pixels[i].a);
            }
            tex.SetPixels32(pixels);
            // Applies the pixels without building mipmaps, since the texture was created with
            // none.
            tex.Apply(false);
            return tex;
        }

        /// <summary>
        /// fbStart is negative whenever no attack is running. FbT is only meaningful while
        /// FireballBusy is true.
        /// </summary>
        internal bool FireballBusy { get { return fbStart >= 0f; } }
        internal Vector3 BodyCentre { get { return Centre; } }
        float FbT { get { return Time.time - fbStart; } }
        /// <summary>
        /// Builds a hidden flint-and-steel under the right arm, reusing the ApplePos, AppleRot and
        /// AppleScale placement. If the art fails to load or has no mesh, flintGo is left as it
        /// was.
        /// </summary>
        void MakeFlint()
        {
            if (!HerobrineFireballArt.Load() || HerobrineFireballArt.FlintMesh == null)
            {
                return;
            }
            flintGo = new GameObject("FlintAndSteel");
            flintGo.transform.SetParent(armR, false);
            flintGo.transform.localPosition = ApplePos;
            flintGo.transform.localRotation = AppleRot;
            flintGo.transform.localScale = Vector3.one * AppleScale;
            flintGo.AddComponent<MeshFilter>().sharedMesh = HerobrineFireballArt.FlintMesh;
            flintGo.AddComponent<MeshRenderer>().sharedMaterial = HerobrineFireballArt.FlintMat;
            flintGo.SetActive(false);
        }

        /// <summary>
        /// Kind 1 eases in (u²), kind 2 eases out, and any other kind is smoothstep. At u = 0.5
        /// these give 0.25, 0.75 and 0.5.
        /// </summary>
        static float Ease(float u, float kind)
        {
            return kind == 1f ? u * u : kind == 2f ? 1f - (1f - u) * (1f - u)
                : u * u * (3f - 2f * u);
        }

        /// <summary>
        /// Each key row starts with its time, and values are read from column from onward, one per
        /// slot in into. Keys must be sorted by time, and every row needs at least from +
        /// into.Length entries. Times before the first key or after the last key take that key's
        /// values.
        /// </summary>
        static void Sample(float[][] keys, float t, float[] into, int from)
        {
            int n = into.Length;
            if (t <= keys[0][0])
            {
                Array.Copy(keys[0], from, into, 0, n);
                return;
            }
            for (int i = 0; i < keys.Length - 1; i++)
            {
                float[] a = keys[i];
                float[] b = keys[i + 1];
                if (t < b[0])
                {
                    float u = (t - a[0]) / (b[0] - a[0]);
                    // Only pose tables (from == 2) read column 1 as the ease kind of the segment
                    // ending at key b; other tables always use smoothstep. Example: keys at 0 and
                    // 1 with kind 1, and t = 0.5, give u = 0.25.
                    u = from == 2 ? Ease(u, b[1]) : u * u * (3f - 2f * u);
                    for (int j = 0; j < n; j++)
                    {
                        into[j] = Mathf.Lerp(a[from + j], b[from + j], u);
                    }
                    return;
                }
            }
            Array.Copy(keys[keys.Length - 1], from, into, 0, n);
        }

        /// <summary>
        /// A fireball is only offered in the second half of the rage (rageLife below half of
        /// RageLife), while vulnerable and not eating or scripted.
        /// </summary>
        bool FireballWanted(Vector3 goal, Vector3 eyes)
        {
            if (!rage || !vulnerable || eating || scripted || rageLife >= RageLife * 0.5f)
            {
                return false;
            }
            // A negative fbNextAt means unarmed. The first call sets a 1.5 s delay instead of
            // firing at once.
            if (fbNextAt < 0f)
            {
                fbNextAt = Time.time + 1.5f;
                return false;
            }
            // Any other action in progress, an active shield or a recent hurt blocks the attack
            // this frame without resetting the timer.
            if (Time.time < fbNextAt || drawStart >= 0f || critJump || burst > 0 || attackTime >= 0f
                || Time.time < shieldUntil || Time.time < hurtUntil)
            {
                return false;
            }
            // The target must be between 3.75 and 32.5 units away and visible from a point 0.35 of
            // his height above his centre.
            float gap = Vector3.Distance(Centre, goal);
            return gap > 3.75f && gap < 32.5f
                && Sees(Centre + Vector3.up * (height * 0.35f), eyes);
        }

        /// <summary>
        /// Sets up the attack state. fbFwd is the flat facing toward the goal and falls back to
        /// transform.forward when the goal is straight above or below.
        /// </summary>
        void FireballBegin(Vector3 goal)
        {
            fbStart = Time.time;
            fbEvents = 0;
            fbBroken = false;
            fbFrom = transform.position;
            fbFwd = goal - fbFrom;
            fbFwd.y = 0f;
            fbFwd = fbFwd.sqrMagnitude > 1e-4f ? fbFwd.normalized : transform.forward;

            // The default rise is 6.25. His collider is switched off around the cast so the sphere
            // cast cannot hit his own body.
            float rise = 2.5f * 2.5f;
            if (col != null)
            {
                col.enabled = false;
            }
            RaycastHit hit;
            // Example with height 2: a ceiling 4 units up gives a rise of 4 − 1 − 0.1 = 2.9. A
            // ceiling 2 units up would give 0.9, which is raised to the 1.875 floor.
            if (Physics.SphereCast(Centre, 0.18f * 2f, Vector3.up, out hit,
                rise + height * 0.5f, blockMask, QueryTriggerInteraction.Ignore))
            {
                // Stops 0.1 below any ceiling, but never rises less than 1.875.
                rise = Mathf.Max(1.875f, hit.distance - height * 0.5f - 0.1f);
            }
            if (col != null)
            {
                col.enabled = true;
            }
            // The target is lifted and pulled back 1.875 against the facing.
            fbTo = fbFrom + Vector3.up * rise - fbFwd * 1.875f;
            // Cancels every competing action and the current path so nothing else moves him during
            // the attack.
            critJump = false;
            drawStart = -1f;
            attackTime = -1f;
            burst = 0;
            takeoffAt = -1f;
            path.Clear();
            if (holding != HeldItem.None)
            {
                Hold(HeldItem.Pickaxe);
            }
            ShowHeld();
            Plugin.Log.LogInfo(string.Format("[herobrine] rage: into the air for a fireball ({0:0.#}/{1:0.#})",
                rageLife, RageLife));
        }

        /// <summary>
        /// Returns true on every frame the attack owns, and false only when none is running and
        /// none starts.
        /// </summary>
        bool FireballUpdate(ENT_Player pl, Vector3 goal, Vector3 eyes, float dt)
        {
            if (!FireballBusy)
            {
                if (!FireballWanted(goal, eyes))
                {
                    return false;
                }
                FireballBegin(goal);
            }
            float t = FbT;
            if (!fbBroken)
            {
                // Events are skipped once the attack is broken, so a broken attack never throws.
                FireballEvents(pl, goal, t);
            }
            lookAt = eyes;
            MouseLook(dt);

            // The collider is off while ticking so his own collider does not block Move.
            if (col != null)
            {
                col.enabled = false;
            }
            tickClock += dt;
            // Runs at most 4 fixed ticks per frame. Any backlog still over one Tick is dropped
            // rather than carried into later frames.
            for (int n = 0; tickClock >= Tick && n < 4; n++)
            {
                tickClock -= Tick;
                FireballTick(t);
            }
            if (tickClock > Tick)
            {
                tickClock = 0f;
            }
            if (col != null)
            {
                col.enabled = true;
            }

            // An unbroken attack ends at 4.5 s. A broken one ends 0.6 s after the break, the same
            // span FireballPose uses to settle the pose.
            if (fbBroken ? Time.time - fbBreakAt > 0.6f : t >= 4.5f)
            {
                FireballEnd();
            }
            return true;
        }

        /// <summary>
        /// Each bit fires once per attack, on the first frame whose t has reached at. FireballBegin
        /// clears fbEvents. A late frame fires overdue events together rather than skipping them.
        /// </summary>
        bool Due(int bit, float at, float t)
        {
            if ((fbEvents & (1 << bit)) != 0 || t < at)
            {
                return false;
            }
            fbEvents |= 1 << bit;
            return true;
        }

        // The tip of the flint held in his hand, for the flame to be struck from.
        Vector3 FlintTip
        {
            // Without a visible flint, the tip falls back to 0.3 of his height above the centre
            // and 0.5 along the facing.
            get
            {
                return flintGo != null && flintGo.activeInHierarchy
                    ? flintGo.transform.position
                    : Centre + Vector3.up * (height * 0.3f) + fbFwd * 0.5f;
            }
        }

        /// <summary>
        /// Timeline: a ring of 14 smoke puffs at the start, a dud strike at FbStrike1, a strike
        /// that catches and makes the fireball at 1.42 s, the charge sound at 1.6 s, a swing sound
        /// at 3.3 s, and the throw at 3.53 s.
        /// </summary>
        void FireballEvents(ENT_Player pl, Vector3 goal, float t)
        {
            float pace = 1.25f;
            if (Due(0, 0f, t))
            {
                for (int i = 0; i < 14; i++)
                {
                    float a = i / 14f * Mathf.PI * 2f;
                    Vector3 flat = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                    MCParticles.Sprite(HerobrineFX.GenericFrames,
                        transform.position + flat * 0.3f + Vector3.up * 0.1f,
                        (flat * 0.18f + Vector3.up * 0.02f) * pace, 0f, 0.86f,
                        UnityEngine.Random.Range(10, 16), 0.05f * 3f, new Color(0.62f, 0.62f, 0.62f));
                }
                HerobrineFX.PlayNear(HerobrineFX.Swing, transform.position, 1f, 6f, 0.55f);
            }
            if (Due(1, FbStrike1, t))
            {
                Strike(false);
            }
            if (Due(2, 1.42f, t))
            {
                Strike(true);
                fbBall = HerobrineFireball.Make(FlintTip);
            }
            if (Due(3, 1.6f, t))
            {
                HerobrineFX.PlayNear(HerobrineFireballArt.GhastCharge, Centre, 1f, 16f,
                    (UnityEngine.Random.value - UnityEngine.Random.value) * 0.2f + 1f);
            }
            if (Due(4, 3.3f, t))
            {
                HerobrineFX.PlayNear(HerobrineFX.Swing, Centre, 0.8f, 6f, 0.7f);
            }
            // Due runs first, so bit 5 is spent even when no ball exists and no later throw can
            // happen.
            if (Due(5, 3.53f, t) && fbBall != null)
            {
                Vector3 flame = fbBall.transform.position;
                Vector3 player = pl.cCon != null ? pl.cCon.velocity : Vector3.zero;
                // The ball is taken to cover 0.55 × 1.25 = 0.6875 units per Tick, so flight is the
                // distance times Tick / 0.6875 seconds. The aim then leads the player by half that
                // flight time of their current velocity.
                float flight = Vector3.Distance(flame, goal) / (0.55f * pace / Tick);
                Vector3 dir = (goal + player * flight * 0.5f - flame).normalized;
                fbBall.Launch(dir, this, blockMask);
                fbBall = null;
                HerobrineFX.PlayNear(HerobrineFireballArt.GhastFireball, flame, 1f, 12f,
                    (UnityEngine.Random.value - UnityEngine.Random.value) * 0.2f + 1f);
                for (int i = 0; i < 8; i++)
                {
                    MCParticles.Sprite(HerobrineFX.GenericFrames,
                        flame + UnityEngine.Random.insideUnitSphere * 0.3f,
                        (dir * 0.1f + UnityEngine.Random.insideUnitSphere * 0.06f) * pace,
                        0f, 0.9f, UnityEngine.Random.Range(8, 14), 0.14f, new Color(0.5f, 0.5f, 0.5f));
                }
                CL_CameraControl.Shake?.Invoke(0.06f);
                Plugin.Log.LogInfo("[herobrine] rage: the fireball thrown");
            }
        }

        /// <summary>
        /// Plays the ignite sound at the flint tip with a pitch from 0.8 to 1.2. A strike gives 6
        /// sparks, or 10 sparks plus 8 flame puffs when it catches.
        /// </summary>
        void Strike(bool catches)
        {
            Vector3 tip = FlintTip;
            HerobrineFX.PlayNear(HerobrineFireballArt.Ignite, tip, 1f, 6f,
                UnityEngine.Random.value * 0.4f + 0.8f);
            int sparks = catches ? 10 : 6;
            for (int i = 0; i < sparks; i++)
            {
                MCParticles.Sprite(HerobrineFireballArt.Spark,
                    tip + UnityEngine.Random.insideUnitSphere * 0.1f,
                    (fbFwd * 0.08f + UnityEngine.Random.insideUnitSphere * 0.12f
                        + Vector3.up * 0.05f) * 1.25f, 0.75f, 0.98f,
                    UnityEngine.Random.Range(10, 18), 0.06f, Color.white);
            }
            if (catches)
            {
                for (int i = 0; i < 8; i++)
                {
                    MCParticles.Sprite(HerobrineFireballArt.Flame,
                        tip + UnityEngine.Random.insideUnitSphere * (0.3f * 2f / 3f),
                        UnityEngine.Random.insideUnitSphere * 0.05f * 1.25f,
                        0f, 0.96f, UnityEngine.Random.Range(8, 14), 0.08f, Color.white);
                }
            }
        }

        void FireballTick(float t)
        {
            // The previous position, yaw and limb amount are saved before this tick changes them.
            prevTickPos = transform.position;
            prevBodyYaw = bodyYaw;
            prevLimbAmount = limbAmount;

            Vector3 goal;
            if (fbBroken)
            {
                goal = fbHold;
            }
            else
            {
                // k climbs from 0 at t = 0 to 1 at 0.9 s and overshoots on the way. At u = 0.5, k
                // = 1 − 0.275 + 0.3 = 1.025, which is why LerpUnclamped is used.
                float u = Mathf.Clamp01(t / 0.9f);
                float k = 1f + 2.2f
                        * Mathf.Pow(u - 1f, 3f) + 1.2f * Mathf.Pow(u - 1f, 2f);
                goal = Vector3.LerpUnclamped(fbFrom, fbTo, k);
                float rise = Mathf.Clamp01((t - 0.6f) / 0.6f);
                // A bob of amplitude 0.15 fades in between 0.6 and 1.2 s.
                goal += Vector3.up * (Mathf.Sin((t - 0.9f) * 2.4f) * 0.12f * 1.25f * rise);
                // Shifted against the facing by the ninth sampled pose value, scaled by 1.25.
                goal -= fbFwd * (fbPose[8] * 1.25f);
            }
            Move(goal - transform.position);
            // Both velocities are zeroed each tick so Move alone sets his position.
            vel = Vector3.zero;
            velocity = Vector3.zero;
            // Body yaw closes half the gap to camYaw each tick, and limb swing decays to 60%.
            bodyYaw += Mathf.DeltaAngle(bodyYaw, camYaw) * 0.5f;
            limbAmount *= 0.6f;

            // Until 3.45 s, two flame sprites per tick start on a sphere of radius 2 around the
            // ball. Their velocity, −at / ttl, crosses that radius in ttl steps, drawing them
            // inward.
            if (fbBall != null && !fbBroken && t < 3.45f)
            {
                Vector3 flame = fbBall.transform.position;
                for (int i = 0; i < 2; i++)
                {
                    Vector3 at = UnityEngine.Random.onUnitSphere * 2f;
                    int ttl = UnityEngine.Random.Range(8, 13);
                    Vector3 swirl = Vector3.Cross(at, Vector3.up).normalized * 0.04f * 1.25f;
                    MCParticles.Sprite(HerobrineFireballArt.Flame, flame + at,
                        -at / ttl + swirl, 0f, 1f, ttl, 0.09f, Color.white);
                }
            }
        }

        /// <summary>
        /// While unbroken, the pose is sampled from FbKeys and copied to fbBreakPose every frame.
        /// After a break, it blends from that last copy to the final key over 0.6 s with
        /// smoothstep.
        /// </summary>
        void FireballPose(ref float rArmX, ref float rArmY, ref float rArmZ,
                          ref float lArmX, ref float lArmY, ref float lArmZ,
                          ref float bodyX, ref float rLegX, ref float lLegX)
        {
            float t = FbT;
            if (fbBroken)
            {
                float k = Mathf.SmoothStep(0f, 1f, (Time.time - fbBreakAt) / 0.6f);
                for (int i = 0; i < 8; i++)
                {
                    fbPose[i] = Mathf.Lerp(fbBreakPose[i], FbKeys[FbKeys.Length - 1][2 + i], k);
                }
            }
            else
            {
                Sample(FbKeys, t, fbPose, 2);
            }

            // ignited ramps from 0 at 1.42 s to 1 at 3.1 s and drops to 0 at 3.45 s. It scales a
            // fast mirrored arm tremor.
            float ignited = fbBroken ? 0f : Mathf.Clamp01((t - 1.42f) / 1.68f)
                                          * (t < 3.45f ? 1f : 0f);
            float stir = Mathf.Sin(Time.time * 47f) * 0.035f * ignited;
            rArmX = fbPose[0] + stir;
            rArmY = fbPose[1];
            rArmZ = fbPose[2] + Mathf.Cos(Time.time * 4.5f) * 0.05f + 0.05f;
            lArmX = fbPose[3] - stir;
            lArmY = fbPose[4];
            lArmZ = fbPose[5] - Mathf.Cos(Time.time * 4.5f) * 0.05f - 0.05f;
            bodyX = fbPose[6];
            // The legs swing in opposite directions around the sampled leg angle.
            float walk = Mathf.Sin(Time.time * 3f) * 0.08f;
            rLegX = fbPose[7] + walk;
            lLegX = fbPose[7] - walk;
            if (!fbBroken)
            {
                Array.Copy(fbPose, fbBreakPose, 8);
            }
        }

        /// <summary>
        /// FbBallKeys rows are time, then x, y and z in model space, then size, with no ease
        /// column. Above size 0.8 the ball pulses by ±6%.
        /// </summary>
        void FireballPlaceBall()
        {
            if (fbBall == null || model == null)
            {
                return;
            }
            float[] at = new float[4];
            Sample(FbBallKeys, FbT, at, 1);
            Vector3 p = model.position + model.rotation *
                        (new Vector3(at[0], at[1], at[2]) * scale);
            float swell = at[3] > 0.8f ? 1f + Mathf.Sin(Time.time * 30f) * 0.06f : 1f;
            fbBall.Hold(p, at[3] * swell);
        }

        /// <summary>
        /// After a normal end or a break, he drops back into chase with a 13 to 19 s cooldown. The
        /// next swing is held off for 0.4 s.
        /// </summary>
        void FireballEnd()
        {
            if (fbBall != null)
            {
                // Fizzle is used for a held ball here, unlike FireballAbort, which destroys it.
                fbBall.Fizzle();
            }
            fbBall = null;
            fbStart = -1f;
            fbBroken = false;
            fbNextAt = Time.time + UnityEngine.Random.Range(13f, 19f);
            walking = grounded = false;
            rageLandSince = -1f;
            vel = Vector3.zero;
            path.Clear();
            SetMode(Mode.Chase, 0f);
            nextSwing = Time.time + 0.4f;
            ShowHeld();
        }

        /// <summary>
        /// A break is only possible before 3.45 s, before the throw at 3.53 s. He then holds his
        /// position while the pose settles, and FireballUpdate ends the attack 0.6 s later.
        /// </summary>
        void FireballBreak()
        {
            if (!FireballBusy || fbBroken || FbT >= 3.45f)
            {
                return;
            }
            fbBroken = true;
            fbBreakAt = Time.time;
            fbHold = transform.position;
            if (fbBall != null)
            {
                fbBall.Fizzle();
            }
            fbBall = null;
            Plugin.Log.LogInfo("[herobrine] rage: struck - the fireball gutters out");
        }

        /// <summary>
        /// Destroys any held ball even when no attack is running. When one is running, it clears
        /// the state with a shorter 8 s cooldown and leaves his mode and movement alone.
        /// </summary>
        void FireballAbort()
        {
            if (fbBall != null)
            {
                Destroy(fbBall.gameObject);
            }
            fbBall = null;
            if (!FireballBusy)
            {
                return;
            }
            fbStart = -1f;
            fbBroken = false;
            fbNextAt = Time.time + 8f;
            ShowHeld();
        }

        /// <summary>
        /// Attempts one spawn per slot, only below half health in an arena that is up. The timer is
        /// re-armed before the cap check, so a full cap still waits for the next slot.
        /// </summary>
        void MinionsUpdate(ENT_Player pl)
        {
            if (!rage || !vulnerable || !EndDimension.ArenaUp || HealthFraction >= 0.5f
                || Time.time < nextMinionAt)
            {
                return;
            }
            nextMinionAt = Time.time + UnityEngine.Random.Range(8f, MinionGapMax);
            if (MCMob.Alive >= MinionMax)
            {
                return;
            }
            float s = 1.25f;
            Vector3 arena = EndDimension.TopCentre;
            // Up to 12 random spots inside the arena radius minus 2.5 are tried. A spot is
            // rejected if it is within 7.5 of the player horizontally or within 3.75 of him.
            for (int n = 0; n < 12; n++)
            {
                Vector2 r = UnityEngine.Random.insideUnitCircle * (EndDimension.ArenaRadius - s * 2f);
                Vector3 spot = arena + new Vector3(r.x, 0f, r.y);
                if (Vector3.Distance(new Vector3(spot.x, 0f, spot.z),
                        new Vector3(pl.transform.position.x, 0f, pl.transform.position.z)) < s * 6f)
                {
                    continue;
                }
                if (Vector3.Distance(spot, transform.position) < s * 3f)
                {
                    continue;
                }
                RaycastHit hit;
                // The ray starts 5 above the spot and reaches 18.75 down. The floor it hits must
                // slope no more than 60° (normal.y of at least 0.5) and lie within 1.875 of the
                // arena top.
                if (!Physics.Raycast(spot + Vector3.up * (4f * s), Vector3.down,
                    out hit, 15f * s, blockMask, QueryTriggerInteraction.Ignore)
                    || hit.normal.y < 0.5f || Mathf.Abs(hit.point.y - arena.y) > 1.5f * s)
                {
                    continue;
                }
                Vector3 feet = hit.point + Vector3.up * 0.02f;
                // The capsule from 0.5 to 2 above the feet, with radius 0.375, must be clear of
                // blocks.
                if (Physics.CheckCapsule(feet + Vector3.up * (0.4f * s),
                    feet + Vector3.up * (1.6f * s), 0.3f * s, blockMask,
                    QueryTriggerInteraction.Ignore))
                {
                    continue;
                }
                // One zombie or skeleton, chosen evenly at random. If all 12 tries fail, nothing
                // spawns until the next slot.
                MCMob.Spawn(UnityEngine.Random.value < 0.5f ? MCMob.Kind.Zombie : MCMob.Kind.Skeleton,
                    feet, blockMask);
                return;
            }
        }

        /// <summary>
        /// Drops rageLife just under half of RageLife so FireballWanted's half-life test passes.
        /// </summary>
        internal void EndPhase()
        {
            if (!rage || !vulnerable)
            {
                return;
            }
            rageApples = 0;
            if (eating)
            {
                eating = false;
                ShowHeld();
            }
            rageLife = RageLife * 0.5f - 0.01f;
            // Clearing fbNextAt makes the next FireballWanted arm a fresh 1.5 s delay. Clearing
            // nextMinionAt lifts the minion timer's hold.
            fbNextAt = -1f;
            nextMinionAt = -1f;
            hurtUntil = Time.time + 0.5f;
            HerobrineFX.PlayNear(HerobrineFX.Hurt, Centre, 1f, 4f, 1f);
            Plugin.Log.LogInfo(string.Format("[herobrine] phase_ender: no apples, life {0:0.#}/{1:0.#}",
                rageLife, RageLife));
        }

        /// <summary>
        /// Damage is the direct bonus plus FireballReturnBlast × (f² + f) / 2. At f = 1 that is the
        /// full blast, and at f = 0.5 it is 0.375 of it. An indirect hit with f = 0 does nothing.
        /// </summary>
        internal void FireballStruck(Vector3 at, float f, bool direct)
        {
            if (!rage || Banished || scripted)
            {
                return;
            }
            if (orbiting)
            {
                OrbitDodge("struck by his own fireball");
                return;
            }
            float back = (direct ? FireballReturnDirect : 0f) + FireballReturnBlast * (f * f + f) / 2f;
            if (back <= 0f)
            {
                return;
            }
            // The attack is aborted and the knockback applied even when he is not vulnerable. Only
            // the damage below depends on vulnerability.
            FireballAbort();
            hurtUntil = Time.time + 0.5f;
            lastHurt = Mathf.Max(lastHurt, back);
            HerobrineFX.PlayNear(HerobrineFX.Hurt, Centre, 1f, 4f,
                (UnityEngine.Random.value - UnityEngine.Random.value) * 0.2f + 1f);
            Vector3 away = Centre - at;
            away.y = 0f;
            away = away.sqrMagnitude > 1e-4f ? away.normalized : -transform.forward;
            // The push is 0.75 for a direct hit, otherwise f × 1.25. A lift of 30% of the push is
            // added.
            float push = (direct ? 0.6f : 0.8f * f) * 1.25f;
            vel = away * push + Vector3.up * (push * 0.3f);
            walking = true;
            grounded = false;
            takeoffAt = -1f;
            critJump = false;
            if (!vulnerable)
            {
                return;
            }
            // The resist window and hard mode each halve the damage, so both together leave a
            // quarter.
            if (Time.time < resistUntil)
            {
                back *= 0.5f;
            }
            if (RunMode.Hard)
            {
                back *= 0.5f;
            }
            // When StormAt is true for the life after the hit, life is held no lower than just
            // under RageLife × Last, and the storm is called instead of applying the full hit.
            if (StormAt(rageLife - back))
            {
                rageLife = Mathf.Max(rageLife - back, RageLife * Last * 0.995f);
                Plugin.Log.LogInfo(string.Format(
                    "[herobrine] rage: his own fireball back into him for {0:0.#}: down to a tenth",
                    back));
                CallStorm();
                return;
            }
            rageLife -= back;
            Plugin.Log.LogInfo(string.Format("[herobrine] rage: his own fireball back into him for {0:0.#}{1} ({2:0.#}/{3:0.#})",
                back, direct ? " (direct)" : "", rageLife, RageLife));
            if (rageLife <= 0f)
            {
                RageFall(false);
            }
        }

        internal bool Seizable { get { return orbiting && seized == Seized.None; } }

        bool TurnedCalm { get { return orbiting && WitherStorm.Current != null && WitherStorm.Current.turning; } }

        /// <summary>
        /// Seconds since zapSeenAt, or −1 when it is unset.
        /// </summary>
        float WaryS { get { return zapSeenAt < 0f ? -1f : Time.time - zapSeenAt; } }

        /// <summary>
        /// Starts the wary clock the first time StormWatch has a value. Returns null (no override)
        /// for the first 0.4 s and again from WaryBack to 3.1 s; otherwise returns the watched
        /// point.
        /// </summary>
        Vector3? WaryLook(ENT_Player pl)
        {
            Vector3? zapped = StormWatch;
            if (!zapped.HasValue)
            {
                return null;
            }
            if (zapSeenAt < 0f)
            {
                zapSeenAt = Time.time;
            }
            float s = WaryS;
            return s < 0.4f || s >= WaryBack && s < 3.1f ? null : zapped;
        }

        /// <summary>
        /// Example: at 1.0 s, turn is 0.5 and the pace is 0.75. At 4.2 s, back is 0.5 and the pace
        /// is 0.25.
        /// </summary>
        float OrbitPace()
        {
            float s = WaryS;
            if (s < 0f)
            {
                return 1f;
            }
            // Pace drops to half over 0.4 to 1.6 s, then to zero from 3.1 s over 2.2 seconds.
            float turn = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((s - 0.4f) / 1.2f));
            float back = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((s - 3.1f) / 2.2f));
            return Mathf.Lerp(Mathf.Lerp(1f, 0.5f, turn), 0f, back);
        }

        /// <summary>
        /// The weapon comes out once WaryS reaches WaryDraw, and its objects are only rewritten
        /// when that state changes and a pickaxe object exists.
        /// </summary>
        void WaryTick(float dt)
        {
            bool idle = WaryS >= WaryDraw;
            if (idle != weaponOut && pickGo != null)
            {
                weaponOut = idle;
                HideHeld();
                pickGo.SetActive(idle);
                renderers = GetComponentsInChildren<Renderer>(true);
                if (idle)
                {
                    Plugin.Log.LogInfo("[herobrine] his weapon out against the turned storm");
                }
            }
            // lowered moves toward 1 once he has been Loose for over 0.35 s with no notice
            // pending. It rises at rate 2.6 and falls at rate 22. The factor 1 − exp(−rate × dt)
            // keeps this independent of frame rate: at dt = 0.1, rising covers about 23% of the
            // gap.
            float pull = seized == Seized.Loose && noticeAt < 0f
                && Time.time - looseAt > 0.35f ? 1f : 0f;
            float rate = pull > lowered ? 2.6f : 22f;
            lowered = Mathf.Lerp(lowered, pull, 1f - Mathf.Exp(-rate * dt));
        }

        /// <summary>
        /// Runs from 0 at u = 0 to 1 at u = 1, overshooting to 1.05 at u = 0.5. Input is clamped to
        /// 0..1 first.
        /// </summary>
        static float EaseBack(float u)
        {
            u = Mathf.Clamp01(u) - 1f;
            return 1f + 2.4f * u * u * u + 1.4f * u * u;
        }
    }
}
