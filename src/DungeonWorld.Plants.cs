using System;
using System.Collections.Generic;
using UnityEngine;

namespace HerobrineNotRemoved;

public partial class DungeonWorld : MonoBehaviour
{
    static Aabb[] PlantOutline(string id, string state)
    {
        if (id == "moss_carpet" || id == "pale_moss_carpet")
            return new[] { Pix(0f, 0f, 0f, 16f, 1f, 16f) };
        if (id == "short_grass" || id == "fern")
            return new[] { Pix(2f, 0f, 2f, 14f, 13f, 14f) };
        if (IsDouble(id))
            return new[] { Pix(2f, 0f, 2f, 14f, 16f, 14f) };
        if (id == "bush" || id == "firefly_bush")
            return new[] { Pix(0f, 0f, 0f, 16f, 13f, 16f) };
        if (IsBed(id))
            return new[] { Pix(0f, 0f, 0f, 16f, 3f, 16f) };
        if (id == "lily_pad")
            return new[] { Pix(1f, 0f, 1f, 15f, 1.5f, 15f) };
        if (id == "snow")
            return new[] { Pix(0f, 0f, 0f, 16f, 2f, 16f) };
        // A tip leaves the bottom two pixels open.
        if (id == "pale_hanging_moss")
            return new[] { Prop(state, "tip") == "true" ? Pix(1f, 2f, 1f, 15f, 16f, 15f) : Pix(1f, 0f, 1f, 15f, 16f, 15f) };
        // Every other ground plant and flower is the same outline.
        if (GroundPlants.Contains(id))
            return new[] { Pix(5f, 0f, 5f, 11f, 10f, 11f) };
        if (id == Propagule)
        {
            int s;
            // Not hanging, or an unreadable age, counts as age 4, the full-height stem; a hanging
            // age 0..4 picks a bottom of 13, 10, 7, 3 or 0 pixels, so age 2 spans 7 to 16.
            s = Prop(state, "hanging") == "true" && int.TryParse(Prop(state, "age"), out s) ? Mathf.Clamp(s, 0, 4) : 4;
            return new[] { Pix(7f, new[] { 13, 10, 7, 3, 0 }[s], 7f, 9f, 16f, 9f) };
        }
        if (id == "vine")
        {
            var box = new List<Aabb>();
            if (Prop(state, "up") == "true")    box.Add(Pix(0f, 15f, 0f, 16f, 16f, 16f));
            if (Prop(state, "north") == "true") box.Add(Pix(0f, 0f, 0f, 16f, 16f, 1f));
            if (Prop(state, "south") == "true") box.Add(Pix(0f, 0f, 15f, 16f, 16f, 16f));
            if (Prop(state, "west") == "true")  box.Add(Pix(0f, 0f, 0f, 1f, 16f, 16f));
            if (Prop(state, "east") == "true")  box.Add(Pix(15f, 0f, 0f, 16f, 16f, 16f));
            // No face set: the north face stands in.
            return box.Count > 0 ? box.ToArray() : new[] { Pix(0f, 0f, 0f, 16f, 16f, 1f) };
        }
        // Every other plant gets the short cross box.
        return new[] { Pix(2f, 0f, 2f, 14f, 12f, 14f) };
    }

    static Aabb[] PlantCollision(string id)
    {
        if (id == "moss_carpet" || id == "pale_moss_carpet")
            return new[] { Pix(0f, 0f, 0f, 16f, 1f, 16f) };
        if (id == "lily_pad")
            return new[] { Pix(1f, 0f, 1f, 15f, 1.5f, 15f) };
        return NoBox;
    }

    /// <summary>
    /// Any non-plant cell blocks; a plant blocks only when CollisionOf gives it a box.
    /// </summary>
    bool Blocking(Vector3Int c)
        => cells.TryGetValue(c, out var cell) && (!IsPlant(cell.id) || CollisionOf(cell).Length > 0);

    static bool Occludes(Cell cl) => !Shaped(cl.id) && cl.id != "mangrove_roots";

    static IEnumerable<Item> Drops(string id, string state)
    {
        if (IsLeaves(id))
        {
            string log = WoodOf(id);
            // Mangrove leaves never drop a sapling; jungle leaves drop one 2.5% of the time and
            // others 5%.
            if (log != "mangrove" && log != null && UnityEngine.Random.value < (log == "jungle" ? 0.025f : 0.05f))
                yield return MCItems.Create(log + "_sapling", 1);
            if (UnityEngine.Random.value < 0.02f)
                yield return MCItems.Create("stick", UnityEngine.Random.Range(1, 3));
            yield break;
        }
        // && binds first: an unripe hanging propagule, or any shears-only plant, drops nothing.
        if (id == Propagule && Prop(state, "hanging") == "true" && Prop(state, "age") != "4" || ShearsOnly(id))
        {
            yield break;
        }
        if (IsBed(id))
        {
            yield return MCItems.Create(id,
                int.TryParse(Prop(state, "flower_amount"), out int f) ? Mathf.Clamp(f, 1, 4) : 1);
            yield break;
        }
        var d = DropOf(id, state);
        if (d != null)
        {
            yield return d;
        }
    }

    /// <summary>Leaves' distance for the shared crown BFS: 0 on a log, the leaf's own distance on leaves, -1 anywhere else.</summary>
    int DistanceAt(Vector3Int c)
    {
        if (!cells.TryGetValue(c, out var cl)) return -1;
        if (IsLog(cl.id)) return 0;
        if (!IsLeaves(cl.id)) return -1;
        // An unreadable distance counts as 7, the decaying value.
        return int.TryParse(Prop(cl.state, "distance"), out int d) ? d : DecayDistance;
    }

    /// <summary>
    /// What this leaf's distance should be: the nearest wood any of its faces carries, plus one.
    /// -1 counts as past the last distance, so nothing wood grants 7 and a log grants 1.
    /// </summary>
    int DistanceFor(Vector3Int c)
    {
        int best = DecayDistance;
        foreach (var o in Faces)
        {
            int d = DistanceAt(c + o);
            // A log neighbour gives 1, a leaf at 3 gives 4, and no wood gives 8, held to 7 by
            // best.
            best = Math.Min(best, (d < 0 ? DecayDistance : d) + 1);
            // Nothing beats 1, so the remaining faces are not read.
            if (best == 1) break;
        }
        return best;
    }

    /// <summary>
    /// Queues the leaves beside a changed cell for a distance recount; beside a log, a leaf already
    /// at distance 1 needs none.
    /// </summary>
    void WakeLeaves(Vector3Int c)
    {
        int mine = DistanceAt(c);
        int through = (mine < 0 ? DecayDistance : mine) + 1;
        foreach (var o in Faces)
        {
            var n = c + o;
            if (!cells.TryGetValue(n, out var cl) || !IsLeaves(cl.id)) continue;
            // A log makes through 1; a neighbour already at 1 cannot change, so it is not queued.
            if (through == 1 && DistanceAt(n) == through) continue;
            leafDue.Add(n);
        }
    }

    void RunLeafTicks()
    {
        if (leafDue.Count == 0) return;
        // Snapshot first: WakeLeaves adds to leafDue during the loop, and those neighbours wait
        // for the next call, one ring per call.
        leafNow.Clear();
        leafNow.AddRange(leafDue);
        leafDue.Clear();
        foreach (var c in leafNow)
        {
            if (!cells.TryGetValue(c, out var cl) || !IsLeaves(cl.id)) continue;
            int d = DistanceFor(c);
            // Unchanged leaves wake nobody, so the recount stops spreading once distances are
            // stable.
            if (d == DistanceAt(c)) continue;
            cl.state = TreeGen.WithDistance(cl.state, d);
            WakeLeaves(c);
        }
    }

    /// <summary>
    /// One breadth-first sweep, for the loaded ground only: from every log, each connected leaf gets the
    /// shortest count of steps to a log through other leaves, anything not reachable gets 7.
    /// </summary>
    void SettleLeaves()
    {
        var dist = new Dictionary<Vector3Int, int>();
        var q = new Queue<Vector3Int>();
        foreach (var kv in cells)
        {
            // All logs are seeded before the sweep, so each leaf gets its distance to the nearest
            // log.
            if (IsLog(kv.Value.id)) { dist[kv.Key] = 0; q.Enqueue(kv.Key); }
        }
        while (q.Count > 0)
        {
            var c = q.Dequeue();
            int next = dist[c] + 1;
            // Distance 7 is never stored; those leaves take 7 from the fallback below.
            if (next >= DecayDistance) continue;
            foreach (var o in Faces)
            {
                var n = c + o;
                if (dist.ContainsKey(n) || !cells.TryGetValue(n, out var cl) || !IsLeaves(cl.id)) continue;
                dist[n] = next;
                q.Enqueue(n);
            }
        }
        foreach (var kv in cells)
        {
            if (!IsLeaves(kv.Value.id)) continue;
            kv.Value.state = TreeGen.WithDistance(kv.Value.state, dist.TryGetValue(kv.Key, out int d) ? d : DecayDistance);
        }
    }

    void Track(Vector3Int c, string id)
    {
        if (IsLeaves(id) || IsSapling(id))
        {
            growing.Add(c);
        }
        NoteHeart(c, id);
    }

    void GrowTicks()
    {
        if (growing.Count == 0) return;
        growNow.Clear();
        // Picks a sparse subset of growing with chance 3/4096 per entry by skipping ahead with
        // Misses, instead of rolling once per entry.
        int skip = Misses(growRng, 3.0 / 4096.0);
        while (skip < growing.Count)
        {
            growNow.Add(growing[skip]);
            skip += 1 + Misses(growRng, 3.0 / 4096.0);
        }
        foreach (var c in growNow)
        {
            if (!cells.TryGetValue(c, out var cl) || !IsLeaves(cl.id) && !IsSapling(cl.id))
            {
                growing.Remove(c);
                continue;
            }
            if (IsLeaves(cl.id))
            {
                // Persistent leaves never decay; others decay at distance 7.
                if (Prop(cl.state, "persistent") != "true" && DistanceAt(c) >= DecayDistance) Decay(c, cl);
                continue;
            }
            if (cl.id == Propagule && Prop(cl.state, "hanging") == "true") { Ripen(c, cl); continue; }
            // A hanging propagule ripens on every pick, while a sapling advances on one pick in
            // seven.
            if (growRng.Next(7) == 0) Advance(c, cl);
        }
    }

    void Decay(Vector3Int c, Cell cl)
    {
        // Read before the cell is removed, for the remesh below.
        bool was = cl.natural;
        foreach (var item in Drops(cl.id, cl.state)) Pop(item, c);
        Unraise(c);
        if (was) RemeshAround(c);
        Changed(c);
        UpdateAround(c);
    }

    void Ripen(Vector3Int c, Cell cl)
    {
        if (!int.TryParse(Prop(cl.state, "age"), out int a) || a >= 4) return;
        SetState(c, With(cl.state, "age", (a + 1).ToString()));
        Record(c);
    }

    void Advance(Vector3Int c, Cell cl)
    {
        // Stage 0 only moves to stage 1; a stage-1 sapling grows its tree on the next advance.
        if (Prop(cl.state, "stage") != "1")
        {
            SetState(c, With(cl.state, "stage", "1"));
            Record(c);
            SaveChanges();
            return;
        }
        GrowTree(c, cl);
    }

    string TreeOf(string sapling) => sapling switch
    {
        "oak_sapling"     => growRng.NextDouble() < 0.1 ? "fancy_oak" : "oak",
        "birch_sapling"   => "birch",
        "spruce_sapling"  => "spruce",
        "jungle_sapling"  => "jungle_tree_no_vine",
        "acacia_sapling"  => "acacia",
        "cherry_sapling"  => "cherry",
        Propagule => growRng.NextDouble() < 0.85 ? "tall_mangrove" : "mangrove",
        _ => null,
    };

    /// <summary>
    /// Grows the sapling into its tree; a pale oak sapling needs a two-by-two square of pale oak
    /// saplings. The tree generator works with the Z axis negated.
    /// </summary>
    /// <param name="c">The saplings' cell, in Unity.</param>
    bool GrowTree(Vector3Int c, Cell cl)
    {
        bool island = OnIsland(c);
        if (cl.id == "pale_oak_sapling")
        {
            // The sapling can be any corner of the square: try each.
            for (int dx = 0; dx >= -1; dx--)
            for (int dz = 0; dz >= -1; dz--)
            {
                // Corners are in MC space, where z is negated; dx and dz of 0 or -1 cover the four
                // squares that contain the sapling.
                var first = new Vector3Int(c.x + dx, c.y, -c.z + dz);
                var which = new[]
                {
                    first,
                    first + new Vector3Int(1, 0, 0),
                    first + new Vector3Int(0, 0, 1),
                    first + new Vector3Int(1, 0, 1),
                };
                if (!Array.TrueForAll(which, p => IdAt(Stage(p), cl.id))) continue;
                var set = new HashSet<Vector3Int>();
                foreach (var p in which) set.Add(Stage(p));
                // The first complete square decides, even when its tree does not fit.
                return PlantTree("pale_oak", first, island, set);
            }
            return false;
        }
        string feature = TreeOf(cl.id);
        if (feature == null) return false;
        return PlantTree(feature,
            new Vector3Int(c.x, c.y, -c.z), island,
            new HashSet<Vector3Int> { c });
    }

    /// <summary>This game's cell, in MC's coordinates: the flip is its own inverse.</summary>
    static Vector3Int Stage(Vector3Int mc) => new Vector3Int(mc.x, mc.y, -mc.z);

    /// <summary>
    /// Plants one tree from the generator's answer: the saplings are cleared, every placed block inside
    /// the height range is raised, and the world is saved. False when the tree does not fit.
    /// </summary>
    bool PlantTree(string feature, Vector3Int mcOrigin, bool island, HashSet<Vector3Int> saplings)
    {
        // The generator asks in MC coordinates, and TreeLook takes this game's cells, hence Stage.
        var gen = new TreeGen(feature, p => TreeLook(Stage(p), island, saplings),
            MinY, MaxY, growRng);
        // When the tree does not fit, nothing changes and the sapling stays.
        if (!gen.Grow(mcOrigin)) return false;
        // The saplings are cleared first.
        foreach (var c in saplings)
        {
            Unraise(c);
            Record(c);
        }
        var changes = new List<Vector3Int>(saplings);
        var remesh = new HashSet<Vector3Int>();
        foreach (var c in gen.order)
        {
            var t = Stage(c);
            // Blocks outside the height range are dropped.
            if (t.y < MinY || t.y > MaxY) continue;
            var (id, state) = gen.placed[c];
            if (cells.TryGetValue(t, out var there))
            {
                // The same leaves already standing there only take the new state.
                if (there.id == id && IsLeaves(id)) { there.state = state; continue; }
                if (there.natural) remesh.Add(ChunkOf(t));
                // The old block is removed before the new one is raised in its cell.
                Unraise(t);
            }
            // The block displaces any fluid in its cell.
            if (fluids.Remove(t)) fluidDirty = true;
            Raise(t, id, state);
            Record(t);
            changes.Add(t);
        }
        // Each touched natural chunk is remeshed once.
        foreach (var ch in remesh) Remesh(ch);
        // Wakes and updates come after every block is placed, so neighbour checks see the whole
        // tree.
        foreach (var t in changes)
        {
            Wake(t);
            UpdateAround(t);
        }
        SaveChanges();
        return true;
    }

    /// <summary>
    /// What the tree generator sees at a cell: the saplings' own cells and empty space are free,
    /// reserved cells, the other world, hard blocks, bedrock, fires and lava are walls, water is water,
    /// and any other block is reported as it stands.
    /// </summary>
    (string id, string state) TreeLook(Vector3Int c, bool island,
        HashSet<Vector3Int> saplings)
    {
        // Out-of-range cells read as free, so the generator may plan past the limits; PlantTree
        // drops those blocks.
        if (c.y < MinY || c.y > MaxY || saplings.Contains(c)) return (null, null);
        // Trees never cross into the other world.
        if (Reserved(c) || OnIsland(c) != island) return ("~wall", null);
        if (cells.TryGetValue(c, out var cl))
        {
            return !IsBedrock(cl.id) && !cl.hard ? (cl.id, cl.state) : ("~wall", null);
        }
        if (fires.ContainsKey(c)) return ("~wall", null);
        // Fluid kind 2 is a wall; any other fluid reads as WaterLine.
        if (fluids.TryGetValue(c, out var f)) return (f.kind == LavaKind ? "~wall" : WaterLine, null);
        return (null, null);
    }

    /// <summary>
    /// Bone meal on what takes it here: ripens a hanging propagule, advances a sapling a stage toward
    /// its tree, grows grass and flowers on a grass block, doubles short grass and ferns, copies a tall
    /// flower, adds a flower to a bed, and hangs a propagule under mangrove leaves. Spends one from the
    /// held stack.
    /// </summary>
    bool UseBoneMeal(Vector3Int c, Cell cl, Item it, int slot)
    {
        if (!UnitHead.IsBone(it)) return false;
        bool pale = cl.id == Propagule && Prop(cl.state, "hanging") == "true";
        // Only a propagule that can still ripen takes the meal.
        bool spends;
        if (pale) spends = Prop(cl.state, "age") != "4";
        else if (IsSapling(cl.id))
            // The tree's minimum height has to fit under the top.
            spends = c.y + TreeGen.MinimumHeight(cl.id == "pale_oak_sapling"
                    ? "pale_oak" : SaplingTree(cl.id)) <= MaxY;
        else if (cl.id == "mangrove_leaves")
            spends = c.y - 1 >= MinY && !Reserved(c + Vector3Int.down)
                && !cells.ContainsKey(c + Vector3Int.down) && !fluids.ContainsKey(c + Vector3Int.down);
        else if (cl.id == "grass_block")
            // Only with a free cell above.
            spends = !cells.ContainsKey(c + Vector3Int.up);
        else if (cl.id == "short_grass" || cl.id == "fern")
            // The upper half needs a free cell above, under the top.
            spends = c.y + 1 <= MaxY && !cells.ContainsKey(c + Vector3Int.up)
                && !Reserved(c + Vector3Int.up);
        else if (IsTallFlower(cl.id) || IsBed(cl.id)) spends = true;
        else return false;
        if (!spends) return false;
        clickTaken = true;
        attackTime = 0f;
        int held = MCItems.Count(it);
        // The last item of a stack is taken out of the slot and discarded.
        if (held > 1) MCItems.SetCount(it, held - 1);
        else { MinerInv.Slots[slot].Remove(it); MinerInv.Discard(it); }
        MinerInv.Sync();
        // The clip list is built once and then reused.
        boneClips ??= new List<AudioClip>(UnitHead.BoneClips);
        PlayAt(boneClips, c + Vector3.one * 0.5f, 1f, 1f);
        if (pale)
        {
            Ripen(c, cl);
        }
        else if (cl.id == "grass_block")
        {
            GrassBonemeal(c);
            Sparkle(c + Vector3Int.up);
            SaveChanges();
            return true;
        }
        else if (cl.id == "short_grass" || cl.id == "fern")
        {
            string tall = cl.id == "fern" ? "large_fern" : "tall_grass";
            ReplaceCell(c, tall, "half=lower");
            // The upper half displaces any fluid in its cell.
            if (fluids.Remove(c + Vector3Int.up)) fluidDirty = true;
            Raise(c + Vector3Int.up, tall, "half=upper");
            Record(c + Vector3Int.up);
            UpdateAround(c);
            SaveChanges();
        }
        else if (IsTallFlower(cl.id))
        {
            // A tall flower drops a copy of itself.
            Pop(MCItems.Create(cl.id, 1), c);
        }
        else if (IsBed(cl.id))
        {
            // One more flower, up to four; a full bed drops one.
            int n = int.TryParse(Prop(cl.state, "flower_amount"), out int a) ? a : 1;
            if (n < 4)
            {
                SetState(c, With(cl.state, "flower_amount", (n + 1).ToString()));
                Record(c);
                SaveChanges();
            }
            else
            {
                Pop(MCItems.Create(cl.id, 1), c);
            }
        }
        else if (cl.id == "mangrove_leaves")
        {
            // A new hanging propagule under the leaves.
            var at = c + Vector3Int.down;
            Raise(at, Propagule, "age=0,hanging=true,stage=0");
            Changed(at);
            Sparkle(at);
            return true;
        }
        // A sapling advances 45% of the time.
        else if (growRng.NextDouble() < 0.45) Advance(c, cl);
        Sparkle(c);
        return true;
    }

    /// <summary>
    /// Replaces one cell with a new block, remeshing around it when the old one was natural.
    /// </summary>
    void ReplaceCell(Vector3Int c, string id, string state)
    {
        // Read before Unraise; afterwards the lookup would find no cell.
        bool was = cells.TryGetValue(c, out var before) && before.natural;
        Unraise(c);
        if (was) RemeshAround(c);
        Raise(c, id, state);
        Record(c);
    }

    /// <summary>
    /// Bone meal on a grass block: a hundred and twenty-eight tries of a random walk from the block
    /// above, one step longer every sixteen tries, each planting short grass — or, one time in eight,
    /// a flower of the biome — on a free cell over grass.
    /// </summary>
    void GrassBonemeal(Vector3Int c)
    {
        bool island = OnIsland(c);
        int slot = PaletteAt(c);
        // Palette 0, which the island always gives, and out-of-range slots count as plains.
        var biome = slot > 0 && slot < MCData.Biomes.Length ? MCData.Biomes[slot].name : "plains";
        for (int i = 0; i < 128; i++)
        {
            var p = c + Vector3Int.up;
            bool settled = true;
            // Tries 0 to 15 take no step; each further sixteen add one, up to seven steps for
            // tries 112 to 127.
            for (int j = 0; j < i / 16 && settled; j++)
            {
                // The vertical step is 1 or -1 each with chance 1/9, since the product is divided
                // with truncation: -1*1/2 is 0 and -1*2/2 is -1.
                p += new Vector3Int(growRng.Next(3) - 1, (growRng.Next(3) - 1) * growRng.Next(3) / 2,
                    growRng.Next(3) - 1);
                // A walk that leaves the grass top or meets a full cell gives up this try.
                if (!IdAt(p + Vector3Int.down, "grass_block") || FullAt(p)) settled = false;
            }
            if (!settled || cells.ContainsKey(p) || fluids.ContainsKey(p) || fires.ContainsKey(p)
                || Reserved(p) || OnIsland(p) != island || p.y > MaxY) continue;
            if (!IdAt(p + Vector3Int.down, "grass_block")) continue;
            // Seven tries in eight plant short grass; a biome without flowers also falls back to
            // short grass.
            string id = growRng.Next(8) != 0
                ? "short_grass"
                : FlowerOf(biome, growRng) ?? "short_grass";
            // A bed gets a random facing and one to four flowers.
            Raise(p, id, IsBed(id) ? $"facing={Sides[growRng.Next(4)]},flower_amount={1 + growRng.Next(4)}" : StateOf(id));
            Record(p);
        }
    }

    /// <summary>The flowers a biome's grass-block bone meal can plant, picked evenly. Null where none grows.</summary>
    static string FlowerOf(string biome, System.Random rng)
    {
        string[] pool = biome switch
        {
            "flower_forest" => SmallFlowers,
            "forest" => new[] { "dandelion", "poppy", "lily_of_the_valley" },
            "birch_forest" or "old_growth_birch_forest" => new[] { "wildflowers", "wildflowers", "dandelion", "poppy" },
            "swamp" => new[] { "blue_orchid" },
            "cherry_grove" => new[] { "pink_petals" },
            "pale_garden" => new[] { "closed_eyeblossom", "open_eyeblossom" },
            "mangrove_swamp" => null,
            "plains" => new[] { "dandelion", "poppy", "azure_bluet", "oxeye_daisy", "cornflower",
                "red_tulip", "orange_tulip", "white_tulip", "pink_tulip" },
            _ => new[] { "dandelion", "poppy" },
        };
        return pool != null ? pool[rng.Next(pool.Length)] : null;
    }

    static string SaplingTree(string sapling) => sapling switch
    {
        "oak_sapling"    => "oak",
        "birch_sapling"  => "birch",
        "spruce_sapling" => "spruce",
        "jungle_sapling" => "jungle_tree_no_vine",
        "acacia_sapling" => "acacia",
        "cherry_sapling" => "cherry",
        Propagule => "mangrove",
        _ => null,
    };

    void Sparkle(Vector3Int c)
    {
        var tex = UnitHead.GlintTex;
        if (tex == null) return;
        for (int i = 0; i < 15; i++)
        {
            var pos = new Vector3(c.x + UnityEngine.Random.value, c.y + UnityEngine.Random.value,
                c.z + UnityEngine.Random.value);
            var vel = UnityEngine.Random.insideUnitSphere * 0.02f + Vector3.up * 0.02f;
            Fling(tex, pos, vel, 0.05f * UnityEngine.Random.Range(0.4f, 1f), 1f,
                UnityEngine.Random.Range(10, 40));
        }
    }

    /// <summary>
    /// Catches up growth for the time spent away from each world: each loaded sapling advances a
    /// Poisson-drawn, capped number of stages, and a hanging propagule ripens up to four times.
    /// A negative time left means the world is skipped.
    /// </summary>
    void CatchUpGrowth(double islandLeft, double mineLeft)
    {
        var mine = new List<Vector3Int>();
        foreach (var c in growing)
        {
            if (cells.TryGetValue(c, out var cw) && IsSapling(cw.id)) mine.Add(c);
        }
        int trees = 0;
        foreach (var c in mine)
        {
            double left = OnIsland(c) ? islandLeft : mineLeft;
            // A negative time left skips the world, and so does a time left not below clockIn.
            if (left < 0 || clockIn <= left) continue;
            // Expected random picks while away: the span times 20 times the 3/4096 pick chance of
            // GrowTicks, so a span of 4096 gives 60.
            double it = (clockIn - left) * 20.0 * 3.0 / 4096.0;
            // Re-read each time, since an earlier tree in this loop may already have covered or
            // cleared this sapling.
            if (!cells.TryGetValue(c, out var sapling) || !IsSapling(sapling.id)) continue;
            if (sapling.id == Propagule && Prop(sapling.state, "hanging") == "true")
            {
                int ripens = Math.Min(Poisson(it), 4);
                // Stops when the cell is no longer a propagule; Ripen does nothing past age 4.
                for (int n = ripens; n > 0 && cells.TryGetValue(c, out sapling) && sapling.id == Propagule; n--) Ripen(c, sapling);
                continue;
            }
            // The divide by 7 matches GrowTicks' one-in-seven advance roll, so 60 picks give about
            // 8.6 stages, capped at 12; two stages are enough to reach a tree.
            int stages = Math.Min(Poisson(it / 7.0), 12);
            for (int n = stages; n > 0; n--)
            {
                if (!cells.TryGetValue(c, out sapling) || !IsSapling(sapling.id)) break;
                Advance(c, sapling);
                // The cell stops being a sapling only when GrowTree planted; a failed grow leaves
                // it at stage 1 and the next stage retries.
                if (!cells.TryGetValue(c, out sapling) || !IsSapling(sapling.id)) { trees++; break; }
            }
        }
        if (trees > 0) Plugin.Log.LogInfo($"[woods] {trees} tree(s) grew while away");
    }

    /// <summary>Poisson draw from the growth stream: exact up to 30 expected, a normal approximation above.</summary>
    int Poisson(double lambda)
    {
        if (lambda <= 0) return 0;
        // Above 30 expected, a rounded normal draw, clamped at 0.
        if (lambda > 30) return Math.Max(0, (int)Math.Round(lambda + Math.Sqrt(lambda) * GrowGauss()));
        double limit = Math.Exp(-lambda), p = 1;
        int k = 0;
        // Multiplies uniforms until the product falls under e^-lambda; for lambda 0.5 the limit is
        // about 0.607.
        do { k++; p *= growRng.NextDouble(); } while (p > limit);
        return k - 1;
    }

    double GrowGauss()
    {
        // 1 - NextDouble is never 0, so the Log stays finite.
        double a = 1 - growRng.NextDouble(), b = growRng.NextDouble();
        return Math.Sqrt(-2 * Math.Log(a)) * Math.Sin(2 * Math.PI * b);
    }

    /// <summary>The palette native to where a cell is standing.</summary>
    int PaletteAt(Vector3Int c) => OnIsland(c) ? 0 : minePalette;
}
