/*
 * Rain around the camera, driven in two rhythms: an outside caller feeds Tick with frame time,
 * which runs fixed 20-per-second steps that spawn and age splashes, while LateUpdate rebuilds both
 * meshes every frame from the current weather level. Textures and sounds come from disk through
 * Load, which Preload starts only once. The single instance is built lazily by Ensure, and only
 * after both textures have loaded. Streaks and Splashes share one set of vertex buffers, each
 * filling them and handing them to Fill before the other clears them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace HerobrineNotRemoved
{
    /// <summary>
    /// Rain around the player: falling streaks in columns around the camera, and
    /// splash sprites where drops hit the ground, with its sound and music.
    /// </summary>
    internal class EleanorRain : MonoBehaviour
    {
        // 10 blocks out in every direction, so the square is 21x21 columns;
        // up to 100 splash tries per tick.
        private const int Radius = 10;
        private const int Tries = 100;
        /// <summary>
        /// Hard cap on live splashes; once it is reached, spawning in McTick stops until old
        /// splashes expire.
        /// </summary>
        private const int MaxSplashes = 500;

        private const float Volume = 0.6f;

        private const float Density = 0.7f;
        /// <summary>
        /// Checked only beyond 40% of the radius; a column whose hash is below this is skipped, so
        /// about a third of the outer columns stay dry.
        /// </summary>
        private const float Sparse = 0.35f; // the outer columns only fall sparsely

        /// <summary>
        /// World units per block; positions are divided by it to get block coordinates and
        /// multiplied back to place things.
        /// </summary>
        private static float B
        {
            get { return 1.25f; }
        }

        /// <summary>
        /// The one rain object; Ensure creates it, and OnDestroy clears it so it can be built
        /// again.
        /// </summary>
        private static EleanorRain inst;
        private static Texture2D streakTex;
        private static Texture2D splashTex;
        private static readonly List<AudioClip> music = new List<AudioClip>();
        private static AudioClip loop;
        private static AudioSource tune;        // which piece is coming off the radio at the moment
        private static bool tuneHeld;          // kept silent indoors, or in another state/level
        private static bool loading;
        /// <summary>
        /// Set at the end of Load even if some files were missing, so Music can tell "still
        /// loading" apart from "nothing to play".
        /// </summary>
        private static bool loaded;            // every file has been read from disk and handled
        private static bool musicDue;          // asked for before then; one does get picked and played

        /// <summary>
        /// Scratch buffers reused each frame, first by Streaks and then by Splashes; Fill copies
        /// them into a mesh before they are cleared again.
        /// </summary>
        private readonly List<Vector3> v = new List<Vector3>();
        private readonly List<Vector2> uv = new List<Vector2>();
        private readonly List<Color> c = new List<Color>();
        private readonly List<int> t = new List<int>();

        private readonly List<Splash> splashes = new List<Splash>();
        /// <summary>
        /// Finished splashes are pooled here and reused by McTick rather than allocated anew.
        /// </summary>
        private readonly Stack<Splash> spare = new Stack<Splash>();

        private MeshRenderer streakR, splashR;
        private Mesh streakM, splashM;
        private Material streakMat, splashMat;
        private AudioSource heard;
        private float tickClock;

        private static readonly Color Tint = new Color(0.7f, 0.74f, 0.82f, 1f);

        /// <summary>
        /// Both textures load at once; the sound files are read one after another, and the
        /// coroutine waits on each request in turn.
        /// </summary>
        private static IEnumerator Load()
        {
            var dir = Path.Combine(HNRMenu.Dir, "characters", "eleanor");
            streakTex = MinerPickaxe.Load(Path.Combine(dir, "rain_world.png"));
            if (streakTex != null) streakTex.wrapMode = TextureWrapMode.Repeat; // it is tiled for the stretch
            splashTex = MinerPickaxe.Load(Path.Combine(dir, "rain_splash.png"));

            string f = Path.Combine(dir, "rain_loop.ogg");
            if (File.Exists(f))
                using (var www = UnityWebRequestMultimedia.GetAudioClip("file://" + f, AudioType.OGGVORBIS))
                {
                    yield return www.SendWebRequest();
                    if (www.result == UnityWebRequest.Result.Success)
                    {
                        loop = HnrClip.Named(www);
                        loop.name = "eleanor_rain_loop";
                    }
                }
            // Only rain_music1 and rain_music2 are looked for; a missing or failed file is
            // skipped, so the list holds zero, one or two clips.
            for (int i = 1; i <= 2; i++)
            {
                string m = Path.Combine(dir, "rain_music" + i + ".ogg");
                if (!File.Exists(m)) continue;
                using (var www = UnityWebRequestMultimedia.GetAudioClip("file://" + m, AudioType.OGGVORBIS))
                {
                    yield return www.SendWebRequest();
                    if (www.result != UnityWebRequest.Result.Success) continue;
                    AudioClip cl = HnrClip.Named(www);
                    cl.name = "eleanor_rain_music" + i;
                    music.Add(cl);
                }
            }
            Plugin.Log.LogInfo(string.Format("[eleanor] rain: streaks {0}, splashes {1}, sound {2}, {3} pieces of music",
                                             streakTex != null, splashTex != null, loop != null, music.Count));
            loaded = true;
            // Music asked for before the files were in gets played now.
            if (musicDue) { musicDue = false; if (EleanorWeather.Raining) Music(); }
        }

        /// <summary>Start loading ahead of time, like every other asset.</summary>
        internal static void Preload()
        {
            if (loading || Plugin.Instance == null) return;
            loading = true;
            Plugin.Instance.StartCoroutine(Load());
        }

        // ---- rendering ------------------------------------------------------

        private static Material Mat(Texture2D tex)
        {
            // Queue 3000 puts both meshes with the transparent geometry, drawn after opaque
            // scenery.
            return new Material(Shader.Find("Sprites/Default"))
            {
                mainTexture = tex,
                name = "hnr_eleanor_rain",
                renderQueue = 3000
            };
        }

        /// <summary>
        /// Builds a child object with its own dynamic mesh and material; the renderer starts
        /// disabled, and LateUpdate turns it on only when there is something to draw.
        /// </summary>
        private MeshRenderer Part(string name, out Mesh mesh, Texture2D tex)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            mesh = new Mesh { name = name };
            mesh.MarkDynamic();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = Mat(tex);
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.enabled = false;
            return r;
        }

        private static EleanorRain Ensure()
        {
            if (inst != null) return inst;
            Preload();
            // If either texture is missing or failed to load, this returns null every time, and
            // the rain is never drawn.
            if (streakTex == null || splashTex == null) return null; // not every file is in yet; ask again later

            var go = new GameObject("HNR_EleanorRain");
            inst = go.AddComponent<EleanorRain>();
            inst.streakR = inst.Part("Streaks", out inst.streakM, streakTex);
            inst.splashR = inst.Part("Splashes", out inst.splashM, splashTex);
            inst.streakMat = inst.streakR.sharedMaterial;
            inst.splashMat = inst.splashR.sharedMaterial;

            // Starts silent; LateUpdate sets its volume from the weather level.
            var src = inst.heard = go.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.loop = true;
            src.spatialBlend = 0f;   // not positioned
            src.dopplerLevel = 0f;
            src.volume = 0f;
            if (AudioManager.instance != null) src.outputAudioMixerGroup = AudioManager.instance.gameMixer;
            return inst;
        }

        /// <summary>
        /// Plays a random piece of her rain music, or marks it due while the files
        /// are still loading.
        /// </summary>
        internal static void Music()
        {
            Preload();
            // With no clips yet, the request is remembered only while loading is unfinished; once
            // Load has run, an empty list simply means there is no music to play.
            if (music.Count == 0) { musicDue = !loaded; return; }
            if (tune == null)
            {
                var go = new GameObject("HNR_EleanorRainMusic");
                tune = go.AddComponent<AudioSource>();
                tune.playOnAwake = false;
                tune.loop = false;
                tune.spatialBlend = 0f;
                if (AudioManager.instance != null) tune.outputAudioMixerGroup = AudioManager.instance.soundtrackMixer;
            }
            // Stopping first lets a new call switch pieces cleanly, even while one is still
            // playing.
            tune.Stop();
            tune.clip = music[UnityEngine.Random.Range(0, music.Count)];
            tune.volume = 1f;
            tune.Play();
            tuneHeld = false;
            Plugin.Log.LogInfo("[eleanor] rain music: " + tune.clip.name);
        }

        /// <summary>Pause the rain music, or resume it.</summary>
        internal static void HoldMusic(bool hold)
        {
            // tuneHeld keeps repeated calls from pausing or resuming twice; a piece that has
            // already ended is not marked held.
            if (tune == null || hold == tuneHeld) return;
            if (hold && tune.isPlaying) { tune.Pause(); tuneHeld = true; }
            else if (!hold) { tune.UnPause(); tuneHeld = false; }
        }

        internal static void Clear()
        {
            musicDue = false;
            if (tune != null) { tune.Stop(); tuneHeld = false; }
            if (inst == null) return;
            // Live splashes go back into the pool, and the rain object itself is kept for the next
            // storm.
            foreach (var sp in inst.splashes) inst.spare.Push(sp);
            inst.splashes.Clear();
            inst.Quiet();
        }

        private void Quiet()
        {
            if (heard != null && heard.isPlaying) heard.Stop();
        }

        // ---- the ticks (20/s) ------------------------------------------------

        /// <summary>Advances the rain in ticks of 20 per second, at most two per call.</summary>
        internal static void Tick(float dt, ENT_Player pl)
        {
            float level = EleanorWeather.Level;
            // Keeps ticking after the rain stops while splashes remain, so they can finish
            // falling.
            if (level <= 0f && (inst == null || inst.splashes.Count == 0)) return; // nothing running at all

            var rain = Ensure();
            if (rain == null) return;
            rain.tickClock += dt * 20f;
            int ticks = 0;
            // Runs at most two steps per call. For example, dt 0.12 adds 2.4, runs two steps and
            // keeps 0.4; dt 0.2 adds 4.0, runs two, and the leftover 2.0 is dropped below, so a
            // long frame is not caught up.
            while (rain.tickClock >= 1f && ticks++ < 2)
            {
                rain.tickClock -= 1f;        // keep the remainder (one at a time)
                rain.McTick(level, pl);
            }
            if (rain.tickClock >= 1f) rain.tickClock = 0f;
        }

        private void McTick(float level, ENT_Player pl)
        {
            // Age and fall what is on the ground already.
            for (int i = splashes.Count - 1; i >= 0; i--)
            {
                var sp = splashes[i];
                // A splash ends when it reaches its lifetime, and one lying on the ground also has
                // an even chance of vanishing each tick.
                if (++sp.age >= sp.life || sp.ground && UnityEngine.Random.value < 0.5f)
                {
                    splashes.RemoveAt(i);
                    spare.Push(sp);
                    continue;
                }
                // Speeds are in blocks per tick. A splash starts moving up at 0.1 to 0.3 and is
                // pulled down by 0.06 each tick until it lands on its floor.
                sp.vy -= 0.06f;       // gravity, then drag
                sp.vy *= 0.98f;
                sp.p.y += sp.vy * B;
                if (sp.p.y <= sp.floor) { sp.p.y = sp.floor; sp.ground = true; }
            }

            if (level <= 0f) return; // stopped spawning; the old ones are still finishing

            var cam = pl.cam;
            Vector3 eye = cam != null ? cam.transform.position : pl.transform.position;
            int x = Mathf.FloorToInt(eye.x / B), y = Mathf.FloorToInt(eye.y / B), z = Mathf.FloorToInt(eye.z / B);
            int tries = (int)(Tries * level * level); // grows with the square of the level
            for (int j = 0; j < tries && splashes.Count < MaxSplashes; j++)
            {
                // A random whole-block offset from -Radius to Radius plus a fraction gives a
                // random point within the 21x21 square around the eye.
                float px = (x + UnityEngine.Random.Range(-Radius, Radius + 1) + UnityEngine.Random.value) * B;
                float pz = (z + UnityEngine.Random.Range(-Radius, Radius + 1) + UnityEngine.Random.value) * B;
                RaycastHit hit;
                // The ray starts Radius blocks above the eye's block and reaches 20 blocks down,
                // so it covers the same vertical span as the streaks.
                if (!Physics.Raycast(new Vector3(px, (y + Radius) * B, pz), Vector3.down, out hit, 20f * B,
                                     Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                    continue;
                // Surfaces steeper than about 60 degrees get no splash.
                if (hit.normal.y < 0.5f) continue;
                // Keeps drops from landing on the player's own colliders.
                if (hit.collider.transform.IsChildOf(pl.transform)) continue;

                var s = spare.Count > 0 ? spare.Pop() : new Splash();
                s.p = hit.point + Vector3.up * 0.01f;
                s.floor = hit.point.y + 0.01f;
                s.vy = (UnityEngine.Random.value * 0.2f + 0.1f);
                // Lifetime runs from 8 ticks (random 1) to 40 ticks (random 0).
                s.life = (int)(8 / (UnityEngine.Random.value * 0.8f + 0.2f));
                // Picks one of four frames laid side by side across the splash texture.
                s.frame = UnityEngine.Random.Range(0, 4);
                // Half-width of the billboard, from 0.125 to 0.25 world units when B is 1.25.
                s.size = 0.1f * (UnityEngine.Random.value * 0.5f + 0.5f) * 2f * B;
                s.age = 0;
                s.ground = false;
                splashes.Add(s);
            }
        }

        // ---- the draw, every frame -------------------------------------------

        private sealed class Splash
        {
            public Vector3 p;
            public float vy, floor, size;
            public int age, life, frame;
            public bool ground;
        }

        private void OnDestroy()
        {
            if (inst == this) inst = null;
            if (streakM != null) Destroy(streakM);
            if (splashM != null) Destroy(splashM);
            if (streakMat != null) Destroy(streakMat);
            if (splashMat != null) Destroy(splashMat);
        }

        private void LateUpdate()
        {
            var pl = ENT_Player.playerObject;
            float level = EleanorWeather.Level;
            // Drawing and sound need the weather active here and a player with a camera; otherwise
            // everything is hidden and the music is paused.
            bool on = EleanorWeather.Here && pl != null && pl.cam != null;
            // what is playing gives way when she stops (indoors, another state, or level)
            HoldMusic(!on);
            if (!on)
            {
                streakR.enabled = splashR.enabled = false;
                Quiet();
                return;
            }
            var cam = pl.cam.transform;

            // The rain's sound loop, started at a random point and scaled with the level.
            if (heard != null && loop != null)
            {
                if (level > 0f && !heard.isPlaying)
                {
                    heard.clip = loop;
                    // Starts somewhere within the first 90% of the clip, so each storm's sound
                    // begins at a different point.
                    heard.time = UnityEngine.Random.Range(0f, loop.length * 0.9f);
                    heard.Play();
                }
                else if (level <= 0f && heard.isPlaying)
                    heard.Stop();
                heard.volume = Volume * level;
            }

            // The renderer stays off when nothing is built this frame, for instance at level zero
            // or when every column is too faint.
            streakR.enabled = level > 0f && Streaks(cam.position, level);
            splashR.enabled = splashes.Count > 0 && Splashes(cam);
        }

        /// <summary>
        /// A fixed integer hash of a column, so the same column gets the same value every frame;
        /// masking to the low 16 bits and dividing by 65535 gives a value from 0 to 1.
        /// </summary>
        private static float Hash01(int x, int z)
        {
            int xxMul = 3121;
            int xMul  = 45238971;
            int zzMul = 418711;
            int zMul  = 13761;
            int hash = x * x * xxMul + x * xMul ^ z * z * zzMul + z * zMul;
            hash = (hash ^ (hash >> 13)) * 1540483477;
            return ((hash ^ (hash >> 15)) & 65535) / 65535f;
        }

        private bool Streaks(Vector3 eye, float level)
        {
            v.Clear(); uv.Clear(); c.Clear(); t.Clear();

            int x = Mathf.FloorToInt(eye.x / B), y = Mathf.FloorToInt(eye.y / B), z = Mathf.FloorToInt(eye.z / B);
            // Each quad spans 20 blocks vertically, from Radius blocks below the eye's block to
            // Radius blocks above it.
            float top = (y - Radius) * B, bot = (y + Radius) * B;
            float shift = EleanorWeather.Clock * 20f; // in ticks, 20 per second

            for (int dz = -Radius; dz <= Radius; dz++)
            {
                for (int dx = -Radius; dx <= Radius; dx++)
                {
                    int bx = x + dx, bz = z + dz;
                    float cx = (bx + 0.5f) * B - eye.x, cz = (bz + 0.5f) * B - eye.z;
                    float dist = Mathf.Sqrt(cx * cx + cz * cz);

                    // Fades out with distance. At 6.25 units, a is 0.5 and 1 - a*a is 0.75, so at
                    // level 1 alpha is 0.75 * 0.75 * 0.7, about 0.39; at the full radius it
                    // reaches 0, which also drops the corners of the square.
                    float a = dist / (Radius * B);
                    float alpha = Mathf.Max(0f, 1f - a * a);
                    alpha *= alpha * Density * level;
                    if (alpha <= 0.01f) continue;          // too faint to draw
                    if (a > 0.4f && Hash01(bz * 7 + 1, bx * 3 + 2) < Sparse) continue;

                    // across: half a block either side, facing the eye
                    Vector3 across = dist > 0.001f ? new Vector3(-cz, 0f, cx) / dist * (0.5f * B)
                                                   : new Vector3(0.5f * B, 0f, 0f);
                    Vector3 p = new Vector3((bx + 0.5f) * B, 0f, (bz + 0.5f) * B);

                    // A per-column phase and a speed factor of 3 to 4 keep neighbouring streaks
                    // from scrolling in step.
                    float phase = Hash01(bx, bz);
                    float rainy = (shift + phase * 32f) / 32f * (3 + Hash01(bz, bx));

                    int k = v.Count;
                    v.Add(new Vector3(p.x - across.x, top, p.z - across.z));
                    v.Add(new Vector3(p.x + across.x, top, p.z + across.z));
                    v.Add(new Vector3(p.x + across.x, bot, p.z + across.z));
                    v.Add(new Vector3(p.x - across.x, bot, p.z - across.z));

                    // V runs across 5 texture repeats over the quad's height, and rainy slides it
                    // as the clock advances; the repeat wrap set in Load makes the tiling work.
                    float h = (y - Radius) * 0.25f + rainy, l = (y + Radius) * 0.25f + rainy;
                    uv.Add(new Vector2(0f, h)); uv.Add(new Vector2(1f, h));
                    uv.Add(new Vector2(1f, l)); uv.Add(new Vector2(0f, l));

                    var col = new Color(Tint.r, Tint.g, Tint.b, alpha);
                    c.Add(col); c.Add(col); c.Add(col); c.Add(col);
                    t.Add(k); t.Add(k + 1); t.Add(k + 2); t.Add(k); t.Add(k + 2); t.Add(k + 3);
                }
            }

            if (v.Count == 0) return false;
            Fill(streakM, eye);
            return true;
        }

        private bool Splashes(Transform cam)
        {
            v.Clear(); uv.Clear(); c.Clear(); t.Clear();

            // Splash quads are full billboards built from the camera's right and up axes.
            Vector3 right = cam.right, up = cam.up;
            foreach (var sp in splashes)
            {
                Vector3 a = right * sp.size, b = up * sp.size;
                int k = v.Count;
                v.Add(sp.p - a - b);
                v.Add(sp.p + a - b);
                v.Add(sp.p + a + b);
                v.Add(sp.p - a + b);
                // Frame 2, for example, maps to u 0.5 to 0.75.
                float f = sp.frame * 0.25f, g = f + 0.25f;
                uv.Add(new Vector2(f, 0f)); uv.Add(new Vector2(g, 0f));
                uv.Add(new Vector2(g, 1f)); uv.Add(new Vector2(f, 1f));
                c.Add(Tint); c.Add(Tint); c.Add(Tint); c.Add(Tint);
                t.Add(k); t.Add(k + 1); t.Add(k + 2); t.Add(k); t.Add(k + 2); t.Add(k + 3);
            }

            if (v.Count == 0) return false;
            Fill(splashM, cam.position);
            return true;
        }

        private void Fill(Mesh m, Vector3 around)
        {
            m.Clear();
            m.SetVertices(v);
            m.SetUVs(0, uv);
            m.SetColors(c);
            m.SetTriangles(t, 0);
            // Fixed bounds, 50 units across around the eye when B is 1.25, replace recalculated
            // ones, so culling does not depend on the vertices.
            m.bounds = new Bounds(around, Vector3.one * (Radius * 4f * B)); // never culled mid-storm
        }
    }
}
