using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace HerobrineNotRemoved;

/// <summary>The oxidation stage's voice.
///
/// <para>The clips load from the mod's asset folder and are swapped only into
/// the sets of our own override: <c>hurt</c>, <c>hurt-heat</c>,
/// <c>hurt-crush</c> and <c>death</c> in the player group, and the footstep
/// group.</para></summary>
internal static class CuprumVoice
{
    /// <summary>
    /// Indexed by wanted (0 to 2); each name is also the prefix of that stage's clip file names.
    /// </summary>
    private static readonly string[] Stages = { "regular", "weathered", "oxidized" };
    private static readonly Dictionary<string, AudioClip> clips = new();
    private static readonly HashSet<string> loading = new();
    private static int wanted;
    /// <summary>
    /// Starts at -1 so the first Refresh always applies a stage, even though wanted starts at 0.
    /// </summary>
    private static int applied = -1;

    /// <summary>Where the voice clips live.</summary>
    private static string Dir => Path.Combine(Plugin.AssetDir, "miner", "voice_cuprum");

    /// <summary>
    /// Only starts loads, for the piston, the refusal and all 27 step clips, so later calls find
    /// them cached. Nothing is ready when this returns.
    /// </summary>
    internal static void Preload()
    {
        // With play false, a call only starts the load and never plays.
        Piston(Vector3.zero, play: false);
        One("refuse");
        foreach (var st in Stages)
            for (int i = 1; i <= 9; i++) One($"{st}_step{i}");
    }

    /// <summary>The piston sound; the first call only starts loading it.</summary>
    private static AudioClip piston;
    private static bool pistonLoading;
    /// <summary>
    /// Until the clip has arrived, nothing plays. pistonLoading keeps repeated calls from starting
    /// a second load.
    /// </summary>
    internal static void Piston(Vector3 at, bool play = true)
    {
        if (piston != null)
        {
            if (!play) return;
            AudioManager.PlaySound(piston, at, 0.22f, UnityEngine.Random.Range(0.95f, 1.10f));
        }
        else if (!pistonLoading && Plugin.Instance != null)
        {
            pistonLoading = true;
            Plugin.Instance.StartCoroutine(LoadPiston());
        }
    }

    /// <summary>
    /// If the file is missing or the request fails, piston stays null and pistonLoading stays set,
    /// so no further load is started.
    /// </summary>
    private static IEnumerator LoadPiston()
    {
        string path = Path.Combine(Dir, "piston_out.ogg");
        if (File.Exists(path))
        {
            using var req = UnityWebRequestMultimedia.GetAudioClip("file://" + path, AudioType.OGGVORBIS);
            yield return req.SendWebRequest();
            if (req.result == UnityWebRequest.Result.Success)
                piston = HnrClip.Named(req);
        }
    }

    /// <summary>
    /// Returns null until the clip has arrived. The loading set allows one load per name; a name
    /// whose file is missing stays in it and is not requested again.
    /// </summary>
    private static AudioClip One(string name)
    {
        if (clips.TryGetValue(name, out var already)) return already;
        if (loading.Add(name) && Plugin.Instance != null)
            Plugin.Instance.StartCoroutine(LoadOne(name));
        return null; // not loaded yet
    }

    private static IEnumerator LoadOne(string name)
    {
        string path = Path.Combine(Dir, name + ".ogg");
        if (File.Exists(path))
        {
            using var req = UnityWebRequestMultimedia.GetAudioClip("file://" + path, AudioType.OGGVORBIS);
            yield return req.SendWebRequest();
            if (req.result == UnityWebRequest.Result.Success)
                clips[name] = HnrClip.Named(req);
        }
    }

    /// <summary>The sound of a refusal.</summary>
    internal static AudioClip RefuseClip => One("refuse");
    private static float refusedAt = -9f;
    internal static void Refuse(Vector3 at)
    {
        // Allows at most one refusal every 0.5 s of game time.
        if (Time.time - refusedAt < 0.5f) return; // a held interact key saying no every frame
        refusedAt = Time.time;
        var c = One("refuse");
        if (c != null) AudioManager.PlaySound(c, at, 0.6f, UnityEngine.Random.Range(0.95f, 1.05f));
    }

    /// <summary>An effort noise at the current stage, played at the given spot.</summary>
    internal static void Limb(Vector3 at, float vol, float pitch)
    {
        // The integer Random.Range excludes its upper bound, so this picks step1 to step9.
        var c = One($"{Stages[wanted]}_step{UnityEngine.Random.Range(1, 10)}");
        if (c != null) AudioManager.PlaySound(c, at, vol, pitch * UnityEngine.Random.Range(0.94f, 1.06f));
    }

    /// <summary>Now and then an idle line at the current stage. Called every
    /// frame the player is here, and is safe to.</summary>
    internal static void Tick()
    {
        var ply = ENT_Player.playerObject;
        if (ply == null || ply.dead || !CuprumOxide.Is(ply)) return;
        if (UnityEngine.Time.timeScale <= 0f && !Dungeon.Active) return;

        UnityEngine.AudioClip clip = null;
        float vol = 0.4f;
        // The first call only schedules a line 12 to 25 s ahead instead of speaking at once.
        if (nextIdle <= 0f) nextIdle = IdleClock.Now + UnityEngine.Random.Range(12f, 25f);
        if (IdleClock.Now >= nextIdle)
        {
            nextIdle = IdleClock.Now + UnityEngine.Random.Range(18f, 40f);
            // Picks spin1 to spin7. These are not preloaded, so the first pick of each only starts
            // its load.
            clip = One($"{Stages[wanted]}_spin{UnityEngine.Random.Range(1, 8)}");
            if (clip == null) return; // loading, or the file is missing -- try again next time
            vol = 0.4f * HNRSettings.VoiceVolume;
            if (vol <= 0f) return;
        }
        // clip is set only when the idle timer fired this frame.
        if (clip == null) return;

        // In a dungeon the line is played flat, not at a spot in the room.
        if (Dungeon.Active) HerobrineFX.Play2D(new[] { clip }, vol);
        else AudioManager.PlaySound(clip, ply.transform.position, vol, UnityEngine.Random.Range(0.95f, 1.05f));
    }
    private static float nextIdle; // seconds on the idle clock

    /// <summary>Which stage. <c>level</c> runs from 0 to 1.</summary>
    internal static void Stage(float level)
    {
        // For example, 0.3 gives stage 0, 0.5 gives stage 1, and 0.65 or more gives stage 2.
        wanted = level < 0.35f ? 0 : level < 0.65f ? 1 : 2;
        Refresh();
    }

    /// <summary>Puts the wanted stage's clips into our own override's sets,
    /// once all of them are loaded.</summary>
    internal static void Refresh()
    {
        // No work while the stage already in place is the one wanted.
        if (wanted == applied) return;
        var ours = MinerVoice.OwnOf("cuprum");
        if (ours == null) return;            // no override of our own
        string st = Stages[wanted];
        // Ready may start the stage's load. Load calls Refresh again when it finishes.
        if (!Ready(st)) return;              // clips still arriving

        var hurts = new List<AudioClip>();
        // Missing files are skipped. An empty list leaves those sets' clips as they were.
        for (int i = 1; i <= 4; i++) if (clips.TryGetValue($"{st}_hurt{i}", out var c)) hurts.Add(c);
        var steps = new List<AudioClip>();
        for (int i = 1; i <= 9; i++) if (clips.TryGetValue($"{st}_step{i}", out var c)) steps.Add(c);
        clips.TryGetValue($"{st}_death", out var death);
        foreach (var set in ours.setOverrides)
        {
            if (set.groupName == "player" && (set.setName == "hurt" || set.setName == "hurt-heat" || set.setName == "hurt-crush")
                && hurts.Count > 0) set.clips = new(hurts);
            else if (set.groupName == "player" && set.setName == "death" && death != null) set.clips = new() { death };
            else if (set.groupName == "footstep" && steps.Count > 0) set.clips = new(steps);
        }
        // Marked applied even when some sets kept their old clips, so this stage is not applied
        // again.
        applied = wanted;
        Plugin.Log.LogInfo("[cuprum] voice: " + st);
    }

    /// <summary>A stage is ready once its death clip is loaded; until then
    /// this starts loading the stage and says no.</summary>
    private static bool Ready(string st)
    {
        if (clips.ContainsKey(st + "_death")) return true;
        // Stage keys like "regular" share this set with clip names but cannot clash with them,
        // since clip names carry a suffix.
        if (loading.Add(st) && Plugin.Instance != null)
            Plugin.Instance.StartCoroutine(Load(st));
        return false;
    }

    private static IEnumerator Load(string st)
    {
        // Reversed, so the death clip, which marks the stage ready, loads last.
        var order = new List<string> { st + "_death" };
        for (int i = 1; i <= 4; i++) order.Add($"{st}_hurt{i}");
        for (int i = 1; i <= 9; i++) order.Add($"{st}_step{i}");
        // After reversing, the order is step9 to step1, then hurt4 to hurt1, then death.
        order.Reverse();
        foreach (var name in order)
        {
            string path = Path.Combine(Dir, name + ".ogg");
            if (!File.Exists(path)) continue;
            using var req = UnityWebRequestMultimedia.GetAudioClip("file://" + path, AudioType.OGGVORBIS);
            yield return req.SendWebRequest();
            if (req.result == UnityWebRequest.Result.Success)
            {
                // Named after its file name, so the clip can be told apart once it sits in a set.
                var clip = HnrClip.Named(req); clip.name = name;
                clips[name] = clip;
            }
        }
        Refresh();
    }
}
