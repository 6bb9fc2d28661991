using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace HerobrineNotRemoved
{
    /// Draws the Red Pearl (or the Older Eye) in place of the held blink eye's sprite, which is hidden every frame.
    /// Its look follows the item's "uses" data; charging, cracks, glints, motes, marks and the final burst are animated here.
    [DefaultExecutionOrder(9000)] public class PearlHand : MonoBehaviour
    {
        /// <summary>
        /// Ppu is the pixels-per-unit for every stone sprite. ChargeTime is the seconds a held use
        /// takes to reach full charge; it is also reused as the top of the burst's vertical throw
        /// range.
        /// </summary>
        const float Ppu = 84, ChargeTime = .7f;
        // One look per use left; 1..3.
        class Look { public Sprite baseS; public Sprite[] shine, crack, shards; }

        // The Older Eye's theme: a lasting stone that never spends its looks.
        readonly static Theme red = new Theme { mark = EnderPearl.Red, heat = new Color(1, .82f, .84f) };
        readonly static Theme end = new Theme { lasting = true, mark = Endermite.Purple, heat = new Color(.95f, .82f, 1) };
        sealed class Theme
        {
            internal string dir;
            internal bool lasting; // The Older Eye: every look stays worn, the item lasts.
            internal readonly Look[] looks = new Look[4];
            internal readonly Dictionary<string, Vector2> anchors = new Dictionary<string, Vector2>();
            internal Color mark, heat; // The marks' colour, and the heart of a charged stone.
            internal Sprite glowS, moteS;
            internal Sprite[] lids; // lid_0..2: The eye's own lid when it rests, as the item's resting pose.
            internal Sprite[] aura; // The lasting stone's own flame, played out all the time while worn.
            internal bool loaded;
        }

        public bool endEye;
        HandItem_BlinkEye eye;
        SpriteRenderer eyeSr, pearl, glow;
        Transform root, body;
        bool built, burst, wasUsed, resting, wasResting;
        Vector3 at, atVel, spot, coreAt, coreVel;
        Vector2 anchor;
        /// <summary>
        /// open runs from 0 (lid down) to 3 (fully open). Several checks treat anything under 3 as
        /// lowered, and the lid pose index is taken from it.
        /// </summary>
        float scale = 0.5f, scaleVel, charge, beat, shineAt, shineT = -1, popT = -1, flash, open = 3, twitch, chargeK, coreK, markDebt, moteDebt, glyphDebt;
        AudioSource hum;
        static Material markMat, GlowMat;
        readonly List<Bit> motes = new List<Bit>(), pieces = new List<Bit>();
        readonly List<Mark> marks = new List<Mark>();
        readonly List<CoreBit> cores = new List<CoreBit>();

        /// <summary>
        /// Index into looks, kept within 1..3. looks[0] is never filled, and the lasting theme
        /// fills only looks[3].
        /// </summary>
        int state = 3;
        Look L => looks[state] ?? looks[3]; // Can't-happen fallback: a full charge's look exists wherever the Pearl's art does.
        Look[] looks => T.looks;
        Sprite glowS => T.glowS;
        Sprite moteS => T.moteS;
        Theme T => endEye ? end : red;
        Dictionary<string, Vector2> anchors => T.anchors;
        static Sprite Load(Theme th, string name, float ppu)
        {
            // A missing file gives a null sprite. Draw sites fall back with ?? to the base look,
            // or skip the frame, so partial art still draws.
            Texture2D t = MinerPickaxe.Load(Path.Combine(th.dir, name + ".png")); if (t == null) return null;
            t.filterMode = FilterMode.Point; t.wrapMode = TextureWrapMode.Clamp;
            Sprite s = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), ppu);
            s.name = "RedPearl_" + name; return s;
        }
        static void LoadAll(Theme th)
        {
            // Set before loading so each theme loads once per run, even if some files are missing.
            if (th.loaded) return; th.loaded = true;
            if (th.dir == null) th.dir = th == end ? EnderEye.Dir : EnderPearl.Dir;
            th.glowS = Load(th, "p_glow", Ppu); th.moteS = Load(th, "p_mote", Ppu);
            for (int n = th.lasting ? 3 : 1; n <= 3; n++) // The lasting eye has no art for a look it never passes through.
            {
                Look l = new Look { baseS = Load(th, "p" + n + "_base", Ppu), shine = new Sprite[7], crack = new Sprite[3], shards = new Sprite[4] };
                for (int i = 0; i < l.shine.Length; i++) l.shine[i] = Load(th, "p" + n + "_shine_" + i, Ppu);
                for (int i = 0; i < l.crack.Length; i++) l.crack[i] = Load(th, "p" + n + "_crack_" + (i + 1), Ppu);
                for (int i = 0; i < l.shards.Length; i++) l.shards[i] = Load(th, "p" + n + "_shard_" + i, Ppu);
                th.looks[n] = l;
            }
            if (th.lasting)
            {
                var aura = new List<Sprite>();
                for (int i = 0; i < 8; i++) { Sprite s = Load(th, "p_aura_" + i, Ppu); if (s != null) aura.Add(s); }
                th.aura = aura.Count > 0 ? aura.ToArray() : null;
                th.lids = new Sprite[3];
                for (int i = 0; i < 3; i++) th.lids[i] = Load(th, "lid_" + i, Ppu);
            }
            string txt = Path.Combine(th.dir, "anchors.txt"); if (!File.Exists(txt)) return;
            foreach (string l in File.ReadAllLines(txt))
            {
                // Each line is "spriteName x y", with offsets in the eye sprite's pixels. Lines of
                // any other shape are skipped.
                string[] p = l.Split(' ');
                // Period as the decimal point regardless of the running culture: a comma-decimal locale mis-parses "-11.00" and throws.
                if (p.Length == 3 && float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) && float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
                    th.anchors[p[0]] = new Vector2(x, y);
            }
        }

        SpriteRenderer Renderer(string name, Transform parent, Material mat, float z)
        {
            // Children share the eye's layer so the same cameras draw them.
            var g = new GameObject(name) { layer = eyeSr.gameObject.layer };
            g.transform.SetParent(parent, false); g.transform.localPosition = new Vector3(0, 0, z);
            var r = g.AddComponent<SpriteRenderer>(); r.sharedMaterial = mat;
            r.sortingLayerID = eyeSr.sortingLayerID; r.sortingOrder = eyeSr.sortingOrder; // Same sorting layer+order, tie broken by z.
            return r;
        }

        // The item actor's components and children aren't guaranteed when PearlHand goes on, so this runs on the first LateUpdate rather than at attach time.
        void Build()
        {
            // built is set first, so a failed build is not retried every frame. root then stays
            // null and LateUpdate returns early.
            built = true; LoadAll(T); eye = GetComponent<HandItem_BlinkEye>(); eyeSr = eye != null ? eye.eyeSprite : null;
            if (eyeSr == null || looks[3]?.baseS == null) return;
            // state and the lid are taken from the item's data at build time, so the first drawn
            // frame already matches.
            state = UsesLeft(); resting = wasResting = Resting(); open = resting ? 0 : 3; // A resting eye puts its lid down.

            Material orb = EnderPearl.HandMat != null ? EnderPearl.HandMat : eyeSr.sharedMaterial;
            // Static and shared by every PearlHand instance. It is created once and not destroyed
            // here.
            if (GlowMat == null) GlowMat = new Material(Shader.Find("Sprites/Default")) { name = "RedPearl_Glow" };
            Material glowM = GlowMat;

            root = new GameObject("RedPearl").transform;
            root.gameObject.layer = eyeSr.gameObject.layer;
            root.SetParent(eyeSr.transform.parent, false);
            glow = Renderer("Glow", root, glowM, 0.002f); glow.sprite = glowS; glow.color = new Color(1, 1, 1, 0);
            body = new GameObject("Body").transform; body.gameObject.layer = root.gameObject.layer; body.SetParent(root, false);
            pearl = Renderer("Pearl", body, orb, 0); pearl.sprite = L.baseS;
            // The glow disc and all motes share a material.
            for (int i = 0; i < 14; i++)
            {
                var sr = Renderer("Mote", root, glowM, -0.001f); sr.sprite = moteS; sr.enabled = false;
                motes.Add(new Bit { t = sr.transform, sr = sr, age = 1, life = 0 });
            }
            for (int i = 0; i < 4; i++)
            {
                var sr = Renderer("Shard", root, orb, -0.0005f); sr.sprite = L.shards[i]; sr.enabled = false;
                pieces.Add(new Bit { t = sr.transform, sr = sr });
            }
            at = Target(); shineAt = Time.time + UnityEngine.Random.Range(0.6f, 1.4f);
            // The stone's charge sound, routed like the eye's squeeze audio.
            hum = gameObject.AddComponent<AudioSource>(); hum.playOnAwake = false; hum.loop = false;
            var src = eye.squeezeAudioSource;
            if (src != null) { hum.outputAudioMixerGroup = src.outputAudioMixerGroup; hum.spatialBlend = src.spatialBlend; }
        }

        // Per-round state: cancelling mid-charge or after a teleport must not leave it hovering at its full pose.
        void OnEnable()
        {
            // Starting just under rest size lets the spring pop the stone up to about 1 when it
            // reappears.
            scale = 0.45f; scaleVel = charge = 0; popT = -1; flash = 0; burst = false;
            if (root != null) { at = Target(); state = UsesLeft(); }
            resting = wasResting = Resting(); open = resting ? 0 : 3;
        }

        // Uses left come from the item's "uses" data; the Older Eye always shows its full look.
        int UsesLeft()
        {
            if (T.lasting) return 3;
            // If "uses" is missing or unparsable, TryParse leaves 0, which the clamp turns into 1.
            int.TryParse(eye?.item?.GetFirstDataStringByType("uses", false), out int u); return Mathf.Clamp(u, 1, 3);
        }

        // The Older Eye rests while its item is cooling down.
        bool Resting() => T.lasting && eye != null && eye.item != null && ItemCooldowns.Cooling(eye.item);

        // Called when the eye is leapt: rest outright.
        internal void Leapt()
        {
            if (root == null) return;
            scaleVel -= 4; flash = Mathf.Max(flash, 0.7f); resting = wasResting = true;
            for (int i = 0; i < 6; i++) Spark(false, body.localPosition);
        }

        // Called when a use is refused: a recoil and a twitch.
        internal void Refuse()
        {
            if (root == null) return;
            scaleVel -= 2.2f; twitch = .25f;
        }

        // Called when a use is spent: drops to the look for the uses left and throws off a shard.
        internal void Used(int left)
        {
            // Only a drop is accepted. A repeated or stale count (left >= state), or zero, throws
            // no second shard.
            if (root == null || T.lasting || left <= 0 || left >= state) return;
            int was = state; state = Mathf.Clamp(left, 1, 3); scaleVel -= 4.5f; flash = Mathf.Max(flash, 0.55f);
            Vector3 from = body.localPosition;
            // Shard slot 1 is reused for a spent use, and it takes the art of the look being left,
            // not the new one.
            Bit b = pieces[1]; b.sr.sprite = looks[was].shards[1];
            b.pos = from + new Vector3(.03f, .03f, 0); b.vel = new Vector3(UnityEngine.Random.Range(0.45f, 0.65f), UnityEngine.Random.Range(0.5f, 0.75f), 0);
            b.age = .0001f; b.life = 0.38f; b.sr.enabled = true;
            for (int i = 0; i < 5; i++) Spark(false, from + new Vector3(.03f, .03f, 0)); // A small puff, not a burst.
        }

        // The anchor for the eye's current sprite, kept from the last sprite that had one, in the eye's parent space.
        Vector3 Target()
        {
            // If the current sprite has no anchor entry, the previous anchor stays in force, so
            // the stone does not jump.
            Sprite s = eyeSr.sprite; if (s != null && anchors.TryGetValue(s.name, out Vector2 a)) anchor = a;
            float ppu = s != null ? s.pixelsPerUnit : 100; Transform t = eyeSr.transform;
            // Pixel offset to local units, then the eye's scale and rotation. For example, an
            // anchor of (-11, 4) at 84 ppu is about (-0.131, 0.048) before scaling.
            return t.localPosition + t.localRotation * Vector3.Scale(new Vector3(anchor.x / ppu, anchor.y / ppu, 0), t.localScale);
        }

        // Starts the stow pump and burst.
        internal void Pop()
        {
            // popT below zero means not stowing. Once started, the pump runs only once per enable.
            if (root == null || popT >= 0) return; // Re-armed by OnEnable.
            popT = 0;
        }

        // The marks and core are not parented to the item, so they are cleaned up here.
        void OnDestroy()
        {
            foreach (Mark m in marks) if (m.sr != null) Destroy(m.sr.gameObject);
            marks.Clear();
            foreach (CoreBit c in cores) if (c.sr != null) Destroy(c.sr.gameObject);
            cores.Clear();
        }

        void OnDisable()
        {
            foreach (Mark m in marks) if (m.sr != null) m.sr.enabled = false;
            // Resetting coreK makes the core grow in again from nothing on the next charge.
            coreK = 0; foreach (CoreBit c in cores) if (c.sr != null) c.sr.enabled = false;
        }

        // The core: 96 glyphs swirling in a sphere around the blink target, growing with the charge.
        void Core(bool used, float dt, Sprite[] frames, Camera cam)
        {
            // Grows at 3.5 per second toward 0.55..1 (by charge) while used, and shrinks at 3 per
            // second when released.
            coreK = Mathf.MoveTowards(coreK, used ? Mathf.Lerp(0.55f, 1, chargeK) : 0, dt * (used ? 3.5f : 3));
            if (cores.Count == 0)
            {
                // The 96 core glyphs are created lazily on the first charge and then kept for
                // reuse.
                if (coreK <= 0) return;
                if (markMat == null) markMat = new Material(Shader.Find("Sprites/Default")) { name = "PearlMark" };
                int N = CoreCount;
                for (int i = 0; i < N; i++)
                {
                    var go = new GameObject("PearlCore");
                    // u is perpendicular to d. The cross uses right instead of up when d is nearly
                    // vertical, so the product never degenerates to zero.
                    Vector3 d = UnityEngine.Random.onUnitSphere, u = Vector3.Cross(d, Mathf.Abs(d.y)<.9f?Vector3.up:Vector3.right).normalized;
                    // Raising a uniform value to 1.7 biases toward small g, so more glyphs orbit
                    // near the centre. Those also get higher heat.
                    float g = Mathf.Pow(UnityEngine.Random.value, 1.7f);
                    var b = new CoreBit { sr = go.AddComponent<SpriteRenderer>(), u = u, v = Vector3.Cross(d, u),
                        radius = Mathf.Lerp(0.08f, 1.05f, g), heat = 1 - g, phase = UnityEngine.Random.Range(0f,6.2831855f),
                        speed = UnityEngine.Random.Range(1f,2.4f) * (UnityEngine.Random.value<.5f?-1:1), wobble = UnityEngine.Random.Range(0f,10f),
                        size = UnityEngine.Random.Range(0.05f,0.095f), cycle = UnityEngine.Random.Range(.6f,1.2f) };
                    // The 1.6 power biases the choice toward the earlier frames. The Min keeps a
                    // value of 1 in range.
                    b.sr.sprite = frames[Mathf.Min(frames.Length-1, (int)(Mathf.Pow(UnityEngine.Random.value,1.6f)*frames.Length))];
                    b.sr.sharedMaterial = markMat; cores.Add(b);
                }
                coreAt = spot;
            }
            // Smoothstep of coreK. For example, 0.25 gives about 0.156 and 0.5 gives 0.5.
            float k = coreK * coreK * (3 - 2 * coreK); bool show = k > .001f;
            if (!show) coreAt = spot; // The next eruption starts at its own mark, not where the last one left off
            coreAt = Vector3.SmoothDamp(coreAt, spot, ref coreVel, 0.07f, float.PositiveInfinity, dt);
            float R = 1.25f, t = Time.time, breathe = 1 + 0.08f*Mathf.Sin(t*1.3f);
            Color mark = T.mark;
            foreach (CoreBit b in cores)
            {
                b.sr.enabled = show; if (!show) continue;
                b.phase += dt * b.speed * Mathf.Lerp(1,1.35f,chargeK);
                float em = 1 + .12f*(Mathf.PerlinNoise(t*0.6f,b.wobble)-.5f)*2;
                float rr = b.radius*R*Mathf.Lerp(.85f,1.1f,chargeK)*breathe*em;
                b.sr.transform.position = coreAt + (b.u*Mathf.Cos(b.phase) + b.v*Mathf.Sin(b.phase))*rr;
                if (cam!=null) b.sr.transform.rotation = cam.transform.rotation;
                float sc = b.size*2*R*k*(1 + .12f*Mathf.Sin(t*3.1415927f*2/b.cycle+b.wobble));
                // Dividing by the sprite's width makes size a world width, whatever the frame's
                // pixel size.
                b.sr.transform.localScale = Vector3.one * (sc / Mathf.Max(.0001f,b.sr.sprite.bounds.size.x));
                // Inner glyphs lean to the heat colour, outer ones keep the mark colour.
                Color c = Color.Lerp(mark, T.heat, b.heat*b.heat*.85f);
                b.sr.color = new Color(c.r,c.g,c.b, Mathf.Clamp01(k*Mathf.Lerp(.3f,1,b.heat)));
            }
        }

        // A free mark from the pool, or a new one while the pool is under its cap.
        Mark NewMark()
        {
            // A mark whose life has run out is free for reuse. New marks stop at 160, shared by
            // motes and glyphs, and after that null is returned.
            Mark m = marks.Find(x => x.age >= x.life);
            if (m == null && marks.Count < 160)
            {
                var go = new GameObject("PearlMark");
                if (markMat == null) markMat = new Material(Shader.Find("Sprites/Default")) { name = "PearlMark" };
                m = new Mark { sr = go.AddComponent<SpriteRenderer>() }; m.sr.sharedMaterial = markMat;
                marks.Add(m);
            }
            return m;
        }

        void Marks(bool used, float dt)
        {
            // Without frames or a target effect, no marks or core are updated at all that frame.
            var frames = HerobrineFX.GenericFrames; if (frames == null || frames.Length == 0 || eye.blinkTargetEffect == null) return;
            if (used) spot = eye.blinkTargetEffect.transform.position; // Only a live round moves the sample point: kept marks are the last round's.
            float f = 1.25f, c = chargeK;
            var cam = Camera.main; Core(used, dt, frames, cam);
            if (used)
            {
                // Scattered motes around the target, more and wider as the charge builds.
                markDebt += dt * Mathf.Lerp(30, 85, c); float flick = Mathf.Lerp(1.3f, 2.6f, c);
                // Fractional spawn debt carries across frames. At 60 fps and no charge, 30 per
                // second gives one mark about every other frame.
                while (markDebt >= 1f)
                {
                    // Debt is spent before the pool check, so when the pool is full the surplus is
                    // simply dropped.
                    markDebt--; Mark m = NewMark(); if (m == null) break;
                    m.glyph = false; m.anchor = spot; m.sr.sprite = frames[UnityEngine.Random.Range(0, frames.Length)];
                    m.offset = new Vector3(UnityEngine.Random.Range(-.5f, .5f), UnityEngine.Random.Range(-.35f, .35f), UnityEngine.Random.Range(-.5f, .5f)) * (f * flick);
                    m.age = 0; m.life = UnityEngine.Random.Range(.55f, 0.8f);
                    m.size = 0.1f * UnityEngine.Random.Range(.5f, 0.7f) * 2f * f * Mathf.Lerp(1, 1.4f, c);
                    m.shade = UnityEngine.Random.value*.6f + .4f;
                }
                // Glyphs from Trident.Glyph circling the target and rising as they fade.
                glyphDebt += dt * Mathf.Lerp(10, 26, c);
                while (glyphDebt >= 1f)
                {
                    glyphDebt--; Mark m = NewMark(); if (m == null) break;
                    // Debt is already spent here, so a missing glyph costs that spawn without
                    // retrying.
                    Sprite gl = Trident.Glyph(); if (gl == null) break;
                    m.glyph = true; m.anchor = spot; m.sr.sprite = gl;
                    m.angle = UnityEngine.Random.Range(0f, 6.2831855f); m.radius = UnityEngine.Random.Range(.55f, 0.8f) * f * Mathf.Lerp(1, 1.5f, c);
                    m.spin = UnityEngine.Random.Range(1.3f, 2.1f) * (UnityEngine.Random.value < 0.5f ? -1 : 1);
                    m.rise = UnityEngine.Random.Range(.25f, .55f) * f;
                    m.offset = Vector3.up * (UnityEngine.Random.Range(-.35f, .05f) * f);
                    m.age = 0; m.life = UnityEngine.Random.Range(.9f, 1.3f);
                    m.size = 0.1f * UnityEngine.Random.Range(.6f, .9f) * 2f * f;
                    m.shade = UnityEngine.Random.value*.4f + .6f;
                }
            }
            foreach (Mark m in marks)
            {
                if (m.age >= m.life) { m.sr.enabled = false; continue; }
                m.age += dt;
                float p = Mathf.Clamp01(m.age / m.life);
                float size;
                if (m.glyph)
                {
                    // Circles its anchor while rising, growing in quickly and shrinking out at the end.
                    m.angle += m.spin*dt;
                    m.sr.transform.position = m.anchor + m.offset + new Vector3(Mathf.Cos(m.angle)*m.radius, p*m.rise, Mathf.Sin(m.angle)*m.radius);
                    // Grows in over the first sixth of its life and shrinks over the last quarter.
                    size = m.size * Mathf.Clamp01(Mathf.Min(p*6, (1-p)*4));
                }
                else
                {
                    // Settles in from its offset and from above while growing to full size.
                    float ease = 1 - (-p + p*p*2), back = (1-p)*(1-p);
                    m.sr.transform.position = m.anchor + m.offset*ease + Vector3.up*((1-p)*.5f*f);
                    size = m.size * (1 - back);
                }
                m.sr.transform.localScale = Vector3.one * (size / Mathf.Max(.0001f, m.sr.sprite.bounds.size.x));
                if (cam != null) m.sr.transform.rotation = cam.transform.rotation;
                // Fades in over the first eighth of its life and out over about the last 29%.
                Color col = T.mark; m.sr.color = new Color(col.r*m.shade, col.g*m.shade, col.b*m.shade, Mathf.Clamp01(Mathf.Min(p*8, (1-p)*3.5f)));
                m.sr.enabled = true;
            }
        }

        void LateUpdate()
        {
            if (!built) Build();
            if (root == null) return;
            // Capped at 0.05 s so a hitch cannot push the springs and emitters through a huge
            // step.
            float dt = Mathf.Min(Time.deltaTime, .05f), t = Time.time;
            eyeSr.enabled = false; // The model writes its own renderer every LateUpdate, so this runs after it every frame

            Vector3 want = Target();
            at = Vector3.SmoothDamp(at, want, ref atVel, 0.045f, float.PositiveInfinity, dt);

            // Sits -0.0005 in z from the hidden eye sprite, because the renderers tie on sorting
            // order.
            root.localPosition = new Vector3(at.x, at.y, eyeSr.transform.localPosition.z - 0.0005f);
            root.localRotation = eyeSr.transform.localRotation;
            root.localScale = eyeSr.transform.localScale;

            // Once stowing starts, holding the use no longer charges the stone.
            bool used = eye.used && popT < 0;
            // Full charge after 0.7 s of holding. Release drains at 3.5 per second, so about 0.29
            // s from full.
            if (used) charge = Mathf.Min(charge + dt / ChargeTime, 1);
            else charge = Mathf.Max(charge - dt * 3.5f, 0);
            float k = charge * charge * (3 - 2 * charge); chargeK = k; // The same charge drives the marks.

            // A cancelled charge gets a dent instead of snapping back.
            if (wasUsed && !used && popT < 0) scaleVel -= 3.5f;

            // The charge sound starts with the charge and fades out once it stops.
            AudioClip ring = T.lasting ? EnderEye.Charge : EnderPearl.Charge;
            if (used && !wasUsed && hum != null && ring != null) { hum.clip = ring; hum.volume = .35f; hum.pitch = 1; hum.Play(); }
            else if (!used && hum != null && hum.isPlaying) { hum.volume = Mathf.MoveTowards(hum.volume, 0, dt * 1.6f); if (hum.volume <= 0) hum.Stop(); }
            wasUsed = used;

            // A heartbeat that quickens with the charge, driving a sprung scale.
            beat += dt * Mathf.Lerp(1.1f, 7.5f, k) * Mathf.PI * 2;
            // Sine clipped to positive values and raised to the 6th power gives a sharp beat and a
            // long rest. For example, sin 0.9 gives about 0.53.
            float pulse = Mathf.Pow(Mathf.Max(0, Mathf.Sin(beat)), 6);
            float dest = 1 + k * 0.07f + pulse * Mathf.Lerp(0.015f, 0.09f, k);
            // A stiff spring (340) with exponential damping (e^-13 per second). The velocity kicks
            // from the events above ride on it.
            scaleVel += (dest - scale) * 340f * dt;
            scaleVel *= Mathf.Exp(-13f * dt);
            scale += scaleVel * dt;

            resting = Resting();
            // The glow flash, bump and wake sound happen only on the frame the cooldown ends.
            if (wasResting && !resting) { flash = Mathf.Max(flash, 0.9f); scaleVel += 3; EnderEye.Woke(); }
            wasResting = resting;
            // The lid drops fast (3 units at 22 per second, about 0.14 s) and opens slower (9 per
            // second, about 0.33 s).
            open = Mathf.MoveTowards(open, resting ? 0 : 3, dt * (resting ? 22 : 9));
            twitch = Mathf.Max(0, twitch - dt);

            // Idle bob and sway slow down while the lid is lowered; the charge adds shake and jitter.
            float slow = open < 3 ? .55f : 1;
            Vector3 bob = new Vector3(Mathf.Sin(t*1.3f*slow)*.002f, Mathf.Sin(t*2.1f*slow)*.005f*(open<3?1.4f:1), 0) * (1-k);
            float drk = k*k*0.011f;
            Vector3 shake = new Vector3((Mathf.PerlinNoise(t*38, 0.3f)-.5f)*2, (Mathf.PerlinNoise(0.7f, t*41)-.5f)*2, 0) * drk;
            float tilt = Mathf.Sin(t*1.3f*slow)*3.5f*(1-k) + (Mathf.PerlinNoise(t*30, 2.1f)-.5f)*14*k*k + (twitch > 0 ? Mathf.Sin(twitch*90)*9*(twitch/.25f) : 0);

            // On stow: one squash pump, then the burst.
            Vector2 stroke = Vector2.one; bool gone = false;
            if (popT >= 0)
            {
                popT += dt;
                // Over 0.07 s the body widens to 1.35 and flattens to 0.6, then the next frames
                // burst once.
                if (popT < .07f) { float s = popT / .07f; stroke = new Vector2(1 + .35f*s, 1 - .4f*s); shake *= 2; } // One tight pump, no arc.
                else
                {
                    gone = true;
                    if (!burst) { burst = true; Burst(); }
                }
            }

            body.localPosition = bob + shake;
            body.localRotation = Quaternion.Euler(0, 0, tilt);
            body.localScale = new Vector3(scale * stroke.x, scale * stroke.y, 1);

            pearl.enabled = !gone;
            Sprite img = L.baseS;
            // Cracks replace the glint once charge passes 0.2, at three steps: below 0.5, below
            // 0.82, and above.
            if (k > 0.2f) img = (k < .5f ? L.crack[0] : k < .82f ? L.crack[1] : L.crack[2]) ?? L.baseS;
            else
            {
                if (shineT < 0 && t >= shineAt && open >= 3) shineT = 0; // The glint waits out a resting eye.
                if (shineT >= 0)
                {
                    shineT += dt;
                    // The glint plays at 20 frames per second, so 7 frames take 0.35 s. It then
                    // waits 2.2..3.8 s.
                    int fr = (int)(shineT * 20);
                    if (fr < L.shine.Length) img = L.shine[fr] ?? L.baseS;
                    else { shineT = -1; shineAt = t + UnityEngine.Random.Range(2.2f, 3.8f); }
                }
            }
            // The lid pose comes from truncating open. For example, open 2.5 gives lid 2 and open
            // 0 gives lid 0.
            if (T.lasting && open < 3 && T.lids != null) img = T.lids[Mathf.Clamp((int)open, 0, 2)] ?? img; // Three poses for the lid while it moves or rests.
            pearl.sprite = img;

            // The stone's brightness breathes while idle and steadies as it charges.
            float dim = Mathf.Lerp(.92f + .06f*Mathf.Sin(t*2.4f), 1, k) + pulse*.05f*k;
            if (T.lasting) dim *= Mathf.Lerp(0.7f, 1, open / 3); // Resting, the worn stone goes dark with its lid.
            pearl.color = new Color(dim, dim, dim, 1);

            flash = Mathf.Max(0, flash - dt * 4);
            float ga = Mathf.Clamp01(k * (0.55f + 0.35f*pulse) + flash);
            if (T.aura != null)
            {
                // The Older Eye's own flame plays all the time while worn, faster while charging.
                ga = Mathf.Clamp01(Mathf.Max(ga, 0.3f * (open / 3)) * (gone ? 0 : 1));
                // The aura loops at 9 frames per second idle, rising to 16 at full charge.
                float f = t * Mathf.Lerp(9, 16, k); int i = (int)f % T.aura.Length;
                glow.sprite = T.aura[i]; glow.color = new Color(1, 1, 1, ga);
                float g = 1 + flash * 0.25f + pulse*.04f*k;
                glow.transform.localScale = new Vector3(body.localScale.x*g, body.localScale.y*g, 1);
                glow.transform.localRotation = body.localRotation;
            }
            else
            {
                glow.color = new Color(1, 1, 1, ga);
                float gs = (0.6f + k*0.45f + pulse*.12f*k + flash*0.9f) * scale;
                glow.transform.localScale = new Vector3(gs, gs, 1);
            }
            glow.transform.localPosition = new Vector3(body.localPosition.x, body.localPosition.y, 0.002f);

            // Motes stream into the stone while charging: they spiral in from a ring and shrink at the centre. Sparks
            // released outward drift apart and slow down.
            if (used)
            {
                moteDebt += dt * Mathf.Lerp(5, 22, k);
                // Inward motes spawn at the body's rest centre, at 5..22 per second by charge.
                while (moteDebt >= 1f) { moteDebt--; Spark(true, Vector3.zero); }
            }
            foreach (Bit m in motes)
            {
                if (m.age >= m.life) { m.sr.enabled = false; continue; }
                m.age += dt;
                float p = Mathf.Clamp01(m.age / m.life);
                if (m.inward)
                {
                    m.angle += dt * m.spin;
                    // The radius shrinks by 1 - p², so it is still 0.75 of the start at half its
                    // life.
                    float r = m.radius * (1 - p * p); // Ease-in: crawl at first, then pull hard into the centre.
                    m.t.localPosition = body.localPosition + new Vector3(Mathf.Cos(m.angle) * r, Mathf.Sin(m.angle) * r, -0.001f);
                }
                else
                {
                    // Drag of e^-4 per second leaves under 2% of the speed after one second.
                    m.vel *= Mathf.Exp(-4f * dt);
                    m.pos += m.vel * dt;
                    m.t.localPosition = new Vector3(m.pos.x, m.pos.y, -0.001f);
                }
                m.t.localScale = new Vector3(m.size * scale, m.size * scale, 1);
                // Fades in over the first fifth of its life and out over the last third.
                m.sr.color = new Color(1, 1, 1, Mathf.Clamp01(Mathf.Min(p * 5, (1 - p) * 3)));
                m.sr.enabled = true;
            }

            Marks(used, dt);

            // Thrown shards fall under gravity and fade.
            foreach (Bit b in pieces)
            {
                if (!b.sr.enabled) continue;
                b.age += dt;
                b.vel += Vector3.down * 1.6f * dt;
                b.pos += b.vel * dt;
                b.t.localPosition = new Vector3(b.pos.x, b.pos.y, -0.0005f);
                b.t.localRotation = Quaternion.identity;
                float p = Mathf.Clamp01(b.age / b.life);
                b.t.localScale = Vector3.one * scale;
                b.sr.color = new Color(1, 1, 1, 1 - p * p);
                if (p >= 1) b.sr.enabled = false;
            }
        }

        // Claims a free mote: one spiralling inward, or a spark going out from a point.
        void Spark(bool inward, Vector3 from)
        {
            // The pool holds 14 motes. When all are live, the request is dropped.
            foreach (Bit m in motes)
            {
                if (m.age < m.life) continue;
                m.inward = inward; m.age = 0; m.size = 1;
                if (inward)
                {
                    m.life = UnityEngine.Random.Range(0.28f, 0.42f);
                    m.angle = UnityEngine.Random.Range(0f, 6.2831855f);
                    m.radius = UnityEngine.Random.Range(0.2f, 0.3f); m.spin = UnityEngine.Random.Range(4f, 7f) * (UnityEngine.Random.value < 0.5f ? -1 : 1);
                }
                else
                {
                    // No gravity: the spark drifts out in a random direction and slows down.
                    m.life = UnityEngine.Random.Range(0.3f, 0.5f);
                    float a = UnityEngine.Random.Range(0f, 6.2831855f);
                    m.pos = from; m.vel = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0) * UnityEngine.Random.Range(0.6f, 1.3f);
                }
                return;
            }
        }

        void Burst()
        {
            Vector3 from = body.localPosition;
            // The shards are flung up and outward, then fall and fade.
            Vector2[] throws = { new Vector2(-1, 1), new Vector2(1, 1), new Vector2(-1, -0.4f), new Vector2(1, -0.4f) };
            for (int i = 0; i < pieces.Count; i++)
            {
                // Each shard takes this look's art by index, with modulo so a shorter art array
                // still works.
                Bit b = pieces[i]; b.sr.sprite = L.shards[i % L.shards.Length];
                Vector2 d = throws[i % throws.Length].normalized;
                b.pos = from + (Vector3)(d * 0.04f);
                // The +0.45 lifts every shard upward, so even the lower throws start rising before
                // gravity takes them.
                b.vel = new Vector3(d.x * UnityEngine.Random.Range(.55f, 0.85f), d.y * UnityEngine.Random.Range(.4f, ChargeTime) + .45f, 0);
                b.angle = 0; b.age = .0001f; b.life = UnityEngine.Random.Range(.4f, .55f);
                b.sr.enabled = true;
            }
            flash = 1; EnderPearl.Shatter();
            for (int i = 0; i < 10; i++) Spark(false, from);
        }

        const int CoreCount = 96;

        class Mark { public SpriteRenderer sr; public Vector3 offset, anchor; public float age, life, size, shade, angle, radius, spin, rise; public bool glyph; }
        class CoreBit { public SpriteRenderer sr; public Vector3 u, v; public float radius, phase, speed, wobble, size, heat, cycle; }
        class Bit { public Transform t; public SpriteRenderer sr; public Vector3 pos, vel; public float age, life, angle, radius, spin, size; public bool inward; }
    }
}
