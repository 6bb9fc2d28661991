/*
 * Builds a red portal that sends the player home when they walk into it. Awake turns the portal to
 * face the player on the horizontal plane and adds an obsidian frame, a textured quad on both
 * faces, a lamp and a looping 3D audio source. The static state is made once and shared by every
 * portal: Preload draws 16 procedural 16×16 frames at once and loads two ogg clips from
 * EnderPearl.Dir in a coroutine run on Plugin.Instance. Each Update cycles the frames by
 * SceneClock, pulses the lamp, starts the hum once it has loaded, and tests the player's local
 * position against the opening. The first crossing calls Through once, which grants achievements,
 * locks movement, triggers Datamosh and starts RhoFarewell.Home.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace HerobrineNotRemoved
{
    /// <summary>
    /// The way home Rho opens at the farewell: an obsidian frame, four blocks wide and five high,
    /// filled with a churning red sheet that hums. Walking into it takes the climber home: the
    /// run's honours are made and the farewell's Home runs.
    /// </summary>
    public class RedPortal : MonoBehaviour
    {
        const float B = EndDimension.B;
        const int Frames = 16;

        static AudioClip hum, travel;
        static bool loading, loaded;
        static Texture2D[] frames;

        Material sheetMat;
        AudioSource source;
        CL_Lamp glow;
        int shown = -1;
        bool through;

        /// <summary>Starts loading the portal's sounds and draws its frames, once.</summary>
        internal static void Preload()
        {
            MakeFrames();
            // MakeFrames runs before this guard, so the frames exist even with no plugin. The
            // loading and loaded flags stop a second load from starting. A call made while
            // Plugin.Instance is null sets neither flag, so a later Preload can still start the
            // load.
            if (loading || loaded || Plugin.Instance == null) return;
            loading = true;
            Plugin.Instance.StartCoroutine(Load());
        }

        static IEnumerator Load()
        {
            // The clips load one after the other. A missing or failed file leaves its field null,
            // but loaded still becomes true, so it is never retried, and with no hum Update never
            // plays anything.
            yield return Clip(Path.Combine(EnderPearl.Dir, "portal1.ogg"), c => hum = c);
            yield return Clip(Path.Combine(EnderPearl.Dir, "travel.ogg"), c => travel = c);
            loading = false;
            loaded = true;
            Plugin.Log.LogInfo($"[rho] the red portal's sounds: hum {hum != null}, travel {travel != null}");
        }

        static IEnumerator Clip(string path, System.Action<AudioClip> done)
        {
            // With no file, done is never called, so the field stays null.
            if (!File.Exists(path)) yield break;
            using (var req = UnityWebRequestMultimedia.GetAudioClip("file://" + path, AudioType.OGGVORBIS))
            {
                yield return req.SendWebRequest();
                if (req.result == UnityWebRequest.Result.Success) done(HnrClip.Named(req));
            }
        }

        // Sixteen frames of red rings drifting out from the middle, twisted, tiling on themselves.
        static void MakeFrames()
        {
            if (frames != null) return;
            const int N = 16;
            frames = new Texture2D[Frames];
            var deep = new Color(0.35f, 0f, 0.02f, 0.8f);
            var hot = new Color(1f, 0.22f, 0.15f, 0.9f);
            for (int f = 0; f < Frames; f++)
            {
                var t = new Texture2D(N, N, TextureFormat.RGBA32, false) { name = "hnr_red_portal_" + f, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Repeat };
                var px = new Color[N * N];
                // Phase goes once round the circle over the 16 frames (frame 4 gives π/2), so
                // frame 16 would equal frame 0 and the loop has no seam.
                float phase = f / (float)Frames * Mathf.PI * 2f;
                for (int y = 0; y < N; y++)
                    for (int x = 0; x < N; x++)
                    {
                        // Each pixel centre is mapped into -0.5..0.5: pixel 0 gives -0.46875 and
                        // pixel 15 gives 0.46875.
                        float u = (x + 0.5f) / N - 0.5f, v = (y + 0.5f) / N - 0.5f;
                        float r = Mathf.Sqrt(u * u + v * v), a = Mathf.Atan2(v, u);
                        // Rings form by radius. Subtracting phase makes a given value appear at a
                        // larger r in later frames, so the rings move outward, and the 2a term
                        // twists them into two arms. k stays in 0..1.
                        float k = 0.5f + 0.5f * Mathf.Sin(r * 28f - phase + a * 2f);
                        // The ring pattern gets 75% weight and diagonal stripes moving at twice
                        // the phase get 25%, so k stays in 0..1.
                        k = k * 0.75f + 0.25f * (0.5f + 0.5f * Mathf.Sin((x + y) * 0.9f + phase * 2f));
                        // Squaring k pulls colours toward deep: k = 0.5 lands a quarter of the way
                        // to hot.
                        px[y * N + x] = Color.Lerp(deep, hot, k * k);
                    }
                t.SetPixels(px);
                t.Apply(false);
                frames[f] = t;
            }
        }

        void Awake()
        {
            Preload();
            // Upright, its face turned to the climber.
            var pl = ENT_Player.playerObject;
            Vector3 to = pl != null ? pl.transform.position - transform.position : Vector3.back;
            to.y = 0f;
            // Flattening y keeps the portal upright. Looking along -to makes local +z point away
            // from the player. With no player (back is negated to forward) or the player straight
            // above (length under 1e-4), LookRotation is given forward instead of a zero vector.
            transform.rotation = Quaternion.LookRotation(to.sqrMagnitude > 1e-4f ? -to.normalized : Vector3.forward, Vector3.up);

            // The frame: cells x -2..1 and y 0..4, hollow inside, one block deep round z = 0.
            var frame = new GameObject("Frame").transform;
            frame.SetParent(transform, false);
            frame.localPosition = new Vector3(0f, 0f, -0.5f) * B;
            // Only border cells of the 4×5 rectangle (x -2 or 1, y 0 or 4) get obsidian, which
            // makes 14 blocks. The inner cells x -1..0, y 1..3 stay empty, matching the quad
            // spanning x -1..1, y 1..4.
            EndDimension.BuildBlocks(frame, (x, y, z) =>
                z == 0 && x >= -2 && x <= 1 && y >= 0 && y <= 4 && (x == -2 || x == 1 || y == 0 || y == 4)
                    ? EndDimension.Obsidian : (byte)0,
                -2, 1, 0, 4, 0, 0, EndDimension.Mat, null, null);

            // The sheet inside, both ways round, unlit.
            var sheet = new GameObject("Sheet");
            sheet.transform.SetParent(transform, false);
            var m = new Mesh { name = "hnr_red_portal" };
            var v = new List<Vector3>
            {
                new Vector3(-1f, 1f, 0f) * B, new Vector3(-1f, 4f, 0f) * B, new Vector3(1f, 4f, 0f) * B, new Vector3(1f, 1f, 0f) * B
            };
            m.SetVertices(v);
            // UVs of 0..2 by 0..3 with Repeat wrap give one texture tile per open cell.
            m.SetUVs(0, new List<Vector2> { new Vector2(0f, 0f), new Vector2(0f, 3f), new Vector2(2f, 3f), new Vector2(2f, 0f) });
            // The second pair of triangles repeats the first with reversed winding, so the sheet
            // shows from both sides.
            m.SetTriangles(new[] { 0, 1, 2, 0, 2, 3, 0, 2, 1, 0, 3, 2 }, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            sheet.AddComponent<MeshFilter>().sharedMesh = m;
            // The material belongs to this portal and OnDestroy destroys it. The frame textures
            // are static, shared by all portals, and are never destroyed.
            sheetMat = new Material(Shader.Find("Sprites/Default")) { name = "hnr_red_portal", color = Color.white, renderQueue = 3000 };
            var r = sheet.AddComponent<MeshRenderer>();
            r.sharedMaterial = sheetMat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            glow = EndDimension.MakeLamp(transform, new Vector3(0f, 2.5f, -1f), new Color(1f, 0.25f, 0.2f), "Red Portal Light");
            // This intensity holds only until the first Update, which sets it every frame.
            glow.intensity = 1.4f;
            glow.range = glow.curRange = 9f;

            // The clip is not set here because the hum may finish loading after Awake. Update
            // assigns it.
            source = gameObject.AddComponent<AudioSource>();
            source.spatialBlend = 1f;
            source.loop = true;
            source.volume = 0.6f;
            source.minDistance = 2f;
            source.maxDistance = 18f;
            source.playOnAwake = false;
        }

        void OnDestroy()
        {
            if (sheetMat != null) Destroy(sheetMat);
        }

        void Update()
        {
            // The sheet churns at sixteen frames a second; the glow breathes with it.
            if (frames != null && frames.Length > 0)
            {
                // Now = 2.3 gives 36.8, truncated to 36, and 36 % 16 = 4. The texture is
                // reassigned only when the index changes.
                int f = (int)(SceneClock.Now * 16f) % frames.Length;
                if (f != shown) { shown = f; sheetMat.mainTexture = frames[f]; }
            }
            // The lamp swings between 0.9 and 1.5, with a period of 2π/3, about 2.1 s.
            if (glow != null) glow.intensity = 1.2f + 0.3f * Mathf.Sin(SceneClock.Now * 3f);
            // This restarts the hum whenever it has stopped. The through flag keeps it silent once
            // Through has stopped it.
            if (source != null && !source.isPlaying && hum != null && !through)
            {
                source.clip = hum;
                source.Play();
            }

            var pl = ENT_Player.playerObject;
            // The through flag makes the crossing happen only once, and a dead player never
            // triggers it.
            if (through || pl == null || pl.dead) return;
            // In the opening: between the posts, between sill and lintel, within a block's depth.
            Vector3 l = transform.InverseTransformPoint(pl.transform.position) / B;
            // Distances are divided by B, so the test is in cell units. It is a little looser than
            // the 2×3 opening (x -1..1, y 1..4) and reaches 0.7 to either side of the sheet.
            if (Mathf.Abs(l.x) < 1.1f && l.y > 0.3f && l.y < 4.6f && Mathf.Abs(l.z) < 0.7f) Through(pl);
        }

        void Through(ENT_Player pl)
        {
            // The flag is set first, so a failure further down can't trigger the crossing again.
            through = true;
            Plugin.Log.LogInfo("[rho] through the red portal: home");
            if (source != null) source.Stop();
            if (travel != null) SafeAudio.OneShot(source, travel, 1f);
            // The honours are guarded so that an achievement error still lets the movement lock
            // and Home go ahead.
            try { Honours(pl); }
            catch (System.Exception e) { Plugin.Log.LogWarning("[rho] the way home's honours: " + e.Message); }
            pl.LockMovementInput();
            Datamosh.Trigger(1.2f);
            // Home runs on the plugin, so it outlives this portal. With no plugin instance, Home
            // is never started and movement stays locked.
            if (Plugin.Instance != null) Plugin.Instance.StartCoroutine(RhoFarewell.Home());
        }

        // Made home: the fall of Herobrine, the storm's end, and this character's escape (in their
        // own way when Rho's edge was refused).
        static void Honours(ENT_Player pl)
        {
            if (RhoFarewell.Fell) Achievements.Grant(Achievements.WhiteEyesBane);
            // A flag that doesn't exist gives null, which counts as not killed.
            if (CL_GameManager.GetGameFlag(Achievements.StormKilledFlag)?.state == true) Achievements.Grant(Achievements.StormSlain);
            if (RhoFarewell.ByStorm && LorladorOp.Swapped) Achievements.Grant(Achievements.StormRewritten);
            string id = HNRCharacters.IdOf(pl);
            // A null or empty character id falls back to "steve". A null win means no win
            // achievement. OwnWay chooses GrantOwnWay over the plain Grant.
            var win = Achievements.WinOf(string.IsNullOrEmpty(id) ? "steve" : id);
            if (win == null) return;
            if (RhoFarewell.OwnWay) Achievements.GrantOwnWay(win.id);
            else Achievements.Grant(win.id);
        }
    }
}
