/*
 * Runs a charged staff spell as a state machine that Tick advances each frame. Use starts
 * charging, and releasing the fire button at full charge with a usable aim point starts the slam,
 * which strikes at Hit and settles after Done. Charging slows the player through a buff container,
 * raises a looping hum and plays a cue at each quarter of charge. The strike spends the mana,
 * spawns particles and passes the aimed point with a random enchantment to WriteForming, refunding
 * the mana if that refuses. Art and sounds load from disk into shared arrays that the particle and
 * playback helpers read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using Random = UnityEngine.Random;

namespace HerobrineNotRemoved;

/// <summary>
/// Write: hold to charge the staff while the player is slowed, then let go at full
/// charge to slam it down and start forming a random cursed enchantment at the point
/// being aimed at. Letting go early, or with nothing to aim at, fizzles.
/// </summary>
static class ArchieWrite
{
    internal const float Cost = 70;
    internal const float ChargeTime = 10;
    internal const float Slow = 0.8f;
    internal const float Range = 3;
    /// <summary>
    /// Seconds into the slam: Strike runs at Hit and the slam ends at Done.
    /// </summary>
    internal const float WindUp = 0.32f, Hang = 0.5f, Hit = 0.6f, Done = 1.3f;
    const float SettleTime = 0.4f;

    /// <summary>
    /// None is idle. Settle eases the spin to a multiple of 90 degrees over SettleTime, then
    /// returns to None.
    /// </summary>
    enum Stage { None, Charging, Slam, Settle }
    static Stage stage;
    static float chargeAt, slamAt, fullAt, spin, slamSpin, slamSpinTo, settleAt, settleSpin, settleSpinTo, settleFlare;
    static int stagesHeard;
    static bool struck, fullHeard;
    static Vector3 point;
    static bool pointOk;
    static float markAt, coreAt;
    internal static float StageAt = -9;

    internal static bool Busy => stage != Stage.None;
    /// <summary>True while the staff is tilted back, including while it still needs go down over the last scrap of charge.</summary>
    internal static bool Posing => stage != Stage.None;
    internal static bool Charging => stage == Stage.Charging;
    /// <summary>0 right after a cast ends or is cancelled, 1 once the staff has landed.</summary>
    internal static float SettleK => stage != Stage.Settle ? -1 : Mathf.Clamp01((Time.time - settleAt) / SettleTime);
    /// <summary>
    /// 0 when idle, the charging fraction while charging (5 of 10 seconds gives 0.5), and 1 during
    /// slam and settle.
    /// </summary>
    internal static float Charge => stage == Stage.Charging ? Mathf.Clamp01((Time.time - chargeAt) / ChargeTime) : (stage == Stage.None ? 0 : 1);
    /// <summary>Seconds into the slam, -1 when it is not slamming.</summary>
    internal static float SlamTime => stage == Stage.Slam ? Time.time - slamAt : -1;
    /// <summary>How long the charge animation has been running, -1 when not charging.</summary>
    internal static float ChargeClock => stage == Stage.Charging ? Time.time - chargeAt : -1;
    /// <summary>Marker glow radius, how hard the core blooms.</summary>
    internal static float Flare => stage == Stage.Charging
        ? (0.25f + 1.1f * Charge) * Mathf.SmoothStep(0, 1, (Time.time - chargeAt) / 0.4f)
        : (stage == Stage.Settle ? settleFlare * (1 - SettleK) : (SlamTime < 0 ? 0 : (SlamTime < Hit ? 1.35f + 0.5f * (SlamTime / Hit) : Mathf.Lerp(2.4f, 0.3f, Mathf.Clamp01((SlamTime - Hit) / (Done - Hit))))));
    internal static float Spin => spin;

    internal static void Use()
    {
        // One cast at a time, only with Write selected, and not while the pull or hex spells are
        // busy.
        if (stage != Stage.None || ArchieSpells.Current != ArchieSpell.Write) return;
        if (ArchiePull.Busy || ArchieHex.Busy) return;
        // Mana is checked here but taken only in Strike.
        if (ArchieMana.Value < Cost || Enchants.All.Length == 0) { Abilities.DenySecond(); return; }

        ArchieSpells.Art();
        // Loads the art synchronously unless Preload already did, because Tick and Marker read the
        // sprite arrays straight away.
        Art();
        stage = Stage.Charging;
        chargeAt = Time.time;
        stagesHeard = 0;
        fullHeard = struck = false;
        Play(SndStart, 0.55f, 0.95f, 1.0f);
        Loop(true);
        Abilities.PopSecond();
    }

    /// <summary>End without striking. A cast you changed your mind about must not burn mana.</summary>
    internal static void Cancel()
    {
        if (stage != Stage.None) End(false);
    }

    static void End(bool settle)
    {
        Loop(false);
        Unslow();
        if (settle && stage != Stage.None)
        {
            settleFlare = Flare;                 // finish the ramp, do not snap back up and down
            stage = Stage.Settle;
            settleAt = Time.time;
            settleSpin = spin;
            // Rounds up to the next multiple of 90. The 0.001 margin keeps a spin already at 180
            // at 180 instead of turning it on to 270.
            settleSpinTo = Mathf.Ceil(spin / 90 - 0.001f) * 90;
        }
        else { stage = Stage.None; spin = 0; }
    }

    internal static void Tick(HandItem hi)
    {
        float dt = Time.deltaTime;
        if (stage == Stage.Charging)
        {
            float c = Charge;
            // Spin speed grows with the square of charge: 40 degrees per second at the start, 265
            // at half charge and 940 at full.
            spin += dt * (40 + 900 * c * c);
            SlowBy(c);
            LoopAt(c);

            // Stage cues fire at charge 0.25, 0.5 and 0.75. Capping at 3 leaves full charge to its
            // own cue below.
            int s = Mathf.Min(3, (int)(c * 4));
            if (s > stagesHeard)
            {
                stagesHeard = s;
                Play(SndStage, 0.5f + 0.1f * s, 0.85f + 0.12f * s, 0.9f + 0.12f * s);
                CL_CameraControl.Shake.Invoke(0.006f + 0.006f * s);
                StageAt = Time.time;
            }
            if (c >= 1 && !fullHeard)
            {
                fullHeard = true;
                fullAt = Time.time;
                Play(SndFull, 0.75f, 1, 1);
                CL_CameraControl.Shake.Invoke(0.03f);
                StageAt = Time.time;
            }

            // Aim and the marker run only after full charge. A release before that fizzles on the
            // charge check alone.
            if (fullHeard) { Aim(); Marker(); }

            // The spell is held on the fire button of the hand holding the item, and a missing
            // hand counts as released.
            bool key = hi != null && hi.hand != null && InputManager.GetButton(hi.hand.fireButton).Pressed;
            if (!key)
            {
                if (c < 1 || !pointOk)               // let GO of the key to cancel
                {
                    End(true); Play(SndFizzle, 0.55f, 0.9f, 1); Abilities.DenySecond();
                    return;
                }
                // The slam uses the point where Aim last put it.
                stage = Stage.Slam;
                slamAt = Time.time;
                // from where the staff sits now on to the next multiple of 90, plus half a turn
                slamSpin = spin;
                // With a spin of 100, Ceil(100/90) = 2, so the target is 180 + 180 = 360 degrees.
                slamSpinTo = Mathf.Ceil(spin / 90) * 90 + 180;
                Loop(false);
                Play(SndWhoosh, 0.7f, 0.7f, Slow);
            }
            return;
        }

        if (stage == Stage.Slam)
        {
            float t = SlamTime;
            // The spin reaches its target within 0.5 seconds on an ease-out curve, before the
            // strike at Hit.
            float k = Mathf.Clamp01(t / 0.5f);
            spin = Mathf.Lerp(slamSpin, slamSpinTo, 1 - (1 - k) * (1 - k));
            // struck limits Strike to one call per cast, although Tick keeps running past Hit
            // until Done.
            if (!struck && t >= Hit) Strike();
            // Ending with settle runs the Settle stage, so the flare fades instead of cutting off.
            if (t >= Done) End(true);
            return;
        }

        if (stage == Stage.Settle)
        {
            float k = SettleK;
            spin = Mathf.Lerp(settleSpin, settleSpinTo, Mathf.SmoothStep(0, 1, k));
            if (k >= 1) { stage = Stage.None; spin = 0; }
        }
    }

    /// <summary>Where the staff is pointing, and whether there is anything there to put in it.</summary>
    static void Aim()
    {
        var cam = Camera.main;
        pointOk = false;
        if (cam == null) return;
        Vector3 from = cam.transform.position, dir = cam.transform.forward;
        // 3 equals Range. When nothing is hit, or only the player's own colliders, the point sits
        // at full range and counts as usable.
        float d = 3;
        if (Physics.SphereCast(from, 0.22f, dir, out var hit, Range, ~0, QueryTriggerInteraction.Ignore)
            && hit.collider.GetComponentInParent<ENT_Player>() == null)
            d = Mathf.Max(0, hit.distance - 0.1f);
        point = from + dir * d;
        // A surface within 0.8 gives a d of 0.7 or less, which makes a release fizzle.
        pointOk = d > 0.7f;
    }

    /// <summary>Particles drawn in toward the aimed point, and a pulsing core on it.</summary>
    static void Marker()
    {
        if (!pointOk || Time.time < markAt) return;
        // Limits the motes to one batch every 0.03 seconds, whatever the frame rate.
        markAt = Time.time + 0.03f;

        float push = 1.25f;
        float now = Time.time;
        // roll rises from 0 to 1 over the 0.6 seconds after full charge. It scales mote density,
        // core size and the extra sparks.
        float roll = Mathf.Clamp01((now - fullAt) / Hit);
        for (int i = 0; i < 2; i++)
        {
            // Each of the two slots spawns with chance 0.35 + 0.65 × roll: 0.35 right after full
            // charge, and every time once roll reaches 1.
            if (Random.value > 0.35f + 0.65f * roll) continue;
            Vector3 away = Random.onUnitSphere;
            // Before normalizing, y lies between -0.25 and 0.35, so motes start mostly to the
            // sides of the point rather than above or below it.
            away.y = Mathf.Abs(away.y) * 0.6f - 0.25f;
            away.Normalize();
            float r = 0.55f;
            Vector3 pos = point + away * r;
            Vector3 tangent = Vector3.Cross(Vector3.up, away).normalized * (r * 0.5f);
            // The velocity points back toward the point, plus a sideways swirl from the tangent
            // around the vertical axis.
            Vector3 vel = (-away * r + tangent * SettleTime) / 9f;
            // When glyphs exist, about half the motes use one random glyph in white. The rest use
            // the spell sprites in the curse tint.
            bool wide = Glyphs.Length > 0 && Random.value < 0.5f;
            MCParticles.Sprite(wide ? new[] { Glyphs[Random.Range(0, Glyphs.Length)] } : ArchieSpells.Spell, pos, vel, 0, 1, 9, wide ? 0.06f : 0.04f,
                wide ? Color.white : ArchieSpells.Curse(0.3f + 0.7f * Random.value));
        }

        if (now >= coreAt)
        {
            coreAt = now + 0.06f;
            var stars = ArchieSpells.Star.Length > 0 ? ArchieSpells.Star : ArchieSpells.Spell;
            // Core size and tint pulse on a sine of time, about twice a second.
            float pulse = 0.5f + 0.5f * Mathf.Sin(now * 12);
            MCParticles.Sprite(stars, point, Vector3.zero, 0, 1, 3, (0.04f + 0.04f * roll) * (0.85f + 0.3f * pulse), ArchieSpells.Curse(0.75f + 0.25f * pulse));
            if (Random.value < 0.3f * roll)
                MCParticles.Sprite(ArchieSpells.Spell, point, Random.onUnitSphere * (0.012f * push) + Vector3.up * (0.006f * push),
                    0, 0.9f, Random.Range(6, 10), 0.03f, ArchieSpells.Curse(0.9f));
        }
    }

    static void Strike()
    {
        struck = true;
        ArchieMana.Set(ArchieMana.Value - Cost);

        Play(SndSlam, 1, Slow, 0.85f);
        Play2(SndBoom, 0.5f, 0.75f, 0.85f);
        CL_CameraControl.Shake.Invoke(0.11f);

        var cam = Camera.main;
        var me = ENT_Player.playerObject;
        if (me != null && Random.value < 0.5f) VoiceLines.Fire("archie_rite", me);
        if (cam != null) ArchiePull.Ground(cam);

        if (cam != null && me != null && Booms.Length > 0)
        {
            // Range / 2.4 gives 1.25, which scales the outward drift of the boom particles.
            float dir = Range / 2.4f;
            // The flattened forward places the booms 0.9 ahead of the player's position, even when
            // the camera looks up or down.
            Vector3 fwd = Vector3.ProjectOnPlane(cam.transform.forward, Vector3.up).normalized;
            Vector3 at = me.transform.position + fwd * 0.9f;
            for (int i = 0; i < 7; i++)
            {
                Vector3 local = new Vector3(UnityEngine.Random.Range(-0.5f, 0.5f), UnityEngine.Random.Range(0f, 0.3f),
                    UnityEngine.Random.Range(-0.5f, 0.5f));
                MCParticles.Sprite(Booms, at + local, local * (0.02f * dir), 0, 1f, UnityEngine.Random.Range(8, 14),
                    UnityEngine.Random.Range(0.4f, 0.7f), Color.white);
            }
        }

        // Use refuses to start when Enchants.All is empty.
        string enchant = Enchants.All[Random.Range(0, Enchants.All.Length)];
        // The binding curse is always appended. If WriteForming declines to start, the mana taken
        // above is given back.
        if (!WriteForming.Begin(point, enchant + ",binding_curse")) ArchieMana.Set(ArchieMana.Value + Cost);
    }

    #region slow

    /// <summary>
    /// One fixed id lets SlowBy find and update the same container each frame, and lets Unslow
    /// remove it.
    /// </summary>
    const string SlowId = "HNR_ArchieWrite";

    static void SlowBy(float c)
    {
        var me = ENT_Player.playerObject;
        if (me?.curBuffs == null) return;
        var b = me.curBuffs.GetBuffContainer(SlowId);
        if (b == null)
        {
            // Move speed and jump strength.
            b = new BuffContainer { id = SlowId, loseOverTime = false, buffTime = 1, multiplier = 1,
                buffs = new List<BuffContainer.Buff> { new() { id = "addSlow" }, new() { id = "addJump" } } };
            me.curBuffs.AddBuff(b);
        }
        // maxAmount is set so that 1 + maxAmount = 1 / speed. At full charge the speed is 0.2 and
        // the amount 4; at half charge 0.6 and about 0.67. Jump falls linearly to -0.8.
        float speed = 1 - Slow * c;
        b.buffs[0].maxAmount = 1 / speed - 1;
        b.buffs[1].maxAmount = -0.8f * c;
    }

    static void Unslow()
    {
        var me = ENT_Player.playerObject;
        // A removal error is logged and swallowed so that End still goes on to reset the stage.
        try { if (me?.curBuffs != null && me.curBuffs.GetBuffContainer(SlowId) != null) me.curBuffs.RemoveBuffContainer(SlowId); }
        catch (Exception e) { Plugin.Log.LogWarning("[write] slow: " + e.Message); }
    }

    #endregion
    #region art and sound

    internal static string Dir => Path.Combine(ArchieStaff.Dir, "write");
    internal static readonly List<Sprite> Turns = new();
    internal static Sprite[] Motes = new Sprite[0], Glyphs = new Sprite[0], Booms = new Sprite[0], Souls = new Sprite[0], Sculk = new Sprite[0];

    static bool artTried;

    /// <summary>Loads the art at once, unless it has already been loaded or is loading.</summary>
    internal static void Art()
    {
        // artTried is shared with Preload, so whichever runs first loads the art and the other
        // returns at once.
        if (artTried) return;
        artTried = true;
        var none = LoadArt();
        // Draining the enumerator runs every step at once. LoadArt only yields null, so nothing is
        // skipped.
        while (none.MoveNext()) { }
    }

    /// <summary>Loads the art spread over frames.</summary>
    internal static IEnumerator Preload()
    {
        if (artTried) yield break;
        artTried = true;
        yield return LoadArt();
    }

    static IEnumerator LoadArt()
    {
        Turns.Clear();
        // Tilt frames are numbered from 0, and the first missing index ends the list.
        for (int i = 0; ; i++)
        {
            var t = MinerPickaxe.Load(Path.Combine(Dir, $"tilt_{i}.png"));
            if (t == null) break;
            t.filterMode = FilterMode.Point;
            t.wrapMode = TextureWrapMode.Clamp;
            var s = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), 100);
            s.name = "hnr_tilt_" + i;
            Turns.Add(s);
            yield return null;
        }

        var got = new List<Sprite>();
        foreach (var stem in new[] { "mote_", "glyph_", "boom_", "soul_", "sculk_" })
        {
            got.Clear();
            for (int i = 0; ; i++)
            {
                var f = MinerPickaxe.Load(Path.Combine(Dir, $"{stem}{i}.png"));
                if (f == null) break;
                f.filterMode = FilterMode.Point;
                // Setting pixels per unit to the texture width makes each particle sprite one unit
                // wide, unlike the tilt frames at 100.
                var sp = Sprite.Create(f, new Rect(0, 0, f.width, f.height), new Vector2(0.5f, 0.5f), f.width);
                sp.name = "hnr_write_" + stem + i;
                got.Add(sp);
                // Yields after every fourth sprite to spread the loading over frames.
                if (i % 4 == 3) yield return null;
            }
            var all = got.ToArray();
            // Any stem not matched earlier is sculk, the last in the list.
            switch (stem) { case "mote_": Motes = all; break; case "glyph_": Glyphs = all; break; case "boom_": Booms = all; break; case "soul_": Souls = all; break; default: Sculk = all; break; }
            yield return null;
        }

        Plugin.Log.LogInfo($"[write] art: turns {Turns.Count}, motes {Motes.Length}, glyphs {Glyphs.Length}, booms {Booms.Length}, souls {Souls.Length}/{Sculk.Length}");
    }

    internal static AudioClip[] SndStart = new AudioClip[0], SndLoop = new AudioClip[0], SndStage = new AudioClip[0];
    internal static AudioClip[] SndFull = new AudioClip[0], SndFizzle = new AudioClip[0], SndWhoosh = new AudioClip[0];
    internal static AudioClip[] SndSlam = new AudioClip[0], SndBoom = new AudioClip[0], SndBegin = new AudioClip[0];
    internal static AudioClip[] SndTexel = new AudioClip[0], SndWritten = new AudioClip[0], SndSoul = new AudioClip[0], SndSouls = new AudioClip[0];
    internal static AudioClip[] SndWhisper = new AudioClip[0];

    internal static IEnumerator LoadSounds()
    {
        // Each entry gives a file stem, how many numbered files to try from 1, and the setter for
        // the array it fills.
        foreach (var (name, n, set) in new (string, int, Action<AudioClip[]>)[]
        {
            ("charge_start", 1, c => SndStart = c), ("charge_loop", 1, c => SndLoop = c), ("stage", 3, c => SndStage = c),
            ("full", 1, c => SndFull = c), ("fizzle", 1, c => SndFizzle = c), ("whoosh", 3, c => SndWhoosh = c),
            ("slam", 1, c => SndSlam = c), ("boom", 4, c => SndBoom = c), ("begin", 1, c => SndBegin = c),
            ("texel", 4, c => SndTexel = c), ("written", 3, c => SndWritten = c), ("soul", 13, c => SndSoul = c), ("souls", 5, c => SndSouls = c),
            ("whisper", 8, c => SndWhisper = c),
        })
        {
            string d = Path.Combine(Dir, "sounds");
            var got = new List<AudioClip>();
            for (int i = 1; i <= n; i++)
            {
                string f = Path.Combine(d, name + i + ".ogg");
                // Unlike the art, a missing file here is skipped and later numbers are still
                // tried.
                if (!File.Exists(f)) continue;
                using var r = UnityWebRequestMultimedia.GetAudioClip("file://" + f, AudioType.OGGVORBIS);
                ((DownloadHandlerAudioClip)r.downloadHandler).compressed = true;
                yield return r.SendWebRequest();
                if (r.result == UnityWebRequest.Result.Success) got.Add(HnrClip.Named(r));
            }
            set(got.ToArray());
        }
        Plugin.Log.LogInfo($"[write] sounds: stage {SndStage.Length}, boom {SndBoom.Length}, texel {SndTexel.Length}, written {SndWritten.Length}, soul {SndSoul.Length}, souls {SndSouls.Length}");
    }

    #endregion
    #region playback

    static AudioSource voice, voice2, hum;

    static AudioSource Source(ref AudioSource src, string name)
    {
        // A source created from scratch has no mixer group: borrow the game's.
        if (src == null) { var g = new GameObject(name); UnityEngine.Object.DontDestroyOnLoad(g); src = g.AddComponent<AudioSource>(); src.playOnAwake = false; src.spatialBlend = 0; }
        // Checked on every call, so a source created before the AudioManager existed picks up the
        // mixer once it appears.
        if (src.outputAudioMixerGroup == null && AudioManager.instance != null) src.outputAudioMixerGroup = AudioManager.instance.gameMixer;
        return src;
    }

    static void PlayOn(AudioSource src, AudioClip[] set, float volume, float pitchMin, float pitchMax)
    {
        // An empty set plays nothing; a sound whose files are all missing leaves its set empty.
        if (set == null || set.Length == 0) return;
        // Stopping first lets a new cue cut off the last one on this source. That is why the boom
        // has a second source and can overlap the slam.
        src.Stop();
        src.loop = false;
        src.clip = set[Random.Range(0, set.Length)];
        src.volume = volume;
        src.pitch = Random.Range(pitchMin, pitchMax);
        try { src.Play(); } catch (Exception e) { Plugin.Log.LogWarning("[write] sound: " + e.Message); }
    }

    internal static void Play(AudioClip[] set, float volume, float pitchMin, float pitchMax)
        => PlayOn(Source(ref voice, "HNR_WriteVoice"), set, volume, pitchMin, pitchMax);

    static void Play2(AudioClip[] set, float volume, float pitchMin, float pitchMax)
        => PlayOn(Source(ref voice2, "HNR_WriteBoom"), set, volume, pitchMin, pitchMax);

    static AudioSource aside, pen;

    // The commentary and the pen ride their own sources: Play() stops the voice source,
    // so a line sharing it died on whatever cue came next.
    internal static void PlayAside(AudioClip[] set, float volume, float pitch)
        => PlayOn(Source(ref aside, "HNR_WriteAside"), set, volume, pitch, pitch);
    internal static void PlayPen(AudioClip[] set, float volume, float pitch)
        => PlayOn(Source(ref pen, "HNR_WritePen"), set, volume, pitch, pitch);

    static void Loop(bool on)
    {
        var s = Source(ref hum, "HNR_WriteHum");
        // Turning the hum off, or having no loop clip, stops it.
        if (!on || SndLoop.Length == 0) { s.Stop(); return; }
        s.clip = SndLoop[0];
        s.loop = true;
        s.volume = 0.1f;
        s.pitch = 0.6f;
        try { s.Play(); } catch (Exception e) { Plugin.Log.LogWarning("[write] hum: " + e.Message); }
    }

    static void LoopAt(float c)
    {
        // Does nothing unless Loop started the hum.
        if (hum == null || !hum.isPlaying) return;
        // At full charge the hum reaches volume 0.5 and pitch 1.35.
        hum.volume = 0.1f + 0.4f * c;
        hum.pitch = 0.6f + 0.75f * c;
    }

    #endregion
}
