/*
 * Corrupts the audio passing through this object's filter for a stretch timed on the DSP clock.
 * Begin starts a run, Hold pauses it and keeps the time left, and Go resumes that time from now.
 * OnAudioFilterRead runs on the audio thread and reads the flag those calls set. Each buffer is
 * frozen, sped up, slowed, reversed, silenced or left alone, and is then bit-crushed; the run ends
 * on silence.
 */
using System;
using UnityEngine;

namespace HerobrineNotRemoved;

public class DatamoshAudio : MonoBehaviour
{
    private volatile bool on;
    private double endDsp, silentFrom;
    /// <summary>
    /// The last buffer saved for freezes, up to 16384 samples; longer buffers are never saved.
    /// </summary>
    private readonly float[] keep = new float[1 << 14];
    private int keepLen, stuck;
    private readonly System.Random rng = new();
    /// <summary>
    /// A value of -1 means nothing is held.
    /// </summary>
    private double heldLeft = -1, heldSilent;

    /// <summary>Pause the corruption, keeping what is left of it for later.</summary>
    internal void Hold()
    {
        if (!on) return;
        var dsp = AudioSettings.dspTime;
        heldLeft = endDsp - dsp;
        heldSilent = silentFrom - dsp;
        on = false;
    }

    /// <summary>Let held audio be corrupted, over its remaining time from now.</summary>
    internal void Go()
    {
        // Does nothing unless Hold kept some time left.
        if (heldLeft <= 0) return;
        var dsp = AudioSettings.dspTime;
        endDsp = dsp + heldLeft;
        silentFrom = dsp + heldSilent;
        heldLeft = -1;
        on = true;
    }

    internal void Begin(float seconds, float blackOut)
    {
        var dsp = AudioSettings.dspTime;
        endDsp = dsp + seconds;
        silentFrom = endDsp - blackOut;   // a blank stretch at the end so the music can return
        stuck = 0;
        on = true;
    }

    private void OnAudioFilterRead(float[] data, int channels)
    {
        if (!on) return;
        var dsp = AudioSettings.dspTime;
        if (dsp > endDsp) { on = false; return; }
        var len = data.Length;
        if (dsp >= silentFrom) { Array.Clear(data, 0, len); return; }

        // A freeze needs a saved buffer at least as long as this one.
        if (stuck > 0 && keepLen >= len)
        {
            Array.Copy(keep, data, len);     // holding a frame
            stuck--;
        }
        else
        {
            var pick = rng.NextDouble();
            // The odds are 20% freeze for 3 to 11 buffers, 15% double speed, 13% half, 12%
            // reverse, 10% silence and 30% untouched.
            if (pick < 0.20 && keepLen >= len) stuck = rng.Next(3, 12);
            else if (pick < 0.35)
            {
                for (var i = 0; i < len / 2; i += channels)         // double speed
                    for (var c = 0; c < channels; c++) data[i + c] = data[Mathf.Min(i * 2 + c, len - 1)];
                Array.Copy(data, 0, data, len / 2, len - len / 2);
            }
            else if (pick < 0.48)
            {
                // This runs from the end so each source sample is read before it is overwritten.
                for (var i = len - channels; i >= 0; i -= channels) // half speed
                    for (var c = 0; c < channels; c++) data[i + c] = data[(i / channels / 2) * channels + c];
            }
            else if (pick < 0.60)
            {
                for (int i = 0, j = len - channels; i < j; i += channels, j -= channels) // backwards
                    for (var c = 0; c < channels; c++) (data[i + c], data[j + c]) = (data[j + c], data[i + c]);
            }
            else if (pick < 0.70) Array.Clear(data, 0, len);       // silence
        }

        for (var f = 0; f < len; f += channels * 10)                // crush: hold every 10th frame
            for (var c = 0; c < channels; c++)
            {
                // For example, 0.1 becomes 0.4, then 1.6, rounds to 2, and ends as 0.5, so nine
                // levels remain.
                var v = Mathf.Round(Mathf.Clamp(data[Mathf.Min(f + c, len - 1)] * 4f, -1, 1) * 4f) / 4f;
                for (var k = 0; k < 10 && f + k * channels + c < len; k++) data[f + k * channels + c] = v;
            }

        // Nothing is saved while frozen, so a freeze keeps replaying the buffer from before it.
        if (stuck == 0 && len <= keep.Length) { Array.Copy(data, keep, len); keepLen = len; }
    }
}
