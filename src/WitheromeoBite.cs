/*
 * Drives a bite attack through three states: Idle, Charging (held to wind up) and Biting (timed
 * lunge, strike, return). Tick runs once per frame and advances the state from the elapsed time
 * since the last Begin. Input is buffered in queued, and each new bite must wait Gap seconds after
 * the last strike. Lever turns a fire press, made while movement is locked, into a weak bite whose
 * strike pulls the computer's lever instead of swinging. Pose writes the head offset, turn, mouth
 * and gulp into WitheromeoShoulder while the state is not Idle.
 */
using System;
using UnityEngine;

namespace HerobrineNotRemoved;

internal static class WitheromeoBite
{
    const float Gap = 0.25f;

    enum State { Idle, Charging, Biting }
    static State state = State.Idle;
    static float since;

    /// <summary>
    /// Phase timings are in seconds since Begin. wind, hit, back, done and ready are points in
    /// time, but hold is a length added after hit. For Nibble, the hold ends at 0.13, the return
    /// ends at 0.24, and the state goes Idle at 0.30.
    /// </summary>
    sealed class Beat
    {
        internal float wind, hit, hold, back, done, ready;
        internal Vector2 rear, lunge;
        internal float rearTurn, lungeTurn;
        internal float swell;
    }
    static readonly Beat Nibble = new Beat { wind = 0.05f, hit = 0.08f, hold = 0.05f, back = 0.24f, done = 0.30f, ready = 0.20f,
        rear = new Vector2(0.012f, -0.012f), lunge = new Vector2(-0.045f, 0.040f), rearTurn = 4f, lungeTurn = -8f, swell = 0.25f };
    static readonly Beat Heavy = new Beat { wind = 0.30f, hit = 0.35f, hold = 0.14f, back = 0.66f, done = 0.78f, ready = 0.60f,
        rear = new Vector2(0.040f, -0.040f), lunge = new Vector2(-0.085f, 0.075f), rearTurn = 11f, lungeTurn = -16f, swell = 0.75f };
    static bool heavy, struck;
    static bool queued, readyHeard, flesh;
    static Vector2 fromJerk;
    static float fromTurn;
    static HandItem_Melee sword;
    static System.Action pendingLever;
    static float factor = 1f;
    static float bitAt = -9f;
    static int lastSnarl = -1;

    /// <summary>
    /// 1.6 divided by the player's fatigue scale, so a larger scale gives a lower speed.
    /// </summary>
    internal static float Speed => 1.6f / MCEffects.FatigueScale(ENT_Player.playerObject, false);
    internal static bool Animating => state != State.Idle;
    internal static bool Charging => state == State.Charging;

    /// <summary>
    /// True only for hand index 1 of a Witheromeo player in stance 0 while no Dungeon is active.
    /// </summary>
    internal static bool Out(ENT_Player pl, int h) => h == 1 && pl != null && Witheromeo.Is(pl)
        && WitheromeoStances.Current == 0 && !Dungeon.Active;

    static HandItem_Melee Sword
    {
        get
        {
            // Cached once found. A null lookup leaves sword null, so the lookup is tried again on
            // the next read.
            if (sword == null) sword = MinerPickaxe.TierByMcId("diamond_sword")?.obj?.itemData?.handItemAsset as HandItem_Melee;
            return sword;
        }
    }

    internal static HandItem_Melee SwordItem => Sword;
    internal static void Reset() { state = State.Idle; queued = false; pendingLever = null; }
    internal static void Lever(ENT_Player pl)
    {
        // Does nothing while a lever pull is already pending or a bite is mid-swing. Otherwise a
        // second press could queue another closure or restart the bite.
        if (pl?.hands == null || pl.hands.Length <= 1 || pendingLever != null || state == State.Biting) return;
        // An exception from the move-lock check is treated as not locked.
        bool locked; try { locked = pl.IsMoveLocked(); } catch { return; }
        if (!locked) return;
        OS_Computer_Interface wi = OS_Manager.activeComputer != null ? OS_Manager.activeComputer.worldInterface : null;
        CL_ToggleButton lever = wi != null ? wi.lever : null;
        InputManager.ButtonInput b = InputManager.GetButton(pl.hands[1].fireButton);
        if (b == null || !b.Down) return;
        // The log only fires when a computer is active, so plain fire presses elsewhere stay
        // quiet.
        if (lever == null || wi.systemData == null || wi.systemData.leverPulled || !lever.CanInteract())
        {
            if (wi != null) Plugin.Log.LogInfo($"[witheromeo] lever not taken: lever {lever != null}, data {wi.systemData != null}, pulled {wi.systemData?.leverPulled}, can {lever != null && lever.CanInteract()}");
            return;
        }
        // Deferred until Strike so the lever moves on the bite's hit frame. If Interact leaves the
        // flag unset, the closure forces the lever state to pulled.
        pendingLever = () => {
            lever.Interact();
            if (!wi.systemData.leverPulled) wi.SetLeverState(true);
            Plugin.Log.LogInfo("[witheromeo] the upgrade machine's lever: pulled with its side head");
        };
        Bite(false);
    }

    internal static void Tick(ENT_Player pl, bool down, bool held, bool free)
    {
        HandItem_Melee m = Sword;
        // With no sword, a pending lever still fires. Strike handles the lever before it touches
        // m, so the null sword is never used, and everything is then reset.
        if (m == null || pl == null) { if (pendingLever != null && pl != null) Strike(pl, m); Reset(); return; }
        float t = Time.time - since;
        switch (state)
        {
            case State.Idle:
                if (down) queued = true;
                if (!free) queued = false;
                else if (queued && Time.time - bitAt >= Gap) { queued = false; Begin(State.Charging); }
                break;
            case State.Charging:
                if (!free) Reset();   // went airborne: it never happened
                else if (!held) Bite(t > m.minimumChargeAttackTime); // strong here is the time floor held long
                else if (!readyHeard && t > m.minimumChargeAttackTime) { readyHeard = true; WitheromeoBeam.Sound("snarl" + Pick(), 0.55f, 1.05f); }
                break;
            case State.Biting:
                Beat b = heavy ? Heavy : Nibble;
                // struck makes sure the strike runs once per bite, on the first frame at or after
                // hit.
                if (!struck && t >= b.hit) { struck = true; Strike(pl, m); }
                if (down) queued = true;
                // A follow-up may start from ready onward. If the button was already released, it
                // becomes a weak bite on the same frame. Without a queued press the bite simply
                // ends at done.
                if (t >= b.ready && queued && free && Time.time - bitAt >= Gap)
                { queued = false; Begin(State.Charging); if (!held) Bite(false); }
                else if (t >= b.done) state = State.Idle;
                break;
        }
        if (state != State.Idle) Pose(Time.time - since, m);
    }

    static int Pick()
    {
        int s = UnityEngine.Random.Range(1, 4);
        // Range(1, 4) gives 1 to 3. A repeat of the last value shifts 1→2, 2→3 and 3→1, so the
        // same snarl never plays twice in a row.
        if (s == lastSnarl) s = s % 3 + 1;
        lastSnarl = s;
        return s;
    }

    static void Begin(State s) { state = s; since = Time.time; readyHeard = false; }
    static void Bite(bool strong)
    {
        // The current shoulder pose is captured so the wind-up blends from wherever the head is,
        // without snapping.
        fromJerk = WitheromeoShoulder.Jerk;
        fromTurn = WitheromeoShoulder.JerkTurn;
        heavy = strong;
        struck = false; queued = false; flesh = false;
        Begin(State.Biting);
        // A strong bite snarls only if the charge-ready snarl has not already played.
        if (strong) { if (!readyHeard) WitheromeoBeam.Sound("snarl" + Pick(), 0.45f, 0.95f); EndPillarFists.Play("attack_strong", 3, 0.4f, 0.6f); }
        else EndPillarFists.Play("attack_weak", 3, 0.3f, UnityEngine.Random.Range(1.05f, 1.2f));
    }

    static void Strike(ENT_Player pl, HandItem_Melee m)
    {
        if (pl.hands == null || pl.hands.Length <= 1) return;
        if (pendingLever != null)
        {
            System.Action todo = pendingLever; pendingLever = null;
            try { todo(); } catch (Exception e) { Plugin.Log.LogWarning($"[witheromeo] lever: {e.Message}"); }
            CL_CameraControl.Shake.Invoke(0.02f);
            WitheromeoBeam.Sound("bite1", 0.5f, 1.05f);
            try { pl.AddRotationVelocity(new Vector3(4f, -3f, 0f)); } catch { }    // a head toss with the snap
            return;    // no swing: the lever has its own use
        }
        // If BiteOffAhead returns true, the swing is cancelled entirely and everything is reset.
        if (WitheromeoBeam.BiteOffAhead(m)) { Reset(); return; }
        factor = CombatFatigue.BiteSwing();
        // The Gap between bites is measured from this strike time, not from the button press.
        bitAt = Time.time;
        EndPillarFists.Blow(pl, pl.hands[1], m, heavy, factor, "Witheromeo's bite", false, (at, met) =>
        {
            // Records whether the blow met flesh. Pose then thrashes harder during the hold.
            flesh = met;
            CL_CameraControl.Shake.Invoke(heavy ? 0.03f : 0.012f);
            if (met) WitheromeoBeam.Sound("chomp", heavy ? 0.55f : 0.35f, heavy ? 0.85f : 1.15f);
        });
        WitheromeoBeam.Sound(UnityEngine.Random.value < 0.5f ? "bite1" : "bite2", heavy ? 0.6f : 0.4f, heavy ? 0.85f : 1.25f + UnityEngine.Random.value * 0.1f);
        try { pl.AddRotationVelocity(new Vector3(heavy ? 9f : 3.5f, heavy ? -6f : -2f, 0f)); } catch { }
    }

    static void Pose(float t, HandItem_Melee m)
    {
        Vector2 want; float turn, mouth; float mouthRate = 30f; float gulp = 0f;
        if (state == State.Charging)
        {
            // k eases from 0 to 1 across minimumChargeAttackTime, which is floored at 0.05 s. The
            // rear offset grows to 55% of Heavy's, and a jitter stays small until the charge is
            // ready.
            float k = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / Mathf.Max(0.05f, m.minimumChargeAttackTime)));
            float noise = readyHeard ? 1f : 0.25f * k;
            want = Heavy.rear * (0.55f * k) + new Vector2(Mathf.Sin(Time.time * 47f), Mathf.Sin(Time.time * 39f + 1f)) * (0.0022f * noise);
            turn = Heavy.rearTurn * 0.5f * k + Mathf.Sin(Time.time * 33f) * 1.5f * noise;
            mouth = readyHeard ? 0.85f + 0.15f * Mathf.Sin(Time.time * 18f) : 0.3f + 0.45f * k;
            mouthRate = 8f;
        }
        else
        {
            Beat b = heavy ? Heavy : Nibble;
            if (t < b.wind)
            {
                float k = Mathf.SmoothStep(0f, 1f, t / b.wind);
                float shake = heavy ? Mathf.Sin(Time.time * 52f) * 0.003f * k : 0f;
                want = Vector2.Lerp(fromJerk, b.rear, k) + new Vector2(shake, -shake);
                turn = Mathf.Lerp(fromTurn, b.rearTurn, k);
                mouth = heavy ? 1f : 0.85f;
                mouthRate = heavy ? 10f : 30f;
            }
            else if (t < b.hit)
            {
                // The quadratic ease speeds the lunge up toward the hit. Heavy goes from rear to
                // lunge over 0.05 s.
                float k = (t - b.wind) / (b.hit - b.wind);
                k = k * k;
                want = Vector2.Lerp(b.rear, b.lunge, k);
                turn = Mathf.Lerp(b.rearTurn, b.lungeTurn, k);
                mouth = 1f;
                gulp = b.swell * k;
            }
            else if (t < b.hit + b.hold)
            {
                float thrash = flesh ? (heavy ? 6f : 2.5f) : 1f;
                want = b.lunge + new Vector2(Mathf.Sin(t * 70f), 0f) * (heavy ? 0.004f : 0.0015f);
                turn = b.lungeTurn + Mathf.Sin(t * 45f) * thrash;
                mouth = 0f; mouthRate = 40f; gulp = b.swell;
            }
            else
            {
                // The return spans back minus hit minus hold, floored at 0.01 s: 0.11 s for Nibble
                // and 0.17 s for Heavy. Offset, turn and gulp ease back to zero.
                float k = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - b.hit - b.hold) / Mathf.Max(0.01f, b.back - b.hit - b.hold)));
                want = Vector2.Lerp(b.lunge, Vector2.zero, k);
                turn = Mathf.Lerp(b.lungeTurn, 0f, k);
                // The mouth reopens gradually, reaching the value of Gap (0.25) as k reaches 1.
                mouth = k * Gap;
                mouthRate = 6f;
                gulp = b.swell * (1f - k);
            }
        }
        // Written every non-idle frame. Nothing here resets these values when the state goes Idle.
        WitheromeoShoulder.Jerk = want;
        WitheromeoShoulder.JerkTurn = turn;
        WitheromeoShoulder.Gulp = gulp;
        WitheromeoShoulder.MouthWant = mouth;
        WitheromeoShoulder.MouthRate = mouthRate;
    }
}
