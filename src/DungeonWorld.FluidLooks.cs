/*
 * Draws the dungeon stage's water, lava and flames, and dresses mines whose theme digs a forest.
 * FluidLooks cuts the sprite sheets into frame textures and materials once and caches whether that
 * worked. DrawFluids rebuilds one mesh per sheet from the cells in fluids when its dirty flags are
 * set, then places lights over lava tops and flames. AnimateFluids then swaps each material's
 * texture by clock ticks and flickers those lights, but only once FluidLooks has succeeded. The
 * forest helpers pick a biome, its wood, trees, count and spacing, and Forest grasses the top dirt
 * and grows the trees.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace HerobrineNotRemoved;

public partial class DungeonWorld : MonoBehaviour
{
    // Cuts the game's water, lava and fire sheets into frames, once; false when they can't be had.
    private bool FluidLooks()
    {
        // Identity order for a plain sheet: Seq(4) gives {0, 1, 2, 3}.
        int[] Seq(int n)
        {
            var order = new int[n];
            for (var i = 0; i < n; i++) order[i] = i;
            return order;
        }
        // The result is cached after the first call, so a failure is never retried and later calls
        // just return looksOk.
        if (looksTried) return looksOk;
        looksTried = true;
        // The eight sheets below fill anims by their place in the list, and the soul core takes
        // one more slot.
        anims = new Anim[9];
        var shader = Shader.Find("Sprites/Default");
        // looksTried is already set, so a missing shader leaves fluids undrawn for the rest of the
        // run.
        if (shader == null)
        {
            Plugin.Log.LogWarning("[dungeon] fluids: no shader to draw them with");
            return false;
        }
        // Still lava runs up its frames and back down again.
        var lavaOrder = new int[38];
        // The first loop fills 0..19 and the second 18 down to 1, so the 38 steps play 0..19..1
        // and wrap to 0 without showing 19 or 0 twice.
        for (var i = 0; i < 20; i++) lavaOrder[i] = i;
        for (var i = 0; i < 18; i++) lavaOrder[20 + i] = 18 - i;
        // The first flame sheet runs half a cycle behind the second.
        var fireOrder = new int[32];
        // Each step is shifted by 16: fireOrder[0] is 16, and fireOrder[16] is (32) % 32 = 0.
        for (var i = 0; i < 32; i++) fireOrder[i] = (i + 16) % 32;
        // For each sheet: the texture name, how many frames are stacked in it, the order they play
        // in, and how many 20-per-second ticks each frame stays on screen.
        var sheets = new (string name, int frames, int[] order, int ticks)[]
        {
            ("water_still", 32, Seq(32), 2),
            ("water_flow", 32, Seq(32), 1),
            ("lava_still", 20, lavaOrder, 2),
            ("lava_flow", 16, Seq(16), 3),
            ("fire_0", 32, fireOrder, 1),
            ("fire_1", 32, Seq(32), 1),
            ("soul_fire_0", 32, fireOrder, 1),
            ("soul_fire_1", 32, Seq(32), 1),
        };
        for (var i = 0; i < sheets.Length; i++)
        {
            var (name, count, order, ticks) = sheets[i];
            var tex = Tex(name);
            // A missing soul sheet reuses the Anim object two slots back, the matching plain fire
            // sheet, so both slots share one material. This relies on the soul sheets coming two
            // places after the fire sheets in the list.
            if (tex == null && i >= SoulFire0)
            {
                Plugin.Log.LogWarning($"[dungeon] fluids: no {name}, plain fire instead");
                anims[i] = anims[i - 2];
                continue;
            }
            // Any other missing sheet stops the whole setup, and looksOk stays false.
            if (tex == null)
            {
                Plugin.Log.LogWarning($"[dungeon] fluids: no {name}");
                return false;
            }
            // GetPixels below needs a texture whose pixels can be read on the CPU.
            tex = Readable(tex);
            var w = tex.width;
            // Frames are stacked vertically and the height is split with integer division. For
            // example, a 16×512 sheet with 32 frames gives 16-pixel frames.
            var h = tex.height / count;
            var frames = new Texture2D[count];
            for (var f = 0; f < count; f++)
            {
                var frame = new Texture2D(w, h, TextureFormat.RGBA32, false)
                {
                    name = name + "_" + f, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp,
                };
                // Texture rows count from the bottom, so frame f is read downward from the top
                // edge. With height 512 and h 16, frame 0 starts at y 496 and frame 1 at 480.
                frame.SetPixels(tex.GetPixels(0, tex.height - (f + 1) * h, w, h));
                frame.Apply();
                frames[f] = frame;
            }
            // The material starts on frame 0, and AnimateFluids changes its mainTexture later.
            anims[i] = new Anim
            {
                frames = frames, order = order, ticks = ticks,
                mat = new Material(shader) { name = "hnr_dungeon_" + name, mainTexture = frames[0] },
            };
            if (i == LavaStill) lavaFrames.Add(frames);
        }
        // The soul flame's core: its first sheet washed toward white and a little seen through.
        var soul = anims[SoulFire0];
        var cores = new Texture2D[soul.frames.Length];
        for (var f = 0; f < cores.Length; f++)
        {
            var px = soul.frames[f].GetPixels();
            for (var p = 0; p < px.Length; p++)
            {
                // Each colour moves 70% of the way to white, so a channel at 0.2 becomes 0.76. The
                // alpha is then set from the source alpha, because Lerp would have pushed it
                // toward 1 as well.
                var col = Color.Lerp(px[p], Color.white, 0.7f);
                col.a = px[p].a * 0.9f;
                px[p] = col;
            }
            var core = new Texture2D(soul.frames[f].width, soul.frames[f].height, TextureFormat.RGBA32, false)
            {
                name = "soul_core_" + f, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp,
            };
            core.SetPixels(px);
            core.Apply();
            cores[f] = core;
        }
        // The core uses the soul flame's order and the same one-tick step, so it stays on the same
        // frame as the first soul flame.
        anims[SoulCore] = new Anim
        {
            frames = cores, order = soul.order, ticks = 1,
            mat = new Material(shader) { name = "hnr_dungeon_soul_core", mainTexture = cores[0] },
        };
        return looksOk = true;
    }

    // Rebuilds the water, lava and fire meshes that changed.
    private void DrawFluids()
    {
        // The flags are read and cleared before FluidLooks runs, so if the looks are unavailable
        // these requests are dropped, not kept.
        var renew = fluidDirty;
        var renewFires = fireDirty;
        fluidDirty = fireDirty = false;
        if (!FluidLooks()) return;
        // A missing mesh object is built anew; otherwise only what changed is drawn again.
        for (var i = 0; i < fluidGos.Length; i++)
            if (fluidGos[i] == null)
            {
                // Sheets below Fire0 are water and lava, and those from Fire0 up are flames. A
                // lost mesh object forces its whole group to be rebuilt.
                if (i < Fire0) renew = true;
                else renewFires = true;
            }
        // Only the groups being rebuilt are emptied, and unchanged groups keep their geometry.
        // Sheet i is drawn later with anims[i]'s material, so the two lists line up by index.
        for (var i = 0; i < fluidSheets.Length; i++)
            if (i < Fire0 ? renew : renewFires)
            {
                var sheet = fluidSheets[i];
                sheet.v.Clear();
                sheet.uv.Clear();
                sheet.col.Clear();
                sheet.t.Clear();
            }
        // DrawFluid and DrawFires append their quads into the cleared sheets, and the loop below
        // uploads them.
        if (renew)
            foreach (var e in fluids)
                DrawFluid(e.Key, e.Value);
        // The flames, when they changed.
        if (renewFires)
            DrawFires();
        for (var i = 0; i < fluidSheets.Length; i++)
        {
            // This is the same group test as above, so only rebuilt sheets are uploaded.
            if (i < Fire0 ? !renew : !renewFires) continue;
            var sh = fluidSheets[i];
            if (fluidGos[i] == null)
            {
                var obj = new GameObject("Fluid" + i) { layer = layer };
                obj.transform.SetParent(stage, false);
                var m = fluidMeshes[i] = new Mesh { name = "hnr_dungeon_fluid" + i };
                // 32-bit indices let a single sheet's mesh go past 65535 vertices.
                m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                obj.AddComponent<MeshFilter>().sharedMesh = m;
                Renderer r = obj.AddComponent<MeshRenderer>();
                r.sharedMaterial = anims[i].mat;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
                fluidGos[i] = obj;
            }
            Mesh mesh = fluidMeshes[i];
            mesh.Clear();
            mesh.SetVertices(sh.v);
            mesh.SetUVs(0, sh.uv);
            mesh.SetColors(sh.col);
            mesh.SetTriangles(sh.t, 0);
            mesh.RecalculateBounds();
            // A sheet with no quads is hidden instead of drawn empty.
            fluidGos[i].SetActive(sh.v.Count > 0);
        }
        // The lights are placed again on every pass that gets past FluidLooks, even when neither
        // group changed.
        PlaceGlows();
    }

    private void AnimateFluids()
    {
        // Nothing animates until FluidLooks has succeeded.
        if (!looksOk) return;
        // Unscaled time keeps the fluids moving when the time scale changes.
        var tick = (long)(Time.unscaledTime * 20f);    // 20 MC fluid ticks per second
        foreach (var a in anims)
        {
            // Example: at 3.5 s the tick is 70. Still lava has ticks 2 and an order of 38, so 70/2
            // = 35 and lavaOrder[35] = 3. The texture is only set when this frame differs from the
            // one shown.
            var frame = a.order[(int)(tick / a.ticks % a.order.Length)];
            if (frame == a.shown) continue;
            a.shown = frame;
            a.mat.mainTexture = a.frames[frame];
        }
        FlickerGlows();
    }

    // How high a fluid stands in a cell for drawing: full under its own kind, its level otherwise;
    // 0 in open air and -1 in a block.
    private float RenderHeight(byte kind, Vector3Int p)
    {
        // A cell with the same fluid above draws as full height (1). Otherwise it uses its own
        // level.
        if (fluids.TryGetValue(p, out var f) && f.kind == kind)
            return Same(kind, p + Vector3Int.up) ? 1f : f.Own;
        // A cell holding a different fluid also ends up here, and counts as a block or as air
        // depending on cells.
        return cells.ContainsKey(p) ? -1f : 0f;
    }

    // A top corner's height, the mean of the cells around it, where near-full cells weigh ten times.
    private float Corner(byte kind, float cur, float zSide, float xSide, Vector3Int diag)
    {
        // If either side neighbour is full, the corner is full.
        if (xSide >= 1f || zSide >= 1f) return 1f;
        var sum = 0f;
        var weight = 0f;
        // Negative heights, which mean blocks, are left out of the mean.
        void Add(float h)
        {
            if (h >= 0.8f)
            {
                sum += h * 10f;
                weight += 10f;
            }
            else if (h >= 0f)
            {
                sum += h;
                weight += 1f;
            }
        }
        // The diagonal cell is only read when a side neighbour holds this fluid, and a full
        // diagonal makes the corner full. Example: cur 0.5, xSide 0.9, zSide 0 and diagonal 0 give
        // (0 + 0.5 + 9 + 0) / 13 ≈ 0.73.
        if (xSide > 0f || zSide > 0f)
        {
            var d = RenderHeight(kind, diag);
            if (d >= 1f) return 1f;
            Add(d);
        }
        Add(cur);
        Add(xSide);
        Add(zSide);
        // With every cell excluded, the corner falls to 0.
        return weight > 0f ? sum / weight : 0f;
    }

    private bool Same(byte kind, Vector3Int p) => fluids.TryGetValue(p, out var f) && f.kind == kind;

    // One fluid cell: its top, sloped toward its neighbours and turned along the flow, its
    // underside over open air, and the sides that face neither the same fluid nor a block.
    private void DrawFluid(Vector3Int c, Fluid f)
    {
        var kind = f.kind;
        var lava = kind == LavaKind;
        var above = c + Vector3Int.up;
        var below = c + Vector3Int.down;
        // A face is drawn only toward cells without the same fluid. The underside is also skipped
        // over a block.
        var top = !Same(kind, above);
        var bottom = !Same(kind, below) && !cells.ContainsKey(below);
        var north = !Same(kind, c + North);
        var south = !Same(kind, c + South);
        var west = !Same(kind, c + West);
        var east = !Same(kind, c + East);
        // A cell wrapped in its own fluid on all six sides adds nothing.
        if (!top && !bottom && !north && !south && !west && !east) return;
        // Lava is untinted. Water takes the tint at its cell, and the alpha is forced opaque
        // either way.
        var tint = lava ? Color.white : WaterTintAt(c) * WaterLight;
        tint.a = 1f;
        var own = RenderHeight(kind, c);
        float ne, nw, se, sw;
        // With the same fluid above, own is 1 and all four corners are flat and full.
        if (own >= 1f)
            ne = nw = se = sw = 1f;
        else
        {
            var hn = RenderHeight(kind, c + North);
            var hs = RenderHeight(kind, c + South);
            var he = RenderHeight(kind, c + East);
            var hw = RenderHeight(kind, c + West);
            ne = Corner(kind, own, hn, he, c + North + East);
            nw = Corner(kind, own, hn, hw, c + North + West);
            se = Corner(kind, own, hs, he, c + South + East);
            sw = Corner(kind, own, hs, hw, c + South + West);
        }
        float x = c.x, y = c.y, z = c.z;
        // An underside is lifted 0.001, and the side faces start from that same floor.
        var floor = bottom ? 0.001f : 0f;
        var still = fluidSheets[lava ? LavaStill : WaterStill];
        var flow = fluidSheets[lava ? LavaFlow : WaterFlow];
        // Under a block a brim-full top is not drawn.
        if (top && (!cells.ContainsKey(above) || Mathf.Min(Mathf.Min(nw, sw), Mathf.Min(se, ne)) < 1f))
        {
            // This keeps the top just under the cell's upper boundary.
            nw -= 0.001f;
            sw -= 0.001f;
            se -= 0.001f;
            ne -= 0.001f;
            var dir = FlowOf(c);
            var shade = Shade(tint, 1f);
            var pnw = new Vector3(x, y + nw, z);
            var psw = new Vector3(x, y + sw, z + 1f);
            var pse = new Vector3(x + 1f, y + se, z + 1f);
            var pne = new Vector3(x + 1f, y + ne, z);
            // With no flow direction, the still sheet is mapped straight across the whole tile.
            if (dir.x == 0f && dir.z == 0f)
                still.Quad(pnw, psw, pse, pne, new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f), shade);
            else
            {
                // The flowing sheet, turned to the flow, shows a quarter of its texture.
                var angle = Mathf.Atan2(dir.z, dir.x) - Mathf.PI * 0.5f;
                var sin = Mathf.Sin(angle) * 0.25f;
                var cos = Mathf.Cos(angle) * 0.25f;
                flow.Quad(pnw, psw, pse, pne,
                    new Vector2(0.5f - cos - sin, 0.5f - cos + sin),
                    new Vector2(0.5f - cos + sin, 0.5f + cos + sin),
                    new Vector2(0.5f + cos + sin, 0.5f + cos - sin),
                    new Vector2(0.5f + cos - sin, 0.5f - cos - sin), shade);
            }
        }
        // The underside uses the reverse corner order from the top and half the light.
        if (bottom)
            still.Quad(new Vector3(x, y + floor, z), new Vector3(x + 1f, y + floor, z),
                new Vector3(x + 1f, y + floor, z + 1f), new Vector3(x, y + floor, z + 1f),
                new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f), Shade(tint, 0.5f));
        for (var side = 0; side < 4; side++)
        {
            float h0, h1, x0, x1, z0, z1;
            bool open;
            Vector3Int next;
            switch (side)
            {
                case 0:
                    // Each case picks the two top corners along one edge and insets the face 0.001
                    // into the cell.
                    h0 = nw; h1 = ne; x0 = x; x1 = x + 1f; z0 = z1 = z + 0.001f;
                    open = north; next = c + North;
                    break;
                case 1:
                    h0 = se; h1 = sw; x0 = x + 1f; x1 = x; z0 = z1 = z + 1f - 0.001f;
                    open = south; next = c + South;
                    break;
                case 2:
                    h0 = sw; h1 = nw; x0 = x1 = x + 0.001f; z0 = z + 1f; z1 = z;
                    open = west; next = c + West;
                    break;
                default:
                    h0 = ne; h1 = se; x0 = x1 = x + 1f - 0.001f; z0 = z; z1 = z + 1f;
                    open = east; next = c + East;
                    break;
            }
            // A side is skipped toward the same fluid or a block.
            if (!open || cells.ContainsKey(next)) continue;
            // The side uses the left half of the flow sheet, and its top UV follows the height. A
            // height of 1 starts at v 0, and 0.5 starts at 0.25. North and south faces get 0.8
            // light, west and east get 0.6.
            flow.Quad(new Vector3(x0, y + h0, z0), new Vector3(x1, y + h1, z1),
                new Vector3(x1, y + floor, z1), new Vector3(x0, y + floor, z0),
                new Vector2(0f, (1f - h0) * 0.5f), new Vector2(0.5f, (1f - h1) * 0.5f),
                new Vector2(0.5f, 0.5f), new Vector2(0f, 0.5f),
                Shade(tint, side < 2 ? 0.8f : 0.6f));
        }
    }

    /// <summary>
    /// Scales the colour channels by the light and keeps alpha unchanged.
    /// </summary>
    private static Color Shade(Color tint, float light) =>
        new Color(tint.r * light, tint.g * light, tint.b * light, tint.a);

    // Lights over the lava tops and the flames, a light for each patch of them, the biggest
    // patches first and at most MostGlows of them.
    private void PlaceGlows()
    {
        var patches = new Dictionary<Vector3Int, (Vector3 sum, int n, bool carried)>();
        void Add(Vector3Int p, bool onHand)
        {
            // Patches are 4×4×4 cells. FloorToInt keeps negatives in the right patch: x = −1 goes
            // to patch −1, where integer division would give 0.
            var key = new Vector3Int(Mathf.FloorToInt(p.x / 4f), Mathf.FloorToInt(p.y / 4f), Mathf.FloorToInt(p.z / 4f));
            patches.TryGetValue(key, out var q);
            // A missing key yields a zero sum, a count of 0 and false, so the first cell starts
            // the patch. The sum collects cell centres.
            patches[key] = (q.sum + new Vector3(p.x + 0.5f, p.y + 0.5f, p.z + 0.5f), q.n + 1, q.carried || onHand);
        }
        // Only lava cells with no lava above, the surfaces, give light.
        foreach (var e in fluids)
            if (e.Value.kind == LavaKind && !Same(LavaKind, e.Key + Vector3Int.up))
                Add(e.Key, false);
        // A flame adds to its patch and makes it flicker quicker.
        foreach (var e in fires.Keys) Add(e, true);
        // A soul fire's patch glows blue.
        var souls = new HashSet<Vector3Int>();
        foreach (var e in soulFires.Keys)
        {
            Add(e, true);
            // The key is computed the same way as in Add, so it names the soul fire's own patch.
            souls.Add(new Vector3Int(Mathf.FloorToInt(e.x / 4f), Mathf.FloorToInt(e.y / 4f), Mathf.FloorToInt(e.z / 4f)));
        }
        var spots = new List<(Vector3 at, int size, bool carried, bool soul)>();
        foreach (var e in patches)
            spots.Add((e.Value.sum / e.Value.n, e.Value.n, e.Value.carried, souls.Contains(e.Key)));
        // Patches are sorted largest first, so the biggest ones get lights when MostGlows cuts the
        // rest.
        spots.Sort((a, b) => b.size.CompareTo(a.size));
        glowing.Clear();
        // The loop also runs over leftover lights, and any past the spots or past MostGlows is
        // switched off.
        for (var i = 0; i < Mathf.Max(spots.Count, glows.Count); i++)
        {
            if (i >= spots.Count || i >= MostGlows)
            {
                if (i < glows.Count && glows[i] != null) glows[i].enabled = false;
                continue;
            }
            if (i >= glows.Count || glows[i] == null)
            {
                var obj = new GameObject("Glow") { layer = layer };
                obj.transform.SetParent(stage, false);
                var l = obj.AddComponent<Light>();
                l.type = LightType.Point;
                l.shadows = LightShadows.None;
                // The light only reaches objects on the stage's layer.
                l.cullingMask = 1 << layer;
                // A destroyed light's slot is refilled in place.
                if (i >= glows.Count) glows.Add(l); else glows[i] = l;
            }
            var light = glows[i];
            light.enabled = true;
            light.transform.localPosition = spots[i].at + Vector3.up * 0.7f;
            // The colour is chosen in order: a soul fire patch is blue, a patch with any flame is
            // warm yellow, and lava alone is deeper orange.
            light.color = spots[i].soul ? new Color(0.35f, 0.75f, 1f)
                : spots[i].carried ? new Color(1f, 0.72f, 0.38f) : new Color(1f, 0.5f, 0.18f);
            // Size 5 gives range 7. From size 10 the range is capped at 9.
            light.range = 5f + Mathf.Min(4f, spots[i].size * 0.4f);
            // Size 5 gives a mean intensity of 1.35, capped at 1.7 from size 12.
            var mean = 1.1f + Mathf.Min(0.6f, spots[i].size * 0.05f);
            light.intensity = mean;
            // Each light's phase is a different noise row, so the lights do not flicker together.
            glowing.Add((light, mean, i * 7.31f, spots[i].carried));
        }
    }

    // Firelight and lava light are not at their average, but glide along a noise.
    private void FlickerGlows()
    {
        var t = Time.unscaledTime;
        foreach (var g in glowing)
        {
            // Lights destroyed since PlaceGlows ran are skipped.
            if (g.light == null) continue;
            // Flame patches swing about ±15% of the mean at speed 6, and lava alone about ±7% at
            // speed 1.3.
            g.light.intensity = g.mean * (g.carried
                ? 0.85f + Mathf.PerlinNoise(g.phase, t * 6f) * 0.3f
                : 0.93f + Mathf.PerlinNoise(g.phase, t * 1.3f) * 0.14f);
        }
    }

    // Whether the mine's theme digs a forest.
    private bool ForestHere()
    {
        if (mine == null) return false;
        // An out-of-range theme index is clamped to the first or last theme.
        return Themes[Mathf.Clamp(mine.theme, 0, Themes.Length - 1)].dig == global::HerobrineNotRemoved.Dig.Forest;
    }

    // A biome the forest knows, or one taken at random by the seed.
    private static string ForestBiomeFor(int seed, string asked)
    {
        if (Array.IndexOf(ForestBiomes, asked) >= 0) return asked;
        // An unknown biome is picked by hashing the seed, so the same seed always gives the same
        // biome.
        return ForestBiomes[Hash(seed, 7, 7, 7) % (uint)ForestBiomes.Length];
    }

    // The tree woods a biome stands in, for its boardwalk.
    private static string BiomeWood(string biome) => biome switch
    {
        "birch_forest" or "old_growth_birch_forest" => "birch",
        "taiga" or "snowy_taiga" or "windswept_forest" => "spruce",
        "sparse_jungle" => "jungle",
        "savanna" => "acacia",
        "cherry_grove" => "cherry",
        "mangrove_swamp" => "mangrove",
        "pale_garden" => "pale_oak",
        _ => "oak",
    };

    private static bool Swampy(string biome) => biome == "swamp" || biome == "mangrove_swamp";

    // A mine theme in the biome's dress: a bridge of its planks and logs, mud or dirt for ground,
    // and whether it is swampy. The ores stay the theme's.
    private static Theme ForestTheme(Theme th, string biome)
    {
        var wood = BiomeWood(biome);
        // Only the name, dig and ores come from the theme. The bridge is two planks and a log of
        // the biome's wood.
        return new Theme
        {
            name = th.name, dig = th.dig, coal = th.coal, iron = th.iron, copper = th.copper, gold = th.gold,
            bridge = new[] { wood + "_planks", wood + "_planks", wood + "_log" },
            ground = biome == "mangrove_swamp" ? "mud" : "dirt",
            swampy = Swampy(biome),
        };
    }

    private static string ForestTree(string biome, System.Random rng)
    {
        // One double is drawn on every call, even for biomes with a single tree kind, so the
        // generator advances the same way. Example: in windswept_forest, r = 0.7 falls between
        // 0.666 and 0.766 and gives fancy_oak.
        var r = rng.NextDouble();
        return biome switch
        {
            "birch_forest" => "birch",
            "old_growth_birch_forest" => r < 0.5 ? "super_birch" : "birch",
            "taiga" or "snowy_taiga" => r < 1.0 / 3 ? "pine" : "spruce",
            "windswept_forest" => r < 0.666 ? "spruce" : r < 0.766 ? "fancy_oak" : "oak",
            "sparse_jungle" => r < 0.1 ? "fancy_oak" : r < 0.55 ? "jungle_bush" : "jungle_tree",
            "savanna" => r < 0.8 ? "acacia" : "oak",
            "cherry_grove" => "cherry",
            "swamp" => "swamp_oak",
            "mangrove_swamp" => r < 0.85 ? "tall_mangrove" : "mangrove",
            "pale_garden" => "pale_oak",
            _ => r < 0.2 ? "birch" : r < 0.3 ? "fancy_oak" : "oak",
        };
    }

    /// <summary>
    /// This is the most trees Forest will grow for the biome.
    /// </summary>
    private static int ForestCount(string biome) => biome switch
    {
        "savanna" or "cherry_grove" or "pale_garden" or "swamp" => 2,
        "snowy_taiga" or "taiga" or "flower_forest" or "sparse_jungle" or "windswept_forest" or "mangrove_swamp" => 3,
        _ => 4,
    };

    /// <summary>
    /// This is the smallest distance allowed between trunk centres.
    /// </summary>
    private static float ForestSpacing(string biome) => biome switch
    {
        "savanna" or "cherry_grove" or "pale_garden" => 6f,
        "snowy_taiga" or "taiga" or "windswept_forest" or "mangrove_swamp" => 5.5f,
        _ => 4.5f,
    };

    // Grass on the top dirt, then a few of the biome's own trees, spaced apart and off the
    // approach, the pale garden's hearts, and the biome's groundcover.
    private void Forest(int seed, string biome, Vector2 entry)
    {
        // The generator comes from the seed mixed with a fixed constant, so a seed always grows
        // the same forest.
        var rng = new System.Random(seed ^ 0x77656F64);
        var tops = MineTops();
        var xz = new List<Vector2Int>(tops.Keys);
        // Sorting the columns fixes the order before any random draws, so results do not depend on
        // dictionary order.
        xz.Sort((a, b) => a.x != b.x ? a.x.CompareTo(b.x) : a.y.CompareTo(b.y));
        var grass = StateOf("grass_block");
        foreach (var l in xz)
            if (cells.TryGetValue(new Vector3Int(l.x, tops[l], l.y), out var c) && c.id == "dirt")
            {
                c.id = "grass_block";
                c.state = grass;
            }
        // Wide open and off the approach, in a shuffled order so a seed gives its own copse.
        var spots = new List<Vector2Int>();
        foreach (var l in xz)
            if (Open(l, tops[l]) && (new Vector2(l.x + 0.5f, l.y + 0.5f) - entry).magnitude > 4f)
                spots.Add(l);
        // A Fisher–Yates shuffle driven by the seeded generator.
        for (var i = spots.Count - 1; i > 0; i--)
        {
            var j = rng.Next(i + 1);
            (spots[i], spots[j]) = (spots[j], spots[i]);
        }
        var want = ForestCount(biome);
        var made = 0;
        var apart = ForestSpacing(biome);
        var stems = new List<Vector2>();
        var pale = new List<Vector3Int>();    // trunk bases, for the biome's hearts
        foreach (var l in spots)
        {
            if (made >= want) break;
            var at = new Vector2(l.x + 0.5f, l.y + 0.5f);
            bool Near(Vector2 s) => (s - at).magnitude < apart;
            // Only trunks already grown hold space. A failed growth neither counts nor blocks
            // nearby spots.
            if (stems.Exists(Near)) continue;
            var top = tops[l];
            var tree = ForestTree(biome, rng);
            // A pale oak needs room for its tuft to be one tuft: the trunk with open cells on the
            // three sides it hangs toward.
            if (tree != "pale_oak"
                || Open(new Vector2Int(l.x + 1, l.y), top) && Open(new Vector2Int(l.x, l.y - 1), top)
                && Open(new Vector2Int(l.x + 1, l.y - 1), top))
                if (GrowNatural(tree, new Vector3Int(l.x, top + 1, -l.y), rng))
                {
                    stems.Add(at);
                    made++;
                    if (tree == "pale_oak") pale.Add(new Vector3Int(l.x, top, l.y));
                }
        }
        if (biome == "pale_garden")
            PlantHearts(seed, pale);
        // Groundcover goes in after the trees and hearts, and its count is only logged.
        var plants = Cover(seed, biome);
        Plugin.Log.LogInfo($"[dungeon] forest: {biome}, {made} trees, {plants} plants");
    }
}
