using UnityEngine;

namespace HerobrineNotRemoved;

// A sound with a set lifetime: its source fades out over the last 0.2 s and
// the object is destroyed when the time is up.
public class ShortSound : MonoBehaviour
{
    AudioSource src;
    float start, life, vol;
    internal void Set(AudioSource a, float seconds)
    {
        src = a; vol = a.volume; start = SceneClock.Now;
        // At least 50 ms, so zero or negative lengths still end.
        life = Mathf.Max(0.05f, seconds);
    }
    void Update()
    {
        if (src == null) return;   // not set, or the source is gone
        float e = SceneClock.Now - start;
        // Full volume until 0.2 s remain, then linear to zero; at 0.1 s left the volume is halved.
        src.volume = vol * Mathf.Clamp01((life - e) / 0.2f);
        if (e >= life) Destroy(gameObject);
    }
}
