using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Audio;
using Random = UnityEngine.Random;

namespace HerobrineNotRemoved;

/// <summary>
/// The Unit's blade, drawn in the left hand while that hand holds nothing.
/// Holding the fire button winds up a charge; letting go swings. A charged
/// swing into a plain wall bites it and holds the player there on one of the
/// game's fake handholds; anything else takes the hoe's damage and effects.
/// The game's own grab, interact and prompt paths are refused for that hand.
/// </summary>
internal static class UnitArm
{
    private const int Hand = 0; // ENT_Player.HandLeft

    /// <summary>ENT_Player.HandLeft, by number -- the hand a bite belongs to.</summary>
    internal const int HandId = Hand;
    internal const float Speed = 2f;

    /// <summary>
    /// How far from the wall, along its normal, the grip is placed when
    /// the blade bites, and how long the rebound takes to settle.
    /// </summary>
    const float GripOut = 0.32f;
    /// <summary>
    /// How long after a bite the hand keeps being drawn, reaching toward
    /// the wall arm's wrist, before it is hidden.
    /// </summary>
    const float HandOff = 0.13f;
    enum State { Idle, Charging, Swinging, Pulling }
    static State state = State.Idle;
    static float since, holdUntil, frozen;
    static bool charged, struck, readyHeard, chargeHeard;
    static bool wasEmpty;
    static bool queued;          // a press during the swing cocks the next one to follow it
    static int variant;
    static Key[] track;
    static float hitAt, readyAt; // where the clock sits at the moment the blade lands, and when the next strike may go

    static bool biting;
    static Bitten bite;

    static HandItem_Melee hoe;
    static HandItem_Melee Hoe => hoe != null ? hoe
        : (hoe = MinerPickaxe.TierByMcId("iron_hoe")?.obj?.itemData?.handItemAsset as HandItem_Melee);

    static UnitArmDriver driver;

    static Texture2D bits;
    static string poseKey, actKey;     // the blade's current pose key, and the one its act frames are read under
    static Transform drawn;            // the hand sprite's transform the blade is drawn on
    static Vector3 basePos;
    static Vector3 baseScale;
    static Quaternion baseRot;

    // The game's own hand renderers, hidden while a bite's wall arm stands in
    // for the hand, and shown again once it no longer does.
    static SpriteRenderer hiddenBack, hiddenFore;

    static SpriteRenderer glowSr;
    static Material glowMat;

    const float FlashHold = 0.06f; // the charge glow holds full this long
    const float FlashFor = 0.25f;  // and is gone after this long
    static bool faded;             // the hand sprite was dimmed; Fade has to put the full alpha back
    static HandItem heldItem;

    internal static bool On(ENT_Player pl)
    {
        return ModToggle.On && Unit.Is(pl) && !pl.dead;
    }

    internal static bool BladeOut(ENT_Player pl)
    {
        return pl != null && On(pl) && bite == null && pl.hands[Hand].GetHandItem() == null;
    }

    /// <summary>Whether the blade is winding up a charge.</summary>
    internal static bool Charging => state == State.Charging;

    static bool EmptyLeft(ENT_Player.Hand h)
    {
        return h != null && h.id == Hand
            && h.GetHandItem() == null
            && On(ENT_Player.playerObject);
    }

    static Key K(float t, float x, float y, float z, float r, float s, string f)
    {
        return new Key { t = t, p = new Vector3(x, y, z), r = r, s = s, f = f };
    }

    static float Smooth(float k)
    {
        // Smoothstep: 0 and 1 map to themselves with zero slope at both ends; 0.5 maps to 0.5.
        return k * k * (3f - 2f * k);
    }

    static Key Sample(Key[] keys, float t)
    {
        // A time at or before the first key, or past the last, clamps to that key; the track must
        // hold at least one key.
        if (t <= keys[0].t) return keys[0];

        for (int i = 0; i < keys.Length - 1; i++)
        {
            var from = keys[i];
            var to = keys[i + 1];
            if (t < to.t)
            {
                // The Max keeps two keys with the same time from dividing by zero.
                float k = (t - from.t) / Mathf.Max(0.0001f, to.t - from.t);
                // Segments that end at or before the landing use ease-out cubic so the blade
                // arrives fast; later segments use smoothstep. The 0.0001 slack covers float error
                // when a key sits exactly on hitAt.
                k = to.t <= hitAt + 0.0001f ? MinerPickaxe.EaseOutCubic(k) : Smooth(k);
                return new Key
                {
                    t = t,
                    p = Vector3.Lerp(from.p, to.p, k),
                    r = Mathf.Lerp(from.r, to.r, k),
                    s = Mathf.Lerp(from.s, to.s, k),
                    f = from.f
                };
            }
        }
        return keys[keys.Length - 1];
    }

    internal static void Tick()
    {
        var pl = ENT_Player.playerObject;
        if (pl == null || !On(pl))
        {
            Reset(pl);
            return;
        }

        var h = pl.hands[Hand];
        bool empty = h.GetHandItem() == null;
        if (empty != wasEmpty)
        {
            wasEmpty = empty;
            Play(empty ? outClips : inClips, 0.5f, Random.Range(0.9f, 1.1f));
            if (empty) extSince = Time.time;
            else state = State.Idle;
        }

        var gm = CL_GameManager.gMan;
        bool blocked = Inventory.IsShowingInventory() || MinerInvUI.AnyOpen
            || (gm != null && (gm.isPaused || gm.lockPlayer || gm.lockPlayerInput))
            || pl.IsLocked()
            || (OS_Manager.activeComputer != null && OS_Manager.activeComputer.canControl);
        if (blocked)
        {
            if (state == State.Charging) state = State.Idle;
            queued = false;
            Draw(pl, h, empty);
            return;
        }

        var button = InputManager.GetButton(h.fireButton);
        bool down = button != null && button.Down;
        bool held = button != null && button.Pressed;

        if (bite != null)
        {
            // The frame check skips the press that made the bite: the bite is stamped with its
            // frame, and the button's Down can still read true one frame later, which would cut
            // the bite at once.
            if (down && Time.frameCount > bite.frame + 1 && !h.lockHand)
            {
                // The game's drop may throw; the bite is ended below either way so this arm's
                // state never keeps a grip the hand has lost.
                try { h.DropHand(true); } catch { }
                EndBite(pl, h, yank: false);
                Play(cutClips, 0.6f, Random.Range(1.05f, 1.2f));
                Begin(State.Charging);
            }
            else
            {
                KeepBite(pl, h);
            }
        }

        // With no bite, any grip the game left on the empty left hand is dropped and the shared
        // fake handhold switched off, so only a bite ever holds the player to a wall.
        if (bite == null && empty)
        {
            var holds = pl.grabAnywhereFakeHandholds;
            if (h.interactState == ENT_Player.InteractType.GrabedPoor)
            {
                try { h.DropHand(true); } catch { }
            }
            if (holds != null && holds.Length != 0) Unhold(h, holds[0]);
        }

        // Free only when the hand holds nothing, is not biting, is in no interaction of its own
        // and is not locked; a charge that stops being free drops straight back to Idle.
        bool free = empty && bite == null && h.interactState == default && !h.lockHand && !h.IsLocked();
        var m = Hoe;
        // During a rebound's hold the swing clock stands still: every scaled frame spent before
        // holdUntil is added to frozen, and t below subtracts it, so the track resumes where it
        // stopped.
        if (Time.unscaledTime < holdUntil) frozen += Time.deltaTime;
        float t = Time.time - since - frozen;

        switch (state)
        {
            case State.Idle:
                if (free && m != null && down && h.cooldown <= 0f) Begin(State.Charging);
                break;

            case State.Charging:
                if (!free)
                {
                    state = State.Idle;
                }
                else if (!held)
                {
                    Swing(t > m.minimumChargeAttackTime, t);
                }
                else
                {
                    if (!chargeHeard && t > 0.2f)
                    {
                        chargeHeard = true;
                        Play(chargeClips, 0.4f, 1f);
                    }
                    if (!readyHeard && t > m.minimumChargeAttackTime)
                    {
                        readyHeard = true;
                        popSince = Time.time;
                        Play(outClips, 0.55f, 1.6f);
                    }
                }
                break;

            case State.Swinging:
                if (!struck && t >= hitAt)
                {
                    struck = true;
                    Strike(pl, h, m);
                    // Strike can set holdUntil and replace track, so t is read again before the
                    // follow-through checks use it.
                    t = Time.time - since - frozen;
                }
                if (down) queued = true;

                // The state check matters because Strike may have bitten a wall and set the state
                // to Idle in the same frame; a queued press must not restart a swing then.
                if (t >= readyAt && queued && free && state == State.Swinging)
                {
                    queued = false;
                    Begin(State.Charging);
                    // A press made during the swing and already let go by readyAt is swung at
                    // once, uncharged, from the rest pose (chargedFor 0 keeps the track's own
                    // first key).
                    if (!held) Swing(false, 0f);
                }
                else if (t >= track[track.Length - 1].t)
                {
                    state = State.Idle;
                }
                break;

            case State.Pulling:
                if (t >= 0.3f) state = State.Idle;
                else if (free && down) Begin(State.Charging);
                break;
        }

        Draw(pl, h, empty);
    }

    static void Begin(State s)
    {
        state = s;
        since = Time.time;
        frozen = 0f;
        holdUntil = 0f;
        if (s == State.Charging) { chargeHeard = false; readyHeard = false; }
    }

    static float lastSwing = -9f;

    static float extSince = -9f;     // the left hand extends the moment it comes free

    static float popSince = -9f;     // the moment the charge was read as ready

    static float swingFactor = 1f;   // fatigue, read once per swing

    static readonly Key[] SwingA =
    [
        K(0f,     0.06f,  -0.14f, 0f,    -10f, 1.02f, "wind"),
        K(0.033f, 0f,     -0.02f, 0.10f,   0f, 0.95f, "strike"),
        K(0.067f, -0.10f,  0.16f, 0.22f,   8f, 0.88f, "strike"),
        K(0.100f, -0.14f,  0.24f, 0.22f,  10f, 0.87f, "follow"),
        K(0.170f, -0.16f,  0.30f, 0.20f,   8f, 0.88f, "follow"),
        K(0.250f, -0.12f,  0.24f, 0.18f,   4f, 0.90f, "follow"),
        K(0.360f, -0.04f,  0.08f, 0.12f,   0f, 0.94f, null),
        K(0.480f,  0.02f, -0.06f, 0.05f,   0f, 0.98f, null),
        K(0.580f,  0f,     0f,     0f,     0f, 1f, null)
    ];

    static readonly Key[] SwingB =
    [
        K(0f,     0.10f, -0.10f,  0.03f, -14f, 1.02f, "wind"),
        K(0.033f, 0.02f,  0.00f,  0.12f,  -2f, 0.94f, "strike"),
        K(0.067f, -0.16f, 0.12f,  0.23f,   9f, 0.87f, "strike"),
        K(0.100f, -0.22f, 0.18f,  0.23f,  12f, 0.87f, "follow"),
        K(0.170f, -0.26f, 0.20f,  0.21f,   9f, 0.90f, "follow"),
        K(0.260f, -0.22f, 0.12f,  0.18f,   4f, 0.93f, "follow"),
        K(0.400f, -0.10f, 0.02f,  0.10f,   0f,  0.97f, null),
        K(0.620f,  0f,     0f,     0f,     0f, 1f, null)
    ];

    // The charged swing.
    static readonly Key[] Heavy =
    [
        K(0f,     0.10f, -0.18f,  0f,   -16f, 1.08f, "ch2"),
        K(0.040f, 0.14f, -0.26f, -0.02f,-22f, 1.12f, "hwind"),
        K(0.075f, 0f,     0f,     0.14f,  0f, 0.93f, "heavy"),
        K(0.110f,-0.14f,  0.24f,  0.30f, 12f, 0.82f, "heavy"),
        K(0.150f,-0.18f,  0.36f,  0.30f, 15f, 0.80f, "htrail"),
        K(0.190f,-0.20f,  0.42f,  0.29f, 14f, 0.81f, "hfollow"),
        K(0.280f,-0.18f,  0.44f,  0.27f,  9f, 0.83f, "hfollow"),
        K(0.400f,-0.10f,  0.30f,  0.22f,  3f, 0.88f, "hfollow"),
        K(0.550f,-0.02f,  0.10f,  0.14f,  0f, 0.93f, null),
        K(0.700f, 0.03f, -0.05f,  0.05f,  0f, 0.98f, null),
        K(0.840f, 0f,     0f,     0f,     0f, 1f, null)
    ];

    static readonly Vector3 ChargeAt = new(0.10f, -0.18f, 0f);

    // One blade per swing: A and B alternate when swings follow closely,
    // a charged swing uses its own keyframe set.
    static void Swing(bool strong, float chargedFor = 0f)
    {
        swingFactor = CombatFatigue.BladeSwing();
        charged = strong;
        struck = false;
        queued = false;

        // The charge's pose at the moment it let go, so the swing starts where the wind-up stopped.
        var peak = ChargePose(chargedFor);

        if (strong)
        {
            // Cloned because the first key is overwritten with the charge's last pose below; the
            // shared arrays must stay untouched for later swings.
            track = (Key[])Heavy.Clone();
            // hitAt is when Strike fires on the swing clock and readyAt when a queued swing may
            // follow; both are seconds from the swing's start. Heavy lands at its 0.110 key, the
            // quick swings at their 0.067 key.
            hitAt = 0.11f; readyAt = 0.34f;
        }
        else
        {
            // A quick swing within 0.8 s of the last flips between A and B; a slower one always
            // restarts on A.
            variant = (Time.time - lastSwing < 0.8f) ? 1 - variant : 0;
            track = (Key[])(variant == 0 ? SwingA : SwingB).Clone();
            hitAt = 0.067f; readyAt = 0.20f;
        }
        peak.t = 0f;
        peak.f = track[0].f; // never the charge act, not even the wind-up's first frame
        // Only a real wind-up replaces the first key; a swing started with no charge keeps the
        // track's own pose.
        if (chargedFor > 0f) track[0] = peak;
        lastSwing = Time.time;
        Begin(State.Swinging);

        Play(swingClips, strong ? 0.75f : 0.5f, strong ? 0.75f : Random.Range(1f, 1.2f));
        if (strong)
        {
            ENT_Player.playerObject?.AddRotationVelocity(Vector3.up * Random.Range(-0.5f, 1.1f) * 15f
                + Random.Range(0f, 7f) * Vector3.right);
            CL_CameraControl.Shake.Invoke(0.01f);
        }
    }

    /// <summary>One charge frame at t of the wind-up.</summary>
    static Key ChargePose(float t)
    {
        // The wind-up reaches its full pose at 0.45 s. For example at t = 0.15, t/0.45 = 0.333,
        // and ease-out cubic gives about 0.70 of ChargeAt, -11.2 degrees and scale 1.056.
        float k = MinerPickaxe.EaseOutCubic(Mathf.Clamp01(t / 0.45f));
        // Frames step wind, ch1, ch2 at 0.08 s and 0.28 s of the charge.
        string f = t < 0.08f ? "wind" : t < 0.28f ? "ch1" : "ch2";
        return new(){ p = ChargeAt * k, r = -16f * k, s = 1f + 0.08f * k, f = f };
    }

    /// <summary>The moment the blade lands: a cast along the camera, then whatever it met takes the hit.</summary>
    static void Strike(ENT_Player pl, ENT_Player.Hand h, HandItem_Melee m)
    {
        var cam = Camera.main;
        if (cam == null || m == null) return;

        var ct = cam.transform;
        MeleeStruck.Fire(h, m.range);
        // The cast runs from the camera along its forward, not from the hand, so the hit lands on
        // what the crosshair points at.
        if (!Physics.SphereCast(ct.position, m.sphereCastSize, ct.forward, out var hit, m.range, m.hitMask)) return;

        // Fatigue scales the whole sum, the addStrike buff included; swingFactor is read once when
        // the swing starts.
        float damage = ((charged ? m.chargeAttackDamage : m.damage) + pl.curBuffs.GetBuff("addStrike")) * swingFactor;
        var tagger = hit.collider.GetComponent<ObjectTagger>();

        // Mobs, Herobrine and the Wither Storm are checked before walls and tagged objects, so
        // their colliders always take flesh damage and never a bite or a rebound.
        var mob = hit.collider.GetComponentInParent<MCMob>();
        if (mob != null)
        {
            mob.Hurt(damage * MCEffects.MeleeScale(pl, null), pl.transform.position);
            Flesh(hit.point);
            return;
        }

        var herobrine = hit.collider.GetComponentInParent<Herobrine>();
        if (herobrine != null)
        {
            if (!herobrine.Banished) herobrine.Hurt(damage * MCEffects.MeleeScale(pl, null), pl.transform.position, true);
            Flesh(hit.point);
            return;
        }

        var storm = WitherStorm.Of(hit.collider);
        if (storm != null)
        {
            storm.Hurt(damage * MCEffects.MeleeScale(pl, null), pl.transform.position, false,
                "Unit's blade" + (charged ? ", charged" : ""));
            Flesh(hit.point);
            return;
        }

        // A hit on a hitbox is credited to the entity that owns it, and that entity's tagger
        // replaces the collider's for the tag checks below.
        GameEntity entity = null;
        if (tagger != null)
        {
            var box = tagger.GetComponent<Hitbox>();
            if (box != null) entity = box.GetGameEntity();
            if (entity != null) tagger = entity.GetTagger();
        }

        // Plain walls leave here, so none of the damage, button or effect handling below ever
        // applies to them.
        if (MinerPickaxe.PlainSurface(hit, tagger))
        {
            Wall(pl, h, hit, tagger);
            return;
        }

        bool damaged = false, shown = false;
        if (tagger != null)
        {
            // Hammerable objects are left to the hammer: the blade does not damage them.
            if (tagger.HasTag("Damageable") && !tagger.HasTag("Hammerable"))
            {
                var info = Damageable.DamageInfo.CreateDamageInfo(damage, "Melee", m.damageTags, pl);
                info.position = hit.point;
                info.tags.Add("player");
                info.sourceEntity = pl;
                info.sourceObject = pl.gameObject;
                var target = hit.collider.GetComponent<Damageable>();
                if (target != null) damaged = target.Damage(info);
            }

            if (tagger.HasTag("Button"))
            {
                var button = tagger.GetComponent<CL_Button>();
                if (button != null && button.hammerCanPress) button.Interact();
            }

            if (tagger.HasTag("Entity") && entity != null)
            {
                if (tagger.HasTag("Prop")) entity.AddForceAtPosition(ct.forward * 40f, hit.point, "");
                else entity.AddForce(ct.forward * 20f, "");
            }

            if ((entity == null || entity.damageable) && m.hitEffects != null)
            {
                foreach (var fx in m.hitEffects)
                {
                    // Only the first effect whose tag matches plays; the break below stops the
                    // loop.
                    if (!tagger.HasTag(fx.tag)) continue;

                    Effect(fx, hit, ct);
                    // The hit freeze and shake play only if the Damage call reported damage; a
                    // charged swing freezes 1.8 times as long.
                    if (fx.freezeOnHit && damaged)
                    {
                        CL_CameraControl.Shake.Invoke(0.03f);
                        CL_GameManager.gMan?.FreezeForTime(fx.freezeTime * (charged ? 1.8f : 1f), 0.01f);
                    }
                    if (fx.hitEffectModules != null)
                    {
                        foreach (var module in fx.hitEffectModules)
                        {
                            var desc = default(HitEffectModule.Desc);
                            desc.target = hit.transform;
                            desc.position = hit.point;
                            desc.normal = hit.normal;
                            module.OnHit(ref desc);
                        }
                    }
                    if (fx.bloodSplatterAmount > 0) pl.SplatterScreenBlood(fx.bloodSplatterAmount, tagger.tags);
                    if (charged && fx.chargedExtraBloodSplatterAmount > 0)
                        pl.SplatterScreenBlood(fx.chargedExtraBloodSplatterAmount, tagger.tags);
                    shown = true;
                    break;
                }
            }
        }

        // When no tagged effect matched, the hoe's first effect still plays so every hit shows
        // something.
        if (!shown && m.hitEffects != null && m.hitEffects.Count > 0) Effect(m.hitEffects[0], hit, ct);

        if (damaged)
        {
            Flesh(hit.point);
            return;
        }
        // Anything the blade did not damage bounces it back, the same as a wall.
        Rebound(hit);
    }

    /// <summary>
    /// A swing's visit to a wall: a charged one bites a bitable wall,
    /// anything else comes back off it.
    /// </summary>
    static void Wall(ENT_Player pl, ENT_Player.Hand h, RaycastHit hit, ObjectTagger tagger)
    {
        // Bite is tried last, since it changes the hand's grab state; when it fails the swing
        // rebounds like an uncharged one.
        if (charged && Bitable(hit, tagger) && Bite(pl, h, hit))
        {
            ResinMark.Leave(hit);
            ResinBits(hit, 5);
            return;
        }

        // A block's hit is already voiced by the block itself.
        if (hit.collider.GetComponentInParent<MCBlock>() == null)
            MinerPickaxe.PlayOneOf(MinerPickaxe.StoneHit, hit.point, 0.9f, Random.Range(0.45f, 0.55f));

        ResinMark.Leave(hit); Rebound(hit);
    }

    /// <summary>What the resin leaves when a bite or a hit actually lands.</summary>
    static void ResinBits(RaycastHit hit, int count)
    {
        if (bits == null) bits = MinerPickaxe.Load(Path.Combine(Dir, "resin_bits.png"));
        if (bits == null) return;

        var flat = hit.normal.normalized;
        for (int i = 0; i < count; i++)
        {
            var vel = (flat * Random.Range(0.05f, 0.11f) + Random.insideUnitSphere * 0.05f + Vector3.up * 0.03f) * 1.25f;
            MCParticles.Sprite(MCParticles.One(MCParticles.Piece(bits)),
                hit.point + flat * 0.04f, vel, 1f, 0.98f,
                Random.Range(10, 22), Random.Range(0.03f, 0.05f), Color.white);
        }
    }

    /// <summary>What the hand does when the blade comes back off something without taking it.</summary>
    static void Rebound(RaycastHit hit)
    {
        ResinBits(hit, charged ? 8 : 5);
        HerobrineFX.PlayNear(hitClips, hit.point, 0.8f, 6f, Random.Range(0.9f, 1.1f));
        CL_CameraControl.Shake.Invoke(charged ? 0.02f : 0.012f);

        // The hand's pose at the landing is the start of the bounce, so the bounce has no jump.
        var from = Sample(track, hitAt); // the hand as it stands, at the blade's own pose
        float back = charged ? 0.07f : 0.05f;
        // Unscaled time, so a hit freeze from FreezeForTime does not stretch or shorten the
        // bounce.
        holdUntil = Time.unscaledTime + back;
        // The rest of the swing is replaced: a short kick back over 0.07 s, then a settle to rest
        // by hitAt + GripOut. For example a quick swing settles at 0.067 + 0.32 = 0.387 s.
        track = [
            new(){ t = hitAt,             p = from.p, r = from.r, s = from.s, f = from.f },
            new(){ t = hitAt + 0.07f,     p = from.p + new Vector3(0.07f, -0.03f, -0.08f), r = from.r - 8f, s = from.s + 0.04f },
            new(){ t = hitAt + GripOut,   p = Vector3.zero, r = 0f, s = 1f }
        ];
        // A follow-up may come 0.1 s after the landing, sooner than the settle ends.
        readyAt = hitAt + 0.1f;
    }

    /// <summary>A bitable wall: a plain surface that is none of these.</summary>
    static bool Bitable(RaycastHit hit, ObjectTagger tagger)
    {
        return MinerPickaxe.PlainSurface(hit, tagger)
            && hit.collider.GetComponentInParent<Testificate>() == null
            && hit.collider.GetComponent<TestificateReach>() == null
            && hit.collider.GetComponent<EmeraldSlot>() == null;
    }

    /// <summary>A swing that found something softer than a wall</summary>
    static void Flesh(Vector3 at)
    {
        HerobrineFX.PlayNear(cutClips, at, 0.85f, 6f, Random.Range(0.9f, 1.1f));
        CL_CameraControl.Shake.Invoke(charged ? 0.025f : 0.015f);
    }

    static void Effect(HandItem_Melee.HammerHitEffect fx, RaycastHit hit, Transform ct)
    {
        if (fx.hitEffect != null)
            UnityEngine.Object.Instantiate(fx.hitEffect, hit.point, Quaternion.Euler(hit.normal), null);
        if (fx.decal != null)
        {
            var handle = FXManager.DecalCreate(FXManager.DecalPriority.Small);
            FXManager.DecalSharedApply(handle, FXManager.DecalSharedData(fx.decal));
            FXManager.DecalPointingFrom(handle, hit.point, hit.normal, ct.forward,
                hit.collider != null ? hit.collider.transform : null);
        }
    }

    /// <summary>
    /// Bite a wall: the first of the player's fake handholds is placed just
    /// off the wall, the hand's grab slots are pointed at it, and the hand
    /// grabs it through the game's own GrabHold. Whether the hand ends up
    /// holding is the game's answer.
    /// </summary>
    static bool Bite(ENT_Player pl, ENT_Player.Hand h, RaycastHit hit)
    {
        var holds = pl.grabAnywhereFakeHandholds;
        if (holds == null || holds.Length == 0 || holds[0] == null) return false;

        var hold = holds[0];
        var normal = hit.normal.normalized;
        // The hold sits 0.32 units off the wall along its normal.
        var at = hit.point + normal * GripOut;

        var hitRefs = MinerPickaxe.GrabHitRef.Invoke(pl);
        var posRefs = MinerPickaxe.GrabPosRef.Invoke(pl);
        // The grab reference arrays are pointed at the wall collider first, so the grab is tied to
        // the wall and, through the local point, follows it if it moves.
        if (hitRefs != null) hitRefs[Hand] = hit.collider.transform;
        if (posRefs != null) posRefs[Hand] = hit.collider.transform.InverseTransformPoint(at);

        hold.transform.position = at;
        hold.transform.rotation = Quaternion.identity;
        hold.gameObject.SetActive(true);

        // biting lets this one GrabHold through NoGrip; finally clears it even when the grab
        // throws.
        biting = true;
        try
        {
            h.GrabHold(hold.transform, at, null);
        }
        catch (Exception e) { Plugin.Log.LogWarning($"[unit] bite: {e.Message}"); }
        finally { biting = false; }
        // A hand not in GrabedPoor after the call means the game refused the grab: no bite is
        // recorded and the swing rebounds.
        if (h.interactState != ENT_Player.InteractType.GrabedPoor) return false;

        // The hand is locked so the press that made the bite cannot release it; KeepBite unlocks
        // it once the button is let go.
        h.lockHand = true;

        bite = new Bitten { hold = hold, surface = hit.collider.transform,
            frame = Time.frameCount, at = Time.time,
            arm = UnitArmWall.Create(pl, h, hit) };
        // Idle, not Swinging, so the swing's remaining keys and queued follow-up never run while
        // biting.
        state = State.Idle;
        HerobrineFX.PlayNear(biteClips, hit.point, 0.9f, 6f, Random.Range(0.9f, 1.05f));
        CL_CameraControl.Shake.Invoke(0.02f);

        Plugin.Log.LogInfo($"[unit] the blade bit into {hit.collider.name}");
        return true;
    }

    /// <summary>
    /// Keeps a bite while the hand still holds its own grip on a wall that is
    /// still there; the lock is dropped once the button is no longer held.
    /// </summary>
    static void KeepBite(ENT_Player pl, ENT_Player.Hand h)
    {
        if (h.lockHand && Time.frameCount > bite.frame + 1)
        {
            var b = InputManager.GetButton(h.fireButton);
            // Unlocks once the button is neither held nor just released; the frame check keeps the
            // bite's own press from counting.
            if (b == null || (!b.Pressed && !b.Up)) h.lockHand = false;
        }
        // The bite lasts only while the hand grips this arm's hold in GrabedPoor and the wall's
        // transform still exists; anything else ends it as a yank. A grab anywhere names no
        // handhold: the hand's grip is on the hold's transform.
        if (h.interactState == ENT_Player.InteractType.GrabedPoor
            && h.holdTarget == bite.hold.transform && bite.surface != null)
            return;
        EndBite(pl, h, yank: true);
    }

    static void EndBite(ENT_Player pl, ENT_Player.Hand h, bool yank)
    {
        var b = bite;
        // Cleared before the teardown so nothing called below sees a half-ended bite, and a second
        // call does nothing.
        bite = null;
        if (b == null) return;

        if (b.crack != null) UnityEngine.Object.Destroy(b.crack);
        if (b.arm != null) b.arm.Pull();
        if (h != null) h.lockHand = false;

        var arr = pl != null ? MinerPickaxe.GrabHitRef.Invoke(pl) : null;
        // Only the hit reference is cleared; the position reference is left as it stands.
        if (arr != null) arr[Hand] = null;
        Unhold(h, b.hold);

        // A yank plays the pull-back; a bite cut by a new press goes straight into a new charge
        // instead.
        if (yank)
        {
            Begin(State.Pulling);
            Play(cutClips, 0.55f, Random.Range(1.05f, 1.2f));
        }
    }

    /// <summary>
    /// A grip this arm owns, let go: the hand's handhold and its memory of it
    /// are cleared and the handhold is switched off -- unless the hand is
    /// still holding it, in which case it is left alone.
    /// </summary>
    static void Unhold(ENT_Player.Hand h, CL_Handhold hold)
    {
        if (hold == null) return;

        // A hand still gripping this hold keeps it: switching it off under a live grip would drop
        // the player.
        if (h != null && h.interactState == ENT_Player.InteractType.GrabedPoor && h.holdTarget == hold.transform)
            return;

        if (h != null)
        {
            if (h.handhold == hold) h.handhold = null;
            if (h.holdMemory == hold) { h.holdMemory = null; h.memoryTime = 0f; }
        }
        if (hold.gameObject.activeSelf) hold.gameObject.SetActive(false);
    }

    static string Dir => Path.Combine(Plugin.AssetDir, "miner", "unit");

    // The pose key in a hand sprite's name: "HND_" and the four characters after it.
    static string KeyOf(Sprite s)
    {
        if (s == null) return null;
        // A sprite this arm made is read through the game sprite it came from, whose name holds
        // the key.
        if (plain.TryGetValue(s, out var inner)) s = inner;

        int at = s.name.IndexOf("HND_", StringComparison.Ordinal);
        // The key is the 8 characters starting at "HND_"; a name with fewer than 4 characters
        // after it has no key.
        return at < 0 || s.name.Length < at + 8 ? null : s.name.Substring(at, 8);
    }

    /// <summary>Dresses the left hand's sprite for the blade's current state, once per frame.</summary>
    static void Draw(ENT_Player pl, ENT_Player.Hand h, bool empty)
    {
        var sr = h.handSprite;
        if (sr == null) return;

        // The base pose is captured only when the hand renderer changes; the old one is restored
        // first so its base is never lost.
        if (drawn != sr.transform)
        {
            Undraw();
            drawn = sr.transform;
            basePos = drawn.localPosition;
            baseRot = drawn.localRotation;
            baseScale = drawn.localScale;
        }

        // The hand is hidden only HandOff after the bite, so the reach toward the wall arm shows
        // first.
        bool gone = bite != null && empty && Time.time - bite.at >= HandOff;
        Hide(h, gone);

        if (!empty || gone)
        {
            // A held item, or a hand hidden for a bite, puts the game's own sprite and full pose
            // back before leaving.
            if (sr.sprite != null && plain.TryGetValue(sr.sprite, out var original)) sr.sprite = original;
            Fade(sr, 1f);
            Rest();
            if (!empty) DrawHeld(h);
            Glow(null, -1f);
            return;
        }

        var key = KeyOf(sr.sprite);
        if (key != null)
        {
            // The game sprite is remembered per pose, since act frames are cut against it.
            poseOf[key] = plain.TryGetValue(sr.sprite, out var pose) ? pose : sr.sprite;
            poseKey = key;
            // Each new pose queues all its act frames once.
            if (queuedPoses.Add(key))
            {
                foreach (var frame in Frames) toLoad.Enqueue(key + "_" + frame);
            }
        }
        // One act frame loads per frame, so a new pose does not load all 16 in one frame.
        if (toLoad.Count > 0) LoadAct(toLoad.Dequeue());

        var blade = Bladed(sr.sprite);
        var pos = Vector3.zero;
        float rot = 0f, scale = 1f, alpha = 1f, glow = -1f;
        string act = null;
        float t = Time.time - since - frozen;

        switch (state)
        {
            case State.Idle:
                actKey = poseKey;
                if (bite != null)
                {
                    // The hand reaches toward the wall arm's wrist, then fades.
                    var from = Heavy[3];
                    float k = MinerPickaxe.EaseOutCubic(Mathf.Clamp01((Time.time - bite.at) / HandOff));
                    var to = from.p;
                    if (bite.arm != null && pl.cam != null && drawn.parent != null)
                    {
                        var ct = pl.cam.transform;
                        // The wrist is projected onto the plane through the hand that faces the
                        // camera, then turned into the hand's local offset. Directions less than
                        // 0.05 along the camera's forward are skipped, as the division would blow
                        // up.
                        var dir = (bite.arm.WristWorld - ct.position).normalized;
                        float along = Vector3.Dot(dir, ct.forward);
                        if (along > 0.05f)
                        {
                            var at = ct.position + dir * (Vector3.Dot(drawn.position - ct.position, ct.forward) / along);
                            to = drawn.parent.InverseTransformPoint(at) - basePos;
                            // Negated to cancel the flip of x applied to every offset below.
                            to.x = -to.x;
                        }
                    }
                    pos = Vector3.Lerp(from.p, to, k);
                    rot = from.r * 0.5f * (1f - k);
                    scale = from.s * (1f - 0.2f * k);
                    // The hand stays fully opaque for the first 35% of the reach, then fades out
                    // linearly.
                    alpha = 1f - Mathf.Clamp01((k - 0.35f) / 0.65f);
                    act = "stab";
                }
                else
                {
                    float e = Time.time - extSince;
                    if (e < 0.14f)
                    {
                        act = e < 0.05f ? "ext1" : e < 0.1f ? "ext2" : null;
                        scale = 0.95f + 0.05f * MinerPickaxe.EaseOutBack(e / 0.14f);
                        pos = new Vector3(0f, -0.03f * (1f - e / 0.14f), 0f);
                    }
                }
                break;

            case State.Charging:
            {
                var c = ChargePose(t);
                pos = c.p;
                rot = c.r;
                scale = c.s;
                act = c.f;

                var m = Hoe;
                if (m != null && t > m.minimumChargeAttackTime)
                {
                    float over = t - m.minimumChargeAttackTime;
                    glow = over;
                    // The flash plays for the first 0.08 s of readiness, then for 0.05 s of every
                    // 0.75 s after 0.5 s.
                    act = over < 0.08f || over > 0.5f && (over - 0.5f) % 0.75f < 0.05f ? "flash" : "lit";
                    float shake = Mathf.Min(1f, over / 1.2f);
                    // The jitter steps every two frames, so it depends on frame rate.
                    int beat = Time.frameCount / 2;
                    pos += new Vector3((beat % 2 == 0 ? 1f : -1f) * (0.004f + 0.006f * shake),
                        (beat % 3 - 1) * 0.003f * (1f + shake), 0f);
                    rot += (beat % 2 == 0 ? 1f : -1f) * (0.6f + 1.2f * shake);
                }

                float pop = Time.time - popSince;
                // A small bump of scale, at most 7%, for 0.18 s from the moment the charge was
                // read as ready.
                if (pop < 0.18f) scale *= 1f + 0.07f * Mathf.Sin(pop / 0.18f * Mathf.PI);
                break;
            }

            case State.Swinging:
            {
                var k = Sample(track, t);
                pos = k.p;
                rot = k.r;
                scale = k.s;
                act = k.f;
                if (Time.unscaledTime < holdUntil)
                    pos += new Vector3((Time.frameCount % 2 == 0 ? 1f : -1f) * 0.006f, 0f, 0f);
                break;
            }

            case State.Pulling:
            {
                float k = Mathf.Clamp01(t / 0.3f);
                float pull = Mathf.Sin(k * Mathf.PI) * (1f - k * 0.4f);
                pos = new Vector3(0.05f, -0.12f, -0.05f) * pull;
                rot = -10f * pull;
                scale = 1f + 0.04f * pull;
                act = k < 0.4f ? "pull" : null;
                break;
            }
        }

        // An act frame wins over the plain blade sprite; until one is loaded, or when none exists,
        // the blade, then the game's sprite, is shown.
        var actFrame = act != null ? Act(actKey ?? poseKey, act) : null;
        sr.sprite = actFrame ?? blade ?? sr.sprite;

        // Offsets are written for a right-side hand; x is mirrored for the left.
        pos.x = -pos.x;
        drawn.localPosition = basePos + pos;
        drawn.localRotation = baseRot * Quaternion.Euler(0f, 0f, -rot);
        drawn.localScale = baseScale * scale;
        Fade(sr, alpha);
        Glow(sr, glow);
    }

    static void Glow(SpriteRenderer sr, float held)
    {
        // The glow shows only while the charge is within FlashFor of being ready.
        Sprite frame = sr != null && held >= 0f && held < FlashFor ? Act(actKey ?? poseKey, "charge") : null;
        if (frame == null)
        {
            if (glowSr != null && glowSr.enabled) glowSr.enabled = false;
            return;
        }

        if (glowSr == null)
        {
            if (glowMat == null) glowMat = ChargeMaterial();
            if (glowMat == null) return;

            glowSr = new GameObject("UnitBladeCharge").AddComponent<SpriteRenderer>();
            glowSr.sharedMaterial = glowMat;
        }

        var gt = glowSr.transform;
        if (gt.parent != sr.transform)
        {
            gt.SetParent(sr.transform, false);
            gt.localPosition = Vector3.zero;
            gt.localRotation = Quaternion.identity;
            gt.localScale = Vector3.one;
            glowSr.gameObject.layer = sr.gameObject.layer;
        }

        glowSr.sprite = frame;
        glowSr.flipX = sr.flipX;
        glowSr.flipY = sr.flipY;
        glowSr.sortingLayerID = sr.sortingLayerID;
        glowSr.sortingOrder = sr.sortingOrder + 3;

        // Full for FlashHold, then falling quadratically to zero at FlashFor. For example held
        // 0.155 s gives t = 0.5, squared 0.25.
        float t = 1f - Mathf.Clamp01((held - FlashHold) / (FlashFor - FlashHold));
        t *= t;

        // Every channel carries the fade, since the fallback is an additive shader.
        glowSr.color = new Color(t, t, t, t);
        glowSr.enabled = true;
    }

    /// <summary>
    /// The material of the hoe's own charge sprite, or a new additive
    /// material when the hoe has none.
    /// </summary>
    static Material ChargeMaterial()
    {
        var item = Hoe;
        if (item != null)
        {
            foreach (var found in item.GetComponentsInChildren<SpriteRenderer>(true))
            {
                if (found.sharedMaterial == null) continue;

                if (found.gameObject.name == "ChargeSprite" || (found.sprite != null
                    && found.sprite.name.IndexOf("Charge", StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    return found.sharedMaterial;
                }
            }
        }

        var fallback = Shader.Find("Unlit/SHDR_OverlayAdditiveDoubleSided");
        Plugin.Log.LogWarning($"[unit] no charge material on the hoe; shader fallback {fallback != null}");
        return fallback != null ? new Material(fallback) : null;
    }

    /// <summary>Sets the hand sprite's alpha, and puts it back to full once after dimming.</summary>
    static void Fade(SpriteRenderer sr, float a)
    {
        // Full alpha is only written back after a dim, so the game's own color is left alone
        // otherwise.
        if (sr == null || (a >= 1f && !faded)) return;

        var c = sr.color;
        c.a = a;
        sr.color = c;
        faded = a < 1f;
    }

    static void Rest()
    {
        if (drawn == null) return;

        drawn.localPosition = basePos;
        drawn.localRotation = baseRot;
        drawn.localScale = baseScale;
    }

    static void Hide(ENT_Player.Hand h, bool gone)
    {
        if (gone)
        {
            // Only renderers that are enabled are taken, so only those this arm turned off are
            // turned back on.
            if (hiddenBack == null && h.handSprite != null && h.handSprite.enabled)
            {
                hiddenBack = h.handSprite;
                hiddenBack.enabled = false;
            }
            if (hiddenFore == null && h.handForegroundSprite != null && h.handForegroundSprite.enabled)
            {
                hiddenFore = h.handForegroundSprite;
                hiddenFore.enabled = false;
            }
            return;
        }

        if (hiddenBack != null) hiddenBack.enabled = true;
        if (hiddenFore != null) hiddenFore.enabled = true;
        hiddenFore = null;
        hiddenBack = null;
    }

    static void Undraw()
    {
        if (hiddenBack != null) hiddenBack.enabled = true;
        if (hiddenFore != null) hiddenFore.enabled = true;
        hiddenFore = null;
        hiddenBack = null;
        Glow(null, -1f);

        if (drawn == null) return;

        Rest();
        var sr = drawn.GetComponent<SpriteRenderer>();
        if (sr != null && sr.sprite != null && plain.TryGetValue(sr.sprite, out var original)) sr.sprite = original;
        drawn = null;
    }

    static readonly Dictionary<Sprite, Sprite> bladed = [];
    static readonly Dictionary<Sprite, Sprite> plain = [];
    static readonly Dictionary<string, Sprite> acts = [];
    // The game's own hand sprite for each pose key, which act frames are cut against.
    static readonly Dictionary<string, Sprite> poseOf = [];
    // Act frames waiting to load, one per frame.
    static readonly Queue<string> toLoad = new();
    static readonly HashSet<string> queuedPoses = [];
    static readonly string[] Frames = ["ext1", "ext2", "wind", "strike", "follow", "ch1", "ch2",
        "hwind", "heavy", "htrail", "hfollow", "pull", "lit", "flash", "stab", "charge"];

    /// <summary>
    /// A sprite cut the way the pose's own sprite is: the same pixels per unit
    /// and the pivot moved by half the size difference. The new sprite
    /// remembers the pose it came from.
    /// </summary>
    static Sprite Framed(Texture2D tex, Sprite pose, string name)
    {
        if (tex == null || pose == null) return null;

        // The loaded texture may be larger than the pose's rect; the pivot moves by half the
        // difference on both axes, using the width difference for y too.
        float cut = (tex.width - pose.rect.width) * 0.5f;
        var pivot = new Vector2((pose.pivot.x + cut) / tex.width, (pose.pivot.y + cut) / tex.height);
        var sprite = MinerPickaxe.MakeSprite(tex, pivot, pose.pixelsPerUnit, name);
        // Recording the source pose lets every made sprite be traced back and restored.
        plain[sprite] = pose;
        return sprite;
    }
    static readonly Dictionary<Sprite, Sprite> heldOf = [];
    static readonly HashSet<Sprite> heldSprites = [];
    static readonly List<SpriteRenderer> heldRenderers = [];

    static AudioClip[] outClips = [], inClips = [], hitClips = [], cutClips = [], swingClips = [], biteClips = [], chargeClips = [];

    /// <summary>Reskins the held item's renderers and the hand sprite with their held versions.</summary>
    static void DrawHeld(ENT_Player.Hand h)
    {
        var item = h.GetHandItem();
        if (item != heldItem)
        { // once per item carried in this hand
            heldItem = item;
            heldRenderers.Clear();
            if (item != null) item.GetComponentsInChildren(true, heldRenderers);
        }

        foreach (var child in heldRenderers)
            if (child != null && child.enabled && child.gameObject.activeInHierarchy)
                HeldOn(child);

        if (h.handSprite != null && h.handSprite.enabled) HeldOn(h.handSprite);
    }

    /// <summary>One renderer's sprite, swapped for its held version when there is one.</summary>
    static void HeldOn(SpriteRenderer r)
    {
        var sprite = Held(r.sprite);
        if (sprite != null) r.sprite = sprite;
    }

    /// <summary>A sprite's held version, loaded from held/ by its pose key and cached.</summary>
    static Sprite Held(Sprite s)
    {
        // A held sprite is returned as it is, so it is never reskinned twice.
        if (s == null || heldSprites.Contains(s)) return s;

        if (plain.TryGetValue(s, out var seen)) s = seen;

        if (heldOf.TryGetValue(s, out var made)) return made;

        var pose = KeyOf(s);
        made = pose != null ? Framed(
            MinerPickaxe.Load(Path.Combine(Dir, "held", $"{pose}.png")),
            s, $"unit_held_{pose}") : null;

        // A missing file is cached as null so the disk is not read again.
        heldOf[s] = made;
        if (made != null) heldSprites.Add(made);
        return made;
    }

    /// <summary>A sprite's blade version, loaded from blade/ by its pose key and cached.</summary>
    static Sprite Bladed(Sprite s)
    {
        if (s == null) return null;
        // A held sprite is turned back into its game sprite before the blade version is looked up.
        if (heldSprites.Contains(s)) s = plain[s];
        if (plain.ContainsKey(s)) return s; // already one of this arm's own sprites

        if (bladed.TryGetValue(s, out var made)) return made;

        var key = KeyOf(s);
        made = key != null ? Framed(MinerPickaxe.Load(Path.Combine(Dir, "blade", $"{key}.png")),
            s, $"unit_blade_{key}") : null;

        return bladed[s] = made;
    }

    static void LoadAct(string name)
    {
        if (acts.ContainsKey(name)) return;

        // The first 8 characters are the pose key, matching KeyOf.
        var key = name[..8]; // the pose the frame belongs to
        poseOf.TryGetValue(key, out var poseSprite);
        // A frame whose pose sprite is not known yet is cut with no pose, so Framed stores null;
        // that frame stays null for good.
        acts[name] = Framed(MinerPickaxe.Load(Path.Combine(Dir, "act", $"{name}.png")), poseSprite, $"unit_act_{name}");
    }

    static Sprite Act(string key, string frame)
    {
        if (key == null) return null;

        string name = $"{key}_{frame}";
        if (!acts.ContainsKey(name)) LoadAct(name);
        // LoadAct always stores an entry, even null, so this lookup cannot miss.
        return acts[name];
    }

    static void Reset(ENT_Player pl)
    {
        // Nothing to undo, so a disabled or dead Unit costs nothing each frame.
        if (state == State.Idle && bite == null && drawn == null && hiddenBack == null) return;

        state = State.Idle;
        if (bite != null) EndBite(pl, pl != null ? pl.hands[Hand] : null, yank: false);
        Undraw();
    }

    static void Play(AudioClip[] clips, float vol, float pitch)
    {
        if (clips == null || clips.Length == 0) return;

        var pl = ENT_Player.playerObject;
        if (pl != null)
            AudioManager.PlaySound(clips[Random.Range(0, clips.Length)], pl.transform.position, vol, pitch, 0f, false, 1f, (AudioMixerGroup)null, "");
    }

    static void Load()
    {
        if (Plugin.Instance != null) Plugin.Instance.StartCoroutine(LoadAll());
        UnitArmWall.Preload();
    }

    static IEnumerator LoadAll()
    {
        var got = new List<AudioClip>();

        // Every numbered clip of a name that exists; n == 0 reads the single unnumbered file.
        IEnumerator take(string name, int n)
        {
            got.Clear();
            // With n of 0 the loop runs once for the unnumbered name; missing files are skipped.
            for (int i = 1; i <= Math.Max(n, 1); i++)
            {
                string p = Path.Combine(Dir, n == 0 ? $"{name}.ogg" : $"{name}{i}.ogg");
                if (!File.Exists(p)) continue;
                using var www = UnityEngine.Networking.UnityWebRequestMultimedia.GetAudioClip("file://" + p, AudioType.OGGVORBIS);
                yield return www.SendWebRequest();
                if (www.result == UnityEngine.Networking.UnityWebRequest.Result.Success) got.Add(HnrClip.Named(www));
            }
        }

        yield return take("out", 4);
        // got is reused and cleared by take, so each set is copied out before the next load.
        outClips = got.ToArray();
        yield return take("in", 5);
        inClips = got.ToArray();
        yield return take("hit", 5);
        hitClips = got.ToArray();
        yield return take("cut", 5);
        cutClips = got.ToArray();
        yield return take("swing", 5);
        swingClips = got.ToArray();
        yield return take("bite", 0);
        biteClips = got.ToArray();
        yield return take("charge", 0);
        chargeClips = got.ToArray();
        Plugin.Log.LogInfo($"[unit] the blade's sounds: {outClips.Length + inClips.Length + hitClips.Length + cutClips.Length + swingClips.Length + biteClips.Length + chargeClips.Length}");
    }

    sealed class Bitten
    {
        internal CL_Handhold hold;
        internal Transform surface;
        internal UnitArmWall arm;
        internal GameObject crack;
        internal int frame;
        internal float at;
    }

    /// <summary>The empty left hand grabs nothing, except through a bite.</summary>
    [HarmonyPatch(typeof(ENT_Player.Hand), "GrabHold")]
    static class NoGrip
    {
        static bool Prefix(ENT_Player.Hand __instance)
        {
            try
            {
                // Failing to run the patch falls back to the game's grab, so an error never blocks
                // the other hand.
                if (biting || !EmptyLeft(__instance)) return true;

                // An ongoing interaction is left as it is; only a fresh grab's target and the
                // hand's hold memory are cleared.
                if (__instance.interactState == default) __instance.currentInteract = null;
                __instance.holdMemory = null;
                __instance.memoryTime = 0f;
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[unit] grip: {e.Message}");
                return true;
            }
        }
    }

    /// <summary>The empty left hand interacts with nothing.</summary>
    [HarmonyPatch(typeof(ENT_Player), "Interact")]
    static class NoTouch
    {
        static bool Prefix(Interaction interaction, ref bool interacting, ref Sprite interactSprite)
        {
            if (interaction == null || interaction.curhand == null || !EmptyLeft(interaction.curhand)) return true;

            interacting = false;
            interactSprite = null;
            return false;
        }
    }

    /// <summary>The empty left hand shows no interaction prompt.</summary>
    [HarmonyPatch(typeof(ENT_Player), "InteractCheck")]
    static class NoSign
    {
        static void Postfix(ENT_Player __instance, int hand)
        {
            if (hand != Hand || __instance != ENT_Player.playerObject) return;

            var h = __instance.hands[Hand];
            if (!EmptyLeft(h)) return;

            h.HideInteractionSprite();
            if (h.uiInteract != null) h.uiInteract.gameObject.SetActive(false);
            if (h.uiInteractOverlay != null) h.uiInteractOverlay.gameObject.SetActive(false);
        }
    }

    /// <summary>Creates the arm's driver the first time the Unit's player updates.</summary>
    [HarmonyPatch(typeof(ENT_Player), "Update")]
    static class Start
    {
        static void Postfix(ENT_Player __instance)
        {
            // Only one driver is ever made, kept across scene loads, and the assets load with it.
            if (driver == null && __instance == ENT_Player.playerObject && ModToggle.On && Unit.Is(__instance))
            {
                var go = new GameObject("HNR_UnitArm");
                UnityEngine.Object.DontDestroyOnLoad(go);
                driver = go.AddComponent<UnitArmDriver>();
                Load();
            }
        }
    }

    struct Key
    {
        public float t;
        public float r;
        public float s;
        public Vector3 p;
        public string f;
    }
}
