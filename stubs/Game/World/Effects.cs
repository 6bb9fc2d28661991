// Stand-in for the host game's effects and sound: FXManager (the screen look: FX zones queued each frame by
// priority, the winning zone's FXData is the frame's look; decals), CL_Lamp (a light the FX manager keeps a list
// of), AudioManager (one-shot sounds on a fresh AudioSource, the mixer groups), FX_Glass. Nothing is drawn or heard.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Audio;

/// <summary>A queue handing back its items highest priority first.</summary>
public class FXPriorityQueue<T>
{
    readonly List<(T item, int priority)> items = new List<(T, int)>();

    public int Count => items.Count;

    public void Enqueue(T item, int priority)
    {
        int i = items.FindIndex(x => x.priority < priority);
        items.Insert(i < 0 ? items.Count : i, (item, priority));
    }

    public T Dequeue()
    {
        T first = items[0].item;
        items.RemoveAt(0);
        return first;
    }

    public void Clear() => items.Clear();
}

public class FXManager : MonoBehaviour
{
    /// <summary>A screen look: what parts it sets, and their values.</summary>
    [Serializable]
    public class FXData
    {
        public bool affectGeneral = true;
        public bool affectLighting = true;
        public bool affectHSV = true;
        public bool affectNoise = true;
        public bool affectScreenWarp = true;
        public bool affectDust = true;
        public bool affectFog = true;
        public bool affectColor = true;
        public Vector3 hsv = new Vector3(0f, 1f, 1f);
        public Color fog = new Color(0.2f, 0.2f, 0.22f, 1f);
        public Color fogTop = new Color(0.3f, 0.3f, 0.33f, 1f);
        public float fogMultiplier = 0.02f;
        public float fogDitherAmount = 0.1f;
        public int fogDitherLevels = 16;
        public float fogTwoToneDist = 1f;
        public float fogTwoToneBlend;
        public Color minCol = Color.black;
        public float offset;
        public Color worldTint = Color.white;
        public float gamma;
        public float invert;
    }

    /// <summary>A look asked for this frame, how much of it, and how it ranks.</summary>
    public class FXZoneStore
    {
        public FXData data;
        public float blend = 1f;
        public int priority;
    }

    public enum DecalPriority { Small, MEDIUM, Large }

    /// <summary>A decal placed in the world.</summary>
    public class DecalHandle
    {
        public DecalPriority priority;
        public DecalShared shared;
        public Vector3 position;
        public Vector3 normal;
        public Vector3 up;
        public Transform parent;
    }

    /// <summary>A decal's look (its texture), shared by the decals made from it.</summary>
    public class DecalShared
    {
        public Texture texture;
    }

    public static FXManager fxMan;
    public static FXData fxData;
    public static FXPriorityQueue<FXZoneStore> fxZones = new FXPriorityQueue<FXZoneStore>();
    public static readonly List<DecalHandle> decals = new List<DecalHandle>();

    public FXData defaultLook = new FXData();
    List<CL_Lamp> lights = new List<CL_Lamp>();
    float corruptionHeightOverride = float.NaN;

    void Awake()
    {
        fxMan = this;
        fxData = defaultLook;
    }

    void OnDestroy()
    {
        if (fxMan == this) fxMan = null;
    }

    void LateUpdate()
    {
        FXRender();
    }

    /// <summary>Takes this frame's zones: the highest priority one sets the look, else the default look.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void FXRender()
    {
        FXData look = defaultLook;
        if (fxZones.Count > 0)
        {
            FXZoneStore top = fxZones.Dequeue();
            if (top?.data != null && top.blend > 0f) look = top.data;
        }
        fxZones.Clear();
        fxData = look;
        lights.RemoveAll(l => l == null);
        corruptionHeightOverride = float.NaN;
    }

    public void AddLamp(CL_Lamp lamp)
    {
        if (lamp != null && !lights.Contains(lamp)) lights.Add(lamp);
    }

    public void RemoveLamp(CL_Lamp lamp) => lights.Remove(lamp);

    /// <summary>Puts a lamp first in the list, so it is among the lights shown.</summary>
    public void PrioritizeLamp(CL_Lamp lamp)
    {
        lights.Remove(lamp);
        lights.Insert(0, lamp);
    }

    public void OverrideCorruptionHeightFrame(float height)
    {
        corruptionHeightOverride = height;
    }

    public static DecalHandle DecalCreate(DecalPriority priority)
    {
        var d = new DecalHandle { priority = priority };
        decals.Add(d);
        return d;
    }

    public static DecalShared DecalSharedData(Texture texture) => new DecalShared { texture = texture };

    public static void DecalSharedApply(DecalHandle decal, DecalShared shared)
    {
        if (decal != null) decal.shared = shared;
    }

    public static void DecalPointingFrom(DecalHandle decal, Vector3 position, Vector3 normal, Vector3 up, Transform parent)
    {
        if (decal == null) return;
        decal.position = position;
        decal.normal = normal;
        decal.up = up;
        decal.parent = parent;
    }
}

public class CL_Lamp : MonoBehaviour
{
    public enum Animations { None, Flicker, Wobble1, Glow, Torch, ShakeProgressive }

    public bool lampActive = true;
    public Color color = Color.white;
    public Color startColor = Color.white;
    public float intensity = 1f;
    public float range = 5f;
    public float curRange = 5f;
    public float bypassLightmap;
    public float emissiveMult = 1f;
    public Animations anim;
    public float animSpeed = 1f;
    public float animAmplitude = 1f;
    public float flickerLerpSpeed = 4f;
    public bool prioritizeOnEnable;

    void OnEnable()
    {
        if (FXManager.fxMan == null) return;
        FXManager.fxMan.AddLamp(this);
        if (prioritizeOnEnable) MoveToFrontOfQueue();
    }

    void OnDisable()
    {
        if (FXManager.fxMan != null) FXManager.fxMan.RemoveLamp(this);
    }

    public void MoveToFrontOfQueue()
    {
        if (FXManager.fxMan != null) FXManager.fxMan.PrioritizeLamp(this);
    }
}

public class AudioManager : MonoBehaviour
{
    public static AudioManager instance;

    public AudioMixerGroup gameMixer;
    public AudioMixerGroup soundtrackMixer;
    public AudioMixerGroup UIMixer;
    public float gameVolume = 1f;

    void Awake()
    {
        instance = this;
    }

    /// <summary>Plays a clip once at a point: a new object with an AudioSource, removed when the clip ends.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static AudioSource PlaySound(AudioClip clip, Vector3 position, float volume = 1f, float pitch = 1f, float spatialBlend = 1f,
        bool ignorePause = false, float minDistance = 1f, AudioMixerGroup mixerGroup = null, string tag = "")
    {
        if (clip == null) return null;
        var go = new GameObject("OneShot_" + clip.name);
        go.transform.position = position;
        AudioSource src = go.AddComponent<AudioSource>();
        src.clip = clip;
        src.volume = volume;
        src.pitch = pitch;
        src.spatialBlend = spatialBlend;
        src.ignoreListenerPause = ignorePause;
        src.minDistance = minDistance;
        src.outputAudioMixerGroup = mixerGroup != null ? mixerGroup : (instance != null ? instance.gameMixer : null);
        src.Play();
        Destroy(go, clip.length / Mathf.Max(0.1f, Mathf.Abs(pitch)) + 0.1f);
        return src;
    }

    public static void ResetGameAudioVolume()
    {
        if (instance != null) instance.gameVolume = 1f;
        AudioListener.volume = 1f;
    }
}

/// <summary>A pane of glass that breaks when hit.</summary>
public class FX_Glass : MonoBehaviour
{
}
