using System.Collections.Generic;
using UnityEngine;

namespace HerobrineNotRemoved
{
    /// <summary>The Trolord's voice. Every so often he sings, through the voice line system,
    /// with the subtitle as the words. The owner is the camera in a dungeon and the player's
    /// body otherwise. He also laughs, now and then a second after a hit.</summary>
    internal static class TrolordKit
    {
        static readonly string[] Songs = { "trolord_vl_1", "trolord_vl_2", "trolord_vl_3" };
        const float SingEvery = 30f;        // seconds of his own clock
        const float SingChance = 0.25f;
        const float LaughChance = 0.5f;
        const float LaughAfter = 1f;
        const string LaughClip = "trolord_happy";
        static float nextSing;                // the clock he owns; reseeded when it is ahead
        static bool preloaded;

        internal static void Tick(ENT_Player pl)
        {
            TrolordHearts.Tick(pl);
            // The flag is set before the coroutines start, so the clips are preloaded once, and
            // only after the plugin exists to run them.
            if (!preloaded && Plugin.Instance != null)
            {
                preloaded = true;
                foreach (var s in Songs) Plugin.Instance.StartCoroutine(VoiceLines.Preload(s));
                Plugin.Instance.StartCoroutine(VoiceLines.Preload(LaughClip));
            }
            float now = TrollClock.Now;
            // A schedule more than one period ahead means his clock went back; like a first
            // sighting, it waits a full period.
            if (nextSing <= 0f || nextSing > now + SingEvery) { nextSing = now + SingEvery; return; }  // first sighting: sing later, not the moment he spawns
            if (now >= nextSing)
            {
                nextSing = now + SingEvery;
                // One chance in four per 30 second check gives about one song every two minutes.
                if (Random.value < SingChance) Say(Songs[Random.Range(0, Songs.Length)], "*singing*");
            }
        }

        static Transform Owner()
        {
            var pl = ENT_Player.playerObject;
            // In a dungeon the camera owns the line even while the player body exists.
            if (Dungeon.Active && Camera.main != null) return Camera.main.transform;
            return pl != null ? pl.transform : null;
        }

        static void Say(string clip, string text)
        {
            var owner = Owner();
            if (owner == null) return;
            var l = new VoiceLines.Line { clip = clip, subtitles = new List<VoiceLines.Subtitle> { new VoiceLines.Subtitle { at = 0f, text = text } } };
            VoiceLines.Say("twisted_bob", l, owner);
        }

        /// <summary>His laugh.</summary>
        internal static void Laugh() => Say(LaughClip, "*laughing*");

        /// <summary>Half the time, a laugh a second later, not instantly.</summary>
        internal static void LaughLater()
        {
            if (Random.value >= LaughChance || Plugin.Instance == null) return;
            Plugin.Instance.StartCoroutine(LaughIn());
        }

        static System.Collections.IEnumerator LaughIn()
        {
            // Real time, so pausing or slowing the game does not stretch the wait.
            yield return new WaitForSecondsRealtime(LaughAfter);
            var pl = ENT_Player.playerObject;
            // The player may have died during the wait, and a dead player gets no laugh.
            if (pl != null && !pl.dead) Laugh();
        }
    }
}
