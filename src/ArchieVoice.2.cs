/*
 * Plays a character's idle voice lines at random intervals while that character is the one being
 * played. Tick is meant to be called repeatedly from outside and forwards to one Muttering per
 * character. Each Muttering keeps its own deadline and starts a one-time coroutine that loads its
 * clips. The wait is 10–25 s before the first line and 18–40 s between later ones.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace HerobrineNotRemoved
{
    // idle mutterings. while a character is being played, one of its ambient lines plays every so often.
    // 13 of archie's own, 6 of unit's.
    internal static class ArchieVoice
    {
        internal static void Tick() { foreach (Muttering m in who) m.Tick(); }

        private static readonly Muttering[] who = new Muttering[]
        {
            new Muttering("archie", "voice_archie", 13, 0.40f),
            new Muttering("unit", "voice_unit", 6, 0.45f),
        };

        private sealed class Muttering
        {
            private readonly string id, folder;
            private readonly int count;
            private readonly float volume;
            private bool loading;
            private AudioClip[] ambient = new AudioClip[0];
            private float next = -1f;

            internal Muttering(string id, string folder, int count, float volume)
            { this.id = id; this.folder = folder; this.count = count; this.volume = volume; }

            internal void Tick()
            {
                // A negative deadline means nothing is scheduled yet, so the checks below run.
                if (next >= 0f && IdleClock.Now < next) return;

                ENT_Player pl = ENT_Player.playerObject;
                // With no live, unpaused player the schedule is cleared, so play restarts from the
                // shorter first delay.
                if (pl == null || pl.dead || CL_GameManager.gMan == null || CL_GameManager.gMan.isPaused) { next = -1f; return; }
                // Another character is being played, so this one checks again five seconds later.
                if (HNRCharacters.IdOf(pl) != id) { next = IdleClock.Now + 5f; return; }

                if (!loading && Plugin.Instance != null) { loading = true; Plugin.Instance.StartCoroutine(Load()); }

                // The first eligible tick only schedules a line and plays nothing.
                if (next < 0f) { next = IdleClock.Now + UnityEngine.Random.Range(10f, 25f); return; }
                next = IdleClock.Now + UnityEngine.Random.Range(18f, 40f);

                // Nothing plays until the clips have loaded. Volume is the per-character level
                // scaled by the setting, for example 0.40 × 0.5 = 0.2.
                if (ambient.Length != 0) HerobrineFX.Play2D(ambient, volume * HNRSettings.VoiceVolume);
            }

            private IEnumerator Load()
            {
                string dir = Path.Combine(Plugin.AssetDir, "miner", folder);
                List<AudioClip> got = new List<AudioClip>();
                for (int i = 1; i <= count; i++)
                {
                    string file = Path.Combine(dir, "ambient" + i + ".ogg");
                    // Missing numbered files are skipped, so fewer clips may load than the count.
                    if (!File.Exists(file)) continue;
                    using UnityWebRequest r = UnityWebRequestMultimedia.GetAudioClip("file://" + file, AudioType.OGGVORBIS);
                    yield return r.SendWebRequest();
                    if (r.result == UnityWebRequest.Result.Success) got.Add(HnrClip.Named(r));
                }
                // The array is replaced only after every file has been tried, so Tick sees the
                // empty one until then.
                ambient = got.ToArray();
            }
        }
    }
}
