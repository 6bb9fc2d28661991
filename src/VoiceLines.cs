/*
 * Plays configured voice lines as 3D sound with subtitles when game events fire. The config comes
 * from voicelines.json on first use and is cached. Fire starts one coroutine per matching trigger.
 * Each coroutine loads the trigger's clips and waits a random delay. It then checks the player,
 * character and chance, and hands one line to Say. Say keeps a per-owner quiet time in
 * speakingUntil so a voice never talks over itself or during its rest. A Harmony postfix on
 * CL_UIManager.Update raises the subtitle box while the inventory hotbar is active.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using HarmonyLib;
using Newtonsoft.Json;
using UI;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace HerobrineNotRemoved {
    internal static class VoiceLines {
        /// <summary>
        /// Per-voice settings keyed by id in Config.speakers; Say uses a default Speaker when the
        /// id is null or not in the map.
        /// </summary>
        internal class Speaker {
            public string color = "#FFFFFF";
            public float volume = 1f;
            /// <summary>
            /// Becomes the AudioSource minDistance, floored at 0.5.
            /// </summary>
            public float hearFullWithin = 6f;
            public float subtitleRadius = 25f;
            /// <summary>
            /// When not empty, it is prefixed with a space to every subtitle chunk and counts
            /// toward that chunk's reading time.
            /// </summary>
            public string nameTag = "";
            // Seconds the voice sits out after its line.
            public float rest = 10f;
        }
        /// <summary>
        /// at is seconds from the start of the line; a subtitle lasts until the next one's at, and
        /// the last one lasts until the clip ends plus 0.6 s.
        /// </summary>
        internal class Subtitle { public float at; public string text = ""; }
        internal class Line {
            public string clip;
            public List<Subtitle> subtitles = new List<Subtitle>();
        }
        internal class Trigger {
            /// <summary>
            /// The JSON key is "event"; Fire compares it to the event name exactly.
            /// </summary>
            [JsonProperty("event")] public string evt = "run_start";
            public string character = "any";
            public string speaker;
            /// <summary>
            /// Any value other than "immediate" (case-insensitive) uses delay.
            /// </summary>
            public string timing = "random";
            /// <summary>
            /// Seconds as [a, b] in either order; one element gives a fixed wait, and an empty or
            /// null array gives 0.
            /// </summary>
            public float[] delay = new float[2];
            public float chance = 1f;
            /// <summary>
            /// Not serialized; holds the line picked last so the next pick avoids repeating it.
            /// </summary>
            [JsonIgnore] public Line last;
            public List<Line> lines = new List<Line>();
        }
        internal class Config {
            public Dictionary<string, Speaker> speakers = new Dictionary<string, Speaker>();
            public List<Trigger> triggers = new List<Trigger>();
        }
        private static Config config;
        /// <summary>
        /// A null value marks a clip whose load is in progress, whose file is missing or whose
        /// request failed; none of these is loaded again.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();

        internal static string Dir {
            get { return Path.Combine(Plugin.AssetDir, "miner", "voicelines"); }
        }

        /// <summary>
        /// A missing file yields an empty Config. A read or parse error is logged and also leaves
        /// an empty Config cached, so the file is not read again this session.
        /// </summary>
        private static Config Cfg {
            get {
                if (config != null) return config;
                string path = Path.Combine(Dir, "voicelines.json");
                try {
                    config = File.Exists(path) ? JsonConvert.DeserializeObject<Config>(File.ReadAllText(path)) : new Config();
                    Plugin.Log.LogInfo(string.Format("[voicelines] {0} speaker(s), {1} trigger(s)", config.speakers.Count, config.triggers.Count));
                } catch (Exception e) { Plugin.Log.LogError("[voicelines] voicelines.json: " + e.Message); config = new Config(); }
                return config;
            }
        }

        // the run start: when a player comes to life outside the menu
        [HarmonyPatch(typeof(ENT_Player), "Awake")]
        private static class RunStart {
            /// <summary>
            /// Skips the Main-Menu scene, and catches errors so a failure here is only logged.
            /// </summary>
            private static void Postfix(ENT_Player __instance) {
                try { if (SceneManager.GetActiveScene().name != "Main-Menu") Fire("run_start", __instance); }
                catch (Exception e) { Plugin.Log.LogWarning("[voicelines] run start: " + e.Message); }
            }
        }
        internal static string CharacterOf(ENT_Player pl) {
            return HNRCharacters.IdOf(pl);
        }
        internal static void Fire(string evt, ENT_Player pl) {
            // Plugin.Instance is needed to host the coroutines.
            if (Plugin.Instance == null || pl == null) return;
            foreach (Trigger tr in Cfg.triggers) {
                if (tr.evt != evt || tr.lines.Count == 0) continue;
                // Each matching trigger runs on its own, so one event can start several lines;
                // Say's gate decides which of them are heard.
                Plugin.Instance.StartCoroutine(Later(tr, pl));
            }
        }

        private static IEnumerator Later(Trigger t, ENT_Player pl) {
            float wait = 0f;
            if (!string.Equals(t.timing, "immediate", StringComparison.OrdinalIgnoreCase)) {
                // For example, delay [5, 2] waits Range(2, 5), and delay [3] makes b equal a,
                // giving exactly 3 s.
                float a = t.delay != null && t.delay.Length > 0 ? t.delay[0] : 0f;
                float b = t.delay != null && t.delay.Length > 1 ? t.delay[1] : a;
                wait = UnityEngine.Random.Range(Mathf.Min(a, b), Mathf.Max(a, b));
            }
            // All clips load first; until is set only afterwards, so load time does not shorten
            // the delay.
            foreach (Line l0 in t.lines) yield return Load(l0.clip);
            float until = Time.time + wait;
            while (Time.time < until) yield return null;
            // The player can be destroyed or replaced during the wait, and only the current
            // playerObject speaks.
            if (pl == null || pl != ENT_Player.playerObject) yield break;
            if (pl.dead) yield break;
            string me = CharacterOf(pl);
            if (me == "") yield break;
            if (t.character != "any" && t.character != me) yield break;
            // Random.value lies in [0, 1], so a chance of 1 always passes and 0.25 lets about a
            // quarter through.
            if (UnityEngine.Random.value > t.chance) yield break;
            // With lines A, B, C and last B, the pick is among A and C; a trigger with one line
            // leaves pick empty, falls back to the full list and repeats it.
            List<Line> pick = t.lines.FindAll(l => !ReferenceEquals(l, t.last));
            Line line = (pick.Count > 0 ? pick : t.lines)[UnityEngine.Random.Range(0, pick.Count > 0 ? pick.Count : t.lines.Count)];
            t.last = line;
            Say(t.speaker, line, pl.transform);
        }

        internal static IEnumerator Preload(string name) { return Load(name); }
        /// <summary>
        /// Only clears the gate entry so the next Say is not blocked; a clip already playing keeps
        /// playing.
        /// </summary>
        internal static void Hush(Transform owner) { if (owner != null) speakingUntil.Remove(owner); }
        // How long a loaded line really is.
        internal static float Length(string name, float otherwise) {
            AudioClip c;
            return clips.TryGetValue(name ?? "", out c) && c != null ? c.length : otherwise;
        }

        private static IEnumerator Load(string name) {
            if (string.IsNullOrEmpty(name) || clips.ContainsKey(name)) yield break;
            // The claim stays null if the file is missing or the request fails.
            clips[name] = null;  // claim it, so a second trigger does not start a second load
            string path = Path.Combine(Dir, name + ".ogg");
            if (!File.Exists(path)) { Plugin.Log.LogWarning("[voicelines] missing " + path); yield break; }
            using (UnityWebRequest w = UnityWebRequestMultimedia.GetAudioClip("file://" + path, AudioType.OGGVORBIS)) {
                yield return w.SendWebRequest();
                if (w.result == UnityWebRequest.Result.Success) {
                    AudioClip c = HnrClip.Named(w);
                    c.name = "line_" + name;
                    clips[name] = c;
                }
            }
        }

        /// <summary>
        /// Owner transform mapped to the Time.time before which it will not start another line.
        /// </summary>
        private static readonly Dictionary<Transform, float> speakingUntil = new Dictionary<Transform, float>();

        static VoiceLines() {
            // Destroyed Transforms compare equal to null under Unity's check. They are collected
            // first because the dictionary cannot change while its keys are enumerated.
            SceneManager.activeSceneChanged += (a, b) => {
                List<Transform> gone = new List<Transform>();
                foreach (Transform key in speakingUntil.Keys) if (key == null) gone.Add(key);
                foreach (Transform key in gone) speakingUntil.Remove(key);
            };
        }

        internal static void Say(string speakerId, Line line, Transform owner) {
            if (owner == null || line == null) return;
            Speaker sp = speakerId != null && Cfg.speakers.TryGetValue(speakerId, out Speaker known) ? known : new Speaker();
            if (speakingUntil.TryGetValue(owner, out float quietUntil) && Time.time < quietUntil) {
                Plugin.Log.LogInfo(string.Format("[voicelines] {0}: {1} not said (speaking, or resting {2:0.#} s more)", speakerId, line.clip, quietUntil - Time.time));
                return;
            }
            AudioClip clip;
            clips.TryGetValue(line.clip ?? "", out clip);
            // what the subtitles run on, and how long the voice sits after
            float runtime = clip != null ? clip.length : 2.5f;
            // A 4 s clip with rest 10 blocks this owner for 14 s; a negative rest counts as 0.
            speakingUntil[owner] = Time.time + runtime + Mathf.Max(0f, sp.rest);
            if (clip != null) {
                GameObject host = new GameObject("VoiceLine_" + line.clip);
                // As a child of the owner at local zero, the sound follows the speaker.
                host.transform.SetParent(owner, false);
                AudioSource src = host.AddComponent<AudioSource>();
                src.clip = clip;
                src.volume = sp.volume * HNRSettings.VoiceVolume;
                src.spatialBlend = 1f;
                // Full volume within minDistance, then logarithmic falloff out to 80 units;
                // Doppler is off.
                src.minDistance = Mathf.Max(0.5f, sp.hearFullWithin);
                src.maxDistance = 80f;
                src.rolloffMode = AudioRolloffMode.Logarithmic;
                src.dopplerLevel = 0f;
                // While RhoScene.Frozen is set, the source ignores listener pause and is not
                // routed to the game mixer group.
                src.ignoreListenerPause = RhoScene.Frozen;
                if (AudioManager.instance != null && !RhoScene.Frozen) src.outputAudioMixerGroup = AudioManager.instance.gameMixer;
                src.Play();
                // The extra 0.2 s lets playback end before the host is destroyed.
                UnityEngine.Object.Destroy(host, runtime + 0.2f);
            }
            Subtitles(sp, line, owner, runtime);
            Plugin.Log.LogInfo("[voicelines] " + speakerId + ": " + line.clip);
        }

        private static void Subtitles(Speaker sp, Line line, Transform owner, float length) {
            if (line.subtitles == null || line.subtitles.Count == 0 || CL_GameManager.gMan == null || CL_GameManager.gMan.uiMan == null) return;
            List<string> timed = new List<string>();
            for (int i = 0; i < line.subtitles.Count; i++) {
                string text = (string.IsNullOrEmpty(sp.nameTag) ? "" : sp.nameTag + " ") + line.subtitles[i].text;
                // Reading time is subtracted from each span. With subtitles at 0 and 3, length 5
                // and no name tag, the 8-character text "Hi there" gets 3 − 1.6 = 1.4 for the
                // first and 5.6 − 3 − 1.6 = 1.0 for the second.
                float stay = i + 1 < line.subtitles.Count ? line.subtitles[i + 1].at : length + 0.6f;
                float delay = Mathf.Max(0.3f, stay - line.subtitles[i].at) - (text.Length * 0.1f + 0.8f);
                // Invariant culture keeps a dot as the decimal mark in the tag.
                timed.Add("<delay=" + delay.ToString("0.###", CultureInfo.InvariantCulture) + ">" + text);
            }
            try {
                var id = CL_UIManager.SubtitleCreate(string.Join("<br>", timed), "<color=" + sp.color + ">");
                CL_UIManager.SubtitleFlagsSet(id, CL_UIManager.SubtitleFlags.NoBackground | CL_UIManager.SubtitleFlags.RequireSpeakerName | CL_UIManager.SubtitleFlags.ForceExtraLineForSpeaker);
                // Ties the subtitle to the owner's transform with the speaker's subtitleRadius.
                CL_UIManager.SubtitleSpace(id, owner, Vector3.zero, sp.subtitleRadius);
                CL_UIManager.SubtitlePriority(id, 10);
            } catch (Exception e) { Plugin.Log.LogWarning("[voicelines] subtitle: " + e.Message); }
        }

        // Lifts the subtitle box above the hotbar while the inventory bar is showing.
        [HarmonyPatch(typeof(CL_UIManager), "Update")]
        private static class SubtitleLift {
            /// <summary>
            /// The cached box, its resting anchoredPosition, its root canvas and its layout group
            /// are refreshed whenever subtitleParent changes.
            /// </summary>
            private static RectTransform rt;
            private static Vector2 rest;
            private static Canvas canvas;
            private static UnityEngine.UI.LayoutGroup layout;
            private static bool logged;
            /// <summary>
            /// Reused buffer for GetWorldCorners; index 0 is the bottom-left corner.
            /// </summary>
            private static readonly Vector3[] corners = new Vector3[4];

            private static void Postfix(CL_UIManager __instance) {
                try {
                    RectTransform box = __instance.subtitleParent as RectTransform;
                    if (box == null) return;
                    if (box != rt) {
                        rt = box;
                        rest = box.anchoredPosition;
                        canvas = box.GetComponentInParent<Canvas>();
                        if (canvas != null) canvas = canvas.rootCanvas;
                        layout = box.GetComponent<UnityEngine.UI.LayoutGroup>();
                    }
                    float lift = 0f;
                    // When the inventory is not active, lift stays 0 and the box returns to rest.
                    if (MinerInv.Active) {
                        Canvas cv = canvas;
                        // Screen-space overlay canvases need a null camera for WorldToScreenPoint.
                        Camera cam = cv != null && cv.renderMode != RenderMode.ScreenSpaceOverlay ? cv.worldCamera : null;
                        float scale = cv != null && cv.scaleFactor > 0f ? cv.scaleFactor : 1f;
                        Vector2 now = box.anchoredPosition;
                        box.GetWorldCorners(corners);
                        // The current offset from rest is removed before measuring, so the box is
                        // measured at rest and its own lift does not feed into the next frame's
                        // lift.
                        Vector3 raised = box.parent != null
                            ? box.parent.TransformVector(new Vector3(0f, now.y - rest.y, 0f))
                            : new Vector3(0f, now.y - rest.y, 0f);
                        float bottom = RectTransformUtility.WorldToScreenPoint(cam, corners[0] - raised).y;
                        float padded = bottom + (layout != null ? layout.padding.bottom : 0) * scale;
                        // Clearance in screen pixels. At HudScaleNow 1 and canvas scale 2, clear
                        // is 52 + 76 = 128; with a padded bottom of 40 px, lift is 88 / 2 = 44
                        // canvas units.
                        float clear = 52f * MinerInvUI.HudScaleNow + 38f * scale;
                        lift = Mathf.Max(0f, clear - padded) / scale;
                        if (!logged) {
                            logged = true;
                            Plugin.Log.LogInfo(string.Format("[voicelines] subtitles: bottom at {0:0} px, rect {1}, canvas scale {2:0.##} ({3}), raised {4:0} for the hotbar",
                                bottom, box.rect.size, scale, cv?.renderMode, lift));
                        }
                    }
                    Vector2 target = rest + Vector2.up * lift;
                    // Assigns only on change, so an unmoved box is not written every frame.
                    if (box.anchoredPosition != target) box.anchoredPosition = target;
                } catch { }
            }
        }
    }
}
