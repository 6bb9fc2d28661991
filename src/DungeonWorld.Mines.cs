/*
 * Keeps every mine the player has visited, so a revisit finds it as it was left. A mine is rebuilt
 * from its seed and theme by the generator, and then its kept cell edits, furnaces, chests, signs,
 * mobs and fires are laid back over it. All mines share one MineSave dictionary, keyed by mine key
 * and written as JSON into a single game flag, so saving one mine rewrites the whole dictionary.
 * Cell edits are stored as text lines in mineChanges. Dirty flags and a deadline (saveDue,
 * negative when none is set) decide when the island or the mine is written. Generation draws from
 * one System.Random seeded by the mine's seed, plus position hashes, so a seed always rebuilds the
 * same ground, and the kept edits depend on that.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

namespace HerobrineNotRemoved
{
    public partial class DungeonWorld : MonoBehaviour
    {
        // ── The mines that came before ──
        // Each mine keeps its seed and what was changed in it, so a revisit finds it as it was left.

        static MineSave ReadMines()
        {
            // Any failure while reading the flag is swallowed. A missing flag, a flag without data
            // and a throwing call all leave raw empty and end in a fresh MineSave.
            string raw = "";
            try { raw = CL_GameManager.GetGameFlag(MineFlag)?.data ?? ""; } catch { }
            MineSave s = null;
            // Unreadable JSON is logged and dropped. The empty save built below is what the next
            // SaveMine writes back under the same flag, in place of every mine that was in it.
            if (!string.IsNullOrEmpty(raw))
                try { s = JsonConvert.DeserializeObject<MineSave>(raw); }
                catch (Exception e) { Plugin.Log.LogWarning("[dungeon] the mines' save unreadable: " + e.Message); }
            if (s == null) s = new MineSave();
            // Callers index s.mines directly, so the dictionary is made even when the JSON had no
            // mines field.
            if (s.mines == null) s.mines = new Dictionary<string, MineRecord>();
            return s;
        }

        /// <summary>
        /// Rebuilds the current mine's record from live state, then serializes the whole mineSave,
        /// every other mine's record included, into the one flag. It does nothing before LoadMine
        /// has set mine and mineSave, or after ClearMine has set mine to null.
        /// </summary>
        void SaveMine()
        {
            if (mine == null || mineSave == null) return;
            // Each list is replaced rather than appended to, so saving twice writes the same
            // record.
            mine.changes = new List<string>();
            foreach (var kv in mineChanges) mine.changes.Add(kv.Value);
            mine.furnaces = new List<string>();
            // Furnaces, chests and signs standing on the island are skipped here; they belong to
            // the island's own save.
            foreach (var f in furnaces.Values)
                if (!f.onIsland) mine.furnaces.Add(f.Save());
            mine.chests = new List<string>();
            foreach (var c in chests.Values)
                if (!c.onIsland) mine.chests.Add(c.Save());
            mine.signs = new List<string>();
            foreach (var kv in signs)
                if (!OnIsland(kv.Key)) mine.signs.Add(kv.Value.Save(kv.Key));
            // Mobs are written only once the mine has been peopled; until then the record keeps
            // whatever list it had.
            if (mine.peopled) mine.mobs = SaveMobs();
            mine.fires = FireLines(false);
            // A failed write is logged and not rethrown, so callers go on to clear their dirty
            // flags as if it had been written.
            try { CL_GameManager.SetGameFlag(MineFlag, true, JsonConvert.SerializeObject(mineSave), false, false); }
            catch (Exception e) { Plugin.Log.LogWarning("[dungeon] the mines' save: " + e.Message); }
        }

        // A block that was broken still is; one that was put there is still the same kind.
        void Changed(Vector3Int c)
        {
            // Record runs first because it is what marks the mine or the island dirty, which
            // SaveChanges then looks at; Wake runs in between.
            Record(c);
            Wake(c);
            SaveChanges();
        }

        /// <summary>
        /// Stores what the cell holds now, not the action taken on it. mineChanges is keyed by
        /// position, so breaking and then placing on one cell keeps only the last result.
        /// </summary>
        void Record(Vector3Int c)
        {
            // The cut bookkeeping is updated before the island test, so island cells get it too.
            cutDirty = true;
            CutStale(c);
            // Island cells never enter mineChanges; they only flag the island for its own save.
            if (OnIsland(c)) { islandDirty = true; return; }
            // There are three cases: a block line with id and state; a fluid line only for a
            // source, since flowing fluid settles again by itself; otherwise bare coordinates,
            // which on load clear the generated block there. Example: mined stone at (3,-2,7) with
            // no source fluid becomes "3,-2,7".
            mineChanges[c] = cells.TryGetValue(c, out var cell) ? BlockLine(c, cell.id, cell.state)
                : fluids.TryGetValue(c, out var fl) && fl.source ? FluidLine(c, fl.kind)
                : c.x + "," + c.y + "," + c.z; // air, meaning: this one is not naturally here
            mineDirty = true;
        }

        // A source the player made must come back as a source, or the first time it settled
        // would be the last.
        static string FluidLine(Vector3Int c, byte kind) =>
            c.x + "," + c.y + "," + c.z + "," + (kind == LavaKind ? LavaLine : WaterLine) + ",";

        /// <summary>
        /// Only schedules work. The island write waits for the deadline that SaveDue checks, and an
        /// existing deadline is never pushed back. mineDirty is not acted on here; the mine is
        /// written by KeepMine, SaveNow or LoadMine.
        /// </summary>
        void SaveChanges()
        {
            FlushFireSave();
            // The island is written at most every half second.
            if (islandDirty && saveDue < 0f) saveDue = Time.unscaledTime + SaveGather;
        }

        /// <summary>
        /// Marks the chosen side dirty and goes through SaveChanges. For the mine, this only flags
        /// it for the next KeepMine or SaveNow.
        /// </summary>
        void KeepSoon(bool island)
        {
            if (island) islandDirty = true; else mineDirty = true;
            SaveChanges();
        }

        /// <summary>
        /// Carries out scheduled saves. Pending fire saves are flushed first, and a deadline is set
        /// if the island is dirty without one. Once Time.unscaledTime reaches the deadline, the
        /// island is written and the deadline reset to -1. Unscaled time keeps counting while the
        /// time scale is zero.
        /// </summary>
        void SaveDue()
        {
            if (fireSaveIsland || fireSaveMine) FlushFireSave();
            if (islandDirty && saveDue < 0f) saveDue = Time.unscaledTime + SaveGather;
            if (saveDue >= 0f && Time.unscaledTime >= saveDue)
            {
                saveDue = -1f;
                if (islandDirty) SaveIsland();
                islandDirty = false;
            }
        }

        // For when a mine's doors close: there is nothing left that would write it, and the
        // next mine asks for this one's file.
        internal void KeepMine()
        {
            // A pending mine-side fire save is folded into mineDirty, so SaveMine writes it
            // together with the rest.
            if (fireSaveMine) { fireSaveMine = false; mineDirty = true; }
            if (!mineDirty) return;
            SaveMine();
            mineDirty = false;
        }

        // A save does not close a game; what it chooses to keep goes with it.
        internal void SaveNow()
        {
            // Any scheduled island write is cancelled, because both sides are written here at
            // once.
            saveDue = -1f;
            if (islandDirty) SaveIsland();
            if (mineDirty) SaveMine();
            islandDirty = mineDirty = false;
        }

        // When the hatchway goes, the mine goes back, for the next one asking.
        void ClearMine()
        {
            // What was never dug is here because of the seed, not because someone put it.
            var died = new List<Vector3Int>();
            // Every natural cell goes. Of the placed cells, every one goes except bedrock and
            // those on the island; the test reads as natural or (not bedrock and not on the
            // island).
            foreach (var kv in cells)
                if (kv.Value.natural || !IsBedrock(kv.Value.id) && !OnIsland(kv.Key)) died.Add(kv.Key);
            // Removal happens after the loop because Unraise removes from cells, which cannot
            // change while it is being enumerated.
            foreach (var p in died) Unraise(p);
            ClearFluids(false);
            // Each chunk's mesh is destroyed along with its object, since destroying the
            // GameObject alone leaves a runtime-made Mesh in memory.
            foreach (var go in chunkGos.Values)
                if (go != null)
                {
                    var f = go.GetComponent<MeshFilter>();
                    if (f != null && f.sharedMesh != null) Destroy(f.sharedMesh);
                    Destroy(go);
                }
            chunkGos.Clear(); chunkCells.Clear(); chunkDraw.Clear(); cutPieces.Clear(); ringCols.Clear();
            mineChanges.Clear();
            ClearMobs(false);
            ClearMobStuff();
            // With mine null, SaveMine returns at once, so nothing is written until LoadMine runs
            // again.
            mine = null; minePalette = 0;
            // Loose items are walked backwards so RemoveAt does not skip the next one. Items with
            // fly at 0 or above, and items lying on the island, are kept.
            for (int i = loose.Count - 1; i >= 0; i--)
            {
                var l = loose[i];
                if (l.fly >= 0 || OnIsland(Vector3Int.FloorToInt(l.p))) continue;
                if (l.t != null) Destroy(l.t.gameObject);
                // A failed discard is swallowed, so the item still leaves the list.
                try { MinerInv.Discard(l.item); } catch { }
                loose.RemoveAt(i);
            }
        }

        /// <summary>
        /// Finds or makes the record for key, rebuilds the mine from its seed, replays each kept
        /// change, restores furnaces, chests, signs and mobs, remeshes and saves. Generation reads
        /// cells for bedrock and for spots already taken, so whatever is still in cells shapes the
        /// new mine.
        /// </summary>
        void LoadMine(string key)
        {
            // The save is reread here, so the record added below sits beside every other mine
            // already in the flag.
            mineSave = ReadMines();
            if (!mineSave.mines.TryGetValue(key, out mine) || mine == null)
            {
                // FindIndex gives -1 when no theme carries the asked name, which falls through to
                // FreshTheme. Next(1, int.MaxValue) gives a seed from 1 to int.MaxValue - 1.
                int asked = System.Array.FindIndex(Themes, t => t.name == AskedTheme);
                // What the asking named, or the theme with the fewest mines.
                mine = new MineRecord { seed = new System.Random().Next(1, int.MaxValue), theme = asked >= 0 ? asked : FreshTheme(mineSave) };
                mineSave.mines[key] = mine;
            }
            // A forest mine keeps the biome it was first given.
            if (ForestHere() && string.IsNullOrEmpty(mine.biome)) mine.biome = ForestBiomeFor(mine.seed, AskedBiome);
            // Outside a forest the palette is 0. The biome is set only for forest mines, and once
            // set it is kept on every revisit.
            minePalette = ForestHere() ? MCData.BiomeIndex(mine.biome) : 0;
            // What an older file of this mod did not keep.
            mine.changes ??= new List<string>(); mine.furnaces ??= new List<string>();
            // Lists a record lacks are filled in, here and on the line above, so the loops below
            // and SaveMine never meet null.
            mine.chests ??= new List<string>(); mine.signs ??= new List<string>();
            mine.mobs ??= new List<string>(); mine.fires ??= new List<string>();
            // The stored theme index is clamped, so a record whose index no longer fits Themes
            // still generates, with the first or the last theme.
            GenerateMine(mine.seed, Themes[Mathf.Clamp(mine.theme, 0, Themes.Length - 1)]);
            // Each kept line replaces the generated cell: the block is removed, any settled fluid
            // is dropped, then a source or a block is put back unless the cell is on the island or
            // Reserved. A line with no block name, such as the bare coordinates Record writes for
            // air, raises nothing, so the cell stays empty. Lines that ParseBlock rejects are
            // skipped.
            foreach (var c in mine.changes)
                if (ParseBlock(c, out var cell, out var block, out var state))
                {
                    // The line goes into mineChanges before the island and Reserved tests, so the
                    // next SaveMine keeps it even when it cannot be applied now.
                    mineChanges[cell] = c;
                    if (cells.ContainsKey(cell)) Unraise(cell);
                    fluids.Remove(cell); // what the first visit let settle is overwritten by what was kept
                    if (!OnIsland(cell) && !Reserved(cell))
                    {
                        if (block == WaterLine || block == LavaLine) LaySource(cell, block == LavaLine);
                        else if (!string.IsNullOrEmpty(block) && Placeable(block)) Raise(cell, block, state);
                    }
                }
            // A furnace is a block, so a fresh one is made under it; what was kept about it
            // is put back after, on the form it can still be the same on.
            foreach (var fl in mine.furnaces) LoadFurnace(fl, false);
            MakeFurnaces(false);
            foreach (var l in mine.chests) LoadChest(l, false);
            foreach (var l in mine.signs) LoadSign(l, false);
            // As with furnaces, kept chests and signs are loaded before MakeChests runs.
            MakeChests(false);
            // peopled separates a first visit, which places mobs from the theme, from a revisit,
            // which restores the saved ones.
            if (mine.peopled) LoadMobs(mine.mobs);
            else { PeopleMine(Themes[Mathf.Clamp(mine.theme, 0, Themes.Length - 1)]); mine.peopled = true; }
            // Every chunk is remeshed once, after all edits, rather than after each one.
            foreach (var c in chunkCells.Keys) Remesh(c);
            SaveMine(); // what was generated is what every revisit finds
            Plugin.Log.LogInfo($"[dungeon] mine {key}: {Themes[Mathf.Clamp(mine.theme, 0, Themes.Length - 1)].name}{(mine.biome != null ? " (" + mine.biome + ")" : "")}, seed {mine.seed}, {mine.changes.Count} changes");
        }

        // Which theme this one is: one of those with the fewest mines.
        static int FreshTheme(MineSave s)
        {
            // Counts existing mines per theme, ignoring null records and indices out of range,
            // then picks uniformly among the themes tied for the lowest count. Example: counts 2,
            // 1, 1, 3 give least 1 and a choice between themes 1 and 2; an empty save ties every
            // theme. UnityEngine.Random is not tied to the seed, which is why the result is stored
            // in the record.
            var n = new int[Themes.Length];
            foreach (var m in s.mines.Values) if (m != null && m.theme >= 0 && m.theme < n.Length) n[m.theme]++;
            int least = int.MaxValue;
            foreach (var v in n) least = Mathf.Min(least, v);
            var chosen = new List<int>();
            for (int i = 0; i < n.Length; i++) if (n[i] == least) chosen.Add(i);
            return chosen[UnityEngine.Random.Range(0, chosen.Count)];
        }

        // What is about to be built in cells that are holding something: what was there goes.
        void Unraise(Vector3Int c)
        {
            // Removes a cell and everything attached to it from each table that can hold it. An
            // empty cell returns at once, so it may be called on any position.
            if (!cells.TryGetValue(c, out var old)) return;
            HeartGone(c);
            cells.Remove(c);
            islandBuilt.Remove(c);
            growing.Remove(c);
            if (old.go != null) Destroy(old.go);
            // The chunk list is touched only for natural cells.
            if (old.natural && chunkCells.TryGetValue(ChunkOf(c), out var ch)) ch.Remove(c);
            furnaces.Remove(c);
            // The chest is flagged removed before it leaves the table, so code still holding this
            // chest object can tell it is gone.
            if (chests.TryGetValue(c, out var lock_)) { lock_.removed = true; chests.Remove(c); }
            if (signs.TryGetValue(c, out var sign)) { sign.Free(); signs.Remove(c); }
        }

        // ── The mine generator ──
        void GenerateMine(int seed, Theme th)
        {
            // A forest mine takes its look from the mine's biome.
            if (th.dig == ForestDig) th = ForestTheme(th, mine?.biome);
            // All random draws below come from this one rng in a fixed order. Adding, removing or
            // reordering a draw changes every mine built from an existing seed, and the kept
            // changes replayed over it would land on different ground.
            var rng = new System.Random(seed);
            float F() => (float)rng.NextDouble();

            // A ray leaves the middle of cell (0,0) at a random angle. impact is the farthest
            // quarter step, up to 19.75, whose y=0 cell is bedrock, and stays 0 if none is.
            float ang = F() * Mathf.PI * 2f;
            var dir = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
            var origin = new Vector2(0.5f, 0.5f);
            float impact = 0f;
            for (float s = 0f; s < 20f; s += 0.25f) // how far the bedrock reaches along the way
            {
                var p = origin + dir * s;
                if (cells.TryGetValue(new Vector3Int(Mathf.FloorToInt(p.x), 0, Mathf.FloorToInt(p.y)), out var c)
                    && IsBedrock(c.id)) impact = s;
            }
            float rim = 5.5f + F() * 2f;      // the crater's radius
            float rock = 3f + F() * 2f;       // how far past the bedrock the stone begins
            // Example: impact 6, rock 4 and rim 6 put the stone's start at 10 and the crater's
            // middle at 16 along the ray, so the crater's near edge lies exactly where the stone
            // begins.
            var centre = origin + dir * (impact + rock + rim); // the crater's middle
            var rockStart = origin + dir * (impact + rock);    // where the stone begins

            // What was worn must meet the rest; a smooth crater next to a clipped one is a
            // mistake, not a hole.
            var worn = Worn(seed ^ 0x51ED, 14);

            // Digger draws from rng now, before the ponds, and returns a function giving how many
            // blocks each column is lowered.
            var impact_Dig = Digger(th, seed, rng, centre, rim);

            var pools = new List<(Vector2 p, float rp, float am)>();
            // One to three ponds are set between 0.55 and 0.9 of the rim from the middle. Any pond
            // within 3.5 of rockStart is dropped, so fewer may remain.
            int ponds = 1 + rng.Next(3);
            for (int i = 0; i < ponds; i++)
            {
                float a = F() * Mathf.PI * 2f;
                float rr = 0.55f + F() * 0.35f;
                var p = centre + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * rim * rr;
                if ((p - rockStart).magnitude <= 3.5f) continue; // never across the shaft
                pools.Add((p, 1f + F(), 1.5f + F() * 1.5f));
            }

            // This is the crater's bounding box with a margin of one block; columns outside the
            // worn radius are skipped below.
            int cminx = Mathf.FloorToInt(centre.x - rim - 1), cmaxx = Mathf.CeilToInt(centre.x + rim + 1);
            int cminz = Mathf.FloorToInt(centre.y - rim - 1), cmaxz = Mathf.CeilToInt(centre.y + rim + 1);
            var rocks = new List<Vector3Int>();
            for (int x = cminx; x <= cmaxx; x++)
                for (int z = cminz; z <= cmaxz; z++)
                {
                    if (islandCols.Contains(new Vector2Int(x, z))) continue; // the archipelago is here
                    var p = new Vector2(x + 0.5f, z + 0.5f);
                    var d = p - centre;
                    // The edge radius changes with the angle: worn's value at that angle, times
                    // 1.6, is taken off the rim.
                    float r = rim - 1.6f * worn(Mathf.Atan2(d.y, d.x));
                    float dist = d.magnitude;
                    if (dist > r) continue;
                    float n = dist / r;
                    // Shaft columns, within 2.5 of where the stone begins, skip the noise, the
                    // ponds and the digger, and are filled up to y=0.
                    bool shaft = (p - rockStart).magnitude < 2.5f;
                    // Elsewhere the top comes from surface noise centred on 0; a noise of 0.8
                    // gives round(0.6) = 1.
                    int top = shaft ? 0 : Mathf.RoundToInt((Noise(seed + 1, x * 0.15f, 0f, z * 0.15f) - 0.5f) * 2f);
                    if (!shaft)
                        foreach (var (pp, rp, am) in pools)
                        {
                            float pd = (p - pp).magnitude;
                            // A pond raises the top toward its height am at its middle; half way
                            // out, with am 2, it gives 1.
                            if (pd < rp) top = Mathf.Max(top, Mathf.RoundToInt(am * (1f - pd / rp)));
                        }
                    // The floor sinks toward the middle: with the noise at 0, n=0 gives y=-9 and
                    // the rim (n=1) gives y=-4.
                    int floorY = -Mathf.RoundToInt(4f + 5f * Mathf.Pow(1f - n, 1.5f)
                        + Noise(seed + 2, x * 0.2f, 0f, z * 0.2f) * 1.5f);
                    // The digger lowers the top, but never below floorY+2, so each non-shaft
                    // column keeps at least three cells. A negative digger value raises the column
                    // instead.
                    int start = shaft ? top : Mathf.Max(top - impact_Dig(x, z), floorY + 2);
                    for (int y = floorY; y <= start; y++)
                    {
                        var c = new Vector3Int(x, y, z);
                        string id = Rock(th, seed, x, y, z, top);
                        AddNatural(c, id, id == "basalt" ? "axis=y" : "");
                        // Only the cells above the floor go into rocks, the list that Ores and
                        // GravelBlobs use, so the hard floor never becomes ore.
                        if (y == floorY) cells[c].hard = true; // a floor, for miner and intruder alike
                        else rocks.Add(c);
                    }
                }

            // oldPits is read before OldDig sets it to null, so Wet still gets the pits Digger
            // made.
            var oldLog = oldPits;
            // Only dig kind 3 lays the old planking; for deeper kinds, Digger left oldPits null.
            if (th.dig == 3) OldDig(seed, rng, centre, rim);
            Ores(th, seed, rng, rocks);
            if (th.dig != 5) GravelBlobs(seed, rocks);
            Bridge(th, seed, origin, dir, impact); // a road, where this mine has one
            Wet(th, seed, rockStart, oldLog);      // water settles where the earth was left open
            if (th.dig == ForestDig) Forest(seed, mine?.biome, rockStart); // the soil it is, and what grows in it
        }

        /// <summary>
        /// Picks the block for one cell from the dig kind and three-dimensional noise, each use
        /// with its own seed offset, so a given seed and cell always give the same block.
        /// </summary>
        static string Rock(Theme th, int seed, int x, int y, int z, int top)
        {
            float n = Noise(seed + 11, x * 0.16f, y * 0.16f, z * 0.16f);
            float n2 = Noise(seed + 12, x * 0.16f, y * 0.16f, z * 0.16f);
            switch (th.dig)
            {
                case 0: return n > 0.73f ? "andesite" : n2 > 0.75f ? "diorite" : Noise(seed + 13, x * 0.16f, y * 0.16f, z * 0.16f) > 0.75f ? "granite" : "stone";
                // Kind 1: within 2 to 5 blocks of the column's top, depending on noise, the cell
                // is andesite or stone; deeper down it is tuff or deepslate.
                case 1: return top - y < 2f + Noise(seed + 21, x * 0.2f, 0f, z * 0.2f) * 3f ? (n > 0.75f ? "andesite" : "stone") : (n2 > 0.7f ? "tuff" : "deepslate");
                // Kind 2 lays level bands six blocks apart, shifted by noise. With the noise at 0,
                // y=0 gives 0 and is calcite, while y=-3 gives Repeat(-0.5, 1) = 0.5 and is not.
                case 2: return Mathf.Repeat((y + Noise(seed + 31, x * 0.1f, 0f, z * 0.1f) * 4f) / 6f, 1f) < 0.22f ? "calcite" : (n > 0.77f ? "stone" : "tuff");
                case 3: return n > 0.72f ? "andesite" : "stone";
                case ForestDig: // the ground the trees grow from, and stone under it
                    // Mud ground is 2 to 3.5 blocks thick and other ground 3 to 4.5; dirt is used
                    // when the theme names no ground.
                    return top - y < (th.ground == "mud" ? 2f : 3f) + Noise(seed + 61, x * 0.25f, 0f, z * 0.25f) * 1.5f
                        ? (th.ground ?? "dirt") : (n > 0.73f ? "andesite" : "stone");
                case 5: // blackstone and netherrack, with basalt columns
                    if (n > 0.72f) return "blackstone";
                    return Noise(seed + 51, x * 0.35f, 0f, z * 0.35f) > 0.8f ? "basalt" : "netherrack";
                default: return n > 0.6f ? "dripstone_block" : n2 > 0.8f ? "calcite" : "stone";
            }
        }

        /// <summary>
        /// Returns a per-column depth function for the dig kind. All random setup is drawn from rng
        /// here, once; the returned closure uses only noise and what it captured, so it gives the
        /// same depths in any call order.
        /// </summary>
        System.Func<int, int, int> Digger(Theme th, int seed, System.Random rng, Vector2 centre, float rim)
        {
            float F() => (float)rng.NextDouble();
            switch (th.dig)
            {
                case 0:
                    {
                        // Kind 0 makes a bowl whose middle is moved up to 0.15 rim from the
                        // crater's, with a radius of 0.6 rim; columns beyond it are not lowered.
                        var pc = centre + new Vector2(F() - 0.5f, F() - 0.5f) * rim * 0.3f;
                        float rp = rim * 0.6f;
                        var wob = Worn(seed ^ 42, 9);
                        return (a, b) =>
                        {
                            float d = (new Vector2(a, b) - pc).magnitude;
                            if (d > rp) return 0;
                            float n = d / rp;
                            // At the bowl's edge, with rp 3.6, n=1, the noise at 0.5 and wob 0,
                            // this gives 3 + 11 - 4 = 10. At its middle it gives 3 + 0 - 9 = -6,
                            // which raises the column.
                            return 3 + Mathf.RoundToInt(3f * d) - Mathf.RoundToInt(4f + 5f * Mathf.Pow(1f - n, 1.5f)
                                + (Noise(seed + 43, a * 0.085f, 0f, b * 0.085f) - 0.5f) * 3f) + Mathf.RoundToInt(wob(Mathf.Atan2(b - pc.y, a - pc.x)));
                        };
                    }
                case 1:
                case 2:
                    {
                        // Kinds 1 and 2 cut straight grooves: kind 2 makes one wide gorge near the
                        // middle, kind 1 makes one or two narrow cracks.
                        bool gorge = th.dig == 2;
                        int lnum = gorge ? 1 : 1 + rng.Next(2);
                        var lines = new List<(Vector2 p, Vector2 d, float half, float width, float depth, float along, float twist, int kind)>();
                        for (int i = 0; i < lnum; i++)
                        {
                            // A direction within a half turn covers every line, since a line and
                            // its reverse are the same.
                            float an = F() * Mathf.PI;
                            var d = new Vector2(Mathf.Cos(an), Mathf.Sin(an));
                            var p = centre + new Vector2(F() - 0.5f, F() - 0.5f) * rim * (gorge ? 0.2f : 0.6f);
                            // Each line gets a half length of 0.95 rim; a width of 3 to 4 for the
                            // gorge or 1.2 to 2 for a crack; a depth of 0.6 to 1.4; and kind 3 for
                            // the gorge, 2 or 3 for a crack.
                            lines.Add((p, d, rim * 0.95f, gorge ? 3f + F() : 1.2f + F() * 0.8f, 0.6f + F() * 0.8f, 0.3f + F() * 0.3f, F() * 6f, gorge ? 3 : 2 + rng.Next(2)));
                        }
                        return (a, b) =>
                        {
                            int d = 0;
                            var p = new Vector2(a, b);
                            foreach (var l in lines)
                            {
                                var w = p - l.p;
                                float along = Vector2.Dot(w, l.d);
                                if (Mathf.Abs(along) > l.half) continue;
                                // along is the position along the line and across the distance
                                // from it, taken as the 2D cross product with the unit direction.
                                float across = Mathf.Abs(w.x * l.d.y - w.y * l.d.x);
                                if (across >= l.width) continue;
                                // e is 1 on the line and falls to 0 at its width. Depth is at most
                                // 1.4, so no groove is more than one block deep. Example: depth
                                // 1.2 at half the width gives round(0.6) = 1 for kind 2 and
                                // round(0.3) = 0 with the squared profile; kind 3 also thins
                                // toward the rim along the line.
                                float e = 1f - across / l.width;
                                if (l.kind == 3) // a fault is deeper near the middle of the mine
                                    d = Mathf.Max(d, Mathf.RoundToInt(l.depth * e * Mathf.Min(1f, (rim - Mathf.Abs(along)) / 1.5f)));
                                else d = Mathf.Max(d, Mathf.RoundToInt(l.depth * (l.kind == 2 ? e : e * e)));
                            }
                            return d;
                        };
                    }
                case ForestDig:
                    {
                        // Hollows in the ground, more of them in a swamp.
                        int count = th.swampy ? 3 + rng.Next(2) : rng.Next(3);
                        // Hollows lie within 0.6 rim of the middle and lower the ground by
                        // round(rp - dist); a hollow of radius 2.2 is 2 deep at its centre and 1
                        // deep at distance 1.
                        var hollows = new List<(Vector2 p, float rp)>();
                        for (int i = 0; i < count; i++)
                        {
                            float an = F() * Mathf.PI * 2f;
                            float d = F() * 0.6f;
                            hollows.Add((centre + new Vector2(Mathf.Cos(an), Mathf.Sin(an)) * rim * d,
                                         1.4f + F() * (th.swampy ? 1.6f : 1f)));
                        }
                        return (a, b) =>
                        {
                            var p = new Vector2(a, b);
                            int d = 0;
                            foreach (var h in hollows)
                            {
                                float dist = (p - h.p).magnitude;
                                if (dist < h.rp) d = Mathf.Max(d, Mathf.RoundToInt(h.rp - dist));
                            }
                            return d;
                        };
                    }
                default:
                    {
                        // The other kinds make round pits. For kind 4 and up there are three to
                        // five pits of radius 1.5 to 2.7 and depth 1 to 3; otherwise two or three
                        // pits of radius 2 to 3.2 and depth 2 or 3.
                        bool deep = th.dig >= 4;
                        int pnum = deep ? 3 + rng.Next(3) : 2 + rng.Next(2);
                        var pits = new List<(Vector2 p, float r, int d)>();
                        for (int i = 0; i < pnum; i++)
                        {
                            float an = F() * Mathf.PI * 2f;
                            float d = F() * (deep ? 0.65f : 0.5f);
                            pits.Add((centre + new Vector2(Mathf.Cos(an), Mathf.Sin(an)) * rim * d,
                                      deep ? 1.5f + F() * 1.2f : 2f + F() * 1.2f,
                                      deep ? 1 + rng.Next(3) : 2 + rng.Next(2)));
                        }
                        oldPits = deep ? null : pits; // a deep mine's own holes are not the old's
                        return (a, b) =>
                        {
                            int d = 0;
                            var p = new Vector2(a, b);
                            foreach (var (pp, rr, dd) in pits)
                            {
                                float dist = (p - pp).magnitude;
                                if (dist >= rr) continue;
                                // Depth falls in a straight line from dd at the centre to 0 at rr;
                                // half way out, a pit 3 deep gives 2.
                                d = Mathf.Max(d, Mathf.RoundToInt(dd * (1f - dist / rr)));
                            }
                            return d;
                        };
                    }
            }
        }

        /// <summary>
        /// Lays a rough plank walk at y=0 across each shallow pit that Digger recorded, with log
        /// posts going down. It runs after the crater is filled and skips every cell already taken.
        /// </summary>
        void OldDig(int seed, System.Random rng, Vector2 centre, float rim)
        {
            if (oldPits == null) return;
            foreach (var (pp, rr, dd) in oldPits)
            {
                bool ns = rng.Next(2) == 0; // which way the planks run
                int ax = Mathf.FloorToInt(pp.x), az = Mathf.FloorToInt(pp.y);
                // The walk runs ext blocks either side of the pit's centre cell; a radius of 2.4
                // gives ext 4, so nine cells.
                int ext = Mathf.CeilToInt(rr) + 1;
                for (int t = -ext; t <= ext; t++)
                {
                    // When ns is true the walk runs along x, otherwise along z.
                    int x = ns ? ax + t : ax, z = ns ? az : az + t;
                    var c = new Vector3Int(x, 0, z);
                    if (cells.ContainsKey(c)) continue;
                    if (islandCols.Contains(new Vector2Int(x, z))) continue;
                    if (Rand01(seed + 61, x, 0, z) < 0.12f) continue; // a rotted patch
                    AddNatural(c, "oak_planks", "");
                    // Posts stand under the planks at offsets 1, 4, 7 and so on, on both sides of
                    // the centre. Each post goes down to the first taken cell, or eleven blocks at
                    // most.
                    if (Mathf.Abs(t) % 3 != 1) continue;
                    for (int y = -1; y > -12; y--) // a post down, where there is room
                    {
                        var p = new Vector3Int(x, y, z);
                        if (cells.ContainsKey(p)) break;
                        AddNatural(p, "oak_log", "axis=y");
                    }
                }
            }
            oldPits = null; // one throw's worth
        }

        // Ore veins: a host in the layer it actually occurs in, and rarity in the dice.
        void Ores(Theme th, int seed, System.Random rng, List<Vector3Int> rock)
        {
            // Surface cells are natural host rock with at least one open face, so a vein started
            // from one shows in the crater walls.
            var surface = new List<Vector3Int>();
            foreach (var p in rock)
                if (cells.TryGetValue(p, out var ccell) && ccell.natural && HostOf(ccell.id) != 0)
                    foreach (var f in Faces)
                        if (!cells.ContainsKey(p + f)) { surface.Add(p); break; }
            if (rock.Count == 0) return;
            bool nether = th.dig == 5;
            // There is one vein per 110 rock cells, or per 40 in the nether, and never fewer than
            // two: 2200 cells give 20 veins.
            int veins = Mathf.Max(2, rock.Count / (nether ? 40 : 110));
            float total = th.coal + th.iron + th.copper + th.gold;
            for (int v = 0; v < veins; v++)
            {
                float roll = (float)rng.NextDouble() * total;
                // The ore is picked by the theme's weights. With coal 3, iron 2, copper 1 and gold
                // 1, a roll of 4.5 lands on iron.
                string ore = roll < th.coal ? "coal" : roll < th.coal + th.iron ? "iron"
                    : roll < th.coal + th.iron + th.copper ? "copper" : "gold";
                int size = nether ? 6 + rng.Next(5) : ore == "coal" ? 4 + rng.Next(5) : ore == "iron" ? 3 + rng.Next(3) : 3 + rng.Next(4);
                // A vein starts on the surface with chance 0.4, or 0.75 in the nether; otherwise
                // it starts anywhere in rock.
                var pool = surface.Count > 0 && rng.NextDouble() < (nether ? 0.75 : 0.4) ? surface : rock;
                var vein = new List<Vector3Int> { pool[rng.Next(pool.Count)] };
                // The vein grows by random face steps from any of its cells into natural host
                // rock, with at most six tries per wanted cell, so it may end short of size.
                for (int t = 0; vein.Count < size && t < size * 6; t++)
                {
                    var step = vein[rng.Next(vein.Count)] + Faces[rng.Next(Faces.Length)];
                    if (!vein.Contains(step) && cells.TryGetValue(step, out var c2) && c2.natural && HostOf(c2.id) != 0)
                        vein.Add(step);
                }
                foreach (var q in vein)
                    if (cells.TryGetValue(q, out var c3) && c3.natural && OreIn(HostOf(c3.id), ore) is string o) c3.id = o;
            }
        }

        /// <summary>
        /// Groups rock into host kinds for OreIn; 0 means no ore can form in it.
        /// </summary>
        static int HostOf(string id) => id switch
        {
            "stone" or "andesite" or "diorite" or "granite" => 1,
            "deepslate" or "tuff" => 2,
            "netherrack" => 3,
            "blackstone" => 4,
            _ => 0
        };

        /// <summary>
        /// Pairs a host with an ore name: the overworld and deep hosts take every ore, the nether
        /// hosts only gold.
        /// </summary>
        static string OreIn(int host, string ore) => (host, ore) switch
        {
            (1, _) => ore + "_ore",
            (2, _) => "deepslate_" + ore + "_ore",
            (3, "gold") => "nether_gold_ore",
            (4, "gold") => "gilded_blackstone", // what gold looks like in this ground
            _ => null
        };

        // A road out of the lit yard into the dark: stone of the theme's own kind, laid over the
        // floor of the crater and after the rock.
        void Bridge(Theme th, int seed, Vector2 origin, Vector2 dir, float from)
        {
            // Walks out from the bedrock in quarter steps, up to 40 blocks, and stops at the first
            // natural cell at y=0; if none is found, to ends at the last step.
            float to = from;
            for (float s = from; s < from + 40f; s += 0.25f) // where it reaches open ground
            {
                var p = origin + dir * s;
                if (cells.TryGetValue(new Vector3Int(Mathf.FloorToInt(p.x), 0, Mathf.FloorToInt(p.y)), out var c) && c.natural) { to = s; break; }
                to = s;
            }
            var a = origin + dir * from;
            var b = origin + dir * to;
            int minx = Mathf.FloorToInt(Mathf.Min(a.x, b.x)) - 2, maxx = Mathf.CeilToInt(Mathf.Max(a.x, b.x)) + 2;
            int minz = Mathf.FloorToInt(Mathf.Min(a.y, b.y)) - 2, maxz = Mathf.CeilToInt(Mathf.Max(a.y, b.y)) + 2;
            for (int x = minx; x <= maxx; x++)
                for (int z = minz; z <= maxz; z++)
                {
                    // Each column is measured along and across the ray, the same way as in
                    // Digger's lines. The road is about three blocks wide and runs 0.6 past both
                    // ends.
                    var w = new Vector2(x + 0.5f, z + 0.5f) - origin;
                    float along = Vector2.Dot(w, dir);
                    float across = Mathf.Abs(w.x * dir.y - w.y * dir.x);
                    if (along < from - 0.6f || along > to + 0.6f || across > 1.55f) continue;
                    if (islandCols.Contains(new Vector2Int(x, z))) continue;  // never over the archipelago
                    if (cells.ContainsKey(new Vector3Int(x, 0, z))) continue; // never over the pond
                    bool center = across < 0.75f;
                    // Rand01 on the column keeps edge gaps, sunk pavers and block choice fixed for
                    // a given seed: 60% of pavers take the first bridge block, 25% the second and
                    // 15% the third.
                    float k = Rand01(seed + 50, x, 0, z);
                    if (!center && k < 0.25f) continue;                       // a ragged edge
                    int y = !center && k > 0.88f ? -1 : 0;                    // a missing paver
                    float m = Rand01(seed + 51, x, 0, z);
                    string id = m < 0.6f ? th.bridge[0] : m < 0.85f ? th.bridge[1] : th.bridge[2];
                    AddNatural(new Vector3Int(x, y, z), id, StateOf(id));
                    // Middle cells at every fifth whole step along the ray get a support of the
                    // third block at -1, and half of those get one more at -2; elsewhere, 12% of
                    // edge pavers get a block under them.
                    if (center && Mathf.FloorToInt(along) % 5 == 0) // supports down the middle
                    {
                        AddNatural(new Vector3Int(x, -1, z), th.bridge[2], StateOf(th.bridge[2]));
                        if (Rand01(seed + 53, x, 0, z) < 0.5f) AddNatural(new Vector3Int(x, -2, z), th.bridge[2], StateOf(th.bridge[2]));
                    }
                    else if (!center && y == 0 && Rand01(seed + 52, x, 0, z) < 0.12f) AddNatural(new Vector3Int(x, -1, z), id, StateOf(id));
                }
        }

        /// <summary>
        /// Gives a road block its first listed state, or none, so that it is placed with a valid
        /// default state.
        /// </summary>
        static string StateOf(string id) =>
            MCData.Blocks.TryGetValue(id, out var d) && d.states != null && d.states.Length > 0 ? d.states[0].key : "";

        /// <summary>
        /// Mixes seed and position into 32 bits with wrapping integer arithmetic; unchecked keeps
        /// the multiplications from throwing when overflow checking is on.
        /// </summary>
        static uint Hash(int seed, int x, int y, int z)
        {
            unchecked
            {
                int h = seed * 374761393 + x * 668265263 + y * -2048144777 + z * -1028477379;
                h = (h ^ (int)((uint)h >> 13)) * 1274126177;
                return (uint)(h ^ (int)((uint)h >> 16));
            }
        }

        /// <summary>
        /// Keeps the low 24 bits and divides by 2^24, giving a value from 0 up to just under 1 that
        /// is the same for the same seed and position.
        /// </summary>
        static float Rand01(int seed, int x, int y, int z = 0)
            => (Hash(seed, x, y, z) & 0xFFFFFF) / (float)0x1000000;
    }
}
