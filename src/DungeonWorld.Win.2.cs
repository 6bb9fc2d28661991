/*
 * Runs the End Pillar ring's late fight and its win. Endermites are queued around the pillar and
 * spawn after a swirl of portal specks, and the pillar can be moved back near the player. Ring
 * music crossfades between two sources, and a boss bar eases toward the pillar's health. Once the
 * pillar dies, WinTick advances winT each step and works through a timed sequence: Hush at 0.25 s,
 * the body's fall, sit and crumble in BodyTick, the shrink that deletes ring cells from the
 * outside in, the swirl, and the portal opening and closing, then Arrive at WinCut. The win*
 * fields these steps share are reset together in WinBegin.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace HerobrineNotRemoved
{
    public partial class DungeonWorld
    {
        /// <summary>
        /// Adds one portal-tinted smoke speck that lives MostGlows plus 0 to 11 steps (Range's int
        /// upper bound is exclusive), with its size scaled by a random 0.7 to 1.3.
        /// </summary>
        private void PortalFleck(Vector3 at, Vector3 v, float size = 0.05f)
        {
            AddFleck(FleckKind.Smoke, at, v,
                MostGlows + UnityEngine.Random.Range(0, 12),
                size * (0.7f + UnityEngine.Random.value * 0.6f), PortalTint(), StormWide);
        }

        /// <summary>
        /// Each pillar keeps its own countdown on the Mob, so several pillars time their summons
        /// independently.
        /// </summary>
        private void Mites(Mob pillar, float dt)
        {
            if ((pillar.miteClock -= dt) > 0f) return;
            // The timer is rearmed before the cap and the spot search, so a blocked or capped
            // attempt still waits a full 2.5 to 4 s.
            pillar.miteClock = 2.5f + UnityEngine.Random.value * 1.5f;

            // Counts live endermites within 30 blocks (900 is 30 squared) of any origin, plus this
            // pillar's queued mites. For example, 3 live nearby and 2 queued make 5, which stops
            // the summon.
            int busy = 0;
            foreach (var q in mobs) if (q.type.kind == MobKind.Endermite && q.Alive)
                    { if ((q.p - pillar.p).sqrMagnitude < 900f) busy++; }
            foreach (var c in comingMites) if (c.pillar == pillar) busy++;
            if (busy >= 5) return;

            var mite = TypeOf("endermite");
            for (int t = 0; t < 8; t++)
            {
                float ang = UnityEngine.Random.value * Mathf.PI * 2f;
                float r = 2.5f + UnityEngine.Random.value * 4f;
                float x = pillar.p.x + Mathf.Cos(ang) * r;
                float z = pillar.p.z + Mathf.Sin(ang) * r;
                // The floor is searched from 4 above the pillar. A float.MinValue result means no
                // floor, and a floor more than 4 off the pillar's height is also rejected.
                float fy = FloorBelow(x, z, pillar.p.y + 4f);
                if (fy == float.MinValue || Mathf.Abs(fy - pillar.p.y) > 4f) continue;

                var at = new Vector3(x, fy, z);
                if (!FitsAt(mite, at)) continue;
                // Only a pending entry is queued here. MitesComing counts its 1.1 s down and
                // spawns the mite, and that 1.1 must match the divisor used there.
                comingMites.Add(new MiteComing { at = at, pillar = pillar, left = 1.1f });
                SoundAt(UnityEngine.Random.value < 0.5f ? "endermen_portal" : "endermen_portal2",
                    at + Vector3.up * MouseShare, 1f, WinFall + UnityEngine.Random.value * WinCrumbleEach);
                // At most one mite is queued per cooldown. If all 8 tries fail, nothing is queued
                // this round.
                return;
            }
        }

        /// <summary>
        /// Walks the queue backward so RemoveAt leaves the unvisited entries in place.
        /// </summary>
        private void MitesComing(float dt)
        {
            for (int i = comingMites.Count - 1; i >= 0; i--)
            {
                var c = comingMites[i];
                c.left -= dt;
                var at = c.at + Vector3.up * 0.25f;

                if (c.left > 0f)
                {
                    // gather climbs from 0 to 1 as left falls from 1.1 to 0. At left 0.55, gather
                    // is 0.5: the spin runs at 7.5 rad/s and specks start 1.1 to 1.5 out.
                    float gather = 1f - c.left / 1.1f;
                    c.spin += dt * (3f + gather * 9f);
                    // The speck count scales with dt, so the density doesn't depend on frame rate,
                    // and it is at least one even on very short steps.
                    int n = Mathf.Max(1, Mathf.RoundToInt(dt * (25f + gather * LayerOff)));
                    for (int f = 0; f < n; f++)
                    {
                        float ang = c.spin + UnityEngine.Random.value * Mathf.PI * 2f;
                        float r = 1.4f - gather * 0.6f + UnityEngine.Random.value * 0.4f;
                        var from = at + new Vector3(Mathf.Cos(ang) * r,
                            (UnityEngine.Random.value - MouseShare) * WinSit, Mathf.Sin(ang) * r);
                        int life = 7 + UnityEngine.Random.Range(0, 5);
                        // The offset is divided by life, so life steps of v cover the gap to the
                        // centre. The added sideways term pushes each speck along the spin.
                        var v = (at - from) / life
                            + new Vector3(-Mathf.Sin(ang), 0f, Mathf.Cos(ang)) * 0.04f;
                        AddFleck(FleckKind.Smoke, from, v, life,
                            0.05f * (0.7f + UnityEngine.Random.value * 0.6f), PortalTint(), 1f);
                    }
                    // Fires with a chance of dt times DeathTicks each step, giving an occasional
                    // rising speck at the spot itself.
                    if (UnityEngine.Random.value < dt * DeathTicks)
                        PortalFleck(c.at + new Vector3(Rnd(0.15f), 0f, Rnd(0.15f)),
                            new Vector3(0f, 0.06f + UnityEngine.Random.value * 0.05f, 0f), 0.045f);
                    continue;
                }

                // The entry is dropped before the spawn checks, so a spot that no longer fits
                // loses that mite with no retry.
                comingMites.RemoveAt(i);
                var mt = TypeOf("endermite");
                // The fit is checked again because the spot may have filled during the wait.
                if (mt == null || !FitsAt(mt, c.at)) continue;

                var mite = SpawnMob(mt, c.at, UnityEngine.Random.value * 360f);
                // ringBorn lets RemoveRingMobs and Hush find this mite later.
                mite.ringBorn = true;
                mite.huntsPlayer = true;
                mite.speedMul = MiteHaste;
                for (int f = 0; f < 18; f++)
                {
                    var dir = UnityEngine.Random.onUnitSphere;
                    // Folds the random direction into the upper half and flattens it, so the burst
                    // spreads outward and up rather than into the floor.
                    dir.y = Mathf.Abs(dir.y) * 0.8f;
                    PortalFleck(at + dir * WinCrumbleEach, dir * (0.06f + UnityEngine.Random.value * 0.06f), 0.06f);
                }
                SoundAt(UnityEngine.Random.value < 0.5f ? "endermen_portal" : "endermen_portal2",
                    at, WinSit, WinSit + UnityEngine.Random.value * 0.25f);
                mite.hurtTime = 0;
            }
        }

        /// <summary>
        /// Makes up to 16 tries for a spot 8 to 16 blocks from the player. A try is rejected when
        /// it has no floor, a floor below -2, or PastShore under 1, and the loop ends at the first
        /// spot that fits.
        /// </summary>
        private void PillarBack(Mob m)
        {
            Vector3 at = default;
            bool found = false;
            for (int i = 0; i < 16 && !found; i++)
            {
                float ang = UnityEngine.Random.value * Mathf.PI * 2f;
                float r = 8f + UnityEngine.Random.value * 8f;
                float x = pos.x + Mathf.Cos(ang) * r;
                float z = pos.z + Mathf.Sin(ang) * r;
                float fy = FloorBelow(x, z, 12f);
                if (fy == float.MinValue || fy < -2f || PastShore(x, z) < 1f) continue;
                at = new Vector3(x, fy, z);
                // at keeps the last tried spot even when it didn't fit. The fallback below
                // overwrites it in that case.
                found = FitsAt(m.type, at);
            }
            // With no fitting spot, the pillar lands half a block above the player.
            if (!found) at = pos + Vector3.up * 0.5f;
            // last is set together with p, and velocity and fall are cleared, so no motion from
            // before the move carries over.
            m.p = m.last = at;
            m.v = Vector3.zero;
            m.fall = 0f;
            StopPath(m);

            for (int i = 0; i < SoulBurnEvery; i++)
                PortalFleck(at + new Vector3(Rnd(0.6f), UnityEngine.Random.value * 2.6f, Rnd(0.6f)),
                    new Vector3(Rnd(0.08f), UnityEngine.Random.value * 0.08f, Rnd(0.08f)), 0.08f);
            SoundAt(UnityEngine.Random.value < 0.5f ? "endermen_portal" : "endermen_portal2",
                at + Vector3.up, 1.3f, 0.8f);
        }

        // The ring's end sweeps its mobs away.
        private void RemoveRingMobs()
        {
            // Iterates backward because RemoveMob takes the mob out of this same list.
            for (int i = mobs.Count - 1; i >= 0; i--)
                if (mobs[i].ringBorn) RemoveMob(mobs[i]);
        }

        // ---- ending it -----------------------------------------------------

        private void PillarDied(Mob m)
        {
            // Only the ring's own pillar starts the win. ringWon and the achievement are set even
            // if WinBegin then declines because a win is running or the player is dying.
            if (!m.ringBorn) return;
            ringWon = true;
            Achievements.Grant("end_ring", true, 0f, false);
            WinBegin(m);
            Plugin.Log.LogInfo("[dungeon] the End Pillar is dead");
        }

        internal string ToRing(float into)
        {
            if (!ringOn)
                return "No ring: the End Pillar is unlocked.";
            // Keeps the player's bearing from the middle. Within 1 block of the middle that
            // bearing is unreliable, so a random one is used.
            float ang = FromMiddle(pos.x, pos.z) > 1f ? AngleOf(pos.x, pos.z) : UnityEngine.Random.value * Mathf.PI * 2f;
            // into is held to at least 0.5, so an into of 0.2 lands 0.5 in from the shore.
            float r = ShoreAt(ang) + Mathf.Max(0.5f, into);
            var p = new Vector2(Spawn.x + Mathf.Cos(ang) * r, Spawn.z + Mathf.Sin(ang) * r);
            // The 16-block column under the target is built first, so FloorBelow can find its
            // ground. With no floor, the player is set at height 6.
            MakeRingCol(new Vector2Int(Mathf.FloorToInt(p.x / 16f), Mathf.FloorToInt(p.y / 16f)));
            float fy = FloorBelow(p.x, p.y, 12f);
            pos = new Vector3(p.x, fy == float.MinValue ? 6f : fy + 0.01f, p.y);
            vel = Vector3.zero;
            // The camera is placed at eye height straight away, along with the cleared velocity.
            camAt = pos + Vector3.up * stature;
            return $"To the ring, {into:0} blocks in from its shore.";
        }

        /// <summary>
        /// Loads the three tracks one after another as a coroutine, each stored by its callback. A
        /// clip that fails stays null, and RingMusic refuses to switch to it.
        /// </summary>
        private IEnumerator LoadRingSounds()
        {
            string dir = Path.Combine(EndPortalFX.Dir, "end_pillar");
            yield return ClipAt(Path.Combine(dir, "layer1.ogg"), c => ringLayer1 = c, true);
            yield return ClipAt(Path.Combine(dir, "layer2.ogg"), c => ringLayer2 = c, true);
            yield return ClipAt(Path.Combine(dir, "fight.ogg"), c => ringFight = c, true);
        }

        /// <summary>
        /// Maps tracks 1 to 3 to their clips. 0, or any other number, gives null, which means
        /// silence.
        /// </summary>
        private AudioClip TrackOf(int t)
            => t == 3 ? ringFight : t == 2 ? ringLayer2 : t == 1 ? ringLayer1 : null;

        /// <summary>
        /// Uses two looping sources. ringFront marks the one carrying the current track, and a
        /// switch flips it so the other fades out. Rates are per second: ringOut is 1/3 when going
        /// silent (3 s) or 20/7 when changing track (0.35 s).
        /// </summary>
        private void RingMusic(float dt, int want)
        {
            if (ringMus == null)
            {
                ringMus = new AudioSource[2];
                for (int i = 0; i < 2; i++)
                {
                    var s = gameObject.AddComponent<AudioSource>();
                    s.playOnAwake = false;
                    s.loop = true;
                    s.spatialBlend = 0f;
                    // The game holds an AudioListener on pause and mutes every
                    // mixer with the world - the music audibly stops with it -
                    // but an AudioSource tracks the listener's own pause flag.
                    s.ignoreListenerPause = true;
                    s.volume = 0f;
                    ringMus[i] = s;
                }
            }
            // Routed like every other dungeon sound, so the volume setting wins.
            if (AudioManager.instance != null)
                foreach (var s in ringMus)
                    if (s.outputAudioMixerGroup == null) s.outputAudioMixerGroup = AudioManager.instance.soundtrackMixer;

            // If the wanted clip isn't loaded, it returns before changing ringTrack. The switch is
            // then retried on every call, and the fades wait meanwhile.
            if (want != ringTrack)
            {
                var clip = TrackOf(want);
                if (want != 0 && clip == null) return;

                // Levels are read before the switch, to decide whether the old track is still
                // audible.
                bool sounding = ringVol[0] > 0.01f || ringVol[1] > 0.01f;
                ringTrack = want;
                ringPending = null;
                ringDelay = 0f;
                ringOut = want == 0 ? 1f / 3f : 20f / 7f;

                if (want != 0)
                {
                    // The back source becomes the front and is reset to start from zero, silent.
                    ringFront ^= 1;
                    var s = ringMus[ringFront];
                    s.Stop();
                    s.clip = clip;
                    s.time = 0f;
                    ringVol[ringFront] = 0f;
                    s.volume = 0f;
                    if (sounding)
                    {
                        // Let the old one go first: two tracks at full stood on
                        // each other would cost more than this does.
                        ringPending = clip;
                        ringDelay = 0.4f;
                        ringIn = 50f / 3f;
                    }
                    else
                    {
                        // From silence, the fight track fades in within 0.4 s and the layers take
                        // 2.5 s. After a delayed start, 50/3 brings it up in 0.06 s.
                        ringIn = want == 3 ? 2.5f : 0.4f;
                        s.Play();
                    }
                }
            }

            // From layer 1 to the fight while it is sounding: the old source drops from 1 to 0 in
            // 0.35 s, and the new one starts at 0.4 s and reaches full in about 0.06 s.
            if (ringPending != null && (ringDelay -= dt) <= 0f)
            {
                ringMus[ringFront].Play();
                ringPending = null;
            }

            for (int i = 0; i < 2; i++)
            {
                var s = ringMus[i];
                // The front source rises only once it is playing. Every other source fades, output
                // peaks at 0.85, and a source stops once it is silent.
                bool toFront = i == ringFront && ringTrack != 0 && ringPending == null;
                ringVol[i] = Mathf.MoveTowards(ringVol[i], toFront ? 1f : 0f,
                    dt * (toFront ? ringIn : ringOut));
                s.volume = ringVol[i] * 0.85f;
                if (!toFront && ringVol[i] <= 0f && s.isPlaying) s.Stop();
            }
        }

        private void StopRingMusic()
        {
            // Silences both sources at once, with no fade. ringTrack 0 means a later call that
            // wants 0 sees no change.
            ringTrack = 0;
            ringPending = null;
            if (ringMus == null) return;
            for (int i = 0; i < 2; i++)
            {
                ringVol[i] = 0f;
                ringMus[i].volume = 0f;
                ringMus[i].Stop();
            }
        }

        private void DrawRingBar()
        {
            // Takes the first End Pillar that hunts the player and is either alive or still in its
            // death (deathTime above 0).
            Mob boss = null;
            foreach (var m in mobs)
                if (m.type.kind == MobKind.EndPillar && m.huntsPlayer
                    && (m.Alive || m.deathTime > 0)) { boss = m; break; }
            if (boss == null || Event.current.type != EventType.Repaint)
            {
                // barShown of -1 marks that no bar is showing, so the bar's next appearance snaps
                // to the health instead of sliding.
                if (boss == null) barShown = -1f;
                return;
            }

            var bg = MobTex("boss_pink_background");
            var bar = MobTex("boss_pink_progress");
            // If either texture is missing, nothing is drawn.
            if (bg == null || bar == null) return;

            // For example, 100 of 200 hp gives 0.5, which fills 91 of the 182 pixels.
            float target = Mathf.Clamp01(boss.hp / boss.type.hp);
            float now = Time.unscaledTime;
            if (barShown < 0f)
            {
                barShown = barFrom = barTo = target;
                barSetAt = now;
            }
            // A new target starts a fresh ease from the value on screen, so a hit mid-slide
            // continues from where the bar is. Approximately ignores float noise.
            if (!Mathf.Approximately(target, barTo))
            {
                barFrom = barShown;
                barTo = target;
                barSetAt = now;
            }
            // Uses unscaled time, so the slide over WinCrumbleEach seconds keeps moving when
            // timeScale is 0.
            barShown = Mathf.Lerp(barFrom, barTo, Mathf.Clamp01((now - barSetAt) / WinCrumbleEach));

            // The game's guis size to the window, so this spans it as well at
            // 4K as at 720p and keeps being the same 182 pixels up close too.
            int scale = 1;
            while (Screen.width / (scale + 1) >= 320 && Screen.height / (scale + 1) >= SoulBurnTicks) scale++;
            // scale is the largest whole factor that keeps at least 320 width units and the height
            // bound. A 1280-wide window gives 4 (1280/5 is 256) if the height allows, and s is
            // then 3 × 0.8 = 2.4.
            float s = Mathf.Max(1, scale - 1) * 0.8f;
            var old = GUI.matrix;
            // All coordinates below are in scaled units. The finally block restores the matrix
            // even if drawing throws.
            GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1f));
            try
            {
                float w = Mathf.Floor(Screen.width / s);
                // w is the width in scaled units. The 182-wide bar is centred (91 each side) 17
                // down, with the title 9 above it.
                float x = Mathf.Floor(w / 2f) - 91f;
                float y = 17f;
                MCAssets.Blit(bg, x, y, 0f, 0f, 182f, 5f);
                int full = Mathf.RoundToInt(Mathf.Clamp01(barShown) * 182f);
                if (full > 0) MCAssets.Blit(bar, x, y, 0f, 0f, full, 5f);
                MCFont.Draw("End Pillar", Mathf.Floor(w / 2f - MCFont.Width("End Pillar") / 2f), y - 9f, Color.white, true);
            }
            finally { GUI.matrix = old; }
        }

        // ---- the win -------------------------------------------------------

        internal bool Winning => winT >= 0f;

        private void WinBegin(Mob m)
        {
            // Ignored while a win is already running or the player is dying. Setting winT to 0 is
            // what makes Winning true.
            if (Winning || dying) return;
            winT = 0f;
            winBody = m;
            winStage = 0;
            winCrumbled = 0;
            winHeld = false;
            winClosing = false;
            winOpened = false;
            winFlat = false;
            winCells = null;
            // Clears the player's attack timer and digging flag.
            attackTime = -1f;
            digging = false;
            // The model stays: it sits down after the screen goes white.
            m.relic = true;
            m.relicRed = true;
            m.huntsPlayer = false;
            m.last = m.p;            // nothing is drawn between fixed steps for him
            m.v = Vector3.zero;
            m.relicSit = m.relicHead = m.relicLean = m.relicLegs = 0f;
            // The hip height scales with the type: at scale 0.9375 it is 0.703125, and at 1.875 it
            // is 1.40625.
            m.relicHip = m.relicHipY = 0.703125f * (m.type.scale / 0.9375f);
            m.relicLanded = false;
            winProfAt = 0f;
            winProfWorst = 0f;
            System.Array.Clear(winProf, 0, winProf.Length);
        }

        private void WinTick(float dt)
        {
            // Rubble keeps ticking whether or not a win is running.
            if (rubble.Count > 0) RubbleTick(dt);
            if (!Winning)
            {
                if (ringDrops.Count > 0) RingDrops();
                // Outside a win, the camera blend eases back to 0 over 1.3 s.
                if (winCam > 0f) winCam = Mathf.MoveTowards(winCam, 0f, dt / 1.3f);
                return;
            }

            float t = winT += dt;
            // At 0.25 s the stage moves to 1 and Hush runs once.
            if (winStage == 0 && t >= 0.25f) { winStage = 1; Hush(); }

            // Tracks the worst frame in milliseconds and reports every half second. Slots 1 to 4
            // time the body, the shrink, the remesh and the portal.
            winProfWorst = Mathf.Max(winProfWorst, Time.unscaledDeltaTime * 1000f);
            if (t - winProfAt >= 0.5f) ProfReport(t);
            long w = ProfStart();
            BodyTick(t, dt);
            Prof(1, w);
            // Pending chunks are remeshed even during stage 0.
            if (winPending.Count > 0)
            {
                w = ProfStart();
                RemeshSome(4f);
                Prof(3, w);
            }

            if (winStage == 0) return;

            // The drone eases toward 0.8 until WinDrop and toward 1 after it.
            if (winDrone != null) winDrone.volume = Mathf.MoveTowards(winDrone.volume, t < WinDrop ? 0.8f : 1f, dt * WinSit);

            if (t >= WinShrink)
            {
                w = ProfStart();
                if (winCells == null) ShrinkBegin();
                // Smoothstep over 2.1 s carries the radius from WinFar down to 3.5. Halfway, at
                // WinShrink + 1.05, f is 0.5 and the radius is midway.
                float f = Mathf.Clamp01((t - WinShrink) / 2.1f);
                f = f * f * (3 - 2 * f);
                Shrink(Mathf.Lerp(WinFar, 3.5f, f), dt);
                Prof(2, w);
                winCam = Mathf.Clamp01((t - WinShrink) / 2.5f);
            }

            // The swirl runs from 4.375 to 6.55 s, its progress counted from WinShrink + 1.575
            // over 1.775 s.
            if (t >= 3.5f + 0.875f && t < 6.55f)
                Swirl(Mathf.Clamp01((t - WinShrink - 1.575f) / 1.775f), dt);
            if (t >= WinPortal)
            {
                w = ProfStart();
                PortalOpen(Mathf.Clamp01((t - WinPortal) / 0.6f));
                Prof(4, w);
            }
            // Until WinDrop, the player is pinned at winHoldY. After it, the portal starts closing
            // once the head is below winFeetY, or at 6.65 s at the latest.
            if (t >= WinDrop && winHeld) winHeld = false;
            if (winHeld) { pos.y = winHoldY; vel = Vector3.zero; }

            if (winPortal != null && !winHeld && t >= WinDrop
                && (pos.y + stature < winFeetY || t >= 6.65f)) winClosing = true;
            if (winPortal != null && winClosing)
            {
                // Once closing, the radius shrinks at 4.2/EyePop per second.
                winPortalR = Mathf.MoveTowards(winPortalR, 0f, dt * 4.2f / EyePop);
                PortalSquares(false);
            }

            // Once t reaches WinCut, Arrive is called on every tick that is still Winning.
            if (t >= WinCut) Arrive();
        }

        // The hum of the ring falls silent; whatever was out there is gone.
        private void Hush()
        {
            // Runs in this order: music off, quake zeroed, queued mites dropped, and ring mobs
            // other than the body warped out. Loose items lying past 170 from the middle and not
            // flying are set near Spawn, with their motion cleared.
            StopRingMusic();
            quake = 0f;
            comingMites.Clear();
            for (int i = mobs.Count - 1; i >= 0; i--)
            {
                var m = mobs[i];
                if (m.ringBorn && m != winBody) WarpOut(m);
            }
            foreach (var l in loose)
                if (FromMiddle(l.p.x, l.p.z) > 170f && l.fly < 0)
                {
                    l.p = l.last = Spawn + new Vector3(Rnd(1.3f), 0.6f, Rnd(1.3f));
                    l.v = Vector3.zero;
                }

            // A body that is no longer in mobs is forgotten, so BodyTick skips it.
            if (winBody != null && mobs.Contains(winBody)) winBody.relicRed = false;
            else winBody = null;

            // The drone plays only if its clip is loaded. Its source is reused across wins,
            // low-pitched, routed to the game mixer, and started silent for WinTick to raise.
            if (mobClips.TryGetValue("endermen_stare", out var hum))
            {
                if (winDrone == null)
                {
                    winDrone = gameObject.AddComponent<AudioSource>();
                    winDrone.playOnAwake = false;
                    winDrone.loop = true;
                    winDrone.spatialBlend = 0f;
                    winDrone.ignoreListenerPause = true;
                }
                if (AudioManager.instance != null) winDrone.outputAudioMixerGroup = AudioManager.instance.gameMixer;
                winDrone.clip = hum;
                winDrone.pitch = 0.32f;
                winDrone.volume = 0f;
                winDrone.Play();
            }
            Plugin.Log.LogInfo("[dungeon] the ring forgets");
        }

        // The model: the body drops, settles into the sit, and the parts
        // break off one after another while its lights fade.
        private void BodyTick(float t, float dt)
        {
            var m = winBody;
            // Does nothing once the body is gone or removed.
            if (m == null || m.body == null || !mobs.Contains(m)) return;

            // The tick runs in three phases by t: the fall before WinFall, lying down before
            // WinSit, then the slow sit.
            float hip = m.relicHip / 6f;                 // the stood height, as dropped
            if (t < WinFall)                              // the death fell
            {
                float f = t / WinFall;
                m.relicHipY = Mathf.Lerp(m.relicHip, hip, f * f);
                // The legs follow the acos of the hip's remaining drop: 1 gives 0° and 0 gives
                // -90°. At f 0.5 the ratio is 0.75, so the legs sit near -41° and the lean near
                // -20°.
                m.relicLegs = -Mathf.Acos(Mathf.Clamp01((m.relicHipY - hip) / (m.relicHip - hip))) * Mathf.Rad2Deg;
                m.relicLean = -90f * Mathf.Pow(f, 2.2f);
            }
            else if (t < WinSit)                          // down, legs under
            {
                m.relicHipY = hip;
                m.relicLegs = m.relicLean = -90f;
                // relicLanded keeps the landing thud and specks to a single time.
                if (!m.relicLanded)
                {
                    m.relicLanded = true;
                    BlockSoundAt("end_stone", m.p, 1f);
                    SoundAt("endermen_hit1", m.p + Vector3.up, 0.6f, 0.4f);
                    for (int i = 0; i < MostGlows; i++)
                        PortalFleck(m.p + new Vector3(Rnd(0.8f), WinCrumbleEach, Rnd(1.6f)),
                            new Vector3(Rnd(0.05f), FollowRun, Rnd(0.05f)), 0.06f);
                }
            }
            else
            {                                             // the slow sit
                float f = Mathf.Clamp01((t - WinSit) / 1.1f);
                float g = f * f * (3 - 2 * f);
                // The wobble dips only on positive lobes of sin(f × 11), and sin(fπ) fades it out
                // at both ends. So the sit still starts at 0 and ends at 1.
                g -= Mathf.Sin(f * Mathf.PI) * 0.12f * Mathf.Max(0f, Mathf.Sin(f * 11f));
                m.relicSit = Mathf.Clamp01(g);
                m.relicHipY = hip;
                m.relicLegs = -90f;
                m.relicLean = Mathf.Lerp(-90f, -14f, m.relicSit)
                    + Mathf.Sin(t * 37f) * 1.1f * m.relicSit + Mathf.Sin(t * 23f + 1f) * 0.7f;
                // The head turns toward the player, limited to ±1.3 rad and scaled by the sit. 1 -
                // 0.15^dt closes 85% of the gap each second at any frame rate.
                float toward = Mathf.Atan2(pos.x - m.p.x, pos.z - m.p.z) * Mathf.Rad2Deg;
                float look = Mathf.Clamp(Mathf.DeltaAngle(m.bodyYaw, toward) * Mathf.Deg2Rad, -1.3f, 1.3f);
                m.relicHead = Mathf.Lerp(m.relicHead, look * m.relicSit,
                    1f - Mathf.Pow(0.15f, dt));
            }
            // The flip to the dead pupils waits for the ground.
            if (t >= 2f && !m.relicDead)
            {
                m.relicDead = true;
                var dead = MobTex("end_pillar_dead");
                if (dead != null && m.body.mat != null) m.body.mat.mainTexture = dead;
                SoundOf("chorus_death", 3, m.p + Vector3.up * 3f, 1f, 0.8f);
            }

            // Part k breaks at WinCrumble + k × WinCrumbleEach. The while loop catches up on
            // several parts after a long frame. The body is removed one interval after the last
            // part's slot.
            while (winCrumbled < CrumbleOrder.Length && t >= WinCrumble + winCrumbled * WinCrumbleEach)
                CrumblePart(m, CrumbleOrder[winCrumbled++]);
            if (winCrumbled >= CrumbleOrder.Length && t >= WinCrumble + CrumbleOrder.Length * WinCrumbleEach + WinCrumbleEach)
            {
                RemoveMob(m);
                winBody = null;
            }
        }

        private void CrumblePart(Mob m, string name)
        {
            // Missing or already hidden parts are skipped, so each part breaks only once.
            if (!m.body.parts.TryGetValue(name, out var p) || p.tr == null || !p.tr.gameObject.activeSelf) return;
            var rend = p.tr.GetComponent<Renderer>();
            if (rend != null)
            {
                var b = rend.bounds;
                var a = stage.InverseTransformPoint(b.min);
                var c = stage.InverseTransformPoint(b.max);
                // Min and Max are taken after the transform because the stage's rotation can swap
                // the corners.
                var mn = Vector3.Min(a, c);
                var sz = Vector3.Max(a, c) - mn;
                // Rubble count comes from the volume × 60, held to 3 to 9. A 0.25 × 0.5 × 0.5 part
                // gives 3.75, which rounds to 4.
                int n = Mathf.Clamp(Mathf.RoundToInt(sz.x * sz.y * sz.z * 60f), 3, 9);
                for (int i = 0; i < n; i++)
                    AddRubble(mn + Vector3.Scale(sz, new Vector3(UnityEngine.Random.value, UnityEngine.Random.value, UnityEngine.Random.value)),
                        new Vector3(Rnd(0.5f), UnityEngine.Random.value * 0.6f - 0.2f, Rnd(0.5f)),
                        0.18f + UnityEngine.Random.value * EyeBlink, 1f);
                for (int i = 0; i < 4; i++)
                    PortalFleck(mn + Vector3.Scale(sz, new Vector3(UnityEngine.Random.value, UnityEngine.Random.value, UnityEngine.Random.value)),
                        new Vector3(Rnd(FollowRun), 0.04f, Rnd(FollowRun)), 0.05f);
            }
            p.tr.gameObject.SetActive(false);
            // Losing the torso also hides the shadow.
            if (name == "torso" && m.body.shadow != null) m.body.shadow.gameObject.SetActive(false);
        }

        // The footprint, and the ring's battle ground outside it.
        private bool RingCell(Vector3Int c)
            => FromMiddle(c.x + 0.5f, c.z + 0.5f) > 120f && PastShore(c.x + 0.5f, c.z + 0.5f) >= -1.5f;

        private void ShrinkBegin()
        {
            // The shrink centres on where the player stands when it begins.
            winMid = pos;
            winFeetY = Mathf.FloorToInt(pos.y + 0.05f);
            foreach (var col in ringCols)
            {
                float ox = col.x * 16, oz = col.y * 16;
                // Clamping the centre into the column's 16-block square gives its nearest point.
                // Columns more than 28 away are hidden outright.
                float dx = Mathf.Clamp(winMid.x, ox, ox + 16) - winMid.x;
                float dz = Mathf.Clamp(winMid.z, oz, oz + 16) - winMid.z;
                if (dx * dx + dz * dz > 28f * 28f) HideRingCol(col);
            }
            winCells = new List<(Vector3Int c, float d)>();
            int span = Mathf.CeilToInt(29f);
            int bx = Mathf.FloorToInt(winMid.x), bz = Mathf.FloorToInt(winMid.z);
            int top = Mathf.Min(topY, EatTicks);
            for (int x = bx - span; x <= bx + span; x++)
                for (int z = bz - span; z <= bz + span; z++)
                {
                    float hd = Mathf.Sqrt(Sq(x + 0.5f - winMid.x) + Sq(z + 0.5f - winMid.z));
                    // Gathers every existing cell within 29 horizontally that is a ring cell, from
                    // MinY up to min(topY, EatTicks).
                    if (hd > 29f || !RingCell(new Vector3Int(x, 0, z))) continue;
                    for (int y = MinY; y <= top; y++)
                    {
                        var c = new Vector3Int(x, y, z);
                        if (cells.ContainsKey(c)) winCells.Add((c, hd));
                    }
                }
            // The farthest cells come first, with ties taken top-down. Shrink can then consume
            // them from the front with one index as the radius falls.
            winCells.Sort((a, b) => a.d != b.d ? b.d.CompareTo(a.d) : b.c.y.CompareTo(a.c.y));
            winCellAt = 0;
            SoundAt("endermen_portal", winMid, 1f, 0.4f);
        }

        private void Shrink(float r, float dt)
        {
            // winDirty is refilled each step. Because the list is sorted, popping stops at the
            // first cell inside r; at r 10, every cell farther than 10 goes.
            winDirty.Clear();
            while (winCellAt < winCells.Count && winCells[winCellAt].d > r) Gone(winCells[winCellAt++].c, ring: true);
            // At the final radius (3.51 allows for float error), the ring cells within 5 of the
            // centre, from the feet row up 6 rows, are cleared once.
            if (r <= 3.51f && !winFlat)
            {
                winFlat = true;
                foreach (var c in IslandCells(winFeetY, winFeetY + 6))
                    if (RingCell(c)) Gone(c, ring: false);
            }

            foreach (var ch in winDirty) winPending.Add(ch);
            // Specks appear on the current rim at a rate scaled by dt and are pushed toward the
            // centre and slightly up.
            int n = Mathf.RoundToInt(dt * LayerOneAt);
            for (int i = 0; i < n; i++)
            {
                float ang = UnityEngine.Random.value * Mathf.PI * 2f;
                var at = new Vector3(winMid.x + Mathf.Cos(ang) * r, winFeetY + UnityEngine.Random.value * 0.6f,
                    winMid.z + Mathf.Sin(ang) * r);
                var outW = new Vector3(winMid.x - at.x, 0f, winMid.z - at.z).normalized;
                PortalFleck(at, outW * (0.08f + UnityEngine.Random.value * 0.08f)
                    + Vector3.up * (0.03f + UnityEngine.Random.value * 0.04f), 0.06f);
            }
        }

        /// <summary>
        /// Horizontal distance from the cell's centre to winMid.
        /// </summary>
        private float Flat(Vector3Int c)
            => new Vector2(c.x + 0.5f - winMid.x, c.z + 0.5f - winMid.z).magnitude;

        private List<Vector3Int> IslandCells(int y0, int y1)
        {
            var list = new List<Vector3Int>();
            int bx = Mathf.FloorToInt(winMid.x), bz = Mathf.FloorToInt(winMid.z);
            // The span is 6, so 13 × 13 columns are scanned, and only cells within 5 are kept.
            int span = Mathf.CeilToInt(5.5f);
            for (int x = bx - span; x <= bx + span; x++)
                for (int z = bz - span; z <= bz + span; z++)
                    for (int y = y0; y <= y1; y++)
                    {
                        var c = new Vector3Int(x, y, z);
                        if (cells.ContainsKey(c) && Flat(c) <= 5f) list.Add(c);
                    }
            return list;
        }

        private void Gone(Vector3Int c, bool ring = false)
        {
            // Cells already gone are ignored, so repeated calls do no harm.
            if (!cells.TryGetValue(c, out var was)) return;
            bool grass = was.natural;
            Unraise(c);
            if (grass)
            {
                // A natural cell marks its own chunk and the chunks of its face neighbours dirty.
                winDirty.Add(ChunkOf(c));
                // A natural top changes the grass cube under it as well.
                foreach (var f in Faces) winDirty.Add(ChunkOf(c + f));
            }
            if (!ring && !RingCell(c)) Record(c);
        }

        private void HideRingCol(Vector2Int col)
        {
            // Hides layers -1 and 0 of the column and leaves other layers untouched.
            for (int layer = -1; layer <= 0; layer++)
                if (chunkGos.TryGetValue(new Vector3Int(col.x, layer, col.y), out var go) && go != null)
                    go.SetActive(false);
        }
    }
}
