/*
 * Builds, restores and tears down the cave that sits past the island's shore. LoadMine fetches or
 * creates a saved record, has GenerateMine rebuild the rock from its seed, replays the recorded
 * block changes over it, restores furnaces, chests, signs and mobs, remeshes every chunk and
 * saves; ClearMine undoes that while keeping the island's own placed blocks. Generation draws from
 * one seeded System.Random in a fixed order plus the position-hashed Rand01 and Noise, so the same
 * seed and island give the same rock, and reordering the draws reshapes every saved cave. The
 * shared cells and chunkCells collections carry the result to meshing, and oldPits passes shaft
 * positions from Digger to OldDig and Wet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Debug = UnityEngine.Debug;
using Random = UnityEngine.Random;

namespace HerobrineNotRemoved
{
    public partial class DungeonWorld : MonoBehaviour
    {
        /// <summary>
        /// Cells are gathered into a list first and removed afterwards, since Unraise deletes from
        /// cells and changing a dictionary while enumerating it throws.
        /// </summary>
        void ClearMine()
        {
            // Everything that belongs to the cave: cells, chunk meshes, draw list,
            // cut pieces, changed-cell set.
            List<Vector3Int> removing = new List<Vector3Int>();
            foreach (KeyValuePair<Vector3Int, Cell> kv in cells)
            {
                // Natural cells always go; a non-natural cell stays only if it is bedrock or
                // stands on the island, so blocks placed inside the cave are removed as well.
                if (!kv.Value.natural && (IsBedrock(kv.Value.id) || OnIsland(kv.Key))) continue;
                removing.Add(kv.Key);
            }
            foreach (Vector3Int k in removing) Unraise(k);
            ClearFluids(false);
            foreach (GameObject chunk in chunkGos.Values)
            {
                if (chunk == null) continue;
                MeshFilter mf = chunk.GetComponent<MeshFilter>();
                // Destroying the GameObject does not free a mesh built at runtime, so the chunk's
                // shared mesh is destroyed on its own.
                if (mf != null && mf.sharedMesh != null) Destroy(mf.sharedMesh);
                Destroy(chunk);
            }
            chunkGos.Clear(); chunkCells.Clear(); chunkDraw.Clear();
            cutPieces.Clear(); ringCols.Clear();
            mineChanges.Clear();
            ClearMobs(false);
            ClearMobStuff();
            // A palette of 0 is the same value LoadMine gives a mine outside the forest.
            mine = null; minePalette = 0;
            // Cave drops go with the cave, except those in flight or on the island.
            for (int i = loose.Count - 1; i >= 0; i--)
            {
                Loose d = loose[i];
                if (d.fly >= 0 || OnIsland(Vector3Int.FloorToInt(d.p))) continue;
                if (d.t != null) Destroy(d.t.gameObject);
                // Any exception from Discard is swallowed so one item cannot stop the rest of the
                // cleanup.
                try { MinerInv.Discard(d.item); } catch { }
                loose.RemoveAt(i);
            }
        }

        /// <summary>
        /// Order matters: rock must exist before changes are replayed over it, blocks must be
        /// placed before furnaces and chests are rebuilt, and chunks are remeshed once at the end
        /// so each is built only once.
        /// </summary>
        void LoadMine(string key)
        {
            mineSave = ReadMines();
            // A missing or null record means a fresh mine: a seed from 1 to int.MaxValue - 1, and
            // the theme named by AskedTheme if one matches, otherwise the least-used theme from
            // FreshTheme.
            if (!mineSave.mines.TryGetValue(key, out mine) || mine == null)
            {
                int asked = Array.FindIndex(Themes, t => t.name == AskedTheme);
                mine = new MineRecord
                {
                    seed = new System.Random().Next(1, int.MaxValue),
                    theme = asked >= 0 ? asked : FreshTheme(mineSave),
                };
                mineSave.mines[key] = mine;
            }
            // The forest biome is picked once and stored on the record, so later loads reuse it
            // instead of rolling again.
            if (ForestHere() && string.IsNullOrEmpty(mine.biome))
                mine.biome = ForestBiomeFor(mine.seed, AskedBiome);
            minePalette = ForestHere() ? MCData.BiomeIndex(mine.biome) : 0;
            // A saved record may lack these lists; giving it empty ones keeps the loops below and
            // later saves from meeting null.
            if (mine.changes == null) mine.changes = new List<string>();
            if (mine.furnaces == null) mine.furnaces = new List<string>();
            if (mine.chests == null) mine.chests = new List<string>();
            if (mine.signs == null) mine.signs = new List<string>();
            if (mine.mobs == null) mine.mobs = new List<string>();
            if (mine.fires == null) mine.fires = new List<string>();
            // The theme index is clamped, so a stored index outside Themes picks the first or last
            // theme rather than throwing.
            GenerateMine(mine.seed, Themes[Mathf.Clamp(mine.theme, 0, Themes.Length - 1)]);
            // Recorded changes, replayed over the fresh rock: water and lava come
            // back as sources, any other placeable block is raised again.
            foreach (string line in mine.changes)
            {
                Vector3Int c; string id, st;
                if (!ParseBlock(line, out c, out id, out st)) continue;
                // mineChanges keeps one line per cell; when a cell appears twice the later line
                // wins, and the line is kept even when the block is not rebuilt.
                mineChanges[c] = line;
                // The generated cell and any fluid there are cleared first, so a change with an
                // empty or unplaceable id leaves the cell dug out.
                if (cells.ContainsKey(c)) Unraise(c);
                fluids.Remove(c);
                // Cells on the island or Reserved stay as generated, though their line stays in
                // mineChanges.
                if (OnIsland(c) || Reserved(c)) continue;
                if (id == WaterLine || id == LavaLine) LaySource(c, id == LavaLine);
                else if (!string.IsNullOrEmpty(id) && Placeable(id)) Raise(c, id, st);
            }
            // Furnaces, containers and signs come back where they were left.
            foreach (string line in mine.furnaces) LoadFurnace(line, false);
            MakeFurnaces(false);
            foreach (string line in mine.chests) LoadChest(line, false);
            foreach (string line in mine.signs) LoadSign(line, false);
            MakeChests(false);
            // PeopleMine runs only on the first load; the peopled flag then sends later loads to
            // the saved mob list.
            if (mine.peopled) LoadMobs(mine.mobs);
            else
            {
                PeopleMine(Themes[Mathf.Clamp(mine.theme, 0, Themes.Length - 1)]);
                mine.peopled = true;
            }
            foreach (Vector3Int cc in chunkCells.Keys) Remesh(cc);
            // Saving here persists a newly made record, its biome and the peopled flag.
            SaveMine();
            Plugin.Log.LogInfo($"[dungeon] mine {key}: " +
                $"{Themes[Mathf.Clamp(mine.theme, 0, Themes.Length - 1)].name}" +
                $"{(mine.biome != null ? " (" + mine.biome + ")" : "")}" +
                $", seed {mine.seed}, {mine.changes.Count} changes");
        }

        /// <summary>
        /// Example: use counts [2, 0, 1, 0] give a least of 0 and a pick between themes 1 and 3.
        /// Records with a theme index outside Themes are not counted, and UnityEngine.Random is
        /// used, so the choice is not tied to any mine seed.
        /// </summary>
        static int FreshTheme(MineSave s)
        {
            // New mines prefer a look this world has not met yet, then one it
            // knows least (the first mine here is chance).
            int[] count = new int[Themes.Length];
            foreach (MineRecord m in s.mines.Values)
                if (m != null && m.theme >= 0 && m.theme < count.Length) count[m.theme]++;
            int least = int.MaxValue;
            foreach (int c in count) least = Mathf.Min(least, c);
            var pick = new List<int>();
            for (int i = 0; i < count.Length; i++) if (count[i] == least) pick.Add(i);
            return pick[Random.Range(0, pick.Count)];
        }

        // Forget one cell: its object, its chunk membership, and the furnace,
        // chest or sign it held.
        void Unraise(Vector3Int c)
        {
            // Does nothing for a cell that is not in cells.
            if (!cells.TryGetValue(c, out Cell cell)) return;
            HeartGone(c);
            cells.Remove(c); islandBuilt.Remove(c);
            growing.Remove(c);
            if (cell.go != null) Destroy(cell.go);
            // Only natural cells are filed in chunkCells by AddNatural, so only they are taken out
            // of a chunk set.
            if (cell.natural && chunkCells.TryGetValue(ChunkOf(c), out HashSet<Vector3Int> cs)) cs.Remove(c);
            furnaces.Remove(c);
            if (chests.TryGetValue(c, out DungeonChest dc)) { dc.removed = true; chests.Remove(c); }
            if (signs.TryGetValue(c, out SignText dsg)) { dsg.Free(); signs.Remove(c); }
        }

        // The cave itself: a worn bowl of rock past the island's shore, dug out
        // by the theme, with ores, an approach bridge and water.
        void GenerateMine(int seed, Theme th)
        {
            // Theme dig 6 is swapped for a forest theme shaped by the stored biome before anything
            // is drawn.
            if (th.dig == 6) th = ForestTheme(th, mine?.biome);
            // Every draw from rng below must keep its order, because a saved mine is rebuilt from
            // its seed alone and its recorded changes are keyed to the cells that seed produces.
            System.Random rng = new System.Random(seed);
            float F() => (float)rng.NextDouble();
            float ang = F() * Mathf.PI * 2f;
            Vector2 dir = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
            Vector2 origin = new Vector2(0.5f, 0.5f);
            float shore = 0f;
            // Steps out from the middle of cell (0, 0) in quarter units up to DeathTicks and keeps
            // the farthest step whose y = 0 cell is bedrock; the cave is placed beyond that shore.
            for (float s = 0f; s < DeathTicks; s += 0.25f)
            {
                Vector2 p = origin + dir * s;
                if (cells.TryGetValue(new Vector3Int(Mathf.FloorToInt(p.x), 0, Mathf.FloorToInt(p.y)), out Cell cell)
                    && IsBedrock(cell.id)) shore = s;
            }
            float rim = 5.5f + F() * 2f;
            float gap = 3f + F() * 2f;
            // The door is the bowl's near edge, gap units past the shore, and the centre lies rim
            // further on. Example: shore 10, gap 4, rim 6 put the door at 14 and the centre at 20
            // along dir.
            Vector2 centre = origin + dir * (shore + gap + rim);
            Vector2 door = origin + dir * (shore + gap);
            // worn is read by angle around the centre to make the outline ragged; Digger takes the
            // same rng, so it must run here, before the mounds draw theirs.
            Func<float, float> worn = Worn(seed ^ 20973, 14);
            Func<int, int, int> dig = Digger(th, seed, rng, centre, rim);
            var mounds = new List<(Vector2, float, float)>();
            int moundCount = 1 + rng.Next(3);
            for (int i = 0; i < moundCount; i++)
            {
                float a = F() * Mathf.PI * 2f;
                float r = WinFall + F() * EyePop;
                Vector2 p = centre + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * rim * r;
                // Mounds landing within 3.5 of the door are dropped to keep the entrance level;
                // each keeps a radius of 1 to 2 and a height of 1.5 to 3.
                if ((p - door).magnitude > 3.5f) mounds.Add((p, 1f + F(), 1.5f + F() * 1.5f));
            }
            // The scan box is the rim plus one block of margin on each side; island columns inside
            // it are never overwritten.
            int x0 = Mathf.FloorToInt(centre.x - rim - 1f), x1 = Mathf.CeilToInt(centre.x + rim + 1f);
            int z0 = Mathf.FloorToInt(centre.y - rim - 1f), z1 = Mathf.CeilToInt(centre.y + rim + 1f);
            var rock = new List<Vector3Int>();
            for (int x = x0; x <= x1; x++)
            for (int z = z0; z <= z1; z++)
            {
                if (islandCols.Contains(new Vector2Int(x, z))) continue;
                Vector2 p = new Vector2(x + 0.5f, z + 0.5f);
                Vector2 off = p - centre;
                // edge is the ragged radius at this column's angle, up to 1.6 inside rim.
                float edge = rim - 1.6f * worn(Mathf.Atan2(off.y, off.x));
                float dist = off.magnitude;
                if (dist > edge) continue;
                float t = dist / edge;
                bool atDoor = (p - door).magnitude < 2.5f;
                // At the door the surface is fixed at 0; elsewhere Noise in [0, 1) maps through (n
                // - 0.5) * 2 and rounds to -1, 0 or 1, so the floor undulates by one block.
                int top = atDoor ? 0 : Mathf.RoundToInt((Noise(seed + 1, x * 0.15f, 0f, z * 0.15f) - 0.5f) * 2f);
                if (!atDoor)
                    foreach (var (mp, mr, mh) in mounds)
                    {
                        float md = (p - mp).magnitude;
                        // Inside a mound the top rises to a cone; a point halfway out from a
                        // height 3 mound gets round(1.5) = 2.
                        if (md < mr) top = Mathf.Max(top, Mathf.RoundToInt(mh * (1f - md / mr)));
                    }
                // The floor is deepest at the centre and shallowest at the edge: t = 0 gives a
                // depth of 9 to 10, t = 1 gives 4 to 5.
                int bottom = -Mathf.RoundToInt(4f + 5f * Mathf.Pow(1f - t, 1.5f)
                    + Noise(seed + 2, x * 0.2f, 0f, z * 0.2f) * 1.5f);
                // The theme's dig cuts down from the top but never below bottom + 2, so at least
                // three layers remain; door columns are not dug.
                int fill = atDoor ? top : Mathf.Max(top - dig(x, z), bottom + 2);
                for (int y = bottom; y <= fill; y++)
                {
                    Vector3Int c = new Vector3Int(x, y, z);
                    string id = Rock(th, seed, x, y, z, top);
                    AddNatural(c, id, id == "basalt" ? "axis=y" : "");
                    // The bottom layer is marked hard and kept out of rock, so ores and gravel
                    // never replace it.
                    if (y == bottom) cells[c].hard = true;
                    else rock.Add(c);
                }
            }
            // oldPits is read before OldDig sets it to null, so Wet still gets the shafts Digger
            // left for shallow themes.
            List<(Vector2, float, int)> pits = oldPits;
            if (th.dig == 3) OldDig(seed, rng, centre, rim);
            Ores(th, seed, rng, rock);
            // Nether theme 5 gets no gravel blobs.
            if (th.dig != 5) GravelBlobs(seed, rock);
            Bridge(th, seed, origin, dir, shore);
            Wet(th, seed, door, pits);
            if (th.dig == 6) Forest(seed, mine?.biome, door);
        }

        /// <summary>
        /// Picks a block per cell from noise fields in [0, 1); thresholds near 0.75 keep variant
        /// stones to small patches. Themes 1 and 6 lay a surface layer by depth below top: 2 to 5
        /// blocks for theme 1, 2 to 3.5 for mud ground and 3 to 4.5 otherwise for theme 6.
        /// </summary>
        static string Rock(Theme th, int seed, int x, int y, int z, int top)
        {
            float a = Noise(seed + 11, x * EyeBlink, y * EyeBlink, z * EyeBlink);
            float b = Noise(seed + 12, x * EyeBlink, y * EyeBlink, z * EyeBlink);
            switch (th.dig)
            {
                case 0:
                    if (a > 0.73f) return "andesite";
                    if (b > 0.75f) return "diorite";
                    return Noise(seed + 13, x * EyeBlink, y * EyeBlink, z * EyeBlink) > 0.75f ? "granite" : "stone";
                case 1:
                    if (top - y < 2f + Noise(seed + 21, x * 0.2f, 0f, z * 0.2f) * 3f)
                        return a > 0.75f ? "andesite" : "stone";
                    return b > 0.7f ? "tuff" : "deepslate";
                case 2:
                    // Calcite forms horizontal bands with a 6-block period, warped up or down by
                    // up to 4 blocks by Noise; CutAlpha is the share of each period that is
                    // calcite.
                    if (Mathf.Repeat((y + Noise(seed + 31, x * WinCrumbleEach, 0f, z * WinCrumbleEach) * 4f) / 6f, 1f) < CutAlpha)
                        return "calcite";
                    return a > 0.77f ? "stone" : "tuff";
                case 3:
                    return a > PlayedWide ? "andesite" : "stone";
                case 6:
                    if (top - y < (th.ground == "mud" ? 2f : 3f) + Noise(seed + 61, x * 0.25f, 0f, z * 0.25f) * 1.5f)
                        return th.ground ?? "dirt";
                    return a > 0.73f ? "andesite" : "stone";
                case 5:
                    if (a > PlayedWide) return "blackstone";
                    // This Noise ignores y, so a basalt patch runs the full height of its column.
                    return Noise(seed + 51, x * EyePop, 0f, z * EyePop) > 0.8f ? "basalt" : "netherrack";
                default:
                    if (a > 0.6f) return "dripstone_block";
                    return b > 0.8f ? "calcite" : "stone";
            }
        }

        // How deep the theme digs at each column.
        Func<int, int, int> Digger(Theme th, int seed, System.Random rng, Vector2 centre, float rim)
        {
            float F() => (float)rng.NextDouble();
            switch (th.dig)
            {
                case 0:
                {
                    dm funnel = new dm();
                    // Theme 0 gets one funnel whose point sits off the centre by up to half of rim
                    // * MouseShare on each axis.
                    funnel.pc = centre + new Vector2(F() - 0.5f, F() - 0.5f) * rim * MouseShare;
                    funnel.rp = rim * 0.6f;
                    funnel.wob = Worn(seed ^ 42, 9);
                    return funnel.axa;
                }
                case 1:
                case 2:
                {
                    dn trench = new dn();
                    trench.gorge = th.dig == 2;
                    // Theme 2 gets a single gorge; theme 1 gets one or two trenches, each starting
                    // within 0.2 or 0.6 of rim from the centre.
                    int count = trench.gorge ? 1 : 1 + rng.Next(2);
                    trench.lines = new List<(Vector2, Vector2, float, float, float, float, float, int)>();
                    for (int i = 0; i < count; i++)
                    {
                        float a = F() * Mathf.PI;
                        Vector2 along = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                        Vector2 start = centre + new Vector2(F() - 0.5f, F() - 0.5f) * rim * (trench.gorge ? 0.2f : 0.6f);
                        trench.lines.Add((start, along, rim * 0.95f,
                            trench.gorge ? 3f + F() : WinSit + F() * 0.8f,
                            0.6f + F() * 0.8f, MouseShare + F() * MouseShare, F() * 6f,
                            trench.gorge ? 3 : 2 + rng.Next(2)));
                    }
                    return trench.axb;
                }
                case 6:
                {
                    dp marsh = new dp();
                    // Swampy themes get 3 or 4 hollows, others 0 to 2, each within 0.6 of rim from
                    // the centre, with radius 1.4 to 3 when swampy and 1.4 to 2.4 otherwise.
                    int count = th.swampy ? 3 + rng.Next(2) : rng.Next(3);
                    marsh.hollows = new List<(Vector2, float)>();
                    for (int i = 0; i < count; i++)
                    {
                        float a = F() * Mathf.PI * 2f;
                        float r = F() * 0.6f;
                        marsh.hollows.Add((centre + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * rim * r,
                            1.4f + F() * (th.swampy ? 1.6f : 1f)));
                    }
                    return marsh.axc;
                }
                default:
                {
                    dq shafts = new dq();
                    // Themes 4 and up that reach here get 3 to 5 deeper shafts; theme 3 and other
                    // values below 4 get 2 or 3.
                    bool deep = th.dig >= 4;
                    int count = deep ? 3 + rng.Next(3) : 2 + rng.Next(2);
                    shafts.pits = new List<(Vector2, float, int)>();
                    for (int i = 0; i < count; i++)
                    {
                        float a = F() * Mathf.PI * 2f;
                        float r = F() * (deep ? 0.65f : 0.5f);
                        shafts.pits.Add((centre + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * rim * r,
                            deep ? 1.5f + F() * WinSit : 2f + F() * WinSit,
                            deep ? 1 + rng.Next(3) : 2 + rng.Next(2)));
                    }
                    // Only shallow shafts are handed on through oldPits for OldDig and Wet; deep
                    // themes set it to null.
                    oldPits = deep ? null : shafts.pits;
                    return shafts.axd;
                }
            }
        }

        // Old workings: a plank walk across each pit, propped by log posts.
        void OldDig(int seed, System.Random rng, Vector2 centre, float rim)
        {
            if (oldPits == null) return;
            foreach (var (p, r, _) in oldPits)
            {
                bool alongX = rng.Next(2) == 0;
                int px = Mathf.FloorToInt(p.x), pz = Mathf.FloorToInt(p.y);
                // Each walk spans 2 * reach + 1 cells through the pit centre; a radius of 2.4
                // gives reach 4 and nine planks, less about 12% left as gaps and any cells already
                // taken.
                int reach = Mathf.CeilToInt(r) + 1;
                for (int h = -reach; h <= reach; h++)
                {
                    int x = alongX ? px + h : px;
                    int z = alongX ? pz : pz + h;
                    Vector3Int c = new Vector3Int(x, 0, z);
                    if (cells.ContainsKey(c) || islandCols.Contains(new Vector2Int(x, z))
                        || Rand01(seed + 61, x, 0, z) < 0.12f) continue;
                    AddNatural(c, "oak_planks", "");
                    // Posts hang under planks at offsets ±1, ±4, ±7 and so on, going down until
                    // they meet an existing cell or reach y = -11.
                    if (Mathf.Abs(h) % 3 == 1)
                        for (int y = -1; y > -12; y--)
                        {
                            Vector3Int below = new Vector3Int(x, y, z);
                            if (cells.ContainsKey(below)) break;
                            AddNatural(below, "oak_log", "axis=y");
                        }
                }
            }
            // Cleared so a later call returns at once unless Digger supplies new pits.
            oldPits = null;
        }

        void Ores(Theme th, int seed, System.Random rng, List<Vector3Int> rock)
        {
            // exposed holds host rock with at least one open face, so veins started there show on
            // a cave wall.
            var exposed = new List<Vector3Int>();
            foreach (Vector3Int c in rock)
            {
                if (!cells.TryGetValue(c, out Cell cell) || !cell.natural || HostOf(cell.id) == 0) continue;
                foreach (Vector3Int f in Faces)
                    if (!cells.ContainsKey(c + f)) { exposed.Add(c); break; }
            }
            if (rock.Count == 0) return;
            bool nether = th.dig == 5;
            // Vein count scales with the rock: 2200 rock cells give 20 veins, or 55 in the nether;
            // any cave gets at least 2.
            int veins = Mathf.Max(2, rock.Count / (nether ? 40 : 110));
            float total = th.coal + th.iron + th.copper + th.gold;
            for (int v = 0; v < veins; v++)
            {
                // The roll picks an ore in proportion to the theme's weights; with coal 3, iron 2,
                // copper 1, gold 1, a roll of 5.5 out of 7 lands on copper.
                float roll = (float)rng.NextDouble() * total;
                string ore = roll < th.coal ? "coal"
                    : roll < th.coal + th.iron ? "iron"
                    : roll < th.coal + th.iron + th.copper ? "copper" : "gold";
                int size = nether ? 6 + rng.Next(5)
                    : ore == "coal" ? 4 + rng.Next(5)
                    : ore == "iron" ? 3 + rng.Next(3) : 3 + rng.Next(4);
                // Veins start on an exposed cell 40% of the time, 75% in the nether, when any
                // exists; otherwise anywhere in rock.
                List<Vector3Int> from = exposed.Count > 0 && rng.NextDouble() < (nether ? 0.75 : 0.4) ? exposed : rock;
                var vein = new List<Vector3Int> { from[rng.Next(from.Count)] };
                // A vein grows by stepping from a random member to a neighbour that is natural
                // host rock not yet in it, stopping at the size or after size * 6 tries, so veins
                // in thin rock come out smaller.
                for (int tries = 0; vein.Count < size && tries < size * 6; tries++)
                {
                    Vector3Int n = vein[rng.Next(vein.Count)] + Faces[rng.Next(Faces.Length)];
                    if (!vein.Contains(n) && cells.TryGetValue(n, out Cell nc) && nc.natural && HostOf(nc.id) != 0)
                        vein.Add(n);
                }
                foreach (Vector3Int c in vein)
                {
                    if (!cells.TryGetValue(c, out Cell oc) || !oc.natural) continue;
                    // Cell is a reference type, so setting oc.id changes the stored cell; nether
                    // hosts take only gold, and other ores leave them as they are.
                    string id = OreIn(HostOf(oc.id), ore);
                    if (id != null) oc.id = id;
                }
            }
        }

        // Which kind of rock can carry ore: 1 stone, 2 deepslate, 3 netherrack,
        // 4 blackstone, 0 none.
        static int HostOf(string id)
        {
            switch (id)
            {
                case "stone":
                case "andesite":
                case "diorite":
                case "granite":
                    return 1;
                case "deepslate":
                case "tuff":
                    return 2;
                case "netherrack":
                    return 3;
                case "blackstone":
                    return 4;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Example: host 2 with iron gives deepslate_iron_ore; a null result tells Ores to leave
        /// the rock unchanged.
        /// </summary>
        static string OreIn(int host, string ore)
        {
            switch (host)
            {
                case 1: return ore + "_ore";
                case 2: return "deepslate_" + ore + "_ore";
                case 3: return ore == "gold" ? "nether_gold_ore" : null;
                case 4: return ore == "gold" ? "gilded_blackstone" : null;
                default: return null;
            }
        }

        // A ragged bridge from the shore to the cave's rock, with piers under
        // its spine.
        void Bridge(Theme th, int seed, Vector2 origin, Vector2 dir, float from)
        {
            // Walks out from the shore up to 40 units and stops at the first natural cell on layer
            // 0; if none is met, to ends on the last step.
            float to = from;
            for (float s = from; s < from + 40f; s += 0.25f)
            {
                Vector2 p = origin + dir * s;
                to = s;
                if (cells.TryGetValue(new Vector3Int(Mathf.FloorToInt(p.x), 0, Mathf.FloorToInt(p.y)), out Cell cell)
                    && cell.natural) break;
            }
            Vector2 start = origin + dir * from, end = origin + dir * to;
            int x0 = Mathf.FloorToInt(Mathf.Min(start.x, end.x)) - 2, x1 = Mathf.CeilToInt(Mathf.Max(start.x, end.x)) + 2;
            int z0 = Mathf.FloorToInt(Mathf.Min(start.y, end.y)) - 2, z1 = Mathf.CeilToInt(Mathf.Max(start.y, end.y)) + 2;
            for (int x = x0; x <= x1; x++)
            for (int z = z0; z <= z1; z++)
            {
                Vector2 off = new Vector2(x + 0.5f, z + 0.5f) - origin;
                float along = Vector2.Dot(off, dir);
                // along is the distance down the bridge and side the distance off its centre line,
                // taken from the 2D cross product with the unit dir.
                float side = Mathf.Abs(off.x * dir.y - off.y * dir.x);
                if (along < from - 0.6f || along > to + 0.6f || side > MiteHaste
                    || islandCols.Contains(new Vector2Int(x, z)) || cells.ContainsKey(new Vector3Int(x, 0, z))) continue;
                // The spine, within 0.75 of the line, is always laid; off it a quarter of cells
                // are holes and about an eighth sag to y = -1.
                bool spine = side < 0.75f;
                float holeRoll = Rand01(seed + 50, x, 0, z);
                if (!spine && holeRoll < 0.25f) continue;
                int y = !spine && holeRoll > 0.88f ? -1 : 0;
                float pick = Rand01(seed + 51, x, 0, z);
                // Materials split 60/25/15 between the theme's three bridge blocks.
                string id = pick < 0.6f ? th.bridge[0] : pick < 0.85f ? th.bridge[1] : th.bridge[2];
                AddNatural(new Vector3Int(x, y, z), id, StateOf(id));
                // Every fifth unit along the spine gets a pier of one or two bridge[2] blocks
                // below; off-spine cells at deck height hang one more block under 12% of the time.
                if (spine && Mathf.FloorToInt(along) % 5 == 0)
                {
                    AddNatural(new Vector3Int(x, -1, z), th.bridge[2], StateOf(th.bridge[2]));
                    if (Rand01(seed + 53, x, 0, z) < 0.5f)
                        AddNatural(new Vector3Int(x, -2, z), th.bridge[2], StateOf(th.bridge[2]));
                }
                else if (!spine && y == 0 && Rand01(seed + 52, x, 0, z) < 0.12f)
                    AddNatural(new Vector3Int(x, -1, z), id, StateOf(id));
            }
        }

        static string StateOf(string id)
        {
            // Unknown blocks and blocks with no states get an empty state; otherwise the first
            // listed state's key.
            if (!MCData.Blocks.TryGetValue(id, out MCBlockDef def) || def.states == null || def.states.Length == 0)
                return "";
            return def.states[0].key;
        }

        static uint Hash(int seed, int x, int y, int z)
        {
            // unchecked lets the multiplications wrap instead of throwing in a checked build; the
            // shifts and xors mix high bits into the low ones.
            unchecked
            {
                int h = seed * 374761393 + x * 668265263 + y * -2048144777 + z * -1028477379;
                h = (h ^ (int)((uint)h >> 13)) * 1274126177;
                return (uint)(h ^ (int)((uint)h >> 16));
            }
        }

        /// <summary>
        /// The low 24 bits over 2^24 give values from 0 up to 16777215 / 16777216, below 1, each
        /// exactly representable in a float.
        /// </summary>
        static float Rand01(int seed, int x, int y, int z) =>
            (Hash(seed, x, y, z) & 0xFFFFFFu) / 16777216f;

        // Smooth value noise in [0, 1).
        static float Noise(int seed, float x, float y, float z)
        {
            // Trilinear blend of hashed lattice values; the fade f * f * (3 - 2f) maps 0.25 to
            // 0.15625 and 0.5 to 0.5, so the result is smooth across lattice cells and stays
            // within [0, 1).
            int ix = Mathf.FloorToInt(x), iy = Mathf.FloorToInt(y), iz = Mathf.FloorToInt(z);
            float L(int dx, int dy, int dz) => Rand01(seed, ix + dx, iy + dy, iz + dz);
            float fx = x - ix, fy = y - iy, fz = z - iz;
            fx = fx * fx * (3f - 2f * fx);
            fy = fy * fy * (3f - 2f * fy);
            fz = fz * fz * (3f - 2f * fz);
            float near = Mathf.Lerp(Mathf.Lerp(L(0, 0, 0), L(1, 0, 0), fx), Mathf.Lerp(L(0, 1, 0), L(1, 1, 0), fx), fy);
            float far = Mathf.Lerp(Mathf.Lerp(L(0, 0, 1), L(1, 0, 1), fx), Mathf.Lerp(L(0, 1, 1), L(1, 1, 1), fx), fy);
            return Mathf.Lerp(near, far, fz);
        }

        /// <summary>
        /// Float division and flooring keep negative cells in negative chunks: x = -1 gives -0.0625
        /// and chunk -1, where integer division would give 0.
        /// </summary>
        static Vector3Int ChunkOf(Vector3Int c) =>
            new Vector3Int(Mathf.FloorToInt(c.x / 16f), Mathf.FloorToInt(c.y / 16f), Mathf.FloorToInt(c.z / 16f));

        void AddNatural(Vector3Int c, string id, string state)
        {
            // Overwrites any existing cell at c, and topY only ever grows here.
            cells[c] = new Cell { id = id, state = state, natural = true };
            Vector3Int chunk = ChunkOf(c);
            if (!chunkCells.TryGetValue(chunk, out HashSet<Vector3Int> cs))
                chunkCells[chunk] = cs = new HashSet<Vector3Int>();
            cs.Add(c);
            topY = Mathf.Max(topY, c.y + 1);
            Track(c, id);
        }

        // Remesh the cell's chunk and any neighbouring chunk one of its faces touches.
        void RemeshAround(Vector3Int c)
        {
            // done stops a chunk being remeshed twice; for a cell deep inside a chunk all six
            // faces map to the same chunk, while a cell at x = 15 also remeshes the next chunk
            // along x.
            var done = new HashSet<Vector3Int> { ChunkOf(c) };
            Remesh(ChunkOf(c));
            foreach (Vector3Int f in Faces)
            {
                Vector3Int chunk = ChunkOf(c + f);
                if (done.Add(chunk)) Remesh(chunk);
            }
        }

        // A block state's quads, converted once for rock meshing and cached.
        static RockQuads QuadsOf(MCState st)
        {
            // Results are cached in rockQuads by state; quads with fewer than 12 vertex floats,
            // four corners of three coordinates, are skipped.
            if (rockQuads.TryGetValue(st, out RockQuads rq)) return rq;
            var quads = new List<MCQuad>();
            foreach (MCQuad q in st.quads)
                if (q.v != null && q.v.Length >= 12) quads.Add(q);
            int count = quads.Count;
            rq = new RockQuads
            {
                v = new Vector3[count * 4], uv = new Vector2[count * 4], n = new Vector3[count],
                face = new Vector3Int[count], flat = new bool[count], tint = new bool[count],
                shade = new Color[count], flip = new bool[count],
            };
            for (int i = 0; i < count; i++)
            {
                MCQuad q = quads[i];
                // The normal's z is negated as it is taken into mesh space; face is its nearest
                // whole-axis direction.
                Vector3 normal = new Vector3(q.n[0], q.n[1], -q.n[2]);
                Vector3Int face = Vector3Int.RoundToInt(normal);
                rq.n[i] = normal;
                rq.face[i] = face;
                rq.flat[i] = face.sqrMagnitude == 1 && OnFace(q, face);
                rq.tint[i] = q.t == 1;
                // Shaded quads darken by direction: up 1, down 0.5, facing z 0.8, facing x 0.6;
                // unshaded quads stay at 1.
                float k = !q.shade ? 1f
                    : normal.y > 0.5f ? 1f
                    : normal.y < -0.5f ? 0.5f
                    : Mathf.Abs(normal.z) > 0.5f ? 0.8f : 0.6f;
                rq.shade[i] = new Color(k, k, k, 1f);
                for (int j = 0; j < 4; j++)
                {
                    rq.v[i * 4 + j] = MCData.ToUnity(q.v[j * 3], q.v[j * 3 + 1], q.v[j * 3 + 2]);
                    rq.uv[i * 4 + j] = new Vector2(q.uv[j * 2], q.uv[j * 2 + 1]);
                }
                Vector3 a = rq.v[i * 4], b = rq.v[i * 4 + 1], c = rq.v[i * 4 + 2];
                // flip is set when the winding of the first three corners gives a normal pointing
                // away from or across the stored normal; a degenerate quad gives 0 and is flagged
                // too.
                rq.flip[i] = Vector3.Dot(Vector3.Cross(b - a, c - a), normal) <= 0f;
            }
            rockQuads[st] = rq;
            return rq;
        }
    }
}
