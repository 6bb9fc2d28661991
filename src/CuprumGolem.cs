/*
 * Builds a copper golem from a JSON body description and a skin texture, reveals its skin pixel by
 * pixel as a copper value rises, and plays a scripted wake-up before removing itself. Make creates
 * it and Build turns the file into one mesh per part, sharing a single material and a texture that
 * starts fully transparent. Grow then shows pixels in sorted copper order. Teleport moves the
 * golem, marks it asleep and turns on its hitbox. From then on a melee strike, a click or damage
 * starts the Wake coroutine, which animates for about 4.6 seconds and ends in Vanish.
 */
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json;

namespace HerobrineNotRemoved
{
    /// <summary>
    /// An eyeless copper golem from the cuprum characters folder. Its body comes from
    /// characters/cuprum/golem.json and its skin shows pixel by pixel as it coppers over.
    /// Struck or clicked while asleep, its eyes open, it swings, waves, turns to the
    /// player, takes a step and vanishes.
    /// </summary>
    public class CuprumGolem : MonoBehaviour, Clickable, Damageable
    {
        /// <summary>
        /// JSON shape of golem.json: the body height and eye height in model units, plus the list
        /// of parts.
        /// </summary>
        [System.Serializable]
        private class GolemFile
        {
            public float height, eyes;
            public List<GolemPart> parts;
        }
        /// <summary>
        /// One part: its name, its pivot in model space, and the quads that make up its mesh.
        /// </summary>
        [System.Serializable]
        private class GolemPart { public string name; public float[] pivot; public List<GolemQuad> quads; }
        /// <summary>
        /// One quad: p holds four model-space corners, uv holds four pixel coordinates on a
        /// 64-pixel sheet, and n is the face normal used to fix the winding.
        /// </summary>
        [System.Serializable]
        private class GolemQuad { public float[][] p, uv; public float[] n; }

        /// <summary>
        /// Scale applied to the light sampling height and to the particle offsets.
        /// </summary>
        const float C = 1.25f;
        const float EyeHeight = 0.92f;
        /// <summary>
        /// Forward tilt of the head while asleep, in degrees; Wake starts lifting the head from
        /// this angle.
        /// </summary>
        const float SleepPitch = 14f;
        /// <summary>
        /// Small upward offset added to the feet position, both at creation and on Teleport.
        /// </summary>
        const float Lift = 0.02f;

        /// <summary>
        /// Set only by Teleport; while asleep and not yet woken, the golem can be clicked, struck
        /// or damaged into waking.
        /// </summary>
        internal bool asleep;
        bool woken;
        CuprumForge forge;

        readonly Dictionary<string, Transform> parts = new Dictionary<string, Transform>();
        readonly List<GameObject> eyes = new List<GameObject>();
        Texture2D tex;
        Color32[] full, shown;
        int[] order;            // painted pixels, least-copper first
        float[] turn;           // same pixels, the copper value on [0,1]
        int grown;              // how many of [order] are showing
        /// <summary>
        /// World units per model unit, set in Build from the eye height; every model coordinate is
        /// multiplied by it.
        /// </summary>
        float px;
        Collider hitbox;
        Material mat;

        /// <summary>
        /// Every enabled golem, kept up to date by OnEnable and OnDisable so that Struck can test
        /// them all.
        /// </summary>
        static readonly List<CuprumGolem> live = new List<CuprumGolem>();
        /// <summary>
        /// Frame of the last strike test, so that several calls in one frame run the raycast only
        /// once.
        /// </summary>
        static int struckFrame = -1;

        /// <summary>
        /// Position and rotation are set before Build because Build samples the light colour at the
        /// golem's position.
        /// </summary>
        internal static CuprumGolem Make(Transform parent, Vector3 feet, CuprumForge forge)
        {
            GameObject go = new GameObject("Cuprum_Golem");
            go.transform.SetParent(parent, true);
            go.transform.position = feet + Vector3.up * Lift;
            go.transform.rotation = parent.rotation;
            var g = go.AddComponent<CuprumGolem>();
            g.forge = forge;
            g.Build();
            return g;
        }

        void OnEnable() { live.Add(this); }
        void OnDisable() { live.Remove(this); }

        /// <summary>
        /// Stops early if the JSON, its part list or the skin fails to load; tex then stays null
        /// and Grow does nothing.
        /// </summary>
        void Build()
        {
            string dir = System.IO.Path.Combine(HNRMenu.Dir, "characters", "cuprum");
            GolemFile cfg = null;
            try { cfg = JsonConvert.DeserializeObject<GolemFile>(System.IO.File.ReadAllText(System.IO.Path.Combine(dir, "golem.json"))); }
            catch (System.Exception e) { Plugin.Log.LogWarning("[cuprum] golem.json: " + e.Message); }

            Texture2D skin = MinerPickaxe.Load(System.IO.Path.Combine(dir, "skin_eyeless.png"));
            Texture2D rust = MinerPickaxe.Load(System.IO.Path.Combine(dir, "oxidation.png"));
            if (cfg == null || cfg.parts == null || skin == null) return;

            // Scales the model so its eyes sit at EyeHeight metres; eyes is floored at 1 so a
            // missing or zero value cannot divide by zero. For example, eyes 16 gives px 0.0575.
            px = EyeHeight / Mathf.Max(1f, cfg.eyes);

            tex = new Texture2D(skin.width, skin.height, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            full = skin.GetPixels32();
            shown = new Color32[full.Length];

            // The pixels in the order they are painted on. Opaque pixels with no rust
            // recorded get a random place, since the sheet gave them no copper value.
            var list = new List<int>(); var turns = new List<float>();
            // The oxidation sheet is used only when its width matches the skin's; otherwise every
            // pixel gets a random copper value.
            Color32[] rust32 = rust != null && rust.width == skin.width ? rust.GetPixels32() : null;
            for (int i = 0; i < full.Length; i++)
            {
                // shown begins as a copy of the skin with every alpha set to zero, so nothing is
                // visible until Grow runs.
                shown[i] = full[i]; shown[i].a = 0;
                if (full[i].a == 0) continue;
                list.Add(i);
                // The copper value packs red as the high byte and green as the low byte into a
                // fraction below 1; for example r 128, g 0 gives 32768 / 65536 = 0.5.
                turns.Add(rust32 != null && rust32[i].a != 0 ? (rust32[i].r << 8 | rust32[i].g) / 65536f : Random.value);
            }
            order = list.ToArray(); turn = turns.ToArray();
            // Sorts the copper values ascending and moves the pixel indices in step, so order[i]
            // is the pixel whose value is turn[i].
            System.Array.Sort(turn, order);
            tex.SetPixels32(shown); tex.Apply(false);

            mat = MCItems.TexturedMat(tex, false);
            mat.name = "hnr_cuprum_golem";
            // Tints the shared material by the light at about 0.75 m above the feet; Teleport
            // samples it again after moving.
            mat.color = BazaarLight.Colour(transform.position + Vector3.up * 0.6f * C);

            // Every part must exist before the eyes are added, because the eyes are parented to
            // the head.
            foreach (var gp in cfg.parts) Part(gp);

            // two eyes that come on when it wakes
            if (parts.TryGetValue("head", out Transform head))
                foreach (float x in new[] { 1.5f, -1.5f })
                {
                    // The collider is removed at once, so the eye quads never catch raycasts meant
                    // for the hitbox.
                    var q = GameObject.CreatePrimitive(PrimitiveType.Quad);
                    DestroyImmediate(q.GetComponent<Collider>()); q.name = "Eye";
                    q.transform.SetParent(head, false);
                    // Eye centres lie at model x ±1.5, y 14.5, z 3.54 in golem space and are
                    // converted to world space before being attached to the drooped-free head, so
                    // they keep that world spot under the head's later rotation.
                    q.transform.position = transform.TransformPoint(new Vector3(x, 14.5f, 3.54f) * px);
                    q.transform.localRotation = Quaternion.Euler(0, 180, 0);
                    q.transform.localScale = Vector3.one * px;
                    q.GetComponent<Renderer>().sharedMaterial = new Material(Shader.Find("Sprites/Default")) { color = new Color(0.55f, 1f, 0.35f) };
                    q.SetActive(false);
                    eyes.Add(q);
                }

            // the box is only his body and stays off until he is set down asleep
            gameObject.layer = HnrBazaar.buttonLayer;
            // Box of 14 by height by 8 model units, standing on the feet; Struck raycasts against
            // it and Teleport enables it.
            var box = gameObject.AddComponent<BoxCollider>();
            box.center = new Vector3(0, cfg.height * 0.5f, 0) * px;
            box.size = new Vector3(14f, cfg.height, 8f) * px;
            box.enabled = false;
            hitbox = box;
            gameObject.AddComponent<ObjectTagger>().tags = new List<string> { "Button" };

            // asleep, the head hangs forward
            if (parts.TryGetValue("head", out Transform h0))
                h0.localRotation = Quaternion.Euler(SleepPitch, 0, 0);
        }

        /// <summary>
        /// Builds one child object per part, placed at its pivot, with the quad vertices given
        /// relative to that pivot and all parts sharing mat.
        /// </summary>
        void Part(GolemPart gp)
        {
            var t = new GameObject(gp.name).transform;
            t.SetParent(transform, false);
            t.localPosition = U(gp.pivot) * px;
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var tri = new List<int>();
            foreach (var q in gp.quads)
            {
                var verts = new Vector3[] { U(q.p[0]) * px, U(q.p[1]) * px, U(q.p[2]) * px, U(q.p[3]) * px };
                var coords = new Vector2[4];
                // UVs come from pixel coordinates on a 64-pixel sheet with v flipped; pixel (32,
                // 16) becomes (0.5, 0.75).
                for (int i = 0; i < 4; i++) coords[i] = new Vector2(q.uv[i][0] / 64f, 1f - q.uv[i][1] / 64f);
                Vector3 n = U(q.n);
                // U negates z, which mirrors the model, so the winding may end up facing away from
                // n; swapping corners 1 and 3 reverses it so both triangles face along the normal.
                if (Vector3.Dot(Vector3.Cross(verts[1] - verts[0], verts[2] - verts[0]), n) < 0)
                {
                    var t1 = verts[1]; verts[1] = verts[3]; verts[3] = t1;
                    var u1 = coords[1]; coords[1] = coords[3]; coords[3] = u1;
                }
                int b = v.Count;
                v.AddRange(verts); uv.AddRange(coords);
                // Each quad becomes two triangles, (0,1,2) and (0,2,3), offset by the vertices
                // already added.
                tri.AddRange(new[] { b, b + 1, b + 2, b, b + 2, b + 3 });
            }
            var mesh = new Mesh { name = "hnr_cuprum_" + gp.name };
            mesh.SetVertices(v); mesh.SetUVs(0, uv); mesh.SetTriangles(tri, 0);
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            t.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            t.gameObject.AddComponent<MeshRenderer>().sharedMaterial = mat;

            // A duplicate part name replaces the earlier entry here, though both child objects
            // remain.
            parts[gp.name] = t;
        }

        static Vector3 U(float[] p) { return new Vector3(p[0], p[1], -p[2]); }   // model space → Unity (+z is the front)

        /// <summary>Shows every pixel whose copper value is below k; at 1 or more, all of them.</summary>
        internal void Grow(float k)
        {
            if (tex == null) return;
            int want = System.Array.BinarySearch(turn, k); if (want < 0) want = ~want;
            if (k >= 1f) want = order.Length;
            if (want == grown) return;
            // Only the range between the old and new counts changes, so a call can reveal more
            // pixels or hide some again.
            for (int i = Mathf.Min(want, grown); i < Mathf.Max(want, grown); i++)
                shown[order[i]].a = (byte)(i < want ? 255 : 0);
            grown = want;
            tex.SetPixels32(shown); tex.Apply(false);
        }

        // the golem's height and middle, in its own scale
        internal float Height { get { return 22f * px; } }
        /// <summary>
        /// Centre of the body 9.5 model units above the feet, in world space; Teleport and Vanish
        /// centre their particle puffs on it.
        /// </summary>
        Vector3 Middle { get { return transform.TransformPoint(new Vector3(0, 9.5f, 0) * px); } }

        // The distance from its middle to the edge of its footprint in this direction.
        internal float Radius(Vector3 worldDir)
        {
            // Intersects the direction, in local space, with a rectangle of half-widths 8 by 4
            // model units. Along local x the result is 8 px; along the diagonal (0.707, 0, 0.707)
            // it is min(11.3, 5.66) px, so 5.66 px. Near-zero axes count as unbounded.
            Vector3 d = transform.InverseTransformDirection(worldDir);
            float hx = 8f * px, hz = 4f * px;
            float rx = Mathf.Abs(d.x) > 1e-4f ? hx / Mathf.Abs(d.x) : 1e9f;
            float rz = Mathf.Abs(d.z) > 1e-4f ? hz / Mathf.Abs(d.z) : 1e9f;
            return Mathf.Min(rx, rz);
        }

        readonly List<Transform> impaled = new List<Transform>();
        internal void Face(Vector3 at)
        {
            // Keeps only the horizontal offset so the golem turns about y alone, and leaves the
            // rotation alone when the point is within about a centimetre.
            Vector3 d = at - transform.position; d.y = 0;
            if (d.sqrMagnitude > 1e-4f) transform.rotation = Quaternion.LookRotation(d.normalized, Vector3.up);
        }

        internal void Teleport(Vector3 to, Quaternion rot)
        {
            Vector3 mid = Middle;
            CuprumForge.Play(CuprumForge.Portal, mid, 0.8f, 1f);
            Puff(mid);
            // Moves the golem up one level in the hierarchy while keeping its world pose; Wake
            // later needs a non-null parent to turn toward the player.
            transform.SetParent(transform.parent != null ? transform.parent.parent : null, true);
            transform.position = to + Vector3.up * Lift;
            transform.rotation = rot;
            if (mat != null) mat.color = BazaarLight.Colour(transform.position + Vector3.up * 0.6f * C);
            Puff(Middle);   // the middle has not moved relative to the body
            CuprumForge.Play(CuprumForge.Portal, to, 0.8f, 1.15f);
            asleep = true;
            if (hitbox != null) hitbox.enabled = true;
            if (forge != null) forge.CounterTaken(true);
        }

        static void Puff(Vector3 middle)
        {
            // the game's generic particle frames
            var frames = HerobrineFX.GenericFrames;
            if (frames == null || frames.Length == 0) return;
            var o = middle - Vector3.up * 0.5f * C;
            for (int i = 0; i < 48; i++)
            {
                var v = new Vector3(Random.Range(-0.45f, 0.45f), Random.Range(-0.35f, 0.35f), Random.Range(-0.45f, 0.45f)) * C;
                MCParticles.Portal(frames[Random.Range(0, frames.Length)], o, v);
            }
        }

        /// <summary>The body part closest to a point.</summary>
        Transform PartNear(Vector3 at)
        {
            Transform best = null; float bestD = float.MaxValue;
            foreach (var t in parts.Values)
            {
                var r = t.GetComponent<Renderer>();
                float d = r != null ? (r.bounds.ClosestPoint(at) - at).sqrMagnitude : (t.position - at).sqrMagnitude;
                if (d < bestD) { bestD = d; best = t; }
            }
            return best;
        }

        void WakeUp()
        {
            // The woken flag makes sure the coroutine starts once, even when a click, a strike and
            // damage arrive together.
            if (!asleep || woken) return;
            woken = true;
            StartCoroutine(Wake());
        }

        /// <summary>
        /// Seg maps t linearly from [a, b] to [0, 1] with clamping; Seg(0.4, 0.2, 0.6) is 0.5.
        /// </summary>
        static float Seg(float t, float a, float b) { return Mathf.Clamp01((t - a) / (b - a)); }
        static float Smooth(float x) { return x * x * (3 - 2 * x); }
        /// <summary>
        /// Eases with an overshoot: Back(0) is 0, Back(1) is 1, and Back(0.8) is about 1.053, so a
        /// motion passes its target slightly before settling.
        /// </summary>
        static float Back(float x) { x -= 1f; return 1f + 2.9f * x * x * x + 1.9f * x * x; }

        System.Collections.IEnumerator Wake()
        {
            Plugin.Log.LogInfo("[cuprum] the golem wakes");
            Texture2D lit = MinerPickaxe.Load(System.IO.Path.Combine(HNRMenu.Dir, "characters", "cuprum", "skin.png"));
            // The lit skin is used only when its width matches; dark is a copy of the full eyeless
            // skin, so the first swap shows the whole body whatever Grow had revealed.
            Color32[] litP = lit != null && lit.width == tex.width ? lit.GetPixels32() : null;
            Color32[] dark = (Color32[])full.Clone();

            parts.TryGetValue("head", out Transform head);
            parts.TryGetValue("right_arm", out Transform arm);
            parts.TryGetValue("left_arm", out Transform armL);

            // Pose at the start; every frame is built from these values, and only baseRot changes
            // later as the body turns.
            Vector3 basePos = transform.localPosition;
            Quaternion baseRot = transform.localRotation;
            Quaternion armRest = arm != null ? arm.localRotation : Quaternion.identity;

            CuprumForge.Play(CuprumForge.Wake, transform.position, 0.9f, 1f);

            // every sound cue of the wake, at the time it belongs to:
            // three swings, the wave, one step
            var cues = new List<(float t, AudioClip[] pool, float vol)>
            {
                (0.72f, CuprumForge.GolemSpin, 0.8f),
                (1.42f, CuprumForge.GolemSpin, 0.8f),
                (2.12f, CuprumForge.GolemSpin, 0.6f),
                (2.55f, CuprumForge.GolemWave, 0.9f),
                (4.58f, CuprumForge.GolemStep, 0.8f),
            };

            const float eyesAt = 0.05f;
            // Null until the first frame, so the texture and eyes are set on frame one; at t 0
            // that is the dark skin with the eyes off.
            bool? eyesOn = null;
            const float blinkFrom = 0.11f, blinkTo = 0.17f;   // the eyes flicker off once
            float trackYaw = 0f, trackPitch = 0f;

            for (float t = 0; t < 4.62f; t += Time.deltaTime)
            {
                bool awake = t >= eyesAt && !(t >= blinkFrom && t < blinkTo);
                // Walks backwards so cues can be removed while looping; a long frame that passes
                // several cue times plays all of them.
                for (int i = cues.Count - 1; i >= 0; i--)
                    if (t >= cues[i].t) { CuprumForge.Play(cues[i].pool, transform.position, cues[i].vol, 1f); cues.RemoveAt(i); }

                // the eyes coming on, and the flicker
                if (awake != eyesOn)
                {
                    eyesOn = awake;
                    if (litP != null) { tex.SetPixels32(awake ? litP : dark); tex.Apply(false); }
                    foreach (var e in eyes) e.SetActive(awake);
                }

                // the shiver as it wakes
                float shake = t < 0.22f ? 1f - t / 0.22f : 0f;

                // the head comes up out of its sleeping stoop
                float raise = Back(Seg(t, 0.2f, 0.6f));
                float pitch = Mathf.Lerp(SleepPitch, -5f, raise) + Mathf.Sin(t * 2.1f) * 1.2f;

                // the swings, the turn of the head and the arm coming up
                float spin = 48f * Back(Seg(t, 0.75f, 1.15f)) - 96f * Back(Seg(t, 1.45f, 1.9f)) + 48f * Back(Seg(t, 2.15f, 2.5f));
                float turn = 7f * Mathf.Sin(Seg(t, 0.75f, 1.15f) * Mathf.PI)
                           - 7f * Mathf.Sin(Seg(t, 1.45f, 1.9f) * Mathf.PI)
                           + 9f * Smooth(Seg(t, 2.15f, 2.5f)) * (1f - Smooth(Seg(t, 4.0f, 4.3f)));
                float lift = Back(Seg(t, 2.5f, 2.8f)) * (1f - Smooth(Seg(t, 4.0f, 4.25f)));

                // walking — the whole body rolls
                float walk = Seg(t, 2.8f, 4.0f) > 0 && t < 4f ? Mathf.Sin((t - 2.8f) / 1.2f * Mathf.PI * 2f * 3f) : 0f;
                float sway = spin * 0.22f;                       // the body follows the swing
                float tilt = -lift * 4f + walk * lift * 2.5f;    // leaning over as it stands, rolling as it steps
                float bounce = Mathf.Sin(Seg(t, 4.3f, 4.62f) * Mathf.PI) * 2.2f;   // one heavy step

                float hover = (Mathf.Sin(t * 2.6f) * 0.5f + 0.5f) * 0.3f + Mathf.Abs(walk) * lift * 0.4f;
                Vector3 drift = Random.insideUnitSphere * shake * 0.35f;

                // from the wave on, the body turns toward the player
                var p0 = ENT_Player.playerObject;
                if (t >= 2.5f && p0 != null && transform.parent != null)
                {
                    Vector3 want = p0.transform.position - transform.position;
                    want.y = 0;
                    if (want.sqrMagnitude > 1e-3f)
                    {
                        Quaternion aim = Quaternion.Inverse(transform.parent.rotation) * Quaternion.LookRotation(want.normalized, Vector3.up);
                        // Exponential smoothing that does not depend on frame rate; at 60 fps each
                        // frame covers about 6.4% of the remaining turn.
                        baseRot = Quaternion.Slerp(baseRot, aim, 1 - Mathf.Exp(-Time.deltaTime * 4f));
                    }
                }

                transform.localPosition = basePos + baseRot * (new Vector3(drift.x, hover + bounce, drift.z) * px);
                transform.localRotation = baseRot * Quaternion.Euler(0f, sway, tilt);

                // the head looks at the player
                var p = ENT_Player.playerObject;
                if (head != null && p != null && p.cam != null)
                {
                    // The camera is found relative to the head pivot in golem space; yaw is
                    // limited to ±55 and pitch to -30..20 degrees, then scaled to 60% and 70% so
                    // the head only partly follows.
                    Vector3 rel = transform.InverseTransformPoint(((Component)p.cam).transform.position) - head.localPosition;
                    float wantYaw = Mathf.Clamp(Mathf.Atan2(rel.x, rel.z) * Mathf.Rad2Deg, -55f, 55f);
                    float wantPitch = Mathf.Clamp(-Mathf.Atan2(rel.y, new Vector2(rel.x, rel.z).magnitude) * Mathf.Rad2Deg, -30f, 20f);
                    float k = 1 - Mathf.Exp(-Time.deltaTime * 6f);
                    trackYaw = Mathf.Lerp(trackYaw, wantYaw * 0.6f, k);
                    trackPitch = Mathf.Lerp(trackPitch, wantPitch * 0.7f, k);
                }

                // Head tracking fades in with raise, so it starts once the head lifts, and the
                // total yaw is clamped to ±80 degrees.
                if (head != null) head.localRotation = Quaternion.Euler(pitch + (trackPitch + 5f) * raise + walk * lift * 3f, Mathf.Clamp(spin + trackYaw * raise, -80f, 80f), turn + lift * 6f);

                // the arm that waves
                if (arm != null)
                {
                    Vector3 dir = new Vector3(0.62f + walk * 0.28f, 0.55f + lift * 0.1f, 0.62f).normalized;
                    // The arm blends from its rest pose toward pointing outward, forward and up by
                    // lift, which rises from 2.5 s and eases back after 4.0 s.
                    arm.localRotation = Quaternion.Slerp(armRest, Quaternion.FromToRotation(Vector3.down, dir), lift);
                }
                if (armL != null) armL.localRotation = Quaternion.Euler(-lift * 6f + Mathf.Sin(t * 2.6f) * 2f, 0f, -lift * 5f);

                yield return null;
            }

            // Runs once the 4.62-second loop ends; passing true also calls forge.Done.
            Vanish(true);
        }

        internal void Vanish(bool done)
        {
            // Effects and the release of stuck projectiles happen before Destroy, which also
            // removes the golem from live through OnDisable.
            Puff(Middle);
            CuprumForge.Play(CuprumForge.Portal, transform.position, 0.9f, 1.3f);
            if (forge != null) forge.CounterTaken(false);
            Impaled.LetGo(impaled, "cuprum");
            if (done && forge != null) forge.Done();
            Destroy(gameObject);
        }

        public GameObject GetGameObject() { return gameObject; }
        public ObjectTagger GetTagger() { return GetComponent<ObjectTagger>(); }

        // a melee swing whose reach passes through a sleeping golem wakes it
        internal static void Struck(HandItem_Melee m)
        {
            if (m != null) Struck(m.range);
        }
        internal static void Struck(float range)
        {
            // Runs at most once per frame and returns early when no golems exist or there is no
            // player camera.
            if (live.Count == 0 || struckFrame == Time.frameCount) return;
            var p = ENT_Player.playerObject;
            if (p == null || p.cam == null) return;
            struckFrame = Time.frameCount;
            var ray = new Ray(p.cam.transform.position, p.cam.transform.forward);
            // Loops over a copy, so changes to live during the loop cannot break it. A golem wakes
            // only if the camera ray meets its enabled hitbox within the weapon range plus half a
            // metre.
            foreach (var g in live.ToArray())
                if (g != null && g.asleep && !g.woken && g.hitbox != null && g.hitbox.enabled
                    && g.hitbox.Raycast(ray, out _, range + 0.5f)) g.WakeUp();
        }
        /// <summary>
        /// Clickable only in the window after Teleport and before waking.
        /// </summary>
        public bool CanInteract(Interaction info) { return asleep && !woken; }
        public void Interact(Clickable.InteractionInfo info) { WakeUp(); }

        /// <summary>
        /// Projectiles are stored against the nearest part so that Vanish can release them. Any
        /// damage wakes a sleeping golem, and the method returns false in every case.
        /// </summary>
        public bool Damage(Damageable.DamageInfo info)
        {
            // a projectile that hits stays stuck in the part it hit
            if (info != null && info.HasTag("projectile")) StartCoroutine(Impaled.Collect(transform, info.position,
                PartNear, ch => parts.ContainsValue(ch), impaled, "cuprum"));
            if (asleep && !woken) WakeUp();
            return false;
        }
    }
}
