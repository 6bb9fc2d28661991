using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using DG.Tweening;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rewired;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Random = UnityEngine.Random;
using Object = UnityEngine.Object;

namespace HerobrineNotRemoved
{
    public partial class DungeonWorld : MonoBehaviour
    {
        private int SpreadDelay(Vector3Int c, Fluid cur, Fluid next)
        {
            int dur = TickDelay(cur.kind);
            if (cur.kind == LavaKind && !cur.Empty && !next.Empty && !cur.falling && !next.falling)
            {
                Fluid up;
                // 1 when the cell above holds the same kind as next, so it counts as a full
                // column. Otherwise next's own height.
                float uph = fluids.TryGetValue(c + Vector3Int.up, out up) && up.kind == next.kind ? 1f : next.Own;
                // Lava rising above the cell's current height is slowed fourfold three times out
                // of four.
                if (uph > FluidHeight(c) && fluidRng.Next(4) != 0) dur *= 4;
            }
            return dur;
        }


        // The fluid a cell gets from its neighbours: water between two sources over ground or a source
        // becomes a source, fluid above makes it fall, otherwise it's a step weaker than its strongest side
        Fluid NewLiquid(Vector3Int c, byte kind)
        {
            int most = 0, sources = 0;
            foreach (Vector3Int h in Horizontal)
            {
                if (fluids.TryGetValue(c + h, out Fluid side) && side.kind == kind)
                {
                    if (side.source) sources++;
                    most = Mathf.Max(most, (int)side.amount);
                }
            }
            // Only water makes new sources, and only over a block or over another water source.
            if (sources >= 2 && kind == WaterKind)
            {
                Vector3Int below = c + Vector3Int.down;
                if (cells.ContainsKey(below) || IsSourceOf(below, kind)) return SourceOf(kind);
            }
            // Fluid of the same kind above makes a falling cell of 8, whatever the sides hold.
            if (fluids.TryGetValue(c + Vector3Int.up, out Fluid above) && above.kind == kind)
                return Flowing(kind, 8, true);
            // A side at 7 with a drop-off of 2 gives 5. Nothing is left at zero or below.
            int left = most - DropOff(kind);
            if (left > 0) return Flowing(kind, left, false);
            return new Fluid();
        }


        // Down first; sideways only if it can't fall, or it's a source, or it sits on solid ground
        void Spread(Vector3Int c, Fluid fs)
        {
            if (fs.Empty) return;
            Vector3Int below = c + Vector3Int.down;
            Fluid there = FluidAt(below);
            if (CanMaybePass(fs.kind, below, there))
            {
                Fluid next = NewLiquid(below, fs.kind);
                if (CanBeReplacedWith(there, below, next.kind, Vector3Int.down))
                {
                    SpreadTo(below, Vector3Int.down, next, fs.kind);
                    // A falling cell among three or more sources still spreads sideways as well.
                    if (SourceNeighbours(c, fs.kind) >= 3) SpreadToSides(c, fs);
                    return;
                }
            }
            // Flowing fluid over a hole only falls. Sources spread sideways anyway.
            if (fs.source || !IsHole(fs.kind, c)) SpreadToSides(c, fs);
        }


        int SourceNeighbours(Vector3Int c, byte kind)
        {
            int n = 0;
            foreach (Vector3Int h in Horizontal)
                if (IsSourceOf(c + h, kind)) n++;
            return n;
        }


        void SpreadToSides(Vector3Int c, Fluid fs)
        {
            // Falling fluid spreads out at 7, whatever its own amount.
            int left = fs.falling ? 7 : fs.amount - DropOff(fs.kind);
            if (left <= 0) return;
            Dictionary<Vector3Int, Fluid> spread = GetSpread(c, fs.kind);
            // spread is GetSpread's shared map. SpreadOrder fixes the order the chosen sides are
            // filled in.
            foreach (Vector3Int dir in SpreadOrder)
                if (spread.TryGetValue(dir, out Fluid f)) SpreadTo(c + dir, dir, f, fs.kind);
        }


        void SpreadTo(Vector3Int at, Vector3Int dir, Fluid f, byte from)
        {
            // Lava falling into water turns it to stone
            if (from == LavaKind && dir == Vector3Int.down && fluids.TryGetValue(at, out Fluid there) && there.kind == WaterKind)
            {
                FluidBlock(at, "stone");
                Fizz(at);
                return;
            }
            // Lava reaching a fire or any fluid cell plays the fizz and then still takes the cell.
            if (from == LavaKind && (fires.ContainsKey(at) || fluids.ContainsKey(at))) Fizz(at);
            SetFluid(at, f);
        }


        bool CanMaybePass(byte kind, Vector3Int to, Fluid there)
        {
            // Only a source of the same kind or a fluid wall stops the fluid. Flowing cells of
            // either kind can be entered.
            return (there.kind != kind || !there.source) && !FluidWall(to);
        }


        bool CanBeReplacedWith(Fluid there, Vector3Int at, byte incoming, Vector3Int dir)
        {
            if (there.Empty) return true;
            // Water only yields to a different fluid coming down onto it.
            if (there.kind == WaterKind) return dir == Vector3Int.down && incoming != WaterKind;
            // Another fluid is only replaced by water, and only where its height is at least
            // 0.44444445.
            return FluidHeight(at) >= 0.44444445f && incoming == WaterKind;
        }


        bool IsHole(byte kind, Vector3Int c)
        {
            return !FluidWall(c) && !FluidWall(c + Vector3Int.down);
        }


        // The sides that lead soonest to a place the fluid can fall through
        Dictionary<Vector3Int, Fluid> GetSpread(Vector3Int c, byte kind)
        {
            // Both maps are fields reused on every call. The returned map is only good until the
            // next GetSpread.
            spreadMap.Clear();
            holeCache.Clear();
            int best = 1000;
            foreach (Vector3Int dir in Horizontal)
            {
                Vector3Int to = c + dir;
                Fluid there = FluidAt(to);
                if (!CanMaybePass(kind, to, there)) continue;
                Fluid next = NewLiquid(to, kind);
                // A side that is itself over a hole has distance 0. Otherwise it's how many
                // further steps lead to one, or 1000 when none is found within range.
                int dist = CachedHole(kind, to, c.y) ? 0 : SlopeDistance(kind, to, 1, -dir, c.y);
                // A shorter distance drops the sides kept so far. Equal distances are all kept.
                if (dist < best) spreadMap.Clear();
                if (dist <= best)
                {
                    // best drops even when this side can't take the fluid, so such a side still
                    // shuts out farther sides.
                    if (CanBeReplacedWith(there, to, next.kind, dir)) spreadMap[dir] = next;
                    best = dist;
                }
            }
            return spreadMap;
        }


        bool CachedHole(byte kind, Vector3Int c, int y)
        {
            // Keyed by column alone, because every hole test in one search uses the same height y.
            Vector2Int key = new Vector2Int(c.x, c.z);
            if (!holeCache.TryGetValue(key, out bool hole))
                holeCache[key] = hole = IsHole(kind, new Vector3Int(c.x, y, c.z));
            return hole;
        }


        int SlopeDistance(byte kind, Vector3Int at, int depth, Vector3Int from, int y)
        {
            int best = 1000;
            foreach (Vector3Int dir in Horizontal)
            {
                // from is the way back to the cell this step came from, which is never searched
                // again.
                if (dir == from) continue;
                Vector3Int to = at + dir;
                if (!CanMaybePass(kind, to, FluidAt(to))) continue;
                // A hole right next to this cell is the nearest one reachable through it, so the
                // search returns at once.
                if (CachedHole(kind, to, y)) return depth;
                // Depth is capped by SlopeFind. Past the cap a branch gives 1000.
                if (depth < SlopeFind(kind))
                    best = Mathf.Min(best, SlopeDistance(kind, to, depth + 1, -dir, y));
            }
            return best;
        }


        // The way the fluid in a cell runs: towards lower neighbours, and down a wall when it's falling
        Vector3 FlowOf(Vector3Int c)
        {
            if (!fluids.TryGetValue(c, out Fluid fs)) return Vector3.zero;
            float fx = 0f, fz = 0f;
            foreach (Vector3Int h in Horizontal)
            {
                Vector3Int n = c + h;
                Fluid side = FluidAt(n);
                if (!side.Empty && side.kind != fs.kind) continue;
                float own = side.Own;
                float drop = 0f;
                if (own == 0f)
                {
                    if (!cells.ContainsKey(n))
                    {
                        Fluid under = FluidAt(n + Vector3Int.down);
                        if (under.Empty || under.kind == fs.kind)
                        {
                            own = under.Own;
                            // An open side over fluid counts as a drop down to the lower cell.
                            // With an own height of 0.8 and 0.5 below, drop is 0.8 - (0.5 -
                            // 0.8888889) = 1.1888889.
                            if (own > 0f) drop = fs.Own - (own - 0.8888889f);
                        }
                    }
                }
                else drop = fs.Own - own;
                fx += h.x * drop;
                fz += h.z * drop;
            }
            Vector3 flow = new Vector3(fx, 0f, fz);
            if (fs.falling)
            {
                foreach (Vector3Int h in Horizontal)
                {
                    Vector3Int n = c + h;
                    if (SolidFace(n, fs.kind) || SolidFace(n + Vector3Int.up, fs.kind))
                    {
                        // The sideways part is made unit length first, so the downward 6 outweighs
                        // it along a wall.
                        flow = Norm(flow) + new Vector3(0f, -6f, 0f);
                        break;
                    }
                }
            }
            return Norm(flow);
        }


        bool SolidFace(Vector3Int p, byte kind)
        {
            return (!fluids.TryGetValue(p, out Fluid f) || f.kind != kind) && cells.ContainsKey(p);
        }


        static Vector3 Norm(Vector3 v)
        {
            return v.magnitude < 1e-5f ? Vector3.zero : v.normalized;
        }


        // Runs the world's game ticks for the frame, at most four at a time
        void WorldTick(float dt, ENT_Player pl)
        {
            worldClock += dt * 20f;
            int n = 0;
            // At most four ticks run per frame, and a death stops the rest.
            while (worldClock >= 1f && n++ < 4)
            {
                worldClock--;
                worldTick++;
                RunFireTicks();
                RunFluidTicks();
                RandomTicks();
                RunLeafTicks();
                GrowTicks();
                AmbientTick();
                FallTicks();
                HurtTick(pl);
                if (dying) break;
            }
            // A backlog beyond one tick is dropped instead of being caught up later.
            if (worldClock > 1f) worldClock = 0f;
            // What's left of the tick places falling things between their tick positions.
            PoseFalling(Mathf.Clamp01(worldClock));
            SaveChanges();
            if (fluidDirty || fireDirty) DrawFluids();
            AnimateFluids();
        }


        // How many tries of chance p miss before the next hit
        static int Misses(System.Random rng, double p)
        {
            // Number of failed tries before the first hit with chance p, drawn in one step through
            // the inverse of the geometric distribution. 1 - NextDouble lies in (0, 1], so the log
            // is defined. For example, with p 0.5 and a draw of 0.8, log(0.2) / log(0.5) is 2.32,
            // which gives 2 misses.
            double n = Math.Floor(Math.Log(1d - rng.NextDouble()) / Math.Log(1d - p));
            // Capped so the cast stays within int and the later decrements can't wrap.
            return n >= 1073741823d ? 1073741823 : (int)n;
        }


        /// <summary>
        /// One counter covers every cell that calls with it. Each call is one try with chance p,
        /// and a new gap is drawn only after a hit, so there's no random number per cell.
        /// </summary>
        bool Comes(ref int miss, double p)
        {
            if (miss < 0) miss = Misses(fluidRng, p);
            // Returns true on the call where the counter reaches zero. The counter then goes to
            // -1, which forces a new draw next time.
            return miss-- == 0;
        }


        void RandomTicks()
        {
            lavaNow.Clear();
            // The lava cells are collected first, because a random tick can change fluids during
            // the loop. Each one is checked again before it ticks.
            foreach (KeyValuePair<Vector3Int, Fluid> kv in fluids)
                if (kv.Value.kind == LavaKind && Comes(ref lavaMiss, 0.000732421875)) lavaNow.Add(kv.Key);
            foreach (Vector3Int c in lavaNow)
                if (fluids.TryGetValue(c, out Fluid fs) && fs.kind == LavaKind) LavaRandomTick(c);
        }


        // Pops and hisses from lava with air above it, trickles from flowing water, crackling fires -
        // only within sixteen blocks of the eye
        void AmbientTick()
        {
            Vector3 eye = pos + Vector3.up * EyeHeight;
            foreach (KeyValuePair<Vector3Int, Fluid> kv in fluids)
            {
                // The chance is taken before the distance test, so each cell's chance doesn't
                // depend on where the player stands.
                if (!Comes(ref fluidNoiseMiss, 0.0204)) continue;
                Vector3Int c = kv.Key;
                Vector3 mid = (Vector3)c + Vector3.one * 0.5f;
                // 256 is 16 squared, so this is sixteen blocks.
                if ((mid - eye).sqrMagnitude > 256f) continue;
                Fluid fs = kv.Value;
                if (fs.kind == LavaKind)
                {
                    Vector3Int above = c + Vector3Int.up;
                    if (cells.ContainsKey(above) || fluids.ContainsKey(above)) continue;
                    if (fluidRng.Next(100) == 0)
                    {
                        PlayAt(lavaPop, mid, 0.2f + (float)fluidRng.NextDouble() * 0.2f, 0.9f + (float)fluidRng.NextDouble() * 0.15f);
                        Texture2D tex = lavaFrames.Count > 0 && lavaFrames[0].Length != 0 ? lavaFrames[0][0] : null;
                        Fling(tex, new Vector3(c.x + (float)fluidRng.NextDouble(), c.y + 1f, c.z + (float)fluidRng.NextDouble()),
                            new Vector3(Rnd(0.06f), 0.25f + (float)fluidRng.NextDouble() * 0.15f, Rnd(0.06f)), 0.07f, 1f);
                    }
                    if (fluidRng.Next(200) == 0)
                        PlayAt(lavaAmbient, mid, 0.2f + (float)fluidRng.NextDouble() * 0.2f, 0.9f + (float)fluidRng.NextDouble() * 0.15f);
                }
                else if (!fs.source && !fs.falling && fluidRng.Next(64) == 0)
                    PlayAt(waterAmbient, mid, 0.75f + (float)fluidRng.NextDouble() * 0.25f, 0.5f + (float)fluidRng.NextDouble());
            }
            foreach (Vector3Int c in fires.Keys)
            {
                if (!Comes(ref fireNoiseMiss, 0.0008500000000000001)) continue;
                Vector3 mid = (Vector3)c + Vector3.one * 0.5f;
                if ((mid - eye).sqrMagnitude <= 256f)
                    PlayAt(fireAmbient, mid, 1f + (float)fluidRng.NextDouble(), (float)fluidRng.NextDouble() * 0.7f + 0.3f);
            }
        }


        // A sound at a point, fading out with the distance from the eye
        void PlayAt(AudioClip c, Vector3 at, float vol = 1f, float pitch = 1f)
        {
            if (c == null || settling || !inside) return;
            float dist = (at - (pos + Vector3.up * EyeHeight)).magnitude;
            // A vol above 1 widens the range but is capped at 1 for loudness. With vol 1.5 at
            // three-quarters of 1.5 * 16, the sound plays at 0.25.
            float fade = 1f - dist / (16f * Mathf.Max(1f, vol));
            if (fade <= 0f) return;
            PlayLoose(c, Mathf.Min(1f, vol) * fade, pitch);
        }


        // Keeps only the sources and lets the fluids flow out from them until nothing's left to run
        void Settle()
        {
            List<Vector3Int> flowing = new List<Vector3Int>();
            foreach (KeyValuePair<Vector3Int, Fluid> kv in fluids)
                if (!kv.Value.source) flowing.Add(kv.Key);
            foreach (Vector3Int c in flowing) fluids.Remove(c);
            fluidDue.Clear();
            // settling mutes PlayAt while the fluids run.
            settling = true;
            try
            {
                foreach (Vector3Int c in new List<Vector3Int>(fluids.Keys)) Wake(c);
                // Jumps the clock straight to the earliest due tick instead of stepping through
                // idle ticks, for at most 4000 rounds.
                for (int n = 0; fluidDue.Count > 0 && n < 4000; n++)
                {
                    long next = long.MaxValue;
                    foreach (var due in fluidDue.Values) next = Math.Min(next, due.Item1);
                    worldTick = Math.Max(worldTick, next);
                    RunFluidTicks();
                }
                if (fluidDue.Count > 0)
                    Plugin.Log.LogWarning("[dungeon] the fluids did not settle: " + fluidDue.Count + " still to run");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[dungeon] settling the fluids: " + e);
            }
            // Reset outside the try, so the sounds come back even after an error.
            settling = false;
            fluidDirty = true;
        }


        // Drops the fluids and fires on the island, or everywhere else
        void ClearFluids(bool island)
        {
            List<Vector3Int> gone = new List<Vector3Int>();
            foreach (Vector3Int c in fluids.Keys)
                if (OnIsland(c) == island) gone.Add(c);
            foreach (Vector3Int c in gone)
            {
                fluids.Remove(c);
                // Pending ticks go too, so none run on cells that were removed.
                fluidDue.Remove(c);
            }
            gone.Clear();
            foreach (Vector3Int c in fires.Keys)
                if (OnIsland(c) == island) gone.Add(c);
            foreach (Vector3Int c in gone)
            {
                fires.Remove(c);
                fireDue.Remove(c);
            }
            fluidDirty = fireDirty = true;
        }


        void ScanFluids()
        {
            waterDepth = lavaDepth = 0f;
            eyeWater = eyeLava = false;
            Vector3 wFlow = Vector3.zero, lFlow = Vector3.zero;
            int wN = 0, lN = 0;
            // The body sticks out sideways past its centre - a corner can be in the fluid while the
            // middle isn't
            Vector3 lo = pos - new Vector3(Half - 0.001f, -0.001f, Half - 0.001f);
            Vector3 hi = pos + new Vector3(Half - 0.001f, Height - 0.001f, Half - 0.001f);
            int ex = Mathf.FloorToInt(pos.x), ez = Mathf.FloorToInt(pos.z);
            float eye = pos.y + EyeHeight;
            if (fluids.Count > 0)
            {
                // CeilToInt(hi) - 1 is the last cell the box overlaps.
                for (int x = Mathf.FloorToInt(lo.x); x <= Mathf.CeilToInt(hi.x) - 1; x++)
                    for (int y = Mathf.FloorToInt(lo.y); y <= Mathf.CeilToInt(hi.y) - 1; y++)
                        for (int z = Mathf.FloorToInt(lo.z); z <= Mathf.CeilToInt(hi.z) - 1; z++)
                        {
                            Vector3Int c = new Vector3Int(x, y, z);
                            if (!fluids.TryGetValue(c, out Fluid fs)) continue;
                            float top = y + FluidHeight(c);
                            if (top < lo.y) continue;
                            bool water = fs.kind == WaterKind;
                            // Depth keeps the deepest value found so far across the cells.
                            float depth = Mathf.Max(top - pos.y, water ? waterDepth : lavaDepth);
                            // The eye only counts in the column under the body's centre.
                            if (x == ex && z == ez && eye >= y && eye <= top)
                            {
                                if (water) eyeWater = true; else eyeLava = true;
                            }
                            Vector3 f = FlowOf(c);
                            // Shallow fluid pushes less, in proportion to its depth.
                            if (depth < 0.4f) f *= depth;
                            if (water) { waterDepth = depth; wFlow += f; wN++; }
                            else { lavaDepth = depth; lFlow += f; lN++; }
                        }
            }
            waterPush = Current(wFlow, wN, 0.014f);
            lavaPush = Current(lFlow, lN, 0.0023333333f);
        }


        Vector3 Current(Vector3 sum, int count, float scale)
        {
            if (count == 0 || sum.sqrMagnitude < 1e-5f) return Vector3.zero;
            Vector3 push = sum / count * scale;
            // A body that's standing still gets at least a small push, so it doesn't stay stuck
            if (Mathf.Abs(vel.x / 20f) < 0.003f && Mathf.Abs(vel.z / 20f) < 0.003f &&
                push.magnitude < 0.0045f)
                push = push.normalized * 0.0045f;
            return push;
        }


        bool InWater { get { return waterDepth > 0f; } }
        bool InLava { get { return lavaDepth > 0f; } }
        bool BodyInFluid(bool lava, out float depth)
        {
            depth = lava ? lavaDepth : waterDepth;
            return depth > 0f;
        }
        // The eye, not the feet
        bool EyeInWater() { return eyeWater; }


        // Gravity, drag and the fluid itself: what the liquid in the way does to the body, and the
        // jump/sink input it adds - applied before the collisions, not after
        bool FluidMove(float dt, Vector3 wish, bool jump, bool input, bool moving)
        {
            if (!InWater && !InLava) return false;
            float ticks = dt * 20f;
            // The body's own horizontal push: the walk/run input (slower while sneaking, eating or
            // using an item) and the current it's being carried by
            Vector3 push = (moving
                ? wish.normalized * 0.02f * (sneaking ? 0.3f : 1f) * ((eating != null || Using) ? 0.2f : 1f)
                : Vector3.zero)
                + (InWater ? waterPush : lavaPush);
            // Which way vertically: swim up when jumping, or sink when sneaking in water
            float up = 0f;
            if (jump)
            {
                float depthUnder = InLava ? lavaDepth : waterDepth;
                // Off the ground or deeper than 0.4 the body swims up. Only standing in shallow
                // fluid gives a real jump.
                if (!grounded || depthUnder > 0.4f) up = 0.04f;
                else if (grounded) { vel.y = JumpSpeed; Tire(0.05f); }
            }
            else if (input && sneaking && InWater) up = -0.04f;
            float ah, av, drag;
            if (InWater)
            {
                ah = sprinting ? 0.9f : 0.8f;
                av = 0.8f;
                drag = sprinting ? 0f : 0.005f;
            }
            else if (lavaDepth <= 0.4f)
            {
                ah = 0.5f;
                av = 0.8f;
                drag = 0.024999999f;
            }
            else
            {
                ah = av = 0.5f;
                drag = 0.02f;
            }
            // The per-tick factors are raised to the number of ticks in this frame, so the slowing
            // is the same at any frame rate.
            float dh = Mathf.Pow(ah, ticks), dv = Mathf.Pow(av, ticks);
            // Target speed the horizontal drag settles at: per tick v = (v + push) * ah has the
            // fixed point push * ah / (1 - ah), scaled from per tick to per second. With ah 0.5
            // the body ends up moving one push per tick.
            Vector3 target = push * (ah / (1f - ah)) * 20f;
            vel.x = target.x + (vel.x - target.x) * dh;
            vel.z = target.z + (vel.z - target.z) * dh;
            // Same fixed point for the vertical: v = (v + up) * av - drag settles at (up * av -
            // drag) / (1 - av), so drag acts like a steady sink.
            float vt = (up * av - drag) / (1f - av) * 20f;
            vel.y = vt + (vel.y - vt) * dv;
            bool was = grounded;
            grounded = false;
            float mx = vel.x * dt, mz = vel.z * dt;
            // Sneaking holds the body back from edges only out of the water
            if (sneaking && was && vel.y <= 0f && !InWater) BackOffEdge(ref mx, ref mz);
            float feet = pos.y;
            Vector3 before = pos;
            bool sx = !SlideAll(0, mx), sz = !SlideAll(2, mz);
            Slide(1, vel.y * dt);
            // Blocked sideways while moving: hop up out of the fluid if there's room
            bool stepping = (sx || sz) && moving;
            if (stepping)
            {
                // Looks one tick ahead and 0.6 above the feet for room to hop out.
                Vector3 up2 = pos + new Vector3(vel.x / 20f, vel.y / 20f + 0.6f - pos.y + feet, vel.z / 20f);
                if (!Blocked(up2 - new Vector3(Half, 0f, Half), up2 + new Vector3(Half, Height, Half)) && !LiquidIn(up2)) vel.y = 6f;
            }
            if (sprinting && grounded) Tire(0.1f * new Vector2(pos.x - before.x, pos.z - before.z).magnitude);
            return true;
        }


        bool SlideAll(int axis, float d)
        {
            // The move is split into steps no longer than 0.4, so it can't pass through a thin
            // block. A move of 2.5 * 0.4 takes 3 steps, and the first blocked step stops the
            // rest.
            int n = Mathf.Max(1, Mathf.CeilToInt(Mathf.Abs(d) / 0.4f));
            for (int i = 0; i < n; i++) if (!SlideOnce(axis, d / n)) return false;
            return true;
        }


        bool LiquidIn(Vector3 p)
        {
            // The - 0.0001 keeps a box that ends exactly on a cell boundary out of the next cell.
            for (int x = Mathf.FloorToInt(p.x - Half); x <= Mathf.FloorToInt(p.x + Half - 0.0001f); x++)
                for (int y = Mathf.FloorToInt(p.y); y <= Mathf.FloorToInt(p.y + Height - 0.0001f); y++)
                    for (int z = Mathf.FloorToInt(p.z - Half); z <= Mathf.FloorToInt(p.z + Half - 0.0001f); z++)
                        if (fluids.ContainsKey(new Vector3Int(x, y, z))) return true;
            return false;
        }


        // Scooping a source up with an empty bucket, or emptying a filled bucket onto the aimed face.
        // The new bucket takes the old one's place in the same slot
        bool Bucket(int slot, Item it, bool press)
        {
            string id = MCItems.IdOf(it);
            if (id != "bucket" && id != "water_bucket" && id != "lava_bucket") return false;
            if (!press) return true; // Holding a bucket keeps the block from being placed from it
            Ray ray = cam.ScreenPointToRay(Input.mousePosition);
            Vector3 o = transform.InverseTransformPoint(ray.origin);
            Vector3 d = transform.InverseTransformDirection(ray.direction).normalized;
            Vector3 eye = Eye;
            if (id == "bucket")
            {
                // Only a source can be scooped up
                if (!PickSource(o, d, out Vector3Int hit) || !Reachable(eye, hit)) return true;
                // PickSource only reports cells that are in fluids.
                Fluid fs = fluids[hit];
                SetFluid(hit, new Fluid());
                Record(hit);
                var clips = fs.kind == LavaKind ? fillLavaClips : fillClips;
                if (clips.Count > 0) PlayLoose(clips[Random.Range(0, clips.Count)]);
                Swap(slot, it, fs.kind == LavaKind ? "lava_bucket" : "water_bucket");
                attackTime = 0f;
                clickTaken = true;
                return true;
            }
            // A filled bucket sets a source on the aimed face
            if (!aimBlock || !aimOk) return true;
            Vector3Int at = aimCell + aimFace;
            // Walls and cells below MinY take no fluid, but the press is still counted as used.
            if (FluidWall(at) || at.y < MinY) return true;
            bool lava = id == "lava_bucket";
            // The fluid puts out a fire where it's emptied
            if (fires.ContainsKey(at)) RemoveFire(at);
            SetFluid(at, SourceOf(lava ? LavaKind : WaterKind));
            Record(at);
            var snds = lava ? emptyLavaClips : emptyClips;
            if (snds.Count > 0) PlayLoose(snds[Random.Range(0, snds.Count)]);
            Swap(slot, it, "bucket");
            attackTime = 0f;
            clickTaken = true;
            return true;
        }


        // Exchanges a held bucket for another in the same slot
        void Swap(int slot, Item it, string to)
        {
            Item f = MCItems.Create(to, 1);
            if (f == null) return;
            // From a pile, one is taken off and the new bucket goes into the inventory, or drops if
            // there's no room
            int n = MinerInv.Count(it);
            if (n > 1)
            {
                MCItems.SetCount(it, n - 1);
                // A positive result from Insert sends the new bucket to the ground at the cell
                // above the feet.
                if (MinerInv.Insert(f, -1, true) > 0) Pop(f, Vector3Int.FloorToInt(pos + Vector3.up));
            }
            else
            {
                MinerInv.Slots[slot].Remove(it);
                MinerInv.Discard(it);
                MinerInv.Slots[slot].Add(f);
                MinerInv.SetTag(f, slot);
                MinerInv.EnsureStored(f);
            }
            MinerInv.Sync();
        }


        // The first fluid source along a ray, unless a block is in the way first
        bool PickSource(Vector3 o, Vector3 d, out Vector3Int hit)
        {
            hit = Vector3Int.zero;
            // Walks the grid cell by cell along the ray. tMax is how far along the ray the next
            // boundary on each axis lies, and tDelta is the length of one cell along it.
            Vector3Int cell = Vector3Int.FloorToInt(o);
            Vector3Int step = Vector3Int.zero;
            Vector3 tMax = Vector3.zero, tDelta = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                // An axis the ray runs parallel to is never crossed.
                if (Mathf.Abs(d[i]) < 1e-6f) tMax[i] = tDelta[i] = float.MaxValue;
                else
                {
                    step[i] = d[i] > 0f ? 1 : -1;
                    tDelta[i] = 1f / Mathf.Abs(d[i]);
                    tMax[i] = (d[i] > 0f ? cell[i] + 1 - o[i] : o[i] - cell[i]) * tDelta[i];
                }
            }
            float t = 0f;
            // Stops after 512 cells or past 90 along the ray.
            for (int i = 0; i < 512 && t < 90f; i++)
            {
                if (cells.ContainsKey(cell) && !cut.Contains(cell)) return false;  // The block's in the way
                if (fluids.TryGetValue(cell, out Fluid fs) && fs.source) { hit = cell; return true; }
                // Steps across whichever boundary comes nearest. Ties go to z, or to y over z.
                int axis = tMax.x < tMax.y ? (tMax.x < tMax.z ? 0 : 2) : (tMax.y < tMax.z ? 1 : 2);
                t = tMax[axis];
                tMax[axis] += tDelta[axis];
                cell[axis] += step[axis];
            }
            return false;
        }


        // Probes the bucket's reach
        static bool Reachable(Vector3 eye, Vector3Int c)
        {
            // The point of the cell nearest the eye. An eye at (0.5, 1.6, 0.5) and cell (3, 1, 0)
            // give (3, 1.6, 0.5), which is 2.5 away.
            Vector3 near = new Vector3(Mathf.Clamp(eye.x, c.x, c.x + 1), Mathf.Clamp(eye.y, c.y, c.y + 1), Mathf.Clamp(eye.z, c.z, c.z + 1));
            return (near - eye).magnitude <= Reach;
        }


        IEnumerator LoadFluidSounds()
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
    }
}
