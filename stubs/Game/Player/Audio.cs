// Stand-in for the host game's sound sets: UT_AudioClipHandler (named groups of named sets of clips, played on an
// AudioSource) and AudioClipHandlerOverride (clips that take the place of a handler's own set, first override
// first). Plain: a set picks one of its clips (an override's when one names it) and plays it on its source.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class UT_AudioClipHandler : MonoBehaviour
{
    [Serializable]
    public class AudioSet
    {
        public string name = "";
        public List<AudioClip> clips = new List<AudioClip>();
        public float minVolume = 1f;
        public float maxVolume = 1f;
        public float minPitch = 1f;
        public float maxPitch = 1f;
        public AudioSource aud;
        [NonSerialized] UT_AudioClipHandler handler;
        [NonSerialized] string groupName = "";

        public void Attach(UT_AudioClipHandler owner, string group)
        {
            handler = owner;
            groupName = group ?? "";
        }

        /// <summary>The clips to pick from: the first override that names this set, else the set's own.</summary>
        public List<AudioClip> GetClips()
        {
            if (handler != null && handler.overrides != null)
                foreach (AudioClipHandlerOverride o in handler.overrides)
                {
                    if (o == null || o.setOverrides == null) continue;
                    foreach (AudioClipHandlerOverride.AudioSetOverride s in o.setOverrides)
                        if (s != null && s.groupName == groupName && s.setName == name && s.clips != null && s.clips.Count > 0) return s.clips;
                }
            return clips;
        }

        /// <summary>Plays one of the set's clips at the volume, on the given source or the set's own.</summary>
        public void Play(float volume, AudioSource source = null)
        {
            List<AudioClip> from = GetClips();
            if (from == null || from.Count == 0) return;
            if (source != null) aud = source;
            PlaySound(volume, from[UnityEngine.Random.Range(0, from.Count)]);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void PlaySound(float volume, AudioClip clip)
        {
            AudioSource src = aud != null ? aud : (handler != null ? handler.source : null);
            if (src == null || clip == null) return;
            src.pitch = UnityEngine.Random.Range(minPitch, maxPitch);
            src.PlayOneShot(clip, volume * UnityEngine.Random.Range(minVolume, maxVolume));
        }
    }

    [Serializable]
    public class AudioGroup
    {
        public string name = "";
        public List<AudioSet> audioSets = new List<AudioSet>();

        public AudioSet GetSet(ReadOnlySpan<char> setName)
        {
            foreach (AudioSet s in audioSets)
                if (s != null && setName.SequenceEqual(s.name.AsSpan())) return s;
            return null;
        }
    }

    public List<AudioGroup> groups = new List<AudioGroup>();
    public List<AudioClipHandlerOverride> overrides = new List<AudioClipHandlerOverride>();
    public AudioSource source;

    public virtual void Awake()
    {
        if (source == null) source = GetComponent<AudioSource>();
        foreach (AudioGroup g in groups)
            if (g != null)
                foreach (AudioSet s in g.audioSets)
                    if (s != null) s.Attach(this, g.name);
    }

    /// <summary>Plays the set named "group:set".</summary>
    public void PlaySound(string id, float volume = 1f)
    {
        if (string.IsNullOrEmpty(id)) return;
        int colon = id.IndexOf(':');
        AudioGroup g = colon >= 0 ? GetGroup(id.AsSpan(0, colon)) : null;
        AudioSet s = g != null ? g.GetSet(id.AsSpan(colon + 1)) : null;
        if (s == null) return;
        s.Play(volume);
    }

    public AudioGroup GetGroup(ReadOnlySpan<char> groupName)
    {
        foreach (AudioGroup g in groups)
        {
            if (g == null || !groupName.SequenceEqual(g.name.AsSpan())) continue;
            foreach (AudioSet s in g.audioSets)
                if (s != null) s.Attach(this, g.name);
            return g;
        }
        return null;
    }
}

/// <summary>Clips that take the place of some of a handler's sets (a voice over the player's own).</summary>
public class AudioClipHandlerOverride : ScriptableObject
{
    [Serializable]
    public class AudioSetOverride
    {
        public string groupName = "";
        public string setName = "";
        public List<AudioClip> clips = new List<AudioClip>();
    }

    public List<AudioSetOverride> setOverrides = new List<AudioSetOverride>();
}
