using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace HerobrineNotRemoved
{
    /// <summary>
    /// A drowned stuck through the chest on a trident.
    ///
    /// It hangs there swaying, and it is not dead: every so often it twitches or falls into a fit of
    /// thrashing, and it groans when you come near. Close up it turns its head to follow you and its
    /// eyes brighten; holding the trident makes it thrash in agony. Once the trident is gone it comes
    /// off, sinks tumbling in a trail of bubbles, and vanishes.
    ///
    /// The body is built from boxes on a 64x64 skin, one mesh per limb, posed by damped springs.
    /// </summary>
    public class ImpaledDrowned : MonoBehaviour
    {
        static Texture2D skinTex;
        static Material mat;
        static Texture2D[] eyes;            // glow levels, 0 = dark beads
        const int EyeLevels = 6;
        /// <summary>
        /// Empty arrays stand in until the coroutines finish, so calls to Say before then have no
        /// clip to choose from.
        /// </summary>
        static AudioClip[] groan = new AudioClip[0], pain = new AudioClip[0], scream = new AudioClip[0];
        /// <summary>
        /// Set once and never cleared, so the clips are requested at most once per session, even if
        /// a later hang finds them still empty.
        /// </summary>
        static bool loading;

        /// <summary>
        /// S converts model pixels to metres: 2.4375 / 32 ≈ 0.076 m per pixel, so a 12-pixel limb
        /// is about 0.91 m long.
        /// </summary>
        const float Height = 2.4375f, S = Height / 32f;  // ~2.44 m tall over 32 model pixels
        const int N = 16;
        const float PinY = 18;                          // chest, in pixels above the cube's own origin
        const float Back = 6.8f, HeadDown = 2.6f;
        const float SeeFull = 6f, SeeNone = 18f, GroanNear = 15f;   // metres: fully watching → not at all; groans within
        const float FallTime = 0.6f, VanishTime = 0.2f;
        const float Gravity = 30f;
        internal const float TellAfter = 2.4f;

        enum J
        {
            HeadX, HeadY, HeadZ, RArmX, RArmY, RArmZ, LArmX, LArmY, LArmZ,
            RLegX, RLegY, LLegX, LLegY, Roll, TiltX, TiltY, Count
        }

        // Relaxed: head down a touch, arms and legs hanging.
        static readonly float[] Rest =
        {
            0.4f, 0f, 0.14f, -1.45f, 0.2f, 0f, -1.45f, -0.2f, 0f, -1.35f, 0.08f, -1.35f, -0.08f, 0f, 0f, 0f
        };
        static readonly float[] Drift =             // tiny idle breathing on every joint
        {
            0.08f, 0.16f, 0.08f, 0.15f, 0.1f, 0.06f, 0.15f, 0.1f, 0.06f, 0.1f, 0.05f, 0.1f, 0.05f, 0.05f, 0.012f, 0.012f
        };
        static readonly float[] Thrash =            // how hard each joint joins the fit
        {
            0.5f, 0.65f, 0.35f, 1.05f, 0.5f, 0.4f, 1.05f, 0.5f, 0.4f, 0.85f, 0.3f, 0.85f, 0.3f, 0.3f, 0.06f, 0.06f
        };
        /// <summary>
        /// Lo and Hi bound each joint's target in radians; Lo must stay below Hi at every index, or
        /// Clamp pins the joint to one edge.
        /// </summary>
        static readonly float[] Lo = { -0.10f, -0.9f, -0.5f, -2.9f, -0.9f, -1.0f, -2.9f, -0.9f, -1.0f, -2.1f, -0.5f, -2.1f, -0.5f, -0.5f, -0.1f, -0.1f };
        static readonly float[] Hi = { 1.10f, 0.9f, 0.5f, -0.25f, 0.9f, 1.0f, -0.25f, 0.9f, 1.0f, -0.3f, 0.5f, -0.3f, 0.5f, 0.5f, 0.1f, 0.1f };

        /// <summary>
        /// Every per-joint array, including the static tables, is indexed by J and must keep the
        /// (int)J.Count entries in the order of that enum.
        /// </summary>
        float[] ang = new float[(int)J.Count], vel = new float[(int)J.Count], want = new float[(int)J.Count];
        float[] seed = new float[(int)J.Count];

        Transform spear, spearBody, pin, model, head, body, armR, armL, legR, legL;
        List<Mesh> parts = new List<Mesh>();
        CL_Handhold hold;
        Vector3 restLocal;          // the trident voxel-body's rest, so its own slow slide can be borrowed
        Vector3 anchorLocal;        // the impalement point on the trident, in its own frame
        Vector3 slide;              // how far down the haft it has dropped, smoothed
        Quaternion baseLocal;       // pin rotation relative to the trident (belly outward, head up)
        Vector3 up;                 // outward from the trident’s base, in world space

        float watch;                // 1 once you are close, 0 far off
        float agony;                // smoothed, while it is being held
        float fit = 0f, fitPeak = 0f, fitEnd = -1f;
        float nextFit, nextTwitch, nextGroan, nextPain, nextBubble;
        int eyeShown = -1;

        bool falling, vanishing;
        float fallT, vanishT, spin;
        Vector3 fallVel, spinAxis;

        static void Load()
        {
            if (loading || Plugin.Instance == null) return;
            loading = true;
            string dir = Path.Combine(Plugin.AssetDir, "miner", "voice_drowned");
            Plugin.Instance.StartCoroutine(Drowned.Clips(dir, "ambient", 5, c => groan = c));
            Plugin.Instance.StartCoroutine(Drowned.Clips(dir, "pain", 3, c => pain = c));
            Plugin.Instance.StartCoroutine(Drowned.Clips(dir, "scream", 2, c => scream = c));
        }

        static bool Art()
        {
            if (mat != null) return true;
            skinTex = MinerPickaxe.Load(Path.Combine(Plugin.AssetDir, "miner", "trident", "drowned_body.png"));
            if (skinTex == null) return false;                      // nothing to wear, decline
            skinTex.filterMode = FilterMode.Point;
            skinTex.wrapMode = TextureWrapMode.Clamp;
            // A fresh material is built from the world material where one exists, so the texture
            // and emission changes here never reach the shared one.
            mat = new Material(MCItems.WorldMat != null ? MCItems.WorldMat : new Material(Shader.Find("Standard")))
            {
                name = "impaled_drowned", mainTexture = skinTex
            };
            mat.mainTextureScale = Vector2.one;
            mat.mainTextureOffset = Vector2.zero;
            if (mat.HasProperty("_Color")) mat.color = Color.white;
            // The glowing-eye copies are only built when the shader has an emission slot;
            // otherwise eyes stays null and Eyes does nothing.
            if (mat.HasProperty("_Emission"))
            {
                Color32[] px = skinTex.GetPixels32();
                int w = skinTex.width, h = skinTex.height;
                eyes = new Texture2D[EyeLevels];
                for (int li = 0; li < EyeLevels; li++)
                {
                    // The levels run evenly from 0.45 to 1.1 brightness: 0.45, 0.58, 0.71, 0.84,
                    // 0.97, 1.1.
                    float level = Mathf.Lerp(0.45f, 1.1f, li / (float)(EyeLevels - 1));
                    var out2 = new Color32[px.Length];
                    for (int i = 0; i < px.Length; i++)
                    {
                        Color c = px[i];
                        // GetPixels32 starts at the bottom row, so row index i / w is flipped to
                        // count from the top of the skin.
                        int col = i % w, rowTop = h - 1 - i / w;    // the eye row, counted from the top
                        bool isEye = col >= 8 && col < 16 && rowTop == 12 && c.r > 0.45f && c.g > 0.8f;
                        Color e = isEye ? c * level : c * 0.07f;    // everything but the eyes nearly dark
                        out2[i] = (Color32)new Color(e.r, e.g, e.b, c.a);
                    }
                    eyes[li] = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
                    eyes[li].SetPixels32(out2);
                    eyes[li].Apply(false);
                }
            }
            return true;
        }

        /// <summary>
        /// Put the body on the trident. <paramref name="up"/> is the outward direction in world space and
        /// <paramref name="along"/> the direction its head points, from which its own frame is taken.
        /// </summary>
        internal static ImpaledDrowned Hang(GameObject spearGo, Transform parent, Vector3 up, Vector3 along)
        {
            if (spearGo == null || !Art())
            {
                Plugin.Log.LogWarning("[impaled] not hung: " + (spearGo == null ? "no trident" : "drowned_body.png missing"));
                return null;                                        // no body, and no reason to fail the caller over it
            }
            Load();
            var go = new GameObject("Impaled Drowned");
            go.transform.SetParent(parent, false);
            var d = go.AddComponent<ImpaledDrowned>();
            // along is flattened onto the plane perpendicular to up, so LookRotation gets an up
            // direction at right angles to its forward.
            d.Build(spearGo.transform, up.normalized, Vector3.ProjectOnPlane(along, up).normalized);
            return d;
        }

        void Build(Transform sp, Vector3 upDir, Vector3 along)
        {
            spear = sp;
            up = upDir;
            hold = sp.GetComponent<CL_Handhold>();
            spearBody = sp.Find("SpearVoxels");
            if (spearBody != null) restLocal = spearBody.localPosition;

            // The impalement point, in the trident’s own frame, recorded once at rest — the chest sits on the haft.
            Quaternion outward = Quaternion.LookRotation(-upDir, along);    // belly toward -z
            // The chest sits Back model pixels behind the trident origin along -up, 6.8 * 0.076 ≈
            // 0.52 m.
            Vector3 hole = sp.position - upDir * Back * S;
            anchorLocal = sp.InverseTransformPoint(hole);
            // Stored relative to the trident so the body follows later turns of the trident
            // instead of holding a world rotation.
            baseLocal = Quaternion.Inverse(sp.rotation) * outward;

            pin = new GameObject("Pin").transform;
            pin.SetParent(transform, false);
            pin.SetPositionAndRotation(hole, outward);

            model = new GameObject("Model").transform;
            model.SetParent(pin, false);
            // Lowers the model so the point PinY pixels up it, the chest, lands on the pin, and
            // the body turns about the haft.
            model.localPosition = new Vector3(0f, -PinY * S, 0f);   // the chest at the pin

            legR = Part("LegR", new Vector3(-2f, -12f, -2f), new Vector3(4, 12, 4), 0, 16);
            legL = Part("LegL", new Vector3(-2f, -12f, -2f), new Vector3(4, 12, 4), 16, 48);
            armR = Part("ArmR", new Vector3(-1f, -10f, -2f), new Vector3(4, 12, 4), 40, 16);
            armL = Part("ArmL", new Vector3(-3f, -10f, -2f), new Vector3(4, 12, 4), 32, 48);
            body = Part("Body", new Vector3(-4f, -12f, -2f), new Vector3(8, 12, 4), 16, 16);
            head = Part("Head", new Vector3(-4f, 0f, -4f), new Vector3(8, 8, 8), 0, 0);

            for (int i = 0; i < (int)J.Count; i++)
            {
                seed[i] = UnityEngine.Random.Range(0f, 500f);
                // Starting the angles at the targets means no spring jolts on the first frame.
                ang[i] = want[i] = Rest[i];
            }
            // Fits, twitches and groans start at staggered random times, so bodies hung together
            // do not move in step.
            float now = Time.time;
            nextFit = now + UnityEngine.Random.Range(4f, 9f);
            nextTwitch = now + UnityEngine.Random.Range(0.5f, 2f);
            nextGroan = now + UnityEngine.Random.Range(2f, 5f);
            Pose();
            Plugin.Log.LogInfo("[impaled] a drowned on the trident under the island");
        }

        Transform Part(string name, Vector3 min, Vector3 size, int u, int v)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(model, false);
            go.transform.localScale = Vector3.one * S;
            var verts = new List<Vector3>(); var uvs = new List<Vector2>(); var tris = new List<int>();
            Herobrine.Box(verts, uvs, tris, min, size, u, v, 64, 64);   // 64x64 skin sheet
            var mesh = new Mesh { name = name };
            mesh.SetVertices(verts); mesh.SetUVs(0, uvs); mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            parts.Add(mesh);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            return go.transform;
        }

        void OnDestroy()
        {
            // The meshes were created in code and do not go away with the GameObject, so each is
            // destroyed here.
            foreach (Mesh m in parts) if (m != null) Destroy(m);
            parts.Clear();
        }

        static float Noise(float s, float t) { return Mathf.PerlinNoise(s, t) * 2f - 1f; }

        void Update()
        {
            if (pin == null) return;
            // Capped at 0.05 s, so after a hitch the timers and springs advance by one short step
            // instead of a jump.
            float dt = Mathf.Min(Time.deltaTime, 0.05f), now = Time.time;

            if (!falling && spear == null) BeginFall();             // trident gone: let go
            if (falling) { Fall(dt, now); return; }

            Camera cam = Camera.main;
            // With no camera, the eye is placed about 1.7 km away, so watch tends to 0 and the
            // player is never within groan range.
            Vector3 eye = cam != null ? cam.transform.position : pin.position + Vector3.one * 1000f;
            float dist = Vector3.Distance(eye, pin.position);
            float target = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(SeeFull, SeeNone, dist));
            // Fade-in runs at FallTime per second, 0.6, so full attention takes about 1.7 s;
            // fade-out at 0.35 per second takes about 2.9 s.
            watch = Mathf.MoveTowards(watch, target, dt * (target > watch ? FallTime : 0.35f));

            bool held = false;
            // An exception while reading the handhold is treated as not held.
            try { held = hold != null && hold.GetHolding(); } catch { }
            agony = Mathf.MoveTowards(agony, held ? 1f : 0f, dt * (held ? 5f : 0.8f));
            if (held && now >= nextPain) { nextPain = now + UnityEngine.Random.Range(0.9f, 1.6f); Say(pain, 1f, 6f); }

            // A negative fitEnd means no fit is running; a new one starts only after the previous
            // one has fully settled.
            if (fitEnd < 0f && now >= nextFit)
            {
                fitEnd = now + UnityEngine.Random.Range(1.1f, 2.4f);
                fitPeak = UnityEngine.Random.Range(0.65f, 1f);
                for (int i = 0; i < (int)J.Count; i++) vel[i] += UnityEngine.Random.Range(-1f, 1f) * Thrash[i] * 9f;
                if (dist < SeeNone + 4.5f && UnityEngine.Random.value < 0.6f) Say(pain, 0.9f, 5f);
            }
            if (fitEnd >= 0f)
            {
                float left = fitEnd - now;
                // The fit ramps toward its peak until 0.45 s are left, then eases back to 0 more
                // slowly.
                fit = Mathf.MoveTowards(fit, left > 0.45f ? fitPeak : 0f, dt * (left > 0.45f ? 7f : 1.6f));
                if (left <= 0f && fit <= 0.01f) { fitEnd = -1f; nextFit = now + (watch > 0.3f ? UnityEngine.Random.Range(4f, 8f) : UnityEngine.Random.Range(7f, 14f)); }
            }
            float thrash = Mathf.Max(fit, agony);

            if (now >= nextTwitch)
            {
                nextTwitch = now + UnityEngine.Random.Range(0.5f, 2.6f) * (watch > 0.5f ? 1.4f : 1f);
                // The upper bound is exclusive, so a twitch only hits the arm and leg joints,
                // RArmX to LLegY, never the head or trunk.
                int j = UnityEngine.Random.Range(3, 13);
                vel[j] += (UnityEngine.Random.value < 0.5f ? -1f : 1f) * UnityEngine.Random.Range(3f, 8f);
                vel[(int)J.Roll] += UnityEngine.Random.Range(-0.5f, 0.5f);
                if (UnityEngine.Random.value < 0.4f) vel[(int)J.HeadY] += UnityEngine.Random.Range(-2.5f, 2.5f);
            }

            if (dist < GroanNear && now >= nextGroan)
            {
                nextGroan = now + UnityEngine.Random.Range(4.5f, 10f);
                Say(groan, 0.85f, 4f);
            }
            else if (dist >= GroanNear && nextGroan < now + 2f) nextGroan = now + UnityEngine.Random.Range(2f, 4f);

            // What the limbs are trying to do, before the springs get there. The swing settles as you
            // walk up to it.
            float freeze = 1f - 0.6f * watch;
            for (int i = 0; i < (int)J.Count; i++)
            {
                float sway = Noise(seed[i], now * 0.35f) * 1.4f;
                float jitter = Noise(seed[i] + 37f, now * 3.3f) * 0.7f + Noise(seed[i] + 71f, now * 7.7f) * 0.3f;
                // The idle sway shrinks as the body watches you, down to 40% of its size, while
                // the jitter grows with the thrashing.
                want[i] = Rest[i] + sway * Drift[i] * freeze + jitter * 1.7f * Thrash[i] * thrash;
            }
            if (watch > 0.001f)
            {
                // The head turns and tips toward you.
                Vector3 to = model.InverseTransformDirection(eye - head.position);
                float yaw = Mathf.Clamp(Mathf.Atan2(to.x, to.z), -0.9f, 0.9f);
                float pitch = Mathf.Clamp(Mathf.Atan2(-to.y, new Vector2(to.x, to.z).magnitude), -0.1f, 1.1f);
                float look = 0.65f * watch * (1f - thrash);
                want[(int)J.HeadY] = Mathf.Lerp(want[(int)J.HeadY], yaw, look);
                want[(int)J.HeadX] = Mathf.Lerp(want[(int)J.HeadX], pitch, look);
                // The head tilts against the direction of the yaw; at exactly zero yaw it tips one
                // fixed way.
                want[(int)J.HeadZ] += 0.22f * watch * Mathf.Sign(yaw == 0f ? 1f : -yaw) * (1f - thrash);
            }
            for (int i = 0; i < (int)J.Count; i++) want[i] = Mathf.Clamp(want[i], Lo[i], Hi[i]);

            Springs(dt, thrash, watch);
            // The springs may overshoot their targets, but only by 0.15 rad past either limit.
            for (int i = 0; i < (int)J.Count; i++) ang[i] = Mathf.Clamp(ang[i], Lo[i] - 0.15f, Hi[i] + 0.15f);

            // It follows the trident voxels' own slide down the haft, smoothed.
            if (spearBody != null)
            {
                Vector3 tl = spearBody.localPosition;

                // A frame-rate independent ease: about 1 - e^(-0.25) ≈ 22% of the gap closed in a
                // 1/60 s frame.
                slide = Vector3.Lerp(slide, tl - restLocal, 1f - Mathf.Exp(-dt * 15f));
            }

            // It rides the trident, shaken where it hangs by the thrashing.
            Vector3 shake = new Vector3(Noise(seed[0] + 9f, now * 11f), Noise(seed[1] + 9f, now * 11f), Noise(seed[2] + 9f, now * 13f) * 1.5f) * (0.35f * S * thrash);
            // The shake is built in the pin frame and then turned into world space; its size is at
            // most about 0.03 m at full thrash.
            pin.position = spear.TransformPoint(anchorLocal + slide) + spear.rotation * baseLocal * shake;
            pin.rotation = spear.rotation * baseLocal * Quaternion.Euler(ang[(int)J.TiltX] * Mathf.Rad2Deg, ang[(int)J.TiltY] * Mathf.Rad2Deg, ang[(int)J.Roll] * Mathf.Rad2Deg);

            Pose();
            Eyes(watch);

            // A thin stream of bubbles, more of it the worse it is.
            if (now >= nextBubble)
            {
                nextBubble = now + Mathf.Lerp(2.5f, 0.25f, thrash) * UnityEngine.Random.Range(0.6f, 1.4f);
                Trident.BubbleAt(pin.position - up * 2.5f * S + UnityEngine.Random.insideUnitSphere * S * 1.5f, Vector3.zero);
            }
        }

        void Springs(float dt, float thrash, float watching)
        {
            // About one substep per 1/120 s: the 0.05 s cap gives 6 substeps, each 1/120 s.
            int steps = Mathf.Max(1, Mathf.CeilToInt(dt * 120f));       // substeps, so a long frame can't blow up
            float sub = dt / steps;
            for (int s = 0; s < steps; s++)
                for (int i = 0; i < (int)J.Count; i++)
                {
                    float stiff = i <= (int)J.HeadZ ? Mathf.Lerp(Mathf.Lerp(45f, 16f, watching), 200f, thrash)   // head, loose
                                                    : i >= (int)J.Roll ? Mathf.Lerp(40f, 180f, thrash)            // trunk
                                                    : Mathf.Lerp(70f, 260f, thrash);                               // arms and legs
                    float damp = i <= (int)J.HeadZ ? 0.8f : i >= (int)J.Roll ? 0.5f : 0.42f;
                    // A damped spring; with damp below 1 the joint overshoots a little before it
                    // settles.
                    float acc = stiff * (want[i] - ang[i]) - 2f * Mathf.Sqrt(stiff) * damp * vel[i];
                    vel[i] += acc * sub;
                    ang[i] += vel[i] * sub;
                }
        }

        void Pose()
        {
            Pose(head, 0f, 0f, -HeadDown, ang[(int)J.HeadX], ang[(int)J.HeadY], ang[(int)J.HeadZ]);
            Pose(body, 0f, 0f, 0f, 0f, 0f, 0f);
            Pose(armR, -5f, 2f, 0f, ang[(int)J.RArmX], ang[(int)J.RArmY], ang[(int)J.RArmZ]);
            Pose(armL, 5f, 2f, 0f, ang[(int)J.LArmX], ang[(int)J.LArmY], ang[(int)J.LArmZ]);
            Pose(legR, -1.9f, 12f, 0f, ang[(int)J.RLegX], ang[(int)J.RLegY], 0f);
            Pose(legL, 1.9f, 12f, 0f, ang[(int)J.LLegX], ang[(int)J.LLegY], 0f);
        }

        static void Pose(Transform part, float x, float y, float z, float xRot, float yRot, float zRot)
        {
            // The offsets are in model pixels from the top of a 24-pixel-high frame, mirrored on x
            // and z to match the model's facing.
            part.localPosition = new Vector3(-x, 24f - y, -z) * S;
            part.localRotation = Quaternion.AngleAxis(zRot * Mathf.Rad2Deg, Vector3.forward) * Quaternion.AngleAxis(yRot * Mathf.Rad2Deg, Vector3.up) * Quaternion.AngleAxis(xRot * Mathf.Rad2Deg, Vector3.right);
        }

        void Eyes(float k)
        {
            if (eyes == null) return;
            // watch 0.5 rounds to level 3 of 0 to 5; the texture is only set again when the level
            // changes.
            int level = Mathf.Clamp(Mathf.RoundToInt(k * (EyeLevels - 1)), 0, EyeLevels - 1);
            if (level == eyeShown) return;
            eyeShown = level;
            mat.SetTexture("_Emission", eyes[level]);
        }

        void Say(AudioClip[] set, float vol, float near)
        {
            if (head != null) HerobrineFX.PlayNear(set, head.position, vol, near, UnityEngine.Random.Range(0.82f, 1f));
        }

        float screamAt = -1f;           // the cry sent just after the first pain

        /// <summary>
        /// Let go: the body comes off the point, sinking and tumbling, eyes lit, a plume of bubbles all
        /// the way down. Then it is gone.
        /// </summary>
        void BeginFall()
        {
            falling = true;
            fallT = 0f;
            fallVel = -up * 2.4f + Vector3.ProjectOnPlane(UnityEngine.Random.insideUnitSphere, up) * 0.8f;
            // This axis is zero if the pin is still lined up with up, so a random axis is taken
            // instead.
            spinAxis = Vector3.Cross(up, pin.up).normalized;        // it comes away with it still turning
            if (spinAxis.sqrMagnitude < 0.5f) spinAxis = UnityEngine.Random.onUnitSphere;
            spinAxis = (spinAxis + UnityEngine.Random.insideUnitSphere * 0.35f).normalized;
            spin = 70f;                                             // deg/sec
            for (int i = 0; i < (int)J.Count; i++) vel[i] += UnityEngine.Random.Range(-1f, 1f) * 10f;
            Say(pain, 1f, 7f);
            screamAt = Time.time + 0.12f;
            for (int i = 0; i < 10; i++) Trident.BubbleAt(pin.position + UnityEngine.Random.insideUnitSphere * S * 3f, UnityEngine.Random.insideUnitSphere * 0.05f);
            Eyes(1f);
        }

        void Fall(float dt, float now)
        {
            fallT += dt;
            if (screamAt >= 0f && now >= screamAt) { screamAt = -1f; Say(scream, 1f, 8f); }

            if (!vanishing)
            {
                // The fall starts 2.4 m/s outward and gains 30 m/s² for 0.6 s, about 20 m/s by the
                // time it vanishes.
                fallVel += -up * (Gravity * dt);
                spin = Mathf.MoveTowards(spin, 330f, 520f * dt);
                for (int i = 0; i < (int)J.Count; i++)              // what’s left of it thrashes on its way down
                {
                    float j = Noise(seed[i] + 37f, now * 4.1f) * 0.7f + Noise(seed[i] + 71f, now * 8.3f) * 0.3f;
                    want[i] = j * 1.4f * Thrash[i];
                }
                float kick = Mathf.Sin(fallT * 15f);                // and kicks
                want[(int)J.HeadX] += -0.45f;
                want[(int)J.RArmX] += -2.6f; want[(int)J.LArmX] += -2.6f;
                want[(int)J.RArmY] += 0.35f; want[(int)J.LArmY] += -0.35f;
                want[(int)J.RLegX] += -0.5f + kick * 0.9f; want[(int)J.LLegX] += -0.5f - kick * 0.9f;
                Springs(dt, 1f, 0f);

                if (now >= nextBubble)                              // the line of bubbles fills in
                {
                    nextBubble = now + 0.04f;
                    Trident.BubbleAt(pin.position + UnityEngine.Random.insideUnitSphere * S * 6f, Vector3.zero);
                }

                if (fallT >= FallTime)
                {
                    vanishing = true;
                    vanishT = 0f;
                    // Most of the speed is dropped, so the body barely drifts while it shrinks
                    // away.
                    fallVel *= 0.15f;
                    Vector3 at = pin.position;
                    for (int i = 0; i < 44; i++)
                    {
                        Vector3 d = UnityEngine.Random.insideUnitSphere;
                        Trident.BubbleAt(at + d * S * 14f, d * 0.0875f);  // a whole cloud of them where it went
                    }
                    HerobrineFX.PlayNear(Trident.Bubble, at, 1f, 8f, 0.7f);
                    HerobrineFX.PlayNear(Trident.Bubble, at, 0.8f, 8f, 1.05f);
                    for (int i = 0; i < (int)J.Count; i++) vel[i] *= 0.2f;
                }
            }
            else
            {
                vanishT += dt;
                float k = Mathf.Clamp01(vanishT / VanishTime);
                spin = Mathf.MoveTowards(spin, 0f, 1400f * dt);     // the spin bleeds out on the way down
                // A cubic ease-out: the body is still near full size at the start, then collapses,
                // 0.875 left at k = 0.5 and 0 at k = 1.
                float go = 1f - k * k * k;
                float squash = 1f - Mathf.SmoothStep(0f, 1f, k);
                pin.localScale = new Vector3(squash * go, Mathf.Lerp(1f, 1.25f, k) * go, squash * go);   // folds up and thins out
                for (int i = 0; i < 3; i++)
                    Trident.BubbleAt(pin.position + UnityEngine.Random.insideUnitSphere * S * 8f * go, UnityEngine.Random.insideUnitSphere * 0.0375f);
                Springs(dt, 0.3f, 0f);
                if (k >= 1f)
                {
                    for (int i = 0; i < 12; i++) Trident.BubbleAt(pin.position + UnityEngine.Random.insideUnitSphere * S * 3f, UnityEngine.Random.insideUnitSphere * 0.0625f);
                    Plugin.Log.LogInfo("[impaled] gone, back to the sea");
                    // The meshes are freed by OnDestroy; returning stops the pose from reaching
                    // the transforms being torn down.
                    Destroy(gameObject);
                    return;
                }
            }

            pin.position += fallVel * dt;
            pin.rotation = Quaternion.AngleAxis(spin * dt, spinAxis) * pin.rotation;
            Pose();
        }
    }
}
