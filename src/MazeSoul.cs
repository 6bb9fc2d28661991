/*
 * Builds and runs the soul ritual. It loads textures from the soul folder, registers held soul
 * torch and soul lantern items, and builds and caches the lantern and standing-torch meshes and
 * materials. It also loads sound sets and sprites, and places the standing torches and the ritual
 * lantern in a maze. Register has to succeed first, because Place builds nothing while either item
 * object is null. All shared state is static: cached textures, meshes and materials, clip arrays
 * that loading callbacks replace, the lantern flags that Place resets, and the lightmap index that
 * Lit uses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Networking;
using HarmonyLib;

namespace HerobrineNotRemoved
{
    // the soul ritual: standing soul torches placed round a lantern in the maze. the
    // soul torch and the soul lantern are held items; a soul torch used within reach
    // of the lantern goes into it
    internal static class MazeSoul
    {
        internal const string TorchPrefab = "Item_HNR_SoulTorch";
        internal const string LanternPrefab = "Item_HNR_SoulLantern";
        /// <summary>
        /// Set by Register. A null here means registration failed or has not run, and Place then
        /// builds no ritual.
        /// </summary>
        internal static Item_Object TorchObj, LanternObj;
        /// <summary>
        /// Both flags are reset to false by Place. Once LanternTaken is set, Guide stops spawning
        /// flames.
        /// </summary>
        internal static bool LanternOut;
        internal static bool LanternTaken;

        internal static readonly List<Sprite> TorchFrames = new List<Sprite>();
        internal static readonly List<Sprite> LanternFrames = new List<Sprite>();
        internal static readonly List<Sprite> LanternOffFrames = new List<Sprite>();

        private static Texture2D torchTex, lanternTex;
        /// <summary>
        /// A failed load leaves the cache null, so every later access tries to load the file again.
        /// </summary>
        internal static Texture2D TorchTex => torchTex != null ? torchTex : (torchTex = Tex("soul_torch.png"));
        internal static Texture2D LanternTex => lanternTex != null ? lanternTex : (lanternTex = Tex("soul_lantern.png"));
        private static Texture2D Tex(string n)
        {
            Texture2D t = MinerPickaxe.Load(Path.Combine(Dir, n));
            // Point filtering keeps the texels hard-edged, and clamping stops the opposite edge
            // from bleeding in.
            if (t != null) { t.filterMode = FilterMode.Point; t.wrapMode = TextureWrapMode.Clamp; }
            return t;
        }
        /// <summary>
        /// Icons come from the miner icons folder under the asset dir, named after the prefab, not
        /// from the soul folder.
        /// </summary>
        private static Texture2D Icon(string prefab)
            => MinerPickaxe.Load(Path.Combine(Plugin.AssetDir, "miner", "icons", prefab + ".png"));

        internal static bool IsTorch(Item it) => it != null && it.prefabName == TorchPrefab;
        internal static bool IsLantern(Item it) => it != null && it.prefabName == LanternPrefab;

        // four lantern states, soul_lantern_0..3.png; a missing one falls back to the plain lantern
        internal static Texture2D LanternState(int n)
        {
            // All four textures are loaded once. A slot that failed stays null and falls back on
            // every call, and the clamp maps 7 to state 3 and -1 to state 0.
            if (states == null)
            {
                states = new Texture2D[4];
                for (int i = 0; i < 4; i++) states[i] = Tex($"soul_lantern_{i}.png");
            }
            return states[Mathf.Clamp(n, 0, 3)] ?? LanternTex;
        }
        private static Texture2D[] states;

        // the torch texture cut into 2x2 sprites, one for each block that has an opaque pixel
        private static Sprite[] torchBits;
        internal static Sprite[] TorchBits()
        {
            // With no torch texture this returns null and tries again on the next call. If no
            // block is solid, an empty array is cached instead.
            if (torchBits != null || TorchTex == null) return torchBits;
            var bits = new List<Sprite>();
            // The scan walks 2x2 blocks from the bottom-left and skips an odd last row or column,
            // so a 5-wide texture gives blocks at x = 0 and 2 only.
            for (int y = 0; y + 2 <= TorchTex.height; y += 2)
                for (int x = 0; x + 2 <= TorchTex.width; x += 2)
                {
                    bool solid = false;
                    // A block counts as solid if any of its four pixels has alpha above 0.5, and
                    // the loops stop at the first one.
                    for (int yy = 0; yy < 2 && !solid; yy++)
                        for (int xx = 0; xx < 2 && !solid; xx++)
                            solid = TorchTex.GetPixel(x + xx, y + yy).a > 0.5f;
                    // A pixelsPerUnit of 2 makes each 2-pixel sprite one unit across.
                    if (solid) bits.Add(Sprite.Create(TorchTex, new Rect(x, y, 2, 2), new Vector2(0.5f, 0.5f), 2));
                }
            return torchBits = bits.ToArray();
        }

        internal static void Register(List<CL_AssetManager.WKDatabaseHolder> holders, CL_AssetManager.WKDatabaseHolder target, Transform container)
        {
            try
            {
                // Both textures are required. Returning here leaves TorchObj and LanternObj null,
                // so later calls to Place log a warning and build nothing.
                if (TorchTex == null || LanternTex == null)
                {
                    Plugin.Log.LogWarning("[soul] no textures (gen_soul.py): not registered");
                    return;
                }
                Torch.LoadFrames(TorchFrames, Dir, "held_torch_");
                Torch.LoadFrames(LanternFrames, Dir, "held_lantern_");
                Torch.LoadFrames(LanternOffFrames, Dir, "held_lantern_off_");
                var body = new GameObject("SoulTorchBody");
                body.AddComponent<MeshFilter>().sharedMesh = MinerPickaxe.BuildVoxelMesh(TorchTex, 0);
                body.AddComponent<MeshRenderer>().sharedMaterial = MCItems.TexturedMat(TorchTex, false);
                // The voxel mesh is halved in size.
                body.transform.localScale = Vector3.one * 0.5f;
                TorchObj = Torch.MakeHeld(holders, target, container, TorchPrefab, "Soul Torch", "hnrsoultorch", body,
                    Icon(TorchPrefab), TorchFrames, 1, new Vector3(0.5f, 0.5f, 0.125f), Vector3.zero);
                // The two vectors match the lantern mesh: 6x11x6 model units, with its centre one
                // unit above mid, since the mesh spans y 0 to 11 around mid y 4.5.
                LanternObj = Torch.MakeHeld(holders, target, container, LanternPrefab, "Soul Lantern", "hnrsoullantern", LanternBody(),
                    Icon(LanternPrefab), LanternFrames, 2, new Vector3(6f, 11f, 6f) * Px, new Vector3(0f, 1f, 0f) * Px);
                Plugin.Log.LogInfo($"[soul] registered: torch {TorchObj != null} ({TorchFrames.Count} frames), lantern {LanternObj != null} ({LanternFrames.Count} frames)");
            }
            catch (Exception e)
            {
                // An exception is logged and swallowed, and either item object may still be null
                // afterwards.
                Plugin.Log.LogError("[soul] register: " + e);
            }
        }

        // the lantern mesh: glass box, cap, and two crossed sheets on top turned 45 degrees
        private const float Px = 1.25f / 16f;
        private static Mesh lanternMesh, standMesh;
        private static Material torchMat;
        /// <summary>
        /// The (-1,-1) sentinel forces the first call to StandMesh to stamp uv2, unless FullBright
        /// is itself (-1,-1).
        /// </summary>
        private static Vector2 standFull = new Vector2(-1, -1);
        internal static Mesh LanternMesh()
        {
            if (lanternMesh != null) return lanternMesh;
            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            var t = new List<int>();
            // The glass and cap span y 0 to 9, so 4.5 is their centre. Vertices are shifted by mid
            // before scaling, which centres the mesh on its origin.
            var mid = new Vector3(8f, 4.5f, 8f);          // the frame model's middle
            // uv rows are counted down from the top of a 16x48 frame
            void Face(Vector3 bl, Vector3 br, Vector3 tr, Vector3 tl, float u0, float v0, float u1, float v1, Vector3 n, bool both = false)
            {
                int a = v.Count;
                foreach (Vector3 p in new[] { bl, br, tr, tl }) v.Add((p - mid) * Px);
                // For the glass sides (u0 0, v0 2, u1 6, v1 9), u runs from 0 to 0.375 and v from
                // 1-9/48 = 0.8125 up to 1-2/48 ≈ 0.958.
                uv.Add(new Vector2(u0 / 16f, 1 - v1 / 48f));   // uv origin is the bottom
                uv.Add(new Vector2(u1 / 16f, 1 - v1 / 48f));
                uv.Add(new Vector2(u1 / 16f, 1 - v0 / 48f));
                uv.Add(new Vector2(u0 / 16f, 1 - v0 / 48f));
                // The sign of lt compares the quad's winding with the intended normal n. A
                // one-sided face has its index order flipped when they disagree, so every face is
                // wound the same way relative to its n.
                float lt = Vector3.Dot(Vector3.Cross(br - bl, tr - bl), n);
                if (both)
                {
                    // doubled with reversed winding so the face shows from either side
                    t.AddRange(new[] { a, a + 1, a + 2, a, a + 2, a + 3 });
                    int back = v.Count;
                    // The back side gets copies of the four vertices, so RecalculateNormals gives
                    // it its own normals instead of summing opposite ones on shared vertices.
                    for (int q = 0; q < 4; q++) { v.Add(v[a + q]); uv.Add(uv[a + q]); }
                    t.AddRange(new[] { back, back + 2, back + 1, back, back + 3, back + 2 });
                }
                else if (lt > 0f) t.AddRange(new[] { a, a + 1, a + 2, a, a + 2, a + 3 });
                else t.AddRange(new[] { a, a + 2, a + 1, a, a + 3, a + 2 });
            }
            // Each box draws four sides with the side uv rectangle and a top with the up
            // rectangle. The bottom uses the up rectangle as well and is drawn only when down is
            // true.
            void Box(Vector3 lo, Vector3 hi, Vector4 side, Vector4 up, bool down)
            {
                // u0,v0 up-left, u1,v1 down-right of its 16x48 frame
                float x0 = lo.x, y0 = lo.y, z0 = lo.z, x1 = hi.x, y1 = hi.y, z1 = hi.z;
                Face(new Vector3(x1, y0, z0), new Vector3(x0, y0, z0), new Vector3(x0, y1, z0), new Vector3(x1, y1, z0),
                    side.x, side.y, side.z, side.w, Vector3.back);
                Face(new Vector3(x0, y0, z1), new Vector3(x1, y0, z1), new Vector3(x1, y1, z1), new Vector3(x0, y1, z1),
                    side.x, side.y, side.z, side.w, Vector3.forward);
                Face(new Vector3(x0, y0, z0), new Vector3(x0, y0, z1), new Vector3(x0, y1, z1), new Vector3(x0, y1, z0),
                    side.x, side.y, side.z, side.w, Vector3.left);
                Face(new Vector3(x1, y0, z1), new Vector3(x1, y0, z0), new Vector3(x1, y1, z0), new Vector3(x1, y1, z1),
                    side.x, side.y, side.z, side.w, Vector3.right);
                Face(new Vector3(x0, y1, z1), new Vector3(x1, y1, z1), new Vector3(x1, y1, z0), new Vector3(x0, y1, z0),
                    up.x, up.y, up.z, up.w, Vector3.up);
                if (down) Face(new Vector3(x0, y0, z0), new Vector3(x1, y0, z0), new Vector3(x1, y0, z1), new Vector3(x0, y0, z1),
                    up.x, up.y, up.z, up.w, Vector3.down);
            }
            Box(new Vector3(5, 0, 5), new Vector3(11, 7, 11),
                new Vector4(0, 2, 6, 9), new Vector4(0, 9, 6, 15), true);          // the glass
            // The cap runs from y 7 to 9 and sits on the glass top at y 7, so it gets no bottom
            // face.
            Box(new Vector3(6, 7, 6), new Vector3(10, 9, 10),
                new Vector4(1, 0, 5, 2), new Vector4(1, 10, 5, 14), false);        // the cap
            // the hanger: two crossed sheets, turned 45 degrees about the middle
            var turn = Quaternion.Euler(0f, 45f, 0f);
            // The pivot o is the vertical axis through the lantern's x,z centre. R turns each
            // point about it before Face subtracts mid.
            var o = new Vector3(8f, 0f, 8f);
            Vector3 R(Vector3 p) => o + turn * (p - o);
            // Both hanger sheets span y 9 to 11, above the cap, and are drawn double-sided.
            Face(R(new Vector3(6.5f, 9, 8)), R(new Vector3(9.5f, 9, 8)), R(new Vector3(9.5f, 11, 8)), R(new Vector3(6.5f, 11, 8)),
                11, 1, 14, 3, turn * Vector3.forward, true);
            Face(R(new Vector3(8, 9, 6.5f)), R(new Vector3(8, 9, 9.5f)), R(new Vector3(8, 11, 9.5f)), R(new Vector3(8, 11, 6.5f)),
                11, 10, 14, 12, turn * Vector3.right, true);
            var m = new Mesh { name = "hnr_soul_lantern" };
            m.SetVertices(v); m.SetUVs(0, uv); m.SetTriangles(t, 0); m.RecalculateNormals(); m.RecalculateBounds();
            // The mesh is built once and shared by every lantern body.
            return lanternMesh = m;
        }

        internal static GameObject LanternBody()
        {
            var b = new GameObject("SoulLanternBody");
            b.AddComponent<MeshFilter>().sharedMesh = LanternMesh();
            // Each body gets a material of its own. The LanternFlicker added below shifts that
            // material's texture offset.
            var mat = MCItems.TexturedMat(LanternTex, false);
            mat.name = "hnr_soul_lantern";
            b.AddComponent<MeshRenderer>().sharedMaterial = mat;
            b.AddComponent<LanternFlicker>();
            return b;
        }
        // the standing torch: the maze's torch mesh, its uv2 stamped with the full-bright value
        internal static Mesh StandMesh()
        {
            if (standMesh == null)
            {
                standMesh = Maze.TorchMesh();
                standMesh.name = "hnr_soul_torch_standing";
                standFull = new Vector2(-1, -1);
            }
            // restamp only when the full-bright value changes
            if (standFull != Maze.FullBright)
            {
                standFull = Maze.FullBright;
                var w = new Vector2[standMesh.vertexCount];
                for (int i = 0; i < w.Length; i++) w[i] = standFull;
                standMesh.uv2 = w;
            }
            return standMesh;
        }
        internal static Material TorchMat()
        {
            if (torchMat == null)
            {
                torchMat = MCItems.TexturedMat(TorchTex, false);
                torchMat.name = "hnr_soul_torch";
            }
            return torchMat;
        }

        /// <summary>
        /// The clip sets start empty, so Play does nothing for a set until its LoadSet callback
        /// replaces it.
        /// </summary>
        internal static AudioClip[] Charge = new AudioClip[0];
        internal static AudioClip[] Power = new AudioClip[0];
        internal static AudioClip[] Activate = new AudioClip[0];
        internal static AudioClip[] LanternSound = new AudioClip[0];
        internal static AudioClip[] SoulSound = new AudioClip[0];
        internal static AudioClip[] Whisper = new AudioClip[0];
        /// <summary>
        /// This flag is only ever set true, so sounds, the flame sprite and the soul sprites load
        /// at most once. That happens on the first call made while Plugin.Instance exists.
        /// </summary>
        private static bool soundsLoading;

        internal static Sprite[] Flame;

        internal static Sprite[] Souls;

        internal static string Dir => Path.Combine(Maze.Dir, "soul");

        // flame sprites drifting along the way from the camera toward the lantern
        private static float nextGuide;
        /// <summary>
        /// This buffer is reused and refilled by Maze.WayToLantern on each spawn.
        /// </summary>
        private static readonly List<Vector3> way = new List<Vector3>();
        internal static void Guide()
        {
            // Spawns are throttled to one every 0.08 s, about 12 a second.
            if (!Maze.Inside || LanternTaken || Flame == null || Time.time < nextGuide) return;
            nextGuide = Time.time + 0.08f;
            Camera cam = Camera.main;
            if (cam == null) return;
            Maze.WayToLantern(cam.transform.position, way, 12);
            // The way needs at least 3 points, so there are at least two segments to choose from.
            if (way.Count < 3) return;
            float s = 1.25f;
            // Pow with 1.4 pushes picks toward the early segments. With 6 points, r = 0.5 gives
            // 0.379 * 5 = 1.89, so k = 2. The clamp catches r = 1, which would give k = way.Count.
            int k = 1 + Mathf.FloorToInt(Mathf.Pow(UnityEngine.Random.value, 1.4f) * (way.Count - 1));
            k = Mathf.Clamp(k, 1, way.Count - 1);
            Vector3 from = way[k - 1], to = way[k];
            Vector3 dir = (to - from).normalized;
            // The spawn point is a random point on the segment, raised 0.45 to 0.95 scaled units
            // and moved up to 0.18 sideways along the horizontal perpendicular to the segment.
            Vector3 at = Vector3.Lerp(from, to, UnityEngine.Random.value)
                + Vector3.up * (UnityEngine.Random.Range(0.45f, 0.95f) * s)
                + Vector3.Cross(Vector3.up, dir) * (UnityEngine.Random.Range(-0.18f, 0.18f) * s);
            MCParticles.Sprite(Flame, at, dir * (0.035f * s) + Vector3.up * (0.003f * s), 0f, 0.985f,
                UnityEngine.Random.Range(30, 46), 0.045f, Color.white);
        }

        internal static void LoadSounds()
        {
            if (soundsLoading || Plugin.Instance == null) return;
            soundsLoading = true;
            // Each set loads in its own coroutine and is assigned when it finishes, so the sets
            // can arrive in any order.
            Plugin.Instance.StartCoroutine(LoadSet("charge", 3, c => Charge = c));
            Plugin.Instance.StartCoroutine(LoadSet("power", 3, c => Power = c));
            Plugin.Instance.StartCoroutine(LoadSet("activate", 1, c => Activate = c));
            Plugin.Instance.StartCoroutine(LoadSet("lantern", 6, c => LanternSound = c));
            Plugin.Instance.StartCoroutine(LoadSet("soul", 13, c => SoulSound = c));
            Plugin.Instance.StartCoroutine(LoadSet("whisper", 8, c => Whisper = c));
            var flame = Tex("soul_fire_flame.png");
            if (flame != null)
                Flame = new[] { Sprite.Create(flame, new Rect(0, 0, flame.width, flame.height),
                    new Vector2(0.5f, 0.5f), flame.width) };
            var pics = new List<Sprite>();
            // A missing soul image is skipped, so Souls can be shorter than 11 and its indices
            // need not match the file numbers.
            for (int i = 0; i < 11; i++)
            {
                var t = MinerPickaxe.Load(Path.Combine(Plugin.AssetDir, "miner", "herobrine", $"soul_{i}.png"));
                if (t != null)
                {
                    t.filterMode = FilterMode.Point;
                    pics.Add(Sprite.Create(t, new Rect(0, 0, t.width, t.height),
                        new Vector2(0.5f, 0.5f), t.width));
                }
            }
            Souls = pics.ToArray();
        }

        /// <summary>
        /// Loads name1 to nameN from the sounds folder. Absent files and failed requests are
        /// skipped, and done is called at the end with whatever loaded, which may be an empty
        /// array.
        /// </summary>
        private static IEnumerator<object> LoadSet(string name, int n, Action<AudioClip[]> done)
        {
            var clips = new List<AudioClip>();
            for (int i = 1; i <= n; i++)
            {
                string p = Path.Combine(Dir, "sounds", $"{name}{i}.ogg");
                if (!File.Exists(p)) continue;
                // The using block disposes the request once its clip has been taken, after the
                // yield resumes.
                using (var req = UnityWebRequestMultimedia.GetAudioClip("file://" + p, AudioType.OGGVORBIS))
                {
                    yield return req.SendWebRequest();
                    if (req.result == UnityWebRequest.Result.Success)
                        clips.Add(HnrClip.Named(req));
                }
            }
            done(clips.ToArray());
        }

        /// <summary>
        /// The dictionary is keyed by array reference, so a set that a finished load replaced
        /// starts with no last pick.
        /// </summary>
        private static readonly Dictionary<AudioClip[], int> lastTake = new Dictionary<AudioClip[], int>();
        // a random clip out of a set, never the one just played from it
        internal static void Play(AudioClip[] set, Vector3 at, float vol, float near, float pitch = 1f)
        {
            if (set == null || set.Length == 0) return;
            int k = UnityEngine.Random.Range(0, set.Length);
            if (set.Length > 1 && lastTake.TryGetValue(set, out var was) && was == k)
                k = (k + 1 + UnityEngine.Random.Range(0, set.Length - 1)) % set.Length;
            lastTake[set] = k;
            HerobrineFX.PlayNear(new[] { set[k] }, at, vol, near, pitch);
        }

        // ---- ritual lighting: a lightmap of our own, one row from dark to bright ----
        internal static void Lit(Renderer r, float bright)
        {
            // rampIndex stays -1 until Place has run Ramp, and until then Lit does nothing.
            if (r == null || rampIndex < 0) return;
            // The brightness maps linearly onto the 64 ramp pixels. For bright 2, 2/4*63 = 31.5,
            // which RoundToInt takes to 32. Anything above 4 clamps to 63.
            int level = Mathf.Clamp(Mathf.RoundToInt(bright / RampTop * 63), 0, 63);
            r.lightmapIndex = rampIndex;
            // A UV scale of 0 collapses every lightmap UV of the renderer onto one point: the
            // centre of pixel level, at (32+0.5)/64 ≈ 0.508 for level 32, and the middle of the
            // single row.
            r.lightmapScaleOffset = new Vector4(0, 0, (level + 0.5f) / 64f, 0.5f);
        }

        private const int RampN = 64;
        private const float RampTop = 4f;
        private static int rampIndex = -1;
        private static Texture2D ramp;
        private static void Ramp()
        {
            // one row of 64 light-map pixels, 0 up to RampTop; appended to the scene's lightmaps
            if (ramp == null)
            {
                // Half floats in linear space hold values above 1, which the ramp needs to reach
                // RampTop 4.
                ramp = new Texture2D(RampN, 1, TextureFormat.RGBAHalf, false, true) { name = "hnr_soul_ramp" };
                ramp.filterMode = FilterMode.Point;
                ramp.wrapMode = TextureWrapMode.Clamp;
                var px = new Color[RampN];
                for (int i = 0; i < RampN; i++)
                {
                    // Pixel i holds i/63*4, so pixel 0 is black and pixel 63 is 4.
                    float v = i / 63f * RampTop;
                    px[i] = new Color(v, v, v, 1f);
                }
                ramp.SetPixels(px);
                ramp.Apply(false);
            }
            // The existing lightmaps are copied and the ramp is appended at the end. Each call
            // adds another entry, and rampIndex then points at the newest one.
            var maps = new List<LightmapData>(LightmapSettings.lightmaps ?? new LightmapData[0])
                        { new LightmapData { lightmapColor = ramp } };
            LightmapSettings.lightmaps = maps.ToArray();
            rampIndex = maps.Count - 1;
        }

        // sets the ritual up: a standing torch at each torch cell and the lantern at its cell
        internal static void Place(Transform root, List<Vector3Int> torchCells, Vector3Int lanternCell)
        {
            // The flags are cleared before the registration check, so they reset even when no
            // ritual is built.
            LanternTaken = false;
            LanternOut = false;
            LoadSounds();
            if (TorchObj == null || LanternObj == null)
            {
                Plugin.Log.LogWarning("[soul] not registered: no ritual");
                return;
            }
            try
            {
                Ramp();
                var torches = new List<Vector3>();
                for (int i = 0; i < torchCells.Count; i++)
                {
                    Vector3Int c = torchCells[i];
                    // The cell is centred in x and z and sits on its floor in y. It is scaled by
                    // the 1.25 cell size, then moved into world space through root.
                    Vector3 at = root.TransformPoint(new Vector3(c.x + 0.5f, c.y, c.z + 0.5f) * 1.25f);
                    torches.Add(at);
                    StandingTorch.Make(root, at, i);
                }
                Vector3 lantern = root.TransformPoint(new Vector3(lanternCell.x + 0.5f, lanternCell.y, lanternCell.z + 0.5f) * 1.25f);
                RitualLantern.Make(root, lantern, torches);
                Plugin.Log.LogInfo($"[soul] the ritual: lantern at {lanternCell}, torches at {string.Join(", ", torchCells)}");
            }
            catch (Exception e)
            {
                // Torches made before an exception are not removed here.
                Plugin.Log.LogError("[soul] place: " + e);
            }
        }

        /// <summary>
        /// Slots 0 to 51 are scanned in order, and the first soul lantern found is returned with
        /// its slot. Otherwise the result is null and slot stays -1.
        /// </summary>
        internal static Item CarriedLantern(out int slot)
        {
            slot = -1;
            for (int i = 0; i < 52; i++)
                foreach (Item it in MinerInv.Slots[i])
                    if (IsLantern(it)) { slot = i; return it; }
            return null;
        }

        // a soul torch used within reach of the lantern goes into it instead
        [HarmonyPatch(typeof(Item), "Use")]
        private static class UsePatch
        {
            /// <summary>
            /// Returning false makes Harmony skip Item.Use. A torch is deposited only while a live
            /// lantern is in reach, and an exception falls back to the normal Use.
            /// </summary>
            private static bool Prefix(Item __instance)
            {
                try
                {
                    RitualLantern lantern = RitualLantern.Live;
                    if (!IsTorch(__instance) || lantern == null || !lantern.InReach()) return true;
                    lantern.Deposit(__instance);
                    return false;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("[soul] use: " + e.Message);
                    return true;
                }
            }
        }
    }
}
