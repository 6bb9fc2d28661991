// Stand-in for UnityEngine's AudioClip, AudioSource, AudioListener, AudioSettings, AudioType and AudioRolloffMode,
// and UnityEngine.Audio's AudioResource and AudioMixerGroup: clips keep their name, length and (real) sample data; a
// source keeps its clip and settings and is playing until the clip's length has passed in the frame clock
// (unscaled time, as audio runs; its place held while paused or while AudioListener.pause holds it). Nothing is heard.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioType
    {
        UNKNOWN = 0,
        MPEG = 13,
        OGGVORBIS = 14,
        WAV = 20,
    }

    public enum AudioSourceCurveType
    {
        CustomRolloff = 0,
        SpatialBlend = 1,
        ReverbZoneMix = 2,
        Spread = 3,
    }

    /// <summary>A curve of keys (time, value): what a source's custom curves hold.</summary>
    public class AnimationCurve
    {
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys ?? new Keyframe[0]; }

        internal Keyframe[] keys;
    }

    public struct Keyframe
    {
        internal float time, value;

        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    public enum AudioRolloffMode
    {
        Logarithmic = 0,
        Linear = 1,
        Custom = 2,
    }

    public sealed class AudioClip : AudioResource
    {
        float[] data;

        AudioClip() { }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length { get { return frequency > 0 ? (float)samples / frequency : 0f; } }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (channels <= 0) throw new ArgumentException("Number of channels must be greater than zero");
            if (frequency <= 0) throw new ArgumentException("Frequency must be greater than zero");
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
        }

        /// <summary>A clip of this many seconds of silence (a file read without decoding).</summary>
        internal static AudioClip Silent(string name, float seconds, int channels, int frequency)
        {
            return new AudioClip { name = name, samples = Math.Max(1, (int)Math.Round(seconds * frequency)), channels = channels, frequency = frequency };
        }

        protected override Object CloneObject()
        {
            var c = (AudioClip)base.CloneObject();
            c.data = (float[])data?.Clone();
            return c;
        }

        float[] Data { get { return data ?? (data = new float[samples * channels]); } }

        /// <summary>Reads interleaved samples from offsetSamples on, wrapping round the clip's end.</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            float[] d = Data;
            int start = (offsetSamples % samples) * channels;
            for (int i = 0; i < data.Length; i++) data[i] = d[(start + i) % d.Length];
            return true;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (offsetSamples < 0 || offsetSamples >= samples) throw new ArgumentException("SetData: the offset is outside the clip");
            float[] d = Data;
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++) d[(start + i) % d.Length] = data[i];
            return true;
        }
    }

    public static class AudioSettings
    {
        /// <summary>The audio clock in seconds: the frame clock's unscaled time.</summary>
        public static double dspTime { get { return Time.unscaledTimeAsDouble; } }

        public static int outputSampleRate { get { return 48000; } }
    }

    public class AudioListener : Behaviour
    {
        static bool paused;

        /// <summary>Pauses every source that doesn't ignore the listener's pause.</summary>
        public static bool pause
        {
            get { return paused; }
            set
            {
                if (paused == value) return;
                paused = value;
                AudioSource.ListenerPaused(value);
            }
        }

        public static float volume { get; set; } = 1f;
    }

    public class AudioSource : Behaviour
    {
        static readonly List<AudioSource> sources = new List<AudioSource>();

        AudioClip clipValue;
        bool playing, userPaused, listenerHeld;
        // Position in the clip in seconds, as of 'since' (unscaled time).
        double position, since;
        double oneShotUntil = -1;
        float pitchValue = 1f;

        public AudioSource() { sources.Add(this); }

        protected override Object CloneObject()
        {
            var c = (AudioSource)base.CloneObject();
            sources.Add(c);
            return c;
        }

        public AudioClip clip
        {
            get { return clipValue; }
            set
            {
                if (clipValue == value) return;
                clipValue = value;
                playing = false;
                position = 0;
            }
        }

        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public bool ignoreListenerPause { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public float dopplerLevel { get; set; } = 1f;
        public int priority { get; set; } = 128;
        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        /// <summary>What the source plays: its clip.</summary>
        public AudioResource resource
        {
            get { return clipValue; }
            set { clip = value as AudioClip; }
        }

        readonly Dictionary<AudioSourceCurveType, AnimationCurve> curves = new Dictionary<AudioSourceCurveType, AnimationCurve>();

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) { curves[type] = curve; }

        /// <summary>The curve set for that property, else the engine's default (linear fall-off for rolloff, flat otherwise).</summary>
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type)
        {
            AnimationCurve c;
            if (curves.TryGetValue(type, out c)) return c;
            return type == AudioSourceCurveType.CustomRolloff
                ? new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f))
                : new AnimationCurve(new Keyframe(0f, 0f));
        }

        public float pitch
        {
            get { return pitchValue; }
            set { Advance(); pitchValue = value; }
        }

        static double Now { get { return Time.unscaledTimeAsDouble; } }

        bool Running { get { return playing && !userPaused && !listenerHeld; } }

        /// <summary>Brings position up to now and ends a clip whose length has passed.</summary>
        void Advance()
        {
            double now = Now;
            if (Running && clipValue != null)
            {
                position += (now - since) * Math.Abs(pitchValue);
                double len = clipValue.length;
                if (position >= len)
                {
                    if (loop && len > 0) position %= len;
                    else { playing = false; position = 0; }
                }
            }
            since = now;
        }

        /// <summary>Playing and not paused by Pause(); a source held by AudioListener.pause still counts as playing.</summary>
        public bool isPlaying
        {
            get
            {
                Advance();
                if (playing && !userPaused && clipValue != null) return true;
                return oneShotUntil >= 0 && Now < oneShotUntil;
            }
        }

        /// <summary>The playing position in seconds.</summary>
        public float time
        {
            get { Advance(); return (float)Math.Max(0, position); }
            set
            {
                Advance();
                position = clipValue != null ? Math.Max(0, Math.Min(value, clipValue.length)) : 0;
            }
        }

        public void Play()
        {
            if (clipValue == null) return;
            since = Now;
            position = 0;
            playing = true;
            userPaused = false;
            listenerHeld = AudioListener.pause && !ignoreListenerPause;
        }

        public void PlayScheduled(double time)
        {
            Play();
            // Starting later is the same as being that far before the start now.
            position = -(Math.Max(0, time - AudioSettings.dspTime)) * Math.Abs(pitchValue);
        }

        public void PlayOneShot(AudioClip clip) { PlayOneShot(clip, 1f); }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) return;
            oneShotUntil = Math.Max(oneShotUntil, Now + clip.length / Math.Max(0.01f, Math.Abs(pitchValue)));
        }

        public void Stop()
        {
            playing = false;
            userPaused = false;
            position = 0;
            oneShotUntil = -1;
        }

        public void Pause()
        {
            Advance();
            userPaused = true;
        }

        public void UnPause()
        {
            Advance();
            userPaused = false;
        }

        internal static void ListenerPaused(bool paused)
        {
            sources.RemoveAll(s => s == null);
            foreach (var s in sources)
            {
                if (s.ignoreListenerPause) continue;
                s.Advance();
                s.listenerHeld = paused;
            }
        }

        /// <summary>Plays a clip from a new object at a point, removed once the clip is over.</summary>
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume = 1f)
        {
            if (clip == null) return;
            var go = new GameObject("One shot audio");
            go.transform.position = position;
            var s = go.AddComponent<AudioSource>();
            s.clip = clip;
            s.spatialBlend = 1f;
            s.volume = volume;
            s.Play();
            Object.Destroy(go, clip.length * (Time.timeScale < 0.01f ? 0.01f : Time.timeScale));
        }
    }
}

namespace UnityEngine.Audio
{
    /// <summary>Base of what a source can play (clips).</summary>
    public class AudioResource : Object
    {
    }

    /// <summary>A group of the game's mixer that sources send their output to.</summary>
    public class AudioMixerGroup : Object
    {
        public AudioMixerGroup(string name) { this.name = name; }
    }
}
