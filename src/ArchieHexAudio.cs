/*
 * Loads the hex's optional sound clips as a coroutine. Each clip array is filled with whichever
 * numbered .ogg files exist and load successfully, and the counts are logged afterwards.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace HerobrineNotRemoved
{
    // the hex's own sound files; missing files are skipped
    internal static partial class ArchieHex
    {
        internal static string Dir => Path.Combine(ArchieSpells.Dir, "hex");
        internal static AudioClip[] SndSummon = new AudioClip[0], SndIdle = new AudioClip[0];
        internal static AudioClip[] SndStrain = new AudioClip[0], SndVanish = new AudioClip[0];

        internal static IEnumerator LoadSounds()
        {
            string dir = Path.Combine(Dir, "sounds");
            // Each entry gives a file prefix, how many numbered files to try and where to store
            // the result; for example, idle tries idle1.ogg through idle4.ogg.
            var sets = new (string pre, int count, System.Action<AudioClip[]> set)[]
            {
                ("summon", 2, c => SndSummon = c), ("idle", 4, c => SndIdle = c),
                ("strain", 3, c => SndStrain = c), ("vanish", 2, c => SndVanish = c)
            };
            foreach (var g in sets)
            {
                List<AudioClip> list = new List<AudioClip>();
                for (int i = 1; i <= g.count; i++)
                {
                    string p = Path.Combine(dir, g.pre + i + ".ogg");
                    // Absent files are skipped, so an array can end up shorter than its count, or
                    // empty.
                    if (!File.Exists(p)) continue;
                    using (UnityWebRequest www = UnityWebRequestMultimedia.GetAudioClip("file://" + p, AudioType.OGGVORBIS))
                    {
                        ((DownloadHandlerAudioClip)www.downloadHandler).compressed = true;
                        // Yielding waits for the load to finish, which is why this must run as a
                        // coroutine.
                        yield return www.SendWebRequest();
                        // Failed loads are dropped silently.
                        if (www.result == UnityWebRequest.Result.Success) list.Add(HnrClip.Named(www));
                    }
                }
                // The array is replaced even when empty, overwriting any earlier clips.
                g.set(list.ToArray());
            }
            Plugin.Log.LogInfo($"[hex] sounds: summon {SndSummon.Length}, idle {SndIdle.Length}, strain {SndStrain.Length}, vanish {SndVanish.Length}");
        }
    }
}
