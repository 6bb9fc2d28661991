/*
 * Two audio filters that Unity runs on the audio thread through OnAudioFilterRead. HangCrush
 * lowers the bit depth of the audio passing through it and repeats each sampled frame for several
 * frames, more strongly as k rises from 0 to 1. ListenerTap keeps a rolling copy of the last 50 ms
 * it hears until Clip freezes that copy into an AudioClip.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Newtonsoft.Json;
using TMPro;

namespace HerobrineNotRemoved
{
    public class HangCrush : MonoBehaviour
    {
        /// <summary>
        /// Read once per buffer; Mathf.Lerp clamps its factor, so values above 1 act like 1.
        /// </summary>
        internal volatile float k;
        private readonly float[] last = new float[8];
        /// <summary>
        /// Frames left before the next sample is taken; it carries over between buffers, so one
        /// hold can span a buffer boundary.
        /// </summary>
        private int held;

        // Bit-crusher with sample-and-hold; k sets the strength.
        private void OnAudioFilterRead(float[] data, int channels)
        {
            var v = k;
            if (v <= 0.001f) { return; }
            // Example: k = 0.5 gives 9.5 bits, scale 2^8.5 ≈ 362, and hold = round(lerp(1, 24,
            // 0.25)) = 7 frames.
            var bits = Mathf.Lerp(16f, 3f, v);
            var scale = Mathf.Pow(2f, bits - 1f);
            var hold = Mathf.Max(1, Mathf.RoundToInt(Mathf.Lerp(1f, 24f, v * v)));
            int n = Mathf.Min(channels, last.Length); // channels beyond the buffer reuse the last one
            // Only whole frames are handled; a trailing partial frame passes through unchanged.
            for (int f = 0; f + channels <= data.Length; f += channels)
            {
                if (held <= 0)
                {
                    for (int ch = 0; ch < n; ch++)
                    {
                        last[ch] = Mathf.Round(Mathf.Clamp(data[f + ch], -1f, 1f) * scale) / scale;
                    }
                    held = hold;
                }
                held--;
                for (int ch = 0; ch < channels; ch++) { data[f + ch] = last[Mathf.Min(ch, n - 1)]; }
            }
        }
    }

    public class ListenerTap : MonoBehaviour
    {
        private float[] ring;
        private int at, channels, rate;
        private volatile bool on = true;

        private void Awake() { rate = AudioSettings.outputSampleRate; }

        private void OnAudioFilterRead(float[] data, int ch)
        {
            if (!on) { return; }
            if (ring == null || channels != ch)
            {
                channels = ch;
                // Sized to 50 ms of interleaved samples, e.g. 48000 Hz stereo gives 2400 × 2 =
                // 4800 floats; a change in channel count reallocates it and drops the history.
                ring = new float[Mathf.Max(1, Mathf.CeilToInt(0.05f * rate)) * ch];
                at = 0;
            }
            for (int i = 0; i < data.Length; i++)
            {
                ring[at] = data[i];
                // Once the ring has wrapped, at always points at the oldest sample.
                at = (at + 1) % ring.Length;
            }
        }

        // Stops recording and returns the last 50 ms heard as a clip, oldest sample first.
        internal AudioClip Clip()
        {
            // Nothing in this class sets on back to true, so recording stops for good here.
            on = false;
            if (ring == null || channels <= 0) { return null; }
            var data = new float[ring.Length];
            // Reading from at onward puts the oldest sample first; if the ring never filled, the
            // leading part is silence.
            for (int i = 0; i < data.Length; i++) { data[i] = ring[(at + i) % ring.Length]; }
            var clip = AudioClip.Create("hnr_thing_saved_loop", data.Length / channels, channels, rate, false);
            clip.SetData(data, 0);
            return clip;
        }
    }
}
