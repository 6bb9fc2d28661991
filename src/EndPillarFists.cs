/*
 * Turns the End Pillar player's bare hands into punching fists outside dungeons, in place of
 * climbing. Each frame, Tick moves two Fist records (left, then right) through Idle, Charging and
 * Swinging from the fire buttons, and resolves blows with a sphere cast in Blow. It then redraws
 * each hand sprite with frames loaded from PNG files, and flashes the hands briefly after
 * SetFighting. SetFighting switches the mode and starts a scripted intro where the fists meet
 * twice, or an outro when fighting stops with fists on screen. Holding both fists charged raises a
 * guard that spends stone on each blocked hit, and Harmony patches keep empty fists from gripping
 * or interacting while fighting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;

namespace HerobrineNotRemoved
{
    /// <summary>
    /// All state is static and shared by the per-frame code, the Harmony patches and the callers of
    /// SetFighting, Blocked and Blow, so one player is handled at a time.
    /// </summary>
    internal static class EndPillarFists
    {
        /// <summary>
        /// Hammer-in amounts for a fist striking a hammerable handhold in Blow, quick and charged;
        /// half of the player's addHammer buff is added, so a charged blow with a buff of 0.2 gives
        /// 0.25 + 0.1 = 0.35.
        /// </summary>
        private const float FistHammer = 0.12f;
        private const float FistHammerCharged = 0.25f;

        // While fighting, the hands punch instead of climbing.
        internal static bool Fighting;
        /// <summary>
        /// Created once by the Update postfix below; the null check there keeps it to a single
        /// object.
        /// </summary>
        private static EndPillarFistsDriver driver;
        // Set while a blow is being resolved.
        internal static bool Striking;
        /// <summary>
        /// Stamped by every SetFighting call; Flash measures its 0.2 s window from here. Starting
        /// at -9 puts that window well in the past when the game begins.
        /// </summary>
        internal static float FightSince = -9f;
        // The guard, and how long it stays broken.
        internal const float GuardBreak = 10f;
        /// <summary>
        /// Guarding requires at least this long since the guard went up; at zero the guard counts
        /// from the frame it is raised.
        /// </summary>
        internal const float GuardAfter = 0f;
        // Both fists must have been charging this long before they guard.
        internal const float GuardHold = 0.25f;
        /// <summary>
        /// At -99, GuardBrokenLeft is 10 - (now + 99), clamped to 0, so no break is pending at
        /// start; TickFists puts it back here when the player object changes.
        /// </summary>
        internal static float GuardBrokenAt = -99f;
        private static bool guarding;
        /// <summary>
        /// Time the guard went up; it drives the guard pose's ease-in in FrameOf.
        /// </summary>
        private static float guardSince;
        /// <summary>
        /// Separate from GuardBrokenAt and not reset on player change; FrameOf only uses it for the
        /// half-second shudder after a break.
        /// </summary>
        private static float brokeAt = -9f;
        /// <summary>
        /// Intro timeline in seconds from enterAt: the fists rise until 0.15, meet at 0.24 and
        /// again at 0.5, and the intro ends at 0.85.
        /// </summary>
        private const float RiseEnd = 0.15f;
        private const float BumpAt1 = 0.24f;
        private const float BumpAt2 = 0.5f;
        private const float IntroEnd = 0.85f;
        internal const float SwordSpeed = 1.6f;
        /// <summary>
        /// Length of the outro in seconds; Leave ends each fist's outro once this much time has
        /// passed since leaveAt.
        /// </summary>
        private const float OutroEnd = 0.36f;
        /// <summary>
        /// The stance flash stays fully white for 0.04 s, then fades out by 0.2 s. The same values
        /// also serve as the jolt length in the guard pose and as the shake size for a blocked hit
        /// from Herobrine.
        /// </summary>
        private const float FlashHold = 0.04f;
        private const float FlashFor = 0.2f;
        // The meeting of the fists when the fight starts, and the way out when it ends.
        private static float enterAt = -9f;
        private static float leaveAt = -9f;
        /// <summary>
        /// How many of the two intro bumps have played (0, 1 or 2), so each sound and shake fires
        /// once.
        /// </summary>
        private static int bumps;
        /// <summary>
        /// True while the outro runs after fighting stops; TickFists routes to Leave instead of
        /// Undraw while it is set.
        /// </summary>
        private static bool leaving;
        /// <summary>
        /// Set on the first Draw after nothing was drawn; the idle pose pops in over 0.25 s from
        /// it.
        /// </summary>
        private static float fightShownAt = -9f;
        private static Material flashMat;
        /// <summary>
        /// Makes the shader lookup happen once, so a missing shader is logged only one time.
        /// </summary>
        private static bool flashMatLooked;
        /// <summary>
        /// One flash renderer per hand index, created on demand and parented to that hand's sprite.
        /// </summary>
        private static readonly SpriteRenderer[] flashSr = new SpriteRenderer[2];
        /// <summary>
        /// Cached camera used to project the fist tips; HandCam checks it is still usable before
        /// reuse.
        /// </summary>
        private static Camera handCam;
        private static bool tipsRead;
        /// <summary>
        /// Pixel positions of the left and right fist tips in the bump_5 frame. An x below 0 marks
        /// "not read", and Tip then gives up, so Contact does nothing.
        /// </summary>
        private static Vector2 tipLeft = new Vector2(-1f, 0f);
        private static Vector2 tipRight = new Vector2(-1f, 0f);
        // The iron sword's melee settings drive the swings.
        private static HandItem_Melee sword;
        /// <summary>
        /// Looked up lazily; while the lookup yields null it is retried on every access.
        /// </summary>
        private static HandItem_Melee Sword
        {
            get
            {
                if (sword == null)
                    sword = MinerPickaxe.TierByMcId("iron_sword")?.obj?.itemData?.handItemAsset as HandItem_Melee;
                return sword;
            }
        }
        /// <summary>
        /// Sword speed divided by the player's fatigue scale; a scale of 2 gives 1.6 / 2 = 0.8.
        /// </summary>
        internal static float Speed
        {
            get { return SwordSpeed / MCEffects.FatigueScale(ENT_Player.playerObject, false); }
        }

        /// <summary>
        /// True only inside an active dungeon for an End Pillar body, the case On excludes.
        /// </summary>
        internal static bool DungeonFist(ENT_Player pl)
        {
            return Dungeon.Active && EndPillarBody.Is(pl);
        }

        internal static float FistDamage
        {
            // With an iron sword damage of 7 this returns 7; a missing entry or a damage of 0 or
            // less gives 6.
            get
            {
                // The iron sword's damage, or 6 without one.
                var iron = MinerPickaxe.TierByMcId("iron_sword");
                return iron != null && iron.mcDamage > 0f ? iron.mcDamage : 6f;
            }
        }

        internal const float GuardCost = 1f;
        /// <summary>
        /// True only while the guard flag is up, the fist mode applies to pl, the GuardAfter delay
        /// has passed and no break time is left.
        /// </summary>
        internal static bool Guarding(ENT_Player pl)
        {
            return guarding
                && On(pl)
                && Time.time - guardSince >= GuardAfter
                && GuardBrokenLeft <= 0f;
        }

        /// <summary>
        /// Last player object seen by TickFists; a change resets the fight, and Flash only draws
        /// for this player.
        /// </summary>
        private static ENT_Player lastPlayer;
        /// <summary>
        /// The fist mode applies only while fighting, with the mod on, for the local player's End
        /// Pillar body, alive and outside a dungeon.
        /// </summary>
        internal static bool On(ENT_Player pl)
        {
            return Fighting
                && ModToggle.On
                && pl != null
                && pl == ENT_Player.playerObject
                && EndPillarBody.Is(pl)
                && !pl.dead
                && !Dungeon.Active;
        }

        /// <summary>
        /// True when hand index h exists and holds no item while the fist mode is on.
        /// </summary>
        internal static bool FistOut(ENT_Player pl, int h)
        {
            return On(pl) && pl.hands != null && h < pl.hands.Length && pl.hands[h].GetHandItem() == null;
        }

        /// <summary>
        /// Indices outside 0 and 1 return false instead of throwing.
        /// </summary>
        internal static bool Charging(int h)
        {
            return h >= 0 && h < 2 && fists[h].state == State.Charging;
        }

        /// <summary>
        /// Switches between fighting and climbing. The intro plays only when fighting starts with
        /// both hands empty. The outro plays only when fighting stops with both hands empty and
        /// fists already drawn; in every other stopping case the fists are undrawn at once.
        /// </summary>
        internal static void SetFighting(bool on)
        {
            ENT_Player pl = ENT_Player.playerObject;
            // Read before anything changes, so intro and outro depend on the hands as they were at
            // the switch.
            bool bare = pl?.hands != null && pl.hands.Length >= 2
                && pl.hands[0] != null && pl.hands[1] != null
                && pl.hands[0].GetHandItem() == null && pl.hands[1].GetHandItem() == null;
            Fighting = on;
            FightSince = Time.time;
            if (on && pl?.hands != null)
            {
                // Any hand still holding a hold is dropped when fighting starts; exceptions from
                // the drop are ignored.
                foreach (var h in pl.hands)
                {
                    if (h != null && h.interactState == ENT_Player.InteractType.HOLD)
                    {
                        try { h.DropHand(true); }
                        catch { }
                    }
                }
            }
            bool outro = !on && bare && drawnAny;
            // Every fist restarts from Idle, so a charge or swing in progress is cut off by the
            // switch.
            foreach (var f in fists)
            {
                f.state = State.Idle;
                f.intro = on && bare;
                f.outro = outro;
            }
            // The guard is dropped on both start and stop.
            guarding = false;
            leaving = outro;
            if (on)
            {
                enterAt = Time.time;
                bumps = 0;
                // Loads 40 of the 86 frame files (43 frame names for each of two hands) right
                // away; the rest trickle in through TickFists.
                LoadSome(40);
            }
            else if (outro)
                leaveAt = Time.time;
            else
                Undraw();
            // Sound clips are requested on the first call only; later calls return at once.
            Load();
            if (on && bare)
                Play("attack_weak", 3, 0.3f, 0.6f);
            else if (on)
                Play("attack_knockback", 4, 0.45f, 0.6f);
            else if (pl != null)
                MinerPickaxe.PlayOneOf(MinerPickaxe.StoneHit, pl.transform.position, 0.45f, 0.75f);
            Plugin.Log.LogInfo("[endpillar] " + (on ? "fighting: no climbing" : "climbing again"));
        }

        /// <summary>
        /// Used by the interaction patches: an empty hand of the local player while the fist mode
        /// is on.
        /// </summary>
        private static bool EmptyFist(ENT_Player.Hand h)
        {
            return h != null && h.GetHandItem() == null && On(ENT_Player.playerObject);
        }

        // What a hit did to the guard: shake, sound, and stone paid for it.
        internal static void Blocked(ENT_Player pl, float mcDamage, bool herobrine)
        {
            joltAt = Time.time;
            Vector3 at = pl.transform.position;
            if (MCShield.Block.Length > 0)
                AudioManager.PlaySound(MCShield.Block[UnityEngine.Random.Range(0, MCShield.Block.Length)],
                    at, 0.9f, UnityEngine.Random.Range(0.7f, 0.85f), 0f, false, 1f, null, "");
            MinerPickaxe.PlayOneOf(MinerPickaxe.StoneHit, at, 0.6f, UnityEngine.Random.Range(0.75f, 0.9f));
            CL_CameraControl.Shake.Invoke(herobrine ? FlashHold : 0.02f);
            // With no stone left to pay with, the guard breaks for ten seconds.
            if (EndPillarBody.ChipStone(pl, 1f) <= 0.01f)
            {
                GuardBrokenAt = Time.time;
                brokeAt = Time.time;
                guarding = false;
                // Both fists drop to Idle so neither releases into a swing from the broken guard.
                foreach (var f in fists) f.state = State.Idle;
                MinerPickaxe.PlayBreak(at);
                CL_CameraControl.Shake.Invoke(0.05f);
                Plugin.Log.LogInfo("[endpillar] its guard broken: no stone left to pay with, ten seconds");
            }
        }

        /// <summary>
        /// Fist state and drawing run first, so the flash copies the sprite chosen for this frame.
        /// </summary>
        internal static void Tick()
        {
            TickFists();
            Flash(ENT_Player.playerObject);
        }

        // A short white flash over the bare hands when the fight starts.
        private static void Flash(ENT_Player pl)
        {
            // Seconds since the last SetFighting call; the flash shows only while this is between
            // 0 and FlashFor.
            float t = Time.time - FightSince;
            bool on = pl != null && pl == lastPlayer && EndPillarBody.Is(pl) && !pl.dead
                && ModToggle.On && !Dungeon.Active && pl.hands != null && pl.hands.Length >= 2
                && t >= 0f && t < FlashFor;
            for (int i = 0; i < 2; i++)
            {
                SpriteRenderer flash = flashSr[i];
                // Hands are cleared when the flash is off, so the branch below hides both
                // renderers.
                ENT_Player.Hand h = on ? pl.hands[i] : null;
                SpriteRenderer hand = h != null && h.GetHandItem() == null ? h.handSprite : null;
                // A hand holding an item, or whose sprite is missing, disabled or inactive, gets
                // no flash this frame.
                if (hand == null || hand.sprite == null || !hand.enabled || !hand.gameObject.activeInHierarchy)
                {
                    if (flash != null && flash.enabled)
                        flash.enabled = false;
                    continue;
                }
                if (flash == null)
                {
                    if (!flashMatLooked)
                    {
                        flashMatLooked = true;
                        Shader shader = Shader.Find("GUI/Text Shader");
                        if (shader != null)
                            flashMat = new Material(shader);
                        else
                            Plugin.Log.LogWarning("[endpillar] no GUI/Text Shader: no flash on the stance");
                    }
                    // Without the shader no flash is made for either hand; the method returns
                    // rather than continuing.
                    if (flashMat == null) return;
                    flash = flashSr[i] = new GameObject("EndPillarStanceFlash").AddComponent<SpriteRenderer>();
                    flash.sharedMaterial = flashMat;
                }
                Transform ft = flash.transform;
                // Reparenting happens only when the hand sprite's transform changes; the flash
                // then sits exactly on it and on its layer.
                if (ft.parent != hand.transform)
                {
                    ft.SetParent(hand.transform, false);
                    ft.localPosition = Vector3.zero;
                    ft.localRotation = Quaternion.identity;
                    ft.localScale = Vector3.one;
                    flash.gameObject.layer = hand.gameObject.layer;
                }
                flash.sprite = hand.sprite;
                flash.flipX = hand.flipX;
                flash.flipY = hand.flipY;
                flash.sortingLayerID = hand.sortingLayerID;
                // Sorted three orders above the hand so it draws over it.
                flash.sortingOrder = hand.sortingOrder + 3;
                // Full strength until FlashHold, then a linear fall over 0.16 s, squared for the
                // colour. At t = 0.12: (0.12 - 0.04) / 0.16 = 0.5, alpha 0.5, drawn at 0.25.
                float alpha = 1f - Mathf.Clamp01((t - FlashHold) / 0.16f);
                flash.color = new Color(1f, 1f, 1f, alpha * alpha);
                flash.enabled = true;
            }
        }

        /// <summary>
        /// Runs the per-hand state machines, the intro timing and the guard, then draws both fists
        /// and pulls them together during the intro. When the fist mode is off, it either plays the
        /// outro or restores the hands.
        /// </summary>
        private static void TickFists()
        {
            ENT_Player pl = ENT_Player.playerObject;
            // A new player object starts out not fighting and with no break or outro pending.
            if (pl != lastPlayer)
            {
                lastPlayer = pl;
                Fighting = false;
                GuardBrokenAt = -99f;
                leaving = false;
            }
            // Two frame files per frame while the body is the End Pillar, fighting or not, so all
            // 86 load within a short time.
            if (pl != null && EndPillarBody.Is(pl))
                LoadSome(2);
            // Fist mode is off here. The outro continues only while every other condition for the
            // mode still holds apart from Fighting; otherwise anything drawn is restored.
            if (pl == null || !On(pl) || pl.hands == null || pl.hands.Length < 2)
            {
                if (leaving && pl != null && !Fighting && EndPillarBody.Is(pl) && !pl.dead
                    && ModToggle.On && !Dungeon.Active && pl.hands != null && pl.hands.Length >= 2)
                {
                    guarding = false;
                    Leave(pl);
                    return;
                }
                leaving = false;
                if (drawnAny)
                    Undraw();
                guarding = false;
                return;
            }
            LoadSome(4);
            CL_GameManager gm = CL_GameManager.gMan;
            // Starts blocked, and stays so while the inventory or a menu is open, the game is
            // paused or input is locked. When none of those hold, input is blocked only while an
            // active computer reports canControl.
            bool blocked = true;
            if (!Inventory.IsShowingInventory() && !MinerInvUI.AnyOpen
                && (gm == null || (!gm.isPaused && !gm.lockPlayer && !gm.lockPlayerInput))
                && !pl.IsLocked())
                blocked = OS_Manager.activeComputer ? OS_Manager.activeComputer.canControl : false;
            HandItem_Melee swordItem = Sword;
            for (int i = 0; i < 2; i++)
            {
                ENT_Player.Hand h = pl.hands[i];
                Fist f = fists[i];
                bool empty = h.GetHandItem() == null;
                // A hand that has somehow taken a hold is made to let go every frame while
                // fighting.
                if (h.interactState == ENT_Player.InteractType.HOLD)
                {
                    try { h.DropHand(true); }
                    catch { }
                }
                // With input blocked or no sword data, a charge is cancelled, the queue cleared
                // and the state machine skipped for this hand this frame.
                if (blocked || swordItem == null)
                {
                    if (f.state == State.Charging)
                        f.state = State.Idle;
                    f.queued = false;
                    continue;
                }
                // down starts a charge or queues the next punch; held keeps a charge going, and
                // letting go releases the swing.
                InputManager.ButtonInput fire = InputManager.GetButton(h.fireButton);
                bool down = fire != null && fire.Down;
                bool held = fire != null && fire.Pressed;
                // A hand may punch only when it is empty, not interacting and not locked.
                bool free = empty && h.interactState == ENT_Player.InteractType.NONE && !h.lockHand && !h.IsLocked();
                // Pressing fire, taking an item or starting an interaction cuts the intro short
                // for both fists.
                if (f.intro && (down || !empty || h.interactState != ENT_Player.InteractType.NONE))
                    StopIntro();
                // During the hit freeze, frozen grows by the frame time, so the elapsed time e
                // below stands still. The deadline itself is kept in unscaled time.
                if (Time.unscaledTime < f.holdUntil)
                    f.frozen += Time.deltaTime;
                // Elapsed time in the current state, minus time spent frozen; the beats and charge
                // threshold are measured against it.
                float e = Time.time - f.since - f.frozen;
                switch (f.state)
                {
                    case State.Idle:
                        if (free && down)
                            Charge(f);
                        break;
                    // Losing the free hand cancels the charge. Releasing swings, strong only when
                    // charged past the sword's minimum charge time; releasing while guarding just
                    // drops the fist. Still holding past that time plays the ready sound once.
                    case State.Charging:
                        if (!free)
                            f.state = State.Idle;
                        else if (!held)
                        {
                            if (guarding)
                                f.state = State.Idle;
                            else
                                Swing(f, i, e > swordItem.minimumChargeAttackTime);
                        }
                        else if (!f.readyHeard && e > swordItem.minimumChargeAttackTime && !guarding)
                        {
                            f.readyHeard = true;
                            f.popSince = Time.time;
                            Play("attack_strong", 3, 0.3f, 0.55f);
                            MinerPickaxe.PlayOneOf(MinerPickaxe.StoneHit, pl.transform.position, 0.35f, 0.5f);
                        }
                        break;
                    case State.Swinging:
                        // The blow resolves once per swing at the beat's hit time. With the Quick
                        // beat, that is 0.035 s after the swing began.
                        if (!f.struck && e >= f.beat.hit)
                        {
                            f.struck = true;
                            Strike(pl, h, swordItem, f, i);
                            e = Time.time - f.since - f.frozen;
                        }
                        if (down)
                            f.queued = true;
                        // After the ready beat, a queued press starts a fresh charge, and if fire
                        // is already released it swings at once as a quick punch. Otherwise the
                        // fist returns to Idle at done; for Quick that is ready at 0.2 s and done
                        // at 0.36 s.
                        if (e >= f.beat.ready && f.queued && free && f.state == State.Swinging)
                        {
                            f.queued = false;
                            Charge(f);
                            if (!held)
                                Swing(f, i, false);
                        }
                        else if (e >= f.beat.done)
                            f.state = State.Idle;
                        break;
                }
            }
            // The intro runs only while both fists are in it: bumps at 0.24 s and 0.5 s, end at
            // 0.85 s. If one fist has left it, the other is stopped too.
            if (fists[0].intro && fists[1].intro)
            {
                float t = Time.time - enterAt;
                if (bumps == 0 && t >= BumpAt1)
                {
                    bumps = 1;
                    Bump(pl, false);
                }
                else if (bumps == 1 && t >= BumpAt2)
                {
                    bumps = 2;
                    Bump(pl, true);
                }
                if (t >= IntroEnd)
                    StopIntro();
            }
            else if (fists[0].intro || fists[1].intro)
                StopIntro();
            // The guard needs both fists charging for at least 0.25 s each, no break left, free
            // input and more than 0.01 stone. For example, fists charging for 0.3 s and 0.2 s give
            // a minimum of 0.2, so no guard yet.
            bool guard = fists[0].state == State.Charging && fists[1].state == State.Charging
                && GuardBrokenLeft <= 0f && !blocked && EndPillarBody.StonePoints(pl) > 0.01f
                && Mathf.Min(Time.time - fists[0].since - fists[0].frozen,
                    Time.time - fists[1].since - fists[1].frozen) >= GuardHold;
            // Raising the guard stamps guardSince for the pose ease-in and plays the knockback and
            // stone sounds.
            if (guard && !guarding)
            {
                guarding = true;
                guardSince = Time.time;
                Play("attack_knockback", 4, 0.35f, 0.65f);
                MinerPickaxe.PlayOneOf(MinerPickaxe.StoneHit, pl.transform.position, 0.5f, 0.6f);
            }
            else if (!guard && guarding)
            {
                guarding = false;
                if (fists[0].state == State.Charging)
                    fists[0].state = State.Idle;
                if (fists[1].state == State.Charging)
                    fists[1].state = State.Idle;
            }
            for (int i = 0; i < 2; i++)
                Draw(pl, pl.hands[i], fists[i], i);
            // Contact runs after Draw so its pull is added on top of the pose just set this frame.
            if (fists[0].intro && fists[1].intro)
                Contact(pl, Meeting(Time.time - enterAt));
        }

        /// <summary>
        /// Smoothstep on 0..1: 0.5 maps to 0.5 and 0.25 to 0.15625, with flat ends.
        /// </summary>
        private static float Smooth(float k)
        {
            return k * k * (3f - 2f * k);
        }

        // How far the fists have moved together during the intro, 0..1.
        private static float Meeting(float e)
        {
            if (e < RiseEnd)
                return 0f;
            if (e < BumpAt1)
            {
                float g = (e - RiseEnd) / (BumpAt1 - RiseEnd);
                return g * g;
            }
            const float apart = 0.117f;
            // The two spans fill the gap between the bumps: 0.24 + 0.04 + 0.117 + 0.103 = 0.5.
            const float together = 0.22f - apart;
            float d = e - BumpAt1;
            if (d < 0.04f)
                return 1f - 0.12f * Mathf.Sin(d / 0.04f * Mathf.PI);
            if (d < 0.04f + apart)
                return 1f - Smooth((d - 0.04f) / apart);
            if (e < BumpAt2)
            {
                float f = (d - 0.04f - apart) / together;
                return f * f * f;
            }
            d = e - BumpAt2;
            if (d < 0.05f)
                return 1f - 0.14f * Mathf.Sin(d / 0.05f * Mathf.PI);
            return 1f - BackWay(e);
        }

        /// <summary>
        /// 0 before 0.57 s, then smoothstep to 1 at 0.77 s; it shapes both the fists parting and
        /// the back frames.
        /// </summary>
        private static float BackWay(float e)
        {
            const float from = 0.57f;
            const float to = 0.77f;
            return Smooth(Mathf.Clamp01((e - from) / (to - from)));
        }

        // Pulls both fists toward the point on screen between their tips.
        private static void Contact(ENT_Player pl, float k)
        {
            if (k <= 0f) return;
            Fist left = fists[0];
            Fist right = fists[1];
            if (left.drawn == null || right.drawn == null || left.shown == null || right.shown == null)
                return;
            if (!Tip(left, 0, out Vector3 leftTip) || !Tip(right, 1, out Vector3 rightTip))
                return;
            Camera cam = HandCam(left.drawn.gameObject.layer);
            if (cam == null) return;
            Vector3 ls = cam.WorldToScreenPoint(leftTip);
            Vector3 rs = cam.WorldToScreenPoint(rightTip);
            if (ls.z <= 0f || rs.z <= 0f) return;
            Vector2 mid = (new Vector2(ls.x, ls.y) + new Vector2(rs.x, rs.y)) * 0.5f;
            Push(left, cam.ScreenToWorldPoint(new Vector3(mid.x, mid.y, ls.z)) - leftTip, k);
            Push(right, cam.ScreenToWorldPoint(new Vector3(mid.x, mid.y, rs.z)) - rightTip, k);
        }

        /// <summary>
        /// The part of the move along the fist's forward axis is removed, so the fist only slides
        /// within its sprite plane. The rest is turned into the parent's local space before being
        /// added.
        /// </summary>
        private static void Push(Fist f, Vector3 world, float k)
        {
            Transform t = f.drawn;
            Vector3 fwd = t.forward;
            world -= Vector3.Dot(world, fwd) * fwd;
            Vector3 local = t.parent != null ? t.parent.InverseTransformVector(world) : world;
            t.localPosition += local * k;
        }

        /// <summary>
        /// Tip pixels are measured from the top-left of the bump_5 frame, hence the height minus y,
        /// and turned into local units around the sprite pivot. For a tip at (40, 10), pivot (32,
        /// 48), height 64 and 100 pixels per unit, that gives (0.08, 0.06). The point is placed
        /// with the fist's rest pose, not the animated one.
        /// </summary>
        private static bool Tip(Fist f, int hand, out Vector3 world)
        {
            world = Vector3.zero;
            ReadTips();
            Vector2 tip = hand == 0 ? tipLeft : tipRight;
            Sprite s = tip.x >= 0f ? Frame(hand, "bump_5", f.original) : null;
            if (s == null) return false;
            float ppu = s.pixelsPerUnit;
            Vector3 local = new Vector3((tip.x - s.pivot.x) / ppu, (s.texture.height - tip.y - s.pivot.y) / ppu, 0f);
            SpriteRenderer sr = f.drawn.GetComponent<SpriteRenderer>();
            if (sr != null && sr.flipX)
                local.x = -local.x;
            Vector3 p = f.basePos + f.baseRot * Vector3.Scale(f.baseScale, local);
            world = f.drawn.parent != null ? f.drawn.parent.TransformPoint(p) : p;
            return true;
        }

        /// <summary>
        /// Reads tips.txt once, lines of the form "left x y" or "right x y" with invariant-culture
        /// numbers. Lines with fewer than three parts are skipped; a missing file or a bad number
        /// logs a warning and stops the reading.
        /// </summary>
        private static void ReadTips()
        {
            if (tipsRead) return;
            tipsRead = true;
            try
            {
                foreach (string line in File.ReadAllLines(Path.Combine(FramesDir, "tips.txt")))
                {
                    string[] parts = line.Split(' ');
                    if (parts.Length < 3) continue;
                    Vector2 v = new Vector2(float.Parse(parts[1], CultureInfo.InvariantCulture),
                        float.Parse(parts[2], CultureInfo.InvariantCulture));
                    if (parts[0] == "left")
                        tipLeft = v;
                    else if (parts[0] == "right")
                        tipRight = v;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[endpillar] tips: " + e.Message);
            }
        }

        /// <summary>
        /// Reuses the cached camera while it is active and renders the hand's layer. Otherwise it
        /// picks the deepest active camera that does, falling back to Camera.main.
        /// </summary>
        private static Camera HandCam(int layer)
        {
            if (handCam != null && handCam.isActiveAndEnabled && (handCam.cullingMask & 1 << layer) != 0)
                return handCam;
            handCam = null;
            foreach (Camera c in Camera.allCameras)
            {
                if (c != null && c.isActiveAndEnabled && (c.cullingMask & 1 << layer) != 0
                    && (handCam == null || c.depth > handCam.depth))
                    handCam = c;
            }
            return handCam != null ? handCam : Camera.main;
        }

        private static void StopIntro()
        {
            fists[0].intro = false;
            fists[1].intro = false;
        }

        /// <summary>
        /// The second bump is louder, lower-pitched and shakes twice as hard as the first.
        /// </summary>
        private static void Bump(ENT_Player pl, bool second)
        {
            MinerPickaxe.PlayOneOf(MinerPickaxe.StoneHit, pl.transform.position,
                second ? 0.7f : 0.55f, second ? 0.62f : 0.74f);
            Play("attack_knockback", 4, second ? 0.4f : 0.28f, second ? 0.55f : 0.68f);
            CL_CameraControl.Shake.Invoke(second ? 0.014f : 0.007f);
        }

        // The way out when the fight ends; a touch or the fire button ends it at once.
        private static void Leave(ENT_Player pl)
        {
            float time = Time.time - leaveAt;
            bool anyOutro = false;
            for (int i = 0; i < 2; i++)
            {
                ENT_Player.Hand h = pl.hands[i];
                Fist f = fists[i];
                if (!f.outro || h == null) continue;
                InputManager.ButtonInput fire = InputManager.GetButton(h.fireButton);
                if (time >= OutroEnd || h.GetHandItem() != null || h.interactState != ENT_Player.InteractType.NONE
                    || (fire != null && fire.Down))
                {
                    f.outro = false;
                    Rest(f);
                }
                else
                {
                    anyOutro = true;
                    Draw(pl, h, f, i);
                }
            }
            if (!anyOutro)
            {
                leaving = false;
                Undraw();
            }
        }

        /// <summary>
        /// Restarts the state clock; the freeze time and freeze deadline are cleared with it.
        /// </summary>
        private static void Begin(Fist f, State s)
        {
            f.state = s;
            f.since = Time.time;
            f.frozen = 0f;
            f.holdUntil = 0f;
        }

        // A new kind of punch each time, never the same one twice in a row.
        private static void Charge(Fist f)
        {
            int kind = UnityEngine.Random.Range(0, KindName.Length - (f.kind >= 0 ? 1 : 0));
            if (f.kind >= 0 && kind >= f.kind)
                kind++;
            f.kind = kind;
            f.readyHeard = false;
            Begin(f, State.Charging);
        }

        /// <summary>
        /// Takes the fatigue factor for this side, clears the per-swing flags, picks the beat and
        /// starts the swing clock. A charged swing plays a heavier sound, turns the view further
        /// and shakes the camera.
        /// </summary>
        private static void Swing(Fist f, int hand, bool strong)
        {
            f.factor = CombatFatigue.FistSwing(hand);
            f.charged = strong;
            f.struck = false;
            f.queued = false;
            f.landed = false;
            f.wall = false;
            f.beat = strong ? Heavy : Quick;
            Begin(f, State.Swinging);
            Play(strong ? "attack_strong" : "attack_weak", 3, strong ? 0.55f : 0.4f,
                strong ? 0.7f : UnityEngine.Random.Range(0.85f, 1f));
            Kick(f.kind, hand, strong ? 0.6f : 0.3f);
            if (strong)
                CL_CameraControl.Shake.Invoke(0.012f);
        }

        // A small turn of the view in the direction of the punch.
        private static void Kick(int kind, int hand, float k)
        {
            ENT_Player pl = ENT_Player.playerObject;
            if (pl == null) return;
            float side = hand == 0 ? 1f : -1f;
            Vector3 v;
            switch (kind)
            {
                case 2:
                    v = Vector3.right * -12f + Vector3.up * side * 3f;
                    break;
                case 1:
                    v = Vector3.up * side * 14f + Vector3.right * 2f;
                    break;
                default:
                    v = Vector3.right * -4f + Vector3.up * side * 5f;
                    break;
            }
            try
            {
                pl.AddRotationVelocity(v * k);
            }
            catch { }
        }

        /// <summary>
        /// Marks the landing; a blow that did no damage counts as a wall hit, which skips the
        /// follow-through frame. It also starts the hit freeze for the beat's hold time, 0.055 s
        /// for Quick and 0.095 s for Heavy.
        /// </summary>
        private static void Landed(Fist f, int hand, Vector3 at, bool flesh)
        {
            f.landed = true;
            f.wall = !flesh;
            f.landedAt = Time.time;
            f.holdUntil = Time.unscaledTime + f.beat.hold;
            CL_CameraControl.Shake.Invoke(f.charged ? 0.035f : 0.018f);
            Kick(f.kind, hand, f.charged ? 1.1f : 0.55f);
            if (f.charged)
                Play("attack_knockback", 4, 0.45f, 0.7f);
        }

        /// <summary>
        /// Fist blows can hammer in handholds, and a landing feeds back into Landed for this fist.
        /// </summary>
        private static void Strike(ENT_Player pl, ENT_Player.Hand h, HandItem_Melee m, Fist f, int hand)
        {
            Blow(pl, h, m, f.charged, f.factor, "the End Pillar's fist", true,
                (at, flesh) => Landed(f, hand, at, flesh));
        }

        // The frame to show for a fist right now, with its offset, turn and scale.
        private static string FrameOf(ENT_Player pl, Fist f, out Vector3 off, out float rot, out float scale)
        {
            off = Vector3.zero;
            rot = 0f;
            scale = 1f;
            float now = Time.time;
            float e = now - f.since - f.frozen;
            if (f.intro)
            {
                float introT = now - enterAt;
                // The rise maps smoothstep onto rise_0..rise_4; at 0.075 s, Smooth(0.5) × 4 = 2
                // gives rise_2.
                if (introT < RiseEnd)
                    return "rise_" + Mathf.RoundToInt(Smooth(introT / RiseEnd) * 4f);
                // Time since the latest bump, or -1 before the first; for 0.08 s after each bump
                // the fist swells up to 4%, or 6% after the second.
                float bumpT = introT >= BumpAt2 ? introT - BumpAt2 : introT >= BumpAt1 ? introT - BumpAt1 : -1f;
                if (bumpT >= 0f && bumpT < 0.08f)
                    scale = 1f + 0.04f * (1f - bumpT / 0.08f) * (introT >= BumpAt2 ? 1.5f : 1f);
                if (introT < 0.57f)
                {
                    // Until 0.57 s the frame follows Meeting: 0 shows rise_4 and higher values
                    // bump_1..bump_5.
                    int m = Mathf.RoundToInt(Meeting(introT) * 5f);
                    return m > 0 ? "bump_" + m : "rise_4";
                }
                float back = BackWay(introT);
                if (back < 1f)
                {
                    // The parting maps BackWay onto bump_5, back_1..back_5 and ready; from 0.77 s
                    // a small swell settles over the last 0.08 s.
                    int n = Mathf.RoundToInt(back * 6f);
                    if (n <= 0) return "bump_5";
                    return n < 6 ? "back_" + n : "ready";
                }
                float settle = Mathf.Clamp01((introT - 0.77f) / 0.08f);
                scale *= 1f + 0.03f * Mathf.Sin(settle * Mathf.PI);
                return "ready";
            }
            if (f.outro)
            {
                // The outro steps through ready, ex_1..ex_5 and rise_0 as the smoothed progress
                // goes from 0 to 1.
                int o = Mathf.RoundToInt(Smooth(Mathf.Clamp01((now - leaveAt) / OutroEnd)) * 6f);
                if (o <= 0) return "ready";
                return o < 6 ? "ex_" + o : "rise_0";
            }
            // Guarding: the fists come inward to the guard pose and stay there.
            if (guarding && f.state == State.Charging)
            {
                // The guard pose eases in over 0.14 s, growing from 90% scale while moving up and
                // inward, with a slow bob on top.
                float g = MinerPickaxe.EaseOutBack(Mathf.Clamp01((now - guardSince) / 0.14f));
                scale = 0.9f + 0.1f * g;
                off = new Vector3(0.03f * (1f - g), -0.06f * (1f - g) + Mathf.Sin(now * 3f) * 0.004f, 0f);
                // A hit jolts the stance for an instant on top.
                float joltT = now - joltAt;
                if (joltT < FlashFor)
                {
                    float s = Mathf.Sin(joltT / FlashFor * Mathf.PI) * (1f - joltT / FlashFor * 0.4f);
                    off += new Vector3(0.015f, -0.03f, 0f) * s;
                    scale += 0.06f * s;
                }
                return "guard";
            }
            // For 0.5 s after a break, a fist that is not swinging shakes every two frames with
            // fading strength. It shows upper_c3 for the first 0.3 s, then upper_c1.
            if (now - brokeAt < 0.5f && f.state != State.Swinging)
            {
                // Broken: a short shudder of the fists.
                float b = 1f - (now - brokeAt) / 0.5f;
                off = new Vector3((Time.frameCount / 2 % 2 == 0 ? 1f : -1f) * 0.01f * b, -0.04f * b, 0f);
                return now - brokeAt < 0.3f ? "upper_c3" : "upper_c1";
            }
            string k = f.kind >= 0 ? KindName[f.kind] : "jab";
            switch (f.state)
            {
                case State.Charging:
                {
                    HandItem_Melee swordHand = Sword;
                    float c = swordHand != null ? swordHand.minimumChargeAttackTime : 0.5f;
                    // Charge progress against the sword's minimum charge time, 0.5 s without a
                    // sword. The divisor is kept at least 0.1 so it never divides by zero.
                    float amt = Mathf.Clamp01(e / Mathf.Max(0.1f, c));
                    off = new Vector3(0.01f, -0.015f, 0f) * MinerPickaxe.EaseOutCubic(amt);
                    scale = 1f + 0.03f * amt;
                    // Fully charged: the fists tremble, and pop once when ready.
                    if (e > c)
                    {
                        // Past the threshold the tremble grows over 1.2 s. The pop is a 0.18 s
                        // swell starting at the ready sound.
                        float charge = Mathf.Min(1f, (e - c) / 1.2f);
                        int fr = Time.frameCount / 2;
                        off += new Vector3((fr % 2 == 0 ? 1f : -1f) * (0.003f + 0.005f * charge),
                            (fr % 3 - 1) * 0.003f * (1f + charge), 0f);
                        rot += (fr % 2 == 0 ? 1f : -1f) * (0.4f + 0.9f * charge);
                        float popT = now - f.popSince;
                        if (popT < 0.18f)
                            scale *= 1f + 0.08f * Mathf.Sin(popT / 0.18f * Mathf.PI);
                        return k + "_c3";
                    }
                    // c1 covers the first 0.1 s of a charge, c2 the rest until the threshold.
                    return e < 0.1f ? k + "_c1" : k + "_c2";
                }
                case State.Swinging:
                {
                    Beat b = f.beat;
                    // The hold freeze: the fists stop for a breath at the strike.
                    if (Time.unscaledTime < f.holdUntil)
                    {
                        off = new Vector3((Time.frameCount % 2 == 0 ? 1f : -1f) * 0.006f, 0f, 0f);
                        scale = 1.06f;
                        return k + "_s2";
                    }
                    // The swing frames follow the beats: s1 before hit, s2 until impact while
                    // shrinking from the swell, f1 until follow (skipped after a wall hit) and r1
                    // until back. The swing then settles into ready until done.
                    if (e < b.hit)
                        return k + "_s1";
                    if (e < b.impact)
                    {
                        float impactT = (e - b.hit) / (b.impact - b.hit);
                        scale = 1f + (f.charged ? 0.1f : 0.06f) * (1f - impactT);
                        return k + "_s2";
                    }
                    if (e < b.follow && !f.wall)
                        return k + "_f1";
                    if (e < b.back)
                        return k + "_r1";
                    float t = Mathf.Clamp01((e - b.back) / Mathf.Max(0.01f, b.done - b.back));
                    scale = 1f + 0.05f * Mathf.Sin(t * Mathf.PI);
                    off = new Vector3(0f, -0.02f * (1f - MinerPickaxe.EaseOutBack(t)), 0f);
                    return "ready";
                }
                default:
                {
                    // A different phase per fist keeps the two idle bobs apart.
                    float seed = ReferenceEquals(f, fists[0]) ? 0f : 1.7f;
                    // The ready pose never sits dead still, out of phase on the two fists.
                    off = new Vector3(0f, Mathf.Sin(now * 2.2f + seed) * 0.005f, 0f);
                    float shown = now - fightShownAt;
                    if (shown < 0.25f)
                    {
                        float g = MinerPickaxe.EaseOutBack(shown / 0.25f);
                        scale = 0.85f + 0.15f * g;
                        off += new Vector3(0.02f, -0.08f, 0f) * (1f - g);
                    }
                    return "ready";
                }
            }
        }

        /// <summary>
        /// Applies the frame for one hand. It keeps the hand's own sprite, flip and transform so
        /// they can be restored, and mirrors the offsets and turn for the left hand.
        /// </summary>
        private static void Draw(ENT_Player pl, ENT_Player.Hand h, Fist f, int hand)
        {
            SpriteRenderer sr = h.handSprite;
            if (sr == null) return;
            // A new hand sprite transform restores the old one first and records the new rest
            // pose.
            if (f.drawn != sr.transform)
            {
                Rest(f);
                f.drawn = sr.transform;
                f.basePos = f.drawn.localPosition;
                f.baseRot = f.drawn.localRotation;
                f.baseScale = f.drawn.localScale;
                f.shown = null;
            }
            if (!drawnAny)
                fightShownAt = Time.time;
            drawnAny = true;
            // A hand holding an item is shown as the game draws it.
            if (h.GetHandItem() != null)
            {
                Rest(f, sr);
                return;
            }
            // If the renderer shows something other than the last frame set here, the game changed
            // the sprite, so that becomes the sprite to restore.
            if (sr.sprite != f.shown)
                f.original = sr.sprite;
            string frame = FrameOf(pl, f, out Vector3 off, out float rot, out float scale);
            Sprite s = Frame(hand, frame, f.original);
            if (s != null)
            {
                sr.sprite = s;
                f.shown = s;
                // The hand's flip is recorded once and the frames are drawn with the opposite
                // flip.
                if (!f.flipped)
                {
                    f.flip0 = sr.flipX;
                    f.flipped = true;
                }
                sr.flipX = !f.flip0;
            }
            else
            {
                // Without a frame for this name, the hand falls back to its own sprite and flip.
                if (f.shown != null && sr.sprite == f.shown && f.original != null)
                    sr.sprite = f.original;
                f.shown = null;
                if (f.flipped)
                {
                    sr.flipX = f.flip0;
                    f.flipped = false;
                }
            }
            if (hand == 0)
            {
                off.x = -off.x;
                rot = -rot;
            }
            f.drawn.localPosition = f.basePos + off;
            f.drawn.localRotation = f.baseRot * Quaternion.Euler(0f, 0f, rot);
            f.drawn.localScale = f.baseScale * scale;
        }

        /// <summary>
        /// Restores the rest pose. The hand's own sprite is put back only if this code's frame is
        /// still showing, so a sprite the game set meanwhile is left alone.
        /// </summary>
        private static void Rest(Fist f, SpriteRenderer sr = null)
        {
            if (f.drawn == null) return;
            f.drawn.localPosition = f.basePos;
            f.drawn.localRotation = f.baseRot;
            f.drawn.localScale = f.baseScale;
            if (sr == null)
                sr = f.drawn.GetComponent<SpriteRenderer>();
            if (sr != null && f.shown != null && sr.sprite == f.shown && f.original != null)
                sr.sprite = f.original;
            if (sr != null && f.flipped)
                sr.flipX = f.flip0;
            f.flipped = false;
            f.shown = null;
        }

        /// <summary>
        /// Forgets the drawn transforms so the next Draw records a fresh rest pose, and ends any
        /// intro or outro.
        /// </summary>
        private static void Undraw()
        {
            foreach (var f in fists)
            {
                Rest(f);
                f.drawn = null;
                f.state = State.Idle;
                f.intro = false;
                f.outro = false;
            }
            drawnAny = false;
        }

        /// <summary>
        /// Indices match Kick: 0 is the jab (the default case), 1 the hook, 2 the uppercut.
        /// </summary>
        private static readonly string[] KindName = { "jab", "hook", "upper" };
        // The beats of a quick and a charged punch, in seconds.
        private static readonly Beat Quick = new Beat
        {
            hit = 0.035f, impact = 0.1f, follow = 0.17f, back = 0.26f, done = 0.36f,
            ready = 0.2f, hold = 0.055f,
        };
        private static readonly Beat Heavy = new Beat
        {
            hit = 0.05f, impact = 0.15f, follow = 0.27f, back = 0.4f, done = 0.54f,
            ready = 0.32f, hold = 0.095f,
        };

        private struct Beat
        {
            public float hit, impact, follow, back, done, ready, hold;
        }

        private enum State { Idle, Charging, Swinging }

        /// <summary>
        /// Per-hand record: animation state and clock, swing flags, flip bookkeeping, and the
        /// transform and sprites needed to restore the hand.
        /// </summary>
        private sealed class Fist
        {
            public State state;
            public float since, frozen, holdUntil;
            public bool charged, struck, queued, readyHeard, landed, wall;
            public bool flipped, flip0;
            public bool intro, outro;
            public float popSince = -9f;
            public float landedAt = -9f;
            public int kind = -1;
            public Transform drawn;
            public Sprite shown, original;
            public Vector3 basePos, baseScale;
            public Quaternion baseRot;
            public Beat beat;
            // The swing's power factor from fatigue on the fist's side.
            public float factor = 1f;
        }

        /// <summary>
        /// Seconds of break left. A guard broken at 100 s reads 6 at 104 s and 0 from 110 s on.
        /// </summary>
        internal static float GuardBrokenLeft
        {
            get { return Mathf.Max(0f, GuardBreak - (Time.time - GuardBrokenAt)); }
        }

        /// <summary>
        /// Time of the last blocked hit; the guard pose jolts for FlashFor after it.
        /// </summary>
        private static float joltAt = -9f;
        // The fist frames, one file per hand and frame name.
        private static readonly string[] Frames =
        {
            "ready", "rise_0", "rise_1", "rise_2", "rise_3", "rise_4", "bump_1", "bump_2", "bump_3",
            "bump_4", "bump_5", "back_1", "back_2", "back_3", "back_4", "back_5",
            "ex_1", "ex_2", "ex_3", "ex_4", "ex_5",
            "guard",
            "jab_c1", "jab_c2", "jab_c3", "jab_s1", "jab_s2", "jab_f1", "jab_r1",
            "hook_c1", "hook_c2", "hook_c3", "hook_s1", "hook_s2", "hook_f1", "hook_r1",
            "upper_c1", "upper_c2", "upper_c3", "upper_s1", "upper_s2", "upper_f1", "upper_r1",
        };
        /// <summary>
        /// Textures keyed as "left_" or "right_" plus the frame name; sprites are built from them
        /// on first use.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> frameTex = new Dictionary<string, Texture2D>();
        private static readonly Dictionary<string, Sprite> frameSprite = new Dictionary<string, Sprite>();
        private static string FramesDir
        {
            get { return Path.Combine(Plugin.AssetDir, "miner", "endpillar_fists"); }
        }
        /// <summary>
        /// Position in the load order: even values load the right hand's frame and odd values the
        /// left's, so 5 loads left_rise_1. Missing files are skipped and not tried again.
        /// </summary>
        private static int loadedUpTo;
        /// <summary>
        /// Keeps Load from starting the clip coroutines more than once.
        /// </summary>
        private static bool loading;
        private static void LoadSome(int n)
        {
            while (n > 0 && loadedUpTo < Frames.Length * 2)
            {
                string key = (loadedUpTo % 2 == 0 ? "right_" : "left_") + Frames[loadedUpTo / 2];
                string path = Path.Combine(FramesDir, key + ".png");
                if (File.Exists(path)) frameTex[key] = MinerPickaxe.Load(path);
                n--;
                loadedUpTo++;
            }
        }
        /// <summary>
        /// Builds and caches a sprite for a hand and frame. The pivot comes from the hand sprite
        /// named HND_B2B2 when known, otherwise from the hand's own sprite. A missing texture
        /// returns null without caching, so a later load can still fill it in.
        /// </summary>
        private static Sprite Frame(int hand, string frame, Sprite fallbackPose)
        {
            string key = (hand == 0 ? "left_" : "right_") + frame;
            if (frameSprite.TryGetValue(key, out Sprite s)) return s;
            if (!frameTex.TryGetValue(key, out Texture2D tex) || tex == null) return null;
            Sprite pose = MCShield.HandSprites.TryGetValue("HND_B2B2", out Sprite p)
                ? p
                : fallbackPose;
            if (pose == null) return null;
            // The hand's own pivot, moved with the frame's larger box.
            float growth = (tex.width - pose.rect.width) * 0.5f;
            Vector2 pivot = new Vector2((pose.pivot.x + growth) / tex.width,
                (pose.pivot.y + growth) / tex.height);
            s = MinerPickaxe.MakeSprite(tex, pivot, pose.pixelsPerUnit, "EPF_" + key);
            frameSprite[key] = s;
            return s;
        }
        private static bool drawnAny;
        private static readonly Fist[] fists = { new Fist(), new Fist() }; // LEFT, then RIGHT
        /// <summary>
        /// Starts one loading coroutine for each existing file among four sound names with variants
        /// 1 to 4; files that are absent are never asked for again.
        /// </summary>
        private static void Load()
        {
            if (loading || Plugin.Instance == null) return;
            loading = true;
            string dir = Path.Combine(EndPortalFX.Dir, "mobs");
            foreach (string v in new[] { "attack_strong", "attack_weak", "attack_crit", "attack_knockback" })
                for (int i = 1; i <= 4; i++)
                {
                    string path = Path.Combine(dir, v + i + ".ogg");
                    if (File.Exists(path)) Plugin.Instance.StartCoroutine(LoadClip(path));
                }
        }
        private static readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();
        /// <summary>
        /// Stores the loaded clip under its file name without extension, for example attack_weak2;
        /// failed requests store nothing.
        /// </summary>
        private static IEnumerator LoadClip(string path)
        {
            using (var req = UnityWebRequestMultimedia.GetAudioClip("file://" + path, AudioType.OGGVORBIS))
            {
                yield return req.SendWebRequest();
                if (req.result == UnityWebRequest.Result.Success)
                    clips[Path.GetFileNameWithoutExtension(path)] = HnrClip.Named(req);
            }
        }
        /// <summary>
        /// Plays a random variant between 1 and variants, falling back to variant 1, and stays
        /// silent while neither has loaded.
        /// </summary>
        internal static void Play(string name, int variants, float vol, float pitch)
        {
            Load();
            ENT_Player pl = ENT_Player.playerObject;
            if (pl == null) return;
            if (!clips.TryGetValue(name + UnityEngine.Random.Range(1, variants + 1), out AudioClip clip)
                && !clips.TryGetValue(name + "1", out clip))
                return;
            AudioManager.PlaySound(clip, pl.transform.position, vol, pitch, 0f, false, 1f, null, "");
        }

        // The hammer's hit effects stand in for what a fist does to a surface.
        private static bool hammerLooked, hammerLogged;
        private static HandItem_Melee hammer;
        private static HandItem_Melee Hammer
        {
            get
            {
                if (!hammerLooked)
                {
                    hammerLooked = true;
                    try
                    {
                        foreach (var p in CL_AssetManager.GetFullCombinedAssetDatabase().itemPrefabs)
                            if (p != null && p.name == "Item_Hammer")
                            {
                                hammer = p.GetComponent<Item_Object>()?.itemData?.handItemAsset as HandItem_Melee;
                                break;
                            }
                    }
                    catch (Exception e) { Plugin.Log.LogWarning("[endpillar] the hammer: " + e.Message); }
                }
                return hammer ?? Sword;
            }
        }
        /// <summary>
        /// Plays the hammer's hit effect for the surface hit. It uses the first effect whose tag
        /// the tagger carries, or the first in the list.
        /// </summary>
        private static void Surface(ENT_Player pl, ObjectTagger tagger, RaycastHit hit, Transform ct, bool damaged, bool charged)
        {
            HandItem_Melee hammerItem = Hammer;
            if (hammerItem?.hitEffects == null || hammerItem.hitEffects.Count == 0) return;
            if (!hammerLogged)
            {
                hammerLogged = true;
                Plugin.Log.LogInfo("[endpillar] the hammer's hit effects: "
                    + string.Join(", ", hammerItem.hitEffects.ConvertAll(x => x.tag + "=" + x.hitAudioSet)));
            }
            HandItem_Melee.HammerHitEffect effect = null;
            if (tagger != null)
                foreach (var e in hammerItem.hitEffects)
                    if (e != null && tagger.HasTag(e.tag)) { effect = e; break; }
            // With no tag match, or no tagger, the first effect serves.
            if (effect == null) effect = hammerItem.hitEffects[0];
            if (effect.hitEffect != null)
            {
                UnityEngine.Object.Instantiate(effect.hitEffect, hit.point,
                    Quaternion.Euler(hit.normal), null);
                // A charged blow spawns a second copy of the effect a little off the surface, 0.03
                // along the normal.
                if (charged)
                    UnityEngine.Object.Instantiate(effect.hitEffect, hit.point + hit.normal * 0.03f,
                        Quaternion.Euler(hit.normal), null);
            }
            if (effect.decal != null)
            {
                var dh = FXManager.DecalCreate(FXManager.DecalPriority.MEDIUM);
                FXManager.DecalSharedApply(dh, FXManager.DecalSharedData(effect.decal));
                FXManager.DecalPointingFrom(dh, hit.point, hit.normal, ct.forward,
                    hit.collider != null ? hit.collider.transform : null);
            }
            // Hit stop on a damaging blow, longer when charged.
            if (effect.freezeOnHit && damaged)
            {
                CL_CameraControl.Shake.Invoke(0.03f);
                CL_GameManager.gMan?.FreezeForTime(effect.freezeTime * (charged ? 1.8f : 1f), 0.01f);
            }
            // A damaging blow uses the last-hit audio set when the effect asks for it.
            HammerSound(hammerItem, damaged && effect.useLastHitAudio ? effect.lasthitAudioSet : effect.hitAudioSet,
                hit.point, 1f);
            if (charged)
                HammerSound(hammerItem, "charged", hit.point, 1f);
            if (effect.hitEffectModules != null)
                foreach (var module in effect.hitEffectModules)
                {
                    var desc = new HitEffectModule.Desc { target = hit.transform, position = hit.point, normal = hit.normal };
                    module.OnHit(ref desc);
                }
            if (tagger != null && effect.bloodSplatterAmount > 0)
                pl.SplatterScreenBlood(effect.bloodSplatterAmount, tagger.tags);
            if (tagger != null && charged && effect.chargedExtraBloodSplatterAmount > 0)
                pl.SplatterScreenBlood(effect.chargedExtraBloodSplatterAmount, tagger.tags);
        }
        // One of a hammer hit effect's audio sets, a random clip from it.
        private static void HammerSound(HandItem_Melee hm, string set, Vector3 at, float vol)
        {
            if (hm?.aud?.groups == null || string.IsNullOrEmpty(set)) return;
            foreach (var g in hm.aud.groups)
            {
                if (g == null || g.name != "hit" || g.audioSets == null) continue;
                foreach (var s in g.audioSets)
                {
                    if (s == null || s.name != set || s.clips == null || s.clips.Count == 0) continue;
                    AudioClip clip = s.clips[UnityEngine.Random.Range(0, s.clips.Count)];
                    if (clip != null)
                        AudioManager.PlaySound(clip, at, UnityEngine.Random.Range(s.minVolume, s.maxVolume) * vol,
                            UnityEngine.Random.Range(s.minPitch, s.maxPitch), 0f, false, 1f, null, "");
                    return;
                }
            }
        }
        /// <summary>
        /// Casts a sphere along the camera's forward ray with the melee item's range, size and
        /// mask, and hurts whatever it meets. Mobs, Herobrine and the Wither Storm are checked in
        /// that order before world objects. landed gets the hit point and whether the blow counts
        /// as flesh or did damage.
        /// </summary>
        internal static void Blow(ENT_Player pl, ENT_Player.Hand h, HandItem_Melee m,
            bool charged, float factor, string who, bool hammers, Action<Vector3, bool> landed)
        {
            Camera cam = Camera.main;
            if (cam == null || m == null) return;
            Transform ct = cam.transform;
            // Called before the cast, so it runs whether or not anything is hit.
            MeleeStruck.Fire(h, m.range);
            if (!Physics.SphereCast(ct.position, m.sphereCastSize, ct.forward, out RaycastHit hit, m.range, m.hitMask))
                return;
            // A base damage of 5 with an addStrike buff of 1 and a factor of 0.8 gives (5 + 1) ×
            // 0.8 = 4.8.
            float dmg = (charged ? m.chargeAttackDamage : m.damage) + pl.curBuffs.GetBuff("addStrike");
            dmg *= factor;
            // Stays true only while the blow resolves; the finally block clears it even if the
            // resolution throws.
            Striking = true;
            try
            {
                ObjectTagger tagger = hit.collider.GetComponent<ObjectTagger>();
                MCMob mob = hit.collider.GetComponentInParent<MCMob>();
                if (mob != null)
                {
                    mob.Hurt(dmg * MCEffects.MeleeScale(pl, null), pl.transform.position);
                    Play(charged ? "attack_crit" : "attack_strong", 3,
                        charged ? 0.8f : 0.6f, UnityEngine.Random.Range(0.8f, 0.95f));
                    landed?.Invoke(hit.point, true);
                }
                else if (hit.collider.GetComponentInParent<Herobrine>() is Herobrine hb)
                {
                    // A banished Herobrine takes no damage, but the blow still sounds and counts
                    // as a flesh landing.
                    if (!hb.Banished)
                        hb.Hurt(dmg * MCEffects.MeleeScale(pl, null), pl.transform.position, true);
                    Play(charged ? "attack_crit" : "attack_strong", 3,
                        charged ? 0.8f : 0.6f, UnityEngine.Random.Range(0.8f, 0.95f));
                    landed?.Invoke(hit.point, true);
                }
                else if (WitherStorm.Of(hit.collider) is WitherStorm storm)
                {
                    storm.Hurt(dmg * MCEffects.MeleeScale(pl, null), pl.transform.position, false, who + (charged ? ", charged" : ""));
                    Play(charged ? "attack_crit" : "attack_strong", 3,
                        charged ? 0.8f : 0.6f, UnityEngine.Random.Range(0.8f, 0.95f));
                    landed?.Invoke(hit.point, true);
                }
                else
                {
                    // The hit collider's entity and its tagger, or the collider's parent tagger.
                    GameEntity hitEntity = null;
                    // When the collider's tagger sits on a hitbox, the tagger of that hitbox's
                    // entity is used instead.
                    if (tagger != null)
                    {
                        var box = tagger.GetComponent<Hitbox>();
                        if (box != null) hitEntity = box.GetGameEntity();
                        if (hitEntity != null) tagger = hitEntity.GetTagger();
                    }
                    if (tagger == null) tagger = hit.collider.GetComponentInParent<ObjectTagger>();
                    // A plain surface skips the tag reactions below but can still get the hammer's
                    // surface effects.
                    bool plain = MinerPickaxe.PlainSurface(hit, tagger);
                    bool damaged = false;
                    if (!plain && tagger != null)
                    {
                        // Damage goes only to damageables that are not hammerable, and only
                        // through a Damageable on the hit collider itself.
                        if (tagger.HasTag("Damageable") && !tagger.HasTag("Hammerable"))
                        {
                            var info = Damageable.DamageInfo.CreateDamageInfo(dmg, "Melee", m.damageTags, pl);
                            info.position = hit.point;
                            info.tags.Add("player");
                            info.sourceEntity = pl;
                            info.sourceObject = pl.gameObject;
                            var d = hit.collider.GetComponent<Damageable>();
                            if (d != null) damaged = d.Damage(info);
                        }
                        // Handholds are hammered in only when hammers is true. Because of the
                        // else, a tagged handhold is never treated as a button then.
                        if (hammers && tagger.HasTag("Handhold"))
                        {
                            var hold = tagger.GetComponent<CL_Handhold>();
                            if (hold != null && hold.canHammer)
                            {
                                hold.HammerIn((charged ? FistHammerCharged : FistHammer)
                                    + pl.curBuffs.GetBuff("addHammer") * 0.5f);
                                var hm = Hammer;
                                if (hm != null)
                                    HammerSound(hm, hold.secure ? "hit-secure" : "hit-piton", hit.point, 1f);
                            }
                        }
                        else if (tagger.HasTag("Button"))
                        {
                            var btn = tagger.GetComponent<CL_Button>();
                            if (btn != null && btn.hammerCanPress) btn.Interact();
                        }
                        // Entities are pushed along the view: props at the hit point, others as a
                        // whole, harder when charged.
                        if (tagger.HasTag("Entity") && hitEntity != null)
                        {
                            if (tagger.HasTag("Prop"))
                                hitEntity.AddForceAtPosition(ct.forward * (charged ? 60f : 40f), hit.point);
                            else hitEntity.AddForce(ct.forward * (charged ? 30f : 20f));
                        }
                    }
                    // Surface effects are skipped for an entity that is not damageable.
                    if (hitEntity == null || hitEntity.damageable)
                        Surface(pl, tagger, hit, ct, damaged, charged);
                    // An undamaged world hit reports false, which marks a wall landing and drops
                    // the follow-through frame.
                    landed?.Invoke(hit.point, damaged);
                }
            }
            finally
            {
                Striking = false;
            }
        }

        // An empty fist grips nothing while fighting.
        [HarmonyPatch(typeof(ENT_Player.Hand), "GrabHold")]
        private static class NoGrip
        {
            /// <summary>
            /// Skips GrabHold for an empty fist while the mode is on, unless the pickaxe is lodged
            /// in that hand. It clears the hand's current interaction when idle, and its hold
            /// memory. Any exception falls back to the game's own method.
            /// </summary>
            private static bool Prefix(ENT_Player.Hand __instance)
            {
                try
                {
                    if (__instance == null) return true;
                    if (!EndPillarFists.On(__instance.GetPlayer())) return true;
                    if (__instance.GetHandItem() != null) return true;
                    if (MinerPickaxe.IsLodged(__instance)) return true;
                    if (__instance.interactState == ENT_Player.InteractType.NONE)
                        __instance.currentInteract = null;
                    __instance.holdMemory = null;
                    __instance.memoryTime = 0f;
                    return false;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("[endpillar] grip: " + e.Message);
                    return true;
                }
            }
        }

        // An empty fist interacts with nothing while fighting.
        [HarmonyPatch(typeof(ENT_Player), "Interact")]
        private static class NoTouch
        {
            /// <summary>
            /// For an empty fist the game's Interact is skipped and reports no interaction and no
            /// sprite.
            /// </summary>
            private static bool Prefix(Interaction interaction, ref bool interacting, ref Sprite interactSprite)
            {
                if (interaction?.curhand == null || !EndPillarFists.EmptyFist(interaction.curhand))
                    return true;
                interacting = false;
                interactSprite = null;
                return false;
            }
        }

        // The sign the game raises over an interaction is hidden for an empty fist.
        [HarmonyPatch(typeof(ENT_Player), "InteractCheck")]
        private static class NoSign
        {
            /// <summary>
            /// Runs after the game's check for the local player's hand, hiding the interaction
            /// sprite and both interaction UI objects for an empty fist.
            /// </summary>
            private static void Postfix(ENT_Player __instance, int hand)
            {
                if (__instance != ENT_Player.playerObject || __instance.hands == null
                    || hand < 0 || hand >= __instance.hands.Length) return;
                var h = __instance.hands[hand];
                if (!EndPillarFists.EmptyFist(h)) return;
                h.HideInteractionSprite();
                if (h.uiInteract != null) h.uiInteract.gameObject.SetActive(false);
                if (h.uiInteractOverlay != null) h.uiInteractOverlay.gameObject.SetActive(false);
            }
        }

        [HarmonyPatch(typeof(ENT_Player), "Update")]
        private static class Start
        {
            /// <summary>
            /// Creates the driver object the first time the local player has the End Pillar body
            /// with the mod on; it is kept across scene loads.
            /// </summary>
            private static void Postfix(ENT_Player __instance)
            {
                if (driver == null && __instance == ENT_Player.playerObject
                    && ModToggle.On && EndPillarBody.Is(__instance))
                {
                    var go = new GameObject("HNR_EndPillarFists");
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    driver = go.AddComponent<EndPillarFistsDriver>();
                }
            }
        }
    }
}
