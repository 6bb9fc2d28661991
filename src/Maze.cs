using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace HerobrineNotRemoved
{
    // The maze mode ("DUNGEON_STEVE"): a run of the host game cloned into a mode of our own,
    // opened by the floppy's maze.bas and listed by the menu. When its game scene starts, the host
    // world is put away and a maze of blocks is laid out instead: 101 by 101 cells of 1.25 units,
    // six high (floor, four open, ceiling), walls one block thick between three-wide corridors.
    // It is lit by redstone torches through a lightmap of its own, one texel per cell; the soul
    // ritual stands in it (three soul torches in far dead ends, the lantern on a pillar in the
    // middle room) and the Thing waits half its longest walk from the way in.
    internal static class Maze
    {
        // ================================================================
        // The mode
        // ================================================================

        internal const string ModeName = "DUNGEON_STEVE";
        /// <summary>The session flag keeping the run's maze seed, so a continued run finds the same maze.</summary>
        private const string SeedFlag = "hnr-maze";

        /// <summary>The maze mode, cloned from the host's campaign mode by Register; null before.</summary>
        internal static M_Gamemode Mode { get; private set; }

        internal static string Dir => Path.Combine(Plugin.AssetDir, "miner", "hnr", "maze");

        /// <summary>Whether a mode is the maze: the same object, or a copy of it under its name.</summary>
        internal static bool IsMode(M_Gamemode m)
        {
            return m != null && Mode != null && (m == Mode || m.gamemodeName == Mode.gamemodeName);
        }

        /// <summary>Makes the maze mode out of the host's campaign mode (or its first mode): its own
        /// name and text, and Steve's trinket the only pick. It is kept out of the game's database,
        /// so no mode button of the game's holds it: the menu lists it only once the floppy has
        /// opened it.</summary>
        internal static void Register(List<CL_AssetManager.WKDatabaseHolder> holders, CL_AssetManager.WKDatabaseHolder target)
        {
            try
            {
                if (Mode == null)
                {
                    M_Gamemode template = Template(holders);
                    if (template == null) { Plugin.Log.LogWarning("[maze] no mode of the game's to make it from: no maze"); return; }
                    M_Gamemode m = UnityEngine.Object.Instantiate(template);
                    m.name = "GM_HNR_Maze";
                    m.gamemodeName = ModeName;
                    m.capsuleName = ModeName;
                    m.useCustomCapsuleName = true;
                    m.modeDescription = "A maze under everything, lit red. Three soul torches, one lantern, and something that walks in the dark.";
                    m.unlockHint = "";
                    m.unlockAchievement = "";
                    m.hiddenUntilUnlocked = false;
                    m.devOnly = false;
                    // Steve alone goes in: his binding is the one pick the mode offers.
                    Trinket steve = target?.database?.trinketAssets?.Find(t => t != null && t.name == MinerBuilder.TrinketName);
                    if (steve != null)
                    {
                        TrinketList picks = m.availableTrinkets != null
                            ? UnityEngine.Object.Instantiate(m.availableTrinkets)
                            : ScriptableObject.CreateInstance<TrinketList>();
                        picks.name = "HNR_Maze_Trinkets";
                        picks.trinkets = new List<Trinket> { steve };
                        m.availableTrinkets = picks;
                    }
                    Mode = m;
                    Plugin.Log.LogInfo($"[maze] the mode made from {template.gamemodeName} (steve {(steve != null ? "in" : "missing")})");
                }
            }
            catch (Exception e) { Plugin.Log.LogError("[maze] register: " + e); }
        }

        // The campaign if the game has one, else the first mode found.
        private static M_Gamemode Template(List<CL_AssetManager.WKDatabaseHolder> holders)
        {
            M_Gamemode first = null;
            foreach (var h in holders ?? new List<CL_AssetManager.WKDatabaseHolder>())
            {
                if (h?.database?.gamemodeAssets == null) continue;
                foreach (M_Gamemode g in h.database.gamemodeAssets)
                {
                    if (g == null || (Mode != null && IsMode(g)) || g.gamemodeName == ModeName) continue;
                    if (g.gamemodeName != null && g.gamemodeName.Trim().Equals("campaign", StringComparison.OrdinalIgnoreCase)) return g;
                    if (first == null) first = g;
                }
            }
            return first;
        }

        // ================================================================
        // The frame held over the load
        // ================================================================

        private static GameObject held;

        /// <summary>Freezes the screen as it is (the menu) until the maze is built, so the load into
        /// it never shows; called at the end of a frame, before the run's scene is loaded.</summary>
        internal static void HoldFrame()
        {
            if (held != null) UnityEngine.Object.Destroy(held);
            Texture2D shot = KingAudience.Grab();
            held = new GameObject("HNR Maze Hold");
            UnityEngine.Object.DontDestroyOnLoad(held);
            held.AddComponent<FrozenFrame>().Set(shot, 1);
            UnityEngine.Object.Destroy(shot);
            // If no maze comes (the load failed), the frame lets go by itself.
            if (Plugin.Instance != null) Plugin.Instance.StartCoroutine(LetGo(held, 20f));
        }

        // The held frame dissolves into the maze.
        private static void Release()
        {
            if (held == null) return;
            FrozenFrame f = held.GetComponent<FrozenFrame>();
            if (f != null) f.Dissolve(1f);
            if (Plugin.Instance != null) Plugin.Instance.StartCoroutine(LetGo(held, 1.2f));
            else UnityEngine.Object.Destroy(held);
            held = null;
        }

        private static IEnumerator LetGo(GameObject go, float seconds)
        {
            float until = Time.realtimeSinceStartup + seconds;
            while (go != null && Time.realtimeSinceStartup < until) yield return null;
            if (go != null) UnityEngine.Object.Destroy(go);
        }

        // ================================================================
        // The grid
        // ================================================================

        /// <summary>A block, in world units.</summary>
        private const float B = 1.25f;
        /// <summary>Cells across, in x and in z.</summary>
        private const int N = 101;
        /// <summary>Layers: the floor (0), four open (1-4) and the ceiling (5).</summary>
        private const int H = 6;
        /// <summary>A maze cell: three open columns and one wall.</summary>
        private const int Pitch = 4;
        private const int Cells = (N - 1) / Pitch;
        /// <summary>The middle room, in maze cells; the lantern's pillar stands at its centre.</summary>
        private const int RoomLo = 10, RoomHi = 14;
        private const int Centre = Pitch * ((RoomLo + RoomHi) / 2) + 2;
        private const byte Air = 0, Wall = 1, Floor = 2, Ceiling = 3, Pillar = 4;
        /// <summary>Where the maze lies: far below anything of the host's.</summary>
        private static readonly Vector3 Origin = new Vector3(-N * B / 2f, -1500f, -N * B / 2f);

        private static Transform root;
        private static byte[] grid;
        private static bool ready;

        /// <summary>The maze's object while a maze run is inside it.</summary>
        internal static Transform Root => root;
        internal static bool Inside => ready && root != null;

        private static int I(int x, int y, int z) => (y * N + z) * N + x;
        private static bool In(int x, int y, int z) => x >= 0 && y >= 0 && z >= 0 && x < N && y < H && z < N;

        /// <summary>Whether a cell is open air inside the maze; anything outside it is solid.</summary>
        internal static bool OpenCell(int x, int y, int z)
        {
            return grid != null && In(x, y, z) && grid[I(x, y, z)] == Air;
        }

        /// <summary>World to grid: cells are whole units from the maze's corner.</summary>
        internal static Vector3 ToGrid(Vector3 world)
        {
            return (root != null ? root.InverseTransformPoint(world) : world) / B;
        }

        internal static Vector3 FromGrid(Vector3 g)
        {
            return root != null ? root.TransformPoint(g * B) : g * B;
        }

        internal static Vector3Int CellAt(Vector3 world) => Vector3Int.FloorToInt(ToGrid(world));

        /// <summary>Whether nothing solid lies on the line between two points: every cell the line
        /// passes through, both ends included, is open.</summary>
        internal static bool Clear(Vector3 a, Vector3 b)
        {
            if (grid == null) return true;
            Vector3 p = ToGrid(a), d = ToGrid(b) - p;
            Vector3Int c = Vector3Int.FloorToInt(p), end = Vector3Int.FloorToInt(p + d);
            int x = c.x, y = c.y, z = c.z;
            int sx = d.x > 0 ? 1 : d.x < 0 ? -1 : 0, sy = d.y > 0 ? 1 : d.y < 0 ? -1 : 0, sz = d.z > 0 ? 1 : d.z < 0 ? -1 : 0;
            // The line's parameter (0 at a, 1 at b) at the next border crossed on each axis, and
            // the step in it from one border to the next.
            float tx = Next(p.x, x, d.x), ty = Next(p.y, y, d.y), tz = Next(p.z, z, d.z);
            float dx = sx != 0 ? 1f / Mathf.Abs(d.x) : float.MaxValue;
            float dy = sy != 0 ? 1f / Mathf.Abs(d.y) : float.MaxValue;
            float dz = sz != 0 ? 1f / Mathf.Abs(d.z) : float.MaxValue;
            for (int guard = 0; guard < 4 * (N + N + H); guard++)
            {
                if (!OpenCell(x, y, z)) return false;
                if (x == end.x && y == end.y && z == end.z) return true;
                if (tx <= ty && tx <= tz) { if (tx > 1f) return true; x += sx; tx += dx; }
                else if (ty <= tz) { if (ty > 1f) return true; y += sy; ty += dy; }
                else { if (tz > 1f) return true; z += sz; tz += dz; }
            }
            return true;
        }

        private static float Next(float p, int cell, float d)
        {
            if (d > 0) return (cell + 1 - p) / d;
            if (d < 0) return (p - cell) / -d;
            return float.MaxValue;
        }

        // ================================================================
        // Laying the maze out
        // ================================================================

        private static Vector3Int spawnCell;
        private static Vector3 spawnFacing;
        private static readonly List<Vector3Int> soulCells = new List<Vector3Int>();
        private static Vector3Int lanternCell;
        private static readonly List<(Vector3Int cell, Vector3Int wall)> torches = new List<(Vector3Int, Vector3Int)>();

        // The middle of a maze cell, in grid columns.
        private static int Mid(int i) => Pitch * i + 2;
        private static bool InRoom(int i, int j) => i >= RoomLo && i <= RoomHi && j >= RoomLo && j <= RoomHi;

        private static void Open(int x0, int z0, int x1, int z1)
        {
            for (int x = x0; x <= x1; x++)
                for (int z = z0; z <= z1; z++)
                    for (int y = 1; y < H - 1; y++) grid[I(x, y, z)] = Air;
        }

        // The three columns of wall between a cell and its neighbour one step along (di, dj).
        private static void OpenWall(int i, int j, int di, int dj)
        {
            if (di != 0) { int x = Pitch * (i + (di > 0 ? 1 : 0)); Open(x, Pitch * j + 1, x, Pitch * j + 3); }
            else { int z = Pitch * (j + (dj > 0 ? 1 : 0)); Open(Pitch * i + 1, z, Pitch * i + 3, z); }
        }

        private static bool WallOpen(int i, int j, int di, int dj)
        {
            int x = di > 0 ? Pitch * (i + 1) : di < 0 ? Pitch * i : Mid(i);
            int z = dj > 0 ? Pitch * (j + 1) : dj < 0 ? Pitch * j : Mid(j);
            return OpenCell(x, 1, z);
        }

        private static readonly int[] DI = { 1, -1, 0, 0 }, DJ = { 0, 0, 1, -1 };

        private static void Lay(System.Random rng)
        {
            grid = new byte[N * N * H];
            for (int y = 0; y < H; y++)
                for (int z = 0; z < N; z++)
                    for (int x = 0; x < N; x++)
                        grid[I(x, y, z)] = y == 0 ? Floor : y == H - 1 ? Ceiling : Wall;
            for (int i = 0; i < Cells; i++)
                for (int j = 0; j < Cells; j++)
                    Open(Pitch * i + 1, Pitch * j + 1, Pitch * i + 3, Pitch * j + 3);
            // The middle room is open through, posts and all.
            Open(Pitch * RoomLo + 1, Pitch * RoomLo + 1, Pitch * RoomHi + 3, Pitch * RoomHi + 3);

            // A perfect maze by depth-first carving from the way in.
            var seen = new bool[Cells, Cells];
            var stack = new Stack<Vector2Int>();
            seen[0, 0] = true; stack.Push(new Vector2Int(0, 0));
            var order = new int[] { 0, 1, 2, 3 };
            while (stack.Count > 0)
            {
                Vector2Int at = stack.Peek();
                for (int k = order.Length - 1; k > 0; k--) { int r = rng.Next(k + 1); int t = order[k]; order[k] = order[r]; order[r] = t; }
                bool moved = false;
                foreach (int k in order)
                {
                    int ni = at.x + DI[k], nj = at.y + DJ[k];
                    if (ni < 0 || nj < 0 || ni >= Cells || nj >= Cells || seen[ni, nj]) continue;
                    OpenWall(at.x, at.y, DI[k], DJ[k]);
                    seen[ni, nj] = true;
                    stack.Push(new Vector2Int(ni, nj));
                    moved = true;
                    break;
                }
                if (!moved) stack.Pop();
            }
            // A few walls more come down, so there is more than one way round.
            for (int i = 0; i < Cells; i++)
                for (int j = 0; j < Cells; j++)
                    for (int k = 0; k < 2; k++)
                    {
                        int ni = i + DI[k * 2], nj = j + DJ[k * 2];
                        if (ni >= Cells || nj >= Cells || WallOpen(i, j, DI[k * 2], DJ[k * 2])) continue;
                        if (rng.NextDouble() < 0.06) OpenWall(i, j, DI[k * 2], DJ[k * 2]);
                    }

            // The lantern's pillar, one block high, in the middle of the room.
            grid[I(Centre, 1, Centre)] = Pillar;
            lanternCell = new Vector3Int(Centre, 2, Centre);

            // The way in: the corner cell, facing its open side.
            spawnCell = new Vector3Int(Mid(0), 1, Mid(0));
            spawnFacing = WallOpen(0, 0, 1, 0) ? Vector3.right : Vector3.forward;

            // The three soul torches: the farthest dead end in each third round the room.
            int[,] far = CellWalk(RoomLo + 2, RoomLo + 2);
            float turn = (float)rng.NextDouble() * 360f;
            soulCells.Clear();
            for (int s = 0; s < 3; s++)
            {
                int bi = -1, bj = -1, best = -1;
                bool bestDead = false;
                for (int i = 0; i < Cells; i++)
                    for (int j = 0; j < Cells; j++)
                    {
                        if (InRoom(i, j) || (i == 0 && j == 0) || far[i, j] < 0) continue;
                        float a = Mathf.Repeat(Mathf.Atan2(j - 12f, i - 12f) * Mathf.Rad2Deg - turn, 360f);
                        if ((int)(a / 120f) != s) continue;
                        int open = 0;
                        for (int k = 0; k < 4; k++) if (WallOpen(i, j, DI[k], DJ[k])) open++;
                        bool dead = open == 1;
                        if ((dead && !bestDead) || (dead == bestDead && far[i, j] > best)) { best = far[i, j]; bi = i; bj = j; bestDead = dead; }
                    }
                if (bi >= 0) soulCells.Add(new Vector3Int(Mid(bi), 1, Mid(bj)));
            }

            // Redstone torches on the walls: one at the way in, and here and there elsewhere.
            torches.Clear();
            for (int i = 0; i < Cells; i++)
                for (int j = 0; j < Cells; j++)
                {
                    bool wayIn = i == 0 && j == 0;
                    if (InRoom(i, j) || (!wayIn && rng.NextDouble() >= 0.07)) continue;
                    var walls = new List<int>();
                    for (int k = 0; k < 4; k++) if (!WallOpen(i, j, DI[k], DJ[k])) walls.Add(k);
                    if (walls.Count == 0) continue;
                    int w = walls[rng.Next(walls.Count)];
                    // the open column against that wall, at head height
                    var cell = new Vector3Int(Mid(i) + DI[w], 2, Mid(j) + DJ[w]);
                    torches.Add((cell, new Vector3Int(DI[w], 0, DJ[w])));
                }
        }

        // Steps between maze cells through open walls, from one cell to every other (-1 unreached).
        private static int[,] CellWalk(int fi, int fj)
        {
            var d = new int[Cells, Cells];
            for (int i = 0; i < Cells; i++) for (int j = 0; j < Cells; j++) d[i, j] = -1;
            var q = new Queue<Vector2Int>();
            d[fi, fj] = 0; q.Enqueue(new Vector2Int(fi, fj));
            while (q.Count > 0)
            {
                Vector2Int a = q.Dequeue();
                for (int k = 0; k < 4; k++)
                {
                    int ni = a.x + DI[k], nj = a.y + DJ[k];
                    if (ni < 0 || nj < 0 || ni >= Cells || nj >= Cells || d[ni, nj] >= 0 || !WallOpen(a.x, a.y, DI[k], DJ[k])) continue;
                    d[ni, nj] = d[a.x, a.y] + 1;
                    q.Enqueue(new Vector2Int(ni, nj));
                }
            }
            return d;
        }

        // ================================================================
        // Light: redstone torches, soul torches and the lantern, one texel per cell
        // ================================================================

        /// <summary>The redstone light's colour, which the light probe also takes.</summary>
        internal static readonly Color ProbeColour = new Color(1f, 0.24f, 0.16f);
        internal static readonly Color SoulProbeColour = new Color(0.3f, 0.75f, 1f);
        internal const float ProbeRange = 6f * B;
        internal const float ProbeIntensity = 0.7f;
        private static readonly Color Ambient = new Color(0.018f, 0.016f, 0.02f);
        /// <summary>Light levels, in blocks: a redstone torch and a soul torch.</summary>
        private const int TorchLevel = 7, SoulTorchLevel = 10;

        private static float[] torchLight, soulLight;
        private static Texture2D lightmap;
        private static Color[] texels;
        private static int lightmapIndex = -1;
        private const int TexW = N * H, TexH = N + 1;

        /// <summary>The maze's lightmap among the scene's, or -1 when there is no maze.</summary>
        internal static int LightmapIndex => root != null && lightmap != null ? lightmapIndex : -1;

        private static Vector2 Texel(int px, int pz) => new Vector2((px + 0.5f) / TexW, (pz + 0.5f) / TexH);

        /// <summary>The lightmap texel that is always full light (for things that glow).</summary>
        internal static Vector2 FullBright => Texel(0, N);
        private static Vector2 Outside => Texel(1, N);

        /// <summary>Where a cell's light lies in the maze lightmap; outside the maze, the dark.</summary>
        internal static Vector2 LevelUV(Vector3Int c)
        {
            return In(c.x, c.y, c.z) ? Texel(c.y * N + c.x, c.z) : Outside;
        }

        /// <summary>The colour of the light in a cell.</summary>
        internal static Color LevelColour(Vector3Int c)
        {
            if (!In(c.x, c.y, c.z) || torchLight == null) return Ambient;
            return Colour(I(c.x, c.y, c.z));
        }

        /// <summary>The redstone light in a cell: 1 at a torch, down a seventh a block.</summary>
        internal static float LightAt(Vector3Int c)
        {
            return torchLight != null && In(c.x, c.y, c.z) ? torchLight[I(c.x, c.y, c.z)] : 0f;
        }

        /// <summary>The soul light in a cell: the standing soul torches and the lantern, 1 for a
        /// soul torch's own cell.</summary>
        internal static float SoulTorchAt(Vector3Int c)
        {
            return soulLight != null && In(c.x, c.y, c.z) ? soulLight[I(c.x, c.y, c.z)] : 0f;
        }

        private static Color Colour(int i)
        {
            float t = torchLight[i], s = soulLight != null ? soulLight[i] : 0f;
            Color c = Ambient + (t > 0f ? ProbeColour * Mathf.Pow(t, 1.6f) : Color.black) + (s > 0f ? SoulProbeColour * Mathf.Pow(s, 1.6f) : Color.black);
            c.a = 1f;
            return c;
        }

        // Cells within reach of a light through open air, with their distance in blocks.
        private static void Spread(Vector3Int from, int reach, List<int> cells, List<byte> dist)
        {
            cells.Clear(); dist.Clear();
            if (!OpenCell(from.x, from.y, from.z)) return;
            var seen = new HashSet<int>();
            var q = new Queue<(Vector3Int c, int d)>();
            q.Enqueue((from, 0)); seen.Add(I(from.x, from.y, from.z));
            while (q.Count > 0)
            {
                var (c, d) = q.Dequeue();
                cells.Add(I(c.x, c.y, c.z)); dist.Add((byte)d);
                if (d >= reach) continue;
                foreach (Vector3Int s in Sides)
                {
                    Vector3Int n = c + s;
                    if (!OpenCell(n.x, n.y, n.z) || !seen.Add(I(n.x, n.y, n.z))) continue;
                    q.Enqueue((n, d + 1));
                }
            }
        }

        private static readonly Vector3Int[] Sides =
        {
            new Vector3Int(1, 0, 0), new Vector3Int(-1, 0, 0), new Vector3Int(0, 1, 0),
            new Vector3Int(0, -1, 0), new Vector3Int(0, 0, 1), new Vector3Int(0, 0, -1),
        };

        private static void LightTorches()
        {
            torchLight = new float[N * N * H];
            soulLight = new float[N * N * H];
            var cells = new List<int>(); var dist = new List<byte>();
            foreach (var t in torches)
            {
                Spread(t.cell, TorchLevel - 1, cells, dist);
                for (int k = 0; k < cells.Count; k++)
                    torchLight[cells[k]] = Mathf.Max(torchLight[cells[k]], (TorchLevel - dist[k]) / (float)TorchLevel);
            }
        }

        private static void MakeLightmap()
        {
            lightmap = new Texture2D(TexW, TexH, TextureFormat.RGBAHalf, false, true) { name = "hnr_maze_light" };
            lightmap.filterMode = FilterMode.Point;
            lightmap.wrapMode = TextureWrapMode.Clamp;
            texels = new Color[TexW * TexH];
            for (int i = 0; i < texels.Length; i++) texels[i] = Ambient;
            texels[N * TexW + 0] = Color.white;     // FullBright
            texels[N * TexW + 1] = Ambient;         // Outside
            for (int y = 0; y < H; y++)
                for (int z = 0; z < N; z++)
                    for (int x = 0; x < N; x++)
                        texels[z * TexW + y * N + x] = Colour(I(x, y, z));
            lightmap.SetPixels(texels);
            lightmap.Apply(false);
            var maps = new List<LightmapData>(LightmapSettings.lightmaps ?? new LightmapData[0])
                { new LightmapData { lightmapColor = lightmap } };
            LightmapSettings.lightmaps = maps.ToArray();
            lightmapIndex = maps.Count - 1;
        }

        // ---- the soul light, which changes as the ritual goes ----

        private sealed class SoulSource
        {
            internal readonly List<int> cells = new List<int>();
            internal readonly List<byte> dist = new List<byte>();
            internal float level;
            internal bool on = true;
        }

        private static SoulSource lantern;
        private static readonly List<SoulSource> soulTorches = new List<SoulSource>();
        /// <summary>Every cell a soul source can reach, which is all a change has to redo.</summary>
        private static readonly HashSet<int> soulReach = new HashSet<int>();
        private static bool soulDirty;
        private static float soulClock;

        /// <summary>Counts the changes of the soul light, so a reader knows when to look again.</summary>
        internal static int SoulVersion { get; private set; }

        /// <summary>The lantern's light, in blocks.</summary>
        internal static void SoulLight(float level)
        {
            if (lantern == null) return;
            level = Mathf.Max(0f, level);
            if (Mathf.Abs(level - lantern.level) < 0.01f) return;
            lantern.level = level;
            soulDirty = true;
        }

        /// <summary>A standing soul torch has been taken up: its light goes with it.</summary>
        internal static void SoulTorchOut(int index)
        {
            if (index < 0 || index >= soulTorches.Count || !soulTorches[index].on) return;
            soulTorches[index].on = false;
            soulDirty = true;
        }

        /// <summary>Puts the soul light's changes into the lightmap, at most twenty times a second.</summary>
        internal static void SoulTick(float dt)
        {
            soulClock += dt;
            if (!soulDirty || soulClock < 0.05f || soulLight == null || lightmap == null) return;
            soulClock = 0f;
            soulDirty = false;
            foreach (int c in soulReach) soulLight[c] = 0f;
            foreach (SoulSource s in soulTorches) if (s.on) Shine(s);
            if (lantern != null) Shine(lantern);
            foreach (int c in soulReach)
            {
                int x = c % N, z = c / N % N, y = c / (N * N);
                texels[z * TexW + y * N + x] = Colour(c);
            }
            lightmap.SetPixels(texels);
            lightmap.Apply(false);
            SoulVersion++;
        }

        private static void Shine(SoulSource s)
        {
            for (int k = 0; k < s.cells.Count; k++)
            {
                float v = (s.level - s.dist[k]) / SoulTorchLevel;
                if (v > soulLight[s.cells[k]]) soulLight[s.cells[k]] = v;
            }
        }

        private static void SoulSources()
        {
            soulTorches.Clear();
            soulReach.Clear();
            foreach (Vector3Int c in soulCells)
            {
                var s = new SoulSource { level = SoulTorchLevel };
                Spread(c, SoulTorchLevel, s.cells, s.dist);
                soulTorches.Add(s);
                soulReach.UnionWith(s.cells);
            }
            // The lantern reaches 16 blocks at its brightest, when it wakes.
            lantern = new SoulSource { level = 0f };
            Spread(lanternCell, 16, lantern.cells, lantern.dist);
            soulReach.UnionWith(lantern.cells);
            soulDirty = true;
            soulClock = 1f;
        }

        private static void NoSoul()
        {
            soulTorches.Clear();
            lantern = null;
            soulDirty = true;
        }

        // ================================================================
        // The guide to the lantern
        // ================================================================

        private static int[] lanternWalk;

        private static bool Walkable(int x, int z)
        {
            for (int y = 1; y < H - 1; y++) if (!OpenCell(x, y, z)) return false;
            return true;
        }

        // Steps on foot from every column to the lantern's pillar (-1 where it can't be walked).
        private static void WalkToLantern()
        {
            lanternWalk = new int[N * N];
            for (int i = 0; i < lanternWalk.Length; i++) lanternWalk[i] = -1;
            var q = new Queue<Vector2Int>();
            for (int k = 0; k < 4; k++)
            {
                int x = lanternCell.x + DI[k], z = lanternCell.z + DJ[k];
                if (!Walkable(x, z)) continue;
                lanternWalk[x * N + z] = 0; q.Enqueue(new Vector2Int(x, z));
            }
            while (q.Count > 0)
            {
                Vector2Int a = q.Dequeue();
                for (int k = 0; k < 4; k++)
                {
                    int x = a.x + DI[k], z = a.y + DJ[k];
                    if (x < 0 || z < 0 || x >= N || z >= N || lanternWalk[x * N + z] >= 0 || !Walkable(x, z)) continue;
                    lanternWalk[x * N + z] = lanternWalk[a.x * N + a.y] + 1;
                    q.Enqueue(new Vector2Int(x, z));
                }
            }
        }

        private static int WalkAt(int x, int z) => x >= 0 && z >= 0 && x < N && z < N ? lanternWalk[x * N + z] : -1;

        /// <summary>The way on foot from a point toward the lantern: up to <paramref name="most"/>
        /// points on the floor, one a block, starting under the point; empty when there's none.</summary>
        internal static void WayToLantern(Vector3 from, List<Vector3> way, int most)
        {
            way.Clear();
            if (!Inside || lanternWalk == null || most <= 0) return;
            Vector3 g = ToGrid(from);
            int x = Mathf.FloorToInt(g.x), z = Mathf.FloorToInt(g.z);
            if (WalkAt(x, z) < 0)
            {
                // standing against a wall: the nearest walkable column next to it
                int bx = 0, bz = 0, bd = int.MaxValue;
                for (int ax = x - 1; ax <= x + 1; ax++)
                    for (int az = z - 1; az <= z + 1; az++)
                        if (WalkAt(ax, az) >= 0 && WalkAt(ax, az) < bd) { bd = WalkAt(ax, az); bx = ax; bz = az; }
                if (bd == int.MaxValue) return;
                x = bx; z = bz;
            }
            int dir = -1;
            while (way.Count < most)
            {
                way.Add(FromGrid(new Vector3(x + 0.5f, 1f, z + 0.5f)));
                int here = WalkAt(x, z);
                if (here <= 0) break;
                // one step nearer, going on straight where that is as near
                int pick = -1;
                for (int k = 0; k < 4; k++)
                    if (WalkAt(x + DI[k], z + DJ[k]) == here - 1 && (pick < 0 || k == dir)) pick = k;
                if (pick < 0) break;
                dir = pick; x += DI[pick]; z += DJ[pick];
            }
        }

        // ================================================================
        // Looks: the blocks, the torches, the dust
        // ================================================================

        /// <summary>The redstone torches' flames, in the world, where the red dust rises from.</summary>
        internal static readonly List<Vector3> TorchHeads = new List<Vector3>();

        /// <summary>The dust's frames: the generic particle, run backwards.</summary>
        internal static Sprite[] Dust => HerobrineFX.GenericFrames;

        private const float Px = B / 16f;
        /// <summary>A torch stands ten pixels high.</summary>
        private const float TorchTall = 10f * Px;

        /// <summary>A new torch mesh: the two-pixel stick of a torch, standing in the middle of a
        /// block whose corner is the mesh's origin, its uv on a 16x16 torch texture. Each call makes
        /// a new one, which the caller owns.</summary>
        internal static Mesh TorchMesh()
        {
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var n = new List<Vector3>(); var t = new List<int>();
            float lo = 7f * Px, hi = 9f * Px, u0 = 7f / 16f, u1 = 9f / 16f;
            // sides, each a quad from its bottom edge up
            Quad(v, uv, n, t, new Vector3(lo, 0, lo), new Vector3(hi - lo, 0, 0), new Vector3(0, TorchTall, 0), Vector3.back, u0, 0f, u1, 10f / 16f);
            Quad(v, uv, n, t, new Vector3(hi, 0, hi), new Vector3(lo - hi, 0, 0), new Vector3(0, TorchTall, 0), Vector3.forward, u0, 0f, u1, 10f / 16f);
            Quad(v, uv, n, t, new Vector3(lo, 0, hi), new Vector3(0, 0, lo - hi), new Vector3(0, TorchTall, 0), Vector3.left, u0, 0f, u1, 10f / 16f);
            Quad(v, uv, n, t, new Vector3(hi, 0, lo), new Vector3(0, 0, hi - lo), new Vector3(0, TorchTall, 0), Vector3.right, u0, 0f, u1, 10f / 16f);
            // the top (the texture's two pixels at rows 6-8) and the bottom (rows 14-16)
            Quad(v, uv, n, t, new Vector3(lo, TorchTall, lo), new Vector3(hi - lo, 0, 0), new Vector3(0, 0, hi - lo), Vector3.up, u0, 8f / 16f, u1, 10f / 16f);
            Quad(v, uv, n, t, new Vector3(lo, 0, lo), new Vector3(hi - lo, 0, 0), new Vector3(0, 0, hi - lo), Vector3.down, u0, 0f, u1, 2f / 16f);
            var m = new Mesh { name = "hnr_maze_torch" };
            m.SetVertices(v); m.SetUVs(0, uv); m.SetNormals(n); m.SetTriangles(t, 0);
            m.RecalculateBounds();
            return m;
        }

        // One quad, its corners at o, o+a, o+a+b, o+b, wound to face n; uv spans (u0,v0)-(u1,v1).
        private static void Quad(List<Vector3> v, List<Vector2> uv, List<Vector3> nrm, List<int> t,
            Vector3 o, Vector3 a, Vector3 b, Vector3 n, float u0, float v0, float u1, float v1)
        {
            int k = v.Count;
            v.Add(o); v.Add(o + a); v.Add(o + a + b); v.Add(o + b);
            uv.Add(new Vector2(u0, v0)); uv.Add(new Vector2(u1, v0)); uv.Add(new Vector2(u1, v1)); uv.Add(new Vector2(u0, v1));
            for (int i = 0; i < 4; i++) nrm.Add(n);
            // clockwise as seen from the side it faces
            if (Vector3.Dot(Vector3.Cross(a, a + b), n) > 0f) t.AddRange(new[] { k, k + 1, k + 2, k, k + 2, k + 3 });
            else t.AddRange(new[] { k, k + 2, k + 1, k, k + 3, k + 2 });
        }

        private static Material[] blockMats;
        private static Material torchMat;

        // A block's material: the world material with the maze's own texture, or a plain colour
        // where the texture is missing.
        private static Material Mat(string file, Color plain)
        {
            Texture2D tex = MinerPickaxe.Load(Path.Combine(Dir, "blocks", file));
            Material m = MCItems.WorldMat != null ? new Material(MCItems.WorldMat) : new Material(Shader.Find("Standard"));
            m.name = "hnr_maze_" + Path.GetFileNameWithoutExtension(file);
            m.mainTexture = tex;
            m.mainTextureScale = Vector2.one;
            m.mainTextureOffset = Vector2.zero;
            if (m.HasProperty("_Color")) m.color = tex != null ? Color.white : plain;
            return m;
        }

        private static void Materials()
        {
            if (blockMats != null && torchMat != null) return;
            blockMats = new[]
            {
                Mat("wall.png", new Color(0.45f, 0.45f, 0.45f)),
                Mat("floor.png", new Color(0.35f, 0.33f, 0.32f)),
                Mat("ceiling.png", new Color(0.3f, 0.3f, 0.3f)),
                Mat("pillar.png", new Color(0.5f, 0.48f, 0.45f)),
            };
            torchMat = Mat("redstone_torch.png", new Color(0.75f, 0.08f, 0.05f));
        }

        private const int Chunk = 16;

        // The block faces that look into open air, chunk by chunk, each face lit by the cell it faces.
        private static void BuildBlocks(Transform parent)
        {
            for (int cx = 0; cx < N; cx += Chunk)
                for (int cz = 0; cz < N; cz += Chunk)
                {
                    var v = new List<Vector3>(); var uv = new List<Vector2>(); var uv2 = new List<Vector2>(); var n = new List<Vector3>();
                    var tris = new List<int>[blockMats.Length];
                    for (int i = 0; i < tris.Length; i++) tris[i] = new List<int>();
                    for (int x = cx; x < Mathf.Min(N, cx + Chunk); x++)
                        for (int z = cz; z < Mathf.Min(N, cz + Chunk); z++)
                            for (int y = 0; y < H; y++)
                            {
                                byte kind = grid[I(x, y, z)];
                                if (kind == Air) continue;
                                foreach (Vector3Int s in Sides)
                                {
                                    Vector3Int o = new Vector3Int(x, y, z) + s;
                                    if (!OpenCell(o.x, o.y, o.z)) continue;
                                    Face(v, uv, n, tris[kind - 1], x, y, z, s);
                                    Vector2 lit = LevelUV(o);
                                    for (int q = 0; q < 4; q++) uv2.Add(lit);
                                }
                            }
                    if (v.Count == 0) continue;
                    var mesh = new Mesh { name = $"hnr_maze_{cx / Chunk}_{cz / Chunk}" };
                    mesh.SetVertices(v); mesh.SetUVs(0, uv); mesh.SetUVs(1, uv2); mesh.SetNormals(n);
                    mesh.subMeshCount = tris.Length;
                    for (int i = 0; i < tris.Length; i++) mesh.SetTriangles(tris[i], i);
                    mesh.RecalculateBounds();
                    var go = new GameObject(mesh.name);
                    go.transform.SetParent(parent, false);
                    go.AddComponent<MeshFilter>().sharedMesh = mesh;
                    var mr = go.AddComponent<MeshRenderer>();
                    mr.sharedMaterials = blockMats;
                    mr.lightmapIndex = lightmapIndex;
                    mr.lightmapScaleOffset = new Vector4(1f, 1f, 0f, 0f);
                }
        }

        // One face of block (x,y,z), on its side s, in the maze's local units.
        private static void Face(List<Vector3> v, List<Vector2> uv, List<Vector3> n, List<int> t, int x, int y, int z, Vector3Int s)
        {
            Vector3 lo = new Vector3(x, y, z) * B;
            Vector3 normal = new Vector3(s.x, s.y, s.z);
            if (s.y != 0)
            {
                Vector3 o = lo + (s.y > 0 ? Vector3.up * B : Vector3.zero);
                Quad(v, uv, n, t, o, Vector3.right * B, Vector3.forward * B, normal, 0f, 0f, 1f, 1f);
            }
            else if (s.x != 0)
            {
                Vector3 o = lo + (s.x > 0 ? Vector3.right * B : Vector3.zero);
                Quad(v, uv, n, t, o, Vector3.forward * B, Vector3.up * B, normal, 0f, 0f, 1f, 1f);
            }
            else
            {
                Vector3 o = lo + (s.z > 0 ? Vector3.forward * B : Vector3.zero);
                Quad(v, uv, n, t, o, Vector3.right * B, Vector3.up * B, normal, 0f, 0f, 1f, 1f);
            }
        }

        // Box colliders over the solid blocks, each grown as far as it goes in z, then x, then y.
        private static int BuildSolid(Transform parent)
        {
            var go = new GameObject("Solid");
            go.transform.SetParent(parent, false);
            var done = new bool[grid.Length];
            int boxes = 0;
            bool Free(int x, int y, int z) => grid[I(x, y, z)] != Air && !done[I(x, y, z)];
            for (int y = 0; y < H; y++)
                for (int x = 0; x < N; x++)
                    for (int z = 0; z < N; z++)
                    {
                        if (!Free(x, y, z)) continue;
                        int z1 = z; while (z1 + 1 < N && Free(x, y, z1 + 1)) z1++;
                        int x1 = x;
                        while (x1 + 1 < N)
                        {
                            bool row = true;
                            for (int k = z; k <= z1 && row; k++) row = Free(x1 + 1, y, k);
                            if (!row) break;
                            x1++;
                        }
                        int y1 = y;
                        while (y1 + 1 < H)
                        {
                            bool layer = true;
                            for (int a = x; a <= x1 && layer; a++) for (int k = z; k <= z1 && layer; k++) layer = Free(a, y1 + 1, k);
                            if (!layer) break;
                            y1++;
                        }
                        for (int a = x; a <= x1; a++) for (int b = y; b <= y1; b++) for (int k = z; k <= z1; k++) done[I(a, b, k)] = true;
                        var box = go.AddComponent<BoxCollider>();
                        box.size = new Vector3(x1 - x + 1, y1 - y + 1, z1 - z + 1) * B;
                        box.center = new Vector3(x + x1 + 1, y + y1 + 1, z + z1 + 1) * (B / 2f);
                        boxes++;
                    }
            return boxes;
        }

        // The redstone torches: on the wall, leaning out of it, lit full.
        private static void BuildTorches(Transform parent)
        {
            TorchHeads.Clear();
            Mesh mesh = TorchMesh();
            mesh.name = "hnr_maze_redstone_torch";
            var full = new Vector2[mesh.vertexCount];
            for (int i = 0; i < full.Length; i++) full[i] = FullBright;
            mesh.uv2 = full;
            foreach (var (cell, wall) in torches)
            {
                var go = new GameObject("Redstone Torch");
                go.transform.SetParent(parent, false);
                Vector3 toWall = new Vector3(wall.x, 0f, wall.z);
                // its foot against the wall, a little above the cell's floor, leaning out 22.5 degrees
                go.transform.localPosition = (new Vector3(cell.x + 0.5f, cell.y + 0.2f, cell.z + 0.5f) + toWall * 0.38f) * B;
                go.transform.localRotation = Quaternion.FromToRotation(Vector3.up, (Vector3.up - toWall * 0.414f).normalized);
                var body = new GameObject("Mesh");
                body.transform.SetParent(go.transform, false);
                body.transform.localPosition = new Vector3(-0.5f, 0f, -0.5f) * B;
                body.AddComponent<MeshFilter>().sharedMesh = mesh;
                var mr = body.AddComponent<MeshRenderer>();
                mr.sharedMaterial = torchMat;
                mr.lightmapIndex = lightmapIndex;
                mr.lightmapScaleOffset = new Vector4(1f, 1f, 0f, 0f);
                TorchHeads.Add(go.transform.TransformPoint(Vector3.up * (TorchTall + Px)));
            }
        }

        /// <summary>Puts a thing in the maze under its lighting: it takes the lightmap of the cell it
        /// stands in. Outside the maze nothing is done.</summary>
        internal static void Light(GameObject go)
        {
            if (go == null || !Inside || go.GetComponent<MazeLit>() != null) return;
            go.AddComponent<MazeLit>();
        }

        // ================================================================
        // Going in
        // ================================================================

        /// <summary>The maze mode's game scene has started: the maze is made once the world and the
        /// player are there.</summary>
        [HarmonyPatch(typeof(CL_GameManager), "Start")]
        private static class StartPatch
        {
            private static void Postfix(CL_GameManager __instance)
            {
                try
                {
                    if (!IsMode(CL_GameManager.gamemode) || Plugin.Instance == null) return;
                    Plugin.Instance.StartCoroutine(Enter(__instance));
                }
                catch (Exception e) { Plugin.Log.LogError("[maze] start: " + e); }
            }
        }

        private static IEnumerator Enter(CL_GameManager game)
        {
            // The world loader lays its levels first, and the player must be there to be moved.
            for (int i = 0; i < 600; i++)
            {
                if (game == null) yield break;
                if (ENT_Player.playerObject != null && (WorldLoader.instance == null || WorldLoader.isLoaded)) break;
                yield return null;
            }
            yield return null;
            if (game == null || !IsMode(CL_GameManager.gamemode)) yield break;
            try { Build(); }
            catch (Exception e)
            {
                Plugin.Log.LogError("[maze] build: " + e);
                Release();
            }
        }

        private static void Build()
        {
            ENT_Player pl = ENT_Player.playerObject;
            if (pl == null) { Plugin.Log.LogWarning("[maze] no player to bring in"); Release(); return; }
            ready = false;

            // The same maze for a continued run: its seed is kept with the session.
            int seed = 0;
            string kept = CL_GameManager.GetGameFlag(SeedFlag)?.data;
            if (string.IsNullOrEmpty(kept) || !int.TryParse(kept, out seed) || seed == 0)
            {
                seed = UnityEngine.Random.Range(1, int.MaxValue);
                CL_GameManager.SetGameFlag(SeedFlag, true, seed.ToString());
            }

            // The host's world is put away: nothing of it belongs in here.
            try
            {
                if (WorldLoader.instance != null && !pl.transform.IsChildOf(WorldLoader.instance.transform))
                    WorldLoader.instance.gameObject.SetActive(false);
                if (DEN_DeathFloor.instance != null) DEN_DeathFloor.instance.SetActive(false);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[maze] putting the world away: " + e.Message); }

            Lay(new System.Random(seed));
            LightTorches();
            MakeLightmap();
            Materials();

            var go = new GameObject("HNR Maze");
            go.transform.position = Origin;
            root = go.transform;
            BuildBlocks(root);
            int boxes = BuildSolid(root);
            BuildTorches(root);
            go.AddComponent<MazeFX>();
            WorldLoader.SetCurrentNonLevelParent(root);
            ready = true;

            // The player at the way in.
            Vector3 feet = FromGrid(new Vector3(spawnCell.x + 0.5f, spawnCell.y, spawnCell.z + 0.5f));
            var cc = pl.cCon;
            float lift = cc != null ? (cc.height * 0.5f - cc.center.y) * pl.transform.lossyScale.y + cc.skinWidth + 0.02f : 1f;
            pl.Teleport(feet + Vector3.up * lift, Quaternion.LookRotation(root.TransformDirection(spawnFacing), Vector3.up), false);
            pl.ResetCameraInterpolation();

            // The ritual: the soul light is set up before the lantern asks for it, and dropped
            // again if no lantern came of it.
            SoulSources();
            MazeSoul.Place(root, new List<Vector3Int>(soulCells), lanternCell);
            if (RitualLantern.Live == null) NoSoul();
            WalkToLantern();

            HerobrineFX.Load();
            MazeThing thing = MazeThing.SpawnFar(feet);
            Release();
            Plugin.Log.LogInfo($"[maze] inside: seed {seed}, {torches.Count} redstone torches, {boxes} solid boxes, "
                + $"soul torches at {string.Join(", ", soulCells)}, the lantern at {lanternCell}, the thing {(thing != null ? "waiting" : "not here")}");
        }
    }
}
