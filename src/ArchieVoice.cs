/*
 * Plays random ambient voice clips for whichever playable character is active. An outside caller
 * drives Tick, which forwards to one scheduler per character. The first time a scheduler finds its
 * character in play, it starts loading that character's clips through a coroutine on the plugin.
 * After that it plays a random clip every 18 to 40 seconds.
 */
using System.Collections;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Networking;

namespace HerobrineNotRemoved;

/// <summary>
/// Ambient mutterings for the playable characters: loaded on first use and played
/// at random intervals while the matching character is being played.
/// </summary>
static class ArchieVoice
{
    internal static void Tick()
    {
        foreach (var w in who) w.Tick();
    }

    /// <summary>
    /// Each entry gives an id compared with the current character's id, a clip folder, how many
    /// numbered files to try and a base volume that the voice setting scales.
    /// </summary>
    static readonly Muttering[] who =
    {
        new Muttering("archie", "voice_archie", 13, 0.4f),
        new Muttering("unit", "voice_unit", 6, 0.45f),
    };

    sealed class Muttering
    {
        readonly string id, folder;
        readonly int count;
        readonly float volume;
        AudioClip[] ambient = new AudioClip[0];
        bool loading;
        float next = -1;

        public Muttering(string id, string folder, int count, float volume)
        { this.id = id; this.folder = folder; this.count = count; this.volume = volume; }

        /// <summary>
        /// A negative next means no timer is running. The first eligible pass only arms a 10 to 25
        /// second wait, and later passes play and re-arm. A missing or dead player, or a paused
        /// game, clears the timer.
        /// </summary>
        public void Tick()
        {
            if (next >= 0 && IdleClock.Now < next) return;
            var p = ENT_Player.playerObject;
            if (p == null || p.dead || CL_GameManager.gMan == null || CL_GameManager.gMan.isPaused)
            { next = -1; return; }
            if (HNRCharacters.IdOf(p) != id) { next = IdleClock.Now + 5; return; }

            if (!loading && Plugin.Instance != null)
            {
                loading = true;
                Plugin.Instance.StartCoroutine(Load());
            }
            if (next < 0) next = IdleClock.Now + UnityEngine.Random.Range(10f, 25f);
            else
            {
                next = IdleClock.Now + UnityEngine.Random.Range(18f, 40f);
                // Until Load finishes, ambient is empty, so a due clip is skipped silently.
                if (ambient.Length > 0) HerobrineFX.Play2D(ambient, volume * HNRSettings.VoiceVolume);
            }
        }

        IEnumerator Load()
        {
            string dir = System.IO.Path.Combine(Plugin.AssetDir, "miner", folder);
            var got = new System.Collections.Generic.List<AudioClip>();
            // Files are tried as ambient1 to ambient{count}, and a missing number is skipped.
            for (int i = 1; i <= count; i++)
            {
                string f = System.IO.Path.Combine(dir, $"ambient{i}.ogg");
                if (System.IO.File.Exists(f))
                    using (var r = UnityWebRequestMultimedia.GetAudioClip("file://" + f, AudioType.OGGVORBIS))
                    {
                        yield return r.SendWebRequest();
                        if (r.result == UnityWebRequest.Result.Success) got.Add(HnrClip.Named(r));
                    }
            }
            ambient = got.ToArray();
        }
    }
}
