using System;
using UnityEngine;

namespace HerobrineNotRemoved;

// Sits on the audio listener and keeps the last seconds of what it heard, so that
// a short piece of it can be looped in place of the live sound, or silence.
public class UnitStutter : MonoBehaviour
{
	private readonly object gate = new();
	private float[] ring;
	private int channels = 2;
	private int pos;
	private float[] loop;
	private int loopPos;

	// 0 recording, 1 looping what was captured, 2 silence.
	private int mode;
	private int rate;

	internal static UnitStutter Live;

	internal static UnitStutter Ensure()
	{
		if (Live)
			return Live;

		var all = FindObjectOfType<AudioListener>();

		if (!all)
			return null;

		return Live = all.gameObject.GetComponent<UnitStutter>() ??
			all.gameObject.AddComponent<UnitStutter>();
	}

	private void Awake()
	{
		rate = AudioSettings.outputSampleRate;
		// Eight seconds of samples at the output rate, with at least 8 entries if the rate reads
		// as zero.
		ring = new float[Mathf.Max(1, rate) * 8];
	}

	// Replay the last n seconds, as stored, from the start.
	internal void Hold(float seconds)
	{
		lock (gate)
		{
			// For example, 0.11 s at 48000 Hz in stereo is 5280 * 2 = 10560 floats. The result is
			// clamped between one frame and the whole ring.
			var n = Mathf.Clamp(Mathf.RoundToInt(seconds * rate) * channels, channels, ring.Length);
			// The loop is kept to whole frames so the channels stay interleaved in the right order
			// when it repeats.
			n -= n % channels;
			loop = new float[n];

			var from = pos - n;

			for (var i = 0; i < n; i++)
				loop[i] = ring[((from + i) % ring.Length + ring.Length) % ring.Length];

			loopPos = 0;
			mode = 1;
		}
	}

	internal void Silence()
	{
		lock (gate)
			mode = 2;
	}

	// Runs on the audio thread. While recording, data is kept in the ring as it
	// passes; afterwards it is replaced by the loop or by silence.
	private void OnAudioFilterRead(float[] data, int ch)
	{
		lock (gate)
		{
			if (mode == 0)
			{
				// If the channel count changes, recording restarts at zero so the stored frames
				// stay aligned.
				if (ch != channels) { channels = ch; pos = 0; }
				// The ring is cut to a multiple of ch so a frame is never split across the wrap.
				var usable = ring.Length - ring.Length % ch;

				for (var i = 0; i < data.Length; i++)
				{
					ring[pos] = data[i];
					pos = (pos + 1) % usable;
				}
			}
			else if (mode == 1 && loop != null && loop.Length > 0)
			{
				for (var i = 0; i < data.Length; i++)
				{
					data[i] = loop[loopPos];
					loopPos = (loopPos + 1) % loop.Length;
				}
			}
			else
				Array.Clear(data, 0, data.Length);
		}
	}

	private void OnDestroy()
	{
		if (Live == this)
			Live = null;
	}
}
