using System;
using System.Collections.Generic;
using UnityEngine;

namespace HerobrineNotRemoved;

public partial class Herobrine : MonoBehaviour
{
    /// <summary>Turns the wanted move into held keys, changing them no faster than a hand could.</summary>
    private void ChooseKeys()
    {
        var want = new Vector3(wantMove.x, 0f, wantMove.z);
        int f = 0, s = 0;
        if (want.sqrMagnitude > 0.01f)
        {
            // nearest view-relative octant where the held one still is, or the goal's one.
            float off = Mathf.DeltaAngle(camYaw, Mathf.Atan2(want.x, want.z) * Mathf.Rad2Deg);
            // With no keys held, Atan2(0, 0) gives 0, which would read as forward; held keeps that
            // case out.
            bool held = keyF != 0 || keyS != 0;
            float h = Mathf.Atan2(keyS, keyF) * Mathf.Rad2Deg;
            if (held && Mathf.Abs(Mathf.DeltaAngle(off, h)) < 32f)
            {
                f = keyF;
                s = keyS;
            }
            else
            {
                // For example, off = -135 snaps to -135°, cos and sin are both about -0.71 and
                // round to -1, giving back and left. Every multiple of 45 gives keys in -1..1.
                float snap = Mathf.Round(off / 45f) * 45f * Mathf.Deg2Rad;
                f = Mathf.RoundToInt(Mathf.Cos(snap));
                s = Mathf.RoundToInt(Mathf.Sin(snap));
            }
        }
        // A wanted change before keysAt is dropped and tried again on the next call, so each key
        // set is held for a random 0.05 to 0.12 s.
        if ((f != keyF || s != keyS) && Time.time >= keysAt)
        {
            keyF = f;
            keyS = s;
            keysAt = Time.time + UnityEngine.Random.Range(0.05f, 0.12f);
        }
        if (wantVert != keyV && Time.time >= vertAt)
        {
            keyV = wantVert;
            vertAt = Time.time + UnityEngine.Random.Range(0.04f, 0.1f);
        }
        keySprint = wantSprint && keyF == 1 && !crouching && drawStart < 0f && !eating && Time.time >= sprintBlockedUntil;
        keyJump = wantJump;
    }

    /// <summary>The held keys' direction in the world, unit length at most.</summary>
    private Vector3 InputDir()
    {
        float yaw = camYaw * Mathf.Deg2Rad;
        var fwd = new Vector3(Mathf.Sin(yaw), 0f, Mathf.Cos(yaw));
        var right = new Vector3(fwd.z, 0f, -fwd.x);
        Vector3 m = fwd * keyF + right * keyS;
        // Diagonal keys give length √2 ≈ 1.41 and are cut to 1, so diagonals are no faster. A
        // single key passes unchanged.
        return m.sqrMagnitude > 1f ? m.normalized : m;
    }

    private float TopSpeed()
    {
        float speed = walking
            ? (keySprint ? SprintSpeed : WalkSpeed)
            : (keySprint ? Mathf.Max(CurrentSpeed(), 6f) : this.speed);
        if (crouching) speed *= SneakScale;
        if (drawStart >= 0f || eating) speed *= 0.2f;
        return speed;
    }

    /// <summary>Keeps him from pushing into the climber: the part of his level velocity
    /// that points at the climber is taken away.</summary>
    private void NoShove()
    {
        ENT_Player pl = ENT_Player.playerObject;
        if (pl == null || pl.dead) return;
        // Measured from the middle of the climber's body, not the feet.
        Vector3 at = (pl.cCon != null ? pl.cCon.bounds.center : pl.transform.position + Vector3.up) - transform.position;
        at.y = 0f;
        // Beyond 1.275 level units he is left alone. At almost zero distance there is no direction
        // to remove.
        if (at.magnitude >= 1.275f || at.sqrMagnitude < 0.0001f) return;
        Vector3 dir = at.normalized;
        // dir points at the climber, so a positive dot carries him into it.
        float into = Vector3.Dot(new Vector3(vel.x, 0f, vel.z), dir);
        // Only the part pointing into the climber is removed. For example, vel (1, 0, 0) with dir
        // (1, 0, 0) stops, while sideways or backing movement is kept.
        if (into > 0f) vel -= dir * into;
    }

    private void StepTick()
    {
        prevTickPos = transform.position;
        prevBodyYaw = bodyYaw;
        prevLimbAmount = limbAmount;
        ChooseKeys();
        if (walking) WalkTick(); else FlyTick();
        NoShove();
        // This runs after NoShove, so the reported velocity never includes the push into the
        // climber.
        velocity = vel / Tick;
        BodyTick();
        LimbTick();
    }

    // The flying level

    /// <summary>One flying tick: the keys push him, up and down too, then he moves and slows.</summary>
    private void FlyTick()
    {
        float accel = TopSpeed() * Tick * (1f - AirFriction) / InputScale;
        Vector3 drive = InputDir() * InputScale * accel;
        float vert = Mathf.Max(CurrentSpeed(), speed) * VerticalRatio * Tick;
        // With the 0.6 damping below, a held up or down key settles at vert per tick: v = 0.6v +
        // 0.4·vert gives v = vert.
        vel.y += keyV * vert * (1f - 0.6f);
        vel.x += drive.x;
        vel.z += drive.z;
        bool hit = Move(vel);
        vel.x *= AirFriction;
        vel.z *= AirFriction;
        vel.y *= 0.6f;
        if (hit) Landed();
    }

    /// <summary>One walking tick: jump, apply the keys, creep on an edge, move, and step onto what the run-up ran into.</summary>
    private void WalkTick()
    {
        // air holds grounded as it was before any jump this tick, so the jump tick still uses
        // ground acceleration and friction.
        bool air = grounded;
        float speed = TopSpeed() * Tick;
        float accel = speed * (1f - 0.91f * 0.6f) / InputScale;
        if (!air) accel *= 0.2f;
        bool jump = false;
        if (noJumpDelay > 0) noJumpDelay--;
        if (keyJumpTap)
        {
            keyJumpTap = false;
            if (air) jump = true;
        }
        else if (keyJump && air && noJumpDelay == 0)
        {
            jump = true;
            noJumpDelay = 10;       // a held jump waits before it hops again.
        }
        // Letting go of jump clears the wait, so a fresh press hops straight away.
        if (!keyJump) noJumpDelay = 0;
        if (jump)
        {
            vel.y = JumpSpeed;
            if (keySprint)
            {
                // a sprint jump adds a push along the way he faces.
                float yaw = camYaw * Mathf.Deg2Rad;
                vel += new Vector3(Mathf.Sin(yaw), 0f, Mathf.Cos(yaw)) * (speed * SprintJumpBoost);
            }
            grounded = false;
        }
        Vector3 drive = InputDir() * InputScale * accel;
        vel.x += drive.x;
        vel.z += drive.z;
        Vector3 from = transform.position;
        UpdateCrouch(new Vector3(vel.x, 0f, vel.z));
        WalkMove(vel, jump);
        float fric = air ? GroundFriction : AirFriction;
        vel.x *= fric;
        vel.z *= fric;
        vel.y = (vel.y - GravityTick) * 0.98f;
        if (grounded)
        {
            Vector3 moved = transform.position - from;
            // stepDist grows 0.48 per unit walked, so a step sounds about every 2.08 units.
            stepDist += new Vector2(moved.x, moved.z).magnitude / 1.25f * 0.6f;
            if (stepDist > nextStep)
            {
                // Counting from stepDist rather than nextStep means one long tick cannot queue
                // several steps.
                nextStep = stepDist + 1f;
                HerobrineFX.PlayNear(HerobrineFX.Step, transform.position, crouching ? 0.45f : 0.75f, 4f, 1f);
            }
        }
    }

    // The body and legs.

    /// <summary>Turns the body toward the way he is moving, or toward his look while attacking,
    /// never more than 50 degrees away from the look.</summary>
    private void BodyTick()
    {
        // The 0.0025 threshold on the scaled move means at least 0.0625 world units per tick.
        Vector3 moved = (transform.position - prevTickPos) / 1.25f;
        float want = bodyYaw;
        if (moved.x * moved.x + moved.z * moved.z > 0.0025f)
        {
            float way = Mathf.Atan2(moved.x, moved.z) * Mathf.Rad2Deg;
            want = Mathf.Abs(Mathf.DeltaAngle(camYaw, way)) > 95f ? way + 180f : way;   // backing away keeps facing the climber.
        }
        if (attackTime >= 0f) want = camYaw;
        bodyYaw += Mathf.DeltaAngle(bodyYaw, want) * 0.3f;
        float gap = Mathf.DeltaAngle(bodyYaw, camYaw);
        // For example, a gap of 70° turns the body 20°, leaving it exactly 50° from the look.
        if (Mathf.Abs(gap) > 50f) bodyYaw += gap - Mathf.Sign(gap) * 50f;
        bodyYaw = Mathf.Repeat(bodyYaw + 180f, 360f) - 180f;
    }

    /// <summary>The leg swing, following how far he moved this tick.</summary>
    private void LimbTick()
    {
        Vector3 moved = transform.position - prevTickPos;
        // The swing is full at 0.3125 world units per tick and eases 40% of the way toward that
        // each tick.
        float want = Mathf.Min(new Vector2(moved.x, moved.z).magnitude / 1.25f * 4f, 1f);
        limbAmount += (want - limbAmount) * 0.4f;
        limbSwing += limbAmount;
    }

    // What he does with what he sees.

    private void Think(ENT_Player pl, Vector3 from, Vector3 goal, float dist, bool sees)
    {
        bool dashing = dashStart >= 0f;
        switch (mode)
        {
            case Mode.Chase:
                // This gives roughly a 12% chance per second while the other conditions hold.
                // burst == 0 keeps a running burst from restarting.
                if (rage && holding == HeldItem.Pickaxe && burst == 0 && sees && dist > 5f
                    && UnityEngine.Random.value < Time.deltaTime * 0.12f)
                {
                    Hold(HeldItem.Bow);
                    burst = 3;
                    nextShotAt = Time.time + 0.25f;     // a beat to bring it up.
                    Plugin.Log.LogInfo("[herobrine] rage: the bow, three shots");
                }
                if (rage)
                {
                    if (holding == HeldItem.Pickaxe && sees && dist < 7f && dist > 2.2f && Time.time >= nextCircle)
                    {
                        SetMode(Mode.Circle, UnityEngine.Random.Range(0.6f, 1.2f));
                        circleSign = UnityEngine.Random.value < 0.5f ? -1f : 1f;
                        circleRadius = Mathf.Clamp(new Vector2(goal.x - from.x, goal.z - from.z).magnitude, 2.8f, 4f);
                        nextCircle = Time.time + UnityEngine.Random.Range(2.5f, 5f);
                    }
                }
                else if (sees && !dashing && dist > 7f && dist < 24f && Time.time >= nextStare)
                {
                    SetMode(Mode.Stare, UnityEngine.Random.Range(2.5f, 4.5f));
                    stareAltitude = transform.position.y;
                    nextStare = Time.time + UnityEngine.Random.Range(18f, 35f);
                    // An even count means the toggles end with the crouch off. There is a 55%
                    // chance of 6, 8 or 10 toggles, since the int Range excludes 6.
                    crouchTaps = UnityEngine.Random.value < 0.55f ? UnityEngine.Random.Range(3, 6) * 2 : 0;
                    crouchTapAt = Time.time + UnityEngine.Random.Range(0.6f, 1.2f);
                    Plugin.Log.LogInfo("[herobrine] staring");
                }
                else if (holding == HeldItem.Pickaxe && sees && dist < 6.5f && dist > 2.5f && Time.time >= nextCircle)
                {
                    // not every time he closes in, or it becomes a tell.
                    SetMode(Mode.Circle, UnityEngine.Random.Range(1.2f, 2.4f));
                    circleSign = UnityEngine.Random.value < 0.5f ? -1f : 1f;
                    circleRadius = Mathf.Clamp(new Vector2(goal.x - from.x, goal.z - from.z).magnitude, 3.2f, 4.5f);
                    nextCircle = Time.time + UnityEngine.Random.Range(7f, 14f);
                }
                break;
            case Mode.Stare:
                if (crouchTaps > 0 && Time.time >= crouchTapAt)
                {
                    crouchTaps--;
                    crouchTapped = !crouchTapped;
                    crouchTapAt = Time.time + UnityEngine.Random.Range(0.12f, 0.2f);
                }
                if (crouchTaps <= 0) crouchTapped = false;
                if (Time.time >= modeUntil || dist < 5f || !sees)
                {
                    crouchTapped = false;
                    SetMode(Mode.Chase, 0f);
                }
                break;
            case Mode.Circle:
                // He reverses direction with about a 60% chance per second.
                if (UnityEngine.Random.value < Time.deltaTime * 0.6f) circleSign = -circleSign;
                if (Time.time >= modeUntil || !sees)
                    SetMode(sees ? Mode.Lunge : Mode.Chase, sees ? 0.8f : 0f);
                break;
            case Mode.Lunge:
                if (Time.time >= modeUntil) SetMode(Mode.Chase, 0f);
                break;
        }
        // Setting lastHitAt when he goes back to the pickaxe stops the 30 s rule from handing the
        // bow straight back.
        if (holding == HeldItem.Pickaxe && Time.time - lastHitAt > 30f)
            Hold(HeldItem.Bow);
        else if (holding == HeldItem.Bow && dist < 4.5f && burst == 0)
        {
            Hold(HeldItem.Pickaxe);
            lastHitAt = Time.time;
        }
        if (holding == HeldItem.Pickaxe && !eating && sees && Time.time >= nextSwing)
        {
            // A crit swing comes only while he falls within 3.5. The pending crit is dropped when
            // he is flying, has been grounded for more than 0.3 seconds since the jump, or
            // 1.5 s have passed.
            if (critJump)
            {
                if (walking && !grounded && vel.y < 0f && dist < 3.5f)
                {
                    critJump = false;
                    Swing();
                    nextSwing = Time.time + AttackCooldown + UnityEngine.Random.Range(0f, rage ? 0.05f : 0.15f);
                    // The swing starts within 3.5, but damage lands only inside Reach, so some
                    // swings miss.
                    if (dist < Reach) Strike(pl, goal, true);
                }
                else if (!walking || (walking && grounded && Time.time - critJumpAt > 0.3f) || Time.time - critJumpAt > 1.5f)
                    critJump = false;        // it landed, or flying, so the next swing is a plain one.
            }
            else if (dist < 3.5f)
            {
                Swing();
                nextSwing = Time.time + AttackCooldown + UnityEngine.Random.Range(0f, rage ? 0.05f : 0.15f);
                if (dist < Reach) Strike(pl, goal, false);
            }
        }
    }

    /// <summary>The golden apple, held in his right hand and hidden until he eats.</summary>
    private void MakeApple()
    {
        if (!HerobrineBow.Load() || HerobrineBow.AppleMesh == null) return;
        appleGo = new GameObject("GoldenApple");
        appleGo.transform.SetParent(armR, false);
        appleGo.transform.localPosition = ApplePos;
        appleGo.transform.localRotation = AppleRot;
        appleGo.transform.localScale = Vector3.one * AppleScale;
        appleGo.AddComponent<MeshFilter>().sharedMesh = HerobrineBow.AppleMesh;
        appleGo.AddComponent<MeshRenderer>().sharedMaterial = HerobrineBow.AppleMat;
        appleGo.SetActive(false);
    }

    /// <summary>Shows exactly one thing in the arm's grip: the pickaxe, the bow, or the apple.</summary>
    private void ShowHeld()
    {
        if (scripted) return;      // a scare owns it until it hands it back.
        if (orbiting)
        {
            // while orbiting only the drawn pickaxe shows.
            HideHeld();
            if (weaponOut && pickGo != null) pickGo.SetActive(true);
            // Inactive renderers are included, so the list also covers hidden items.
            renderers = GetComponentsInChildren<Renderer>(true);
            return;
        }
        if (pickGo != null) pickGo.SetActive(!eating && !FireballBusy && holding == HeldItem.Pickaxe);
        if (bowGo != null) bowGo.SetActive(!eating && !FireballBusy && holding == HeldItem.Bow);
        if (appleGo != null) appleGo.SetActive(eating);
        if (flintGo != null) flintGo.SetActive(FireballBusy);
        renderers = GetComponentsInChildren<Renderer>(true);
    }

    private void AppleUpdate(float dt)
    {
        if (!eating)
        {
            bool want = rage
                ? vulnerable && rageApples > 0 && rageLife < RageLife * 0.6f && !FireballBusy
                : hasApple && banishes >= 10;
            // Without the apple model he never starts eating.
            if (want && appleGo != null)
            {
                eating = true;
                eatTicks = 0f;
                eatEffectsDone = 0;
                // Eating cancels any bow draw and pending crit.
                drawStart = -1f;
                critJump = false;
                ShowHeld();
                Plugin.Log.LogInfo(rage
                    ? $"[herobrine] rage at {rageLife:0.#}/{RageLife:0.#}: eating a golden apple ({rageApples} on him)"
                    : $"[herobrine] worn out {banishes} times: eating the golden apple");
            }
            return;
        }
        eatTicks += dt / Tick;
        int due = Mathf.FloorToInt(eatTicks);
        // Starting after the last tick handled plays each tick's effect once, even when one frame
        // spans several ticks. The count stays below EatTicks.
        for (int k = eatEffectsDone + 1; k <= due && k < EatTicks; k++)
        {
            int left = 32 - k;                          // the vanilla eating job's countdown
            // For example, k = 4 gives left = 28, which plays only when 28 is at most 25.
            if (left <= 25f && left % 4 == 0) { Crumbs(); HerobrineFX.PlayNear(HerobrineFX.Eat, Centre, 0.5f + 0.5f * UnityEngine.Random.Range(0, 2), 4f, (UnityEngine.Random.value - UnityEngine.Random.value) * 0.2f + 1f); }
        }
        eatEffectsDone = Mathf.Max(eatEffectsDone, due);
        if (eatTicks < EatTicks) return;
        eating = false;
        // Rage healing is capped at RageLife. Outside rage, banishes drops by 5 and never below 0.
        if (rage) { rageApples--; rageLife = Mathf.Min(RageLife, rageLife + RageLife * 0.2f); }
        else { hasApple = false; banishes = Mathf.Max(0, banishes - 5); }
        resistUntil = Time.time + 30f;
        ShowHeld();
        HerobrineFX.PlayNear(HerobrineFX.Burp, Centre, 0.5f, 4f, UnityEngine.Random.value * 0.1f + 0.9f);
        Plugin.Log.LogInfo($"[herobrine] ate the golden apple: worn out {banishes}/{BanishesToEnd}, resistance for 30 s");
    }

    /// <summary>Food crumbs from his mouth, thrown to the front.</summary>
    private void Crumbs()
    {
        var look = Quaternion.Euler(camPitch, camYaw, 0f);
        var mouth = transform.position + Vector3.up * (height * 0.9f);
        for (int i = 0; i < 5; i++)
        {
            Vector3 flake = look * new Vector3((UnityEngine.Random.value - 0.5f) * 0.1f, UnityEngine.Random.value * 0.1f + 0.1f, 0f) * 1.25f;
            HerobrineFX.Crumb(mouth + look * new Vector3((UnityEngine.Random.value - 0.5f) * 0.3f, -UnityEngine.Random.value * 0.6f - 0.3f, 0.6f) * 1.25f, flake);
        }
    }

    /// <summary>The swirl of particles while resistance is running.</summary>
    private void ResistParticles(float dt)
    {
        if (Time.time >= resistUntil) return;
        resistClock += dt;
        // This is a fixed-step loop, so there is at most a 50% chance per Tick elapsed, whatever
        // the frame rate. The remainder carries over.
        while (resistClock >= Tick)
        {
            resistClock -= Tick;
            if (UnityEngine.Random.value >= 0.5f)
            {
                var at = transform.position + new Vector3((UnityEngine.Random.value - 0.5f) * 0.4f * 2f, UnityEngine.Random.value * height, (UnityEngine.Random.value - 0.5f) * 0.4f * 2f);
                HerobrineFX.Swirl(at, ResistColour);
            }
        }
    }

    // --- The blink: searching for a spot first, moving there after ---

    private void Blink(ENT_Player pl)
    {
        // The collider stays off until FinishBlink turns it back on.
        if (col != null) col.enabled = false;   // his own collider stays out of the search.
        // A float.MinValue score lets any scored spot beat his current position.
        spot = new SpotSearch { blink = true, best = transform.position, bestScore = float.MinValue, startedAt = Time.time };
    }

    private void FinishBlink(Vector3 best)
    {
        Vector3 from = transform.position;
        HerobrineFX.Play(HerobrineFX.EndermanPortal, Centre, 1f);
        // prevTickPos is moved with him, so BodyTick and LimbTick do not read the blink as a huge
        // step that snaps the body or spikes the leg swing.
        transform.position = lastTickPos = prevTickPos = best;
        walking = grounded = wantLand = false;
        takeoffAt = -1f;
        search = null;
        vel = velocity = Vector3.zero;
        // An old path no longer starts from where he now stands.
        path.Clear();
        HerobrineFX.Portal(from, best, 0.8f, Height);
        HerobrineFX.Play(HerobrineFX.EndermanPortal, Centre, 1f);
        if (col != null) col.enabled = true;
    }

    /// <summary>The model, parked in the grip until it is wanted.</summary>
    private void MakeBow()
    {
        if (!HerobrineBow.Load()) return;
        bowGo = new GameObject("Bow");
        bowGo.transform.SetParent(armR, false);
        bowGo.transform.localPosition = BowPos;
        bowGo.transform.localRotation = BowRot;
        bowGo.transform.localScale = Vector3.one * BowScale;
        bowMf = bowGo.AddComponent<MeshFilter>();
        bowMr = bowGo.AddComponent<MeshRenderer>();
        bowGo.SetActive(false);
    }

    /// <summary>Takes a weapon out of the sack and into his hand, or puts it away.</summary>
    private void Hold(HeldItem h)
    {
        // Returning early on the same item stops repeated calls from resetting the draw and the
        // shot delay.
        if (h == holding) return;
        if (h == HeldItem.Bow && bowGo == null) return;     // no bow loaded: he keeps swinging.
        holding = h;
        drawStart = -1f;
        ShowHeld();
        if (h == HeldItem.Bow) nextShotAt = Time.time + 0.5f;
        renderers = GetComponentsInChildren<Renderer>(true);
        Plugin.Log.LogInfo(h == HeldItem.Bow ? "[herobrine] thirty seconds without a blow: the bow" : "[herobrine] back to the pickaxe");
    }

    private void ShowPull()
    {
        if (bowMf == null) return;
        int stage = 0;
        if (drawStart >= 0f)
        {
            float pull = (Time.time - drawStart) / Tick * Tick;
            // the draw shows in three stages by how long it has been held.
            stage = pull < 0.65f ? 1 : pull < 0.9f ? 2 : 3;
        }
        if (stage == bowStage) return;
        bowStage = stage;
        // Meshes and Mats need entries 0 to 3. Stage 0 is the bow at rest.
        bowMf.sharedMesh = HerobrineBow.Meshes[stage];
        bowMr.sharedMaterial = HerobrineBow.Mats[stage];
    }

    private void BowUpdate(ENT_Player pl, Vector3 goal, Vector3 eyes, float dist, bool sees, float dt)
    {
        // These two are exclusive: one always resets while the other grows.
        seenFor = sees ? seenFor + dt : 0f;
        lostFor = sees ? 0f : lostFor + dt;
        if (rage && switchBackAt > 0f && Time.time >= switchBackAt)
        {
            switchBackAt = -1f;                 // the short bow is done.
            Hold(HeldItem.Pickaxe);
            lastHitAt = Time.time;
        }
        if (holding != HeldItem.Bow || eating)
        {
            drawStart = -1f;
            return;
        }
        // Aim from the hand, ahead of the climber and above for the arrow's drop.
        Vector3 from = transform.position + Vector3.up * (height * 0.9f);
        float flight = Vector3.Distance(from, goal) / 75f;
        Vector3 vv = pl.cCon != null ? pl.cCon.velocity : Vector3.zero;
        // Leads by the climber's velocity over the flight time and raises the aim by half of
        // 25·t². For example, 15 units away gives t = 0.2 s and a rise of 0.5 × dropGuess.
        bowAim = goal + vv * flight * leadGuess + Vector3.up * (0.5f * 24.999998f * flight * flight * dropGuess);
        if (drawStart < 0f)
        {
            if (Time.time >= nextShotAt && seenFor >= (rage ? 0.1f : 0.6f) && dist < 35f)
            {
                drawStart = Time.time;
                // fixed for the whole draw, so it is also the whole of how bad a miss can be.
                leadGuess = UnityEngine.Random.Range(0.6f, 1.2f);
                dropGuess = UnityEngine.Random.Range(0.8f, 1.25f);
            }
            return;
        }
        float ticks = (Time.time - drawStart) / Tick;
        if (lostFor > 3f)                   // gone for long: let the draw go.
        {
            drawStart = -1f;
            nextShotAt = Time.time + 1f;
            return;
        }
        // The draw must last at least 5 ticks in rage or 20 otherwise, with at least 0.15 s of
        // current sight.
        if (ticks < (rage ? 5f : 20f) || !sees || seenFor < 0.15f) return;
        Vector3 dir = bowAim - from;
        float yaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
        float pitch = -Mathf.Atan2(dir.y, new Vector2(dir.x, dir.z).magnitude) * Mathf.Rad2Deg;
        bool onTarget = Mathf.Abs(Mathf.DeltaAngle(camYaw, yaw)) < 3.5f
                     && Mathf.Abs(camPitch - pitch) < 3.5f;
        // The arrow goes when the aim is within 3.5° on both axes, or after 60 ticks regardless.
        if (onTarget || ticks > 60f) Loose(ticks);
    }

    /// <summary>An arrow has landed: during a rage burst the bow stays out, otherwise he goes back to the pickaxe.</summary>
    internal void ArrowLanded()
    {
        if (rage && burst > 0) { lastHitAt = Time.time; return; }   // still firing; lastHitAt keeps the bow in hand.
        lastHitAt = Time.time;
        Hold(HeldItem.Pickaxe);
    }

    /// <summary>Lets the arrow go, with a power from how long the bow was drawn.</summary>
    private void Loose(float ticks)
    {
        float Tri() => (UnityEngine.Random.value - UnityEngine.Random.value) * 0.0172275f;

        // The curve gives power 1 at 20 ticks. For example, 10 ticks gives p = 0.5 and power (0.25
        // + 1) / 3 ≈ 0.42. The cap stops longer draws from going above 1.
        float power = ticks / 20f;
        power = (power * power + power * 2f) / 3f;
        if (power > 1f) power = 1f;
        drawStart = -1f;
        nextShotAt = Time.time + 5f;
        if (rage)
        {
            power = 1f;
            // The pre-decrement means a burst of 3 looses three arrows, 0.18 s apart; the third
            // one, or any rage shot with burst at 0, starts the switch back.
            if (burst > 0 && --burst > 0)
                nextShotAt = Time.time + 0.18f;     // the next arrow of the burst.
            else
            {
                burst = 0;
                switchBackAt = Time.time + 0.4f;
            }
        }
        // A draw this weak still uses up the shot and its 5 s wait, but no arrow leaves.
        if (power < 0.1f) return;
        float yaw = camYaw * Mathf.Deg2Rad;
        float pitch = camPitch * Mathf.Deg2Rad;
        Vector3 shot = (new Vector3(Mathf.Sin(yaw) * Mathf.Cos(pitch), -Mathf.Sin(pitch), Mathf.Cos(yaw) * Mathf.Cos(pitch))
                        + new Vector3(Tri(), Tri(), Tri())).normalized * (power * 3f * 1.25f);
        // His own motion is added to the shot; the vertical part is left out while he stands on
        // the ground.
        shot += new Vector3(vel.x, walking && grounded ? 0f : vel.y, vel.z);
        Vector3 at = transform.position + Vector3.up * (height * 0.9f - 0.125f);
        HerobrineArrow.Shoot(this, at, shot, power >= 1f, blockMask, "herobrine_arrow");
        HerobrineFX.PlayNear(HerobrineFX.BowShoot, at, 1f, 6f, 1f / (UnityEngine.Random.value * 0.4f + 1.2f) + power * 0.5f);
        Plugin.Log.LogInfo($"[herobrine] arrow loosed (power {power:0.##})");
    }

    /// <summary>A pickaxe blow on the climber: damage, shield check, knockback and the sound for its kind.</summary>
    private void Strike(ENT_Player pl, Vector3 goal, bool crit)
    {
        // However fast he swings, damaging blows stay at least HitCooldown apart.
        if (pl.dead || Time.time < hitAgain) return;
        hitAgain = Time.time + HitCooldown;
        lastHitAt = Time.time;
        bool sprintHit = keySprint && !crit;
        Vector3 dir = goal - Centre;
        // The push never points downward. A near-zero gap falls back to his forward direction.
        dir.y = Mathf.Max(dir.y, 0f);
        dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : transform.forward;
        // For example, a crit in rage deals 5 × 1.5 × 1.6 = 12 before scaling.
        float damage = 5f * (crit ? 1.5f : 1f) * (rage ? 1.6f : 1f);
        try
        {
            MCShield.StrongBlow = crit || sprintHit;
            pl.Damage(new Damageable.DamageInfo
            {
                amount = damage * pl.maxHealth / 20f,
                type = "herobrine",
                tags = new List<string>(),
                position = Centre,
                direction = dir,
                sourceObject = gameObject,
                intensity = crit ? 0.9f : 0.6f
            });
            MCShield.StrongBlow = false;
            // A block recorded in this same frame counts as blocking this blow, so no knockback
            // and no hit sound play.
            if (MCShield.BlockedFrame == Time.frameCount)
            {
                KnockedOffShield(pl.transform.position);
                Plugin.Log.LogInfo("[herobrine] his blow was blocked" + (crit || sprintHit ? " and the shield knocked aside" : ""));
                return;
            }
            float push = sprintHit ? 0.85499996f : BlowPush;
            if (!RhoScene.Frozen) pl.AddForce((dir + Vector3.up * 0.4f).normalized * push, "herobrine");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("[herobrine] strike: " + e.Message);
        }
        if (crit)
        {
            HerobrineFX.PlayNear(HerobrineFX.Crit, goal, 1f, 4f, 1f);
            HerobrineFX.Crits(goal, pl.cCon != null ? pl.cCon.radius * 2f : 0.8f, pl.cCon != null ? pl.cCon.height : 1.8f);
        }
        else if (sprintHit)
        {
            HerobrineFX.PlayNear(HerobrineFX.Knockback, goal, 1f, 4f, 1f);
            // A sprint hit slows his own level speed and stops sprinting for a short while, so the
            // next sprint hit needs a fresh sprint.
            vel.x *= 0.6f;
            vel.z *= 0.6f;
            sprintBlockedUntil = Time.time + UnityEngine.Random.Range(0.25f, 0.45f);
        }
        else
        {
            HerobrineFX.PlayNear(HerobrineFX.Strong, goal, 1f, 4f, 1f);
        }
        Plugin.Log.LogInfo($"[herobrine] struck the climber for {damage:0.#}{(crit ? " (critical)" : sprintHit ? " (sprinting)" : "")}");
    }

    /// <summary>Where to head next: straight at the goal when the way is clear, else along a searched path,
    /// trying a crouched path when a standing one is not found.</summary>
    private Vector3 Aim(Vector3 from, Vector3 goal, bool sees)
    {
        if (sees && Clear(from, goal))
        {
            path.Clear();
            search = null;
            noPathFor = 0f;
            return goal;
        }
        // A new search starts only when none is running and the repath time has passed or the goal
        // moved more than 2 units.
        if (search == null && (Time.time >= repathAt || (goal - lastGoal).sqrMagnitude > 4f))
        {
            lastGoal = goal;
            searchCrouch = false;
            search = aimSearch.Begin(from, goal, 0.45000002f, Height, blockMask, 4000, false);
        }
        if (search != null && search.Step(1.5f))
        {
            if (search.Found)
            {
                path.Clear();
                path.AddRange(search.Result);
                pathCrouch = searchCrouch;
                repathAt = Time.time + 0.4f;
                search = null;
            }
            else if (!searchCrouch)
            {
                searchCrouch = true;
                search = aimSearch.Begin(from, goal, 0.45000002f, CrouchHeight, blockMask, 4000, false);
            }
            else
            {
                path.Clear();
                repathAt = Time.time + 1.2f;
                search = null;
            }
        }
        // With no path he heads straight at the goal while noPathFor counts up.
        if (path.Count == 0)
        {
            noPathFor += Time.deltaTime;
            return goal;
        }
        noPathFor = 0f;
        while (path.Count > 1 && (path[0] - from).sqrMagnitude < 0.5f) path.RemoveAt(0);
        // He checks at most 8 points ahead, farthest first, and only once every 0.1 seconds.
        if (Time.time >= nextSkip)
        {
            nextSkip = Time.time + 0.1f;
            // skip ahead to the furthest of the next points he can already reach in a straight line.
            for (int i = Mathf.Min(path.Count - 1, 8); i > 0; i--)
            {
                if (Clear(from, path[i]))
                {
                    path.RemoveRange(0, i);
                    break;
                }
            }
        }
        return path[0];
    }
}
