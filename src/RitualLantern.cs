/*
 * Runs the lantern at the heart of the soul-torch ritual. Make builds it on a pillar top with its
 * own lamp and registers it in Live. Deposit takes a held torch and starts Fly, which animates the
 * torch into the lantern and only then counts it in lit; when lit reaches the number of spots,
 * Wake plays the awakening and makes the item pickable. Each frame, Update turns lit, flash and
 * wakeLevel into one light level and pushes it to the lamp, the body brightness and
 * Maze.SoulLight. busy blocks Deposit and InReach while an animation runs, and StandingTorch
 * reports taken torches through Live.TorchTaken.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace HerobrineNotRemoved
{
    // Where the soul torches are brought. It sits on top of the pillar and burns
    // brighter for each torch fed to it. With the last one in, it wakes, and then
    // it can be taken up.
    public class RitualLantern : MonoBehaviour
    {
        /// <summary>
        /// The one lantern that StandingTorch reports to: set at the end of Make, and cleared by
        /// OnDestroy only if no newer lantern has replaced it.
        /// </summary>
        internal static RitualLantern Live;
        // the light of the lantern, to the block, stepped by the torches fed
        private static readonly float[] Levels = { 2, 5, 7.5f, 10 };

        private Item_Object obj;
        private Renderer body;
        private CL_Lamp lamp;
        private Vector3 rest;
        /// <summary>
        /// While wakeLevel is zero or more it overrides the stepped level in Update; Wake sets it
        /// back to -1 when done.
        /// </summary>
        private float levelNow = -1, wakeLevel = -1;
        private List<Vector3> spots;
        /// <summary>
        /// Runs parallel to spots: gone[i] marks the torch at spots[i] as taken from its stand, and
        /// Update then skips its flame trail.
        /// </summary>
        private bool[] gone;
        /// <summary>
        /// Counts torches fed and is raised only at the end of Fly; it picks the Levels step
        /// (clamped to the last entry) and the lantern's texture state.
        /// </summary>
        private int lit;
        /// <summary>
        /// busy covers Fly and Wake; awake is set once Wake starts and is never cleared; taken
        /// starts the fade-out in Update.
        /// </summary>
        private bool busy, awake, taken;
        /// <summary>
        /// Adds up to 4 to the light level and decays at 1.6 per second in Update.
        /// </summary>
        private float flash;
        private float nextTrail, nextWhisper;

        // where the lantern is sounding from: it travels
        internal Vector3 Centre => obj != null ? obj.transform.position : rest;

        internal static void Make(Transform root, Vector3 top, List<Vector3> spots)
        {
            var holder = new GameObject("Ritual Lantern");
            holder.transform.SetParent(root, false);
            var r = holder.AddComponent<RitualLantern>();
            r.spots = spots;
            r.gone = new bool[spots.Count];
            // The item sits 0.3515625 above the given top; Wake returns it to rest, and Centre
            // falls back to rest once the item is gone.
            r.rest = top + Vector3.up * 0.3515625f;
            // Parented to root rather than to the holder, so destroying the holder in Update
            // leaves the item in place.
            var it = UnityEngine.Object.Instantiate<Item_Object>(MazeSoul.LanternObj, r.rest, root.rotation, root);
            it.itemData.itemAsset = MazeSoul.LanternObj;
            it.gameObject.SetActive(true);
            // Stays unpickable and kinematic until Wake finishes, so it holds still on the pillar.
            it.canPickup = false;
            var rb = it.GetComponent<Rigidbody>();
            if (rb != null) rb.isKinematic = true;
            r.obj = it;
            var bd = it.transform.Find("SoulLanternBody");
            r.body = bd != null ? bd.GetComponent<Renderer>() : null;

            var l = new GameObject("Soul Light");
            l.transform.SetParent(holder.transform, false);
            l.transform.position = r.rest;
            r.lamp = l.AddComponent<CL_Lamp>();
            r.lamp.lampActive = true;
            r.lamp.startColor = r.lamp.color = new Color(0.5f, 0.78f, 1f);
            r.lamp.bypassLightmap = 1f;
            r.lamp.emissiveMult = 1f;
            r.lamp.range = r.lamp.curRange = 2f;
            r.lamp.anim = CL_Lamp.Animations.ShakeProgressive;
            r.lamp.animSpeed = 5f;
            r.lamp.animAmplitude = 0.2f;
            r.lamp.flickerLerpSpeed = 8f;
            // Starts at texture state 0 and light level 2, and levelNow is matched to that so
            // Update does not ramp up from -1.
            r.Shown(0);
            Maze.SoulLight(Levels[0]);
            r.levelNow = Levels[0];
            Live = r;
        }

        private void OnDestroy()
        {
            if (Live == this) Live = null;
        }

        // the bare lantern is looked at and right in reach
        internal bool InReach()
        {
            Camera cam = Camera.main;
            // Nothing can be handed in while an animation runs or after the lantern has woken.
            if (cam == null || busy || awake || obj == null) return false;
            Vector3 to = Centre - cam.transform.position;
            // Distances are divided by 1.25 to give blocks. The lantern must be within 3.2 blocks
            // (4 units) and in front of the camera. The view ray must also pass within 0.55 blocks
            // of it; the cross product's length is that perpendicular distance, because forward
            // has unit length. For example, a lantern 3 units ahead and 0.5 aside is 0.4 blocks
            // off, which gives true.
            if (to.magnitude / 1.25f > 3.2f) return false;
            float off = Vector3.Cross(cam.transform.forward, to).magnitude / 1.25f;
            return Vector3.Dot(cam.transform.forward, to) > 0f && off < 0.55f;
        }

        private void Shown(int n)
        {
            // Reading material gives the renderer its own material instance, so swapping the
            // texture changes only this lantern.
            if (body != null) body.material.mainTexture = MazeSoul.LanternState(n);
        }

        // a torch has been taken back: the light is gone from the wall showing it
        internal void TorchTaken(int i)
        {
            // Marking the torch gone stops Update's flame trail toward its spot; the sound plays
            // at that stand.
            if (i >= 0 && i < gone.Length) gone[i] = true;
            MazeSoul.Play(MazeSoul.SoulSound, spots[i], 0.6f, 4f, Random.Range(0.9f, 1.1f));
        }

        internal void Deposit(Item it)
        {
            if (busy || awake) return;
            // busy is set before the item is discarded, so any further Deposit is ignored until
            // Fly ends.
            busy = true;
            Camera cam = Camera.main;
            // The flight starts at the hand holding the item: 0.6875 ahead and 0.375 down. It is
            // 0.375 to the right, or to the left when dir flips the sign for the left hand.
            float dir = MinerInv.HandHolding(it) == MinerInv.LeftId ? -1f : 1f;
            Vector3 from = cam.transform.position + cam.transform.forward * 0.6875f
                + cam.transform.right * (0.3f * dir * 1.25f) - cam.transform.up * 0.375f;
            MinerInv.Discard(it);
            StartCoroutine(Fly(from));
        }

        private IEnumerator Fly(Vector3 from)
        {
            // One block in world units; the offsets below are block fractions times B.
            float B = 1.25f;
            var g = new GameObject("Soul Torch Giving");
            g.transform.SetParent(transform, false);
            // the torch, shortened to nothing as it goes in, over its own unmoved bottom
            Mesh head = Maze.TorchMesh();
            var uv = new Vector2[head.vertexCount];
            // Every vertex gets the same uv2 from Maze.FullBright. The mesh is marked dynamic
            // because its vertices and uvs are rewritten every frame of the second phase.
            for (int i = 0; i < uv.Length; i++) uv[i] = Maze.FullBright;
            head.uv2 = uv;
            head.MarkDynamic();
            // v0 and t0 keep the original shape, and v and t are rebuilt from them each frame, so
            // the squashing never compounds.
            Vector3[] v0 = head.vertices, v = new Vector3[v0.Length];
            Vector2[] t0 = head.uv, t = new Vector2[t0.Length];
            // The torch height: ten sixteenths of a block, matching the 10/16 texture row tested
            // below.
            float whole = 0.78125f;
            var mo = new GameObject("Mesh");
            mo.transform.SetParent(g.transform, false);
            // The mesh is offset half a block in x and z under g, so g's position and spin act
            // about that point.
            mo.transform.localPosition = new Vector3(-0.5f, 0f, -0.5f) * B;
            mo.AddComponent<MeshFilter>().sharedMesh = head;
            var mr = mo.AddComponent<MeshRenderer>();
            mr.sharedMaterial = MazeSoul.TorchMat();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            if (Maze.LightmapIndex >= 0) { mr.lightmapIndex = Maze.LightmapIndex; mr.lightmapScaleOffset = new Vector4(1f, 1f, 0f, 0f); }
            // and the flame it carries, which goes with it
            var lo = new GameObject("Soul Torch Light");
            // The light is a child of the lantern holder, not of g, so each loop moves it on its
            // own.
            lo.transform.SetParent(transform, false);
            var tl = lo.AddComponent<CL_Lamp>();
            TorchHand.Style(tl, 1);
            // Full intensity and range are kept so that the second phase can fade from them.
            float fullInt = tl.intensity, fullRange = tl.range;
            // The light starts at the hand lamp, or at from when there is no camera.
            Vector3 start = Camera.main != null ? TorchHand.LampAt(Camera.main) : from;
            lo.transform.position = start;

            // Just above the lantern centre; the particles swirl into it.
            Vector3 seat = Centre + Vector3.up * (0.05f * B);
            Camera cam = Camera.main;
            Vector3 forward = cam != null ? cam.transform.position - Centre : Vector3.back;
            // Flattened to a horizontal direction toward the camera; it falls back to Vector3.back
            // when the camera is straight above or missing.
            forward.y = 0; forward = forward.sqrMagnitude > 1e-4f ? forward.normalized : Vector3.back;
            // The torch hangs 0.9375 toward the viewer and 0.25 above the lantern centre.
            Vector3 heldAt = Centre + forward * (0.75f * B) + Vector3.up * (0.2f * B);
            MazeSoul.Play(MazeSoul.SoulSound, from, 0.7f, 4f, Random.Range(1.1f, 1.25f));
            float t0v = Time.time;
            float spin = 0;
            // The tilt the torch starts at; it eases upright during the toss.
            Quaternion edge = Quaternion.Euler(35, 0, -20);
            while (Time.time - t0v < 0.5f)
            {
                float k = (Time.time - t0v) / 0.5f;
                // e eases out quadratically: at k = 0.5 it is already 0.75, so most of the travel
                // happens early. The sine term adds an arc that peaks 0.3125 up at mid-flight.
                float e = 1 - (1 - k) * (1 - k);
                g.transform.position = Vector3.Lerp(from, heldAt, e) + Vector3.up * (Mathf.Sin(k * Mathf.PI) * 0.25f * B);
                spin += Time.deltaTime * 90;
                g.transform.rotation = Quaternion.Slerp(edge, Quaternion.identity, e) * Quaternion.Euler(0, spin, 0);
                // The light travels from the hand lamp to the top of the torch.
                tl.transform.position = Vector3.Lerp(start, g.transform.position + Vector3.up * whole, e);
                yield return null;
            }
            // from there it goes down: gathering itself in
            MazeSoul.Play(MazeSoul.SoulSound, heldAt, 0.9f, 4f, Random.Range(0.8f, 0.9f));
            Sprite[] bits = MazeSoul.TorchBits();
            float t1 = Time.time, nextBit = 0, nextFlame = 0;
            while (Time.time - t1 < 1.3f)
            {
                float k = (Time.time - t1) / 1.3f;
                // ease is one minus smoothstep of k, running from 1 to 0, and top is the torch's
                // current height. For example, k = 0.5 gives ease 0.5 and top 0.390625.
                float ease = 1 - k * k * (3 - 2 * k);
                float top = whole * ease;
                for (int i = 0; i < v0.Length; i++)
                {
                    v[i] = v0[i]; t[i] = t0[i];
                    // Vertices above top are pulled down to it, flattening the upper part onto the
                    // unmoved base.
                    if (v0[i].y > top + 1e-5f)
                    {
                        // On quads that reach below half the torch height, which are the side
                        // faces, vertices at the 10/16 texture row get their uv cut in proportion.
                        // The sides then show a shorter slice of the texture instead of a squashed
                        // one; at top 0.390625 that row becomes 0.3125.
                        if (Mathf.Abs(t0[i].y - 10f / 16) < 1e-3f
                            && !(t0[i].y > 0.49f && t0[i].y < 0.51f))
                        {
                            if (RitualLantern.IsSide(v0, i, whole)) t[i].y = top / whole * (10f / 16);
                        }
                        v[i].y = top;
                    }
                }
                head.vertices = v; head.uv = t; head.RecalculateBounds();
                spin += Time.deltaTime * Mathf.Lerp(90, 400, k);
                // Jitter grows with k from 0.0045 to 0.0195 units, while the spin speeds up from
                // 90 to 400 degrees per second.
                g.transform.position = heldAt + Random.insideUnitSphere * (0.012f * B * (0.3f + k));
                g.transform.rotation = Quaternion.Euler(0, spin, 0);
                Vector3 at = g.transform.position + Vector3.up * top;
                lo.transform.position = at;
                // what is left of it fades out with what is left of it
                float fade = ease * ease * (3 - 2 * ease);
                tl.intensity = fullInt * fade;
                tl.range = tl.curRange = fullRange * Mathf.Lerp(0.15f, 1f, fade);
                tl.lampActive = fade > 0.01f;
                // Torch fragments spawn every 0.02 seconds and flames every 0.035 seconds, both
                // swirling toward seat; a null bits array or flame asset just skips them.
                if (Time.time >= nextBit && bits != null)
                {
                    nextBit = Time.time + 0.02f;
                    MCParticles.Swirl(MCParticles.One(bits[Random.Range(0, bits.Length)]),
                        at + Random.insideUnitSphere * (0.04f * B), seat, Random.Range(2f, 3.5f),
                        0.02f * B, 0.38f, Random.Range(0.025f, 0.04f),
                        Color.white);
                }
                if (Time.time >= nextFlame && MazeSoul.Flame != null)
                {
                    nextFlame = Time.time + 0.035f;
                    MCParticles.Swirl(MazeSoul.Flame, at + Random.insideUnitSphere * (0.05f * B), seat,
                        Random.Range(-3f, -2f), 0.03f * B,
                        0.43f, 0.045f, Color.white);
                }
                // Lifts flash toward 0.5 over the phase while Update keeps decaying it; the Max
                // stops it from sinking mid-phase.
                flash = Mathf.Max(flash, k * 0.5f);
                yield return null;
            }
            Destroy(tl.gameObject);
            Destroy(g);
            Destroy(head);
            // and the seat stays a moment, so what was in it is felt
            float wait = Time.time + 0.38f;
            while (Time.time < wait) yield return null;
            // The torch is counted only after the wait, so InReach and Deposit stay blocked for
            // the whole animation. lit picks the next Levels step and texture, flash 1 adds a
            // burst of 4 to the light, and the charge pitch rises 0.1 per torch, e.g. 1.2 for the
            // third.
            lit += 1;
            flash = 1f;
            Shown(lit);
            MazeSoul.Play(MazeSoul.Charge, Centre, 1f, 5f, 0.9f + lit * 0.1f);
            MazeSoul.Play(MazeSoul.SoulSound, Centre, 0.8f, 4f, Random.Range(0.85f, 1f));
            if (MazeSoul.Souls != null)
                for (int i = 0; i < 10; i++)
                    MCParticles.Soul(MazeSoul.Souls, Centre + Random.insideUnitSphere * (0.3f * B));
            Plugin.Log.LogInfo($"[soul] a torch in ({lit})");
            busy = false;
            // busy is cleared first, but Wake sets it again before its first yield when this was
            // the last torch.
            if (lit >= spots.Count) StartCoroutine(Wake());
        }

        // Whether the quad a vertex belongs to reaches below half the given height.
        private static bool IsSide(Vector3[] v, int i, float top)
        {
            // Assumes vertices come four to a quad, in order. Integer division finds the quad's
            // first index, e.g. i = 13 gives 12.
            int mine = i / 4 * 4;
            for (int k = 0; k < 4; k++) if (v[mine + k].y < top * 0.5f) return true;
            return false;
        }

        private IEnumerator Wake()
        {
            // the lantern rises and spins up while souls gather into it, flares,
            // and settles back where it sat
            awake = true;
            busy = true;
            float B = 1.25f;
            Transform o = obj.transform;
            Quaternion rot0 = o.rotation;
            float start = Time.time, nextSoul = 0, spin = 0;
            int beat = 0;
            while (Time.time - start < 1.9f)
            {
                float t = (Time.time - start) / 1.9f;
                // The lantern rises 0.5 units and reaches full height at t = 0.625 (about 1.19
                // seconds) because of the factor 1.6. The horizontal shake grows with t squared,
                // up to 0.015 units.
                o.position = rest + Vector3.up * (0.4f * B * Mathf.SmoothStep(0, 1, Mathf.Min(1, t * 1.6f)))
                    + (Vector3.right * Random.Range(-1f, 1f) + Vector3.forward * Random.Range(-1f, 1f))
                    * (0.012f * B * t * t);
                spin += Time.deltaTime * Mathf.Lerp(40, 720, t * t);
                o.rotation = rot0 * Quaternion.Euler(0, spin, 0);
                // Climbs from 10 to 13 with a sine pulse whose amplitude and frequency both grow
                // with t; Update copies it into the light each frame.
                wakeLevel = Mathf.Lerp(10, 13, t) + Mathf.Sin(Time.time * Mathf.Lerp(6, 30, t)) * 2 * t;
                if (Time.time >= nextSoul && MazeSoul.Souls != null)
                {
                    // Souls start on a ring 3.125 to 5.625 units out, from 0.75 below to 2.5 above
                    // the rest point, and swirl into the lantern. They spawn every 0.07 seconds at
                    // first, down to every 0.02.
                    nextSoul = Time.time + Mathf.Lerp(0.07f, 0.02f, t);
                    float a = Random.value * Mathf.PI * 2;
                    float r = Random.Range(2.5f, 4.5f) * B;
                    Vector3 from = rest + new Vector3(Mathf.Cos(a) * r, Random.Range(-0.6f, 2f) * B, Mathf.Sin(a) * r);
                    MCParticles.Swirl(MazeSoul.Souls, from, o.position, 2.6f, 0.04f * B,
                        Random.Range(0.8f, 1.3f), 0.09f, Color.white);
                }
                // Three power sounds play at t = 0, 1/3 and 2/3, pitched 0.9, 0.98 and 1.06; a
                // missing entry is passed as null.
                if (beat < 3 && t >= beat / 3f)
                {
                    MazeSoul.Play(new[] { MazeSoul.Power.Length > beat ? MazeSoul.Power[beat] : null }, o.position,
                        1f, 6f, 0.9f + beat * 0.08f);
                    beat++;
                }
                yield return null;
            }
            wakeLevel = 16f;
            MazeSoul.Play(MazeSoul.Activate, o.position, 1f, 8f, 0.85f);
            MazeSoul.Play(MazeSoul.SoulSound, o.position, 1f, 6f, 0.7f);
            if (MazeSoul.Souls != null)
                for (int i = 0; i < 40; i++) MCParticles.Soul(MazeSoul.Souls, o.position + Random.insideUnitSphere * (0.5f * B));
            if (MazeSoul.Flame != null)
                for (int i = 0; i < 24; i++) MCParticles.Sprite(MazeSoul.Flame, o.position, Random.onUnitSphere * (0.05f * B),
                    0, 0.9f, Random.Range(14, 24), 0.06f, Color.white);
            Vector3 high = o.position;
            float spinAt = spin, settleFrom = Time.time;
            // The first quarter turn at least 200 degrees past the current spin. For example,
            // spinAt 500 gives ceil(700/90) = 8 quarter turns, so 720.
            float endSpin = Mathf.Ceil((spinAt + 200) / 90f) * 90f;
            while (Time.time - settleFrom < 0.9f)
            {
                float s = Mathf.SmoothStep(0, 1, (Time.time - settleFrom) / 0.9f);
                o.position = Vector3.Lerp(high, rest, s);
                // The spin eases out to endSpin while the lantern sinks back and wakeLevel falls
                // from 16 to 10.
                o.rotation = rot0 * Quaternion.Euler(0, Mathf.Lerp(spinAt, endSpin, 1 - (1 - s) * (1 - s)), 0);
                wakeLevel = Mathf.Lerp(16f, 10f, s);
                yield return null;
            }
            // The exact rest pose is restored. wakeLevel -1 hands the light back to Update's
            // Levels step, which is 10 for a full lantern.
            o.position = rest;
            o.rotation = rot0;
            wakeLevel = -1;
            busy = false;
            // Only now can the lantern be picked up, and Taken is hooked to that event.
            obj.canPickup = true;
            obj.onPickup += Taken;
            Plugin.Log.LogInfo("[soul] the lantern is alight");
        }

        /// <summary>
        /// Unhooks itself so it runs once, lets the lantern fall freely, and sets taken so Update
        /// fades the light out. The body stays at 1.15, the same brightness Update gives at level
        /// 10.
        /// </summary>
        private void Taken(Item_Object o)
        {
            obj.onPickup -= Taken;
            MazeSoul.LanternTaken = true;
            MazeSoul.Play(MazeSoul.LanternSound, o.transform.position, 1f, 4f, 1f);
            var rb = o.GetComponent<Rigidbody>();
            if (rb != null) rb.isKinematic = false;
            MazeSoul.Lit(body, 1.15f);
            taken = true;
            if (lamp != null) lamp.lampActive = false;
            MazeThing.Instance?.Summon();
            Plugin.Log.LogInfo("[soul] the lantern taken up: it knows");
        }

        private void Update()
        {
            // Nothing runs once the item is gone.
            if (obj == null) return;
            if (taken)
            {
                // After pickup the level falls 25 per second, e.g. from 10 to zero in 0.4 seconds.
                // The holder is then destroyed, which clears Live.
                levelNow = Mathf.MoveTowards(levelNow, 0, Time.deltaTime * 25f);
                Maze.SoulLight(levelNow);
                if (levelNow <= 0) Destroy(gameObject);
                return;
            }
            // A flash of 1 decays to zero in 0.625 seconds.
            flash = Mathf.MoveTowards(flash, 0, Time.deltaTime * 1.6f);
            // During Wake the level follows wakeLevel exactly. Otherwise it eases at 14 per second
            // toward the step for lit plus the flash: just after the first torch that is 5 + 4 =
            // 9, settling back to 5. Maze.SoulLight is called only when the change exceeds 0.02.
            float want = wakeLevel >= 0 ? wakeLevel :
                Levels[Mathf.Min(lit, Levels.Length - 1)] + flash * 4f;
            if (Mathf.Abs(want - levelNow) > 0.02f)
            {
                levelNow = wakeLevel >= 0 ? want : Mathf.MoveTowards(levelNow, want, Time.deltaTime * 14f);
                Maze.SoulLight(levelNow);
            }
            // Body brightness is 0.25 plus 0.09 per level, with a Perlin flicker of up to 0.03
            // either way: level 2 gives about 0.43, level 10 about 1.15.
            float L = 0.25f + levelNow * 0.09f + (Mathf.PerlinNoise(Time.time * 3f, 0.3f) - 0.5f) * 0.06f;
            MazeSoul.Lit(body, L);
            if (lamp != null)
            {
                // Intensity is 0.05 plus 0.07 per level, capped at 1.2, and range is 1.5 plus 0.3
                // per level.
                lamp.intensity = Mathf.Clamp(0.05f + levelNow * 0.07f, 0f, 1.2f);
                lamp.range = lamp.curRange = 1.5f + levelNow * 0.3f;
            }
            Camera cam = Camera.main;
            // Within 31.25 units, since 31.25 squared is 976.5625.
            bool near = cam != null && (cam.transform.position - Centre).sqrMagnitude < 976.5625f;
            // Every 0.11 seconds, each torch still on its stand gets one flame drifting out from
            // the lantern along the level direction to its spot, showing which torches remain.
            if (!awake && near && Time.time >= nextTrail && MazeSoul.Flame != null)
            {
                nextTrail = Time.time + 0.11f;
                for (int i = 0; i < spots.Count; i++)
                {
                    if (gone[i]) continue;
                    Vector3 dir = spots[i] - Centre; dir.y = 0;
                    dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : Vector3.forward;
                    Vector3 from = Centre + Vector3.up * 0.25f + dir * 0.3125f
                        + Random.insideUnitSphere * 0.075f;
                    MCParticles.Sprite(MazeSoul.Flame, from, dir * 0.06875f + Vector3.up * 0.005f,
                        0, 0.985f, Random.Range(40, 56), 0.045f, Color.white);
                }
            }
            if (!awake && near && Time.time >= nextWhisper)
            {
                // The first near frame only schedules, since nextWhisper starts at zero; after
                // that a whisper plays every 8 to 15 seconds while near.
                if (nextWhisper > 0)
                    MazeSoul.Play(MazeSoul.Whisper, Centre, 0.5f, 3f,
                        Random.Range(0.9f, 1.05f));
                nextWhisper = Time.time + Random.Range(8f, 15f);
            }
        }
    }
}
