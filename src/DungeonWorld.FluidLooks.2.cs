/*
 * Draws fluids and fires in a voxel dungeon, animates their textures, puts flickering point lights
 * over lava and fire, and dresses a mine as a forest. FluidLooks cuts texture strips into the
 * `anims` table once and caches the result. DrawFluids needs that table: it refills the per-sheet
 * vertex lists through DrawFluid, which gets its surface heights from RenderHeight and Corner,
 * then rebuilds the meshes and calls PlaceGlows. Each frame, AnimateFluids swaps frames on the
 * shared materials and FlickerGlows varies the lights that PlaceGlows recorded in `glowing`.
 * Forest turns dirt tops to grass, plants spaced trees by biome and adds ground cover.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace HerobrineNotRemoved
{
    public partial class DungeonWorld : MonoBehaviour
    {
        // Voxel ray: finds the first fluid source along the ray, stopping at any
        // solid cell that is not cut away, or once past the reach limit.
        private bool PickSource(Vector3 o, Vector3 d, out Vector3Int hit)
        {
            // Assigned first so the out value is set on every false return.
            hit = Vector3Int.zero;
            var cell = Vector3Int.FloorToInt(o);
            var step = Vector3Int.zero;
            var dt = Vector3.zero;
            var dl = Vector3.zero;
            // Grid traversal setup per axis: `dl` is the ray parameter needed to cross one whole
            // cell, and `dt` is where the ray first crosses a cell boundary. For example, o.x =
            // 2.3 and d.x = 0.5 give dl = 2 and dt = (3 − 2.3) × 2 = 1.4. A near-zero direction
            // gets MaxValue, so that axis is never stepped.
            for (int a = 0; a < 3; a++)
            {
                if (Mathf.Abs(d[a]) < 0.000001f) { dt[a] = dl[a] = float.MaxValue; continue; }
                step[a] = d[a] > 0 ? 1 : -1;
                dl[a] = 1f / Mathf.Abs(d[a]);
                dt[a] = ((d[a] > 0 ? cell[a] + 1 - o[a] : o[a] - cell[a])) * dl[a];
            }
            float from = 0f;
            // `from` is the ray parameter at which the current cell was entered. It equals
            // distance only when `d` has unit length. The walk also ends after 512 cells.
            for (int i = 0; i < 512 && from < LayerOneAt; i++)
            {
                // The solid test comes before the fluid test, so a fluid inside an uncut solid
                // cell is never returned.
                if (cells.ContainsKey(cell) && !cut.Contains(cell)) { return false; }
                Fluid fluid;
                if (fluids.TryGetValue(cell, out fluid) && fluid.source) { hit = cell; return true; }
                // Steps along the axis with the nearest boundary crossing; on ties the later axis
                // (y over x, z over either) wins.
                int axis = dt.x < dt.y
                    ? (dt.x < dt.z ? 0 : 2)
                    : (dt.y < dt.z ? 1 : 2);
                from = dt[axis];
                dt[axis] += dl[axis];
                cell[axis] += step[axis];
            }
            return false;
        }

        /// <summary>
        /// True when any part of block `c` lies within Reach of `eye`.
        /// </summary>
        static bool Reachable(Vector3 eye, Vector3Int c)
        {
            // Distance to the nearest point of the block, not its middle: the
            // block you are standing on should always count.
            var near = new Vector3(Mathf.Clamp(eye.x, c.x, c.x + 1),
                Mathf.Clamp(eye.y, c.y, c.y + 1), Mathf.Clamp(eye.z, c.z, c.z + 1));
            // Eye at (0.5, 3, 0.5) and block (0,0,0): the nearest point is (0.5, 1, 0.5), a
            // distance of 2. An eye inside the block gives 0.
            return (near - eye).magnitude <= Reach;
        }

        /// <summary>
        /// Requests variants 1 to 3 of each of the four bucket sounds, then the single clips kept
        /// in fields, yielding on each request in turn.
        /// </summary>
        private IEnumerator LoadFluidSounds()
        {
            for (int i = 1; i <= 3; i++)
            {
                yield return Clip("bucket_fill" + i + ".ogg", c => fillClips.Add(c));
                yield return Clip("bucket_fill_lava" + i + ".ogg", c => fillLavaClips.Add(c));
                yield return Clip("bucket_empty" + i + ".ogg", c => emptyClips.Add(c));
                yield return Clip("bucket_empty_lava" + i + ".ogg", c => emptyLavaClips.Add(c));
            }
            yield return Clip("lavapop.ogg", c => lavaPop = c);
            yield return Clip("lava.ogg", c => lavaAmbient = c);
            yield return Clip("water.ogg", c => waterAmbient = c);
            yield return Clip("fire.ogg", c => fireAmbient = c);
            yield return Clip("heavy_splash.ogg", c => heavySplash = c);
        }

        // Cuts the water, lava and fire strips into animation frames, once.
        // If any strip but soul fire is missing, fluids are not drawn at all.
        private bool FluidLooks()
        {
            // Runs once: later calls return the cached result, failure included, so a strip that
            // is still missing is not looked for again.
            if (looksTried) { return looksOk; }
            looksTried = true;
            // Index k follows the `sets` rows below (0 water still, 1 water flow, 2 lava still, 3
            // lava flow, 4–5 fire, 6–7 soul fire), and 8 is the soul core. DrawFluids gives sheet
            // i the material of anims[i].
            anims = new Anim[9]; // still, flow and both fires, plus the soul copy
            var sh = Shader.Find("Sprites/Default");
            // Failing here leaves looksOk false, so AnimateFluids and DrawFluids do nothing.
            if (sh == null)
            {
                Plugin.Log.LogWarning("[dungeon] fluids: no shader to draw them with");
                return false;
            }
            // Identity order: frames 0 to fr − 1 in turn.
            int[] Seq(int fr) { var o = new int[fr]; for (int j = 0; j < fr; j++) { o[j] = j; } return o; }
            // The first fire layer runs sixteen frames ahead of the second.
            var fireSeq = new int[EatTicks];
            // Step j shows frame (j + 16) mod EatTicks, so at j = EatTicks − 16 the order wraps
            // back to frame 0.
            for (int j = 0; j < EatTicks; j++) { fireSeq[j] = (j + 16) % EatTicks; }
            // Lava's still swirl plays forward and then back again.
            var lavaSeq = new int[38];
            // Frames 0–19, then 18 down to 1; the turning frames 19 and 0 each appear once per
            // 38-step cycle.
            for (int j = 0; j < 20; j++) { lavaSeq[j] = j; }
            for (int j = 0; j < 18; j++) { lavaSeq[20 + j] = 18 - j; }
            // Strip name, frame count, frame order and ticks per frame.
            var sets = new (string file, int frames, int[] order, int ticks)[]
            {
                ("water_still", EatTicks, Seq(EatTicks), 2),
                ("water_flow", EatTicks, Seq(EatTicks), 1),
                ("lava_still", 20, lavaSeq, 2),
                ("lava_flow", 16, Seq(16), 3),
                ("fire_0", EatTicks, fireSeq, 1),
                ("fire_1", EatTicks, Seq(EatTicks), 1),
                ("soul_fire_0", EatTicks, fireSeq, 1),
                ("soul_fire_1", EatTicks, Seq(EatTicks), 1)
            };
            for (int k = 0; k < sets.Length; k++)
            {
                var strip = Tex(sets[k].file);
                // Soul fire falls back to plain fire when its strip is missing.
                if (strip == null && k >= 6)
                {
                    Plugin.Log.LogWarning("[dungeon] fluids: no " + sets[k].file + ", plain fire instead");
                    anims[k] = anims[k - 2];
                    continue;
                }
                // Any other missing strip aborts with anims half filled; looksOk stays false, so
                // nothing reads them.
                if (strip == null)
                {
                    Plugin.Log.LogWarning("[dungeon] fluids: no " + sets[k].file);
                    return false;
                }
                strip = Readable(strip);
                int w = strip.width;
                int frames = sets[k].frames;
                // Frames are stacked top to bottom in the strip.
                int h = strip.height / frames;
                var t = new Texture2D[frames];
                for (int g = 0; g < frames; g++)
                {
                    // The pixel art as it is, unfiltered.
                    var frame = new Texture2D(w, h, TextureFormat.RGBA32, false)
                    { name = sets[k].file + "_" + g };
                    frame.filterMode = FilterMode.Point;
                    frame.wrapMode = TextureWrapMode.Clamp;
                    // GetPixels counts rows from the bottom, so frame 0 is the top block: with h =
                    // 16 and height 64, frame 0 reads rows 48–63 and frame 3 reads rows 0–15.
                    frame.SetPixels(strip.GetPixels(0, strip.height - (g + 1) * h, w, h));
                    frame.Apply();
                    t[g] = frame;
                }
                // The material starts on frame 0; AnimateFluids changes its mainTexture later.
                anims[k] = new Anim
                {
                    frames = t,
                    order = sets[k].order,
                    ticks = sets[k].ticks,
                    mat = new Material(sh)
                    {
                        name = "hnr_dungeon_" + sets[k].file,
                        mainTexture = t[0]
                    }
                };
                // Only the still-lava frames go into lavaFrames.
                if (k == 2) { lavaFrames.Add(t); }
            }
            // The soul flame's core: the soul strip, lifted toward white.
            var soul = anims[6];
            var core = new Texture2D[soul.frames.Length];
            for (int g = 0; g < core.Length; g++)
            {
                var px = soul.frames[g].GetPixels();
                for (int i = 0; i < px.Length; i++)
                {
                    // Moves each colour 70% of the way to white: red (1, 0.2, 0) becomes (1, 0.76,
                    // 0.7). Alpha keeps the source alpha scaled by StormWide.
                    var c = Color.Lerp(px[i], Color.white, 0.7f);
                    c.a = px[i].a * StormWide;
                    px[i] = c;
                }
                var t = new Texture2D(soul.frames[g].width, soul.frames[g].height,
                    TextureFormat.RGBA32, false) { name = "soul_core_" + g };
                t.filterMode = FilterMode.Point;
                t.wrapMode = TextureWrapMode.Clamp;
                t.SetPixels(px);
                t.Apply();
                core[g] = t;
            }
            // The core shares the soul strip's frame order and steps every tick.
            anims[8] = new Anim
            {
                frames = core,
                order = soul.order,
                ticks = 1,
                mat = new Material(sh) { name = "hnr_dungeon_soul_core", mainTexture = core[0] }
            };
            // Stores the cache and returns true in one step.
            return looksOk = true;
        }

        // Swaps each animation's frame on its shared material, then flickers
        // the glows.
        private void AnimateFluids()
        {
            // Without loaded looks the anims table may be partial, so nothing is animated.
            if (!looksOk) { return; }
            // A tick count from unscaled time, so the animations keep running while the time scale
            // is zero.
            long t = (long)(Time.unscaledTime * DeathTicks);
            foreach (var a in anims)
            {
                // Each tick shows order[(t / ticks) mod order length]: for lava still (ticks 2, 38
                // steps), t = 45 gives step 22, which is frame 16.
                int f = a.order[(int)((t / a.ticks) % a.order.Length)];
                // The material is touched only when the frame changes.
                if (f != a.shown) { a.shown = f; a.mat.mainTexture = a.frames[f]; }
            }
            FlickerGlows();
        }

        // Rebuilds the fluid meshes (the first four sheets) and the fire meshes
        // (the rest) that changed or lost their objects, then places the glows.
        private void DrawFluids()
        {
            // The flags are read and cleared before the looks check, so if the looks fail the
            // pending redraw is dropped.
            bool fluidDirty = this.fluidDirty;
            bool fireDirty = this.fireDirty;
            this.fluidDirty = this.fireDirty = false;
            if (!FluidLooks()) { return; }
            // A sheet whose object is gone is drawn again.
            for (int i = 0; i < fluidGos.Length; i++)
            {
                // Sheets below 4 are fluid, the rest fire; a destroyed object marks its whole
                // group for a redraw.
                if (fluidGos[i] == null) { if (i < 4) { fluidDirty = true; } else { fireDirty = true; } }
            }
            // Only dirty groups lose their geometry; clean sheets keep both their lists and their
            // meshes.
            for (int i = 0; i < fluidSheets.Length; i++)
            {
                if (i < 4 ? fluidDirty : fireDirty)
                {
                    var sheet = fluidSheets[i];
                    sheet.v.Clear();
                    sheet.uv.Clear();
                    sheet.col.Clear();
                    sheet.t.Clear();
                }
            }
            // Every fluid cell is redrawn, not only the cells that changed.
            if (fluidDirty) { foreach (var kv in fluids) { DrawFluid(kv.Key, kv.Value); } }
            if (fireDirty) { DrawFires(); }
            for (int i = 0; i < fluidSheets.Length; i++)
            {
                if (i < 4 ? !fluidDirty : !fireDirty) { continue; }
                var s = fluidSheets[i];
                // Objects and meshes are created on demand and then reused on later rebuilds.
                if (fluidGos[i] == null)
                {
                    var go = new GameObject("Fluid" + i) { layer = layer };
                    go.transform.SetParent(stage, false);
                    fluidMeshes[i] = new Mesh { name = "hnr_dungeon_fluid" + i };
                    // 32-bit indices so a sheet may hold more than 65535 vertices.
                    fluidMeshes[i].indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                    go.AddComponent<MeshFilter>().sharedMesh = fluidMeshes[i];
                    var r = go.AddComponent<MeshRenderer>();
                    // The material is shared with the animation, so AnimateFluids' texture swaps
                    // reach every mesh that uses it.
                    r.sharedMaterial = anims[i].mat;
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    r.receiveShadows = false;
                    fluidGos[i] = go;
                }
                Mesh m = fluidMeshes[i];
                m.Clear();
                m.SetVertices(s.v);
                m.SetUVs(0, s.uv);
                m.SetColors(s.col);
                m.SetTriangles(s.t, 0);
                m.RecalculateBounds();
                // An empty sheet is hidden rather than destroyed, so it is not taken as missing on
                // the next call.
                fluidGos[i].SetActive(s.v.Count > 0);
            }
            // Lights are placed again on every call that gets past the looks check, even when no
            // group was dirty.
            PlaceGlows();
        }

        // Surface height of a cell: 1 under more of the same fluid, otherwise
        // the fluid's own level; 0 for open space and -1 for a solid block.
        private float RenderHeight(byte kind, Vector3Int p)
        {
            Fluid f;
            // A cell holding a different fluid counts as open space, or as solid if a block is
            // there too.
            if (fluids.TryGetValue(p, out f) && f.kind == kind)
            {
                Fluid up;
                return fluids.TryGetValue(p + Vector3Int.up, out up) && up.kind == kind
                    ? 1f : f.Own;
            }
            return cells.ContainsKey(p) ? -1f : 0f;
        }

        // The corner between up to four columns: a full neighbour makes it
        // full, otherwise it is a weighted average with high surfaces weighing
        // more.
        private float Corner(byte kind, float cur, float a, float b, Vector3Int diag)
        {
            // `a` and `b` are the heights of the two edge neighbours. A full neighbour makes the
            // corner full; solid neighbours (−1) add no weight.
            if (b >= 1 || a >= 1) { return 1f; }
            float sum = 0, w = 0;
            void Add(float h)
            {
                // Heights of 0.8 and up weigh LowestPitch each; lower heights weigh 1.
                if (h >= 0.8f) { sum += h * LowestPitch; w += LowestPitch; }
                else if (h >= 0) { sum += h; w += 1f; }
            }
            // The diagonal counts only when an edge neighbour holds this fluid, so liquid never
            // leaks round a corner through two walls.
            if (b > 0 || a > 0)
            {
                float d = RenderHeight(kind, diag);
                if (d >= 1) { return 1f; }
                Add(d);
            }
            Add(cur);
            Add(b);
            Add(a);
            // For example, cur 0.4, a 0.6, b −1 and an open diagonal (0): the sum is 1.0 over a
            // weight of 3, giving about 0.33.
            return w > 0 ? sum / w : 0f;
        }

        private bool Same(byte kind, Vector3Int p)
        {
            Fluid f;
            return fluids.TryGetValue(p, out f) && f.kind == kind;
        }

        private void DrawFluid(Vector3Int c, Fluid f)
        {
            byte kind = f.kind;
            bool lava = kind == 2;
            var up = c + Vector3Int.up;
            var down = c + Vector3Int.down;
            float cur = RenderHeight(kind, c);
            var north = c + North;
            var south = c + South;
            var west = c + West;
            var east = c + East;

            // A face is drawn toward anything that is not the same fluid; an underside only when
            // the cell below is neither this fluid nor solid.
            bool top = !Same(kind, up);
            bool pour = !Same(kind, down) && !cells.ContainsKey(down);
            bool n = !Same(kind, north), s = !Same(kind, south);
            bool w = !Same(kind, west), e = !Same(kind, east);
            // A cell enclosed by the same fluid on all six sides adds nothing.
            if (!top && !pour && !n && !s && !w && !e) { return; }
            // Lava is drawn untinted; water takes the tint of its spot, darkened to 85%. Alpha is
            // forced to 1.
            var tint = lava ? Color.white : WaterTintAt(c) * 0.85f;
            tint.a = 1f;

            float h00, h10, h11, h01;
            // With the same fluid above, the column is full and all four corners sit at the top of
            // the cell.
            if (cur >= 1f) { h00 = h10 = h11 = h01 = 1f; }
            else
            {
                float n2 = RenderHeight(kind, c + North);
                float s2 = RenderHeight(kind, c + South);
                float e2 = RenderHeight(kind, c + East);
                float w2 = RenderHeight(kind, c + West);
                // h00 is used at (x, z), h10 at (x+1, z), h11 at (x+1, z+1) and h01 at (x, z+1).
                h10 = Corner(kind, cur, n2, e2, c + North + East);
                h00 = Corner(kind, cur, n2, w2, c + North + West);
                h11 = Corner(kind, cur, s2, e2, c + South + East);
                h01 = Corner(kind, cur, s2, w2, c + South + West);
            }
            float x = c.x, y = c.y, z = c.z;
            // With nothing under it the fluid's bottom is lifted a hair.
            float drop = pour ? 0.001f : 0f;
            // Kind 2 uses the lava sheets 2 and 3; any other kind uses the water sheets 0 and 1.
            var cubeSheet = fluidSheets[lava ? 2 : 0];
            var flowSheet = fluidSheets[lava ? 3 : 1];

            // A surface that is full everywhere under a solid block would be hidden, so it is
            // skipped.
            if (top && (!cells.ContainsKey(up) || Mathf.Min(Mathf.Min(h00, h01), Mathf.Min(h11, h10)) < 1f))
            {
                // Keeps even a full surface just below the plane of the block face above.
                h00 -= 0.001f; h01 -= 0.001f; h11 -= 0.001f; h10 -= 0.001f;
                var flow = FlowOf(c);
                var shade = Shade(tint, 1f);
                var a = new Vector3(x, y + h00, z);
                var b = new Vector3(x, y + h01, z + 1);
                var d = new Vector3(x + 1, y + h11, z + 1);
                var q = new Vector3(x + 1, y + h10, z);
                // Still fluid uses the still art with the full texture square.
                if (flow.x == 0 && flow.z == 0)
                {
                    cubeSheet.Quad(a, b, d, q,
                        new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0), shade);
                }
                else
                {
                    // Turned so the flow art runs along the current.
                    float ang = Mathf.Atan2(flow.z, flow.x) - Mathf.PI / 2;
                    // The UV corners are 0.5 ± (oy ± ox), a square of the centre half of the
                    // texture, turned by the angle. Flow along +x gives ang = −π/2, ox = −0.25 and
                    // oy = 0, so the UVs are (0.75, 0.25), (0.25, 0.25), (0.25, 0.75) and (0.75,
                    // 0.75).
                    float ox = Mathf.Sin(ang) * 0.25f, oy = Mathf.Cos(ang) * 0.25f;
                    flowSheet.Quad(a, b, d, q,
                        new Vector2(0.5f + (-oy - ox), 0.5f + (-oy + ox)),
                        new Vector2(0.5f + (-oy + ox), 0.5f + (oy + ox)),
                        new Vector2(0.5f + (oy + ox), 0.5f + (oy - ox)),
                        new Vector2(0.5f + (oy - ox), 0.5f + (-oy - ox)),
                        shade);
                }
            }
            // The vertices wind opposite to the top quad so this face points down; it is shaded to
            // half brightness.
            if (pour)
            {
                // The underside of a fluid with nothing below it.
                cubeSheet.Quad(
                    new Vector3(x, y + drop, z), new Vector3(x + 1, y + drop, z),
                    new Vector3(x + 1, y + drop, z + 1), new Vector3(x, y + drop, z + 1),
                    new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1),
                    Shade(tint, 0.5f));
            }
            // Side faces toward open neighbours, from the corner heights down
            // to the bottom, drawn with the flow art.
            for (int side = 0; side < 4; side++)
            {
                // Per side: the corner heights at its left and right ends, their x and z, an inset
                // of 0.001 into the cell, whether the side is open, and the neighbour cell.
                float hl, hr, xl, xr, zl, zr; bool draw; Vector3Int other;
                switch (side)
                {
                    case 0: hl = h00; hr = h10; xl = x; xr = x + 1; zl = zr = z + 0.001f; draw = n; other = north; break;
                    case 1: hl = h11; hr = h01; xl = x + 1; xr = x; zl = zr = z + 1 - 0.001f; draw = s; other = south; break;
                    case 2: hl = h01; hr = h00; xl = xr = x + 0.001f; zl = z + 1; zr = z; draw = w; other = west; break;
                    default: hl = h10; hr = h11; xl = xr = x + 1 - 0.001f; zl = z; zr = z + 1; draw = e; other = east; break;
                }
                // A solid neighbour hides the face; a neighbour holding a different fluid does
                // not.
                if (!draw || cells.ContainsKey(other)) { continue; }
                // North and south faces at 0.8 brightness, west and east at 0.6.
                var shade = Shade(tint, side < 2 ? 0.8f : 0.6f);
                // Uses the left half of the flow art. v runs from (1 − h) / 2 down to 0.5, so a
                // lower surface crops the art from the top: h = 1 starts at 0 and h = 0.5 starts
                // at 0.25.
                flowSheet.Quad(
                    new Vector3(xl, y + hl, zl), new Vector3(xr, y + hr, zr),
                    new Vector3(xr, y + drop, zr), new Vector3(xl, y + drop, zl),
                    new Vector2(0, (1 - hl) / 2), new Vector2(0.5f, (1 - hr) / 2),
                    new Vector2(0.5f, 0.5f), new Vector2(0, 0.5f), shade);
            }
        }

        #region glows
        private static Color Shade(Color k, float s)
        {
            // Scales colour, keeps alpha.
            return new Color(k.r * s, k.g * s, k.b * s, k.a);
        }

        /// <summary>
        /// Point lights over the biggest glowing patches of lava and fire,
        /// largest first, up to MostGlows of them.
        /// </summary>
        void PlaceGlows()
        {
            var glow = default(GlowPatches);
            glow.patches = new Dictionary<Vector3Int, (Vector3, int, bool)>();
            // Only lava with no lava above counts, so each lava column adds its surface once.
            foreach (var kv in fluids)
                if (kv.Value.kind == 2 && !Same(2, kv.Key + Vector3Int.up))
                { AddGlowPatch(kv.Key, false, ref glow); }
            foreach (var k in fires.Keys) { AddGlowPatch(k, true, ref glow); }
            var lit = new HashSet<Vector3Int>();
            foreach (var k in soulFires.Keys)
            {
                AddGlowPatch(k, true, ref glow);
                // Each soul fire's cell, floored to groups of four blocks: (−1, 5, 9) gives (−1,
                // 1, 2). Patches whose key matches one of these get the soul colour.
                lit.Add(new Vector3Int(Mathf.FloorToInt(k.x / 4f), Mathf.FloorToInt(k.y / 4f), Mathf.FloorToInt(k.z / 4f)));
            }

            var ordered = new List<(Vector3 c, int n, bool big, bool eye)>();
            foreach (var p in glow.patches)
                ordered.Add((p.Value.Item1 / p.Value.Item2, p.Value.Item2, p.Value.Item3, lit.Contains(p.Key)));
            // Largest patches first; List.Sort is unstable, so patches of equal size may come in
            // any order.
            ordered.Sort((a, b) => b.n.CompareTo(a.n));

            glowing.Clear();
            // Runs over the larger of the two lists so that pooled lights past the wanted count
            // are switched off.
            for (int i = 0; i < Mathf.Max(ordered.Count, glows.Count); i++)
            {
                if (i >= ordered.Count || i >= MostGlows)
                {
                    if (i < glows.Count && glows[i] != null) { glows[i].enabled = false; }
                    continue;
                }
                // Pooled: a rebuild turns spare lights off rather than
                // destroying them.
                if (i >= glows.Count || glows[i] == null)
                {
                    var go = new GameObject("Glow") { layer = layer };
                    go.transform.SetParent(stage, false);
                    var light = go.AddComponent<Light>();
                    light.type = LightType.Point;
                    light.shadows = LightShadows.None;
                    light.cullingMask = 1 << layer;
                    if (i >= glows.Count) { glows.Add(light); } else { glows[i] = light; }
                }
                var l = glows[i];
                l.enabled = true;
                // Placed 0.7 above the patch centre.
                l.transform.localPosition = ordered[i].c + Vector3.up * 0.7f;
                // Bigger patches reach further and burn brighter.
                var big = ordered[i].big;
                l.color = ordered[i].eye
                    ? new Color(EyePop, 0.75f, 1f)
                    : big ? new Color(1f, PlayedWide, 0.38f) : new Color(1f, 0.5f, 0.18f);
                // Range 5 + min(4, 0.4n): 3 cells give 6.2, and 10 or more give 9. Intensity 1.1 +
                // min(0.6, 0.05n): 4 cells give 1.3, and 12 or more give 1.7.
                l.range = 5f + Mathf.Min(4f, ordered[i].n * 0.4f);
                float baked = 1.1f + Mathf.Min(0.6f, ordered[i].n * 0.05f);
                l.intensity = baked;
                // The phase i × 7.31 gives each light its own slice of the noise. The last value,
                // taken from the patch's big flag, picks the fast flicker in FlickerGlows.
                glowing.Add((l, baked, i * 7.31f, big));
            }
        }

        // Each light follows its own noise curve: fire flickers fast and
        // strongly, lava barely moves.
        void FlickerGlows()
        {
            var t = Time.unscaledTime;
            foreach (var g in glowing)
            {
                var l = g.l;
                if (l == null) { continue; }
                // Each frame's intensity is computed from the stored base, not from the last
                // value, so it never drifts. The slow curve stays near 0.93 to 1.07 times the
                // base.
                l.intensity = g.i * (g.fire
                        ? 0.85f + Mathf.PerlinNoise(g.phase, t * 6f) * MouseShare
                        : 0.93f + Mathf.PerlinNoise(g.phase, t * 1.3f) * 0.14f);
            }
        }

        // Whether the current mine is a forest mine, marked by its theme's
        // dig kind.
        bool ForestHere()
        {
            // The theme index is clamped, so out-of-range values use the first or last theme.
            return mine != null && Themes[Mathf.Clamp(mine.theme, 0, Themes.Length - 1)].dig == 6;
        }

        // The biome to plant: the one asked for when it is a forest biome,
        // otherwise whichever one the seed picks.
        private static string ForestBiomeFor(int seed, string asked)
        {
            if (Array.IndexOf(ForestBiomes, asked) >= 0) { return asked; }
            // The same seed always picks the same biome when the one asked for is not a forest
            // biome.
            return ForestBiomes[Hash(seed, 7, 7, 7) % (uint)ForestBiomes.Length];
        }

        // The wood each forest biome is built from.
        static string BiomeWood(string biome)
        {
            switch (biome)
            {
                case "birch_forest":
                case "old_growth_birch_forest": return "birch";
                case "taiga":
                case "snowy_taiga":
                case "windswept_forest": return "spruce";
                case "sparse_jungle": return "jungle";
                case "savanna": return "acacia";
                case "cherry_grove": return "cherry";
                case "mangrove_swamp": return "mangrove";
                case "pale_garden": return "pale_oak";
                // Any other name, "swamp" and "flower_forest" among them, builds from oak.
                default: return "oak";
            }
        }

        // The swamp biomes.
        static bool Swampy(string biome)
        {
            return biome == "swamp" || biome == "mangrove_swamp";
        }

        // A mine's theme dressed for a forest biome: the biome's planks and
        // logs for bridges, and mud or dirt for ground.
        static Theme ForestTheme(Theme th, string biome)
        {
            var wood = BiomeWood(biome);
            // Only the fields listed are carried over. The bridge list holds planks twice and the
            // log once.
            return new Theme
            {
                name = th.name,
                dig = th.dig, coal = th.coal, iron = th.iron, copper = th.copper, gold = th.gold,
                bridge = new[] { wood + "_planks", wood + "_planks", wood + "_log" },
                ground = biome == "mangrove_swamp" ? "mud" : "dirt",
                swampy = Swampy(biome)
            };
        }

        // Picks a tree kind for the biome, weighted by chance.
        static string ForestTree(string biome, System.Random rng)
        {
            // One draw is made even for biomes with a fixed tree, so each call advances the
            // generator by one draw. Windswept with 0.7 gives fancy_oak.
            var pick = rng.NextDouble();
            switch (biome)
            {
                case "birch_forest": return "birch";
                case "old_growth_birch_forest": return pick < 0.5 ? "super_birch" : "birch";
                case "taiga":
                case "snowy_taiga": return pick < 1.0 / 3 ? "pine" : "spruce";
                case "windswept_forest": return pick < 0.666 ? "spruce" : pick < 0.766 ? "fancy_oak" : "oak";
                case "sparse_jungle": return pick < 0.1 ? "fancy_oak" : pick < 0.55 ? "jungle_bush" : "jungle_tree";
                case "savanna": return pick < 0.8 ? "acacia" : "oak";
                case "cherry_grove": return "cherry";
                case "swamp": return "swamp_oak";
                case "mangrove_swamp": return pick < 0.85 ? "tall_mangrove" : "mangrove";
                case "pale_garden": return "pale_oak";
                default: return pick < 0.2 ? "birch" : pick < 0.3 ? "fancy_oak" : "oak";
            }
        }

        /// <summary>
        /// How many trees a biome aims for; other biomes aim for 4.
        /// </summary>
        static int ForestCount(string biome)
        {
            switch (biome)
            {
                case "savanna": case "cherry_grove": case "pale_garden": case "swamp": return 2;
                case "snowy_taiga": case "taiga": case "flower_forest":
                case "sparse_jungle": case "windswept_forest": case "mangrove_swamp": return 3;
                default: return 4;
            }
        }

        // The least distance between two trees, by biome.
        static float ForestSpacing(string biome)
        {
            switch (biome)
            {
                case "savanna": case "cherry_grove": case "pale_garden": return 6f;
                case "snowy_taiga": case "taiga": case "windswept_forest": case "mangrove_swamp": return 5.5f;
                // Other biomes space trees by Reach.
                default: return Reach;
            }
        }

        void Forest(int seed, string biome, Vector2 entry)
        {
            var plan = new ForestPlan();
            plan.world = this;
            // The generator depends only on the seed, so the same seed and ground give the same
            // forest.
            var rng = new System.Random(seed ^ 2003136356);
            plan.tops = MineTops();
            // Features in an order that does not depend on dictionary iteration.
            var cols = new List<Vector2Int>(plan.tops.Keys);
            // Sorting by x, then y, makes the tree placement independent of dictionary order.
            cols.Sort((a, b) => a.x != b.x ? a.x.CompareTo(b.x) : a.y.CompareTo(b.y));
            // The top dirt block of each column becomes grass.
            var grass = StateOf("grass_block");
            foreach (var c in cols)
            {
                var top = new Vector3Int(c.x, plan.tops[c], c.y);
                Cell cell;
                if (cells.TryGetValue(top, out cell) && cell.id == "dirt") { cell.id = "grass_block"; cell.state = grass; }
            }
            // Tree sites away from the entry, in shuffled order.
            var sites = new List<Vector2Int>();
            foreach (var c in cols)
            {
                if (plan.Stands(c, plan.tops[c]))
                {
                    var at = new Vector2(c.x + 0.5f, c.y + 0.5f);
                    // Only columns whose centre is more than 4 blocks from the entry are sites.
                    if ((at - entry).magnitude > 4f) { sites.Add(c); }
                }
            }
            // Fisher–Yates shuffle driven by the seeded generator.
            for (int i = sites.Count - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                var t = sites[i]; sites[i] = sites[j]; sites[j] = t;
            }
            int want = ForestCount(biome);
            int had = 0;
            plan.apart = ForestSpacing(biome);
            var placed = new List<Vector2>();
            var quartz = new List<Vector3Int>();
            foreach (var c in sites)
            {
                // With too few good sites, fewer trees than wanted are planted.
                if (had >= want) { break; }
                var at = new Vector2(c.x + 0.5f, c.y + 0.5f);
                // Too near a tree already placed.
                if (placed.Exists(p => (p - at).magnitude < plan.apart)) { continue; }
                var floor = plan.tops[c];
                // The tree kind is drawn even for sites rejected below, which also advances the
                // generator.
                var grow = ForestTree(biome, rng);
                // A pale oak needs the three neighbouring columns to stand too.
                if (grow == "pale_oak" &&
                    (!plan.Stands(c + new Vector2Int(1, 0), floor) ||
                     !plan.Stands(c + new Vector2Int(0, -1), floor) ||
                     !plan.Stands(c + new Vector2Int(1, -1), floor))) { continue; }
                // A failed grow skips the site and does not count toward the total.
                if (!GrowNatural(grow, new Vector3Int(c.x, floor + 1, -c.y), rng)) { continue; }
                placed.Add(at); had++;
                // Records each pale oak's floor for PlantHearts.
                if (grow == "pale_oak") { quartz.Add(new Vector3Int(c.x, floor, c.y)); }
            }
            if (biome == "pale_garden") { PlantHearts(seed, quartz); }
            // The ground cover comes last.
            int plants = Cover(seed, biome);
            Plugin.Log.LogInfo(string.Format("[dungeon] forest: {0}, {1} trees, {2} plants", biome, had, plants));
        }
        #endregion
    }
}
