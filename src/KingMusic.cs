using UnityEngine;
using System.Collections;
using System.IO;
using UnityEngine.Networking;

namespace HerobrineNotRemoved;

// HIS MUSIC: two layers, kinglayer1.ogg (the calm one) and kinglayer2.ogg (the
// one for when he is on screen). Both loop, start together and are meant to be
// the same length, so they stay in step; the layer he is seen in takes over
// with an equal-power crossfade rather than a hard switch. Silent during the
// death and his court. If either layer is missing there is no music.
public class KingMusic : MonoBehaviour
{
    AudioSource watch, seen;
    bool loading, loaded, playing;
    const float Volume = 0.6f;
    float level;          // 0..1
    float mix;            // 0 = calm, 1 = the layer for when he is seen

    internal static void Ensure(GameObject host)
    {
        if (host.GetComponent<KingMusic>() == null) host.AddComponent<KingMusic>();
    }

    // a looping source, silent until mixed
    AudioSource Source()
    {
        AudioSource a = gameObject.AddComponent<AudioSource>();
        a.playOnAwake = false;
        a.loop = true;
        a.spatialBlend = 0f;   // everywhere: it is his score
        a.volume = 0f;
        return a;
    }

    IEnumerator Load()
    {
        string dir = Path.Combine(Plugin.AssetDir, "miner", "king");
        AudioClip[] got = new AudioClip[2];
        for (int i = 0; i < 2; i++)
        {
            string p = Path.Combine(dir, "kinglayer" + (i + 1) + ".ogg");
            // A missing file leaves its slot null, which stops the load below.
            if (!File.Exists(p)) continue;
            using (UnityWebRequest w = UnityWebRequestMultimedia.GetAudioClip("file://" + p, AudioType.OGGVORBIS))
            {
                yield return w.SendWebRequest();
                if (w.result == UnityWebRequest.Result.Success) got[i] = HnrClip.Named(w);
            }
        }
        if (got[0] == null || got[1] == null)
        {
            Plugin.Log.LogWarning("[king] his music is missing (kinglayer1/2.ogg)");
            yield break;
        }
        watch = Source(); seen = Source();
        watch.clip = got[0]; seen.clip = got[1];
        // Differences up to 0.05 s are allowed, so a small encoding difference does not warn.
        if (Mathf.Abs(got[0].length - got[1].length) > 0.05f)
            Plugin.Log.LogWarning("[king] his music's layers are not the same length (" +
                got[0].length.ToString("0.00") + " s, " + got[1].length.ToString("0.00") + " s): they will drift apart");
        loaded = true;
    }

    void Update()
    {
        // while he is here, outside the death and his court
        bool want = YellowKing.Current != null && !KingDeath.Active && !YellowKing.Court;
        // Loading is tried only once; if it fails, loaded stays false and there is never music.
        if (want && !loading) { loading = true; StartCoroutine(Load()); }
        if (!loaded) return;

        // both layers through the game's mixer
        if (AudioManager.instance != null && watch.outputAudioMixerGroup == null)
            watch.outputAudioMixerGroup = seen.outputAudioMixerGroup = AudioManager.instance.gameMixer;

        if (want && !playing)
        {
            // Starts 50 ms ahead on the DSP clock so both sources begin on the same sample.
            double now = AudioSettings.dspTime + 0.05;
            watch.PlayScheduled(now); seen.PlayScheduled(now);     // in step
            playing = true;
            // Starts already on the correct layer, with no fade from calm.
            mix = YellowKing.OnScreen ? 1f : 0f;
        }

        float dt = SceneClock.Delta;
        // Fades in over 1 s; fades out at 0.6 per second, about 1.7 s.
        level = Mathf.MoveTowards(level, want ? 1f : 0f, dt * (want ? 1f : Volume));
        // the crossover takes half a second, in both directions
        mix = Mathf.MoveTowards(mix, YellowKing.OnScreen ? 1f : 0f, dt * 2f);

        // both layers always: the calm one at cos(mix*pi/2), the other at
        // sin(mix*pi/2) - equal power
        watch.volume = Volume * level * Mathf.Cos(mix * Mathf.PI / 2f);
        seen.volume  = Volume * level * Mathf.Sin(mix * Mathf.PI / 2f);
        // Stops the sources only after fully silent, so the next visit restarts them in step.
        if (playing && level <= 0f) { watch.Stop(); seen.Stop(); playing = false; }
    }
}
