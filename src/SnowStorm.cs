/*
 * Renders a snowstorm around the main camera and applies its effects to the player while
 * SnowCurse.On is set and no Dungeon is active. Awake builds the two fixed-size particle meshes,
 * the shared material and a looping AudioSource; LateUpdate relies on all of them. Each LateUpdate
 * eases an intensity toward SnowCurse.Strength, then uses it to push the player, shake the camera,
 * scale a debuff container and fade the wind sound. It also moves and rebuilds a near layer of
 * flakes, which respawn around the camera, and a far layer, which wraps inside a box that follows
 * it. OnGUI draws a full-screen frost overlay whose opacity follows the static Frost value.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace HerobrineNotRemoved
{
    internal sealed class SnowStorm : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only when it still points at this component, so a
        /// newer instance is never cleared by an older one being destroyed.
        /// </summary>
        internal static SnowStorm Instance;

        /// <summary>
        /// Drives the frost overlay in OnGUI; this class only resets it to 0 in Awake and
        /// OnDestroy.
        /// </summary>
        internal static float Frost;

        /// <summary>
        /// Besides scaling the overlay (Frost of 0.6 or more gives full FrostOpacity), this also
        /// scales the along-wind sway of near flakes and is the lower bound of far-flake sway
        /// frequency.
        /// </summary>
        private const float FrostAtWorst = 0.6f;

        private const string BuffId = "hnr_snowstorm";

        private BuffContainer debuff;
        /// <summary>
        /// Buff version last matched against the player's buffs; -1 makes the first Debuffs call do
        /// a full lookup.
        /// </summary>
        private int buffsSeen = -1;
        /// <summary>
        /// Smoothed storm intensity, eased toward SnowCurse.Strength in LateUpdate; it scales wind
        /// force, shake, debuff, volume and flake opacity.
        /// </summary>
        private float value;
        private Vector3 windDir = Vector3.forward;

        private const float WindSpeed = 0.14f;

        private const float WindChange = 0.1f;

        private const float Shake = 0.02f;

        /// <summary>
        /// Also scales the vertical part of near-flake noise, the air smoothing rate, the minimum
        /// far-flake fall speed and the far-flake size factor.
        /// </summary>
        private const float Loudness = 0.7f;
        private const float Pitch = 1.2f;
        private const float GrowIn = 0.1f;

        private AudioSource sound;

        private static AudioClip clip;
        /// <summary>
        /// True once a clip search has run; Clip resets it to false when nothing was found, so the
        /// search is retried on later calls.
        /// </summary>
        private static bool clipLooked;

        private const int Count = 1100;

        /// <summary>
        /// Columns in the flakes texture atlas; a frame's u range is frame/8 to (frame+1)/8.
        /// </summary>
        private const int Frames = 8;

        /// <summary>
        /// Radius of the sphere near flakes spawn in; the near mesh bounds are a cube of side 27
        /// around the camera.
        /// </summary>
        private const float Reach = 9f;

        private Mesh mesh;

        private Material mat;
        private MeshRenderer mr;
        private Vector3[] verts;
        private Vector3[] normals;
        private Vector2[] uv;
        private Color32[] cols;
        private struct Flake
        {
            internal Vector3 p, v;
            internal float age, life, size, fall, sway;

            /// <summary>
            /// Per-flake random traits set in Born: drag scales the shared air velocity, follow is
            /// how fast velocity eases toward its target per second.
            /// </summary>
            internal float drag, swayHz, swayAmp, follow;
        }

        private readonly Flake[] flakes = new Flake[Count];
        private bool seeded;

        private const int FarCount = 2400;

        private const float FarW = 28f;
        private const float FarH = 18f;

        /// <summary>
        /// Far-flake fade distances: zero alpha inside 7, ramp to full by 11, full to 20, fade to
        /// zero by 27.
        /// </summary>
        private const float FarIn = 7f;
        private const float FarFull = 11f;
        private const float FarFade = 20f;
        private const float FarOut = 27f;
        private Mesh farMesh;
        private MeshRenderer farMr;
        private Vector3[] fverts;
        private Color32[] fcols;
        private struct FarFlake
        {
            internal Vector3 p;
            internal float drag, fall, size, swayHz, sway;
        }

        private readonly FarFlake[] far = new FarFlake[FarCount];

        private bool farSeeded;

        internal static float FlakeSize = 0.07f;

        internal static float FrostOpacity = 0.25f;

        /// <summary>
        /// Shared smoothed wind velocity that both flake layers drift with.
        /// </summary>
        private Vector3 air;
        private static Texture2D flakeTex;
        private static Texture2D frostTex;

        /// <summary>
        /// Textures are static and loaded once across instances; the mesh buffers are sized once
        /// here and LateUpdate and Far overwrite them in place every frame.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            if (flakeTex == null)
            {
                flakeTex = MinerPickaxe.Load(Path.Combine(HNRMenu.Dir, "snow", "flakes.png"));
                if (flakeTex != null) { flakeTex.filterMode = FilterMode.Point; flakeTex.wrapMode = TextureWrapMode.Clamp; }
            }
            if (frostTex == null)
            {
                frostTex = MinerPickaxe.Load(Path.Combine(HNRMenu.Dir, "snow", "frost.png"));
                if (frostTex != null) frostTex.filterMode = FilterMode.Point;
            }

            // Queue Transparent + 50 (3050) draws the flakes after ordinary transparent objects;
            // both meshes share this material.
            mat = new Material(Shader.Find("Sprites/Default"))
            {
                name = "HNR_Snowflakes",
                mainTexture = flakeTex,
                renderQueue = (int)RenderQueue.Transparent + 50,
            };

            verts = new Vector3[Count * 4];
            normals = new Vector3[Count * 4];
            uv = new Vector2[Count * 4];
            cols = new Color32[Count * 4];
            int[] tris = new int[Count * 6];
            // Each flake owns four consecutive vertices and six indices: two triangles (v, v+2,
            // v+1) and (v, v+3, v+2) making one quad.
            for (int i = 0; i < Count; i++)
            {
                int v = i * 4;
                int t = i * 6;
                tris[t] = v;
                tris[t + 1] = v + 2;
                tris[t + 2] = v + 1;
                tris[t + 3] = v;
                tris[t + 4] = v + 3;
                tris[t + 5] = v + 2;
            }
            mesh = new Mesh { name = "HNR_Snowflakes" };
            // Marked dynamic because vertices, uv and colors are reassigned every frame.
            mesh.MarkDynamic();
            mesh.vertices = verts;
            mesh.normals = normals;
            mesh.uv = uv;
            mesh.colors32 = cols;
            mesh.triangles = tris;

            GameObject go = new GameObject("HNR_Snowflakes");
            go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;

            fverts = new Vector3[FarCount * 4];
            fcols = new Color32[FarCount * 4];
            var far_uv = new Vector2[FarCount * 4];
            var far_tri = new int[FarCount * 6];
            for (int i = 0; i < FarCount; i++)
            {
                int v = i * 4;
                int t = i * 6;
                far_tri[t] = v; far_tri[t + 1] = v + 2; far_tri[t + 2] = v + 1;
                far_tri[t + 3] = v; far_tri[t + 4] = v + 3; far_tri[t + 5] = v + 2;
                int f = UnityEngine.Random.Range(0, 4);  // each flake's frame is assigned for life
                float u0 = f / (float)Frames, u1 = (f + 1f) / Frames;
                far_uv[v] = new Vector2(u0, 0); far_uv[v + 1] = new Vector2(u1, 0);
                far_uv[v + 2] = new Vector2(u1, 1); far_uv[v + 3] = new Vector2(u0, 1);
            }
            farMesh = new Mesh { name = "HNR_SnowFar" };
            farMesh.MarkDynamic();
            farMesh.vertices = fverts;
            farMesh.uv = far_uv;
            farMesh.colors32 = fcols;
            farMesh.triangles = far_tri;
            GameObject far_go = new GameObject("HNR_SnowFar");
            far_go.transform.SetParent(transform, false);
            far_go.AddComponent<MeshFilter>().sharedMesh = farMesh;
            farMr = far_go.AddComponent<MeshRenderer>();
            farMr.sharedMaterial = mat;
            farMr.shadowCastingMode = ShadowCastingMode.Off;
            farMr.receiveShadows = false;

            // Volume starts at 0 and LateUpdate fades it in; spatialBlend 0 makes the wind
            // non-positional.
            sound = gameObject.AddComponent<AudioSource>();
            sound.clip = Clip();
            sound.loop = true;
            sound.pitch = Pitch;
            sound.volume = 0f;
            sound.spatialBlend = 0f;
            sound.playOnAwake = false;
            // Play is only started when a clip exists; otherwise LateUpdate retries the lookup and
            // starts playback once one is found.
            if (sound.clip != null) sound.Play();

            Frost = 0f;
            Plugin.Log.LogInfo("[snow] the storm: sound "
                + (sound.clip != null ? sound.clip.name : "not found") + ", flakes " + (flakeTex != null ? "ok" : "missing") + ", frost " + (frostTex != null ? "ok" : "missing"));
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
            // The far and near meshes and the shared material are created per instance and
            // destroyed here; the static textures and clip are kept for reuse.
            if (farMesh != null)
            {
                Destroy(farMesh);
            }
            if (mesh != null)
            {
                Destroy(mesh);
            }
            if (mat != null)
            {
                Destroy(mat);
            }
            Frost = 0f;
        }

        /// <summary>
        /// Runs the clip lookup ahead of any storm so the result is cached, logging the clip name
        /// when one is found.
        /// </summary>
        internal static void Hold()
        {
            if (Clip() != null)
            {
                Plugin.Log.LogInfo("[snow] the blizzard's wind held: " + clip.name);
            }
        }
        /// <summary>
        /// Returns the cached clip, or searches once per call while none has been found: first the
        /// blizzardAudio source of any loaded Event_Cold (its resource, else its clip), then any
        /// loaded AudioClip named "playerWindtunnel". Exceptions are logged and treated as not
        /// found.
        /// </summary>
        private static AudioClip Clip()
        {
            if (clip != null || clipLooked) return clip;
            clipLooked = true;
            try
            {
                foreach (Event_Cold c in Resources.FindObjectsOfTypeAll<Event_Cold>())
                {
                    AudioSource src = c != null ? c.blizzardAudio : null;
                    if (src == null) continue;

                    clip = src.resource as AudioClip ?? src.clip;
                    if (clip != null) break;
                }
                if (clip == null)
                {
                    foreach (AudioClip a in Resources.FindObjectsOfTypeAll<AudioClip>())
                    {
                        if (a != null && a.name == "playerWindtunnel")
                        { clip = a; break; }
                    }
                }
            }
            catch (Exception e)
            { Plugin.Log.LogWarning("[snow] the blizzard's sound: " + e.Message); }
            if (clip == null) clipLooked = false;
            return clip;
        }
        /// <summary>
        /// Formats intensity and Frost with invariant culture and at most two decimals, e.g. 0.5
        /// and 0 give "(blowing at 0.5, frost 0)".
        /// </summary>
        internal static string Describe()
        {
            SnowStorm inst = Instance;
            return inst == null
                ? "(no storm)"
                : "(blowing at " + inst.value.ToString("0.##", CultureInfo.InvariantCulture)
                    + ", frost " + Frost.ToString("0.##", CultureInfo.InvariantCulture) + ")";
        }

        /// <summary>
        /// Buff ids with their full-strength amounts; the container's multiplier (the storm
        /// intensity) scales them, so 0 disables them.
        /// </summary>
        private static readonly (string, float)[] Debuff =
        {
            ("limitGripStrength", 0.2f),
            ("addSpeed", -0.2f),
            ("addjump", -0.1f),
            ("freezing", 0.6f),
            ("addClimbSpeed", -0.5f),
        };

        /// <summary>
        /// Returns the snowstorm buff container on the player, only searching again when the
        /// player's buff version changes. If none exists it builds one with the listed buffs,
        /// starts it at multiplier 0 and adds it, then re-reads the version so its own addition
        /// does not force another lookup next frame.
        /// </summary>
        private BuffContainer Debuffs(ENT_Player pl)
        {
            int ver = pl.curBuffs.GetBuffVersion();
            if (debuff != null && ver == buffsSeen) return debuff;
            buffsSeen = ver;
            debuff = pl.curBuffs.HasBuffContainer(BuffId) ? pl.curBuffs.GetBuffContainer(BuffId) : null;
            if (debuff == null)
            {
                debuff = new BuffContainer
                {
                    id = BuffId,
                    loseOverTime = false,
                    buffs = new List<BuffContainer.Buff>(),
                };
                foreach ((string, float) d in Debuff)
                {
                    string buffId = d.Item1;
                    float amount = d.Item2;
                    debuff.buffs.Add(new BuffContainer.Buff
                    {
                        id = buffId,
                        maxAmount = amount,
                    });
                }

                debuff.Initialize();
                debuff.SetMultiplier(0f);
                pl.curBuffs.AddBuff(debuff);
                buffsSeen = pl.curBuffs.GetBuffVersion();
            }
            return debuff;
        }

        private void LateUpdate()
        {
            ENT_Player pl = ENT_Player.playerObject;
            Camera cam = Camera.main;
            // With no storm, player or camera, or inside a Dungeon, both layers are hidden, the
            // sound muted and the debuff zeroed, but flake state and intensity are kept as they
            // are.
            if (!SnowCurse.On || pl == null || cam == null || Dungeon.Active)
            {
                mr.enabled = false;
                farMr.enabled = false;
                sound.volume = 0f;
                if (debuff != null) debuff.SetMultiplier(0f);
                return;
            }
            mr.enabled = true;
            farMr.enabled = true;

            float dt = Time.deltaTime;
            float now = Time.time;

            if (sound.clip == null && (sound.clip = Clip()) != null) sound.Play();

            // Eases slowly: at 60 fps each frame moves 0.1 × 0.016 ≈ 0.16% of the remaining gap,
            // so reaching strength takes on the order of tens of seconds.
            value = Mathf.Lerp(value, SnowCurse.Strength, dt * WindChange);

            // Perlin samples centred on zero nudge the wind direction each frame; renormalising
            // keeps windDir a unit vector so force depends only on value.
            Vector3 curve = new Vector3(Mathf.PerlinNoise(now, 0f), Mathf.PerlinNoise(now, 5f), Mathf.PerlinNoise(now, 10f)) - Vector3.one * 0.5f;
            windDir = Vector3.Normalize(windDir + curve * WindChange);
            pl.AddForce(windDir * value * WindSpeed * dt, "");

            CL_GameManager.gMan?.ShakeCam(Shake * value * dt);

            Debuffs(pl).SetMultiplier(value);
            sound.volume = Mathf.Lerp(sound.volume, value * Loudness, CL_GameManager.GetPlayerPerceivedDeltaTime());

            Transform tr = cam.transform;
            Vector3 me = tr.position;
            Vector3 rightCam = tr.right;
            Vector3 upCam = tr.up;
            Vector3 toCam = -tr.forward;

            // Horizontal wind direction for flakes; falls back to forward when the wind points
            // almost straight up or down.
            Vector3 driveFlat = new Vector3(windDir.x, 0f, windDir.z);
            driveFlat = driveFlat.sqrMagnitude > 0.0001f ? driveFlat.normalized : Vector3.forward;
            // Target air speed grows from 1.5 at intensity 0 to 7 at intensity 1, then a slow
            // Perlin gust scales it by about 0.55 to 1.45.
            Vector3 cross = driveFlat * (1.5f + 5.5f * value);
            float gust = 0.55f + 0.9f * Mathf.PerlinNoise(now * 0.21f, 1.7f);
            // Frame-rate independent smoothing: at dt 0.016 about 1.1% of the gap to the target is
            // closed per frame.
            float keep = 1f - Mathf.Exp(-dt * Loudness);
            air = Vector3.Lerp(air, cross * gust, keep);

            // First active frame scatters all near flakes through the sphere with random ages so
            // they do not all expire together.
            if (!seeded)
            {
                seeded = true;
                air = cross;
                for (int i = 0; i < Count; i++) Born(ref flakes[i], me, air, true);
            }

            float size = FlakeSize;
            float bright = Brightness();
            byte cb = (byte)(255f * bright);
            Vector3 side = Vector3.Cross(driveFlat, Vector3.up);
            float gustH = Pitch + 2.2f * value;
            float t1 = now * 0.45f;
            float t2 = now * 0.37f;

            for (int i = 0; i < Count; i++)
            {
                ref Flake f = ref flakes[i];
                f.age += dt;

                // Noise is sampled from the flake's scaled position and two time offsets, so
                // nearby flakes swirl together; its strength rises with intensity through gustH
                // (1.2 to 3.4).
                float qx = f.p.x * 0.28f, qy = f.p.y * 0.28f, qz = f.p.z * 0.28f;
                Vector3 noise = new Vector3(Mathf.PerlinNoise(qz + qy + t1, qx - t2) - 0.5f,
                                            (Mathf.PerlinNoise(qx + t2, qz + 3.1f - t1) - 0.5f) * Loudness,
                                            Mathf.PerlinNoise(qx + qy - t2, qz + 7.7f + t1) - 0.5f)
                            * (gustH * 2f);

                float swayL = Mathf.Sin(now * f.swayHz + f.sway) * f.swayAmp;
                float frontToFront = Mathf.Sin(now * f.swayHz * 0.63f + f.sway * 1.7f) * f.swayAmp * FrostAtWorst;
                Vector3 target = air * f.drag + Vector3.down * f.fall + noise
                               + side * swayL + driveFlat * frontToFront;
                // Velocity eases toward the target at the flake's follow rate, capped at 1 so a
                // long frame cannot overshoot.
                f.v = Vector3.Lerp(f.v, target, Mathf.Min(1f, dt * f.follow));
                f.p += f.v * dt;

                Vector3 off = f.p - me;
                float dist2 = off.sqrMagnitude;
                // Flakes that finished their life or drifted beyond a squared distance of 137.7
                // from the camera respawn this frame.
                if (f.age >= f.life || dist2 > 137.7f)
                    Born(ref f, me, air, false);

                // Animation frame follows life fraction, e.g. age 2 of life 4 gives frame 4; the
                // cap keeps age equal to life on the last frame.
                int frame = Mathf.Min(Frames - 1, (int)(f.age / f.life * Frames));
                float half = size * f.size;
                // Quads are billboards built from the camera's right and up vectors, with
                // half-size FlakeSize × the flake's size.
                Vector3 x = rightCam * half;
                Vector3 y = upCam * half;

                int vi = i * 4;
                verts[vi] = f.p - x - y;
                verts[vi + 1] = f.p + x - y;
                verts[vi + 2] = f.p + x + y;
                verts[vi + 3] = f.p - x + y;
                normals[vi] = normals[vi + 1] = normals[vi + 2] = normals[vi + 3] = off = toCam;

                float u0 = frame / (float)Frames, u1 = (frame + 1f) / Frames;
                uv[vi] = new Vector2(u0, 0);
                uv[vi + 1] = new Vector2(u1, 0);
                uv[vi + 2] = new Vector2(u1, 1);
                uv[vi + 3] = new Vector2(u0, 1);

                // Alpha fades in over the first 0.25 s of age, reaches full with intensity at
                // 0.625 or more, peaks at 0.95, and fades out between 7 and 11 units from the
                // camera.
                float a = Mathf.Clamp01(f.age * 4f) * Mathf.Clamp01(value * 1.6f) * 0.95f
                        * (1f - Mathf.SmoothStep(0f, 1f, (Mathf.Sqrt(dist2) - 7f) / 4f));
                // Grey tinted slightly blue: with cb 200 the blue channel is 212; the Min keeps it
                // within a byte.
                Color32 c = new Color32(cb, cb, (byte)Mathf.Min(255f, cb * 1.04f + 4f), (byte)(a * 255f));
                cols[vi] = cols[vi + 1] = cols[vi + 2] = cols[vi + 3] = c;
            }

            mesh.vertices = verts;
            mesh.normals = normals;
            mesh.uv = uv;
            mesh.colors32 = cols;
            // Bounds are set by hand because the vertices move every frame; a cube of side 27
            // around the camera covers the spawn sphere.
            mesh.bounds = new Bounds(me, Vector3.one * Reach * 3f);

            Far(me, rightCam, upCam, side, dt, now, cb);
        }

        /// <summary>
        /// Moves and redraws the far layer; flakes never respawn but wrap inside a box of ±28
        /// horizontally and ±18 vertically around the camera, so the layer follows the player.
        /// </summary>
        private void Far(Vector3 me, Vector3 right, Vector3 up, Vector3 side, float dt, float now, byte cb)
        {
            // Seeded lazily on the first active frame, uniformly through the whole box.
            if (!farSeeded)
            {
                farSeeded = true;
                for (int i = 0; i < FarCount; i++)
                {
                    ref FarFlake f = ref far[i];
                    f.p = me + new Vector3(
                        UnityEngine.Random.Range(-FarW, FarW),
                        UnityEngine.Random.Range(-FarH, FarH),
                        UnityEngine.Random.Range(-FarW, FarW));
                    f.drag = UnityEngine.Random.Range(0.75f, 1.1f);
                    f.fall = UnityEngine.Random.Range(Loudness, 1.8f);
                    f.size = UnityEngine.Random.Range(0.8f, 1.3f);
                    f.swayHz = UnityEngine.Random.Range(FrostAtWorst, 1.8f);
                    f.sway = UnityEngine.Random.value * 10f;
                }
            }
            float storm = Mathf.Clamp01(value * 1.6f) * 0.8f;
            Color32 farClear = new Color32(cb, cb, cb, 0);
            for (int i = 0; i < FarCount; i++)
            {
                ref FarFlake f = ref far[i];

                Vector3 off = (f.p - me) + (air * f.drag + Vector3.down * f.fall + side * (Mathf.Sin(now * f.swayHz + f.sway) * 0.5f)) * dt;
                // Wrapping by the full box width: an offset of 28.5 on x becomes -27.5, keeping
                // density even as the camera moves.
                if (off.x > FarW) off.x -= FarW * 2f; else if (off.x < -FarW) off.x += FarW * 2f;
                if (off.z > FarW) off.z -= FarW * 2f; else if (off.z < -FarW) off.z += FarW * 2f;
                if (off.y > FarH) off.y -= FarH * 2f; else if (off.y < -FarH) off.y += FarH * 2f;
                f.p = me + off;

                int vi = i * 4;
                float d = off.magnitude;

                // Alpha is zero near and far and full between 11 and 20 units; e.g. at 9 units
                // SmoothStep gives 0.5, so alpha is half of storm (at most 0.8).
                float a = (d <= FarIn || d >= FarOut)
                    ? 0f
                    : storm
                      * Mathf.SmoothStep(0f, 1f, (d - FarIn) / (FarFull - FarIn))
                      * (1f - Mathf.SmoothStep(0f, 1f, (d - FarFade) / (FarOut - FarFade)));
                // Nearly invisible flakes collapse to a point with zero alpha, so the vertex
                // buffer stays full length but draws nothing for them.
                if (a <= 0.01f)
                {
                    fverts[vi] = fverts[vi + 1] = fverts[vi + 2] = fverts[vi + 3] = f.p;
                    fcols[vi] = fcols[vi + 1] = fcols[vi + 2] = fcols[vi + 3] = farClear;
                    continue;
                }
                // Far flakes grow with distance: at 20 units the half-size is FlakeSize × size ×
                // 1.9.
                float hf = FlakeSize * f.size * (Loudness + d * 0.06f);
                Vector3 x = right * hf, y = up * hf;
                fverts[vi] = f.p - x - y;
                fverts[vi + 1] = f.p + x - y;
                fverts[vi + 2] = f.p + x + y;
                fverts[vi + 3] = f.p - x + y;
                Color32 c = new Color32(cb, cb, (byte)Mathf.Min(255f, cb * 1.04f + 4f), (byte)(a * 255f));
                fcols[vi] = fcols[vi + 1] = fcols[vi + 2] = fcols[vi + 3] = c;
            }
            farMesh.vertices = fverts;
            farMesh.colors32 = fcols;
            // Hand-set bounds slightly larger than the wrap box (61.6 × 39.6 × 61.6) so wrapped
            // flakes stay inside them.
            farMesh.bounds = new Bounds(me, new Vector3(FarW, FarH, FarW) * 2.2f);
        }

        /// <summary>
        /// Puts a flake at a random point in a sphere of radius Reach around c, flattened to 0.8
        /// vertically. On respawn it is shifted upwind by 0.2 to 0.9 of the air velocity so it
        /// blows in toward the camera; initial seeding picks a random age instead of 0.
        /// </summary>
        private static void Born(ref Flake f, Vector3 c, Vector3 drive, bool anywhere)
        {
            Vector3 d = UnityEngine.Random.insideUnitSphere * Reach;
            d.y *= 0.8f;
            if (!anywhere) d -= drive * UnityEngine.Random.Range(0.2f, 0.9f);
            f.p = c + d;
            f.life = UnityEngine.Random.Range(1.6f, 4f);
            f.age = anywhere ? UnityEngine.Random.value * f.life : 0f;
            f.size = UnityEngine.Random.Range(0.75f, 1.35f);
            f.fall = UnityEngine.Random.Range(0.6f, 1.9f);
            f.sway = UnityEngine.Random.value * 10f;

            f.drag = UnityEngine.Random.Range(0.7f, 1.15f);
            f.swayHz = UnityEngine.Random.Range(0.9f, 3.2f);
            f.swayAmp = UnityEngine.Random.Range(0.15f, 0.7f);
            f.follow = UnityEngine.Random.Range(1.5f, 4.5f);
            // Starting velocity already equals the flake's steady drift, so it does not ease up
            // from rest.
            f.v = drive * f.drag + Vector3.down * f.fall;
        }

        /// <summary>
        /// Ties flake brightness to fog colour luminance: black fog gives 0.55, and luminance of
        /// about 0.18 or more gives the cap of 0.95; 0.92 is used when there is no fog data.
        /// </summary>
        private static float Brightness()
        {
            FXManager.FXData fog = FXManager.fxData;
            if (fog == null) return 0.92f;
            Color c = fog.fog;
            float lum = c.r * 0.3f + c.g * 0.59f + c.b * 0.11f;
            return Mathf.Clamp(0.55f + lum * 2.2f, 0.55f, 0.95f);
        }

        private void OnGUI()
        {
            GUI.depth = 20;
            // Draws only on Repaint events and only when the texture loaded and Frost is above a
            // small threshold; e.g. Frost 0.3 gives alpha 0.5 × 0.25 = 0.125.
            if (!SnowCurse.On || frostTex == null || Frost <= 0.002f || Dungeon.Active) return;
            if (Event.current.type != EventType.Repaint) return;
            GUI.color = new Color(1f, 1f, 1f, Mathf.Clamp01(Frost / FrostAtWorst) * FrostOpacity);
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), frostTex, ScaleMode.StretchToFill, true);
            // GUI.color is global GUI state, so it is restored to white after drawing.
            GUI.color = Color.white;
        }
    }
}
