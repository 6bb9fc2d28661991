using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace HerobrineNotRemoved
{
    // A one-shot sound that never throws: missing sources and clips are skipped,
    // and a failure inside the call is logged once per kind of failure.
    internal static class SafeAudio
    {
        private static readonly HashSet<string> told = new HashSet<string>();

        internal static void OneShot(AudioSource source, AudioClip clip, float volume = 1f)
        {
            // With no source or no clip, nothing plays and nothing is logged.
            if (source == null || clip == null) return;
            try { source.PlayOneShot(clip, volume); }
            catch (Exception e)
            {
                // The key is the exception type plus its message, so a repeat of the same failure
                // stays quiet. Each new message is logged once and is kept for good.
                if (told.Add(e.GetType().Name + e.Message))
                    Plugin.Log.LogWarning("[audio] a sound (" + clip.name + ") couldn't play - another mod's patch failed on it: " + e.GetType().Name + ": " + e.Message);
            }
        }
    }
}
