/*
 * Builds and drives the storm's beam from two scrolling cone meshes, 32 orbiting motes, two point
 * lights and a looping sound, and lifts rubble cubes that get drawn into the mouth. It also draws
 * the boss bar with OnGUI, fades the music in and out, and plays one-shot sounds. Static caches
 * (sounds, modelData, modelTex, cubeMesh, shared textures) are filled by the LoadClips and Preload
 * coroutines and are shared by every instance. BuildBeam has to run before BeamUpdate, which uses
 * beamRoot, the lights and the materials without null checks. BeamUpdate also advances the debris
 * every frame, including frames where the beam is off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;

namespace HerobrineNotRemoved
{
    public partial class WitherStorm : MonoBehaviour
    {
        /// <summary>
        /// Fills the shared scrollUv list with 32 UVs, one u=0/u=1 pair for each of the 4×4 loop
        /// steps. v depends only on the RingV entry, the beam length in blocks and time, so each
        /// band slides along the beam as t grows. For example, RingV[j]=1, lenBlocks=10 and t=0
        /// give v=70/(2π)≈11.14. The mesh must have exactly 32 vertices, because SetUVs needs a
        /// list as long as the vertex array.
        /// </summary>
        internal static void ScrollBands(Mesh m, float lenBlocks, float t)
        {
            scrollUv.Clear();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                {
                    float v = (RingV[j] * lenBlocks * 7f + t * 8f) / Mathf.PI / 2f;
                    scrollUv.Add(new Vector2(0, v));
                    scrollUv.Add(new Vector2(1, v));
                }
            m.SetUVs(0, scrollUv);
        }

        void BuildBeam()
        {
            beamRoot = new GameObject("beam");
            beamRoot.transform.SetParent(transform, false);
            // The beam texture is cached in a field, so later builds reuse it instead of
            // generating it again.
            if (beamTex == null) beamTex = BeamTexture();
            var tex = beamTex;
            const float nearR = 0.11313817f;
            outerMesh = Frustum(nearR, 0.5656909f);
            innerMesh = Frustum(0.03535568f, 0.21213408f);
            outerMat = Unlit(tex, new Color(0.54f, 0.17f, 0.91f, 0.62f));
            innerMat = Unlit(tex, new Color(0.89f, 0.72f, 1f, 0.85f));
            // Only these two children are placed under beamRoot. BeamUpdate rescales every child
            // of beamRoot, so anything else added there would be stretched along with the cones.
            foreach (var (m, mat, n) in new[] { (outerMesh, outerMat, "outer"), (innerMesh, innerMat, "inner") })
            {
                var g = new GameObject(n);
                g.transform.SetParent(beamRoot.transform, false);
                g.AddComponent<MeshFilter>().sharedMesh = m;
                g.AddComponent<MeshRenderer>().sharedMaterial = mat;
            }

            // A 1×1 white texture, so the mote colour comes entirely from the material tint.
            if (whiteTex == null) { whiteTex = new Texture2D(1, 1); whiteTex.SetPixel(0, 0, Color.white); whiteTex.Apply(false); }
            moteMat = Unlit(whiteTex, new Color(0.7f, 0.4f, 1, 0.9f));
            var moteMesh = CubeMesh();
            // Motes are parented to the storm, not to beamRoot, so BeamUpdate has to hide them
            // itself. The tuple holds transform, progress r (0..1), phase ph (radians), radius
            // factor rad (0.25..1) and speed spd (0.35..0.85).
            for (int i = 0; i < 32; i++)
            {
                var a = new GameObject("mote");
                a.transform.SetParent(transform, false);
                a.AddComponent<MeshFilter>().sharedMesh = moteMesh;
                a.AddComponent<MeshRenderer>().sharedMaterial = moteMat;
                a.transform.localScale = Vector3.one * 0.05f * K;
                a.SetActive(false);
                motes.Add((a.transform, UnityEngine.Random.value, UnityEngine.Random.value * 6.28f,
                    0.25f + UnityEngine.Random.value * 0.75f, 0.35f + UnityEngine.Random.value * 0.5f));
            }

            // Both lights start disabled at zero intensity and are switched together with beamRoot
            // in BeamUpdate.
            endLight = MakeLight("beam_end");
            eyeLight = MakeLight("beam_eye");
            beamRoot.SetActive(false);

            // This is a fully 3D loop heard from 6 to 48 units away. BeamUpdate starts it only
            // while the beam strength is above 0.5.
            var bl = new GameObject("beam_loop");
            bl.transform.SetParent(transform, false);
            beamLoop = bl.AddComponent<AudioSource>();
            beamLoop.loop = true;
            beamLoop.spatialBlend = 1f;
            beamLoop.minDistance = 6f;
            beamLoop.maxDistance = 48f;
            beamLoop.pitch = 1;
            beamLoop.volume = 0.5f;
            beamLoop.playOnAwake = false;
            if (AudioManager.instance != null) beamLoop.outputAudioMixerGroup = AudioManager.instance.gameMixer;
            var hl = new GameObject("hum_loop");
            hl.transform.SetParent(transform, false);
            // The hum source sits 2 blocks (2·K) above the storm origin and is started by
            // LoadSounds once the "hum" clip exists.
            hl.transform.localPosition = Vector3.up * (2f * K);
            humLoop = hl.AddComponent<AudioSource>();
            humLoop.loop = true;
            humLoop.spatialBlend = 1f;
            humLoop.minDistance = 10f;
            humLoop.maxDistance = 90f;
            humLoop.volume = 0.22f;
            humLoop.playOnAwake = false;
            if (AudioManager.instance != null) humLoop.outputAudioMixerGroup = AudioManager.instance.gameMixer;
        }

        Light MakeLight(string n)
        {
            var g = new GameObject(n);
            g.transform.SetParent(transform, false);
            var l = g.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = new Color(0.64f, 0.3f, 1);
            // The range scales with K, so the glow covers 6 blocks at any model scale.
            l.range = 6f * K;
            l.intensity = 0;
            l.enabled = false;
            return l;
        }

        /// <summary>
        /// Borrows Unity's built-in cube mesh from a throwaway primitive and keeps it in a static
        /// field. Destroying the GameObject leaves the shared mesh asset in place for later
        /// callers.
        /// </summary>
        internal static Mesh CubeMesh()
        {
            if (cubeMesh != null) return cubeMesh;
            var g = GameObject.CreatePrimitive(PrimitiveType.Cube);
            cubeMesh = g.GetComponent<MeshFilter>().sharedMesh;
            Destroy(g);
            return cubeMesh;
        }

        Vector3 EyeWorld()
        {
            var e = B("main_eye");
            // Falls back to the MouthMain(-16f) point when the main_eye part or its mesh is
            // missing.
            return e != null && e.mesh != null ? e.mesh.bounds.center : MouthMain(-16f);
        }

        void BeamUpdate(Frame A, float dt, float t)
        {
            // The climber is pulled only while the current attack is the Beam attack.
            if (attack != null && attack.def == Beam && A != null) PullClimber(A, dt);
            // k is the beam strength from the frame. A null frame or a frame without a beam counts
            // as 0.
            float k = A != null && A.beam ? A.beamK : 0;
            bool on = k > 0.001f && !Dead;
            // Objects are toggled only when the on/off state changes. Motes live outside beamRoot,
            // so they must be hidden explicitly here.
            if (beamRoot.activeSelf != on)
            {
                beamRoot.SetActive(on);
                endLight.enabled = eyeLight.enabled = on;
                if (!on) foreach (var m in motes) m.tf.gameObject.SetActive(false);
            }
            if (beamLoop != null)
            {
                // The loop needs both strength above 0.5 and a loaded "beam_loop" clip. Otherwise
                // it stops.
                bool want = on && k > 0.5f && Clip("beam_loop") != null;
                if (want && !beamLoop.isPlaying) { beamLoop.clip = Clip("beam_loop"); beamLoop.Play(); }
                else if (!want && beamLoop.isPlaying) beamLoop.Stop();
            }
            // This runs before the early return, so falling rubble keeps animating after the beam
            // goes out.
            UpdateDebris(dt, k);
            if (!on) return;

            var eye = EyeWorld();
            // beamReach grows the beam from the eye (0) to the target (1). The beamAt delegate,
            // when set, replaces ClimberCentre as the target.
            var tip = Vector3.Lerp(eye, beamAt != null ? beamAt() : ClimberCentre, A.beamReach);
            var dir = tip - eye;
            // The distance is clamped to 0.01 so the normalising divide never hits zero when the
            // tip is at the eye.
            float dist = Mathf.Max(0.01f, dir.magnitude);
            dir /= dist;
            Vector3 up = B("main_all_head").t.up;
            // Removes the part of the head's up vector that lies along the beam, giving
            // LookRotation a perpendicular up. World up is the fallback when the head's up is
            // parallel to the beam.
            up -= Vector3.Project(up, dir);
            if (up.sqrMagnitude < 1e-6f) up = Vector3.up;
            beamRoot.transform.position = eye;
            beamRoot.transform.rotation = Quaternion.LookRotation(dir, up);

            // The width runs from 0.35·K at k=0 to 1.0·K at k=1, with a ±6% flicker at 23 rad/s.
            float w = (0.35f + 0.65f * k) * (1f + 0.06f * Mathf.Sin(t * 23f)) * K;
            beamRoot.transform.localScale = Vector3.one;
            var bm = beamRoot.transform;
            // The z scale is set to dist, so the cones' local z extent is stretched by the
            // eye-to-tip distance, while x and y take the width.
            for (int i = 0; i < bm.childCount; i++) bm.GetChild(i).localScale = new Vector3(w, w, dist);
            // The length is passed in blocks, so the band count follows beam length independent of
            // K. The inner cone scrolls at 0.8 of the outer's speed.
            ScrollBands(outerMesh, dist / K, t);
            ScrollBands(innerMesh, dist / K, t * 0.8f);
            // Both alphas are multiplied by k, so the cones fade with beam strength.
            outerMat.color = redBeam ? new Color(0.95f, 0.1f, 0.06f, 0.62f * k)
                                     : new Color(0.54f, 0.17f, 0.91f, 0.62f * k);
            innerMat.color = redBeam ? new Color(1, 0.95f, 0.5f, 0.92f * k)
                                     : new Color(0.89f, 0.72f, 1, 0.85f * k);
            // beamRed latches. The mote and light colours switch to the red palette once, and
            // nothing here switches them back.
            if (redBeam && !beamRed)
            {
                beamRed = true;
                moteMat.color = new Color(1, 0.92f, 0.3f, 0.95f);
                endLight.color = new Color(1, 0.25f, 0.1f);
                eyeLight.color = new Color(1, 0.8f, 0.3f);
            }
            endLight.transform.position = tip;
            endLight.intensity = 2.2f * k * (1f + 0.15f * Mathf.Sin(t * 17f));
            // The eye light sits 0.3 blocks down the beam from the eye.
            eyeLight.transform.position = eye + dir * (0.3f * K);
            eyeLight.intensity = 1.5f * k;

            // Builds a basis perpendicular to the beam. World up is used unless the beam is nearly
            // vertical (|dir.y| ≥ 0.9), where right avoids a near-zero cross product.
            var side = Vector3.Cross(dir, Mathf.Abs(dir.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            var rnx = Vector3.Cross(dir, side);
            motesT += dt;
            for (int i = 0; i < motes.Count; i++)
            {
                var m = motes[i];
                // Progress speeds up with strength: at k=1 a mote moves twice as fast as at k=0.
                m.r += m.spd * dt * (1f + k);
                m.ph += dt * 3.2f;
                // Wraps past 1, e.g. 1.1 becomes 0.1, and picks a new orbit radius for the next
                // pass.
                if (m.r > 1f)
                {
                    m.r -= 1f;
                    m.rad = 0.25f + UnityEngine.Random.value * 0.75f;
                }
                // The tuple is a value type, so the changed copy must be written back into the
                // list.
                motes[i] = m;
                // cx is the fraction of the beam from the eye. As r grows, cx falls, so motes
                // travel from the tip toward the eye. r=0.25 puts a mote 75% of the way out.
                float cx = 1f - m.r;
                // The spiral widens toward the tip, from 0.16 to 0.8 of rad·w·0.9 as cx goes from
                // 0 to 1.
                float rad = m.rad * (0.16f + 0.64f * cx) * w * 0.9f;
                m.tf.position = eye + dir * (cx * dist) + side * (Mathf.Cos(m.ph) * rad) + rnx * (Mathf.Sin(m.ph) * rad);
                // Motes beyond the part of the beam that has reached out so far are hidden.
                m.tf.gameObject.SetActive(cx < A.beamReach);
                // Motes shrink in the last third before the eye, down to 0.6 of the base 0.05·K
                // size at cx=0.
                m.tf.localScale = Vector3.one * (0.05f * K * (0.6f + 0.8f * Mathf.Min(1f, cx * 3f)));
                m.tf.rotation = Quaternion.Euler(m.ph * Mathf.Rad2Deg, m.ph * 1.6f * Mathf.Rad2Deg, 0);
            }
        }

        void LoadBar()
        {
            var dir = Path.Combine(Plugin.AssetDir, "miner", "herobrine");
            // Each bar texture is loaded only while its field is still null.
            if (barBack == null) barBack = MinerPickaxe.Load(Path.Combine(dir, "boss_purple_background.png"));
            if (barFill == null) barFill = MinerPickaxe.Load(Path.Combine(dir, "boss_purple_progress.png"));
        }

        void OnGUI()
        {
            // Drawing only on Repaint skips the layout and input passes. The effects HUD still
            // draws when the boss is dead or asleep.
            if (pl == null || Event.current.type != EventType.Repaint) return;
            DrawEffectsHud();
            if (Dead || !awake || barBack == null) return;
            float f = LifeFraction;
            // A negative shown acts as "not initialised", and the bar snaps straight to the
            // current fraction.
            if (shown < 0) { shown = barFrom = barTo = f; barSetAt = Time.time; }
            // A new life value restarts the tween from the value currently displayed.
            if (!Mathf.Approximately(f, barTo)) { barFrom = shown; barTo = f; barSetAt = Time.time; }
            // Tweens over 0.1 s. For example, going from 1 to 0.8 shows 0.9 after 0.05 s.
            shown = Mathf.Lerp(barFrom, barTo, Mathf.Clamp01((Time.time - barSetAt) / 0.1f));

            // Finds the largest integer scale that keeps at least 320×240 logical pixels. For
            // 1920×1080, gs=4 because 1080/5=216 is below 240. That gives bs=3·0.8=2.4.
            int gs = 1;
            while (Screen.width / (gs + 1) >= 320 && Screen.height / (gs + 1) >= 240) gs++;
            float bs = Mathf.Max(1, gs - 1) * 0.8f;
            GUI.depth = -1001;
            // The matrix is restored in finally, so a throw inside the draw calls cannot leave
            // later GUI code scaled.
            var saved = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(bs, bs, 1));
            try
            {
                // The bar is 182 logical pixels wide, centred horizontally, 17 pixels from the
                // top.
                float w = Mathf.Floor(Screen.width / bs), x = Mathf.Floor(w / 2) - 91f, y = 17;
                MCAssets.Blit(barBack, x, y, 0, 0, 182, 5);
                int fill = Mathf.RoundToInt(Mathf.Clamp01(shown) * 182);
                if (fill > 0) MCAssets.Blit(barFill, x, y, 0, 0, fill, 5);
                // The boss name is centred 9 logical pixels above the bar.
                MCFont.Draw(BarName, Mathf.Floor(w / 2 - MCFont.Width(BarName) / 2), y - 9, Color.white, true);
            }
            finally { GUI.matrix = saved; }
        }

        void BeamDebris(Vector3 at)
        {
            // The debris material is created once from a 2×2 grey texture with point filtering and
            // then shared by every cube.
            if (debrisMat == null)
            {
                var tex = new Texture2D(2, 2);
                tex.filterMode = FilterMode.Point;
                tex.SetPixels(new[] { new Color(.24f, .24f, .25f), new Color(.16f, .16f, .17f),
                    new Color(.2f, .2f, .21f), new Color(.3f, .3f, .31f) });
                tex.Apply(false);
                debrisMat = MCItems.TexturedMat(tex, false);
            }
            var m = CubeMesh();
            // Spawns nine cubes on random angles at 0.5–1.8 blocks from the hit point, resting
            // just above ground height G.y.
            for (int i = 0; i < 9; i++)
            {
                var g = new GameObject("beam_bit");
                g.AddComponent<MeshFilter>().sharedMesh = m;
                g.AddComponent<MeshRenderer>().sharedMaterial = debrisMat;
                g.transform.localScale = Vector3.one * 0.25f * K;
                float a = UnityEngine.Random.value * 6.28f, r = (0.5f + UnityEngine.Random.value * 1.3f) * K;
                var p = new Vector3(at.x + Mathf.Cos(a) * r, G.y + 0.12f * K, at.z + Mathf.Sin(a) * r);
                g.transform.position = p;
                // Reparents to the End dimension root when there is one, keeping the world
                // position.
                if (EndDimension.Root != null) g.transform.SetParent(EndDimension.Root, true);
                // A negative age staggers the rise. Cube i waits i·0.22 s plus up to 0.2 s, so
                // cube 3 starts after 0.66–0.86 s.
                debris.Add(new Debris { t = g.transform, from = p, age = -i * 0.22f - UnityEngine.Random.value * 0.2f, a = a,
                    spin = UnityEngine.Random.insideUnitSphere * 300 });
            }
        }

        void UpdateDebris(float dt, float k)
        {
            // The mouth point is computed only when some debris exists.
            var head = debris.Count > 0 ? MouthMain(-16f) : Vector3.zero;
            // The loop runs backwards so RemoveAt does not skip the next entry.
            for (int i = debris.Count - 1; i >= 0; i--)
            {
                var d = debris[i];
                // Entries whose object has already been destroyed elsewhere are dropped.
                if (d.t == null) { debris.RemoveAt(i); continue; }
                d.age += dt;
                if (k < 0.5f && !d.falling)     // beam off: leftover cubes drop and bounce
                {
                    // A cube gets its launch velocity once: 1 block/s upward with a random
                    // horizontal push of up to 1 block/s. After that it stays falling, even if the
                    // beam returns.
                    d.falling = true; d.fall = new Vector3((UnityEngine.Random.value - 0.5f) * 2, 1, (UnityEngine.Random.value - 0.5f) * 2) * K;
                }
                if (d.falling)
                {
                    // Gravity is 18 blocks/s². The cube is removed when it sinks back to its spawn
                    // height.
                    d.fall.y -= 18f * K * dt;
                    d.t.position += d.fall * dt;
                    d.t.Rotate(d.spin * dt);
                    if (d.t.position.y < G.y + 0.12f * K) { Destroy(d.t.gameObject); debris.RemoveAt(i); }
                    continue;
                }
                // Still waiting out its stagger delay.
                if (d.age < 0) continue;
                // Rises from 0.3 to 1.4 blocks above its spawn point over 0.7 s.
                float pop = Ease(2, Mathf.Clamp01(d.age / 0.7f));
                Vector3 p = d.from + Vector3.up * (0.3f + pop * 1.1f) * K;
                // The pull toward the mouth starts at age 0.5 and completes at 2.7 s, eased by a
                // 1.8 power. Age 1.6 gives 0.5^1.8≈0.29.
                float arc = Mathf.Pow(Mathf.Clamp01((d.age - 0.5f) / 2.2f), 1.8f);
                d.a += dt * 2f;
                // The circling wobble of 0.35 blocks fades out as the cube is drawn in.
                Vector3 jit = new Vector3(Mathf.Cos(d.a), 0, Mathf.Sin(d.a)) * 0.35f * (1f - arc) * K;
                d.t.position = Vector3.Lerp(p + jit, head, arc);
                d.t.Rotate(d.spin * dt);
                d.t.localScale = Vector3.one * 0.25f * K * (1f - 0.6f * arc);
                // The cube is destroyed once it has all but reached the mouth.
                if (arc >= 0.98f) { Destroy(d.t.gameObject); debris.RemoveAt(i); }
            }
        }

        /// <summary>A ring of smoke puffs bursting out from a point.</summary>
        void SlamFx(Vector3 at)
        {
            // Nothing is emitted when no smoke sprites are loaded.
            if (FlintSteel.Smoke == null || FlintSteel.Smoke.Length == 0) return;
            for (int i = 0; i < 18; i++)
            {
                float a = UnityEngine.Random.value * 6.28f;
                // Each puff heads outward on its own angle with a small upward tilt and a speed of
                // 2–5 blocks, scaled by 0.05 when passed on.
                var v = new Vector3(Mathf.Cos(a), 0.15f + UnityEngine.Random.value * 0.3f, Mathf.Sin(a)) * UnityEngine.Random.Range(2f, 5f) * K;
                MCParticles.Sprite(FlintSteel.Smoke, at + new Vector3(Mathf.Cos(a), 0.1f, Mathf.Sin(a)) * (0.3f * K), v * 0.05f,
                    0.02f, 0.82f, UnityEngine.Random.Range(12, 22), 0.45f, new Color(.3f, .3f, .32f, .9f));
            }
        }

        void TickMusic(float dt)
        {
            if (musicClip == null) return;
            // The 2D music source is created lazily, only once the clip is loaded and the storm is
            // awake. It starts at volume 0 so the fade below brings it in.
            if (musicSrc == null)
            {
                if (!awake) return;
                musicSrc = gameObject.AddComponent<AudioSource>();
                musicSrc.loop = true;
                musicSrc.playOnAwake = false;
                musicSrc.spatialBlend = 0;
                musicSrc.volume = 0;
                if (AudioManager.instance != null) musicSrc.outputAudioMixerGroup = AudioManager.instance.soundtrackMixer;
                musicSrc.clip = musicClip;
                musicSrc.Play();
            }
            bool want = !Dead && awake;
            // Fades over 2.5 s in either direction, toward 1 while awake and alive and toward 0
            // otherwise. Full level plays at 0.8 volume.
            musicLevel = Mathf.MoveTowards(musicLevel, want ? 1f : 0f, dt / (want ? 2.5f : 2.5f));
            musicSrc.volume = musicLevel * 0.8f;
        }

        static System.Collections.IEnumerator LoadClips()
        {
            // Later callers either return at once or wait frame by frame until the first loader
            // sets soundsLoaded.
            if (soundsLoaded) yield break;
            if (clipsLoading) { while (!soundsLoaded) yield return null; yield break; }
            clipsLoading = true;
            var sd = Path.Combine(Dir, "sounds");
                foreach (var slot in Slots)
                {
                    var list = new List<AudioClip>();
                    // Loads slot1.ogg up to slot12.ogg and stops at the first missing number.
                    // Failed requests are skipped, so an array can be shorter than the files
                    // found.
                    for (int i = 1; i <= 12; i++)
                    {
                        var f = Path.Combine(sd, slot + i + ".ogg");
                        if (!File.Exists(f)) break;
                        using (var r = UnityWebRequestMultimedia.GetAudioClip("file://" + f, AudioType.OGGVORBIS))
                        {
                            ((DownloadHandlerAudioClip)r.downloadHandler).compressed = true;
                            yield return r.SendWebRequest();
                            if (r.result == UnityWebRequest.Result.Success) list.Add(HnrClip.Named(r));
                            yield return null;
                        }
                    }
                    sounds[slot] = list.ToArray();
                }
                var mp = Path.Combine(Dir, "music.ogg");
                if (File.Exists(mp))
                    using (var r = UnityWebRequestMultimedia.GetAudioClip("file://" + mp, AudioType.OGGVORBIS))
                    {
                        ((DownloadHandlerAudioClip)r.downloadHandler).streamAudio = true;
                        yield return r.SendWebRequest();
                        if (r.result == UnityWebRequest.Result.Success) musicClip = HnrClip.Named(r);
                    }
                soundsLoaded = true;
            clipsLoading = false;
            // Logs each slot with its clip count.
            Plugin.Log.LogInfo("[storm] sounds: " + string.Join(", ", sounds.Select(kv => kv.Key + " " + kv.Value.Length)));
        }

        System.Collections.IEnumerator LoadSounds()
        {
            yield return LoadClips();
            // The hum starts only after the clips are in and only if the storm is still alive.
            if (humLoop != null && !Dead && Clip("hum") != null) { humLoop.clip = Clip("hum"); humLoop.Play(); }
            Play("spawn", transform.position + Vector3.up * 2f * K, 1, 1);
        }

        static WSModelData ModelData()
        {
            // Parses model.json synchronously on first use and caches the result for every
            // instance.
            if (modelData == null)
                modelData = JsonConvert.DeserializeObject<WSModelData>(File.ReadAllText(Path.Combine(Dir, "model.json")));
            return modelData;
        }

        static Texture2D[] ModelTextures(WSModelData d)
        {
            // The array is reloaded when the texture count in the model data differs from the
            // cached one. Files are named tex0.png to tex(n-1).png.
            if (modelTex == null || modelTex.Length != d.textures)
            {
                modelTex = new Texture2D[d.textures];
                for (int i = 0; i < modelTex.Length; i++)
                    modelTex[i] = MinerPickaxe.Load(Path.Combine(Dir, string.Format("tex{0}.png", i)));
            }
            return modelTex;
        }

        internal static System.Collections.IEnumerator Preload()
        {
            if (modelData == null)
            {
                var mp = Path.Combine(Dir, "model.json");
                if (File.Exists(mp))
                {
                    // Parses the JSON on a thread-pool task and polls it each frame. The result is
                    // kept only if ModelData did not fill the cache in the meantime.
                    var task = Task.Run(() => JsonConvert.DeserializeObject<WSModelData>(File.ReadAllText(mp)));
                    while (!task.IsCompleted) yield return null;
                    if (task.Status == TaskStatus.RanToCompletion && modelData == null) modelData = task.Result;
                }
            }
            yield return null;
            if (modelData != null && modelTex == null)
            {
                var t = new Texture2D[modelData.textures];
                // Loads one texture per frame to spread the cost. The array is published only if
                // nothing else set modelTex first.
                for (int i = 0; i < t.Length; i++)
                {
                    t[i] = MinerPickaxe.Load(Path.Combine(Dir, string.Format("tex{0}.png", i)));
                    yield return null;
                }
                if (modelTex == null) modelTex = t;
            }
            if (skyTex == null)
            {
                skyTex = MinerPickaxe.Load(Path.Combine(Dir, "sky.png"));
                yield return null;
            }
            // The skull is loaded only when the world material already exists.
            if (MCItems.WorldMat != null) LoadSkull();
            yield return null;
            yield return LoadClips();
        }

        /// <summary>
        /// Returns the first clip of a slot, or null when the slot is missing or empty. Loops use
        /// this instead of a random pick.
        /// </summary>
        static AudioClip Clip(string slot) => sounds.TryGetValue(slot, out var a) && a.Length > 0 ? a[0] : null;

        void Play(string slot, Vector3 at, float vol, float pitch)
        {
            if (!sounds.TryGetValue(slot, out var a) || a.Length == 0) return;
            var c = a[UnityEngine.Random.Range(0, a.Length)];
            if (c == null) return;
            var go = new GameObject("storm_sound_" + slot);
            go.transform.position = at;
            // Slots in Placed stay where they were played. Other sounds are parented to the storm
            // and move with it.
            if (!Placed.Contains(slot)) go.transform.SetParent(transform, true);   // placed sounds: world-static
            var s = go.AddComponent<AudioSource>();
            s.clip = c;
            s.volume = vol * 0.5f;
            s.spatialBlend = 1;
            s.minDistance = 8;
            s.maxDistance = 48f;
            s.rolloffMode = AudioRolloffMode.Logarithmic;
            s.pitch = pitch;
            if (Placed.Contains(slot)) s.priority = 40;
            if (AudioManager.instance != null) s.outputAudioMixerGroup = AudioManager.instance.gameMixer;
            s.Play();
            // The object is destroyed after the clip length adjusted for pitch. A 2 s clip at
            // pitch 0.5 lasts 4.1 s. The 0.1 floor keeps a zero pitch from dividing by zero.
            Destroy(go, c.length / Mathf.Max(0.1f, pitch) + 0.1f);
        }

        void Sounds(float speed)
        {
            if (clock >= nextIdle)
            {
                // The timer moves on even during an attack, so that idle slot is skipped rather
                // than delayed.
                nextIdle = clock + UnityEngine.Random.Range(5f, 9f);
                if (attack is null)
                {
                    // With no attack running, there is a 35% chance of a tentacle sound near the
                    // body. Otherwise an idle sound plays at the eye.
                    if (UnityEngine.Random.value < 0.35f) Play("tentacle", transform.position + Vector3.up * 2.2f * K, 0.75f, UnityEngine.Random.Range(0.95f, 1.05f));
                    else Play("idle", EyeWorld(), 0.9f, UnityEngine.Random.Range(0.95f, 1.05f));
                }
            }
            // Wing sounds play every 4–7 s, and only while speed is above 0.9.
            if (clock >= nextWings && speed > 0.9f)
            {
                nextWings = clock + UnityEngine.Random.Range(4f, 7f);
                Play("wings", transform.position + Vector3.up * 1.8f * K, 0.35f, UnityEngine.Random.Range(0.9f, 1.1f));
            }
        }

        /// <summary>
        /// Maps any collider to the storm that owns it by searching up its parents. A null collider
        /// gives null.
        /// </summary>
        internal static WitherStorm Of(Collider c) => c == null ? null : c.GetComponentInParent<WitherStorm>();

        /// <summary>
        /// Returns the nearest point on any enabled, active collider of the storm. The storm's own
        /// position is the fallback when none qualify.
        /// </summary>
        internal Vector3 ClosestPoint(Vector3 p)
        {
            var best = transform.position;
            float bd = float.MaxValue;
            foreach (var bh in colliders)
            {
                if (bh == null || !bh.enabled || !bh.gameObject.activeInHierarchy) continue;
                var q = bh.ClosestPoint(p);
                float d = (q - p).sqrMagnitude;
                if (d < bd) { bd = d; best = q; }
            }
            return best;
        }
    }
}
