/*
 * Drives a hand item that winds up while primed, throws a disc along a keyed arm path, and shows
 * the catch when the disc returns. Setup copies the aiming and recoil settings from existing
 * shooter hands and blanks every ammo, charge and animation setting. StartShoot stamps the release
 * time and builds Hermite keys that begin at the arm's current offset. Update waits ReleaseTime,
 * fires the shot, then either hands the arm to a DiscFollow and discards the item or resets the
 * hand. Each LateUpdate, Pose picks the throw, wind-up, incoming, catch or idle state, springs the
 * offset toward it and swaps the sprites, while DiscFollow plays out the follow-through copy for a
 * fixed life.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace HerobrineNotRemoved {
    // The disc's hand: it winds up while primed, throws along a key path once released, and shows
    // the catch when the disc comes back.
    public class DiscHand : HandItem_Shoot {
        public Sprite idle;
        /// <summary>
        /// The wind frames step every WindStep, the ready frames loop every ReadyStep, the thrown
        /// frames are indexed by throw phase, and the caught frames step every CatchStep.
        /// </summary>
        public Sprite[] wind, ready, thrown, caught;
        /// <summary>
        /// These pose codes are passed to HandRig.Pose to choose the palm and finger sprites.
        /// </summary>
        private const string IdlePose = "3C2";
        private const string ReadyPose = "2C1";
        private const string ComingPose = "3C1";
        private const string CatchPose = "3C2";
        /// <summary>
        /// Indexed by wind frame, and clamped to the last entry when there are more wind sprites
        /// than codes.
        /// </summary>
        private static readonly string[] WindPose = { "3C1", "3A4", "3B3", "2C1" };
        private static readonly string[] ThrowPose = { "3B3", "3A2", "2D1", "1A2", "1C2" };
        /// <summary>
        /// These are the fractions of ReleaseTime at which each ThrowPose begins, so t = 0.5 falls
        /// in 0.42–0.62 and picks "2D1".
        /// </summary>
        private static readonly float[] ThrowFrom = { 0f, 0.2f, 0.42f, 0.62f, 0.82f };
        /// <summary>
        /// Offsets in the placing's local space: WindAt applies while primed, Coil is scaled by
        /// coil progress, ComingAt applies while the disc is incoming, and CatchKick is added once
        /// to the spring's velocity on a catch.
        /// </summary>
        private static readonly Vector3 WindAt = new(0.22f, -0.12f, 0f);
        private static readonly Vector3 Coil = new(0.035f, -0.02f, 0f);
        private static readonly Vector3 ComingAt = new(-0.04f, 0.05f, 0f);
        private static readonly Vector3 CatchKick = new(0.05f, -0.9f, 0f);
        private const float WindStep = 0.07f, ReadyStep = 0.11f, CatchStep = 0.07f;
        /// <summary>
        /// Degrees about z.
        /// </summary>
        private const float WindTurn = 14f, CoilTurn = 5f;
        private const float CoilTime = 0.8f;
        /// <summary>
        /// The last key's slope is scaled by this, so the arm leaves the path still moving, and
        /// that slope becomes DiscFollow's starting speed.
        /// </summary>
        private const float EndCarry = 0.7f;
        /// <summary>
        /// Seconds from StartShoot to Shoot, and the span that maps onto the path's t from 0 to 1.
        /// </summary>
        internal const float ReleaseTime = 0.2f;
        /// <summary>
        /// Reads the base class's private "primed" field; Pose reads it inside a try and falls back
        /// to false.
        /// </summary>
        private static readonly AccessTools.FieldRef<HandItem_Shoot, bool> Primed =
            AccessTools.FieldRefAccess<HandItem_Shoot, bool>("primed");
        /// <summary>
        /// Opaque bounds are cached per sprite and shared by every hand.
        /// </summary>
        private static readonly Dictionary<Sprite, Vector4> boxes = new();

        private bool found;
        private SpriteRenderer palm, fingers, slot;
        private Transform placing;
        private Vector3 basePos, baseScale, at, atVel;
        private Quaternion baseRot;
        /// <summary>
        /// A value of -1 marks not primed or not released; lastCaught starts high so the first
        /// frame gives no catch kick.
        /// </summary>
        private float turn, turnVel, primedSince = -1f, releasedAt = -1f, lastCaught = 99f;
        internal bool launched;
        private static Camera handCam;
        /// <summary>
        /// Each key holds the xyz offset plus the z turn in w; both arrays are rebuilt on every
        /// StartShoot.
        /// </summary>
        private readonly Vector4[] keys = new Vector4[5], slopes = new Vector4[5];
        private static readonly float[] KeyTime = { 0f, 0.2f, 0.45f, 0.7f, 1f };
        private static readonly Vector4[] KeyAt = {
            Vector4.zero,
            new(0.30f, -0.17f, 0f, 24f),
            new(0.06f, 0f, 0f, 4f),
            new(-0.14f, 0.12f, 0f, -10f),
            new(-0.24f, 0.17f, 0f, -18f),
        };

        /// Fill our hand's settings from the rebar's, with the recoil taken from the brick when
        /// there is one.
        internal static void Setup(DiscHand h, HandItem_Shoot rebar, HandItem_Shoot brick,
                                          GameObject projectile, float speed, bool log) {
            // Every list and event gets a fresh empty instance rather than the rebar's.
            h.anim = null;
            h.canUseWhileHanging = rebar.canUseWhileHanging;
            h.useSprintViewSway = true;
            h.useStats = new List<string>();
            h.interactionModules = new List<Item_InteractionModule>();
            h.itemCosmetics = new List<Cosmetic_Item>();
            h.simpleUseModules = new List<SimpleModule>();
            h.firstGrabFlag = "";
            h.firstGrabEvent = new UnityEngine.Events.UnityEvent();
            h.itemUseEvent = new UnityEngine.Events.UnityEvent();

            // Aiming, shot and inaccuracy behaviour come from the rebar.
            h.aimMask = rebar.aimMask;
            h.projectile = projectile;
            h.shootSpeed = speed;
            h.useSelfItemAsProjectileHitEffect = rebar.useSelfItemAsProjectileHitEffect;
            h.damageBuff = rebar.damageBuff;
            h.damageBuffMult = rebar.damageBuffMult;
            h.shootOnStopUse = rebar.shootOnStopUse;
            h.destroyItemAfterShoot = rebar.destroyItemAfterShoot;
            h.dropOnlyItemAfterShoot = rebar.dropOnlyItemAfterShoot;
            h.canUseUnderwater = rebar.canUseUnderwater;
            h.initialShotInaccuracy = rebar.initialShotInaccuracy;
            h.addedShotInaccuracy = rebar.addedShotInaccuracy;
            h.maxShotInaccuracyMagnitude = rebar.maxShotInaccuracyMagnitude;
            h.shotInaccuracyLoseRate = rebar.shotInaccuracyLoseRate;
            h.recoilJumpStat = rebar.recoilJumpStat ?? "";
            h.shootPunchFOV = rebar.shootPunchFOV;
            h.primeShake = rebar.primeShake;

            // The brick supplies recoil and shake when it exists; otherwise the rebar does.
            HandItem_Shoot A = brick != null ? brick : rebar;
            h.recoil = A.recoil;
            h.maxRecoilMagnitude = A.maxRecoilMagnitude;
            h.recoilBuff = A.recoilBuff ?? "";
            h.cameraRecoil = A.cameraRecoil;
            h.shootStartShake = A.shootStartShake;
            h.shootShake = A.shootShake;

            // Ammo, charge shots and reload are switched off, and the animation names are blanked.
            h.useAmmo = false;
            h.useChargeShot = false;
            h.allowTwoHandedReload = false;
            h.useCustomCrosshair = false;
            h.loadedAnimationState = false;
            h.chargeShots = new List<HandItem_Shoot.ChargeShot>();
            h.primeAnimationName = "";
            h.useAnimationTriggerName = "";
            h.chargeReloadAnimationName = "";
            h.ammoAnimationIntegerName = "";
            h.maxAmmoBuffMod = "";
            h.useEvent = new UnityEngine.Events.UnityEvent();
            h.reloadEvent = new UnityEngine.Events.UnityEvent();
            h.shootEvent = new UnityEngine.Events.UnityEvent();
            h.chargeReloadStartEvent = new UnityEngine.Events.UnityEvent();
            h.chargeReloadFinishEvent = new UnityEngine.Events.UnityEvent();
            h.chargeReloadStopEvent = new UnityEngine.Events.UnityEvent();
            h.clipHandler = null;
            h.tracerParticle = null;
            if (log) Plugin.Log.LogInfo($"[disc] our hand, the rebar's throw: on release " +
                                        $"{rebar.shootOnStopUse}, hanging {rebar.canUseWhileHanging}, " +
                                        $"destroy {rebar.destroyItemAfterShoot}, drop {rebar.dropOnlyItemAfterShoot}, " +
                                        $"self hit {rebar.useSelfItemAsProjectileHitEffect}");
        }

        // The shot itself runs once the arm has come through (ReleaseTime, in Update).
        public override void StartShoot(bool force = false) {
            if (this.used && !force) return;
            this.used = true;
            // Cleared here so Update can tell whether the upcoming Shoot launched anything.
            this.launched = false;
            this.releasedAt = Time.time;
            // the throw starts from wherever the disc was in the raise, not from a pose of its own
            for (int k = 0; k < keys.Length; k++)
                keys[k] = k == 0 ? new Vector4(at.x, at.y, at.z, turn) : KeyAt[k];
            // n = 4, the last key.
            int n = keys.Length - 1;
            // A zero slope at the first key makes the throw start from rest.
            slopes[0] = Vector4.zero;
            // The inner slopes are centred differences, so with at.x = 0.22 the x part of
            // slopes[1] is (0.06 − 0.22) / 0.45 ≈ −0.36.
            for (int k = 1; k < n; k++)
                slopes[k] = (keys[k + 1] - keys[k - 1]) / (KeyTime[k + 1] - KeyTime[k - 1]);
            // The end slope is a one-sided difference: for x, (−0.24 + 0.14) / 0.3 × 0.7 ≈ −0.23.
            slopes[n] = (keys[n] - keys[n - 1]) / (KeyTime[n] - KeyTime[n - 1]) * EndCarry;
            CL_CameraControl.Shake.Invoke(this.shootStartShake);
            this.useEvent?.Invoke();
        }

        public override void Update() {
            base.Update();
            // This does nothing until a release is pending and ReleaseTime has passed.
            if (this.releasedAt < 0f || Time.time - this.releasedAt < ReleaseTime) return;
            // Cleared before Shoot, so the shot fires only once even if Shoot throws.
            this.releasedAt = -1f;
            try { this.Shoot(); }
            catch (Exception e) { Plugin.Log.LogWarning($"[disc] shot: {e.Message}"); }
            // the throw is out: the arm follows through in DiscFollow.  If the throw never came,
            // the hand is reset.
            if (this.launched && this.item != null) {
                try {
                    // The slopes are per unit of normalized t, so dividing by ReleaseTime gives
                    // units per second: −0.23 / 0.2 ≈ −1.17 in x.
                    DiscFollow.Spawn(this, this.placing, this.palm, this.fingers,
                                     this.basePos, this.baseRot, this.baseScale,
                                     Path(1f), this.slopes[this.slopes.Length - 1] / ReleaseTime);
                } catch (Exception e) { Plugin.Log.LogWarning($"[disc] follow: {e.Message}"); }
                // The item leaves the inventory only once the follow-through is spawned; a throw
                // that never launched resets the hand instead.
                MinerInv.Discard(this.item);
            } else this.ResetUsedState();
        }

        public override void LateUpdate() {
            // Posing before the base LateUpdate lets the base code see the placing already moved
            // this frame.
            this.Pose();
            base.LateUpdate();
        }

        /// <summary>
        /// Runs once, lazily. It finds the palm and fingers by child name, including inactive
        /// children, and records the slot's parent transform as the rest pose that every offset is
        /// added to.
        /// </summary>
        private void Find() {
            this.found = true;
            this.slot = Torch.Slot(this.gameObject);
            foreach (SpriteRenderer sr in this.GetComponentsInChildren<SpriteRenderer>(true)) {
                if (sr.gameObject.name == "HNR_Palm") palm = sr;
                else if (sr.gameObject.name == "HNR_Fingers") fingers = sr;
            }
            this.placing = this.slot != null ? this.slot.transform.parent : null;
            if (this.placing != null) {
                this.basePos = this.placing.localPosition;
                this.baseRot = this.placing.localRotation;
                this.baseScale = this.placing.localScale;
            }
        }

        /// Where the arm is: hermite segments through the throw's keys.
        private Vector4 Path(float t) {
            // Picks a segment: t = 0.5 gives k = 2, because 0.5 > 0.45 but not > 0.7, so h = 0.25
            // and u = 0.2.
            int k = 0;
            while (k < KeyTime.Length - 2 && t > KeyTime[k + 1]) k++;
            float h = KeyTime[k + 1] - KeyTime[k];
            float u = Mathf.Clamp01((t - KeyTime[k]) / h);
            float u2 = u * u, u3 = u2 * u;
            // This is the cubic Hermite basis; the slopes are multiplied by h because they are per
            // unit of t.
            return keys[k] * (2 * u3 - 3 * u2 + 1) + slopes[k] * (h * (u3 - 2 * u2 + u))
                 + keys[k + 1] * (3 * u2 - 2 * u3) + slopes[k + 1] * (h * (u3 - u2));
        }

        private void Pose() {
            if (!this.found) this.Find();
            if (this.placing == null) return;
            float now = Time.time;
            // -1 stands for no hand in the MinerDisc lookups.
            int hand = this.Hand != null ? this.Hand.id : -1;
            bool primed = false;
            try { primed = Primed(this); } catch { }
            string pose; Sprite onSlot;
            Vector3 wantedAt = Vector3.zero;
            float wantedTurn = 0f, roll = 0f;
            // Stiffness and damping of the spring that moves the offset and turn toward their
            // targets.
            float shake = 70f, damper = 15f;
            // Set on path-driven frames so the spring is skipped and the path is followed exactly.
            bool kept = false;
            if (this.releasedAt >= 0f) {
                // the throw: follow the key path
                float t = Mathf.Clamp01((now - this.releasedAt) / ReleaseTime);
                int k = 0;
                while (k < ThrowFrom.Length - 1 && t >= ThrowFrom[k + 1]) k++;
                pose = ThrowPose[k];
                onSlot = this.thrown != null && this.thrown.Length > 0
                    ? this.thrown[Mathf.Min(k, this.thrown.Length - 1)] : this.idle;
                Vector4 p = Path(t);
                this.at = p;
                this.turn = p.w;
                // Zeroing the velocities lets the spring start from rest once the throw ends.
                this.atVel = Vector3.zero;
                this.turnVel = 0f;
                kept = true;
            } else if (primed && this.wind != null && this.wind.Length > 0
                    && this.ready != null && this.ready.Length > 0) {
                // Stamped on the first primed frame.
                if (this.primedSince < 0f) this.primedSince = now;
                float since = now - this.primedSince;
                // For example, 0.15 s into the wind gives f = 2.
                int f = (int)(since / WindStep);
                if (f < this.wind.Length) {
                    onSlot = this.wind[f];
                    pose = WindPose[Mathf.Min(f, WindPose.Length - 1)];
                } else {
                    // After the wind frames the ready frames loop; with four wind frames, since =
                    // 0.5 gives (0.5 − 0.28) / 0.11 → frame 2.
                    onSlot = this.ready[(int)((since - this.wind.Length * WindStep) / ReadyStep)
                                        % this.ready.Length];
                    pose = ReadyPose;
                    // the disc coils slowly in once it's at full draw
                    float coil = Mathf.SmoothStep(0f, 1f,
                                                  (since - this.wind.Length * WindStep) / CoilTime);
                    // Roll runs from 0.35 up to 1 and scales the jitter.
                    roll = 0.35f + 0.65f * coil;
                    wantedAt = Coil * coil;
                    wantedTurn = CoilTurn * coil;
                }
                // Added during both the wind and the ready phases.
                wantedAt += WindAt;
                wantedTurn += WindTurn;
            } else {
                this.primedSince = -1f;
                float caught = MinerDisc.SinceCaught(hand);
                // A drop in SinceCaught means a new catch; within ReleaseTime of it, the kick is
                // added once, because later frames see the value growing again.
                if (caught < this.lastCaught - 0.001f && caught < ReleaseTime) this.atVel += CatchKick;
                this.lastCaught = caught;
                if (MinerDisc.IsIncoming(hand)) {
                    pose = ComingPose;
                    onSlot = null;
                    wantedAt = ComingAt;
                } else if (this.caught != null && this.caught.Length > 0
                           && caught < this.caught.Length * CatchStep) {
                    pose = CatchPose;
                    onSlot = this.caught[Mathf.Clamp((int)(caught / CatchStep), 0,
                                                     this.caught.Length - 1)];
                } else {
                    pose = CatchPose;               // the relaxed idle frame
                    onSlot = this.idle;
                }
            }
            if (!kept) {
                // dt is capped at 0.05 and split into two half-steps; at 60 fps each step is about
                // 0.0083 s.
                float dt = Mathf.Min(Time.deltaTime, 0.05f) * 0.5f;  // two half-steps: stiffer stays stable
                for (int k = 0; k < 2; k++) {
                    // A damped spring: acceleration is shake × error minus damper × velocity.
                    this.atVel += ((wantedAt - this.at) * shake - this.atVel * damper) * dt;
                    this.at += this.atVel * dt;
                    this.turnVel += ((wantedTurn - this.turn) * shake - this.turnVel * damper) * dt;
                    this.turn += this.turnVel * dt;
                }
            }
            // Jitter appears only at full draw, where roll > 0. The centred Perlin noise, times
            // 0.016 × roll, gives about ±0.008 at roll 1.
            Vector3 jitter = roll > 0
                ? new Vector3(Mathf.PerlinNoise(now * 26f, 0.3f) - 0.5f,
                              Mathf.PerlinNoise(0.7f, now * 26f) - 0.5f, 0f) * (0.016f * roll)
                : Vector3.zero;
            this.placing.localPosition = this.basePos + this.at + jitter;
            this.placing.localRotation = this.baseRot * Quaternion.Euler(0f, 0f, this.turn);
            this.placing.localScale = this.baseScale;
            // Returns the palm and finger sprites for the pose code.
            var (pm, fm) = HandRig.Pose(pose);
            if (this.palm != null) this.palm.sprite = pm;
            if (this.fingers != null) this.fingers.sprite = fm;
            if (this.slot != null) this.slot.sprite = onSlot;
        }

        internal ENT_Player.Hand Hand => this.hand;

        /// Where the caught disc sits on this hand's view: the centre in viewport space, and its
        /// width in units of the view's height.  False when it's behind the camera or can't be
        /// found.
        internal bool CatchOnView(out Vector2 centre, out float width) {
            centre = default;
            width = 0f;
            if (!this.found) this.Find();
            // Only the first caught frame is measured.
            Sprite sp = this.caught != null && this.caught.Length > 0 ? this.caught[0] : null;
            if (this.slot == null || sp == null) return false;
            // The box holds the minimum x and y and the exclusive maximum x and y of the opaque
            // texture pixels.
            if (!boxes.TryGetValue(sp, out Vector4 box)) boxes[sp] = box = Opaque(sp);
            // An empty or failed scan gives a zero box, which is rejected here.
            if (box.z <= box.x) return false;
            Camera cam = HandCamera(this.slot.gameObject.layer);
            if (cam == null) return false;
            float ppu = sp.pixelsPerUnit;
            // Converts sprite pixel coordinates to world space through the pivot and pixels per
            // unit.
            Vector3 At(float x, float y) => this.slot.transform.TransformPoint(
                new Vector3((x - sp.pivot.x) / ppu, (y - sp.pivot.y) / ppu, 0f));
            // Measured along the box's horizontal midline.
            float y0 = (box.y + box.w) * 0.5f;
            Vector3 mid = cam.WorldToViewportPoint(At((box.x + box.z) * 0.5f, y0));
            // A point behind the camera has z ≤ 0.
            if (mid.z <= 0f) return false;
            Vector3 a = cam.WorldToViewportPoint(At(box.x, y0));
            Vector3 b = cam.WorldToViewportPoint(At(box.z, y0));
            centre = mid;
            // Multiplying by aspect turns a viewport width into units of view height: 0.1 at 16:9
            // becomes about 0.178.
            width = Mathf.Abs(b.x - a.x) * cam.aspect;
            return true;
        }

        /// <summary>
        /// Scans every pixel for alpha &gt; 0. It returns zero when none is found or the pixels
        /// can't be read.
        /// </summary>
        private static Vector4 Opaque(Sprite sp) {
            try {
                Texture2D tex = sp.texture;
                Color32[] px = tex.GetPixels32();
                int x0 = tex.width, y0 = tex.height, x1 = -1, y1 = -1;
                for (int y = 0; y < tex.height; y++) for (int x = 0; x < tex.width; x++)
                    if (px[y * tex.width + x].a > 0) {
                        x0 = Mathf.Min(x0, x); x1 = Mathf.Max(x1, x);
                        y0 = Mathf.Min(y0, y); y1 = Mathf.Max(y1, y);
                    }
                return x1 < 0 ? Vector4.zero : new Vector4(x0, y0, x1 + 1, y1 + 1);
            } catch { return Vector4.zero; }
        }

        /// The camera that draws this layer, the deepest of them, cached; else the main one.
        internal static Camera HandCamera(int layer) {
            // The cache is reused while it is active and still draws this layer.
            if (handCam != null && handCam.isActiveAndEnabled && (handCam.cullingMask & (1 << layer)) != 0)
                return handCam;
            handCam = null;
            // Deepest means the highest depth, which draws last.
            foreach (Camera c in Camera.allCameras) {
                if (c != null && c.isActiveAndEnabled && (c.cullingMask & (1 << layer)) != 0
                    && (handCam == null || c.depth > handCam.depth)) handCam = c;
            }
            return handCam != null ? handCam : Camera.main;
        }
    }

    /// The arm's follow-through after the shot: copies of the palm and fingers carry on along the
    /// throw, swapping poses, and are gone after a short while.
    [DefaultExecutionOrder(150)]
    public class DiscFollow : MonoBehaviour {
        /// <summary>
        /// Follow-through poses, each starting at the matching PoseFrom time in seconds.
        /// </summary>
        private static readonly string[] Poses = { "1C2", "1A3", "3B2", "3B1" };
        private static readonly float[] PoseFrom = { 0f, 0.07f, 0.15f, 0.23f };
        /// <summary>
        /// Lifetime of the follow-through in seconds.
        /// </summary>
        private const float Life = 0.36f;
        private const float KeepFreeHandDown = 0.16f;

        private Transform placing;
        private SpriteRenderer palm, fingers;
        private ENT_Player.Hand hand;
        private Vector3 basePos, baseScale;
        private Quaternion baseRot;
        private Vector4 from, speed;
        private float born;
        /// <summary>
        /// Slow is the decay rate of the carried speed, Fall a downward acceleration, and Roll the
        /// degrees reached at the end of Life.
        /// </summary>
        private const float Slow = 9f, Fall = -14f, Roll = -46f;
        /// <summary>
        /// Once set, the empty hand's offset is no longer touched.
        /// </summary>
        private bool letUp;

        internal static void Spawn(DiscHand dh, Transform placing, SpriteRenderer palm, SpriteRenderer fingers,
                                   Vector3 basePos, Quaternion baseRot, Vector3 baseScale,
                                   Vector4 from, Vector4 speed) {
            // Nothing is spawned without the hand, the placing or a palm.
            if (dh == null || placing == null || palm == null) return;
            Transform handT = dh.transform;
            // Matches the hand's parent, layer and local transform, so the copy starts where the
            // hand is.
            GameObject go = new("HNR_DiscFollow") { layer = dh.gameObject.layer };
            go.transform.SetParent(handT.parent, false);
            go.transform.localPosition = handT.localPosition;
            go.transform.localRotation = handT.localRotation;
            go.transform.localScale = handT.localScale;

            DiscFollow df = go.AddComponent<DiscFollow>();
            df.hand = dh.Hand;
            df.basePos = basePos;
            df.baseRot = baseRot;
            df.baseScale = baseScale;
            df.from = from;
            df.speed = speed;
            df.born = Time.time;

            GameObject root = new("Root_Placement") { layer = go.layer };
            root.transform.SetParent(go.transform, false);
            df.placing = root.transform;
            df.palm = Copy(palm, root.transform);
            if (fingers != null) df.fingers = Copy(fingers, df.palm.transform);
            // Placed at t = 0 at once, so the first rendered frame already shows the start pose.
            df.Place(0f);
        }

        /// <summary>
        /// Copies the local transform and the sprite rendering fields, but no children.
        /// </summary>
        private static SpriteRenderer Copy(SpriteRenderer sr, Transform parent) {
            GameObject go = new(sr.gameObject.name) { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = sr.transform.localPosition;
            go.transform.localRotation = sr.transform.localRotation;
            go.transform.localScale = sr.transform.localScale;
            SpriteRenderer r = go.AddComponent<SpriteRenderer>();
            r.sprite = sr.sprite;
            r.sortingOrder = sr.sortingOrder;
            r.color = sr.color;
            r.sharedMaterial = sr.sharedMaterial;
            return r;
        }

        /// A draining pull on from where the throw left off, with a fall and a roll that don't
        /// level off on the way out.
        private void Place(float t) {
            // This is the integral of e^(−Slow·t): at t = 0.1 it is (1 − e^−0.9) / 9 ≈ 0.066, and
            // travel never exceeds speed / 9.
            float damp = (1f - Mathf.Exp(-Slow * t)) / Slow;
            // Fall and roll grow with t²: at t = Life the drop is −14 × 0.1296 ≈ −1.81 and the
            // roll is −46°.
            Vector4 at = from + speed * damp + new Vector4(0f, Fall * t * t, 0f, Roll * (t / Life) * (t / Life));
            this.placing.localPosition = basePos + new Vector3(at.x, at.y, at.z);
            this.placing.localRotation = baseRot * Quaternion.Euler(0f, 0f, at.w);
            this.placing.localScale = baseScale;
            int k = 0;
            while (k < Poses.Length - 1 && t >= PoseFrom[k + 1]) k++;
            var (pm, fm) = HandRig.Pose(Poses[k]);
            palm.sprite = pm;
            if (fingers != null) fingers.sprite = fm;
        }

        private void LateUpdate() {
            float t = Time.time - this.born;
            Inventory.ItemHand inv = this.hand?.inventoryHand;
            if (!this.letUp) {
                // an empty hand is kept down for a moment
                if (inv is { currentItem: null } && inv.handModel != null)
                    inv.handModel.targetOffset = t < KeepFreeHandDown ? Vector3.down * 0.6f : Vector3.zero;
                // Let up when the time has passed or the hand holds an item again.
                this.letUp = t >= KeepFreeHandDown || inv is not { currentItem: null };
            }
            // It ends at Life or when the copies are gone, and releases a still-held offset first.
            if (t >= Life || this.placing == null || this.palm == null) {
                if (!this.letUp && inv is { currentItem: null } && inv.handModel != null)
                    inv.handModel.targetOffset = Vector3.zero;
                Destroy(this.gameObject);
                return;
            }
            this.Place(t);
            // Each hand cosmetic gets a SpriteSwap call on the follow-through object every frame.
            if (this.hand?.currentCosmetics != null) {
                foreach (Cosmetic_HandItem ch in this.hand.currentCosmetics)
                    if (ch != null) ch.SpriteSwap(this.gameObject, this.hand);
            }
        }
    }
}
