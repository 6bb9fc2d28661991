/*
 * Runs the ring's endgame: endermites warping in, the End Pillar teleporting back near the player,
 * its boss bar, ring music, and the timed victory sequence. PillarDied starts that sequence
 * through WinBegin, which sets winT to 0 so Winning turns true. From then on, WinTick adds dt to
 * winT each frame and compares it against fixed thresholds to run Hush, the body's collapse and
 * crumble in BodyTick, the terrain shrink, the smoke swirl, the portal and finally Arrive. The
 * shrink works in three steps: ShrinkBegin fills winCells once, Shrink reads through it with the
 * winCellAt cursor, and chunks that Gone marks in winDirty are passed to winPending so RemeshSome
 * can rebuild them over later frames.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace HerobrineNotRemoved;

public partial class DungeonWorld : MonoBehaviour
{
    /// <summary>
    /// Counts each pending mite warp down by dt. While time remains it emits a smoke spiral that
    /// tightens and speeds up as progress goes from 0 to 1. When the time runs out, the entry is
    /// dropped and an endermite spawns, but only if the type exists and fits at that spot.
    /// </summary>
    private void MitesComing(float dt)
    {
        // The loop runs backwards so that RemoveAt(i) cannot shift entries that are still to be
        // visited.
        for (int i = comingMites.Count - 1; i >= 0; i--)
        {
            MiteComing miteComing = comingMites[i];
            miteComing.left -= dt;
            Vector3 centre = miteComing.at + Vector3.up * 0.25f;
            if (miteComing.left > 0f)
            {
                // Progress is the fraction of the warp time already used: with half of MiteWarp
                // left it is 0.5, and the spin rate is then 3 + 0.5 * 9 = 7.5 radians per second.
                float progress = 1f - miteComing.left / MiteWarp;
                miteComing.spin += dt * (3f + progress * 9f);
                // At 60 fps with progress 0, dt * 25 is about 0.42, which rounds to 0, so Max
                // keeps one fleck per frame. At progress 1, dt * 95 is about 1.58, which rounds to
                // 2.
                for (int n = Mathf.Max(1, Mathf.RoundToInt(dt * (25f + progress * 70f))); n > 0; n--)
                {
                    float angle = miteComing.spin + UnityEngine.Random.value * MathF.PI * 2f;
                    // The spawn ring starts 1.4 to 1.8 out and closes in to 0.8 to 1.2 at the end
                    // of the warp.
                    float radius = 1.4f - progress * 0.6f + UnityEngine.Random.value * 0.4f;
                    Vector3 from = centre + new Vector3(Mathf.Cos(angle) * radius, (UnityEngine.Random.value - 0.3f) * 1.2f, Mathf.Sin(angle) * radius);
                    int life = 7 + UnityEngine.Random.Range(0, 5);
                    // Life is 7 to 11 steps, because Range with ints excludes its upper bound.
                    // Dividing the offset by life makes the fleck reach the centre in exactly its
                    // lifetime.
                    Vector3 vel = (centre - from) / life;
                    // This vector is the tangent to the circle at angle, so the added drift turns
                    // the straight inward path into a spiral.
                    Vector3 swirl = new Vector3(0f - Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * 0.04f;
                    AddFleck(FleckKind.Smoke, from, vel + swirl, life, 0.05f * (0.7f + UnityEngine.Random.value * 0.6f), PortalTint(), 1f);
                }
                // Chance scaled by dt, so the rate stays about the same at any frame rate while dt
                // * 20 stays below 1.
                if (UnityEngine.Random.value < dt * 20f)
                {
                    PortalFleck(miteComing.at + new Vector3(Rnd(0.15f), 0f, Rnd(0.15f)), new Vector3(0f, 0.06f + UnityEngine.Random.value * 0.05f, 0f), 0.045f);
                }
            }
            else
            {
                // The entry is removed before the fit check, so a mite that cannot be placed is
                // dropped rather than tried again.
                comingMites.RemoveAt(i);
                MobType mobType = TypeOf("endermite");
                if (mobType == null || !FitsAt(mobType, miteComing.at))
                {
                    continue;
                }
                Mob mob = SpawnMob(mobType, miteComing.at, UnityEngine.Random.value * 360f);
                // The ringBorn mark is what lets RemoveRingMobs and Hush find this mite later.
                mob.ringBorn = true;
                mob.huntsPlayer = true;
                mob.speedMul = MiteHaste;
                for (int j = 0; j < 18; j++)
                {
                    Vector3 dir = UnityEngine.Random.onUnitSphere;
                    // Forcing y to be non-negative and scaling it by 0.8 makes the burst spray
                    // outward and upward, never into the floor.
                    dir.y = Mathf.Abs(dir.y) * 0.8f;
                    PortalFleck(centre + dir * 0.1f, dir * (0.06f + UnityEngine.Random.value * 0.06f), 0.06f);
                }
                SoundAt((UnityEngine.Random.value < 0.5f) ? "endermen_portal" : "endermen_portal2", centre, 1.2f, 1.2f + UnityEngine.Random.value * 0.25f);
                mob.hurtTime = 0;
            }
        }
    }

    /// <summary>
    /// Moves m to a random spot 8 to 16 blocks from the player, with up to 16 tries. Each try picks
    /// an angle and a distance and looks for a floor up to 12 below. The spot is used only if that
    /// floor is not under y -2, PastShore there is at least 1, and FitsAt accepts it. If every try
    /// fails, m goes half a block above the player instead.
    /// </summary>
    private void PillarBack(Mob m)
    {
        Vector3 at = default(Vector3);
        bool found = false;
        for (int i = 0; i < 16; i++)
        {
            if (found)
            {
                break;
            }
            float f = UnityEngine.Random.value * MathF.PI * 2f;
            float dist = 8f + UnityEngine.Random.value * 8f;
            float x = pos.x + Mathf.Cos(f) * dist;
            float z = pos.z + Mathf.Sin(f) * dist;
            float floorY = FloorBelow(x, z, 12f);
            // A floorY of float.MinValue is treated as no floor found, and that candidate is
            // skipped.
            if (floorY != float.MinValue && !(floorY < -2f) && !(PastShore(x, z) < 1f))
            {
                at = new Vector3(x, floorY, z);
                found = FitsAt(m.type, at);
            }
        }
        if (!found)
        {
            at = pos + Vector3.up * 0.5f;
        }
        // Setting last to the same point as p makes the move a clean jump, with no difference left
        // between the previous position and the new one.
        m.p = (m.last = at);
        m.v = Vector3.zero;
        m.fall = 0f;
        StopPath(m);
        for (int j = 0; j < 30; j++)
        {
            PortalFleck(at + new Vector3(Rnd(0.6f), UnityEngine.Random.value * 2.6f, Rnd(0.6f)), new Vector3(Rnd(0.08f), UnityEngine.Random.value * 0.08f, Rnd(0.08f)), 0.08f);
        }
        SoundAt((UnityEngine.Random.value < 0.5f) ? "endermen_portal" : "endermen_portal2", at + Vector3.up, 1.3f, 0.8f);
    }

    /// <summary>
    /// The loop runs from the end, so entries still to be checked keep their indices if RemoveMob
    /// takes a mob out of mobs.
    /// </summary>
    private void RemoveRingMobs()
    {
        for (int i = mobs.Count - 1; i >= 0; i--)
        {
            if (mobs[i].ringBorn)
            {
                RemoveMob(mobs[i]);
            }
        }
    }

    /// <summary>
    /// Only the death of a ringBorn pillar counts as a win. Other pillars dying do nothing here.
    /// </summary>
    private void PillarDied(Mob m)
    {
        if (m.ringBorn)
        {
            ringWon = true;
            Achievements.Grant("end_ring", true, 0f, false);
            WinBegin(m);
            Plugin.Log.LogInfo("[dungeon] the End Pillar is dead");
        }
    }

    /// <summary>
    /// Teleports the player onto the ring and returns a status message. If ringOn is false, it only
    /// returns the message. The player keeps their current angle around the middle; within 1 block
    /// of the middle, where that angle is meaningless, a random angle is used. The radius is the
    /// shore distance at that angle plus into, with into at least 0.5. With into of 10, the message
    /// reads "To the ring, 10 blocks in from its shore."
    /// </summary>
    internal string ToRing(float into)
    {
        if (!ringOn)
        {
            return "No ring: the End Pillar is unlocked.";
        }
        float angle = ((FromMiddle(pos.x, pos.z) > 1f) ? AngleOf(pos.x, pos.z) : (UnityEngine.Random.value * MathF.PI * 2f));
        float radius = ShoreAt(angle) + Mathf.Max(0.5f, into);
        Vector2 spot = new Vector2(Spawn.x + Mathf.Cos(angle) * radius, Spawn.z + Mathf.Sin(angle) * radius);
        // The target column is made before FloorBelow runs, so its floor is searched after it
        // exists. If no floor is found, the player is placed at y 6.
        MakeRingCol(new Vector2Int(Mathf.FloorToInt(spot.x / Chunk), Mathf.FloorToInt(spot.y / Chunk)));
        float floorY = FloorBelow(spot.x, spot.y, 12f);
        pos = new Vector3(spot.x, ((floorY == float.MinValue) ? 6f : (floorY + 0.01f)), spot.y);
        vel = Vector3.zero;
        // camAt is moved along with pos so the camera does not start from the old location.
        camAt = pos + Vector3.up * stature;
        return $"To the ring, {into:0} blocks in from its shore.";
    }

    /// <summary>
    /// A coroutine that loads the three ring clips one after another. Each callback stores its clip
    /// in a field. Until a clip arrives, TrackOf returns null for that track, and RingMusic will
    /// not switch to it.
    /// </summary>
    private IEnumerator LoadRingSounds()
    {
        string dir = Path.Combine(EndPortalFX.Dir, "end_pillar");
        yield return ClipAt(Path.Combine(dir, "layer1.ogg"), delegate(AudioClip c)
        {
            ringLayer1 = c;
        }, true);
        yield return ClipAt(Path.Combine(dir, "layer2.ogg"), delegate(AudioClip c)
        {
            ringLayer2 = c;
        }, true);
        yield return ClipAt(Path.Combine(dir, "fight.ogg"), delegate(AudioClip c)
        {
            ringFight = c;
        }, true);
    }

    /// <summary>
    /// Maps 1, 2 and 3 to layer1, layer2 and fight. Any other value, including 0 for silence, gives
    /// null.
    /// </summary>
    private AudioClip TrackOf(int t)
    {
        switch (t)
        {
        case 3:
            return ringFight;
        case 2:
            return ringLayer2;
        case 1:
            return ringLayer1;
        default:
            return null;
        }
    }

    /// <summary>
    /// Crossfades between two looping sources that are created on first use. When want changes, the
    /// other source becomes the front one and loads the new clip. If anything was still audible,
    /// the start is held back 0.4 s through ringPending and ringDelay and then fades in fast;
    /// otherwise it starts at once. Every frame the front source moves toward full volume at ringIn
    /// per second, the other toward silence at ringOut, and a silent non-front source is stopped.
    /// </summary>
    private void RingMusic(float dt, int want)
    {
        if (ringMus == null)
        {
            ringMus = new AudioSource[2];
            for (int i = 0; i < 2; i++)
            {
                AudioSource source = base.gameObject.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.loop = true;
                source.spatialBlend = 0f;
                source.ignoreListenerPause = true;
                source.volume = 0f;
                ringMus[i] = source;
            }
        }
        if (AudioManager.instance != null)
        {
            foreach (AudioSource source in ringMus)
            {
                // Each source is routed to the soundtrack mixer only if it has no mixer group yet,
                // so a group already set is left alone.
                if (!(source.outputAudioMixerGroup != null))
                {
                    source.outputAudioMixerGroup = AudioManager.instance.soundtrackMixer;
                }
            }
        }
        // A requested track whose clip has not loaded yet is ignored. Because want stays different
        // from ringTrack, the switch is tried again on each call until the clip arrives.
        if (want != ringTrack && (want == 0 || TrackOf(want) != null))
        {
            bool sounding = ringVol[0] > 0.01f || ringVol[1] > 0.01f;
            ringTrack = want;
            ringPending = null;
            ringDelay = 0f;
            // Fading to silence runs at 0.333 per second, about 3 s from full volume. A track
            // change fades the old source out at 2.857 per second, about 0.35 s.
            ringOut = ((want == 0) ? 0.333333343f : 2.857143f);
            if (want != 0)
            {
                ringFront ^= 1;
                AudioSource front = ringMus[ringFront];
                front.Stop();
                front.clip = TrackOf(want);
                front.time = 0f;
                ringVol[ringFront] = 0f;
                front.volume = 0f;
                if (sounding)
                {
                    ringPending = front.clip;
                    ringDelay = 0.4f;
                    // After the 0.4 s delay, 16.67 per second brings the new track to full volume
                    // in 0.06 s. Started from silence, fight rises in 0.4 s and the layers in 2.5
                    // s.
                    ringIn = 16.666668f;
                }
                else
                {
                    ringIn = ((want == 3) ? 2.5f : 0.4f);
                    front.Play();
                }
            }
        }
        if (ringPending != null && (ringDelay -= dt) <= 0f)
        {
            ringMus[ringFront].Play();
            ringPending = null;
        }
        for (int k = 0; k < 2; k++)
        {
            AudioSource source = ringMus[k];
            // While a start is still pending, the new front source is not treated as front, so it
            // stays at volume 0 until Play runs.
            bool toFront = k == ringFront && ringTrack != 0 && ringPending == null;
            ringVol[k] = Mathf.MoveTowards(ringVol[k], toFront ? 1 : 0, dt * (toFront ? ringIn : ringOut));
            source.volume = ringVol[k] * RingVolume;
            if (!toFront && ringVol[k] <= 0f && source.isPlaying)
            {
                source.Stop();
            }
        }
    }

    /// <summary>
    /// Silences both sources at once, with no fade. Called before ringMus exists, it only resets
    /// the track state.
    /// </summary>
    private void StopRingMusic()
    {
        ringTrack = 0;
        ringPending = null;
        if (ringMus == null)
        {
            return;
        }
        for (int i = 0; i < 2; i++)
        {
            ringVol[i] = 0f;
            ringMus[i].volume = 0f;
            ringMus[i].Stop();
        }
    }

    /// <summary>
    /// Draws a boss bar for the first End Pillar that hunts the player and is alive or still in its
    /// death time. When no such pillar exists, barShown becomes -1, so the next pillar's bar starts
    /// at its health without animating. Drawing happens only on Repaint events.
    /// </summary>
    private void DrawRingBar()
    {
        Mob mob = null;
        foreach (Mob m in mobs)
        {
            if (m.type.kind == MobKind.EndPillar && m.huntsPlayer && (m.Alive || m.deathTime > 0))
            {
                mob = m;
                break;
            }
        }
        if (mob == null || Event.current.type != EventType.Repaint)
        {
            if (mob == null)
            {
                barShown = -1f;
            }
            return;
        }
        Texture2D background = MobTex("boss_pink_background");
        Texture2D bar = MobTex("boss_pink_progress");
        if (!(background == null) && !(bar == null))
        {
            float health = Mathf.Clamp01(mob.hp / mob.type.hp);
            float unscaledTime = Time.unscaledTime;
            if (barShown < 0f)
            {
                barShown = (barFrom = (barTo = health));
                barSetAt = unscaledTime;
            }
            // When health changes, the animation restarts from the value currently shown. A hit
            // that lands mid-animation therefore continues smoothly instead of jumping.
            if (!Mathf.Approximately(health, barTo))
            {
                barFrom = barShown;
                barTo = health;
                barSetAt = unscaledTime;
            }
            // The shown value eases to the new health over 0.1 s of unscaled time. For a drop from
            // 1 to 0.8, 0.05 s later the bar shows 0.9.
            barShown = Mathf.Lerp(barFrom, barTo, Mathf.Clamp01((unscaledTime - barSetAt) / 0.1f));
            int guiScale = 1;
            // Picks the largest whole GUI scale that still leaves at least 320x240 per step. For
            // 1920x1080: 4 gives 480x270 and 5 gives 384x216, which fails on height, so the loop
            // stops at 4. The scale used is one step below that, never less than 1, times 0.8.
            while (Screen.width / (guiScale + 1) >= 320 && Screen.height / (guiScale + 1) >= 240)
            {
                guiScale++;
            }
            float scale = Mathf.Max(1, guiScale - 1) * 0.8f;
            Matrix4x4 matrix = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            try
            {
                // The width is in scaled units. The 182-unit bar is centred at y 17, with the
                // title 9 units above it.
                float width = Mathf.Floor((float)Screen.width / scale);
                float x = Mathf.Floor(width / 2f) - 91f;
                float y = 17f;
                MCAssets.Blit(background, x, y, 0f, 0f, 182f, 5f);
                // At half health, 0.5 * 182 = 91 units of the fill are drawn. At zero, the fill is
                // not drawn at all.
                int filled = Mathf.RoundToInt(Mathf.Clamp01(barShown) * 182f);
                if (filled > 0)
                {
                    MCAssets.Blit(bar, x, y, 0f, 0f, filled, 5f);
                }
                MCFont.Draw("End Pillar", Mathf.Floor(width / 2f - MCFont.Width("End Pillar") / 2f), y - 9f, Color.white, shadow: true);
            }
            finally
            {
                // The saved matrix is restored even if drawing throws, so later GUI drawing is not
                // left scaled.
                GUI.matrix = matrix;
            }
        }
    }

    /// <summary>
    /// The win sequence counts as running whenever winT is non-negative.
    /// </summary>
    internal bool Winning => winT >= 0f;

    /// <summary>
    /// Does nothing if a win is already running or the player is dying. Otherwise it resets the
    /// timeline and stage flags, stops attacking and digging, and freezes m as a red relic that no
    /// longer hunts. The hip height scales with type.scale: a scale of 0.9375 gives 0.703125, and a
    /// scale of 1.875 gives 1.40625. The timing profile is also cleared.
    /// </summary>
    private void WinBegin(Mob m)
    {
        if (Winning || dying)
        {
            return;
        }
        winT = 0f;
        winBody = m;
        winStage = 0;
        winCrumbled = 0;
        winHeld = (winClosing = (winOpened = (winFlat = false)));
        winCells = null;
        attackTime = -1f;
        digging = false;
        m.relic = true;
        m.relicRed = true;
        m.huntsPlayer = false;
        m.last = m.p;
        m.v = Vector3.zero;
        m.relicSit = (m.relicHead = (m.relicLean = (m.relicLegs = 0f)));
        m.relicHip = (m.relicHipY = 0.703125f * (m.type.scale / 0.9375f));
        m.relicLanded = false;
        winProfAt = 0f;
        winProfWorst = 0f;
        Array.Clear(winProf, 0, winProf.Length);
    }

    /// <summary>
    /// Rubble ticks in every state. Outside a win, it drops one queued ring column per frame and
    /// eases winCam to 0 over 1.3 s. During a win, it advances winT and runs each stage once its
    /// threshold is reached.
    /// </summary>
    private void WinTick(float dt)
    {
        if (rubble.Count > 0)
        {
            RubbleTick(dt);
        }
        if (!Winning)
        {
            if (ringDrops.Count > 0)
            {
                RingDrops();
            }
            if (winCam > 0f)
            {
                winCam = Mathf.MoveTowards(winCam, 0f, dt / 1.3f);
            }
            return;
        }
        float t = (winT += dt);
        if (winStage == 0 && t >= WinHush)
        {
            winStage = 1;
            Hush();
        }
        // The worst frame time, in milliseconds, is tracked and reported every 0.5 s. The Prof
        // slots are 1 for the body, 2 for the shrink, 3 for remeshing and 4 for the portal.
        winProfWorst = Mathf.Max(winProfWorst, Time.unscaledDeltaTime * 1000f);
        if (t - winProfAt >= 0.5f)
        {
            ProfReport(t);
        }
        long stamp = ProfStart();
        BodyTick(t, dt);
        Prof(1, stamp);
        if (winPending.Count > 0)
        {
            stamp = ProfStart();
            RemeshSome(4f);
            Prof(3, stamp);
        }
        // Until WinHush, only the body animation and pending remeshes run.
        if (winStage == 0)
        {
            return;
        }
        if (winDrone != null)
        {
            // The drone eases toward 0.8 before WinDrop and toward 1 after it, at 1.2 per second.
            winDrone.volume = Mathf.MoveTowards(winDrone.volume, (t < WinDrop) ? 0.8f : 1f, dt * 1.2f);
        }
        if (t >= WinShrink)
        {
            stamp = ProfStart();
            if (winCells == null)
            {
                ShrinkBegin();
            }
            float progress = Mathf.Clamp01((t - WinShrink) / WinShrinkFor);
            // This is a smoothstep curve: 0.25 maps to 0.15625 and 0.5 to 0.5. The radius
            // therefore slows at both ends of its move from WinFar to WinIsland.
            progress = progress * progress * (3f - 2f * progress);
            Shrink(Mathf.Lerp(WinFar, WinIsland, progress), dt);
            Prof(2, stamp);
            winCam = Mathf.Clamp01((t - WinShrink) / 2.5f);
        }
        if (t >= 4.375f && t < 6.55f)
        {
            // The swirl strength k climbs from 0 to 1 over 1.775 s, starting 1.575 s after
            // WinShrink, and it only runs between 4.375 s and 6.55 s.
            Swirl(Mathf.Clamp01((t - WinShrink - 1.5749999f) / 1.7750002f), dt);
        }
        if (t >= WinPortal)
        {
            stamp = ProfStart();
            PortalOpen(Mathf.Clamp01((t - WinPortal) / WinPortalFor));
            Prof(4, stamp);
        }
        if (t >= WinDrop && winHeld)
        {
            winHeld = false;
        }
        if (winHeld)
        {
            // While winHeld is set, the player is pinned at winHoldY with no velocity.
            pos.y = winHoldY;
            vel = Vector3.zero;
        }
        // The portal starts closing once the player's head, pos.y + stature, drops below winFeetY,
        // or at 6.65 s at the latest.
        if ((bool)winPortal && !winHeld && t >= WinDrop && (pos.y + stature < winFeetY || t >= 6.65f))
        {
            winClosing = true;
        }
        if ((bool)winPortal && winClosing)
        {
            // The portal radius shrinks at 4.2 / 0.35 = 12 units per second.
            winPortalR = Mathf.MoveTowards(winPortalR, 0f, dt * 4.2f / 0.35f);
            PortalSquares(false);
        }
        if (t >= WinCut)
        {
            Arrive();
        }
    }

    /// <summary>
    /// Ends the fight when winStage becomes 1. It stops the ring music and the quake, and cancels
    /// pending mites. Every ringBorn mob except winBody is warped out. Loose items more than 170
    /// from the middle with fly below 0 are returned near Spawn. If the endermen_stare clip is
    /// loaded, it starts a looping drone at pitch 0.32 with volume 0, which WinTick then raises.
    /// </summary>
    private void Hush()
    {
        StopRingMusic();
        quake = 0f;
        comingMites.Clear();
        // The loop runs from the end so that warping mobs out cannot skip entries if WarpOut
        // shortens mobs.
        for (int i = mobs.Count - 1; i >= 0; i--)
        {
            Mob m = mobs[i];
            if (m.ringBorn && m != winBody)
            {
                WarpOut(m);
            }
        }
        foreach (Loose loosen in loose)
        {
            if (FromMiddle(loosen.p.x, loosen.p.z) > 170f && loosen.fly < 0)
            {
                loosen.p = (loosen.last = Spawn + new Vector3(Rnd(1.3f), 0.6f, Rnd(1.3f)));
                loosen.v = Vector3.zero;
            }
        }
        // If the body has already left mobs, the reference is dropped so BodyTick has nothing to
        // animate.
        if (winBody != null && mobs.Contains(winBody))
        {
            winBody.relicRed = false;
        }
        else
        {
            winBody = null;
        }
        if (mobClips.TryGetValue("endermen_stare", out var value))
        {
            if (winDrone == null)
            {
                winDrone = base.gameObject.AddComponent<AudioSource>();
                winDrone.playOnAwake = false;
                winDrone.loop = true;
                winDrone.spatialBlend = 0f;
                winDrone.ignoreListenerPause = true;
            }
            if (AudioManager.instance != null)
            {
                winDrone.outputAudioMixerGroup = AudioManager.instance.gameMixer;
            }
            winDrone.clip = value;
            winDrone.pitch = 0.32f;
            winDrone.volume = 0f;
            winDrone.Play();
        }
        Plugin.Log.LogInfo("[dungeon] the ring forgets");
    }

    /// <summary>
    /// Animates the relic in three phases of t. Before WinFall, it sinks and folds over. From
    /// WinFall to WinSit, it lies flat and the landing effects play once. After that, it sits up
    /// over WinSitFor with a wobble and turns its head toward the player. Later thresholds swap its
    /// texture and crumble its parts.
    /// </summary>
    private void BodyTick(float t, float dt)
    {
        Mob mob = winBody;
        if (mob == null || mob.body == null || !mobs.Contains(mob))
        {
            return;
        }
        float hip = mob.relicHip / 6f;
        if (t < WinFall)
        {
            float drop = t / WinFall;
            mob.relicHipY = Mathf.Lerp(mob.relicHip, hip, drop * drop);
            // The leg angle is the arccos of how much hip drop remains, so the legs fold in step
            // with the hip. At drop 0.5 the remaining fraction is 0.75, which gives about -41.4
            // degrees.
            mob.relicLegs = (0f - Mathf.Acos(Mathf.Clamp01((mob.relicHipY - hip) / (mob.relicHip - hip)))) * 57.29578f;
            mob.relicLean = -90f * Mathf.Pow(drop, 2.2f);
        }
        else if (t < WinSit)
        {
            mob.relicHipY = hip;
            mob.relicLegs = (mob.relicLean = -90f);
            if (!mob.relicLanded)
            {
                mob.relicLanded = true;
                BlockSoundAt("end_stone", mob.p, 1f);
                SoundAt("endermen_hit1", mob.p + Vector3.up, 0.6f, 0.4f);
                for (int i = 0; i < 10; i++)
                {
                    PortalFleck(mob.p + new Vector3(Rnd(0.8f), 0.1f, Rnd(1.6f)), new Vector3(Rnd(0.05f), 0.02f, Rnd(0.05f)), 0.06f);
                }
            }
        }
        else
        {
            float progress = Mathf.Clamp01((t - WinSit) / WinSitFor);
            float sit = progress * progress * (3f - 2f * progress);
            // The sine term subtracts a brief shudder in the middle of the rise. It is 0 at both
            // ends, so the pose starts at 0 and ends at 1.
            sit -= Mathf.Sin(progress * MathF.PI) * 0.12f * Mathf.Max(0f, Mathf.Sin(progress * 11f));
            mob.relicSit = Mathf.Clamp01(sit);
            mob.relicHipY = hip;
            mob.relicLegs = -90f;
            mob.relicLean = Mathf.Lerp(-90f, -14f, mob.relicSit) + Mathf.Sin(t * 37f) * 1.1f * mob.relicSit + Mathf.Sin(t * 23f + 1f) * 0.7f;
            float toward = Mathf.Atan2(pos.x - mob.p.x, pos.z - mob.p.z) * 57.29578f;
            float look = Mathf.Clamp(Mathf.DeltaAngle(mob.bodyYaw, toward) * ((float)Math.PI / 180f), -1.3f, 1.3f);
            // Blending by 1 - 0.15^dt closes 85% of the head's gap to its target each second,
            // whatever the frame rate.
            mob.relicHead = Mathf.Lerp(mob.relicHead, look * mob.relicSit, 1f - Mathf.Pow(0.15f, dt));
        }
        if (t >= WinChorus && !mob.relicDead)
        {
            mob.relicDead = true;
            Texture2D dead = MobTex("end_pillar_dead");
            if ((bool)dead && (bool)mob.body.mat)
            {
                mob.body.mat.mainTexture = dead;
            }
            SoundOf("chorus_death", 3, mob.p + Vector3.up * 3f, 1f, 0.8f);
        }
        // A while loop is used so that one long frame still crumbles every part that has come due,
        // one per WinCrumbleEach in CrumbleOrder.
        while (winCrumbled < CrumbleOrder.Length && t >= WinCrumble + (float)winCrumbled * WinCrumbleEach)
        {
            CrumblePart(mob, CrumbleOrder[winCrumbled++]);
        }
        // The body is removed one interval after the last part has crumbled.
        if (winCrumbled >= CrumbleOrder.Length && t >= WinCrumble + (float)CrumbleOrder.Length * WinCrumbleEach + WinCrumbleEach)
        {
            RemoveMob(mob);
            winBody = null;
        }
    }

    /// <summary>
    /// Does nothing if the named part is missing, destroyed, or already hidden. The renderer's
    /// world bounds are converted into stage space, and min and max are sorted again because the
    /// transform can flip axes. The rubble count is volume * 60, clamped to 3 to 9: a 0.5 cube
    /// gives 7.5, which rounds to 8. Hiding the torso also hides the shadow.
    /// </summary>
    private void CrumblePart(Mob m, string name)
    {
        if (!m.body.parts.TryGetValue(name, out (Transform, Vector3, Vector3) value) || !value.Item1 || !value.Item1.gameObject.activeSelf)
        {
            return;
        }
        Renderer component = value.Item1.GetComponent<Renderer>();
        if ((bool)component)
        {
            Bounds bounds = component.bounds;
            Vector3 a = stage.InverseTransformPoint(bounds.min);
            Vector3 b = stage.InverseTransformPoint(bounds.max);
            Vector3 min = Vector3.Min(a, b);
            Vector3 size = Vector3.Max(a, b) - min;
            for (int i = Mathf.Clamp(Mathf.RoundToInt(size.x * size.y * size.z * 60f), 3, 9); i > 0; i--)
            {
                Vector3 pos = min + Vector3.Scale(size, new Vector3(UnityEngine.Random.value, UnityEngine.Random.value, UnityEngine.Random.value));
                AddRubble(pos, new Vector3(Rnd(0.5f), UnityEngine.Random.value * 0.6f - 0.2f, Rnd(0.5f)), 0.18f + UnityEngine.Random.value * 0.16f, 1f);
            }
            for (int j = 0; j < 4; j++)
            {
                PortalFleck(min + Vector3.Scale(size, new Vector3(UnityEngine.Random.value, UnityEngine.Random.value, UnityEngine.Random.value)), new Vector3(Rnd(0.02f), 0.04f, Rnd(0.02f)), 0.05f);
            }
        }
        value.Item1.gameObject.SetActive(false);
        if (name == "torso" && (bool)m.body.shadow)
        {
            m.body.shadow.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// A cell counts as ring only when its centre is more than 120 from the middle and PastShore
    /// there is at least -1.5. The cell's y is ignored.
    /// </summary>
    private bool RingCell(Vector3Int c)
    {
        if (FromMiddle((float)c.x + 0.5f, (float)c.z + 0.5f) > 120f)
        {
            return PastShore((float)c.x + 0.5f, (float)c.z + 0.5f) >= -1.5f;
        }
        return false;
    }

    /// <summary>
    /// Anchors the shrink on the player. winFeetY is the floor of pos.y + 0.05, so standing at 5.98
    /// gives 6. Ring columns whose nearest point is more than 28 blocks away (784 is 28 squared)
    /// are hidden. Every occupied ring cell within 29 blocks, from MinY up to the lower of topY and
    /// 32, is queued.
    /// </summary>
    private void ShrinkBegin()
    {
        winMid = pos;
        winFeetY = Mathf.FloorToInt(pos.y + 0.05f);
        foreach (Vector2Int ringCol in ringCols)
        {
            float colX = ringCol.x * Chunk;
            float colZ = ringCol.y * Chunk;
            float dx = Mathf.Clamp(winMid.x, colX, colX + Chunk) - winMid.x;
            float dz = Mathf.Clamp(winMid.z, colZ, colZ + Chunk) - winMid.z;
            if (dx * dx + dz * dz > 784f)
            {
                HideRingCol(ringCol);
            }
        }
        winCells = new List<(Vector3Int, float)>();
        int span = Mathf.CeilToInt(29f);
        int midX = Mathf.FloorToInt(winMid.x);
        int midZ = Mathf.FloorToInt(winMid.z);
        int top = Mathf.Min(topY, 32);
        for (int i = midX - span; i <= midX + span; i++)
        {
            for (int j = midZ - span; j <= midZ + span; j++)
            {
                float dx = (float)i + 0.5f - winMid.x;
                float dz = (float)j + 0.5f - winMid.z;
                float dist = Mathf.Sqrt(dx * dx + dz * dz);
                if (!(dist > 29f) && RingCell(new Vector3Int(i, 0, j)))
                {
                    for (int k = MinY; k <= top; k++)
                    {
                        Vector3Int cell = new Vector3Int(i, k, j);
                        if (cells.ContainsKey(cell))
                        {
                            winCells.Add((cell, dist));
                        }
                    }
                }
            }
        }
        // Cells are sorted farthest first, and at equal distance highest first. Shrink then peels
        // the ring inward and top down by reading from the front.
        winCells.Sort(((Vector3Int, float) a, (Vector3Int, float) b) => (a.Item2 == b.Item2) ? b.Item1.y.CompareTo(a.Item1.y) : b.Item2.CompareTo(a.Item2));
        winCellAt = 0;
        SoundAt("endermen_portal", winMid, 1f, 0.4f);
    }

    /// <summary>
    /// Removes every queued cell farther than r, in order. The winCellAt cursor means each cell is
    /// visited only once, even as r keeps shrinking. The first time r reaches 3.51 or less, ring
    /// cells in the 5-block disc from winFeetY to winFeetY + 6 are cleared as well. Particles come
    /// at dt * 90 per frame: at 60 fps, 1.5 rounds to 2.
    /// </summary>
    private void Shrink(float r, float dt)
    {
        winDirty.Clear();
        while (winCellAt < winCells.Count && winCells[winCellAt].Item2 > r)
        {
            Vector3Int c = winCells[winCellAt++].Item1;
            if (cells.ContainsKey(c))
            {
                Gone(c, ring: true);
            }
        }
        if (r <= 3.51f && !winFlat)
        {
            winFlat = true;
            foreach (Vector3Int item in IslandCells(winFeetY, winFeetY + 6))
            {
                if (RingCell(item))
                {
                    Gone(item);
                }
            }
        }
        // winDirty is cleared on each call, so its chunks are copied into winPending for
        // RemeshSome to rebuild over later frames.
        foreach (Vector3Int chunk in winDirty)
        {
            winPending.Add(chunk);
        }
        int count = Mathf.RoundToInt(dt * 90f);
        for (int i = 0; i < count; i++)
        {
            float f = UnityEngine.Random.value * MathF.PI * 2f;
            Vector3 at = new Vector3(winMid.x + Mathf.Cos(f) * r, (float)winFeetY + UnityEngine.Random.value * 0.6f, winMid.z + Mathf.Sin(f) * r);
            Vector3 inward = new Vector3(winMid.x - at.x, 0f, winMid.z - at.z).normalized;
            PortalFleck(at, inward * (0.08f + UnityEngine.Random.value * 0.08f) + Vector3.up * (0.03f + UnityEngine.Random.value * 0.04f), 0.06f);
        }
    }

    /// <summary>
    /// Returns the horizontal distance from the cell's centre to winMid.
    /// </summary>
    private float Flat(Vector3Int c)
    {
        return new Vector2((float)c.x + 0.5f - winMid.x, (float)c.z + 0.5f - winMid.z).magnitude;
    }

    /// <summary>
    /// Scans a square of half-width 6 around winMid and keeps the occupied cells in y0..y1 whose
    /// centres lie within 5 blocks horizontally.
    /// </summary>
    private List<Vector3Int> IslandCells(int y0, int y1)
    {
        List<Vector3Int> list = new List<Vector3Int>();
        int midX = Mathf.FloorToInt(winMid.x);
        int midZ = Mathf.FloorToInt(winMid.z);
        int span = Mathf.CeilToInt(5.5f);
        for (int i = midX - span; i <= midX + span; i++)
        {
            for (int j = midZ - span; j <= midZ + span; j++)
            {
                for (int k = y0; k <= y1; k++)
                {
                    Vector3Int cell = new Vector3Int(i, k, j);
                    if (cells.ContainsKey(cell) && !(Flat(cell) > 5f))
                    {
                        list.Add(cell);
                    }
                }
            }
        }
        return list;
    }

    /// <summary>
    /// Does nothing for an empty cell. A natural cell marks its own chunk and the chunk of each
    /// face neighbour as dirty, so faces it exposes across chunk borders are rebuilt too. Record is
    /// called only when the caller did not pass ring and the cell is not a ring cell.
    /// </summary>
    private void Gone(Vector3Int c, bool ring = false)
    {
        if (!cells.TryGetValue(c, out var value))
        {
            return;
        }
        bool natural = value.natural;
        Unraise(c);
        if (natural)
        {
            winDirty.Add(ChunkOf(c));
            Vector3Int[] faces = Faces;
            foreach (Vector3Int face in faces)
            {
                winDirty.Add(ChunkOf(c + face));
            }
        }
        if (!ring && !RingCell(c))
        {
            Record(c);
        }
    }

    /// <summary>
    /// Deactivates the chunk objects at layers -1 and 0 of the column, skipping any that are absent
    /// or destroyed.
    /// </summary>
    private void HideRingCol(Vector2Int col)
    {
        for (int i = -1; i <= 0; i++)
        {
            if (chunkGos.TryGetValue(new Vector3Int(col.x, i, col.y), out var value) && (bool)value)
            {
                value.SetActive(value: false);
            }
        }
    }

    /// <summary>
    /// Takes columns from the end of ringDrops, so columns drop in reverse order of queueing, one
    /// per WinTick frame.
    /// </summary>
    private void RingDrops()
    {
        Vector2Int col = ringDrops[ringDrops.Count - 1];
        ringDrops.RemoveAt(ringDrops.Count - 1);
        DropRingCol(col);
    }

    /// <summary>
    /// Draws a smoke spiral like the mite warp's, centred 0.9 above the player's feet. As k rises
    /// from 0 to 1, the spawn ring closes from 3.2 to 3.7 down to 1.6 to 2.1, and both the count
    /// and the spin grow. The spin is based on winT, so it carries on smoothly across frames.
    /// </summary>
    private void Swirl(float k, float dt)
    {
        Vector3 centre = new Vector3(pos.x, (float)winFeetY + 0.9f, pos.z);
        int count = Mathf.Max(1, Mathf.RoundToInt(dt * (30f + k * 110f)));
        float spin = winT * (2f + k * 6f);
        for (int i = 0; i < count; i++)
        {
            float angle = spin + UnityEngine.Random.value * MathF.PI * 2f;
            float radius = 3.2f - k * 1.6f + UnityEngine.Random.value * 0.5f;
            Vector3 from = centre + new Vector3(Mathf.Cos(angle) * radius, (UnityEngine.Random.value - 0.4f) * 2.2f, Mathf.Sin(angle) * radius);
            int life = 8 + UnityEngine.Random.Range(0, 6);
            // With the 0.6 factor, a fleck covers 60% of the way to the centre over its 8 to 13
            // steps, so the swirl never fully collapses onto the player.
            Vector3 vel = (centre - from) / (float)life * 0.6f;
            Vector3 swirl = new Vector3(0f - Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * (0.05f + k * 0.08f);
            AddFleck(FleckKind.Smoke, from, vel + swirl, life, 0.055f * (0.7f + UnityEngine.Random.value * 0.6f), PortalTint(), 1f);
        }
    }
}
