using System;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace HerobrineNotRemoved;

public partial class Herobrine : MonoBehaviour
{
    internal bool Hurt(float amount, Vector3 from, bool knock = true)
    {
        if (scripted) { Touch(); return false; }          // standing still: nothing lands
        if (rage) return RageHurt(amount, from, knock);
        if (Banished || amount <= 0f) return false;

        // MC i-frames: a new swing only lands when it's harder than the last one in the
        // window. The knockback only follows on a NEW swing, exactly like hurt_resistant_time.
        var freshSwing = Time.time >= hurtUntil;
        if (freshSwing)
        {
            // Both the window length and the recorded amount reset only on a fresh swing, so a
            // flurry of equal hits inside the half second does nothing after the first.
            lastHurt = amount;
            hurtUntil = Time.time + 0.5f;
            // Knock back away from the hit; on the ground he's also lifted off it.
            var away = transform.position - from;
            away.y = 0f;
            // A hit from exactly his own position has no horizontal direction; he is pushed
            // backward along his facing instead of normalizing a zero vector.
            away = away.sqrMagnitude > 0.0001f ? away.normalized : -transform.forward;
            var burst = 0.3f;
            // Half the current horizontal speed is kept and the burst added, so repeated knocks
            // stack but decay rather than adding up fully.
            if (knock) vel = new Vector3(vel.x * 0.5f + away.x * burst, vel.y,
                                         vel.z * 0.5f + away.z * burst);
            if (knock && walking && grounded)
            {
                // The lift is capped at the burst itself, so a hit taken while already rising
                // can't launch him higher than one burst.
                vel.y = Mathf.Min(burst, vel.y * 0.5f + burst);
                grounded = false;
            }
            HerobrineFX.PlayNear(HerobrineFX.Hurt, Centre, 1f, 4f, 1f + (UnityEngine.Random.value - UnityEngine.Random.value) * 0.2f);
        }
        else if (amount <= lastHurt) return false;        // inside the window, no stronger
        else
        {
            // Only the excess over the earlier hit counts. A 3 landing after a 2 in the same
            // window deals 1, and lastHurt becomes 3 again.
            amount -= lastHurt;                           // damage only, knock spent
            lastHurt = amount + lastHurt;
        }

        // Halving comes after the i-frame subtraction, so Resistance halves only what actually
        // lands.
        if (Time.time < resistUntil) amount *= 0.5f;      // Resistance is half damage
        tiredness += amount;
        Plugin.Log.LogInfo($"[herobrine] hurt {amount:0.##} ({tiredness:0.##}/{TiredAt:0.##}){(Time.time < resistUntil ? " resisting" : "")}");
        if (tiredness >= TiredAt)
        {
            // Tiredness is cleared before Banish so he comes back with a fresh count, and the true
            // return tells the caller this hit sent him away.
            tiredness = 0f;
            Banish();
            return true;
        }
        if (eating)
        {
            // Struck mid-bite: a short blink away after a moment.
            teleportNear = true;
            // An already scheduled teleport is left at its time, so further bites of damage don't
            // keep pushing it later.
            if (teleportAt < 0f) teleportAt = Time.time + 0.1f;
        }
        return false;
    }

    internal void TeleportSoon()
    {
        // Only schedules when nothing is pending; a negative teleportAt means none is queued.
        if (teleportAt < 0f) teleportAt = Time.time + 0.15f;
    }

    // The red hurt material for the base look; other looks get theirs from FadingHurt.
    static Material HurtMat(Look look)
    {
        // Only the base look builds and caches its texture here, once, in the shared hurtMat.
        if (look != default(Look)) return FadingHurt(look);
        if (hurtMat == null)
        {
            var src = Skin();
            var tex = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp
            };
            var px = src.GetPixels32();
            // Each channel is scaled and red gets a 30% lift; alpha stays as it was so the skin's
            // cutouts survive.
            for (int i = 0; i < px.Length; i++)
                px[i] = new Color32((byte)(px[i].r * 0.7f + 255f * 0.30f),
                                    (byte)(px[i].g * 0.7f),
                                    (byte)(px[i].b * 0.7f), px[i].a);
            tex.SetPixels32(px);
            tex.Apply(false);
            hurtMat = new Material(SkinMat()) { name = "Herobrine_Hurt", mainTexture = tex };
        }
        return hurtMat;
    }

    void ShowHurt()
    {
        if (bodyParts == null) return;
        // While the Steve look shows, or was showing, note whether it still does and when.
        var look = Fading();
        // Once showingSteveAt is set it stays positive, so the time is stamped every frame from
        // then on, also after the look changes away.
        if (look == Look.Steve || showingSteveAt > 0f)
        {
            showingSteve = look == Look.Steve;
            showingSteveAt = Time.time;
        }
        var want = Time.time < hurtUntil ? HurtMat(look) : LookMat(look);
        // The material is assigned only when it differs, to avoid touching every renderer each
        // frame.
        foreach (var r in bodyParts)
            if (r != null && r.sharedMaterial != want) r.sharedMaterial = want;
    }

    // Banished enough to count as gone. Drops a pickaxe where he stood, then goes.
    internal void Defeat()
    {
        // The drop point is taken before anything else, while the object still exists.
        var drop = Centre;
        Plugin.Log.LogInfo($"[herobrine] defeated after {banishes} banishment(s)");
        HerobrineTheme.Cut();
        Datamosh.Trigger(2f, null);

        // The flag that records he's gone, outside the rage fight and the End.
        if (!rage && !EndDimension.Inside)
            try { CL_GameManager.SetGameFlag("hnr-herobrine-gone", true, "", false, false); }
            catch (Exception e) { Plugin.Log.LogWarning("[herobrine] gone flag: " + e.Message); }
        try { MCItems.Spawn("diamodn_pickaxe", 1, drop, null); }
        catch (Exception e) { Plugin.Log.LogWarning("[herobrine] pickaxe: " + e.Message); }

        // Removed from the registry before Destroy; OnDestroy removes again, so the list must
        // tolerate a missing entry.
        HerobrineManager.All.Remove(this);
        Destroy(gameObject);
    }

    internal void Banish()
    {
        if (Banished) return;
        // The count goes up before the check, so with BanishesToEnd of 3 the third send-off
        // defeats him instead of banishing.
        if (++banishes >= BanishesToEnd) { Defeat(); return; }   // enough times: he stays gone
        // Called away, MC "banished": out of the world for 3 seconds, then back somewhere else.
        backAt = Time.time + 3f;
        // Any pending teleport or crit is cleared so nothing fires during the 3 seconds away or
        // right after he returns.
        teleportAt = -1f;
        teleportNear = false;
        critJump = false;
        // Cleared so he doesn't come back still in i-frames or showing the hurt material.
        hurtUntil = -1f;
        // Dissolves away - soul bursts up, the wither sigh plays once to mark it.
        HerobrineFX.Souls(Centre, height, 28);
        HerobrineFX.Play(HerobrineFX.WitherHurt, Centre, 1f);
        Show(false);
        drawStart = -1f;
        velocity = intent = vel = Vector3.zero;
        path.Clear();
        SetMode(Mode.Chase, 0f);
        Plugin.Log.LogInfo("[herobrine] banished for 3 s");
    }

    void Show(bool on)
    {
        if (renderers != null)
            foreach (var r in renderers) if (r != null) r.enabled = on;
        if (col != null) col.enabled = on;
    }

    // Starts the hunt for a spot to come back to near the player. The search runs over the
    // following frames in StepSpot and lands him at the best spot found, even when none is
    // open.
    void Return(ENT_Player pl, bool rested = false)
    {
        FireballAbort();
        rageLandSince = -1f;
        backAt = -1f;
        // The collider stays off through the whole multi-frame search; FinishReturn turns it back
        // on via Show(true).
        if (col != null) col.enabled = false;   // no residue mid-search
        SetHeight(Height);
        crouching = false;

        // bestScore starts at -1, below every real score of zero or more, so the first probed
        // candidate always becomes best; until then best is where he stands.
        spot = new SpotSearch
        {
            rested = rested, best = transform.position, bestScore = -1f, startedAt = Time.time,
        };
        // Work begins on the next frame (in StepSpot), spread over several frames.
    }

    // One frame's worth of the hunt for a landing spot. Random candidates are probed
    // (fits, not inside solid, a clear sweep to the player) within a small per-frame time
    // budget; at most two candidates without a clear line get a path search, stepped over
    // the following frames. Once enough are tried, or time is up, he lands at the best spot
    // found. A blink goes the same way, only with a shorter hop from where he stands.
    void StepSpot(ENT_Player pl)
    {
        var sp = spot;
        var around = pl.cCon != null ? pl.cCon.bounds.center : pl.transform.position;
        var eye = pl.cam != null ? pl.cam.transform.position : around;
        var fwd = pl.cam != null ? pl.cam.transform.forward : Vector3.forward;
        // A blink probes half as many spots as a return.
        int tries = sp.blink ? 24 : 48;
        var from = transform.position;
        // The budget is measured per call, so each frame gets its own fresh slice.
        spotClock.Restart();
        for (;;)
        {
            float age = Time.time - sp.startedAt;
            bool hungry = age >= 0.5f;
            // After one second any running path search is dropped and the best spot so far is
            // used, even if it is only the starting position.
            if (age >= 1f) { sp.astar = null; break; }   // out of time: take the best found

            // What's left of this frame's budget: 1.5 ms, 4 ms once the hunt runs long.
            float work = (hungry ? 4f : 1.5f) - (float)spotClock.Elapsed.TotalMilliseconds;
            // Returning here keeps the SpotSearch alive; the next frame resumes where this one
            // stopped.
            if (work <= 0f) return;

            if (sp.astar != null)                    // the candidate's own search, budgeted
            {
                // A minimum of 0.2 ms keeps the path search moving even when the frame budget is
                // nearly gone.
                if (!sp.astar.Step(Mathf.Max(0.2f, work))) return;
                // A found path scores 1, between an open line (2) and no way at all (0).
                int way = sp.astar.Found ? 1 : 0;
                sp.astar = null;
                ScoreSpot(sp, sp.candCentre, sp.candFeet, way, around, eye, fwd);
                continue;
            }

            // A return stops early once a spot scores 22 or more; a blink always uses all its
            // tries.
            if (sp.tried >= tries || (!sp.blink && sp.bestScore >= 22f)) break;
            sp.tried++;
            var dir = UnityEngine.Random.onUnitSphere;
            Vector3 centre, crouched;
            if (sp.blink)
            {
                // A blink: a short, flattened hop from where he stands.
                dir.y *= 0.3f;
                // Here crouched holds the feet position and is tested at his current height.
                crouched = from + dir.normalized * UnityEngine.Random.Range(4f, 8f);
                if (!Fits(crouched, height)) continue;
                centre = crouched + Vector3.up * (height * 0.5f);
                if (InsideSolid(centre)) continue;
            }
            else
            {
                dir.y *= 0.4f;
                dir.Normalize();
                centre = around + dir * UnityEngine.Random.Range(5f, 9f);
                // For a return the candidate is the body centre; the feet sit 1.125 below it.
                crouched = centre - Vector3.up * 1.125f;       // feet at waist height
                if (!Fits(crouched, Height)) continue;             // enough headroom to straighten up
                if (InsideSolid(centre)) continue;
            }
            var delta = around - centre;
            var dist = delta.magnitude;
            var toFeet = centre - Vector3.up * 1.125f;
            // The open line counts with up to 0.05 of shortfall, so a sweep stopping just
            // short of the player still passes.
            if (dist < 0.01f || Sweep(toFeet, Height, delta / dist, dist, out _) >= dist - 0.05f)
            {
                ScoreSpot(sp, centre, crouched, 2, around, eye, fwd);
                continue;
            }
            // No open line to the player: a few searched spots only, the search running on
            // the frames after this one.
            if (sp.searches < 2 && !hungry)
            {
                sp.searches++;
                sp.candCentre = centre;
                sp.candFeet = crouched;
                // The 0.4 + 0.05 radius is the capsule radius with a small margin.
                sp.astar = spotSearch.Begin(centre, around, 0.4f + 0.05f, CrouchHeight, blockMask, 700);
                continue;
            }
            ScoreSpot(sp, centre, crouched, 0, around, eye, fwd);
        }

        // Cleared before finishing so UpdateInner stops calling StepSpot from the next frame.
        spot = null;
        if (sp.blink) FinishBlink(sp.best);
        else FinishReturn(sp.best, sp.bestScore, sp.rested);
    }

    // The way outranks everything: a reachable spot always beats one that isn't. Between
    // equals, a return prefers spots out of the player's sight and view; a blink prefers
    // the spot farthest from the player.
    void ScoreSpot(SpotSearch sp, Vector3 centre, Vector3 feet, int way,
                   Vector3 around, Vector3 eye, Vector3 fwd)
    {
        float score;
        if (sp.blink)
        {
            // The way term of 100 per level outweighs any plausible distance, so distance only
            // breaks ties within a way level.
            score = way * 100f + Vector3.Distance(feet, around) + UnityEngine.Random.value;
        }
        else
        {
            // Sight and view add at most 2, so ranking by way holds as long as its weight, 10,
            // exceeds 2.
            score = way * 10;
            if (!Physics.Linecast(eye, centre, blockMask, QueryTriggerInteraction.Ignore))
                score += 1f;
            if (Vector3.Dot(fwd, (centre - eye).normalized) < 0.2f) score += 1f;
        }
        // Strictly greater: on equal scores the earlier candidate is kept.
        if (score > sp.bestScore) { sp.bestScore = score; sp.best = feet; }
    }

    void FinishReturn(Vector3 best, float bestScore, bool rested)
    {
        if (bestScore < 15f)
            Plugin.Log.LogInfo("[herobrine] no open way from anywhere he could land; landing anyway");
        var from = transform.position;
        // The departure sound plays only if he was visible; after a banishment the renderers are
        // off.
        if (renderers != null && renderers.Length > 0 && renderers[0] != null && renderers[0].enabled)
            HerobrineFX.Play(HerobrineFX.EndermanPortal, Centre, 1f);
        // The tick positions are set too, so interpolation doesn't smear him across the jump.
        transform.position = lastTickPos = prevTickPos = best;
        // A rested return, after banishment or from lava, shows the portal only at the landing
        // spot instead of from where he was.
        HerobrineFX.Portal(rested ? best : from, best, 0.8f, Height);
        walking = grounded = wantLand = false;
        takeoffAt = -1f;
        search = null;
        velocity = intent = vel = Vector3.zero;
        path.Clear();
        stuckFor = noPathFor = 0f;
        Show(true);
        HerobrineFX.Play(HerobrineFX.EndermanPortal, Centre, 1f);
        Plugin.Log.LogInfo($"[herobrine] back at {best}");
    }

    void OnDestroy()
    {
        StormCallGone();
        HerobrineManager.All.Remove(this);
        if (fbBall != null) Destroy(fbBall.gameObject);
        // Leaving the rage fight takes its spawned mobs with it.
        if (rage) MCMob.VanishAll();
    }

    // Body centre: the bounding box's midpoint.
    Vector3 Centre => transform.position + Vector3.up * (height * 0.5f);

    void SetHeight(float h)
    {
        height = h;
        // The collider's centre sits at half height so its base stays at the feet.
        if (col != null) { col.height = h; col.center = Vector3.up * (h * 0.5f); }
    }

    // Capsule end points for a body of height h standing at feet, 0.4 in from top and bottom.
    static void Ends(Vector3 feet, float h, out Vector3 a, out Vector3 b)
    {
        a = feet + Vector3.up * 0.4f;
        // With the 0.4 radius, each end cap reaches exactly the feet and the top of the head. h
        // should be at least 0.8 or the ends cross.
        b = feet + Vector3.up * (h - 0.4f);
    }

    bool Fits(Vector3 feet, float h)
    {
        Ends(feet, h, out var a, out var b);
        return !Physics.CheckCapsule(a, b, 0.4f, blockMask,
                                     QueryTriggerInteraction.Ignore);
    }

    // True when the centre is sealed in: at least four of the outward rays hit the back
    // face of a mesh collider - a block wall seen from inside.
    bool InsideSolid(Vector3 centre)
    {
        // The global setting is restored in finally so other physics queries aren't left hitting
        // back faces.
        bool old = Physics.queriesHitBackfaces;
        Physics.queriesHitBackfaces = true;
        int sealed_ = 0;
        try
        {
            foreach (var dir in Outward)
                if (Physics.Raycast(centre, dir, out var hit, 60f, blockMask,
                                    QueryTriggerInteraction.Ignore)
                    && hit.collider is MeshCollider && Vector3.Dot(hit.normal, dir) > 0.01f)
                    sealed_++;
        }
        finally { Physics.queriesHitBackfaces = old; }
        return sealed_ >= 4;
    }

    float Sweep(Vector3 feet, float h, Vector3 dir, float dist, out RaycastHit hit)
    {
        Ends(feet, h, out var a, out var b);
        if (Physics.CapsuleCast(a, b, 0.37f, dir, out hit,
                                dist + SkinWidth, blockMask, QueryTriggerInteraction.Ignore))
            return Mathf.Max(0f, hit.distance - SkinWidth);
        return dist;
    }

    bool Clear(Vector3 fromCentre, Vector3 toCentre)
    {
        var delta = toCentre - fromCentre;
        float dist = delta.magnitude;
        // Under 0.01 apart counts as clear, which also avoids dividing by a near-zero length.
        if (dist < 0.01f) return true;
        var feet = fromCentre - Vector3.up * (height * 0.5f);
        return Sweep(feet, height, delta / dist, dist, out _) >= dist - 0.01f;
    }

    bool Sees(Vector3 from, Vector3 to)
    {
        var d = to - from;
        float dist = d.magnitude;
        return dist < 0.01f
            || !Physics.SphereCast(from, 0.2f, d / dist, out _, dist, blockMask, QueryTriggerInteraction.Ignore);
    }

    void Depenetrate()
    {
        if (col == null) return;
        Ends(transform.position, height, out var a, out var b);
        int n = Physics.OverlapCapsuleNonAlloc(a, b, 0.4f, overlapHits,
                                               blockMask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < n; i++)
        {
            var other = overlapHits[i];
            if (other == null || other == col) continue;
            // Other colliders anywhere in the player's hierarchy are skipped too.
            if (other.GetComponentInParent<ENT_Player>() != null) continue;  // never shove him off you
            try
            {
                if (Physics.ComputePenetration(col, transform.position, transform.rotation,
                    other, other.transform.position, other.transform.rotation,
                    out var dir, out float depth))
                    transform.position += dir * Mathf.Min(depth, 0.25f);   // a small push out per frame
            }
            catch { }
        }
    }

    void SetMode(Mode m, float seconds)
    {
        mode = m;
        modeUntil = Time.time + seconds;
    }

    void Update()
    {
        // While frozen or paused, the whole frame is skipped, timers included.
        if (RhoScene.Frozen || (rage && Pinned) || InStasis || Dungeon.Active) return;
        frameClock.Restart();
        UpdateInner();
        double frame = frameClock.Elapsed.TotalMilliseconds;
        if (frame > 4.0 && SceneClock.Now >= slowLogAt)
        {
            slowLogAt = SceneClock.Now + 2f;
            Plugin.Log.LogInfo($"[herobrine] slow frame: {frame:0.0} ms (mode {mode}, {(walking ? "walking" : "flying")}, path {path.Count}, searching {search != null}, landing {spot != null})");
        }
    }

    void UpdateInner()
    {
        var pl = ENT_Player.playerObject;
        // Not spawned by command and with no active MinerInv, he removes himself, the same as when
        // the player changes.
        if (pl == null || pl != owner || (!fromCommand && !MinerInv.Active))
        { Destroy(gameObject); return; }
        // With the step capped at 0.1 s, a long frame runs slower instead of moving him further.
        float dt = Mathf.Min(Time.deltaTime, 0.1f);   // a hitch shouldn't fling him through terrain
        if (dt <= 0f) return;
        if (scripted) { Stand(pl, dt); return; }
        if (orbiting)
        { if (seized != Seize.None) LorladorTick(pl, dt); else OrbitTick(pl, dt); return; }
        // Nothing else runs while the landing spot is being found, minions included.
        if (spot != null) { StepSpot(pl); return; }              // landing spot still being worked out

        MinionsUpdate(pl);

        if (Banished)   // called away: says nothing, does nothing, until he comes back somewhere new
        {
            if (Time.time >= backAt) Return(pl, rested: true);
            return;
        }

        // In the rage arena's lava: back near the player in a moment.
        if (rage && EndDimension.ArenaUp && transform.position.y < EndDimension.LavaY + 0.05f)
        {
            Plugin.Log.LogInfo("[herobrine] rage: in the lava - back near the climber");
            HerobrineFX.Portal(transform.position, transform.position, 0.4f, Height);
            HerobrineFX.PlayNear(HerobrineFX.EndermanPortal, transform.position + Vector3.up, 1f, 4f, 1f);
            velocity = intent = vel = Vector3.zero;
            Return(pl, rested: true);
            return;
        }

        // Something else put him out of view; show him again.
        if (renderers != null && renderers.Length > 0 && renderers[0] != null && !renderers[0].enabled)
            Show(true);

        ShowHurt();

        if (teleportAt >= 0f && Time.time >= teleportAt)
        {
            teleportAt = -1f;
            if (teleportNear) { teleportNear = false; Plugin.Log.LogInfo("[herobrine] struck while eating: a step away"); Blink(pl); return; }
            Plugin.Log.LogInfo("[herobrine] struck through: teleporting away"); Return(pl); return;
        }

        AppleUpdate(dt);
        ResistParticles(dt);

        var around = pl.cCon != null ? pl.cCon.bounds.center : pl.transform.position + Vector3.up;
        var eye = pl.cam != null ? pl.cam.transform.position : around;

        if (FireballUpdate(pl, around, eye, dt)) { Animate(dt); FireballPlaceBall(); return; }   // the thrown pickaxe, in the open

        if (Vector3.Distance(Centre, around) > FarAway && Time.time >= farCooldown)
        { farCooldown = Time.time + 3f; Plugin.Log.LogInfo("[herobrine] too far: teleporting near"); Return(pl); return; }

        Depenetrate();                    // a bit of wall getting inside can't be climbed back out of
        // His own collider is off during movement and queries and switched on again at the end of
        // the frame; an early return leaves it off.
        if (col != null) col.enabled = false;             // he walks through the world; his own box's in the way of everything
        // Every 0.2 s: if his centre has ended up sealed inside solid geometry, no path can
        // get him out - he teleports instead.
        if (Time.time >= solidCheckAt)
        {
            solidCheckAt = Time.time + 0.2f;
            if (InsideSolid(Centre))
            {
                Plugin.Log.LogInfo("[herobrine] inside something solid: teleporting out");
                Return(pl);
                return;
            }
        }
        var c = Centre;
        float dist = Vector3.Distance(c, around);
        bool sees = Sees(c + Vector3.up * (height * 0.35f), eye);
        seesNow = sees;

        Think(pl, c, around, dist, sees);                  // hears, watches footing, notes lava
        BowUpdate(pl, around, eye, dist, sees, dt);        // and keeps aim on the bow

        WatchGround(pl, dt);
        NoteWanting();

        // From here on he's either walking or flying; whichever, every choice below is a throttle + aim.
        if (walking) WalkChecks(pl, around, dt);
        else UpdateLanding(pl, around);

        Decide(c, around, eye, dist, sees, dt);
        MouseLook(dt);

        tickClock += dt;
        // At most 4 ticks per frame; the surplus is dropped so a long stall doesn't cause a burst
        // of catch-up ticks.
        for (int i = 0; tickClock >= Tick && i < 4; i++)
        { tickClock -= Tick; StepTick(); }
        if (tickClock > Tick) tickClock = 0f;

        TrackProgress(around, wantMove, dt);

        if (col != null) col.enabled = true;

        Ambient(pl, sees, dist);
        Animate(dt);
    }

    // Picks heading, throttle, jumps and where to look for this frame, walking or flying.
    void Decide(Vector3 from, Vector3 goal, Vector3 eyes, float dist, bool sees, float dt)
    {
        wantSprint = wantJump = false;
        wantMove = Vector3.zero;
        lookAt = eyes;                                    // watch what it's chasing, as a player would

        switch (mode)
        {
            case Mode.Chase:
            case Mode.Lunge:
            {
                // Walking heads straight for the player; flying aims through Aim.
                var target = walking ? goal : Aim(from, goal, sees);
                wantMove = Steer(target, from, walking);

                if (holding == HeldItem.Bow && (sees && dist < 11f))
                {
                    if (Time.time >= strafeFlipAt)
                    {
                        strafeSign = -strafeSign;
                        strafeFlipAt = Time.time + UnityEngine.Random.Range(0.8f, 2.2f);
                    }
                    var flat = goal - from; flat.y = 0f;
                    var side = Vector3.Cross(Vector3.up, flat.normalized) * strafeSign;
                    // Inside 7 he also backs off while strafing so the bow keeps its range.
                    var back = dist < 7f ? -flat.normalized * 0.8f : Vector3.zero;
                    wantMove = Steer(from + side + back, from, walking);
                }
                else
                {
                    // A little sideways wander while closing in from afar in a plain chase.
                    if (sees && dist > 6f && mode == Mode.Chase)
                    {
                        var side = Vector3.Cross(Vector3.up, wantMove).normalized;
                        wantMove += side * ((Mathf.PerlinNoise(seed, Time.time * 0.35f) - 0.5f) * 0.6f);
                    }
                    // Walking, he sprints at a seen player within 9; flying, when farther than 8
                    // or wanting to walk.
                    wantSprint = dashStart >= 0f || mode == Mode.Lunge || (walking ? (sees && dist < 9f) : dist > 8f || WantsToWalk);
                    if (!sees) lookAt = walking ? goal : (target + Vector3.up * (height * 0.35f));
                }
                break;
            }
            case Mode.Circle:
            {
                var flat = goal - from; flat.y = 0f;
                var side = Vector3.Cross(Vector3.up, flat.normalized) * circleSign;
                float rel = flat.magnitude - circleRadius;
                // The radial push is clamped to ±1, reached at half a unit off circleRadius.
                var mv = side * 1.2f + flat.normalized * Mathf.Clamp(rel * 2f, -1f, 1f);   // circle + close/back off to keep distance
                mv.y = walking ? 0f : Mathf.Clamp((goal.y - from.y) * 0.5f, -1f, 1f);      // flying: drift toward his height
                wantMove = Steer(from + mv, from, walking);
                break;
            }
            case Mode.Stare:
                break;                                    // wantMove stays 0 (Decide resets it); lookAt stays put
        }

        if (holding == HeldItem.Bow && !eating && (drawStart >= 0f || sees)) lookAt = bowAim;   // still loosing, or still in his sights

        // Eating: back away from the player, at a walk.
        if (eating)                   // and nothing but eating, until he's finished
        {
            var away = from - goal; if (walking) away.y = 0f;
            wantMove = Steer(from + away.normalized * 2f, from, walking);
            wantSprint = false;
            lookAt = eyes;
        }

        if (critJump) wantSprint = false;

        // Walking, close in with nothing in hand: a crit jump half the time, tried at most
        // once a second, timed for the next swing.
        if (walking && grounded && holding == HeldItem.None && !eating && !critJump && sees && dist < 3.8f && dist > 1.2f
            && Time.time >= nextCritTry && Time.time >= nextSwing - 0.3f)
        { nextCritTry = Time.time + 1f; if (UnityEngine.Random.value < 0.5f && Fits(transform.position + Vector3.up * 1.5f, height)) { critJump = true; critJumpAt = Time.time; } }

        // Right at the player: drop the part of the move that pushes into him.

        var toGoal = goal - from; toGoal.y = 0f;

        // Within 1.275 horizontally, the part of the move toward the player is removed; sideways
        // and backing off remain.
        if (toGoal.magnitude < 1.275f && toGoal.sqrMagnitude > 0.0001f)

        { var g = toGoal.normalized; float back = Vector3.Dot(new Vector3(wantMove.x, 0f, wantMove.z), g); if (back > 0f) wantMove -= g * back; }

        // A crit jump presses jump only during its first 0.15 s.
        bool criting = critJump && walking && grounded && Time.time - critJumpAt < 0.15f;

        if (walking)
        {
            var flat = new Vector3(wantMove.x, 0f, wantMove.z);

            if (criting)
                wantJump = true;

            // On the ground and moving: ledges, steps and hops.
            if (grounded && flat.sqrMagnitude > 0.01f && takeoffAt < 0f)
            {
                var dir = flat.normalized;

                // At a ledge, unless the player is on lower ground: in rage he stops,
                // otherwise he takes off.
                var ahead = transform.position + dir * 0.9f;
                // The ledge is ignored when the player's floor is more than a block below, so he
                // follows down.
                if (!FloorRay(ahead + Vector3.up * 0.75f, Vector3.down, 1.95f, out _)
                    && (playerFloor.y > transform.position.y - 1f))
                {
                    if (rage) wantMove.x = wantMove.z = 0f;
                    else TakeOff("an edge");
                }

                float ahead0 = Sweep(transform.position + Vector3.up * 0.75f, Mathf.Max(height - 0.75f, 0.85f), dir, 0.6f, out _);
                // A step up: blocked low ahead but open one and a half higher with room to stand
                // there.
                if (ahead0 < 0.6f
                    && Sweep(transform.position + Vector3.up * 1.5f, height, dir, 0.8f, out _) >= 0.8f
                    && Fits(transform.position + Vector3.up * 1.5f, height))
                    wantJump = true;
                if (criting)
                    wantJump = true;

                // Sprinting at a seen player with open room ahead: hop along.
                if (wantSprint && sees && dist > 6f && Fits(transform.position + Vector3.up * 1.5f, height))
                {
                    var air2 = Sweep(transform.position + Vector3.up * 0.75f, Mathf.Max(height - 0.75f, 0.85f), dir, 2.5f, out _);
                    if (air2 >= 2.5f) wantJump = true;
                }
            }
        }
        else
        {
            var mag = wantMove.magnitude;
            float upness = mag > 0.0001f ? wantMove.y / mag : 0f;
            // Between 0.2 and 0.4 of lift the previous vertical input is kept, so small changes
            // don't make it flicker.
            int vert = upness > 0.4f ? 1 : (upness < -0.4f ? -1 : (Mathf.Abs(upness) < 0.2f ? 0 : wantVert));

            if (mode == Mode.Stare)
            {
                vert = 0;
                if (Time.time >= nextHoverTap)      // one small altitude correction, then still again
                {
                    nextHoverTap = Time.time + UnityEngine.Random.Range(0.8f, 2.4f);
                    var dy = transform.position.y - stareAltitude;
                    // Within the band it taps a random way, so the hover never sits fixed.
                    hoverTap = dy > 0.25f ? -1 : (dy < -0.25f ? 1 : (UnityEngine.Random.value < 0.5f ? 1 : -1));
                    hoverTapUntil = Time.time + UnityEngine.Random.Range(0.05f, 0.15f);
                }
                if (Time.time < hoverTapUntil) vert = hoverTap;
                if (crouchTapped) vert = -1;              // a crouch tap: drop
            }
            // Later overrides win: held climb over landing, landing over stare taps.
            if (wantLand) vert = -1;                       // coming down to land
            if (Time.time < holdUpUntil) vert = 1;         // held climb
            wantVert = vert;
        }
    }

    // Mouse-like look: yaw and pitch spring toward where he wants to look, with a little
    // Perlin jitter, so nothing snaps.
    void MouseLook(float dt)
    {
        var from = transform.position + Vector3.up * (height * 0.9f);
        var delta = lookAt - from;
        if (delta.sqrMagnitude < 0.0001f) return;
        float want = Mathf.Atan2(delta.x, delta.z) * Mathf.Rad2Deg + (Mathf.PerlinNoise(seed + Time.time * 0.7f, 3.1f) - 0.5f) * 2f;
        float wantP = -Mathf.Atan2(delta.y, new Vector2(delta.x, delta.z).magnitude) * Mathf.Rad2Deg + (Mathf.PerlinNoise(7.7f, seed + Time.time * 0.7f) - 0.5f) * 2f;
        wantP = Mathf.Clamp(wantP, -90f, 90f);
        // Integrated in 20ms substeps (a hitch doesn't yaw faster) with mouse inertia:
        // acceleration toward the turn rate, damped.
        for (float left = dt; left > 0.00001f;)
        {
            const float sub = 0.02f;
            float h = Mathf.Min(left, sub);
            // A spring toward the target angle with damping; DeltaAngle turns the short way
            // around.
            camYawVel += (230f * Mathf.DeltaAngle(camYaw, want) - 25f * camYawVel) * h;
            camPitchVel += (230f * (wantP - camPitch) - 25f * camPitchVel) * h;
            camYawVel = Mathf.Clamp(camYawVel, -600f, 600f);
            camPitchVel = Mathf.Clamp(camPitchVel, -600f, 600f);
            // Yaw is wrapped into -180..180; pitch is clamped instead.
            camYaw = Mathf.Repeat(camYaw + camYawVel * h + 180f, 360f) - 180f;
            camPitch = Mathf.Clamp(camPitch + camPitchVel * h, -90f, 90f);
            left -= h;
        }
    }
}
