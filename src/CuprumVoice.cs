/*
 * Loads and plays per-stage voice clips for the cuprum miner. OGG files in the voice directory are
 * loaded lazily by coroutines on the plugin instance and cached by name, so callers get null until
 * a load finishes and skip playing that time. Stage maps a 0–1 level onto one of three stage
 * names. Refresh writes that stage's hurt, death and footstep clips into the miner's sound-set
 * overrides once the stage is ready. Tick plays idle breathing on a randomized clock, Limb plays a
 * random step of the current stage, and Refuse plays a throttled refusal.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace HerobrineNotRemoved;

// Response propio de cada etapa: muere, grita y pisa con su propio archivo de audio.
internal static class CuprumVoice
{
    private static string Dir => Path.Combine(Plugin.AssetDir, "miner", "voice_cuprum");
    /// <summary>
    /// Indexed by wanted, so stage 0 is regular, 1 weathered and 2 oxidized.
    /// </summary>
    private static readonly string[] Stages = new[] { "regular", "weathered", "oxidized" };
    private static readonly Dictionary<string, AudioClip> clips = new();
    /// <summary>
    /// Holds clip names and whole stage names whose load has started, and it is never cleared, so a
    /// missing file or a failed request is not tried again.
    /// </summary>
    private static readonly HashSet<string> loading = new();
    private static AudioClip piston;
    private static bool pistonLoading;
    private static int wanted = 0;
    /// <summary>
    /// Starts at -1, which no stage index equals, so the first Refresh always gets past its
    /// equality check.
    /// </summary>
    private static int applied = -1;
    /// <summary>
    /// Starts far in the past so the first refusal passes the half-second throttle.
    /// </summary>
    private static float refusedAt = -9f;
    /// <summary>
    /// Zero means no breath is scheduled yet, and Tick sets the first deadline.
    /// </summary>
    private static float nextIdle = 0f;

    internal static void Preload()
    {
        // Passing false only starts the piston load and plays nothing.
        Piston(Vector3.zero, false);
        One("refuse");
        // Warms the refusal clip and the nine steps of every stage for Limb; hurt and death clips
        // load per stage through Ready.
        foreach (var st in Stages)
            for (var i = 1; i <= 9; i++) One(st + "_step" + i);
    }

    internal static void Piston(Vector3 at, bool play = true)
    {
        if (piston != null)
        {
            if (play) AudioManager.PlaySound(piston, at, 0.22f, Random.Range(0.95f, 1.10f));
            return;
        }
        // pistonLoading stays true after the coroutine ends, so a missing or failed piston file is
        // not requested again.
        if (!pistonLoading && Plugin.Instance != null)
        {
            pistonLoading = true;
            Plugin.Instance.StartCoroutine(LoadPiston());
        }
    }

    private static IEnumerator LoadPiston()
    {
        var path = Path.Combine(Dir, "piston_out.ogg");
        if (File.Exists(path))
        {
            using var req = UnityWebRequestMultimedia.GetAudioClip("file://" + path, AudioType.OGGVORBIS);
            yield return req.SendWebRequest();
            if (req.result == UnityWebRequest.Result.Success) piston = HnrClip.Named(req);
        }
    }

    private static AudioClip One(string name)
    {
        // A cache miss starts at most one load per name and returns null, so the first request for
        // any clip plays nothing.
        if (clips.TryGetValue(name, out var c)) return c;
        if (loading.Add(name) && Plugin.Instance != null)
            Plugin.Instance.StartCoroutine(LoadOne(name));
        return null;
    }

    private static IEnumerator LoadOne(string name)
    {
        var path = Path.Combine(Dir, name + ".ogg");
        if (File.Exists(path))
        {
            using var req = UnityWebRequestMultimedia.GetAudioClip("file://" + path, AudioType.OGGVORBIS);
            yield return req.SendWebRequest();
            if (req.result == UnityWebRequest.Result.Success)
                clips[name] = HnrClip.Named(req);
        }
    }

    internal static AudioClip RefuseClip => One("refuse");

    internal static void Refuse(Vector3 at)
    {
        // Calls within half a second of the last accepted one, for example at 3.2 s after 3.0 s,
        // are dropped, and refusedAt moves forward even when the clip is still loading.
        if (Time.time - refusedAt < 0.5f) return;
        refusedAt = Time.time;
        var c = One("refuse");
        if (c != null) AudioManager.PlaySound(c, at, 0.60f, Random.Range(0.95f, 1.05f));
    }

    internal static void Limb(Vector3 at, float vol, float pitch)
    {
        // The integer Random.Range excludes its upper bound, so this picks step1 to step9.
        var c = One(Stages[wanted] + "_step" + Random.Range(1, 10));
        if (c != null) AudioManager.PlaySound(c, at, vol, pitch * Random.Range(0.94f, 1.06f));
    }

    // la respiración en vivo, según la etapa en la que está
    internal static void Tick()
    {
        var p = ENT_Player.playerObject;
        if (p == null || p.dead || !CuprumOxide.Is(p)) return;
        // A paused game stays silent unless a dungeon is active.
        if (Time.timeScale <= 0f && !Dungeon.Active) return;
        // The first breath comes 12–25 s after the first eligible tick, and later breaths come
        // 18–40 s apart.
        if (nextIdle <= 0f) nextIdle = IdleClock.Now + Random.Range(12f, 25f);
        if (IdleClock.Now < nextIdle) return;
        nextIdle = IdleClock.Now + Random.Range(18f, 40f);
        // Picks spin1 to spin7. Spin clips are not preloaded, so the first pick of each name only
        // starts its load, and that breath is lost because the clock has already moved on.
        var c = One(Stages[wanted] + "_spin" + Random.Range(1, 8));
        if (c == null) return;
        // el sonido suena a 0.4 del volumen de la voz; con la voz a cero, todo en cero.
        // lee HNRSettings.VoiceVolume
        var vol = 0.4f * HNRSettings.VoiceVolume;
        if (vol <= 0f) return;
        // bajo tierra esta voz suena en 2D
        if (Dungeon.Active) HerobrineFX.Play2D(new AudioClip[] { c }, vol);
        else AudioManager.PlaySound(c, p.transform.position, vol, Random.Range(0.95f, 1.05f));
    }

    internal static void Stage(float level)
    {
        // sin ventana de tiempo: en cuanto la etapa cambia, la siguiente respiración
        // ya es la suya
        wanted = level < 0.35f ? 0 : level < 0.65f ? 1 : 2;
        Refresh();
    }

    internal static void Refresh()
    {
        // Each early return leaves applied unchanged, so a later Refresh, including the one at the
        // end of Load, tries again.
        if (wanted == applied) return;
        var own = MinerVoice.OwnOf("cuprum");
        if (own == null) return;
        var st = Stages[wanted];
        if (!Ready(st)) return;
        var hurt = new List<AudioClip>();
        // Missing hurt files only shorten the list, and if none load, the hurt sets keep their old
        // clips.
        for (var i = 1; i <= 4; i++) if (clips.TryGetValue(st + "_hurt" + i, out var c)) hurt.Add(c);
        var steps = new List<AudioClip>();
        for (var i = 1; i <= 9; i++) if (clips.TryGetValue(st + "_step" + i, out var c)) steps.Add(c);
        clips.TryGetValue(st + "_death", out var death);
        // Each matching set gets its own copy of the list rather than sharing one.
        foreach (var s in own.setOverrides)
            if (s.groupName == "player" && (s.setName == "hurt" || s.setName == "hurt-heat" || s.setName == "hurt-crush") && hurt.Count > 0) s.clips = new List<AudioClip>(hurt);
            else if (s.groupName == "player" && s.setName == "death" && death != null) s.clips = new List<AudioClip> { death };
            else if (s.groupName == "footstep" && steps.Count > 0) s.clips = new List<AudioClip>(steps);
        applied = wanted;
        Plugin.Log.LogInfo("[cuprum] voice: " + st);
    }

    // la muerte y el hurt de la etapa actual; la muerte se carga al final y marca la etapa lista
    private static bool Ready(string st)
    {
        // If the death file is missing, the stage never counts as ready and is never applied,
        // because its loading key stays set.
        if (clips.ContainsKey(st + "_death")) return true;
        if (loading.Add(st) && Plugin.Instance != null) Plugin.Instance.StartCoroutine(Load(st));
        return false;
    }

    private static IEnumerator Load(string st)
    {
        var files = new List<string> { st + "_death" };
        for (var i = 1; i <= 4; i++) files.Add(st + "_hurt" + i);
        for (var i = 1; i <= 9; i++) files.Add(st + "_step" + i);
        // Reversed so the order is step9 down to step1, then hurt4 down to hurt1, then death.
        files.Reverse();
        foreach (var f in files)
        {
            var path = Path.Combine(Dir, f + ".ogg");
            if (!File.Exists(path)) continue;
            using var req = UnityWebRequestMultimedia.GetAudioClip("file://" + path, AudioType.OGGVORBIS);
            yield return req.SendWebRequest();
            if (req.result == UnityWebRequest.Result.Success)
            {
                var c = HnrClip.Named(req);
                // The clip is named after its file stem.
                c.name = f;
                // This overwrites any clip One has already cached under the same name.
                clips[f] = c;
            }
        }
        // Refresh reads the current wanted stage, so if the stage changed during the load, this
        // can start another stage's load.
        Refresh();
    }
}
