using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;

namespace HerobrineNotRemoved
{
    /// The chamber fills itself one endermite every 30 seconds of play, up to
    /// eight places. Which places are filled and the clock are kept in a game
    /// flag of the current session.
    internal static class EndRot
    {
        internal const int Places = 8;
        internal const float Every = 30f;
        internal const string Title = "Infested Chamber";
        const string Flag = "hnr_endpillar_rot";          // count + clock, this session

        static float clock;
        static bool loaded;
        static bool wipe;
        static ENT_Player wipeFor;
        static bool loading;

        /// <summary>
        /// A list per place, holding 0 or 1 items; the chamber code treats these lists as the
        /// places' contents.
        /// </summary>
        internal static readonly List<Item>[] Slots =       // 0 or 1 item per place
            { new List<Item>(), new List<Item>(), new List<Item>(), new List<Item>(),
              new List<Item>(), new List<Item>(), new List<Item>(), new List<Item>() };
        /// <summary>
        /// -9 marks a place that has no arrival time, set for every place on load.
        /// </summary>
        internal static readonly float[] BornAt = new float[Places];   // Time.unscaledTime of arrival
        internal static float LastBirth = -9f;
        internal static float LostAt = -9f;
        /// <summary>
        /// The first item of each place as of the last Snap; Settled compares it with the places to
        /// find what left.
        /// </summary>
        static readonly Item[] snap = new Item[Places];
        static readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();

        internal static float Progress => Mathf.Clamp01(clock / Every);
        internal static int Count { get { int n = 0; foreach (var s in Slots) if (s.Count > 0) n++; return n; } }
        internal static bool Full => Count >= Places;

        /// Loads the chamber once: empty after a revive, full on a new run,
        /// otherwise as stored in the session's flag.
        internal static void EnsureLoaded()
        {
            // Nothing can be created before the endermite template exists, so loading waits and is
            // retried on a later call.
            if (loaded || Endermite.Obj == null) return;

            // Bit i set means place i is filled; 0xFF fills all eight.
            int mask = 0;
            clock = 0f;
            // A revive only counts for the player it was flagged for.
            if (wipe)
            {
                // The revive flag was set at load time; if the player object has changed since
                // then, it does not apply.
                if (wipeFor == null || wipeFor != ENT_Player.playerObject) wipe = false;
            }
            if (wipe)
            {
                wipe = false;
                loaded = true;
                // Stores the empty chamber at once, so a later read of the flag does not refill
                // it.
                Write();
                Plugin.Log.LogInfo("[endrot] a revive: the chamber starts over, empty");
            }
            else
            {
                // Read straight from the loaded session's flags, never cached.
                string f;
                try { f = CL_GameManager.GetGameFlag(Flag)?.data; }
                catch (Exception e) { Plugin.Log.LogWarning("[endrot] the run's flags not read yet: " + e.Message); return; }
                if (!string.IsNullOrEmpty(f))
                {
                    string[] p = f.Split(';');
                    // A malformed value leaves the mask at 0, an empty chamber, and the clock at
                    // 0.
                    int.TryParse(p[0], out mask);
                    // The clock is read with the invariant culture, the same one Write uses, so a
                    // comma locale cannot break it.
                    if (p.Length > 1) float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out clock);
                }
                else { mask = 0xFF; Plugin.Log.LogInfo("[endrot] a new run: the chamber full"); }
                loaded = true;
            }

            for (int i = 0; i < Places; i++)
            {
                Slots[i].Clear();
                BornAt[i] = -9f;
                if ((mask & (1 << i)) != 0)
                {
                    Item it = Endermite.Create();
                    // A failed create leaves that place empty, even if its mask bit was set.
                    if (it != null) Slots[i].Add(it);
                }
            }
            // Keeps a tampered or stale clock from going past one period, which would cause an
            // immediate extra birth.
            clock = Mathf.Clamp(clock, 0f, Every);
            Snap();
            Plugin.Log.LogInfo("[endrot] " + Count + " endermite(s) in the chamber, the next "
                + (Full ? "waiting for room" : Mathf.CeilToInt(Every - clock) + "s off"));
        }

        static int Mask()
        {
            int m = 0;
            for (int i = 0; i < Places; i++) if (Slots[i].Count > 0) m |= 1 << i;
            return m;
        }

        static void Write()
        {
            // Format "mask;clock", e.g. "5;12.5" means places 0 and 2 are filled, 12.5 seconds
            // into the period. Failures to write are ignored.
            try { CL_GameManager.SetGameFlag(Flag, true,
                Mask() + ";" + clock.ToString("0.##", CultureInfo.InvariantCulture), false, false); }
            catch { }
        }

        /// Forgets the loaded chamber so the next tick reads it again.
        internal static void Settle()
        {
            loaded = false;
            EndPillarBody.Unsync();
            EndermiteLife.Settle();
            foreach (var s in Slots) s.Clear();
        }

        /// One tick: the clock adds dt while the player is a live EnderMiner;
        /// a full chamber holds the clock at zero.
        internal static void Tick(float dt)
        {
            var player = ENT_Player.playerObject;
            if (!EndPillarBody.Is(player) || player.dead || dt <= 0f) return;

            EnsureLoaded();
            // A full chamber holds the clock at zero, so after a loss the next birth comes a whole
            // period later.
            if (Full) { clock = 0f; return; }
            clock += dt;
            if (clock < Every) return;
            // The remainder is kept and not reset, so a large dt does not lose time; it still
            // gives only one birth per tick.
            clock -= Every;
            Bear();
        }

        /// Puts a new endermite into a random free place.
        static void Bear()
        {
            var free = new List<int>();
            for (int i = 0; i < Places; i++) if (Slots[i].Count == 0) free.Add(i);
            if (free.Count == 0) return;

            Item it = Endermite.Create();
            if (it == null) return;

            int pick = free[UnityEngine.Random.Range(0, free.Count)];
            Slots[pick].Add(it);
            // The snapshot is taken before anything leaves a place, so Settled does not count a
            // newborn as a departure.
            Snap();
            BornAt[pick] = Time.unscaledTime;
            LastBirth = Time.unscaledTime;
            Write();

            // Louder while the chamber's inventory view is open.
            float v = MinerInvUI.EndRotOpen ? 0.55f : 0.22f;
            Play("grow", 4, v, 0.7f, 0.8f);
            Play("step", 4, v * 0.8f, 1.1f, 1.3f);
            Plugin.Log.LogInfo("[endrot] an endermite out of the nest, into place " + pick + " (" + Count + " of " + Places + ")");
        }

        /// Kills up to n endermites, at random among the filled places. The clock
        /// keeps running.
        internal static void Lose(int n)
        {
            EnsureLoaded();
            var filled = new List<int>();
            for (int i = 0; i < Places; i++) if (Slots[i].Count > 0) filled.Add(i);
            // When n is larger than the number of filled places, it empties them all; the clock is
            // left as it is.
            for (int k = 0; k < n && filled.Count > 0; k++)
            {
                int pick = UnityEngine.Random.Range(0, filled.Count);
                Slots[filled[pick]].Clear();
                filled.RemoveAt(pick);
            }
            LostAt = Time.unscaledTime;
            Snap();
            Write();
            Play("squelch", 4, 0.45f, 1.05f, 1.25f);
            Play("kill", 1, 0.35f, 1.2f, 1.4f);
        }

        /// Endermites that left their place since the last snapshot start a life
        /// of their own.
        internal static void Settled()
        {
            for (int i = 0; i < Places; i++)
                if (snap[i] != null && !Slots[i].Contains(snap[i])) EndermiteLife.Start(snap[i]);
            Snap();
            Write();
        }

        static void Snap()
        {
            for (int i = 0; i < Places; i++) snap[i] = Slots[i].Count > 0 ? Slots[i][0] : null;
        }

        /// Whether the item sits in one of the chamber's places.
        internal static bool Holds(Item it)
        {
            foreach (var s in Slots) if (s.Contains(it)) return true;
            return false;
        }

        // Sounds are loaded once from the endermite folder's .ogg files.

        internal static void LoadSounds()
        {
            if (loading || Plugin.Instance == null) return;
            // Set before the folder is checked, so a missing folder is not looked for again on
            // every Clip call.
            loading = true;
            if (!Directory.Exists(Endermite.Dir)) return;
            foreach (string p in Directory.GetFiles(Endermite.Dir, "*.ogg"))
                Plugin.Instance.StartCoroutine(LoadClip(p));
        }

        static IEnumerator LoadClip(string path)
        {
            using (var www = UnityWebRequestMultimedia.GetAudioClip("file://" + path, AudioType.OGGVORBIS))
            {
                yield return www.SendWebRequest();
                if (www.result == UnityWebRequest.Result.Success)
                {
                    AudioClip c = HnrClip.Named(www);
                    c.name = "mite_" + Path.GetFileNameWithoutExtension(path);
                    // The key is the file name without its extension, e.g. "grow2", which Clip
                    // looks up.
                    clips[Path.GetFileNameWithoutExtension(path)] = c;
                }
            }
        }

        /// A random variant of the named clip, else its first variant, else the plain name.
        internal static AudioClip Clip(string name, int variants)
        {
            LoadSounds();
            AudioClip c;
            // With variants 4 this tries grow1..grow4 at random, then grow1, then grow. Clips
            // still loading are simply missing.
            if (!clips.TryGetValue(variants > 0 ? name + UnityEngine.Random.Range(1, variants + 1) : name, out c)
                && !clips.TryGetValue(name + "1", out c) && !clips.TryGetValue(name, out c)) return null;
            return c;
        }

        internal static void Play(string name, int variants, float vol, float pitchMin, float pitchMax)
        {
            AudioClip clip = Clip(name, variants);
            if (clip == null) return;
            var go = new GameObject("EndRotSound");
            var src = go.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.spatialBlend = 0f;
            src.pitch = UnityEngine.Random.Range(pitchMin, pitchMax);
            if (AudioManager.instance != null) src.outputAudioMixerGroup = AudioManager.instance.gameMixer;
            SafeAudio.OneShot(src, clip, vol);
            // The sound object lives for the clip's length at the chosen pitch, plus a margin; the
            // pitch is floored at 0.1 to avoid a huge lifetime.
            UnityEngine.Object.Destroy(go, clip.length / Mathf.Max(0.1f, src.pitch) + 0.2f);
        }

        /// Loading without a session save is a revive: the chamber starts empty.
        [HarmonyPatch(typeof(CL_SaveManager), "LoadSave")]
        static class RevivePatch
        {
            static void Prefix(CL_SaveManager.SessionSave sessionSave)
            { wipe = sessionSave == null; wipeFor = ENT_Player.playerObject; Settle(); }
        }

        /// Stores the chamber with every session save.
        [HarmonyPatch(typeof(CL_SaveManager), "SaveSession")]
        static class SavePatch
        {
            /// <summary>
            /// Writes only when a chamber has been loaded, so an unloaded chamber's empty places
            /// never overwrite the stored flag.
            /// </summary>
            static void Prefix() { if (loaded && EndPillarBody.Is(ENT_Player.playerObject)) { Write(); EndermiteLife.WriteAll(); } }
        }
    }
}
