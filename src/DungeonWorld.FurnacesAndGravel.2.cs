using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
namespace HerobrineNotRemoved
{
    public partial class DungeonWorld : MonoBehaviour
    {
        /// <summary>Puts plants on the surface of the mined columns for the biome, and the
        /// biome's extras: lily pads, hanging moss and snow. Returns how many were placed.</summary>
        int Cover(int seed, string biome)
        {
            // A fixed mix of the seed gives this pass its own stream, so the same seed always
            // yields the same cover apart from other seeded passes.
            var rng = new System.Random(seed ^ 1668249202);
            var tops = MineTops();
            // Column order, so the map is the same whatever order it got filled in.
            var keys = new List<Vector2Int>(tops.Keys);
            keys.Sort((a, b) => a.x == b.x ? a.y.CompareTo(b.y) : a.x.CompareTo(b.x));
            bool pale = biome == "pale_garden";
            int changes = 0;
            foreach (var c in keys)
            {
                int y = GroundY(c, tops[c]);
                if (y == int.MinValue) continue;
                var block = new Vector3Int(c.x, y, c.y);
                // Pale moss where the pale garden stands.
                if (pale && cells[block].id == "grass_block"
                    && Noise(seed + 71, c.x * MouseShare, 0, c.y * MouseShare) > Outline)
                {
                    cells[block].id = "pale_moss_block";
                    cells[block].state = "";
                }
                var rest = block + Vector3Int.up;
                if (pale && cells[block].id == "pale_moss_block")
                {
                    if (rng.NextDouble() < 0.55)
                    {
                        AddNatural(rest, "pale_moss_carpet", PaleCarpet);
                        changes++;
                    }
                    // Pale moss columns never get the biome's normal cover, whether or not the
                    // carpet roll succeeds.
                    continue;
                }
                var (id, st, tall) = CoverOf(biome, rng);
                // Mud only ever carries short grass; any other rolled plant is dropped for a mud
                // column, and the roll is still used so the stream stays in step.
                if (id == null || (cells[block].id == "mud" && id != "short_grass")) continue;
                if (tall)
                {
                    // A tall plant needs both its halves inside the height range; where the upper
                    // cell is taken or above MaxY the column stays bare rather than getting a half
                    // plant.
                    if (rest.y + 1 > MaxY || cells.ContainsKey(rest + Vector3Int.up)) continue;
                    AddNatural(rest, id, "half=lower");
                    AddNatural(rest + Vector3Int.up, id, "half=upper");
                }
                else AddNatural(rest, id, st);
                changes++;
            }
            // Lily pads on the open water off the island.
            if (biome == "swamp")
            {
                var pads = new List<Vector3Int>();
                foreach (var kv in fluids)
                    if (kv.Value.kind != 2 && !OnIsland(kv.Key) && !fluids.ContainsKey(kv.Key + Vector3Int.up)
                        && !cells.ContainsKey(kv.Key + Vector3Int.up)) pads.Add(kv.Key);
                // Sorting by x, then z, then y makes the rolls land on the same water cells on
                // every run, since dictionary order is not fixed.
                pads.Sort((a, b) => a.x == b.x ? a.z == b.z ? a.y.CompareTo(b.y) : a.z.CompareTo(b.z) : a.x.CompareTo(b.x));
                foreach (var w in pads)
                    if (rng.NextDouble() < 0.3) { AddNatural(w + Vector3Int.up, "lily_pad", StateOf("lily_pad")); changes++; }
            }
            if (pale)
            {
                // Hanging moss under the pale garden's canopy, one vine a column with its tip.
                var tips = new List<Vector3Int>();
                foreach (var kv in cells)
                    if (kv.Value.natural && kv.Value.id == "pale_oak_leaves"
                        && !cells.ContainsKey(kv.Key + Vector3Int.down)
                        && !fluids.ContainsKey(kv.Key + Vector3Int.down)) tips.Add(kv.Key);
                tips.Sort((a, b) => a.x == b.x ? a.z == b.z ? a.y.CompareTo(b.y) : a.z.CompareTo(b.z) : a.x.CompareTo(b.x));
                foreach (var top in tips)
                {
                    if (rng.NextDouble() >= 0.2) continue;
                    int len = 1 + rng.Next(3);
                    int made = 0;
                    var recent = new List<Vector3Int>();
                    // The vine grows down from the leaf and stops early at the floor or at any
                    // block or fluid, so it may be shorter than the rolled 1-3 length, or empty.
                    for (var at = top + Vector3Int.down; made < len; at += Vector3Int.down, made++)
                    {
                        if (at.y < MinY || cells.ContainsKey(at) || fluids.ContainsKey(at)) break;
                        recent.Add(at);
                    }
                    for (int i = 0; i < recent.Count; i++)
                        AddNatural(recent[i], "pale_hanging_moss", "tip=" + B(i == recent.Count - 1));
                    changes += recent.Count;
                }
            }
            if (biome == "snowy_taiga")
            {
                // A snow layer on every open full top, and snowy grass under it.
                foreach (var kv in MineTops())
                {
                    var top = new Vector3Int(kv.Key.x, kv.Value, kv.Key.y);
                    var over = top + Vector3Int.up;
                    Cell t;
                    if (cells.TryGetValue(top, out t) && Full(t) && !cells.ContainsKey(over) && !fluids.ContainsKey(over)
                        && over.y <= MaxY)
                    {
                        AddNatural(over, "snow", "layers=1");
                        // The grass under the new layer is switched to its snowy state directly,
                        // dropping whatever state it had.
                        if (t.id == "grass_block") t.state = "snowy=true";
                        changes++;
                    }
                }
            }
            return changes;
        }

        /// <summary>The surface ground of a column: the first block from its top down, past
        /// leaves and plants, if it can carry vegetation and is open above.
        /// Int.MinValue if there is none.</summary>
        int GroundY(Vector2Int col, int top)
        {
            // The search reaches at most 40 blocks under the top and never below MinY; a column
            // whose ground lies deeper counts as having none.
            for (int y = top; y >= top - 40 && y >= MinY; y--)
            {
                // Air gaps, leaves and plants are passed over, so the ground under a tree's canopy
                // is found.
                if (!cells.TryGetValue(new Vector3Int(col.x, y, col.y), out var b) || IsLeaves(b.id) || IsPlant(b.id)) continue;
                // The first solid block decides: if it cannot carry vegetation or is covered, the
                // column has no ground even if soil lies further down.
                return Vegetation(b.id) && !cells.ContainsKey(new Vector3Int(col.x, y + 1, col.y))
                    && !fluids.ContainsKey(new Vector3Int(col.x, y + 1, col.y))
                    ? y : int.MinValue;
            }
            return int.MinValue;
        }

        /// <summary>The plant one roll gives a biome's ground: its id, its state and whether
        /// it is two blocks tall; nothing when the roll leaves the ground bare.</summary>
        static (string id, string state, bool tall) CoverOf(string biome, System.Random rng)
        {
            (string, string, bool) One(string id) => (id, "", false);
            double roll = rng.NextDouble();
            switch (biome)
            {
                case "flower_forest":
                    // Each case reads its thresholds cumulatively from one roll; for example in a
                    // flower forest 0.35 to 0.4 gives a tall flower, a 5% share, and at or above
                    // 0.5 the ground stays bare.
                    return roll < 0.35 ? One(Pick(rng, SmallFlowers))
                        : roll < 0.4 ? Tall(Pick(rng, new[] { "lilac", "rose_bush", "peony" }))
                        : roll < 0.5 ? One("short_grass") : default;
                case "forest":
                    return roll < 0.25 ? One("short_grass")
                        : roll < 0.29 ? One(Pick(rng, new[] { "dandelion", "poppy", "lily_of_the_valley" }))
                        : roll < 0.3 ? Tall(Pick(rng, new[] { "lilac", "rose_bush", "peony" }))
                        : roll < 0.33 ? One("bush") : default;
                case "birch_forest": case "old_growth_birch_forest":
                    return roll < 0.22 ? One("short_grass")
                        : roll < 0.34 ? Flat("wildflowers")
                        : roll < 0.37 ? One(Pick(rng, new[] { "dandelion", "poppy" })) : default;
                case "taiga":
                    return roll < 0.2 ? One("short_grass")
                        : roll < 0.42 ? One("fern")
                        : roll < 0.46 ? Tall("large_fern")
                        : roll < 0.47 ? One(Pick(rng, new[] { "dandelion", "poppy" })) : default;
                case "snowy_taiga":
                    return roll < 0.06 ? One("short_grass")
                        : roll < 0.16 ? One("fern") : default;
                case "windswept_forest":
                    return roll < 0.3 ? One("short_grass")
                        : roll < 0.36 ? One("fern")
                        : roll < 0.38 ? One(Pick(rng, new[] { "dandelion", "poppy" })) : default;
                case "sparse_jungle":
                    return roll < 0.4 ? One("short_grass")
                        : roll < 0.58 ? One("fern")
                        : roll < 0.62 ? Tall("tall_grass")
                        : roll < 0.66 ? Tall("large_fern")
                        : roll < 0.68 ? One(Pick(rng, new[] { "dandelion", "poppy" })) : default;
                case "savanna":
                    return roll < 0.45 ? One("short_grass")
                        : roll < 0.55 ? Tall("tall_grass")
                        : roll < 0.57 ? One("dandelion") : default;
                case "cherry_grove":
                    return roll < 0.32 ? Flat("pink_petals")
                        : roll < 0.45 ? One("short_grass") : default;
                case "swamp":
                    return roll < 0.2 ? One("short_grass")
                        : roll < 0.25 ? One("blue_orchid")
                        : roll < 0.26 ? One("firefly_bush") : default;
                case "mangrove_swamp":
                    return roll < 0.05 ? One("short_grass") : default;
                case "pale_garden":
                    return roll < 0.06 ? One(Pick(rng, new[] { "closed_eyeblossom", "open_eyeblossom" }))
                        : roll < 0.12 ? One("short_grass") : default;
            }
            // An unknown biome gets no cover, and default gives a null id that the caller treats
            // as bare.
            return default;
        }

        /// <summary>Grows a tree feature at a Minecraft origin and lays its blocks inside the
        /// height range; leaves of the same kind already there take the new state.</summary>
        bool GrowNatural(string feature, Vector3Int mcOrigin, System.Random rng)
        {
            var none = new HashSet<Vector3Int>();
            // The grower sees the world through Stage of each point, with an empty set, while
            // testing where the tree may go.
            var grower = new TreeGen(feature, p => TreeLook(Stage(p), false, none), MinY, MaxY, rng);
            if (!grower.Grow(mcOrigin)) return false;
            foreach (var p0 in grower.order)
            {
                var st = Stage(p0);
                // Tree parts outside the height range are skipped, so a tree near the floor or
                // ceiling is cut off rather than refused.
                if (st.y < MinY || st.y > MaxY) continue;
                var (id, state) = grower.placed[p0];
                // Matching leaves already in place only take the new state instead of being placed
                // twice.
                if (cells.TryGetValue(st, out var cur) && cur.id == id && IsLeaves(id)) { cur.state = state; continue; }
                AddNatural(st, id, state);
            }
            return true;
        }
        /// <summary>The water's tint at a cell: the water colour of its biome, and the plain
        /// tint where none is set.</summary>
        Color WaterTintAt(Vector3Int c)
        {
            int b = PaletteAt(c);
            // Biome zero, negative or out-of-range palette values fall back to the plain tint.
            if (b <= 0 || b >= MCData.Biomes.Length) return WaterTint;
            // The per-biome colours are parsed once and rebuilt only if the biome table changes
            // size; unparsable colours use the plain tint.
            if (biomeWater == null || biomeWater.Length != MCData.Biomes.Length)
            {
                biomeWater = new Color[MCData.Biomes.Length];
                for (int i = 0; i < biomeWater.Length; i++)
                    biomeWater[i] = ColorUtility.TryParseHtmlString(MCData.Biomes[i].water, out var w) ? w : WaterTint;
            }
            return biomeWater[b];
        }

        internal static bool IsFurnace(string id) => id == "furnace" || id == "blast_furnace";

        /// <summary>The crackling of a lit furnace and of a lit blast furnace, five shorts each.</summary>
        System.Collections.IEnumerator LoadFurnaceSounds()
        {
            for (int i = 1; i <= 5; i++)
            {
                yield return Clip($"fire_crackle{i}.ogg", c => crackles.Add(c));
                yield return ClipAt(MCData.SoundPath($"blastfurnace_blastfurnace{i}"),
                    c => blastCrackles.Add(c), false);
            }
        }

        void LoadFurnace(string line, bool island)
        {
            var f = DungeonFurnace.Load(line);
            // A saved furnace is kept only if its cell still holds a furnace block and lies on the
            // side being loaded; the block's id decides whether it is a blast furnace, not the
            // saved line.
            if (f == null || !cells.TryGetValue(f.cell, out var c) || !IsFurnace(c.id) || OnIsland(f.cell) != island) return;
            f.blast = c.id == "blast_furnace";
            Adopt(f);
        }
        /// <summary>A furnace for every furnace block on this side that has none yet.</summary>
        void MakeFurnaces(bool island)
        {
            foreach (var kv in cells)
            {
                if (!IsFurnace(kv.Value.id) || furnaces.ContainsKey(kv.Key) || OnIsland(kv.Key) != island) continue;
                Adopt(new DungeonFurnace { cell = kv.Key, facing = FacingOf(kv.Value.state), blast = kv.Value.id == "blast_furnace" });
            }
            // The copy lets Look run over every furnace without touching the dictionary while it
            // is being read.
            foreach (var f in new List<DungeonFurnace>(furnaces.Values)) Look(f);
        }

        void Adopt(DungeonFurnace f)
        {
            f.onIsland = OnIsland(f.cell);
            // A change to a furnace marks its own side, island or not, for saving soon.
            f.changed = () => KeepSoon(f.onIsland);
            furnaces[f.cell] = f;
            Look(f);
        }

        static string FacingOf(string state)
        {
            foreach (var p in (state ?? "").Split(','))
                if (p.StartsWith("facing=", StringComparison.Ordinal)) return p.Substring(7);
            // A state with no facing, or a null state, counts as facing north.
            return "north";
        }
        static string FurnaceState(string facing, bool lit) => "facing=" + facing + ",lit=" + (lit ? "true" : "false");

        /// <summary>A furnace block's state and its warmth: the right model, facing the way it
        /// was placed, and a light over the front while it is cooking.</summary>
        void Look(DungeonFurnace f)
        {
            Cell c;
            if (!cells.TryGetValue(f.cell, out c) || c.go == null || !MCData.Blocks.TryGetValue(f.blast ? "blast_furnace" : "furnace", out var def)) return;
            var state = FurnaceState(f.facing, f.Lit);
            if (c.state != state)
            {
                c.state = state;
                var mf = c.go.GetComponent<MeshFilter>();
                if (mf != null) mf.sharedMesh = MCWorld.MeshFor(def, state, 0);
                // A furnace shown cut in half needs its cut view rebuilt whenever its model
                // changes.
                if (cutShown.ContainsKey(f.cell)) cutDirty = true;  // its cut half changed too
            }
            var glow = c.go.GetComponentInChildren<Light>(true);
            if (f.Lit && glow == null)
            {
                var go = new GameObject("Glow") { layer = layer };
                go.transform.SetParent(c.go.transform, false);
                // The light sits 0.7 blocks out from the block's centre toward its front, so it
                // glows in front of the opening.
                go.transform.localPosition = new Vector3(0.5f, 0.6f, 0.5f) + FrontOf(f.facing) * 0.7f;
                glow = go.AddComponent<Light>();
                glow.type = LightType.Point;
                glow.color = new Color(1f, 0.62f, MouseShare);
                glow.range = 5f;
                glow.intensity = 1.3f;
                glow.shadows = LightShadows.None;
                glow.cullingMask = 1 << layer;
            }
            // The light is made once and then only switched on and off as the furnace lights and
            // goes out.
            if (glow != null) glow.enabled = f.Lit;
        }

        static Vector3 FrontOf(string facing)
            => facing == "south" ? Vector3.back : facing == "east" ? Vector3.right : facing == "west" ? Vector3.left : Vector3.forward;

        /// <summary>The way a placed furnace faces: toward the player, opposite the
        /// horizontal direction the player aims.</summary>
        string FurnaceFacing()
        {
            float r = aimYaw * Mathf.Deg2Rad;
            // Yaw 0 points to negative z, so for example yaw 90 gives sx 1 and the player aims
            // east; the furnace then faces west, back toward the player.
            float sx = Mathf.Sin(r), sz = -Mathf.Cos(r);
            string toward = Mathf.Abs(sx) > Mathf.Abs(sz) ? (sx > 0 ? "east" : "west") : (sz > 0 ? "south" : "north");
            return toward == "east" ? "west" : toward == "west" ? "east" : toward == "south" ? "north" : "south";
        }

        void CatchUp(DungeonFurnace f, double seconds)
        {
            // Gaps of 0.05 seconds or less are ignored; longer gaps advance the furnace by 20
            // ticks a second, so 3 seconds is 60 ticks.
            if (seconds <= 0.05) return;
            bool was = f.Lit;
            f.Advance((long)(seconds * 20));
            if (was != f.Lit) Look(f);
        }

        void TickFurnaces(float dt)
        {
            if (furnaces.Count == 0) return;
            furnaceClock += dt * DeathTicks;
            // The clock carries the fraction over, so a slow frame runs several ticks and a fast
            // one may run none.
            while (furnaceClock >= 1f)
            {
                furnaceClock -= 1f;
                foreach (var f in furnaces.Values)
                {
                    if (f.Tick()) Look(f);
                    var rolls = f.blast ? blastCrackles : crackles;
                    if (f.Lit && rolls.Count > 0 && UnityEngine.Random.value < 0.0023f)
                    {
                        // The crackle's volume falls from full at the furnace to silence at 16
                        // blocks; farther furnaces play nothing.
                        float h = Mathf.Clamp01(1f - ((Vector3)f.cell + Vector3.one * 0.5f - pos).magnitude / 16f);
                        if (h > 0f) PlayLoose(rolls[UnityEngine.Random.Range(0, rolls.Count)], h, 1f);
                    }
                }
            }
            // The furnace screen closes once its furnace is gone or the eye is more than 8.5
            // blocks from its centre.
            if (OpenFurnace != null && (OpenFurnace.removed || ((Vector3)OpenFurnace.cell + Vector3.one * 0.5f - Eye).magnitude > 8.5f))
                MinerInvUI.Hide();
        }

        /// <summary>Gravel blobs among the natural stone underneath: one try per 260 rock
        /// cells, half of them started at a stone face open to air, each blob 6-14 blocks
        /// grown through natural stone-like blocks.</summary>
        void GravelBlobs(int seed, List<Vector3Int> rock)
        {
            if (rock.Count == 0) return;
            var rng = new System.Random(seed * 31 + 7);
            // The rock cells with a face open to air.
            var faced = new List<Vector3Int>();
            foreach (var c in rock)
                if (cells.TryGetValue(c, out var g) && g.natural && GravelIn(g.id))
                    foreach (var x in Faces)
                        if (!cells.ContainsKey(c + x)) { faced.Add(c); break; }
            // Under 260 rock cells there are no tries at all; for example 1000 cells give 3 tries.
            int tries = rock.Count / 260;
            for (int i = 0; i < tries; i++)
            {
                // A try starts on an open face only half the time, and never when there is no
                // face.
                var pick = faced.Count > 0 && rng.NextDouble() < 0.5 ? faced : rock;
                var origin = pick[rng.Next(pick.Count)];
                if (!cells.TryGetValue(origin, out var o) || !GravelIn(o.id)) continue;
                int want = 6 + rng.Next(9); // the blob's extent, 6-14 blocks
                var grew = new List<Vector3Int> { origin };
                // Growth stops at the wanted size or after six times that many attempts, so a blob
                // hemmed in by other blocks can stay smaller than 6.
                for (int t = 0; grew.Count < want && t < want * 6; t++)
                {
                    var from = grew[rng.Next(grew.Count)];
                    var next = from + Faces[rng.Next(Faces.Length)];
                    if (grew.Contains(next) || !cells.TryGetValue(next, out var g) || !g.natural || !GravelIn(g.id)) continue;
                    grew.Add(next);
                }
                foreach (var c in grew)
                    if (cells.TryGetValue(c, out var g) && g.natural && !g.hard) { g.id = Gravel; g.state = ""; }
            }
        }

        static bool GravelIn(string id) => id == "stone" || id == "andesite" || id == "diorite"
            || id == "granite" || id == "deepslate" || id == "tuff";

        // A falling block can move into a cell that holds no block, is not below the
        // floor and is not reserved.
        bool FreeToFall(Vector3Int c)
            => !cells.ContainsKey(c) && c.y >= MinY && !Reserved(c);

        // Gravel at and beside a changed cell is due to fall two ticks later,
        // unless the world is settling.
        void WakeGravel(Vector3Int c)
        {
            // While the world is settling, changes never wake gravel.
            if (settling) return;
            void Look(Vector3Int p)
            {
                if (cells.TryGetValue(p, out var cl) && cl.id == Gravel && !fallDue.ContainsKey(p))
                    fallDue[p] = worldTick + 2;
            }
            Look(c);
            foreach (var d in Faces) Look(c + d);
        }

        /// <summary>Due gravel with free space under it starts falling, and every falling
        /// block takes a step.</summary>
        void FallTicks()
        {
            if (fallDue.Count > 0)
            {
                fallNow.Clear();
                // Due cells are copied out first because the loop below removes them from the
                // dictionary.
                foreach (var kv in fallDue) if (kv.Value <= worldTick) fallNow.Add(kv.Key);
                foreach (var c in fallNow)
                {
                    fallDue.Remove(c);
                    if (!cells.TryGetValue(c, out var cl) || cl.id != Gravel) continue;
                    // Gravel that is due but still supported simply stops being due until
                    // something wakes it again.
                    if (FreeToFall(c + Vector3Int.down)) LetFall(c, cl);
                }
            }
            // Going backwards lets a step remove its block from the list without skipping the next
            // one.
            for (int i = falling.Count - 1; i >= 0; i--) FallTick(falling[i]);
        }

        void LetFall(Vector3Int c, Cell cl)
        {
            var fb = new FallingBlock { id = cl.id, state = cl.state, x = c.x, z = c.z, y = c.y, lastY = c.y };
            // The cell is emptied before its neighbours are woken, so the gravel above sees the
            // gap and follows.
            Unraise(c);
            if (cl.natural) RemeshAround(c);
            UpdateAround(c);
            Changed(c);
            WakeGravel(c);
            if (MCData.Blocks.TryGetValue(fb.id, out var def))
            {
                fb.go = new GameObject("Falling_" + fb.id) { layer = layer };
                fb.go.transform.SetParent(stage, false);
                fb.go.transform.localPosition = c;
                fb.go.AddComponent<MeshFilter>().sharedMesh = MCWorld.MeshFor(def, fb.state, 0);
                var rend = (Renderer)fb.go.AddComponent<MeshRenderer>();
                rend.sharedMaterial = Mat(MCData.Atlas);
                rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                rend.receiveShadows = false;
            }
            falling.Add(fb);
        }

        /// <summary>One tick of a fall: gravity, then the first cell the fall passes that holds
        /// a block stops it one block up; else damping, and an end to a fall too deep or too long.</summary>
        void FallTick(FallingBlock fb)
        {
            fb.lastY = fb.y;
            fb.age++;
            fb.vy -= 0.04f;
            float ny = fb.y + fb.vy;
            int from = Mathf.FloorToInt(fb.y);
            int cell = Mathf.FloorToInt(ny);
            // Every whole cell between the old and new height is checked, so a fast block cannot
            // pass through a one-block floor in one step.
            for (int c = from - 1; c >= cell; c--)
            {
                if (!cells.ContainsKey(new Vector3Int(fb.x, c, fb.z))) continue;
                Land(fb, new Vector3Int(fb.x, c + 1, fb.z));
                return;
            }
            fb.y = ny;
            fb.vy *= 0.98f;
            // A block that falls below -24 or lasts more than 600 ticks is removed without
            // landing.
            if (fb.y < -24f || fb.age > 600) EndFall(fb);
        }

        /// <summary>Where a fall ends: the block is placed there, or dropped as an item where
        /// the cell is taken or reserved.</summary>
        void Land(FallingBlock fb, Vector3Int c)
        {
            EndFall(fb);
            // When the landing cell is taken or reserved the block becomes a dropped item instead.
            if (cells.ContainsKey(c) || Reserved(c)) { Pop(MCItems.Create(fb.id, 1), c); return; }
            // A landing block displaces fluid and puts out fire.
            if (fluids.Remove(c)) fluidDirty = true;
            if (fires.Remove(c)) fireDirty = true;
            Raise(c, fb.id, fb.state);
            UpdateAround(c);
            Changed(c);
            WakeGravel(c);
            BlockSound(fb.id, 3);
        }

        void EndFall(FallingBlock fb)
        {
            if (fb.go != null) Destroy(fb.go);
            falling.Remove(fb);
        }

        // Its own pose between two ticks, the player's own way.
        void PoseFalling(float a)
        {
            foreach (var fb in falling)
                if (fb.go != null)
                    fb.go.transform.localPosition = new Vector3(fb.x, Mathf.Lerp(fb.lastY, fb.y, a), fb.z);
        }

        void ClearFalling()
        {
            // The copy is needed because EndFall removes from the list being walked.
            foreach (var fb in falling.ToArray()) EndFall(fb);
            falling.Clear();
            fallDue.Clear();
        }
        System.Collections.IEnumerator LoadGravelSounds()
        {
            for (int i = 1; i <= 4; i++)
            {
                yield return ClipAt(MCData.SoundPath($"dig_gravel{i}"), c => digGravel.Add(c), false);
                yield return Clip($"step_gravel{i}.ogg", c => stepGravel.Add(c));
            }
        }
        /// <summary>How far the world shows: far when the player is zoomed out, near up close.</summary>
        float ViewDistance => Mathf.Lerp(9f, 25f, zoomShown);

        /// <summary>The camera's pitch for the current zoom and tilt, within its limits.</summary>
        float ViewPitch => Mathf.Clamp(Mathf.Lerp(NearPitch, FarPitch, zoomShown) + tiltShown, LowestPitch, HighestPitch);
        /// <summary>Whether a cell holds a block: 1 if it does, else 0.</summary>
        byte At(int x, int y, int z) => (byte)(cells.ContainsKey(new Vector3Int(x, y, z)) ? 1 : 0);
        static bool Opaque(byte b) => b != 0;
        static float HeightOf(byte b) => 1f;
        /// <summary>The player's eye, for reach and distances.</summary>
        Vector3 Eye => pos + Vector3.up * EyeHeight;

        void BuildHub()
        {
            MCData.Load();
            bedrockTex = Tex(Bedrock);
            safetyTex = Tex("bedrock_safety");
            emeraldTex = MinerPickaxe.Load(Path.Combine(Emeralds.Dir, "emerald_block.png"));
            // Each level down is a smaller, shifted disc with a worn edge.
            var wear = Worn(20261103, 16);
            var radii = new[] { 7.8f, 6.9f, 5.7f, 4.3f, StormCrouch, 1.5f };
            // The disc of each level y sits one block lower and shifted by 0.75y in x and 0.5y in
            // z, with the radius cut by up to 1.4 blocks of wear around its edge.
            for (int y = 0; y < Mathf.Max(radii.Length, SafeTaper.Length); y++)
                for (int x = -9; x <= 9; x++)
                    for (int z = -9; z <= 9; z++)
                    {
                        float dx = x - y * 0.75f;
                        float dz = z - y * 0.5f;
                        var p = new Vector3Int(x, -y, z);
                        if ((y < radii.Length && Mathf.Sqrt(dx * dx + dz * dz) <= radii[y] - 1.4f * wear(Mathf.Atan2(dz, dx) + y * 1.3f))
                            || (y == 0 && x * x + z * z < TomeOpenFor) || InSafe(x, z, y))
                            cells[p] = new Cell { id = Reserved(p) ? Safety : Bedrock };
                    }
            var bedrockMat = Mat(bedrockTex);
            var safetyMat = Mat(safetyTex);
            foreach (var kv in cells)
            {
                var p = kv.Key;
                var m = kv.Value.id == Safety ? safetyMat : bedrockMat;
                // Only faces with no bedrock beside them are drawn.
                Box(p, p + Vector3.one, i => cells.ContainsKey(p + Vector3Int.RoundToInt(Dirs[i])) ? ((Material, UnityEngine.Rect)?)null : (m, Whole));
            }
            Flush("Bedrock");
            islandCols.Clear();
            // Only bedrock cells count as island columns; safety blocks do not.
            foreach (var kv in cells)
                if (kv.Value.id == Bedrock) islandCols.Add(new Vector2Int(kv.Key.x, kv.Key.z));
            // The crack in the floor.
            crack = SpaceFracture.Floor(stage, new Vector3(0.5f, CrackY, 0.5f), 0.8f, 0.6f, layer, 20261103);
            // The sun over it, angled so each face still has its light and its shade.
            var sun = new GameObject("Sun").AddComponent<Light>();
            sun.transform.SetParent(stage, false);
            sun.transform.localRotation = Quaternion.Euler(55f, -35f, 0f);
            sun.type = LightType.Directional;
            sun.color = new Color(0.92f, StormWide, 1f);
            sun.intensity = 0.8f;
            sun.shadows = LightShadows.None;
            sun.cullingMask = 1 << layer;
            BuildAim();
            Plugin.Log.LogInfo($"[dungeon] the hub: {cells.Count} bedrock, {islandCols.Count} columns of it the island's");
        }
    }
}
