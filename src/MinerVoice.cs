using HarmonyLib;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Audio;

namespace HerobrineNotRemoved
{
    /// Puts Steve's voice, or a character's own, on the miner's clip handler through the game's clip-override lists.
    internal static class MinerVoice
    {
        /// One set as we read it from disk.
        private class SetInfo { public string group; public string set; public List<string> clips; }

        private static AudioClipHandlerOverride voice;
        private static AudioClipHandlerOverride own;
        private static bool loading;
        private static UT_AudioClipHandler seenHandler;
        private static List<AudioClipHandlerOverride> seenList;
        private static int loads;

        /// The footstep clips, turned up whenever they are played.
        private static readonly HashSet<AudioClip> steps = new HashSet<AudioClip>();
        private static string Dir => Path.Combine(Plugin.AssetDir, "miner", "voice");

        /// A character can speak for himself too: his folder's own clips get put in front of Steve's on the miner's handler, so when one of his sets is called for and has clips they're what you hear, and the rest fall through to Steve's.
        private static readonly Dictionary<string, string> OwnVoices = new Dictionary<string, string> {
            ["admin"] = "voice_lorlador", ["jesse"] = "voice_jesse", ["drowned"] = "voice_drowned",
            ["archie"] = "voice_archie", ["cuprum"] = "voice_cuprum", ["unit"] = "voice_unit", ["endpillar"] = "voice_endpillar",
            ["witheromeo"] = "voice_witheromeo", ["thing"] = "voice_thing" };
        private static readonly Dictionary<string, AudioClipHandlerOverride> owns = new Dictionary<string, AudioClipHandlerOverride>();
        private static readonly HashSet<string> loadingOwn = new HashSet<string>();
        private static readonly List<AudioClipHandlerOverride> wanted = new List<AudioClipHandlerOverride>();
        private static int seenCount = -1, seenLoads = -1;
        private static bool seenMiner;
        private static string seenWho;
        /// How much the footstep clips are turned up, on top of the game's own volume.
        private const float StepGain = 1.35f;
        /// <summary>
        /// Null when the character's set isn't read yet or had no sets.json.
        /// </summary>
        internal static AudioClipHandlerOverride OwnOf(string id) => owns.TryGetValue(id, out var o) ? o : null;

        /// Reads the voices off the disk at the start, so the switch lands before the title does instead of only then reaching for them.
        internal static void Preload()
        {
            LoadSteve();
            foreach (var kv in OwnVoices) LoadOwn(kv.Key, kv.Value);
        }

        private static void LoadSteve()
        {
            // The flag is never cleared, so Steve's set is read at most once, even when it comes
            // back null.
            if (voice != null || loading || Plugin.Instance == null) return;
            loading = true;
            Plugin.Instance.StartCoroutine(Load(Dir, "steve", o => voice = o));
        }

        private static void LoadOwn(string id, string ownDir)
        {
            // One read per character: a finished read, even a null one, is in owns, and one under
            // way is in loadingOwn.
            if (owns.ContainsKey(id) || Plugin.Instance == null || !loadingOwn.Add(id)) return;
            Plugin.Instance.StartCoroutine(Load(Path.Combine(Plugin.AssetDir, "miner", ownDir), id, o => { owns[id] = o; if (id == "cuprum") CuprumVoice.Refresh(); }));
        }

        private static void Apply(UT_AudioClipHandler handler, bool miner)
        {
            // Outside the miner the id is empty, so the wanted list ends up empty and Apply only
            // strips our voices.
            string id = miner ? HNRCharacters.IdOf(ENT_Player.playerObject) : "";
            bool hasOwn = OwnVoices.TryGetValue(id, out string ownDir);
            if (miner && voice == null) LoadSteve();
            AudioClipHandlerOverride mine = null;
            // His own voice isn't read yet: start that read and leave the handler alone; the load
            // count going up when it finishes makes Update call Apply again.
            if (hasOwn && !owns.TryGetValue(id, out mine)) { LoadOwn(id, ownDir); return; }
            // Nothing is ready to put on yet, so the handler keeps whatever it has.
            if (miner && voice == null && mine == null) return;
            own = mine;
            wanted.Clear();
            if (mine != null) wanted.Add(mine);
            if (miner && voice != null) wanted.Add(voice);
            if (handler.overrides == null) handler.overrides = new List<AudioClipHandlerOverride>();
            // Ours must already sit at the front in order, own before Steve's, for nothing to
            // change.
            bool have = handler.overrides.Count >= wanted.Count;
            for (int i = 0; have && i < wanted.Count; i++) have = handler.overrides[i] == wanted[i];
            // Also redo the list when a voice we put on earlier is no longer wanted, as after a
            // character switch or leaving the miner.
            bool stale = voice != null && !wanted.Contains(voice) && handler.overrides.Contains(voice);
            foreach (var o in owns.Values) stale |= o != null && !wanted.Contains(o) && handler.overrides.Contains(o);
            if (have && !stale) return;
            // Take all of ours out before putting the wanted ones in front, so none is ever listed
            // twice.
            if (voice != null) handler.overrides.Remove(voice);
            foreach (var o in owns.Values) if (o != null) handler.overrides.Remove(o);
            handler.overrides.InsertRange(0, wanted);
            RestartStrain(handler);
            Plugin.Log.LogInfo("[voice] " + (mine != null ? $"{id}'s own voice on (over Steve's)" : (miner ? "Steve's voice on" : "Minecraft voices off")));
        }

        /// Restarts the fatigue loop so it plays from the new voice, keeping its current volume.
        private static void RestartStrain(UT_AudioClipHandler handler)
        {
            try {
                var set = handler.GetGroup("fatigue".AsSpan())?.GetSet("level".AsSpan());
                if (set == null) return;
                // Volume is read before stopping and set again after Play, so the restarted loop
                // keeps its level.
                float vol = set.aud != null ? set.aud.volume : 0f;
                if (set.aud != null) set.aud.Stop();
                set.Play(0f);
                if (set.aud != null) set.aud.volume = vol;
            } catch (Exception e) { Plugin.Log.LogWarning("[voice] strain loop: " + e.Message); }
        }

        private static System.Collections.IEnumerator Load(string dir, string who, Action<AudioClipHandlerOverride> done)
        {
            string manifest = Path.Combine(dir, "sets.json");
            // The count still goes up on failure so Update's check notices the load has ended.
            if (!File.Exists(manifest)) { Plugin.Log.LogWarning("[voice] sets.json missing in " + dir); done(null); loads++; yield break; }
            var sets = JsonConvert.DeserializeObject<List<SetInfo>>(File.ReadAllText(manifest));
            var clips = new Dictionary<string, AudioClip>();
            // a clip made of silence, for sets that should play nothing.
            var silent = AudioClip.Create("steve_silence", 2205, 1, 44100, false);
            silent.SetData(new float[2205], 0);
            // Set in advance so a manifest can name "silence" with no file on disk; the loop below
            // then skips it.
            clips["silence"] = silent;

            var needed = new HashSet<string>();
            // A clip named by several sets is read once.
            foreach (var si in sets) foreach (var c in si.clips) needed.Add(c);
            foreach (var name in needed)
            {
                if (clips.ContainsKey(name)) continue;
                string path = Path.Combine(dir, name + ".ogg");
                if (!File.Exists(path)) { Plugin.Log.LogWarning("[voice] missing " + name); continue; }
                // Reads the .ogg from disk through a file URL, yielding until the request
                // finishes.
                using (var req = UnityWebRequestMultimedia.GetAudioClip("file://" + path, AudioType.OGGVORBIS))
                {
                    ((DownloadHandlerAudioClip)req.downloadHandler).compressed = true;
                    yield return req.SendWebRequest();
                    if (req.result == UnityWebRequest.Result.Success)
                    {
                        var clip = HnrClip.Named(req);
                        clip.name = who + "_" + name;
                        clips[name] = clip;
                        // Clip names starting with "st_" count as footsteps and get StepGain.
                        if (name.StartsWith("st_")) steps.Add(clip);
                    }
                }
            }

            var handler = ScriptableObject.CreateInstance<AudioClipHandlerOverride>();
            handler.name = who + "Voice";
            handler.setOverrides = new List<AudioClipHandlerOverride.AudioSetOverride>();
            foreach (var si in sets)
            {
                var o = new AudioClipHandlerOverride.AudioSetOverride { groupName = si.group, setName = si.set, clips = new List<AudioClip>() };
                foreach (var c in si.clips) if (clips.TryGetValue(c, out var clip)) o.clips.Add(clip);
                // A set with no clip that loaded is left out rather than added empty, so it
                // doesn't mask clips further down the list.
                if (o.clips.Count > 0) handler.setOverrides.Add(o);
            }
            // Kept across scene loads because static fields and the handlers hold it.
            UnityEngine.Object.DontDestroyOnLoad(handler);
            // The result is stored before the count goes up, so Update's next check finds it in
            // place.
            done(handler);
            loads++;
            Plugin.Log.LogInfo($"[voice] {who}'s voice loaded: {handler.setOverrides.Count} sets, {clips.Count} clips");
        }

        [HarmonyPatch(typeof(ENT_Player), "Update")]
        private static class UpdatePatch
        {
            private static void Postfix(ENT_Player __instance)
            {
                try {
                    if (__instance == null || __instance != ENT_Player.playerObject || __instance.clipHandler == null) return;
                    var handler = __instance.clipHandler;
                    bool miner = MinerInv.Active;
                    string who = miner ? HNRCharacters.IdOf(__instance) : "";
                    // Update runs every frame, so Apply is skipped unless the handler, its list
                    // object or count, miner state, character id or finished-load count has
                    // changed since the last pass.
                    if (ReferenceEquals(handler, seenHandler) && ReferenceEquals(handler.overrides, seenList) && (handler.overrides?.Count ?? -1) == seenCount
                        && miner == seenMiner && who == seenWho && loads == seenLoads) return;
                    Apply(handler, miner);
                    seenHandler = handler;
                    seenList = handler.overrides;
                    seenCount = handler.overrides?.Count ?? -1;
                    seenMiner = miner;
                    seenWho = who;
                    seenLoads = loads;
                } catch (Exception e) { Plugin.Log.LogWarning("[voice] " + e.Message); }
            }
        }

        [HarmonyPatch(typeof(AudioManager), "PlaySound", new Type[] { typeof(AudioClip), typeof(Vector3), typeof(float), typeof(float), typeof(float), typeof(bool), typeof(float), typeof(AudioMixerGroup), typeof(string) })]
        private static class StepVolume
        {
            private static void Prefix(AudioClip clip, ref float volume)
            {
                // Only clips from our own folders are in steps; a volume of 0.8 becomes 0.8 × 1.35
                // = 1.08.
                if (clip != null && steps.Contains(clip)) volume *= StepGain;
            }
        }

        /// On a heavy landing, also plays the own voice's heavy-landing clips when that voice is on the player's handler.
        [HarmonyPatch(typeof(UT_AudioClipHandler.AudioSet), "PlaySound", new Type[] { typeof(float), typeof(AudioClip) })]
        private static class MaterialLanding
        {
            private static readonly AccessTools.FieldRef<UT_AudioClipHandler.AudioSet, UT_AudioClipHandler> Handler = AccessTools.FieldRefAccess<UT_AudioClipHandler.AudioSet, UT_AudioClipHandler>("handler");
            private static readonly AccessTools.FieldRef<ENT_Player, UnityEngine.Vector3> LastVel = AccessTools.FieldRefAccess<ENT_Player, UnityEngine.Vector3>("lastVel");
            private static void Postfix(UT_AudioClipHandler.AudioSet __instance, AudioClip clip)
            {
                try {
                    if (own == null || clip == null || __instance.name != "land-heavy") return;
                    var player = ENT_Player.playerObject;
                    // Only for sets on the local player's handler, and only while our own voice is
                    // still in its overrides.
                    if (player == null || player.clipHandler == null || Handler(__instance) != player.clipHandler || player.clipHandler.overrides == null || !player.clipHandler.overrides.Contains(own)) return;
                    // lastVel.y is negative when falling; at y = -12 and a cutoff of 10 the fall
                    // counts as heavy.
                    if (-LastVel(player).y <= player.heavyLandCutoff) return;
                    foreach (var set in own.setOverrides)
                        if (set.groupName == "movement" && set.setName == "land-heavy" && set.clips.Count > 0) { HerobrineFX.Play2D(set.clips.ToArray(), 1f); return; }
                } catch { }
            }
        }
    }

    /// Turns the whole mod on or off.
    internal static class ModToggle
    {
        private static readonly List<Trinket> ourTrinkets = new List<Trinket>();
        private static readonly List<TrinketList> ourLists = new List<TrinketList>();

        /// Always on.
        internal static bool On => true;

        /// Remembers our own trinkets and trinket lists so that turning the mod off can put the game's back the way it was.
        internal static void Remember(Trinket trinket, IEnumerable<TrinketList> lists)
        {
            // Repeated calls add nothing twice.
            if (trinket != null && !ourTrinkets.Contains(trinket)) ourTrinkets.Add(trinket);
            if (lists == null) return;
            foreach (var l in lists) if (l != null && !ourLists.Contains(l)) ourLists.Add(l);
        }

        /// Adds our trinkets to the remembered lists (or takes them out again), and switches our own button on or off.
        internal static void Apply()
        {
            bool on = On;
            foreach (var l in ourLists)
            {
                if (l?.trinkets == null) continue;
                foreach (var t in ourTrinkets)
                {
                    if (t == null) continue;
                    bool has = l.trinkets.Contains(t);
                    if (on && !has) l.trinkets.Add(t);
                    else if (!on && has) l.trinkets.Remove(t);
                }
            }
            // our button on the title screen only shows while the mod is on.
            foreach (var b in UnityEngine.Object.FindObjectsOfType<UI_MenuButton>(true))
                if (b != null && b.gameObject.name == "MySoulButton") b.gameObject.SetActive(on);
        }

        /// Holds back every achievement during a Herobrine Not Removed run, logging each one the first time.
        [HarmonyPatch(typeof(CL_AchievementManager), "SetAchievementValue")]
        private static class AchievementPatch
        {
            private static readonly HashSet<string> told = new HashSet<string>();
            private static bool Prefix(string name)
            {
                // Returning true lets the game set the achievement; false skips it.
                if (!HnrMachines.Run) return true;
                // Each name is logged once per session.
                if (told.Add(name ?? "")) Plugin.Log.LogInfo("[toggle] achievement held back in a Herobrine Not Removed run: " + name);
                return false;
            }
        }
    }

    /// Remembers for the current run that the mother is gone and in which way, in a game flag and in a file.
    internal static class MotherGone
    {
        internal struct Way { public bool fell, ownWay, byStorm, stormKilled; }

        private const string Flag = "hnr-mother-gone";
        private static string FilePath => Path.Combine(Application.persistentDataPath, "hnr_mother_gone.txt");
        private static string run;
        private static bool has;
        private static Way way;
        /// <summary>
        /// Fell and by storm gives "1010".
        /// </summary>
        private static string Code(Way w) => (w.fell ? "1" : "0") + (w.ownWay ? "1" : "0") + (w.byStorm ? "1" : "0") + (w.stormKilled ? "1" : "0");
        /// <summary>
        /// Anything not four characters long is rejected; any character but '1' reads as false.
        /// </summary>
        private static bool Parse(string s, out Way w) { w = default; if (s == null || s.Length != 4) return false; w = new Way { fell = s[0] == '1', ownWay = s[1] == '1', byStorm = s[2] == '1', stormKilled = s[3] == '1' }; return true; }

        private static void Load()
        {
            string id = HNRCharacters.RunId();
            // Cached per run id; flag and file are read again only when the id changes.
            if (id == run) return;
            run = id;
            has = false;
            way = default;
            if (string.IsNullOrEmpty(id)) return;
            // The game flag wins; the file is read only when the flag is off or unreadable.
            try { var f = CL_GameManager.GetGameFlag(Flag); if (f != null && f.state && Parse(f.data, out var w)) { has = true; way = w; } } catch { }
            try {
                // Each line is "runId code"; a run id with a space never matches, since the line
                // must split into exactly two parts.
                if (!has && File.Exists(FilePath)) foreach (var line in File.ReadAllLines(FilePath)) { var p = line.Split(' '); if (p.Length == 2 && p[0] == id && Parse(p[1], out var w)) { has = true; way = w; } }
            } catch (Exception e) { Plugin.Log.LogWarning("[mother] reading: " + e.Message); }
        }

        /// The current run is gone (always false outside a run).
        internal static bool This { get { Load(); return has; } }
        /// The current run's way out, when it is gone.
        internal static Way Got { get { Load(); return way; } }

        internal static void Mark(Way w)
        {
            // Load first so run holds the current id written to the file.
            Load();
            has = true;
            way = w;
            try { CL_GameManager.SetGameFlag(Flag, true, Code(w)); } catch { }
            // The file is overwritten, so it only ever holds one run's line.
            try { File.WriteAllText(FilePath, run + " " + Code(w)); } catch (Exception e) { Plugin.Log.LogWarning("[mother] writing: " + e.Message); }
            Plugin.Log.LogInfo($"[mother] gone for the rest of this run (fell {w.fell}, own way {w.ownWay}, storm {w.byStorm}, storm killed {w.stormKilled})");
        }

        /// Takes back the mark for the current run, in the game flag and the file.
        internal static void Clear()
        {
            Load();
            has = false;
            way = default;
            try { CL_GameManager.SetGameFlag(Flag, false, ""); } catch { }
            // Deletes the whole file, not just this run's line.
            try { if (File.Exists(FilePath)) File.Delete(FilePath); } catch { }
            Plugin.Log.LogInfo("[mother] back, this run");
        }
    }
}
