/*
 * Draws a rope of animated sprite beads hanging from a stuck spear, and reels it back in on
 * request. Start clones a rope template under the spear and anchors it at the spear's centre.
 * Update keeps that anchor following the spear and shortens the node spacing as SpearStuck.Loose
 * rises. LateUpdate reads the simulated nodes, eases and smooths them into a curve, lays beads
 * along its length and spawns motes. DrawIn sets the retracting flag, and a coroutine pulls the
 * rope in, destroys it and then runs the caller's callback.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using UnityEngine;

namespace HerobrineNotRemoved
{
    public class AidingRope : MonoBehaviour
    {
        // down in 0.4s, back out in 0.3

        private const float Retract = 0.3f;
        /// <summary>
        /// Seconds for the drawn line to grow to full length; Retract is the draw-in time and also
        /// scales the bead wobble and the retract swell.
        /// </summary>
        private const float Unroll = 0.4f;

        /// <summary>
        /// Catmull-Rom samples per node span, so N nodes yield (N-1)*4+1 curve points; for example,
        /// 5 nodes give 17.
        /// </summary>
        private const int Sub = 4;

        /// <summary>
        /// World distance between bead centres along the curve, and also the radius of the mote
        /// rings around the anchor.
        /// </summary>
        private const float Spacing = 0.085f;
        private const float BeadSize = 0.110f;
        /// <summary>
        /// Cap on the bead pool: once a line is longer than 109*0.085 = 9.265 units, it shows no
        /// more beads.
        /// </summary>
        private const int MaxBeads = 110;

        /// <summary>
        /// Handhold components under rope.meshRoot, cached by child index and rebuilt only when the
        /// child count changes.
        /// </summary>
        private CL_Handhold_Rope[] holds;
        private SpearStuck stuck;
        private Transform body;

        private GameObject ropeGo, lightGo;
        private ENV_Rope rope;
        private readonly List<Vector3> curve = new List<Vector3>();
        private readonly List<SpriteRenderer> beads = new List<SpriteRenderer>();
        /// <summary>
        /// Per-bead animation clock, kept parallel to beads by index.
        /// </summary>
        private readonly List<float> phase = new List<float>();

        // spring-eased anchors: the model snaps to its hand at pivot frequency and reads
        // as staircasing; this relaxes part of the way toward it each frame
        private Vector3[] eased = new Vector3[0];

        /// <summary>
        /// The template's node spacing, which is the full-length value that Loose scales down from.
        /// </summary>
        private float baseDistance;
        private float unroll, heat, boost, knotTurn, knotClock, motes, lastLoose;
        /// <summary>
        /// Fraction along the line where the held glow centres; it keeps its last value after
        /// release, so the glow fades in place.
        /// </summary>
        private float heatAt = 0.5f;
        private bool retracting, wasHeld;

        private static Material beadMat;

        /// <summary>
        /// True while the rope exists and is not being drawn in; it is also false when Start
        /// returned early.
        /// </summary>
        internal bool Live { get { return ropeGo != null && !retracting; } }

        private void Start()
        {
            stuck = GetComponent<SpearStuck>();
            body = transform.Find("SpearVoxels");
            // Without the template or the SpearStuck no rope is made, and the other methods exit
            // on the null ropeGo or rope.
            if (AidingRunes.RopeTemplate == null || stuck == null) return;

            Vector3 anchor = Centre();
            ropeGo = Instantiate(AidingRunes.RopeTemplate, anchor, Quaternion.identity, transform);
            ropeGo.name = "AidingRunes_Rope";
            ropeGo.SetActive(true);
            rope = ropeGo.GetComponent<ENV_Rope>();
            baseDistance = rope.nodeDistance;

            // Beads are parented here, so destroying this object in Drawing removes them all at
            // once.
            lightGo = new GameObject("AidingRunes_Light");
            lightGo.transform.SetParent(transform, false);

            Enchants.Play(AidingRunes.Up, anchor, 0.7f, 1f);
            Enchants.Play(AidingRunes.Hum, anchor, 0.5f, 1f);
            Plugin.Log.LogInfo("[runes] a rope let down");
        }

        private SpriteRenderer Bead(int i)
        {
            // Grows the pool lazily up to index i; the static material is created once and shared
            // by the beads of every rope.
            while (beads.Count <= i)
            {
                if (beadMat == null)
                {
                    beadMat = new Material(Shader.Find("Sprites/Default")) { name = "runes_bead" };
                }
                GameObject go = new GameObject("bead");
                go.transform.SetParent(lightGo.transform, false);
                SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
                sr.sharedMaterial = beadMat;
                sr.color = new Color(1f, 1f, 0.96f);   // near white, faintly warm
                beads.Add(sr);
                // A random start between 0 and 8 sets neighbouring beads animating and wobbling
                // out of step.
                phase.Add(UnityEngine.Random.value * 8f); // out of step with every neighbour
            }
            return beads[i];
        }

        // centre of the spear's voxels, or the transform when there is no renderer
        private Vector3 Centre()
        {
            Renderer r = body != null ? body.GetComponent<Renderer>() : null;
            return r != null ? r.bounds.center : transform.position;
        }

        /// <summary>
        /// A frozen scene, a missing game manager or the game's pause flag all count as paused.
        /// </summary>
        private bool Paused { get { return RhoScene.Frozen || CL_GameManager.gMan == null || CL_GameManager.gMan.isPaused; } }

        private void Update()
        {
            if (ropeGo == null || rope == null) return;
            ropeGo.transform.position = Centre();

            // the node spacing shrinks with how loose the spear has come
            if (retracting) return;
            // For example, base 0.1 at Loose 0.5 gives 0.05; the 0.02 floor stops the spacing
            // collapsing and is the same value Drawing lerps to.
            rope.nodeDistance = Mathf.Max(0.02f, baseDistance * (1f - stuck.Loose));
        }

        private void LateUpdate()
        {
            if (rope == null || lightGo == null || AidingRunes.EndRod.Length == 0) return;
            List<ENV_Rope_Node> nodes = rope.nodes;
            if (nodes == null || nodes.Count < 2) return;

            // A zero dt while paused freezes easing, unrolling, animation and heat, but the beads
            // are still placed every frame.
            float dt = Paused ? 0f : Time.deltaTime;
            Vector3 anchor = Centre();

            // ease the anchors toward the simulated nodes instead of taking the raw snap
            if (eased.Length != nodes.Count)
            {
                // The eased positions are re-seeded from the nodes whenever the count changes, so
                // anchors don't lerp in from the origin.
                eased = new Vector3[nodes.Count];
                for (int i = 0; i < nodes.Count; i++) eased[i] = nodes[i].position;
            }
            // Frame-rate independent relaxation: at 60 fps exp(-25/60) is about 0.66, so each node
            // closes about 34% of its gap per frame.
            float follow = 1f - Mathf.Exp(-dt * 25f);
            // The top anchor is pinned to the spear so the line never lags behind it.
            eased[0] = anchor;
            for (int i = 1; i < nodes.Count; i++) eased[i] = Vector3.Lerp(eased[i], nodes[i].position, follow);

            // smooth the eased nodes into a Catmull-Rom curve, Sub samples per span
            curve.Clear();
            for (int s = 0; s + 1 < eased.Length; s++)
            {
                // End spans reuse the first or last point as their missing neighbour.
                Vector3 p0 = eased[Mathf.Max(0, s - 1)];
                Vector3 p1 = eased[s];
                Vector3 p2 = eased[s + 1];
                Vector3 p3 = eased[Mathf.Min(eased.Length - 1, s + 2)];
                for (int k = 0; k < Sub; k++)
                {
                    curve.Add(CatmullRom(p0, p1, p2, p3, k / (float)Sub));
                }
            }
            // k stops short of 1, so the final node has to be added here.
            curve.Add(eased[eased.Length - 1]);

            float full = 0f;
            for (int i = 0; i + 1 < curve.Count; i++) full += Vector3.Distance(curve[i], curve[i + 1]);

            // the line unrolls over Unroll seconds instead of appearing fully in one frame
            unroll = Mathf.Min(1f, unroll + dt / Unroll);
            // Smoothstep of unroll: 0.25 shows 15.6% of the length and 0.5 shows half.
            float shown = full * (unroll * unroll * (3f - 2f * unroll));

            // a held bead owns the glow: whichever hand is on it, that one swells, focal like a lamp
            int held = -1;
            int holdCount = rope.meshRoot != null ? rope.meshRoot.transform.childCount : 0;
            if (holds == null || holds.Length != holdCount)
            {
                holds = new CL_Handhold_Rope[holdCount];
                for (int i = 0; i < holdCount; i++)
                {
                    holds[i] = rope.meshRoot.transform.GetChild(i).GetComponent<CL_Handhold_Rope>();
                }
            }
            // Only the first handhold that reports a hold counts.
            for (int i = 0; i < holdCount; i++)
            {
                CL_Handhold_Rope h = holds[i];
                if (h != null && h.GetHolding()) { held = i; break; }
            }
            if (held >= 0)
            {
                // The held handhold's centre as a fraction of the line: hold 2 of 10 gives 0.25.
                heatAt = (held + 0.5f) / Mathf.Max(1, holdCount);
                // Puffs only on the frame a hold starts, tracked through wasHeld.
                if (!wasHeld)
                {
                    // one puff of mote dust where it was grabbed
                    for (int i = 0; i < 14; i++)
                    {
                        AidingRunes.Mote(rope.meshRoot.transform.GetChild(held).position,
                            UnityEngine.Random.insideUnitSphere * 0.0625f,
                            UnityEngine.Random.Range(6, 12));
                    }
                }
            }
            wasHeld = held >= 0;

            // heat reaches full in 0.25 s and boost in about 0.17 s.
            heat = Mathf.MoveTowards(heat, held >= 0 ? 1f : 0f, dt * 4f);
            boost = Mathf.MoveTowards(boost, retracting ? 1f : 0f, dt * 6f);

            // beads face the camera and keep a fixed world-space size
            Camera cam = Camera.main;
            Quaternion within = cam != null ? cam.transform.rotation : Quaternion.identity;
            Sprite[] frames = AidingRunes.EndRod;

            // only as many beads as the shown length holds; the rest are hidden
            int shownCount = Mathf.Min(MaxBeads, Mathf.FloorToInt(shown / Spacing) + 1);
            int seg = 0;
            float walked = 0f;

            for (int i = 0; i < shownCount; i++)
            {
                float target = i * Spacing;
                // Targets only rise, so seg only advances, and the bound keeps seg+1 a valid
                // index.
                while (seg + 1 < curve.Count - 1 && walked + Vector3.Distance(curve[seg], curve[seg + 1]) < target)
                {
                    walked += Vector3.Distance(curve[seg], curve[seg + 1]);
                    seg++;
                }
                float segLen = Vector3.Distance(curve[seg], curve[Mathf.Min(seg + 1, curve.Count - 1)]);
                Vector3 pos = Vector3.Lerp(curve[seg], curve[Mathf.Min(seg + 1, curve.Count - 1)], segLen > 1e-5f ? Mathf.Clamp01((target - walked) / segLen) : 0f);

                SpriteRenderer sr = Bead(i);
                phase[i] = phase[i] + dt * 9f;
                // PingPong runs the frame index up to the last sprite and back, at 9 steps per
                // second; with a single sprite the index stays 0.
                int step = (int)Mathf.PingPong(phase[i], frames.Length - 1);
                sr.sprite = frames[Mathf.Clamp(step, 0, frames.Length - 1)];

                float beadFrac = full > 0.0001f ? target / full : 0f;
                // The swell falls linearly to zero at 0.12 of the line's length on either side of
                // heatAt.
                float focus = heat * Mathf.Clamp01(1f - Mathf.Abs(beadFrac - heatAt) / 0.12f);
                Vector3 wobble = new Vector3(
                    Mathf.PerlinNoise(phase[i] * Retract, i * 1.7f) - 0.5f,
                    Mathf.PerlinNoise(i * 1.3f, phase[i] * Retract) - 0.5f,
                    Mathf.PerlinNoise(phase[i] * 0.25f, i * 0.9f + 7f) - 0.5f) * 0.03f;

                sr.transform.SetPositionAndRotation(pos + wobble, within);
                // At full focus with no boost, the size is 0.11*1.5 = 0.165.
                sr.transform.localScale = Vector3.one * BeadSize * (1f + 0.5f * focus + Retract * boost);
                sr.enabled = true;
            }
            // Beads past the shown count stay pooled but disabled.
            for (int i = shownCount; i < beads.Count; i++) beads[i].enabled = false;

            // the lower end of the drawn line
            Vector3 stoneEnd = curve.Count > 0 ? PointAt(Mathf.Max(0f, (shownCount - 1) * Spacing)) : anchor;

            if (dt <= 0f) return; // nothing below runs while paused

            // motes circle the anchor in two tilted rings
            Vector3 aim = transform.forward;
            // side is perpendicular to the spear's forward; the right-axis fallback covers a
            // near-vertical spear, where the cross product with up vanishes.
            Vector3 side = Vector3.Cross(aim, Vector3.up);
            if (side.sqrMagnitude < 1e-4f) side = Vector3.Cross(aim, Vector3.right);
            side.Normalize();
            Vector3 tangent = Vector3.Cross(aim, side);
            knotTurn += dt * 6f; // rad/s
            // Fractional accumulator that spawns 48 motes per second, rising to 88 at full boost.
            knotClock += dt * (48f + 40f * boost);
            while (knotClock >= 1f)
            {
                int twist = UnityEngine.Random.Range(0, 2);
                Quaternion lean = Quaternion.AngleAxis(twist == 0 ? 30f : -30f, side);
                // Each ring turns its own way, and the 0 or π offset spreads motes to opposite
                // sides of the ring.
                float ang = knotTurn * (twist == 0 ? 1f : -1f) + UnityEngine.Random.Range(0, 2) * Mathf.PI + UnityEngine.Random.value * 0.25f;
                AidingRunes.Mote(anchor + lean * ((side * Mathf.Cos(ang) + tangent * Mathf.Sin(ang)) * Spacing), Vector3.zero, UnityEngine.Random.Range(3, 6));
                knotClock -= 1f;
            }

            // mote dust along the shown line, more for a longer line
            motes += dt * (1.5f + 1.5f * full);
            while (motes >= 1f)
            {
                AidingRunes.Mote(PointAt(UnityEngine.Random.value * shown), UnityEngine.Random.insideUnitSphere * 0.015f, UnityEngine.Random.Range(10, 18));
                motes -= 1f;
            }

            // a puff at the lower end while the line shortens
            float loose = stuck != null ? stuck.Loose : 0f;
            // Fires only on frames where Loose rose, and on about 60% of those.
            if (loose > lastLoose + 1e-4f && UnityEngine.Random.value < 0.6f)
            {
                AidingRunes.Mote(stoneEnd, Vector3.up * 0.0375f + UnityEngine.Random.insideUnitSphere * 0.025f, UnityEngine.Random.Range(5, 9));
            }
            lastLoose = loose;

            if (unroll < 1f)
            {
                AidingRunes.Mote(stoneEnd, UnityEngine.Random.insideUnitSphere * 0.025f, UnityEngine.Random.Range(5, 8));
            }
        }

        private Vector3 PointAt(float d)
        {
            // Walks the curve by arc length; a d past the end returns the last point, and an empty
            // curve returns the spear's position.
            float walked = 0f;
            for (int i = 0; i + 1 < curve.Count; i++)
            {
                float seg = Vector3.Distance(curve[i], curve[i + 1]);
                if (walked + seg >= d) return Vector3.Lerp(curve[i], curve[i + 1], seg > 1e-5f ? (d - walked) / seg : 0f);
                walked += seg;
            }
            return curve.Count > 0 ? curve[curve.Count - 1] : transform.position;
        }

        private static Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
        {
            float t2 = t * t, t3 = t2 * t;
            // Uniform Catmull-Rom: t=0 gives p1 and t=1 gives p2, so neighbouring spans join.
            return 0.5f * ((2f * p1) + (-p0 + p2) * t + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2 + (-p0 + 3f * p1 - 3f * p2 + p3) * t3);
        }

        internal void DrawIn(Action then)
        {
            // Repeat calls during a draw-in are ignored; the flag also stops Update's Loose rule
            // from fighting the lerp below.
            if (retracting) return;
            retracting = true;
            StartCoroutine(Drawing(then));
        }

        private IEnumerator Drawing(Action then)
        {
            Vector3 anchor = Centre();
            Enchants.Play(AidingRunes.Drain, anchor, 0.8f, 1.15f);

            // shrink the node spacing over Retract seconds
            float from = rope != null ? rope.nodeDistance : 0f;
            float t = 0f;
            while (t < Retract)
            {
                t += Time.deltaTime;
                if (rope != null) rope.nodeDistance = Mathf.Lerp(from, 0.02f, Mathf.Clamp01(t / Retract));
                yield return null;
            }

            // the burst goes where the anchor is now
            anchor = Centre();
            const int burst = 22;
            for (int i = 0; i < burst; i++)
            {
                AidingRunes.Mote(anchor, UnityEngine.Random.onUnitSphere * 0.0875f, UnityEngine.Random.Range(6, 12));
            }
            Enchants.Play(AidingRunes.Gone, anchor, 0.5f, 1.3f);

            if (ropeGo != null) UnityEngine.Object.Destroy(ropeGo);
            if (lightGo != null) UnityEngine.Object.Destroy(lightGo);
            // With rope null, Update and LateUpdate exit from now on.
            ropeGo = lightGo = null;
            rope = null;
            beads.Clear();

            // A callback that throws is logged with its message and does not escape the coroutine.
            try { then?.Invoke(); }
            catch (Exception e) { Plugin.Log.LogWarning("[runes] after the rope: " + e.Message); }
        }

        private void OnDestroy()
        {
            // Plays the closing sound only when the rope is torn away mid-life, not after a
            // draw-in and not while the scene unloads.
            if (ropeGo != null && !retracting && gameObject.scene.isLoaded)
            {
                Enchants.Play(AidingRunes.Gone, Centre(), 0.6f, 1f);
            }
        }
    }
}
