using System.Collections.Generic;
using UnityEngine;

namespace HerobrineNotRemoved
{
    //Sprite marks around an aimed-at point: a burst of marks, glyphs orbiting it, and a core of
    //sprites circling it. Pooled and spawned in world space.
    internal sealed class AimMarks
    {
        const int CoreCount = 80;

        readonly Color colour, heart;                //the core blends toward heart where it is hot
        readonly List<Mark> marks = new List<Mark>();
        readonly List<CoreBit> cores = new List<CoreBit>();
        float markDebt, glyphDebt;
        float coreK;                        //how far the core is shown, moved toward its target each frame
        Vector3 spot;                       //the last point aimed at
        Vector3 coreAt, coreVel;
        static Material mat;

        internal AimMarks(Color colour, Color heart)
        {
            this.colour = colour;
            this.heart = heart;
        }

        /// <summary>
        /// One shared material, made on first use and kept for every instance.
        /// </summary>
        static Material Mat => mat != null ? mat : (mat = new Material(Shader.Find("Sprites/Default")) { name = "AimMark" });

        internal void Hide()
        {
            foreach (var m in marks)
                if (m.sr != null) m.sr.enabled = false;
            coreK = 0f;
            foreach (var k in cores)
                if (k.sr != null) k.sr.enabled = false;
        }

        internal void Clear()
        {
            foreach (var m in marks)
                if (m.sr != null) Object.Destroy(m.sr.gameObject);
            marks.Clear();
            foreach (var k in cores)
                if (k.sr != null) Object.Destroy(k.sr.gameObject);
            cores.Clear();
        }

        Mark NewMark()
        {
            // A mark whose age has reached its life is free for reuse; none is removed from the
            // list.
            var m = marks.Find(x => x.age >= x.life);
            // Capped at 160 marks; null tells callers to stop spawning this frame.
            if (m == null && marks.Count < 160)
            {
                m = new Mark { sr = new GameObject("AimMark").AddComponent<SpriteRenderer>() };
                m.sr.sharedMaterial = Mat;
                marks.Add(m);
            }
            return m;
        }

        //k: 0 near the view edge .. 1 dead on; null: nothing aimed at, and no new marks spawn
        internal void Update(Vector3? at, float k, float dt)
        {
            var frames = HerobrineFX.GenericFrames;
            if (frames == null || frames.Length == 0) return;
            bool used = at != null;
            if (used) spot = at.Value;
            float fwd = 1.25f;
            var cam = Camera.main;
            Core(used, k, dt, frames, cam);
            if (used)
            {
                // Debt carries fractional spawns over frames: 30/s at the edge to 85/s dead on; at
                // 60fps and k 1 that is about 1.4 per frame.
                markDebt += dt * Mathf.Lerp(30f, 85f, k);
                float reach = Mathf.Lerp(1.3f, 2.6f, k);
                while (markDebt >= 1f)
                {
                    markDebt--;
                    var m = NewMark();
                    // With the pool full the leftover debt stays and spawns once marks free up.
                    if (m == null) break;
                    m.glyph = false;
                    m.anchor = spot;
                    m.sr.sprite = frames[Random.Range(0, frames.Length)];
                    //spread over directions and depths around the point
                    m.offset = new Vector3(Random.Range(-0.5f, 0.5f), Random.Range(-0.35f, 0.35f), Random.Range(-0.5f, 0.5f))
                        * (fwd * reach);
                    m.age = 0f;
                    m.life = Random.Range(0.55f, 0.8f);
                    m.size = 0.1f * Random.Range(0.5f, 0.7f) * 2f * fwd * Mathf.Lerp(1f, 1.4f, k);
                    m.shade = Random.value * 0.6f + 0.4f;
                }
                //10/s at the edge, 26/s dead on
                glyphDebt += dt * Mathf.Lerp(10f, 26f, k);
                while (glyphDebt >= 1f)
                {
                    glyphDebt--;
                    var m = NewMark();
                    if (m == null) break;
                    var g = Trident.Glyph();
                    // With no glyph sprite, no glyphs spawn this frame.
                    if (g == null) break;
                    m.glyph = true;
                    m.anchor = spot;
                    m.sr.sprite = g;
                    m.angle = Random.Range(0f, Mathf.PI * 2f);
                    m.radius = Random.Range(0.55f, 0.8f) * fwd * Mathf.Lerp(1f, 1.5f, k);
                    m.spin = Random.Range(1.3f, 2.1f) * (Random.value < 0.5f ? -1f : 1f);
                    m.rise = Random.Range(0.25f, 0.55f) * fwd;          //metres risen over its life
                    m.offset = Vector3.up * Random.Range(-0.35f, 0.05f) * fwd;
                    m.age = 0f;
                    m.life = Random.Range(0.9f, 1.3f);
                    m.size = 0.1f * Random.Range(0.6f, 0.9f) * 2f * fwd;
                    m.shade = Random.value * 0.4f + 0.6f;
                }
            }
            foreach (var m in marks)
            {
                // Expired marks are hidden here, so they linger until the next Update after Hide.
                if (m.age >= m.life)
                {
                    m.sr.enabled = false;
                    continue;
                }
                m.age += dt;
                float g = Mathf.Clamp01(m.age / m.life);
                float size;
                if (m.glyph)
                {
                    m.angle += m.spin * dt;
                    m.sr.transform.position = m.anchor + m.offset
                        + new Vector3(Mathf.Cos(m.angle) * m.radius, g * m.rise, Mathf.Sin(m.angle) * m.radius);
                    // Grows in over the first sixth of its life and shrinks out over the last
                    // quarter.
                    size = m.size * Mathf.Clamp01(Mathf.Min(g * 6f, (1f - g) * 4f));
                }
                else
                {
                    //pulled in toward the point and back out again as it ages
                    float flinch = 1f - (-g + g * g * 2f);
                    float shrink = (1f - g) * (1f - g);
                    m.sr.transform.position = m.anchor + m.offset * flinch + Vector3.up * ((1f - g) * 0.5f * fwd);
                    size = m.size * (1f - shrink);
                }
                // Divided by the sprite's width so size is in metres whatever the sprite's pixels.
                m.sr.transform.localScale = Vector3.one * (size / Mathf.Max(0.0001f, m.sr.sprite.bounds.size.x));
                if (cam != null) m.sr.transform.rotation = cam.transform.rotation;
                m.sr.color = new Color(colour.r * m.shade, colour.g * m.shade, colour.b * m.shade,
                    Mathf.Clamp01(Mathf.Min(g * 8f, (1f - g) * 3.5f)));
                m.sr.enabled = true;
            }
        }

        //the core: each bit circles the point on its own path, with noise and its own pulse
        void Core(bool used, float k, float dt, Sprite[] frames, Camera cam)
        {
            // Rises at 3.5 per second toward 0.55..1 while aimed, falls at 3 per second to 0 when
            // not.
            coreK = Mathf.MoveTowards(coreK, used ? Mathf.Lerp(0.55f, 1f, k) : 0f,
                dt * (used ? 3.50f : 3f));
            if (cores.Count == 0)
            {
                // Core bits are only made the first time the core is shown, then kept for good.
                if (coreK <= 0f) return;
                for (int i = 0; i < CoreCount; i++)
                {
                    //a random plane through the point, held as two axes and a radius
                    var n = Random.onUnitSphere;
                    // Crossing with up fails when n is near up, so right is used then; u and v
                    // span the plane normal to n.
                    var u = Vector3.Cross(n, Mathf.Abs(n.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
                    // r is value^1.7, so radius 0.08..1.05 leans small: a value of 0.5 gives r
                    // about 0.31.
                    float r = Mathf.Pow(Random.value, 1.7f);      //most of them by the point, a few spread out
                    var bit = new CoreBit
                    {
                        sr = new GameObject("AimCore").AddComponent<SpriteRenderer>(),
                        u = u, v = Vector3.Cross(n, u), radius = Mathf.Lerp(0.08f, 1.05f, r), heat = 1f - r,
                        phase = Random.Range(0f, Mathf.PI * 2f),
                        speed = Random.Range(1f, 2.4f) * (Random.value < 0.5f ? -1f : 1f),
                        wobble = Random.Range(0f, 10f),
                        size = Random.Range(0.05f, 0.095f), cycle = Random.Range(0.6f, 1.2f)
                    };
                    //mostly the early frames, now and then a later one
                    bit.sr.sprite = frames[Mathf.Min(frames.Length - 1, (int)(Mathf.Pow(Random.value, 1.6f) * frames.Length))];
                    bit.sr.sharedMaterial = Mat;
                    cores.Add(bit);
                }
                coreAt = spot;
            }
            // Smoothstep of coreK: 0.5 gives 0.5, 0.25 gives about 0.16.
            float ease = coreK * coreK * (3f - 2f * coreK);
            bool show = ease > 0.001f;
            // Snaps to the point while hidden so it doesn't slide in from where it was last seen.
            if (!show) coreAt = spot;           //start next time right where it aims
            coreAt = Vector3.SmoothDamp(coreAt, spot, ref coreVel, 0.07f, float.PositiveInfinity, dt);
            float fwd = 1.25f;
            float breathe = 1f + 0.08f * Mathf.Sin(Time.time * 1.3f);
            foreach (var bit in cores)
            {
                bit.sr.enabled = show;
                if (!show) continue;
                bit.phase += dt * bit.speed * Mathf.Lerp(1f, 1.35f, k);
                // Perlin noise scaled to plus or minus 12% of the radius, different per bit
                // through wobble.
                float grain = 1f + 0.12f * (Mathf.PerlinNoise(Time.time * 0.6f, bit.wobble) - 0.5f) * 2;
                float off = bit.radius * fwd * Mathf.Lerp(0.85f, 1.1f, k) * breathe * grain;
                bit.sr.transform.position = coreAt
                    + (bit.u * Mathf.Cos(bit.phase) + bit.v * Mathf.Sin(bit.phase)) * off;
                if (cam != null) bit.sr.transform.rotation = cam.transform.rotation;
                //its own pulse, never in unison, scaled by the core's ease
                float size = bit.size * 2f * fwd * ease * (1f + 0.12f * Mathf.Sin(Time.time * Mathf.PI * 2f / bit.cycle + bit.wobble));
                bit.sr.transform.localScale = Vector3.one * (size / Mathf.Max(0.0001f, bit.sr.sprite.bounds.size.x));
                // Only the hottest bits come near heart; the 0.85 keeps even heat 1 short of it.
                var hot = Color.Lerp(colour, heart, bit.heat * bit.heat * 0.85f);
                // Far bits (heat 0) show at 30% of ease, the nearest at full.
                bit.sr.color = new Color(hot.r, hot.g, hot.b, Mathf.Clamp01(ease * Mathf.Lerp(0.3f, 1f, bit.heat)));
            }
        }

        class Mark
        {
            public SpriteRenderer sr;
            public Vector3 offset, anchor;       //the point and the offset from it, picked when it spawned
            public float age, life, size, shade;
            public float angle, radius, spin, rise;     //glyphs orbit anchor+offset instead of moving in place
            public bool glyph;
        }

        class CoreBit
        {
            public SpriteRenderer sr;
            public Vector3 u, v;                 //the plane it circles in
            public float radius;                 //rest distance from the point aimed at
            public float phase, speed, wobble;   //its place on the path, how fast, and its noise offset
            public float size;
            public float heat;                   //1 near the point, 0 at the far edge
            public float cycle;                  //its own pulse period
        }
    }
}
