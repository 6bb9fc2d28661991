using UnityEngine;

namespace HerobrineNotRemoved {
    // Arm-only host for the staff. The staff steers and faces the wrist; the rig is posed around it.
    [DefaultExecutionOrder(9200)]
    public class ArchieStaffHand : MonoBehaviour {
        // Small movement of the orb. Time feeds Perlin noise.
        private const float WiggleSpeed = 0.13f;
        private const float WiggleAmount = 0.2f;
        private const float WiggleFrequency = 40f;
        // The smoothed staff velocity shifts the wiggle before the clamp.
        private const float VelocityAdjust = 0.1f;
        private const float VelocityDisplace = 1.5f;
        // The coloured light the staff casts around itself.
        private static readonly Color LightColour = new Color(0.35f,0.9f,1f);
        private const float LightIntensity = 0.8f;
        private const float LightRange = 6f;
        private const float Reach = 1.5f;
        private const float Sink = 0.14f;
        private const float FireFade = 0.45f;
        private float lampPower = -1f;
        private float lampFlare = -1f;
        private CL_Lamp lamp;
        private SpriteRenderer slot, curse, grey, fire, fireWas;
        private HandItem hand;
        private Transform orbAt;
        private Vector3 lastPos, smoothedVel;
        private float seed, turn, power, fireFrom = -9f;
        private float popAt = -9f, popSign;
        private ArchieMana.Power level, levelWas;
        // The transforms of the arm rig that the poses move.
        private readonly System.Collections.Generic.List<Posed> posed = new System.Collections.Generic.List<Posed>();
        private bool posedFound;
        // Ripping: the staff rises toward the palm and is held at the raised angle, hesitates,
        // then the wrist becomes the pivot and the staff swings down so the orb sinks.
        private const float RipHoldLean = -4f;
        private static readonly Vector2 RipHold = new Vector2(0.55f, 0.85f);
        private const float RipX = 0.35f, RipRise = 0.6f, RipDownY = -1.5f;
        // Lean that sets the orb upright on screen, measured each posing frame.
        private static float ripUpright;
        // The last live pose, decayed while the pose settles instead of jumping to zero.
        private static Vector2 ripLastOff;
        private static float ripLastLean;
        private static void RipPose(out Vector2 off, out float lean) {
            float settle = ArchieWrite.SettleK;
            if (settle >= 0f) {
                float hold = 1f - Mathf.SmoothStep(0f, 1f, settle);
                off = ripLastOff * hold;
                lean = ripLastLean * hold;
                return;
            }
            RipPoseLive(out off, out lean);
            ripLastOff = off;
            // Only live frames are stored. While SettleK is 0 or more, the stored pose scales down
            // from full to zero instead of being recomputed.
            ripLastLean = lean;
        }

        private static void RipPoseLive(out Vector2 off, out float lean) {
            off = Vector2.zero;
            lean = 0f;
            float now = Time.time;
            float c = ArchieWrite.ChargeClock;
            if (c >= 0f) {
                float p = ArchieWrite.Charge, ease = MinerPickaxe.EaseOutBack(Mathf.Clamp01(c / 0.5f));
                off = (RipHold + new Vector2(0f, 0.3f*p)) * ease;
                lean = RipHoldLean*ease;
                // Just after a stage change the wrist flicks up and the staff recoils.
                float bd = now - ArchieWrite.StageAt;
                // The bump sin(pi x)(1 - x) is zero at both ends of the 0.45 s window, so the
                // recoil starts and stops without a jump.
                if (bd >= 0f && bd < FireFade) { float k = Mathf.Sin(bd/FireFade*Mathf.PI)*(1f-bd/FireFade); off.y += 0.4f*k; lean += 12f*k; }
                // The grip judders, harder with the pressure.
                off += Jitter(now, 0.006f + 0.055f*p*p);
                // A fast quiver on top of the slow lean, growing with the pressure.
                lean += Mathf.Sin(now*61f) * (0.5f + 5.5f*p*p);
                return;
            }
            float t = ArchieWrite.SlamTime;
            if (t < 0f) return;
            Vector2 up = RipHold + new Vector2(0f, 0.3f), peak = new Vector2(RipX, up.y+RipRise), down = new Vector2(RipX, RipDownY);
            // The slam runs in phases: rise to 0.32 s, hold to 0.5 s, drop to 0.6 s, then the
            // damped swing. LerpUnclamped lets EaseOutBack overshoot the peak.
            if (t < 0.32f) { float k = t/0.32f, ease = MinerPickaxe.EaseOutBack(k); off = new Vector2(Mathf.Lerp(up.x,RipX,Mathf.SmoothStep(0f,1f,k)), Mathf.LerpUnclamped(up.y,peak.y,ease)); lean = Mathf.Lerp(RipHoldLean,ripUpright,Mathf.SmoothStep(0f,1f,k)); return; }
            if (t < 0.5f) { float k = (t-0.32f)/0.18f; off = peak + new Vector2(Mathf.Sin(now*71f)*0.012f, 0.05f*k); lean = ripUpright; return; }
            // Cubing k makes the drop start slowly and finish fast within its 0.1 s.
            if (t < RipRise) { float k = (t-0.5f)/0.1f; k = k*k*k; off = Vector2.Lerp(peak+new Vector2(0f,0.05f), down, k); lean = ripUpright; return; }
            float e = t - RipRise;
            // The orb dips and shivers, and a damped swing carries the tip back and forth.
            float swing = Mathf.Sin(e*28f) * Mathf.Exp(-e*7f);
            off = down + new Vector2(0f, Sink*swing + Mathf.Sin(now*71f)*(0.004f+0.020f*Mathf.Exp(-e*3f)));
            lean = ripUpright;
        }
        // The hum of the charged orb, now and then.
        private const float HumFirst = 4f;
        private const float HumGapMin = 9f;
        private const float HumGapMax = 18f;
        private float humAt;

        void Awake() {
            slot = Torch.Slot(gameObject);
            seed = Random.value*100f;
            HandItem me = GetComponent<HandItem>();
            if (me != null) {
                // Create the event if the item has none, so all three spells can listen.
                if (me.itemUseEvent == null) me.itemUseEvent = new UnityEngine.Events.UnityEvent();
                me.itemUseEvent.AddListener(ArchiePull.Use);
                me.itemUseEvent.AddListener(ArchieHex.Use);
                me.itemUseEvent.AddListener(ArchieWrite.Use);
                hand = me;
            }
        }
        // Find the transforms the poses must move: the palm, the fingers and the staff slot.
        private void FindPosed() {
            // Set first, so the search runs once even when it finds nothing.
            posedFound = true;
            System.Collections.Generic.List<Transform> roots = new System.Collections.Generic.List<Transform>();
            foreach (SpriteRenderer r in GetComponentsInChildren<SpriteRenderer>(true)) {
                Transform x = r.transform;
                if (x == transform) continue;
                if (orbAt != null && x.IsChildOf(orbAt)) continue;
                if (x.name=="HNR_Palm" || x.name=="HNR_Fingers"
                        || (slot != null && x == slot.transform)) roots.Add(x);
            }
            // Only the highest roots, so no shared child is written twice.
            foreach (Transform t in roots) {
                bool sub = false;
                // Walk up only as far as this object, and drop any root that sits under another
                // root.
                for (Transform a = t.parent; a != null && a != transform; a = a.parent) if (roots.Contains(a)) sub = true;
                if (!sub) posed.Add(new Posed{t=t});
            }
            System.Collections.Generic.List<string> names = new System.Collections.Generic.List<string>();
            foreach (Posed p in posed) names.Add(p.t.name + " (under " + (p.t.parent!=null?p.t.parent.name:"-") + ")");
            Plugin.Log.LogInfo("[spells] staff pose: root " + name + "; posed: " + string.Join(", ", names));
        }

        // The cast: the arm rises, holds, swings down and settles back. `lean` is the staff
        // turning about the wrist, in degrees; positive lean raises the orb.
        private static void CastPose(float t, out Vector2 off, out float lean) {
            off = Vector2.zero; lean = 0;
            if (t < 0f) return;
            // The phases join: at 0.3 s this phase ends at (-0.05, 0.55) with lean 9, and the next
            // one starts there. The hold ends at (-0.05, 0.59) with lean 11, which is where the
            // drop starts.
            if (t < 0.3f) { float ease = MinerPickaxe.EaseOutBack(t/0.3f); off = new Vector2(-0.05f*ease, 0.55f*ease); lean = 9f*ease; return; }
            if (t < 0.4f) { float z = Mathf.Sin(Time.time*90f)*0.012f; float k = (t-0.3f)/0.1f; off = new Vector2(-0.05f+z, 0.55f+0.04f*k); lean = 9f+2f*k; return; }
            if (t < 0.48f) { float k = (t-0.4f)/0.08f; k = k*k*k; off = new Vector2(Mathf.Lerp(-0.05f,0.04f,k), Mathf.Lerp(0.59f,-0.42f,k)); lean = Mathf.Lerp(11f,-7f,k); return; }
            // The bounce b only acts over the first sixth of the settle. From 0.95 s on, the pose
            // is zero.
            if (t < 0.95f) { float k = (t-0.48f)/0.47f; float ease = MinerPickaxe.EaseOutBack(k); float b = Mathf.Sin(Mathf.Min(k*6f,1f)*Mathf.PI)*0.06f; off = new Vector2(Mathf.Lerp(0.04f,0f,ease), Mathf.Lerp(-0.42f,0f,ease)+b); lean = Mathf.Lerp(-7f,0f,ease); }
        }

        // Quick little back-and-forth tremor, scaled by the caller.
        private static Vector2 Jitter(float now, float a) { return new Vector2(Mathf.Sin(now*71f)*a, Mathf.Sin(now*53f+1.3f)*a); }

        private void Pose() {
            if (!posedFound) FindPosed();
            float t = ArchieSpells.CastTime;
            bool ripping = ArchieWrite.Posing;
            Vector2 off; float lean;
            if (ripping) {
                // Restore the rest pose before measuring, so the upright angle is taken from the
                // rig at rest and not from last frame's lean.
                UnPose();
                ripUpright = Upright();
                RipPose(out off, out lean);
            } else {
                CastPose(t, out off, out lean);
            }
            // When the offset and lean are effectively zero, nothing is written, so the rig keeps
            // its rest pose untouched.
            bool on = (ripping || t >= 0f) && (off.sqrMagnitude > 1e-8f || Mathf.Abs(lean) > 0.0001f);
            // Restore to rest and remember the rest pose.
            UnPose();
            // The base is read again every frame, after UnPose, so whatever else moved the rig
            // since the last frame becomes the new rest pose. Base values are only restored where
            // this component wrote a pose (p.wrote).
            foreach (Posed p in posed) if (p.t != null) { p.basePos = p.t.localPosition; p.baseRot = p.t.localRotation; }
            if (!on || slot == null) return;
            // Turn about the grip, then step by the offset.
            Transform st = slot.transform;
            float flip = Mathf.Sign(st.lossyScale.x);
            Vector3 pivot = st.TransformPoint(ArchieStaff.GripAt);
            // The lean is mirrored with the sign of the slot's world x scale, so a flipped staff
            // still raises the orb for positive lean.
            Quaternion turn = Quaternion.AngleAxis(lean*flip, st.forward);
            Vector3 step = st.TransformVector(new Vector3(off.x, off.y, 0f));
            foreach (Posed p in posed) if (p.t != null) {
                // Each posed root turns about the grip in world space and then steps by the
                // offset, so children follow without being written themselves.
                p.t.position = pivot + turn*(p.t.position - pivot) + step;
                p.t.rotation = turn * p.t.rotation;
                p.wrotePos = p.t.localPosition; p.wroteRot = p.t.localRotation; p.wrote = true;
            }
        }

        // How far, and which way round, the staff has to turn for the orb to point up on screen.
        private float Upright() {
            Camera cam = Camera.main;
            if (slot == null || cam == null) return 0;
            Transform st = slot.transform;
            return Vector3.SignedAngle(st.TransformDirection((Vector3)(ArchieStaff.OrbAt - ArchieStaff.GripAt)), cam.transform.up, st.forward)
                * Mathf.Sign(st.lossyScale.x);
        }
        private void UnPose() {
            foreach (Posed p in posed)
                if (p.t != null && p.wrote) { p.t.localPosition = p.basePos; p.t.localRotation = p.baseRot; p.wrote = false; }
        }
        private static readonly WaitForEndOfFrame frameEnd = new WaitForEndOfFrame();
        // The pose is undone at the end of every frame, so the rig is back at rest before it is sampled again.
        private void OnEnable() { StartCoroutine(UnPoseEachFrame()); }
        /// <summary>
        /// Leave the rig at rest and stop any spell when the component stops.
        /// </summary>
        void OnDisable() { UnPose(); ArchieSpells.Cancel(); }
        System.Collections.IEnumerator UnPoseEachFrame() { while (true) { yield return frameEnd; UnPose(); } }

        // One of the orb's layers, parented to the orb so the whole stack wiggles together.
        private SpriteRenderer Layer(string name) {
            GameObject g = new GameObject(name); g.layer = slot.gameObject.layer;
            g.transform.SetParent(orbAt, false);
            return g.AddComponent<SpriteRenderer>();
        }

        private void Make() {
            // Layer order in the stack: FireWas, Fire, Grey, then Curse.
            GameObject orb = new GameObject("Orb");
            orb.layer = slot.gameObject.layer;
            orb.transform.SetParent(slot.transform, false);
            orb.transform.localPosition = ArchieStaff.OrbAt;
            // orbAt must be set before Layer is called, because each layer parents to it.
            orbAt = orb.transform;
            fireWas = Layer("FireWas");
            fire = Layer("Fire");
            grey = Layer("Grey");
            curse = Layer("Curse");
            lastPos = slot.transform.position;
            level = levelWas = ArchieMana.Level;
            power = ArchieMana.Strength(level);
            humAt = Time.unscaledTime + HumFirst;
            // The staff's own light, on the hand.
            GameObject g = new GameObject("Staff Light");
            g.transform.SetParent(transform, false);
            lamp = g.AddComponent<CL_Lamp>();
            lamp.bypassLightmap = 1.0f;
            lamp.emissiveMult = 1.0f;
            lamp.intensity = LightIntensity;
            lamp.anim = CL_Lamp.Animations.Wobble1;
            lamp.animSpeed = 2.2f;
            lamp.animAmplitude = 1.2f;
            lamp.prioritizeOnEnable = true;
            // Off for now - Light() writes the real state before the first frame.
            lamp.lampActive = false;
            Light();
            lamp.MoveToFrontOfQueue();
        }

        // The light follows the orb's strength and the cast flare. Written only when it changes.
        private void Light() {
            float fl = ArchieSpells.Flare;
            // lampPower and lampFlare start at -1 and are reset to -1 when the staff is hidden, so
            // the next call always writes the lamp.
            if (lamp == null || (Mathf.Approximately(power, lampPower) && Mathf.Approximately(fl, lampFlare))) return;
            lampPower = power; lampFlare = fl;
            bool on = power > 0.01f || fl > 0.01f;
            if (lamp.lampActive != on) lamp.lampActive = on;
            float s = Mathf.Max(power, 0.3f*fl);
            lamp.startColor = lamp.color = LightColour * (Mathf.Lerp(0.3f, 1f, s) * (1f + 0.5f*fl));
            lamp.range = lamp.curRange = LightRange * Mathf.Lerp(0.5f, 1f, s) * (1f + RipX*fl);
        }

        // The frame's work: aim the staff, pose the arm, dress the orb and throw the sparks.
        private void LateUpdate() {
            if (slot == null) return;
            if (Dungeon.Active) { ArchieSpells.Cancel(); return; }
            Sprite want = ArchieStaff.Held;
            // Ripping: the staff sprite follows the spin.
            System.Collections.Generic.List<Sprite> turns = ArchieWrite.Turns;
            // Each sprite covers 90/last degrees of spin, so the set repeats every quarter turn.
            // The double modulo keeps negative spin in range. For example, with 4 sprites and spin
            // -30: -30/22.5 gives -1, and ((-1 % 4) + 4) % 4 gives index 3.
            if (ArchieWrite.Posing && turns.Count > 0) { int last = turns.Count; want = turns[((int)(ArchieWrite.Spin / (90f/last)) % last + last) % last]; }
            if (want != null && slot.sprite != want) slot.sprite = want;
            Material staffMat = ArchieStaff.StaffMat;
            if (staffMat != null && slot.sharedMaterial != staffMat) slot.sharedMaterial = staffMat;
            System.Collections.Generic.List<Sprite> frames = ArchieStaff.OrbFrames;
            // Until the orb frames exist, only the staff sprite and material are kept up to date,
            // and the orb is not built.
            if (frames.Count == 0) return;
            if (orbAt == null) Make();

            // A hidden staff hides the orb, darkens the light and cancels the spells.
            bool shown = slot.enabled;
            if (orbAt.gameObject.activeSelf != shown) orbAt.gameObject.SetActive(shown);
            // Hiding the staff also restarts the hum delay, so it does not sound the moment the
            // staff is shown again.
            if (!shown) { humAt = Time.unscaledTime + HumFirst; if (lamp != null && lamp.lampActive) { lamp.lampActive = false; lampPower = -1f; } ArchieSpells.Cancel(); return; }

            // The floor on dt keeps the velocity division and the spark timing finite on a
            // zero-length frame.
            float dt = Mathf.Max(Time.unscaledDeltaTime, 1e-4f);
            float now = Time.unscaledTime;
            ArchiePull.Tick();
            ArchieHex.Tick(hand);
            ArchieWrite.Tick(hand);
            Pose();
            RipBits(dt);

            // Mana tier changes: a sound, and the fire crossfades to the new tier.
            ArchieMana.Power now2 = ArchieMana.Level;
            if (now2 != level) {
                // Pitch rises with the tier. Charging into tier 2 plays between 1.05 and 1.15.
                if (now2 > level) ArchieStaff.Play(ArchieStaff.SndCharge, 0.32f, 0.95f + 0.05f*(int)now2, 1.05f + 0.05f*(int)now2);
                else ArchieStaff.Play(ArchieStaff.SndDeplete, 0.30f, 0.85f + 0.05f*(int)now2, 0.95f + 0.05f*(int)now2);
                popSign = now2 > level ? 1f : -1f; popAt = now;
                levelWas = level; level = now2; fireFrom = now;
            }
            power = Mathf.MoveTowards(power, ArchieMana.Strength(level), dt * 1.4f);
            Light();
            // The light lives at the arm, not at the orb.
            Camera cam = Camera.main;
            if (lamp != null && cam != null) lamp.transform.position = TorchHand.LampAt(cam);

            // The hum of the charge, only while there is mana, and only now and then.
            if ((int)level == 0) humAt = Mathf.Max(humAt, now + HumFirst);
            else if (now >= humAt) {
                float len;
                // Quiet at low power, brighter as it grows.
                bool clip = ArchieStaff.Hum(0.08f + 0.14f * power, 0.82f + 0.2f * power, out len);
                // When no clip played, try again after one second instead of waiting a full gap.
                humAt = now + (clip ? len + Random.Range(HumGapMin, HumGapMax) : 1f);
            }

            // The orb layers share the held torch material; Grey uses the staff material when there is one.
            curse.sharedMaterial = Torch.HeldMaterial;
            grey.sharedMaterial = staffMat != null ? staffMat : Torch.HeldMaterial;
            fire.sharedMaterial = Torch.HeldMaterial;
            fireWas.sharedMaterial = Torch.HeldMaterial;
            int order = slot.sortingOrder;
            Sort(fireWas, order + 1); Sort(fire, order + 2);
            Sort(grey, order + 3); Sort(curse, order + 4);

            // The orb turns through its frames, slower at low power.
            turn = Mathf.Repeat(turn + dt / ArchieStaff.OrbFrameTime * Mathf.Lerp(0.4f, 1f, power), frames.Count);
            int f = Mathf.Min((int)turn, frames.Count - 1);
            Set(curse, frames[f]);
            System.Collections.Generic.List<Sprite> greys = ArchieStaff.OrbGrey;
            // The grey layer is used only when it has exactly one sprite per orb frame. Otherwise
            // it is hidden.
            bool hasGrey = greys.Count == frames.Count;
            Set(grey, hasGrey ? greys[f] : null);

            // Full brightness only at full power; with a grey layer the colour fades with the strength.
            float tint = 0.7f + 0.3f * power; curse.color = new Color(tint, tint, tint, hasGrey ? Mathf.Pow(power, RipRise) : 1f);
            // The flame of the new tier fades in while the old one fades out.
            float kf = Mathf.Clamp01((now - fireFrom) / FireFade);
            bool rip = ArchieWrite.Posing;
            ShowFire(fire, level, f, kf);
            ShowFire(fireWas, levelWas, f, 1f - kf);
            // A cast flare brightens the orb, but never while ripping.
            float fl = rip ? 0f : ArchieSpells.Flare;
            if (fl > 0f) {
                // A flare can only raise the orb's alpha, and the brightness is capped at 1.
                float h = Mathf.Min(1f, tint + RipX*fl); curse.color = new Color(h, h, h, Mathf.Max(curse.color.a, Mathf.Clamp01(fl)));
            }

            orbAt.localScale = Vector3.one;

            // Staff velocity, in the staff's local space.
            Vector3 vel = slot.transform.InverseTransformVector((lastPos - slot.transform.position) / dt);
            // The blend factor is capped at 1, so a long frame snaps to the new velocity instead
            // of overshooting.
            smoothedVel = Vector3.Lerp(smoothedVel, vel, Mathf.Min(1f, dt * 3f));
            lastPos = slot.transform.position;

            // The wiggle: Perlin around the orb anchor, displaced by the smoothed velocity and
            // clamped. Its radius follows strength.
            Vector2 ctr = ArchieStaff.OrbAt;
            float scale = (ctr - ArchieStaff.GripAt).magnitude;
            float drift = Time.time + seed;
            Vector3 wig = new Vector3(
                Mathf.PerlinNoise(ctr.x * WiggleFrequency + drift*WiggleSpeed, ctr.y * WiggleFrequency) - 0.5f,
                Mathf.PerlinNoise(ctr.x * WiggleFrequency + 22.5f, ctr.y * WiggleFrequency + 55.55f + drift*WiggleSpeed) - 0.5f,
                0f);
            wig.x += smoothedVel.x * VelocityAdjust * scale * VelocityDisplace;
            wig.y += smoothedVel.y * VelocityAdjust * scale * VelocityDisplace;
            // The clamp is applied before scaling. At full power the furthest offset is 1.5 × 0.2
            // = 0.3. At zero power it is 0.045, and the orb also sinks by 0.14.
            wig = Vector3.ClampMagnitude(wig, Reach);
            float reach = Mathf.Lerp(0.15f, 1f, power);
            Vector3 at = (Vector3)ctr + wig * (WiggleAmount * reach) + Vector3.down * (Sink*(1f - power));
            // Never below the floor for the current frame.
            float[] bottom = ArchieStaff.OrbBottom;
            // The per-frame floor applies only when OrbBottom has an entry for this frame.
            if (f < bottom.Length) at.y = Mathf.Max(at.y, ArchieStaff.OrbFloor + bottom[f]);
            orbAt.localPosition = at;
        }

        // Ripping's sparks, from a fixed pool.
        private readonly System.Collections.Generic.List<Bit> bits = new System.Collections.Generic.List<Bit>();
        private float bitDebt;
        private bool boomed;

        private Bit TakeBit() {
            foreach (Bit d in bits) if (!d.live) return d;
            // The pool never grows past 40. When it is full, the spawn loop stops for this frame.
            if (bits.Count >= 40) return null;
            GameObject g = new GameObject("RipBit"); g.layer = slot.gameObject.layer;
            g.transform.SetParent(slot.transform, false);
            Bit b = new Bit{sr=g.AddComponent<SpriteRenderer>()}; b.sr.enabled = false;
            bits.Add(b); return b;
        }

        private void RipBits(float dt) {
            bool charging = ArchieWrite.Charging;
            float t = ArchieWrite.SlamTime;
            Vector2 at = ArchieStaff.OrbAt;
            if (charging && ArchieWrite.Glyphs.Length > 0 && ArchieWrite.Motes.Length > 0) {
                float p = ArchieWrite.Charge;
                // Glyphs and motes drawn in toward the orb, faster as the charge grows.
                bitDebt += dt * (5f + 40f*p);
                while (bitDebt >= 1f) {
                    bitDebt -= 1f;
                    Bit b = TakeBit();
                    if (b == null) break;
                    bool cage = Random.value < 0.55f;
                    Vector2 dir = Random.insideUnitCircle.normalized;
                    b.from = at + dir * Random.Range(1.3f, 2.4f + 0.8f*p);
                    b.to = at;
                    // Sparks live shorter as the charge grows, down to 0.6 of their life at full
                    // charge.
                    b.life = Random.Range(FireFade, 0.85f) * Mathf.Lerp(1f, RipRise, p);
                    b.size = cage ? Random.Range(0.18f, 0.3f) : Random.Range(0.12f, 0.24f);
                    b.frames = cage ? new[]{ArchieWrite.Glyphs[Random.Range(0, ArchieWrite.Glyphs.Length)]} : ArchieWrite.Motes;
                    b.boom = false; b.age = 0f; b.live = true;
                }
            } else bitDebt = 0f;

            // The landing: a handful of explosions beneath the staff.
            if (t >= RipRise && !boomed && ArchieWrite.Booms.Length > 0) {
                boomed = true;
                Vector2 c = ArchieStaff.GripAt + new Vector2(0f, -1.6f);
                int count = 7;
                for (int i = 0; i < count; i++) {
                    Bit b = TakeBit(); if (b == null) break;
                    Vector2 dir = Random.insideUnitCircle;
                    b.from = c + dir * 0.3f;
                    b.to = c + dir * 1.4f + Vector2.up * 0.3f;
                    b.life = Random.Range(0.4f, 0.7f); b.size = Random.Range(0.9f, 1.5f);
                    b.frames = ArchieWrite.Booms; b.boom = true; b.age = 0f; b.live = true;
                }
            }
            // Clearing the latch here lets the next slam burst again.
            if (t < 0f) boomed = false;

            Material bm = Torch.HeldMaterial;
            // Sparks sort above the four orb layers, which use order +1 to +4.
            int order = slot.sortingOrder + 6;
            foreach (Bit b in bits) {
                if (!b.live) { if (b.sr.enabled) b.sr.enabled = false; continue; }
                b.age += dt; float k = b.age / b.life;
                if (k >= 1f) { b.live = false; b.sr.enabled = false; continue; }
                // Booms pop out hard; glyphs speed up as they are drawn in.
                float e = b.boom ? 1f - (1f-k)*(1f-k) : k*k;
                // The small -z step puts sparks just in front of the staff.
                b.sr.transform.localPosition = (Vector3)Vector2.Lerp(b.from, b.to, e) + Vector3.back * 0.01f;
                float sc = b.size * (b.boom ? 1f : Mathf.Lerp(1f, 0.4f, k));
                b.sr.transform.localScale = new Vector3(sc, sc, 1f);
                // The Min keeps the last frame for k values just under 1.
                b.sr.sprite = b.frames[Mathf.Min(b.frames.Length-1, (int)(k*b.frames.Length))];
                b.sr.sharedMaterial = bm;
                b.sr.sortingLayerID = slot.sortingLayerID; b.sr.sortingOrder = order;
                // Booms fade out; glyphs fade in quickly.
                b.sr.color = new Color(1f, 1f, 1f, b.boom ? 1f - k*k : Mathf.Min(1f, k*4f));
                if (!b.sr.enabled) b.sr.enabled = true;
            }
        }

        // One of a level's fire frames.
        private void ShowFire(SpriteRenderer r, ArchieMana.Power p, int f, float alpha) {
            System.Collections.Generic.List<Sprite> set = ArchieStaff.Fire[(int)p];
            bool on = set != null && set.Count > 0 && alpha > 0.001f;
            Set(r, on ? set[f % set.Count] : null);
            if (on) r.color = new Color(1, 1, 1, alpha);
        }

        private void Sort(SpriteRenderer r, int order) {
            r.sortingLayerID = slot.sortingLayerID;
            r.sortingOrder = order;
        }
        private static void Set(SpriteRenderer r, Sprite sp) {
            if (r.sprite != sp) r.sprite = sp;
            bool on = sp != null;
            if (r.enabled != on) r.enabled = on;
        }

        /// <summary>
        /// Rest values of one posed root, and whether this component has moved it since the last
        /// restore.
        /// </summary>
        private sealed class Posed {
            public Transform t;
            public Vector3 basePos;
            public Vector3 wrotePos;
            public Quaternion baseRot;
            public Quaternion wroteRot;
            public bool wrote;
        }

        /// <summary>
        /// One pooled spark. live marks it as in use, and boom selects burst motion and fade over
        /// inward glyph motion.
        /// </summary>
        private sealed class Bit {
            public SpriteRenderer sr;
            public Vector2 from;
            public Vector2 to;
            public float age;
            public float life;
            public float size;
            public Sprite[] frames;
            public bool live;
            public bool boom;
        }
    }
}
