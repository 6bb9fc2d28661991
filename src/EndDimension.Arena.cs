using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace HerobrineNotRemoved
{
    /// <summary>
    /// The arena: when the top breaks, a round floor of end stone rises level with the pillar's
    /// top over a lake of lava, and Herobrine's rage is spawned on it.
    /// </summary>
    internal static partial class EndDimension
    {
        /// <summary>The arena's radius in blocks; ArenaRadius is the same in world units.</summary>
        const int ArenaBlocks = 16;
        /// <summary>How far below its place the arena starts rising, in blocks.</summary>
        internal const int RiseDepth = 10;
        /// <summary>The lake reaches this far round the arena, in blocks each way.</summary>
        const int LakeHalf = 96;

        static bool arenaUp;
        static Transform arena, lava;
        static Material lavaMat;
        static readonly List<Texture2D> lavaFrames = new List<Texture2D>();

        /// <summary>The arena is up (until the island after the fight).</summary>
        internal static bool ArenaUp => arenaUp && root != null;

        /// <summary>The arena's radius round TopCentre, in world units.</summary>
        internal static float ArenaRadius => ArenaBlocks * B;

        /// <summary>The lava's surface: two blocks under the arena's floor, less a little.</summary>
        internal static float LavaY => TopCentre.y - 1.6f * B;

        /// <summary>The arena's rising part, for the director to lift.</summary>
        internal static Transform Arena => arena;

        /// <summary>The lava's frames, loaded (or made) once.</summary>
        internal static List<Texture2D> LavaFrames
        {
            get
            {
                if (lavaFrames.Count == 0) LoadLava();
                return lavaFrames;
            }
        }

        /// <summary>The lake's material.</summary>
        internal static Material LavaMat
        {
            get
            {
                if (lavaMat == null)
                {
                    var frames = LavaFrames;
                    lavaMat = new Material(Shader.Find("Sprites/Default"))
                    {
                        name = "hnr_end_lava",
                        color = Color.white,
                        mainTexture = frames.Count > 0 ? frames[0] : null
                    };
                }
                return lavaMat;
            }
        }

        internal static void SetLavaFrame(int frame)
        {
            var frames = LavaFrames;
            if (frame < 0 || frame >= frames.Count) return;
            LavaMat.mainTexture = frames[frame];
        }

        // lava_0.png, lava_1.png... up to the first missing; without any, eight frames of a slow
        // molten churn are drawn here.
        static void LoadLava()
        {
            for (int i = 0; ; i++)
            {
                var t = MinerPickaxe.Load(Path.Combine(Dir, $"lava_{i}.png"));
                if (t == null) break;
                t.filterMode = FilterMode.Point;
                t.wrapMode = TextureWrapMode.Repeat;
                lavaFrames.Add(t);
            }
            if (lavaFrames.Count > 0) return;
            const int N = 16, F = 8;
            var dark = new Color(0.75f, 0.22f, 0.02f);
            var bright = new Color(1f, 0.78f, 0.22f);
            for (int f = 0; f < F; f++)
            {
                var t = new Texture2D(N, N, TextureFormat.RGBA32, false) { name = "hnr_end_lava_" + f, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Repeat };
                var px = new Color[N * N];
                float phase = f / (float)F * Mathf.PI * 2f;
                for (int y = 0; y < N; y++)
                    for (int x = 0; x < N; x++)
                    {
                        // Two waves round the tile (so it repeats seamlessly) drifting with the frame.
                        float a = Mathf.Sin((x / (float)N) * Mathf.PI * 2f + phase) + Mathf.Sin((y / (float)N) * Mathf.PI * 4f - phase);
                        float b = Mathf.Sin(((x + y) / (float)N) * Mathf.PI * 2f + phase * 2f);
                        float k = Mathf.Clamp01(0.5f + 0.22f * a + 0.18f * b);
                        px[y * N + x] = Color.Lerp(dark, bright, k * k);
                    }
                t.SetPixels(px);
                t.Apply(false);
                lavaFrames.Add(t);
            }
        }

        /// <summary>
        /// The top breaks: whoever waited on it is gone, and the arena comes up round it from below
        /// over a lake of lava, with its lamps. Does nothing if it is up already or not in the End.
        /// </summary>
        internal static void RaiseArena()
        {
            if (!Inside)
            {
                Plugin.Log.LogWarning("[end] no arena outside the End");
                return;
            }
            if (ArenaUp) return;
            // Whoever waited on the top is not the one who fights.
            foreach (var h in HerobrineManager.All.ToArray())
                if (h != null && !h.rage) HerobrineManager.Vanish(h);

            arena = new GameObject("The Arena").transform;
            arena.SetParent(root, false);
            var rnd = new System.Random(2611);
            int salt = rnd.Next(1, 997);
            int R = ArenaBlocks;
            var blocks = Blocks(arena, "Floor");
            int boxes = BuildBlocks(blocks, (x, y, z) =>
            {
                if (InPillar(x, z)) return (byte)0;   // the pillar's own top is the middle
                if (y >= TopRow || y < TopRow - 7) return (byte)0;
                float d = Mathf.Sqrt(x * x + z * z);
                if (d > R + 0.4f) return (byte)0;
                // Three blocks thick at the rim, hanging deeper toward the middle, ragged below.
                float wob = Mathf.PerlinNoise((x + salt) * 0.27f, (z + salt) * 0.27f) * 2f;
                int deep = 3 + Mathf.RoundToInt((1f - d / R) * 4f + wob);
                if (y < TopRow - deep) return (byte)0;
                // An obsidian ring at the rim, end stone inside.
                return d > R - 1.1f ? Obsidian : EndStone;
            }, -R, R, TopRow - 7, TopRow - 1, -R, R, Mat, null, null);

            // The arena's lamps: eight round the rim and one high over the middle.
            var rim = new Color(1f, 0.7f, 0.45f);
            for (int a = 0; a < 8; a++)
            {
                float ang = a * Mathf.PI / 4f;
                AddLamp(arena, new Vector3(Mathf.Sin(ang) * (R - 2), TopRow + 2.5f, Mathf.Cos(ang) * (R - 2)), rim, "Arena Lamp", 1.1f, 12f);
            }
            AddLamp(arena, new Vector3(0f, TopRow + 7f, 0f), rim, "Arena Lamp", 1.2f, 18f);

            // It rises from below; the director lifts it into place.
            arena.localPosition = Vector3.down * (RiseDepth * B);
            Lake();
            arenaUp = true;
            Plugin.Log.LogInfo($"[end] the arena rises: radius {ArenaRadius}, {boxes} collider box(es), lava at {LavaY:0.##}");
        }

        // The lake: one wide sheet at the lava's level, its picture repeating once a block.
        static void Lake()
        {
            var go = new GameObject("Lava");
            go.transform.SetParent(root, false);
            go.transform.position = new Vector3(root.position.x, LavaY, root.position.z);
            float h = LakeHalf * B;
            var m = new Mesh { name = "hnr_end_lava" };
            m.SetVertices(new List<Vector3> { new Vector3(-h, 0f, -h), new Vector3(-h, 0f, h), new Vector3(h, 0f, h), new Vector3(h, 0f, -h) });
            m.SetUVs(0, new List<Vector2> { new Vector2(0f, 0f), new Vector2(0f, 2 * LakeHalf), new Vector2(2 * LakeHalf, 2 * LakeHalf), new Vector2(2 * LakeHalf, 0f) });
            // Clockwise from above: its face looks up.
            m.SetTriangles(new[] { 0, 1, 2, 0, 2, 3 }, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            go.AddComponent<MeshFilter>().sharedMesh = m;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = LavaMat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lava = go.transform;
        }

        /// <summary>
        /// Herobrine's rage on the arena, across it from the climber and held still until released.
        /// The same one again if he is already here.
        /// </summary>
        internal static Herobrine SpawnRage()
        {
            if (Rage != null) return Rage;
            if (!ArenaUp)
            {
                Plugin.Log.LogWarning("[end] herobrineRage: no arena to stand on");
                return null;
            }
            // Any other of him gives way: there is one Herobrine at a time.
            foreach (var other in HerobrineManager.All.ToArray())
                if (other != null && !other.rage) HerobrineManager.Vanish(other);
            var pl = ENT_Player.playerObject;
            Vector3 centre = TopCentre;
            Vector3 away = pl != null ? centre - pl.transform.position : Vector3.forward;
            away.y = 0f;
            away = away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward;
            // Ten blocks out on the far side, on the arena's floor.
            Vector3 feet = centre + away * (10f * B);
            HerobrineManager.Standard(out float speed, out LayerMask mask);
            // Made the way the scenes make him (as from the console), so nothing outside the End,
            // a Face despawning or the inventory's state, takes him off the arena.
            var h = HerobrineManager.All.Find(x => x != null && x.rage)
                ?? HerobrineManager.Create(feet, speed, mask, true, false, true);
            if (h == null)
            {
                Plugin.Log.LogWarning("[end] herobrineRage: he could not be made");
                return null;
            }
            h.PlaceScripted(feet);
            Rage = h;
            Plugin.Log.LogInfo($"[end] herobrineRage: he stands on the arena at {feet}");
            return h;
        }

        /// <summary>A flash over the whole End: every light of it flares and fades.</summary>
        internal static void SunFlash()
        {
            var d = root != null ? root.GetComponent<EndDirector>() : null;
            if (d == null) return;
            d.Flash();
            Plugin.Log.LogInfo("[end] a flash across the sky");
        }
    }
}
