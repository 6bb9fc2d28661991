/*
 * Loads voice sets from disk in coroutines and builds clip-override objects from them: Steve's
 * from miner/voice, and one per character folder. A postfix on the player's Update compares a
 * snapshot of the clip handler with the last one seen, and calls Apply only when something
 * changed. Apply puts the wanted overrides at the front of the handler's list and strips any it no
 * longer wants. Every finished load bumps loads, which makes the next Update look again. Clips
 * named st_ are gathered so footsteps play louder, and a heavy landing also plays the character's
 * own landing clip.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace HerobrineNotRemoved;

using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

// Miner's own voice, and a voice of their own for the characters that have
// one, laid over the player's clip handler. Folders: miner/voice/ (Steve),
// miner/voice_<who>/ (the others).

static class MinerVoice
{
    /// <summary>
    /// voice is Steve's loaded override; own is the character override Apply last put on the
    /// handler, read by MaterialLanding.
    /// </summary>
    static AudioClipHandlerOverride voice, own;
    /// <summary>
    /// set when Steve's load starts and never cleared here, so his folder is read at most once.
    /// </summary>
    static bool loading;
    static UT_AudioClipHandler seenHandler;
    static List<AudioClipHandlerOverride> seenList;
    /// <summary>
    /// counts finished loads, failed ones too; UpdatePatch compares it with seenLoads so that a
    /// voice arriving forces Apply again.
    /// </summary>
    static int loads;
    static bool seenMiner;
    static string seenWho;

    // characters with a voice of their own, and the folder it is in
    static readonly Dictionary<string, string> OwnVoices = new Dictionary<string, string>
    {
        ["admin"] = "voice_lorlador",
        ["jesse"] = "voice_jesse",
        ["drowned"] = "voice_drowned",
        ["archie"] = "voice_archie",
        ["cuprum"] = "voice_cuprum",
        ["unit"] = "voice_unit",
        ["endpillar"] = "voice_endpillar",
        ["witheromeo"] = "voice_witheromeo",
        ["thing"] = "voice_thing"
    };
    static readonly Dictionary<string, AudioClipHandlerOverride> owns = new Dictionary<string, AudioClipHandlerOverride>();
    static readonly HashSet<string> loadingOwn = new HashSet<string>();
    static readonly List<AudioClipHandlerOverride> wanted = new List<AudioClipHandlerOverride>();
    /// <summary>
    /// -1 stands for a null overrides list, the same value UpdatePatch stores for that case.
    /// </summary>
    static int seenCount = -1, seenLoads = -1;
    static readonly HashSet<AudioClip> steps = new HashSet<AudioClip>();

    static string Dir => Path.Combine(Plugin.AssetDir, "miner", "voice");

    class SetInfo { public string group; public string set; public List<string> clips; }

    /// <summary>
    /// null both for an id never loaded and for a folder whose load found no sets.json, since that
    /// stores null.
    /// </summary>
    internal static AudioClipHandlerOverride OwnOf(string id) => owns.TryGetValue(id, out var o) ? o : null;

    /// <summary>
    /// starts one coroutine for Steve and one for each of the nine OwnVoices folders; the guards in
    /// both loaders make a second call start nothing new.
    /// </summary>
    internal static void Preload()
    {
        LoadSteve();
        foreach (var o in OwnVoices)
            LoadOwn(o.Key, o.Value);
    }

    static void LoadSteve()
    {
        // with no Plugin.Instance it returns before setting loading, so a later call can still
        // start the load.
        if (voice != null || loading || Plugin.Instance == null) return;
        loading = true;
        Plugin.Instance.StartCoroutine(Load(Dir, "steve", o => voice = o));
    }

    static void LoadOwn(string id, string ownDir)
    {
        // loadingOwn.Add comes last, so an id is marked only when its coroutine really starts;
        // owns keeps even a null result, so a failed folder is not retried.
        if (owns.ContainsKey(id) || Plugin.Instance == null || !loadingOwn.Add(id)) return;
        Plugin.Instance.StartCoroutine(Load(
            Path.Combine(Plugin.AssetDir, "miner", ownDir), id, o =>
            {
                owns[id] = o;
                if (id == "cuprum") CuprumVoice.Refresh();
            }));
    }

    static void Apply(UT_AudioClipHandler handler, bool miner)
    {
        // who is "" off the miner, which matches no OwnVoices key, so hasOwn is false there.
        var who = miner ? HNRCharacters.IdOf(ENT_Player.playerObject) : "";
        var hasOwn = OwnVoices.TryGetValue(who, out var ownDir);
        if (miner && voice == null) LoadSteve();
        AudioClipHandlerOverride o = null;
        // the character's voice is not loaded yet: the handler is left alone, and the load's
        // loads++ brings UpdatePatch back here later.
        if (hasOwn && !owns.TryGetValue(who, out o))
        {
            LoadOwn(who, ownDir);
            return;
        }
        // off the miner this does not return, because wanted stays empty and the code below strips
        // every voice.
        if (miner && voice == null && o == null) return;
        own = o;
        wanted.Clear();
        if (o != null) wanted.Add(o);
        if (miner && voice != null) wanted.Add(voice);
        if (handler.overrides == null) handler.overrides = new List<AudioClipHandlerOverride>();
        // same means the list already starts with wanted, in order; for example wanted [jesse,
        // steve] against [jesse, steve, game's] gives true.
        bool same = handler.overrides.Count >= wanted.Count;
        for (int i = 0; same && i < wanted.Count; i++) same = handler.overrides[i] == wanted[i];
        // also wrong if a voice you no longer carry is still in it
        bool stale = voice != null && !wanted.Contains(voice) && handler.overrides.Contains(voice);
        foreach (var v in owns.Values)
            stale |= v != null && !wanted.Contains(v) && handler.overrides.Contains(v);
        if (same && !stale) return;
        // the stale ones out before the wanted ones go in front
        if (voice != null) handler.overrides.Remove(voice);
        foreach (var v in owns.Values)
            if (v != null) handler.overrides.Remove(v);
        // own voice first, then Steve's, ahead of whatever the game had in the list.
        handler.overrides.InsertRange(0, wanted);
        // the fatigue loop restarts so it picks up the new clips
        RestartStrain(handler);
        Plugin.Log.LogInfo("[voice] " + (o != null
            ? $"{who}'s own voice on (over Steve's)"
            : miner ? "Steve's voice on" : "Minecraft voices off"));
    }

    static void RestartStrain(UT_AudioClipHandler handler)
    {
        try
        {
            // a handler without a fatigue group or level set gives null and returns quietly.
            var level = handler.GetGroup("fatigue".AsSpan())?.GetSet("level".AsSpan());
            if (level == null) return;
            float volume = level.aud != null ? level.aud.volume : 0f;  // kept across the restart
            if (level.aud != null) level.aud.Stop();
            level.Play(0f, null);
            if (level.aud != null) level.aud.volume = volume;
        }
        catch (Exception e) { Plugin.Log.LogWarning($"[voice] strain loop: {e.Message}"); }
    }

    /// <summary>
    /// callers learn the result only through done; loads++ follows in both exits, so the change is
    /// seen whether the load worked or not.
    /// </summary>
    static IEnumerator Load(string dir, string who, Action<AudioClipHandlerOverride> done)
    {
        string sets = Path.Combine(dir, "sets.json");
        if (!File.Exists(sets))
        {
            Plugin.Log.LogWarning($"[voice] sets.json missing in {dir}");
            done(null);
            loads++;
            yield break;
        }
        var list = JsonConvert.DeserializeObject<List<SetInfo>>(File.ReadAllText(sets));
        var clips = new Dictionary<string, AudioClip>();
        // a short silence, for sets that should stay quiet
        var silence = AudioClip.Create("steve_silence", 2205, 1, 44100, false);
        silence.SetData(new float[2205], 0);
        clips["silence"] = silence;
        // a clip named by several sets is read once.
        var names = new HashSet<string>();
        foreach (var s in list)
            foreach (var c in s.clips)
                names.Add(c);
        foreach (string name in names)
        {
            // a set naming "silence" gets the built-in clip, and no file is looked for.
            if (clips.ContainsKey(name)) continue;
            string path = Path.Combine(dir, name + ".ogg");
            // missing files and failed requests are skipped; a set left with no clips is dropped
            // below.
            if (!File.Exists(path)) { Plugin.Log.LogWarning($"[voice] missing {name}"); continue; }
            using (var req = UnityWebRequestMultimedia.GetAudioClip("file://" + path, AudioType.OGGVORBIS))
            {
                ((DownloadHandlerAudioClip)req.downloadHandler).compressed = true;
                // each file waits for the one before it, so a folder loads over several frames.
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success) continue;
                var clip = HnrClip.Named(req);
                clip.name = who + "_" + name;
                clips[name] = clip;
                // any voice's st_ clips go into the shared steps set.
                if (name.StartsWith("st_")) steps.Add(clip);
            }
        }
        var o = ScriptableObject.CreateInstance<AudioClipHandlerOverride>();
        o.name = who + "Voice";
        o.setOverrides = new List<AudioClipHandlerOverride.AudioSetOverride>();
        foreach (var s in list)
        {
            var so = new AudioClipHandlerOverride.AudioSetOverride
            {
                groupName = s.group,
                setName = s.set,
                clips = new List<AudioClip>()
            };
            foreach (var name in s.clips)
                if (clips.TryGetValue(name, out var c)) so.clips.Add(c);
            if (so.clips.Count > 0) o.setOverrides.Add(so);
        }
        // the override outlives scene loads, since it is cached in voice or owns for good.
        Object.DontDestroyOnLoad(o);
        done(o);
        loads++;
        Plugin.Log.LogInfo($"[voice] {who}'s voice loaded: {o.setOverrides.Count} sets, {clips.Count} clips");
    }

    // footsteps from a loaded voice play louder

    const float StepGain = 1.35f;

    [HarmonyPatch(typeof(ENT_Player), "Update")]
    static class UpdatePatch
    {
        /// <summary>
        /// the early return keeps Apply off most frames; the list reference and count are in the
        /// snapshot, so the game replacing or changing the list triggers a recheck.
        /// </summary>
        static void Postfix(ENT_Player __instance)
        {
            try
            {
                if (__instance == null || __instance != ENT_Player.playerObject
                    || __instance.clipHandler == null) return;
                var handler = __instance.clipHandler;
                var miner = MinerInv.Active;
                var who = miner ? HNRCharacters.IdOf(__instance) : "";
                if (handler == seenHandler && handler.overrides == seenList &&
                    (handler.overrides?.Count ?? -1) == seenCount &&
                    miner == seenMiner && who == seenWho &&
                    loads == seenLoads) return;
                Apply(handler, miner);
                seenHandler = handler;
                seenList = handler.overrides;
                seenCount = handler.overrides?.Count ?? -1;
                seenMiner = miner;
                seenWho = who;
                seenLoads = loads;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[voice] {e.Message}");
            }
        }
    }

    [HarmonyPatch(typeof(AudioManager), nameof(AudioManager.PlaySound), new[]
    {
        typeof(AudioClip), typeof(Vector3), typeof(float), typeof(float), typeof(float),
        typeof(bool), typeof(float), typeof(AudioMixerGroup), typeof(string)
    })]
    static class StepVolume
    {
        // e.g. volume 0.8 on a step clip becomes 0.8 × 1.35 = 1.08.
        static void Prefix(AudioClip clip, ref float volume)
        {
            if (clip != null && steps.Contains(clip)) volume *= StepGain;
        }
    }

    // a heavy landing also plays the carrier's own landing clip
    [HarmonyPatch(typeof(UT_AudioClipHandler.AudioSet), nameof(UT_AudioClipHandler.AudioSet.PlaySound),
        new[] { typeof(float), typeof(AudioClip) })]
    static class MaterialLanding
    {
        static readonly AccessTools.FieldRef<UT_AudioClipHandler.AudioSet, UT_AudioClipHandler> Handler =
            AccessTools.FieldRefAccess<UT_AudioClipHandler.AudioSet, UT_AudioClipHandler>("handler");
        static readonly AccessTools.FieldRef<ENT_Player, Vector3> LastVel =
            AccessTools.FieldRefAccess<ENT_Player, Vector3>("lastVel");

        // it fires only for a land-heavy set playing on the player's own handler while own is
        // still in that handler's overrides.
        static void Postfix(UT_AudioClipHandler.AudioSet __instance, AudioClip clip)
        {
            try
            {
                var own = MinerVoice.own;
                if (own == null || clip == null) return;
                if (__instance.name != "land-heavy") return;
                var player = ENT_Player.playerObject;
                if (player == null || player.clipHandler == null) return;
                if (Handler(__instance) != player.clipHandler) return;
                if (player.clipHandler.overrides == null || !player.clipHandler.overrides.Contains(own)) return;
                // lastVel.y is negative when falling, so y = -12 gives drop 12, compared with the
                // player's heavy-landing cutoff.
                var drop = -LastVel(player).y;
                if (drop <= player.heavyLandCutoff) return;
                // only the first movement/land-heavy set with clips plays.
                foreach (var so in own.setOverrides)
                {
                    if (so.groupName != "movement" || so.setName != "land-heavy" || so.clips.Count <= 0) continue;
                    HerobrineFX.Play2D(so.clips.ToArray(), 1f);
                    return;
                }
            }
            catch { }
        }
    }


}
