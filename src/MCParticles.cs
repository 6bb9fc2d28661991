/*
 * Spawns and animates cheap sprite particles of five motion kinds. Each spawner calls Take, which
 * pulls a recycled record and renderer (creating the host object on first use), resets the shared
 * fields and adds the particle to the live list; the spawner then sets the fields its kind reads.
 * The host's Update advances every live particle each frame, in fixed ticks for Sprite and by
 * elapsed seconds for the other kinds. It also releases expired particles to the pools and turns
 * them all to face the camera.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace HerobrineNotRemoved;

// Cheap sprite stand-ins for the game's particles. Pooled so a busy scene does not
// churn garbage, and parented to its own GameObject (set to never destroy on load and
// cleared on a scene change).
public class MCParticles : MonoBehaviour
{
    /// <summary>
    /// Take refuses spawns once this many are live, and those spawns are silently dropped.
    /// </summary>
    internal const int Max = 700;
    /// <summary>
    /// Sprite particles step in whole ticks of this length, 20 per second; the other kinds turn
    /// tick counts into seconds with it.
    /// </summary>
    private const float Tick = 1f / 20f;

    /// <summary>
    /// One particle's state; which fields matter depends on its kind, and Enchant keeps its dip
    /// scale in gravity.
    /// </summary>
    private sealed class P
    {
        public Kind kind;
        public SpriteRenderer sr;
        public Vector3 pos, prev, vel, start, offset, end;
        public float gravity, friction, clock, size;
        /// <summary>
        /// Sprite counts ticks against lifeTicks, while the other kinds use age and life in
        /// seconds.
        /// </summary>
        public float age, life;
        public int ticks, lifeTicks;
        public Sprite[] frames;
    }

    private enum Kind { Sprite, Portal, Soul, Enchant, Swirl }

    private static readonly List<P> live = new();
    private static readonly Stack<P> spare = new();
    private static readonly Stack<SpriteRenderer> pool = new();
    private static readonly Dictionary<Texture2D, Sprite[]> pieces = new();
    private static readonly Dictionary<Sprite, Mesh> depthMeshes = new();
    private static readonly Dictionary<Sprite, Sprite[]> single = new();
    private static MCParticles inst;
    private static Material mat;

    private static bool Ensure()
    {
        if (inst != null) return true;
        GameObject go = new GameObject("MCParticles");
        DontDestroyOnLoad(go);
        inst = go.AddComponent<MCParticles>();
        SceneManager.activeSceneChanged += (_, _) => Clear();
        return true;
    }

    private static P Take(Kind kind, Vector3 at, Sprite first, Color colour)
    {
        // Callers must handle the null returned at the cap.
        if (live.Count >= Max || !Ensure()) return null;
        // A reused record keeps its old kind's gravity, friction, life, size and end, so each
        // spawner sets every such field its kind reads.
        P p = spare.Count > 0 ? spare.Pop() : new P();
        p.kind = kind;
        p.pos = p.prev = p.start = at;
        p.vel = p.offset = Vector3.zero;
        p.clock = p.age = 0f;
        p.ticks = 0;
        SpriteRenderer sr = null;
        while (pool.Count > 0 && sr == null) sr = pool.Pop();
        if (sr == null)
        {
            GameObject go = new GameObject("MCParticle");
            go.transform.SetParent(inst.transform, false);
            sr = go.AddComponent<SpriteRenderer>();
            if (mat == null) mat = new Material(Shader.Find("Sprites/Default"));
            sr.sharedMaterial = mat;
        }
        else sr.gameObject.SetActive(true);
        sr.sprite = first;
        sr.color = colour;
        sr.transform.position = at;
        p.sr = sr;
        live.Add(p);
        return p;
    }

    // A flat mesh covering a sprite's opaque pixels, one quad per horizontal run,
    // placed around the sprite's pivot. Cached per sprite, failures included.
    internal static Mesh DepthMesh(Sprite s)
    {
        if (s == null) return null;
        if (depthMeshes.TryGetValue(s, out Mesh mesh)) return mesh;
        try
        {
            Rect r = s.textureRect;
            int sw = Mathf.RoundToInt(r.width), sh = Mathf.RoundToInt(r.height);
            // An unreadable texture throws here, and the catch turns that into a cached null.
            Color32[] p = s.texture.GetPixels32();
            int tw = s.texture.width;
            int x0 = Mathf.RoundToInt(r.x), y0 = Mathf.RoundToInt(r.y);
            float ppu = s.pixelsPerUnit;
            Vector2 piv = s.pivot;

            List<Vector3> verts = new List<Vector3>();
            List<int> tris = new List<int>();
            for (int y = 0; y < sh; y++)
            {
                int x = 0;
                while (x < sw)
                {
                    // Alpha under 128 counts as empty: a row with alphas 0, 255, 255, 0, 255 gives
                    // runs 1 to 3 and 4 to 5, which makes two quads.
                    if (p[(y0 + y) * tw + x0 + x].a < 128) { x++; continue; }
                    int from = x;
                    while (x < sw && p[(y0 + y) * tw + x0 + x].a >= 128) x++;
                    int i = verts.Count;
                    // Edges are measured from the pivot in units: with pivot (8, 8) at 16 pixels
                    // per unit, a run from 2 to 5 on row 0 gives left -0.375, right -0.1875,
                    // bottom -0.5 and top -0.4375.
                    float l = (from - piv.x) / ppu, rt = (x - piv.x) / ppu;
                    float b = (y - piv.y) / ppu, t = (y + 1 - piv.y) / ppu;
                    verts.Add(new Vector3(l, b, 0));
                    verts.Add(new Vector3(rt, b, 0));
                    verts.Add(new Vector3(rt, t, 0));
                    verts.Add(new Vector3(l, t, 0));
                    tris.AddRange(new[] { i, i + 2, i + 1, i, i + 3, i + 2 });
                }
            }
            mesh = new Mesh { name = "MC_ParticleDepth_" + s.name };
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("[particles] no depth for " + s.name + ": " + e.Message);
            mesh = null;
        }
        // Stored even when null, so a failed sprite is not read again.
        depthMeshes[s] = mesh;
        return mesh;
    }

    // Moves in game ticks: gravity pulls it down each tick and friction damps its
    // velocity, stepping through its frames over its life.
    internal static void Sprite(Sprite[] frames, Vector3 at, Vector3 velocity,
        float gravity, float friction, int lifeTicks, float sizeBlocks, Color colour)
    {
        if (frames == null || frames.Length == 0 || frames[0] == null) return;
        P p = Take(Kind.Sprite, at, frames[0], colour);
        if (p == null) return;
        p.frames = frames;
        p.vel = velocity;
        p.gravity = gravity;
        p.friction = friction;
        // At least one tick, which keeps Update's frame index from dividing by zero.
        p.lifeTicks = Mathf.Max(1, lifeTicks);
        p.size = sizeBlocks * 2f * 1.25f;
        p.sr.transform.localScale = Vector3.one * p.size;
    }

    // A portal particle in a randomly dimmed copy of the tint, drawn in from its
    // offset toward the spot over 40 to 49 ticks.
    internal static void Portal(Sprite sprite, Vector3 at, Vector3 offset, Color? tint = null)
    {
        float l = (Random.value * 0.6f + 0.4f);
        Color t = tint ?? new Color(0.9f, 0.3f, 1f);
        P p = Take(Kind.Portal, at, sprite, new Color(l * t.r, l * t.g, l * t.b));
        if (p == null) return;
        p.offset = offset;
        p.life = (Mathf.Floor(Random.value * 10f) + 40f) * Tick;
        p.size = 0.1f * (Random.value * 0.2f + 0.5f) * 2f * 1.25f;
        // Placed at once, so the first frame shows start plus offset plus 1.25 up at zero scale,
        // not the bare spawn point.
        PlacePortal(p);
    }

    // Spirals from one point to another: it winds by turn radians around the end,
    // its distance closing toward endR and its height sinking to the end's, shrinking
    // as it goes and stepping through its frames.
    internal static void Swirl(Sprite[] frames, Vector3 from, Vector3 to, float turn, float endR,
        float seconds, float sizeBlocks, Color colour)
    {
        if (frames == null || frames.Length == 0 || frames[0] == null) return;
        P p = Take(Kind.Swirl, from, frames[0], colour);
        if (p == null) return;
        p.frames = frames;
        p.end = to;
        // turn, the swing around the end; endR, how far out it ends; and a phase for
        // its wobble.
        p.offset = new Vector3(turn, endR, Random.value * 6.28f);
        // At least one tick, so PlaceSwirl never divides by zero.
        p.life = Mathf.Max(Tick, seconds);
        p.size = sizeBlocks * 2f * 1.25f;
        PlaceSwirl(p);
    }

    private static void PlaceSwirl(P p)
    {
        float t = Mathf.Clamp01(p.age / p.life);
        Vector3 rel = p.start - p.end;
        float startD = new Vector2(rel.x, rel.z).magnitude;
        // Atan2 of x over z matches the sine and cosine placement below, so at t = 0 the particle
        // sits at its start apart from the wobble.
        float baseYaw = Mathf.Atan2(rel.x, rel.z);
        // Eases out: grow is about 0.78 at t = 0.5, so most of the distance closes early.
        float grow = 1f - Mathf.Pow(1f - t, 2.2f);
        float winding = t * t * (3f - 2f * t);
        // The height sinks slowly at first and faster toward the end.
        float sink = Mathf.Pow(t, 1.7f);
        float dist = Mathf.Lerp(startD, p.offset.y, grow)
            + Mathf.Sin(t * 9f + p.offset.z) * 0.12f * (1f - t);
        float a = baseYaw + p.offset.x * winding;
        float height = rel.y * (1f - sink);
        p.sr.transform.position = p.end
            + new Vector3(Mathf.Sin(a) * dist, height, Mathf.Cos(a) * dist);
        p.sr.transform.localScale = Vector3.one * (p.size * Mathf.Lerp(1f, 0.45f, t));
        // The index is clamped because at t = 1 it equals the frame count.
        if (p.frames.Length > 1)
            p.sr.sprite = p.frames[Mathf.Clamp((int)(t * p.frames.Length), 0, p.frames.Length - 1)];
    }

    private static void PlacePortal(P p)
    {
        float t = p.age / p.life;
        // The value 1 + t − 2t² is 1 at t = 0, 1.125 at t = 0.25, 1 at t = 0.5 and 0 at the end,
        // so the particle swings slightly outward before being pulled onto its spot.
        float dist = 1f - (-t + t * t * 2f);
        p.sr.transform.position = p.start + p.offset * dist
            + Vector3.up * ((1f - t) * 1.25f);
        // grows from nothing to its full size as (1 - t) squared falls away
        float shrink = (1f - t) * (1f - t);
        p.sr.transform.localScale = Vector3.one * (p.size * (1f - shrink));
    }

    // Moves an enchant glyph to at + offset * (1 - age) - dip, with
    // dip = pow(age/lifetime, 4) * 1.2, scaled by the dip argument.
    internal static void Enchant(Sprite sprite, Vector3 at, Vector3 offset, float dip = 0.35f)
    {
        float l = (Random.value * 0.6f + 0.4f);
        // Starts at at + offset, which is where PlaceEnchant puts it at age zero.
        P p = Take(Kind.Enchant, at + offset, sprite, new Color(l * 0.9f, l * 0.9f, l));
        if (p == null) return;
        p.start = at;
        p.offset = offset;
        p.gravity = dip;
        p.life = (Mathf.Floor(Random.value * 10f) + 30f) * Tick;
        p.size = 0.1f * (Random.value * 0.5f + 0.2f) * 2f * 1.25f;
        p.sr.transform.localScale = Vector3.one * p.size;
    }

    private static void PlaceEnchant(P p)
    {
        float t = p.age / p.life;
        // This is 0.0625 at half life, so the dip comes late; with the default 0.35 the final drop
        // is 1.2 × 0.35 × 1.25 = 0.525.
        float dip = t * t * t * t;
        p.sr.transform.position = p.start + p.offset * (1f - t) - Vector3.up * (dip * 1.2f * p.gravity * 1.25f);
    }

    // A soul: rises and drifts, slowing as it goes, stepping through its frames.
    internal static void Soul(Sprite[] frames, Vector3 at)
    {
        if (frames == null || frames.Length == 0 || frames[0] == null) return;
        P p = Take(Kind.Soul, at, frames[0], Color.white);
        if (p == null) return;
        p.frames = frames;
        // This gives 12 ticks (0.6 s) when the roll is 1, up to 44 ticks (2.2 s) when it is 0.
        p.life = (8f / (Random.value * 0.8f + 0.2f) + 4f) * Tick;
        p.vel = new Vector3(Random.Range(-0.3f, 0.3f), Random.Range(0.4f, 1f),
            Random.Range(-0.3f, 0.3f));
        p.size = 0.1f * (Random.value * 0.5f + 0.5f) * 2f * 1.5f * 1.25f;
        p.sr.transform.localScale = Vector3.one * p.size;
    }

    // A random quarter-size patch of a texture, from sixteen cut once per texture.
    internal static Sprite Piece(Texture2D t)
    {
        if (t == null) return null;
        if (!pieces.TryGetValue(t, out Sprite[] laid))
        {
            laid = new Sprite[16];
            int w = Mathf.Max(1, t.width / 4), h = Mathf.Max(1, t.height / 4);
            for (int i = 0; i < laid.Length; i++)
            {
                // The origin keeps the patch inside the texture, and Max keeps the range non-empty
                // when the patch spans a whole side.
                int x = Random.Range(0, Mathf.Max(1, t.width - w));
                int y = Random.Range(0, Mathf.Max(1, t.height - h));
                // Pixels per unit equal the patch width, so each piece is one unit wide.
                laid[i] = UnityEngine.Sprite.Create(t, new Rect(x, y, w, h), new Vector2(0.5f, 0.5f), w);
            }
            pieces[t] = laid;
        }
        return laid[Random.Range(0, laid.Length)];
    }

    /// <summary>
    /// Cached, so a single sprite passed as frames allocates its array only once.
    /// </summary>
    internal static Sprite[] One(Sprite s)
    {
        if (s == null) return null;
        if (!single.TryGetValue(s, out Sprite[] one)) single[s] = one = new[] { s };
        return one;
    }

    /// <summary>
    /// The last entry moves into slot i; in Update's backward loop that entry was already processed
    /// this frame, so nothing is skipped or stepped twice.
    /// </summary>
    private static void Release(int i)
    {
        P p = live[i];
        live[i] = live[live.Count - 1];
        live.RemoveAt(live.Count - 1);
        // A destroyed renderer compares equal to null and is dropped rather than pooled.
        if (p.sr != null)
        {
            p.sr.gameObject.SetActive(false);
            pool.Push(p.sr);
        }
        p.sr = null;
        p.frames = null;
        spare.Push(p);
    }

    private static void Clear()
    {
        for (int i = live.Count - 1; i >= 0; i--) Release(i);
    }

    private void Update()
    {
        if (live.Count == 0 || RhoScene.Frozen) return;
        float dt = Time.deltaTime;
        Camera cam = Camera.main;
        // Every particle faces the way the camera does.
        Quaternion face = cam != null ? cam.transform.rotation : Quaternion.identity;
        for (int i = live.Count - 1; i >= 0; i--)
        {
            P p = live[i];
            if (p.sr == null) { Release(i); continue; }
            Transform tr = p.sr.transform;
            switch (p.kind)
            {
                case Kind.Sprite:
                    p.clock += dt;
                    bool spent = false;
                    // At most four ticks run per frame and the rest of the clock carries over, so
                    // a 0.3 s frame runs four ticks and leaves 0.1 s.
                    for (int g = 0; p.clock >= Tick && g < 4; g++)
                    {
                        p.clock -= Tick;
                        p.prev = p.pos;
                        // Checked before moving, so a particle with lifeTicks 1 ends on its first
                        // tick without moving.
                        if (++p.ticks >= p.lifeTicks) { spent = true; break; }
                        p.vel.y -= 0.04f * p.gravity * 1.25f;
                        p.pos += p.vel;
                        p.vel *= p.friction;
                    }
                    if (spent) { Release(i); continue; }
                    // Blends the last two tick positions by the fraction of a tick elapsed, so
                    // 0.025 s into a tick is halfway.
                    tr.position = Vector3.Lerp(p.prev, p.pos, Mathf.Clamp01(p.clock / Tick));
                    // Four frames over 20 ticks show frame 1 at tick 7, since 7 × 4 / 20 = 1.
                    if (p.frames.Length > 1)
                        p.sr.sprite = p.frames[Mathf.Clamp(p.ticks * p.frames.Length / p.lifeTicks, 0, p.frames.Length - 1)];
                    break;
                case Kind.Portal:
                    p.age += dt;
                    if (p.age >= p.life) { Release(i); continue; }
                    PlacePortal(p);
                    break;
                case Kind.Swirl:
                    p.age += dt;
                    if (p.age >= p.life) { Release(i); continue; }
                    PlaceSwirl(p);
                    break;
                case Kind.Enchant:
                    p.age += dt;
                    if (p.age >= p.life) { Release(i); continue; }
                    PlaceEnchant(p);
                    break;
                case Kind.Soul:
                    p.age += dt;
                    if (p.age >= p.life) { Release(i); continue; }
                    // Damps by 0.96 per tick, scaled by frame length so the damping ignores frame
                    // rate; a 0.05 s frame multiplies by exactly 0.96.
                    p.vel *= Mathf.Pow(0.96f, dt * 20f);
                    tr.position += p.vel * dt;
                    int f = Mathf.Clamp((int)(p.age / p.life * p.frames.Length), 0, p.frames.Length - 1);
                    if (p.frames[f] != null) p.sr.sprite = p.frames[f];
                    break;
            }
            tr.rotation = face;
        }
    }
}
