using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace HerobrineNotRemoved
{
    // Witheromeo's lines: idles, at most one every 11.8 seconds with a 35%
    // chance, plus named takes that other code asks for by name.
    internal static class WitheromeoVoice
    {
        private const int   Count  = 7;
        private const float Gap    = 11.799999f;
        private const float Start  = 5.44f;
        private const float Chance = 0.35f;   // per gap

        // idle1..idle7 from the voice folder
        private static AudioClip[] idles;
        private static bool loading;

        // Which "name{1..n}" takes exist under one base name. Nothing's
        // hardcoded - drop another take in with the same base name and it
        // shows up.
        private static readonly Dictionary<string, AudioClip> named = new Dictionary<string, AudioClip>();
        private static readonly Dictionary<string, int>       takes = new Dictionary<string, int>();

        internal static int Takes(string name)
        {
            if (idles == null) Load();
            // Counts are cached after the first ask, even a zero, so takes added later under that
            // name aren't seen.
            if (takes.TryGetValue(name, out int n)) return n;
            // While loading, 0 is returned without caching.
            if (idles == null) return 0;
            n = 0;
            while (named.ContainsKey(name + (n + 1))) n++;
            takes[name] = n;
            return n;
        }

        // Null while the take's still loading or it doesn't exist - callers
        // decide what a missing take does.
        internal static AudioClip Clip(string name)
        {
            if (idles == null) Load();
            return named.TryGetValue(name, out AudioClip c) ? c : null;
        }

        private static float last = -1f;          // last 0..Gap reading

        // called every frame - on each pass of the 5.44s mark in the
        // 11.8s cycle there's a chance of an idle line
        internal static void Tick()
        {
            ENT_Player pl = ENT_Player.playerObject;
            // Resetting last means the first reading after a respawn can't count as a crossing.
            if (!Witheromeo.Is(pl) || pl.dead) { last = -1f; return; }
            if (idles == null) { Load(); return; }

            float now = Mathf.Repeat(Time.time, Gap);
            // Fires only when this frame steps over 5.44s in the cycle, so at most one roll per
            // 11.8s cycle.
            bool wrapped = last >= 0f && last < Start && now >= Start;
            last = now;
            if (!wrapped || idles.Length == 0 || Random.value > Chance) return;

            // never the same one twice running
            int n = Random.Range(0, idles.Length);
            // Adds a shift of 1 to Length-1 so the index never lands on the last clip.
            if (n == lastClip && idles.Length > 1) n = (n + 1 + Random.Range(0, idles.Length - 1)) % idles.Length;
            lastClip = n;
            HerobrineFX.Play2D(new AudioClip[] { idles[n] }, 0.45f * HNRSettings.VoiceVolume);
        }
        private static int lastClip = -1;

        private static void Load()
        {
            // Load runs once; loading is never cleared, so a failed load isn't retried.
            if (loading || Plugin.Instance == null) return;
            loading = true;
            Plugin.Instance.StartCoroutine(LoadAll());
        }

        // The idles first, then every other take in the folder under its
        // file name.
        private static IEnumerator LoadAll()
        {
            List<AudioClip> loaded = new List<AudioClip>();
            string dir = Path.Combine(Plugin.AssetDir, "miner", "voice_witheromeo");
            for (int i = 1; i <= Count; i++)
            {
                string p = Path.Combine(dir, $"idle{i}.ogg");
                if (!File.Exists(p)) continue;
                using var req = UnityWebRequestMultimedia.GetAudioClip("file://" + p, AudioType.OGGVORBIS);
                yield return req.SendWebRequest();
                if (req.result == UnityWebRequest.Result.Success) loaded.Add(HnrClip.Named(req));
            }

            // the named takes, whatever they're called
            string[] files = Directory.Exists(dir) ? Directory.GetFiles(dir, "*.ogg") : new string[0];
            foreach (string p in files)
            {
                string stem = Path.GetFileNameWithoutExtension(p);
                // Every file whose name starts with "idle" is skipped here, including ones beyond
                // idle7.
                if (stem.StartsWith("idle")) continue;   // loaded above
                using var req = UnityWebRequestMultimedia.GetAudioClip("file://" + p, AudioType.OGGVORBIS);
                yield return req.SendWebRequest();
                if (req.result == UnityWebRequest.Result.Success) named[stem] = HnrClip.Named(req);
            }

            // Idles is set last, so it stays null until the named takes are in too, and callers
            // use it as the loaded flag.
            idles = loaded.ToArray();
        }
    }
}
