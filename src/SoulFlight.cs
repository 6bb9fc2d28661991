/*
 * Animates n souls rising from a world point and flying to the mana vial on screen, adding one
 * mana as each soul arrives. Spawn makes a GameObject carrying this component. Begin builds one
 * sprite child per soul, shaped by the count, and fires particles and sounds. Update moves each
 * soul through a rise phase, then a flight toward a point just in front of the camera at the
 * vial's screen position. If the camera or player is gone or a dungeon is active, the mana still
 * owed is credited at once. Once every soul is done, the object destroys itself.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HerobrineNotRemoved;

public class SoulFlight : MonoBehaviour
{
    /// <summary>
    /// flyFrom is captured once, when flying first turns true; done means the soul has arrived and
    /// paid its mana.
    /// </summary>
    private sealed class Soul
    {
        public SpriteRenderer sr;
        public float delay, riseFor, flyFor, angle, height, radius, size;
        public Vector3 flyFrom;
        public bool flying, done;
    }

    /// <summary>
    /// Shared by every flight, made once.
    /// </summary>
    private static Material mat;
    private Vector3 at;
    /// <summary>
    /// moteAt is shared by the whole flock, so the trail emits at most one mote per 0.03 s however
    /// many souls fly.
    /// </summary>
    private float born, moteAt;
    /// <summary>
    /// count - arrived is the mana still owed.
    /// </summary>
    private int count, arrived;
    private readonly List<Soul> souls = new List<Soul>();
    private static AudioSource voice;

    internal static void Spawn(int n, Vector3 from)
    {
        ArchieWrite.Art();
        // With no soul frames, all the mana is paid at once.
        if (ArchieWrite.Souls.Length == 0)
        {
            ArchieMana.Set(ArchieMana.Value + n);    // nothing to show, but nothing lost
            return;
        }
        var go = new GameObject("HNR_Souls");
        go.AddComponent<SoulFlight>().Begin(n, from);
    }

    private void Begin(int n, Vector3 from)
    {
        at = from;
        born = Time.time;
        count = n;
        if (mat == null) mat = new Material(Shader.Find("Sprites/Default"));
        // Three tiers. One soul rises straight to 0.55 with a wobble. Two to nine form a 0.35 ring
        // staggered 0.09 s apart. Ten or more form a 0.55 ring, each soul 0.08 higher and
        // staggered 0.06 s; with n=12 the last starts at 0.66 s and tops out at 2.38.
        bool big = n >= 10;
        bool small = n > 1;
        // Scales only the particle velocities.
        float scale = 1.25f;
        for (int i = 0; i < n; i++)
        {
            var go = new GameObject("Soul");
            go.transform.SetParent(transform, false);
            // Angles spread evenly round the circle, plus up to 0.4 rad of jitter.
            var soul = new Soul
            {
                sr = go.AddComponent<SpriteRenderer>(),
                angle = i * Mathf.PI * 2 / n + Random.value * 0.4f,
                radius = big ? 0.55f : small ? 0.35f : 0f,
                height = big ? 1.5f + 0.08f * i : small ? 0.8f : 0.55f,
                riseFor = big ? 1.25f : small ? 0.85f : 0.55f,
                flyFor = Random.Range(0.4f, 0.55f),
                delay = small ? i * (big ? 0.06f : 0.09f) : 0f,
                size = (big ? 0.34f : 0.26f) * Random.Range(0.9f, 1.1f),
            };
            soul.sr.sharedMaterial = mat;
            soul.sr.sprite = ArchieWrite.Souls[0];
            // Hidden until its delay has passed.
            soul.sr.enabled = false;
            souls.Add(soul);
        }
        if (small && ArchieWrite.Sculk.Length > 0)
            for (int k = 0; k < (big ? 3 : 1); k++)
                MCParticles.Sprite(ArchieWrite.Sculk, at + Random.insideUnitSphere * 0.2f,
                    Vector3.up * (0.02f * scale), 0f, 0.95f, 22, big ? 0.45f : 0.3f, Color.white);
        // A ring of 24 motes bursting outward in the horizontal plane.
        if (big && ArchieWrite.Motes.Length > 0)
            for (int k = 0; k < 24; k++)
            {
                float t = k * Mathf.PI * 2 / 24;
                Vector3 dir = new Vector3(Mathf.Cos(t), 0, Mathf.Sin(t));
                MCParticles.Sprite(ArchieWrite.Motes, at + dir * 0.2f, dir * (0.09f * scale) + Vector3.up * (0.01f * scale),
                    0f, 0.86f, Random.Range(14, 20), 0.07f, Color.white);
            }
        if (big) ArchieWrite.PlayAside(ArchieWrite.SndWhisper, 0.55f, Random.Range(0.9f, 1.1f));
        if (small) Hear(ArchieWrite.SndSouls, big ? 0.6f : 0.4f, big ? 0.8f : 1.05f);
        else Hear(ArchieWrite.SndSoul, 0.25f, Random.Range(1.3f, 1.5f));
    }

    /// <summary>
    /// Uses one shared source, so rapid arrival chimes replace each other instead of stacking.
    /// </summary>
    private static void Hear(AudioClip[] set, float volume, float pitch)
    {
        if (set == null || set.Length == 0) return;
        if (voice == null)
        {
            var go = new GameObject("HNR_SoulVoice");
            DontDestroyOnLoad(go);
            voice = go.AddComponent<AudioSource>();
            voice.playOnAwake = false;
            voice.spatialBlend = 0f;    // Archie's own confirmation, not a place in the world
        }
        if (voice.outputAudioMixerGroup == null && AudioManager.instance != null)
            voice.outputAudioMixerGroup = AudioManager.instance.gameMixer;
        voice.Stop();
        voice.clip = set[Random.Range(0, set.Length)];
        voice.volume = volume;
        voice.pitch = pitch;
        voice.Play();
    }

    private static Vector3 Target(Camera cam)
    {
        var r = ArchieMana.VialScreen;
        // An x of zero or less falls back to 4% from the left edge at mid height; z 0.6 puts the
        // target 0.6 units in front of the camera.
        if (r.x <= 0f) r = new Vector2(Screen.width * 0.04f, Screen.height * 0.5f);
        return cam.ScreenToWorldPoint(new Vector3(r.x, r.y, 0.6f));
    }

    private void Update()
    {
        var cam = Camera.main;
        var pl = ENT_Player.playerObject;
        // Credits the unpaid mana before leaving, so nothing is lost.
        if (cam == null || pl == null || Dungeon.Active)
        {
            if (count - arrived > 0) ArchieMana.Set(ArchieMana.Value + (count - arrived));
            Destroy(gameObject);
            return;
        }
        float t = Time.time;
        float life = t - born;
        Vector3 to = Target(cam);
        Quaternion face = cam.transform.rotation;   // toward the eyes, so none are seen edge-on
        var frames = ArchieWrite.Souls;
        bool all = true;
        foreach (var soul in souls)
        {
            if (soul.done) continue;
            all = false;
            float l = life - soul.delay;
            if (l < 0) continue;
            if (!soul.sr.enabled) soul.sr.enabled = true;
            soul.sr.transform.rotation = face;
            if (l < soul.riseFor)
            {
                float u = l / soul.riseFor;
                // An ease-out: u=0.5 gives 0.75 of the height.
                float h = 1 - (1 - u) * (1 - u);
                // The wide ring turns 7 rad over the rise, the others 4.5.
                float ang = soul.angle + u * (soul.radius > 0.5f ? 7f : 4.5f);
                // The radius opens fully by u=2/3.
                float r = soul.radius * Mathf.Sin(Mathf.Min(1f, u * 1.5f) * Mathf.PI / 2);
                // Only the single soul, with radius 0, gets a sideways wobble.
                soul.sr.transform.position = at + new Vector3(
                    Mathf.Cos(ang) * r + (soul.radius == 0 ? Mathf.Sin(u * 9f) * 0.05f : 0f),
                    h * soul.height,
                    Mathf.Sin(ang) * r);
                // The rise shows frames 0 to 5, clamped to the last frame if there are fewer.
                soul.sr.sprite = frames[Mathf.Min(frames.Length - 1, (int)(u * 6))];
                soul.sr.transform.localScale = Vector3.one * (soul.size * Mathf.Lerp(0.5f, 1f, Mathf.Min(1f, u * 3f)));
            }
            else
            {
                if (!soul.flying) { soul.flying = true; soul.flyFrom = soul.sr.transform.position; }
                float f = (l - soul.riseFor) / soul.flyFor;
                if (f >= 1f)
                {
                    soul.done = true;
                    soul.sr.enabled = false;
                    arrived++;
                    ArchieMana.Set(ArchieMana.Value + 1);
                    // The chime climbs as souls land: with count 4, arrivals 1 to 4 play at 1.225,
                    // 1.35, 1.475 and 1.6.
                    if (count > 1) Hear(ArchieWrite.SndSoul, 0.18f, 1.1f + 0.5f * arrived / count);
                    continue;
                }
                // A smoothstep, squared: f=0.5 gives 0.5, then 0.25.
                float ease = f * f * (3f - 2f * f);
                ease *= ease;   // hesitant at first, then gone
                // Adds an arc peaking 0.4 above the straight path at mid flight.
                var at3 = Vector3.Lerp(soul.flyFrom, to, ease)
                        + Vector3.up * (Mathf.Sin(f * Mathf.PI) * 0.4f);
                soul.sr.transform.position = at3;
                soul.sr.transform.localScale = Vector3.one * (soul.size * Mathf.Lerp(1f, 0.15f, ease));
                // The flight shows frames from index 6 up; with 10 frames, f=0.5 gives 8, and with
                // six or fewer it clamps to the last.
                soul.sr.sprite = frames[Mathf.Min(frames.Length - 1, 6 + (int)(f * (frames.Length - 6)))];
                if (t >= moteAt && ArchieWrite.Motes.Length > 0)
                {
                    moteAt = t + 0.03f;
                    MCParticles.Sprite(ArchieWrite.Motes, at3, Vector3.zero, 0f, 1f, 8, 0.04f, Color.white);
                }
            }
        }
        // all stays true only when every soul is done.
        if (all) Destroy(gameObject);
    }
}
